/*
 * Holds catalog sync timing and batch settings in one immutable record; Default gives a 30-second
 * backoff base capped at 15 minutes, a 5-minute syncing timeout and auth retry delay, batch size
 * 10 and warn threshold 200.
 */
namespace RalteTor.Edge.Core;

/// <summary>
/// Katalog sync seçenekleri.
/// </summary>
public sealed record CatalogSyncOptions(
    TimeSpan BackoffBase,
    TimeSpan BackoffCap,
    TimeSpan SyncingTimeout,
    TimeSpan AuthRetryDelay,
    int BatchSize,
    int WarnThreshold)
{
    public static readonly CatalogSyncOptions Default = new(
        BackoffBase: TimeSpan.FromSeconds(30),
        BackoffCap: TimeSpan.FromMinutes(15),
        SyncingTimeout: TimeSpan.FromMinutes(5),
        AuthRetryDelay: TimeSpan.FromMinutes(5),
        BatchSize: 10,
        WarnThreshold: 200);
}
