/*
 * Extracts balance-sheet rows with a regex instead of an XML reader. Each display name is paired
 * with the next sub and main amount elements, and a row is built from whichever amount is filled.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace Valralin.TallySync.Tally;

public sealed record BalanceSheetLine(string Name, bool? IsTopLevel, decimal Balance);

public static partial class BalanceSheetParser {
    [GeneratedRegex("<DSPDISPNAME>(?<name>.*?)</DSPDISPNAME>.*?<BSSUBAMT>(?<sub>[^<]*)</BSSUBAMT>\\s*<BSMAINAMT>(?<main>[^<]*)</BSMAINAMT>", RegexOptions.Singleline)]
    private static partial Regex LineRegex();
    public static IReadOnlyList<BalanceSheetLine> ParseLines(string sanitizedXml) {
        var result = new List<BalanceSheetLine>();
        foreach (Match match in LineRegex().Matches(sanitizedXml)) {
            var name = WebUtility.HtmlDecode(match.Groups["name"].Value.Trim());
            if (name.Length == 0) continue;
            var main = match.Groups["main"].Value.Trim();
            var sub = match.Groups["sub"].Value.Trim();
            // The main amount takes precedence: main "" with sub "250" gives IsTopLevel false and
            // a balance of 250, and both empty gives null and 0.
            result.Add(new BalanceSheetLine(name, main.Length > 0 ? true : sub.Length > 0 ? false : null, ParseAmount(main.Length > 0 ? main : sub)));
        }
        return result;
    }
    /// <summary>
    /// "(-)1,500.00" becomes -1500.00, and text that doesn't parse becomes 0.
    /// </summary>
    private static decimal ParseAmount(string value) => decimal.TryParse(value.Replace("(-)", "-"), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0;
}
