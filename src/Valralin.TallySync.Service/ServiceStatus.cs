using Valralin.TallySync.Core;

namespace Valralin.TallySync.Service;

/// <summary>The service's live state, shared between the worker, the pipe server
/// and console mode. Thread safe; the pipe server reads it per client.</summary>
public sealed class ServiceStatus
{
    private readonly Lock _gate = new();

    public sealed record Snapshot(
        SyncState State,
        string Message,
        DateTime? LastSyncUtc,
        DateTime? NextRunUtc,
        int? CompanyId,
        string? PausedBy,
        DateTime? PausedUntilUtc,
        bool? SqlConnected,
        bool? TallyConnected,
        DateTime? ConnectionCheckedUtc,
        int? ProgressDone = null,
        int? ProgressTotal = null);

    private Snapshot _current = new(SyncState.Idle, "Starting...", null, null, null,
        null, null, null, null, null);

    public Snapshot Current
    {
        // The snapshot is an immutable record, so the reference can be returned without a copy.
        get { using (_gate.EnterScope()) return _current; }
    }

    /// <summary>Start the display from a clean slate when the account is registered
    /// or repaired (a removed account reads as stopped, but its history lingered).</summary>
    public void ResetForAccount()
    {
        using (_gate.EnterScope())
        {
            _companies.Clear();
            // State, message and connection checks are kept; only account-specific history is
            // cleared.
            _current = _current with
            {
                LastSyncUtc = null, NextRunUtc = null, CompanyId = null, PausedBy = null,
                PausedUntilUtc = null, ProgressDone = null, ProgressTotal = null
            };
        }
    }

    /// <summary>Change the state; returns true when it actually changed (for logging).</summary>
    public bool Set(SyncState state, string message)
    {
        using (_gate.EnterScope())
        {
            // The message is cleaned before the comparison, so a cleaned repeat of the same text
            // does not count as a change.
            message = Redactor.Clean(message);
            var changed = _current.State != state || _current.Message != message;
            // Progress survives only while the state stays Syncing; any other state clears it.
            _current = _current with
            {
                State = state,
                Message = message,
                ProgressDone = state == SyncState.Syncing ? _current.ProgressDone : null,
                ProgressTotal = state == SyncState.Syncing ? _current.ProgressTotal : null
            };
            return changed;
        }
    }

    /// <summary>Report an item sync's row-by-row progress (done/total); null clears it.</summary>
    public void SetProgress(int? done, int? total)
    {
        using (_gate.EnterScope())
            _current = _current with { ProgressDone = done, ProgressTotal = total };
    }

    public void MarkSynced(DateTime utc)
    {
        using (_gate.EnterScope())
            _current = _current with { LastSyncUtc = utc };
    }

    /// <summary>When the next automatic sync is due (outcome or watch). Shown by the
    /// tray as "Next sync ..." — the operator asked for the time, not real progress.</summary>
    public void SetNextRun(DateTime utc)
    {
        using (_gate.EnterScope())
            _current = _current with { NextRunUtc = utc };
    }

    /// <summary>The connected Tally company, or null if unknown.</summary>
    public void SetCompany(int? companyId)
    {
        using (_gate.EnterScope())
            _current = _current with { CompanyId = companyId };
    }

    /// <summary>Latest connection checks for the tray, stamped with the check time.</summary>
    public void SetConnections(bool? sqlConnected, bool? tallyConnected)
    {
        using (_gate.EnterScope())
            _current = _current with
            {
                SqlConnected = sqlConnected,
                TallyConnected = tallyConnected,
                ConnectionCheckedUtc = DateTime.UtcNow
            };
    }

    /// <summary>Pause details for the tray; null clears them.</summary>
    public void SetPause(string? pausedBy, DateTime? pausedUntilUtc)
    {
        using (_gate.EnterScope())
            _current = _current with { PausedBy = pausedBy, PausedUntilUtc = pausedUntilUtc };
    }

    // ---- per-company (per-loop) detail; empty = single-company display ----

    private readonly List<CompanySnapshot> _companies = new();

    /// <summary>The latest known state of every per-company loop (the tray detail;
    /// a copy, read per pipe client like every other reader of this class).</summary>
    public IReadOnlyList<CompanySnapshot> Companies
    {
        // The list is copied under the gate so callers enumerate it without holding the lock.
        get { using (_gate.EnterScope()) return _companies.ToList(); }
    }

    /// <summary>Bring the per-company display in line with the settings list: keep
    /// known entries (state survives a reload of an unchanged company), drop
    /// removed ones, and start new ones at "Waiting for its first check...".</summary>
    public void SetCompanyList(IReadOnlyList<string> names)
    {
        using (_gate.EnterScope())
        {
            // Matching is case-insensitive and keeps the old entry, so a name re-cased in settings
            // keeps its old casing. A name listed twice maps to the same entry twice.
            var next = names.Select(n => _companies.FirstOrDefault(c => Same(c.Name, n))
                ?? new CompanySnapshot(n, SyncState.Idle, "Waiting for its first check...")).ToList();
            _companies.Clear();
            _companies.AddRange(next);
        }
    }

    public void UpdateCompany(string name, Func<CompanySnapshot, CompanySnapshot> change)
    {
        using (_gate.EnterScope())
        {
            var i = _companies.FindIndex(c => Same(c.Name, name));
            if (i < 0) return;   // removed by a settings reload while its task report races
            // The change delegate runs while the gate is held.
            _companies[i] = change(_companies[i]);
        }
    }

    /// <summary>One company's own state and message; true when it changed.</summary>
    public bool SetCompany(string name, SyncState state, string message)
    {
        // The message is cleaned outside the gate; the state, message and progress change itself
        // is applied inside it by UpdateCompany.
        message = Redactor.Clean(message);
        var changed = false;
        UpdateCompany(name, c =>
        {
            changed = c.State != state || c.Message != message;
            return c with
            {
                State = state,
                Message = message,
                ProgressDone = state == SyncState.Syncing ? c.ProgressDone : null,
                ProgressTotal = state == SyncState.Syncing ? c.ProgressTotal : null
            };
        });
        return changed;
    }

    public CompanySnapshot? Company(string name)
    {
        using (_gate.EnterScope())
            return _companies.FirstOrDefault(c => Same(c.Name, name));
    }

    /// <summary>Fold the per-company loops into the one tray display: Syncing while
    /// any syncs; else the first failure (auth over settings over other errors);
    /// else Paused when all are paused; else Idle. The last sync is the latest of
    /// the loops, the next run the earliest among unpaused ones. A no-op with no
    /// loops, and, when not called by the worker, while the service-wide state is
    /// stopped or unregistered.</summary>
    public void Summarise(bool fromWorker = true)
    {
        using (_gate.EnterScope())
        {
            if (_companies.Count == 0) return;
            // This keeps a per-company report from overwriting a Stopped or NotRegistered state
            // that only the worker may lift.
            if (!fromWorker && _current.State is SyncState.Stopped or SyncState.NotRegistered) return;
            var many = _companies.Count > 1;
            // With a single loop there is no name prefix.
            string Label(CompanySnapshot c) => many ? $"{c.Name}: {c.Message}" : c.Message;

            // Max skips nulls; the result is null until some loop has synced.
            var last = _companies.Max(c => c.LastSyncUtc);
            // Paused loops are skipped, so only the live ones' due times count.
            var next = _companies.Where(c => c.State != SyncState.Paused).Min(c => c.NextRunUtc);
            // The first syncing loop in list order supplies the message, progress and company id.
            var running = _companies.FirstOrDefault(c => c.State == SyncState.Syncing);
            if (running is not null)
            {
                _current = _current with
                {
                    State = SyncState.Syncing,
                    Message = Label(running),
                    LastSyncUtc = last,
                    NextRunUtc = next,
                    ProgressDone = running.ProgressDone,
                    ProgressTotal = running.ProgressTotal,
                    CompanyId = running.CompanyId
                };
                return;
            }

            // Auth errors outrank settings problems, which outrank other errors; a loop waiting
            // for Tally comes after them.
            var failing = Group(SyncState.AuthError)
                          ?? Group(SyncState.SettingsProblem)
                          ?? Group(SyncState.Error)
                          ?? Group(SyncState.WaitingForTally);
            // With three loops and one paused, the Idle message reads "2 of 3 companies up to
            // date; 1 paused."
            var (state, message) = failing
                                   ?? (_companies.All(c => c.State == SyncState.Paused)
                                       ? (SyncState.Paused, many ? "All companies are paused." : _companies[0].Message)
                                       : (SyncState.Idle,
                                           !many ? _companies[0].Message
                                           : !_companies.Any(c => c.State == SyncState.Paused)
                                               ? $"All {_companies.Count} companies up to date."
                                               : $"{_companies.Count(c => c.State != SyncState.Paused)} of {_companies.Count} companies up to date; {_companies.Count(c => c.State == SyncState.Paused)} paused."));

            (SyncState State, string Message)? Group(SyncState s)
            {
                var hits = _companies.Where(c => c.State == s).ToList();
                // Settings problems show only the first loop's message, unlabelled, even when
                // several share it; other states with two or more hits list each, as "2 companies:
                // A: x; B: y".
                return hits.Count switch
                {
                    0 => null,
                    _ when s == SyncState.SettingsProblem =>
                        (s, hits[0].Message),
                    1 => (s, Label(hits[0])),
                    _ => (s, $"{hits.Count} companies: {string.Join("; ", hits.Select(Label))}")
                };
            }

            // The first loop supplies the fallback company id and the PausedBy shown for an
            // all-paused display.
            var anySnap = _companies[0];
            _current = _current with
            {
                State = state,
                Message = message,
                LastSyncUtc = last,
                NextRunUtc = next,
                ProgressDone = null,
                ProgressTotal = null,
                CompanyId = _current.CompanyId ?? anySnap.CompanyId,
                PausedBy = state == SyncState.Paused ? anySnap.PausedBy : null,
                PausedUntilUtc = state == SyncState.Paused
                    ? _companies.Min(c => c.PausedUntilUtc) : null
            };
        }
    }

    /// <summary>
    /// Company names compare ordinally, ignoring case.
    /// </summary>
    private static bool Same(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public sealed record CompanySnapshot(
        string Name,
        SyncState State,
        string Message,
        DateTime? LastSyncUtc = null,
        DateTime? NextRunUtc = null,
        int? CompanyId = null,
        string? PausedBy = null,
        DateTime? PausedUntilUtc = null,
        int? ProgressDone = null,
        int? ProgressTotal = null);
}
