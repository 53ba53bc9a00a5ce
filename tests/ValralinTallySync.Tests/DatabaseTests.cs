using FluentMigrator.Runner;
using FluentMigrator.Runner.Processors;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Valralin.TallySync.Core;
using Valralin.TallySync.Core.Ipc;
using Valralin.TallySync.Data;
using Valralin.TallySync.Engine;
using Valralin.TallySync.Service;
using Valralin.TallySync.Tally;

namespace Valralin.TallySync.Tests;

/// <summary>
/// The database jobs through the project's own code, each in a database of its own on the SQL
/// Server stand-in (stubs/SqlServerStandIn, which .ci/run starts), with the Tally gateway stand-in
/// serving the sample company.
/// </summary>
[Collection("ConnectionString")]
public class DatabaseTests
{
    private const string Company = "Sample Traders";
    /// <summary>
    /// The range loaded when a test does not widen it: two financial years. The full-load test adds
    /// a year to BooksTo, which is why three years of profit appear there.
    /// </summary>
    private static readonly DateOnly BooksFrom = new(2023, 4, 1);
    private static readonly DateOnly BooksTo = new(2025, 3, 31);

    /// <summary>
    /// Runs creation and migration twice. The shape row holds the migration count, the latest
    /// AppliedOn, the column count and the description count, and it must not change after the
    /// second run, so a repeat applies nothing and adds no column or description.
    /// </summary>
    [Fact]
    public async Task Add_Tally_configuration_creates_and_migrates_the_database_a_second_run_changes_nothing_and_a_rollback_undoes_it()
    {
        using var db = new Database();
        const string shape = """
            SELECT (SELECT COUNT(*) FROM dbo.VersionInfo), (SELECT MAX(AppliedOn) FROM dbo.VersionInfo),
                   (SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS), (SELECT COUNT(*) FROM sys.extended_properties);
            """;
        await DatabaseCreator.EnsureDatabaseAsync(db.ConnectionString, default);
        DatabaseMigrator.MigrateUp(db.ConnectionString);
        var first = await db.RowAsync(shape);
        // A fresh database records ten migrations in VersionInfo. Adding a migration changes this
        // count.
        Assert.Equal(10, first[0]);
        // One extended property per entry of SchemaDescriptions, so every declared description
        // reached the schema.
        Assert.Equal(SchemaDescriptions.All.Count, first[3]);
        Assert.Equal(0, await db.ScalarAsync("SELECT COUNT(*) FROM core.Voucher;"));

        // Assert.Equal compares the two rows element by element, AppliedOn included, so a
        // reapplied migration would show as a later time.
        await DatabaseCreator.EnsureDatabaseAsync(db.ConnectionString, default);
        DatabaseMigrator.MigrateUp(db.ConnectionString);
        Assert.Equal(first, await db.RowAsync(shape));

        // A rollback to the schemas alone builds every migration's Down (previewed: the stand-in runs no DROP).
        using var rollback = new ServiceCollection().AddFluentMigratorCore()
            .ConfigureRunner(r => r.AddSqlServer().WithGlobalConnectionString(db.ConnectionString).ScanIn(typeof(DatabaseMigrator).Assembly).For.Migrations())
            .Configure<ProcessorOptions>(o => o.PreviewOnly = true).BuildServiceProvider(false);
        using var scope = rollback.CreateScope();
        // The runner is resolved inside a scope and released with it. BuildServiceProvider(false)
        // turns off scope validation.
        scope.ServiceProvider.GetRequiredService<IMigrationRunner>().MigrateDown(2026110301);
    }

    [Fact]
    public async Task A_full_load_brings_the_sample_company_into_core_with_its_run_watermarks_snapshots_and_reconciliation()
    {
        // Migrated but empty.
        using var db = await Database.MigratedAsync();
        using var gateway = StandInTests.StandIn.TallyGateway();
        using var tally = Tally(gateway);

        // One year past the books' last voucher, which must show no profit.
        var load = await new FullLoader(tally, db.ConnectionString, _ => { }).RunAsync(Company, BooksFrom, BooksTo.AddYears(1));

        // These are the highest master and voucher AlterIDs the load saw. The incremental tests
        // give their edits larger AlterIDs than these (52 for a ledger, 201 and up for vouchers),
        // so a sync picks them up.
        Assert.Equal((51L, 132L), (load.AltMstId, load.AltVchId));
        // Row counts of the loaded core tables. The reload test expects the same 32 vouchers and
        // 84 ledger entries after a redate.
        Assert.Equal(new object?[] { 16, 32, 84, 18 }, await db.RowAsync("""
            SELECT (SELECT COUNT(*) FROM core.Ledger), (SELECT COUNT(*) FROM core.Voucher),
                   (SELECT COUNT(*) FROM core.VoucherLedgerEntry), (SELECT COUNT(*) FROM core.VoucherInventoryEntry);
            """));
        // A full load leaves exactly one run in the history, of type Migration, carrying the run
        // id the loader returned.
        var run = Assert.Single(await SyncControl.RecentRunsAsync(db.ConnectionString, load.CompanyId, 5));
        Assert.Equal(("Migration", "Succeeded", load.RunId), (run.RunType, run.Status, run.RunId));
        // The voucher watermark is set to the load's AltVchId, the point an incremental sync
        // starts from.
        Assert.Equal(132L, await db.ScalarAsync("SELECT LastAlterId FROM ctl.SyncWatermark WHERE Entity = N'Voucher';"));
        // Each financial year's profit from the loaded books equals Tally's own figure, and the years'
        // profits add up to the Profit & Loss A/c of the last Balance Sheet.
        Assert.Equal(3, await db.ScalarAsync("SELECT COUNT(*) FROM core.ProfitAndLoss WHERE NetProfit = TallyNetProfit;"));
        // The added year has no vouchers, so its profit is zero.
        Assert.Equal(0m, await db.ScalarAsync("SELECT NetProfit FROM core.ProfitAndLoss WHERE PeriodFrom = '2025-04-01';"));
        Assert.Equal(await db.ScalarAsync("SELECT Balance FROM core.BalanceSheet WHERE PeriodFrom = '2025-04-01' AND Name = N'Profit & Loss A/c';"),
            await db.ScalarAsync("SELECT SUM(NetProfit) FROM core.ProfitAndLoss;"));
        // Sixteen totals are compared and none differ. The sync-loop test's status message reports
        // the same 16 of 16.
        Assert.Equal(16, load.Reconciliation!.Lines.Count);
        Assert.Empty(load.Reconciliation.Mismatches);
    }

    [Fact]
    public async Task An_incremental_sync_takes_a_new_an_altered_and_a_deleted_voucher_and_a_renamed_ledger()
    {
        using var db = await Database.MigratedAsync();
        using var gateway = StandInTests.StandIn.TallyGateway();
        using var tally = Tally(gateway);
        // Loads the plain range first, so the edits below are measured against the watermarks this
        // load stores.
        await new FullLoader(tally, db.ConnectionString, _ => { }).RunAsync(Company, BooksFrom, BooksTo);

        // In "Tally": V0002 altered, V0003 deleted, V0100 added, and the ledger Acme Retail renamed.
        var books = Path.Combine(gateway.Data!, "SampleTraders");
        // V0002 gets a new narration and AlterID 201. Its clone becomes V0100, with its own
        // MasterID, AlterID 202, date and number, and otherwise the same fields.
        Edit(books, "Voucher.tsv", (h, rows) =>
        {
            var altered = rows.Single(r => r[0] == "V0002");
            altered[h["Narration"]] = "Payment received (corrected)";
            altered[h["AlterID"]] = "201";
            var added = (string[])altered.Clone();
            (added[0], added[h["MasterID"]], added[h["AlterID"]], added[h["Date"]], added[h["VoucherNumber"]]) =
                ("V0100", "300", "202", "2024-06-15", "R/099");
            rows.Add(added);
        });
        // V0100's two ledger entries, 500 and -500, so the new voucher balances. Their first
        // column ties them to V0100.
        Edit(books, "Voucher.AllLedgerEntries.tsv", (_, rows) =>
        {
            rows.Add(["V0100", "Acme Retail", "500", "", "", "Yes"]);
            rows.Add(["V0100", "Cash", "-500", "", "", "No"]);
        });
        // Rows are removed and no AlterID changes, so the sync has to notice V0003 missing rather
        // than altered.
        DeleteVoucher(books, "V0003");
        // L05's AlterID of 52 lies above the master watermark, so one master counts as altered.
        Edit(books, "Ledger.tsv", (h, rows) => rows.Single(r => r[0] == "L05")[h["AlterID"]] = "52");
        // Replaces the name in every TSV, including V0100's entry added above, so every reference
        // follows the rename. The new name contains the old one, so running this twice would
        // lengthen it again.
        foreach (var file in Directory.GetFiles(books, "*.tsv"))
            File.WriteAllText(file, File.ReadAllText(file).Replace("Acme Retail", "Acme Retail Pvt"));

        var sync = await new IncrementalSync(tally, db.ConnectionString, _ => { }).SyncOnceAsync(Company);

        Assert.Equal(SyncOutcome.Synced, sync.Outcome);
        var n = sync.Counts!;
        // One of each: V0100 new, V0002 altered, V0003 deleted, one master updated and one
        // renamed.
        Assert.Equal((1, 1, 1, 1, 1), (n.VouchersNew, n.VouchersAltered, n.VouchersDeleted, n.Updated, n.Renamed));
        // 32 vouchers means the load's 32, less V0003, plus V0100. No entry still names the old
        // ledger, V0002 has the corrected narration, and the watermark moved to 202, the highest
        // AlterID. Values come back boxed, so 202L must be a long to equal the column.
        Assert.Equal(new object?[] { 32, 0, "Payment received (corrected)", 202L }, await db.RowAsync("""
            SELECT (SELECT COUNT(*) FROM core.Voucher),
                   (SELECT COUNT(*) FROM core.VoucherLedgerEntry WHERE LedgerName = N'Acme Retail'),
                   (SELECT Narration FROM core.Voucher WHERE TallyGuid = N'V0002'),
                   (SELECT LastAlterId FROM ctl.SyncWatermark WHERE Entity = N'Voucher');
            """));
        // A second sync finds nothing above the new watermark and reports NoChange.
        Assert.Equal(SyncOutcome.NoChange, (await new IncrementalSync(tally, db.ConnectionString, _ => { }).SyncOnceAsync(Company)).Outcome);
    }

    [Fact]
    public async Task A_reload_of_a_later_period_takes_a_voucher_redated_into_it_once()
    {
        using var db = await Database.MigratedAsync();
        using var gateway = StandInTests.StandIn.TallyGateway();
        using var tally = Tally(gateway);
        await new FullLoader(tally, db.ConnectionString, _ => { }).RunAsync(Company, BooksFrom, BooksTo);

        // In "Tally": V0002, loaded in the first year, is redated into the second.
        Edit(Path.Combine(gateway.Data!, "SampleTraders"), "Voucher.tsv", (h, rows) =>
            (rows.Single(r => r[0] == "V0002")[h["Date"]], rows.Single(r => r[0] == "V0002")[h["AlterID"]]) = ("2024-05-10", "201"));
        // Reloads from the second year only, where V0002 now falls with AlterID 201. The row below
        // shows it held once at its new date, with totals unchanged from the full load rather than
        // duplicated.
        await new FullLoader(tally, db.ConnectionString, _ => { }).RunAsync(Company, new DateOnly(2024, 4, 1), BooksTo);

        Assert.Equal(new object?[] { 1, 32, 84 }, await db.RowAsync("""
            SELECT (SELECT COUNT(*) FROM core.Voucher WHERE TallyGuid = N'V0002' AND [Date] = '2024-05-10'),
                   (SELECT COUNT(*) FROM core.Voucher), (SELECT COUNT(*) FROM core.VoucherLedgerEntry);
            """));
    }

    [Fact]
    public async Task An_incremental_sync_keeps_a_voucher_dated_past_the_identity_window_while_a_mismatched_date_lists_others()
    {
        using var db = await Database.MigratedAsync();
        using var gateway = StandInTests.StandIn.TallyGateway();
        using var tally = Tally(gateway);
        var books = Path.Combine(gateway.Data!, "SampleTraders");
        // V0004 shares V0003's day, so that day still lists a voucher once V0003 is deleted.
        Edit(books, "Voucher.tsv", (h, rows) => rows.Single(r => r[0] == "V0004")[h["Date"]] = "2023-05-18");
        // Loaded after the date edit, so the database already holds V0003 and V0004 on the same
        // day.
        await new FullLoader(tally, db.ConnectionString, _ => { }).RunAsync(Company, BooksFrom, BooksTo);

        // In "Tally": V0003 deleted, and V0101 added with a date years ahead, past every identity list.
        DeleteVoucher(books, "V0003");
        // V0101 is a clone of V0002 with its own ids, AlterID 203, and a date far beyond the
        // books.
        Edit(books, "Voucher.tsv", (h, rows) =>
        {
            var added = (string[])rows.Single(r => r[0] == "V0002").Clone();
            (added[0], added[h["MasterID"]], added[h["AlterID"]], added[h["Date"]], added[h["VoucherNumber"]]) =
                ("V0101", "301", "203", "2040-05-10", "R/100");
            rows.Add(added);
        });
        var sync = await new IncrementalSync(tally, db.ConnectionString, _ => { }).SyncOnceAsync(Company);

        // The same sync counts V0101 as new and V0003 as deleted.
        Assert.Equal((1, 1), (sync.Counts!.VouchersNew, sync.Counts.VouchersDeleted));
        // V0101 is stored even with its far-off date.
        Assert.Equal(1, await db.ScalarAsync("SELECT COUNT(*) FROM core.Voucher WHERE TallyGuid = N'V0101';"));
    }

    [Fact]
    public async Task The_full_delete_check_removes_a_voucher_Tally_deleted_without_moving_its_counters()
    {
        using var db = await Database.MigratedAsync();
        using var gateway = StandInTests.StandIn.TallyGateway();
        using var tally = Tally(gateway);
        // The DeleteCheck run is later looked up under this load's CompanyId.
        var load = await new FullLoader(tally, db.ConnectionString, _ => { }).RunAsync(Company, BooksFrom, BooksTo);
        // Only rows are removed; no AlterID in any file changes.
        DeleteVoucher(Path.Combine(gateway.Data!, "SampleTraders"), "V0005");
        var sync = new IncrementalSync(tally, db.ConnectionString, _ => { });

        // An ordinary sync does not notice the deletion, since no counter moved.
        Assert.Equal(SyncOutcome.NoChange, (await sync.SyncOnceAsync(Company)).Outcome);
        // With fullDeleteCheck, the same sync object finds V0005 gone, deletes it, and records a
        // DeleteCheck run.
        var check = await sync.SyncOnceAsync(Company, fullDeleteCheck: true);

        Assert.Equal(1, check.Counts!.VouchersDeleted);
        Assert.Equal(0, await db.ScalarAsync("SELECT COUNT(*) FROM core.Voucher WHERE TallyGuid = N'V0005';"));
        Assert.NotNull(await SyncControl.LastSucceededRunAsync(db.ConnectionString, load.CompanyId, ["DeleteCheck"]));
    }

    [Fact]
    public async Task Pause_and_resume_are_kept_per_company_beside_the_run_history()
    {
        using var db = await Database.MigratedAsync();
        using var gateway = StandInTests.StandIn.TallyGateway();
        using var tally = Tally(gateway);
        var load = await new FullLoader(tally, db.ConnectionString, _ => { }).RunAsync(Company, BooksFrom, BooksTo);
        // A fixed UTC instant, so the stored value can be compared exactly.
        var until = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        // The name is given in lower case and still found. The call returns true when a company
        // matched.
        Assert.True(await SyncControl.SetPausedAsync(db.ConnectionString, "sample traders", true, "owner", until));
        // CompanyControl is compared as a whole: company id, paused flag, until time, who paused,
        // and last status, which the pause sets to Paused.
        Assert.Equal(new CompanyControl(load.CompanyId, true, until, "owner", "Paused"), await SyncControl.ReadAsync(db.ConnectionString, Company));
        Assert.True(await SyncControl.SetPausedAsync(db.ConnectionString, Company, false, null, null));
        // Resuming clears the until time and the name, and sets the status to Resumed.
        Assert.Equal(new CompanyControl(load.CompanyId, false, null, null, "Resumed"), await SyncControl.ReadAsync(db.ConnectionString, Company));
        // A status written directly replaces the one the pause commands left.
        await SyncControl.SetStatusAsync(db.ConnectionString, load.CompanyId, "Waiting for Tally");
        Assert.Equal("Waiting for Tally", (await SyncControl.ReadAsync(db.ConnectionString, Company))!.LastStatus);
        // An unknown company gives false and has no control row to read.
        Assert.False(await SyncControl.SetPausedAsync(db.ConnectionString, "Other Co", true, "owner", null));
        Assert.Null(await SyncControl.ReadAsync(db.ConnectionString, "Other Co"));

        // A limit of zero returns no runs. With a limit of five, the full load's run is the only
        // one.
        Assert.Empty(await SyncControl.RecentRunsAsync(db.ConnectionString, load.CompanyId, 0));
        Assert.Equal(load.RunId, (await SyncControl.RecentRunsAsync(db.ConnectionString, load.CompanyId, 5)).Single().RunId);
        // No DeleteCheck run exists after a load alone.
        Assert.Null(await SyncControl.LastSucceededRunAsync(db.ConnectionString, load.CompanyId, ["DeleteCheck"]));
    }

    [Fact]
    public async Task Removing_a_company_deletes_every_row_it_has_and_then_finds_nothing()
    {
        using var db = await Database.MigratedAsync();
        using var gateway = StandInTests.StandIn.TallyGateway();
        using var tally = Tally(gateway);
        await new FullLoader(tally, db.ConnectionString, _ => { }).RunAsync(Company, BooksFrom, BooksTo);
        // Collects the progress messages DeleteAsync reports.
        var progress = new List<string>();

        Assert.True(await CompanyData.DeleteAsync(db.ConnectionString, Company, progress.Add, default));
        // The last message names core.Company, so the company row is removed after the rows that
        // depend on it.
        Assert.Contains("core.Company", progress[^1]);
        Assert.Equal(new object?[] { 0, 0, 0, 0 }, await db.RowAsync("""
            SELECT (SELECT COUNT(*) FROM core.Company), (SELECT COUNT(*) FROM core.VoucherLedgerEntry),
                   (SELECT COUNT(*) FROM core.TrialBalance), (SELECT COUNT(*) FROM ctl.SyncRun);
            """));
        // Once the company is gone, a second delete finds nothing and returns false.
        Assert.False(await CompanyData.DeleteAsync(db.ConnectionString, Company, progress.Add, default));
    }

    [Fact]
    public async Task The_sync_loop_gives_a_set_up_company_its_first_full_load_and_then_leaves_it_paused()
    {
        using var accounts = StandInTests.StandIn.AccountServer();
        using var gateway = StandInTests.StandIn.TallyGateway();
        // Server, user, password and encryption are copied from the test connection string into
        // the service's database options. NamePrefix gets a random part so this run's databases
        // cannot clash with another's.
        var server = new SqlConnectionStringBuilder(Database.Server);
        using var service = ServiceTests.Service(accounts.Url, o => o.Database = new DatabaseOptions
        {
            Server = server.DataSource, User = server.UserID, Password = server.Password,
            Encrypt = server.Encrypt == SqlConnectionEncryptOption.Mandatory, NamePrefix = "TS_Loop" + Guid.NewGuid().ToString("N")[..12] + "_",
        });
        const string email = "owner@sample-traders.example";
        // The account's first login demands a password change. After ChangePassword, a login with
        // the new password succeeds.
        Assert.True((await ServiceTests.Send(service, StandInTests.Login(email, "Welcome-1"))).MustChangePassword);
        await ServiceTests.Send(service, new PipeRequest { Command = PipeCommands.ChangePassword, NewPassword = "Sample-Pass-1", ConfirmPassword = "Sample-Pass-1" });
        Assert.True((await ServiceTests.Send(service, StandInTests.Login(email, "Sample-Pass-1"))).Ok);
        // DatabaseTarget builds the product database's connection string from those options.
        // Handing it to Database makes the test drop that database at the end.
        var target = service.GetRequiredService<DatabaseTarget>();
        using var db = new Database { ConnectionString = target.Build()! };
        // Unless the settings say otherwise, the server's certificate is checked.
        Assert.False(new SqlConnectionStringBuilder(db.ConnectionString).TrustServerCertificate);
        // The setup file outlives the test: this account starts from a blank record.
        var setup = service.GetRequiredService<SetupState>();
        setup.Update(_ => new SetupRecord());

        // StartSetupDatabase only starts the work. The next line polls GetSettings every 200 ms
        // until SetupRunning is false.
        Assert.True((await ServiceTests.Send(service, new PipeRequest { Command = PipeCommands.StartSetupDatabase })).Ok);
        var done = await Until(async () => (await ServiceTests.Send(service, new PipeRequest { Command = PipeCommands.GetSettings })).Setup!, s => !s.SetupRunning);
        // Setup must have ended without error and stamped both ready times. On failure the
        // assertion shows SetupError.
        Assert.True(done is { SetupError: null, DatabaseReadyUtc: not null, ValralinConfiguredUtc: not null }, done.SetupError);
        setup.SetCompanies([new CompanyOptions { Name = Company, TallyUrl = gateway.Url, LoadFrom = "2023-04-01", LoadTo = "2025-03-31" }]);
        setup.Update(r => r with { SyncEnabled = true });

        // Points the process-wide product database hook at this service's target. Tests sharing
        // the ConnectionString collection are not run in parallel with this one by xUnit, and the
        // finally block resets the hook.
        ConnectionString.UseProductDatabase(() => target.Configured ? target.Build() : null);
        // Built from the service's own provider, so the worker shares the setup state and database
        // target used above.
        var worker = ActivatorUtilities.CreateInstance<SyncWorker>(service);
        try
        {
            await worker.StartAsync(CancellationToken.None);
            Task<StatusDto> Status(Func<StatusDto, bool> until) =>
                Until(async () => (await ServiceTests.Send(service, new PipeRequest { Command = PipeCommands.Status })).Status!, until);

            // Waits for the first completed sync, then takes the single company's status.
            var loaded = (await Status(s => s.LastSyncUtc is not null)).Companies.Single();
            // The first full load covers the configured range, and its 16 totals all agree, as in
            // the full-load test.
            Assert.StartsWith("Loaded 01-Apr-2023 to 31-Mar-2025; 16 of 16 totals agree", loaded.Message);
            Assert.True(loaded is { State: SyncState.Idle, LastSyncUtc: not null });
            // The setup record keeps the range that was loaded for the company.
            Assert.Equal(("2023-04-01", "2025-03-31"), (setup.Current.LoadedFor(Company)!.From, setup.Current.LoadedFor(Company)!.To));

            // The pause command wakes the loop, which finds the pause in the database and syncs nothing.
            Assert.True((await ServiceTests.Send(service, new PipeRequest { Command = PipeCommands.Pause })).Ok);
            // A changed NextRunUtc is the sign that the loop has run again after the pause.
            var paused = (await Status(s => s.Companies.Single().NextRunUtc != loaded.NextRunUtc)).Companies.Single();
            // While paused, no next run is scheduled and the last sync time stays that of the
            // load.
            Assert.Equal((SyncState.Paused, null, loaded.LastSyncUtc), (paused.State, paused.NextRunUtc, paused.LastSyncUtc));
        }
        finally
        {
            // The worker is stopped and the hook cleared even when an assertion fails, so later
            // tests see no product database.
            await worker.StopAsync(CancellationToken.None);
            ConnectionString.UseProductDatabase(() => null);
        }
    }

    /// <summary>Reads until done says so, for at most a minute; the last read either way.</summary>
    private static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        // The first read happens at once. After that comes one read every 200 ms while done is
        // false and under 60 seconds have passed. It never throws on timeout: the last read is
        // returned and the caller's assertion reports it.
        var last = await read();
        for (var wait = System.Diagnostics.Stopwatch.StartNew(); !done(last) && wait.Elapsed < TimeSpan.FromSeconds(60); last = await read())
            await Task.Delay(200);
        return last;
    }

    private static TallyXmlClient Tally(StandInTests.StandIn gateway) =>
        new(new TallyConnectionSettings { Url = gateway.Url, TimeoutSeconds = 60 });

    /// <summary>Rewrites one TSV of the gateway's books: the header's column positions and the rows.</summary>
    private static void Edit(string books, string file, Action<Dictionary<string, int>, List<string[]>> change)
    {
        var lines = File.ReadAllLines(Path.Combine(books, file));
        // Maps each header name to its column index, so a change can write h["AlterID"] instead of
        // a position.
        var header = lines[0].Split('\t').Select((name, i) => (name, i)).ToDictionary(c => c.name, c => c.i);
        // Blank lines are dropped, so the list holds only records, which the change edits in
        // place, adds to or removes from.
        var rows = lines.Skip(1).Where(l => l.Length > 0).Select(l => l.Split('\t')).ToList();
        change(header, rows);
        // The file is rewritten with the original header first.
        File.WriteAllLines(Path.Combine(books, file), [lines[0], .. rows.Select(r => string.Join('\t', r))]);
    }

    /// <summary>Deletes a voucher in "Tally": its row and the rows of its lists.</summary>
    private static void DeleteVoucher(string books, string guid)
    {
        // Every Voucher*.tsv is edited, the voucher file and its list files alike. A row goes if
        // its first column is the guid or starts with the guid and '/'. Deleting V0003 removes
        // V0003 and V0003/... rows but leaves a V00030.
        foreach (var file in Directory.GetFiles(books, "Voucher*.tsv"))
            Edit(books, Path.GetFileName(file), (_, rows) => rows.RemoveAll(r => r[0] == guid || r[0].StartsWith(guid + "/")));
    }

    /// <summary>A database of the test's own on the stand-in, dropped afterwards.</summary>
    private sealed class Database : IDisposable
    {
        public static readonly string Server = Environment.GetEnvironmentVariable("TALLYSYNC_TEST_SQL")
            ?? "Server=127.0.0.1,14333;User ID=sa;Password=stand-in;Encrypt=false";

        /// <summary>
        /// A fresh catalog per instance: TS_Test plus 12 hex digits of a new GUID. init lets the
        /// loop test substitute the product database's string.
        /// </summary>
        public string ConnectionString { get; init; } =
            new SqlConnectionStringBuilder(Server) { InitialCatalog = "TS_Test" + Guid.NewGuid().ToString("N")[..12] }.ConnectionString;

        /// <summary>Created and migrated, as Add Tally configuration leaves it.</summary>
        public static async Task<Database> MigratedAsync()
        {
            // The database is created first, then migrated into.
            var db = new Database();
            await DatabaseCreator.EnsureDatabaseAsync(db.ConnectionString, default);
            DatabaseMigrator.MigrateUp(db.ConnectionString);
            return db;
        }

        public async Task<object?> ScalarAsync(string sql) => (await RowAsync(sql))[0];

        public async Task<object?[]> RowAsync(string sql)
        {
            await using var connection = new SqlConnection(ConnectionString);
            await connection.OpenAsync();
            await using var command = new SqlCommand(sql, connection);
            await using var reader = await command.ExecuteReaderAsync();
            // Fails the test when the query returns no row. Only the first row is read.
            Assert.True(await reader.ReadAsync());
            var row = new object?[reader.FieldCount];
            // DBNull becomes null. Other values stay boxed as SQL returned them: COUNT(*) gives an
            // int and a bigint gives a long.
            for (var i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            return row;
        }

        public void Dispose()
        {
            // Pooled connections still hold the database open and would make DROP fail, so the
            // pools are cleared first.
            SqlConnection.ClearAllPools();
            var builder = new SqlConnectionStringBuilder(ConnectionString);
            var name = builder.InitialCatalog;
            // The drop runs from master, since SQL Server cannot drop a database that is in use by
            // the connection.
            builder.InitialCatalog = "master";
            using var connection = new SqlConnection(builder.ConnectionString);
            connection.Open();
            // IF EXISTS keeps Dispose from failing when the database was never created.
            using var command = new SqlCommand($"DROP DATABASE IF EXISTS [{name}];", connection);
            command.ExecuteNonQuery();
        }
    }
}
