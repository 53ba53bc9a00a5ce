/*
 * Streams the XML and collects trimmed, distinct company names in order of first appearance. Each
 * name comes from the NAME attribute or, if that is blank, from the first NAME child element.
 */
using System.Xml;

namespace Valralin.TallySync.Tally;

public static class CompanyListParser {
    public static IReadOnlyList<string> Parse(string sanitizedXml) {
        var names = new List<string>();
        using var sr = new StringReader(sanitizedXml);
        using var reader = TallyXml.CreateReader(sr);
        reader.Read();
        while (!reader.EOF) {
            if (reader.NodeType != XmlNodeType.Element) { reader.Read(); continue; }
            // CMPINFO subtrees are skipped whole, so a COMPANY inside them is never counted.
            if (reader.Name == "CMPINFO") { reader.Skip(); continue; }
            if (reader.Name != "COMPANY") { reader.Read(); continue; }
            var name = reader.GetAttribute("NAME");
            if (string.IsNullOrWhiteSpace(name) && !reader.IsEmptyElement) {
                using var subtree = reader.ReadSubtree();
                while (subtree.Read()) if (subtree.NodeType == XmlNodeType.Element && subtree.Name == "NAME") {
                    name = subtree.ReadElementContentAsString();
                    break;
                }
            }
            if (!string.IsNullOrWhiteSpace(name) && !names.Contains(name.Trim())) names.Add(name.Trim());
            // Skip leaves this COMPANY element, so the loop resumes after it instead of rescanning
            // its children.
            reader.Skip();
        }
        return names;
    }
}
