using System.Globalization;

namespace Valralin.TallySync.Tally;

public static class GstTables
{
    /// <summary>
    /// Five (head, rate) pairs occupy row columns 6 to 15, so DutyHead, IsParty and StockLines in
    /// the ledger walk land at 16, 17 and 18; changing this shifts those indexes.
    /// </summary>
    private const int RateSlots = 5;

    /// <summary>
    /// Cell order here must match the array built in StockItemGstRateRow.
    /// </summary>
    public static readonly string[] StockItemGstRateHeaders =
    [
        "StockItemName", "ApplicableFrom", "Hsn", "Taxability",
        "IgstRate", "CgstRate", "SgstRate", "CessRate",
    ];

    /// <summary>
    /// Cell order here must match the array built per line in BuildVoucherTaxRows.
    /// </summary>
    public static readonly string[] VoucherTaxDetailHeaders =
    [
        "VoucherGuid", "ItemOrLedgerName", "Hsn", "TaxableValue",
        "IgstRate", "IgstAmount", "CgstRate", "CgstAmount",
        "SgstRate", "SgstAmount", "CessRate", "CessAmount",
    ];

    /// <summary>One row of a stock item's GST rate history, with the (head, rate) pairs folded
    /// into one rate per head; a row with no taxability, no HSN and no rate is dropped.</summary>
    public static string[] StockItemGstRateRow(string item, string applicableFrom, string hsn,
        string taxability, IReadOnlyList<string> headRatePairs)
    {
        // An odd trailing head without its rate is ignored.
        Rates rates = ReadRates(headRatePairs.ToArray(), 0, headRatePairs.Count / 2);
        // A rate of zero counts as absent, so an all-zero row with no taxability and no HSN is
        // dropped.
        if (taxability.Length == 0 && hsn.Length == 0 && !rates.Any)
        {
            return null;
        }
        return [item, applicableFrom, hsn, taxability,
            Text(rates.Igst), Text(rates.Cgst), Text(rates.Sgst), Text(rates.Cess)];
    }

    /// <summary>The two voucher passes folded together: inventory lines and ledger lines carry
    /// their own rates, while ledger entries whose name matches a GST head carry the charged
    /// amount, which is apportioned over the voucher's lines and rounded to two decimals.
    /// Party ledgers and ledgers with stock lines are skipped.</summary>
    public static List<string[]> BuildVoucherTaxRows(IEnumerable<string[]> inventorySource,
        IEnumerable<string[]> ledgerSource)
    {
        // GUIDs match case-insensitively; the output keeps the spelling seen first.
        Dictionary<string, VoucherTax> vouchers = new(StringComparer.OrdinalIgnoreCase);
        // Dictionary enumeration order is not guaranteed, so this list keeps first-seen order,
        // inventory rows before ledger rows.
        List<string> order = [];
        VoucherTax For(string guid)
        {
            if (!vouchers.TryGetValue(guid, out VoucherTax v))
            {
                vouchers[guid] = v = new VoucherTax();
                order.Add(guid);
            }
            return v;
        }
        foreach (string[] row in inventorySource)
        {
            string guid = row[0].Trim();
            if (guid.Length == 0)
            {
                continue;
            }
            TaxLine line = ReadLine(row);
            if (line is not null)
            {
                For(guid).Lines.Add(line);
            }
        }
        foreach (string[] row in ledgerSource)
        {
            string guid = row[0].Trim();
            if (guid.Length == 0)
            {
                continue;
            }
            // The duty-head test runs first, so a GST head ledger adds to the charge even when it
            // is also a party ledger.
            Head head = HeadOf(row[16]);
            if (head is not Head.None)
            {
                VoucherTax v = For(guid);
                // Several ledgers under one head add up; an unparsable amount counts as 0 but
                // still records the head as charged.
                v.Charged[head] = v.Charged.GetValueOrDefault(head) + (Number(row[2]) ?? 0m);
                continue;
            }
            bool isParty = row[17].Trim() == "1";
            // Column 18 is the StockLines count, so ledger entries that carry inventory
            // allocations are left to the inventory walk.
            bool hasStockLines = (Number(row[18]) ?? 0m) > 0m;
            if (isParty || hasStockLines)
            {
                continue;
            }
            TaxLine line = ReadLine(row);
            if (line is not null)
            {
                For(guid).Lines.Add(line);
            }
        }
        List<string[]> result = [];
        foreach (string guid in order)
        {
            VoucherTax v = vouchers[guid];
            // A voucher with charges but no taxable lines yields no rows.
            if (v.Lines.Count == 0)
            {
                continue;
            }
            decimal?[] igst = Share(v, Head.Igst);
            decimal?[] cgst = Share(v, Head.Cgst);
            decimal?[] sgst = Share(v, Head.Sgst);
            decimal?[] cess = Share(v, Head.Cess);
            for (int i = 0; i < v.Lines.Count; i++)
            {
                TaxLine line = v.Lines[i];
                result.Add([guid, line.Name, line.Hsn, Text(line.Value),
                    Text(line.Rates.Igst), Text(igst[i]),
                    Text(line.Rates.Cgst), Text(cgst[i]),
                    Text(line.Rates.Sgst), Text(sgst[i]),
                    Text(line.Rates.Cess), Text(cess[i])]);
            }
        }
        return result;
    }

    private static TaxLine ReadLine(string[] r)
    {
        Rates rates = ReadRates(r, 6, RateSlots);
        string hsn = r[3].Trim();
        if (hsn.Length == 0 && !rates.Any)
        {
            // A line with neither an HSN in column 3 nor a non-zero rate yields no row.
            return null;
        }
        decimal value = Number(r[2]) ?? 0m;
        decimal? overriddenValue = r[4].Trim() == "1" ? Number(r[5]) : null;
        // A non-zero overridden value replaces the amount and takes the amount's sign: amount -500
        // with override 450 gives -450.
        decimal taxable = overriddenValue is { } overridden && overridden != 0m ? Math.Abs(overridden) * (value < 0m ? -1 : 1) : value;
        return new TaxLine(r[1].Trim(), hsn, taxable, rates);
    }

    /// <summary>One head's charge split across the lines, by each line's share of the
    /// charge-bearing total (value times the line's rate for that head), rounded to two
    /// decimals; the line with the largest basis absorbs the rounding drift.</summary>
    private static decimal?[] Share(VoucherTax v, Head head)
    {
        decimal?[] share = new decimal?[v.Lines.Count];
        // No ledger charged this head, so every cell stays empty rather than 0.
        if (!v.Charged.TryGetValue(head, out decimal charged))
        {
            return share;
        }
        // A line with no rate for this head gets a zero basis. Value 1000 at 18 and 500 at 18 give
        // bases 18000 and 9000, splitting a charge of 270 as 180 and 90.
        decimal[] basis = v.Lines.Select(l => Math.Abs(l.Value) * (l.Rates.For(head) ?? 0m)).ToArray();
        decimal total = basis.Sum();
        // A charge with no rated line to carry it yields empty cells.
        if (total == 0m)
        {
            return share;
        }
        decimal assigned = 0m;
        int carried = 0;
        for (int i = 0; i < basis.Length; i++)
        {
            // Bases are absolute values, so each share takes the charge's sign.
            share[i] = Math.Round(charged * basis[i] / total, 2, MidpointRounding.AwayFromZero);
            assigned += share[i].Value;
            // Strict comparison, so on equal bases the earliest line carries the drift.
            if (basis[i] > basis[carried])
            {
                carried = i;
            }
        }
        // Shares always sum exactly to the charge: 10.00 over three equal bases rounds to 3.33
        // each, and the first line becomes 3.34.
        share[carried] = share[carried] + (charged - assigned);
        return share;
    }

    /// <summary>Keeps a row only when it has a voucher GUID and either an IRN or an
    /// e-way bill number.</summary>
    public static List<string[]> KeepEInvoiceRows(IEnumerable<string[]> rows) =>
        rows.Where(r => r[0].Trim().Length > 0 && (r[1].Trim().Length > 0 || r[4].Trim().Length > 0)).ToList();

    /// <summary>The first non-empty GSTIN among the tax units.</summary>
    public static string CompanyGstin(IEnumerable<string[]> taxUnits) =>
        taxUnits.Select(r => r.Length > 1 ? r[1].Trim() : string.Empty).FirstOrDefault(g => g.Length > 0);

    /// <summary>The five GST rate-detail slots each rate walk reads: `head(i)` and
    /// `rate(i)` name the expression for slot `i`.</summary>
    private static IEnumerable<FlatField> RateSlotFields(Func<int, string> head, Func<int, string> rate)
    {
        // Slot indexes start at 1 in the export expressions.
        for (int i = 1; i <= RateSlots; i++)
        {
            yield return FlatField.Expr($"Head{i}", head(i));
            yield return FlatField.Expr($"Rate{i}", rate(i));
        }
    }

    /// <summary>Reads up to <paramref name="slots"/> (head, rate) pairs each from `r[start]`
    /// and `r[start + 1]`; pairs without a number are skipped, and the walk stops where the
    /// row ends. Cess rates add up.</summary>
    private static Rates ReadRates(string[] r, int start, int slots)
    {
        decimal? igst = null, cgst = null, sgst = null, cess = null;
        for (int i = 0; i < slots; i++)
        {
            int c = start + i * 2;
            // A short row ends the walk.
            if (c + 1 >= r.Length)
            {
                break;
            }
            decimal? rate = Number(r[c + 1]);
            if (rate is null)
            {
                continue;
            }
            switch (HeadOf(r[c]))
            {
                // For a head other than cess, a later slot overrides an earlier one.
                case Head.Igst: igst = rate; break;
                case Head.Cgst: cgst = rate; break;
                case Head.Sgst: sgst = rate; break;
                case Head.Cess: cess = (cess ?? 0m) + rate; break;
            }
        }
        return new Rates(igst, cgst, sgst, cess);
    }

    /// <summary>The four GST duty heads an amount or a rate can be recorded under; the
    /// name decides.</summary>
    private enum Head { None, Igst, Cgst, Sgst, Cess }

    private static Head HeadOf(string name)
    {
        string n = name.Trim();
        if (n.Length == 0)
        {
            return Head.None;
        }
        // Cess is tested first, so a name like "IGST Cess" counts as cess; after that the first
        // matching test wins.
        if (n.Contains("cess", StringComparison.OrdinalIgnoreCase))
        {
            return Head.Cess;
        }
        if (n.Contains("IGST", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Integrated", StringComparison.OrdinalIgnoreCase))
        {
            return Head.Igst;
        }
        if (n.Contains("CGST", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Central", StringComparison.OrdinalIgnoreCase))
        {
            return Head.Cgst;
        }
        if (n.Contains("SGST", StringComparison.OrdinalIgnoreCase)
            || n.Contains("UTGST", StringComparison.OrdinalIgnoreCase)
            || n.Contains("State", StringComparison.OrdinalIgnoreCase)
            || n.StartsWith("UT ", StringComparison.OrdinalIgnoreCase))
        {
            return Head.Sgst;
        }
        return Head.None;
    }

    /// <summary>
    /// "(-)1,234.50" parses as -1234.50 and "18%" as 18; commas are removed because the Float style
    /// accepts no thousands separators.
    /// </summary>
    private static decimal? Number(string value) =>
        decimal.TryParse(value.Trim().Replace("%", string.Empty).Replace("(-)", "-").Replace(",", string.Empty),
            NumberStyles.Float, CultureInfo.InvariantCulture, out decimal n) ? n : null;

    /// <summary>
    /// Up to six decimals without trailing zeros, so 18.000 prints as "18"; null prints as an empty
    /// cell.
    /// </summary>
    private static string Text(decimal? value) => value?.ToString("0.######", CultureInfo.InvariantCulture) ?? string.Empty;

    private sealed record Rates(decimal? Igst, decimal? Cgst, decimal? Sgst, decimal? Cess)
    {
        public bool Any => (Igst ?? 0m) != 0m || (Cgst ?? 0m) != 0m || (Sgst ?? 0m) != 0m || (Cess ?? 0m) != 0m;

        public decimal? For(Head head) => head switch
        {
            Head.Igst => Igst,
            Head.Cgst => Cgst,
            Head.Sgst => Sgst,
            Head.Cess => Cess,
            _ => null,
        };
    }

    /// <summary>One taxable line of a voucher; <see cref="Rates"/> are per head, for the
    /// apportioned charge.</summary>
    private sealed record TaxLine(string Name, string Hsn, decimal Value, Rates Rates);

    private sealed class VoucherTax
    {
        public List<TaxLine> Lines { get; } = [];

        /// <summary>
        /// An absent head and a head charged 0 differ: only a present key gets shares.
        /// </summary>
        public Dictionary<Head, decimal> Charged { get; } = [];
    }

    /// <summary>
    /// ReadLine reads these rows by position: 0 GUID, 1 name, 2 amount, 3 HSN, 4 override flag, 5
    /// overridden value, 6 to 15 rates.
    /// </summary>
    public static readonly FlatTable InventoryTaxLines = new(
        "VoucherTaxInventorySource",
        "Voucher.AllInventoryEntries",
        [
            FlatField.Text("VoucherGuid", "Guid"),
            FlatField.Text("Name", "StockItemName"),
            FlatField.Amount("Amount", "Amount"),
            FlatField.Text("Hsn", "GSTHSNName"),
            FlatField.Logical("ValueOverridden", "IsGSTAssessableValueOverridden"),
            FlatField.Amount("OverriddenValue", "GSTOvrdnAssessableValue"),
            .. RateSlotFields(i => $"$RateDetails[{i}].GSTRateDutyHead", i => $"$RateDetails[{i}].GSTRate"),
        ],
        ["AllInventoryEntries"],
        ["$$NumItems:AllInventoryEntries > 0"]);

    /// <summary>The ledger-entry walk for the same vouchers. `DutyHead` is the ledger master's
    /// GST duty head; heads match by name.</summary>
    public static readonly FlatTable LedgerTaxLines = new(
        "VoucherTaxLedgerSource",
        "Voucher.AllLedgerEntries",
        [
            FlatField.Text("VoucherGuid", "Guid"),
            FlatField.Text("Name", "LedgerName"),
            FlatField.Amount("Amount", "Amount"),
            FlatField.Text("Hsn", "GSTHSNName"),
            FlatField.Logical("ValueOverridden", "IsGSTAssessableValueOverridden"),
            FlatField.Amount("OverriddenValue", "GSTOvrdnAssessableValue"),
            .. RateSlotFields(i => $"$RateDetails[{i}].GSTRateDutyHead", i => $"$RateDetails[{i}].GSTRate"),
            FlatField.Expr("DutyHead", "$GSTDutyHead:Ledger:$LedgerName"),
            FlatField.Logical("IsParty", "IsPartyLedger"),
            FlatField.Expr("StockLines", "$$NumItems:InventoryAllocations"),
        ],
        ["AllLedgerEntries"],
        ["$$NumItems:AllLedgerEntries > 0"]);

    /// <summary>
    /// KeepEInvoiceRows tests column 1 (IRN) and column 4 (e-way bill number).
    /// </summary>
    public static readonly FlatTable EInvoice = new(
        "EInvoiceDetail",
        "Voucher",
        [
            FlatField.Text("VoucherGuid", "Guid"),
            FlatField.Text("Irn", "IRN"),
            FlatField.Text("AckNo", "IRNAckNo"),
            FlatField.Date("AckDate", "IRNAckDate"),
            FlatField.Expr("EWayBillNo", "$EWayBillDetails[1].BillNumber"),
            FlatField.Expr("EWayBillDate", "if $$IsEmpty:$EWayBillDetails[1].BillDate then \"\" else $$PyrlYYYYMMDDFormat:$EWayBillDetails[1].BillDate:\"-\""),
        ],
        ["IRN", "IRNAckNo", "IRNAckDate", "EWayBillDetails"],
        []);

    /// <summary>Tally's TaxUnit master: name, GSTIN and state of each tax unit.</summary>
    public static readonly FlatTable TaxUnits = new(
        "TaxUnit",
        "TaxUnit",
        [
            FlatField.Text("Name", "Name"),
            FlatField.Text("Gstin", "GSTRegNumber"),
            FlatField.Text("State", "StateName"),
        ],
        ["GSTRegNumber", "StateName"],
        []);
}
