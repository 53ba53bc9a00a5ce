/*
 * Builds named export columns whose expressions are formula text, with $ for field references and
 * $$ for functions. Each factory wraps a field name in a fixed pattern, so
 * Logical("Active","IsActive") gives "if $IsActive then 1 else 0".
 */
namespace Valralin.TallySync.Tally;

public sealed record FlatField(string Header, string Expression) {
    public static FlatField Text(string header, string method) => new(header, "$" + method);
    public static FlatField Logical(string header, string method) => new(header, "if $" + method + " then 1 else 0");
    public static FlatField Date(string header, string method) => new(header, $"if $$IsEmpty:${method} then \"\" else $$PyrlYYYYMMDDFormat:${method}:\"-\"");
    public static FlatField Number(string header, string method) => new(header, $"if $$IsEmpty:${method} then \"0\" else $$StringFindAndReplace:($$String:${method}):\"(-)\":\"-\"");
    /// <summary>
    /// Debit amounts are negated, so debits come out negative and credits positive, and any "(-)"
    /// left in the text becomes "-".
    /// </summary>
    public static FlatField Amount(string header, string method) => new(header, $"$$StringFindAndReplace:(if $$IsDebit:${method} then -$$NumValue:${method} else $$NumValue:${method}):\"(-)\":\"-\"");
    /// <summary>
    /// Quantities are negative unless $$IsInwards holds, and the same "(-)" to "-" rewrite is
    /// applied.
    /// </summary>
    public static FlatField Quantity(string header, string method) => new(header, $"$$StringFindAndReplace:(if $$IsInwards:${method} then $$Number:$$String:${method}:\"TailUnits\" else -$$Number:$$String:${method}:\"TailUnits\"):\"(-)\":\"-\"");
    public static FlatField Rate(string header, string method) => new(header, "if $$IsEmpty:$" + method + " then 0 else $$Number:$" + method);
    public static FlatField Expr(string header, string expression) => new(header, expression);
}
