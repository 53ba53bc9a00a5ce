/*
 * Checks every 15 seconds whether the SQL Server database and each configured Tally endpoint can
 * be reached, and publishes the result through ServiceStatus. When a link recovers, it wakes the
 * sync loop through SyncSignals. Each cycle probes SQL with a fresh connection, pings each
 * distinct Tally URL, then passes both results to Update, which smooths out single failures and
 * detects transitions. The failure counters, the last reported flags and the per-URL client and up
 * maps are touched only from this one loop. A null probe result means the target is not configured
 * and is reported as unknown rather than down.
 */
using Valralin.TallySync.Core;
using Valralin.TallySync.Tally;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Valralin.TallySync.Service;

public sealed class ConnectionMonitor : BackgroundService
{
    /// <summary>
    /// Consecutive failed probes needed before a target is reported down: one failed probe is
    /// absorbed and the second in a row flips the state.
    /// </summary>
    private const int FailuresToDisconnect = 2;

    private static readonly TimeSpan Every = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Bounds each open, query or ping through both a linked token and WaitAsync, so a call that
    /// ignores cancellation still gives up after 8 seconds.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(8);

    private readonly IOptionsMonitor<ServiceOptions> _options;
    private readonly ServiceStatus _status;
    private readonly SyncSignals _signals;
    private readonly SetupState _setup;
    private readonly ILogger<ConnectionMonitor> _logger;
    private int _sqlFailures;
    private int _tallyFailures;

    private bool? _sqlConnected;
    private bool? _tallyConnected;

    private readonly Dictionary<string, TallyXmlClient> _tallies = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, bool> _tallyUp = new(StringComparer.OrdinalIgnoreCase);

    public ConnectionMonitor(IOptionsMonitor<ServiceOptions> options, ServiceStatus status,
        SyncSignals signals, SetupState setup, ILogger<ConnectionMonitor> logger)
    {
        _options = options;
        _status = status;
        _signals = signals;
        _setup = setup;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Read on every cycle so a new or changed connection string is picked up without a
                // restart; null skips the SQL probe.
                var connectionString = ConnectionString.Read();

                var sqlOk = connectionString == null ? null as bool? : await ProbeSqlAsync(connectionString, stoppingToken);
                var tallyOk = await ProbeTallyAsync(stoppingToken);

                Update(connectionString, sqlOk, tallyOk);

                await Task.Delay(Every, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            foreach (var client in _tallies.Values)
            {
                client.Dispose();
            }
        }
    }

    private void Update(string? connectionString, bool? sqlOk, bool? tallyOk)
    {
        _sqlFailures = sqlOk == false ? _sqlFailures + 1 : 0;
        _tallyFailures = tallyOk == false ? _tallyFailures + 1 : 0;

        // Example: while connected, one failed probe gives count 1, under the limit, and false ||
        // (true != false) keeps true; a second failure gives count 2 and forces false. From
        // unknown, a first failure also reports true. While false, further failures keep false and
        // a success restores true.
        var sql = sqlOk == null ? null as bool? : _sqlFailures < FailuresToDisconnect ? (sqlOk.Value || _sqlConnected != false) : false;
        var tally = tallyOk == null ? null as bool? : _tallyFailures < FailuresToDisconnect ? (tallyOk.Value || _tallyConnected != false) : false;

        var wasSql = _sqlConnected;
        var wasTally = _tallyConnected;

        _sqlConnected = sql;
        _tallyConnected = tally;
        _status.SetConnections(sql, tally);

        // Fires only on the change to false, so the warning is logged once per outage, not every
        // cycle.
        if (sql == false && wasSql != false)
        {
            _logger.LogWarning("Lost the connection to SQL Server. The service keeps running and reconnects by itself.");

            var state = _status.Current.State;
            // A running sync, a paused service or one awaiting setup keeps its own state; the drop
            // is still recorded through SetConnections.
            if (state != SyncState.Syncing && state != SyncState.Paused && state != SyncState.NeedsSetup)
            {
                _status.Set(SyncState.Disconnected, DisconnectedMessage(connectionString));
            }
        }
        else if (sql == true && wasSql == false)
        {
            // Only a recovery from false wakes the sync loop; a change from unknown to true does
            // not.
            _logger.LogInformation("Connection to SQL Server is back; syncing now.");
            if (_status.Current.State == SyncState.Disconnected)
            {
                _status.Set(SyncState.Idle, "Reconnected; syncing...");
            }
            _signals.Wake();
        }

        if (tally == true && wasTally == false)
        {
            _logger.LogInformation("Tally is reachable again; syncing now.");
            _signals.Wake();
        }
    }

    public static string DisconnectedMessage(string? connectionString) =>
        "Disconnected: no connection to the database server. Check the internet connection; syncing resumes by itself when it is back.";

    private static async Task<bool> ProbeSqlAsync(string connectionString, CancellationToken ct)
    {
        try
        {
            // Pooling is off so each probe opens a real new connection rather than reusing a
            // pooled one; the 5 second connect timeout sits inside the 8 second probe bound.
            var builder = new SqlConnectionStringBuilder(connectionString) { Pooling = false, ConnectTimeout = 5 };
            await using var connection = new SqlConnection(builder.ConnectionString);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ProbeTimeout);
            await connection.OpenAsync(timeout.Token).WaitAsync(ProbeTimeout, ct);

            await using var cmd = new SqlCommand("SELECT 1;", connection) { CommandTimeout = 5 };
            await cmd.ExecuteScalarAsync(timeout.Token).WaitAsync(ProbeTimeout, ct);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only shutdown cancellation escapes; a cancellation or TimeoutException caused by the
            // probe bound alone falls through to return false.
            throw;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private async Task<bool?> ProbeTallyAsync(CancellationToken ct)
    {
        var current = _options.CurrentValue;
        var urls = _setup.Companies(current)
            .Select(c => current.TallyFor(c).Url)
            .Where(u => u.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var gone in _tallies.Keys.Except(urls, StringComparer.OrdinalIgnoreCase).ToList())
        {
            _tallies[gone].Dispose();
            _tallies.Remove(gone);
            _tallyUp.Remove(gone);
        }

        if (urls.Count == 0)
        {
            return null;
        }

        var all = true;
        foreach (var url in urls)
        {
            var up = await PingAsync(url, ct);
            // Per-URL recovery wakes the sync only when more than one URL is checked, since with
            // one URL the aggregate transition in Update does it. A URL with no earlier result
            // does not wake.
            if (up && _tallyUp.TryGetValue(url, out var was) && !was && urls.Count > 1)
            {
                _logger.LogInformation("Tally at {Url} is reachable again; syncing now.", url);
                _signals.Wake();
            }
            _tallyUp[url] = up;
            // The aggregate is true only when every URL answers, so one unreachable Tally counts
            // as a Tally failure for the cycle.
            all &= up;
        }
        return all;
    }

    private async Task<bool> PingAsync(string url, CancellationToken ct)
    {
        try
        {
            if (!_tallies.TryGetValue(url, out var client))
            {
                client = new TallyXmlClient(new TallyConnectionSettings
                {
                    Url = url,
                    TimeoutSeconds = (int)ProbeTimeout.TotalSeconds
                });
                _tallies[url] = client;
            }
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ProbeTimeout);
            await client.PingAsync(timeout.Token).WaitAsync(ProbeTimeout, ct);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
