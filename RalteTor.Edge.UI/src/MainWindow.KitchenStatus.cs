/*
 * Kitchen-status helpers for the order panel. The per-table kitchen map feeds badge resolution
 * when order lines are built. The signature lets the refresh path skip rewriting the bound
 * collection when nothing visible changed. The chip shows how many member items are still active
 * in the kitchen. Each of the three takes the kitchen gate into account.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

public partial class MainWindow
{
    /// <summary>
    /// Mutfak kuyruğundaki bu masaya ait satırları kalem id → durum haritası olarak getirir.
    /// </summary>
    private async Task<IReadOnlyDictionary<long, string>?> FetchTableKitchenMapAsync(long tableId)
    {
        // Returns null without a request when the kitchen gate is closed, and callers pass this
        // null on as "no kitchen data".
        if (!_kitchenGate.CanRequest)
            return null;
        try
        {
            var rows = await FetchKitchenRowsAsync();
            if (rows is null)
                return null;
            // When the same item id appears in more than one row, the first row's status is kept.
            return rows.Where(k => k.TableId == tableId).GroupBy(k => k.Id).ToDictionary(g => g.Key, g => g.First().Status);
        }
        catch
        {
            // Any failure yields the same null as "no data", so the caller still builds lines,
            // just without kitchen info.
            return null;
        }
    }

    /// <summary>
    /// Yalnızca loop 1-2 sn refresh'inde body scroll zıplayıp gezinmeyi kesmesin diye,
    /// adisyon dökümü imzası değişmedikçe ObservableCollection yeniden yazılmaz.
    /// </summary>
    private static string BuildOrderLinesSignature(
        long? sessionId,
        bool canEditLines,
        bool canAccessKitchen,
        IReadOnlyCollection<OrderLineVm> lines)
    {
        // One tuple is emitted per member item rather than per grouped row, so a change in any
        // merged line's quantity or total changes the signature. The appended list adds each row's
        // QR flag, which the tuples do not carry.
        return OrderLineKitchenStatus.BuildSignature(
            sessionId,
            canEditLines,
            canAccessKitchen,
            lines.SelectMany(l => l.MemberItems.Select(m => (
                m.OrderId,
                m.ItemId,
                (long?)l.ProductId,
                l.Name,
                m.Quantity,
                m.LineTotal,
                l.TransferredFromTable,
                l.KitchenStage,
                l.CanIncrease))))
            + "|" + string.Join(",", lines.Select(l => l.IsQrOrder ? "qr" : ""));
    }

    /// <summary>
    /// Adisyon başlığındaki mutfak chip'i, mutfakta bekleyen kalem sayısından hesaplanır.
    /// </summary>
    private void UpdateOrderKitchenChip(IReadOnlyCollection<OrderLineVm> lines)
    {
        if (OrderKitchenChip is null || OrderKitchenChipText is null)
            return;

        // The row's stage is repeated once per member, so a grouped row with three member items
        // counts three times.
        var pending = OrderLineKitchenStatus.CountActiveInKitchen(
            lines.SelectMany(l => l.MemberItems.Select(_ => l.KitchenStage)),
            _kitchenGate.CanRequest);
        OrderKitchenChipText.Text = OrderLineKitchenStatus.FormatChipText(pending);
        OrderKitchenChip.Visibility = pending > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The order lines header follows the chip and is hidden whenever the chip is.
        OrderLinesHeader.Visibility = OrderKitchenChip.Visibility;
    }
}
