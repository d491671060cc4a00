/*
 * One queued outgoing event with a JSON payload, sequence number, idempotency key, optional chain
 * hash, and attempt, sync and skip fields.
 */
namespace RalteTor.Edge.Data;

public class OutboxEvent
{
    public long Id { get; set; }
    public int Attempts { get; set; }
    public string? ChainHash { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string EventType { get; set; } = "";
    public string IdempotencyKey { get; set; } = "";
    public string? LastError { get; set; }
    public string PayloadJson { get; set; } = "";
    /// <summary>
    /// A long value kept separate from Id.
    /// </summary>
    public long Seq { get; set; }
    public string? SkipReason { get; set; }
    public DateTimeOffset? SkippedAt { get; set; }
    public DateTimeOffset? SyncedAt { get; set; }
}
