/*
 * Applies a data reset ordered by the cloud on this till and reports the result back.
 * ProbePendingAsync passes the cloud's pending-reset answer to a monitor and changes no data.
 * ApplyAndAckAsync runs the local wipe, then sends the cloud whatever outcome the wipe returned.
 * The applied generation is stored in the Meta table under GenerationKey, so a repeated or older
 * generation does nothing. The injected fence is marked blocked while open sessions hold the wipe
 * back, and cleared once the wipe is saved.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

/// <summary>
/// Applies a data reset the cloud ordered: the till's own ledgers are emptied once per reset
/// generation and the outcome is acknowledged to the cloud. While a reset is pending the
/// <see cref="DataResetFenceMonitor"/> stays blocked.
/// </summary>
public sealed class LocalDataResetService(EdgeDbContext db, DataResetFenceMonitor fence, ILogger<LocalDataResetService> log)
{
    /// <summary>
    /// Meta key whose value is the highest reset generation applied here, stored as a decimal
    /// string.
    /// </summary>
    public const string GenerationKey = "data.reset.generation";

    /// <summary>
    /// The monitor updated here is the argument, which is not necessarily the fence injected in the
    /// constructor.
    /// </summary>
    public async Task ProbePendingAsync(ICloudClient cloud, DataResetFenceMonitor monitor, CancellationToken ct)
    {
        var pending = await cloud.GetPendingDataResetAsync(ct);
        monitor.ApplyProbe(pending.Ok, pending.Pending, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Every returned outcome is acknowledged, including Blocked and Failed. An exception thrown
    /// out of ApplyAsync, such as a cancellation, skips the acknowledgement.
    /// </summary>
    public async Task<LocalDataResetOutcome> ApplyAndAckAsync(string resetId, long generation, ICloudClient cloud, CancellationToken ct)
    {
        var outcome = await ApplyAsync(generation, ct);
        await cloud.AckDataResetAsync(resetId, outcome.AckState, outcome.ResultCode, outcome.ResultMessage, outcome.DeletedCounts, ct);
        return outcome;
    }

    private async Task<LocalDataResetOutcome> ApplyAsync(long generation, CancellationToken ct)
    {
        var meta = await db.Meta.FindAsync([GenerationKey], ct);
        // With stored generation 5, a request for 5 or 4 returns AlreadyApplied and deletes
        // nothing, while 6 goes ahead. A missing row or an unparsable value counts as nothing
        // applied.
        if (long.TryParse(meta?.Value, out var applied) && applied >= generation)
            return new LocalDataResetOutcome(LocalDataResetState.AlreadyApplied, generation);
        // A running table would lose its bill; the reset waits until every session is closed.
        if (await db.Sessions.AnyAsync(s => s.Status == SessionState.Open || s.Status == SessionState.Paused, ct))
        {
            fence.MarkBlocked(DateTimeOffset.UtcNow, "Açık masa var; veri sıfırlama bekliyor.");
            return new LocalDataResetOutcome(LocalDataResetState.Blocked, generation, "open_sessions", "Açık masa var.");
        }
        try
        {
            // Each ExecuteDeleteAsync runs directly against the database, outside the change
            // tracker, and returns its row count for the acknowledgement. Order items come before
            // orders, and tariff periods and transfers before sessions.
            var counts = new Dictionary<string, int>
            {
                ["order_items"] = await db.OrderItems.ExecuteDeleteAsync(ct),
                ["payments"] = await db.Payments.ExecuteDeleteAsync(ct),
                ["orders"] = await db.Orders.ExecuteDeleteAsync(ct),
                ["receivables"] = await db.Receivables.ExecuteDeleteAsync(ct),
                ["session_tariff_periods"] = await db.SessionTariffPeriods.ExecuteDeleteAsync(ct),
                ["session_transfers"] = await db.SessionTransfers.ExecuteDeleteAsync(ct),
                ["sessions"] = await db.Sessions.ExecuteDeleteAsync(ct),
                ["cash_movements"] = await db.CashMovements.ExecuteDeleteAsync(ct),
                ["stock_movements"] = await db.StockMovements.ExecuteDeleteAsync(ct),
                ["shifts"] = await db.Shifts.ExecuteDeleteAsync(ct),
                ["expenses"] = await db.Expenses.ExecuteDeleteAsync(ct),
                ["outbox"] = await db.Outbox.ExecuteDeleteAsync(ct),
            };
            // The generation is written only after all deletes. If SaveChangesAsync fails, the
            // rows are already gone but the generation is not stored, so the next call for that
            // generation runs the deletes again.
            if (meta is null) db.Meta.Add(new EdgeMeta { Key = GenerationKey, Value = generation.ToString() });
            else meta.Value = generation.ToString();
            await db.SaveChangesAsync(ct);
            // The fence clears only after the new generation has been saved.
            fence.MarkClear();
            return new LocalDataResetOutcome(LocalDataResetState.Applied, generation, DeletedCounts: counts);
        }
        catch (DbUpdateException ex)
        {
            // Only DbUpdateException is turned into a Failed outcome; any other exception
            // propagates to the caller.
            log.LogError(ex, "Veri sıfırlama uygulanamadı (kuşak {Generation}).", generation);
            return new LocalDataResetOutcome(LocalDataResetState.Failed, generation, "failed", ex.Message);
        }
    }
}
