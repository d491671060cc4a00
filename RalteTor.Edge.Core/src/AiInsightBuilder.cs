using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

// Uzak asistanın ham maddesi: son N iş günü ciro/seans/doluluk, en çok satan ürünler, düşük stok, şüpheli aktivite.
// Tamamen yerel veritabanından derlenir — internet yokken de çalışır. Para alanları TL birimiyle gönderilir.
public sealed class AiInsightBuilder
{
    // Geçmiş penceresi üstten sınırlanır (≈ 3 ay).
    public const int MaxHistoryDays = 90;
    private const string Currency = "TRY";
    private const string ActionCancelled = "session.cancelled";
    private const string ActionDiscount = "session.discount";
    private const string ActionOrderRemoved = "order.removed";
    private const string ActionTariffChanged = "session.tariff_changed";
    private const string ActionStartEdited = "session.start_edited";
    private const string ActionTransferred = "session.transferred";

    private static readonly string[] WatchedActions = new[]
    {
        ActionCancelled, ActionDiscount, ActionOrderRemoved,
        ActionTariffChanged, ActionStartEdited, ActionTransferred
    };

    private readonly EdgeDbContext _db;
    private readonly int _cutoverHour;
    private readonly TimeZoneInfo _zone;

    public AiInsightBuilder(EdgeDbContext db, ReportOptions? options = null)
    {
        _db = db;
        _cutoverHour = options?.DayCutoverHour ?? 0;
        _zone = options?.Zone ?? TimeZoneInfo.Local;
    }

    // Cutover: ciro/seans sayaçları iş günü sınırına göre — istasyon sabah 03:00'te kapanırsa
    // gece yarısından sonrası ertesi güne sıkışmaz.
    public async Task<AiInsights> BuildAsync(int days = 1, CancellationToken ct = default)
    {
        // Out-of-range requests are clamped instead of rejected: 0 or a negative value gives a
        // one-day report, and 200 gives 90.
        var span = Math.Clamp(days, 1, MaxHistoryDays);
        var today = BusinessDay.Of(DateTimeOffset.Now, _cutoverHour, _zone);
        // The window is inclusive at both ends, so a span of 7 reaches back to today minus 6 days.
        var firstDay = today.AddDays(-(span - 1));

        // SessionId has value and OrderId doesn't → session revenue; otherwise (OrderId has value, or both null) → order revenue.
        var payments = await _db.Payments.AsNoTracking().ToListAsync(ct);
        // Filtering happens in memory because InWindow maps each moment through BusinessDay, which
        // the database query cannot express. Every payment row is loaded to do this.
        var windowed = payments.Where(p => InWindow(p.TakenAt, firstDay, today)).ToList();
        var sessionRevenue = windowed.Where(p => p.SessionId.HasValue && !p.OrderId.HasValue).Sum(p => p.Amount);
        // This is the exact complement of the session filter, so each windowed payment falls into
        // exactly one bucket. A payment with neither id counts as order revenue.
        var orderRevenue = windowed.Where(p => !(p.SessionId.HasValue && !p.OrderId.HasValue)).Sum(p => p.Amount);

        var sessions = await _db.Sessions.AsNoTracking().ToListAsync(ct);
        var sessionCount = sessions.Count(s => InWindow(s.StartedAt, firstDay, today));
        var totalTables = await _db.Tables.CountAsync(ct);
        // Occupancy is a snapshot of the current state and ignores the report window. Distinct
        // keeps two open sessions on one table from counting twice.
        var occupied = sessions
            .Where(s => s.Status is SessionState.Active or SessionState.Pending)
            .Select(s => s.TableId).Distinct().Count();

        var period = new AiPeriod(firstDay.ToString("yyyy-MM-dd"), today.ToString("yyyy-MM-dd"), span);
        // Each figure is rounded on its own and the total is taken from the unrounded sums, so the
        // total can differ from the two shown parts by 0.01.
        var revenueDto = new AiRevenue(Math.Round(sessionRevenue, 2), Math.Round(orderRevenue, 2),
            Math.Round(sessionRevenue + orderRevenue, 2), Currency);
        var sessionsDto = new AiSessionStats(sessionCount);
        // For example, 3 occupied tables out of 8 gives 37.5. With no tables the rate is 0, which
        // avoids dividing by zero.
        var occupancy = new AiOccupancy(totalTables, occupied,
            totalTables > 0 ? Math.Round((double)occupied / totalTables * 100, 1) : 0);

        var topProducts = await TopProductsAsync(firstDay, today, ct);
        var lowStock = await LowStockAsync(ct);
        var suspicious = await SuspiciousActivityAsync(firstDay, today, ct);

        return new AiInsights(period, revenueDto, sessionsDto, occupancy, topProducts, lowStock, suspicious);
    }

    // En çok satan ürünler yerel sipariş satırlarından toplanır.
    private async Task<IReadOnlyList<AiProductLine>> TopProductsAsync(DateTime from, DateTime to, CancellationToken ct)
    {
        var orders = await _db.Orders.AsNoTracking().Include(o => o.Items).ToListAsync(ct);
        return orders
            .Where(o => InWindow(o.CreatedAt, from, to))
            .SelectMany(o => o.Items)
            .GroupBy(i => new { i.ProductId, i.Name })
            .Select(g => new AiProductLine(g.Key.Name, g.Sum(i => i.Quantity)))
            .OrderByDescending(x => x.Quantity).ThenBy(x => x.Name, StringComparer.CurrentCulture)
            .Take(5).ToList();
    }

    private async Task<IReadOnlyList<AiStockLine>> LowStockAsync(CancellationToken ct)
    {
        var products = await _db.Products.AsNoTracking().ToListAsync(ct);
        var floor = await ReportService.LowStockFloorAsync(_db, ct);

        return products
            .Where(p => p.TracksStock && p.Stock <= ReportService.LowStockThreshold(p, floor))
            .OrderBy(p => p.Stock).ThenBy(p => p.Name, StringComparer.CurrentCulture)
            .Take(10)
            .Select(p => new AiStockLine(p.Name, p.Stock, ReportService.LowStockThreshold(p, floor)))
            .ToList();
    }

    // Şüpheli aktivite yerel activity_logs'tan okunur — izlenen son 200 kayıttan from..to iş günü aralığına düşen ilk 50'si alınır.

    private async Task<AiSuspiciousActivity> SuspiciousActivityAsync(DateTime from, DateTime to, CancellationToken ct)
    {
        // The newest 200 watched rows by Id are taken before the window filter. In a busy window,
        // older in-window rows beyond those 200 are never seen.
        var rows = await _db.ActivityLogs
            .AsNoTracking()
            .Where(x => WatchedActions.Contains(x.Action))
            .OrderByDescending(x => x.Id)
            .Take(200)
            .ToListAsync(ct);

        // The 50 cap covers all actions together, not each group, so a frequent action can crowd
        // the others out.
        var recent = rows.Where(x => InWindow(x.CreatedAt, from, to)).Take(50).ToList();

        return new AiSuspiciousActivity(
            Group(recent, ActionCancelled),
            Group(recent, ActionDiscount),
            Group(recent, ActionOrderRemoved),
            Group(recent, ActionTariffChanged),
            Group(recent, ActionStartEdited),
            Group(recent, ActionTransferred));
    }

    private static IReadOnlyList<AiActivityItem> Group(IEnumerable<LocalActivityLog> rows, string action)
        => rows.Where(x => x.Action == action)
               .Select(x => new AiActivityItem(
                   string.IsNullOrWhiteSpace(x.UserName) || x.UserName == "—" ? "Sistem" : x.UserName,
                   x.CreatedAt.ToLocalTime().ToString("dd.MM HH:mm"),
                   x.Description))
               .ToList();

    // Sipariş, ödeme ve seans aynı iş günü semantiğiyle (cutover) sayılsın diye an önce BusinessDay'den geçirilir —
    // sadece .Date kesmek 00:00 sınırını kullanırdı: 00:30'daki bir siparişin ürün satışı onu kaydeden seansla
    // farklı güne düşebilirdi.
    private bool InWindow(DateTimeOffset moment, DateTime from, DateTime to)
        => BusinessDay.Of(moment, _cutoverHour, _zone) is var day && day >= from && day <= to;
}
