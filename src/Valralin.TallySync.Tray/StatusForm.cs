/*
 * Builds the window once in the constructor, then keeps it current through AskAsync, which the
 * timer tick, the first showing and the Refresh button all call. AskAsync asks the service client
 * for status with runs and passes the answer to Fill, or the exception's message to Down when the
 * service cannot be reached. The _asking flag shared by these callers lets only one request run at
 * a time. Fill rewrites every label and both lists, while Down resets the state, message,
 * connections and times but leaves the account line and the lists as they were. Dot images are
 * cached per colour and disposed with the form, after its controls.
 */
using Valralin.TallySync.Core;
using Valralin.TallySync.Core.Ipc;

namespace Valralin.TallySync.Tray;

/// <summary>
/// "Status and history": the service's state and message, each company, the connections, the
/// last and next sync, and the recent runs. It asks the service again every 5 seconds while it
/// is open, and offers setup.
/// </summary>
internal sealed class StatusForm : Form
{
    private readonly PictureBox _dot;
    private readonly Label _state;
    private readonly Label _message;
    private readonly Label _connections;
    private readonly Label _times;
    private readonly Label _account;
    private readonly ListView _companies;
    private readonly ListView _runs;
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// One image per colour, made on first use by Dot and kept until Dispose, so a refresh every
    /// five seconds reuses the bitmap instead of drawing a new one.
    /// </summary>
    private readonly Dictionary<Color, Image> _dots = new();
    /// <summary>
    /// Every caller is a UI-thread event (Forms timer, Shown, Click) and the awaits resume on that
    /// thread, so a plain bool is enough to guard the request.
    /// </summary>
    private bool _asking;

    public StatusForm(Action openSettings)
    {
        // Layout is held while the controls are built, then resumed and run once with
        // PerformLayout after all of them are added, instead of after each addition.
        SuspendLayout();
        // The sizes below are in pixels for a 96 dpi design, and Dpi auto-scaling enlarges them on
        // displays with higher scaling.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Ui.Apply(this);
        Text = "Valralin TallySync – Status and history";
        Icon = TrayIcons.App;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(820, 600);
        MinimumSize = new Size(560, 420);

        _dot = new PictureBox { Size = new Size(16, 16), Margin = new Padding(0, 10, 4, 0) };
        // Starts with the text of a null state, the same one Down shows, until the first answer
        // arrives.
        _state = (Label)Ui.Heading2(UiText.State(null));
        // A MaximumSize height of 0 lets the label wrap at 780 pixels and grow downwards to fit
        // long messages.
        _message = new Label { AutoSize = true, MaximumSize = new Size(780, 0), Margin = new Padding(3, 0, 3, 6) };
        _connections = new Label { AutoSize = true, ForeColor = Ui.Muted, Margin = new Padding(3, 0, 3, 2) };
        _times = new Label { AutoSize = true, ForeColor = Ui.Muted, Margin = new Padding(3, 0, 3, 8) };
        _account = new Label { AutoSize = true, ForeColor = Ui.Muted, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 3, 0) };

        _companies = List(("Company", 140), ("State", 100), ("Last sync", 140), ("Next sync", 150), ("Message", 230));
        _runs = List(("Company", 130), ("Run", 90), ("Started", 130), ("Took", 70), ("Result", 80), ("Rows +/~/−", 100), ("Error", 160));

        var head = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        head.Controls.Add(_dot);
        head.Controls.Add(_state);

        var setup = Ui.Secondary("Setup...");
        setup.Click += (_, _) => openSettings();
        var refresh = Ui.Secondary("Refresh");
        refresh.Click += async (_, _) => await AskAsync();
        var close = Ui.Primary("Close");
        close.Click += (_, _) => Close();
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.RightToLeft, Anchor = AnchorStyles.Right, Margin = new Padding(0, 8, 0, 0) };
        // The right-to-left flow places the first control at the right edge, so Close is
        // rightmost, with Setup and then Refresh to its left.
        buttons.Controls.AddRange([close, setup, refresh]);
        var foot = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill, Margin = new Padding(0) };
        // The account label's column takes all the spare width, and the buttons' column is only as
        // wide as the buttons need.
        foot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foot.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        foot.Controls.Add(_account, 0, 0);
        foot.Controls.Add(buttons, 1, 0);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(16, 10, 16, 12) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var (control, percent) in new (Control, float)[]
        {
            (head, 0), (_message, 0), (_connections, 0), (_times, 0),
            (Ui.FieldLabel("Companies"), 0), (_companies, 35),
            (Ui.FieldLabel("Recent runs"), 0), (_runs, 65), (foot, 0),
        })
        {
            // A percent of 0 marks an auto-sized row, and the two lists share the height left
            // over, 35 to 65: for example, 300 spare pixels give 105 to Companies and 195 to
            // Recent runs.
            layout.RowStyles.Add(percent == 0 ? new RowStyle(SizeType.AutoSize) : new RowStyle(SizeType.Percent, percent));
            layout.Controls.Add(control);
        }
        Controls.Add(layout);
        // Escape presses Close.
        CancelButton = close;
        ResumeLayout(false);
        PerformLayout();

        _timer = new System.Windows.Forms.Timer { Interval = 5000 };
        _timer.Tick += async (_, _) => await AskAsync();
        // Polling begins only once the window is on screen, and the first answer is asked for at
        // once rather than after the first five-second tick.
        Shown += async (_, _) =>
        {
            _timer.Start();
            await AskAsync();
        };
        // Only stops the polling; the timer itself is disposed in Dispose.
        FormClosed += (_, _) => _timer.Stop();
    }

    private static ListView List(params (string Text, int Width)[] columns)
    {
        var list = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            Dock = DockStyle.Fill,
            Margin = new Padding(3, 0, 3, 8),
        };
        foreach (var (text, width) in columns)
            list.Columns.Add(text, width);
        return list;
    }

    /// <summary>One request at a time: a slow answer is not asked for again by the next tick.</summary>
    private async Task AskAsync()
    {
        if (_asking)
            return;
        _asking = true;
        try
        {
            var status = await ServiceClient.StatusAsync(includeRuns: true);
            // The form can be closed and disposed while the request is awaited, and the answer is
            // then dropped rather than written to disposed controls.
            if (!IsDisposed)
                Fill(status);
        }
        catch (ServiceUnavailableException ex)
        {
            // The last lists stay: they are still the last thing the service said.
            if (!IsDisposed)
                Down(ex.Message);
        }
        finally
        {
            // Cleared in finally, so the flag is released however the request ends and the next
            // tick can ask again.
            _asking = false;
        }
    }

    private void Fill(StatusDto s)
    {
        // When overdue, the dot takes the error colour and the message turns red with the overdue
        // text, whatever state the service reports.
        var overdue = UiText.IsOverdue(s);
        _dot.Image = Dot(TrayIcons.ColorFor(overdue ? SyncState.Error : s.State));
        // Adds progress only when a total is known, e.g. "Syncing (3 of 7)".
        _state.Text = UiText.State(s.State) + Progress(s.ProgressDone, s.ProgressTotal);
        _message.Text = overdue ? UiText.OverdueMessage(s) : s.Message;
        _message.ForeColor = overdue ? Ui.Bad : ForeColor;
        _connections.Text = UiText.Connections(s);
        _times.Text = $"Last sync: {UiText.When(s.LastSyncUtc)}   ·   Next sync: {UiText.When(s.NextRunUtc)}"
            + (s.PausedUntilUtc is { } until ? $"   ·   Paused until {UiText.When(until)}" : string.Empty);
        _account.Text = (s.SignedIn ? "Signed in as " + s.AccountEmail : "Not signed in")
            + (string.IsNullOrEmpty(s.Version) ? string.Empty : "   ·   service " + s.Version);

        // Five cells in column order; a paused company shows the Paused state, and if it has a
        // resume time, "resumes …" in place of its next run.
        Rows(_companies, s.Companies.Select(c => new[]
        {
            c.Name,
            (c.IsPaused ? UiText.State(SyncState.Paused) : UiText.State(c.State)) + Progress(c.ProgressDone, c.ProgressTotal),
            UiText.When(c.LastSyncUtc),
            c.IsPaused && c.PausedUntilUtc is { } resumes ? "resumes " + UiText.When(resumes) : UiText.When(c.NextRunUtc),
            c.Message,
        }));
        // Seven cells in column order; a run without a completion time shows "running" as its
        // duration.
        Rows(_runs, s.Runs.Select(r => new[]
        {
            r.Company,
            UiText.RunType(r.RunType),
            UiText.When(r.StartedUtc),
            r.CompletedUtc is { } done ? Took(done - r.StartedUtc) : "running",
            r.Status,
            $"+{r.RowsInserted} ~{r.RowsUpdated} −{r.RowsDeleted}",
            r.ErrorMessage ?? string.Empty,
        }));
    }

    private void Down(string reason)
    {
        _dot.Image = Dot(TrayIcons.ColorFor(null));
        _state.Text = UiText.State(null);
        _message.Text = reason;
        _message.ForeColor = ForeColor;
        _connections.Text = string.Empty;
        _times.Text = string.Empty;
    }

    private static void Rows(ListView list, IEnumerable<string[]> rows)
    {
        // The row at the top stays in view, so a refresh does not scroll the history back.
        var top = list.Items.Count > 0 ? list.TopItem?.Index ?? 0 : 0;
        // No redraw between Clear and the re-adding of the rows, so the list does not flicker.
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var row in rows)
            list.Items.Add(new ListViewItem(row));
        // Restored only if that row still exists: with top row 12, a new list of 40 rows scrolls
        // back to row 12, while a list of 10 rows stays at the top.
        if (top > 0 && top < list.Items.Count)
            list.TopItem = list.Items[top];
        list.EndUpdate();
    }

    /// <summary>
    /// A null done counts as 0, and a null or zero total gives no text.
    /// </summary>
    private static string Progress(int? done, int? total) =>
        total is > 0 ? $" ({done ?? 0} of {total})" : string.Empty;

    /// <summary>
    /// From one minute up, whole minutes and the seconds part, e.g. 125.4 s gives "2 min 5 s";
    /// below that, rounded seconds, so 42.6 s gives "43 s", and a negative span shows "0 s".
    /// </summary>
    private static string Took(TimeSpan span) =>
        span.TotalMinutes >= 1 ? $"{(int)span.TotalMinutes} min {span.Seconds} s" : $"{Math.Max(0, span.TotalSeconds):0} s";

    private Image Dot(Color color)
    {
        if (!_dots.TryGetValue(color, out var image))
            image = _dots[color] = Ui.DotImage(color);
        return image;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // After the controls, so no picture box still shows a disposed dot.
        if (disposing)
        {
            _timer.Dispose();
            foreach (var image in _dots.Values)
                image.Dispose();
        }
    }
}
