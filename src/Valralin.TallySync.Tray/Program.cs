using System.IO;
using System.Threading;

namespace Valralin.TallySync.Tray;

/// <summary>
/// Runs the tray icon for the logged-in user. Only one copy at a time; a second start
/// brings up the existing icon. The icon is not launched with a window when the PC
/// starts with Windows.
/// </summary>
internal static class Program
{
    // Set by a second start to bring up the running icon.
    private const string ShowEventName = "Local\\Valralin.TallySync.Tray.Show";

    [STAThread]
    private static void Main(string[] args)
    {
        // The mutex lives until Main returns. "Local\" limits it to this session, so each
        // signed-in user gets their own icon.
        using var single = new Mutex(true, "Local\\Valralin.TallySync.Tray", out var owns);
        if (!owns)
        {
            // The first copy may not have created the event yet. Then the second start just exits
            // without showing anything.
            try
            {
                using var show = EventWaitHandle.OpenExisting(ShowEventName);
                show.Set();
            }
            catch (Exception ex) when (ex is WaitHandleCannotBeOpenedException or UnauthorizedAccessException or IOException)
            {
            }
            return;
        }

        // Auto-reset, so each Set from a later start wakes exactly one wait.
        using var showRequest = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);

        ApplicationConfiguration.Initialize();
        var openSettings = args.Any(a => a.Equals("--settings", StringComparison.OrdinalIgnoreCase));
        // --startup is the argument the Run key writes, so a launch at sign-in comes up without a
        // window.
        var silent = args.Any(a => a.Equals("--startup", StringComparison.OrdinalIgnoreCase));
        Application.Run(new TrayContext(openSettings, !silent, showRequest));
    }
}
