/*
 * Drives the main window's kitchen display, stock list, reports and shift and cash screens by
 * polling local HTTP endpoints and refilling observable collections that the UI binds to. Kitchen
 * items that drop out of the fetched rows while still pending or preparing are kept for a minute
 * as cancelled entries and drawn first. The stock and session loads compare a joined signature
 * string with the last one and skip rebuilding when nothing changed. Expense, shift and cash
 * actions post to the server, use busy flags to block re-entry, and then call LoadSettingsAsync,
 * which refreshes the open shift id and expected cash that later cash moves and the shift close
 * depend on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RalteTor.Edge.UI;

public partial class MainWindow
{
    /// <summary>
    /// Finds what was cancelled by comparing _kitchenAll, which must still hold the previous list,
    /// with the freshly fetched rows. Items tied to an inbox item are skipped. Only pending or
    /// preparing items count, so a ready item leaving the list is not treated as a cancellation.
    /// </summary>
    private void TrackCancelledKitchenItems(List<KitchenRow> rows)
    {
        var present = rows.Select(r => r.Id).ToHashSet();
        // The `is "pending" or "preparing"` pattern applies to Status alone, so an item needs all
        // three: no inbox id, one of those two statuses, and an id missing from the new rows.
        var missing = _kitchenAll.Where(k => !k.InboxItemId.HasValue
            && k.Status is "pending" or "preparing"
            && !present.Contains(k.Id)).ToList();
        // All items found in this pass share one timestamp, so they expire together.
        var detectedAt = DateTimeOffset.UtcNow;
        foreach (var item in missing)
        {
            // The indexer is used instead of Add, so if the same id is detected again it replaces
            // the entry and restarts its 60-second window instead of throwing.
            _kitchenCancelled[item.Id] = (KitchenItem.Cancelled(item), detectedAt);
            Feed($"KDS: {item.Title} iptal edildi ({item.SubText})", "error", "order.item_cancelled");
        }
        // The sound plays once per pass, however many items were cancelled.
        if (missing.Count > 0) System.Media.SystemSounds.Exclamation.Play();
        // Old cancelled entries are pruned on every tracking pass, not only when the kitchen is
        // redrawn.
        ExpireCancelledKitchenItems();
    }

    /// <summary>
    /// Drops cancelled entries older than 60 seconds and returns true when any were removed, so a
    /// caller can redraw. An entry detected at t is still kept at t+60 s, because the test is
    /// strictly greater, and is removed at t+60.5 s.
    /// </summary>
    private bool ExpireCancelledKitchenItems()
    {
        var now = DateTimeOffset.UtcNow;
        var expired = _kitchenCancelled.Where(e => (now - e.Value.DetectedAt).TotalSeconds > 60).Select(e => e.Key).ToList();
        // The keys are copied to a list first, because removing from the dictionary while
        // enumerating it would throw.
        foreach (var id in expired) _kitchenCancelled.Remove(id);
        return expired.Count > 0;
    }

    /// <summary>
    /// Rebuilds the bound collection in a fixed order: cancelled entries, then pending or
    /// preparing, then ready. Items with any other status are never shown. The station filter
    /// covers all three groups, and "all" turns it off.
    /// </summary>
    private void RenderKitchen()
    {
        _kitchen.Clear();
        foreach (var k in _kitchenCancelled.Values.Select(v => v.Item)
            .Concat(_kitchenAll.Where(k => k.Status is "pending" or "preparing"))
            .Concat(_kitchenAll.Where(k => k.Status == "ready"))
            .Where(k => _kdsStation == "all" || k.Station == _kdsStation))
            _kitchen.Add(k);
        KitchenEmpty.Visibility = _kitchen.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnKdsFilter(object sender, RoutedEventArgs e)
    {
        // The IsLoaded guard ignores Checked events raised while the XAML is still initializing.
        // Each radio button's Tag carries its station key.
        if (!IsLoaded || sender is not RadioButton radio || radio.Tag is not string station) return;
        _kdsStation = station;
        RenderKitchen();
    }

    private async Task LoadStockAsync()
    {
        // A null body becomes an empty list. The signature covers every field the list shows, so
        // an unchanged result returns early and leaves both the rows and the filter selection as
        // they were.
        var list = await Http.GetFromJsonAsync<List<StockRow>>("/api/local/stock", Json) ?? new();
        string sig = string.Join("|", list.Select(r =>
            $"{r.ProductId}:{r.Stock}:{r.Low}:{r.CategoryId}:{r.Price}:{r.Barcode}:{r.MinStock}:{r.PrepStation}"));
        if (sig == _stockSig) return;
        _stockSig = sig;
        _stockAll.Clear();
        _stockAll.AddRange(list);

        // The current selection is captured before ItemsSource is replaced, because assigning a
        // new source drops the selection.
        var selectedCategoryId = (StockCategoryFilter.SelectedItem as StockCategoryFilterItem)?.Id;
        // Builds one entry per category id, named after the first row in the group, and sorts them
        // by name, ignoring case in the current culture. An entry with a null id comes first and
        // stands for all categories.
        var categories = list
            .Where(row => row.CategoryId.HasValue && !string.IsNullOrWhiteSpace(row.CategoryName))
            .GroupBy(row => row.CategoryId)
            .Select(group => new StockCategoryFilterItem(group.Key, group.First().CategoryName!))
            .OrderBy(category => category.Name, StringComparer.CurrentCultureIgnoreCase)
            .Prepend(new StockCategoryFilterItem(null, "Tüm kategoriler"))
            .ToList();
        StockCategoryFilter.ItemsSource = categories;
        // Restores the earlier category if it still exists, and otherwise falls back to index 0.
        // If the earlier choice was the all-categories entry, its null id matches the new null
        // entry.
        StockCategoryFilter.SelectedItem = categories.FirstOrDefault(category => category.Id == selectedCategoryId) ?? categories[0];

        RenderStock();
    }

    private void OnStockFilterChanged(object sender, RoutedEventArgs e)
    {
        // The handler can fire during initialization, before the stock list element exists.
        if (StockItems == null) return;
        RenderStock();
    }

    private void RenderStock()
    {
        // The filters combine as AND and stay lazy until the single ToList below.
        IEnumerable<StockRow> filtered = _stockAll;
        // The property pattern matches only when Id is not null, so the all-categories entry
        // applies no category filter.
        if (StockCategoryFilter.SelectedItem is StockCategoryFilterItem { Id: { } categoryId })
            filtered = filtered.Where(row => row.CategoryId == categoryId);
        if (StockLowOnly.IsChecked == true) filtered = filtered.Where(row => row.Low);
        if (!string.IsNullOrWhiteSpace(StockSearch.Text))
        {
            var term = StockSearch.Text.Trim();
            // Name and category are matched culture-aware, while barcode and station are matched
            // ordinally; both ignore case. A null optional field simply does not match.
            filtered = filtered.Where(row =>
                row.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                (row.Barcode?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (row.CategoryName?.Contains(term, StringComparison.CurrentCultureIgnoreCase) ?? false) ||
                (row.PrepStation?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false));
        }
        var rows = filtered.ToList();
        _stock.Clear();
        foreach (var row in rows) _stock.Add(StockItem.From(row));
        // The counts cover only the filtered rows. For example, 120 rows with 7 low shows "120
        // ürün · 7 düşük stok", and N0 adds culture group separators.
        StockResultSummary.Text = $"{rows.Count:N0} ürün · {rows.Count(row => row.Low):N0} düşük stok";
        StockEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Opens the movements window as a modal owned by this window and passes the station token
    /// along; it blocks until the window closes.
    /// </summary>
    private void OnOpenStockMovements(object sender, RoutedEventArgs e)
    {
        var window = new StockMovementsWindow
        {
            Owner = this,
            StationToken = _stationToken
        };
        window.ShowDialog();
    }

    private async Task LoadReportsAsync()
    {
        // The refresh time is set before the request, so a failed load still counts as a refresh
        // attempt.
        _reportsRefreshedAt = DateTime.UtcNow;
        ReportSummaryDto? s;
        try
        {
            s = await Http.GetFromJsonAsync<ReportSummaryDto>("/api/local/reports/summary", Json);
        }
        catch { StatusError("Rapor yüklenemedi (bağlantı)."); SetConn(false); return; }
        // A null body is reported separately from a connection failure and leaves the connection
        // state untouched.
        if (s == null) { StatusError("Rapor verisi boş."); return; }

        RepLiveSessions.Text = s.ActiveSessions.ToString();
        RepLivePayments.Text = s.PaymentCount.ToString();
        var low = s.LowStock?.Count ?? 0;
        RepLiveLowStock.Text = low.ToString();
        // Resource references are used, not fixed brushes, so the color follows the theme. A count
        // above zero uses the warning color.
        RepLiveLowStock.SetResourceReference(TextBlock.ForegroundProperty, low > 0 ? "StWarn" : "Ink");
        // The sync tile shows "up to date" only when no outbox items are pending; otherwise it
        // shows the pending count in the warning color.
        RepLiveSync.Text = s.PendingOutbox == 0 ? "Güncel" : $"{s.PendingOutbox} bekliyor";
        RepLiveSync.SetResourceReference(TextBlock.ForegroundProperty,
            s.PendingOutbox == 0 ? "StBusy" : "StWarn");
        RepRevenue.Text = $"{s.BilledRevenue:N0} ₺";
        RepCollected.Text = $"{s.CollectedRevenue:N0} ₺";
        RepReceivable.Text = $"{s.ReceivableRevenue:N0} ₺";
        RepFree.Text = $"{s.FreeSessionsCount} · {s.FreeAmount:N0} ₺";
        RepDiscounts.Text = $"{s.Discounts:N0} ₺";
        RepClosed.Text = s.ClosedSessions.ToString();
        RepOrders.Text = s.PaidOrders.ToString();
        RepSessionRevenue.Text = $"{s.SessionRevenue:N0} ₺";
        RepOrderRevenue.Text = $"{s.OrderRevenue:N0} ₺";
        RepRentalRevenue.Text = $"{s.RentalRevenue:N0} ₺";
        // Each payment-method line is copied with `with` so that only Left is relabelled through
        // PayLabel. A null ByMethod stays null, and FillLines treats null as empty.
        FillLines(_repByMethod, s.ByMethod?.Select(line => line with { Left = PayLabel(line.Left) }).ToList(), RepByMethodEmpty);
        FillLines(_repTop, s.TopProducts, RepTopEmpty);
        FillLines(_repLow, s.LowStock, RepLowEmpty);
        FillLines(_repCoupons, s.CouponUsage, RepCouponsEmpty);
        FillRevenue(_repByTariff, s.ByTariff, RepByTariffEmpty);
        FillRevenue(_repByTableType, s.ByTableType, RepByTableTypeEmpty);
    }

    /// <summary>
    /// Clears and refills the collection. A null source behaves like an empty one and shows the
    /// placeholder.
    /// </summary>
    private static void FillLines(System.Collections.ObjectModel.ObservableCollection<DetailLine> col,
        List<ReportLineDto>? src, TextBlock empty)
    {
        col.Clear();
        foreach (var x in src ?? new()) col.Add(new DetailLine(x.Left, x.Right));
        empty.Visibility = col.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void FillRevenue(System.Collections.ObjectModel.ObservableCollection<DetailLine> col,
        List<RevenueLineDto>? src, TextBlock empty)
    {
        col.Clear();
        // Formats each line as amount and session count. For example, Amount 1234.5 with Count 3
        // becomes "1,234.50 ₺ · 3 oturum", using culture separators.
        foreach (var x in src ?? new()) col.Add(new DetailLine(x.Label, $"{x.Amount:N2} ₺ · {x.Count} oturum"));
        empty.Visibility = col.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The shared refresh that every shift, expense and cash action calls afterwards. The steps run
    /// in order: business settings, shift policy, current shift, active sessions, expenses, tariff
    /// rates, table rows, payments.
    /// </summary>
    private async Task LoadSettingsAsync()
    {
        if (Http == null) return;
        // The settings object (receipt header and footer among it) and the shift rule box.
        await LoadBusinessSettingsAsync();
        await LoadShiftPolicyAsync();
        // The open shift the cash moves, close and handover act on; an empty body means none.
        var shiftBody = await Http.GetStringAsync("/api/local/shifts/current");
        // A body is deserialized only when ShiftGate recognizes an open shift in it. Otherwise the
        // id stays null, and CashMoveAsync and OnCloseShift then return without doing anything.
        var shift = RalteTor.Edge.Shared.ShiftGate.HasOpenShift(shiftBody)
            ? System.Text.Json.JsonSerializer.Deserialize<ShiftSummaryDto>(shiftBody, Json) : null;
        _currentShiftId = shift?.Id;
        _currentShiftExpectedCash = shift?.ExpectedCash ?? 0m;
        var sessions = await Http.GetFromJsonAsync<List<SessionRow>>("/api/local/sessions?status=active", Json) ?? new();
        ExpensesList.ItemsSource = await Http.GetFromJsonAsync<List<ExpenseViewDto>>("/api/local/expenses", Json) ?? new();
        // Tariff rates are fetched only when the cache is empty or belongs to another site, and
        // never while _siteId is null.
        if ((_ratesCache == null || _ratesCacheSiteId != _siteId) && _siteId != null)
        {
            _ratesCache = await Http.GetFromJsonAsync<List<TariffRateRow>>("/api/local/tariff-rates", Json) ?? new();
            _ratesCacheSiteId = _siteId;
        }
        string sig = BuildRowsSig(sessions);
        // Rows are rebuilt only when the active-session signature changes. The payments list
        // refreshes every time.
        if (sig != _rowSig) { _rowSig = sig; await LoadRowsAsync(sessions); }
        RefreshPaymentsList();
    }

    private async void OnAddExpense(object sender, RoutedEventArgs e)
    {
        // The busy flag blocks a second click while a post is in flight. The validation below
        // returns before the flag is set.
        if (_expenseBusy) return;
        var title = ExpTitle.Text?.Trim();
        // A null box value counts as 0, and the amount is rounded to two decimals with the default
        // to-even rule, so 12.345 becomes 12.34. A result of 0 or less is rejected.
        decimal amt = Math.Round((decimal)(ExpAmount.Value ?? 0), 2);
        if (string.IsNullOrWhiteSpace(title) || amt <= 0)
        { StatusError("Gider için açıklama ve tutar gerekli."); return; }
        // A fresh key is made for each click and sent as the expense's idempotency key.
        string key = Guid.NewGuid().ToString("N");
        _expenseBusy = true;
        try
        {
            // The checkbox is read once, before the await, so the post and the later messages use
            // the same value.
            bool paidFromDrawer = ExpFromDrawer.IsChecked == true;
            // "Genel" replaces only a null Text; an empty category box sends an empty string.
            var resp = await Http.PostAsJsonAsync("/api/local/expenses", new
            { category = ExpCategory.Text?.Trim() ?? "Genel", title, amount = amt,
                incurredAt = (DateTimeOffset?)null, idempotencyKey = key,
                paidFromDrawer }, cancellationToken: default);
            if (!resp.IsSuccessStatusCode)
            { StatusError("Gider eklenemedi: " + await ServerErrorAsync(resp, "yetki / tutar")); return; }
            ExpTitle.Text = "";
            ExpCategory.Text = "";
            Status(paidFromDrawer
                ? $"Gider eklendi: {title} ₺{amt:N0} · kasadan düşüldü"
                : $"Gider eklendi: {title} ₺{amt:N0} · kasa etkilenmedi");
            Feed($"Gider: {title} ₺{amt:N2}{(paidFromDrawer ? " (kasadan)" : " (kasa dışı)")}", "money", "cash.expense");
            // Reloads so the expense list, the expected cash and the shift state reflect the new
            // expense.
            await LoadSettingsAsync();
        }
        catch { SetConn(false); }
        finally { _expenseBusy = false; }
    }

    private async void OnDeleteExpense(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the expense id as a long; any other Tag is ignored.
        if ((sender as Wpf.Ui.Controls.Button)?.Tag is not long id) return;
        try
        {
            // The response status is not checked; the list is reloaded either way.
            await Http.DeleteAsync($"/api/local/expenses/{id}");
            await LoadSettingsAsync();
        }
        catch { SetConn(false); }
    }

    private async Task LoadShiftPolicyAsync()
    {
        // Enables the checkbox only with the cash.manage permission. The server value is applied
        // under the suppression flag so that OnShiftRequiredChanged does not send a PUT back.
        // Failures are ignored and the box keeps its state.
        if (ShiftRequiredCheck == null) return;
        ShiftRequiredCheck.IsEnabled = Can("cash.manage");
        try
        {
            var view = await Http.GetFromJsonAsync<RalteTor.Edge.Shared.ShiftPolicyView>(
                "/api/local/shift-policy", Json);
            if (view != null)
            {
                _suppressShiftPolicyEvents = true;
                try { ShiftRequiredCheck.IsChecked = view.Required; } finally { _suppressShiftPolicyEvents = false; }
            }
        }
        catch { }
    }

    private async void OnShiftRequiredChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressShiftPolicyEvents || !IsLoaded || ShiftRequiredCheck == null) return;
        if (!Can("cash.manage"))
        {
            ShiftRequiredCheck.IsEnabled = false;
            return;
        }
        // The desired value is read before the box is disabled, so the PUT sends what the user
        // clicked.
        bool desired = ShiftRequiredCheck.IsChecked == true;
        // The box is disabled during the PUT so overlapping writes cannot happen.
        ShiftRequiredCheck.IsEnabled = false;
        try
        {
            using var resp = await Http.PutAsJsonAsync("/api/local/shift-policy",
                new RalteTor.Edge.Shared.ShiftPolicyUpdateRequest(desired), Json);
            if (!resp.IsSuccessStatusCode)
            {
                _suppressShiftPolicyEvents = true;
                // On a rejected request the box returns to the opposite of desired, which is its
                // value before the click, and the flag stops that revert from firing another PUT.
                try { ShiftRequiredCheck.IsChecked = !desired; } finally { _suppressShiftPolicyEvents = false; }
                StatusError(await ServerErrorAsync(resp, "Kaydedilemedi."));
                return;
            }
            var view = await resp.Content.ReadFromJsonAsync<RalteTor.Edge.Shared.ShiftPolicyView>(Json);
            if (view != null)
            {
                _suppressShiftPolicyEvents = true;
                // On success the box takes the value the server returned, not the local click.
                try { ShiftRequiredCheck.IsChecked = view.Required; } finally { _suppressShiftPolicyEvents = false; }
            }
            Status("Kaydedildi.");
        }
        catch (Exception ex)
        {
            _suppressShiftPolicyEvents = true;
            try { ShiftRequiredCheck.IsChecked = !desired; } finally { _suppressShiftPolicyEvents = false; }
            StatusError("Kaydedilemedi: " + ex.Message);
        }
        finally
        {
            // The box is re-enabled by permission whatever the outcome.
            ShiftRequiredCheck.IsEnabled = Can("cash.manage");
        }
    }

    private Task<bool> EnsureShiftOpenAsync() => EnsureShiftOpenForWindowAsync(this);

    /// <summary>
    /// Hands ShiftGate a callback that shows the open-shift dialog and records whether a shift was
    /// opened. The dialog's owner is the given window only if it is loaded and ShowActivated;
    /// otherwise it is the main window. After a shift is opened, settings reload. The method
    /// returns the gate's verdict.
    /// </summary>
    internal async Task<bool> EnsureShiftOpenForWindowAsync(Window? ownerWindow)
    {
        bool opened = false;
        bool allowed = await RalteTor.Edge.Shared.ShiftGate.EnsureShiftOpenAsync(
            Http,
            () =>
            {
                var dialog = new OpenShiftDialog(Http, string.IsNullOrWhiteSpace(_userName) ? "Kasiyer" : _userName)
                {
                    Owner = ownerWindow != null && ownerWindow.IsLoaded && ownerWindow.ShowActivated
                        ? ownerWindow
                        : this
                };
                opened = dialog.ShowDialog() == true;
                return opened;
            });
        if (opened) await LoadSettingsAsync();
        else if (!allowed) Status("Vardiya açılmadan işlem yapılamaz.");
        return allowed;
    }

    internal void ScheduleShiftRequiredNotice()
    {
        // Three flags keep the notice to one scheduled attempt and one display.
        if (_shiftRequiredNoticeScheduled || _shiftRequiredNoticeShown || UiPreferences.ShiftRequiredNoticeSeen)
            return;
        _shiftRequiredNoticeScheduled = true;
        // The timer uses ApplicationIdle priority with an 800 ms interval, so the notice appears
        // once the UI has settled.
        var timer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.ApplicationIdle, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(800)
        };
        timer.Tick += async (_, _) =>
        {
            // The timer stops first, so the tick runs only once.
            timer.Stop();
            await TryShowShiftRequiredNoticeAsync();
            // The scheduled flag is cleared after the attempt, so an attempt that could not reach
            // the server can be scheduled again.
            _shiftRequiredNoticeScheduled = false;
        };
        timer.Start();
    }

    internal async Task TryShowShiftRequiredNoticeAsync()
    {
        if (Http == null)
            return;

        if (_shiftRequiredNoticeShown || UiPreferences.ShiftRequiredNoticeSeen) return;
        // Users without cash.manage, and sites where the rule is off, are marked as having seen
        // the notice, so they are never asked again.
        if (!Can("cash.manage"))
        {
            UiPreferences.ShiftRequiredNoticeSeen = true;
            return;
        }
        try
        {
            var view = await Http.GetFromJsonAsync<RalteTor.Edge.Shared.ShiftPolicyView>(
                "/api/local/shift-policy", Json);
            if (view == null || !view.Required)
            {
                UiPreferences.ShiftRequiredNoticeSeen = true;
                return;
            }
        }
        catch { return; } // ulaşılamadı: sonraki girişte yeniden denenir

        // Both flags are set before the dialog opens, so a reentrant schedule cannot show a second
        // copy.
        _shiftRequiredNoticeShown = true;
        UiPreferences.ShiftRequiredNoticeSeen = true;

        var dlg = new Ixtatec.Windows.Common.IxtatecMessageBox
        {
            Title = "Vardiya kuralı açık",
            Message = "Kafede vardiya açılmadan satış başlatılamıyor. "
                + "İşleme başlamak için vardiyayı şimdi açabilirsin; "
                + "dilersen açmadan da devam edebilirsin."
        };
        dlg.Buttons.Add(new Ixtatec.Windows.Common.IxtatecDialogButton
        {
            Content = "Anladım, devam et",
            IsDefault = true
        });
        dlg.Buttons.Add(new Ixtatec.Windows.Common.IxtatecDialogButton
        {
            Content = "Vardiyayı aç",
            DialogResult = true
        });
        var result = dlg.ShowDialog(this);
        // Only the "open shift" button sets DialogResult to true; the default button just closes
        // the notice.
        if (object.Equals(result, true))
        {
            await EnsureShiftOpenAsync();
        }
    }

    private async void OnOpenShift(object sender, RoutedEventArgs e)
    {
        // _cashMoveBusy is shared with the cash moves and the shift close, so none of these
        // actions can overlap.
        if (_cashMoveBusy) return;
        _cashMoveBusy = true;
        try
        {
            var resp = await Http.PostAsJsonAsync("/api/local/shifts",
                new { cashier = string.IsNullOrWhiteSpace(_userName) ? "Kasiyer" : _userName,
                      openingFloat = Math.Round((decimal)(OpenFloat.Value ?? 0), 2) });
            if (!resp.IsSuccessStatusCode) { StatusError("Vardiya açılamadı: " + await ServerErrorAsync(resp, "yetki / mevcut vardiya")); return; }
            Status("Vardiya açıldı.");
            // The feed line shows the raw box value with N0, while the amount sent was rounded to
            // two decimals.
            Feed($"Vardiya açıldı (açılış kasası ₺{OpenFloat.Value ?? 0:N0})", "open", "shift.opened");
            await LoadSettingsAsync();
        }
        catch { SetConn(false); StatusError("Vardiya açılamadı (bağlantı)."); }
        finally { _cashMoveBusy = false; }
    }

    private async void OnCashIn(object sender, RoutedEventArgs e) => await CashMoveAsync("in");
    private async void OnCashOut(object sender, RoutedEventArgs e) => await CashMoveAsync("out");

    private async Task CashMoveAsync(string type)
    {
        // Returns silently when no shift is open, because the cash endpoint needs the shift id.
        if (_currentShiftId is not { } shiftId) return;
        if (_cashMoveBusy) return;
        // A new idempotency key is made for each cash move and sent with it.
        var key = Guid.NewGuid().ToString("N");
        _cashMoveBusy = true;
        try
        {
            var resp = await Http.PostAsJsonAsync($"/api/local/shifts/{shiftId}/cash",
                new { amount = Math.Round((decimal)(CashAmount.Value ?? 0), 2), type, reason = "manuel", idempotencyKey = key });
            if (!resp.IsSuccessStatusCode)
            { StatusError("Kasa hareketi eklenemedi: " + await ServerErrorAsync(resp, "vardiya / tutar")); return; }
            Status(type == "in" ? "Kasa girişi eklendi." : "Kasa çıkışı eklendi.");
            await LoadSettingsAsync();
        }
        catch { SetConn(false); StatusError("Kasa hareketi eklenemedi (bağlantı)."); }
        finally { _cashMoveBusy = false; }
    }

    private async void OnCloseShift(object sender, RoutedEventArgs e)
    {
        if (_cashMoveBusy) return;
        if (_currentShiftId is not { } shiftId) return;
        _cashMoveBusy = true;
        decimal counted = Math.Round((decimal)(CountedCash.Value ?? 0), 2);
        decimal expected = _currentShiftExpectedCash;
        // The variance is counted minus expected. With 500 expected and 480 counted it is -20,
        // which gives "EKSİK: ₺20.00". A zero count adds the extra warning, and the question icon
        // is used only when there is no difference and the count is above zero.
        decimal variance = counted - expected;
        string varianceLabel = variance == 0 ? "Fark yok."
            : variance > 0 ? $"FAZLA: ₺{variance:N2}"
            : $"EKSİK: ₺{Math.Abs(variance):N2}";

        if (System.Windows.MessageBox.Show(
                $"Beklenen kasa: ₺{expected:N2}\n" +
                $"Sayılan kasa:  ₺{counted:N2}\n\n{varianceLabel}\n\n" +
                (counted == 0m ? "⚠ Sayılan tutar SIFIR. Kasayı gerçekten saydınız mı?\n\n" : "") +
                "Vardiya kapatılsın mı?",
                "Vardiya kapat (gün sonu)", System.Windows.MessageBoxButton.YesNo,
                variance == 0 && counted > 0
                    ? System.Windows.MessageBoxImage.Question
                    : System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
        { _cashMoveBusy = false; return; }

        try
        {
            var resp = await Http.PostAsJsonAsync($"/api/local/shifts/{shiftId}/close",
                new { countedCash = counted });
            if (!resp.IsSuccessStatusCode)
            { var detail = await ServerErrorAsync(resp, "sayılan kasa / yetki"); StatusError("Vardiya kapatılamadı: " + detail); return; }
            Status("Vardiya kapatıldı (gün sonu). " + varianceLabel);
            Feed("Gün sonu: vardiya kapatıldı · " + varianceLabel, "money", "shift.closed");
            await LoadSettingsAsync();
        }
        catch { SetConn(false); StatusError("Vardiya kapatılamadı (bağlantı)."); }
        finally { _cashMoveBusy = false; }
    }
}
