namespace RalteTor.Edge.Shared;

// Console registry enums, shared by Core (LocalConsoleDevice / LocalConsoleCommand columns) and
// the till's Consoles window. Where two names stand for one state they share a value.

public enum ConsoleFamily
{
    Unknown = 0,
    Ps4 = 1,
    Ps5 = 2,
    PlayStation = 3,
    Xbox = 4,
}

public enum ConsolePowerState
{
    Unknown = 0,
    Standby = 1,
    On = 2,
}

public enum ConsoleCommandKind
{
    Wake = 0,
    PowerOn = 1,
}

public enum ConsoleCommandSource
{
    Panel = 0,
    Automatic = 1,
    Automation = Automatic,
    Cloud = 2,
    System = 3,
}

/// <summary>LocalConsoleCommand.State. Queued (1) and Running (8, dispatched to the console) are
/// the values the one-open-command-per-console index filters on.</summary>
public enum ConsoleCommandState
{
    Queued = 1,
    WakeUncertain = 2,
    Verifying = WakeUncertain,
    Succeeded = 3,
    FailedConfirmed = 4,
    Failed = FailedConfirmed,
    Cancelled = 5,
    Expired = 6,
    CommunicationFailed = 7,
    OfflineInStandby = CommunicationFailed,
    Running = 8,
    Sending = Running,
    WakeNotConfirmed = 9,
    VerificationFailed = WakeNotConfirmed,
    RecoveryRequired = 10,
    ResultUnknown = RecoveryRequired,
}
