/*
 * Plain data row for a paired agent device linked to a station, with its secret, state and a
 * LastSeen time that can be empty.
 */
namespace RalteTor.Edge.Data;

public class AgentDevice
{
    public string? AgentId { get; set; }
    public string HmacSecret { get; set; } = "";
    public DateTimeOffset? LastSeen { get; set; }
    public DateTimeOffset PairedAt { get; set; }
    public string State { get; set; } = "";
    public long StationId { get; set; }
}
