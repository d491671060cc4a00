/*
 * Plain data row for a command addressed to one agent, with its body stored as JSON text under a
 * Kind tag.
 */
namespace RalteTor.Edge.Data;

public class AgentCommand
{
    public long Id { get; set; }
    public string AgentId { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? DeliveredAt { get; set; }
    public string Kind { get; set; } = "";
    public string PayloadJson { get; set; } = "";
}
