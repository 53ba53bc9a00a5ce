// Stand-in for the Valralin account server, for development and tests only. It is not that
// server: it answers the sign-in and onboarding calls this project makes, for the users of a
// small JSON file (users.json), kept in memory while it runs. No mail is sent: a temporary
// password (sign-up, forgot password) is written to this program's log instead.
//
//   dotnet run --project stubs/AccountServer [--urls http://127.0.0.1:9080] [--Users <file>]
//       [--AccessTokenSeconds 900]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

// Users are loaded once from the JSON file into a list that every endpoint reads and changes under
// a single lock, and nothing writes them back. Sign-in stores an access token and a refresh token
// in one dictionary, each recording the other as its pair, so a refresh or logout removes both. A
// refresh uses up its token and issues a new pair. Caller accepts only an unexpired access token,
// and the password-change and configuration calls depend on it. Sign-up gives the next user and
// company ids as the current maximum plus one, and sets a temporary password, which sign-in
// reports as a first login until a password change clears it.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:9080");
var usersFile = builder.Configuration["Users"] ?? Path.Combine(AppContext.BaseDirectory, "users.json");
var accessLifetime = TimeSpan.FromSeconds(builder.Configuration.GetValue("AccessTokenSeconds", 900));
var refreshLifetime = TimeSpan.FromDays(7);

var app = builder.Build();
var log = app.Logger;
var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var users = JsonSerializer.Deserialize<List<User>>(File.ReadAllText(usersFile), web) ?? [];
var tokens = new ConcurrentDictionary<string, Token>();
var configured = new ConcurrentDictionary<string, string>();
var gate = new Lock();
log.LogInformation("Account server stand-in: {Count} users from {File}", users.Count, usersFile);

IResult Ok(string message, object? data = null) => Results.Json(new { status = true, message, data });
IResult Fail(int code, string message) => Results.Json(new { status = false, message }, statusCode: code);
User? Find(string? email) => users.FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));
string NewSecret(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

// The signed-in user of a call, from its bearer token; null when missing, unknown or expired.
User? Caller(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    var value = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : string.Empty;
    return tokens.TryGetValue(value, out var t) && !t.Refresh && t.ExpiresUtc > DateTime.UtcNow
        ? users.FirstOrDefault(u => u.UserId == t.UserId) : null;
}

// A new access token and refresh token for the user, and what the client reads at sign-in.
object Session(User user)
{
    var access = NewSecret(24);
    var refresh = NewSecret(32);
    var expires = DateTime.UtcNow.Add(accessLifetime);
    tokens[access] = new Token(user.UserId, false, expires, refresh);
    tokens[refresh] = new Token(user.UserId, true, DateTime.UtcNow.Add(refreshLifetime), access);
    return new
    {
        accessToken = access, refreshToken = refresh, expiresAtUtc = expires.ToString("o"),
        isFirstLogin = user.Temporary, userId = user.UserId, email = user.Email,
        companyId = user.CompanyId, companyName = user.CompanyName, firstName = user.FirstName, lastName = user.LastName,
    };
}

// A fresh temporary password; the user must change it at the next sign-in.
void Temporary(User user, string why)
{
    user.Password = "Tmp-" + NewSecret(4);
    user.Temporary = true;
    log.LogWarning("{Why}: temporary password for {Email} is {Password}", why, user.Email, user.Password);
}

app.MapPost("/api/Accounts/login", (Login body) =>
{
    lock (gate)
    {
        var user = Find(body.Email);
        if (user is null || user.Password != body.Password)
            return Fail(401, "Wrong email or password.");
        log.LogInformation("{Email} signed in{First}", user.Email, user.Temporary ? " with a temporary password" : "");
        return Ok("Signed in.", Session(user));
    }
});

app.MapPost("/api/Accounts/refresh", (Refresh body) =>
{
    lock (gate)
    {
        if (body.RefreshToken is null || !tokens.TryRemove(body.RefreshToken, out var t) || !t.Refresh
            || t.ExpiresUtc <= DateTime.UtcNow || users.FirstOrDefault(u => u.UserId == t.UserId) is not { } user)
            return Fail(401, "The session has expired. Sign in again.");
        tokens.TryRemove(t.Pair, out _);
        return Ok("Token refreshed.", Session(user));
    }
});

app.MapPost("/api/Accounts/logout", (HttpRequest request) =>
{
    lock (gate)
    {
        var header = request.Headers.Authorization.ToString();
        if (header.Length <= 7 || !tokens.TryRemove(header[7..].Trim(), out var t))
            return Fail(401, "Not signed in.");
        tokens.TryRemove(t.Pair, out _);
        return Ok("Signed out.");
    }
});

app.MapPost("/api/Accounts/forgot-password", (Forgot body) =>
{
    lock (gate)
    {
        if (Find(body.Email) is not { } user)
            return Fail(400, "No account uses that email address.");
        Temporary(user, "Forgot password");
        return Ok($"A temporary password was sent to {user.Email}.");
    }
});

app.MapPost("/api/Accounts/ChangePassword", (HttpRequest request, ChangePassword body) =>
{
    lock (gate)
    {
        if (Caller(request) is not { } user)
            return Fail(401, "The session has expired. Sign in again.");
        if (body.UserId != user.UserId)
            return Fail(400, "That is not your account.");
        if (string.IsNullOrEmpty(body.NewPassword) || body.NewPassword != body.ConfirmPassword)
            return Fail(400, "The new password and its confirmation do not match.");
        if (body.NewPassword.Length < 8)
            return Fail(400, "The new password must be at least 8 characters long.");
        user.Password = body.NewPassword;
        user.Temporary = false;
        return Ok("Password changed.");
    }
});

app.MapPost("/api/TallyInteg/OnboardTallyUser", (Onboard body) =>
{
    lock (gate)
    {
        string[] fields = [body.CompanyName ?? "", body.FirstName ?? "", body.LastName ?? "", body.Email ?? ""];
        if (fields.Any(f => f.Trim().Length == 0))
            return Fail(400, "Company name, first name, last name and email are all required.");
        if (Find(body.Email) is not null)
            return Fail(400, "An account with this email already exists.");
        var user = new User
        {
            UserId = users.Select(u => u.UserId).DefaultIfEmpty().Max() + 1,
            Email = body.Email!.Trim(), FirstName = body.FirstName!.Trim(), LastName = body.LastName!.Trim(),
            CompanyName = body.CompanyName!.Trim(),
            CompanyId = (users.Select(u => int.TryParse(u.CompanyId, out var n) ? n : 0).DefaultIfEmpty(1000).Max() + 1).ToString(),
        };
        users.Add(user);
        Temporary(user, "Sign-up");
        return Ok($"Account created for {user.Email}. The verification link and temporary password were sent.",
            new { userId = user.UserId, companyId = user.CompanyId });
    }
});

// Sets up the account company's side once; a repeat changes nothing and says so.
app.MapPost("/api/TallyInteg/AddTallyConfiguration", (HttpRequest request) =>
{
    lock (gate)
    {
        if (Caller(request) is not { } user)
            return Fail(401, "The session has expired. Sign in again.");
        if (configured.ContainsKey(user.CompanyId))
            return Results.Json(new { status = false, message = "No change: the Tally configuration is already in place." });
        var job = configured[user.CompanyId] = Guid.NewGuid().ToString();
        log.LogInformation("Tally configuration added for company {Company}: job {Job}", user.CompanyId, job);
        return Ok("Tally configuration added.", new { JobId = job });
    }
});

app.Run();

sealed class User
{
    public int UserId { get; set; }
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>True while the password is a temporary one: the next sign-in is a first login.</summary>
    public bool Temporary { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string CompanyId { get; set; } = "";
    public string CompanyName { get; set; } = "";
}

/// <summary>An access or refresh token; Pair is the other token issued with it.</summary>
sealed record Token(int UserId, bool Refresh, DateTime ExpiresUtc, string Pair);

sealed record Login(string? Email, string? Password);
sealed record Refresh(string? RefreshToken);
sealed record Forgot(string? Email);
sealed record ChangePassword(int UserId, string? NewPassword, string? ConfirmPassword);
sealed record Onboard(string? CompanyName, string? FirstName, string? LastName, string? Email);
