namespace Valralin.TallySync.Tally;

/// <summary>
/// How to express a date range when querying Vouchers.
/// </summary>
public enum VoucherFilterStyle
{
    /// <summary>
    /// Use a pre-defined collection: REPORT → Vouchers with a <c>COLLECTION</c> whose
    /// static variables are <c>##SVFROMDATE</c> / <c>##SVTODATE</c> (<c>$$Date:"..."</c>).
    /// </summary>
    StaticVariables,

    /// <summary>
    /// Inline literal values on the export request:
    /// <c>SVODBCDATEFORMAT=NO</c>, <c>SVFROMDATE='dd-MM-yyyy'</c>, <c>SVTODATE='dd-MM-yyyy'</c>.
    /// </summary>
    LiteralDates
}
