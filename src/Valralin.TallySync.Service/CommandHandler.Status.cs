using Valralin.TallySync.Core;
using Valralin.TallySync.Core.Ipc;
using Valralin.TallySync.Engine;
using Microsoft.Extensions.Logging;

namespace Valralin.TallySync.Service;

/// <summary>
/// The status the tray shows and the setup window's progress.
/// </summary>
public sealed partial class CommandHandler
{
    /// <summary>How many runs the status window lists, newest first.</summary>
    private const int RecentRunCount = 20;

    /// <summary>Runs read this recently are answered from the cache, as the window refreshes often.</summary>
    private static readonly TimeSpan RunsFresh = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The service's state, each company, the account and whether syncing is on; with
    /// includeRuns also the recent runs.
    /// </summary>
    private async Task<PipeResponse> StatusAsync(bool includeRuns, CancellationToken ct)
    {
        ServiceStatus.Snapshot current = _status.Current;
        IReadOnlyList<ServiceStatus.CompanySnapshot> companies = _status.Companies;
        AuthSession? session = _auth.Session;
        var status = new StatusDto
        {
            State = current.State,
            Message = current.Message,
            // The snapshot knows the company by its database id; the tray shows its name.
            CompanyName = companies.FirstOrDefault(c => c.CompanyId is not null && c.CompanyId == current.CompanyId)?.Name
                          ?? (companies.Count == 1 ? companies[0].Name : null),
            LastSyncUtc = current.LastSyncUtc,
            NextRunUtc = current.NextRunUtc,
            SqlConnected = current.SqlConnected,
            TallyConnected = current.TallyConnected,
            SignedIn = session is not null,
            SyncEnabled = _setup.Current.SyncEnabled,
            AccountEmail = session?.Email,
            WebAppUrl = WebAppUrl(_options.CurrentValue.Auth.WebAppUrl),
            PausedBy = current.PausedBy,
            PausedUntilUtc = current.PausedUntilUtc,
            ProgressDone = current.ProgressDone,
            ProgressTotal = current.ProgressTotal,
            Version = Version,
            Companies = companies.Select(c => new CompanyStatusDto
            {
                Name = c.Name,
                State = c.State,
                IsPaused = c.State == SyncState.Paused,
                Message = c.Message,
                LastSyncUtc = c.LastSyncUtc,
                NextRunUtc = c.NextRunUtc,
                PausedBy = c.PausedBy,
                PausedUntilUtc = c.PausedUntilUtc,
                ProgressDone = c.ProgressDone,
                ProgressTotal = c.ProgressTotal,
            }).ToList(),
        };

        if (includeRuns)
        {
            status.Runs = await RecentRunsAsync(companies, session?.CompanyId, ct);
        }

        return new PipeResponse { Ok = true, Status = status };
    }

    /// <summary>
    /// The newest runs of every company, read within StatusSqlTimeout. A slow or unreachable
    /// database does not hold the status up: the runs last read for this account are shown.
    /// </summary>
    private async Task<List<RunDto>> RecentRunsAsync(IReadOnlyList<ServiceStatus.CompanySnapshot> companies, string? account, CancellationToken ct)
    {
        using (_historyGate.EnterScope())
        {
            if (_lastRunsAccount == account && _lastRunsUtc is { } read && DateTime.UtcNow - read < RunsFresh)
            {
                return _lastRuns;
            }
        }

        string? connectionString = _setup.Current.DatabaseReadyUtc is null ? null : ConnectionString.Read();
        if (connectionString is null)
        {
            return [];
        }

        var runs = new List<RunDto>();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(StatusSqlTimeout);
            foreach (ServiceStatus.CompanySnapshot company in companies.Where(c => c.CompanyId is not null))
            {
                foreach (RunInfo run in await SyncControl.RecentRunsAsync(connectionString, company.CompanyId!.Value, RecentRunCount, timeout.Token))
                {
                    runs.Add(new RunDto
                    {
                        Company = company.Name,
                        RunId = run.RunId,
                        RunType = run.RunType,
                        StartedUtc = run.StartedUtc,
                        CompletedUtc = run.CompletedUtc,
                        Status = run.Status,
                        RowsInserted = run.RowsInserted,
                        RowsUpdated = run.RowsUpdated,
                        RowsDeleted = run.RowsDeleted,
                        ErrorMessage = run.ErrorMessage is null ? null : Redactor.Clean(run.ErrorMessage),
                    });
                }
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning("The run history could not be read: {Message}", Redactor.Clean(ex.Message));
            using (_historyGate.EnterScope())
            {
                return _lastRunsAccount == account ? _lastRuns : [];
            }
        }

        runs = runs.OrderByDescending(r => r.StartedUtc).Take(RecentRunCount).ToList();
        using (_historyGate.EnterScope())
        {
            _lastRuns = runs;
            _lastRunsUtc = DateTime.UtcNow;
            _lastRunsAccount = account;
        }

        return runs;
    }

    /// <summary>
    /// How far setup has come: the database and ValralinAI steps, whether syncing is on, the
    /// setup job's progress and error, the companies being removed and the last removal's
    /// error, and each company's loaded period.
    /// </summary>
    private SetupDto BuildSetup()
    {
        SetupRecord record = _setup.Current;
        var setup = new SetupDto
        {
            Database = _target.DatabaseName,
            DatabaseReadyUtc = record.DatabaseReadyUtc,
            ValralinConfiguredUtc = record.ValralinConfiguredUtc,
            SyncEnabled = record.SyncEnabled,
            Removing = _signals.Removing().ToList(),
            Loaded = record.AllLoaded().Select(p => new LoadedDto { Company = p.Key, From = p.Value.From, To = p.Value.To, Utc = p.Value.Utc }).ToList(),
        };

        using (_setupGate.EnterScope())
        {
            setup.SetupRunning = _setupTask is { IsCompleted: false };
            // The progress line belongs to a running job; a finished one shows only its error.
            setup.SetupProgress = setup.SetupRunning ? _setupProgress : null;
            setup.SetupError = _setupError;
            setup.RemoveError = _removeError;
        }

        return setup;
    }
}
