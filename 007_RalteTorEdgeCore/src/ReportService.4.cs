using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Data;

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

        var tableById = (await _db.Tables.ToListAsync(ct)).ToDictionary(t => t.TableId);
        var categoryNames = (await _db.TableCategories.ToListAsync(ct))
            .ToDictionary(c => c.CategoryId, c => c.Name);
        var tariffs = (await _db.Tariffs.ToListAsync(ct)).ToDictionary(t => t.TariffId, t => t.Name);

        // Payment methods are stored locally at close time, so this table is
        // the home of each session's payment method.
        var methodsBySession = (await _db.Payments.ToListAsync(ct))
            .Where(p => p.SessionId != null)
            .GroupBy(p => p.SessionId!.Value)
            .ToDictionary(g => g.Key, g => PrimaryMethod(g.Select(p => p.PaymentMethod)));

        // tariff-hour ledger rows: per-session breakdown of how the hours
        // were split across price periods.
        var periodsBySession = (await _db.SessionTariffPeriods.ToListAsync(ct))
            .GroupBy(p => p.SessionId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<SessionTariffPeriodView>)g.Select(p => new SessionTariffPeriodView(
                    p.PeriodIndex, p.TariffNameSnapshot, p.HoursNetCharged, p.PriceHourSnapshot,
                    p.ChargedAmount, p.IsPeriodZero, p.SegmentStartUtc, p.SegmentEndUtc))
                .ToList());

        // Per-session attribution shares (session transfers), indexed both by
        // source and by target. The transfer table is only read when a
        // location filter is active.
        bool hasLocationFilter = filter.HasLocationFilter;
        var allSessions = await _db.Sessions.ToListAsync(ct);
        var sessionsById = allSessions.ToDictionary(s => s.SessionId);

        // Without a location filter there are no shares, so section revenue falls back to each
        // session's own orders only.
        IReadOnlyList<TransferShare> shares = hasLocationFilter
            ? TransferShares(sessionsById, await _db.SessionTransfers.ToListAsync(ct))
            : Array.Empty<TransferShare>();
        // A source session keeps only its first share even when it has several; the target index
        // keeps every share pointing at it.
        var sharesBySource = shares
            .GroupBy(t => t.SourceSessionId)
            .ToDictionary(g => g.Key, g => g.First());
        var sharesByTarget = shares
            .GroupBy(t => t.TargetSessionId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var ordersBySession = (await _db.Orders.Include(o => o.Items).ToListAsync(ct))
            .Where(o => o.OriginSessionId != null)
            .GroupBy(o => o.OriginSessionId!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Per-section revenue split across visiting zones, by origin id: a
        // checkouted order can span several sections.
        var partsByOrigin = SectionRevenueParts(sessionsById, shares, ordersBySession, tableById)
            .GroupBy(p => p.OriginId)
            .ToDictionary(g => g.Key, g => g.Aggregate((a, b) => new SectionRevenuePart(
                g.Key,
                a.Zones.Concat(b.Zones).Distinct().ToList(),
                a.Rooms.Concat(b.Rooms).ToHashSet(),
                a.Floors.Concat(b.Floors).ToHashSet(),
                a.Amount + b.Amount)));

        // The cashier is the actor of the newest SESSION_CLOSED entry, so a re-closed session
        // reports whoever closed it last.
        var cashiersBySession = (await _db.ActivityLogs.ToListAsync(ct))
            .Where(l => l.Kind == "SESSION_CLOSED" && l.SessionId != null)
            .GroupBy(l => l.SessionId!.Value)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(l => l.CreatedAt).First().ActorDisplayNameSnapshot);

        // Staff lens «Смены и зарплата»: one cashier's CLOSED sessions.
        var staffSessionIds = filter.HasStaffFilter
            ? await CashierSessionIdsAsync(filter.StaffCredentialId!.Value, ct)
            : null;

        // Rows are restricted to sessions started in the window and not flagged as test; with a
        // location filter the entry room or floor must match, otherwise every session passes
        // unless the kind normalizes to None. Newest start comes first.
        return allSessions
            .Where(s => window.Contains(s.StartedAt))
            .Where(s => s.IsTestSession != 1)
            .Where(s => hasLocationFilter
                ? (s.EntryLocation == "room"
                    ? filter.RoomIds!.Contains(s.EntryRoomId ?? -1)
                    : s.EntryFloorId != null && filter.FloorIds!.Contains(s.EntryFloorId.Value))
                : kind != ReportKinds.None)
            .Where(s => staffSessionIds == null || staffSessionIds.Contains(s.SessionId))
            .OrderByDescending(s => s.StartedAt)
            .Select(s => new
            {
                Session = s,
                // Section revenue split: attributed orders ∪ the session's
                // own order.
                Section = SectionRevenue(s.SessionId, s.OrderId, PartsContext(partsByOrigin, ordersBySession, tableById, sharesBySource, sharesByTarget)),
                AllSections = methodsBySession.TryGetValue(s.SessionId, out var m) && m == "ALL",
            })
            .Select(x => new SessionRow(
                Id: x.Session.SessionId,
                TradingDay: TradingDayOf(x.Session.StartedAt),
                OpenedAt: x.Session.StartedAt,
                ClosedAt: x.Session.MoneyClosedAt,
                TableNumber: x.Session.TableNumber
                    ?? tableById.GetValueOrDefault(x.Session.EntryTableId ?? -1)?.TableNumber ?? 0,
                CategoryName: categoryNames.GetValueOrDefault(x.Session.TableCategoryId ?? -1),
                TariffName: tariffs.GetValueOrDefault(x.Session.TariffIdAtStart ?? -1),
                NetHours: x.Session.HoursNetCharged * x.Session.HourCalculationMultiplier,
                NetHourPrice: x.Session.PriceHourAtCheckout,
                TableAmount: (x.Session.CheckoutTotalAmountKzt ?? 0)
                    - (x.Section.SectionLocalCharge + x.Section.Revenue.Hookah + x.Section.Revenue.Catering),
                DiscountPrice: x.Session.DiscountAmountKzt,
                HookahSale: 0m,
                HookahCollected: 0m,
                OrderSale: x.Section.Revenue.Hookah + x.Section.Revenue.Catering,
                OrderCollected: x.Section.Revenue.Hookah + x.Section.Revenue.Catering,
                TotalSale: x.Session.CheckoutTotalAmountKzt ?? 0,
                TotalCollected: x.AllSections
                    ? (x.Session.CheckoutTotalAmountKzt ?? 0)
                    : (x.Session.CheckoutTotalAmountKzt ?? 0)
                        - (x.Section.SectionLocalCharge + x.Section.Revenue.Hookah + x.Section.Revenue.Catering)
                        + x.Section.Collected.Hookah + x.Section.Collected.Catering,
                Method: ReportKinds.CanonicalPaymentMethod(methodsBySession.TryGetValue(x.Session.SessionId, out var pm) ? pm : null),
                // With 'ALL' the primary-session payments cover the full
                // checkout, so this equals the TOTAL column.
                CollectedAll: x.AllSections,
                Persons: x.Session.PartyDepth + 1,
                CreatedByClient: x.Session.CreatedByClient,
                EntryLocation: x.Session.EntryLocation,
                EntryFloor: x.Session.EntryFloorId,
                PeriodZero: periodsBySession.GetValueOrDefault(x.Session.SessionId)
                    ?.Where(p => p.IsPeriodZero).Sum(p => p.ChargedAmount),
                Revenue: x.Section.Revenue,
                Cashier: cashiersBySession.GetValueOrDefault(x.Session.SessionId),
                TransferredFrom: x.Session.ParentSessionId,
                FiscalLinkText: x.Session.FiscalLinkText
            ))
            .ToList();
    }

    /// <summary>The last N money-closed sessions, newest closed first.</summary>
    public async Task<List<SessionRow>> RecentClosedSessionsAsync(
        int limit, CancellationToken ct)
    {
        var tableById = (await _db.Tables.ToListAsync(ct)).ToDictionary(t => t.TableId);
        var categoryNames = (await _db.TableCategories.ToListAsync(ct))
            .ToDictionary(c => c.CategoryId, c => c.Name);
        var tariffs = (await _db.Tariffs.ToListAsync(ct)).ToDictionary(t => t.TariffId, t => t.Name);
        var methodsBySession = (await _db.Payments.ToListAsync(ct))
            .Where(p => p.SessionId != null)
            .GroupBy(p => p.SessionId!.Value)
            .ToDictionary(g => g.Key, g => PrimaryMethod(g.Select(p => p.PaymentMethod)));
        var periodsBySession = (await _db.SessionTariffPeriods.ToListAsync(ct))
            .GroupBy(p => p.SessionId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<SessionTariffPeriodView>)g.Select(p => new SessionTariffPeriodView(
                    p.PeriodIndex, p.TariffNameSnapshot, p.HoursNetCharged, p.PriceHourSnapshot,
                    p.ChargedAmount, p.IsPeriodZero, p.SegmentStartUtc, p.SegmentEndUtc))
                .ToList());
        // Here order revenue is the plain total per origin session, with no section split or
        // transfer attribution, so these rows carry Revenue null.
        var ordersBySession = (await _db.Orders.ToListAsync(ct))
            .Where(o => o.OriginSessionId != null)
            .GroupBy(o => o.OriginSessionId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(OrderRevenue.TotalKzt));
        var cashiersBySession = (await _db.ActivityLogs.ToListAsync(ct))
            .Where(l => l.Kind == "SESSION_CLOSED" && l.SessionId != null)
            .GroupBy(l => l.SessionId!.Value)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(l => l.CreatedAt).First().ActorDisplayNameSnapshot);
        var sessions = await _db.Sessions.ToListAsync(ct);
        return sessions
            .Where(s => s.MoneyClosedAt != null)
            .OrderByDescending(s => s.MoneyClosedAt)
            .Take(Shared.RecentClosedPermission.ClampLimit(limit))
            .Select(s => new SessionRow(
                Id: s.SessionId,
                TradingDay: TradingDayOf(s.StartedAt),
                OpenedAt: s.StartedAt,
                ClosedAt: s.MoneyClosedAt,
                TableNumber: s.TableNumber
                    ?? tableById.GetValueOrDefault(s.EntryTableId ?? -1)?.TableNumber ?? 0,
                CategoryName: categoryNames.GetValueOrDefault(s.TableCategoryId ?? -1),
                TariffName: tariffs.GetValueOrDefault(s.TariffIdAtStart ?? -1),
                NetHours: s.HoursNetCharged * s.HourCalculationMultiplier,
                NetHourPrice: s.PriceHourAtCheckout,
                TableAmount: (s.CheckoutTotalAmountKzt ?? 0)
                    - ordersBySession.GetValueOrDefault(s.SessionId),
                DiscountPrice: s.DiscountAmountKzt,
                HookahSale: 0m,
                HookahCollected: 0m,
                OrderSale: ordersBySession.GetValueOrDefault(s.SessionId),
                OrderCollected: ordersBySession.GetValueOrDefault(s.SessionId),
                TotalSale: s.CheckoutTotalAmountKzt ?? 0,
                TotalCollected: s.CheckoutTotalAmountKzt ?? 0,
                Method: ReportKinds.CanonicalPaymentMethod(
                    methodsBySession.TryGetValue(s.SessionId, out var pm) ? pm : null),
                CollectedAll: methodsBySession.TryGetValue(s.SessionId, out var cm) && cm == "ALL",
                Persons: s.PartyDepth + 1,
                CreatedByClient: s.CreatedByClient,
                EntryLocation: s.EntryLocation,
                EntryFloor: s.EntryFloorId,
                PeriodZero: periodsBySession.GetValueOrDefault(s.SessionId)
                    ?.Where(p => p.IsPeriodZero).Sum(p => p.ChargedAmount),
                Revenue: null,
                Cashier: cashiersBySession.GetValueOrDefault(s.SessionId)))
            .ToList();
    }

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
