/*
 * Builds the kitchen display's item list and changes kitchen statuses, all through one shared
 * EdgeDbContext. ListActiveAsync joins order items to their orders and keeps pending, preparing
 * and recently ready items. When the kitchen setting is on, it adds synthetic rows built from
 * customer inbox orders that are marked as preparing. SetStatusAsync validates a new status,
 * stamps or clears the ready time, queues a kitchen.item_status event and saves.
 * ReplayStatusesForMirroredOrder only queues events, so its caller must save afterwards.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>Sipariş kalemlerinin mutfak statüsünü yönetir.</summary>
public sealed class KitchenService
{
    /// <summary>
    /// Used for both reads and writes, so anything queued by SetStatusAsync is saved through this
    /// same context.
    /// </summary>
    private readonly EdgeDbContext _db;

    public KitchenService(EdgeDbContext db) => _db = db;

    /// <summary>Siparişin buluttaki kaydının kimliği: oturumlu (masa) ya da ödenmiş siparişler
    /// için <c>LocalUuid</c>; oturumu ve ödemesi olmayan taslak sipariş için <c>null</c>.</summary>
    public static string? CloudOrderUuid(LocalOrder? order)
        => (order is null || (order.SessionId is null && order.Status != "paid"))
            ? null
            : order.LocalUuid;

    /// <summary>Mirror/inbox ile gelen bir siparişin atlanmamış (skipped olmayan) her kalemi için
    /// <c>kitchen.item_status</c> olayını giden kutusuna yazar. Çağıran kendi <c>SaveChanges</c>'ini
    /// çağırır.</summary>
    public static void ReplayStatusesForMirroredOrder(EdgeDbContext db, LocalOrder order, StationContext? actor)
    {
        // Queues one event for each item whose status is not "skipped", and saves nothing itself.
        // An order with no items queues nothing.
        foreach (var item in order.Items.Where(i => i.KitchenStatus != "skipped"))
            OutboxWriter.Enqueue(db, $"kitem-{item.Id}-{item.KitchenStatus}-paid", "kitchen.item_status",
                new
                {
                    itemId = item.Id,
                    orderId = item.OrderId,
                    orderUuid = order.LocalUuid,
                    kitchenStatus = item.KitchenStatus,
                }, actor);
    }

    /// <summary>Hazır (ready) kalemlerin listede kalma süresi; <c>KitchenReadyAt</c> bu süreden
    /// eskiyse kalem listelenmez.</summary>
    private const int ReadyRetentionMinutes = 10;

    /// <summary>Aktif mutfak kalemleri (bekleyen/hazırlanan; hazır en son ~10 dk), oluşturma sırasına göre.</summary>
    public async Task<IReadOnlyList<KitchenItemView>> ListActiveAsync(CancellationToken ct)
    {
        // The database applies the status filter and drops items whose order is cancelled. The age
        // limit for ready items needs a time comparison, so it is applied later in memory.
        var active = await _db.OrderItems
            .Join(_db.Orders,
                item => item.OrderId,
                order => order.Id,
                (item, order) => new { item, order })
            .Where(x => (x.item.KitchenStatus == "pending" || x.item.KitchenStatus == "preparing"
                             || x.item.KitchenStatus == "ready")
                        && x.order.Status != "cancelled")
            .Select(x => new { x.item, tableId = x.order.TableId, createdAt = x.order.CreatedAt })
            .ToListAsync(ct);

        // Example: at 12:00 the cutoff is 11:50. A ready item stamped 11:55 stays on the list, one
        // stamped 11:45 drops off, and a ready item with no stamp also drops off.
        var readySince = DateTimeOffset.UtcNow.AddMinutes(-ReadyRetentionMinutes);

        // Every table is loaded here. An item whose table is missing gets a null TableName.
        var tableNames = await _db.Tables.AsNoTracking().ToDictionaryAsync(t => t.Id, t => t.Name, ct);

        // Kalemin hattı ürünün güncel hazırlama istasyonundan okunur.
        var productsById = await _db.Products.AsNoTracking()
            .ToDictionaryAsync(p => p.Id, p => (p.Name, p.PrepStation), ct);
        // A copy holding only the station, in the shape ResolveStation needs. The full
        // name/station map is still used for inbox rows.
        var prepByProduct = productsById.ToDictionary(kv => kv.Key, kv => kv.Value.PrepStation);

        // Pending and preparing rows always pass this filter. Ready rows pass only if
        // KitchenReadyAt is set and not older than readySince.
        var rows = active
            .Where(r => r.item.KitchenStatus != "ready"
                || (r.item.KitchenReadyAt is { } ready && ready >= readySince))
            .Select(r => new KitchenItemView(
                r.item.Id,
                r.item.OrderId,
                r.tableId,
                tableNames.GetValueOrDefault(r.tableId),
                r.item.Name,
                r.item.Quantity,
                r.item.KitchenStatus,
                ResolveStation(r.item.ProductId, prepByProduct),
                r.createdAt,
                r.item.KitchenReadyAt,
                null))
            .ToList();

        // Hazırlamaya alınmış ama henüz yerel siparişe dönüşmemiş müşteri siparişleri
        // (gelen kutusu) sanal kalem olarak listeye eklenir.
        if (await SettingsService.KitchenEnabledAsync(_db, ct))
        {
            // Only inbox orders that are still pending and resolved to "preparing" become virtual
            // rows.
            var preparingInbox = await _db.CustomerInboxItems.AsNoTracking()
                .Where(x => x.Kind == "order"
                    && x.Status == "pending"
                    && x.Resolution == "preparing")
                .ToListAsync(ct);

            if (preparingInbox.Count > 0)
            {
                // Session ids are made distinct so that one query covers every inbox row, and
                // blank ids are skipped.
                var sessionUuids = preparingInbox
                    .Where(x => !string.IsNullOrWhiteSpace(x.SessionUuid))
                    .Select(x => x.SessionUuid!)
                    .Distinct(StringComparer.Ordinal)
                    .ToList();

                // When no row has a session id, the database query is skipped and an empty map is
                // used.
                var sessionsByUuid = sessionUuids.Count == 0
                    ? new Dictionary<string, LocalSession>(StringComparer.Ordinal)
                    : await _db.Sessions.AsNoTracking()
                        .Where(s => sessionUuids.Contains(s.LocalUuid))
                        .ToDictionaryAsync(s => s.LocalUuid, StringComparer.Ordinal, ct);

                foreach (var item in preparingInbox)
                {
                    // A null result means the payload had no lines, or no line was for the kitchen
                    // or bar, so nothing is added.
                    var synthetic = BuildVirtualInboxItem(item, productsById, sessionsByUuid, tableNames);
                    if (synthetic is not null) rows.Add(synthetic);
                }
            }
        }

        // Rows are sorted oldest first, with Id as a tiebreak, before being cut to 100. Rows past
        // the first 100 are not returned.
        return rows
            .OrderBy(r => r.CreatedAt).ThenBy(r => r.Id)
            .Take(100)
            .ToList();
    }

    /// <summary>
    /// Turns one inbox order payload into a single combined row. The row is always "preparing" and
    /// its OrderId is 0.
    /// </summary>
    private static KitchenItemView? BuildVirtualInboxItem(
        Data.CustomerInboxItem inboxItem,
        IReadOnlyDictionary<long, (string Name, string? PrepStation)> productsById,
        IReadOnlyDictionary<string, LocalSession> sessionsByUuid,
        IReadOnlyDictionary<long, string> tableNames)
    {
        var payload = CustomerInboxService.ReadOrderPayload(inboxItem.PayloadJson);
        // An unreadable payload or an empty line list gives no row.
        if (payload?.Items is null || payload.Items.Count == 0) return null;

        var hasKitchenLine = false;
        var hasBarLine = false;
        var quantity = 0;
        var lineTexts = new List<string>(payload.Items.Count);

        foreach (var line in payload.Items)
        {
            (string Name, string? PrepStation)? product = productsById.TryGetValue(line.CloudProductId, out var snap) ? snap : null;

            // A line counts only if its product is known and its station, trimmed and compared
            // ignoring case, is "kitchen" or "bar". Other lines still add to the name and the
            // quantity.
            var prep = product?.PrepStation?.Trim();
            if (string.Equals(prep, "kitchen", StringComparison.OrdinalIgnoreCase))
                hasKitchenLine = true;
            else if (string.Equals(prep, "bar", StringComparison.OrdinalIgnoreCase))
                hasBarLine = true;

            // Negative quantities count as 0. Example: lines of 2 and -1 give a quantity of 2.
            var qty = Math.Max(0, line.Quantity);
            quantity += qty;

            // The line's own name is used first, then the product name, then a fallback that shows
            // the cloud product id.
            var itemName = string.IsNullOrWhiteSpace(line.Name)
                ? (product?.Name is { Length: > 0 } productName ? productName : $"Ürün #{line.CloudProductId}")
                : line.Name.Trim();
            lineTexts.Add(string.IsNullOrWhiteSpace(line.Note) ? $"{qty}x {itemName}" : $"{qty}x {itemName} ({line.Note.Trim()})");
        }

        // Returns null when no line belongs to the kitchen or the bar.
        if (!hasKitchenLine && !hasBarLine) return null;

        // Mixed orders go to the kitchen. Example: one bar line and one kitchen line give
        // "kitchen", while bar lines alone give "bar".
        var station = hasBarLine && !hasKitchenLine ? "bar" : "kitchen";
        var name = string.Join(", ", lineTexts);
        // The order-level note is added after the joined line texts, e.g. "2x Tea, 1x Toast (no
        // sugar)".
        if (!string.IsNullOrWhiteSpace(payload.Note)) name += " (" + payload.Note.Trim() + ")";

        long tableId = 0;
        // The inbox row's own TableName wins over the payload's. A session table name found below
        // overrides both.
        var tableName = !string.IsNullOrWhiteSpace(inboxItem.TableName)
            ? inboxItem.TableName
            : (string.IsNullOrWhiteSpace(payload.TableName) ? null : payload.TableName.Trim());

        // TableId stays 0 unless a known session supplies one.
        if (!string.IsNullOrWhiteSpace(inboxItem.SessionUuid) && sessionsByUuid.TryGetValue(inboxItem.SessionUuid, out var session))
        {
            tableId = session.TableId;
            if (tableNames.TryGetValue(session.TableId, out var sessionTableName) && !string.IsNullOrWhiteSpace(sessionTableName))
                tableName = sessionTableName;
        }

        // Sanal kalemin kimliği, gerçek kalemlerle çakışmasın diye gelen kutusu satırının negatifidir.
        return new KitchenItemView(
            Id: -inboxItem.Id,
            OrderId: 0,
            TableId: tableId,
            TableName: tableName,
            Name: name,
            Quantity: quantity,
            Status: "preparing",
            Station: station,
            CreatedAt: inboxItem.CreatedAt,
            ReadyAt: null,
            InboxItemId: inboxItem.Id);
    }

    /// <summary>
    /// Any result other than an exact "bar" match, including no product or an unknown product, maps
    /// to "kitchen".
    /// </summary>
    private static string ResolveStation(long? productId, IReadOnlyDictionary<long, string> prepByProduct)
        => productId is not null && prepByProduct.TryGetValue(productId.Value, out var s) && s == "bar"
            ? "bar"
            : "kitchen";

    /// <summary>Kalemi verilen mutfak durumuna taşır ve <c>kitchen.item_status</c> olayını giden
    /// kutusuna yazar. Negatif kimlikli (gelen kutusundan gelen sanal) kalemler reddedilir.</summary>
    public async Task<KitchenItemView> SetStatusAsync(long itemId, string status, CancellationToken ct)
    {
        // Negative ids are virtual inbox rows. Example: inbox row 7 is listed as -7, and it can't
        // be changed here.
        if (itemId < 0)
            throw new InvalidOperationException("Bu sipariş gelen kutusundan tamamlanır.");

        // The status is checked before any database lookup. "skipped" is not accepted here.
        if (status != "pending" && status != "preparing" && status != "ready")
            throw new InvalidOperationException("Geçersiz mutfak durumu.");

        // An unknown id throws before anything is changed.
        var item = await _db.OrderItems.FindAsync([itemId], ct)
            ?? throw new KeyNotFoundException($"order item {itemId} not found");

        item.KitchenStatus = status;
        // Leaving "ready" clears the timestamp, and setting "ready" again restarts the 10-minute
        // window.
        item.KitchenReadyAt = status == "ready" ? DateTimeOffset.UtcNow : null;
        var order = await _db.Orders.FindAsync([item.OrderId], ct);
        // Null when either the order or its table is missing.
        var tableName = order is null ? null : (await _db.Tables.FindAsync([order.TableId], ct))?.Name;
        var productId = item.ProductId;
        string station;
        // Items with no product id go straight to "kitchen" without loading products.
        if (productId is not null)
        {
            // Loads every product so that the same rule as ResolveStation applies.
            var prepByProduct = await _db.Products
                .ToDictionaryAsync(p => p.Id, p => p.PrepStation, ct);
            station = ResolveStation(productId, prepByProduct);
        }
        else
        {
            station = "kitchen";
        }

        // The event and the status change are saved by the same SaveChangesAsync call below.
        OutboxWriter.Enqueue(_db, $"kitem-{item.Id}-{status}", "kitchen.item_status",
            new
            {
                itemId = item.Id,
                orderId = item.OrderId,
                orderUuid = CloudOrderUuid(order),
                kitchenStatus = status,
            }, null);

        await _db.SaveChangesAsync(ct);
        // If the order is missing, TableId becomes 0 and CreatedAt becomes the default value.
        return new KitchenItemView(item.Id, item.OrderId, order?.TableId ?? 0, tableName, item.Name, item.Quantity, item.KitchenStatus, station, order?.CreatedAt ?? default, item.KitchenReadyAt, null);
    }
}
