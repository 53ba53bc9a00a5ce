/*
 * Sets up Tally companies, database configuration and syncing through the service, and shows the
 * service's state and answers. LoadAsync reads settings and setup status through
 * ServiceClient.GetSetupAsync, and Fill paints them into the list, labels and buttons. Every
 * button sends one command through Act, which locks the buttons, shows the reply and then calls
 * LoadAsync, so the window shows the state the command left behind. Reads happen when the window
 * is activated, after each command, and every two seconds while a setup job or a removal runs. The
 * fields _loading, _filling, _intervalShown and _watchingSetup keep these repeated reads from
 * overlapping each other or overwriting what the user is typing.
 */
using Valralin.TallySync.Core.Ipc;

namespace Valralin.TallySync.Tray;

/// <summary>
/// Setup, in the steps the service's answers name: step 1 the Tally companies, step 2 Add Tally
/// configuration, step 4 how often to sync, with start, stop and reload. Step 3, the database
/// connection typed in by hand, is not here: the installation manages the connection. Every
/// answer is shown as the service words it; the window itself checks nothing the service checks.
/// </summary>
internal sealed class SettingsForm : Form
{
    /// <summary>
    /// Caps the width of hints and result labels so that long answers from the service wrap instead
    /// of widening the window.
    /// </summary>
    private const int TextWidth = 560;

    private readonly ListView _list;
    private readonly TextBox _name;
    private readonly TextBox _url;
    private readonly TextBox _from;
    private readonly TextBox _to;
    private readonly Button _save;
    private readonly Button _new;
    private readonly Button _remove;
    private readonly Label _removeError;
    private readonly Label _companyResult;

    private readonly Label _setupLine;
    private readonly Button _addConfiguration;
    private readonly Label _setupResult;

    private readonly NumericUpDown _interval;
    private readonly Label _syncLine;
    private readonly Button _start;
    private readonly Button _stop;
    private readonly ComboBox _reloadWhich;
    private readonly Button _reload;
    private readonly Label _syncResult;

    private readonly Label _loadResult;
    private readonly System.Windows.Forms.Timer _timer;

    /// <summary>
    /// The settings last read from the service, or null until a read succeeds; StartAsync sends
    /// them back with only the interval changed.
    /// </summary>
    private SettingsDto? _settings;
    /// <summary>
    /// Set by the first Fill, after which the interval control keeps whatever the user has entered.
    /// </summary>
    private bool _intervalShown;
    /// <summary>
    /// Set when this window starts the setup job, so the first read that finds the job finished
    /// without an error reports "Done."; cleared once the job is not running.
    /// </summary>
    private bool _watchingSetup;
    /// <summary>
    /// Timer ticks, activation and Act can all call LoadAsync while an earlier read is still
    /// awaiting; this flag makes the later calls return at once.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True while Fill rebuilds the list, so the selection changes the rebuild makes do not copy a
    /// row into the input fields.
    /// </summary>
    private bool _filling;

    public SettingsForm()
    {
        _list = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Height = 130,
            Margin = new Padding(3, 0, 3, 6),
        };
        // The columns follow the order of the five values each row gets in Fill: name, URL, load
        // from, load to and the loaded period.
        foreach (var (text, width) in new[] { ("Company", 130), ("Tally URL", 125), ("Load from", 72), ("Load to", 72), ("Loaded", 155) })
            _list.Columns.Add(text, width);
        _name = Ui.Input("Company name");
        _url = Ui.Input("Tally URL");
        _from = Ui.Input("Load from");
        _to = Ui.Input("Load to");
        _name.PlaceholderText = "exactly as Tally shows it";
        _url.PlaceholderText = "http://localhost:9000";
        _from.PlaceholderText = "yyyy-MM-dd";
        _to.PlaceholderText = "yyyy-MM-dd, blank for today";
        _save = Ui.Primary("Save company");
        _new = Ui.Secondary("New");
        _remove = Ui.Secondary("Remove...");
        _removeError = Ui.Result(TextWidth);
        _companyResult = Ui.Result(TextWidth);

        _setupLine = new Label { AutoSize = true, MaximumSize = new Size(TextWidth, 0), Margin = new Padding(3, 0, 3, 6) };
        _addConfiguration = Ui.Primary("Add Tally configuration");
        _setupResult = Ui.Result(TextWidth);

        // Allows one minute to one day; Fill clamps the value the service stores into this range.
        _interval = new NumericUpDown { Minimum = 1, Maximum = 1440, Value = 15, Width = 70, Margin = new Padding(3, 2, 3, 6) };
        _syncLine = new Label { AutoSize = true, MaximumSize = new Size(TextWidth, 0), Margin = new Padding(3, 0, 3, 6) };
        _start = Ui.Primary("Start syncing");
        _stop = Ui.Secondary("Stop syncing");
        _reloadWhich = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, Margin = new Padding(3, 5, 3, 3) };
        _reload = Ui.Secondary("Reload from Tally...");
        _syncResult = Ui.Result(TextWidth);
        _loadResult = Ui.Result(TextWidth);

        // Layout is suspended while every control is added, then done once by PerformLayout.
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Ui.Apply(this);
        Text = "Valralin TallySync – Setup";
        Icon = TrayIcons.App;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(640, 720);
        MinimumSize = new Size(520, 400);

        // One auto-sized column holds all steps; the AutoScroll panel around it scrolls when the
        // content is taller than the window.
        var stack = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Padding = new Padding(20, 12, 20, 16),
        };
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Added first, so a failure to reach the service shows above every step.
        stack.Controls.Add(_loadResult);

        stack.Controls.Add(Step("Step 1: Tally companies"));
        stack.Controls.Add(Ui.Hint(
            "The companies copied into the database, each from the Tally that has it open, and the period its first load covers. " +
            "Choose a company in the list to change or remove it; removing a company also deletes its data from the database.", TextWidth));
        stack.Controls.Add(_list);
        stack.Controls.Add(_removeError);
        stack.Controls.Add(Pairs(("Company name", _name), ("Tally URL", _url), ("Load from", _from), ("Load to", _to)));
        stack.Controls.Add(Row(_save, _new, _remove));
        stack.Controls.Add(_companyResult);

        stack.Controls.Add(Step("Step 2: Add Tally configuration"));
        stack.Controls.Add(Ui.Hint(
            "Creates the database and its tables, then sets up ValralinAI's connection for your company. " +
            "It can take a few minutes; running it again is safe.", TextWidth));
        stack.Controls.Add(_setupLine);
        stack.Controls.Add(Row(_addConfiguration));
        stack.Controls.Add(_setupResult);

        stack.Controls.Add(Step("Step 4: Sync"));
        stack.Controls.Add(Ui.Hint(
            "How often the changes made in Tally are copied. A company never loaded gets its whole period first.", TextWidth));
        stack.Controls.Add(Row(Ui.FieldLabel("Sync every"), _interval, Ui.FieldLabel("minutes")));
        stack.Controls.Add(_syncLine);
        stack.Controls.Add(Row(_start, _stop));
        stack.Controls.Add(Ui.FieldLabel("Reload: load again in full from Tally"));
        stack.Controls.Add(Row(_reloadWhich, _reload));
        stack.Controls.Add(_syncResult);

        var body = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        body.Controls.Add(stack);
        Controls.Add(body);
        ResumeLayout(false);
        PerformLayout();

        _list.SelectedIndexChanged += (_, _) => ShowSelected();
        _new.Click += (_, _) => Clear();
        _save.Click += async (_, _) => await SaveCompanyAsync();
        _remove.Click += async (_, _) => await RemoveCompanyAsync();
        _addConfiguration.Click += async (_, _) => await AddConfigurationAsync();
        _start.Click += async (_, _) => await StartAsync(reload: false);
        // Stop sends no settings, and its answer goes to the sync result like Start and Reload.
        _stop.Click += async (_, _) => await Act(_syncResult, ServiceClient.StopSyncAsync());
        _reload.Click += async (_, _) => await StartAsync(reload: true);

        // Asks again only while a job of the service runs: the setup job or a company's removal.
        _timer = new System.Windows.Forms.Timer { Interval = 2000 };
        _timer.Tick += async (_, _) => await LoadAsync();
        // Read again whenever the window comes forward: the service moves on while it is in the back.
        Activated += async (_, _) => await LoadAsync();
        // Stopping the timer keeps ticks from calling LoadAsync on a closed window.
        FormClosed += (_, _) => _timer.Stop();
    }

    private static Control Step(string title)
    {
        var heading = Ui.Heading2(title);
        heading.Margin = new Padding(0, 14, 0, 6);
        return heading;
    }

    /// <summary>Two label-over-input pairs a row, each half the width.</summary>
    private static TableLayoutPanel Pairs(params (string Label, TextBox Input)[] fields)
    {
        var grid = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(0) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        for (var i = 0; i < fields.Length; i++)
        {
            // Field i goes to column i % 2, its label on row i / 2 * 2 and its input on the row
            // below; with four fields, 0 and 1 fill rows 0 and 1, and 2 and 3 fill rows 2 and 3.
            grid.Controls.Add(Ui.FieldLabel(fields[i].Label), i % 2, i / 2 * 2);
            grid.Controls.Add(fields[i].Input, i % 2, i / 2 * 2 + 1);
        }
        return grid;
    }

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        // WrapContents false keeps all controls of a row on one line.
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
        row.Controls.AddRange(controls);
        return row;
    }

    private async Task LoadAsync()
    {
        if (_loading)
            return;
        _loading = true;
        try
        {
            var (ok, message, response) = await ServiceClient.GetSetupAsync();
            // The read can finish after the window was closed, and touching its disposed controls
            // would throw.
            if (IsDisposed)
                return;
            // The reply counts only when it succeeded and carries both settings and setup;
            // otherwise the error is shown and the window keeps what it showed before.
            if (!ok || response.Settings is null || response.Setup is null)
            {
                Ui.ShowResult(_loadResult, false, ok ? "The service sent no setup." : message);
                return;
            }
            _loadResult.Visible = false;
            _settings = response.Settings;
            Fill(_settings, response.Setup);
        }
        finally
        {
            _loading = false;
        }
    }

    private void Fill(SettingsDto settings, SetupDto setup)
    {
        // The selected name is kept before the list is cleared, so the same company stays selected
        // after the rebuild.
        var selected = Selected();
        // Selecting the row again must not overwrite what is being typed into its fields.
        _filling = true;
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var c in settings.Companies)
        {
            // A company with no loaded period shows "not yet", and a removal in progress overrides
            // both states.
            var loaded = setup.Loaded.FirstOrDefault(l => Same(l.Company, c.Name));
            var data = setup.Removing.Any(r => Same(r, c.Name)) ? "being removed..."
                : loaded is null ? "not yet" : $"{loaded.From} to {loaded.To}";
            // Tag carries the CompanyDto that ShowSelected copies into the fields; a blank LoadTo
            // shows as "today", as the placeholder says.
            _list.Items.Add(new ListViewItem([c.Name, c.TallyUrl, c.LoadFrom, c.LoadTo.Length == 0 ? "today" : c.LoadTo, data]) { Tag = c });
        }
        // A removed company leaves the list at once; while its data is deleted it is still shown.
        foreach (var name in setup.Removing.Where(r => !settings.Companies.Any(c => Same(c.Name, r))))
            _list.Items.Add(new ListViewItem([name, "", "", "", "being removed..."]));
        // Rows are matched to the kept selection by name, using Same.
        foreach (ListViewItem item in _list.Items)
            item.Selected = selected is not null && Same(item.Text, selected);
        _list.EndUpdate();
        _filling = false;

        // Hidden on every fill and shown again only while the service still reports a removal
        // error.
        _removeError.Visible = false;
        if (setup.RemoveError is { Length: > 0 } removeError)
            Ui.ShowResult(_removeError, false, removeError);

        // Three states: configured with the database ready, with the database name when there is
        // one; database ready only; otherwise "Not added yet.", which also covers configured
        // without a ready database.
        _setupLine.Text = setup.ValralinConfiguredUtc is { } configured && setup.DatabaseReadyUtc is not null
            ? $"Added {UiText.When(configured)}" + (string.IsNullOrEmpty(setup.Database) ? "." : $": database {setup.Database}.")
            : setup.DatabaseReadyUtc is not null
                ? "The database is ready; ValralinAI's connection is not set up yet."
                : "Not added yet.";
        // The running job's progress comes first, then its error, and "Done." appears only when
        // this window started the job.
        if (setup.SetupRunning)
            Ui.ShowResult(_setupResult, null, setup.SetupProgress ?? "Working...");
        else if (setup.SetupError is { Length: > 0 } setupError)
            Ui.ShowResult(_setupResult, false, setupError);
        else if (_watchingSetup)
            Ui.ShowResult(_setupResult, true, "Done. " + _setupLine.Text);
        // Cleared once a read finds the job stopped, so later reads do not report "Done." again.
        _watchingSetup &= setup.SetupRunning;
        _addConfiguration.Enabled = !setup.SetupRunning;

        // The interval is read once, so a poll does not undo what is being typed.
        if (!_intervalShown)
        {
            _intervalShown = true;
            // Setting NumericUpDown.Value outside its range throws, so the stored value is clamped
            // first: 0 becomes 1 and 2000 becomes 1440.
            _interval.Value = Math.Clamp(settings.SyncIntervalMinutes, (int)_interval.Minimum, (int)_interval.Maximum);
        }
        _syncLine.Text = setup.SyncEnabled ? "Syncing is on." : "Syncing is off.";
        // While syncing is on, the same start request only saves the new interval, so the button
        // is labelled Save.
        _start.Text = setup.SyncEnabled ? "Save" : "Start syncing";
        _stop.Enabled = setup.SyncEnabled;

        // Index 0 is "All companies", so only the name of a chosen company is remembered.
        var which = _reloadWhich.SelectedIndex > 0 ? _reloadWhich.SelectedItem as string : null;
        _reloadWhich.BeginUpdate();
        _reloadWhich.Items.Clear();
        _reloadWhich.Items.Add("All companies");
        foreach (var c in settings.Companies)
            _reloadWhich.Items.Add(c.Name);
        // IndexOf gives -1 when the remembered company is no longer listed, and Math.Max turns
        // that into 0, all companies.
        _reloadWhich.SelectedIndex = Math.Max(0, which is null ? 0 : _reloadWhich.Items.IndexOf(which));
        _reloadWhich.EndUpdate();

        // Polling runs only while a job is in progress, and the first fill that finds none stops
        // it.
        if (setup.SetupRunning || setup.Removing.Count > 0)
            _timer.Start();
        else
            _timer.Stop();
    }

    private string? Selected() => _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Text : null;

    private void ShowSelected()
    {
        // Rows for companies being removed have no CompanyDto tag and fill nothing.
        if (_filling || _list.SelectedItems.Count == 0 || _list.SelectedItems[0].Tag is not CompanyDto c)
            return;
        _name.Text = c.Name;
        _url.Text = c.TallyUrl;
        _from.Text = c.LoadFrom;
        _to.Text = c.LoadTo;
    }

    private void Clear()
    {
        // Clearing the selection raises SelectedIndexChanged, but ShowSelected returns when
        // nothing is selected.
        _list.SelectedItems.Clear();
        _name.Clear();
        _url.Clear();
        _from.Clear();
        _to.Clear();
        _companyResult.Visible = false;
        _name.Focus();
    }

    private async Task SaveCompanyAsync()
    {
        // A company whose name is already listed is changed; any other is added.
        var company = new CompanyDto
        {
            Name = _name.Text.Trim(),
            TallyUrl = _url.Text.Trim(),
            LoadFrom = _from.Text.Trim(),
            LoadTo = _to.Text.Trim(),
        };
        // Values are sent trimmed and unchecked; the service validates them and decides between
        // add and change.
        await Act(_companyResult, ServiceClient.SaveCompanyAsync(company));
    }

    private async Task RemoveCompanyAsync()
    {
        // Removal uses the row selected in the list, not the name typed in the field.
        var name = Selected();
        if (name is null)
        {
            Ui.ShowResult(_companyResult, false, "Choose the company to remove in the list.");
            return;
        }
        // No is the default button, so pressing Enter does not remove the company.
        if (MessageBox.Show(this, $"Remove {name}?\n\nIt is no longer synced, and its data is deleted from the database.",
                "Remove a Tally company", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        // The fields are cleared only when the service accepted the removal.
        if (await Act(_companyResult, ServiceClient.RemoveCompanyAsync(name)))
            Clear();
    }

    private async Task AddConfigurationAsync()
    {
        // The answer only says the job started; its progress and outcome come with the setup.
        _watchingSetup = true;
        // A failed start means no job will run, so there is nothing to watch.
        if (!await Act(_setupResult, ServiceClient.SetupDatabaseAsync()))
            _watchingSetup = false;
    }

    private async Task StartAsync(bool reload)
    {
        // The service takes only the interval from these settings; the rest it keeps as saved.
        var settings = _settings ?? new SettingsDto();
        // Before the first successful read, a new SettingsDto carries only this interval.
        settings.SyncIntervalMinutes = (int)_interval.Value;
        string? company = null;
        if (reload)
        {
            // A null company asks the service to reload every company.
            company = _reloadWhich.SelectedIndex > 0 ? _reloadWhich.SelectedItem as string : null;
            if (MessageBox.Show(this, $"Reload {company ?? "every company"} from Tally?\n\nThe data is loaded again in full, which can take a while.",
                    "Reload from Tally", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
        }
        await Act(_syncResult, ServiceClient.StartSyncAsync(settings, reload, company));
    }

    /// <summary>Sends one command with the buttons locked, shows its answer, then reads the setup again.</summary>
    private async Task<bool> Act(Label result, Task<(bool Ok, string Message, PipeResponse Response)> request)
    {
        // The reload choice and the interval stay enabled while a command runs; only these buttons
        // are locked.
        var buttons = new[] { _save, _new, _remove, _addConfiguration, _start, _stop, _reload };
        // The previous states are restored afterwards, so buttons that Fill disabled, such as Stop
        // while syncing is off, are not switched on.
        var enabled = buttons.Select(b => b.Enabled).ToArray();
        UseWaitCursor = true;
        foreach (var button in buttons)
            button.Enabled = false;
        Ui.ShowResult(result, null, "Asking the service...");
        var (ok, message, _) = await request;
        // When the window closed during the wait, its controls are left alone and only the outcome
        // is returned.
        if (IsDisposed)
            return ok;
        UseWaitCursor = false;
        for (var i = 0; i < buttons.Length; i++)
            buttons[i].Enabled = enabled[i];
        Ui.ShowResult(result, ok, message);
        // If a read is already running, this call returns at once and that read updates the
        // window.
        await LoadAsync();
        return ok;
    }

    /// <summary>As the service matches company names: trimmed, ignoring case.</summary>
    private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    protected override void Dispose(bool disposing)
    {
        // The timer is a component the form does not own through its controls, so it is disposed
        // here.
        if (disposing)
            _timer.Dispose();
        base.Dispose(disposing);
    }
}
