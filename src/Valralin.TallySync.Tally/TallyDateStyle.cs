namespace Valralin.TallySync.Tally;

/// <summary>
/// Each style writes dates with its own layout and quoting.
/// </summary>
public enum TallyDateStyle
{
    /// <summary>Tally collection-variable style: <c>20260501</c></summary>
    Compact,

    /// <summary>ODBC / SVFROMDATE style: <c>'01-05-2026'</c> (quoted, d-M-yyyy)</summary>
    DayMonthYear
}
