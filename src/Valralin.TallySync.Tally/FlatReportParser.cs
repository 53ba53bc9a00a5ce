using System.Xml;

namespace Valralin.TallySync.Tally;

/// <summary>
/// Reshapes the flat export the <see cref="FlatReportRequest"/> envelope produces —
/// <c>F01..Fnn</c> per object, no reassembly needed — into one string per field.
/// </summary>
public static class FlatReportParser
{
    /// <returns>One entry per record, <paramref name="fieldCount"/> fields each, in document order.</returns>
    public static IReadOnlyList<string[]> Parse(string sanitizedXml, int fieldCount)
    {
        var fields = new List<string[]>();
        string[]? current = null;

        using var reader = new StringReader(sanitizedXml);
        using var xml = TallyXml.CreateReader(reader);
        // Moves onto the first node. Each loop pass then advances exactly once, through either
        // branch.
        xml.Read();
        while (!xml.EOF)
        {
            if (xml.NodeType == XmlNodeType.Element && TryGetFieldIndex(xml.Name, out var index))
            {
                // ReadElementContentAsString moves the reader past the end tag, so this branch
                // must not call Read again or the next node is skipped.
                var text = xml.ReadElementContentAsString().Trim();

                // F01 is always the first field the envelope declares, so it marks the start of a record.
                if (index == 1)
                {
                    current = new string[fieldCount];
                    Array.Fill(current, string.Empty);
                    fields.Add(current);
                }

                // Fields seen before the first F01 are dropped, indices above fieldCount are
                // ignored, a repeated index overwrites, and a missing one stays empty.
                if (current is not null && index <= fieldCount)
                {
                    current[index - 1] = text;
                }
            }
            else
            {
                xml.Read();
            }
        }

        return fields;
    }

    private static bool TryGetFieldIndex(string name, out int index)
    {
        index = 0;
        // Names need at least two characters after the F, so "F01" matches while "F1" and "F0" do
        // not.
        return name.Length >= 3 && name[0] == 'F'
            && int.TryParse(name.AsSpan(1), out index) && index > 0;
    }
}
