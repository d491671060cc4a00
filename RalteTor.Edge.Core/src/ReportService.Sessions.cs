using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// «Отчеты» tab: sessions (РАСПЕЧАТКА ДЕНЬ) and quick sales (РАСПЕЧАТКА
/// ТОВАРЫ), read-only over local + read-side snapshot mirror tables.
///
/// Snapshots are mirrored BY ID, so payloads reference raw IDs
/// (tableId / tariffId) — names resolve here at read time. Deleted rows
/// keep their id but simply stop resolving → null.
/// </summary>
public sealed partial class ReportService
{
    public async Task<List<SessionRow>> SessionsAsync(ReportFilter filter, CancellationToken ct)
    {
        // A null filter acts as kind "all" with no location or staff restriction.
        filter ??= new ReportFilter(null, null, null, null, null, "all", false, null, null);
        var kind = ReportKinds.Normalize(filter.Kind);
        var window = ResolveWindow(filter);

        var tableById = (await _db.Tables.ToListAsync(ct)).ToDictionary(t => t.Id);
        var categoryNames = (await _db.TableCategories.ToListAsync(ct))
            .ToDictionary(c => c.Id, c => c.Name);
        // Per-session attribution shares (session transfers), indexed both by
        // source and by target. The transfer table is only read when a
        // location filter is active.
        bool hasLocationFilter = filter.HasLocationFilter;
        var allSessions = await _db.Sessions.ToListAsync(ct);
        var sessionsById = allSessions.ToDictionary(s => s.Id);
        IReadOnlyList<TransferShare> shares = hasLocationFilter
            ? TransferShares(sessionsById, await _db.SessionTransfers.ToListAsync(ct))
            : Array.Empty<TransferShare>();
        var ordersBySession = (await _db.Orders.Include(o => o.Items).ToListAsync(ct))
            .Where(o => o.SessionId != null)
            .GroupBy(o => o.SessionId!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());
        var scope = await SessionScopeAsync(new SessionListScope
        {
            filter = filter,
            tableById = tableById,
            categoryNames = categoryNames,
            hasLocationFilter = hasLocationFilter,
            sessionsById = sessionsById,
            // A source session keeps only its first share even when it has several; the target
            // index keeps every share pointing at it.
            sharesBySource = shares.GroupBy(t => t.SourceSessionId).ToDictionary(g => g.Key, g => g.First()),
            sharesByTarget = shares.GroupBy(t => t.TargetSessionId).ToDictionary(g => g.Key, g => g.ToList()),
            ordersBySession = ordersBySession,
            // Per-section revenue split by origin session: a checked-out order can span several
            // sections.
            partsByOrigin = SectionRevenueParts(sessionsById, shares, ordersBySession, tableById)
                .GroupBy(p => p.OriginSessionId)
                .ToDictionary(g => g.Key, g => g.Aggregate((a, b) => a with
                {
                    IsTransferred = a.IsTransferred || b.IsTransferred,
                    Game = a.Game + b.Game, Orders = a.Orders + b.Orders,
                    Discount = a.Discount + b.Discount, Net = a.Net + b.Net,
                })),
            // Staff lens: one cashier's sessions.
            staffSessionIds = filter.HasStaffFilter
                ? await CashierSessionIdsAsync(filter.StaffCredentialId!.Value, ct)
                : null,
            MatchesWindow = s => InWindow(window, s.EndedAt ?? s.ArrivedAt ?? s.StartedAt),
        }, ct);

        // The kind picks the session states; transferred-out sessions are listed only under a
        // location filter. Newest end comes first.
        return allSessions
            .Where(s => kind switch
            {
                ReportKinds.Cancelled => s.Status == SessionState.Cancelled,
                ReportKinds.Refunded => s.Status == SessionState.Closed && s.RefundedAt.HasValue,
                ReportKinds.Free => s.Status == SessionState.Closed && s.IsFree && !s.RefundedAt.HasValue,
                ReportKinds.Discounted => s.Status == SessionState.Closed && s.DiscountAmount > 0
                    && !s.IsFree && !s.RefundedAt.HasValue,
                _ => s.Status is SessionState.Closed or SessionState.Cancelled
                    || (hasLocationFilter && s.Status == SessionState.Transferred),
            })
            .Where(scope.Includes)
            .OrderByDescending(s => s.EndedAt ?? s.ArrivedAt ?? s.StartedAt)
            .Select(scope.ToRow)
            .ToList();
    }

    /// <summary>The last N closed sessions, newest closed first.</summary>
    public async Task<List<SessionRow>> RecentClosedSessionsAsync(
        int limit, CancellationToken ct)
    {
        var lookups = await SessionScopeAsync(new SessionListScope(), ct);
        // Here order revenue is the plain total per session, with no section split or transfer
        // attribution.
        var scope = new PlainSessionRowScope
        {
            tableById = (await _db.Tables.ToListAsync(ct)).ToDictionary(t => t.Id),
            categoryNames = (await _db.TableCategories.ToListAsync(ct)).ToDictionary(c => c.Id, c => c.Name),
            tariffs = lookups.tariffs,
            methodsBySession = lookups.methodsBySession,
            periodsBySession = lookups.periodsBySession,
            cashiersBySession = lookups.cashiersBySession,
            ordersBySession = (await _db.Orders.ToListAsync(ct))
                .Where(o => o.SessionId != null && o.Status == "paid")
                .GroupBy(o => o.SessionId!.Value)
                .ToDictionary(g => g.Key, g => g.Sum(o => o.Total)),
        };
        var sessions = await _db.Sessions.Where(s => s.Status == SessionState.Closed && s.EndedAt != null).ToListAsync(ct);
        return sessions
            .OrderByDescending(s => s.EndedAt)
            .Take(Math.Clamp(limit, 1, 200))
            .Select(scope.ToRow)
            .ToList();
    }

    /// <summary>Fills the lookups every session row needs: tariff names, payment methods, tariff
    /// periods and the cashier who closed each session.</summary>
    private async Task<SessionListScope> SessionScopeAsync(SessionListScope scope, CancellationToken ct)
    {
        scope.tariffs = (await _db.Tariffs.ToListAsync(ct)).ToDictionary(t => t.Id, t => t.Name);
        // Payment methods are stored locally at close time; a session paid several ways lists
        // each method once, in payment order.
        scope.methodsBySession = (await _db.Payments.ToListAsync(ct))
            .Where(p => p.SessionId != null)
            .GroupBy(p => p.SessionId!.Value)
            .ToDictionary(g => g.Key, g => string.Join('+', g.OrderBy(p => p.Id).Select(p => p.Method).Distinct()));
        scope.periodsBySession = (await _db.SessionTariffPeriods.ToListAsync(ct))
            .GroupBy(p => p.SessionId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<SessionTariffPeriodView>)g.OrderBy(p => p.StartedAt)
                .Select(p => new SessionTariffPeriodView(p.TariffId, p.TariffName, p.StartedAt, p.EndedAt,
                    p.BilledMinutes, p.VariableAmount))
                .ToList());
        // The cashier is the user of the newest session.closed entry, so a re-closed session
        // reports whoever closed it last.
        scope.cashiersBySession = (await _db.ActivityLogs.AsNoTracking()
                .Where(l => l.EntityType == "session" && l.Action == "session.closed" && l.EntityId != null)
                .ToListAsync(ct))
            .GroupBy(l => l.EntityId!.Value)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(l => l.Id).First().UserName ?? "");
        return scope;
    }

    private bool InWindow(ResolvedWindow window, DateTimeOffset moment) =>
        !window.FullBusinessDaysOnly
            ? moment >= window.From && moment <= window.To
            : Day(moment) >= window.StartDay && Day(moment) <= window.EndDay;

    /// <summary>Closed counter sales between two trading days, inclusive;
    /// the bounds are swapped when given in reverse order.</summary>
    public async Task<List<QuickSaleRow>> QuickSalesAsync(DateTime start, DateTime end, CancellationToken ct)
    {
        // Both bounds are cut to trading days first, so times within a day do not narrow the
        // range.
        var from = TradingDayOf(start);
        var to = TradingDayOf(end);
        if (to < from)
            (from, to) = (to, from);

        var source = await LoadQuickSaleSourceAsync(ct);
        // Only closed counter sales are kept, compared by the day of their creation, with both
        // ends inclusive.
        return ToQuickSaleRows(
            source.Orders.Where(o => IsClosedCounterSale(o) && Day(o.CreatedAt) >= from && Day(o.CreatedAt) <= to),
            source);
    }
}
