using Valralin.TallySync.Core;
using Valralin.TallySync.Core.Ipc;

namespace Valralin.TallySync.Tray;

internal static class UiText
{
    /// <summary>
    /// Null means no status was received. An unknown state falls back to its enum name.
    /// </summary>
    public static string State(SyncState? state) => state switch
    {
        SyncState.UpToDate => "Up to date",
        SyncState.Syncing => "Syncing",
        SyncState.WaitingForTally => "Waiting for Tally",
        SyncState.Paused => "Paused",
        SyncState.Error => "Needs attention",
        SyncState.Disconnected => "Disconnected",
        SyncState.SignedOut => "Signed out",
        SyncState.NeedsSetup => "Setup needed",
        null => "Service not running",
        _ => state.ToString()!,
    };

    /// <summary>
    /// Local time, since the customer reads it on this PC. HH:mm:ss for today, so two
    /// times close together do not look the same.
    /// </summary>
    public static string When(DateTime? utc)
    {
        if (utc is not { } value)
            return "—";

        var local = value.ToLocalTime();
        var age = DateTime.Now - local;
        // Only the calendar day picks the format. At 01:00, a time at 23:00 yesterday reads
        // "dd-MMM 23:00 (2 h ago)".
        var clock = local.Date == DateTime.Today ? local.ToString("HH:mm:ss") : local.ToString("dd-MMM HH:mm");
        // A time ahead, not in the past, says so rather than "just now".
        if (age.TotalSeconds < 0)
        {
            var wait = -age;
            // Rounded to whole units: 90 s ahead shows "(in 2 min)", and 30 s ahead shows "(in 30
            // s)".
            return wait.TotalMinutes >= 1 ? $"{clock} (in {wait.TotalMinutes:0} min)" : $"{clock} (in {wait.TotalSeconds:0} s)";
        }
        if (age.TotalMinutes < 1) return clock + " (just now)";
        if (age.TotalHours < 1) return $"{clock} ({age.TotalMinutes:0} min ago)"; 
        if (age.TotalDays < 1)  return $"{clock} ({age.TotalHours:0} h ago)";
        // A day or more old: no relative part.
        return clock; // older: the date alone is plenty
    }

    /// <summary>
    /// Unknown run types are shown as they are.
    /// </summary>
    public static string RunType(string type) => type switch
    {
        "Migration" => "Full load",
        "Sync" => "Sync",
        "DeleteCheck" => "Delete check",
        _ => type,
    };

    /// <summary>
    /// True when the next check is more than three minutes overdue.
    /// </summary>
    public static bool IsOverdue(StatusDto s)
    {
        // Not while syncing, paused or disconnected: then a late check is no sign of trouble.
        if (s.State is SyncState.Syncing or SyncState.Paused or SyncState.Disconnected)
            return false;
        // With no next run scheduled, the status is never overdue.
        return s.NextRunUtc is { } next && DateTime.UtcNow - next > TimeSpan.FromMinutes(3);
    }

    public static string OverdueMessage(StatusDto s) =>
        "No check since " + When(s.NextRunUtc) + ": the service is not responding. If this lasts, restart the \"Valralin TallySync\" service.";

    public static string Connections(StatusDto s)
    {
        // Null means the service has not tested that link yet, which differs from a failed test.
        static string One(bool? ok) => ok is null ? "not checked yet" : (ok.Value ? "connected" : "no connection");
        return $"Database: {One(s.SqlConnected)}   ·   Tally: {One(s.TallyConnected)}";
    }

    /// <summary>
    /// The result is exactly max characters, with the ellipsis as the last one: at 60, a
    /// 75-character name becomes 59 characters plus "…". max must be at least 1.
    /// </summary>
    public static string Truncate(string text, int max) =>
        text.Length <= max ? text : text[..(max - 1)] + "…";
}
