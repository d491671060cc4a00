/*
 * Plain data row for one queued catalog change to a local entity, identified by OperationId and
 * IdempotencyKey. It carries the JSON payload and its hash, retry bookkeeping (attempt count, last
 * and next attempt times, last error) and the remote id and revision, which can be empty.
 */
namespace RalteTor.Edge.Data;

public class CatalogMutation
{
    public long Id { get; set; }
    public int AttemptCount { get; set; }
    public int? BaseRevision { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string EntityPublicId { get; set; } = "";
    public string EntityType { get; set; } = "";
    public string IdempotencyKey { get; set; } = "";
    public DateTimeOffset? LastAttemptAt { get; set; }
    public string? LastErrorCode { get; set; }
    public string? LastErrorMessage { get; set; }
    public long LocalEntityId { get; set; }
    /// <summary>
    /// Not nullable, so every row holds a scheduled time, even before its first attempt.
    /// </summary>
    public DateTimeOffset NextAttemptAt { get; set; }
    public string OperationId { get; set; } = "";
    public CatalogMutationType OperationType { get; set; }
    public string PayloadHash { get; set; } = "";
    public string PayloadJson { get; set; } = "";
    public long? RemoteEntityId { get; set; }
    public int? RemoteRevision { get; set; }
    public CatalogMutationState State { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
