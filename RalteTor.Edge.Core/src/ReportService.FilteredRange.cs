/*
 * Builds a filtered revenue report over a range of fiscal business days, and resolves the time
 * window such a report covers. BuildFilteredRangeAsync loads whole tables into memory and packs
 * shared lookups into a DailySummaryScope, whose predicates decide which sessions, orders,
 * transfer parts and payments count. It then spreads session, order and transferred revenue over
 * day buckets from StartDay to EndDay, and adds window totals and a payment breakdown.
 * ResolveWindow turns the filter's From/To into instants aligned to the cutover hour through
 * ToZoneInstant. ResolveTableZone picks a table's display zone name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Raporlama: mali iş gününe göre özetler kurar.
/// </summary>
public sealed partial class ReportService
{
    /// <summary>Seçili iş günü aralığı için süzgeçli raporu kurar (sınırlar dahil).</summary>
    private async Task<RangeReport> BuildFilteredRangeAsync(
        ReportFilter filter, ResolvedWindow window, string kind, CancellationToken ct)
    {
        // Every table is read in full with no database-side filtering, and the scope predicates
        // select rows in memory; ToDictionary throws if two rows share an Id.
        var tables = await _db.Tables.ToListAsync(ct);
        var tableById = tables.ToDictionary(t => t.Id, t => t);
        var categories = await _db.TableCategories.ToListAsync(ct);
        var categoryNames = categories.ToDictionary(c => c.Id, c => c.Name);
        var allOrders = await _db.Orders.Include(o => o.Items).ToListAsync(ct);
        var allSessions = await _db.Sessions.ToListAsync(ct);

        // The staff id sets stay null unless a staff filter is set; paidAttachedBySession keeps
        // only paid, unrefunded orders tied to a session, grouped by session id.
        var scope = new DailySummaryScope
        {
            window = window, service = this, filter = filter, tableById = tableById,
            categoryNames = categoryNames, kind = kind,
            staffSessionIds = filter.HasStaffFilter
                ? await CashierSessionIdsAsync(filter.StaffCredentialId!.Value, ct)
                : null,
            staffOrderIds = filter.HasStaffFilter
                ? await CashierQuickSaleIdsAsync(filter.StaffCredentialId!.Value, ct)
                : null,
            paidAttachedBySession = allOrders
                .Where(o => o.SessionId.HasValue && o.Status == "paid" && o.RefundedAt is null)
                .GroupBy(o => o.SessionId!.Value)
                .ToDictionary(g => g.Key, g => g.ToList()),
            sessionsById = allSessions.ToDictionary(s => s.Id, s => s),
        };

        var hasLocationFilter = filter.HasLocationFilter;
        var nonRevenueKind = kind is "free" or "cancelled" or "refunded";
        // Free, cancelled and refunded kinds carry no revenue, so they start from an empty set.
        var windowBillableSessions = nonRevenueKind
            ? new List<LocalSession>()
            : allSessions.Where(scope.IsBillable).ToList();
        // This lookup is built before the location and staff filters are applied, so it holds
        // every billable session in the window whatever those filters say.
        scope.windowBillableById = windowBillableSessions.ToDictionary(s => s.Id, s => s);
        var billableSessions = windowBillableSessions.Where(scope.AtLocation).Where(scope.ByStaff).ToList();
        // Transfer shares are read only when a location filter is set and the kind carries
        // revenue; otherwise SectionRevenueParts gets an empty share list.
        var transferShares = hasLocationFilter && !nonRevenueKind
            ? TransferShares(scope.sessionsById, await _db.SessionTransfers.ToListAsync(ct))
            : Array.Empty<TransferShare>();
        var sectionParts = SectionRevenueParts(scope.sessionsById, transferShares, scope.paidAttachedBySession, tableById)
            .Where(scope.IsTransferredIntoWindow).ToList();
        // Money carried into a target here from sessions elsewhere is taken off the target.
        var fromOutside = sectionParts.Where(scope.FromOutsideLocation).ToList();
        // Several parts can point at the same target session, so their Net values are summed per
        // target id; the next dictionary does the same for the Orders portion.
        scope.outgoingToOutsideByTarget = fromOutside
            .GroupBy(part => part.TargetSessionId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Net));
        scope.outgoingOrdersToOutsideByTarget = fromOutside
            .GroupBy(part => part.TargetSessionId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Orders));
        // Ürün filtresinde tüketim payları hiç görünmez.
        var consumptionParts = filter.ProductId.HasValue || !hasLocationFilter
            ? new List<SectionRevenuePart>()
            : sectionParts.Where(scope.IsIncomingFromLocation).ToList();

        // Tüketim payları hedefin kapandığı güne göre toplanır: sipariş kısmı ve
        // kalan (süre) kısmı ayrı tutulur.
        var consumptionByPaidDay = consumptionParts
            .GroupBy(scope.TargetDay)
            .ToDictionary(g => g.Key, g => g.Sum(x => Math.Min(x.Orders, x.Net)));
        // Each consumption part is split into an order portion, min(Orders, Net), and a time
        // portion, the remainder: Orders 30 and Net 50 give 30 and 20, while Orders 70 and Net 50
        // give 50 and 0.
        var hoursByPaidDay = consumptionParts
            .GroupBy(scope.TargetDay)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Net - Math.Min(x.Orders, x.Net)));

        var daily = new List<DayBucket>();

        // For free, cancelled and refunded kinds no direct sales are taken, so order revenue and
        // order discounts come out zero.
        var orders = nonRevenueKind
            ? new List<LocalOrder>()
            : allOrders.Where(scope.IsDirectSale).ToList();

        // Each billable session becomes a ledger entry with its day, usage and order amounts and
        // minutes, which feed the buckets and the totals.
        var ledgerSessions = billableSessions
            .Select(scope.ToClosedSession)
            .ToList();

        var directOrders = orders
            .Select(scope.ToDirectOrder)
            .ToList();

        // Oturumlara bağlı sipariş tutarları ve tüketimin sipariş kısmı da
        // sipariş geliri olarak günlere eklenir.
        foreach (var session in ledgerSessions.Where(x => x.OrderAmount > 0))
            directOrders.Add(new DirectOrder(session.Day, session.OrderAmount));
        // The order portion of consumption is booked as order revenue on the target's paid day,
        // alongside session-attached order amounts.
        foreach (var (day, amount) in consumptionByPaidDay.Where(x => x.Value > 0))
            directOrders.Add(new DirectOrder(day, amount));

        // Inclusive of both ends, so every day in the window gets a bucket, with zeros where
        // nothing happened.
        for (var day = window.StartDay; day <= window.EndDay; day = day.AddDays(1))
        {
            var sess = ledgerSessions.Where(s => s.Day == day).ToList();
            // Session revenue for the day is the ledger usage plus the time portion of consumption
            // closed that day; order revenue is summed separately from directOrders.
            var sessionRevenue = sess.Sum(s => s.UsageAmount)
                + hoursByPaidDay.GetValueOrDefault(day);
            var direct = directOrders.Where(o => o.Day == day).Sum(o => o.Total);
            // The label uses the current culture's day.month format, e.g. "05.03".
            daily.Add(new DayBucket(day, day.ToString("dd.MM", CultureInfo.CurrentCulture),
                sess.Count, sessionRevenue, direct, sessionRevenue + direct));
        }

        // Totals are summed from the full lists rather than from the daily buckets.
        var windowSessionRevenue = ledgerSessions.Sum(s => s.UsageAmount)
            + hoursByPaidDay.Values.Sum();
        var windowOrderRevenue = directOrders.Sum(o => o.Total);
        // Discounts come only from billable sessions and direct orders; consumption parts add
        // none.
        var windowDiscount = billableSessions.Sum(s => s.DiscountAmount)
            + orders.Sum(o => o.DiscountAmount);

        // A kind other than "all" counts as a sub-filter just like location, staff or product.
        var hasSubFilter = filter.HasLocationFilter || filter.HasStaffFilter
            || filter.ProductId.HasValue || kind != "all";
        var allPayments = await _db.Payments.ToListAsync(ct);
        List<LocalPayment> taken;
        List<LocalPayment> reversed;
        decimal cashMovementNet;
        if (hasSubFilter)
        {
            // Alt süzgeç seçiliyken tahsilat kırılımı boş kalır.
            taken = new List<LocalPayment>();
            reversed = new List<LocalPayment>();
            cashMovementNet = 0m;
        }
        else
        {
            // Without sub-filters the breakdown takes the window's payments and sets against them
            // the refunds recorded inside the window.
            taken = allPayments.Where(scope.PaymentInWindow).ToList();
            var reversedOrderIds = allOrders
                .Where(o => o.RefundedAt is { } refundedAt && scope.InWindow(refundedAt))
                .Select(o => o.Id).ToHashSet();
            var reversedSessionIds = allSessions
                .Where(scope.RefundedInWindow)
                .Select(s => s.Id).ToHashSet();
            // A positive payment is reversed if its session or its order was refunded in the
            // window; either id matching is enough.
            reversed = allPayments.Where(p => p.Amount > 0 &&
                ((p.SessionId.HasValue && reversedSessionIds.Contains(p.SessionId.Value)) ||
                 (p.OrderId.HasValue && reversedOrderIds.Contains(p.OrderId.Value))))
                .ToList();
            // Only "out" cash movements whose note starts with "change " (ordinal, case-sensitive)
            // and that fall in the window are summed into the change total.
            cashMovementNet = (await _db.CashMovements.ToListAsync(ct))
                .Where(m => m.Type == "out" && m.Note is { } note && note.StartsWith("change ", StringComparison.Ordinal)
                    && scope.InWindow(m.CreatedAt)).Sum(m => m.Amount);
        }
        // The collected, reversed and change figures are grouped by payment method into report
        // lines.
        var lines = CollectionsByMethod(taken, reversed, cashMovementNet)
            .Select(c => new RevenueLineItem(c.Method, c.Net, c.Count, c.Note))
            .ToList();

        // Session count and minutes come from the ledger sessions, which are already narrowed by
        // kind, location and staff.
        return new RangeReport(
            window.StartDay, window.EndDay,
            new PeriodTotals(ledgerSessions.Count, ledgerSessions.Sum(s => s.Minutes),
                windowSessionRevenue, windowOrderRevenue,
                windowSessionRevenue + windowOrderRevenue, windowDiscount),
            lines, daily);
    }

    /// <summary>Rapor süre penceresini çözümleyip mali-gün sınırlarına çevirir.
    /// Hiçbir uç verilmezse içinde bulunulan iş günü kullanılır.
    /// Alt uç verilip üst uç verilmemişse üst uç şimdiki an sayılır; yalnız üst uç
    /// verilmişse alt uç o anın iş gününün başlangıcıdır.</summary>
    private ResolvedWindow ResolveWindow(ReportFilter filter)
    {
        // A null filter behaves like one with no bounds and kind "all".
        filter ??= new ReportFilter(null, null, null, null, null, "all", false, null, null);
        DateTime today;
        DateTimeOffset windowStartTime, windowEndTime;
        if (filter.From is null && filter.To is null)
        {
            // With no bounds the window is the current business day, from its cutover instant to
            // one tick before the next: with cutover 6 that is 06:00 to 05:59:59.9999999 the next
            // morning, and it is flagged as a full day range.
            today = BusinessDay.Of(_clock.GetUtcNow(), _cutoverHour, _zone);
            var dayStart = today.Date;
            windowStartTime = ToZoneInstant(dayStart.AddHours(_cutoverHour));
            var nextDay = today.Date.AddDays(1);
            windowEndTime = ToZoneInstant(nextDay.AddHours(_cutoverHour)).AddTicks(-1);
            return new ResolvedWindow(windowStartTime, windowEndTime, today, today, true);
        }

        // A missing To means now, measured in UTC from the clock.
        var to = filter.To ?? _clock.GetUtcNow();
        if (filter.From is { } from)
        {
            windowStartTime = from;
        }
        else
        {
            // With only To given, the start is the cutover instant of To's business day.
            var d = BusinessDay.Of(to, _cutoverHour, _zone);
            var toDay = d.Date;
            windowStartTime = ToZoneInstant(toDay.AddHours(_cutoverHour));
        }

        // A start later than the end is rejected rather than swapped.
        if (to < windowStartTime)
            throw new InvalidOperationException("Bitiş zamanı başlangıçtan önce olamaz.");

        var startDay = BusinessDay.Of(windowStartTime, _cutoverHour, _zone);
        var endDay = BusinessDay.Of(to, _cutoverHour, _zone);
        // Guards against an end business day before the start day, so the day loop runs at least
        // once.
        if (endDay < startDay) endDay = startDay;
        var startBoundaryDay = startDay.Date;
        DateTimeOffset startBoundary = ToZoneInstant(startBoundaryDay.AddHours(_cutoverHour));
        var endBoundaryDay = endDay.Date.AddDays(1);
        DateTimeOffset endBoundary = ToZoneInstant(endBoundaryDay.AddHours(_cutoverHour)).AddTicks(-1);
        // True only if To was given and both ends sit exactly on cutover boundaries; the returned
        // window keeps the caller's own start and `to`, not the computed boundaries.
        var isFullBidirectionalDayRange = filter.To is not null
            && windowStartTime == startBoundary && to == endBoundary;
        return new ResolvedWindow(windowStartTime, to, startDay, endDay, isFullBidirectionalDayRange);
    }

    /// <summary>Duvar-saati değerini seçili saat diliminde zaman damgasına çevirir;
    /// geçersiz (ileri alınmış) saat bir saat kaydırılır.</summary>
    private DateTimeOffset ToZoneInstant(DateTime wallClock)
    {
        // Unspecified kind makes the zone methods read the value as wall-clock time in _zone.
        var local = DateTime.SpecifyKind(wallClock, DateTimeKind.Unspecified);
        // A wall time inside a skipped hour, such as 02:30 on a spring-forward night, moves one
        // hour later so the zone can give it an offset.
        if (_zone.IsInvalidTime(local)) local = local.AddHours(1);
        return new DateTimeOffset(local, _zone.GetUtcOffset(local));
    }

    private static TimeOnly? ParseClockTime(string? text, string fieldLabel)
    {
        // Blank or whitespace input means the time was left out, not an error.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var trimmed = text.Trim();
        // Exactly "HH:mm" or "H:mm" after trimming: "9:05" and "14:00" parse, while seconds or a
        // one-digit minute do not.
        if (TimeOnly.TryParseExact(trimmed, new[] { "HH:mm", "H:mm" }, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var clock)) return clock;
        throw new InvalidOperationException(
            $"{fieldLabel} geçersiz ('{trimmed}'). Saat SS:dd (ör. 14:00) biçiminde olmalıdır.");
    }

    private static string ResolveTableZone(SnapshotTable? table, IReadOnlyDictionary<long, string> categoryNames)
    {
        // The order of precedence is the table's own category name, then the name looked up by
        // CategoryId, then Zone; all are trimmed, and a missing table gives an empty string.
        if (table is null) return string.Empty;
        if (!string.IsNullOrWhiteSpace(table.CategoryName)) return table.CategoryName.Trim();
        if (table.CategoryId.HasValue && categoryNames.TryGetValue(table.CategoryId.Value, out var name)
            && !string.IsNullOrWhiteSpace(name))
            return name.Trim();
        if (!string.IsNullOrWhiteSpace(table.Zone)) return table.Zone.Trim();
        return string.Empty;
    }
}
