/*
 * Immutable result record for clearing one customer's receivables.
 */
namespace RalteTor.Edge.Core;

public sealed record ClearReceivablesResult(
    long CustomerId, string CustomerName,
    int ManualCount, int SessionCount, decimal ClearedTotal);
