using System.Globalization;
using System.Xml;

namespace Valralin.TallySync.Tally;

/// <summary>
/// Reads the Trial Balance report that <see cref="TallyTables.TrialBalanceRequest"/> asks for: each
/// line is a <c>DSPACCNAME/DSPDISPNAME</c> followed by a <c>DSPACCINFO</c> holding the closing debit
/// (<c>DSPCLDRAMTA</c>) and credit (<c>DSPCLCRAMTA</c>) amounts.
/// </summary>
public static class TrialBalanceParser
{
    /// <returns>
    /// Closing amount per line name, with Tally's own signs as in <see cref="BalanceSheetParser"/>:
    /// debits negative, credits positive, so "Sales Bills to Make" is positive and "Purchase Bills to
    /// Come" negative. Empty amounts count as 0; when a name repeats, its first line wins.
    /// </returns>
    public static IReadOnlyDictionary<string, decimal> Parse(string sanitizedXml)
    {
        var amounts = new Dictionary<string, decimal>();
        string? current = null;
        using var reader = new StringReader(sanitizedXml);
        using var xml = TallyXml.CreateReader(reader);
        xml.Read();
        while (!xml.EOF)
        {
            if (xml.NodeType != XmlNodeType.Element)
            {
                xml.Read();
                continue;
            }
            switch (xml.Name)
            {
                case "DSPDISPNAME":
                    // Reading the content moves past the end tag, so no further Read here.
                    var name = xml.ReadElementContentAsString().Trim();
                    current = name.Length > 0 && amounts.TryAdd(name, 0m) ? name : null;
                    break;
                case "DSPCLDRAMTA" or "DSPCLCRAMTA":
                    var amount = Amount(xml.ReadElementContentAsString());
                    if (current is not null)
                    {
                        amounts[current] += amount;
                    }
                    break;
                default:
                    xml.Read();
                    break;
            }
        }
        return amounts;
    }

    /// <summary>"(-)1,250.50" becomes -1250.50; empty or unparsable text yields 0.</summary>
    private static decimal Amount(string value) =>
        decimal.TryParse(value.Trim().Replace("(-)", "-"), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;
}
