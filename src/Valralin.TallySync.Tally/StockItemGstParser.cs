/*
 * Streams the sanitized export with an XmlReader, skips CMPINFO subtrees, and loads each STOCKITEM
 * element as a tree. AddRows turns each GSTDETAILS.LIST of an item into one rate row through
 * GstTables.StockItemGstRateRow. Dates are rewritten as yyyy-MM-dd, so ordinal string comparison
 * of dates is chronological.
 */
using System.Xml;
using System.Xml.Linq;

namespace Valralin.TallySync.Tally;

/// <summary>Reads the GST rate history of every STOCKITEM in an export into rows shaped like
/// <see cref="GstTables.StockItemGstRateHeaders"/>.</summary>
public static class StockItemGstParser
{
    public static List<string[]> Parse(string sanitizedXml)
    {
        List<string[]> rows = [];
        using StringReader reader = new(sanitizedXml);
        using XmlReader xml = TallyXml.CreateReader(reader);
        xml.Read();
        while (!xml.EOF)
        {
            // Skip and XNode.ReadFrom both move the reader past the element, so only other nodes
            // need an explicit Read to keep the loop advancing.
            if (xml.NodeType == XmlNodeType.Element && xml.Name == "CMPINFO")
            {
                xml.Skip();
            }
            else if (xml.NodeType == XmlNodeType.Element && xml.Name == "STOCKITEM")
            {
                AddRows((XElement)XNode.ReadFrom(xml), rows);
            }
            else
            {
                xml.Read();
            }
        }
        return rows;
    }

    private static void AddRows(XElement item, List<string[]> rows)
    {
        string name = ((string)item.Attribute("NAME") ?? (string)item.Element("NAME") ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            return;
        }
        // Fallback HSN codes for rate rows saved without one: the latest declaration dated at
        // or before the rate row's date, else the earliest declaration.
        List<(string From, string Hsn)> declarations = [.. item.Elements("HSNDETAILS.LIST")
            .Select(h => (From: Date(Value(h, "APPLICABLEFROM")), Hsn: Value(h, "HSNCODE")))
            .Where(h => h.Hsn.Length > 0)
            .OrderBy(h => h.From, StringComparer.Ordinal)];
        foreach (XElement detail in item.Elements("GSTDETAILS.LIST"))
        {
            string from = Date(Value(detail, "APPLICABLEFROM"));
            string taxability = Value(detail, "TAXABILITY");
            List<string> rates = [];
            // Only the first state-wise block is read; its rate details are flattened into
            // alternating head and rate strings, the pair layout StockItemGstRateRow expects.
            XElement state = detail.Elements("STATEWISEDETAILS.LIST").FirstOrDefault();
            if (state is not null)
            {
                foreach (XElement rate in state.Elements("RATEDETAILS.LIST"))
                {
                    rates.Add(Value(rate, "GSTRATEDUTYHEAD"));
                    rates.Add(Value(rate, "GSTRATE"));
                }
            }
            string code = Value(detail, "HSNCODE");
            if (code.Length == 0 && declarations.Count > 0)
            {
                // Declarations from 2017-07-01 and 2022-04-01 give a 2023-01-01 row the 2022 code.
                // A 2017-01-01 row matches none, so LastOrDefault returns a default tuple with a
                // null Hsn and the earliest code is used.
                code = declarations.LastOrDefault(h => string.CompareOrdinal(h.From, from) <= 0).Hsn
                    ?? declarations[0].Hsn;
            }
            // Null when the row has no taxability, no HSN and no nonzero rate.
            string[] row = GstTables.StockItemGstRateRow(name, from, code, taxability, rates);
            if (row is not null)
            {
                rows.Add(row);
            }
        }
    }

    private static string Value(XElement parent, string child) =>
        ((string)parent.Element(child) ?? string.Empty).Trim();

    /// <summary>
    /// Any value not exactly in yyyyMMdd form becomes empty, and an empty date sorts before every
    /// real one.
    /// </summary>
    private static string Date(string value) =>
        DateOnly.TryParseExact(value, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateOnly d)
            ? d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : string.Empty;
}
