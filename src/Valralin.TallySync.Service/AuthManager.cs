using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using Valralin.TallySync.Core;
using Valralin.TallySync.Core.Ipc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Valralin.TallySync.Service;

/// <summary>
/// The signed-in Valralin account: who signed in (the email and user id the account calls need),
/// the account's company (the setup file's key and the database-name suffix), and the tokens.
/// </summary>
public sealed record AuthSession(string Email, int UserId, string? CompanyId, string AccessToken, string RefreshToken, DateTime ExpiresAtUtc);

/// <summary>
/// Signs this PC in to the Valralin account and keeps it signed in: the session is kept in
/// auth.dat (DPAPI, owner-only, Windows only) so a restart stays signed in, and the tokens are
/// refreshed before they expire. The sign-in answer's data carries accessToken, refreshToken,
/// expiresAtUtc, isFirstLogin, userId and companyId.
/// </summary>
public sealed class AuthManager : BackgroundService
{
    /// <summary>Tokens this close to their expiry are refreshed before use.</summary>
    private static readonly TimeSpan RefreshAhead = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(1);

    private static readonly byte[] Entropy = "Valralin.TallySync.Auth.v1"u8.ToArray();
    private static readonly byte[] LegacyEntropy = "GalvoDor.TallySync.Auth.v1"u8.ToArray();

    private readonly IOptionsMonitor<ServiceOptions> _options;
    private readonly ServiceStatus _status;
    private readonly SyncSignals _signals;
    private readonly ILogger<AuthManager> _logger;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private readonly Lock _gate = new();
    private AuthSession? _session;

    /// <summary>A sign-in with a temporary password: held only until the password is changed.</summary>
    private AuthSession? _pending;

    public AuthManager(IOptionsMonitor<ServiceOptions> options, ServiceStatus status, SyncSignals signals, ILogger<AuthManager> logger)
    {
        _options = options;
        _status = status;
        _signals = signals;
        _logger = logger;
        // Read here, so the setup state and the database target see the session from the start.
        _session = Load();
    }

    private static string FilePath => Path.Combine(ServicePaths.DataFolder, "auth.dat");

    /// <summary>The signed-in session, or null when this PC is signed out.</summary>
    public AuthSession? Session
    {
        get { using (_gate.EnterScope()) return _session; }
    }

    private AuthClient Client => new(_options.CurrentValue.Auth.ApiBaseUrl);

    /// <summary>Signs in; a temporary password leaves the sign-in pending until it is changed.</summary>
    public async Task<(bool Ok, string Message, bool MustChangePassword)> LoginAsync(string email, string password, string caller, CancellationToken ct)
    {
        email = email.Trim();
        if (email.Length == 0 || password.Length == 0)
            return (false, "Enter your email and password.", false);

        var result = await Client.LoginAsync(email, password, ct);
        if (!result.Succeeded)
        {
            _logger.LogWarning("Sign-in of {Email} failed: {Message}", email, result.Message);
            return (false, result.Message, false);
        }

        var tokens = AuthClient.ReadTokens(result.Data);
        if (tokens is null)
            return (false, "The Valralin server's answer had no sign-in tokens. Try again, or contact Valralin support.", false);

        int.TryParse(AuthClient.Text(result.Data, "userId"), out var userId);
        var session = new AuthSession(email, userId, AuthClient.Text(result.Data, "companyId"),
            tokens.AccessToken, tokens.RefreshToken, tokens.ExpiresAtUtc);

        if (AuthClient.IsFirstLogin(result.Data))
        {
            using (_gate.EnterScope()) _pending = session;
            _logger.LogInformation("{Email} signed in with a temporary password (by {Caller}); a new password is needed.", email, caller);
            return (true, "Set a new password to finish signing in.", true);
        }

        // Another account's display history must not carry over to this one.
        var changedAccount = Session?.CompanyId != session.CompanyId;
        Keep(session);
        if (changedAccount) _status.ResetForAccount();
        _logger.LogInformation("Signed in as {Email} by {Caller}.", email, caller);
        _signals.Wake();
        return (true, $"Signed in as {email}.", false);
    }

    /// <summary>The first-login password change (or a change while signed in).</summary>
    public async Task<(bool Ok, string Message)> ChangePasswordAsync(string newPassword, string confirmPassword, string caller, CancellationToken ct)
    {
        AuthSession? pending;
        using (_gate.EnterScope()) pending = _pending;
        var session = pending ?? Session;
        if (session is null)
            return (false, "Sign in first.");

        var result = await Client.ChangePasswordAsync(session.AccessToken, session.UserId, newPassword, confirmPassword, ct);
        if (!result.Succeeded)
        {
            _logger.LogWarning("Password change of {Email} failed: {Message}", session.Email, result.Message);
            return (false, result.Message);
        }

        _logger.LogInformation("Password of {Email} changed by {Caller}.", session.Email, caller);
        if (pending is null)
            return (true, "Password changed.");

        // The temporary sign-in ends here: the user signs in again with the new password.
        using (_gate.EnterScope()) _pending = null;
        return (true, "Password changed. Sign in with your new password.");
    }

    public async Task<(bool Ok, string Message)> ForgotPasswordAsync(string email, CancellationToken ct)
    {
        email = email.Trim();
        if (email.Length == 0)
            return (false, "Enter your email.");

        var result = await Client.ForgotPasswordAsync(email, ct);
        return result.Succeeded
            ? (true, $"If {email} has a Valralin account, a link to reset the password is on its way.")
            : (false, result.Message);
    }

    /// <summary>Signs this PC out at once; the server is told in the background.</summary>
    public PipeResponse Logout()
    {
        AuthSession? session;
        using (_gate.EnterScope())
        {
            session = _session;
            _session = null;
            _pending = null;
        }

        Forget();
        _status.ResetForAccount();
        _status.Set(SyncState.SignedOut, "Signed out. Sign in to Valralin to sync Tally.");
        _signals.Wake();
        if (session is null)
            return PipeResponse.Success("Signed out.");

        _logger.LogInformation("{Email} signed out.", session.Email);
        var client = Client;
        // Best effort: the PC is signed out whether or not the server hears of it.
        _ = Task.Run(async () =>
        {
            var result = await client.LogoutAsync(session.AccessToken, CancellationToken.None);
            if (!result.Succeeded)
                _logger.LogInformation("The Valralin server did not confirm the sign-out: {Message}", result.Message);
        });
        return PipeResponse.Success("Signed out.");
    }

    /// <summary>Runs a signed-in call to the account server, refreshing the tokens first when
    /// they are about to expire, and once more when the server turns the access token down.</summary>
    public async Task<AuthResult> CallAsync(Func<AuthClient, string, CancellationToken, Task<AuthResult>> call, CancellationToken ct)
    {
        var session = Session;
        if (session is null)
            return new AuthResult(AuthOutcome.Rejected, "Sign in to Valralin first.");

        if (session.ExpiresAtUtc - DateTime.UtcNow < RefreshAhead)
            session = await RefreshAsync(session, ct) ?? session;

        var result = await call(Client, session.AccessToken, ct);
        if (result.Outcome != AuthOutcome.Rejected)
            return result;

        var refreshed = await RefreshAsync(session, ct);
        return refreshed is null ? result : await call(Client, refreshed.AccessToken, ct);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                if (Session is { } session && session.ExpiresAtUtc - DateTime.UtcNow < RefreshAhead)
                    await RefreshAsync(session, stoppingToken);
                await Task.Delay(CheckEvery, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>New tokens for <paramref name="used"/>; null when they could not be had. A refresh
    /// the server turns down ends the session: the user must sign in again.</summary>
    private async Task<AuthSession?> RefreshAsync(AuthSession used, CancellationToken ct)
    {
        await _refreshGate.WaitAsync(ct);
        try
        {
            var current = Session;
            // Another caller refreshed (or signed out) while this one waited.
            if (current is null || current.AccessToken != used.AccessToken)
                return current;

            var result = await Client.RefreshAsync(current.RefreshToken, ct);
            var tokens = result.Succeeded ? AuthClient.ReadTokens(result.Data) : null;
            if (tokens is not null)
            {
                var next = current with { AccessToken = tokens.AccessToken, RefreshToken = tokens.RefreshToken, ExpiresAtUtc = tokens.ExpiresAtUtc };
                Keep(next);
                return next;
            }

            _logger.LogWarning("Refreshing the sign-in of {Email} failed: {Message}", current.Email, result.Message);
            if (result.Outcome is AuthOutcome.Rejected or AuthOutcome.Locked)
            {
                using (_gate.EnterScope()) _session = null;
                Forget();
                _status.Set(SyncState.SignedOut, "Signed out: " + result.Message + " Sign in to Valralin again.");
                _signals.Wake();
            }
            return null;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    private void Keep(AuthSession session)
    {
        using (_gate.EnterScope())
        {
            _session = session;
            _pending = null;
        }

        if (OperatingSystem.IsWindows())
            Save(session);
    }

    /// <summary>The stored session; null when there is none, it cannot be read, or not on Windows.</summary>
    private static AuthSession? Load()
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(FilePath))
            return null;

        try
        {
            var plain = SecretStore.Unprotect(File.ReadAllBytes(FilePath), Entropy, LegacyEntropy, out var legacy);
            var session = JsonSerializer.Deserialize<AuthSession>(plain);
            CryptographicOperations.ZeroMemory(plain);
            if (legacy && session is not null)
                Save(session);
            return session;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or CryptographicException or IOException or JsonException)
        {
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    private static void Save(AuthSession session)
    {
        Directory.CreateDirectory(ServicePaths.DataFolder);
        var plain = JsonSerializer.SerializeToUtf8Bytes(session);
        var cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);
        CryptographicOperations.ZeroMemory(plain);

        // As sql.dat: a temp file with owner-only rights, moved over the old one.
        var temp = FilePath + ".tmp";
        File.WriteAllBytes(temp, cipher);
        new FileInfo(temp).SetAccessControl(SecretStore.OwnerOnlySecurity());
        File.Move(temp, FilePath, overwrite: true);
    }

    private static void Forget()
    {
        try
        {
            File.Delete(FilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
