/*
 * Turns newly added adisyon items and table-QR customer orders into station tickets, and also
 * declares the StockView record of a product's stock and catalog fields. Each dispatch entry point
 * looks up each product's PrepStation, maps it to a printer role, and groups items that share a
 * role into one ticket. Every ticket then goes through DispatchAsync, which drops it if that
 * station is disabled or its printer is not configured, and otherwise enqueues a print job on the
 * shared queue. Both entry points catch and log any exception, so ticket problems never reach the
 * caller's order flow. ReprintAsync takes a failed ticket back from the queue and prints it again.
 */
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Positional record in which every parameter after Low is optional, so callers can leave out the
/// catalog fields, which then default to null or zero.
/// </summary>
public sealed record StockView(
    long ProductId,
    string Name,
    decimal Stock,
    bool TracksStock,
    bool Low,
    long? CategoryId = null,
    string? CategoryName = null,
    decimal Price = 0m,
    string? Barcode = null,
    decimal MinStock = 0m,
    // Ürünün hazırlandığı istasyon.
    string? PrepStation = null);

/// <summary>
/// İstasyon fişi kuyruğu: Adisyona giden her sipariş ürünü, hazırlandığı istasyonun
/// fiş sırasına girer ve ayrı bir fiş olarak basılır.
/// <para>Tetik noktaları (her biri kalemi ÜRÜNÜN KENDİ prepStation'ına yönlendirir):
/// personel panelinde adisyona sipariş eklemek, masa QR'ından gelen müşteri siparişi.
/// İstasyonun kendi yazıcı rolü (her ürünün <see cref="SnapshotProduct.PrepStation"/>'ı) kullanılır.</para>
/// <para>Fişi basamaz (yazıcı seçili değil, istasyon kapalı vb.) sipariş yine de kaydedilmiştir; arızalı
/// fişler tekrar basılabilir (<see cref="ReprintAsync"/>).</para>
/// </summary>
public sealed class StationTicketService
{
    private readonly EdgeDbContext db;
    private readonly PrinterSettingsService printers;
    private readonly StationTicketQueue queue;
    private readonly ILogger<StationTicketService> logger;

    /// <summary>İstasyon fişine yönlendirilecek kalemlerin KitchenStatus değeri.</summary>
    public const string PendingKitchenStatus = "pending";

    /// <summary>
    /// Injectable clock that falls back to the system clock; it supplies each ticket's timestamp,
    /// so tests can fix the time.
    /// </summary>
    private readonly TimeProvider _clock;

    public StationTicketService(EdgeDbContext db, PrinterSettingsService printers, StationTicketQueue queue, ILogger<StationTicketService> logger, TimeProvider? clock = null)
    {
        this.db = db;
        this.printers = printers;
        this.queue = queue;
        this.logger = logger;
        _clock = clock ?? TimeProvider.System;
    }

    public async Task DispatchOrderItemsAsync(LocalOrder order, IReadOnlyCollection<LocalOrderItem> items, string? addedBy, CancellationToken ct)
    {
        try
        {
            // Only items that already have a stored Id, carry a product, and are still in the
            // pending kitchen status are routed; any other item produces no ticket.
            var routed = items.Where(i => i.Id > 0 && i.ProductId.HasValue && i.KitchenStatus == PendingKitchenStatus).ToList();
            if (routed.Count == 0) return;

            var productIds = routed.Select(i => i.ProductId!.Value).Distinct().ToList();
            var prepStations = await db.Products.AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.PrepStation, ct);

            var subject = await SubjectAsync(order.TableId, ct);
            var now = _clock.GetUtcNow();

            // Aynı istasyona giden kalemler AYNI fişe düşer; farklı istasyonlar ayrı fiş, ayrı yazıcı.
            // Grup anahtarı = istasyonun yazıcı rolü — bilinmeyen/istasyonsuz kalem fiş basmaz
            // (yönlendirilecek yer yok).
            var groups = routed
                .Select(item => (item, stationRole: PrinterRoles.ForPrepStation(prepStations.GetValueOrDefault(item.ProductId!.Value))))
                .Where(entry => entry.stationRole is not null)
                .GroupBy(entry => entry.stationRole!);

            foreach (var g in groups)
            {
                // Sorting makes the key independent of input order: items 12, 7 and 9 give
                // "7,9,12", so the ticket id becomes "{role}:items:7,9,12".
                var idKey = string.Join(',', g.Select(entry => entry.item.Id).Order());
                // Staff-added lines carry only name and quantity; the per-line note is always null
                // here.
                var lines = g.Select(entry => new StationTicketLine(entry.item.Name, entry.item.Quantity, null)).ToList();
                await DispatchAsync(
                    new StationTicket($"{g.Key}:items:{idKey}", g.Key, subject, order.Id, now, lines, addedBy, null, false),
                    ct);
            }
        }
        catch (Exception ex)
        {
            // Fiş hazırlamanın kendisi bozulsa bile sipariş kaydını düşürmeyelim.
            logger.LogError(ex, "Adisyon #{OrderId} için istasyon fişi hazırlanamadı; sipariş kaydedildi, fiş basılmadı.", order.Id);
        }
    }

    public async Task DispatchQrOrderAsync(CustomerInboxItem inboxItem, CustomerOrderCommandPayload payload, LocalSession session, CancellationToken ct)
    {
        try
        {
            var payloadLines = payload.Items;
            // A QR order with no lines, or with a null line list, produces no ticket.
            if (payloadLines is null || payloadLines.Count == 0) return;

            var productIds = payloadLines.Select(l => l.CloudProductId).Distinct().ToList();
            // İstasyon, ürün kataloğunun güncel değerinden okunur.
            var products = await db.Products.AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => new { p.Name, p.PrepStation }, ct);

            var subject = await SubjectAsync(session.TableId, ct);
            var now = _clock.GetUtcNow();

            // Aynı istasyona giden kalemler AYNI fişe düşer — bkz. DispatchOrderItemsAsync.
            var groups = payloadLines
                .Where(line => line.Quantity > 0 && products.ContainsKey(line.CloudProductId))
                .Select(line => (line, product: products[line.CloudProductId], stationRole: PrinterRoles.ForPrepStation(products[line.CloudProductId].PrepStation)))
                .Where(entry => entry.stationRole is not null)
                .GroupBy(entry => entry.stationRole!);

            foreach (var g in groups)
            {
                // The name sent in the payload is preferred and trimmed; if it is blank, the
                // catalog name is used instead.
                var lines = g.Select(entry => new StationTicketLine(
                    string.IsNullOrWhiteSpace(entry.line.Name) ? entry.product.Name : entry.line.Name.Trim(),
                    entry.line.Quantity,
                    entry.line.Note)).ToList();
                // The ticket id is built from the inbox item id, so one QR order yields at most
                // one ticket per role. No adisyon id is attached, the sender is shown as "MASA
                // QR", and the payload's order-level note is passed along.
                await DispatchAsync(
                    new StationTicket($"{g.Key}:inbox:{inboxItem.Id}", g.Key, subject, null, now, lines, "MASA QR", payload.Note, false),
                    ct);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "QR siparişi (gelen kutusu #{InboxId}) için istasyon fişi hazırlanamadı; sipariş onaylandı, fiş basılmadı.", inboxItem.Id);
        }
    }

    /// <summary>Başarısız-fiş kaydını tekrar basar. <c>null</c>:
    /// böyle bir kayıt yok.</summary>
    public async Task<ReceiptPrintResult?> ReprintAsync(long failureId, CancellationToken ct)
    {
        // An unknown failure id makes the method return null rather than a failed result.
        var ticket = queue.FailedTicket(failureId);
        if (ticket is null) return null;

        var printer = await printers.GetAsync(ticket.Role, ct);
        // With no printer chosen for the role, a failed result is returned with a message telling
        // the user to pick the printer in settings and retry.
        if (!printer.Configured)
        {
            return new ReceiptPrintResult(false, "-", null, $"{PrinterRoles.StationLabel(ticket.Role)} yazıcısı seçili değil. Ayarlar → Yazıcı'dan seçip yeniden deneyin.", null);
        }

        return await queue.ReprintAsync(failureId, ticket, printer);
    }

    private async Task DispatchAsync(StationTicket ticket, CancellationToken ct)
    {
        bool enabled;
        // Only the exact role "bar" checks the bar setting; every other role is governed by the
        // kitchen-enabled setting.
        if (ticket.Role == "bar")
        {
            enabled = await SettingsService.BarEnabledAsync(db, ct);
        }
        else
        {
            enabled = await SettingsService.KitchenEnabledAsync(db, ct);
        }
        // A disabled station returns without enqueueing or logging anything.
        if (!enabled) return;

        var printer = await printers.GetAsync(ticket.Role, ct);
        // An unconfigured printer also ends dispatch silently, without a job.
        if (!printer.Configured)
        {
            return;
        }

        // Printing is left to the queue; this method does not wait for a print result.
        queue.Enqueue(new StationPrintJob(ticket, printer));
    }

    private async Task<string> SubjectAsync(long tableId, CancellationToken ct)
    {
        // Table id 0 stands for a counter quick sale. A table id that is not found in the database
        // falls back to "Masa #id".
        if (tableId == 0) return "Tezgah (Hızlı Satış)";
        var table = await db.Tables.AsNoTracking().FirstOrDefaultAsync(t => t.Id == tableId, ct);
        return table?.Name ?? $"Masa #{tableId}";
    }
}
