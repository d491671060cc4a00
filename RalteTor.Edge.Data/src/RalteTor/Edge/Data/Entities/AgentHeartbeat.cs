/*
 * Plain row for an agent's last-seen time and state on one station.
 */
namespace RalteTor.Edge.Data;

public class AgentHeartbeat
{
    public string? AgentId { get; set; }
    public DateTimeOffset LastSeen { get; set; }
    public string State { get; set; } = "";
    public long StationId { get; set; }
}
