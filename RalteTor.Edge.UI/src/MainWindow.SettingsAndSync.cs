/*
 * Drives the settings, stock and sync parts of the main window by calling the local Edge Core HTTP
 * API and mapping the replies onto WPF controls. Stock changes and settings saves post a request
 * and then reload from the server, so the screen reflects stored values rather than what was
 * typed. Settings are read into `_settings`, which the render methods, the station visibility
 * logic and the save handlers all share; when the read fails `_settings` becomes null and the
 * cards switch to warning text and hide their save panels. Checkout visibility lives in
 * `_checkoutVisibility` and `_checkoutRows`, and the save handler diffs the rows against the last
 * loaded state.
 */
using RalteTor.Edge.Shared;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WpfUiCtrls = Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

public partial class MainWindow
{
    /// <summary>
    /// Shared by the stock buttons: the button's Tag must carry the `StockItem`. The new absolute
    /// stock, not the delta, is sent; for example, stock 3 with delta -1 posts 2, while stock 0
    /// with delta -1 gives -1 and returns before any request.
    /// </summary>
    private async Task AdjustStock(object sender, decimal delta)
    {
        if (sender is WpfUiCtrls.Button b && b.Tag is StockItem item)
        {
            decimal nv = item.Stock + delta;
            if (nv < 0) return;
            // `_stockBusy` is tested and set with no await in between, so a second click while a
            // stock request is in flight is dropped rather than queued.
            if (_stockBusy) return;
            // A fresh correlation id is made for each attempt and travels in the request body.
            var correlationId = Guid.NewGuid().ToString("N");
            _stockBusy = true;
            try
            {
                var r = await Http.PostAsJsonAsync("/api/local/stock/adjust",
                            new AdjustStockRequest(item.ProductId, nv, "manuel", correlationId));
                // A rejected request keeps the list as it is and shows the server's reason, or the
                // given fallback text.
                if (!r.IsSuccessStatusCode)
                {
                    StatusError($"Stok güncellenemedi: {await ServerErrorAsync(r, "ürün uygun değil")}");
                    return;
                }
                _stockSig = "";               // bir sonraki tik listeyi tazeler → değişen satır güncellenir
                await LoadStockAsync();
            }
            catch { SetConn(false); }   // ağ/bağlantı hatası
            finally { _stockBusy = false; }
        }
    }

    // Depo girişi: toptancıdan gelen mal — adet + (opsiyonel) alış fiyatı.
    private async void OnStockEntry(object sender, RoutedEventArgs e)
    {
        // The pattern match requires both a WPF UI button and a `StockItem` Tag; anything else is
        // ignored.
        if (sender is not WpfUiCtrls.Button { Tag: StockItem item }) return;
        // Çocuk pencere ana pencereye sahiptir.
        var dlg = new StockEntryDialog(item.Name) { Owner = this };
        // The busy check runs only after the dialog closes, so a quantity entered while another
        // stock request is running is discarded without a message.
        if (dlg.ShowDialog() != true) return;
        if (_stockBusy) return;
        var correlationId = Guid.NewGuid().ToString("N");
        _stockBusy = true;
        try
        {
            var r = await Http.PostAsJsonAsync("/api/local/stock/entry",
                        new StockEntryRequest(item.ProductId, dlg.Quantity, dlg.UnitCost, correlationId));
            if (!r.IsSuccessStatusCode)
            {
                StatusError($"Mal girişi yapılamadı: {await ServerErrorAsync(r, "geçersiz miktar/ürün")}");
                return;
            }
            // Clearing the signature before reloading mirrors `AdjustStock`, so the changed row is
            // picked up.
            _stockSig = "";
            await LoadStockAsync();
        }
        catch { SetConn(false); }
        finally { _stockBusy = false; }
    }

    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        await LoadActiveAsync();
    }

    // Kasa politikası: buluttan senkronize edilen ödeme ekranı görünürlüğü. Okunamazsa
    // güvenli varsayılan (tüm seçenekler görünür) kullanılır.
    private async Task<CheckoutVisibilityDto> FetchCheckoutVisibilityAsync()
    {
        try
        {
            // A null body and an HTTP or JSON failure both fall back to `AllVisible` with the
            // availability flag cleared; exceptions of other types reach the caller before the
            // card is rendered.
            var dto = await Http.GetFromJsonAsync<CheckoutVisibilityDto>("/api/local/checkout-visibility", Json);
            if (dto is null)
            {
                _checkoutVisibility = CheckoutVisibilityDto.AllVisible;
                _checkoutVisibilityAvailable = false;
            }
            else
            {
                _checkoutVisibility = dto;
                _checkoutVisibilityAvailable = true;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            _checkoutVisibility = CheckoutVisibilityDto.AllVisible;
            _checkoutVisibilityAvailable = false;
        }
        // The card is re-rendered on every path that completes, so its state line always matches
        // the flag just set.
        RenderCheckoutPolicyCard();
        return _checkoutVisibility;
    }

    /// <summary>
    /// Rebuilds the checkout policy card from `_checkoutVisibility` and
    /// `_checkoutVisibilityAvailable`; callers must set those first.
    /// </summary>
    private void RenderCheckoutPolicyCard()
    {
        var canManage = Can("settings.manage");
        // The same `_checkoutRows` collection is refilled rather than replaced, because
        // `OnSaveCheckoutVisibility` reads the user's toggles back from it.
        _checkoutRows.Clear();
        foreach (var row in CheckoutPolicyRows(_checkoutVisibility, canManage)) _checkoutRows.Add(row);
        CheckoutPolicyItems.ItemsSource = _checkoutRows;
        CheckoutPolicyState.Text = _checkoutVisibilityAvailable
            ? "Buluttan senkronize edilen etkin kasa politikası"
            : "Güvenli varsayılan — politika okunamadı, tüm seçenekler kullanılabilir";
        // A resource reference, not a fixed brush, is used so the colour follows the current theme
        // resources.
        CheckoutPolicyState.SetResourceReference(TextBlock.ForegroundProperty,
            _checkoutVisibilityAvailable ? "Ink" : "StWarn");
        CheckoutSavePanel.Visibility = canManage ? Visibility.Visible : Visibility.Collapsed;
        CheckoutPolicyHint.Text = canManage
            ? "Değişiklikler kuyruğa yazılır ve ilk senkronda buluta gider; bütün şubede geçerli olur."
            : "Bu ayarları düzenlemek için işletme ayarları yetkisi gerekir. Görünen değerler kasada şu anda etkili olan ayardır.";
    }

    /// <summary>
    /// Each row's key is the cloud setting key sent on save and must match an arm in
    /// `CheckoutFlag`. Rows are editable only when the caller passes true.
    /// </summary>
    private static IReadOnlyList<CheckoutPolicyItem> CheckoutPolicyRows(CheckoutVisibilityDto visibility, bool editable) =>
    [
        new CheckoutPolicyItem("checkout_show_cash", "Nakit", visibility.ShowCash, editable),
        new CheckoutPolicyItem("checkout_show_card", "Kart", visibility.ShowCard, editable),
        new CheckoutPolicyItem("checkout_show_mixed", "Karma ödeme", visibility.ShowMixed, editable),
        new CheckoutPolicyItem("checkout_show_customer_balance", "Müşteri bakiyesi", visibility.ShowCustomerBalance, editable),
        new CheckoutPolicyItem("checkout_show_discount", "İskonto", visibility.ShowDiscount, editable),
        new CheckoutPolicyItem("checkout_show_coupon", "Kupon", visibility.ShowCoupon, editable),
        new CheckoutPolicyItem("checkout_show_points", "Puan", visibility.ShowPoints, editable),
        new CheckoutPolicyItem("checkout_show_bonus_minutes", "Bonus dakika", visibility.ShowBonusMinutes, editable),
        new CheckoutPolicyItem("checkout_show_qr", "QR ödeme", visibility.ShowQr, editable),
        new CheckoutPolicyItem("checkout_show_credit", "Veresiye", visibility.ShowCredit, editable)
    ];

    private async void OnReloadSettings(object sender, RoutedEventArgs e)
        => await LoadBusinessSettingsAsync();

    /// <summary>
    /// On success, settings also feed the module watcher and overwrite the checkout visibility
    /// state. On an HTTP or JSON failure `_settings` becomes null, but the previous checkout state
    /// is kept.
    /// </summary>
    private async Task LoadBusinessSettingsAsync()
    {
        try
        {
            _settings = await Http.GetFromJsonAsync<SettingsView>("/api/local/settings", Json);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            _settings = null;        // Edge kapalı/gövde biçimi geçersiz — yansıt, uydurma
        }
        if (_settings is { } applied)
        {
            _moduleWatch.Adopt(applied.Modules);
            _checkoutVisibility = applied.Checkout;
            _checkoutVisibilityAvailable = applied.CloudDelivered;
        }
        // The renders run even when the read failed, so every card shows the unreadable state and
        // hides its save controls.
        RenderCheckoutPolicyCard();
        RenderBusinessPolicyCard();
        ApplyStationVisibility();
        ApplyMenuVisibility();
    }

    // İstasyon geçiş düğmelerini ve aktif istasyon penceresinin görünürlüğünü uygular.
    private void ApplyStationVisibility()
    {
        // Each station needs the kitchen gate and its own view permission; a missing settings
        // object counts as the station being enabled.
        var kitchenVisible = _kitchenGate.CanRequest
                             && Can("kitchen.view");
        var barVisible = _kitchenGate.CanRequest
                         && Can("bar.view");
        // Example: `KitchenEnabled` false, `BarEnabled` true and bar.view granted gives kitchen
        // collapsed, bar visible, and the kitchen nav still visible because one station remains.
        var showKitchen = (_settings?.KitchenEnabled ?? true) && kitchenVisible;
        var showBar = (_settings?.BarEnabled ?? true) && barVisible;

        KdsKitchen.Visibility = showKitchen ? Visibility.Visible : Visibility.Collapsed;
        KdsBar.Visibility = showBar ? Visibility.Visible : Visibility.Collapsed;
        NavKitchen.Visibility = (showKitchen || showBar) && _kitchenGate.CanRequest
            ? Visibility.Visible : Visibility.Collapsed;

        // Görünmeyen istasyonun KDS modu aktif kalmış olabilir → tümüne düş.
        if ((!showKitchen && _kdsStation == "kitchen") ||
            (!showBar && _kdsStation == "bar"))
            KdsAll.IsChecked = true;
        // If the kitchen nav disappears while it is the active page, the tables page is selected
        // so the user is not left on a hidden view.
        if (NavKitchen.Visibility != Visibility.Visible && _active == "kitchen")
            NavMasalar.IsChecked = true;
    }

    /// <summary>
    /// Editor enablement is applied before the null check, so with no settings the editors follow
    /// permission alone while the save panels are collapsed below.
    /// </summary>
    private void RenderBusinessPolicyCard()
    {
        var canManage = Can("settings.manage");
        BusinessSavePanel.Visibility = canManage ? Visibility.Visible : Visibility.Collapsed;
        foreach (var editor in BusinessEditors()) editor.IsEnabled = canManage;
        // Sadakat politika paneli ayrı kaydedilir.
        LoyaltyPolicySavePanel.Visibility = canManage ? Visibility.Visible : Visibility.Collapsed;
        SetLoyaltyVerificationRequired.IsEnabled = canManage;
        SetVisitMinMinutes.IsEnabled = canManage;
        SetVisitMinAmount.IsEnabled = canManage;
        SettingsReceiptCard.Render(_settings, canManage);
        // With no settings, the save panels made visible above are collapsed again, so saving is
        // impossible until a reload succeeds.
        if (_settings is not { } s)
        {
            BusinessPolicyState.Text = "Ayarlar okunamadı — Edge Core'a ulaşılamıyor";
            LoyaltyPolicyState.Text = "Sadakat politikası okunamadı — Edge Core'a ulaşılamıyor";
            LoyaltyPolicyState.SetResourceReference(TextBlock.ForegroundProperty, "StWarn");
            LoyaltyPolicySavePanel.Visibility = Visibility.Collapsed;
            BusinessPolicyState.SetResourceReference(TextBlock.ForegroundProperty, "StWarn");
            BusinessSavePanel.Visibility = Visibility.Collapsed;
            return;
        }
        // Pending sync takes precedence over cloud delivery, so saved but unsent values are never
        // labelled as synced.
        BusinessPolicyState.Text = s.PendingSync
            ? "Kaydedilen ayarlar buluta gönderilmeyi bekliyor"
            : s.CloudDelivered
                ? $"Buluttan senkronize edilen ayarlar (sürüm {s.Revision})"
                : "Bulut henüz ayar göndermedi — görünen değerler kasanın yerel varsayılanlarıdır";
        BusinessPolicyState.SetResourceReference(TextBlock.ForegroundProperty,
            s.PendingSync ? "StWarn" : "Ink");
        BusinessPolicyHint.Text = canManage
            ? "Konsol keşif/otomasyon ŞALTERİ kasadan çevrilemez; buradan yalnız zamanlama sayıları düzenlenir."
            : "Bu ayarları düzenlemek için işletme ayarları yetkisi gerekir.";

        SetMaxDiscount.Value = (double)s.MaxDiscountPercent;
        // Nullable fields fall back to the same defaults the save handler uses, so an untouched
        // form saves the values it displays.
        SetLowStock.Value = (double)(s.LowStockThreshold ?? 5);
        SetStartTolerance.Value = s.SessionStartToleranceMinutes ?? 30;
        SetConsoleInterval.Value = s.ConsolesIntervalSeconds;
        SetConsoleProbeTimeout.Value = s.ConsolesProbeTimeoutSeconds;
        SetConsoleFreshness.Value = s.ConsolesFreshnessMinutes;
        // Alt bilgi yoksa kutu boş kalır.
        SetReceiptFooter.Text = s.ReceiptFooterMessage ?? string.Empty;
        SetAllowNegativeStock.IsChecked = s.AllowNegativeStock;
        SetExpiryTolerance.Value = s.SessionExpiryToleranceMinutes ?? 1;
        SetAutoCloseExpired.IsChecked = s.AutoCloseExpiredSessions ?? true;
        SetAutoPrintReceipt.IsChecked = s.AutoPrintReceipt ?? false;
        SetKitchenEnabled.IsChecked = s.KitchenEnabled ?? true;
        SetBarEnabled.IsChecked = s.BarEnabled ?? true;
        SetKitchenRouteCashierOrders.IsChecked = s.KitchenRouteCashierOrders ?? true;
        SetHighestMinCharge.IsChecked = s.HighestMinCharge ?? false;
        SetMinChargePerTariffPeriod.IsChecked = s.MinChargePerTariffPeriod ?? false;
        // An unknown or null mode becomes "off"; if no combo item carries that tag, the first item
        // is selected instead of leaving the box empty.
        var qrMode = SettingsKeys.QrTableOpenModes.Contains(s.QrTableOpenMode, StringComparer.Ordinal)
            ? s.QrTableOpenMode : "off";
        SetQrTableOpenMode.SelectedItem = SetQrTableOpenMode.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => string.Equals(i.Tag as string, qrMode, StringComparison.Ordinal))
            ?? SetQrTableOpenMode.Items.OfType<ComboBoxItem>().FirstOrDefault();
        SetQrWaiterCallEnabled.IsChecked = s.QrWaiterCallEnabled;
        SetQrCheckRequestEnabled.IsChecked = s.QrCheckRequestEnabled;
        SetCustomerAppShowHistory.IsChecked = s.CustomerAppShowHistory;
        SetCustomerSignupRequiresApproval.IsChecked = s.CustomerSignupRequiresApproval;
        // Sadakat politikası — gönderilmeyen alanlar kapalı/0 olarak gösterilir.
        var verificationRequired = s.LoyaltyVerificationRequired ?? false;
        SetLoyaltyVerificationRequired.IsChecked = verificationRequired;
        SetVisitMinMinutes.Value = s.VisitMinMinutes ?? 0;
        SetVisitMinAmount.Value = (double)(s.VisitMinAmount ?? 0m);
        // The state text and colour both follow the verification flag, with the policy version
        // shown in either case.
        LoyaltyPolicyState.Text = verificationRequired
            ? $"Durum: Doğrulama AÇIK (politika sürümü v{s.LoyaltyPolicyVersion})"
            : $"Durum: Doğrulama kapalı — varsayılan davranış aktif (politika sürümü v{s.LoyaltyPolicyVersion})";
        LoyaltyPolicyState.SetResourceReference(TextBlock.ForegroundProperty,
            verificationRequired ? "StBusy" : "Ink3");
    }

    /// <summary>
    /// These controls are enabled or disabled together by permission; the loyalty editors are not
    /// listed here and are toggled separately.
    /// </summary>
    private IEnumerable<System.Windows.Controls.Control> BusinessEditors() => new System.Windows.Controls.Control[]
    {
        SetMaxDiscount, SetLowStock, SetStartTolerance, SetExpiryTolerance,
        SetConsoleInterval, SetConsoleProbeTimeout, SetConsoleFreshness,
        SetReceiptFooter, SetAllowNegativeStock, SetAutoCloseExpired, SetAutoPrintReceipt,
        SetKitchenEnabled, SetBarEnabled, SetKitchenRouteCashierOrders,
        SetHighestMinCharge, SetMinChargePerTariffPeriod,
        SetQrTableOpenMode, SetQrWaiterCallEnabled, SetQrCheckRequestEnabled,
        SetCustomerAppShowHistory, SetCustomerSignupRequiresApproval
    };

    private async void OnSaveCheckoutVisibility(object sender, RoutedEventArgs e)
    {
        // At least one of cash, card or customer balance must stay enabled, because the save is
        // refused otherwise.
        if (!_checkoutRows.Where(r => r.Key is "checkout_show_cash" or "checkout_show_card"
                                       or "checkout_show_customer_balance")
                          .Any(r => r.Enabled))
        {
            ShowSaveLine(CheckoutSaveLine,
                "En az bir ödeme yöntemi (nakit, kart veya müşteri bakiyesi) açık kalmalı.", false);
            return;
        }
        // Rows are compared with the last loaded settings, or with the fetched visibility when
        // settings are missing, and only flipped flags are sent. For example, turning QR off when
        // it was on sends just `checkout_show_qr` = false.
        var view = _settings?.Checkout ?? _checkoutVisibility;
        var changes = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var row in _checkoutRows)
            if (CheckoutFlag(view, row.Key) != row.Enabled) changes[row.Key] = row.Enabled;
        await SaveSettingsAsync(changes, CheckoutSaveBtn, CheckoutSaveLine);
    }

    private async void OnSaveBusinessPolicies(object sender, RoutedEventArgs e)
    {
        // Saving needs loaded settings because their current values are passed into the
        // `StoredInt` calls.
        if (_settings is not { } s)
        {
            ShowSaveLine(BizSaveLine, "Ayarlar okunamadı — kaydetmeden önce Geri Al ile tazeleyin.", false);
            return;
        }
        // Every field is sent, not only the changed ones, so the request always carries 21 keys
        // and the success line reports 21 settings.
        var changes = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            [SettingsKeys.MaxDiscountPct] = SetMaxDiscount.StoredNumeric(2, 1),
            [SettingsKeys.LowStockThreshold] = SetLowStock.StoredInt(0,
                (int)Math.Round(s.LowStockThreshold ?? 5)),
            [SettingsKeys.SessionStartToleranceMinutes] = SetStartTolerance.StoredInt(0,
                s.SessionStartToleranceMinutes ?? 30),
            [SettingsKeys.SessionExpiryToleranceMinutes] = SetExpiryTolerance.StoredInt(0,
                s.SessionExpiryToleranceMinutes ?? 1),
            [SettingsKeys.ConsolesIntervalSeconds] = SetConsoleInterval.StoredInt(10,
                s.ConsolesIntervalSeconds),
            [SettingsKeys.ConsolesProbeTimeoutSeconds] = SetConsoleProbeTimeout.StoredInt(1,
                s.ConsolesProbeTimeoutSeconds),
            [SettingsKeys.ConsolesFreshnessMinutes] = SetConsoleFreshness.StoredInt(1,
                s.ConsolesFreshnessMinutes),
            [SettingsKeys.ReceiptFooterMessage] = SetReceiptFooter.StoredText(
                SettingsKeys.ReceiptFooterDefaultAny)!,
            [SettingsKeys.AllowNegativeStock] = SetAllowNegativeStock.IsChecked ?? false,
            [SettingsKeys.AutoCloseExpiredSessions] = SetAutoCloseExpired.IsChecked ?? true,
            [SettingsKeys.AutoPrintReceipt] = SetAutoPrintReceipt.IsChecked ?? false,
            [SettingsKeys.KitchenEnabled] = SetKitchenEnabled.IsChecked ?? true,
            [SettingsKeys.BarEnabled] = SetBarEnabled.IsChecked ?? true,
            [SettingsKeys.KitchenRouteCashierOrders] = SetKitchenRouteCashierOrders.IsChecked ?? true,
            [SettingsKeys.HighestMinCharge] = SetHighestMinCharge.IsChecked ?? false,
            [SettingsKeys.MinChargePerTariffPeriod] = SetMinChargePerTariffPeriod.IsChecked ?? false,
            [SettingsKeys.QrTableOpenMode] = (SetQrTableOpenMode.SelectedItem as ComboBoxItem)?.Tag
                is string qrMode && SettingsKeys.QrTableOpenModes.Contains(qrMode, StringComparer.Ordinal)
                    ? qrMode : "off",
            [SettingsKeys.QrWaiterCallEnabled] = SetQrWaiterCallEnabled.IsChecked ?? false,
            [SettingsKeys.QrCheckRequestEnabled] = SetQrCheckRequestEnabled.IsChecked ?? false,
            [SettingsKeys.CustomerAppShowHistory] = SetCustomerAppShowHistory.IsChecked ?? false,
            [SettingsKeys.CustomerSignupRequiresApproval] = SetCustomerSignupRequiresApproval.IsChecked ?? false
        };
        // Shares the single settings write path, which disables the button and reloads settings
        // after success.
        await SaveSettingsAsync(changes, BizSaveBtn, BizSaveLine);
    }

    private async void OnSaveLoyaltyPolicy(object sender, RoutedEventArgs e)
    {
        if (_settings is not { } cur)
        {
            ShowSaveLine(LoyaltyPolicySaveLine,
                "Ayarlar okunamadı — kaydetmeden önce Geri Al ile tazeleyin.", false);
            return;
        }
        var reqRequired = SetLoyaltyVerificationRequired.IsChecked ?? false;
        // Minutes are rounded and clamped at 0, and the amount is rounded to two decimals away
        // from zero; for example, 12.345 becomes 12.35, and -3 becomes 0.
        var reqMinMinutes = Math.Max(0, (int)Math.Round(SetVisitMinMinutes.Value ?? 0));
        var reqMinAmount = Math.Max(0m,
            Math.Round((decimal)(SetVisitMinAmount.Value ?? 0), 2, MidpointRounding.AwayFromZero));
        // The stored fields are nullable, so a null stored value compared with a requested false
        // or 0 counts as a change and the save proceeds.
        if (cur.LoyaltyVerificationRequired == reqRequired
            && cur.VisitMinMinutes == reqMinMinutes
            && cur.VisitMinAmount == reqMinAmount)
        {
            ShowSaveLine(LoyaltyPolicySaveLine, "Değişen bir sadakat politikası yok.", false);
            return;
        }
        // The button stays disabled through the approval dialog and the post; the finally block
        // decides whether it comes back.
        LoyaltyPolicySaveBtn.IsEnabled = false;
        try
        {
            // The save goes through the approval flow instead of `SaveSettingsAsync`. The request
            // body is built only after an approver is chosen, and a missing settings.manage
            // permission is passed as a preflight denial.
            var outcome = await CustomerPickDialog.RunApprovedPostAsync(
                this, RalteTor.Edge.Shared.ApprovalPromptSite.LoyaltyPolicyChange,
                RemoteCloseHttp, _stationToken,
                "Sadakat Doğrulama Politikası",
                reqRequired
                    ? "Sadakat indirimleri ve puan için müşteri doğrulaması ZORUNLU yapılacak — " +
                      "onaylayanı seçin, kendi onay kodunu girsin."
                    : "Sadakat doğrulama politikası güncellenecek — " +
                      "onaylayanı seçin, kendi onay kodunu girsin.",
                "/api/local/settings/loyalty-policy",
                approval => new LoyaltyPolicySaveRequest(
                    reqRequired, reqMinMinutes, reqMinAmount, approval),
                err => ShowSaveLine(LoyaltyPolicySaveLine, err, false),
                idempotencyPrefix: "loyalty-policy",
                preflightDenied: !Can("settings.manage"));
            // A null outcome means the dialog was cancelled, so nothing is shown.
            if (outcome is null) return;                // vazgeçti
            if (!outcome.Ok)
            {
                ShowSaveLine(LoyaltyPolicySaveLine,
                    outcome.Error ?? "Sadakat politikası kaydedilemedi.", false);
                return;
            }
            // Settings are reloaded before the success line is shown, so the loyalty card already
            // displays the stored policy.
            await LoadBusinessSettingsAsync();
            ShowSaveLine(LoyaltyPolicySaveLine,
                $"Sadakat politikası buluta kaydedildi (onaylayan: {outcome.ApproverName}).", true);
        }
        finally
        {
            // The button is re-enabled only with permission and loaded settings, since the reload
            // above can leave `_settings` null.
            LoyaltyPolicySaveBtn.IsEnabled = Can("settings.manage")
                                             && _settings is not null;
        }
    }

    // Tek ayar yazım yolu: değişiklikler /api/local/settings'e gönderilir, ardından
    // ayarlar yeniden okunur.
    private async Task SaveSettingsAsync(Dictionary<string, object> changes,
        WpfUiCtrls.Button button, TextBlock line)
    {
        // An empty change set never reaches the server; the user gets a "no changes" line instead.
        if (changes.Count == 0)
        {
            ShowSaveLine(line, "Değişen bir ayar yok.", false);
            return;
        }
        button.IsEnabled = false;
        try
        {
            var r = await Http.PostAsJsonAsync("/api/local/settings",
                        new SettingsPatchRequest(changes), Json);
            // A non-success reply is shown through the problem reader and the settings are not
            // reloaded.
            if (!r.IsSuccessStatusCode)
            {
                ShowSaveLine(line, await ReadProblemAsync(r), false);
                return;
            }
            await LoadBusinessSettingsAsync();
            ShowSaveLine(line, $"{changes.Count} ayar kaydedildi — buluta gönderilecek.", true);
        }
        catch (HttpRequestException)
        {
            ShowSaveLine(line, "Kaydedilemedi — Edge Core'a ulaşılamıyor.", false);
        }
        finally
        {
            // The button is always re-enabled, even after a failure, so the user can retry.
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Makes the result line visible, using the "Primary" resource for success and "StExpired" for
    /// failure.
    /// </summary>
    private static void ShowSaveLine(TextBlock line, string text, bool ok)
    {
        line.Text = text;
        line.SetResourceReference(TextBlock.ForegroundProperty, ok ? "Primary" : "StExpired");
        line.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The default arm maps any key not listed, including `checkout_show_credit`, to `ShowCredit`.
    /// </summary>
    private static bool CheckoutFlag(CheckoutVisibilityDto dto, string cloudKey) => cloudKey switch
    {
        "checkout_show_cash" => dto.ShowCash,
        "checkout_show_card" => dto.ShowCard,
        "checkout_show_mixed" => dto.ShowMixed,
        "checkout_show_discount" => dto.ShowDiscount,
        "checkout_show_coupon" => dto.ShowCoupon,
        "checkout_show_points" => dto.ShowPoints,
        "checkout_show_customer_balance" => dto.ShowCustomerBalance,
        "checkout_show_bonus_minutes" => dto.ShowBonusMinutes,
        "checkout_show_qr" => dto.ShowQr,
        _ => dto.ShowCredit    // checkout_show_credit
    };

    // Konfigürasyonu buluttan çeker; ardından kasa politikası, işletme ayarları ve
    // aktif liste yenilenir.
    private async void OnPullConfig(object sender, RoutedEventArgs e) => await PullConfigAsync();
    /// <summary>
    /// The pull reply's status is not checked. The refreshes run in order, and any exception marks
    /// the connection as down and skips the steps after it.
    /// </summary>
    private async Task PullConfigAsync()
    {
        try
        {
            await Http.PostAsync("/api/local/config/pull", null);
            await FetchCheckoutVisibilityAsync();
            await LoadBusinessSettingsAsync();
            await LoadActiveAsync();
        }
        catch
        {
            SetConn(false);
        }
    }

    // Bulut / Senkronizasyon butonu: senkronu hemen başlatır ve başlığı tazeler.
    private async void OnSync(object sender, RoutedEventArgs e)
    {
        // As with the config pull, the sync reply's status is ignored and only an exception
        // changes the connection state.
        try
        {
            await Http.PostAsync("/api/local/sync/now", null);
            await LoadHeaderAsync();
        }
        catch
        {
            SetConn(false);
        }
    }

    // Buluta ulaşmayan (atlanan) olaylar: sayaç ve gruplu ayrıntı gösterilir.
    private async Task RenderSkippedOutboxAsync(JsonElement syncStatus)
    {
        // A missing `skippedOutbox` property counts as zero, which hides the box and skips the
        // detail request.
        var skipped = syncStatus.TryGetProperty("skippedOutbox", out var v) ? v.GetInt32() : 0;
        SkippedOutboxBox.Visibility = skipped > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (skipped == 0) return;

        SkippedOutboxTitle.Text = $"{skipped} olay buluta ulaşmadı";
        // Retry and dismiss need settings.manage; the count and details are shown either way.
        SkippedOutboxRetry.IsEnabled = Can("settings.manage");
        SkippedOutboxDismiss.IsEnabled = Can("settings.manage");
        var lines = await FetchSkippedDetailsAsync();
        SkippedOutboxDetail.Text = string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Expects an array of groups, each with `firstAt`, `lastAt`, `count`, `eventType` and
    /// `reason`; a non-array reply gives an empty list.
    /// </summary>
    private async Task<List<string>> FetchSkippedDetailsAsync()
    {
        try
        {
            var detail = await Http.GetFromJsonAsync<JsonElement>("/api/local/sync/outbox/skipped");
            if (detail.ValueKind != JsonValueKind.Array) return [];
            return detail.EnumerateArray().Select(group =>
            {
                var first = group.GetProperty("firstAt").GetDateTimeOffset().ToLocalTime();
                var last = group.GetProperty("lastAt").GetDateTimeOffset().ToLocalTime();
                // When the first and last times are equal, one day.month hour:minute stamp is
                // shown; otherwise a range. For example, a count of 3 gives "3 × type · stamp"
                // with the reason on an indented second line.
                var span = first == last
                    ? first.ToString("dd.MM HH:mm")
                    : $"{first:dd.MM HH:mm} – {last:dd.MM HH:mm}";
                return $"{group.GetProperty("count").GetInt32()} × " +
                       $"{group.GetProperty("eventType").GetString()} · {span}" +
                       $"{Environment.NewLine}    Neden: " +
                       group.GetProperty("reason").GetString();
            }).ToList();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return [];
        }
    }

}
