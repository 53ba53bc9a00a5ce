/*
 * Unit tests for the Tally layer that use built strings and do not start the stubs: request
 * building, sanitizing, error detection, flat and object parsing, trial balances, voucher date
 * counts, batch planning and mojibake repair. The last test serves a single reply from an
 * in-process `HttpListener` to check how `TallyXmlClient` decodes it. Dates are given as day
 * offsets from `Apr1` so the expected values are easy to follow.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Valralin.TallySync.Core;
using Valralin.TallySync.Tally;

namespace Valralin.TallySync.Tests;

public class TallyTests
{
    private static readonly DateOnly Apr1 = new(2024, 4, 1);

    /// <summary>
    /// `Day(n)` is n days after `Apr1`, so `Day(29)` is the 30th day of that month and `Day(364)`
    /// is 364 days later.
    /// </summary>
    private static DateOnly Day(int n) => Apr1.AddDays(n);

    /// <summary>What the engine's FetchAsync does with a reply: sanitize, check, parse.</summary>
    private static IReadOnlyList<string[]> Fetch(FlatTable table, string reply)
    {
        var xml = XmlSanitizer.Sanitize(reply).Xml;
        Assert.Null(TallyResponseCheck.FindError(xml));
        return FlatReportParser.Parse(xml, table.Fields.Count);
    }

    [Fact]
    public void A_batch_request_filters_on_the_table_the_caller_and_the_dates_and_sets_the_period()
    {
        // The company name contains '&' so that escaping is tested, and the extra filter contains
        // '>' so that escaping in a caller filter is tested.
        var request = TallyTables.VoucherLedgerEntry.ToRequest("A & B", Apr1, Day(29), ["$AlterID > 7"]);
        Assert.Contains("<SVCURRENTCOMPANY>A &amp; B</SVCURRENTCOMPANY>", request);
        Assert.Contains("<SVFROMDATE>1-Apr-2024</SVFROMDATE><SVTODATE>30-Apr-2024</SVTODATE>", request);
        // Filters are numbered in order: the table's own filter first, then the caller's, then the
        // date range.
        Assert.Contains("<FILTER>ValralinFltr01,ValralinFltr02,ValralinFltr03</FILTER>", request);
        Assert.Contains("NAME=\"ValralinFltr01\">$$NumItems:AllLedgerEntries &gt; 0<", request);
        Assert.Contains("NAME=\"ValralinFltr02\">$AlterID &gt; 7<", request);
        Assert.Contains("NAME=\"ValralinFltr03\">$Date &gt;= $$Date:&quot;1-Apr-2024&quot; AND $Date &lt;= $$Date:&quot;30-Apr-2024&quot;<", request);

        // Balances: the period only, no date filter; masters: neither.
        var balances = TallyTables.LedgerBalances.ToRequest("A", null, null, null, Apr1, Day(364));
        Assert.Contains("<SVFROMDATE>1-Apr-2024</SVFROMDATE><SVTODATE>31-Mar-2025</SVTODATE>", balances);
        Assert.DoesNotContain("<FILTER>", balances);
        var masters = TallyTables.Ledger.ToRequest("A");
        Assert.DoesNotContain("SVFROMDATE", masters);
        Assert.DoesNotContain("<FILTER>", masters);
    }

    [Fact]
    public void A_flat_reply_with_characters_xml_forbids_still_gives_its_rows()
    {
        // Fields are read by tag: a new `F01` starts a row. The second row has only three fields,
        // so the last two come back as empty strings.
        var reply = "<ENVELOPE><F01>g1</F01><F02>Sales\u0004</F02><F03>-1250.50</F03><F04>INR</F04><F05>&#4;₹</F05>"
            + "<F01>g2</F01><F02>Caf&#233;</F02><F03>10</F03></ENVELOPE>";
        var rows = Fetch(TallyTables.VoucherLedgerEntry, reply);
        Assert.Equal(["g1", "Sales", "-1250.50", "INR", "₹"], rows[0]);
        Assert.Equal(["g2", "Café", "10", "", ""], rows[1]);
        Assert.Equal(["VoucherGuid", "LedgerName", "Amount", "AmountForex", "Currency"], TallyTables.VoucherLedgerEntry.Headers);
    }

    [Fact]
    public void Sanitizing_drops_only_illegal_characters_and_references()
    {
        var clean = "<A>x&#9;&#x20AC;&amp;😀</A>";
        Assert.Equal(clean, XmlSanitizer.Sanitize(clean).Xml);
        Assert.Equal("<A>ab😀c</A>", XmlSanitizer.Sanitize("<A>a&#4;&#x1F;&#0;&#99999999999;b\u0001\uFFFE😀\uD800c</A>").Xml);
    }

    [Fact]
    public void Tally_errors_are_found_and_data_is_not_an_error()
    {
        // The `LINEERROR` text is returned unescaped, so '&amp;' comes back as '&'.
        Assert.Equal("Could not set 'SVCurrentCompany' to 'Acme & Co'", TallyResponseCheck.FindError(
            "<ENVELOPE><HEADER><VERSION>1</VERSION><STATUS>0</STATUS></HEADER><BODY><DATA><LINEERROR>Could not set 'SVCurrentCompany' to 'Acme &amp; Co'</LINEERROR></DATA></BODY></ENVELOPE>"));
        Assert.Equal("Unknown Request, cannot be processed", TallyResponseCheck.FindError("<RESPONSE>Unknown Request, cannot be processed</RESPONSE>\r\n"));
        // Field values that only look like error tag names, and an empty `LINEERROR`, are not
        // treated as errors.
        Assert.Null(TallyResponseCheck.FindError("<ENVELOPE><F01>RESPONSE</F01><F02>LINEERROR</F02><LINEERROR></LINEERROR></ENVELOPE>"));
    }

    [Fact]
    public void The_trial_balance_gives_closing_amounts_with_tallys_signs()
    {
        static string Line(string name, string dr, string cr) =>
            $"<DSPACCNAME><DSPDISPNAME>{name}</DSPDISPNAME></DSPACCNAME><DSPACCINFO><DSPCLDRAMT><DSPCLDRAMTA>{dr}</DSPCLDRAMTA></DSPCLDRAMT>"
            + $"<DSPCLCRAMT><DSPCLCRAMTA>{cr}</DSPCLCRAMTA></DSPCLCRAMT></DSPACCINFO>";
        // "Sales Accounts" appears twice; the parser keeps the first amount (1500), not 9.
        // "(-)30.00" in the debit column parses as -30.
        var tb = TrialBalanceParser.Parse("<ENVELOPE>" + Line("Sales Accounts", "", "1,500.00") + Line("Sales Bills to Make", "", "200.00")
            + Line("Purchase Bills to Come", "-50.00", "") + Line("Unadjusted Forex Gain/Loss", "(-)30.00", "") + Line("Sales Accounts", "", "9") + "</ENVELOPE>");
        Assert.Equal(1500m, tb["Sales Accounts"]);
        Assert.Equal(200m, tb.GetValueOrDefault("Sales Bills to Make"));
        Assert.Equal(-50m, tb.GetValueOrDefault("Purchase Bills to Come"));
        Assert.Equal(-30m, tb.GetValueOrDefault("Unadjusted Forex Gain/Loss"));
        // An account missing from the reply reads as 0 through `GetValueOrDefault`, not as an
        // error.
        Assert.Equal(0m, tb.GetValueOrDefault("Missing"));
    }

    [Fact]
    public void Voucher_date_counts_are_requested_for_the_period_and_read_one_per_date_in_order()
    {
        var request = VoucherDateCounts.Request("Acme", Apr1, Day(9));
        Assert.Contains("<SVFROMDATE>1-Apr-2024</SVFROMDATE><SVTODATE>10-Apr-2024</SVTODATE>", request);
        Assert.Contains("<BY>VchDate : $Date</BY><AGGRCOMPUTE>VchCount : Sum : 1</AGGRCOMPUTE>", request);

        var counts = VoucherDateCounts.Parse(XmlSanitizer.Sanitize(
            "<ENVELOPE><F01>2024-04-03</F01><F02>4</F02><F01>2024-04-01</F01><F02>12</F02><F01></F01><F02>9</F02><F01>2024-04-03</F01><F02>1</F02></ENVELOPE>").Xml);
        // The row with an empty date is dropped, the two rows for `Day(2)` are summed (4 + 1 = 5),
        // and the result is sorted by date.
        Assert.Equal([(Apr1, 12), (Day(2), 5)], counts);
    }

    [Fact]
    public void Batches_hold_at_most_max_vouchers_and_cover_the_dates_without_gaps()
    {
        // After merging duplicates, the per-day counts are `Day(0)`=3, `Day(1)`=3, `Day(2)`=0,
        // `Day(3)`=9, `Day(4)`=1, `Day(5)`=2.
        List<(DateOnly, int)> counts = [(Day(5), 2), (Day(0), 3), (Day(1), 2), (Day(2), 0), (Day(3), 9), (Day(4), 1), (Day(1), 1)];
        // With a limit of 5, `Day(0)` and `Day(1)` each make a batch of 3, since together they
        // would total 6. The zero-count `Day(2)` joins the batch with `Day(3)`'s 9. `Day(4)` and
        // `Day(5)` together make 3.
        Assert.Equal(
            [(Day(0), Day(0), 3), (Day(1), Day(1), 3), (Day(2), Day(3), 9), (Day(4), Day(5), 3)],
            VoucherDateCounts.PlanBatches(counts, 5).ToList());
        // A limit of 20 fits all 18 vouchers, so one batch covers the whole range.
        Assert.Equal([(Day(0), Day(5), 18)], VoucherDateCounts.PlanBatches(counts, 20).ToList());
        // When every date has a zero count, no batch is planned.
        Assert.Empty(VoucherDateCounts.PlanBatches([(Day(0), 0)], 5));
    }

    [Fact]
    public void Stock_item_gst_details_are_asked_for_as_objects_and_read_into_rate_rows()
    {
        Assert.Contains("<TYPE>StockItem</TYPE><FETCH>Name,GSTDetails,HSNDetails</FETCH>", TallyRequests.StockItemGstDetails("Acme"));
        var reply = """
            <ENVELOPE><HEADER><VERSION>1</VERSION><STATUS>1</STATUS></HEADER><BODY><DESC><CMPINFO><COMPANY>0</COMPANY></CMPINFO></DESC>
            <DATA><COLLECTION><STOCKITEM NAME="Widget &amp; Co">
              <HSNDETAILS.LIST><APPLICABLEFROM>20170701</APPLICABLEFROM><HSNCODE>8471</HSNCODE></HSNDETAILS.LIST>
              <GSTDETAILS.LIST><APPLICABLEFROM>20240401</APPLICABLEFROM><TAXABILITY>Taxable</TAXABILITY>
                <STATEWISEDETAILS.LIST><RATEDETAILS.LIST><GSTRATEDUTYHEAD>IGST</GSTRATEDUTYHEAD><GSTRATE> 18</GSTRATE></RATEDETAILS.LIST>
                  <RATEDETAILS.LIST><GSTRATEDUTYHEAD>CGST</GSTRATEDUTYHEAD><GSTRATE>9</GSTRATE></RATEDETAILS.LIST></STATEWISEDETAILS.LIST>
              </GSTDETAILS.LIST></STOCKITEM></COLLECTION></DATA></BODY></ENVELOPE>
            """;
        var xml = XmlSanitizer.Sanitize(reply).Xml;
        Assert.Null(TallyResponseCheck.FindError(xml));
        // The rate's padded " 18" is trimmed, the IGST/CGST heads fill their columns, the missing
        // heads stay empty, and the HSN comes from its own list.
        Assert.Equal([["Widget & Co", "2024-04-01", "8471", "Taxable", "18", "9", "", ""]], StockItemGstParser.Parse(xml));
    }

    [Theory]
    [InlineData("â‚¹ 1,250 CafÃ© ðŸ˜€", "₹ 1,250 Café 😀")]
    [InlineData("Café naïve Â ₹ Ã", "Café naïve Â ₹ Ã")]
    public void Mojibake_is_repaired_and_correct_text_is_left_alone(string text, string expected) =>
        Assert.Equal(expected, TextRepair.FixUtf8Mojibake(text));

    [Fact]
    public async Task A_gateway_reply_comes_back_decoded_and_repaired()
    {
        // A free port is found the same way `StandIn` does it, then given to the in-process
        // listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var gateway = new HttpListener();
        gateway.Prefixes.Add($"http://127.0.0.1:{port}/");
        gateway.Start();
        var serve = Task.Run(async () =>
        {
            var context = await gateway.GetContextAsync();
            // UTF-16 LE without a BOM, holding text that was once decoded as Windows-1252.
            var body = Encoding.Unicode.GetBytes("<ENVELOPE><F01>â‚¹</F01></ENVELOPE>");
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        using var client = new TallyXmlClient(new TallyConnectionSettings { Url = $"http://127.0.0.1:{port}", TimeoutSeconds = 10 });
        var response = await client.SendAsync("<ENVELOPE/>");
        await serve;
        // The client reports the encoding it detected and returns text that has been both decoded
        // and passed through mojibake repair.
        Assert.Equal((200, "UTF-16 LE (no BOM)", "<ENVELOPE><F01>₹</F01></ENVELOPE>"), (response.StatusCode, response.EncodingName, response.Text));
    }
}
