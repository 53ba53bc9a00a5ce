/*
 * Sync results pair an outcome with the company id, an optional run id, mutable per-category
 * change counts and a message, and three factory methods build them.
 */
namespace Valralin.TallySync.Engine;

public sealed class SyncCounts
{
    public int Inserted { get; set; }
    public int Updated { get; set; }
    public int Deleted { get; set; }

    public int VouchersReplaced { get; set; }
    public int VouchersNew { get; set; }
    public int VouchersAltered { get; set; }
    public int VouchersDeleted { get; set; }

    public int Renumbered { get; set; }

    public int Renamed { get; set; }
}

public sealed record SyncResult(SyncOutcome Outcome, int CompanyId, long? RunId,
                                SyncCounts? Counts, string? Message)
{
    /// <summary>
    /// A no-change result keeps the company id but has no run id, counts or message.
    /// </summary>
    public static SyncResult NoChange(int companyId) => new(SyncOutcome.NoChange, companyId, null, null, null);

    public static SyncResult Changed(int companyId, long runId, SyncCounts counts) =>
        new(SyncOutcome.Synced, companyId, runId, counts, null);

    /// <summary>
    /// A full-load result sets CompanyId to 0 and carries only the message.
    /// </summary>
    public static SyncResult NeedsFullLoad(string message) =>
        new(SyncOutcome.FullLoadRequired, 0, null, null, message);
}
