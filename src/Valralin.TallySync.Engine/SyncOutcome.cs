namespace Valralin.TallySync.Engine;

/// <summary>What one sync cycle did (no-change / synced / full-load-required).</summary>
public enum SyncOutcome
{
    /// <summary>Change-driven and nothing changed — no run was committed.</summary>
    NoChange,
    Synced,
    FullLoadRequired
}
