namespace RalteTor.Edge.Core;

/// <summary>
/// Print spool state; failed station tickets are tracked by StationTicketQueue.
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class PrintSpoolMonitor
{
}
