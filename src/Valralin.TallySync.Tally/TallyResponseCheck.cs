using System.Net;
using System.Text.RegularExpressions;

namespace Valralin.TallySync.Tally;

/// <summary>
/// Tally answers a request it cannot serve with HTTP 200 and an error in the body, so a reply that
/// parses can still be a failure rather than an empty result.
/// </summary>
public static partial class TallyResponseCheck
{
    /// <summary>
    /// A failed export, e.g. <c>Could not set 'SVCurrentCompany' to 'Acme'</c> when the company is
    /// not loaded in Tally, or a TDL error such as <c>Could not find Report 'X'!</c>.
    /// </summary>
    [GeneratedRegex("<LINEERROR>(?<text>.*?)</LINEERROR>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex LineErrorRegex();

    /// <summary>A request Tally refused outright: <c>&lt;RESPONSE&gt;Unknown Request, cannot be processed&lt;/RESPONSE&gt;</c>.</summary>
    [GeneratedRegex(@"^\s*<RESPONSE>(?<text>[^<]*)</RESPONSE>\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex RefusalRegex();

    /// <returns>The error text Tally gave, or null when the reply is not an error.</returns>
    public static string? FindError(string sanitizedXml)
    {
        foreach (Match match in LineErrorRegex().Matches(sanitizedXml))
        {
            var text = WebUtility.HtmlDecode(match.Groups["text"].Value).Trim();
            if (text.Length > 0)
            {
                return text;
            }
        }
        var refusal = RefusalRegex().Match(sanitizedXml);
        return refusal.Success && refusal.Groups["text"].Value.Trim() is { Length: > 0 } message
            ? WebUtility.HtmlDecode(message)
            : null;
    }
}
