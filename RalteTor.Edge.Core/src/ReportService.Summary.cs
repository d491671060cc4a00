/*
 * Builds the daily report summary for one business day by loading whole tables from the database
 * context and reducing them in memory. The day comes from the caller's date or, when none is
 * given, from the clock through BusinessDay.Of with the cutover hour and zone. Each per-day filter
 * compares Day(...) of a timestamp with that day. Paid orders, closed sessions, payments, refunds,
 * coupon usages, rentals and cash movements become revenue splits, collection lines and a
 * collected breakdown, which are passed positionally into a ReportSummary.
 */
namespace RalteTor.Edge.Core;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Data;
using RalteTor.Edge.Sync;
using System.Collections.Concurrent;
using System.Linq.Expressions;

public sealed partial class ReportService
{

    /// <summary>
    /// Queries run one after another on the single _db context, and each awaited call receives ct,
    /// so cancellation stops the method before any summary is built.
    /// </summary>
    public async Task<ReportSummary> SummaryAsync(
        DateTime? date,
        CancellationToken ct)
    {
        // A supplied date is cut to midnight, so 14:30 on some day yields that day; without one,
        // the business day comes from the current UTC time.
        var today = date?.Date
            ?? BusinessDay.Of(_clock.GetUtcNow(), _cutoverHour, _zone);
        // All payments are kept, not only today's, because reversedPaymentsToday scans the full
        // list for payments taken on earlier days.
        var payments = await _db.Payments.ToListAsync(ct);
        var todays = payments.Where(p => Day(p.TakenAt) == today).ToList();
        var sessions = await _db.Sessions.ToListAsync(ct);
        var orders = await _db.Orders.Include(o => o.Items).ToListAsync(ct);
        var products = await _db.Products.ToListAsync(ct);
        // Pending means neither synced nor skipped; every outbox row is loaded before counting.
        var pendingOutbox = (await _db.Outbox.ToListAsync(ct)).Count(e => e.SyncedAt == null && e.SkippedAt == null);
        var revenue = todays.Sum(p => p.Amount);
        // Sessions that are not closed are excluded, so their paid orders stay out of every
        // figure built from paidOrders. Orders with no session always remain.
        var excludedSessionIds = sessions
            .Where(s => s.Status is not (SessionState.Closed or SessionState.ForceClosed))
            .Select(s => s.Id)
            .ToHashSet();
        // Status must equal "paid" exactly (ordinal comparison) and carry no refund time, so
        // refunded orders leave every paidOrders figure and come back only through
        // refundedTodayOrderIds.
        var paidOrders = orders
            .Where(o => o.Status == "paid" && o.RefundedAt is null
                && (o.SessionId is null || !excludedSessionIds.Contains(o.SessionId.Value)))
            .ToList();
        // The top-products window spans 31 days inclusive: today minus 30 through today.
        var windowStart = today.AddDays(-30);

        // Items are grouped by product id and name together, so one product under two names gives
        // two lines; ranking is by quantity, ties by revenue, top 10.
        var topProducts = paidOrders.Where(o => Day(o.CreatedAt) >= windowStart && Day(o.CreatedAt) <= today)
            .SelectMany(o => o.Items)
            .GroupBy(i => new { i.ProductId, i.Name })
            .Select(g => new
            {
                g.Key.Name,
                Quantity = g.Sum(i => i.Quantity),
                Revenue = g.Sum(i => i.Quantity * i.UnitPrice)
            })
            .OrderByDescending(x => x.Quantity)
            .ThenByDescending(x => x.Revenue)
            .Take(10)
            .Select(x => new ReportLine(x.Name, $"{x.Quantity} adet · {x.Revenue:N2} ₺"))
            .ToList();
        // The floor is read once and passed to LowStockThreshold for each active, stock-tracked
        // product; stock is printed with up to two decimals, lowest first.
        var lowStockFloor = await LowStockFloorAsync(_db, ct);
        var lowStock = products
            .Where(p => p.IsActive && p.TracksStock && p.Stock <= LowStockThreshold(p, lowStockFloor))
            .OrderBy(p => p.Stock)
            .Select(p => new ReportLine(p.Name, $"{p.Stock:0.##} {p.Unit}"))
            .ToList();

        var couponsById = await _db.Coupons.ToDictionaryAsync(c => c.Id, ct);
        var usages = await _db.CouponUsages.ToListAsync(ct);
        var couponUsage = usages
            .Where(u => Day(u.CreatedAt) == today)
            .GroupBy(u => u.CouponId)
            .Select(g =>
            {
                // Without a matching coupon, c stays null and the line is labelled by id, e.g.
                // #42.
                couponsById.TryGetValue(g.Key, out var c);
                return new { Name = c?.Code ?? $"#{g.Key}", Count = g.Count(), Amount = g.Sum(u => u.DiscountAmount) };
            })
            .Where(x => x.Count > 0)
            .OrderByDescending(x => x.Amount)
            .Select(x => new ReportLine(x.Name, $"{x.Count} kez · {x.Amount:N2} ₺"))
            .ToList();
        var tariffs = await _db.Tariffs.ToDictionaryAsync(t => t.Id, t => t.Name, ct);
        var tables = await _db.Tables.ToDictionaryAsync(t => t.Id, t => t.Type, ct);
        // Any session whose end time falls on today is included here, whatever its status; free
        // sessions are taken from this list later.
        var closedToday = sessions.Where(s =>
                s.EndedAt is not null
                && Day(s.EndedAt.Value) == today)
            .ToList();
        // Only closed and force-closed sessions count toward revenue; free and refunded ones are
        // counted apart.
        var reportableClosedToday = closedToday
            .Where(s => s.Status is SessionState.Closed or SessionState.ForceClosed && !s.IsFree && s.RefundedAt is null)
            .ToList();
        // Only sessionless orders created today; their net is total minus discount floored at
        // zero, so total 50 with discount 60 gives 0.
        var reportableTodayOrders = paidOrders.Where(o => o.SessionId is null && Day(o.CreatedAt) == today)
            .ToList();
        // Billed revenue is net session revenue plus the net of standalone orders paid today.
        // Session-linked orders are not added again here.
        var billedRevenue =
            reportableClosedToday.Sum(NetSessionRevenue)
            + reportableTodayOrders.Sum(o => Math.Max(0m, o.Total - o.DiscountAmount));
        var discounts =
            reportableClosedToday.Sum(s => s.DiscountAmount)
            + reportableTodayOrders.Sum(o => o.DiscountAmount);
        // Gross order totals per session over paid orders of any day, with no order discounts
        // subtracted.
        var ordersBySession = paidOrders
            .Where(o => o.SessionId is not null)
            .GroupBy(o => o.SessionId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(o => o.Total));
        // Each session's order share is capped at its net revenue: net 100 with orders 130 gives
        // 100.
        var sessionOrderRevenue = reportableClosedToday.Sum(s => Math.Min(ordersBySession.GetValueOrDefault(s.Id), NetSessionRevenue(s)));
        // The session part is the remainder, so net 100 with orders 30 gives 70; with the capped
        // share it adds back to each session's net whenever order totals are non-negative.
        var sessionRevenue = reportableClosedToday.Sum(s =>
        {
            var total = NetSessionRevenue(s);
            var orderPart = ordersBySession.GetValueOrDefault(s.Id);
            return Math.Max(0m, total - orderPart);
        });
        // Standalone net plus the in-session order share, so sessionRevenue plus orderRevenue
        // equals billedRevenue.
        var orderRevenue = reportableTodayOrders.Sum(o => Math.Max(0m, o.Total - o.DiscountAmount)) + sessionOrderRevenue;
        var rentals = await _db.Rentals.ToListAsync(ct);
        // A paid rental counts on its return day, or on its rental day while not returned, and
        // includes its extra fee.
        var rentalRevenue = rentals
            .Where(r => r.IsPaid
                && Day(r.ReturnedAt ?? r.RentedAt) == today)
            .Sum(r => r.Amount + r.ExtraFee);

        // A refund is reported on the business day it happened: positive payments of sessions and
        // orders refunded today.
        var refundedTodaySessionIds = sessions
            .Where(s => s.RefundedAt is not null
                && Day(s.RefundedAt.Value) == today)
            .Select(s => s.Id)
            .ToHashSet();
        // Reads all orders rather than paidOrders, since refunded orders were removed from
        // paidOrders.
        var refundedTodayOrderIds = orders
            .Where(o => o.RefundedAt is not null
                && Day(o.RefundedAt.Value) == today)
            .Select(o => o.Id)
            .ToHashSet();
        // Only positive payments are reversed, from any day; a payment linked to both a refunded
        // session and a refunded order is counted once.
        var reversedPaymentsToday = payments
            .Where(p => p.Amount > 0m
                && ((p.SessionId is { } sid && refundedTodaySessionIds.Contains(sid))
                    || (p.OrderId is { } oid && refundedTodayOrderIds.Contains(oid))))
            .ToList();

        // Change given is read from the drawer's cash-out movements noted "change ".
        var cashMovements = await _db.CashMovements.ToListAsync(ct);
        // The prefix match is ordinal, case-sensitive and includes the trailing space.
        var changeGivenToday = cashMovements
            .Where(m => m.Type == "out" && m.Note is { } note && note.StartsWith("change ", StringComparison.Ordinal)
                && Day(m.CreatedAt) == today)
            .Sum(m => m.Amount);
        var collectionsByMethod = CollectionsByMethod(todays, reversedPaymentsToday, changeGivenToday);
        var methodLines = collectionsByMethod
            .Select(c => new ReportLine(c.Method, c.Text))
            .ToList();
        // Only collected methods go into the collected total. methodLines lists every method.
        var collectedTotal = collectionsByMethod.Where(c => c.IsCollected)
            .Sum(c => c.Net);
        // fromEarlier covers today's payments for sessions that ended on an earlier day; payments
        // with no session or for open sessions stay in FromTodaySessions.
        var closedTodaySessionIds = closedToday.Select(s => s.Id).ToHashSet();
        // Money taken today for a session that closed on an earlier day settles an old bill.
        var fromEarlier = todays.Where(p => p.SessionId is { } sid && !closedTodaySessionIds.Contains(sid)
            && sessions.Any(s => s.Id == sid && s.EndedAt is { } ended && Day(ended) < today)).Sum(p => p.Amount);
        // Refunds sums the reversed payments' positive amounts; Total is the collected-method net,
        // not a sum of the other fields.
        var actualCollectedBreakdown = new CollectedBreakdown(
            FromTodaySessions: revenue - fromEarlier,
            FromEarlier: fromEarlier,
            Refunds: reversedPaymentsToday.Sum(p => p.Amount),
            ChangeGiven: changeGivenToday,
            Total: collectedTotal);
        // Floored per session, so overpayment on one session cannot offset another: net 100 paid
        // 60 gives 40, net 50 paid 70 gives 0.
        var receivableToday = reportableClosedToday.Sum(s => Math.Max(0m, NetSessionRevenue(s) - s.PaidAmount));
        // Free sessions count only with status Closed, not ForceClosed.
        var freeToday = closedToday.Where(s => s.Status == SessionState.Closed && s.IsFree).ToList();

        // Arguments are positional and must follow ReportSummary's constructor order; the date
        // prints as day.month.year, the active count spans all days, and missing tariff or table
        // names appear as "?".
        return new ReportSummary(
            today.ToString("dd.MM.yyyy"),
            revenue,
            discounts,
            todays.Count,
            reportableClosedToday.Count,
            sessions.Count(s => s.Status is SessionState.Active or SessionState.Paused),
            paidOrders.Count,
            pendingOutbox,
            methodLines,
            topProducts,
            lowStock,
            sessionRevenue,
            orderRevenue,
            rentalRevenue,
            reportableClosedToday
                .GroupBy(s => s.TariffId)
                .Select(g => new RevenueLineItem(tariffs.GetValueOrDefault(g.Key) ?? "?", g.Sum(NetSessionRevenue), g.Count()))
                .OrderByDescending(x => x.Amount)
                .ToList(),
            reportableClosedToday
                .GroupBy(s => tables.GetValueOrDefault(s.TableId) ?? "?")
                .Select(g => new RevenueLineItem(g.Key, g.Sum(NetSessionRevenue), g.Count()))
                .OrderByDescending(x => x.Amount)
                .ToList(),
            couponUsage,
            billedRevenue,
            collectedTotal,
            receivableToday,
            freeToday.Count,
            freeToday.Sum(s => s.FreeAmount),
            actualCollectedBreakdown);
    }

    /// <summary>
    /// A timestamp at exactly 00:00 returns its own date without the cutover; any other time, e.g.
    /// 00:01, is resolved by BusinessDay.Of.
    /// </summary>
    private DateTime TradingDayOf(DateTime input) =>
        input.TimeOfDay == TimeSpan.Zero
            ? input.Date
            : BusinessDay.Of(input, _cutoverHour, _zone);
}
