using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Valralin.TallySync.Tally;

/// <summary>A Tally reply that <see cref="TallyXml.CreateReader"/> can read.</summary>
public sealed record SanitizedXml(string Xml);

/// <summary>
/// Tally writes characters XML 1.0 does not allow, both raw (control characters from pasted text)
/// and as character references such as <c>&amp;#4;</c>, which the reader's character checks reject.
/// </summary>
public static partial class XmlSanitizer
{
    [GeneratedRegex("&#(?:[xX](?<hex>[0-9A-Fa-f]+)|(?<dec>[0-9]+));")]
    private static partial Regex CharRefRegex();

    /// <summary>
    /// Drops every character and numeric character reference that is not a legal XML character;
    /// everything else, including tabs, line breaks and surrogate pairs, stays as it is.
    /// </summary>
    public static SanitizedXml Sanitize(string xml)
    {
        var text = CharRefRegex().Replace(xml, m => IsLegal(m) ? m.Value : string.Empty);
        StringBuilder? clean = null;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // A surrogate pair is two chars, both kept or both dropped.
            var pair = i + 1 < text.Length && XmlConvert.IsXmlSurrogatePair(text[i + 1], c);
            if (XmlConvert.IsXmlChar(c) || pair)
            {
                clean?.Append(c);
                if (pair)
                {
                    // Not inside the ?. call, which would skip the increment while clean is null.
                    i++;
                    clean?.Append(text[i]);
                }
            }
            else
            {
                // Built only once a character has to go, so a clean reply is returned unchanged.
                clean ??= new StringBuilder(text, 0, i, text.Length);
            }
        }
        return new SanitizedXml(clean?.ToString() ?? text);
    }

    /// <summary>Legal: tab, LF, CR, 0x20..0xD7FF, 0xE000..0xFFFD and 0x10000..0x10FFFF.</summary>
    private static bool IsLegal(Match reference)
    {
        var hex = reference.Groups["hex"];
        var ok = hex.Success
            ? int.TryParse(hex.Value, System.Globalization.NumberStyles.HexNumber, null, out var code)
            : int.TryParse(reference.Groups["dec"].Value, out code);
        return ok && (code is 0x9 or 0xA or 0xD or >= 0x20 and <= 0xD7FF or >= 0xE000 and <= 0xFFFD or >= 0x10000 and <= 0x10FFFF);
    }
}
