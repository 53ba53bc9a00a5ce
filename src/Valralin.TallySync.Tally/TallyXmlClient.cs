using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using Valralin.TallySync.Core;

namespace Valralin.TallySync.Tally;

/// <summary>
/// HTTP client for the Tally XML gateway: plain HTTP POST/GET with XML.
/// </summary>
public sealed class TallyXmlClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    private readonly bool _useUtf16;

    /// <summary>
    /// A null Url throws. A TimeoutSeconds of zero or less makes the HttpClient.Timeout setter
    /// throw.
    /// </summary>
    public TallyXmlClient(TallyConnectionSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Ensure a trailing slash before posting.
        _endpoint = new Uri(settings.Url.TrimEnd('/') + "/");
        _useUtf16 = settings.UseUtf16;
        _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(settings.TimeoutSeconds),
        };
    }

    /// <summary>Probes the gateway and returns its trimmed text response.</summary>
    public async Task<string> PingAsync(CancellationToken ct = default)
    {
        using var response = await _http.GetAsync(_endpoint, ct);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadAsStringAsync(ct)).Trim();
    }

    public async Task<TallyRawResponse> SendAsync(string requestXml, CancellationToken ct = default)
    {
        var stopwatch = Stopwatch.StartNew();
        // Request body is encoded as UTF-16 or UTF-8 according to the settings.
        using var content = new StringContent(requestXml, _useUtf16 ? Encoding.Unicode : Encoding.UTF8);
        // Replaces the content type StringContent set. The charset must match the encoding chosen
        // above, or the gateway reads the body wrongly.
        content.Headers.ContentType = new MediaTypeHeaderValue("text/xml")
        {
            CharSet = _useUtf16 ? "utf-16" : "utf-8",
        };

        // Non-success status codes do not throw here. The status goes back in the response for the
        // caller to judge.
        using var response = await _http.PostAsync(_endpoint, content, ct);
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);
        // Stopped after the body is read, so Elapsed covers the download but not decoding.
        stopwatch.Stop();

        var (text, encodingName) = Decode(bytes);
        // The repair runs on the decoded text only. The returned bytes stay as received.
        text = TextRepair.FixUtf8Mojibake(text);
        return new TallyRawResponse((int)response.StatusCode, bytes, text, encodingName, stopwatch.Elapsed);
    }

    // Tally may answer in UTF-16; honour a BOM if present.
    private static (string text, string encodingName) Decode(byte[] b)
    {
        // BOM checks run before the heuristic, and the BOM bytes are stripped from the text. Input
        // of fewer than four bytes with no BOM falls through to UTF-8, and empty input gives an
        // empty string.
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
            return (Encoding.Unicode.GetString(b, 2, b.Length - 2), "UTF-16 LE (BOM)");
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
            return (Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2), "UTF-16 BE (BOM)");
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            return (Encoding.UTF8.GetString(b, 3, b.Length - 3), "UTF-8 (BOM)");
        // UTF-16 LE without a BOM: ASCII characters leave zero high bytes.
        if (b.Length >= 4 && b[1] == 0x00 && b[3] == 0x00)
            return (Encoding.Unicode.GetString(b), "UTF-16 LE (no BOM)");
        return (Encoding.UTF8.GetString(b), "UTF-8");
    }

    /// <summary>
    /// Each client owns its own HttpClient, and disposing the client disposes it.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
