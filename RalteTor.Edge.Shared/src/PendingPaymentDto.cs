/*
 * Immutable record of a plan payment; Reference and CreatedAt may be null.
 */
namespace RalteTor.Edge.Shared;

public sealed record PendingPaymentDto(
    string PlanName,
    decimal Amount,
    string Currency,
    string Method,
    string? Reference,
    DateTimeOffset? CreatedAt);
