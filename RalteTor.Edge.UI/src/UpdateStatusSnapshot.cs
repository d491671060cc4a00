namespace RalteTor.Edge.UI;

/// <summary>
/// Core's update status as the till reads it: the staged update, if any, what still runs on the
/// till, and whether Core can install it now (Refusal* say why not).
/// </summary>
internal sealed record UpdateStatusSnapshot(
    bool Staged,
    string? TargetVersion,
    string? RunningVersion,
    bool Mandatory,
    int OpenSessions,
    int OpenOrders,
    int PendingOutbox,
    bool ElevationAvailable,
    string? RefusalCode,
    string? RefusalReason,
    string? RefusalLogPath,
    int HealthPort);
