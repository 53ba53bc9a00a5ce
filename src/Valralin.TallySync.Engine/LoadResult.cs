namespace Valralin.TallySync.Engine;

/// <summary>Outcome of loading one table.</summary>
public sealed record TableLoadResult(string Table, int Fetched, int Loaded, double Seconds);

/// <summary>Outcome of one full load run, plus the books reconciliation.</summary>
public sealed record LoadResult(
    int CompanyId,
    long RunId,
    long AltMstId,
    long AltVchId,
    IReadOnlyList<TableLoadResult> Tables,
    ReconciliationResult? Reconciliation);
