/*
 * A queued local change to a tariff, tracked through its state, attempt counters and last error.
 * Its payload is stored as JSON together with a hash of it.
 */
namespace RalteTor.Edge.Data;

public class TariffMutation
{
    public long Id { get; set; }
    public int AttemptCount { get; set; }
    public int? BaseRevision { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string IdempotencyKey { get; set; } = "";
    public DateTimeOffset? LastAttemptAt { get; set; }
    public string? LastErrorCode { get; set; }
    public string? LastErrorMessage { get; set; }
    public long LocalTariffId { get; set; }
    public DateTimeOffset NextAttemptAt { get; set; }
    public string OperationId { get; set; } = "";
    public TariffMutationType OperationType { get; set; }
    public string PayloadHash { get; set; } = "";
    public string PayloadJson { get; set; } = "";
    public int? RemoteRevision { get; set; }
    public long? RemoteTariffId { get; set; }
    /// <summary>
    /// A new instance starts at Pending, the zero member, just as OperationType starts at Create.
    /// </summary>
    public TariffMutationState State { get; set; }
    public string TariffPublicId { get; set; } = "";
    public DateTimeOffset UpdatedAt { get; set; }
}
