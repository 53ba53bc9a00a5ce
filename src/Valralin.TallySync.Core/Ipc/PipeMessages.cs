/*
 * Defines the shapes that cross the pipe: the tray fills a PipeRequest, PipeClient serializes it
 * with PipeProtocol.Json as one line, and reads one line back into a PipeResponse. A request
 * carries a Command name plus whichever optional fields that command uses. A response carries Ok
 * with Message or Error, and can also carry a status, settings, database or setup payload. The
 * DTOs nest: StatusDto holds CompanyStatusDto and RunDto lists, SetupDto holds LoadedDto entries,
 * and SettingsDto holds CompanyDto entries.
 */
namespace Valralin.TallySync.Core.Ipc;

/// <summary>
/// Every command uses this one type; nullable fields left unset are dropped from the JSON line by
/// WhenWritingNull, so a request only shows the fields it fills.
/// </summary>
public sealed class PipeRequest
{
    /// <summary>
    /// Holds one of the PipeCommands strings; it defaults to empty rather than null, so it is
    /// always written.
    /// </summary>
    public string Command { get; set; } = string.Empty;
    /// <summary>
    /// Nullable rather than plain bool, so an unset flag is left out of the JSON instead of being
    /// sent as false.
    /// </summary>
    public bool? IncludeRuns { get; set; }
    public bool? FullDeleteCheck { get; set; }
    /// <summary>The company a command is for; null means every company.</summary>
    public string? Company { get; set; }
    /// <summary>How long a pause lasts; null pauses until resumed.</summary>
    public int? PauseMinutes { get; set; }
    public string? Email { get; set; }
    public string? Password { get; set; }
    public string? NewPassword { get; set; }
    public string? ConfirmPassword { get; set; }
    public SignupDto? Signup { get; set; }
    public CompanyDto? CompanyEntry { get; set; }
    public SettingsDto? Settings { get; set; }
    /// <summary>
    /// Unlike the flags above, this is a plain bool, so it is always written, as false when not
    /// set.
    /// </summary>
    public bool Reload { get; set; }
    public SqlSettingsDto? Sql { get; set; }
}

/// <summary>
/// PipeClient turns a missing line or a JSON null into ServiceUnavailableException, so a caller
/// that gets this object got an answer from the service.
/// </summary>
public sealed class PipeResponse
{
    public bool Ok { get; set; }
    /// <summary>The text of a success.</summary>
    public string? Message { get; set; }
    /// <summary>The text of a failure.</summary>
    public string? Error { get; set; }
    public bool MustChangePassword { get; set; }
    public StatusDto? Status { get; set; }
    public SettingsDto? Settings { get; set; }
    public SqlSettingsDto? Sql { get; set; }
    public SetupDto? Setup { get; set; }

    /// <summary>
    /// Leaves Error null, so the JSON line holds Ok and Message only; Fail below does the reverse.
    /// </summary>
    public static PipeResponse Success(string message) => new() { Ok = true, Message = message };

    public static PipeResponse Fail(string error) => new() { Ok = false, Error = error };
}

public sealed class SignupDto
{
    public string CompanyName { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
}

/// <summary>One Tally company of setup step 1; the load period is yyyy-MM-dd, a blank end meaning today.</summary>
public sealed class CompanyDto
{
    public string Name { get; set; } = string.Empty;
    public string TallyUrl { get; set; } = string.Empty;
    public string LoadFrom { get; set; } = string.Empty;
    public string LoadTo { get; set; } = string.Empty;
}

public sealed class SettingsDto
{
    /// <summary>
    /// An absent Companies property leaves this empty list in place when deserialized, so readers
    /// need not check for null.
    /// </summary>
    public List<CompanyDto> Companies { get; set; } = [];
    public string TallyUrl { get; set; } = string.Empty;
    public string WebAppUrl { get; set; } = string.Empty;
    public int TallyTimeoutSeconds { get; set; }
    public int SyncIntervalMinutes { get; set; }
    public int TallyRetrySeconds { get; set; }
    public string? FullDeleteCheckTime { get; set; }
    public bool InitialLoadAutoRun { get; set; }
    // The older single-company form.
    public string? CompanyName { get; set; }
    public string InitialLoadFrom { get; set; } = string.Empty;
    public string InitialLoadTo { get; set; } = string.Empty;
}

/// <summary>The database connection typed in by hand, where the installation does not manage it.</summary>
public sealed class SqlSettingsDto
{
    public string Source { get; set; } = string.Empty;
    public bool Configured { get; set; }
    public string? Server { get; set; }
    public string? Database { get; set; }
    public string? User { get; set; }
    public string? Password { get; set; }
    public bool Encrypt { get; set; }
    public bool TrustServerCertificate { get; set; }
}

/// <summary>How far setup has come: the database, ValralinAI, syncing, and the jobs started from setup.</summary>
public sealed class SetupDto
{
    public string? Database { get; set; }
    public DateTime? DatabaseReadyUtc { get; set; }
    public DateTime? ValralinConfiguredUtc { get; set; }
    public bool SyncEnabled { get; set; }
    public bool SetupRunning { get; set; }
    public string? SetupProgress { get; set; }
    public string? SetupError { get; set; }
    public string? RemoveError { get; set; }
    public List<string> Removing { get; set; } = [];
    public List<LoadedDto> Loaded { get; set; } = [];
}

/// <summary>The period of one company that has been loaded in full.</summary>
public sealed class LoadedDto
{
    public string Company { get; set; } = string.Empty;
    public string From { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
    public DateTime Utc { get; set; }
}

public sealed class StatusDto
{
    /// <summary>
    /// Sent as its number, since PipeProtocol.Json adds no string converter for enums; aliases such
    /// as Stopped and SignedOut are both 9, so the name a side uses does not matter on the wire.
    /// </summary>
    public SyncState State { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? CompanyName { get; set; }
    public DateTime? LastSyncUtc { get; set; }
    public DateTime? NextRunUtc { get; set; }
    /// <summary>
    /// Null and false differ here: null is omitted from the JSON, while false is sent.
    /// </summary>
    public bool? SqlConnected { get; set; }
    public bool? TallyConnected { get; set; }
    public bool SignedIn { get; set; }
    public bool SyncEnabled { get; set; }
    public string? AccountEmail { get; set; }
    public string? WebAppUrl { get; set; }
    public string? PausedBy { get; set; }
    public DateTime? PausedUntilUtc { get; set; }
    public int? ProgressDone { get; set; }
    public int? ProgressTotal { get; set; }
    public string? Version { get; set; }
    /// <summary>
    /// Both lists start empty, so an answer without them deserializes to empty lists rather than
    /// null.
    /// </summary>
    public List<CompanyStatusDto> Companies { get; set; } = [];
    public List<RunDto> Runs { get; set; } = [];
}

public sealed class CompanyStatusDto
{
    public string Name { get; set; } = string.Empty;
    public SyncState State { get; set; }
    public bool IsPaused { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTime? LastSyncUtc { get; set; }
    public DateTime? NextRunUtc { get; set; }
    public string? PausedBy { get; set; }
    public DateTime? PausedUntilUtc { get; set; }
    public int? ProgressDone { get; set; }
    public int? ProgressTotal { get; set; }
}

/// <summary>One sync run of the history.</summary>
public sealed class RunDto
{
    public string Company { get; set; } = string.Empty;
    public long RunId { get; set; }
    public string RunType { get; set; } = string.Empty;
    public DateTime StartedUtc { get; set; }
    public DateTime? CompletedUtc { get; set; }
    public string Status { get; set; } = string.Empty;
    public int RowsInserted { get; set; }
    public int RowsUpdated { get; set; }
    public int RowsDeleted { get; set; }
    public string? ErrorMessage { get; set; }
}
