/*
 * Immutable customer collection summary: requested and applied amounts, settled count, remaining
 * debt and per-receivable allocations.
 */
namespace RalteTor.Edge.Core;

public sealed record CustomerCollectionResult(
    long CustomerId,
    string CustomerName,
    decimal RequestedAmount,
    decimal AppliedAmount,
    int SettledCount,
    decimal RemainingDebt,
    IReadOnlyList<ReceivableAllocationView> Allocations);
