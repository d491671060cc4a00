/*
 * Builds two local reports from the mirrored database: a list of counter sales and per-product
 * revenue. QuickSalesAsync and ProductsAsync resolve a date window, load tables and categories
 * into lookups, and pass these to filter objects whose predicates pick the orders.
 * RecentQuickSalesAsync skips filtering and just takes the newest closed counter sales. Both sale
 * lists share LoadQuickSaleSourceAsync, which reads customers, payments and orders in full, and
 * ToQuickSaleRows, which turns orders into display rows. Every table is loaded whole, and all
 * filtering, grouping and sorting then runs in memory.
 */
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
        // A null filter is replaced by one built from three nulls, so later reads of its members
        // need no null checks.
        filter ??= new ReportFilter(null, null, null);
        var kind = ReportKinds.Normalize(filter.Kind);
        var window = ResolveWindow(filter);
        // free/cancelled acilislari hesap kapatma satisi degil — listede gosterilmez.
        if (kind is "free" or "cancelled") return [];

        // Tables and categories become id lookups once, so the matcher can resolve each order's
        // table and category without further queries.
        var tables = await _db.Tables.ToListAsync(ct);
        var tableById = tables.ToDictionary(t => t.Id, t => t);
        var categories = await _db.TableCategories.ToListAsync(ct);
        var categoryNames = categories.ToDictionary(c => c.Id, c => c.Name);

        var source = await this.LoadQuickSaleSourceAsync(ct);

        // When no staff filter is set this stays null; otherwise it holds the counter-sale ids
        // tied to that credential.
        HashSet<long>? staffOrderIds = filter.HasStaffFilter
            ? await this.CashierQuickSaleIdsAsync(filter.StaffCredentialId!.Value, ct)
            : null;

        var matcher = new CounterSaleFilter
        {
            window = window, service = this, staffOrderIds = staffOrderIds, filter = filter,
            tableById = tableById, categoryNames = categoryNames, kind = kind,
        };
        return ToQuickSaleRows(source.Orders.Where(matcher.Matches), source);
    }

    /// <summary>Oturumsuz son kapanmis kasa satislari — filtre/periyot uygulanmaz.</summary>
    public async Task<List<QuickSaleRow>> RecentQuickSalesAsync(int limit, CancellationToken ct)
    {
        var source = await this.LoadQuickSaleSourceAsync(ct);
        // The requested limit is clamped before Take, so the caller cannot ask for an arbitrary
        // number of rows.
        var clamped = RecentClosedPermission.ClampLimit(limit);
        // Sorting before Take is what makes these the newest sales; ToQuickSaleRows sorts again,
        // which keeps that order.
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
        var customers = (await _db.Customers.ToListAsync(ct))
            .ToDictionary(c => c.Id, c => c.Name);

        // Odemeler tek sorguda yuklenip siparise gore gruplanir.
        var paymentsByOrder = (await _db.Payments.ToListAsync(ct))
            .Where(p => p.OrderId.HasValue)
            .GroupBy(p => p.OrderId!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Items are included because both row summaries and product totals read o.Items.
        var orders = await _db.Orders.Include(o => o.Items).ToListAsync(ct);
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
                // An order with no payments gets an empty list, which leaves methods as an empty
                // string and the customer as null.
                var payments = source.PaymentsByOrder.GetValueOrDefault(o.Id, []);
                // The customer comes from the first payment that carries a customer id; later
                // payments are ignored for this.
                var customerId = payments.Select(p => p.CustomerId).FirstOrDefault(id => id.HasValue);
                var summary = OrderLineSummary.Describe(
                    o.Items.Select(i => new OrderLineSummaryItem(i.Name, i.Quantity)),
                    "boş adisyon");
                // Tutar = siparis toplami - indirim (sifirin altina inmez).
                var due = Math.Max(0m, o.Total - o.DiscountAmount);
                // Example: payments cash, card, cash give the distinct set {cash, card}, and
                // ordinal sorting yields "card+cash".
                var methods = string.Join("+",
                    payments.Select(p => p.Method).Distinct().OrderBy(m => m, StringComparer.Ordinal));
                // The customer name is null when no payment names a customer or when that id is
                // missing from the name map.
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
    /// Urun cirosu: secili araliktaki oturum siparisleri + oturumsuz satislar, urun bazinda toplanir.
    /// </summary>
    /// <param name="filter">Tarih + opsiyonel urun/masa/personel filtreleri.</param>
    public async Task<List<ProductReportRow>> ProductsAsync(ReportFilter? filter, CancellationToken ct)
    {
        filter ??= new ReportFilter(null, null, null);
        var kind = ReportKinds.Normalize(filter.Kind);
        var window = ResolveWindow(filter);

        var tables = await _db.Tables.ToListAsync(ct);
        var tableById = tables.ToDictionary(t => t.Id, t => t);

        var categories = await _db.TableCategories.ToListAsync(ct);
        var categoryNames = categories.ToDictionary(c => c.Id, c => c.Name);

        var allSessions = await _db.Sessions.ToListAsync(ct);
        var allOrders = await _db.Orders.Include(o => o.Items).ToListAsync(ct);

        // Personel filtresi: oturumlar ve oturumsuz satislar icin ayri id kumeleri.
        HashSet<long>? staffSessionIds = filter.HasStaffFilter
            ? await this.CashierSessionIdsAsync(filter.StaffCredentialId!.Value, ct)
            : null;
        HashSet<long>? staffOrderIds = filter.HasStaffFilter
            ? await this.CashierQuickSaleIdsAsync(filter.StaffCredentialId!.Value, ct)
            : null;

        var matcher = new SessionDetailFilter
        {
            window = window, service = this, filter = filter, tableById = tableById,
            categoryNames = categoryNames, staffSessionIds = staffSessionIds, kind = kind,
            staffOrderIds = staffOrderIds,
        };
        // Matching session ids are collected eagerly and stored on the matcher before any order is
        // matched against it.
        matcher.matchedSessionIds = allSessions.Where(matcher.MatchesSession).Select(s => s.Id).ToHashSet();

        // The session path takes only orders with a session id, and the counter-sale path rejects
        // them. This keeps one order from being counted twice.
        IEnumerable<LocalOrder> fromSessions = allOrders.Where(matcher.MatchesOrder);

        var counterSales = new CounterSaleFilter
        {
            window = window, service = this, staffOrderIds = staffOrderIds, filter = filter,
            tableById = tableById, categoryNames = categoryNames, kind = kind,
        };
        // Free and cancelled kinds drop counter sales, as QuickSalesAsync does, but matching
        // session orders are still counted.
        IEnumerable<LocalOrder> fromSold = kind is "free" or "cancelled"
            ? [] : allOrders.Where(counterSales.Matches);

        var items = fromSessions.Concat(fromSold).SelectMany(o => o.Items);
        // The product filter works on lines, not orders, so a mixed order adds only its lines for
        // that product.
        if (filter.ProductId is { } pid)
            items = items.Where(i => i.ProductId == pid);

        // Lines group by product id and trimmed name. "Çay " and "Çay" under one id form a single
        // row, while one name under two ids gives two rows. Totals are quantity times unit price,
        // with no order discount applied. Rows sort by quantity, then by total, then by name: two
        // rows of 5 units worth 50 and 40 list the 50 first.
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
}
