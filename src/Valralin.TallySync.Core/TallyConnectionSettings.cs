namespace Valralin.TallySync.Core;

/// <summary>Where Tally's XML gateway is for one company; bound from the "TallySync:Tally" settings.</summary>
public sealed class TallyConnectionSettings
{
    public string Url { get; set; } = "http://localhost:9000";

    public string CompanyName { get; set; } = string.Empty;

    public int TimeoutSeconds { get; set; } = 300;

    /// <summary>Send requests as UTF-16 (the charset header follows).</summary>
    public bool UseUtf16 { get; set; }
}
