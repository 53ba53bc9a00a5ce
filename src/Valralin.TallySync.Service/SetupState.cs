using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Valralin.TallySync.Service;

/// <summary>One agent's setup record, stored in the setup file under its GxpCompanyId.</summary>
public sealed record SetupRecord
{
    /// <summary>
    /// Used as the key in the setup file; Update always overwrites it with the signed-in session's
    /// company id.
    /// </summary>
    public string? GxpCompanyId { get; init; }
    public List<CompanyOptions>? Companies { get; init; }
    public DateTime? DatabaseReadyUtc { get; init; }
    public DateTime? ValralinConfiguredUtc { get; init; }
    public string? ValralinJobId { get; init; }
    public bool SyncEnabled { get; init; }

    /// <summary>The single loaded period an older record held; read through <see cref="AllLoaded"/>.</summary>
    public string? LoadedCompany { get; init; }
    public string? LoadedFrom { get; init; }
    public string? LoadedTo { get; init; }
    public DateTime? LoadedUtc { get; init; }

    /// <summary>The loaded period of each company.</summary>
    public Dictionary<string, LoadedPeriod>? Loaded { get; init; }

    /// <summary>Every company's loaded period, the older single entry included where no newer one replaces it.</summary>
    public IReadOnlyDictionary<string, LoadedPeriod> AllLoaded()
    {
        var all = new Dictionary<string, LoadedPeriod>(Loaded ?? new Dictionary<string, LoadedPeriod>(), StringComparer.OrdinalIgnoreCase);
        // The older single entry counts only when it has a load time and the map has no entry for
        // that company, matched ignoring case.
        if (!string.IsNullOrWhiteSpace(LoadedCompany) && LoadedUtc is { } utc && !all.ContainsKey(LoadedCompany))
            all[LoadedCompany] = new LoadedPeriod(LoadedFrom ?? "", LoadedTo ?? "", utc);
        return all;
    }

    /// <summary>The loaded period of <paramref name="company"/>, or null when none is recorded.</summary>
    public LoadedPeriod? LoadedFor(string company) =>
        AllLoaded().TryGetValue(company, out var period) ? period : null;

    /// <summary>A copy with <paramref name="company"/>'s loaded period set, or removed when null; the older single
    /// entry is folded into the map and cleared.</summary>
    public SetupRecord WithLoaded(string company, LoadedPeriod? period)
    {
        var all = new Dictionary<string, LoadedPeriod>(AllLoaded(), StringComparer.OrdinalIgnoreCase);
        if (period is null) all.Remove(company); else all[company] = period;
        // The older fields are cleared because AllLoaded would otherwise add the older entry back,
        // undoing a removal when period is null.
        return this with { Loaded = all, LoadedCompany = null, LoadedFrom = null, LoadedTo = null, LoadedUtc = null };
    }
}

/// <summary>The period last loaded for a company, and when it was loaded.</summary>
public sealed record LoadedPeriod(string From, string To, DateTime Utc);

/// <summary>
/// The setup sent up under this agent's GxpCompanyId, and the tenant's own company list, kept in one file that
/// holds a record per company id.
/// </summary>
public sealed class SetupState
{
    private readonly AuthManager _auth;
    private readonly SetupFile _file;
    private readonly object _gate = new();

    public SetupState(AuthManager auth)
    {
        _auth = auth;
        _file = Load();
    }

    private static string FilePath => Path.Combine(ServicePaths.DataFolder, "setup.json");

    /// <summary>This agent's setup record. <see cref="SetupRecord.GxpCompanyId"/> is null when there is no
    /// signed-in session.</summary>
    public SetupRecord Current
    {
        get
        {
            var id = _auth.Session?.CompanyId;
            // With no session, or no stored record, a fresh record is returned and nothing is
            // stored.
            lock (_gate) return id is not null && _file.Records.TryGetValue(id, out var r) ? r : new() { GxpCompanyId = id };
        }
    }

    /// <summary>Applies a change to this agent's setup node and persists the file.</summary>
    public SetupRecord Update(Func<SetupRecord, SetupRecord> change)
    {
        lock (_gate)
        {
            var id = _auth.Session?.CompanyId;
            // Current is called inside the same lock, which is allowed because the Monitor lock is
            // reentrant. Resetting the id keeps a change from moving the record under another key.
            var record = change(Current) with { GxpCompanyId = id };
            // Without a session the changed record is returned but never saved.
            if (id is { } companyId)
            {
                _file.Records[companyId] = record;
                Save(_file);
            }
            return record;
        }
    }

    /// <summary>The companies to sync. <see cref="SetupRecord.Companies"/> is the agent's list where there is one,
    /// with unnamed entries dropped; otherwise an enrolled agent takes over the settings-file list once, and every
    /// other case has no companies.</summary>
    public IReadOnlyList<CompanyOptions> Companies(ServiceOptions options)
    {
        var record = Current;
        // A recorded list wins even when empty, so an agent that cleared its list never falls back
        // to the settings file.
        if (record.Companies is { } recorded)
            return recorded.Where(c => !string.IsNullOrWhiteSpace(c.Name)).ToList();

        lock (_gate)
        {
            var agentId = _auth.Session?.CompanyId;
            // The record is read again under the lock, so a change made since it was read above,
            // or another session's record, is never overwritten with a stale copy.
            var enrolled = agentId is not null && _file.Records.TryGetValue(agentId, out record!);
            if (enrolled && record.Companies is { } stored)
                return stored.Where(c => !string.IsNullOrWhiteSpace(c.Name)).ToList();
            // The flag covers the whole file, so only the first enrolled agent to ask takes the
            // settings-file list; agents asking later get an empty list.
            if (!enrolled || _file.SettingsListTakenOver)
                return Array.Empty<CompanyOptions>();

            var taken = options.EffectiveCompanies().ToList();
            _file.SettingsListTakenOver = true;
            // Storing the list makes the next call return it through the recorded branch.
            _file.Records[agentId!] = record with { Companies = taken };
            Save(_file);
            return taken;
        }
    }

    /// <summary>Replaces the tenant's own company list.</summary>
    public void SetCompanies(IEnumerable<CompanyOptions> companies) =>
        Update(r => r with { Companies = companies.ToList() });

    /// <summary>Reads the setup file. An older file holding a single setup record is carried over when it names a
    /// company; a missing or unreadable file reads as nothing enrolled.</summary>
    private static SetupFile Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new();
            var text = File.ReadAllText(FilePath);
            // An older single-record file has no Records property and reads here as an empty map.
            // A file with zero records also falls through to the older format.
            if (JsonSerializer.Deserialize<SetupFile>(text) is { Records.Count: > 0 } setupFile) return setupFile;

            // An older file held a single setup record: carry its enrollment over.
            var legacy = JsonSerializer.Deserialize<SetupRecord>(text);
            var migrated = new SetupFile();
            // An older record without a company id is dropped, so nothing is enrolled.
            if (legacy?.GxpCompanyId is { } id) migrated.Records[id] = legacy;
            return migrated;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    private static void Save(SetupFile file)
    {
        Directory.CreateDirectory(ServicePaths.DataFolder);
        // Writing a temp file and then moving it over the target means a failed write leaves the
        // previous file whole.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, FilePath, overwrite: true);
    }

    /// <summary>
    /// The setup file: the records by company id, and whether the settings-file company list has been taken over.
    /// </summary>
    private sealed class SetupFile
    {
        public Dictionary<string, SetupRecord> Records { get; set; } = new();
        public bool SettingsListTakenOver { get; set; } = false;
    }
}
