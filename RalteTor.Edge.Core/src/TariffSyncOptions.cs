/*
 * Timing and sizing settings for tariff sync. Default supplies stock values: a 30-second backoff
 * base capped at 15 minutes, five-minute syncing and auth-retry waits, batches of 10 and a warning
 * threshold of 200.
 */
namespace RalteTor.Edge.Core;

public sealed record TariffSyncOptions(
    TimeSpan BackoffBase,
    TimeSpan BackoffCap,
    TimeSpan SyncingTimeout,
    TimeSpan AuthRetryDelay,
    int BatchSize,
    int WarnThreshold)
{
    public static readonly TariffSyncOptions Default = new(
        BackoffBase: TimeSpan.FromSeconds(30),
        BackoffCap: TimeSpan.FromMinutes(15),
        SyncingTimeout: TimeSpan.FromMinutes(5),
        AuthRetryDelay: TimeSpan.FromMinutes(5),
        BatchSize: 10,
        WarnThreshold: 200);
}
