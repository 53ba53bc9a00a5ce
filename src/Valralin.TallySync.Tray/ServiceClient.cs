using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Valralin.TallySync.Core.Ipc;

namespace Valralin.TallySync.Tray;

/// <summary>
/// Talks to the service through its named pipe. Requests to the service are asynchronous,
/// so a busy service never freezes a right-click. Results are returned on the calling thread:
/// the caller marshals back to the UI.
/// </summary>
internal static class ServiceClient
{
    /// <summary>
    /// Also used in the sc.exe arguments and the Services registry path. All three must match.
    /// </summary>
    public const string ServiceName = "ValralinTallySync";

    private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    private const string RunValue = "Valralin TallySync";

    /// <summary>Run logs, written by the service as the Local System account.</summary>
    public static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Valralin", "TallySync");

    public static string LogFolder => Path.Combine(DataFolder, "logs");

    public static async Task<StatusDto> StatusAsync(bool includeRuns = false)
    {
        // A request that includes run history gets 10 seconds; a plain status gets 5.
        var response = await PipeClient.SendAsync(new PipeRequest
        {
            Command = "status",
            IncludeRuns = includeRuns,
        }, TimeSpan.FromSeconds(includeRuns ? 10 : 5));
        // Throws rather than returning null, so callers never see an empty status.
        if (response.Status is null)
            throw new ServiceUnavailableException(response.Error ?? "The service sent no status.");
        return response.Status;
    }

    /// <summary>Full response so callers can react to it.</summary>
    public static async Task<(bool Ok, string Message, PipeResponse Response)> RunAsync(PipeRequest request, int timeoutSeconds = 10)
    {
        try
        {
            var response = await PipeClient.SendAsync(request, TimeSpan.FromSeconds(timeoutSeconds));
            // When the service leaves its text empty, a generic message fills in for either
            // outcome.
            return (response.Ok, response.Ok ? response.Message ?? "Done." : response.Error ?? "The service refused the request.", response);
        }
        catch (ServiceUnavailableException ex)
        {
            // Response is null here. Callers must check Ok before reading it.
            return (false, ex.Message, null!);
        }
    }

    public static Task<(bool Ok, string Message, PipeResponse Response)> SyncNowAsync(bool fullDeleteCheck = false) =>
        RunAsync(new PipeRequest { Command = "sync-now", FullDeleteCheck = fullDeleteCheck });

    public static Task<(bool Ok, string Message, PipeResponse Response)> PauseAsync(int? minutes, string? company = null) =>
        RunAsync(new PipeRequest { Command = "pause", PauseMinutes = minutes, Company = company });

    public static Task<(bool Ok, string Message, PipeResponse Response)> ResumeAsync(string? company = null) =>
        RunAsync(new PipeRequest { Command = "resume", Company = company });

    // Login, password change and signup go beyond this PC, so they get the longer wait.
    public static Task<(bool Ok, string Message, PipeResponse Response)> LoginAsync(string email, string password) =>
        RunAsync(new PipeRequest { Command = "login", Email = email, Password = password }, 50);

    public static Task<(bool Ok, string Message, PipeResponse Response)> ChangePasswordAsync(string newPassword, string confirmPassword) =>
        RunAsync(new PipeRequest { Command = "change-password", NewPassword = newPassword, ConfirmPassword = confirmPassword }, 50);

    public static Task<(bool Ok, string Message, PipeResponse Response)> LogoutAsync() =>
        RunAsync(new PipeRequest { Command = "logout" }, 20);

    public static Task<(bool Ok, string Message, PipeResponse Response)> SignupAsync(SignupDto signup) =>
        RunAsync(new PipeRequest { Command = "signup", Signup = signup }, 50);

    public static Task<(bool Ok, string Message, PipeResponse Response)> GetSetupAsync() =>
        RunAsync(new PipeRequest { Command = "get-settings" });

    public static Task<(bool Ok, string Message, PipeResponse Response)> SaveCompanyAsync(CompanyDto? company) =>
        RunAsync(new PipeRequest { Command = "save-company", CompanyEntry = company }, 30);

    public static Task<(bool Ok, string Message, PipeResponse Response)> RemoveCompanyAsync(string company) =>
        RunAsync(new PipeRequest { Command = "remove-company", Company = company }, 30);

    public static Task<(bool Ok, string Message, PipeResponse Response)> SetupDatabaseAsync() =>
        RunAsync(new PipeRequest { Command = "setup-database" }, 30);

    public static Task<(bool Ok, string Message, PipeResponse Response)> StartSyncAsync(SettingsDto settings, bool reload, string? company = null) =>
        RunAsync(new PipeRequest { Command = "start-sync", Settings = settings, Reload = reload, Company = company }, 30);

    public static Task<(bool Ok, string Message, PipeResponse Response)> StopSyncAsync() =>
        RunAsync(new PipeRequest { Command = "stop-sync" });

    // The service emails the password, so the long wait covers a slow connection.
    public static Task<(bool Ok, string Message, PipeResponse Response)> ForgotPasswordAsync(string email) =>
        RunAsync(new PipeRequest { Command = "forgot-password", Email = email }, 50);

    /// <summary>The email last signed in on this PC. CurrentUser, so each user keeps their own.</summary>
    public static string LastEmail
    {
        get
        {
            try
            {
                // The current key comes first. The older key is read only when this one has no
                // value.
                using var key = Registry.CurrentUser.OpenSubKey("Software\\Valralin\\TallySync");
                var value = key?.GetValue("LastEmail") as string;
                if (value is not null)
                    return value;

                // Older location: copied over once, then removed, together with its parent if empty.
                using var old = Registry.CurrentUser.OpenSubKey("Software\\GalvoDor\\TallySync");
                var legacy = old?.GetValue("LastEmail") as string ?? string.Empty;
                if (old != null)
                {
                    // The handle is closed before its key is deleted. The using disposes it again,
                    // which does no harm.
                    old.Dispose();
                    // Goes through the setter, so the value lands under the current key.
                    if (legacy.Length > 0) LastEmail = legacy;
                    Registry.CurrentUser.DeleteSubKeyTree("Software\\GalvoDor\\TallySync", throwOnMissingSubKey: false);
                    using var parent = Registry.CurrentUser.OpenSubKey(
                        Path.GetDirectoryName("Software\\GalvoDor\\TallySync")!);
                    // The parent is removed only when it holds nothing else.
                    if (parent is not null && parent.SubKeyCount == 0 && parent.ValueCount == 0)
                    {
                        parent.Dispose();
                        Registry.CurrentUser.DeleteSubKey(
                            Path.GetDirectoryName("Software\\GalvoDor\\TallySync")!, throwOnMissingSubKey: false);
                    }
                }
                // Empty when neither key had a value.
                return legacy;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                return string.Empty;
            }
        }
        set
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey("Software\\Valralin\\TallySync");
                key.SetValue("LastEmail", value);
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                // Non-essential: the next login prefills nothing rather than erroring.
            }
        }
    }

    /// <summary>Whether the service is installed; localized Windows text must not decide this.</summary>
    public static bool IsServiceInstalled()
    {
        try
        {
            // Reads the key directly, since the text printed by Windows tools can be localized.
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\" + ServiceName);
            return key != null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
            // If Windows refuses to let this user read the key, the safe diagnosis is
            // "present"; otherwise every healthy PC would offer an install that cannot work.
            return true;
        }
    }

    /// <summary>Starts the service with sc.exe, elevated.</summary>
    public static bool TryStartService()
    {
        // Arguments in one fixed string, used for nothing else: sc.exe may be localized
        // for the user's Windows, but its subcommands stay English.
        try
        {
            // The runas verb only works with UseShellExecute set to true.
            var info = new ProcessStartInfo("sc.exe", "start " + ServiceName)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var process = Process.Start(info);
            // Process.Start can return null even without throwing. That counts as a failure.
            return process != null;
        }
        catch (Win32Exception)
        {
            return false; // UAC prompt declined
        }
    }

    /// <summary>
    /// Sends the stop, elevated, and waits up to 30 seconds for sc.exe. A service that is not
    /// running counts as stopped, and one whose stop is still under way counts as done.
    /// </summary>
    public static bool TryStopService()
    {
        // `WindowStyle = Hidden` keeps the elevation prompt as the only visible UI.
        try
        {
            // Same elevation setup as TryStartService.
            var info = new ProcessStartInfo("sc.exe", "stop " + ServiceName)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var process = Process.Start(info);
            if (process == null) return false;
            // Waiting for sc.exe stops a fast second click from starting while a stop is
            // still completing in the background.
            process.WaitForExit(30000);
            // Success covers three cases: sc.exe still running after 30 s, exit code 0, or 1062,
            // the code sc.exe returns when the service is not running.
            return !process.HasExited || process.ExitCode == 0 || process.ExitCode == 1062;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    public static void OpenLogFolder()
    {
        // Creating the folder first means Explorer opens it even before the first log is written.
        // Nothing happens if it already exists.
        Directory.CreateDirectory(LogFolder);
        // The path is quoted so any space in it stays one argument.
        var info = new ProcessStartInfo("explorer.exe", "\"" + LogFolder + "\"") { UseShellExecute = true };
        Process.Start(info)?.Dispose();
    }

    /// <summary>Start with Windows for the logged-in user. CurrentUser, needs no administrator.</summary>
    public static bool StartsWithWindows
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Any string value counts as on, even one pointing at another executable path.
            return key?.GetValue(RunValue) is string;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted for spaces. --startup makes the launch at sign-in silent.
            if (value)
                key.SetValue(RunValue, "\"" + Application.ExecutablePath + "\" --startup");
            else
                key.DeleteValue(RunValue, throwOnMissingValue: false);
        }
    }
}
