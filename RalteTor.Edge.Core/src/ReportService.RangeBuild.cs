using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Answers the reports the web UI needs from the local database. It reads the
/// <b>business day</b>, never a calendar date.
/// </summary>
public sealed partial class ReportService
{
    /// <summary>
    /// Builds one bucket per business day from start to end inclusive, then window totals,
    /// discounts and takings by method. start and end are expected to be business days, since each
    /// bucket is matched by exact equality on Day.
    /// </summary>
    private async Task<RangeReport> BuildRangeAsync(
        DateTime start,
        DateTime end,
        Func<DateTime, string> label,
        CancellationToken ct)
    {
        // Order revenue here already includes the order share split off each closed session, so
        // table time and orders are not counted twice.
        var (closed, orders) = await LoadLedgerAsync(ct);

        var daily = new List<DayBucket>();
        for (var day = start; day <= end; day = day.AddDays(1))
        {
            var sessions = closed.Where(s => s.Day == day).ToList();
            var sessionRevenue = sessions.Sum(s => s.UsageAmount);
            var orderRevenue = orders.Where(o => o.Day == day).Sum(o => o.Total);
            daily.Add(new DayBucket(day, label(day), sessions.Count, sessionRevenue, orderRevenue,
                sessionRevenue + orderRevenue));
        }

        var windowSessions = closed.Where(s => s.Day >= start && s.Day <= end).ToList();
        var windowSessionRevenue = windowSessions.Sum(s => s.UsageAmount);
        var windowOrderRevenue = orders.Where(o => o.Day >= start && o.Day <= end).Sum(o => o.Total);

        var allSessions = await _db.Sessions.ToListAsync(ct);
        // Discounts use the same filter as the ledger (closed, ended, not refunded, not free) so
        // the discount total matches the sessions counted as revenue.
        var windowDiscount = allSessions.Where(s => s.Status == SessionState.Closed && s.EndedAt != null
            && s.RefundedAt == null && !s.IsFree && Day(s.EndedAt!.Value) >= start
            && Day(s.EndedAt!.Value) <= end).Sum(s => s.DiscountAmount);
        var allOrders = await _db.Orders.ToListAsync(ct);
        // Only walk-in orders add their own discount; a session's orders are covered by that
        // session's discount.
        windowDiscount += allOrders
            .Where(o => o.SessionId == null && o.Status == "paid" && o.RefundedAt == null
                        && Day(o.CreatedAt) >= start
                        && Day(o.CreatedAt) <= end)
            .Sum(o => o.DiscountAmount);

        var payments = await _db.Payments.ToListAsync(ct);
        var taken = payments.Where(p => Day(p.TakenAt) >= start &&
                                        Day(p.TakenAt) <= end).ToList();
        // A refund is reported on the business day it happened, which can fall outside the window
        // the original payment was taken in.
        var reversedSessionIds = allSessions.Where(s => s.RefundedAt != null
            && Day(s.RefundedAt!.Value) >= start
            && Day(s.RefundedAt!.Value) <= end).Select(s => s.Id).ToHashSet();
        var reversedOrderIds = allOrders.Where(o => o.RefundedAt != null
            && Day(o.RefundedAt!.Value) >= start
            && Day(o.RefundedAt!.Value) <= end).Select(o => o.Id).ToHashSet();
        // Only positive payments count as reversed, so a zero or negative payment row never
        // inflates the reversal.
        var reversed = payments.Where(p => p.Amount > 0m
            && ((p.SessionId is { } s && reversedSessionIds.Contains(s)) ||
                (p.OrderId is { } o && reversedOrderIds.Contains(o))))
            .ToList();

        var cashMoves = await _db.CashMovements.ToListAsync(ct);
        // Change is recognised only from cash-out movements whose note starts with "change "
        // (ordinal, case-sensitive); other cash-outs are ignored.
        var changeGiven = cashMoves.Where(m => m.Type == "out"
            && m.Note is { } note && note.StartsWith("change ", StringComparison.Ordinal)
            && Day(m.CreatedAt) >= start
            && Day(m.CreatedAt) <= end)
            .Sum(m => m.Amount);

        var byMethod = CollectionsByMethod(taken, reversed, changeGiven)
            .Select(c => new RevenueLineItem(c.Method, c.Net, c.Count, c.Note))
            .ToList();

        var totals = new PeriodTotals(windowSessions.Count, windowSessions.Sum(s => s.Minutes),
            windowSessionRevenue, windowOrderRevenue, windowSessionRevenue + windowOrderRevenue,
            windowDiscount);

        return new RangeReport(start, end, totals, byMethod, daily);
    }

    /// Closed, paid sessions split into table time and the orders charged to
    /// them, plus paid walk-in orders net of their discount. A session's
    /// orders count on the session's business day.
    private async Task<(List<ClosedSession> Sessions, List<DirectOrder> Orders)> LoadLedgerAsync(CancellationToken ct)
    {
        var allOrders = await _db.Orders.ToListAsync(ct);
        var ordersBySession = allOrders.Where(o => o.SessionId != null && o.Status == "paid" && o.RefundedAt == null)
            .GroupBy(o => o.SessionId!.Value).ToDictionary(g => g.Key, g => g.Sum(o => o.Total));

        var allSessions = await _db.Sessions.ToListAsync(ct);
        var sessions = allSessions.Where(s => s.Status == SessionState.Closed && s.EndedAt != null
            && s.RefundedAt == null && !s.IsFree).ToList();
        var closed = sessions.Select(s =>
        {
            var usage = NetSessionRevenue(s);
            var grossOrders = ordersBySession.GetValueOrDefault(s.Id, 0m);
            // The session's net revenue includes its orders: split them off,
            // capped at that net revenue.
            var orderAmt = Math.Min(grossOrders, usage);
            var chargeAmt = Math.Max(0m, usage - grossOrders);
            var day = Day(s.EndedAt!.Value);
            // Hour of arrival falls back to the start time and uses the machine's local zone, not
            // _zone.
            var hour = (s.ArrivedAt ?? s.StartedAt).ToLocalTime().Hour;
            return new ClosedSession(day, s.TableId, OccupiedMinutes(s), chargeAmt, orderAmt, hour);
        }).ToList();

        var orders = allOrders.Where(o => o.Status == "paid" && o.SessionId == null && o.RefundedAt == null)
            .Select(o => new DirectOrder(Day(o.CreatedAt), Math.Max(0m, o.Total - o.DiscountAmount))).ToList();
        // A session's order share is added on the session's end day, not the day each order was
        // placed.
        foreach (var s in closed.Where(s => s.OrderAmount > 0m))
            orders.Add(new DirectOrder(s.Day, s.OrderAmount));
        return (closed, orders);
    }

    /// Takings per payment method in canonical bucket order, with what was
    /// reversed and, for cash, the change given. Empty buckets are left out
    /// unless they are always shown.
    private static List<MethodCollection> CollectionsByMethod(
        IReadOnlyCollection<LocalPayment> taken,
        IReadOnlyCollection<LocalPayment> reversed,
        decimal changeGiven)
    {
        var takenByMethod = taken
            .GroupBy(p => PaymentBucket(p.Method))
            .ToDictionary(g => g.Key, g => (Amount: g.Sum(p => p.Amount), Count: g.Count()), StringComparer.Ordinal);
        var reversedByMethod = reversed
            .GroupBy(p => PaymentBucket(p.Method))
            .ToDictionary(g => g.Key, g => g.Sum(p => p.Amount), StringComparer.Ordinal);

        var collections = new List<MethodCollection>();
        // Iterating BucketOrder fixes output order and drops any method whose canonical name is
        // not in it.
        foreach (var method in BucketOrder)
        {
            var (amount, count) = takenByMethod.GetValueOrDefault(method);
            var reversedAmount = reversedByMethod.GetValueOrDefault(method);
            var change = method == "cash" ? changeGiven : 0m;
            // A bucket with only a reversal or only change still appears, so refunds and change
            // are never hidden.
            if (count != 0 || amount != 0m || reversedAmount != 0m || change != 0m
                || AlwaysShownBuckets.Contains(method))
            {
                collections.Add(new MethodCollection(method, amount, count, reversedAmount, change));
            }
        }
        return collections;
    }

    /// First business day of a window of <paramref name="days"/> days ending today.
    private DateTime WindowStart(int days) =>
        BusinessDay.Of(DateTimeOffset.Now, _cutoverHour, _zone).AddDays(-Math.Max(0, days - 1));

    private static int OccupiedMinutes(LocalSession session)
    {
        if (session.EndedAt is not { } endedAt) return 0;
        return (int)SessionMath.OccupiedElapsed(session, endedAt).TotalMinutes;
    }

    /// <summary>
    /// Stock level under which a product counts as low: its own minimum,
    /// else the configured floor, else 5.
    /// </summary>
    public static decimal LowStockThreshold(SnapshotProduct product, decimal? configuredFloor = null)
    {
        if (product.MinStock > 0m) return product.MinStock;
        // A floor of zero or below counts as unset, so the result is never zero or negative.
        return configuredFloor is > 0m and var floor ? floor : DefaultLowStockFloor;
    }

    /// <summary>
    /// The venue-wide low-stock floor from the settings meta row, or null
    /// when it is unset or unreadable.
    /// </summary>
    public static async Task<decimal?> LowStockFloorAsync(
        EdgeDbContext db, CancellationToken ct = default)
    {
        var meta = await db.Meta.FindAsync(new object[] { "settings.lowStockThreshold" }, ct);
        // Invariant culture keeps "2.5" readable whatever the machine's locale; any unparsable
        // value yields null.
        return meta?.Value is { } raw
            && decimal.TryParse(raw, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var floor)
            ? floor : null;
    }

    /// A session's revenue after its discount, never below zero; free and
    /// refunded sessions count as zero.
    public static decimal NetSessionRevenue(LocalSession s) =>
        s.IsFree || s.Status == SessionState.Refunded
            ? 0m
            : Math.Max(0m, s.TotalAmount - s.DiscountAmount);

    /// <summary>
    /// Splits each transfer target's net revenue over the sessions whose time
    /// was carried into it, in proportion to each source's gross. Shares are
    /// rounded to cents and capped so they never exceed the net revenue.
    /// </summary>
    public static IReadOnlyList<TransferShare> TransferShares(
        IReadOnlyDictionary<long, LocalSession> sessionsById,
        IReadOnlyCollection<LocalSessionTransfer> transfers)
    {
        if (transfers.Count == 0 || sessionsById.Count == 0)
            return Array.Empty<TransferShare>();

        var incomingByTarget = transfers
            .GroupBy(t => t.ToSessionId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(t => t.Id).ThenBy(t => t.FromSessionId).ToList());
        var outgoingFromIds = transfers.Select(t => t.FromSessionId).ToHashSet();

        // Only final targets, never transferred onward, are processed; intermediate sessions are
        // reached by walking back from the final target of their chain.
        var targetIds = incomingByTarget.Keys.Where(id => !outgoingFromIds.Contains(id)).OrderBy(id => id).ToList();

        var shares = new List<TransferShare>();
        var activePath = new HashSet<long>();

        foreach (var targetId in targetIds)
        {
            var target = sessionsById[targetId];
            var grossBySource = new Dictionary<long, decimal>();
            var sourceOrder = new List<long>();
            // The path starts with the target so a transfer chain looping back to it is not walked
            // again.
            activePath.Clear();
            activePath.Add(targetId);

            WalkIncoming(targetId, null, 1);

            var targetGross = target.TotalAmount;
            // A share is made only when the target would count as revenue; otherwise each source
            // gets zero with its gross kept.
            var countsAsRevenue = target.Status == SessionState.Closed
                           && !target.IsFree
                           && !target.RefundedAt.HasValue
                           && targetGross > 0m;
            var netRevenue = countsAsRevenue ? NetSessionRevenue(target) : 0m;

            var remaining = netRevenue;
            foreach (var source in sourceOrder)
            {
                var grossRaw = grossBySource[source];
                var grossCharged = Math.Round(grossRaw, 2, MidpointRounding.AwayFromZero);
                if (!countsAsRevenue || netRevenue <= 0m)
                {
                    shares.Add(new TransferShare(source, targetId, 0m, grossCharged));
                    continue;
                }

                // Example: target gross 100, net 80; a source with gross 25 gets 25 × 0.8 = 20.
                var shareRaw = Math.Round(grossRaw * (netRevenue / targetGross), 2, MidpointRounding.AwayFromZero);
                // Clamping to what remains keeps rounded shares from summing above the net; later
                // sources absorb any shortfall and may get less.
                var netShare = Math.Clamp(shareRaw, 0m, remaining);
                remaining -= netShare;
                shares.Add(new TransferShare(source, targetId, netShare, grossCharged));
            }

            void WalkIncoming(long cur, decimal? upperBound, double factor)
            {
                if (!incomingByTarget.TryGetValue(cur, out var legs)) return;

                foreach (var leg in legs)
                {
                    var from = leg.FromSessionId;
                    // A leg's minutes are capped by the minutes carried out of the session walked
                    // from, so upstream time cannot exceed what reached the target.
                    var carriedMinutes = upperBound == null
                        ? leg.DurationMinutes
                        : Math.Min(upperBound.Value, leg.DurationMinutes);
                    if (carriedMinutes <= 0) continue;

                    // A source that never received a transfer itself, or one already on the current
                    // path, is a leaf: its charge is scaled by the fraction of time carried forward.
                    bool walk = incomingByTarget.ContainsKey(from) && !activePath.Contains(from);
                    if (!walk)
                    {
                        if (!grossBySource.ContainsKey(from)) sourceOrder.Add(from);
                        grossBySource[from] = grossBySource.GetValueOrDefault(from, 0m)
                                              + (leg.Amount * (decimal)factor);
                        continue;
                    }

                    var sessionDur = sessionsById.TryGetValue(from, out var s)
                        ? OccupiedMinutes(s)
                        : 0;
                    if (sessionDur <= 0) continue;

                    // carriedFactor is the share of this source's occupied time that reached the target;
                    // example, 30 of 60 minutes under factor 1 gives 0.5.
                    var carriedFactor = factor * ((double)carriedMinutes / sessionDur);
                    // A session met again on the current path is booked at its full charge instead
                    // of recursing, which ends the cycle.
                    if (!activePath.Add(from))
                    {
                        if (!grossBySource.ContainsKey(from)) sourceOrder.Add(from);
                        grossBySource[from] = grossBySource.GetValueOrDefault(from, 0m)
                                              + leg.Amount;
                        continue;
                    }
                    WalkIncoming(from, carriedMinutes, carriedFactor);
                    // Removing on return lets the same session be reached again through a
                    // different branch.
                    activePath.Remove(from);
                }
            }
        }

        return shares;
    }
}
