/*
 * Immutable event record carrying a JSON payload; Seq defaults to zero.
 */
namespace RalteTor.Edge.Shared;

public sealed record EdgeEventDto(
    string EventType,
    string IdempotencyKey,
    DateTimeOffset OccurredAt,
    long BranchId,
    string PayloadJson,
    long Seq = 0);
