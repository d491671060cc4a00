/*
 * Per-outcome counts from one tariff sync flush, with a warning flag defaulting to false.
 */
namespace RalteTor.Edge.Core;

public sealed record TariffSyncFlushResult(
    int Sent,
    int Succeeded,
    int Conflicted,
    int Failed,
    int Deferred,
    bool QueueWarning = false);
