using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Valralin.TallySync.Core;
using Valralin.TallySync.Core.Ipc;
using Valralin.TallySync.Service;
using Valralin.TallySync.Tally;

namespace Valralin.TallySync.Tests;

/// <summary>
/// The Tally-side steps a sync rests on and the service's sign-in commands, through the project's
/// own code, with the stand-ins of stubs/ as Tally and the account server.
/// </summary>
public class StandInTests
{
    private const string Company = "Sample Traders";
    private static readonly DateOnly BooksFrom = new(2023, 4, 1);
    private static readonly DateOnly BooksTo = new(2025, 3, 31);

    // ---------------------------------------------------------------- Tally

    /// <summary>What the engine's FetchAsync does: send, sanitize, fail on a Tally error, parse.</summary>
    private static async Task<IReadOnlyList<string[]>> Fetch(TallyXmlClient tally, FlatTable table, string request)
    {
        // The sanitizer runs before the error check and the parser, so control characters in
        // Tally's reply cannot break XML parsing; any Tally error fails the test here rather than
        // showing up later as zero rows.
        var xml = XmlSanitizer.Sanitize((await tally.SendAsync(request)).Text).Xml;
        Assert.Null(TallyResponseCheck.FindError(xml));
        return FlatReportParser.Parse(xml, table.Fields.Count);
    }

    /// <summary>
    /// Each call builds a new client with a 30-second timeout; `utf16` selects the charset
    /// `TallyXmlClient` asks Tally to reply in, so one gateway can be read both ways.
    /// </summary>
    private static TallyXmlClient Client(StandIn gateway, bool utf16 = false) =>
        new(new TallyConnectionSettings { Url = gateway.Url, TimeoutSeconds = 30, UseUtf16 = utf16 });

    [Fact]
    public async Task Company_info_comes_from_the_open_company_and_any_other_is_not_open()
    {
        using var gateway = StandIn.TallyGateway();
        using var tally = Client(gateway);
        // The ping reply only needs to contain the word "running"; nothing else in it is checked.
        Assert.Contains("running", await tally.PingAsync());

        // The company-info table is requested under the same company name it filters on, and the
        // gateway returns exactly one row whose fields come in the table's field order.
        var info = await Fetch(tally, TallyTables.CompanyInfo(Company), TallyTables.CompanyInfo(Company).ToRequest(Company));
        Assert.Equal(new[] { Company, "7d9a3c1e-5b2f-4e8a-9c61-2f4b8d0e1a57", "51", "132", "2023-04-01", "2025-03-31", "₹" }, info.Single());

        // What FullLoader reads as "not open": no company row; and any other request is an error.
        Assert.Empty(await Fetch(tally, TallyTables.CompanyInfo("Other Co"), TallyTables.CompanyInfo("Other Co").ToRequest("Other Co")));
        // No `Fetch` here, because `Fetch` asserts there is no error; the raw reply is sanitized
        // and checked by hand to get the error text Tally sends when it cannot switch to that
        // company.
        var reply = XmlSanitizer.Sanitize((await tally.SendAsync(TallyTables.Ledger.ToRequest("Other Co"))).Text).Xml;
        Assert.Equal("Could not set 'SVCurrentCompany' to 'Other Co'", TallyResponseCheck.FindError(reply));
    }

    [Fact]
    public async Task A_flat_table_comes_back_field_by_field_in_either_charset()
    {
        using var gateway = StandIn.TallyGateway();
        using var utf8 = Client(gateway);
        using var utf16 = Client(gateway, utf16: true);
        var table = TallyTables.VoucherLedgerEntry;
        var request = table.ToRequest(Company, new DateOnly(2024, 4, 1), BooksTo);

        // Both clients must parse to identical rows, so decoding differences between the UTF-8 and
        // UTF-16 replies would show up as a mismatch.
        var rows = await Fetch(utf8, table, request);
        Assert.Equal(rows, await Fetch(utf16, table, request));
        // Each voucher's entries balance: debits negative, credits positive.
        Assert.All(rows.GroupBy(r => r[0]), v => Assert.Equal(0m, v.Sum(r => decimal.Parse(r[2]))));
        Assert.Contains(new[] { "V0023", "Globex Imports LLC", "10080", "120", "$" }, rows);
        Assert.Contains(new[] { "V0016", "Acme Retail", "-7080", "0", "₹" }, rows);
    }

    [Fact]
    public async Task Voucher_counts_plan_batches_that_fetch_every_voucher_once()
    {
        using var gateway = StandIn.TallyGateway();
        using var tally = Client(gateway);
        // The date-count reply is sanitized but not checked with `TallyResponseCheck`, because it
        // goes straight to `VoucherDateCounts.Parse`.
        var counts = VoucherDateCounts.Parse(XmlSanitizer.Sanitize(
            (await tally.SendAsync(VoucherDateCounts.Request(Company, BooksFrom, BooksTo))).Text).Xml);
        Assert.Equal(32, counts.Sum(c => c.Count));

        // A batch size of 10 against 32 vouchers forces several batches, so the range check and
        // the per-batch fetch below test how batch boundaries are placed.
        var batches = VoucherDateCounts.PlanBatches(counts, 10).ToList();
        Assert.All(batches, b => Assert.InRange(b.Vouchers, 1, 10));
        var guids = new List<string>();
        foreach (var (from, to, vouchers) in batches)
        {
            var rows = await Fetch(tally, TallyTables.Voucher, TallyTables.Voucher.ToRequest(Company, from, to));
            // Each batch's fetched row count must equal the count planned from the per-date
            // totals; if batch dates overlapped or left gaps, this or the distinct count below
            // would fail.
            Assert.Equal(vouchers, rows.Count);
            guids.AddRange(rows.Select(r => r[0]));
        }
        // Thirty-two distinct GUIDs, matching the total above, show that every voucher came back
        // in exactly one batch.
        Assert.Equal(32, guids.Distinct().Count());
    }

    [Fact]
    public async Task The_gst_extract_reads_item_rates_apportioned_tax_lines_einvoices_and_the_gstin()
    {
        using var gateway = StandIn.TallyGateway();
        using var tally = Client(gateway);
        // Stock-item GST details come from an object request parsed by `StockItemGstParser`, not a
        // flat table, so it gets its own sanitize-and-parse path.
        var items = StockItemGstParser.Parse(XmlSanitizer.Sanitize((await tally.SendAsync(TallyRequests.StockItemGstDetails(Company))).Text).Xml);
        Assert.Contains(new[] { "Gadget C", "2024-10-01", "8517", "Taxable", "18", "9", "9", "0" }, items);
        // Saved without an HSN: the item's HSN declaration fills it.
        Assert.Contains(new[] { "Widget B", "2023-04-01", "8471", "Taxable", "18", "9", "9", "0" }, items);

        DateOnly from = new(2024, 4, 1), to = new(2024, 4, 30);
        var inventory = await Fetch(tally, GstTables.InventoryTaxLines, GstTables.InventoryTaxLines.ToRequest(Company, from, to, null));
        var ledger = await Fetch(tally, GstTables.LedgerTaxLines, GstTables.LedgerTaxLines.ToRequest(Company, from, to, null));
        // `BuildVoucherTaxRows` merges the inventory and ledger tax lines for the month into one
        // row per voucher item, with empty strings for heads that do not apply.
        Assert.Equal(new[] { "V0016", "Widget A", "8471", "6000", "18", "", "9", "540", "9", "540", "", "" },
            GstTables.BuildVoucherTaxRows(inventory, ledger).Single());

        var invoices = await Fetch(tally, GstTables.EInvoice, GstTables.EInvoice.ToRequest(Company, from, BooksTo, null));
        // `KeepEInvoiceRows` filters the fetched e-invoice rows, and only the two expected
        // vouchers remain.
        Assert.Equal(new[] { "V0016", "V0026" }, GstTables.KeepEInvoiceRows(invoices).Select(r => r[0]));
        Assert.Equal("27AAECS9999K1Z3", GstTables.CompanyGstin(await Fetch(tally, GstTables.TaxUnits, GstTables.TaxUnits.ToRequest(Company))));
    }

    // ---------------------------------------------------------------- sign-in

    /// <summary>The service's singletons, joined as Program registers them, signing in at the stand-in.</summary>
    private static ServiceProvider Service(StandIn accounts) => ServiceTests.Service(accounts.Url);

    /// <summary>
    /// Both helpers reuse `ServiceTests`, so these tests send requests through the same pipe
    /// handling as the other service tests.
    /// </summary>
    private static Task<PipeResponse> Send(ServiceProvider service, PipeRequest request) => ServiceTests.Send(service, request);

    internal static PipeRequest Login(string email, string password) => new() { Command = PipeCommands.Login, Email = email, Password = password };

    /// <summary>
    /// The status reply's `Status` is dereferenced without a null check, so a reply without a
    /// status fails the test with an exception.
    /// </summary>
    private static async Task<bool> SignedIn(ServiceProvider service) =>
        (await Send(service, new PipeRequest { Command = PipeCommands.Status })).Status!.SignedIn;

    [Fact]
    public async Task The_sample_user_changes_the_temporary_password_signs_in_sets_up_and_signs_out()
    {
        // Tokens of a minute: every signed-in call refreshes them first.
        using var accounts = StandIn.AccountServer("--AccessTokenSeconds", "60");
        using var service = Service(accounts);
        const string email = "owner@sample-traders.example";

        var wrong = await Send(service, Login(email, "guess"));
        Assert.Equal((false, "Wrong email or password."), (wrong.Ok, wrong.Error));
        var first = await Send(service, Login(email, "Welcome-1"));
        // A temporary password signs in with `MustChangePassword` set but leaves the service
        // signed out; the change-password command must come next.
        Assert.True(first.Ok && first.MustChangePassword);
        Assert.False(await SignedIn(service));
        var change = await Send(service, new PipeRequest { Command = PipeCommands.ChangePassword, NewPassword = "Sample-Pass-1", ConfirmPassword = "Sample-Pass-1" });
        Assert.Equal((true, "Password changed. Sign in with your new password."), (change.Ok, change.Message));

        var login = await Send(service, Login(email, "Sample-Pass-1"));
        Assert.True(login.Ok && !login.MustChangePassword);
        Assert.True(await SignedIn(service));
        // After a full sign-in, the `DatabaseTarget` singleton holds a database name taken from
        // the account.
        Assert.Equal("Tally_1001", service.GetRequiredService<DatabaseTarget>().DatabaseName);

        // Add Tally configuration's account step: a job the first time, "No change" after.
        var auth = service.GetRequiredService<AuthManager>();
        // The token is saved before the call so that the refresh done inside `CallAsync` can be
        // seen.
        var token = auth.Session!.AccessToken;
        var added = await auth.CallAsync((client, access, ct) => client.AddTallyConfigurationAsync(access, ct), CancellationToken.None);
        Assert.True(added.Succeeded && AuthClient.Text(added.Data, "JobId") is { Length: > 0 });
        Assert.NotEqual(token, auth.Session!.AccessToken);
        var again = await auth.CallAsync((client, access, ct) => client.AddTallyConfigurationAsync(access, ct), CancellationToken.None);
        // A repeat request still gives `AuthOutcome.Ok` at the transport level, but `Succeeded` is
        // false and the message says nothing changed.
        Assert.Equal((AuthOutcome.Ok, false), (again.Outcome, again.Succeeded));
        Assert.Contains("No change", again.Message);

        Assert.True((await Send(service, new PipeRequest { Command = PipeCommands.Logout })).Ok);
        Assert.False(await SignedIn(service));
    }

    [Fact]
    public async Task Sign_up_and_forgot_password_each_end_in_a_first_login_with_the_temporary_password()
    {
        using var accounts = StandIn.AccountServer();
        using var service = Service(accounts);
        const string email = "new@example.com";

        var signup = await Send(service, new PipeRequest
        {
            Command = PipeCommands.Signup,
            Signup = new SignupDto { CompanyName = "New Co", FirstName = "Ravi", LastName = "Iyer", Email = email },
        });
        Assert.True(signup.Ok, signup.Error);
        // The signup's temporary password is the first one the account server logs for this email;
        // `TemporaryPassword` waits for it to appear.
        Assert.True((await Send(service, Login(email, accounts.TemporaryPassword(email, 1)))).MustChangePassword);

        Assert.True((await Send(service, new PipeRequest { Command = PipeCommands.ForgotPassword, Email = email })).Ok);
        // The reset logs a second password for the same email, so index 2 is used; index 1 would
        // return the signup password again.
        var reset = await Send(service, Login(email, accounts.TemporaryPassword(email, 2)));
        Assert.True(reset.Ok && reset.MustChangePassword);

        var unknown = await Send(service, new PipeRequest { Command = PipeCommands.ForgotPassword, Email = "nobody@example.com" });
        Assert.Equal((false, "No account uses that email address."), (unknown.Ok, unknown.Error));
    }

    /// <summary>
    /// A stand-in of stubs/ (built with the tests) run as its own process on a free loopback port;
    /// the gateway on a copy of the sample books, which a test may edit.
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        private readonly Process _process;
        private readonly ConcurrentQueue<string> _output = new();

        public string Url { get; }
        public string? Data { get; }

        /// <summary>
        /// `project` names the stub under stubs/ and must match its assembly name. `data` names a
        /// folder of books to copy, or is null for none. `args` are passed to the stub after
        /// `--urls`.
        /// </summary>
        private StandIn(string project, string? data, string[] args)
        {
            var bin = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
            // `AppContext.BaseDirectory` ends in bin/<configuration>/<framework>, so the parent
            // folder's name is the build configuration; the stub is loaded from the same
            // configuration.
            var configuration = Path.GetFileName(Path.GetDirectoryName(bin)!);
            var root = Path.GetDirectoryName(bin)!;
            while (!File.Exists(Path.Combine(root, "ValralinTallySync.sln"))) root = Path.GetDirectoryName(root)!;
            var dll = Path.Combine(root, "stubs", project, "bin", configuration, "net10.0", project + ".dll");

            // Binding to port 0 makes the OS pick a free loopback port; the listener is stopped at
            // once so the stub can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();

            if (data is not null)
            {
                // The books are copied to a new temp folder so tests can edit them; the copy keeps
                // the data-set folder name, and `--Data` points the stub at the temp folder.
                Data = Directory.CreateTempSubdirectory("tally-books-").FullName;
                foreach (var file in Directory.GetFiles(Path.Combine(root, "stubs", project, "data", data)))
                    File.Copy(file, Path.Combine(Directory.CreateDirectory(Path.Combine(Data, data)).FullName, Path.GetFileName(file)));
                args = [.. args, "--Data", Data];
            }

            // `DOTNET_HOST_PATH` names the host the tests are running under, when it is set;
            // otherwise "dotnet" is looked up on the PATH.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var arg in (string[])[dll, "--urls", Url, .. args]) start.ArgumentList.Add(arg);
            _process = Process.Start(start)!;
            // Both stdout and stderr go into one queue, which later feeds the start-failure
            // message and `TemporaryPassword`.
            _process.OutputDataReceived += (_, e) => { if (e.Data is not null) _output.Enqueue(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) _output.Enqueue(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            for (var wait = Stopwatch.StartNew(); ; Thread.Sleep(100))
            {
                try
                {
                    // Any HTTP reply, whatever its status code, counts as started; only a failed
                    // connection or a timeout means the stub is not yet listening.
                    http.GetAsync(Url).GetAwaiter().GetResult().Dispose();
                    return;
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !_process.HasExited && wait.Elapsed < TimeSpan.FromSeconds(30))
                {
                }
                catch (Exception ex)
                {
                    // On failure the process is killed and the temp books deleted before throwing,
                    // and the exception message carries everything the stub printed.
                    Dispose();
                    throw new InvalidOperationException($"{project} did not start: {string.Join("\n", _output)}", ex);
                }
            }
        }

        public static StandIn TallyGateway() => new("TallyGateway", "SampleTraders", []);

        public static StandIn AccountServer(params string[] args) => new("AccountServer", null, args);

        /// <summary>The nth temporary password the account server wrote to its log for the email.</summary>
        public string TemporaryPassword(string email, int nth)
        {
            // The email is escaped so that characters like '.' match only themselves; the password
            // is the run of non-space characters after "is".
            var pattern = new Regex("temporary password for " + Regex.Escape(email) + " is (\\S+)");
            for (var wait = Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromSeconds(10); Thread.Sleep(50))
            {
                // All of the output is scanned again on each pass, so matches are counted in log
                // order, and `nth` counts from 1.
                var found = _output.Select(l => pattern.Match(l)).Where(m => m.Success).ToList();
                if (found.Count >= nth) return found[nth - 1].Groups[1].Value;
            }
            throw new InvalidOperationException("No temporary password was logged for " + email);
        }

        public void Dispose()
        {
            // The whole process tree is killed, then the call waits for exit, so the port and the
            // temp books are released before the folder is deleted.
            if (!_process.HasExited) _process.Kill(entireProcessTree: true);
            _process.WaitForExit();
            _process.Dispose();
            if (Data is not null) Directory.Delete(Data, recursive: true);
        }
    }
}
