namespace Valralin.TallySync.Engine;

/// <summary>
/// The named company is not the company open in Tally.
/// </summary>
public sealed class TallyCompanyNotOpenException(string companyName)
    : InvalidOperationException(
        $"Company \"{companyName}\" is not open in Tally. Open it in TallyPrime and check the exact name.")
{
    /// <summary>
    /// Kept as a property so callers can get the name without parsing the message.
    /// </summary>
    public string CompanyName { get; } = companyName;
}
