/*
 * Tests the service's in-memory parts. SyncSignals queues wake, sync, full-load and delete-check
 * requests for the worker. ServiceStatus folds per-company states into one Current summary. The
 * setup record and settings file decide which companies and load periods apply. CommandHandler is
 * reached through Send on a provider built by Service. Status must get its company list before any
 * company is set, as the Companies helper does. The command tests expect bad input to come back
 * with Ok false and the user-facing text in Error.
 */
using Microsoft.Extensions.DependencyInjection;
using Valralin.TallySync.Core;
using Valralin.TallySync.Core.Ipc;
using Valralin.TallySync.Service;

namespace Valralin.TallySync.Tests;

/// <summary>Beside DatabaseTests, whose sync loop test points ConnectionString at its own database.</summary>
[Collection("ConnectionString")]
public class ServiceTests
{
    // ---------------------------------------------------------------- signals

    [Fact]
    public async Task Wakes_before_a_wait_arrive_as_one_and_a_stop_ends_the_wait()
    {
        var signals = new SyncSignals();
        // A Wake and a RequestSync made before any wait are held rather than lost, and together
        // they satisfy a single wait.
        signals.Wake();
        signals.RequestSync();
        Assert.True(await signals.WaitForSignalAsync(TimeSpan.FromSeconds(5), CancellationToken.None));
        // With nothing pending the wait times out and returns false. A cancelled token returns
        // null instead, so a caller can tell all three outcomes apart.
        Assert.False(await signals.WaitForSignalAsync(TimeSpan.FromMilliseconds(20), CancellationToken.None));
        Assert.Null(await signals.WaitForSignalAsync(TimeSpan.FromSeconds(5), new CancellationToken(canceled: true)));
    }

    [Fact]
    public void A_full_load_for_every_company_lasts_one_pass_and_a_named_one_is_taken_once()
    {
        var signals = new SyncSignals();
        signals.RequestFullLoad();
        signals.RequestFullLoad("B");
        // The unnamed request covers every company until a call with lastCompany true ends the
        // pass. The named request for B matches "b" regardless of case and is used up on its first
        // take.
        Assert.True(signals.TakeFullLoadRequest("A", lastCompany: false));
        Assert.True(signals.TakeFullLoadRequest("b", lastCompany: true));
        Assert.False(signals.TakeFullLoadRequest("A", lastCompany: false));
        Assert.False(signals.TakeFullLoadRequest("B", lastCompany: true));

        // A company being removed drops its pending load.
        signals.RequestFullLoad("C");
        // Marking C as being removed lists it in Removing and discards the full load queued for
        // it.
        signals.SetRemoving("C", true);
        Assert.Equal(new[] { "C" }, signals.Removing());
        Assert.False(signals.TakeFullLoadRequest("C", lastCompany: true));
    }

    [Fact]
    public void A_delete_check_is_asked_for_only_by_sync_now_with_it_and_taken_once()
    {
        var signals = new SyncSignals();
        signals.RequestSync();
        // A plain RequestSync never asks for a delete check, and two requests that do ask collapse
        // into one take.
        Assert.False(signals.TakeFullDeleteCheckRequest());
        signals.RequestSync(true);
        signals.RequestSync(true);
        Assert.True(signals.TakeFullDeleteCheckRequest());
        Assert.False(signals.TakeFullDeleteCheckRequest());
    }

    // ---------------------------------------------------------------- status folding

    private static ServiceStatus Companies(params (string Name, SyncState State, string Message)[] loops)
    {
        // The list is set first so that each later SetCompany has an entry to update.
        var status = new ServiceStatus();
        status.SetCompanyList(loops.Select(l => l.Name).ToList());
        foreach (var (name, state, message) in loops)
            status.SetCompany(name, state, message);
        return status;
    }

    [Fact]
    public void A_syncing_company_shows_over_everything_else_with_its_progress()
    {
        var status = Companies(("A", SyncState.Error, "broken"), ("B", SyncState.Syncing, "Syncing..."));
        status.UpdateCompany("B", c => c with { ProgressDone = 3, ProgressTotal = 40, CompanyId = 2 });
        status.Summarise();
        // Syncing outranks A's Error, and the message is prefixed with the company name. Progress
        // and CompanyId come from the syncing company.
        Assert.Equal((SyncState.Syncing, "B: Syncing...", 3, 40, (int?)2),
            (status.Current.State, status.Current.Message, status.Current.ProgressDone, status.Current.ProgressTotal, status.Current.CompanyId));

        // Leaving Syncing drops the progress.
        status.Set(SyncState.Idle, "done");
        Assert.Null(status.Current.ProgressDone);
    }

    /// <summary>
    /// Each row gives A's and B's states, then the state and message shown. The higher-ranked
    /// failure wins and names its company, while equal failures are counted and joined with
    /// semicolons.
    /// </summary>
    [Theory]
    [InlineData(SyncState.AuthError, SyncState.SettingsProblem, SyncState.AuthError, "A: a")]
    [InlineData(SyncState.WaitingForTally, SyncState.Error, SyncState.Error, "B: b")]
    [InlineData(SyncState.WaitingForTally, SyncState.Idle, SyncState.WaitingForTally, "A: a")]
    [InlineData(SyncState.Error, SyncState.Error, SyncState.Error, "2 companies: A: a; B: b")]
    public void Failures_fold_by_rank(SyncState a, SyncState b, SyncState shown, string message)
    {
        var status = Companies(("A", a, "a"), ("B", b, "b"));
        status.Summarise();
        Assert.Equal((shown, message), (status.Current.State, status.Current.Message));
    }

    [Fact]
    public void Paused_companies_fold_to_paused_only_when_all_are_and_next_run_skips_them()
    {
        var status = Companies(("A", SyncState.Paused, "p"), ("B", SyncState.Idle, "ok"), ("C", SyncState.Idle, "ok"));
        var soon = DateTime.UtcNow.AddMinutes(5);
        status.UpdateCompany("A", c => c with { NextRunUtc = soon.AddMinutes(-4) });
        status.UpdateCompany("B", c => c with { NextRunUtc = soon });
        // A's next run is earlier, but A is paused, so B's time is shown. The message counts
        // up-to-date and paused companies separately.
        status.Summarise();
        Assert.Equal((SyncState.Idle, "2 of 3 companies up to date; 1 paused.", soon),
            (status.Current.State, status.Current.Message, status.Current.NextRunUtc));

        var all = Companies(("A", SyncState.Paused, "p"), ("B", SyncState.Paused, "q"));
        all.Summarise();
        Assert.Equal((SyncState.Paused, "All companies are paused."), (all.Current.State, all.Current.Message));
    }

    [Fact]
    public void Only_the_worker_lifts_a_signed_out_state_and_a_new_account_starts_clean()
    {
        var status = Companies(("A", SyncState.Idle, "Up to date."));
        status.UpdateCompany("A", c => c with { LastSyncUtc = DateTime.UtcNow });
        status.Set(SyncState.SignedOut, "Signed out.");
        // A Summarise from outside the worker keeps SignedOut, while the worker's Summarise
        // recomputes from the companies, here back to Idle.
        status.Summarise(fromWorker: false);
        Assert.Equal(SyncState.SignedOut, status.Current.State);
        status.Summarise(fromWorker: true);
        Assert.Equal(SyncState.Idle, status.Current.State);

        // Forgets the companies and their last sync times, so a different account starts with no
        // history.
        status.ResetForAccount();
        Assert.Empty(status.Companies);
        Assert.Null(status.Current.LastSyncUtc);
    }

    // ---------------------------------------------------------------- setup records and company lists

    [Fact]
    public void A_loaded_period_replaces_the_older_single_entry_and_a_removal_stays_removed()
    {
        var old = new SetupRecord { LoadedCompany = "Acme", LoadedFrom = "2024-04-01", LoadedTo = "", LoadedUtc = DateTime.UtcNow };
        // LoadedFor reads the single-entry fields and matches the name regardless of case;
        // LoadedTo may be empty.
        Assert.Equal("2024-04-01", old.LoadedFor("ACME")!.From);
        // Without a load time the older entry counts as never loaded.
        Assert.Null((old with { LoadedUtc = null }).LoadedFor("Acme"));

        // Adding a second company moves the single entry into the per-company map and clears
        // LoadedCompany.
        var both = old.WithLoaded("Beta", new LoadedPeriod("2025-04-01", "2026-03-31", DateTime.UtcNow));
        Assert.Equal(new[] { "Acme", "Beta" }, both.AllLoaded().Keys.Order());
        Assert.Null(both.LoadedCompany);

        // Passing null removes an entry regardless of case, and the cleared single entry does not
        // bring Acme back.
        var removed = both.WithLoaded("acme", null);
        Assert.Equal(new[] { "Beta" }, removed.AllLoaded().Keys);
    }

    [Fact]
    public void The_settings_file_companies_drop_blanks_and_repeats_and_fall_back_to_the_single_company()
    {
        var options = new ServiceOptions
        {
            Tally = new TallyConnectionSettings { Url = "http://localhost:9000", CompanyName = "Legacy Co" },
            Companies = [new() { Name = " Acme " }, new() { Name = "acme", TallyUrl = "http://other:9000" }, new() { Name = " " }],
        };
        // Blank names are dropped. Names that match after trimming and ignoring case keep only the
        // first, spaces and all, and the second's own Tally URL is lost with it. TallyFor then
        // supplies the shared URL and the trimmed name.
        var effective = options.EffectiveCompanies();
        Assert.Equal(" Acme ", Assert.Single(effective).Name);
        // A company without its own Tally URL uses the shared one.
        Assert.Equal(("http://localhost:9000", "Acme"), (options.TallyFor(effective[0]).Url, options.TallyFor(effective[0]).CompanyName));

        // With no companies listed, the legacy single company is used and takes InitialLoad.From
        // as its load start.
        options.Companies.Clear();
        options.InitialLoad.From = "2024-04-01";
        Assert.Equal(("Legacy Co", "2024-04-01"), (options.EffectiveCompanies()[0].Name, options.EffectiveCompanies()[0].LoadFrom));
    }

    // ---------------------------------------------------------------- commands

    /// <summary>The service's singletons, joined as Program registers them.</summary>
    internal static ServiceProvider Service(string apiBaseUrl = "http://127.0.0.1:9/", Action<ServiceOptions>? configure = null)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.Configure<ServiceOptions>(o =>
        {
            o.Auth.ApiBaseUrl = apiBaseUrl;
            // Runs after ApiBaseUrl is set, so a test's callback can override it.
            configure?.Invoke(o);
        });
        // Each service is a singleton, so a test that fetches ServiceStatus sees the same instance
        // CommandHandler uses.
        services.AddSingleton<ServiceStatus>();
        services.AddSingleton<SyncSignals>();
        services.AddSingleton<AuthManager>();
        services.AddSingleton<SetupState>();
        services.AddSingleton<DatabaseTarget>();
        services.AddSingleton<CommandHandler>();
        return services.BuildServiceProvider();
    }

    internal static Task<PipeResponse> Send(ServiceProvider service, PipeRequest request) =>
        service.GetRequiredService<CommandHandler>().HandleAsync(request, "tester", CancellationToken.None);

    [Fact]
    public async Task Text_meant_for_the_user_comes_back_as_a_failed_reply()
    {
        using var service = Service();
        Assert.Equal("Command \"reboot\" is not a sync command.", (await Send(service, new PipeRequest { Command = "reboot" })).Error);
        // No database yet: pause says which setup step is missing.
        var pause = await Send(service, new PipeRequest { Command = PipeCommands.Pause, PauseMinutes = 30 });
        Assert.Equal((false, "The database is not set up yet (setup, step 2)."), (pause.Ok, pause.Error));
    }

    private static SettingsDto Form(Action<SettingsDto> change)
    {
        // Each BadForms case breaks this form in one field, so the reply should name exactly that
        // field's problem.
        var form = new SettingsDto
        {
            TallyUrl = "http://localhost:9000", SyncIntervalMinutes = 30, TallyRetrySeconds = 60, TallyTimeoutSeconds = 300,
            FullDeleteCheckTime = "02:00",
            Companies = [new() { Name = "Acme", TallyUrl = "http://localhost:9000", LoadFrom = "2024-04-01" }],
        };
        change(form);
        return form;
    }

    /// <summary>
    /// Each case pairs the expected error with one change. " ACME" clashes with Acme after trimming
    /// and ignoring case, 2024-03-31 ends a day before the 2024-04-01 start, and 1441 is one over
    /// the 1440 limit.
    /// </summary>
    public static TheoryData<string, Action<SettingsDto>> BadForms => new()
    {
        { "Tally URL must look like http://localhost:9000.", f => f.TallyUrl = "localhost:9000" },
        { "The Tally URL of Acme must look like http://localhost:9000.", f => f.Companies[0].TallyUrl = "ftp://tally" },
        { "The load period of Acme must be dates (yyyy-MM-dd).", f => f.Companies[0].LoadTo = "31/03/2025" },
        { "Set the start of the load period of Acme.", f => f.Companies[0].LoadFrom = "" },
        { "The load period of Acme ends before it starts.", f => f.Companies[0].LoadTo = "2024-03-31" },
        { "A Tally company is listed twice.", f => f.Companies.Add(new() { Name = " ACME", TallyUrl = "http://x:9000", LoadFrom = "2024-04-01" }) },
        { "Sync interval must be 1 to 1440 minutes.", f => f.SyncIntervalMinutes = 1441 },
        { "Daily delete check time must be HH:mm (24-hour), or blank for off.", f => f.FullDeleteCheckTime = "2am" },
    };

    [Theory]
    [MemberData(nameof(BadForms))]
    public async Task The_settings_form_is_refused_with_the_first_problem(string problem, Action<SettingsDto> change)
    {
        using var service = Service();
        var reply = await Send(service, new PipeRequest { Command = PipeCommands.SaveSettings, Settings = Form(change) });
        Assert.Equal((false, problem), (reply.Ok, reply.Error));
    }

    [Theory]
    [InlineData(null, "No account details sent.")]
    [InlineData("", "Fill in the company name, first name, last name and email.")]
    [InlineData("not-an-email", "That email address doesn't look right.")]
    public async Task Sign_up_checks_the_form_before_asking_the_server(string? email, string problem)
    {
        using var service = Service();
        // A null email sends no SignupDto at all, while an empty one trips the required-fields
        // check before the email format check.
        var signup = email is null ? null : new SignupDto { CompanyName = "Acme", FirstName = "Asha", LastName = "Rao", Email = email };
        var reply = await Send(service, new PipeRequest { Command = PipeCommands.Signup, Signup = signup });
        Assert.Equal((false, problem), (reply.Ok, reply.Error));
    }

    [Fact]
    public async Task The_status_names_the_company_and_marks_paused_ones()
    {
        using var service = Service();
        var status = service.GetRequiredService<ServiceStatus>();
        status.SetCompanyList(["Acme", "Beta"]);
        status.SetCompany("Acme", SyncState.Paused, "Paused by tester.");
        status.SetCompany("Beta", SyncState.Syncing, "Syncing...");
        status.UpdateCompany("Beta", c => c with { CompanyId = 7 });
        status.Summarise();

        // CompanyName comes from the syncing company and SignedIn is false because no account was
        // set up. IsPaused follows the order of the company list.
        var reply = (await Send(service, new PipeRequest { Command = PipeCommands.Status })).Status!;
        Assert.Equal((SyncState.Syncing, "Beta", false), (reply.State, reply.CompanyName, reply.SignedIn));
        Assert.Equal(new[] { true, false }, reply.Companies.Select(c => c.IsPaused));
    }
}
