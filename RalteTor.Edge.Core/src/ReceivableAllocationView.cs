/*
 * Immutable record of an amount applied to one receivable and its remainder.
 */
namespace RalteTor.Edge.Core;

public sealed record ReceivableAllocationView(
    string Kind,
    long SessionId,
    long ReceivableId,
    string Source,
    decimal AppliedAmount,
    decimal RemainingAmount);
