/*
 * Posts JSON requests to the account server's sign-in, refresh, password and onboarding endpoints
 * and turns each answer into an AuthResult. Each public call goes through PostAsync, which sends
 * on one shared static HttpClient, maps transport failures and HTTP status codes to an
 * AuthOutcome, and lifts the message, "data" element and status flag from the body. The static
 * helpers Text, IsFirstLogin and ReadTokens then read fields from that returned Data with
 * case-insensitive names. Apart from the base URI, an instance keeps no state.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Text;
using System.Text.Json;

namespace Valralin.TallySync.Service;

/// <summary>The outcome of one call to the account server.</summary>
public sealed record AuthResult(AuthOutcome Outcome, string Message, JsonElement? Data = null, bool? Status = null)
{
    /// <summary>True for a 2xx answer whose body did not report a failed status.</summary>
    public bool Succeeded => Outcome == AuthOutcome.Ok && Status != false;
}

/// <summary>The token pair issued at sign-in or refresh.</summary>
public sealed record AuthTokens(string AccessToken, string RefreshToken, DateTime ExpiresAtUtc);

/// <summary>Thin client for the account server's sign-in, refresh and onboarding endpoints.</summary>
public sealed class AuthClient
{
    /// <summary>
    /// One static client serves every AuthClient instance; pooled connections are dropped after 10
    /// minutes and reopened, so a change in the server's address is picked up without a restart.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
        SslOptions =
        {
            // Certificate errors are tolerated only for a server on this machine.
            RemoteCertificateValidationCallback = (sender, _, _, errors) =>
                errors == SslPolicyErrors.None || IsLocalhost(sender)
        }
    })
    {
        // When the 30-second timeout expires, HttpClient throws TaskCanceledException, and
        // PostAsync reports it as Unreachable because the caller's token was not cancelled.
        Timeout = TimeSpan.FromSeconds(30)
    };

    private readonly Uri _base;

    private static bool IsLocalhost(object sender) =>
        sender is SslStream ssl
        && (string.Equals(ssl.TargetHostName, "localhost", StringComparison.OrdinalIgnoreCase)
            || ssl.TargetHostName is "127.0.0.1" or "::1");

    public AuthClient(string apiBaseUrl)
    {
        // A null, empty or whitespace URL falls back to the built-in default root.
        var root = string.IsNullOrWhiteSpace(apiBaseUrl) ? "https://devapi.service.example" : apiBaseUrl.Trim();
        _base = new Uri(root.TrimEnd('/') + "/api/");
    }

    public Task<AuthResult> LoginAsync(string email, string password, CancellationToken ct)
        => PostAsync("Accounts/login", new { email, password }, null, ct);

    public Task<AuthResult> RefreshAsync(string refreshToken, CancellationToken ct)
        => PostAsync("Accounts/refresh", new { refreshToken }, null, ct);

    /// <summary>
    /// Sends an empty JSON object "{}" as the body, with the access token as bearer.
    /// </summary>
    public Task<AuthResult> LogoutAsync(string accessToken, CancellationToken ct)
        => PostAsync("Accounts/logout", new { }, accessToken, ct);

    public Task<AuthResult> ForgotPasswordAsync(string email, CancellationToken ct)
        => PostAsync("Accounts/forgot-password", new { email }, null, ct);

    public Task<AuthResult> ChangePasswordAsync(string accessToken, int userId, string newPassword, string confirmPassword, CancellationToken ct)
        => PostAsync("Accounts/ChangePassword", new { userId, newPassword, confirmPassword }, accessToken, ct);

    public static bool IsFirstLogin(JsonElement? data)
    {
        var value = Text(data, "isFirstLogin");
        // Text returns raw JSON for non-strings, so a JSON true, a string "True" and the number 1
        // all count; a missing field or any other value gives false.
        return value is not null && (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1");
    }

    public Task<AuthResult> OnboardTallyUserAsync(string companyName, string firstName, string lastName, string email, CancellationToken ct)
        => PostAsync("TallyInteg/OnboardTallyUser", new { companyName, firstName, lastName, email }, null, ct);

    public Task<AuthResult> AddTallyConfigurationAsync(string accessToken, CancellationToken ct)
        => PostAsync("TallyInteg/AddTallyConfiguration", null, accessToken, ct);

    /// <summary>The token pair from a sign-in or refresh answer, or null when any part is missing.</summary>
    public static AuthTokens? ReadTokens(JsonElement? data)
    {
        var access  = Text(data, "accessToken");
        var refresh = Text(data, "refreshToken");
        var expires = Text(data, "expiresAtUtc");
        // A missing expiry makes TryParse fail and the whole pair null; AssumeUniversal reads a
        // value without an offset as UTC, and AdjustToUniversal converts one with an offset, so
        // 10:00+02:00 becomes 08:00 UTC.
        if (string.IsNullOrEmpty(access) || string.IsNullOrEmpty(refresh)
            || !DateTime.TryParse(expires, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var expiresAt))
            return null;
        return new AuthTokens(access, refresh, expiresAt);
    }

    /// <summary>A property of a JSON object as text, matched case-insensitively; null when absent.</summary>
    public static string? Text(JsonElement? obj, string name)
    {
        // Null or any non-object element (array, string, number) yields null.
        if (obj is not { ValueKind: JsonValueKind.Object } element) return null;

        foreach (var property in element.EnumerateObject())
        {
            // The first matching property in document order wins, so of two names that differ only
            // in case, the earlier one is used.
            if (property.NameEquals(name) || string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                // Numbers, booleans, objects and arrays come back as their raw JSON text, e.g.
                // true gives "true" and 5 gives "5".
                return property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString(),
                    JsonValueKind.Undefined or JsonValueKind.Null => null,
                    _ => property.Value.GetRawText()
                };
            }
        }
        return null;
    }

    private async Task<AuthResult> PostAsync(string path, object? body, string? bearer, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, path))
        {
            Content = body is null
                ? null
                : new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };

        if (bearer is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);

        HttpResponseMessage response;
        try
        {
            // The filter lets cancellation by the caller's own token and every other exception
            // type propagate; only network errors and client timeouts become Unreachable.
            response = await Http.SendAsync(request, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            var inner = ex;
            while (inner.InnerException is not null) inner = inner.InnerException;
            var reason = ReferenceEquals(inner, ex) ? ex.Message : inner.Message;
            return new AuthResult(AuthOutcome.Unreachable,
                $"Could not reach the Valralin server ({_base.Scheme}://{_base.Authority}): {reason}");
        }

        using (response)
        {
            JsonElement? root = null;
            string? plain = null;
            try
            {
                var text = await response.Content.ReadAsStringAsync(ct);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    var trimmed = text.Trim();
                    // Plain text is kept only if it is at most 300 characters, has no '<' (so HTML
                    // error pages are ignored) and does not begin like a JSON object or array;
                    // surrounding quotes are stripped, so "\"Locked\"" gives Locked.
                    if (trimmed.Length <= 300 && !trimmed.Contains('<') && !trimmed.StartsWith('{') && !trimmed.StartsWith('['))
                        plain = trimmed.Trim('"');
                    // Parsing is still tried, so a quoted JSON string yields a String root; the
                    // Clone is needed because the document is disposed at the end of this block.
                    using var document = JsonDocument.Parse(text);
                    root = document.RootElement.Clone();
                }
            }
            catch (JsonException)
            {
                // Not JSON: the plain-text body, if short enough, stands in for the message.
            }

            // The lookup order is message, title, then error; plain text is used only when the
            // root is not an object, so a JSON object without these fields falls through to the
            // per-status default below.
            var message = Text(root, "message") ?? Text(root, "title") ?? Text(root, "error")
                ?? (root is { ValueKind: JsonValueKind.Object } ? null : plain);

            // "data" is matched case-insensitively and kept as is, even when it holds JSON null.
            JsonElement? data = root is { ValueKind: JsonValueKind.Object } obj && TryGet(obj, "data", out var inner)
                ? inner
                : null;

            var code = (int)response.StatusCode;
            var statusText = Text(root, "status") ?? Text(root, "success");
            // Only the text "true" in any case counts as true; any other value, such as "1" or
            // "ok", gives false, and that makes Succeeded false even on a 2xx answer.
            bool? status = statusText is null ? null : string.Equals(statusText, "true", StringComparison.OrdinalIgnoreCase);

            // Only 2xx answers carry data and status. For 5xx, 408 and 429 the server's message is
            // dropped in favour of a fixed one, and codes not listed, such as 404, fall to
            // Invalid.
            return code switch
            {
                >= 200 and < 300 => new AuthResult(AuthOutcome.Ok, message ?? "OK", data, status),
                401 => new AuthResult(AuthOutcome.Rejected, message ?? "Wrong email or password, or the licence has expired."),
                423 => new AuthResult(AuthOutcome.Locked, message ?? "This account is locked. Contact your Valralin administrator."),
                400 => new AuthResult(AuthOutcome.Invalid, message ?? "The request was not accepted."),
                _ when code >= 500
                       || response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
                    => new AuthResult(AuthOutcome.Unreachable, $"The Valralin server is not available right now (HTTP {code})."),
                _ => new AuthResult(AuthOutcome.Invalid, message ?? $"The Valralin server answered HTTP {code}.")
            };
        }
    }

    /// <summary>
    /// Unlike Text, this returns the element itself rather than text, matches only
    /// case-insensitively and takes the first match.
    /// </summary>
    private static bool TryGet(JsonElement obj, string name, out JsonElement value)
    {
        foreach (var property in obj.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }
}
