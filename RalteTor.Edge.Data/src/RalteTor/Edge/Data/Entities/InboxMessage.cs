/*
 * Plain row for an inbound message: a Kind tag, a JSON payload and an AppliedAt time that can be
 * empty.
 */
namespace RalteTor.Edge.Data;

public class InboxMessage
{
    public long Id { get; set; }
    public DateTimeOffset? AppliedAt { get; set; }
    public string Kind { get; set; } = "";
    public string PayloadJson { get; set; } = "";
}
