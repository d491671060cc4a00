/*
 * Handles the session operations that span many sessions or move money between them: bulk pause
 * and resume, merging one session into another, read-only views, and working out which tariff
 * prices a session. The bulk methods collect matching session ids first and then run the
 * single-session pause or resume for each id in turn. A transfer checks both sessions, gets
 * long-open approval if needed, and bills the source's time onto the target. It then moves the
 * source's open orders and closes the source, all saved in one SaveChanges call. Pricing reads
 * come from the session's frozen pricing contract when it has one, and from the live tariff rows
 * otherwise.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Offline session automation: open → per-minute charge → order additions → close.
/// TimeProvider-injected so wall-clock effects are testable.
/// </summary>
public sealed partial class SessionService
{
    /// <summary>
    /// Pauses every running station at once, optionally limited to the given tables.
    /// </summary>
    public async Task<BulkSessionControlResult> PauseAllAsync(CancellationToken ct, IReadOnlySet<long>? tableIds = null)
    {
        // The set is copied into a list for the query filter; a null set means every table is in
        // scope.
        var scopedTableIds = tableIds?.ToList();
        var sessionIds = await db.Sessions
            .Where(session => session.Status == SessionState.Open
                && (scopedTableIds == null || scopedTableIds.Contains(session.TableId)))
            .Select(session => session.Id)
            .ToListAsync(ct);

        // Sessions are paused one at a time through PauseAsync, so an exception stops the loop.
        // The returned count is the number of ids matched, not a count of confirmed pauses.
        foreach (var sessionId in sessionIds)
            await PauseAsync(sessionId, ct);

        return new BulkSessionControlResult(sessionIds.Count);
    }

    /// <summary>
    /// Resumes every paused station at once, optionally limited to the given tables.
    /// </summary>
    public async Task<BulkSessionControlResult> ResumeAllAsync(CancellationToken ct, IReadOnlySet<long>? tableIds = null)
    {
        // Same scoping as PauseAllAsync, but it selects paused sessions rather than open ones.
        var scopedTableIds = tableIds?.ToList();
        var sessionIds = await db.Sessions
            .Where(session => session.Status == SessionState.Paused
                && (scopedTableIds == null || scopedTableIds.Contains(session.TableId)))
            .Select(session => session.Id)
            .ToListAsync(ct);

        foreach (var sessionId in sessionIds)
            await ResumeAsync(sessionId, ct, false);

        return new BulkSessionControlResult(sessionIds.Count);
    }

    /// <summary>
    /// Moves the source session's billed time and open orders onto the target
    /// session and closes the source.
    /// </summary>
    public async Task<SessionView> TransferIntoAsync(long sourceId, long targetId, CancellationToken ct, string? managerPin = null, bool longOpenActorHoldsPermission = false)
    {
        // Checked before any load, so a self-transfer fails even when the id does not exist.
        if (sourceId == targetId)
            throw new InvalidOperationException("Aynı oturum kendine aktarılamaz.");

        var source = await RequireAsync(sourceId, ct);
        var target = await RequireAsync(targetId, ct);

        // Both sides must be Open or Paused; a closed session can neither give nor receive.
        if (source.Status != SessionState.Open && source.Status != SessionState.Paused)
            throw new InvalidOperationException("Kaynak oturum aktif değil.");
        if (target.Status != SessionState.Open && target.Status != SessionState.Paused)
            throw new InvalidOperationException("Hedef oturum aktif değil.");

        var now = _clock.GetUtcNow();
        OverrideResult? longOpenApprover = null;
        bool longOpenPinWaived = false;
        // Only one approval is sought: the source is checked first, and the target only when the
        // source is not long-open. A null result from the approval call means it passed without an
        // approver, which is recorded as a waived PIN.
        if (SessionMath.IsLongOpen(source, now))
        {
            longOpenApprover = await RequireLongOpenApprovalAsync(source, now, managerPin, longOpenActorHoldsPermission, ct);
            longOpenPinWaived = longOpenApprover is null;
        }
        else if (SessionMath.IsLongOpen(target, now))
        {
            longOpenApprover = await RequireLongOpenApprovalAsync(target, now, managerPin, longOpenActorHoldsPermission, ct);
            longOpenPinWaived = longOpenApprover is null;
        }

        // A transaction is opened only on relational providers. If the commit is not reached,
        // disposing it in the finally block rolls the work back.
        IDbContextTransaction? readConsistencyLock = null;

        if (db.Database.IsRelational())
        {
            readConsistencyLock = await db.Database.BeginTransactionAsync(ct);
        }

        try
        {
            // Partial minutes round up for the transfer, so 12.2 active minutes bills as 13. A
            // negative elapsed time is clamped to 0.
            var sourceElapsedMinutes = (int)Math.Ceiling(SessionMath.ActiveElapsed(source, now).TotalMinutes);
            if (sourceElapsedMinutes < 0)
                sourceElapsedMinutes = 0;

            var sourceTariffName = (await db.Tariffs.FindAsync(new object[] { source.TariffId }, ct))?.Name;
            var sourceTime = await BillSittingAsync(source, now, sourceElapsedMinutes, ct);
            var sourceTable = await db.Tables.FindAsync(new object[] { source.TableId }, ct);
            var sourceTableName = sourceTable?.Name ?? source.TableId.ToString();

            // Only orders with status "open" move to the target; orders in any other status stay
            // on the closed source.
            var sourceOrders = await db.Orders.Where(o => o.SessionId == source.Id && o.Status == "open")
                .ToListAsync(ct);

            decimal transferOrderAmount = 0m;
            foreach (var order in sourceOrders)
            {
                transferOrderAmount += order.Total;
                // An order that is transferred again keeps the first table it came from: moving it
                // A to B and then B to C still shows A.
                if (order.TransferredFromTable is null)
                    order.TransferredFromTable = sourceTableName;

                order.SessionId = target.Id;
                order.TableId = target.TableId;
                Enqueue(order.LocalUuid, "order.updated", new
                {
                    total = order.Total,
                    status = order.Status,
                    sessionId = target.Id,
                    tableId = target.TableId,
                    transferred = true,
                    transferredFromTable = order.TransferredFromTable,
                });
            }

            // The amount carried over is the source's time charge plus anything earlier
            // transferred into the source, rounded half away from zero. For example, 45.125
            // becomes 45.13. Order totals are not added here because the order rows themselves
            // move; transferOrderAmount only goes into the event.
            var totalTransfer = Math.Round(sourceTime + source.TransferredAmount, 2, MidpointRounding.AwayFromZero);

            var srcDesc = $"{sourceTableName} ({(string.IsNullOrWhiteSpace(sourceTariffName) ? "Tarifesiz" : sourceTariffName)}, {sourceElapsedMinutes} dk)";

            // Descriptions build up as a comma-separated list when a target receives several
            // transfers.
            if (string.IsNullOrEmpty(target.TransferredFrom))
                target.TransferredFrom = srcDesc;
            else
                target.TransferredFrom += ", " + srcDesc;

            target.TransferredAmount += totalTransfer;

            db.SessionTransfers.Add(new LocalSessionTransfer
            {
                FromSessionId = source.Id,
                ToSessionId = target.Id,
                FromTableName = sourceTableName,
                TariffName = sourceTariffName,
                Amount = totalTransfer,
                DurationMinutes = sourceElapsedMinutes,
                CreatedAt = now,
            });

            // The source's total is zeroed because its time charge now lives in the target's
            // TransferredAmount.
            source.EndedAt = now;
            source.Status = SessionState.Closed;
            source.TotalAmount = decimal.Zero;

            // The source table is freed and its station is sent a lock command.
            await SetTableStatusAsync(source.TableId, "available", ct);
            await AgentService.EnqueueForStationAsync(db, source.TableId, "lock", new { reason = "session_transferred" }, ct);

            Enqueue(source.LocalUuid, "session.transferred", new
            {
                targetSessionId = target.Id,
                amount = totalTransfer,
                durationMinutes = sourceElapsedMinutes,
                orderAmount = transferOrderAmount,
                sourceClosed = true,
                occupiedMinutes = (int)SessionMath.OccupiedElapsed(source, now).TotalMinutes,
            });
            Enqueue(target.LocalUuid, "session.transfer_received", new
            {
                sourceSessionId = source.Id,
                amount = totalTransfer,
                sourceLocalUuid = source.LocalUuid,
            });

            // The log note says whether a named approver signed off, whether the PIN was waived by
            // setting, or neither.
            var note = longOpenApprover is not null
                ? $" — onaylayan: {await ov.ApproverLabelAsync(longOpenApprover, ct)}"
                : longOpenPinWaived ? " [onaylayan PIN'i sorulmadı — işletme ayarı]"
                : string.Empty;

            var sourceLabel = sourceTable?.Name ?? $"#{source.TableId}";
            await LogAsync("session.transferred",
                $"Masa {sourceLabel} hesabı (#{source.Id}) Masa {await TableLabelAsync(target.TableId, ct)} hesabına (#{target.Id}) aktarıldı{note}", ct,
                totalTransfer,
                longOpenApprover is not null ? "password" : longOpenPinWaived ? "permission" : null,
                source.Id, "session");

            // Every tracked change above is persisted in this single save, and the transaction is
            // committed only afterwards.
            await db.SaveChangesAsync(ct);

            if (readConsistencyLock is not null)
                await readConsistencyLock.CommitAsync(ct);

            return await ViewAsync(target, ct);
        }
        finally
        {
            if (readConsistencyLock is not null)
                await readConsistencyLock.DisposeAsync();
        }
    }

    public async Task<SessionView> GetAsync(long id, CancellationToken ct)
    {
        // A missing id surfaces as KeyNotFoundException from RequireAsync.
        var s = await RequireAsync(id, ct);
        return await ViewAsync(s, ct);
    }

    public async Task<IReadOnlyList<SessionView>> ListActiveAsync(CancellationToken ct)
    {
        var sessions = await db.Sessions
            .Where(s => s.Status == SessionState.Open || s.Status == SessionState.Paused)
            .ToListAsync(ct);

        var views = new List<SessionView>(sessions.Count);
        // Views are built one after another, since a single DbContext does not support concurrent
        // operations.
        foreach (var session in sessions)
            views.Add(await ViewAsync(session, ct));
        return views;
    }

    private Task<(SnapshotTariff? Tariff, IReadOnlyList<SnapshotTariffSchedule> Schedules)> ResolvePricingAsync(LocalSession s, CancellationToken ct)
        => ResolveContractAsync(s.PricingSnapshotJson, s.TariffId, ct);

    private async Task<decimal> EffectiveHourlyRateAsync(LocalSession s, CancellationToken ct)
    {
        var (tariff, schedules) = await ResolvePricingAsync(s, ct);
        if (tariff is null)
            return 0m;

        // The current UTC time is converted to Zone so that schedule slots are matched against
        // local wall-clock time. A session with no resolvable tariff is priced at 0.
        var localNow = TimeZoneInfo.ConvertTime(_clock.GetUtcNow(), Zone).DateTime;
        return TariffPricing.Effective(schedules, tariff.Id, tariff.HourlyRate, localNow, tariff.SlotRule);
    }

    /// <summary>
    /// Uses the frozen pricing contract when there is one; otherwise reads the
    /// live tariff and its schedules.
    /// </summary>
    private async Task<(SnapshotTariff? Tariff, IReadOnlyList<SnapshotTariffSchedule> Schedules)> ResolveContractAsync(
        string? snapshotJson, long tariffId, CancellationToken ct)
    {
        // When the snapshot parses, pricing comes entirely from it, with no database read, so
        // later tariff edits do not affect the session.
        var contract = SessionPricingContract.FromJson(snapshotJson);
        if (contract is not null)
        {
            return contract.Materialize();
        }

        // The tariff is read untracked, so forcing SlotRule to Legacy changes only this in-memory
        // copy and is never saved.
        var liveTariff = await db.Tariffs.AsNoTracking().FirstOrDefaultAsync(x => x.Id == tariffId, ct);
        if (liveTariff is not null)
            liveTariff.SlotRule = TariffSlotRule.Legacy;

        // Schedules are ordered by Id so that the pricing code sees a stable order.
        var schedules = await db.TariffSchedules
            .Where(x => x.TariffId == tariffId)
            .OrderBy(x => x.Id)
            .ToListAsync(ct);
        return (liveTariff, schedules);
    }

    /// <summary>
    /// Freezes the given tariff into the session's pricing contract, keeping the
    /// opening contract's minimum-charge rules when one exists.
    /// </summary>
    private async Task FreezePricingAsync(LocalSession s, long tariffId, DateTimeOffset now, CancellationToken ct)
    {
        var tariff = await db.Tariffs.FindAsync(new object[] { tariffId }, ct);
        // An unknown tariff id leaves the existing snapshot untouched.
        if (tariff is null)
            return;

        var schedules = await db.TariffSchedules
            .Where(x => x.TariffId == tariffId)
            .OrderBy(x => x.Id)
            .ToListAsync(ct);

        // Minimum-charge rules come from the opening contract when there is one, so switching
        // tariffs mid-session keeps the terms the session opened with. Without a contract, the
        // current settings are used.
        var openingContract = SessionPricingContract.FromJson(s.PricingSnapshotJson);
        var highestMinCharge = openingContract is not null
            ? openingContract.Tariff.HighestMinCharge
            : await SettingsService.HighestMinChargeAsync(db, ct);
        var minChargePerPeriod = openingContract is not null
            ? openingContract.Tariff.MinChargePerPeriod
            : await SettingsService.MinChargePerTariffPeriodAsync(db, ct);

        s.PricingSnapshotJson = SessionPricingContract.FromRows(tariff, schedules, now, highestMinCharge, minChargePerPeriod).ToJson();
    }

    private async Task<LocalSession> RequireAsync(long id, CancellationToken ct)
    {
        var session = await db.Sessions.FindAsync(new object[] { id }, ct);
        return session ?? throw new KeyNotFoundException($"session {id} not found");
    }

    private static int RunningMinutes(LocalSession s, DateTimeOffset upTo)
    {
        // Unlike the transfer path, this rounds down: 12.9 active minutes counts as 12, and
        // negative values become 0.
        var minutes = (int)Math.Floor(SessionMath.ActiveElapsed(s, upTo).TotalMinutes);
        return minutes >= 0 ? minutes : 0;
    }

    private async Task<List<TariffPricing.SittingPeriod>> BuildSittingAsync(LocalSession s, DateTimeOffset upTo, int runningMinutes, CancellationToken ct)
    {
        // Only the period of each source entry is kept; the other data from
        // BuildSittingSourcesAsync is dropped.
        var sources = await BuildSittingSourcesAsync(s, upTo, runningMinutes, ct);
        return sources.Select(x => x.Period).ToList();
    }
}
