using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Secili araliktaki satislar ve urun cirolari (ayna uzerinden, yerel — internetsiz).
/// </summary>
public sealed partial class ReportService
{
    /// <summary>
    /// Secili araliktaki satis listesi; odeme yontemleri ve musteri adi ayna verisinden elde edilir.<br/>
    /// Tur, masa, kategori ve personel filtreleri uygulanir.
    /// </summary>
    public async Task<List<QuickSaleRow>> QuickSalesAsync(ReportFilter? filter, CancellationToken ct)
    {
        // A null filter becomes an empty one, so no date, table, category or staff limit is
        // applied beyond what ResolveWindow supplies.
        filter ??= new ReportFilter(null, null, null);
        var kind = ReportKinds.Normalize(filter.Kind);
        var window = ResolveWindow(filter);
        // free/cancelled acilislari hesap kapatma satisi degil — listede gosterilmez.
        if (kind is "free" or "cancelled") return [];

        var tables = await this.db.Tables.ToListAsync(ct);
        var tableById = tables.ToDictionary(t => t.Id, t => t);
        var categories = await this.db.TableCategories.ToListAsync(ct);
        var categoryNames = categories.ToDictionary(c => c.Id, c => c.Name);

        var source = await this.LoadQuickSaleSourceAsync(ct);

        // Staff order ids are loaded only when a staff filter is present, and null disables the
        // check in QuickSaleMatches.
        HashSet<long>? staffOrderIds = filter.HasStaffFilter
            ? await this.CashierQuickSaleIdsAsync(filter.StaffCredentialId!.Value, ct)
            : null;

        return ToQuickSaleRows(
            source.Orders.Where(o => QuickSaleMatches(
                o, window, kind, filter.TableId, filter.CategoryId, tableById, staffOrderIds)),
            source);
    }

    /// <summary>Oturumsuz son kapanmis kasa satislari — filtre/periyot uygulanmaz.</summary>
    public async Task<List<QuickSaleRow>> RecentQuickSalesAsync(int limit, CancellationToken ct)
    {
        var source = await this.LoadQuickSaleSourceAsync(ct);
        // The caller's limit is clamped before Take, so the limit passed in is not used as is.
        var clamped = RecentClosedPermission.ClampLimit(limit);
        var rows = source.Orders
            .Where(IsClosedCounterSale)
            .OrderByDescending(o => o.CreatedAt)
            .Take(clamped);
        return ToQuickSaleRows(rows, source);
    }

    /// <summary>
    /// Ayna anlik goruntusundeki musteri isim haritasi + satirlariyla siparisler + siparise gore gruplanmis odemeler.
    /// </summary>
    private async Task<QuickSaleSource> LoadQuickSaleSourceAsync(CancellationToken ct)
    {
        // ToDictionary throws if two customers share an id.
        var customers = (await this.db.Customers.ToListAsync(ct))
            .ToDictionary(c => c.Id, c => c.Name);

        // Odemeler tek sorguda yuklenip siparise gore gruplanir.
        var paymentsByOrder = (await this.db.Payments.ToListAsync(ct))
            .Where(p => p.OrderId.HasValue)
            .GroupBy(p => p.OrderId!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Items are loaded eagerly because both the line summary and the product report read them.
        var orders = await this.db.Orders.Include(o => o.Items).ToListAsync(ct);
        return new QuickSaleSource(orders, customers, paymentsByOrder);
    }

    /// <summary>Oturuma (session_id) bagli olmadan odenmis kasa satisi.</summary>
    private static bool IsClosedCounterSale(LocalOrder order) =>
        order.SessionId is null && order.Status == "paid";

    private static List<QuickSaleRow> ToQuickSaleRows(
        IEnumerable<LocalOrder> orders,
        QuickSaleSource source) =>
        orders
            .OrderByDescending(o => o.CreatedAt)
            .Select(o =>
            {
                // An order with no payments gets an empty method string and no customer name.
                var payments = source.PaymentsByOrder.GetValueOrDefault(o.Id, []);
                // The customer comes from the first payment that has one, so later payments cannot
                // change it.
                var customerId = payments.Select(p => p.CustomerId).FirstOrDefault(id => id.HasValue);
                var summary = OrderLineSummary.Describe(
                    o.Items.Select(i => new OrderLineSummaryItem(i.Name, i.Quantity)),
                    "boş adisyon");
                // Tutar = siparis toplami - indirim (sifirin altina inmez).
                var due = Math.Max(0m, o.Total - o.DiscountAmount);
                // Methods are de-duplicated and sorted ordinally, so two cash payments and one
                // card payment give "card+cash".
                var methods = string.Join("+",
                    payments.Select(p => p.Method).Distinct().OrderBy(m => m, StringComparer.Ordinal));
                return new QuickSaleRow(
                    o.Id,
                    o.CreatedAt,
                    summary,
                    due,
                    o.DiscountAmount,
                    methods,
                    customerId is { } cid ? source.Customers.GetValueOrDefault(cid) : null,
                    o.RefundedAt);
            })
            .ToList();

    /// <summary>
    /// Kapanis tarihi filtreleri: session bagli siparisler oturumun kapanis tarihine gore,
    /// bagsiz olanlar siparisin kendi tarihine gore kabul edilir.
    /// </summary>
    private static bool QuickSaleMatches(
        LocalOrder o,
        (DateTimeOffset From, DateTimeOffset To) w,
        string kind,
        long? tableId,
        long? categoryId,
        IReadOnlyDictionary<long, SnapshotTable> tableById,
        HashSet<long>? staffOrderIds)
    {
        if (kind is ReportKinds.Paid or ReportKinds.Refunded or ReportKinds.Partial)
        {
            const string s = "paid";
            var isPart = o.Status.Contains("partial", StringComparison.OrdinalIgnoreCase);
            // A negative discount amount is read as a refund here. Paid excludes those, Refunded
            // requires one, and Partial only checks that the status text contains "partial".
            var isRef = o.DiscountAmount < 0m;
            var stOk = kind switch
            {
                ReportKinds.Paid => o.Status == s && !isPart && !isRef,
                ReportKinds.Refunded => o.Status == s && isRef,
                _ => o.Status == s && isPart,
            };
            if (!stOk) return false;
        }
        else if ((o.Status == "cancelled" || o.Status == "free") || o.DiscountAmount > 0m)
        {
            // For every other kind, cancelled and free orders are dropped, and so is any order
            // carrying a positive discount.
            return false;
        }

        DateTimeOffset? rep;
        // A session-bound order counts only after its session is closed, and it is dated by the
        // session close, not by its own creation time.
        if (o.SessionId is not null)
        {
            // Oturum kapanmadiysa satis sayilmaz; tarih oturumun kapanisi.
            if (o.SessionStatus != "closed" || o.SessionClosedAt is null) return false;
            rep = o.SessionClosedAt.Value;
        }
        else if (o.Status == OrderStatusValues.Paid && o.TableId is null)
        {
            // masasiz kasa satisi — tarih siparisin kendisinden
            rep = o.CreatedAt;
        }
        else
        {
            // oturumsuz ama masali siparis — tarih siparis/iade zamanindan.
            var fallback = ReportWindowSql.EffectiveOrderTimestamp(o.CreatedAt, o.RefundedAt);
            // A table order with a positive discount and no refund is skipped. For non-paid kinds
            // this was already excluded above, so it only matters for the paid-family kinds.
            if (o.RefundedAt is null && o.DiscountAmount > 0m) return false;
            rep = fallback;
        }

        // Both window ends are inclusive, and an order with no date never matches.
        if (rep is not { } repV || repV < w.From || repV > w.To) return false;

        if (tableId is { } tid && o.TableId != tid) return false;
        if (categoryId is { } cid)
        {
            // Once a category is chosen, orders with no table, or with a table missing from the
            // snapshot, are excluded.
            if (o.TableId is not { } orderTableId ||
                !tableById.TryGetValue(orderTableId, out var tbl) || tbl.CategoryId != cid)
                return false;
        }

        // A null set means there is no staff filter. An empty set means no order matches.
        if (staffOrderIds is not null && !staffOrderIds.Contains(o.Id)) return false;

        return true;
    }

    /// <summary>
    /// Urun cirosu: secili araliktaki oturum siparisleri + oturumsuz satislar, urun bazinda toplanir.
    /// </summary>
    /// <param name="filter">Tarih + opsiyonel urun/masa/personel filtreleri.</param>
    public async Task<List<ProductReportRow>> ProductsAsync(ReportFilter? filter, CancellationToken ct)
    {
        filter ??= new ReportFilter(null, null, null);
        var kind = ReportKinds.Normalize(filter.Kind);
        var window = ResolveWindow(filter);

        var tables = await this.db.Tables.ToListAsync(ct);
        var tableById = tables.ToDictionary(t => t.Id, t => t);

        var categories = await this.db.TableCategories.ToListAsync(ct);
        var categoryNames = categories.ToDictionary(c => c.Id, c => c.Name);

        var allSessions = await this.db.Sessions.ToListAsync(ct);
        var allOrders = await this.db.Orders.Include(o => o.Items).ToListAsync(ct);

        // Personel filtresi: oturumlar ve oturumsuz satislar icin ayri id kumeleri.
        HashSet<long>? staffSessionIds = filter.HasStaffFilter
            ? await this.CashierSessionIdsAsync(filter.StaffCredentialId!.Value, ct)
            : null;
        // Staff filtering needs separate id sets, one for sessions and one for counter sales,
        // because they are matched on different paths.
        HashSet<long>? staffOrderIds = filter.HasStaffFilter
            ? await this.CashierQuickSaleIdsAsync(filter.StaffCredentialId!.Value, ct)
            : null;

        var sessions = allSessions
            .Where(s =>
            {
                long repId;
                DateTimeOffset rep;
                // Closed sessions are dated by their close time. Open ones are counted only for
                // the Paid kind, using the close time or, if that is missing, the start time.
                if (s.Status == "closed" && s.ClosedAt is not null)
                {
                    rep = s.ClosedAt.Value;
                    // The cashier who closed the session takes precedence over the one who opened
                    // it.
                    repId = s.ClosedCashCredentialId ?? s.CashCredentialId;
                }
                else if (kind == ReportKinds.Paid)
                {
                    rep = s.ClosedAt ?? s.StartedAt;
                    repId = s.ClosedCashCredentialId ?? s.CashCredentialId;
                }
                else return false;
                if (rep < window.From || rep > window.To) return false;
                // The cashier filter and the staff filter are independent, and both must pass.
                if (filter.CashierCredentialId is { } cashierId && repId != cashierId)
                    return false;
                if (filter.TableId is { } tid && s.TableId != tid)
                    return false;
                if (filter.CategoryId is { } cid &&
                    (!tableById.TryGetValue(s.TableId, out var tab) ||
                     tab.CategoryId != cid))
                    return false;
                if (staffSessionIds is not null && !staffSessionIds.Contains(s.Id))
                    return false;
                return true;
            })
            .Select(s => s.Id)
            .ToHashSet();

        // The session path takes only orders with a session id, and the sold path rejects them.
        // This keeps one order from being counted twice.
        IEnumerable<LocalOrder> fromSessions = allOrders
            .Where(o => o.SessionId is { } sid && sessions.Contains(sid));

        IEnumerable<LocalOrder> fromSold = allOrders
            .Where(o => OrderProductSoldMatches(
                o, tableById, kind, window, filter.CashierCredentialId, filter.TableId, filter.CategoryId, staffOrderIds));

        var items = fromSessions.Concat(fromSold).SelectMany(o => o.Items);
        if (filter.ProductId is { } pid)
            items = items.Where(i => i.ProductId == pid);

        // Rows are grouped by product id plus the trimmed name, so one product sold under two
        // names gives two rows. The total ignores discounts; for example, 3 × 12.50 gives 37.50.
        var rows = items
            .GroupBy(i => new { i.ProductId, Name = i.Name.Trim() })
            .Select(g => new ProductReportRow(
                g.Key.ProductId,
                g.Key.Name,
                g.Sum(i => i.Quantity),
                g.Sum(i => (decimal)i.Quantity * i.UnitPrice)))
            .OrderByDescending(r => r.Quantity)
            .ThenByDescending(r => r.Total)
            .ThenBy(r => r.Name, StringComparer.CurrentCulture)
            .ToList();

        return rows;
    }

    /// <summary>
    /// Oturumsuz siparis satirlari; masa, masa kategorisi ve personel filtrelerini uygular.
    /// <c>cashierCredentialId</c> null ise siparisin kendi kasiyeri kullanilir.
    /// </summary>
    private static bool OrderProductSoldMatches(
        LocalOrder o,
        IReadOnlyDictionary<long, SnapshotTable> tableById,
        string kind,
        (DateTimeOffset From, DateTimeOffset To) w,
        long? cashierCredentialId,
        long? tableId,
        long? categoryId,
        HashSet<long>? staffOrderIds)
    {
        if (kind == ReportKinds.Paid)
        {
            const string s = "paid";
            if (o.Status != s) return false;
            // Without a cashier filter, the order's own cashier is checked. With one, the filter
            // value itself is compared to the portal marker, so that filter can exclude every
            // order.
            var cid = cashierCredentialId ?? o.CashierCredentialId;
            if (cid == PaidByPortalMarker.CloudWeb)
                return false;
        }
        else if ((o.Status == "cancelled" || o.Status == "free") ||
            o.DiscountAmount > 0)
        {
            return false;
        }

        // Oturuma bagli siparisler oturum yolundan sayilir.
        if (o.SessionId != null) return false;

        // The report timestamp comes from the creation time and the refund time together, rather
        // than from the creation time alone.
        var rep = ReportWindowSql.EffectiveOrderTimestamp(
            o.CreatedAt, o.RefundedAt);

        if (rep < w.From || rep > w.To) return false;

        if (tableId is { } t && o.TableId != t) return false;

        if (categoryId is { } c)
        {
            if (o.TableId is not { } tid ||
                !tableById.TryGetValue(tid, out var tbl) ||
                tbl.CategoryId != c)
                return false;
        }

        if (staffOrderIds is not null && !staffOrderIds.Contains(o.Id))
            return false;

        return true;
    }
}
