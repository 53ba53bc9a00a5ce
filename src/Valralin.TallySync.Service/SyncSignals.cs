using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Valralin.TallySync.Service;

/// <summary>
/// Signals for the sync loop: a wake signal with coalescing semantics, so any number of Wake calls arrive as one
/// wake, and the pending full-load, delete-check and remove requests.
/// </summary>
public sealed class SyncSignals
{
    /// <summary>
    /// A maximum count of 1 is what coalesces wakes: a second Release before a wait finds the count
    /// full.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly Lock _gate = new();
    private readonly HashSet<string> _fullLoads = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _removing = new(StringComparer.OrdinalIgnoreCase);
    private bool _fullLoadAll;
    private int _fullDeleteCheck;

    /// <summary>Lets one company iteration run at a time.</summary>
    public SemaphoreSlim CompanyGate { get; } = new(1, 1);

    /// <summary>Delivery never blocks and never throws when a wake is already pending.</summary>
    public void Wake()
    {
        // Release throws SemaphoreFullException when the count is already 1; the pending wake
        // covers this call.
        try { _wake.Release(); } catch (SemaphoreFullException) { /* already pending */ }
    }

    /// <summary>A service sync job: wake, and optionally request a full delete check.</summary>
    public void RequestSync(bool fullDeleteCheck = false)
    {
        // Repeated requests before the loop takes the flag collapse into one delete check.
        if (fullDeleteCheck) Interlocked.Exchange(ref _fullDeleteCheck, 1);
        Wake();
    }

    /// <summary>Requests a full load for the named company, or for every company when none is named, and
    /// wakes the loop.</summary>
    public void RequestFullLoad(string? company = null)
    {
        lock (_gate)
        {
            if (company is null) _fullLoadAll = true; else _fullLoads.Add(company);
        }
        Wake();
    }

    /// <summary>True when a full load is due for this company, consuming its request. <paramref name="lastCompany"/>
    /// marks the final company of a pass: the request for every company clears only then.</summary>
    public bool TakeFullLoadRequest(string company, bool lastCompany)
    {
        lock (_gate)
        {
            // Remove runs first so a named request is consumed even while the every-company flag
            // is set. With the operands swapped, the short-circuit would leave it queued for a
            // second load.
            var due = _fullLoads.Remove(company) || _fullLoadAll;
            // The flag clears at the end of the pass whether or not this company was due.
            if (lastCompany) _fullLoadAll = false;
            return due;
        }
    }

    /// <summary>Consumes a pending full delete-check request.</summary>
    public bool TakeFullDeleteCheckRequest() => Interlocked.Exchange(ref _fullDeleteCheck, 0) == 1;

    /// <summary>Marks <paramref name="company"/> as being removed, or no longer so; any pending full-load
    /// request for it is dropped either way.</summary>
    public void SetRemoving(string company, bool removing)
    {
        lock (_gate)
        {
            if (removing) _removing.Add(company); else _removing.Remove(company);
            // A company being removed is not full-loaded, and one re-added starts without a stale
            // request.
            _fullLoads.Remove(company);
        }
    }

    /// <summary>True while <paramref name="company"/> is being removed.</summary>
    public bool IsRemoving(string company)
    {
        lock (_gate) return _removing.Contains(company);
    }

    /// <summary>The companies currently being removed.</summary>
    public IReadOnlyList<string> Removing()
    {
        // The copy is taken under the lock, so callers can enumerate it while others change the
        // set.
        lock (_gate) return _removing.ToList();
    }

    /// <summary>Waits for the wake or the timeout, whichever comes first. True when woken or the wait
    /// elapsed, false on shutdown.</summary>
    public async Task<bool> WaitAsync(TimeSpan wait, CancellationToken ct)
        => (await WaitForSignalAsync(wait, ct)) is not null;

    /// <summary>The same wait, reporting what ended it: true for the wake signal, false for the timeout, or null
    /// when the token is cancelled.</summary>
    public async Task<bool?> WaitForSignalAsync(TimeSpan wait, CancellationToken ct)
    {
        try
        {
            // false = the wait elapsed; true = a wake signal
            return await _wake.WaitAsync(wait, ct);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }
}
