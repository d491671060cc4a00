/*
 * Handles three main-window actions: saving the business settings, taking a partial payment from
 * an open session, and changing a session's time limit. Saving compares each control with the last
 * loaded settings snapshot and passes only the keys whose value differs to SaveSettingsAsync. The
 * split-bill handler reads the remaining amount from the server's session list, requires an open
 * shift, asks a dialog for the amount and method, and posts a collect request. It then reloads the
 * tables and selects the table again. The time-limit handler checks permission and lets its dialog
 * quote and submit through callbacks, then reports the result and refreshes the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Printing;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Wpf.Ui.Controls;
using RalteTor.Edge.Shared;
using Forms = System.Windows.Forms;

namespace RalteTor.Edge.UI;

// Kafe server'ının /api/local/* endpoint'leriyle konuşan yerel panel.
public partial class MainWindow : FluentWindow
{
    // --------------------------------------------------------------------
    // Ayarlar ekranı
    // --------------------------------------------------------------------

    private async void OnSaveBusinessSettings(object sender, RoutedEventArgs e)
    {
        // With no loaded snapshot there is nothing to compare against, so the save is refused
        // rather than sending every field.
        var cur = _settings;
        if (cur == null)
        {
            ShowSaveLine(BusinessSaveLine, "Ayarlar okunamadı — kaydetmeden önce Geri Al ile tazeleyin.", false);
            return;
        }
        var changes = new Dictionary<string, object?>(StringComparer.Ordinal);
        Change("discount_max_percent", (decimal)(SetMaxDiscount.Value ?? 0), cur.MaxDiscountPercent);
        // Empty numeric boxes fall back to a default before the comparison: an empty low-stock box
        // reads as 5, so it is sent only when the stored threshold is not 5.
        Change("low_stock_threshold", (int)(SetLowStock.Value ?? 5), (int?)cur.LowStockThreshold);
        Change("session_start_tolerance_minutes", (int)(SetStartTolerance.Value ?? 0), cur.SessionStartToleranceMinutes);
        Change("session_expiry_tolerance_minutes", (int)(SetExpiryTolerance.Value ?? 1), cur.SessionExpiryToleranceMinutes);
        Change("consoles_interval_seconds", (int)(SetConsoleInterval.Value ?? 60), cur.ConsolesIntervalSeconds);
        Change("consoles_probe_timeout_seconds", (int)(SetConsoleProbeTimeout.Value ?? 3), cur.ConsolesProbeTimeoutSeconds);
        Change("consoles_freshness_minutes", (int)(SetConsoleFreshness.Value ?? 3), cur.ConsolesFreshnessMinutes);
        // A null footer on either side counts as empty text, so an empty box against a null stored
        // footer sends nothing.
        var footer = SetReceiptFooter.Text ?? string.Empty;
        if (!string.Equals(footer, cur.ReceiptFooterMessage ?? string.Empty, StringComparison.Ordinal))
            changes["receipt_footer_message"] = footer;
        Change("allow_negative_stock", SetAllowNegativeStock.IsChecked == true, cur.AllowNegativeStock);
        Change("auto_close_expired_sessions", SetAutoCloseExpired.IsChecked == true, cur.AutoCloseExpiredSessions);
        Change("auto_print_receipt", SetAutoPrintReceipt.IsChecked == true, cur.AutoPrintReceipt);
        Change("kitchen_enabled", SetKitchenEnabled.IsChecked == true, cur.KitchenEnabled);
        Change("bar_enabled", SetBarEnabled.IsChecked == true, cur.BarEnabled);
        Change("kitchen_route_cashier_orders", SetKitchenRouteCashierOrders.IsChecked == true, cur.KitchenRouteCashierOrders);
        Change("highest_min_charge", SetHighestMinCharge.IsChecked == true, cur.HighestMinCharge);
        Change("min_charge_per_tariff_period", SetMinChargePerTariffPeriod.IsChecked == true, cur.MinChargePerTariffPeriod);
        // No selection, or a Tag that is not a string, counts as "off", and a null stored mode is
        // also "off".
        var qrMode = SetQrTableOpenMode.SelectedItem is ComboBoxItem qci ? qci.Tag as string ?? "off" : "off";
        if (!string.Equals(qrMode, cur.QrTableOpenMode ?? "off", StringComparison.Ordinal))
            changes["qr_table_open_mode"] = qrMode;
        Change("qr_waiter_call_enabled", SetQrWaiterCallEnabled.IsChecked == true, cur.QrWaiterCallEnabled);
        Change("qr_check_request_enabled", SetQrCheckRequestEnabled.IsChecked == true, cur.QrCheckRequestEnabled);
        Change("customer_app_show_history", SetCustomerAppShowHistory.IsChecked == true, cur.CustomerAppShowHistory);
        Change("customer_signup_requires_approval",
            SetCustomerSignupRequiresApproval.IsChecked == true, cur.CustomerSignupRequiresApproval);
        await SaveSettingsAsync(changes, BusinessSaveBtn, BusinessSaveLine);

        // Adds the key only when the new value differs from the stored one; a null stored value
        // always differs, so the value is sent.
        void Change<T>(string key, T value, T? current) where T : struct
        {
            if (!Nullable.Equals<T>(value, current))
                changes[key] = value;
        }
    }

    // Hesap bölme: seçili masanın açık oturumundan kalan tutarın bir kısmı
    // tahsil edilir. Bölme diyaloğu (SplitBillDialog) tutarı ve ödeme
    // yöntemini sorar; onaylanırsa `POST /api/local/sessions/{id}/collect` çağrılır.
    private async void OnSplitBill(object sender, RoutedEventArgs e)
    {
        if (_selectedTableId is not { } id) return;
        var table = _tables.FirstOrDefault(x => x.Id == id);
        // Requires an occupied table with a session id; a free table or one without a local
        // session stops here.
        if (table is not { Occupied: true, SessionId: { } sid })
        {
            StatusError("Hesap bölmek için açık (yerel) bir oturum seçin.");
            return;
        }
        try
        {
            // Bu seans'ın SNAPSHOT'ına bakıyoruz — admin'e gösterilen kalan
            // tutar sunucudaki güncel kalan tutardır.
            var sessions = await Http.GetFromJsonAsync<JsonElement>("/api/local/sessions");
            // Stays 0 when the session is not in the list or its remainingAmount is missing or not
            // a number.
            decimal collectTotal = 0m;
            bool found = false;
            if (sessions.ValueKind == JsonValueKind.Array)
                foreach (var el in sessions.EnumerateArray())
                    if (el.TryGetProperty("id", out var idProp) && idProp.GetInt64() == sid)
                    {
                        collectTotal = el.TryGetProperty("remainingAmount", out var rp)
                            && rp.ValueKind == JsonValueKind.Number ? rp.GetDecimal() : 0m;
                        found = true;
                        break;
                    }
            // Anything under one kuruş counts as nothing to split, e.g. a remaining amount of
            // 0.004 is rejected.
            if (!found || collectTotal < 0.01m)
            {
                StatusError($"{table.Name}: bölünecek kalan tutar yok.");
                return;
            }
            // Parça ödeme = tahsilat (nakit girer): kasa açık olmalı.
            if (!await EnsureShiftOpenAsync()) return;
            var dlg = new SplitBillDialog(table.Name, collectTotal) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // Made once per confirmed dialog and sent as idempotencyKey, so each split request
            // carries its own key.
            var key = Guid.NewGuid().ToString("N");
            var resp = await Http.PostAsJsonAsync(
                $"/api/local/sessions/{sid}/collect",
                new { amount = dlg.Amount, method = dlg.Method, idempotencyKey = key });
            if (!resp.IsSuccessStatusCode)
            {
                var err = await ServerErrorAsync(resp, "hata");
                StatusError($"Tahsilat alınamadı: {err}");
                return;
            }
            // Reloading replaces the table objects, so the table is found again by id before it is
            // reselected, which shows the new remaining amount.
            await LoadTablesAsync();
            var fresh = _tables.FirstOrDefault(x => x.Id == id);
            if (fresh != null) await SelectAsync(fresh);
            // Worked out locally from the snapshot taken before the dialog: 250.00 remaining minus
            // 100.00 collected shows 150.00, and an amount above the remainder shows 0.00.
            var kalan = Math.Max(0m, collectTotal - dlg.Amount);
            Status($"{table.Name}: ₺{dlg.Amount:N2} {(dlg.Method == "card" ? "kart" : "nakit")} tahsil edildi. Kalan: ₺{kalan:N2}");
            Feed($"{table.Name}: Parçalı tahsilat ₺{dlg.Amount:N2} ({(dlg.Method == "card" ? "kart" : "nakit")}) · Kalan ₺{kalan:N2}", "money", "payment.partial");
        }
        catch (Exception ex) { SetConn(false); StatusError($"Hesap bölme tamamlanamadı: {ex.GetType().Name}: {ex.Message}"); }
    }

    // -------------------------- Süre sınırı / sonsuz ----------------------
    // Açık oturumun süre sınırını değiştirir (toplam dakika, peşin tutar
    // karşılığı ya da süresiz).
    private async void OnTimeLimit(object sender, RoutedEventArgs e)
    {
        // Leaves move mode first, so a pending table move does not carry into this action.
        CancelMoveMode();
        if (_selectedTableId is not { } id) return;
        var table = _tables.FirstOrDefault(x => x.Id == id);
        if (table?.SessionId is not { } sid) return;
        if (!CanAny(TimeLimitPermission.AnyOf))
        {
            StatusError("Süre sınırını değiştirmek için yetkiniz yok.");
            return;
        }
        // Both callbacks are bound to this session id. Quoting and submitting run inside the
        // dialog, so after it closes only the reporting is left.
        var dlg = new TimeLimitDialog(table.Name,
            (mode, minutes, amount) => QuoteSessionTimeAsync(sid, minutes, amount),
            submission => SubmitTimeLimitAsync(sid, submission))
        { Owner = this };
        // Whether an approver PIN is needed comes from the approval policy loaded from the server
        // and the user's permissions, and is set before the dialog is shown.
        dlg.ApproverPinNeeded = ApprovalPinRule.NeedsApproverPin(
            await ApprovalPolicyClient.LoadAsync(Http), _perms,
            ApprovalAction.ExtendTimeLimit);
        if (dlg.ShowDialog() != true) return;
        // A confirmed dialog that recorded no submission has nothing to report.
        if (dlg.Submitted is not { } sub) return;
        // Builds the text for the new limit from the mode: unlimited, an amount for prepaid time,
        // or a total in minutes.
        string kalan = sub.Mode == TimeLimitMode.Unlimited ? "süresiz"
            : sub.Mode == TimeLimitMode.Prepaid
                ? $"{TimeLimitRules.Money(sub.TotalAmount ?? 0)} karşılığı"
                : $"toplam {sub.TotalMinutes} dk";
        // The prepaid part is added only when extra money was taken, with its method shown as card
        // or cash.
        string para = sub.PrepaidDelta > 0
            ? $" · peşin {TimeLimitRules.Money(sub.PrepaidDelta)} ({(sub.PrepaidMethod == "card" ? "kart" : "nakit")})"
            : "";
        string msg = $"{table.Name}: süre sınırı {kalan}{para}.";
        Status(msg);
        Feed(msg, "open", "session.time");
        // Refreshes the selected table so it shows the session's new limit.
        await RefreshSelectionAsync();
    }
}
