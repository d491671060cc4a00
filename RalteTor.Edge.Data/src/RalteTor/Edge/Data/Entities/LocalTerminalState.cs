/*
 * Latest state of one station, keyed by StationId, with its status, an optional session and a
 * customer name.
 */
namespace RalteTor.Edge.Data;

public class LocalTerminalState
{
    public long StationId { get; set; }
    public string? CustomerName { get; set; }
    public DateTimeOffset LastSeen { get; set; }
    public long? SessionId { get; set; }
    public TerminalStatus Status { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
