namespace Valralin.TallySync.Core;

/// <summary>
/// The state the service reports and the tray shows. The service and the tray name some states
/// differently; names for the same state share one value, so both sides read the same thing.
/// </summary>
public enum SyncState
{
    Idle = 0,
    UpToDate = Idle,
    Ready = Idle,
    Syncing = 1,
    Running = Syncing,
    WaitingForTally = 2,
    Paused = 3,
    Error = 4,
    AuthError = 5,
    SettingsProblem = 6,
    Disconnected = 7,
    NeedsSetup = 8,
    Setup = NeedsSetup,
    SignedOut = 9,
    Stopped = SignedOut,
    NotRegistered = SignedOut,
}
