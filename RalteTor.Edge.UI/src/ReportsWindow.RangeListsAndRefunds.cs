/*
 * Renders the date-range report lists of closed table sessions, sold products and quick sales, and
 * handles their refunds and detail dialogs. The session renderer reads `_rangeSessions` through
 * the filter controls and builds both the summary texts and the grid rows. Each row gets its own
 * reopen and refund flags from the user's permissions. The refund handlers collect a reason and
 * PIN in a dialog, post them to the local API, then reload the data and write the outcome into
 * `RangeError`. Revenue figures come from `RevenueOf` for sessions and `NetOfQuickSale` for quick
 * sales.
 */
using System.Globalization;
using System.Net.Http.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;
using Microsoft.Win32;
using Wpf.Ui.Appearance;

namespace RalteTor.Edge.UI;

public partial class ReportsWindow
{
    /// <summary>
    /// Rebuilds every session summary text and the grid rows from `_rangeSessions`, reading the
    /// show-refunded and show-free boxes, the selected kind, the revenue focus and the product
    /// filter. It runs again after the refunded-rows toggle changes.
    /// </summary>
    private void RenderRangeSessions()
    {
        // The two permission checks decide the column header visibility here, and each row
        // receives the same values as flags.
        var mayRefund = Can("session.refund");
        var mayReopen = Can("session.reopen");
        RangeRefundHead.Visibility = mayRefund ? Visibility.Visible : Visibility.Collapsed;
        RangeReopenHead.Visibility = mayReopen ? Visibility.Visible : Visibility.Collapsed;

        // For each table this keeps the highest session Id among non-free, non-refunded sessions.
        // It uses the full list, so filters do not change it. Example: table 5 holds session 10
        // (paid) and session 12 (refunded), so 10 counts as the newest and 12 does not.
        var newestPerTable = _rangeSessions
            .Where(r => !r.IsFree && r.RefundedAt == null)
            .GroupBy(r => r.TableId)
            .ToDictionary(g => g.Key, g => g.Max(r => r.Id));
        // Selecting the "refunded" or "free" kind shows those rows even when the matching box is
        // unchecked.
        var showRefunded = RangeShowRefunded.IsChecked == true || SelectedRangeKind == "refunded";
        var showFree = RangeShowFree.IsChecked == true || SelectedRangeKind == "free";
        var visible = GetVisibleRangeSessions();
        // The hidden counts cover all range sessions, not just the filtered ones, and drop to 0
        // whenever the matching rows are shown. The basis text and the empty message use them.
        var refundedHiddenN = showRefunded ? 0
            : _rangeSessions.Count(r => r.RefundedAt != null);
        var freeHiddenN = showFree ? 0
            : _rangeSessions.Count(r => r.IsFree);
        // Net and discount skip refunded and free rows even when the show-refunded or show-free
        // boxes make them visible. Cancelled rows are not excluded here, but RevenueOf counts them
        // as 0.
        var net = visible.Where(r => r.RefundedAt == null && !r.IsFree).Sum(RevenueOf);
        var discountTotal = visible.Where(r => r.RefundedAt == null && !r.IsFree).Sum(r => r.Discount);
        var count = visible.Count;
        var durationMinutes = visible.Sum(r => r.Minutes);
        // `Math.Round` on a double rounds halves to even. Example: 5 rows totalling 152 minutes
        // gives 30.4, which becomes 30. A zero count skips the division.
        var avgDurationMinutes = count > 0
            ? (int)Math.Round(durationMinutes / (double)count)
            : 0;
        RangeSummaryCountText.Text = $"Adet: {count}";
        RangeSummaryDurationText.Text = "Toplam Süre: " + DurationLabel.Format(durationMinutes);
        RangeSummaryAvgDurationText.Text = count > 0
            ? "Ortalama Süre: " + DurationLabel.Format(avgDurationMinutes)
            : "Ortalama Süre: —";
        var focus = SelectedRevenueFocus;
        // The product filter counts as active only when the selected option carries a non-null Id.
        var productFiltered = RangeProductFilter.SelectedItem is FilterIdOption { Id: not null };
        // The split text is recomputed only when it will be shown. Otherwise it keeps its previous
        // text and is simply collapsed below.
        if (focus == RevenueFocus.Total && !productFiltered)
        {
            var eligible = visible.Where(r => r.RefundedAt == null && !r.IsFree).ToList();
            RangeSummarySplitText.Text = RevenueFocusRules.SplitSummary(
                eligible.Sum(r => r.UsageTotal),
                eligible.Sum(r => r.Discount),
                eligible.Sum(r => r.OrderTotal),
                eligible.Sum(r => r.OrderDiscount),
                _rangeNetHidden,
                Money);
        }
        RangeSummarySplitText.Visibility = focus == RevenueFocus.Total && !productFiltered
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The net line has three cases. Total focus goes through `RangeNetSummaryText`. Any other
        // focus is masked when `_rangeNetHidden` is set, and otherwise sums `FocusedAmount` over
        // the non-refunded, non-free visible rows.
        if (focus == RevenueFocus.Total)
        {
            RangeSummaryNetText.Text = RangeNetSummaryText(net, productFiltered);
        }
        else if (_rangeNetHidden)
        {
            RangeSummaryNetText.Text = RevenueFocusRules.SummaryLabel(focus) + ": •••• ₺";
        }
        else
        {
            var focused = visible.Where(r => r.RefundedAt == null && !r.IsFree)
                .Sum(r => RevenueFocusRules.FocusedAmount(focus, r.UsageTotal,
                    r.OrderTotal, r.Total - r.Discount));
            RangeSummaryNetText.Text = RevenueFocusRules.SummaryLabel(focus) + ": " + Money(focused)
                + " (indirim öncesi)";
        }

        // The cancelled total sums the raw `Total` of the visible cancelled rows. The badge also
        // appears with a zero amount when the "cancelled" kind is selected and no rows match.
        var cancelledRows = visible.Where(r => r.IsCancelled).ToList();
        var cancelledTotal = cancelledRows.Sum(r => r.Total);
        if (cancelledRows.Count > 0 || SelectedRangeKind == "cancelled")
        {
            RangeSummaryCancelledText.Text = $"İptal Tutarı: {RangeMoney(cancelledTotal)} (ciroya girmez)";
            RangeSummaryCancelledBadge.Visibility = Visibility.Visible;
        }
        else
        {
            RangeSummaryCancelledText.Text = "";
            RangeSummaryCancelledBadge.Visibility = Visibility.Collapsed;
        }

        // `countable` leaves out cancelled rows. Under the "cancelled" kind the basis counts
        // cancelled rows instead, and the net is fixed at zero.
        var countable = visible.Count(r => !r.IsCancelled);
        var basis = SelectedRangeKind == "cancelled"
            ? $"{cancelledRows.Count} iptal hesap"
            : $"{countable} satış oturumu";
        if (refundedHiddenN > 0)
            basis += $" · {refundedHiddenN} iade gizli";
        if (freeHiddenN > 0)
            basis += $" · {freeHiddenN} ücretsiz gizli";
        if (SelectedRangeKind == "cancelled")
            RangeSessionCount.Text = $"{basis} · iptal tutarı {RangeMoney(cancelledTotal)} · net {RangeMoney(0)}";
        else
        {
            // The discount part is appended only when the total discount is positive.
            RangeSessionCount.Text = discountTotal > 0
                ? $"{basis} · net {RangeMoney(net)} (iskonto {RangeMoney(discountTotal)})"
                : $"{basis} · net {RangeMoney(net)}";
        }
        // When nothing is visible, the message names the most specific reason: hidden refunds
        // first, then hidden free rows, then a generic no-records text. Example: no visible rows
        // and 3 refunded hidden gives the refund message with 3.
        RangeSessionsEmpty.Text = visible.Count > 0 ? ""
            : refundedHiddenN > 0
                ? $"Bu aralıkta kapanan {refundedHiddenN} hesabın tamamı iade edildi. Görmek için \"İadeleri göster\" kutusunu işaretleyin."
            : freeHiddenN > 0
                ? "Bu aralıkta yalnız ücretsiz hesaplar var. Görmek için Ücretsizleri göster kutusunu işaretleyin."
                : "Bu süzgeç ve zaman penceresinde kayıt bulunamadı.";
        // Sorting happens after the summaries, so row order does not affect any total.
        var visibleRows = SortRangeSessions(visible);
        RangeSessions.ItemsSource = visibleRows.Select(r =>
            {
                // The status comes from the four flags, and the label shown to the user also uses
                // `FreeReason`.
                var status = ResolveSessionStatus(
                    r.IsCancelled, r.IsFree, r.RefundedAt.HasValue, r.IsTransferred);
                var zone = ResolveRowZone(r);
                var statusLabel = SessionStatusLabel.Format(status, r.FreeReason);
                return new SessionRowVm(
                    r.Id,
                    r.TableId,
                    r.TableName,
                    zone,
                    string.IsNullOrWhiteSpace(zone) ? r.TableName : $"{zone} · {r.TableName}",
                    AccessibleLineSpeech.Session(r.TableName, zone, statusLabel),
                    r.Id.ToString(),
                    ToBusinessTime(r.StartedAt).ToString("dd.MM HH:mm", CultureInfo.GetCultureInfo("tr-TR")),
                    ToBusinessTime(r.EndedAt).ToString("dd.MM HH:mm", CultureInfo.GetCultureInfo("tr-TR")),
                    status,
                    statusLabel,
                    VoidButtonText(status),
                    VoidButtonTooltip(status),
                    r.UsageTotal,
                    r.UsageTotal.ToString("N2", TrCulture),
                    r.OrderTotal,
                    r.OrderTotal.ToString("N2", TrCulture),
                    $"{r.Minutes / 60} sa {r.Minutes % 60} dk",
                    r.Minutes,
                    r.Discount,
                    RangeMoney(r.Discount),
                    r.TariffName,
                    r.Total,
                    RangeMoney(r.Total),
                    r.PaymentMethods,
                    string.IsNullOrWhiteSpace(r.TransferNote) ? r.StatusMeta : r.TransferNote!,
                    (r.RefundReason ?? r.CancelReason ?? r.FreeReason ?? r.TransferNote ?? "") == "" ? Visibility.Collapsed : Visibility.Visible,
                    newestPerTable.TryGetValue(r.TableId, out var newestId) && newestId == r.Id,
                    mayReopen,
                    mayRefund,
                    (status is SessionStatusKind.Empty or SessionStatusKind.Free or SessionStatusKind.Transferred) ? Visibility.Visible : Visibility.Collapsed);
            })
            .ToList();
    }
    /// <summary>
    /// Fills the product list from `_rangeProducts`. An empty list clears the rows and shows
    /// `loadError` when one is given, or a default text otherwise. A single product is summarised
    /// by name; several are summarised by total quantity, product count and amount.
    /// </summary>
    private void RenderRangeProducts(string? loadError = null, bool expandWhenProductFiltered = false)
    {
        if (_rangeProducts.Count == 0)
        {
            RangeProducts.ItemsSource = null;
            RangeProductsSummary.Text = "";
            RangeProductsEmpty.Text = loadError ?? "Seçili aralıkta ürün satışı yok.";
            return;
        }

        var totalQty = _rangeProducts.Sum(p => p.Quantity);
        var totalAmount = _rangeProducts.Sum(p => p.Total);
        RangeProductsSummary.Text = _rangeProducts.Count == 1
            ? $"{_rangeProducts[0].Name}: {_rangeProducts[0].Quantity} adet · {Money(_rangeProducts[0].Total)}"
            : $"{totalQty} adet · {_rangeProducts.Count} ürün · {Money(totalAmount)}";
        RangeProductsEmpty.Text = "";
        RangeProducts.ItemsSource = _rangeProducts.Select(p => new ProductReportRowVm
        {
            Name = p.Name,
            QuantityText = $"{p.Quantity} adet",
            AmountText = Money(p.Total)
        }).ToList();

        // This only ever expands the expander; it never collapses it.
        if (expandWhenProductFiltered)
            ExpanderRangeProducts.IsExpanded = true;
    }
    /// <summary>
    /// A non-null `AttributedAmount` wins, even on a free row. Otherwise a free row is 0 and any
    /// other row is `Total` minus `Discount`, clamped at 0. Example: Total 100 and Discount 120
    /// gives 0.
    /// </summary>
    private static decimal NetOf(SessionDto row)
        => row.AttributedAmount ?? (row.IsFree ? 0m : Math.Max(0, row.Total - row.Discount));
    /// <summary>
    /// Same as `NetOf` except that free, cancelled and refunded rows count 0 whatever their
    /// `AttributedAmount`. Example: a refunded row with an attributed amount of 80 contributes 0.
    /// </summary>
    private static decimal RevenueOf(SessionDto row)
        => row.IsFree || row.IsCancelled || row.RefundedAt is not null
            ? 0m
            : (row.AttributedAmount ?? Math.Max(0, row.Total - row.Discount));
    /// <summary>
    /// The row's own zone wins unless it is blank. Otherwise the zone is looked up by table Id,
    /// falling back to an empty string.
    /// </summary>
    private string ResolveRowZone(SessionDto row)
        => !string.IsNullOrWhiteSpace(row.Zone) ? row.Zone!
            : _tableZonesById.TryGetValue(row.TableId, out var z) ? z : string.Empty;
    /// <summary>
    /// Renders the quick sales list. The count includes refunded sales but the net leaves them out.
    /// Example: 4 sales with 1 refunded gives "4 hızlı satış · 1 geri alınmış" plus the net of the
    /// other 3.
    /// </summary>
    private void RenderRangeQuickSales(string? loadError = null)
    {
        var mayRefund = Can("session.refund");
        RangeQuickRefundHead.Visibility = mayRefund ? Visibility.Visible : Visibility.Collapsed;

        var refunded = _rangeQuickSales.Count(r => r.RefundedAt is not null);
        var net = _rangeQuickSales.Where(r => r.RefundedAt is null).Sum(NetOfQuickSale);
        var count = _rangeQuickSales.Count;
        RangeQuickSaleCount.Text = count == 0
            ? ""
            : (refunded > 0
                ? $"{count} hızlı satış · {refunded} geri alınmış · net {RangeMoney(net)}"
                : $"{count} hızlı satış · net {RangeMoney(net)}");
        // An empty list shows `loadError` when one is given, otherwise a default text, and the
        // count text stays blank.
        RangeQuickSalesEmpty.Text = _rangeQuickSales.Count > 0 ? "" : loadError ?? "Bu aralıkta hızlı satış yok.";
        RangeQuickSales.ItemsSource = _rangeQuickSales.Select(r =>
            new QuickSaleRowVm(
                r.Id,
                r.PaidAt is not null
                    ? ToBusinessTime(r.CreatedAt).ToString("dd.MM HH:mm", CultureInfo.GetCultureInfo("tr-TR"))
                      + $" / öd {ToBusinessTime(r.PaidAt!.Value).ToString("dd.MM HH:mm", CultureInfo.GetCultureInfo("tr-TR"))}"
                    : ToBusinessTime(r.CreatedAt).ToString("dd.MM HH:mm", CultureInfo.GetCultureInfo("tr-TR")),
                r.Summary,
                QuickSaleRow.CustomerLabel(r.CafeteriaMember, r.ExternalName, r.ExternalPhone, r.ExternalTagIdMasked),
                r.Total,
                RangeMoney(r.Total),
                r.Discount,
                RangeMoney(r.Discount),
                r.PaymentMethod,
                string.IsNullOrWhiteSpace(r.RefundReason) ? r.Notes : r.RefundReason!,
                r.RefundedAt is null ? Visibility.Collapsed : Visibility.Visible,
                mayRefund,
                (mayRefund && r.RefundedAt is null) ? Visibility.Visible : Visibility.Collapsed)).ToList();
    }
    /// <summary>
    /// The discount is subtracted and the result clamped at 0, so Total 50 with Discount 60 gives
    /// 0. The net summary and the refund dialog amount both use it.
    /// </summary>
    private static decimal NetOfQuickSale(QuickSaleDto row)
        => Math.Max(0, row.Total - row.Discount);
    private void OnToggleRefundedRows(object sender, RoutedEventArgs e)
    {
        // Skips the work until the window has loaded, so toggle events raised while the window is
        // being built do nothing.
        if (!IsLoaded) return;
        UpdateQuickSalesVisibility();
        RenderRangeSessions();
        // Export availability is re-evaluated because the toggle changes which rows are visible.
        RangeCsvBtn.IsEnabled = CanExportRange();
    }
    private async void OnRefundSession(object sender, RoutedEventArgs e)
    {
        // The button's `Tag` must hold the session Id as a long, and the row must still be in
        // `_rangeSessions`; otherwise nothing happens.
        if (sender is not FrameworkElement fe || fe.Tag is not long sessionId) return;
        var row = _rangeSessions.FirstOrDefault(r => r.Id == sessionId);
        if (row is null) return;
        RangeError.Text = "";
        var dlg = new SessionVoidDialog(
            title: "Hesabı İade Et",
            subtitle: $"{row.TableName} · {row.EndedAt.ToLocalTime():dd.MM.yy HH:mm} kapanışı · {Money(row.Total)}",
            warning: "Bu işlem GERİ ALINAMAZ. Tahsilat kasadan düşülür; bakiye, puan, kupon ve stok tersine alınır. Açık vardiya yoksa hareket “vardiya dışı” yazılır; farklı iş gününe ait bir kapanış yönetici PIN'i ister.",
            confirmLabel: "İade Et",
            permissionHeld: Can("session.refund")) { Owner = this };
        // Cancelling the dialog returns before any request is sent.
        if (dlg.ShowDialog() != true) return;
        try
        {
            // A non-success status puts the message from `RefundErrorAsync` into `RangeError` and
            // skips the reload. Thrown exceptions are caught below and shown in the same place.
            var res = await _http.PostAsJsonAsync($"/api/local/sessions/{sessionId}/refund", new { reason = dlg.Reason, pin = dlg.Pin });
            if (!res.IsSuccessStatusCode)
            {
                RangeError.Text = await RefundErrorAsync(res);
                return;
            }

            await ReloadSessionsAsync();
            // `row` was captured before the reload, so the message shows the pre-refund table name
            // and total.
            RangeError.Text = $"{row.TableName}: hesap iade edildi ({Money(row.Total)}).";
        }
        catch (Exception ex) { RangeError.Text = "İade yapılamadı: " + ex.Message; }
    }
    private async void OnRefundQuickSale(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not long orderId) return;
        var row = _rangeQuickSales.FirstOrDefault(r => r.Id == orderId);
        if (row is null) return;
        RangeError.Text = "";
        // The amount is computed before the refund, so the confirmation repeats the same figure
        // that the dialog showed.
        var amountText = Money(NetOfQuickSale(row));
        var dlg = new QuickSaleRefundDialog(
            $"{row.CreatedAt.ToLocalTime():dd.MM.yy HH:mm} · {row.Summary} · {amountText}",
            Can("session.refund")) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var res = await _http.PostAsJsonAsync($"/api/local/orders/{orderId}/refund", new { reason = dlg.Reason, pin = dlg.Pin });
            if (!res.IsSuccessStatusCode)
            {
                RangeError.Text = await RefundErrorAsync(res);
                return;
            }

            // The reload follows the current mode: only recent closed sessions, or the whole
            // range.
            if (RecentClosedOnly) await LoadRecentSessionsAsync();
            else await LoadRangeAsync();
            RangeError.Text = $"Hızlı satış geri alındı ({amountText}).";
        }
        catch (Exception ex) { RangeError.Text = "Hızlı satış geri alınamadı: " + ex.Message; }
    }
    private void OnSessionRowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not long id) return;
        // Marking the event handled stops the double-click from routing any further once it has
        // opened the detail.
        e.Handled = true;
        OpenSessionDetail(id);
    }
    private void OnQuickSaleRowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not long id) return;
        e.Handled = true;
        OpenQuickSaleDetail(id);
    }
    private void OnSessionDetail(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not long id) return;
        OpenSessionDetail(id);
    }
    /// <summary>
    /// Builds the fact list for a session still present in `_rangeSessions` and opens the detail
    /// dialog. At most one status fact is added, chosen in the order cancelled, refunded, free,
    /// transferred; an ordinary row gets none.
    /// </summary>
    private void OpenSessionDetail(long sessionId)
    {
        var row = _rangeSessions.FirstOrDefault(r => r.Id == sessionId);
        if (row is null) return;
        var culture = CultureInfo.GetCultureInfo("tr-TR");
        var zone = ResolveRowZone(row);
        var facts = new List<SessionDetailFact>();
        if (!string.IsNullOrWhiteSpace(zone))
            facts.Add(new SessionDetailFact("Bölüm", zone));
        if (row.IsCancelled)
            facts.Add(new SessionDetailFact("Durum", "İptal"));
        else if (row.RefundedAt is not null)
            facts.Add(new SessionDetailFact("Durum", "İade"));
        else if (row.IsFree)
        {
            facts.Add(new SessionDetailFact("Durum", "Ücretsiz (İkram)"));
            // `FreeReasonText` decides from the free flag whether the free-reason fact is added.
            if (FreeReasonText.ShowsOnDetail(row.IsFree))
                facts.Add(new SessionDetailFact("İkram açıklaması", FreeReasonText.Display(row.FreeReason)));
        }
        else if (row.IsTransferred)
            facts.Add(new SessionDetailFact("Durum", "Aktarıldı"));

        // These facts always follow any zone and status facts, in this fixed order.
        facts.AddRange(
        [
            new SessionDetailFact("Başlangıç", ToBusinessTime(row.StartedAt).ToString("dd.MM HH:mm", culture)),
            new SessionDetailFact("Kullanım", RangeMoney(row.UsageTotal)),
            new SessionDetailFact("Bitiş", ToBusinessTime(row.EndedAt).ToString("dd.MM HH:mm", culture)),
            new SessionDetailFact("Sipariş", RangeMoney(row.OrderTotal)),
            new SessionDetailFact("Süre", $"{row.Minutes / 60} sa {row.Minutes % 60} dk"),
            new SessionDetailFact("İndirim", RangeMoney(row.Discount)),
            new SessionDetailFact("Tarife", row.TariffName),
            new SessionDetailFact("Genel Toplam", RangeMoney(row.Total)),
            new SessionDetailFact("Ödeme", string.IsNullOrWhiteSpace(row.PaymentMethods) ? "—" : row.PaymentMethods),
            new SessionDetailFact("Ödenen", RangeMoney(row.Paid))
        ]);

        var dialog = new SessionDetailDialog(_http, sessionId, row.TableName, facts)
        {
            Owner = this
        };
        // The dialog is modal, and its result is not used.
        dialog.ShowDialog();
    }
}
