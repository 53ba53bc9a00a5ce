namespace Valralin.TallySync.Tally;

/// <summary>
/// A gateway reply as received: the HTTP status (a non-success status does not throw), the raw
/// bytes, the decoded and repaired text, the encoding it was decoded with, and the time it took.
/// </summary>
public sealed record TallyRawResponse(int StatusCode, byte[] Bytes, string Text, string EncodingName, TimeSpan Elapsed);
