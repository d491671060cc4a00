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
    /// Builds the daily report for one business day, resolved through the configured cutover hour
    /// and time zone, so activity just after midnight but before the cutover counts toward the
    /// previous day.
    /// </summary>
    public async Task<ReportSummary> SummaryAsync(
        DateTime? date,
        CancellationToken ct)
    {
        // An explicit date is taken as the business day without applying the cutover; only the
        // fallback to now goes through BusinessDay.Of.
        var today = date?.Date
            ?? BusinessDay.Of(DateTimeOffset.Now, _cutoverHour, _zone);
        // Every table is loaded in full and filtered in memory, because the business-day check
        // calls BusinessDay.Of, which cannot be translated to SQL. Cost grows with total history,
        // not with one day.
        var payments = await db.Payments.ToListAsync(ct);
        var todays = payments.Where(p => BusinessDay.Of(p.PaidAt, _cutoverHour, _zone) == today).ToList();
        var sessions = await db.Sessions.ToListAsync(ct);
        var orders = await db.Orders.Include(o => o.Items).ToListAsync(ct);
        var products = await db.Products.ToListAsync(ct);
        var pendingOutbox = (await db.Outbox.ToListAsync(ct)).Count(e => e.State == OutboxState.Pending);
        var revenue = todays.Sum(p => p.Amount);
        // Sessions whose ledger is not Closed are excluded, so their paid orders stay out of every
        // figure built from paidOrders. Orders with no session always remain.
        var excludedSessionIds = sessions
            .Where(s => s.LedgerStatus != SessionLedgerStatus.Closed)
            .Select(s => s.Id)
            .ToHashSet();
        var paidOrders = orders
            .Where(o => o.Status == OrderStatus.Paid
                && (o.SessionId is null || !excludedSessionIds.Contains(o.SessionId.Value)))
            .ToList();
        // The top-product window covers the 30 business days before the report day plus the day
        // itself.
        var windowStart = today.AddDays(-30);

        var topProducts = paidOrders.Where(o => o.PaidAt is not null
                && BusinessDay.Of(o.PaidAt!.Value, _cutoverHour, _zone) >= windowStart)
            .SelectMany(o => o.Items)
            .GroupBy(i => new { i.ProductId, i.ProductName })
            .Select(g => new
            {
                g.Key.ProductName,
                Quantity = g.Sum(i => i.Quantity),
                Revenue = g.Sum(i => i.LineTotal)
            })
            .OrderByDescending(x => x.Quantity)
            .ThenByDescending(x => x.Revenue)
            .Take(10)
            .Select(x => new ReportLine(x.ProductName, x.Quantity, x.Revenue))
            .ToList();
        var lowStockFloor = await LowStockFloorAsync(db, ct);
        var lowStock = products
            .Where(p => p.IsActive && p.TrackInventory && p.StockQuantity <= lowStockFloor)
            .OrderBy(p => p.StockQuantity)
            .Select(p => new ReportLine(p.Name, Math.Max(0, (int)p.StockQuantity), p.Price))
            .ToList();

        var couponsById = await db.Coupons.ToDictionaryAsync(c => c.Id, ct);
        var usages = await db.CouponUsages.ToListAsync(ct);
        var couponUsage = usages
            .Where(u => BusinessDay.Of(u.RedeemedAt, _cutoverHour, _zone) == today)
            .GroupBy(u => u.CouponId)
            .Select(g =>
            {
                couponsById.TryGetValue(g.Key, out var c);
                // A coupon missing from the lookup is labelled "#" plus its id rather than
                // dropped.
                return new { Name = c?.Code ?? $"#{g.Key}", Count = g.Count(), Amount = g.Sum(u => u.AmountApplied) };
            })
            .Where(x => x.Count > 0)
            .OrderByDescending(x => x.Amount)
            .Select(x => new ReportLine(x.Name, x.Count, x.Amount))
            .ToList();
        var tariffs = await db.Tariffs.ToDictionaryAsync(t => t.Id, t => t.Name, ct);
        var tables = await db.Tables.ToDictionaryAsync(t => t.Id, t => t.TableType, ct);
        var closedToday = sessions.Where(s =>
                s.ClosedAt is not null
                && BusinessDay.Of(s.ClosedAt.Value, _cutoverHour, _zone) == today)
            .ToList();
        // Only Ended and ForceClosed sessions count toward revenue; other statuses that have
        // ClosedAt set still appear in closedTodaySessionIds.
        var reportableClosedToday = closedToday
            .Where(s => s.Status is SessionStatus.Ended or SessionStatus.ForceClosed)
            .ToList();
        var reportableTodayOrders = paidOrders.Where(o =>
                o.PaidAt is not null
                && BusinessDay.Of(o.PaidAt.Value, _cutoverHour, _zone) == today)
            .ToList();
        // Billed revenue is net session revenue plus the subtotal of standalone orders paid today.
        // Session-linked orders are not added again here.
        var billedRevenue =
            reportableClosedToday.Sum(NetSessionRevenue)
            + reportableTodayOrders.Sum(o => o.SubTotal);
        var discounts =
            reportableClosedToday.Sum(s => s.DiscountAmount)
            + reportableTodayOrders.Sum(o => o.DiscountAmount);
        // This map covers every paid order with a session, whatever day it was paid. A session
        // closed today therefore pulls in its orders from earlier days.
        var ordersBySession = paidOrders
            .Where(o => o.SessionId is not null)
            .GroupBy(o => o.SessionId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(o => o.SubTotal));
        var sessionOrderRevenue = reportableClosedToday.Sum(s => ordersBySession.GetValueOrDefault(s.Id));
        // Session revenue is net session revenue minus that session's orders. Example: net 50 with
        // orders of 18 gives 32 for the session and moves 18 into orderRevenue.
        var sessionRevenue = reportableClosedToday.Sum(s =>
        {
            var total = NetSessionRevenue(s);
            var orderPart = ordersBySession.GetValueOrDefault(s.Id);
            return total - orderPart;
        });
        var orderRevenue = reportableTodayOrders.Sum(o => o.SubTotal) + sessionOrderRevenue;
        var rentals = await db.Rentals.ToListAsync(ct);
        var rentalRevenue = rentals
            .Where(r => r.PaidAt is not null
                && BusinessDay.Of(r.PaidAt.Value, _cutoverHour, _zone) == today
                && r.PaymentStatus == RentalPaymentStatus.Paid)
            .Sum(r => r.TotalAmount);

        var refundedTodaySessionIds = sessions
            .Where(s => s.SyncState == SessionSyncState.Refunded
                && s.RefundedAt is not null
                && BusinessDay.Of(s.RefundedAt.Value, _cutoverHour, _zone) == today)
            .Select(s => s.Id)
            .ToHashSet();
        var refundedTodayOrderIds = orders
            .Where(o => o.SyncState == OrderSyncState.Refunded
                && o.RefundedAt is not null
                && BusinessDay.Of(o.RefundedAt.Value, _cutoverHour, _zone) == today)
            .Select(o => o.Id)
            .ToHashSet();
        var reversedPaymentsToday = payments
            .Where(p => p.ReversedAt is not null
                && BusinessDay.Of(p.ReversedAt.Value, _cutoverHour, _zone) == today)
            .ToList();

        // Sprint E: Actual-Collected aus Bar-Kasse ableiten (Method-Breakdown inkl. CashIn/CashOut).
        var cashMovements = await db.CashMovements.ToListAsync(ct);
        // In adds and Out subtracts. Example: In 100 and Out 30 give a net of 70.
        var cashMovementTodayNet = cashMovements
            .Where(m => BusinessDay.Of(m.RecordedAt, _cutoverHour, _zone) == today)
            .Sum(m => m.Direction == CashMovementDirection.In ? m.Amount : -m.Amount);
        var collectionsByMethod = CollectionsByMethod(todays, reversedPaymentsToday, cashMovementTodayNet);
        var collectedCash = collectionsByMethod
            .Select(c => new ReportLine(LabelMethod(c.Method), (int)Math.Round(c.Amount), c.Amount))
            .ToList();
        // Only methods marked Countable go into the collected total. collectedCash lists every
        // method.
        var collectedByMethod = collectionsByMethod.Where(c => c.Countable)
            .Sum(c => c.Amount);
        var closedTodaySessionIds = closedToday.Select(s => s.Id).ToHashSet();
        var paymentsToday = todays.Where(payment => payment.PaidAt is not null).ToList();
        // Failed is counted as confirmed together with Synced; everything else paid today counts
        // as pending, so Confirmed plus Pending always equals the day's payment total.
        var confirmedPaidToday = paymentsToday.Where(p => p.SyncState is SyncState.Synced or SyncState.Failed).Sum(p => p.Amount);
        var pendingPaidToday = paymentsToday.Sum(p => p.Amount) - confirmedPaidToday;
        var actualCollectedBreakdown = new CollectedBreakdown(
            Confirmed: confirmedPaidToday,
            Pending: pendingPaidToday,
            Reversed: reversedPaymentsToday.Sum(p => p.Amount),
            CashMovementNet: cashMovementTodayNet,
            BucketDirectToday: collectedByMethod);
        var sessionGrossToday = reportableClosedToday.Sum(s => s.GrossAmount);
        var forceClosedToday = closedToday.Where(s => s.Status == SessionStatus.ForceClosed).ToList();

        return new ReportSummary(
            today.ToString("dd.MM.yyyy"),
            revenue,
            discounts,
            todays.Count,
            reportableClosedToday.Count,
            sessions.Count(s => s.Status is SessionStatus.Active or SessionStatus.Paused
                && (s.LedgerStatus != SessionLedgerStatus.Closed || s.ClosedAt is not null)),
            paidOrders.Count,
            pendingOutbox,
            collectedCash,
            topProducts,
            lowStock,
            sessionRevenue,
            orderRevenue,
            rentalRevenue,
            reportableClosedToday
                .GroupBy(s => s.TariffId)
                .Select(g => new RevenueLineItem(tariffs.GetValueOrDefault(g.Key) ?? "?", g.Count(), g.Sum(NetSessionRevenue)))
                .OrderByDescending(x => x.Amount)
                .ToList(),
            reportableClosedToday
                .GroupBy(s => tables.GetValueOrDefault(s.TableId) ?? "?")
                .Select(g => new RevenueLineItem(g.Key, g.Count(), g.Sum(NetSessionRevenue)))
                .OrderByDescending(x => x.Amount)
                .ToList(),
            couponUsage,
            billedRevenue,
            collectedByMethod,
            sessionGrossToday,
            forceClosedToday.Count,
            forceClosedToday.Sum(s => s.SessionTotalAtClose ?? s.GrossAmount),
            actualCollectedBreakdown);
    }

    /// <summary>
    /// A value at exactly midnight is taken as a plain date with no cutover shift; any other time
    /// goes through the business-day rule.
    /// </summary>
    private DateTime TradingDayOf(DateTime input) =>
        input.TimeOfDay == TimeSpan.Zero
            ? input.Date
            : BusinessDay.Of(input, _cutoverHour, _zone);
}
