namespace Valralin.TallySync.Engine;

/// <summary>Summary of one sync run.</summary>
public sealed record RunInfo(long RunId, string RunType, DateTime StartedUtc, DateTime? CompletedUtc, string Status, int RowsInserted, int RowsUpdated, int RowsDeleted, string? ErrorMessage);

/// <summary>Per-company pause flags.</summary>
public sealed record CompanyControl(int CompanyId, bool IsPaused, DateTime? PausedUntilUtc, string? PausedBy, string? LastStatus);
