/*
 * Drives the main window's keyboard accelerators, the Ctrl+K command palette, the Edge Core
 * connection indicator and two sync-outbox maintenance actions. Every window key press passes
 * through OnWindowKey, which hands it to the tour overlay, the palette, a refresh or config pull,
 * or the floor function-key shortcuts. Those shortcuts resolve to buttons and fire the buttons'
 * Click event. The palette loads products and customers from a snapshot when it opens, rebuilds
 * the _cmd list on every text change, and Execute dispatches the chosen item by its Kind string,
 * mostly through NavTo checking a rail radio button. The outbox handlers post to the local
 * service, report the returned count and reload settings, and connection exceptions call
 * SetConn(false).
 */
using System.Linq;
using System.Net.Http.Json;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

public partial class MainWindow : FluentWindow
{
    // Bulutun kabul etmediği (Skipped) olayları kapatır; bir daha gönderilmezler,
    // kasadaki kayıtlar silinmez. Ayar yönetimi yetkisi ister.
    private async void OnDismissSkippedOutbox(object sender, System.Windows.RoutedEventArgs e)
    {
        // The permission is checked again here even though the finally block keeps the button's
        // enabled state tied to it.
        if (!Can("settings.manage"))
        {
            StatusError("Bu işlem için ayar yönetimi yetkisi gerekiyor.");
            return;
        }
        // The dialog defaults to No, so pressing Enter or closing it leaves the events alone; only
        // an explicit Yes continues.
        if (System.Windows.MessageBox.Show(
                "Buluta ulaşmayan olaylar kapatılsın mı?" + System.Environment.NewLine + System.Environment.NewLine +
                "Bunlar bulutun kabul etmediği kayıtlardır (ör. bulutta artık olmayan bir ürüne ya da masaya bağlı eski kayıtlar). Kapatılınca uyarı kalkar ve bir daha gönderilmezler; kasadaki kayıtlar silinmez." + System.Environment.NewLine + System.Environment.NewLine +
                "Gerçek satışlarınızın buluta gitmesi gerekiyorsa önce \"Yeniden Gönder\"i deneyin.",
                "Olayları kapat",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning,
                System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }
        // The button is disabled for the length of the request to prevent repeat posts, and the
        // finally block re-enables it only if the permission still holds.
        SkippedOutboxDismiss.IsEnabled = false;
        try
        {
            var r = await Http.PostAsJsonAsync("/api/local/sync/outbox/dismiss-skipped", new { });
            if (!r.IsSuccessStatusCode)
            {
                // A non-success status ends the handler here without reloading settings, and the
                // finally block still restores the button.
                StatusError("Olaylar kapatılamadı — " + await ServerErrorAsync(r, "kasa servisi yanıt vermedi"));
                return;
            }
            var body = await r.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            // A body without a "dismissed" property reports 0 instead of throwing.
            var dismissed = body.TryGetProperty("dismissed", out var d) ? d.GetInt32() : 0;
            Status("" + dismissed + " olay kapatıldı; buluta gönderilmeyecek.");
            // Settings are reloaded only after a successful dismissal.
            await LoadSettingsAsync();
        }
        catch (System.Net.Http.HttpRequestException) { SetConn(false); StatusError("Olaylar kapatılamadı (bağlantı)."); }
        catch (System.Threading.Tasks.TaskCanceledException) { SetConn(false); StatusError("Olaylar kapatılamadı (bağlantı)."); }
        finally { SkippedOutboxDismiss.IsEnabled = Can("settings.manage"); }
    }

    // Ayarlar › Senkronizasyon — Skipped olayları yeniden kuyruğa alır ve
    // hemen bir senkronizasyon başlatır.
    private async void OnRequeueSkippedOutbox(object sender, System.Windows.RoutedEventArgs e)
    {
        // This uses the same settings.manage gate as dismissal but asks for no confirmation,
        // because requeueing discards nothing.
        if (!Can("settings.manage")) { StatusError("Bu işlem için ayar yönetimi yetkisi gerekiyor."); return; }
        SkippedOutboxRetry.IsEnabled = false;
        try
        {
            var r = await Http.PostAsJsonAsync("/api/local/sync/outbox/requeue-skipped", new { });
            if (!r.IsSuccessStatusCode)
            {
                StatusError("Olaylar yeniden gönderilemedi — " + await ServerErrorAsync(r, "kasa servisi yanıt vermedi"));
                return;
            }
            var body = await r.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            var requeued = body.TryGetProperty("requeued", out var n) ? n.GetInt32() : 0;
            // The sync is started right after the requeue so the events go out without waiting.
            // This call's status code is not inspected; only connection exceptions reach the catch
            // blocks.
            await Http.PostAsync("/api/local/sync/now", null);
            Status("" + requeued + " olay yeniden gönderime alındı.");
            await LoadSettingsAsync();
        }
        catch (System.Net.Http.HttpRequestException) { SetConn(false); StatusError("Olaylar yeniden gönderilemedi (bağlantı)."); }
        catch (System.Threading.Tasks.TaskCanceledException) { SetConn(false); StatusError("Olaylar yeniden gönderilemedi (bağlantı)."); }
        finally { SkippedOutboxRetry.IsEnabled = Can("settings.manage"); }
    }

    /// <summary>
    /// The Settings page is selected first and then its Sync tab, both through their radio state.
    /// </summary>
    private void OpenSyncSettings()
    {
        NavSettingsPage.IsChecked = true;
        SettingsTabSync.IsChecked = true;
    }

    private void OnStatusSyncClick(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // _syncOpensSettings decides whether a click on the status sync area opens the sync
        // settings or runs a sync directly.
        if (_syncOpensSettings) OpenSyncSettings();
        else OnSync(sender, new System.Windows.RoutedEventArgs());
    }

    private void OnSyncChipClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => OnStatusSyncClick(sender, e);

    private void SetConn(bool ok)
    {
        // A dynamic resource reference is used, so the dot follows theme changes. "StBusy" marks
        // connected and "StExpired" marks unreachable.
        ConnDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, ok ? "StBusy" : "StExpired");
        ConnText.Text = ok ? "Edge Core'a bağlı" : "Edge Core'a ulaşılamıyor";
        // The text and dot update on every call, but the KPI swap and amount re-render run only on
        // a transition. For example, three failed requests in a row toggle the KPIs once.
        if (_coreConnected == ok) return; // only re-reveal when the link actually changes
        _coreConnected = ok;
        if (KpiValues != null) KpiValues.Visibility = ok ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        if (KpiOfflineChip != null) KpiOfflineChip.Visibility = ok ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        RenderPrivateAmounts();
    }

    // Floor keyboard accelerators (function keys). Each key passes the same
    // visible-action gate as its button.
    private bool PressFloorShortcut(System.Windows.Input.Key key)
    {
        // F9 acts as a toggle: it presses resume when that button's action-menu rule shows it, and
        // otherwise it presses pause.
        System.Windows.Controls.Primitives.ButtonBase? target = key switch
        {
            System.Windows.Input.Key.F1 => BtnQuickOpen,
            System.Windows.Input.Key.F2 => BtnQuickTimed,
            System.Windows.Input.Key.F6 => BtnQuickBarOrder,
            System.Windows.Input.Key.F7 => BtnPrimary,
            System.Windows.Input.Key.F8 => BtnQuickPrint,
            System.Windows.Input.Key.F9 => ActionMenuRuleVisible(BtnQuickResume) ? BtnQuickResume : BtnQuickPause,
            System.Windows.Input.Key.F11 => BtnQuickSale,
            System.Windows.Input.Key.F12 => BtnQuickReports,
            _ => null,
        };
        // A button the user hid from the action menu still fires from its key if it is enabled and
        // its rule allows it, which skips the Visibility check below.
        if (PressUserHiddenAction(target)) return true;
        // Returning false leaves the key unhandled, so it keeps its normal meaning.
        if (target == null || target.IsEnabled == false || target.Visibility != System.Windows.Visibility.Visible)
            return false;
        target.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        return true;
    }

    private bool PressUserHiddenAction(System.Windows.Controls.Primitives.ButtonBase? target)
    {
        // Only a Button qualifies; any other ButtonBase, or a null target, falls through to the
        // normal visibility path.
        if (target is not System.Windows.Controls.Button button || !IsActionMenuUserHidden(button))
            return false;
        if (!button.IsEnabled || !ActionMenuRuleVisible(button))
            return false;
        button.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        return true;
    }

    private async void OnWindowKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // While the tour is visible it takes every key, including Ctrl+K and F5.
        if (TourOverlay.Visibility == System.Windows.Visibility.Visible)
        {
            TourOverlay.HandleKeyDown(e);
            return;
        }
        // The modifier check is a mask test, so Ctrl+Shift+K also opens the palette.
        if (e.Key == System.Windows.Input.Key.K && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
        {
            e.Handled = true; await OpenPaletteAsync();
        }
        else if (e.Key == System.Windows.Input.Key.F5 && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control)
        {
            // Ctrl+F5 must be tested before plain F5, because the plain F5 branch ignores
            // modifiers and would otherwise catch it.
            e.Handled = true;
            await PullConfigAsync();
        }
        else if (e.Key == System.Windows.Input.Key.F5)
        {
            e.Handled = true; await LoadActiveAsync();
        }
        else if (e.Key == System.Windows.Input.Key.Escape && CmdK.Visibility == System.Windows.Visibility.Visible)
        {
            e.Handled = true; ClosePalette();
        }
        else if (_active == "masalar" && CmdK.Visibility != System.Windows.Visibility.Visible
                 && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None
                 && PressFloorShortcut(e.Key))
        {
            // Short-circuiting means PressFloorShortcut runs only on the masalar page with the
            // palette closed and no modifiers held, and the key is marked handled only if a button
            // actually fired.
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Return && CmdK.Visibility == System.Windows.Visibility.Visible)
        {
            // Return is not a floor key, so with the palette open it reaches this branch.
            e.Handled = true; ActivateSelected();
        }
    }

    private async System.Threading.Tasks.Task OpenPaletteAsync()
    {
        CancelMoveMode();
        // The palette is shown and focused before the snapshot await, so it appears at once even
        // on a slow service.
        CmdK.Visibility = System.Windows.Visibility.Visible;
        CmdSearch.Text = "";
        CmdSearch.Focus();
        var snap = await FetchSnapshotAsync();
        // A null snapshot yields empty lists. Inactive products and ingredients are left out of
        // the search.
        _cmdProducts = (snap?.Products ?? new System.Collections.Generic.List<SnapProduct>())
            .Where(p => p.IsActive && !p.IsIngredient).ToList();
        _cmdCustomers = snap?.Customers ?? new System.Collections.Generic.List<SnapCustomer>();
        BuildCmd("");
    }

    private void ClosePalette() { CmdK.Visibility = System.Windows.Visibility.Collapsed; }

    private void OnCmdBackdrop(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.OriginalSource == CmdK) ClosePalette();
    }

    private void OnCmdSearch(object sender, System.Windows.Controls.TextChangedEventArgs e) => BuildCmd(CmdSearch.Text);

    private void OnCmdActivate(object sender, System.Windows.Input.MouseButtonEventArgs e) => ActivateSelected();

    private void ActivateSelected()
    {
        // With nothing selected, Enter or a click runs the first result.
        var selected = CmdResults.SelectedItem as CmdItem ?? _cmd.FirstOrDefault();
        if (selected != null)
        {
            ClosePalette();
            Execute(selected);
        }
    }

    private void BuildCmd(string query)
    {
        var q = (query ?? "").Trim();
        _cmd.Clear();
        // An empty query matches everything; otherwise the match is a case-insensitive substring,
        // so "sal" finds "Salon".
        bool Matches(string text) => q.Length == 0 || text.Contains(q, System.StringComparison.OrdinalIgnoreCase);
        var nav = new[]
        {
            ("masalar", "Salon"), ("devices", "Cihaz Kiralama"), ("reservations", "Rezervasyon"), ("kitchen", "Mutfak / KDS"),
            ("stock", "Stok"), ("reports", "Günün Özeti"), ("settings", "Ayarlar"), ("status", "Sistem Durumu"),
        };
        foreach (var t in nav)
        {
            // The kitchen page is offered only when the kitchen gate allows requests, in addition
            // to the page permission below.
            if (t.Item1 == "kitchen" && !_kitchenGate.CanRequest) continue;
            if (PageAllowed(t.Item1) && Matches(t.Item2))
                _cmd.Add(new CmdItem(t.Item2, "Sayfa", "nav", t.Item1, null));
        }
        if (Matches("Yenile")) _cmd.Add(new CmdItem("Yenile", "İşlem", "refresh", null, null));
        if (Matches("Senkronla")) _cmd.Add(new CmdItem("Şimdi Senkronla", "İşlem", "sync", null, null));
        if (Matches("Tema")) _cmd.Add(new CmdItem("Tema değiştir", "İşlem", "theme", null, null));
        // Tables are listed without a cap, while products and customers are capped at 8 each.
        foreach (var tbl in _tables)
            if (Matches(tbl.Name))
                _cmd.Add(new CmdItem(tbl.Name, tbl.StatusText, "table", null, tbl.Id));
        // Products link to Stok; customers link to Ayarlar.
        if (PageAllowed("stock"))
        foreach (var p in _cmdProducts.Where(p => Matches(p.Name)).Take(8))
            _cmd.Add(new CmdItem($"{p.Name} · ₺{p.Price:N2}", "Ürün", "product", null, null));
        // Customers appear only for users allowed on the settings page, which is where selecting
        // one navigates.
        if (PageAllowed("settings"))
        foreach (var c in _cmdCustomers.Where(c => Matches(c.Name)).Take(8))
            _cmd.Add(new CmdItem(c.Name, "Müşteri", "customer", null, null));
        // The first result is preselected so Enter activates it right away.
        if (_cmd.Count > 0) CmdResults.SelectedIndex = 0;
    }

    private async void Execute(CmdItem item)
    {
        switch (item.Kind)
        {
            case "nav": NavTo(item.Tag); break;
            case "refresh": await LoadActiveAsync(); break;
            case "sync":
                // Any failure of the sync or header reload, not only a connection error, marks the
                // core as unreachable.
                try { await Http.PostAsync("/api/local/sync/now", null); await LoadHeaderAsync(); }
                catch { SetConn(false); }
                break;
            case "theme": CycleTheme(); break;
            case "product":
                NavTo("stock");
                break;
            case "customer":
                NavTo("settings");
                break;
            case "table":
                NavTo("masalar");
                // Tables are reloaded before the lookup so the id matches fresh data. If the table
                // is gone, the floor page opens with nothing selected.
                try { await LoadTablesAsync(); }
                catch { SetConn(false); }
                if (_tables.FirstOrDefault(x => x.Id == item.TableId) is { } tb) await SelectAsync(tb);
                break;
        }
    }

    private void NavTo(string tag)
    {
        // Navigation happens through the rail radio whose Tag equals the key, and an unknown tag
        // changes nothing.
        foreach (var child in NavRail.Children.OfType<System.Windows.Controls.RadioButton>())
            if ((string?)child.Tag == tag) { child.IsChecked = true; return; }
    }

}
