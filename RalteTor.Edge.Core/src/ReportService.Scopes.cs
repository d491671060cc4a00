/*
 * Provides the filters and row builders that ReportService reports use to pick sessions and orders
 * and turn them into report records. Each nested class is filled field by field with lookup
 * dictionaries and filter settings, and only then are its predicates and projections run over
 * sessions and orders. When a location filter is set, amounts come from section revenue parts or
 * transfer shares instead of the session's own totals, so money moved between tables is counted
 * where it ends up. TransferShareWalker follows chains of transfers backwards to find each
 * source's gross share. DailySummaryScope tests which sessions, orders, payments and refunds fall
 * in the report window and converts them into daily summary entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
namespace RalteTor.Edge.Core;

public sealed partial class ReportService
{
    private sealed partial class SessionListScope
    {
        /// <summary>
        /// Every reference field starts as null! and must be assigned before Includes or ToRow
        /// runs, because neither method checks for null.
        /// </summary>
        public ReportFilter filter = null!;
        public Dictionary<long, SnapshotTable> tableById = null!;
        public Dictionary<long, string> categoryNames = null!;
        public Dictionary<long, string> tariffs = null!;
        public Dictionary<long, string> methodsBySession = null!;
        public Dictionary<long, IReadOnlyList<SessionTariffPeriodView>> periodsBySession = null!;
        public Dictionary<long, LocalSession> sessionsById = null!;
        public Dictionary<long, TransferShare> sharesBySource = null!;
        public Dictionary<long, List<TransferShare>> sharesByTarget = null!;
        public Dictionary<long, List<LocalOrder>> ordersBySession = null!;
        public Dictionary<long, SectionRevenuePart> partsByOrigin = null!;
        public Dictionary<long, string> cashiersBySession = null!;
        /// <summary>
        /// When null, no staff restriction applies; otherwise only session ids in the set pass.
        /// </summary>
        public HashSet<long>? staffSessionIds;
        public bool hasLocationFilter;
        public Func<LocalSession, bool> MatchesWindow = null!;

        /// <summary>
        /// Checks the location against the session's own table first. A transferred-out session
        /// under a location filter is then judged by its target: the target must be closed, allowed
        /// by staff and inside the window, and the source's own window is not checked. Any other
        /// session must pass staff and window checks, then the product filter if one is set.
        /// </summary>
        internal bool Includes(LocalSession s)
        {
            if (!ReportService.MatchesLocation(filter, s.TableId, false, tableById, categoryNames))
                return false;
            // Başka masaya aktarılmış oturum: hedef oturum kapalıysa ve pencereye düşüyorsa listelenir.
            if (hasLocationFilter && s.Status == SessionState.Transferred)
            {
                // Under a product filter, a session that was transferred out is never listed.
                if (filter.ProductId.HasValue)
                    return false;
                if (!sharesBySource.TryGetValue(s.Id, out var share))
                    return false;
                if (!sessionsById.TryGetValue(share.TargetSessionId, out var target))
                    return false;
                if (target.Status != SessionState.Closed)
                    return false;
                if (staffSessionIds != null && !staffSessionIds.Contains(share.TargetSessionId))
                    return false;
                return MatchesWindow(target);
            }
            if (staffSessionIds != null && !staffSessionIds.Contains(s.Id))
                return false;
            if (!MatchesWindow(s))
                return false;
            // A cancelled session counts all its orders, including cancelled ones, so it can still
            // match the product. Other sessions ignore orders with status "cancelled". A session
            // with no orders never matches a product filter.
            if (filter.ProductId is long pid)
            {
                var sOrders = ordersBySession.GetValueOrDefault(s.Id);
                if (sOrders is null)
                    return false;
                return sOrders.Any(o => (s.Status == SessionState.Cancelled || o.Status != "cancelled")
                    && o.Items.Any(i => i.ProductId == pid));
            }
            return true;
        }

        /// <summary>
        /// Builds the row from the session's own totals first. With a location filter, it then
        /// replaces the net amount, and sometimes the other amounts, from one of three sources in
        /// priority order: the revenue part keyed by this session as origin, the outgoing share of
        /// a transferred-out session, or the incoming shares of a closed target session.
        /// </summary>
        internal SessionRow ToRow(LocalSession s)
        {
            var t = tableById.GetValueOrDefault(s.TableId);
            var sOrders = ordersBySession.GetValueOrDefault(s.Id);
            decimal ordersTotal = sOrders is null ? 0m : sOrders.Sum(o => o.Total);
            bool cancelled = s.Status == SessionState.Cancelled;
            bool transferredOut = hasLocationFilter && s.Status == SessionState.Transferred;
            // A cancelled session with no positive total falls back to its orders sum. For
            // example, a total of 0 with orders of 45 gives a total of 45 and a game amount of 0.
            decimal total = cancelled && s.TotalAmount <= 0 ? ordersTotal : s.TotalAmount;
            // The game amount is whatever the total exceeds the orders by, floored at zero. A
            // total of 120 with orders of 45 gives 75.
            decimal game = Math.Max(0m, total - ordersTotal);
            decimal discount = s.DiscountAmount;
            // Keeps the transferred amount between 0 and the game amount, so a recorded 90 against
            // a game amount of 75 shows as 75.
            decimal transferred = Math.Min(game, Math.Max(0m, s.TransferredAmount));
            // Prefers the end time, then the arrival time, then the start time.
            DateTimeOffset endedAt = s.EndedAt ?? s.ArrivedAt ?? s.StartedAt;
            string? cashierName = cashiersBySession.GetValueOrDefault(s.Id);
            decimal? net = null;
            if (hasLocationFilter && partsByOrigin.TryGetValue(s.Id, out var part))
            {
                ordersTotal = part.Orders;
                game = part.Game;
                total = part.Game + part.Orders;
                discount = part.Discount;
                // A transferred part reports its whole game amount as transferred.
                transferred = part.IsTransferred ? part.Game : 0m;
                net = part.Net;
            }
            else if (hasLocationFilter && transferredOut && sharesBySource.TryGetValue(s.Id, out var share))
            {
                net = share.NetShare;
            }
            else if (hasLocationFilter && s.Status == SessionState.Closed && sharesByTarget.TryGetValue(s.Id, out var incoming))
            {
                // A refunded session keeps nothing of its own revenue.
                decimal own = s.RefundedAt.HasValue ? 0m : ReportService.NetSessionRevenue(s);
                // Subtracts what was received from other sessions. For example, own revenue of 200
                // with incoming shares of 50 and 30 gives a net of 120, and the result never drops
                // below zero.
                net = Math.Max(0m, own - incoming.Sum(x => x.NetShare));
            }
            return new SessionRow(
                s.Id,
                t?.Name ?? $"Masa {s.TableId}",
                tariffs.GetValueOrDefault(s.TariffId, $"Tarife {s.TariffId}"),
                s.ArrivedAt ?? s.StartedAt,
                endedAt,
                ReportService.OccupiedMinutes(s),
                total,
                discount,
                s.PaidAmount,
                s.IsFree,
                methodsBySession.GetValueOrDefault(s.Id, ""),
                s.TableId,
                s.RefundedAt,
                periodsBySession.GetValueOrDefault(s.Id),
                s.CustomerId,
                ordersTotal,
                game,
                cashierName,
                ReportService.ResolveTableZone(t, categoryNames),
                cancelled,
                net,
                transferredOut,
                s.FreeReason,
                transferred);
        }
    }

    /// <summary>
    /// Projects a session to a row without any location or transfer adjustments. The orders map
    /// already holds pre-summed totals, and the cancelled flag, net, transferred-out flag and
    /// transferred amount are always fixed at false, null, false and 0.
    /// </summary>
    private sealed class PlainSessionRowScope
    {
        public Dictionary<long, SnapshotTable> tableById = null!;
        public Dictionary<long, decimal> ordersBySession = null!;
        public Dictionary<long, string> cashiersBySession = null!;
        public Dictionary<long, string> tariffs = null!;
        public Dictionary<long, string> methodsBySession = null!;
        public Dictionary<long, IReadOnlyList<SessionTariffPeriodView>> periodsBySession = null!;
        public Dictionary<long, string> categoryNames = null!;

        internal SessionRow ToRow(LocalSession s)
        {
            var t = tableById.GetValueOrDefault(s.TableId);
            decimal ordersTotal = ordersBySession.GetValueOrDefault(s.Id, 0m);
            // A total of 120 with orders of 45 gives a game amount of 75; orders larger than the
            // total give 0.
            decimal game = Math.Max(0m, s.TotalAmount - ordersTotal);
            string? cashierName = cashiersBySession.GetValueOrDefault(s.Id);
            // EndedAt must be set, because .Value throws on a session that has not ended.
            return new SessionRow(
                s.Id,
                t?.Name ?? $"Masa {s.TableId}",
                tariffs.GetValueOrDefault(s.TariffId, $"Tarife {s.TariffId}"),
                s.ArrivedAt ?? s.StartedAt,
                s.EndedAt!.Value,
                ReportService.OccupiedMinutes(s),
                s.TotalAmount,
                s.DiscountAmount,
                s.PaidAmount,
                s.IsFree,
                methodsBySession.GetValueOrDefault(s.Id, ""),
                s.TableId,
                s.RefundedAt,
                periodsBySession.GetValueOrDefault(s.Id),
                s.CustomerId,
                ordersTotal,
                game,
                cashierName,
                ReportService.ResolveTableZone(t, categoryNames),
                false,
                null,
                false,
                s.FreeReason,
                0m);
        }
    }

    /// <summary>
    /// Selects closed counter sales for a report kind, checking the sale kind, staff, window,
    /// location, kind rules and product in that order.
    /// </summary>
    private sealed class CounterSaleFilter
    {
        public ReportService.ResolvedWindow window;
        public ReportService service = null!;
        public HashSet<long>? staffOrderIds;
        public ReportFilter filter = null!;
        public Dictionary<long, SnapshotTable> tableById = null!;
        public Dictionary<long, string> categoryNames = null!;
        public string kind = null!;

        /// <summary>
        /// Without full business days the check is an inclusive timestamp range. With full business
        /// days it compares the business day that service.Day maps the moment to against the start
        /// and end days.
        /// </summary>
        internal bool InWindow(DateTimeOffset moment)
        {
            if (!window.FullBusinessDaysOnly)
                return moment >= window.From && moment <= window.To;
            return service.Day(moment) >= window.StartDay && service.Day(moment) <= window.EndDay;
        }

        internal bool Matches(LocalOrder o)
        {
            if (!ReportService.IsClosedCounterSale(o))
                return false;
            if (staffOrderIds != null && !staffOrderIds.Contains(o.Id))
                return false;
            if (!InWindow(o.CreatedAt))
                return false;
            if (!ReportService.MatchesLocation(filter, o.TableId, true, tableById, categoryNames))
                return false;
            // "discounted" drops refunded or undiscounted sales and "refunded" keeps only refunded
            // ones; any other kind adds no extra condition.
            if (kind == "discounted" && (o.RefundedAt.HasValue || o.DiscountAmount <= 0))
                return false;
            if (kind == "refunded" && !o.RefundedAt.HasValue)
                return false;
            if (filter.ProductId is long pid && !o.Items.Any(i => i.ProductId == pid))
                return false;
            return true;
        }
    }

    /// <summary>
    /// Used in three stages. MatchesSession selects sessions, the caller fills matchedSessionIds
    /// from the sessions that matched, MatchesOrder then keeps only orders of those sessions, and
    /// MatchesProduct compares order items with pid.
    /// </summary>
    private sealed class SessionDetailFilter
    {
        public ReportService.ResolvedWindow window;
        public ReportService service = null!;
        public ReportFilter filter = null!;
        public Dictionary<long, SnapshotTable> tableById = null!;
        public Dictionary<long, string> categoryNames = null!;
        public HashSet<long>? staffSessionIds;
        public string kind = null!;
        public HashSet<long> matchedSessionIds = null!;
        public HashSet<long>? staffOrderIds;
        public long pid;

        internal bool InWindow(DateTimeOffset moment)
        {
            if (!window.FullBusinessDaysOnly)
                return moment >= window.From && moment <= window.To;
            return service.Day(moment) >= window.StartDay && service.Day(moment) <= window.EndDay;
        }

        internal bool MatchesSession(LocalSession s)
        {
            if (!ReportService.MatchesLocation(filter, s.TableId, false, tableById, categoryNames))
                return false;
            if (staffSessionIds != null && !staffSessionIds.Contains(s.Id))
                return false;
            // A cancelled session is dated by its end, arrival or start time. Every other kind
            // needs a closed session with an end time, and the default kind is closed, not
            // refunded and not free.
            return kind switch
            {
                "cancelled" => s.Status == SessionState.Cancelled
                    && InWindow(s.EndedAt ?? s.ArrivedAt ?? s.StartedAt),
                "discounted" => s.Status == SessionState.Closed && s.EndedAt is DateTimeOffset ended
                    && !s.RefundedAt.HasValue && !s.IsFree && s.DiscountAmount > 0 && InWindow(ended),
                "free" => s.Status == SessionState.Closed && s.EndedAt is DateTimeOffset ended
                    && !s.RefundedAt.HasValue && s.IsFree && InWindow(ended),
                "refunded" => s.Status == SessionState.Closed && s.EndedAt is DateTimeOffset ended
                    && s.RefundedAt.HasValue && InWindow(ended),
                _ => s.Status == SessionState.Closed && s.EndedAt is DateTimeOffset ended
                    && !s.RefundedAt.HasValue && !s.IsFree && InWindow(ended),
            };
        }

        internal bool MatchesOrder(LocalOrder o)
        {
            if (o.SessionId is not long sessionId || !matchedSessionIds.Contains(sessionId))
                return false;
            // For "cancelled", every order of a matched session is kept whatever its status.
            // "refunded" keeps paid orders, refunded or not. Other kinds keep only paid orders
            // that were not refunded.
            return kind switch
            {
                "cancelled" => true,
                "refunded" => o.Status == "paid",
                _ => o.Status == "paid" && !o.RefundedAt.HasValue,
            };
        }

        internal bool MatchesProduct(LocalOrderItem i) => i.ProductId == pid;
    }

    /// <summary>Per-source gross of one transfer target, in the order the sources were met.</summary>
    private struct ShareAccumulator
    {
        public Dictionary<long, decimal> grossBySource;
        public List<long> sourceOrder;
    }

    /// <summary>
    /// Holds the lookups for one backward walk. activePath must start empty for each walk and is
    /// left empty again when the walk returns.
    /// </summary>
    private sealed class TransferShareWalker
    {
        public IReadOnlyDictionary<long, LocalSession> sessionsById = null!;
        public HashSet<long> outgoingFromIds = null!;
        public Dictionary<long, List<LocalSessionTransfer>> incomingByTarget = null!;
        public HashSet<long> activePath = null!;

        /// <summary>
        /// A known session is an endpoint unless it is in the Transferred state and also has a
        /// recorded outgoing transfer.
        /// </summary>
        internal bool IsEndpoint(long id)
            => sessionsById.TryGetValue(id, out var s)
                && (s.Status != SessionState.Transferred || !outgoingFromIds.Contains(id));

        // Zincirleme aktarımlar: her kaynağın kendi payı, gelen tutara oranla geriye doğru dağıtılır (en fazla 10 adım).
        internal void Walk(long currentTargetId, decimal? scaledOutgoing, int depth, ref ReportService.ShareAccumulator acc)
        {
            // Stops past depth 10, and also at a session that received nothing.
            if (depth > 10 || !incomingByTarget.TryGetValue(currentTargetId, out var incoming))
                return;
            // Negative transfer amounts count as zero, both here and for each transfer.
            decimal incomingTotal = incoming.Sum(e => Math.Max(0m, e.Amount));
            foreach (var transfer in incoming)
            {
                long fromId = transfer.FromSessionId;
                // Skips a session that is already on the current path, which stops cycles. It is
                // removed after its branch, so it can still appear in sibling branches.
                if (!activePath.Add(fromId))
                    continue;
                decimal amount = Math.Max(0m, transfer.Amount);
                // At the top level, where scaledOutgoing is null, the raw amount is used. Deeper
                // down, the amount passed in is split in proportion. For example, a target that
                // received 60 from A and 40 from B, called with 50, gives A a scaled amount of 30.
                decimal scaled = scaledOutgoing is decimal outgoing
                    ? (incomingTotal > 0 ? outgoing * (amount / incomingTotal) : 0m)
                    : amount;
                var upstream = incomingByTarget.GetValueOrDefault(fromId);
                decimal upstreamTotal = upstream is null ? 0m : upstream.Sum(x => Math.Max(0m, x.Amount));
                // Splits what the source sent into money it earned itself and money it only passed
                // on. Continuing the example, if A had received 20 itself, its own part is 40 and
                // its passed part is 20. With a ratio of 30/60 = 0.5, A is credited 20 and the
                // walk goes on into A's sources with 10.
                decimal ownPart = Math.Max(0m, amount - upstreamTotal);
                decimal passedPart = amount - ownPart;
                decimal ratio = amount > 0 ? scaled / amount : 0m;
                decimal ownScaled = ownPart * ratio;
                decimal passedScaled = passedPart * ratio;
                // The first time a source appears, its position is recorded, so sourceOrder keeps
                // the order of first encounter.
                if (!acc.grossBySource.ContainsKey(fromId))
                {
                    acc.sourceOrder.Add(fromId);
                    acc.grossBySource[fromId] = 0m;
                }
                acc.grossBySource[fromId] += ownScaled;
                // Recurses only while below depth 10 and only into sources that themselves
                // received transfers.
                if (depth < 10 && upstream != null && upstream.Count > 0)
                    Walk(fromId, passedScaled, depth + 1, ref acc);
                activePath.Remove(fromId);
            }
        }
    }

    private sealed class AuditOwnerFilter
    {
        public string entityType = null!;
        public string[] actions = null!;
        public long credentialId;

        /// <summary>
        /// The row with the highest Id in the group decides. A null CredentialId on that row never
        /// equals credentialId.
        /// </summary>
        internal bool LastChangedByCredential(IGrouping<long, (long Id, long EntityId, long? CredentialId)> group)
            => group.OrderByDescending(row => row.Id).First().CredentialId == credentialId;
    }

    private sealed partial class DailySummaryScope
    {
        public ReportService.ResolvedWindow window;
        public ReportService service = null!;
        public ReportFilter filter = null!;
        public Dictionary<long, SnapshotTable> tableById = null!;
        public Dictionary<long, string> categoryNames = null!;
        public string kind = null!;
        public Dictionary<long, List<LocalOrder>> paidAttachedBySession = null!;
        public HashSet<long>? staffSessionIds;
        public Dictionary<long, LocalSession> windowBillableById = null!;
        public Dictionary<long, LocalSession> sessionsById = null!;
        public HashSet<long>? staffOrderIds;
        public Dictionary<long, decimal> outgoingToOutsideByTarget = null!;
        public Dictionary<long, decimal> outgoingOrdersToOutsideByTarget = null!;

        /// <summary>
        /// Uses the same inclusive timestamp or business-day comparison as the other window checks.
        /// </summary>
        internal bool InWindow(DateTimeOffset moment)
        {
            if (!window.FullBusinessDaysOnly)
                return moment >= window.From && moment <= window.To;
            return service.Day(moment) >= window.StartDay && service.Day(moment) <= window.EndDay;
        }

        internal bool MatchesTable(long tableId)
            => ReportService.MatchesLocation(filter, tableId, false, tableById, categoryNames);

        /// <summary>
        /// A billable session is closed, has an end time inside the window, and is neither refunded
        /// nor free. "discounted" also needs a positive discount, and a product filter needs a paid
        /// attached order containing the product.
        /// </summary>
        internal bool IsBillable(LocalSession s)
        {
            if (s.Status != SessionState.Closed || s.EndedAt is not DateTimeOffset ended
                || s.RefundedAt.HasValue || s.IsFree || !InWindow(ended))
                return false;
            if (kind == "discounted" && s.DiscountAmount <= 0)
                return false;
            if (filter.ProductId is long pid)
                return paidAttachedBySession.TryGetValue(s.Id, out var attached)
                    && attached.Any(o => o.Items.Any(i => i.ProductId == pid));
            return true;
        }

        internal bool AtLocation(LocalSession s) => MatchesTable(s.TableId);

        internal bool ByStaff(LocalSession s) => staffSessionIds == null || staffSessionIds.Contains(s.Id);

        /// <summary>
        /// A part counts only if it was transferred into a session that is in the window's billable
        /// set.
        /// </summary>
        internal bool IsTransferredIntoWindow(SectionRevenuePart part)
            => part.IsTransferred && windowBillableById.ContainsKey(part.TargetSessionId);

        internal bool FromOutsideLocation(SectionRevenuePart part)
            => sessionsById.TryGetValue(part.OriginSessionId, out var origin) && !MatchesTable(origin.TableId);

        /// <summary>
        /// A positive part counts when it moved from a session at the filtered location into a
        /// target outside it, and the staff filter, if set, must allow the target. The target must
        /// be in windowBillableById, because the indexer throws for a missing key.
        /// </summary>
        internal bool IsIncomingFromLocation(SectionRevenuePart part)
            => part.Net > 0
                && !MatchesTable(windowBillableById[part.TargetSessionId].TableId)
                && sessionsById.TryGetValue(part.OriginSessionId, out var origin)
                && MatchesTable(origin.TableId)
                && (staffSessionIds == null || staffSessionIds.Contains(part.TargetSessionId));

        /// <summary>
        /// Dates the part by the business day on which its target session ended. The target must be
        /// billable in the window and have an end time.
        /// </summary>
        internal DateTime TargetDay(SectionRevenuePart part)
            => service.Day(windowBillableById[part.TargetSessionId].EndedAt!.Value);

        /// <summary>
        /// Performs the same lookup and date conversion as TargetDay, with the same precondition.
        /// </summary>
        internal DateTime TargetDayOf(SectionRevenuePart part)
            => service.Day(windowBillableById[part.TargetSessionId].EndedAt!.Value);

        /// <summary>
        /// A direct sale is a paid order not attached to a session and not refunded, created inside
        /// the window at a matching location, and then checked against staff, discount and product.
        /// </summary>
        internal bool IsDirectSale(LocalOrder o)
        {
            if (o.SessionId.HasValue || o.Status != "paid")
                return false;
            if (o.RefundedAt.HasValue || !InWindow(o.CreatedAt)
                || !ReportService.MatchesLocation(filter, o.TableId, true, tableById, categoryNames))
                return false;
            if (staffOrderIds != null && !staffOrderIds.Contains(o.Id))
                return false;
            if (kind == "discounted" && o.DiscountAmount <= 0)
                return false;
            if (filter.ProductId is long pid)
                return o.Items.Any(i => i.ProductId == pid);
            return true;
        }

        /// <summary>
        /// Net revenue minus what went to sessions outside the location is kept, and the orders
        /// portion of that is capped at the kept amount. For example, net 200 with outgoing 50
        /// keeps 150. Orders of 80 minus 20 sent out give 60, so the orders part is 60 and the game
        /// part is 90. The hour comes from the local time of arrival, or of the start.
        /// </summary>
        internal ReportService.ClosedSession ToClosedSession(LocalSession s)
        {
            decimal net = ReportService.NetSessionRevenue(s);
            decimal outgoing = outgoingToOutsideByTarget.GetValueOrDefault(s.Id, 0m);
            decimal kept = Math.Max(0m, net - outgoing);
            decimal ordersTotal = (paidAttachedBySession.TryGetValue(s.Id, out var attached) ? attached.Sum(o => o.Total) : 0m)
                - outgoingOrdersToOutsideByTarget.GetValueOrDefault(s.Id, 0m);
            decimal ordersPart = Math.Min(ordersTotal, kept);
            decimal gamePart = Math.Max(0m, kept - ordersPart);
            return new ReportService.ClosedSession(
                service.Day(s.EndedAt!.Value),
                s.TableId,
                ReportService.OccupiedMinutes(s),
                gamePart,
                ordersPart,
                (s.ArrivedAt ?? s.StartedAt).ToLocalTime().Hour);
        }

        /// <summary>
        /// Subtracts the discount from the total and never goes below zero, so a total of 40 with a
        /// discount of 50 gives 0.
        /// </summary>
        internal ReportService.DirectOrder ToDirectOrder(LocalOrder o)
            => new ReportService.DirectOrder(service.Day(o.CreatedAt), Math.Max(0m, o.Total - o.DiscountAmount));

        internal bool PaymentInWindow(LocalPayment p) => InWindow(p.TakenAt);

        /// <summary>
        /// Passes only sessions that have a refund time inside the window.
        /// </summary>
        internal bool RefundedInWindow(LocalSession s)
            => s.RefundedAt is DateTimeOffset refundedAt && InWindow(refundedAt);
    }
}
