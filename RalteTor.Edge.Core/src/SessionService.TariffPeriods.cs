/*
 * Breaks a session's billed time into tariff periods and prices, closes, opens, displays and
 * diagnoses them. Closed period rows are priced from their stored contract snapshot and minutes.
 * The still-running stretch is always measured from the session's StartedAt, which RestartClock
 * moves forward each time a period closes. StampPeriodAsync reads s.StartedAt, so a period must be
 * stamped before RestartClock changes it. The per-period views and the receipt pass through
 * ReconcilePeriodViews so that their amounts add up to a given time total.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

public sealed partial class SessionService
{
    /// <summary>Bir oturumun faturalanan süre kesimlerini, sözleşmeleriyle birlikte sırayla üretir.</summary>
    private async Task<List<SittingSource>> BuildSittingSourcesAsync(
        LocalSession s, DateTimeOffset upTo, int runningMinutes, CancellationToken ct)
    {
        // Ordering by Id keeps the periods in the order they were created, which is the order the
        // pricing sees them.
        var rows = await db.SessionTariffPeriods.Where(p => p.SessionId == s.Id).OrderBy(p => p.Id)
            .ToListAsync(ct);
        var closed = rows.Where(p => p.EndedAt != null).ToList();

        var periods = new List<SittingSource>(closed.Count + 1);
        foreach (var row in closed)
        {
            // Each closed period is priced with its own stored snapshot and tariff, not the
            // session's current contract, so later tariff changes don't reprice past periods.
            var (tariff, schedule) = await ResolveContractAsync(row.PricingSnapshotJson, row.TariffId, ct);
            // A period whose contract can't be resolved is left out of the sitting entirely.
            if (tariff is null)
                continue;
            periods.Add(new SittingSource(
                new TariffPricing.SittingPeriod(
                    tariff, schedule, row.BilledMinutes, Tenant(row.StartedAt), Tenant(row.EndedAt!.Value),
                    PausesWithin(s, row.StartedAt, row.EndedAt!.Value)),
                row.PricingSnapshotJson, row.TariffId, row.StartedAt, row.EndedAt!.Value));
        }

        // The live stretch is added when there are no rows at all or when a row is still open. It
        // runs from s.StartedAt to upTo with the caller's runningMinutes. A session whose rows are
        // all closed gets no live stretch.
        if (rows.Count == 0 || rows.Any(p => p.EndedAt == null))
        {
            var (tariff, schedule) = await ResolvePricingAsync(s, ct);
            if (tariff is not null)
                periods.Add(new SittingSource(
                    new TariffPricing.SittingPeriod(
                        tariff, schedule, runningMinutes, Tenant(s.StartedAt), Tenant(upTo),
                        PausesWithin(s, s.StartedAt, upTo)),
                    s.PricingSnapshotJson, s.TariffId, s.StartedAt, upTo));
        }

        return periods;
    }

    private async Task<decimal> BillSittingAsync(
        LocalSession s, DateTimeOffset upTo, int runningMinutes, CancellationToken ct)
    {
        // An empty period list yields 0 instead of calling CalculateSitting with nothing.
        var periods = await BuildSittingAsync(s, upTo, runningMinutes, ct);
        return periods.Count == 0 ? 0m : TariffPricing.CalculateSitting(periods);
    }

    /// <summary>Oturumun verilen ana dek toplam süre tutarı.</summary>
    private Task<decimal> ComputeAmountAsync(LocalSession s, DateTimeOffset now, CancellationToken ct) =>
        BillSittingAsync(s, now, RunningMinutes(s, now), ct);

    /// <summary>
    /// Henüz açılmamış (taslak) bir oturumun süre tutarı; açık oturumlarla aynı hesapla üretilir.
    /// </summary>
    public Task<decimal> QuoteTimeAmountAsync(
        LocalSession draft, DateTimeOffset at, CancellationToken ct = default) =>
        ComputeAmountAsync(draft, at, ct);

    /// <summary>Açık (henüz kapanmamış) faturalanan kesim satırı.</summary>
    private async Task<LocalSessionTariffPeriod?> FindRunningPeriodAsync(long sessionId, CancellationToken ct) =>
        await db.SessionTariffPeriods.Where(p => p.SessionId == sessionId && p.EndedAt == null)
            .OrderByDescending(p => p.Id).FirstOrDefaultAsync(ct);

    /// <summary>
    /// Oturumun duraklama aralıkları, verilen kesime kırpılmış ve yerel saate çevrilmiş hâlde —
    /// fiyat hesabı bu girdilerle çalışır.
    /// </summary>
    private IReadOnlyList<(DateTime Start, DateTime End)> PausesWithin(
        LocalSession s, DateTimeOffset from, DateTimeOffset to)
    {
        var pauses = new List<(DateTime, DateTime)>();
        foreach (var p in SessionMath.ReadIntervals(s.PausedIntervalsJson))
        {
            // A pause is clipped to the window. For example, a pause from 10:00 to 10:20 with a
            // window of 10:05 to 10:15 becomes 10:05 to 10:15. A pause with no End is still
            // running and extends to the window end.
            var start = p.Start < from ? from : p.Start;
            var end = p.End ?? to;
            if (end > to)
                end = to;
            // This drops pauses that fall wholly outside the window, including one that starts
            // after `to`, since its end is clamped below its start.
            if (end > start)
                pauses.Add((Tenant(start), Tenant(end)));
        }
        return pauses;
    }

    private async Task StampPeriodAsync(LocalSessionTariffPeriod row, LocalSession s,
        DateTimeOffset endedAt, int minutes, CancellationToken ct)
    {
        // The amount is computed from s.StartedAt, before the row's StartedAt is overwritten with
        // that same value. The row therefore ends up covering the session's current clock span.
        row.VariableAmount = await PeriodVariableAmountAsync(s, row, s.StartedAt, endedAt, minutes, ct);
        row.StartedAt = s.StartedAt;
        row.EndedAt = endedAt;
        row.BilledMinutes = minutes;
    }

    /// <summary>
    /// Bir kesimin açılış ücreti hariç değişken bedeli, iki haneye yuvarlanmış.
    /// </summary>
    private async Task<decimal> PeriodVariableAmountAsync(LocalSession s, LocalSessionTariffPeriod row,
        DateTimeOffset from, DateTimeOffset to, int minutes, CancellationToken ct)
    {
        // Zero or negative minutes cost nothing, and the contract is not resolved in that case.
        if (minutes <= 0)
            return 0m;
        var (tariff, schedule) = await ResolveContractAsync(row.PricingSnapshotJson, row.TariffId, ct);
        if (tariff is null)
            return 0m;
        // Rounds to cents with midpoints going up in magnitude, so 12.345 becomes 12.35.
        return Math.Round(
            (decimal)TariffPricing.VariableOnly(tariff, schedule, minutes, Tenant(from), Tenant(to),
                PausesWithin(s, from, to)), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Açık kesimi verilen an ve dakikalarla, tutarıyla birlikte kapatır. Açık kesim yoksa sessizce geçer.
    /// </summary>
    private async Task StampRunningPeriodAsync(LocalSession s, DateTimeOffset endedAt, int minutes, CancellationToken ct)
    {
        // If several rows are open, only the one with the highest Id is stamped.
        var running = await FindRunningPeriodAsync(s.Id, ct);
        if (running is not null)
            await StampPeriodAsync(running, s, endedAt, minutes, ct);
    }

    /// <summary>
    /// Açık kesimi şu anda tutarıyla kapatır. Açık kesim yoksa oturum başlangıcından itibaren bir kesim
    /// oluşturur ve onu kapatır.
    /// </summary>
    private async Task<LocalSessionTariffPeriod> CloseRunningPeriodAsync(LocalSession s, DateTimeOffset now,
        CancellationToken ct)
    {
        var running = await FindRunningPeriodAsync(s.Id, ct);
        if (running is null)
        {
            // With no open row, a row is synthesized from the session's current tariff and
            // snapshot, starting at s.StartedAt. It is added to the context but not saved here.
            running = new LocalSessionTariffPeriod
            {
                SessionId = s.Id,
                TariffId = s.TariffId,
                TariffName = (await db.Tariffs.FindAsync(new object?[] { s.TariffId }, ct))?.Name
                             ?? $"#{s.TariffId}",
                StartedAt = s.StartedAt,
                PlayerCount = s.PlayerCount,
                PricingSnapshotJson = s.PricingSnapshotJson,
                CreatedAt = s.StartedAt
            };
            db.SessionTariffPeriods.Add(running);
        }

        // The minutes come from RunningMinutes at `now`, so the closed row bills exactly what the
        // live stretch would have billed.
        await StampPeriodAsync(running, s, now, RunningMinutes(s, now), ct);
        return running;
    }

    /// <summary>Oturumun güncel tarifiyle yeni bir açık kesim ekler.</summary>
    private void OpenPeriod(LocalSession s, string tariffName, DateTimeOffset now)
    {
        db.SessionTariffPeriods.Add(new LocalSessionTariffPeriod
        {
            SessionId = s.Id,
            TariffId = s.TariffId,
            TariffName = tariffName,
            StartedAt = now,
            PlayerCount = s.PlayerCount,
            PricingSnapshotJson = s.PricingSnapshotJson,
            CreatedAt = now
        });
    }

    /// <summary>
    /// Planlı süreden geçen dakikaları düşer ve oturumun başlangıç zamanını şimdiye alır.
    /// </summary>
    private static void RestartClock(LocalSession s, DateTimeOffset now, int elapsedMinutes)
    {
        // Planned time shrinks by the elapsed minutes and is floored at zero. For example, 60
        // planned with 75 elapsed leaves 0. A null PlannedMinutes stays null.
        if (s.PlannedMinutes is { } planned)
            s.PlannedMinutes = Math.Max(0, planned - elapsedMinutes);
        s.StartedAt = now;
    }

    /// <summary>
    /// Returns null when the session has no period rows, so callers can tell "no breakdown" apart
    /// from an empty one. Reconciliation is applied only when a target amount is given.
    /// </summary>
    private async Task<IReadOnlyList<SessionTariffPeriodView>?> PeriodsViewAsync(LocalSession s,
        DateTimeOffset upTo, decimal? reconcileToTimeAmount, CancellationToken ct)
    {
        var rows = await db.SessionTariffPeriods.Where(p => p.SessionId == s.Id).OrderBy(p => p.Id)
            .ToListAsync(ct);
        if (rows.Count == 0)
            return null;
        var views = await PeriodViewsAsync(s, rows, upTo, ct);
        return reconcileToTimeAmount is { } target ? ReconcilePeriodViews(views, target) : views;
    }

    public async Task<IReadOnlyList<SessionTariffPeriodView>?> PeriodsForReceiptAsync(
        LocalSession session, decimal timeAmount, CancellationToken ct = default)
    {
        var rows = await db.SessionTariffPeriods.Where(p => p.SessionId == session.Id).OrderBy(p => p.Id)
            .ToListAsync(ct);
        if (rows.Count == 0)
            return null;
        // A session that has not ended is viewed up to the clock's current time.
        var views = await PeriodViewsAsync(session, rows, session.EndedAt ?? _clock.GetUtcNow(), ct);
        return ReconcilePeriodViews(views, timeAmount);
    }

    /// <summary>
    /// Oturumun faturalanan açılış ücreti; kesimlerin kayıtlı fiyat sözleşmelerinden hesaplanır.
    /// </summary>
    public async Task<decimal> BilledOpeningFeeAsync(LocalSession session, CancellationToken ct = default)
    {
        // An open session is priced up to now, matching what the diagnostic reports.
        var upTo = session.EndedAt ?? _clock.GetUtcNow();
        var sources = await BuildSittingSourcesAsync(session, upTo, RunningMinutes(session, upTo), ct);
        return BilledOpeningFee(sources);
    }

    private static decimal BilledOpeningFee(IReadOnlyList<SittingSource> sources)
    {
        // With no sources there is no anchor period, so the fee is zero.
        if (sources.Count == 0)
            return 0m;

        var periods = sources.Select(x => x.Period).ToList();
        // The anchor is the period that TariffPricing.AnchorIndex selects. The fee is charged only
        // when that period's contract JSON parses; otherwise it is 0.
        var anchor = sources[TariffPricing.AnchorIndex(periods)];
        return SessionPricingContract.FromJson(anchor.ContractJson) is null
            ? 0m
            : TariffPricing.SittingOpeningFee(periods);
    }

    public async Task<SessionPricingDiagnostic> InspectPricingSnapshotAsync(
        long sessionId, ReportScope scope, CancellationToken ct = default)
    {
        var session = await RequireAsync(sessionId, ct);

        // A restricted scope may inspect only sessions whose table exists and whose table category
        // it allows; anything else throws.
        if (scope.IsRestricted)
        {
            var table = await db.Tables.AsNoTracking().FirstOrDefaultAsync(t => t.Id == session.TableId, ct);
            if (table is null || !scope.Allows(table.CategoryId))
                throw new ReportScopeDeniedException(ReportScopeDeniedException.SectionMessage);
        }

        return await PricingDiagnosticAsync(session, ct);
    }

    private async Task<SessionPricingDiagnostic> PricingDiagnosticAsync(LocalSession session, CancellationToken ct)
    {
        var upTo = session.EndedAt ?? _clock.GetUtcNow();
        var sources = await BuildSittingSourcesAsync(session, upTo, RunningMinutes(session, upTo), ct);
        // With no sources the anchor index is -1, so no period is flagged as the anchor.
        var anchorIndex = sources.Count == 0
            ? -1
            : TariffPricing.AnchorIndex(sources.Select(x => x.Period).ToList());

        var periods = sources
            .Select((source, index) => SessionPricingPeriodDiagnostic.From(
                source.ContractJson,
                source.TariffId,
                source.StartedAt,
                source.EndedAt,
                source.Period.Minutes,
                index == anchorIndex))
            .ToList();

        return new SessionPricingDiagnostic(session.Id, BilledOpeningFee(sources), periods);
    }

    private async Task LogPricingDiagnosticAsync(LocalSession session)
    {
        // Logging is best-effort. It runs without cancellation, and any failure is turned into a
        // warning so the surrounding operation continues.
        if (logger is null)
            return;
        try
        {
            var diagnostic = await PricingDiagnosticAsync(session, CancellationToken.None);
            logger.LogInformation("{PricingDiagnostic}", diagnostic.LogLine);
        }
        catch (Exception ex)
        {
            // Tanı kaydı başarısız olsa da işlem sürer.
            logger.LogWarning(
                ex,
                "Oturum #{SessionId} fiyat tanısı okunamadı; işlem etkilenmedi.",
                session.Id);
        }
    }

    // Kesim görünümleri: kapanmış oturumda kesimin kayıtlı tutarı kullanılır; açık oturumda
    // tutarlar yeniden hesaplanır.
    private async Task<List<SessionTariffPeriodView>> PeriodViewsAsync(
        LocalSession s, IReadOnlyList<LocalSessionTariffPeriod> rows, DateTimeOffset upTo,
        CancellationToken ct)
    {
        // Open and Waiting sessions reprice even closed rows, using current data. Other statuses
        // use the VariableAmount stored when the row was stamped.
        var isOpen = s.Status is SessionState.Open or SessionState.Waiting;
        var views = new List<SessionTariffPeriodView>(rows.Count);
        foreach (var row in rows)
        {
            if (row.EndedAt is { } endedAt)
            {
                var amount = isOpen
                    ? await PeriodVariableAmountAsync(s, row, row.StartedAt, endedAt, row.BilledMinutes, ct)
                    : row.VariableAmount;
                views.Add(new SessionTariffPeriodView(row.TariffId, row.TariffName, row.StartedAt, endedAt, row.BilledMinutes, amount));
            }
            else
            {
                // The open row is shown from s.StartedAt to upTo rather than from its own
                // StartedAt, matching how BuildSittingSourcesAsync prices the live stretch.
                var minutes = RunningMinutes(s, upTo);
                var amount = await PeriodVariableAmountAsync(s, row, s.StartedAt, upTo, minutes, ct);
                views.Add(new SessionTariffPeriodView(row.TariffId, row.TariffName, s.StartedAt, null, minutes, amount));
            }
        }

        return views;
    }

    private static IReadOnlyList<SessionTariffPeriodView> ReconcilePeriodViews(
        List<SessionTariffPeriodView> views, decimal timeAmount)
    {
        // The target is rounded to cents and clamped at zero before the per-period amounts are
        // reconciled to it. The reconciled values replace the amounts index by index.
        var target = Math.Max(0m, Math.Round(timeAmount, 2, MidpointRounding.AwayFromZero));
        var reconciled = SessionBillBreakdown.ReconcileAmounts(views.Select(v => v.Amount).ToList(), target);
        return views.Select((view, i) => view with { Amount = reconciled[i] }).ToList();
    }

    // ---- Oturum okuma ----

    private async Task<IReadOnlyList<SessionTransferView>> TransfersViewAsync(long sessionId, CancellationToken ct)
    {
        // Only transfers into this session are listed. They are ordered by CreatedAt, with Id
        // breaking ties so the order is stable.
        var rows = await db.SessionTransfers.AsNoTracking().Where(t => t.ToSessionId == sessionId).ToListAsync(ct);
        var views = new List<SessionTransferView>(rows.Count);

        foreach (var row in rows.OrderBy(t => t.CreatedAt).ThenBy(t => t.Id))
            views.Add(new(row.FromTableName, row.TariffName, row.DurationMinutes, row.Amount, row.CreatedAt));

        return views;
    }

    private async Task<ReceivableView> ReceivableViewAsync(LocalSession session, CancellationToken ct)
    {
        // Requires a session with a customer; a null CustomerId throws here.
        var customerId = session.CustomerId!.Value;
        var customer = await db.Customers.FindAsync(new object?[] { customerId }, ct);
        var customerName = customer?.Name ?? $"Silinmiş müşteri (#{customerId})";
        var tableName = await TableLabelAsync(session.TableId, ct);
        // Each figure is rounded to cents and floored at zero. For example, total 100, discount 10
        // and paid 95 give billed 90, settled 95 and remaining 0, not -5.
        var billedAmount = Math.Max(0m, Math.Round(session.TotalAmount - session.DiscountAmount, 2, MidpointRounding.AwayFromZero));
        var settled = Math.Max(0m, Math.Round(session.PaidAmount, 2, MidpointRounding.AwayFromZero));
        var remaining = Math.Max(0m, Math.Round(billedAmount - settled, 2, MidpointRounding.AwayFromZero));

        // The date is the end time for a finished session and the start time otherwise.
        return new ReceivableView(
            session.Id,
            session.LocalUuid,
            customerId,
            customerName,
            tableName,
            session.EndedAt ?? session.StartedAt,
            billedAmount,
            settled,
            remaining,
            "session",
            0,
            null);
    }

}
