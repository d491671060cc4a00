namespace RalteTor.Edge.Core;

/// <summary>
/// Station print jobs; the queue is StationTicketQueue.
/// Registered by Program.cs; nothing in the first commit calls it yet, so it holds no members.
/// </summary>
public sealed class StationJobMonitor
{
}
