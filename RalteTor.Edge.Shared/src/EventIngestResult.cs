/*
 * Immutable record of one event's ingest outcome, keyed by its idempotency key.
 */
namespace RalteTor.Edge.Shared;

/// <summary>
/// TicketId defaults to null, so callers may omit it.
/// </summary>
public sealed record EventIngestResult(
    string IdempotencyKey,
    bool Accepted,
    long? CloudId,
    string? Error,
    long? TicketId = null);
