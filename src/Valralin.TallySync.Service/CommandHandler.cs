using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Valralin.TallySync.Core;
using Valralin.TallySync.Core.Ipc;
using Valralin.TallySync.Data;
using Valralin.TallySync.Engine;
using Valralin.TallySync.Tally;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Valralin.TallySync.Service;

/// <summary>
/// Handles the dashboard's commands: sign-in and sign-up, the status, sync now, pause and
/// resume, the settings, the Tally companies, and setting up the database the first time
/// (Add Tally configuration, which also links ValralinAI). Every command comes over the pipe
/// with the name of the caller.
/// </summary>
public sealed partial class CommandHandler
{
    private static readonly TimeSpan StatusSqlTimeout = TimeSpan.FromSeconds(4);
    private static readonly string Version = typeof(CommandHandler).Assembly.GetName().Version?.ToString(3) ?? "?";

    private readonly IOptionsMonitor<ServiceOptions> _options;
    private readonly ServiceStatus _status;
    private readonly SyncSignals _signals;
    private readonly AuthManager _auth;
    private readonly SetupState _setup;
    private readonly DatabaseTarget _target;
    private readonly ILogger<CommandHandler> _logger;

    // setup is a job that can take a while; the dashboard starts it and then asks how it
    // is going, because nothing on the pipe can wait that long
    private readonly Lock _setupGate = new();
    private Task? _setupTask;
    private string? _setupProgress;
    private string? _setupError;
    private string? _removeError;

    // Recent runs, kept between refreshes. Guarded by _historyGate.
    private readonly Lock _historyGate = new();
    private List<RunDto> _lastRuns = [];
    private DateTime? _lastRunsUtc;
    private string? _lastRunsAccount;

    public CommandHandler(
        IOptionsMonitor<ServiceOptions> options,
        ServiceStatus status,
        SyncSignals signals,
        AuthManager auth,
        SetupState setup,
        DatabaseTarget target,
        ILogger<CommandHandler> logger)
    {
        _setup = setup;
        _target = target;
        _options = options;
        _status = status;
        _signals = signals;
        _auth = auth;
        _logger = logger;
    }

    /// <summary>
    /// Handles a command from the dashboard; caller says who sent it.
    /// </summary>
    public async Task<PipeResponse> HandleAsync(PipeRequest request, string caller, CancellationToken ct)
    {
        try
        {
            return request.Command switch
            {
                PipeCommands.Login => await LoginAsync(request, caller, ct),
                PipeCommands.ChangePassword => await ChangePasswordAsync(request, caller, ct),
                PipeCommands.ForgotPassword => await ForgotPasswordAsync(request, ct),
                PipeCommands.Signup => await SignupAsync(request, caller, ct),
                PipeCommands.Logout => _auth.Logout(),
                PipeCommands.Status => await StatusAsync(request.IncludeRuns == true, ct),
                PipeCommands.SyncNow => SyncNow(request.FullDeleteCheck == true, caller),
                PipeCommands.Pause => await PauseAsync(request.Company, request.PauseMinutes, caller, ct),
                PipeCommands.Resume => await ResumeAsync(request.Company, caller, ct),
                PipeCommands.GetSettings => GetSettings(),
                PipeCommands.SaveSettings => await SaveSettingsAsync(request, caller, ct),
                PipeCommands.AddCompany => SaveCompany(request, caller),
                PipeCommands.RemoveCompany => RemoveCompany(request, caller),
                PipeCommands.StartSync => StartSync(request, caller),
                PipeCommands.Stop => StopSync(caller),
                PipeCommands.StartSetupDatabase => StartSetupDatabase(caller),
                _ => throw new InvalidOperationException($"Command \"{request.Command}\" is not a sync command."),
            };
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // Text thrown for the user (an unknown command, no database or company yet, an
            // incomplete connection form) goes back as a failed reply.
            return PipeResponse.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Signs in to the Valralin account; on success the answer also says whether the
    /// password must be changed first.
    /// </summary>
    private async Task<PipeResponse> LoginAsync(PipeRequest request, string caller, CancellationToken ct)
    {
        (bool ok, string message, bool forceChange) = await _auth.LoginAsync(request.Email ?? string.Empty, request.Password ?? string.Empty, caller, ct);
        if (!ok)
        {
            return PipeResponse.Fail(message);
        }

        PipeResponse response = PipeResponse.Success(message);
        // MustChangePassword is set only on a successful sign-in. A failure never carries it.
        response.MustChangePassword = forceChange;
        return response;
    }

    private async Task<PipeResponse> ChangePasswordAsync(PipeRequest request, string caller, CancellationToken ct)
    {
        (bool ok, string message) = await _auth.ChangePasswordAsync(request.NewPassword ?? string.Empty, request.ConfirmPassword ?? string.Empty, caller, ct);
        return ok ? PipeResponse.Success(message) : PipeResponse.Fail(message);
    }

    private async Task<PipeResponse> ForgotPasswordAsync(PipeRequest request, CancellationToken ct)
    {
        (bool ok, string message) = await _auth.ForgotPasswordAsync(request.Email ?? string.Empty, ct);
        return ok ? PipeResponse.Success(message) : PipeResponse.Fail(message);
    }

    /// <summary>
    /// New user account from the dashboard's sign-up tab. No login is needed for this: there
    /// is no account yet. A verification link and a temporary password come by email.
    /// </summary>
    private async Task<PipeResponse> SignupAsync(PipeRequest request, string caller, CancellationToken ct)
    {
        SignupDto? signup = request.Signup;
        if (signup is null)
        {
            return PipeResponse.Fail("No account details sent.");
        }

        string company = signup.CompanyName.Trim();
        string first = signup.FirstName.Trim();
        string last = signup.LastName.Trim();
        string email = signup.Email.Trim();
        if (company.Length == 0 || first.Length == 0 || last.Length == 0 || email.Length == 0)
        {
            return PipeResponse.Fail("Fill in the company name, first name, last name and email.");
        }

        if (!System.Net.Mail.MailAddress.TryCreate(email, out _))
        {
            return PipeResponse.Fail("That email address doesn't look right.");
        }

        // Sign-up has no session yet, so a fresh client is built from the configured base URL
        // instead of going through the signed-in auth manager.
        var client = new AuthClient(_options.CurrentValue.Auth.ApiBaseUrl);
        AuthResult result = await client.OnboardTallyUserAsync(company, first, last, email, ct);
        if (!result.Succeeded)
        {
            _logger.LogWarning("Creating an Valralin account for {Email} failed: {Message}", email, result.Message);
            // An unreachable server's message is passed on as it is. Other failures get the hint
            // about an email that is already registered.
            return PipeResponse.Fail(result.Outcome == AuthOutcome.Unreachable
                ? result.Message
                : $"The account could not be created ({result.Message}). If {email} is already registered, sign in instead, or use Forgot password.");
        }

        _logger.LogInformation("Valralin account requested for {Email} ({Company}) by {Caller}.", email, company, caller);
        return PipeResponse.Success(
            $"Check {email}: open the verification link we sent, then sign in here with the temporary password from the email that follows. You will be asked to set your own password.");
    }

    /// <summary>
    /// Adds the Tally configuration as a background job: creates the database if needed and
    /// its tables, then asks the Valralin server to set up ValralinAI's connection for the
    /// company. Retrying is safe: when nothing is missing the server answers "No change".
    /// </summary>
    private PipeResponse StartSetupDatabase(string caller)
    {
        if (!_target.Configured)
        {
            return PipeResponse.Fail("The database connection is not configured in this installation. Contact Valralin support.");
        }

        // Build returns null when the account has no company assigned, even though the target
        // itself is configured.
        string? connectionString = _target.Build();
        if (connectionString is null)
        {
            return PipeResponse.Fail("Your Valralin account has no company assigned. Contact Valralin support.");
        }

        lock (_setupGate)
        {
            // Only one setup job runs at a time. A second start while one is still running reports
            // success and leaves the running job alone. A finished or failed job is replaced, and
            // its old error and progress are cleared first.
            if (_setupTask is { IsCompleted: false })
            {
                return PipeResponse.Success("Already running.");
            }

            _setupError = null;
            _setupProgress = "Creating the tables...";
            // The job catches its own exceptions and stores the message in _setupError, so nothing
            // is lost by not awaiting the task here.
            _setupTask = Task.Run(() => SetupDatabaseAsync(connectionString, caller));
        }

        return PipeResponse.Success("Started.");
    }

    private async Task SetupDatabaseAsync(string connectionString, string caller)
    {
        // The 15-minute cap matches the wording of the cancellation message below. If you change
        // one, change the other.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(15));
        CancellationToken ct = timeout.Token;
        try
        {
            var db = new SqlConnectionStringBuilder(connectionString);
            _logger.LogInformation(
                "Add Tally configuration requested by {Caller}: database {Database} on {Server}.",
                caller, db.InitialCatalog, db.DataSource);

            // The database is created first, then migrated, and only then marked ready. StartSync
            // refuses to run until both DatabaseReadyUtc and ValralinConfiguredUtc are set.
            await Data.DatabaseCreator.EnsureDatabaseAsync(connectionString, ct);
            DatabaseMigrator.MigrateUp(connectionString);
            // The database is marked ready before the ValralinAI step. If that later step fails,
            // the database stays marked ready, and a retry runs the whole job again.
            _setup.Update(r => r with { DatabaseReadyUtc = DateTime.UtcNow });
            _logger.LogInformation("Database {Database} is ready.", db.InitialCatalog);

            using (_setupGate.EnterScope())
            {
                _setupProgress = "Setting up ValralinAI's connection...";
            }

            // one request sets up ValralinAI's side; a retry where nothing is missing
            // answers "No change"
            AuthResult tallyResult = await _auth.CallAsync((client, token, c) => client.AddTallyConfigurationAsync(token, c), ct);
            // An Ok outcome whose message contains "No change" counts as success even when
            // Succeeded is false. This is what lets a repeated setup finish without an error.
            bool noChange = tallyResult.Outcome == AuthOutcome.Ok && tallyResult.Message.Contains("No change", StringComparison.OrdinalIgnoreCase);
            if (!tallyResult.Succeeded && !noChange)
            {
                throw new InvalidOperationException("ValralinAI's connection could not be set up: " + tallyResult.Message);
            }

            // The job id is read from "JobId", or failing that from "Seeding JobId". When neither
            // is present, the job id recorded by an earlier run is kept.
            string? jobId = AuthClient.Text(tallyResult.Data, "JobId") ?? AuthClient.Text(tallyResult.Data, "Seeding JobId");
            _setup.Update(r => r with
            {
                ValralinConfiguredUtc = DateTime.UtcNow,
                ValralinJobId = jobId ?? r.ValralinJobId,
            });
            _logger.LogInformation("ValralinAI configuration: {Message} (job {JobId}).", tallyResult.Message, jobId ?? "none");

            // The status is changed only while sync is off, so a running sync's status is not
            // overwritten by the setup result.
            if (!_setup.Current.SyncEnabled)
            {
                _status.Set(SyncState.Setup, "Ready: start syncing in TallySync's setup.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Add Tally configuration failed.");
            // A SqlException in the first number group gets the "could not reach" text, and one in
            // the second group gets the "refused" text. Any other number is shown to the user as
            // is. Full details always go to the log above.
            string message = ex is OperationCanceledException ? "It took longer than 15 minutes and was stopped. Try again."
                : ex is SqlException sql ? sql.Number switch
                {
                    -2 or -1 or 2 or 40 or 53 or 121 or 1225 or 10053 or 10054 or 10060 or 10061 or 11001 =>
                        "Could not reach the database server. Check the internet connection and try again; if it keeps failing, contact Valralin support.",
                    4060 or 18452 or 18456 =>
                        "The database refused the connection. Contact Valralin support (details are in TallySync's log).",
                    _ => $"The database reported an error ({sql.Number}). Try again, or contact Valralin support (details are in TallySync's log).",
                }
                : ex.Message;
            // The progress and error are read by status polling on other threads, so they are
            // written under the same gate.
            using (_setupGate.EnterScope())
            {
                _setupError = Redactor.Clean(message);
            }
        }
    }

    private PipeResponse StartSync(PipeRequest request, string caller)
    {
        SetupRecord setup = _setup.Current;
        if (setup.DatabaseReadyUtc is null || setup.ValralinConfiguredUtc is null)
        {
            return PipeResponse.Fail("Add the Tally configuration first (step 2).");
        }

        IReadOnlyList<CompanyOptions> configured = _setup.Companies(_options.CurrentValue);
        if (configured.Count == 0)
        {
            return PipeResponse.Fail("Add a Tally company first (step 1).");
        }

        SettingsDto? settings = request.Settings;
        if (settings is null)
        {
            return PipeResponse.Fail("No sync settings sent.");
        }

        if (!OperatingSystem.IsWindows())
        {
            return PipeResponse.Fail("Settings can be saved only on Windows.");
        }

        // Step 4 asks only how often to sync; each company's load period was chosen in
        // step 1, and the company list is not changed here. Only the sync interval is
        // taken from the form.
        string? only = request.Company?.Trim();
        if (only is { Length: > 0 } && !configured.Any(c => Same(c.Name, only)))
        {
            return PipeResponse.Fail($"\"{only}\" is not in the list of companies.");
        }

        // Only the interval is taken from the form. Every other field comes from the current
        // settings, so step 4 cannot change the company list or the Tally options.
        SettingsDto current = CurrentSettings();
        current.SyncIntervalMinutes = settings.SyncIntervalMinutes;
        string? problem = Validate(current);
        if (problem is not null)
        {
            return PipeResponse.Fail(problem);
        }

        // Validation failures return before anything is written. Only a valid form saves the file
        // and turns SyncEnabled on.
        WriteSettingsFile(current);

        // This is read from the snapshot taken at the top, before SyncEnabled is set. It tells
        // whether this call is what started syncing.
        bool alreadyRunning = setup.SyncEnabled;
        _setup.Update(r => r with { SyncEnabled = true });

        // a company that has never been loaded gets its whole period now (the user may have
        // added one in step 1 and gone straight here)
        bool anyNeverLoaded = configured.Any(c => setup.LoadedFor(c.Name.Trim()) is null);

        string target = only is { Length: > 0 } ? only : "every company";
        _logger.LogInformation("Sync settings saved by {Caller}: every {Minutes} min{Reload}.",
            caller, current.SyncIntervalMinutes, request.Reload ? $", reload {target} first" : alreadyRunning || !anyNeverLoaded ? "" : ", first load");

        // A plain interval change while syncing is already on leaves the status as it is. Only a
        // reload or a first start shows "Starting".
        if (request.Reload || !alreadyRunning)
        {
            _status.Set(SyncState.Running, request.Reload ? $"Reload of {target} requested: starting..." : "Starting...");
        }

        // the answer goes back first; the sync signal follows a moment later
        bool reload = request.Reload;
        // The two-second delay lets the pipe answer reach the dashboard before the sync begins.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            if (reload)
            {
                // A null company is passed when none was named, which matches the "every company"
                // wording in the answer.
                _signals.RequestFullLoad(only is { Length: > 0 } ? only : null);
            }
            else
            {
                _signals.Wake();
            }
        });

        string every = $"every {current.SyncIntervalMinutes} minute{(current.SyncIntervalMinutes == 1 ? "" : "s")}";
        return PipeResponse.Success(request.Reload
            ? $"Reloading {target} from Tally; after that, changes are synced {every}."
            : alreadyRunning
                ? $"Saved. Changes are synced {every}."
                : anyNeverLoaded
                    ? $"Syncing started. The first full load runs now; after that, changes are synced {every}."
                    : $"Syncing started. Changes are synced {every}.");
    }

    /// <summary>
    /// Adds a company to step 1, or changes one already listed (matched by name): where
    /// Tally is for it, and the load period. The service picks the change up on its own;
    /// a company added while sync is running gets its first load then.
    /// </summary>
    private PipeResponse SaveCompany(PipeRequest request, string caller)
    {
        CompanyDto? entry = request.CompanyEntry;
        if (entry is null)
        {
            return PipeResponse.Fail("No company sent.");
        }

        if (!OperatingSystem.IsWindows())
        {
            return PipeResponse.Fail("Settings can be saved only on Windows.");
        }

        string name = entry.Name.Trim();
        // A company still being removed cannot be added back yet. The delete job clears its
        // LoadedFor mark when it finishes, which would clash with a new first load.
        if (_signals.IsRemoving(name))
        {
            return PipeResponse.Fail($"\"{name}\" is being removed; wait until its data is deleted, then add it again.");
        }

        SettingsDto current = CurrentSettings();
        // A blank LoadTo is kept as blank, and the log below shows it as "today".
        var company = new CompanyDto
        {
            Name = name,
            TallyUrl = entry.TallyUrl.Trim(),
            LoadFrom = entry.LoadFrom.Trim(),
            LoadTo = entry.LoadTo.Trim(),
        };

        string? problem = ValidateCompany(company);
        if (problem is not null)
        {
            return PipeResponse.Fail(problem);
        }

        // Names match after trimming and ignoring case. A changed company keeps its place in the
        // list.
        int existing = current.Companies.FindIndex(c => Same(c.Name, name));
        bool added = existing < 0;
        if (added)
        {
            current.Companies.Add(company);
        }
        else
        {
            current.Companies[existing] = company;
        }

        // The settings file's own Tally URL follows the company saved most recently.
        current.TallyUrl = company.TallyUrl;
        WriteSettingsFile(current);
        _logger.LogInformation("Tally company {Company} ({Url}, load from {From} to {To}) {Action} by {Caller}.",
            name, company.TallyUrl, company.LoadFrom, company.LoadTo.Length == 0 ? "today" : company.LoadTo, added ? "added" : "changed", caller);

        // the first load starts a moment after the answer goes back
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            _signals.Wake();
        });

        bool running = _setup.Current.SyncEnabled;
        return PipeResponse.Success(added
            ? running ? $"Added {name}. Its first load starts shortly." : $"Added {name}."
            : $"Saved {name}.");
    }

    /// <summary>
    /// Removes a company from step 1: it is taken out of the list (so it is no longer
    /// loaded or synced), and its data is deleted from the database so its entries do
    /// not come into reports. The deletion can take a minute or two for much data, so
    /// it runs as a job; the added companies keep syncing throughout.
    /// </summary>
    private PipeResponse RemoveCompany(PipeRequest request, string caller)
    {
        string name = request.Company?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            return PipeResponse.Fail("No company sent.");
        }

        if (!OperatingSystem.IsWindows())
        {
            return PipeResponse.Fail("Settings can be saved only on Windows.");
        }

        if (_signals.IsRemoving(name))
        {
            return PipeResponse.Success($"{name} is already being removed.");
        }

        SettingsDto current = CurrentSettings();
        // RemoveAll drops every entry with a matching name. A company that is no longer listed but
        // still has a LoadedFor mark can still be removed. This is how a failed delete is retried.
        int listed = current.Companies.RemoveAll(c => Same(c.Name, name));
        bool hadData = _setup.Current.LoadedFor(name) is not null;
        if (listed == 0 && !hadData)
        {
            return PipeResponse.Fail($"\"{name}\" is not in the list of companies.");
        }

        // marked as being removed at once, so the sync leaves it alone while its data
        // is deleted
        _signals.SetRemoving(name, true);
        WriteSettingsFile(current);
        _logger.LogWarning("Tally company {Company} removed by {Caller}; deleting its data.", name, caller);

        _removeError = null;
        // Without a ready database there is no data to delete. The loaded mark and the removing
        // flag are cleared straight away.
        string? connectionString = _setup.Current.DatabaseReadyUtc is null ? null : ConnectionString.Read();
        if (connectionString is null)
        {
            _setup.Update(r => r.WithLoaded(name, null));
            _signals.SetRemoving(name, false);
            return PipeResponse.Success($"Removed {name}.");
        }

        // The delete job catches its own errors into _removeError and always clears the removing
        // flag.
        _ = Task.Run(() => DeleteCompanyDataAsync(connectionString, name));
        return PipeResponse.Success($"Removed {name}. Its data is being deleted from the database; this can take a few minutes.");
    }

    private async Task DeleteCompanyDataAsync(string connectionString, string name)
    {
        // The delete is capped at two hours. After that the user is told to remove the company
        // again to finish.
        using var timeout = new CancellationTokenSource(TimeSpan.FromHours(2));
        CancellationToken ct = timeout.Token;
        // The gate is released only if it was actually taken. A cancellation while waiting must
        // not release a slot this job never held.
        bool gate = false;
        try
        {
            // its build queries read the company's rows; wait until no build is using them,
            // then the delete is the only thing touching them
            await _signals.CompanyGate.WaitAsync(ct);
            gate = true;
            _status.Set(SyncState.Running, $"Deleting the data of {name} (removed from the list)...");
            bool found = await CompanyData.DeleteAsync(connectionString, name, message =>
            {
                _logger.LogInformation("{Company}: {Message}", name, message);
                _status.Set(SyncState.Running, $"Removing {name}: {message}");
            }, ct);
            // The loaded mark is cleared only after the delete succeeds. On failure it stays, so a
            // later remove is still accepted.
            _setup.Update(r => r.WithLoaded(name, null));
            _logger.LogWarning(found
                ? "{Company}: all its data was deleted from the database."
                : "{Company}: it had no data in the database.", name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Deleting the data of {Company} failed.", name);
            string message = ex is OperationCanceledException
                ? $"Deleting the data of {name} took too long and was stopped. Remove it again to finish."
                : ex is SqlException
                    ? $"Deleting the data of {name} failed (database error). Add it back and remove it again, or contact Valralin support."
                    : $"Deleting the data of {name} failed: {ex.Message}";
            _removeError = Redactor.Clean(message);
        }
        finally
        {
            // Whatever the outcome, the company stops being flagged, the overall status is
            // rebuilt, and the sync is woken to carry on with the other companies.
            if (gate)
            {
                _signals.CompanyGate.Release();
            }
            _signals.SetRemoving(name, false);
            _status.Summarise();
            _signals.Wake();
        }
    }

    /// <summary>
    /// " Acme " and "acme" count as the same company. Both sides are trimmed and compared
    /// ordinally, ignoring case.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Stops syncing: the service stops running every company. Configuration stays in
    /// place, and syncing can be started again in setup.
    /// </summary>
    private PipeResponse StopSync(string caller)
    {
        // This is read before the status is set to Setup, so it reflects whether a sync was
        // running when Stop arrived.
        bool wasRunning = _status.Current.State == SyncState.Running;
        _setup.Update(r => r with { SyncEnabled = false });
        _logger.LogInformation("Syncing stopped by {Caller}.", caller);
        _status.Set(SyncState.Setup, $"Syncing stopped by {caller}. Start it again in TallySync's setup.");
        // Waking the sync makes the service see SyncEnabled = false without waiting for the next
        // interval.
        _signals.Wake();
        return PipeResponse.Success(wasRunning ? "Syncing stopped. The sync already running finishes first." : "Syncing stopped.");
    }

    /// <summary>
    /// Syncs every company; per company its own period. The work itself happens inside
    /// the service, which also runs the full delete check if asked for.
    /// </summary>
    private PipeResponse SyncNow(bool fullDeleteCheck, string caller)
    {
        IReadOnlyList<ServiceStatus.CompanySnapshot> snapshots = _status.Companies;
        // The Count > 0 guard stops an empty company list from counting as "all paused", since All
        // is true on an empty list.
        if (_status.Current.State == SyncState.Paused || (snapshots.Count > 0 && snapshots.All(c => c.State == SyncState.Paused)))
        {
            return PipeResponse.Fail(snapshots.Count > 1 ? "Every company is paused. Resume one first." : "Sync is paused. Resume it first.");
        }

        // Only a known disconnect is refused. A null SqlConnected, meaning not yet checked, lets
        // the sync request through.
        if (_status.Current.SqlConnected == false)
        {
            return PipeResponse.Fail("Disconnected: no connection to SQL Server. Syncing resumes by itself when the connection is back.");
        }

        _logger.LogInformation("Sync now{Full} requested by {User}.", fullDeleteCheck ? " (with full delete check)" : "", caller);
        _signals.RequestSync(fullDeleteCheck);
        return PipeResponse.Success(_status.Current.State == SyncState.Running
            ? "A sync is running; another one starts when it finishes."
            : "Sync started.");
    }

    // ------------------------------------------------------------------ pause / resume

    /// <summary>
    /// Pauses a company (no company = every company) by writing the setting in the
    /// database, and sets the company's state straight away. With minutes the company
    /// is paused for that long only and then carries on by itself. A company whose
    /// setting cannot be written is skipped.
    /// </summary>
    private async Task<PipeResponse> PauseAsync(string? company, int? minutes, string caller, CancellationToken ct)
    {
        (string connectionString, List<string> names) = RequireSqlAndCompanies(company);
        // A null, zero or negative minute count pauses with no end. Thirty minutes asked at 10:00
        // UTC gives an end of 10:30 UTC, which is shown in local time as dd-MMM HH:mm.
        DateTime? untilUtc = minutes is > 0 ? DateTime.UtcNow.AddMinutes(minutes.Value) : null;
        string when = untilUtc is null ? "" : $" until {untilUtc.Value.ToLocalTime():dd-MMM HH:mm}";
        var paused = new List<string>();
        foreach (string name in names)
        {
            // A false result means the setting was not written; the failure message below treats
            // that as a company not loaded yet. Such a company is skipped without an error.
            bool written = await SyncControl.SetPausedAsync(connectionString, name, true, caller, untilUtc, ct);
            if (!written)
            {
                continue;
            }

            paused.Add(name);
            _status.SetCompany(name, SyncState.Paused, $"Paused by {caller}{when}.");
            _status.UpdateCompany(name, c => c with { PausedBy = caller, PausedUntilUtc = untilUtc });
        }

        if (paused.Count == 0)
        {
            return PipeResponse.Fail(names.Count == 1
                ? $"Nothing to pause yet: \"{names[0]}\" has not been loaded."
                : "Nothing to pause yet: no company has been loaded.");
        }

        // This is read before Summarise recomputes the overall state, so it shows whether a sync
        // was already running.
        bool busy = _status.Current.State == SyncState.Running;
        _status.Summarise();
        // When some companies were skipped, the answer names only those that were actually paused.
        string message = company is null && names.Count > 1
            ? "Paused " + (paused.Count == names.Count ? "all companies" : string.Join(", ", paused)) + when + "."
            : "Paused " + paused[0] + when + ".";
        _logger.LogInformation("{Message} (by {Caller})", message, caller);
        _signals.Wake();
        return PipeResponse.Success(busy ? message + " The sync already running finishes first." : message);
    }

    /// <summary>
    /// Resumes a company (no company = every company) by clearing the setting in the
    /// database, then asks for a sync.
    /// </summary>
    private async Task<PipeResponse> ResumeAsync(string? company, string caller, CancellationToken ct)
    {
        (string connectionString, List<string> names) = RequireSqlAndCompanies(company);
        var resumed = new List<string>();
        foreach (string name in names)
        {
            bool written = await SyncControl.SetPausedAsync(connectionString, name, false, null, null, ct);
            if (!written)
            {
                continue;
            }

            resumed.Add(name);

            // the pause shown for it is cleared; a paused company goes back to idle
            _status.UpdateCompany(name, c => c with { PausedBy = null, PausedUntilUtc = null });
            // Only a company shown as paused goes back to Idle. A company that is running keeps
            // its state.
            if (_status.Company(name) is { State: SyncState.Paused })
            {
                _status.SetCompany(name, SyncState.Idle, "Resumed; syncing shortly...");
            }
        }

        if (resumed.Count == 0)
        {
            return PipeResponse.Fail(names.Count == 1 ? $"\"{names[0]}\" has not been loaded yet." : "No company has been loaded yet.");
        }

        _status.Summarise();
        _logger.LogInformation("Sync of {Companies} resumed by {User}.", string.Join(", ", resumed), caller);
        _signals.RequestSync();
        return PipeResponse.Success(company is null && names.Count > 1 ? "Resumed all companies." : $"Resumed {resumed[0]}.");
    }

    /// <summary>Reads connection and company list at once; a message explains what is missing.</summary>
    private (string ConnectionString, List<string> Companies) RequireSqlAndCompanies(string? company)
    {
        // These throw with text meant for the user rather than returning a failed response.
        string connectionString = ConnectionString.Read()
            ?? throw new InvalidOperationException("The database is not set up yet (setup, step 2).");
        List<string> names = _setup.Companies(_options.CurrentValue).Select(c => c.Name.Trim()).ToList();
        if (names.Count == 0)
        {
            throw new InvalidOperationException("No Tally company yet (setup, step 1).");
        }

        if (!string.IsNullOrWhiteSpace(company))
        {
            // The name is returned with its listed spelling, not as typed, so later status and SQL
            // calls use one spelling.
            string? name = names.FirstOrDefault(n => Same(n, company));
            return name is null
                ? throw new InvalidOperationException($"\"{company.Trim()}\" is not in the list of companies.")
                : (connectionString, [name]);
        }

        return (connectionString, names);
    }

    /// <summary>
    /// Base web application URL for the dashboard's links. The scheme is added when missing;
    /// anything that is not an http(s) address is rejected so that no odd URL can be handed
    /// to the browser.
    /// </summary>
    private static string WebAppUrl(string? configured)
    {
        string text = (configured ?? string.Empty).Trim();
        if (text.Length > 0 && !text.Contains("://", StringComparison.Ordinal))
        {
            text = "https://" + text; // people type the plain web address
        }

        if (!Uri.TryCreate(text, UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return string.Empty;
        }

        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    /// <summary>The settings page's copy of the current settings.</summary>
    private SettingsDto CurrentSettings()
    {
        ServiceOptions o = _options.CurrentValue;
        return new SettingsDto
        {
            Companies = _setup.Companies(o).Select(c => new CompanyDto
            {
                Name = c.Name.Trim(),
                TallyUrl = o.TallyFor(c).Url,
                LoadFrom = c.LoadFrom?.Trim() ?? "",
                LoadTo = c.LoadTo?.Trim() ?? "",
            }).ToList(),
            TallyUrl = o.Tally.Url,
            WebAppUrl = WebAppUrl(o.Auth.WebAppUrl),
            TallyTimeoutSeconds = o.Tally.TimeoutSeconds,
            SyncIntervalMinutes = o.SyncIntervalMinutes,
            TallyRetrySeconds = o.TallyRetrySeconds,
            FullDeleteCheckTime = o.FullDeleteCheckTime,
            InitialLoadAutoRun = o.InitialLoad.AutoRun,
        };
    }

    /// <summary>Main step 4 form: interval, Tally address / URL, and the database connection.</summary>
    private PipeResponse GetSettings()
    {
        SettingsDto settings = CurrentSettings();
        // When the installation manages the database, this object is never sent, so no connection
        // details reach the form.
        var sql = new SqlSettingsDto { Source = ConnectionString.Source() };
        if (_target.Configured)
        {
            // the database connection is managed by the installation, so it is not sent
            // to the form
            return new PipeResponse { Ok = true, Settings = settings, Setup = BuildSetup() };
        }

        string? connectionString = ConnectionString.Read();
        if (connectionString is not null)
        {
            var db = new SqlConnectionStringBuilder(connectionString);
            sql.Configured = true;
            sql.Server = db.DataSource;
            sql.Database = db.InitialCatalog;
            sql.User = db.UserID;
            // Any encryption option other than Optional, such as Mandatory or Strict, is shown as
            // encrypted.
            sql.Encrypt = !Equals(db.Encrypt, SqlConnectionEncryptOption.Optional);
            sql.TrustServerCertificate = db.TrustServerCertificate;
        }

        return new PipeResponse { Ok = true, Settings = settings, Sql = sql, Setup = BuildSetup() };
    }

    /// <summary>Validates and writes the form, saves the SQL connection if one was sent, and wakes the sync.</summary>
    private async Task<PipeResponse> SaveSettingsAsync(PipeRequest request, string caller, CancellationToken ct)
    {
        SettingsDto? settings = request.Settings;
        if (settings is null)
        {
            return PipeResponse.Fail("No settings sent.");
        }

        // The companies are edited in step 1. An entry that still has the old shape, and
        // leaves the companies out, keeps the current company list instead of cutting it
        // down to the typed form.
        if (settings.Companies.Count == 0)
        {
            settings.Companies = CurrentSettings().Companies;
            // The single company typed into the old fields is added only if it is not already
            // listed.
            if (!string.IsNullOrWhiteSpace(settings.CompanyName) && !settings.Companies.Any(c => Same(c.Name, settings.CompanyName)))
            {
                settings.Companies.Add(new CompanyDto
                {
                    Name = settings.CompanyName.Trim(),
                    TallyUrl = settings.TallyUrl,
                    LoadFrom = settings.InitialLoadFrom,
                    LoadTo = settings.InitialLoadTo,
                });
            }
        }

        // Validation runs before the Windows check, so form errors are reported on any platform.
        string? problem = Validate(settings);
        if (problem is not null)
        {
            return PipeResponse.Fail(problem);
        }

        if (!OperatingSystem.IsWindows())
        {
            return PipeResponse.Fail("Settings can be saved only on Windows.");
        }

        string? newConnection = null;
        string? connectionNote = null;
        if (request.Sql is not null)
        {
            // Both calls throw on a bad or unreachable connection. They run before anything is
            // written, so a failed test leaves the saved settings and secret unchanged.
            newConnection = MergeConnectionString(request.Sql);
            connectionNote = await TestConnectionAsync(newConnection, ct);
        }

        WriteSettingsFile(settings);
        if (newConnection is not null)
        {
            SecretStore.Save(newConnection);
        }

        _logger.LogInformation("Settings saved by {User}: companies {Companies}, every {Minutes} min{Sql}.",
            caller, string.Join(", ", settings.Companies.Select(c => c.Name)), settings.SyncIntervalMinutes,
            request.Sql is null ? "" : $", SQL {request.Sql.Server} / {request.Sql.Database} as {request.Sql.User}");

        // A paused service keeps its Paused status. Saving settings does not make it look as if
        // syncing were running.
        if (_status.Current.State != SyncState.Paused)
        {
            _status.Set(SyncState.Running, "Settings saved: applying them...");
        }

        // the sync is woken a moment after the answer goes back; a company added or
        // changed while sync is running gets its first load then
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            _signals.Wake();
        });

        return PipeResponse.Success(connectionNote is null ? "Settings saved." : "Settings saved. " + connectionNote);
    }

    /// <summary>
    /// Checks one company's fields: it needs a name, a Tally address, and a load period
    /// with a start date and an optional end date (yyyy-MM-dd) that is not before the start.
    /// </summary>
    private static string? ValidateCompany(CompanyDto c)
    {
        string name = c.Name?.Trim() ?? "";
        if (name.Length == 0)
        {
            return "Choose the Tally company.";
        }

        if (!Uri.TryCreate(c.TallyUrl?.Trim(), UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return $"The Tally URL of {name} must look like http://localhost:9000.";
        }

        // Both dates are parsed before the start is checked, so a malformed end date is reported
        // even when the start is blank.
        DateOnly? from = ParseDate(c.LoadFrom, out bool badFrom);
        DateOnly? to = ParseDate(c.LoadTo, out bool badTo);
        if (badFrom || badTo)
        {
            return $"The load period of {name} must be dates (yyyy-MM-dd).";
        }

        if (from is null)
        {
            return $"Set the start of the load period of {name}.";
        }

        // An end date equal to the start is accepted, which gives a one-day period. A blank end
        // passes.
        return to.HasValue && to < from ? $"The load period of {name} ends before it starts." : null;
    }

    /// <summary>Checks the fields the service can act on; returns the problem or null.</summary>
    private static string? Validate(SettingsDto s)
    {
        // The top-level URL is checked on its own, apart from each company's URL.
        if (!Uri.TryCreate(s.TallyUrl?.Trim(), UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return "Tally URL must look like http://localhost:9000.";
        }

        foreach (CompanyDto c in s.Companies)
        {
            string? companyProblem = ValidateCompany(c);
            if (companyProblem is not null)
            {
                return companyProblem;
            }
        }

        // This runs after the per-company checks, which have already rejected blank or null names.
        // Trim() cannot meet a null here.
        if (s.Companies.GroupBy(c => c.Name.Trim(), StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
        {
            return "A Tally company is listed twice.";
        }

        // All three ranges are inclusive. For example, 1 and 1440 minutes are both accepted.
        if (s.SyncIntervalMinutes is < 1 or > 1440)
        {
            return "Sync interval must be 1 to 1440 minutes.";
        }

        if (s.TallyRetrySeconds is < 10 or > 3600)
        {
            return "Tally retry must be 10 to 3600 seconds.";
        }

        if (s.TallyTimeoutSeconds is < 30 or > 3600)
        {
            return "Tally timeout must be 30 to 3600 seconds.";
        }

        // A blank time turns the daily delete check off. Otherwise the time must match HH:mm in
        // the invariant culture.
        if (!string.IsNullOrWhiteSpace(s.FullDeleteCheckTime) && !TimeOnly.TryParseExact(s.FullDeleteCheckTime.Trim(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        {
            return "Daily delete check time must be HH:mm (24-hour), or blank for off.";
        }

        return null;
    }

    /// <summary>Date of yyyy-MM-dd; blank is no date, out of format sets invalid.</summary>
    private static DateOnly? ParseDate(string? value, out bool invalid)
    {
        invalid = false;
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Only the exact yyyy-MM-dd form is accepted, whatever the machine's culture.
        if (DateOnly.TryParseExact(value.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly day))
        {
            return day;
        }

        invalid = true;
        return null;
    }

    private void WriteSettingsFile(SettingsDto s)
    {
        List<CompanyDto> submitted = s.Companies;
        // The companies live in the setup state, not in the settings file. That is why the file's
        // InitialLoad period is written blank.
        _setup.SetCompanies(submitted.Select(c => new CompanyOptions
        {
            Name = c.Name.Trim(),
            TallyUrl = c.TallyUrl.Trim(),
            LoadFrom = c.LoadFrom.Trim(),
            LoadTo = c.LoadTo.Trim(),
        }));

        var file = new
        {
            // shape of the service's settings file; the companies are kept by the setup state
            Tally = new { Url = s.TallyUrl.Trim(), AuthToken = string.Empty, TimeoutSeconds = s.TallyTimeoutSeconds, UseUtf16 = _options.CurrentValue.Tally.UseUtf16 },
            SyncIntervalMinutes = s.SyncIntervalMinutes,
            TallyRetrySeconds = s.TallyRetrySeconds,
            FullDeleteCheckTime = s.FullDeleteCheckTime?.Trim() ?? string.Empty,
            InitialLoad = new { AutoRun = s.InitialLoadAutoRun, From = string.Empty, To = string.Empty },
        };

        Directory.CreateDirectory(ServicePaths.DataFolder);
        // The service reads its settings from the TallySync section; what the file already holds
        // there and in its other sections is kept, and only the form's values are replaced.
        JsonObject root = File.Exists(ServicePaths.SettingsFile) ? JsonNode.Parse(File.ReadAllText(ServicePaths.SettingsFile)) as JsonObject ?? new() : new();
        if (root[ServiceOptions.Section] is not JsonObject section)
        {
            root[ServiceOptions.Section] = section = new JsonObject();
        }

        Merge(section, JsonSerializer.SerializeToNode(file)!.AsObject());
        // The file is written to a temp file and then moved over the old one. A reader never sees
        // a half-written settings file.
        string tmp = ServicePaths.SettingsFile + ".tmp";
        File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, ServicePaths.SettingsFile, overwrite: true);
    }

    /// <summary>Copies <paramref name="values"/> into <paramref name="into"/>, object by object, keeping what it does not name.</summary>
    private static void Merge(JsonObject into, JsonObject values)
    {
        foreach ((string key, JsonNode? value) in values)
        {
            if (into[key] is JsonObject inner && value is JsonObject more)
            {
                Merge(inner, more);
            }
            else
            {
                into[key] = value?.DeepClone();
            }
        }
    }

    private static string MergeConnectionString(SqlSettingsDto sql)
    {
        if (string.IsNullOrWhiteSpace(sql.Server) || string.IsNullOrWhiteSpace(sql.Database) || string.IsNullOrWhiteSpace(sql.User))
        {
            throw new ArgumentException("Enter the SQL server, database and login.");
        }

        var builder = new SqlConnectionStringBuilder(ConnectionString.Read() ?? string.Empty);
        // The stored password is reused only when both the server and the login are unchanged. The
        // server is compared ignoring case, and the login exactly.
        bool samePassword = string.Equals(builder.DataSource, sql.Server.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(builder.UserID, sql.User.Trim(), StringComparison.Ordinal);

        builder.DataSource = sql.Server.Trim();
        builder.InitialCatalog = sql.Database.Trim();
        // Only SQL logins are built here. Any Windows authentication in the stored string is
        // turned off.
        builder.IntegratedSecurity = false;
        builder.UserID = sql.User.Trim();
        if (!string.IsNullOrEmpty(sql.Password))
        {
            builder.Password = sql.Password;
        }
        else if (!samePassword || string.IsNullOrEmpty(builder.Password))
        {
            // A changed login with no password would just overwrite a working
            // connection with one that cannot log in.
            throw new ArgumentException("Enter the SQL password (needed for a new server or login).");
        }

        // Only Mandatory or Optional are ever written, whatever the stored string had before.
        builder.Encrypt = sql.Encrypt ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional;
        builder.TrustServerCertificate = sql.TrustServerCertificate;
        builder.ApplicationName = "Valralin TallySync";
        return builder.ConnectionString;
    }

    /// <summary>Logs in on master and checks whether the database exists; returns a line for the answer, or throws with the problem.</summary>
    private static async Task<string> TestConnectionAsync(string connectionString, CancellationToken ct)
    {
        var target = new SqlConnectionStringBuilder(connectionString);

        // Without a database that exists the login is still proved on master.
        var onMaster = new SqlConnectionStringBuilder(connectionString) { InitialCatalog = "master", ConnectTimeout = 15 };
        await using var connection = new SqlConnection(onMaster.ConnectionString);
        await connection.OpenAsync(ct);

        await using var cmd = new SqlCommand("SELECT DB_ID(@Db);", connection);
        cmd.Parameters.AddWithValue("@Db", target.InitialCatalog);
        object? dbId = await cmd.ExecuteScalarAsync(ct);
        // DB_ID returns NULL for a database that does not exist, which arrives here as DBNull.
        bool exists = dbId is not null && dbId != DBNull.Value;

        string located = $"Connected to {target.DataSource} (SQL Server {connection.ServerVersion}). ";
        return located + (exists
            ? $"Database {target.InitialCatalog} exists."
            : $"Database {target.InitialCatalog} does not exist yet; the service will create it (the login needs the dbcreator role).");
    }
}
