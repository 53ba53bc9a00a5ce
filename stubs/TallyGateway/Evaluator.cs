// Stand-in for TallyPrime's XML gateway, for development and tests only: evaluates formulas on
// the objects of the books, and derives what Tally computes (counters, balances, stock values).
using System.Globalization;
using System.Text.RegularExpressions;

namespace TallyGateway;

/// <summary>
/// Values are text, decimal, bool or DateOnly. Amounts in the books are signed, debit negative;
/// quantities are signed, inward positive. A method an object lacks is looked up on its owner,
/// then its owner's owner. <paramref name="from"/> and <paramref name="to"/> are the request's
/// SVFROMDATE and SVTODATE, the period whose opening and closing balances are asked for.
/// </summary>
public sealed partial class Evaluator(DateOnly? from, DateOnly? to)
{
    private static readonly string[] AccountingTypes =
        ["Sales", "Purchase", "Payment", "Receipt", "Journal", "Contra", "Credit Note", "Debit Note"];
    private static readonly string[] InventoryTypes =
        ["Delivery Note", "Receipt Note", "Stock Journal", "Physical Stock", "Rejections In", "Rejections Out", "Material In", "Material Out"];
    private static readonly string[] OrderTypes = ["Sales Order", "Purchase Order"];

    /// <summary>SVFROMDATE, when the request gives one.</summary>
    public DateOnly? From => from;

    /// <summary>SVTODATE, when the request gives one.</summary>
    public DateOnly? To => to;

    public bool Test(Node node, Obj? obj) => Truth(Eval(node, obj));

    public object Eval(Node node, Obj? obj) => node switch
    {
        Literal l => l.Value,
        Word w => w.Text,
        MethodRef m => Method(m, obj),
        Call c => Call(c, obj),
        Unary { Op: "-" } u => -Num(Eval(u.Arg, obj)),
        Unary u => !Truth(Eval(u.Arg, obj)),
        Binary b => Binary(b, obj),
        Conditional c => Truth(Eval(c.Test, obj)) ? Eval(c.Then, obj) : Eval(c.Else, obj),
        _ => throw new FormatException("Unknown formula node."),
    };

    private object Binary(Binary b, Obj? obj)
    {
        if (b.Op == "and") return Truth(Eval(b.Left, obj)) && Truth(Eval(b.Right, obj));
        if (b.Op == "or") return Truth(Eval(b.Left, obj)) || Truth(Eval(b.Right, obj));
        var left = Eval(b.Left, obj);
        var right = Eval(b.Right, obj);
        switch (b.Op)
        {
            case "+" when AsDate(left) is { } day: return day.AddDays((int)Num(right));
            case "+": return Num(left) + Num(right);
            case "-": return Num(left) - Num(right);
        }
        var order = Compare(left, right);
        return b.Op switch
        {
            ">" => order > 0, "<" => order < 0, ">=" => order >= 0, "<=" => order <= 0, "=" => order == 0, _ => order != 0,
        };
    }

    private object Method(MethodRef m, Obj? obj)
    {
        var o = obj;
        for (var i = 0; i < m.Up; i++) o = o?.Parent;
        if (o is null) return string.Empty;
        if (m.Type is not null)
        {
            var master = o.Books.Master(m.Type, Text(Eval(m.Key!, obj)));
            return master is null ? string.Empty : Get(master, m.Name);
        }
        if (m.Index is null) return Get(o, m.Name);
        var list = o.Kids(m.Name);
        var pick = m.Index.Equals("Last", StringComparison.OrdinalIgnoreCase) ? list.LastOrDefault()
            : int.TryParse(m.Index, out var n) && n >= 1 && n <= list.Count ? list[n - 1] : null;
        return pick is null ? string.Empty : m.Sub is null ? pick.Id : Get(pick, m.Sub);
    }

    /// <summary>The object's own column, else what Tally derives for it, else its owner's.</summary>
    public string Get(Obj obj, string name)
    {
        // With SVFROMDATE, an opening balance is the one at that day, not the one the master holds.
        if (from is { } start && Opening(obj, name, start) is { } opening) return opening;
        for (var o = obj; o is not null; o = o.Parent)
        {
            var has = o.Columns.TryGetValue(name, out var value);
            if (has && value!.Length > 0) return value;
            // A blank cell leaves it to what Tally derives, and stops there.
            if (Derived(o, name) is { } derived) return derived;
            if (has) return string.Empty;
        }
        return string.Empty;
    }

    private object Call(Call c, Obj? obj)
    {
        object Arg(int i) => i < c.Args.Count ? Eval(c.Args[i], obj) : string.Empty;
        switch (c.Function.ToLowerInvariant())
        {
            case "isempty": return Text(Arg(0)).Trim().Length == 0;
            case "isequal": return Compare(Arg(0), Arg(1)) == 0;
            case "sysname": return Text(Arg(0));
            case "pyrlyyyymmddformat":
                var sep = Text(Arg(1));
                return AsDate(Arg(0)) is { } day ? day.ToString($"yyyy'{sep}'MM'{sep}'dd", CultureInfo.InvariantCulture) : string.Empty;
            case "stringfindandreplace":
                var find = Text(Arg(1));
                return find.Length == 0 ? Text(Arg(0)) : Text(Arg(0)).Replace(find, Text(Arg(2)));
            case "isdebit": return Num(Arg(0)) < 0;
            case "numvalue": return Math.Abs(Num(Arg(0)));
            case "number": return Num(Arg(0));
            // With a format, a quantity prints without its sign: the direction is IsInwards's.
            case "string": return c.Args.Count > 1 ? Text(Math.Abs(Num(Arg(0)))) : Text(Arg(0));
            case "isinwards": return Num(Arg(0)) >= 0;
            case "forexvalue": return Companion(c.Args[0], obj, "Forex") ?? string.Empty;
            case "currency": return Companion(c.Args[0], obj, "Currency") is { Length: > 0 } symbol ? symbol
                : obj?.Books.Company?["BaseCurrencySymbol"] ?? string.Empty;
            case "isaccountingvch": return AccountingTypes.Contains(BaseType(obj, Text(Arg(0))), StringComparer.OrdinalIgnoreCase);
            case "isinventoryvch": return InventoryTypes.Contains(BaseType(obj, Text(Arg(0))), StringComparer.OrdinalIgnoreCase);
            case "isordervch": return OrderTypes.Contains(BaseType(obj, Text(Arg(0))), StringComparer.OrdinalIgnoreCase);
            case "fulllist": return Text(Arg(1));
            case "numitems": return (decimal)(obj?.Kids(Text(Arg(0))).Count ?? 0);
            case "isnotapplicable": return Text(Arg(0)).Replace(" ", "").Equals("NotApplicable", StringComparison.OrdinalIgnoreCase);
            case "date": return AsDate(Arg(0)) ?? (object)string.Empty;
        }
        throw new FormatException($"Unknown function $${c.Function}.");
    }

    /// <summary>
    /// The column written beside an amount: <c>Amount:Forex</c> (its foreign-currency value) or
    /// <c>Amount:Currency</c>, on the object that holds <c>Amount</c>.
    /// </summary>
    private static string? Companion(Node arg, Obj? obj, string suffix)
    {
        if (arg is not MethodRef { Type: null, Index: null } m) return null;
        var o = obj;
        for (var i = 0; i < m.Up; i++) o = o?.Parent;
        for (; o is not null; o = o.Parent)
            if (o.Columns.ContainsKey(m.Name)) return o[m.Name + ":" + suffix];
        return null;
    }

    /// <summary>A voucher type's root: its parent chain followed up to a type that is its own parent.</summary>
    private static string BaseType(Obj? obj, string name)
    {
        for (var depth = 0; obj is not null && depth < 20; depth++)
        {
            var type = obj.Books.Master("VoucherType", name);
            var parent = type?["Parent"] ?? string.Empty;
            if (type is null || parent.Length == 0 || parent.Equals(name, StringComparison.OrdinalIgnoreCase)) break;
            name = parent;
        }
        return name;
    }

    // --- what Tally derives ---------------------------------------------------------------------

    private string? Derived(Obj o, string name)
    {
        var books = o.Books;
        switch (o.Path.ToLowerInvariant(), name.ToLowerInvariant())
        {
            case ("company", "altmstid"):
                return Text(books.Roots.Where(r => r.Key is not ("Company" or "Voucher"))
                    .SelectMany(r => r.Value).Select(m => Num(m["AlterID"])).DefaultIfEmpty().Max());
            case ("company", "altvchid"):
                return Text(books.All("Voucher").Select(v => Num(v["AlterID"])).DefaultIfEmpty().Max());
            case ("company", "lastvoucherdate"):
                return books.All("Voucher").Select(v => AsDate(v["Date"])).Max()?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;
            case ("group" or "ledger", "isrevenue" or "isdeemedpositive" or "affectsgrossprofit"):
                return books.Master("Group", o["Parent"]) is { } group && !ReferenceEquals(group, o) ? Get(group, name) : "No";
            case ("group" or "ledger", "_primarygroup"):
                return PrimaryGroup(o);
            case ("ledger", "closingbalance"):
                return Text(LedgerClosing(o));
            case ("stockitem", "closingbalance"):
                return Text(Stock(o, to).Qty);
            case ("stockitem", "closingvalue"):
                return Text(-Stock(o, to).Value);
            case ("stockitem", "closingrate"):
                return Text(Stock(o, to).Rate);
        }
        return null;
    }

    /// <summary>A ledger's or stock item's opening balance, quantity or value as at <paramref name="start"/>.</summary>
    private string? Opening(Obj o, string name, DateOnly start) => (o.Path.ToLowerInvariant(), name.ToLowerInvariant()) switch
    {
        ("ledger", "openingbalance") => Text(Balance(o, start.AddDays(-1))),
        ("stockitem", "openingbalance") => Text(Stock(o, start.AddDays(-1)).Qty),
        ("stockitem", "openingvalue") => Text(-Stock(o, start.AddDays(-1)).Value),
        _ => null,
    };

    /// <summary>The group directly under Primary that the master sits in.</summary>
    public static string PrimaryGroup(Obj o)
    {
        var current = o;
        for (var depth = 0; depth < 20; depth++)
        {
            var parent = current["Parent"];
            if (parent.Length == 0 || parent.Equals("Primary", StringComparison.OrdinalIgnoreCase))
                return current.Type.Equals("Group", StringComparison.OrdinalIgnoreCase) ? current["Name"] : string.Empty;
            if (o.Books.Master("Group", parent) is not { } group) return parent;
            current = group;
        }
        return current["Name"];
    }

    /// <summary>Vouchers that post: not cancelled, not optional, dated up to <paramref name="upTo"/> (null: any day).</summary>
    public static IEnumerable<Obj> Posting(Books books, DateOnly? upTo) => books.All("Voucher")
        .Where(v => !Truth(v["IsCancelled"]) && !Truth(v["IsOptional"])
            && (upTo is null || AsDate(v["Date"]) is not { } day || day <= upTo));

    /// <summary>A ledger's entries in posting vouchers dated from <paramref name="since"/> to <paramref name="upTo"/> (null: open).</summary>
    private static decimal Entries(Obj ledger, DateOnly? since, DateOnly? upTo) => Posting(ledger.Books, upTo)
        .Where(v => since is null || AsDate(v["Date"]) is not { } day || day >= since)
        .SelectMany(v => v.Kids("AllLedgerEntries"))
        .Where(e => e["LedgerName"].Equals(ledger["Name"], StringComparison.OrdinalIgnoreCase))
        .Sum(e => Num(e["Amount"]));

    /// <summary>
    /// A ledger's balance at the end of <paramref name="upTo"/>: its opening balance and its entries.
    /// A revenue ledger starts each financial year (1 April) after the books' first at nothing, so
    /// in a period that starts in a later year it holds only the entries since that year began; what
    /// it held before lies in the ledger directly under Primary (Profit &amp; Loss A/c), which takes
    /// the profit up to then.
    /// </summary>
    public decimal Balance(Obj ledger, DateOnly? upTo)
    {
        var booksFrom = AsDate(ledger.Books.Company?["BooksFrom"] ?? string.Empty) ?? DateOnly.MinValue;
        var year = from is { } start ? new DateOnly(start.Month >= 4 ? start.Year : start.Year - 1, 4, 1) : DateOnly.MinValue;
        var since = Truth(Get(ledger, "IsRevenue")) && year > booksFrom ? year : (DateOnly?)null;
        var balance = (since is null ? Num(ledger["OpeningBalance"]) : 0m) + Entries(ledger, since, upTo);
        return IsProfitAndLoss(ledger) ? balance + Profit(ledger.Books, upTo) : balance;
    }

    /// <summary>The balance at SVTODATE.</summary>
    public decimal LedgerClosing(Obj ledger) => Balance(ledger, to);

    /// <summary>
    /// A ledger's line in the Trial Balance of SVFROMDATE..SVTODATE: a revenue ledger's entries of
    /// the period; the Profit &amp; Loss A/c its own balance with the profit before SVFROMDATE (its
    /// opening); any other ledger its balance at SVTODATE.
    /// </summary>
    public decimal TrialAmount(Obj ledger)
    {
        if (Truth(Get(ledger, "IsRevenue"))) return Entries(ledger, from, to);
        var own = Num(ledger["OpeningBalance"]) + Entries(ledger, null, to);
        return IsProfitAndLoss(ledger) && from is { } start ? own + Profit(ledger.Books, start.AddDays(-1)) : own;
    }

    /// <summary>The profit from the books' start to the end of <paramref name="upTo"/>: every revenue ledger's balance and the rise in stock value.</summary>
    private decimal Profit(Books books, DateOnly? upTo) =>
        books.All("Ledger").Where(l => Truth(Get(l, "IsRevenue"))).Sum(l => Num(l["OpeningBalance"]) + Entries(l, null, upTo))
        + books.All("StockItem").Sum(s => Stock(s, upTo).Value - Math.Abs(Num(s["OpeningValue"])));

    private static bool IsProfitAndLoss(Obj ledger) => ledger["Parent"].Equals("Primary", StringComparison.OrdinalIgnoreCase);

    /// <summary>Quantity at the end of <paramref name="upTo"/>, and its value at the average cost of the opening and inward lots.</summary>
    public static (decimal Qty, decimal Value, decimal Rate) Stock(Obj item, DateOnly? upTo)
    {
        var name = item["Name"];
        var entries = Posting(item.Books, upTo).SelectMany(v => v.Kids("AllInventoryEntries"))
            .Where(e => e["StockItemName"].Equals(name, StringComparison.OrdinalIgnoreCase))
            .Select(e => (Qty: Num(e["ActualQty"]), Amount: Math.Abs(Num(e["Amount"])))).ToList();
        var openingQty = Num(item["OpeningBalance"]);
        var lotQty = openingQty + entries.Where(e => e.Qty > 0).Sum(e => e.Qty);
        var lotValue = Math.Abs(Num(item["OpeningValue"])) + entries.Where(e => e.Qty > 0).Sum(e => e.Amount);
        var rate = lotQty > 0 ? lotValue / lotQty : 0m;
        var qty = openingQty + entries.Sum(e => e.Qty);
        return (qty, Math.Round(qty * rate, 2), Math.Round(rate, 2));
    }

    // --- values ---------------------------------------------------------------------------------

    public static string Text(object value) => value switch
    {
        string s => s,
        // Tally writes a negative number with a "(-)" in front.
        decimal d => (d < 0 ? "(-)" : "") + Math.Abs(d).ToString("0.##########", CultureInfo.InvariantCulture),
        bool b => b ? "Yes" : "No",
        DateOnly day => day.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
        _ => string.Empty,
    };

    /// <summary>The leading number of a text: "30 Days" is 30, "(-)1,250.50" is -1250.50.</summary>
    public static decimal Num(object value) => value switch
    {
        decimal d => d,
        bool b => b ? 1 : 0,
        _ => LeadingNumber().Match(Text(value).Replace("(-)", "-").Replace(",", "")) is { Success: true } m
            ? decimal.Parse(m.Value, CultureInfo.InvariantCulture) : 0m,
    };

    public static bool Truth(object value) => value switch
    {
        bool b => b,
        decimal d => d != 0,
        _ => Text(value).Trim() is var t && (t.Equals("Yes", StringComparison.OrdinalIgnoreCase)
            || t.Equals("True", StringComparison.OrdinalIgnoreCase) || Num(t) != 0),
    };

    /// <summary>yyyy-MM-dd (the books), yyyyMMdd or d-MMM-yyyy (requests).</summary>
    public static DateOnly? AsDate(object value) => value switch
    {
        DateOnly day => day,
        _ => DateOnly.TryParseExact(Text(value).Trim(), ["yyyy-MM-dd", "yyyyMMdd", "d-MMM-yyyy"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : null,
    };

    /// <summary>Dates when either side is a date, numbers when both read as numbers, else text.</summary>
    private static int Compare(object left, object right)
    {
        if ((left is DateOnly || right is DateOnly) && AsDate(left) is { } a && AsDate(right) is { } b)
            return a.CompareTo(b);
        if (IsNumber(left) && IsNumber(right)) return Num(left).CompareTo(Num(right));
        return string.Compare(Text(left).Trim(), Text(right).Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsNumber(object value) => value is decimal or bool
        || decimal.TryParse(Text(value).Replace("(-)", "-"), NumberStyles.Number, CultureInfo.InvariantCulture, out _);

    [GeneratedRegex(@"^\s*-?\d+(\.\d+)?")]
    private static partial Regex LeadingNumber();
}
