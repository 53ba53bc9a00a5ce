/*
 * Keeps a notification-area icon in step with a background sync service and opens the sign-in,
 * setup or status window that fits what the service reports. The constructor builds the menu and
 * icon, shows a "not answering" state and starts a timer that first fires after 300 ms and then
 * every 5 seconds. Each tick calls PollAsync, which asks the service for status and repaints
 * through Apply on an answer or ApplyDown when there is none, then decides whether to open a form.
 * Menu actions go through Feedback, which shows a balloon and polls again at once. A second launch
 * signals a wait handle, and a thread-pool callback passes ShowMain to the UI thread through a
 * hidden control.
 */
using System.Drawing;
using System.Threading;
using Valralin.TallySync.Core;
using Valralin.TallySync.Core.Ipc;

namespace Valralin.TallySync.Tray;

/// <summary>The notification-area icon. No window of its own: icon, one menu and popups.</summary>
internal sealed class TrayContext : ApplicationContext
{
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu;
    /// <summary>
    /// Held as fields because Apply and ApplyDown rewrite their text, visibility and enabled state
    /// on every poll.
    /// </summary>
    private readonly ToolStripMenuItem
        _header,
        _detail,
        _syncNow,
        _deleteCheck,
        _pause,
        _resume,
        _startService,
        _status,
        _settings,
        _openValralin,
        _signIn,
        _account,
        _signOut,
        _autoStart;
    private readonly ToolStripSeparator _openValralinLine;
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// Last status the service sent; ApplyDown does not clear it, so the pause submenu, the website
    /// item and ShowMain keep reading the last picture while the service is quiet.
    /// </summary>
    private StatusDto? _last;
    /// <summary>
    /// True after a successful status answer and false after ApplyDown; Apply uses it to skip
    /// change balloons after an outage, and the form-opening checks in PollAsync depend on it.
    /// </summary>
    private bool _serviceUp;
    private bool _firstPoll = true;
    /// <summary>
    /// Timer ticks, menu opening, Feedback and form closes all call PollAsync; while one call
    /// awaits the service, the others return at once instead of stacking requests.
    /// </summary>
    private bool _polling;
    private bool _openSettingsOnStart;
    private bool _settingsOffered;
    /// <summary>
    /// Holds the overdue result of the previous Apply, so the overdue balloon fires only when the
    /// status moves into overdue.
    /// </summary>
    private bool _overdueShown;
    /// <summary>
    /// Counts consecutive status requests that failed while the service was running but did not
    /// answer; any answer resets it to zero.
    /// </summary>
    private int _missedAnswers;
    private bool _loginOffered;
    private StatusForm? _statusForm;
    private SettingsForm? _settingsForm;
    private LoginForm? _loginForm;
    private bool _showOnStart;
    private readonly DateTime _startedUtc = DateTime.UtcNow;
    /// <summary>
    /// Hidden control whose window handle lets the thread-pool callback post work to the UI thread
    /// with BeginInvoke.
    /// </summary>
    private readonly Control _invoker = new();

    /// <summary>
    /// Kept so Dispose can unregister the wait.
    /// </summary>
    private readonly RegisteredWaitHandle? _showWait;

    /// <summary>
    /// Header dot images cached by state name, or "down" when there is no state, so each colour is
    /// drawn once.
    /// </summary>
    private readonly Dictionary<string, Image> _dots = new();

    public TrayContext(bool openSettingsOnStart, bool showWindow = true, EventWaitHandle? showRequests = null)
    {
        _menu = new ContextMenuStrip();
        _header = new ToolStripMenuItem();
        _detail = new ToolStripMenuItem { Enabled = false };
        _syncNow = new ToolStripMenuItem("Sync now");
        _deleteCheck = new ToolStripMenuItem("Sync now with full delete check");
        _pause = new ToolStripMenuItem("Pause syncing");
        _resume = new ToolStripMenuItem("Resume syncing");
        _startService = new ToolStripMenuItem("Start the TallySync service");
        _status = new ToolStripMenuItem("Status and history...");
        _settings = new ToolStripMenuItem("Setup...");
        _openValralin = new ToolStripMenuItem("Open Valralin website (chat and reports)") { Visible = false };
        _openValralinLine = new ToolStripSeparator { Visible = false };
        _signIn = new ToolStripMenuItem("Sign in to Valralin...");
        _account = new ToolStripMenuItem { Enabled = false };
        _signOut = new ToolStripMenuItem("Sign out (stops syncing)");
        _autoStart = new ToolStripMenuItem("Show this icon when Windows starts") { CheckOnClick = true };
        // The short first interval gives a quick first answer; PollAsync raises it to 5000 ms on
        // its first run.
        _timer = new System.Windows.Forms.Timer { Interval = 300 };
        _openSettingsOnStart = openSettingsOnStart;

        _showOnStart = showWindow;

        // A second launch asks us to show the right window; ours is already running.
        _invoker.CreateControl();
        // The callback runs on a thread-pool thread and must not touch forms, so it posts ShowMain
        // to the UI thread. With executeOnlyOnce false, every signal from a later launch is
        // handled. If the hidden control has no handle, the request is dropped.
        if (showRequests is not null)
        {
            _showWait = ThreadPool.RegisterWaitForSingleObject(showRequests,
                (_, _) =>
                {
                    if (_invoker.IsHandleCreated)
                    {
                        _ = _invoker.BeginInvoke(ShowMain);
                    }
                },
                null,
                Timeout.Infinite,
                executeOnlyOnce: false);
        }

        BuildMenu();
        // Starts with the same icon ApplyDown uses, because nothing is known until the first
        // answer arrives.
        _icon = new NotifyIcon
        {
            Icon = TrayIcons.For(null),
            Text = "Valralin TallySync",
            ContextMenuStrip = _menu,
            Visible = true
        };
        _icon.MouseClick += (_, e) =>
        {
            // Only a left click opens a window; a right click shows the context menu attached
            // below.
            if (e.Button == MouseButtons.Left)
            {
                ShowStatus();
            }
        };
        _icon.BalloonTipClicked += (_, _) => ShowStatus();

        // Before the first answer the menu shows the "not answering" state with every action
        // greyed. Because _serviceUp is false, the "stopped" balloon does not fire.
        ApplyDown("Connecting to the TallySync service...", false);
        _serviceUp = false;
        // The timer starts last because PollAsync writes to the icon and menu items created above.
        _timer.Tick += async (_, _) => await PollAsync(); _timer.Start();
    }

    private void BuildMenu()
    {
        _header.Font = new Font(_menu.Font, FontStyle.Bold);
        _header.Click += (_, _) => ShowStatus();
        _menu.Renderer = new ToolStripProfessionalRenderer(new ProfessionalColorTable { UseSystemColors = true });

        // A sync that failed earlier often works afterwards (the PC was waking up, a
        // service was restarting), so syncing again from the menu is the first thing to
        // suggest. Verifying what has been deleted from Tally is not needed for that.
        _syncNow.Click += async (_, _) => Feedback(await ServiceClient.SyncNowAsync());
        _deleteCheck.Click += async (_, _) => Feedback(await ServiceClient.SyncNowAsync(fullDeleteCheck: true));

        // Filled once with no status so the submenu has items, then refilled from _last each time
        // it opens. Run shows the result of each pause choice as a balloon.
        PauseMenu.Fill(_pause.DropDownItems, null, Run);
        _pause.DropDownOpening += (_, _) => PauseMenu.Fill(_pause.DropDownItems, _last, Run);
        _resume.Click += async (_, _) => Feedback(await ServiceClient.ResumeAsync());
        _startService.Click += (_, _) =>
        {
            // A balloon appears only when the start request succeeds; the next poll replaces the
            // menu state once the service answers.
            if (ServiceClient.TryStartService())
            {
                _icon.ShowBalloonTip(4000, "Valralin TallySync", "Starting the service...", ToolTipIcon.Info);
            }
        };
        _status.Click += (_, _) => ShowStatus();
        _settings.Click += (_, _) => ShowSettings();
        _openValralin.Font = new Font(_menu.Font, FontStyle.Bold);
        // Falls back to an empty address when no status has arrived, although the item stays
        // hidden until a status carries a website address.
        _openValralin.Click += (_, _) => Ui.OpenValralin(null, _last?.WebAppUrl ?? string.Empty);
        _signIn.Font = new Font(_menu.Font, FontStyle.Bold);
        _signIn.Click += (_, _) => ShowLogin();
        _signOut.Click += async (_, _) => await SignOutAsync();

        // Checked is set before the handler is attached, so loading the current value does not
        // write it back.
        _autoStart.Checked = ServiceClient.StartsWithWindows;
        _autoStart.CheckedChanged += (_, _) => ServiceClient.StartsWithWindows = _autoStart.Checked;

        _menu.Items.AddRange(
        [
            _header,
            _detail,
            new ToolStripSeparator(),
            _openValralin,
            _openValralinLine,
            _syncNow,
            _deleteCheck,
            _pause,
            _resume,
            _startService,
            new ToolStripSeparator(),
            _status,
            _settings,
            new ToolStripMenuItem("Open log folder", null, (_, _) => ServiceClient.OpenLogFolder()),
            new ToolStripSeparator(),
            _signIn,
            _account,
            _signOut,
            new ToolStripSeparator(),
            _autoStart,
            new ToolStripMenuItem("Hide icon (keep syncing)", null, (_, _) => ExitThread()),
            new ToolStripMenuItem("Quit TallySync (stop syncing)", null, (_, _) => Quit())
        ]);

        // Opening the menu asks for fresh status, but the menu opens straight away and updates
        // when the answer arrives; if a poll is already running, this one is skipped.
        _menu.Opening += async (_, _) => await PollAsync();
    }

    /// <summary>
    /// Defaults to No. The icon goes away only when the service was actually stopped; otherwise the
    /// user is pointed to the hide and pause options and the icon stays.
    /// </summary>
    private void Quit()
    {
        var answer = MessageBox.Show(
            "Stop syncing and close TallySync?\n\nThe SQL Server copy stops updating until you open Valralin TallySync again and start the service, or until Windows restarts.\n\nWindows will ask for administrator approval to stop the service.",
            "Quit Valralin TallySync", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes)
        {
            return;
        }

        if (!ServiceClient.TryStopService())
        {
            _ = MessageBox.Show(
                "The service was not stopped (administrator approval was declined or the stop failed), so syncing continues.\n\nTo keep syncing but remove the icon, use \"Hide icon (keep syncing)\". To pause syncing without approval, use Pause.",
                "Quit Valralin TallySync", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        ExitThread();
    }

    private async Task PollAsync()
    {
        // Runs once, so later polls happen every 5 seconds whichever caller triggered the first
        // one.
        if (_firstPoll)
        {
            _firstPoll = false;
            _timer.Interval = 5000;
        }
        if (_polling)
        {
            return;
        }
        _polling = true;

        try
        {
            var status = await ServiceClient.StatusAsync();
            Apply(status);
            _missedAnswers = 0;
        }
        catch (ServiceUnavailableException ex)
        {
            // A single missed answer happens when the service is busy, often when the PC
            // wakes up; it is not a reason to shout. Keep the last picture for a while.
            if (!ex.NotRunning)
            {
                _missedAnswers++;
            }
            // Goes down at once when the service is not running, after three misses in a row, or
            // when no answer has ever arrived. Example: after two misses the old picture stays;
            // the third miss calls ApplyDown.
            if (ex.NotRunning || _missedAnswers >= 3 || !_serviceUp)
            {
                ApplyDown(ex.Message, ex.NotRunning);
            }
        }
        finally
        {
            _polling = false;
        }

        // Signing in is offered before setup.
        if (_serviceUp && _last is not null && !_last.SignedIn && !_loginOffered && _loginForm is null)
        {
            // Set before the window opens so later polls do not reopen it. Apply clears it only
            // once the service reports a sign-in, so a login window closed without signing in is
            // not offered again automatically.
            _loginOffered = true;
            ShowLogin();
        }

        // Setup opens once when requested at launch, or once per signed-in person when syncing is
        // not yet enabled, and never on top of an open setup window.
        if (_serviceUp && _last is not null && _last.SignedIn && _settingsForm is null && (_openSettingsOnStart || (!_settingsOffered && !_last.SyncEnabled)))
        {
            _openSettingsOnStart = false;
            _settingsOffered = true;
            ShowSettings();
        }

        // Wait until the service has reported at least once (or 30 seconds have passed),
        // so the window shows what the service knows rather than a guess.
        if (_showOnStart)
        {
            // Example: if the service never answers, the status window opens on the first poll
            // after 30 seconds have passed since start.
            if (_serviceUp || DateTime.UtcNow - _startedUtc > TimeSpan.FromSeconds(30))
            {
                _showOnStart = false;
                // The status window is not stacked over a login or setup window that a check above
                // has just opened.
                if (_loginForm is null && _settingsForm is null)
                {
                    ShowStatus();
                }
            }
        }
    }

    /// <summary>Brings the window that matches the current state, for second launches.</summary>
    private void ShowMain()
    {
        // If the service is down or has not answered, this falls through to ShowStatus, which
        // shows the status window.
        if (_serviceUp && _last is { SignedIn: false })
        {
            ShowLogin();
            return;
        }
        if (_serviceUp && _last is { SignedIn: true, SyncEnabled: false })
        {
            ShowSettings();
            return;
        }

        ShowStatus();
    }

    private void Apply(StatusDto status)
    {
        // The previous state counts only while the service was up, so the first answer after an
        // outage raises no state-change balloon.
        var previous = _serviceUp ? _last?.State : null;
        _last = status;
        _serviceUp = true;

        var overdue = UiText.IsOverdue(status);
        // An overdue service is drawn as Error whatever state it last reported.
        var shown = overdue ? SyncState.Error : status.State;
        _icon.Icon = TrayIcons.For(shown);
        SetHeaderDot(shown);
        // Kept to 127 characters, the tooltip length NotifyIcon accepts.
        _icon.Text = UiText.Truncate(
            overdue ? "TallySync: not responding\n" + UiText.OverdueMessage(status) : "TallySync: " + UiText.State(status.State) + "\n" + status.Message, 127);
        // Example: three companies give "3 Tally companies: " and the state; one company with a
        // name gives the name, a colon and the state.
        _header.Text = UiText.Truncate(
            status.Companies.Count > 1
                ? $"{status.Companies.Count} Tally companies: {UiText.State(status.State)}"
                : string.IsNullOrWhiteSpace(status.CompanyName)
                    ? "TallySync: " + UiText.State(status.State)
                    : status.CompanyName + ": " + UiText.State(status.State), 70);
        _detail.Text = UiText.Truncate(status.LastSyncUtc is null ? status.Message : "Last sync " + UiText.When(status.LastSyncUtc), 80);

        // Actions that cannot succeed are greyed rather than offered, so the menu never
        // invites someone to press something that will fail.
        var pausedEverywhere = PauseMenu.AllPaused(status);
        var disconnected = status.State == SyncState.Disconnected;
        var signedIn = status.SignedIn;
        _pause.Text = status.Companies.Count > 1 ? "Pause or resume" : "Pause syncing";
        _resume.Text = status.Companies.Count > 1 ? "Resume all companies" : "Resume syncing";
        // Syncing needs a signed-in PC with syncing enabled, at least one company not paused, and
        // no lost connection.
        _syncNow.Enabled = _deleteCheck.Enabled = signedIn && status.SyncEnabled && !pausedEverywhere && !disconnected;
        // With one company fully paused, only Resume shows. With several companies, the Pause
        // submenu stays so each company can be handled, and Resume all appears beside it when
        // every company is paused.
        _pause.Visible = !pausedEverywhere || status.Companies.Count > 1;
        _pause.Enabled = _resume.Enabled = signedIn && status.SyncEnabled;
        _resume.Visible = pausedEverywhere;
        // The service answered, so it is running and the start item is hidden.
        _startService.Visible = false;
        _settings.Enabled = signedIn;
        _status.Enabled = signedIn && status.SyncEnabled;
        // Offered only when the service reports a website address.
        _openValralinLine.Visible = _openValralin.Visible = !string.IsNullOrWhiteSpace(status.WebAppUrl);

        // The status window is only for a signed-in PC with syncing on.
        if (!signedIn || !status.SyncEnabled)
        {
            // Closing the window clears _statusForm through its FormClosed handler.
            _statusForm?.Close();
        }

        // The next person to sign in at this PC must be offered setup; the flag must not
        // carry over from the one who signed out.
        if (!signedIn)
        {
            _settingsOffered = false;
        }

        _signIn.Visible = !signedIn;
        _account.Visible = _signOut.Visible = signedIn;
        // Set even while hidden, so the text is already current when a sign-in makes it visible.
        _account.Text = UiText.Truncate("Signed in as " + status.AccountEmail, 60);
        if (signedIn)
        {
            // Cleared so a later sign-out offers the login window again, and any open login window
            // closes once the service confirms the sign-in.
            _loginOffered = false;
            _loginForm?.Close();
        }

        // One balloon the first time the service goes quiet, not one in every state: the
        // icon and the menu carry the ongoing message, and repeated popups are noise.
        if (overdue && !_overdueShown)
        {
            _icon.ShowBalloonTip(8000, "TallySync is not responding", UiText.Truncate(UiText.OverdueMessage(status), 250), ToolTipIcon.Error);
        }
        // Rewritten on each answer, so recovering and later becoming overdue again shows the
        // balloon a second time.
        _overdueShown = overdue;

        // Balloons appear only on a change of state. Error, Disconnected and SignedOut are checked
        // first; the two recovery messages need the state to move from Disconnected or Error into
        // Ready or Syncing.
        if (previous is { } before && before != status.State)
        {
            if (status.State == SyncState.Error)
            {
                _icon.ShowBalloonTip(8000, "TallySync needs attention", UiText.Truncate(status.Message, 250), ToolTipIcon.Error);
            }
            else if (status.State == SyncState.Disconnected)
            {
                _icon.ShowBalloonTip(6000, "TallySync disconnected", UiText.Truncate(status.Message, 250), ToolTipIcon.Warning);
            }
            else if (status.State == SyncState.SignedOut)
            {
                _icon.ShowBalloonTip(8000, "TallySync signed out", UiText.Truncate(status.Message, 250), ToolTipIcon.Warning);
            }
            else if (before == SyncState.Disconnected && status.State is SyncState.Ready or SyncState.Syncing)
            {
                _icon.ShowBalloonTip(4000, "TallySync reconnected", "The connection is back; syncing resumed.", ToolTipIcon.Info);
            }
            else if (before == SyncState.Error && status.State is SyncState.Ready or SyncState.Syncing)
            {
                _icon.ShowBalloonTip(4000, "TallySync", "Syncing is working again.", ToolTipIcon.Info);
            }
        }
    }

    private void ApplyDown(string reason, bool notRunning)
    {
        // Kept so the "stopped" balloon fires only when a service that was answering is found not
        // running.
        var wasUp = _serviceUp;
        _serviceUp = false;
        _icon.Icon = TrayIcons.For(null);
        SetHeaderDot(null);
        _icon.Text = UiText.Truncate("TallySync: service " + (notRunning ? "not running" : "not answering") + "\n" + reason, 127);
        _header.Text = notRunning ? "TallySync service is not running" : "TallySync service is not answering";
        _detail.Text = UiText.Truncate(reason, 80);
        _syncNow.Enabled = _deleteCheck.Enabled = false;
        _pause.Visible = true;
        _pause.Enabled = false;
        _resume.Visible = false;
        _settings.Enabled = false;
        // The status window stays reachable while the service is down; the other actions are
        // greyed or hidden because they need an answering service.
        _status.Enabled = true;
        _signIn.Visible = _account.Visible = _signOut.Visible = false;
        // The start item appears only when the service is installed.
        _startService.Visible = ServiceClient.IsServiceInstalled();

        if (wasUp && notRunning)
        {
            _icon.ShowBalloonTip(8000, "TallySync stopped", "The TallySync service stopped; Tally is not being synced.", ToolTipIcon.Warning);
        }
    }

    private void SetHeaderDot(SyncState? state)
    {
        var key = state?.ToString() ?? "down";
        if (!_dots.TryGetValue(key, out var image))
        {
            image = _dots[key] = Ui.DotImage(TrayIcons.ColorFor(state));
        }
        _header.Image = image;
    }

    /// <summary>
    /// Passed to PauseMenu as its callback; it awaits the request and shows the outcome.
    /// </summary>
    private async void Run(Task<(bool ok, string message, PipeResponse data)> request) => Feedback(await request);

    private void Feedback((bool ok, string message, PipeResponse? data) result)
    {
        // Failures stay on screen longer (8 s against 3 s). The poll that follows updates the
        // menu, unless a poll is already running.
        _icon.ShowBalloonTip(result.ok ? 3000 : 8000, "Valralin TallySync", UiText.Truncate(result.message, 250), result.ok ? ToolTipIcon.Info : ToolTipIcon.Warning);
        _ = PollAsync();
    }

    private bool SetupDone => _last is { SignedIn: true, SyncEnabled: true };

    /// <summary>
    /// Redirects to login when the service reports no sign-in, and to setup when setup is not done,
    /// so the status window only opens for a finished setup or when the service is down.
    /// </summary>
    private void ShowStatus()
    {
        if (_serviceUp && _last is { SignedIn: false })
        {
            ShowLogin();
            return;
        }
        if (_serviceUp && !SetupDone)
        {
            ShowSettings();
            return;
        }
        // A single status window is reused; a new one is made only when none exists or the old one
        // was disposed.
        if (_statusForm is null || _statusForm.IsDisposed)
        {
            // The status window gets ShowSettings so it can open setup through the same single
            // instance.
            _statusForm = new StatusForm(ShowSettings);
            _statusForm.FormClosed += (_, _) => _statusForm = null;
            _statusForm.Show();
        }
        BringToFront(_statusForm);
    }

    private void ShowSettings()
    {
        if (_settingsForm is null || _settingsForm.IsDisposed)
        {
            _settingsForm = new SettingsForm();
            _settingsForm.FormClosed += (_, _) =>
            {
                _settingsForm = null;
                // Polling on close lets the menu show any changes saved in setup without waiting
                // for the timer.
                _ = PollAsync();
            };
            _settingsForm.Show();
        }
        BringToFront(_settingsForm);
    }

    private void ShowLogin()
    {
        if (_loginForm is null || _loginForm.IsDisposed)
        {
            _loginForm = new LoginForm();
            _loginForm.FormClosed += (_, _) =>
            {
                // Read before the field is cleared, because the field is the only reference this
                // handler uses.
                var signedIn = _loginForm?.DialogResult == DialogResult.OK;
                _loginForm = null;
                if (signedIn)
                {
                    _icon.ShowBalloonTip(3000, "Valralin TallySync", "Signed in.", ToolTipIcon.Info);
                }
                _ = PollAsync();
            };
            _loginForm.Show();
        }
        BringToFront(_loginForm);
    }

    private async Task SignOutAsync()
    {
        // Defaults to No; the service's answer is shown as a balloon and followed by a poll.
        if (MessageBox.Show("Sign out of Valralin?\n\nSyncing stops on this PC until someone signs in again.",
                "Sign out", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }
        Feedback(await ServiceClient.LogoutAsync());
    }

    private static void BringToFront(Form form)
    {
        // A minimized window is restored first, because Activate alone would leave it minimized.
        if (form.WindowState == FormWindowState.Minimized)
        {
            form.WindowState = FormWindowState.Normal;
        }
        form.Activate();
    }

    protected override void ExitThreadCore()
    {
        // Hidden before the message loop ends so the icon does not linger in the notification
        // area.
        _icon.Visible = false;
        base.ExitThreadCore();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer stops and the wait is unregistered before the hidden control is disposed,
            // so no tick or second-launch callback reaches disposed objects.
            _timer.Dispose();
            _ = (_showWait?.Unregister(null));
            _invoker.Dispose();
            _icon.Visible = false;
            _icon.Dispose();
            _menu.Dispose();
        }
        base.Dispose(disposing);
    }
}
