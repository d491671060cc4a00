/*
 * Immutable value record of outcome counts, with QueueWarning defaulting to false.
 */
namespace RalteTor.Edge.Core;

public sealed record CatalogSyncFlushResult(
    int Sent,
    int Succeeded,
    int Conflicted,
    int Failed,
    int Deferred,
    bool QueueWarning = false);
