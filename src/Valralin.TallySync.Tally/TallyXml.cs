using System.Xml;

namespace Valralin.TallySync.Tally;

/// <summary>
/// XML reader for Tally responses: no DTD processing (so no entity expansion), character
/// validity checks, whitespace and comments skipped, and the UDF prefix pre-declared.
/// </summary>
public static class TallyXml
{
    /// <summary>
    /// Bound to the UDF prefix so that UDF: elements parse even though the response never declares
    /// that prefix.
    /// </summary>
    public const string UdfNamespace = "urn:valralin:tally:udf";

    public static XmlReader CreateReader(TextReader input)
    {
        // Prohibit makes a DOCTYPE throw instead of being skipped silently.
        var settings = new XmlReaderSettings
        {
            DtdProcessing    = DtdProcessing.Prohibit,
            CheckCharacters  = true,
            IgnoreWhitespace = true,
            IgnoreComments   = true,
        };

        // The manager and the context must share this name table.
        var nameTable = new NameTable();
        var namespaces = new XmlNamespaceManager(nameTable);
        namespaces.AddNamespace("UDF", UdfNamespace);
        var context = new XmlParserContext(nameTable, namespaces, null, XmlSpace.None);
        return XmlReader.Create(input, settings, context);
    }
}
