/*
 * Builds parts of the main window and handles their events. These are the category rail rows, the
 * action strip's "Daha fazla" overflow menu and its anchor, the action menu position setting with
 * its layout notice, the alarm sound settings, the session change panel, and the customer request
 * inbox and popup. Overflow menu items re-raise the Click of the original strip button, so those
 * buttons' Click handlers also serve the menu. The inbox dialog and the request popup share
 * _isCustomerInboxHostClosed, _popupShownIds and _customerRequestPopup. A one-time Closed hook
 * resets them when the window closes, and from then on popup syncs and popup mutation callbacks do
 * nothing.
 */
using System;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Linq;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;
using Border = System.Windows.Controls.Border;
using Button = System.Windows.Controls.Button;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Grid = System.Windows.Controls.Grid;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using TextBlock = System.Windows.Controls.TextBlock;

namespace RalteTor.Edge.UI;

public partial class MainWindow : FluentWindow
{
    // —— Kategori sekme rayı ——

    // Raydaki tek bir kategori satırı: solda seçim işareti şeridi, ortada etiket,
    // sağda sayı rozeti. Seçili satır dolu mor gövdeyle ve solda 3 px Primary şeritle
    // ayrışır. Tıklayınca seçim değişir (ayrıntı: OnCategoryTab).
    private Button BuildCategoryRailRow(CategoryTab chip)
    {
        // SetResourceReference is used for every themed brush here rather than a fixed colour, so
        // rows follow resource changes at runtime.
        var label = new TextBlock
        {
            Text = chip.Label,
            FontSize = 14,
            FontWeight = FontWeights.Medium,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Seçili satırın etiketi mor zemin üzerinde okunur; seçili olmayan satırda nötr ink kalır.
        label.SetResourceReference(TextBlock.ForegroundProperty, chip.IsSelected ? "NavActiveInk" : "Ink2");

        var countText = new TextBlock
        {
            Text = chip.CountText,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // The badge text keeps the same brush in both states; only the badge background (Surface
        // or Surface2) changes with selection.
        countText.SetResourceReference(TextBlock.ForegroundProperty, "Ink2");
        var count = new Border
        {
            CornerRadius = new CornerRadius(9999),
            Padding = new Thickness(6, 0, 6, 0),
            Margin = new Thickness(4, 0, 0, 0),
            Height = 18,
            MinWidth = 18,
            VerticalAlignment = VerticalAlignment.Center,
            Child = countText,
        };
        count.SetResourceReference(Border.BackgroundProperty, chip.IsSelected ? "Surface" : "Surface2");

        // Sol şerit: yalnızca seçili satırda görünür.
        var stripe = new Border
        {
            Width = 3,
            CornerRadius = new CornerRadius(2),
            Margin = new Thickness(0, 7, 0, 7),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // On an unselected row the stripe has no background, so it is invisible but still occupies
        // its 3 px at the left of column 0.
        if (chip.IsSelected)
        {
            stripe.SetResourceReference(Border.BackgroundProperty, "Primary");
        }

        // Stripe and label share the star-width column 0, and the label's 10 px left margin keeps
        // text clear of the stripe. The Auto column 1 sizes to the count badge, so long labels
        // wrap instead of pushing the badge off.
        var row = new Grid { MinHeight = 44 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        label.Margin = new Thickness(10, 4, 0, 4);
        row.Children.Add(stripe);
        row.Children.Add(label);
        Grid.SetColumn(count, 1);
        row.Children.Add(count);

        // The 6 px right padding keeps the badge away from the rounded right edge of the filled
        // selected body.
        var surface = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(0, 0, 6, 0),
            Child = row,
        };
        if (chip.IsSelected)
        {
            // Dolu mor gövde: NavActiveBg. Seçili olmayan satırda zemin boş kalır.
            surface.SetResourceReference(Border.BackgroundProperty, "NavActiveBg");
        }

        // The transparent background and zero border leave only the inner surface visible, so the
        // selected fill and corner radius come from the surface Border.
        var button = new Button
        {
            Content = surface,
            Tag = chip.Key, // OnCategoryTab bunu okur
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 0, 2),
            MinHeight = 44,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = $"{chip.Label} · {chip.CountText} masa",
        };
        // For a selected chip labelled "A" with count "3", the name reads "A bölümü, 3 masa,
        // seçili"; unselected rows omit the last part.
        AutomationProperties.SetName(button, $"{chip.Label} bölümü, {chip.CountText} masa{(chip.IsSelected ? ", seçili" : "")}");
        button.Click += OnCategoryTab;
        return button;
    }

    // ----- Aksiyon şeridi yapışma noktası -----

    // İşlem menüsü üstteyken bir aksiyon taşma listesine düştüyse, açılan menü o
    // düğmeye yapışamaz: "Daha fazla"ya yapışmalı. Aksi hâlde düğmenin kendisi
    // yapışma noktasıdır.
    private UIElement ActionAnchor(UIElement button)
    {
        // The anchor is redirected only when both conditions hold. In the Left position, a button
        // in the overflow list still returns itself.
        if (_actionMenuEffective != ActionMenuPosition.Top ||
            !ActionStripItems.Overflowed.Contains(button))
        {
            return button;
        }

        return BtnStripMore;
    }

    private void OnActionStripMore(object sender, RoutedEventArgs e)
    {
        // "Daha fazla" menüsü: taşan aksiyonlar düğmenin altında açılır.
        var menu = new ContextMenu
        {
            PlacementTarget = BtnStripMore,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            MinWidth = 248,
        };
        // The menu is rebuilt on every click, so labels, enabled states and the outage icon
        // reflect the buttons' current state.
        foreach (var item in BuildActionOverflowItems())
        {
            menu.Items.Add(item);
        }

        // When no overflowed button is visible the list is empty and the menu is never opened, so
        // no empty popup appears.
        if (menu.Items.Count > 0)
        {
            menu.IsOpen = true;
        }
    }

    // Taşma listesindeki (ActionStripItems.Overflowed) görünür aksiyon düğmelerini
    // "Daha fazla" menüsü için ikonlu MenuItem'lara dönüştürür; öğe tıklaması
    // orijinal düğmenin tıklamasına yönlendirilir.
    internal List<MenuItem> BuildActionOverflowItems()
    {
        var items = new List<MenuItem>();
        foreach (var element in ActionStripItems.Overflowed)
        {
            // Hidden or collapsed buttons and non-button elements are skipped. Visible but
            // disabled buttons still get a disabled item, and SetShowOnDisabled keeps their
            // tooltip readable.
            if (element is not ButtonBase button || button.Visibility != Visibility.Visible)
            {
                continue;
            }

            var (label, symbol) = OverflowLabel(button);

            var icon = new SymbolIcon
            {
                Symbol = symbol,
            };

            var item = new MenuItem
            {
                Header = label,
                Icon = icon,
                MinHeight = 44,
                IsEnabled = button.IsEnabled,
                ToolTip = button.ToolTip,
            };
            // Elektrik kesintisi devam modundayken ikon uyarı rengini alır.
            if (button == BtnOutage && _outageResumeMode)
            {
                icon.SetResourceReference(Wpf.Ui.Controls.IconElement.ForegroundProperty, "StWarn");
            }
            ToolTipService.SetShowOnDisabled(item, true);
            AutomationProperties.SetName(item, label);

            // Enabled and visible state is checked again at click time, because the button may
            // have changed after the menu was built. Raising ClickEvent on the original button
            // runs its Click handlers.
            item.Click += (_, _) =>
            {
                if (!button.IsEnabled || button.Visibility != Visibility.Visible)
                {
                    return;
                }

                button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            };

            items.Add(item);
        }

        return items;
    }

    // Aksiyon düğmelerinin "Daha fazla" menüsündeki etiketi ve ikonu.
    private (string Label, SymbolRegular Symbol) OverflowLabel(ButtonBase button)
    {
        // Matching is by reference against the known strip buttons; any button not listed falls
        // through to its automation name with a generic eye icon.
        if (button == BtnQuickBarCustomer)
        {
            return ("Müşteri Ata", SymbolRegular.PersonAdd24);
        }
        if (button == BtnQuickLoyalty)
        {
            return ("Sadakat", SymbolRegular.Star24);
        }
        if (button == BtnQuickReports)
        {
            return ("Raporlar  (F12)", SymbolRegular.DocumentOnePage24);
        }
        if (button == BtnRecentClosed)
        {
            return ("Kapatılan Hesaplar", SymbolRegular.ClockArrowDownload24);
        }
        if (button == BtnOutage)
        {
            // Devam modunda etiket "masaları devam ettir", ikon play olur.
            return _outageResumeMode
                ? ("Elektrik Kesintisi — masaları devam ettir", SymbolRegular.Play24)
                : ("Elektrik Kesintisi", SymbolRegular.Flash24);
        }

        // "Görünüm" paneli açan düğme.
        if (button == BtnFloorView)
        {
            return ("Görünüm", SymbolRegular.Options24);
        }

        // Başka bir düğme: etiket olarak erişilebilirlik adı kullanılır.
        return (AutomationProperties.GetName(button), SymbolRegular.EyeShow24);
    }

    // ----- İşlem menüsü önizlemesi ve geçiş bildirimi -----

    private void RenderActionMenuSetting()
    {
        // The two toggles show the saved preference, not the effective position, so Top stays
        // checked even when the screen forces Left.
        var preferred = UiPreferences.ActionMenuPosition;
        BtnActionMenuTop.IsChecked = preferred == ActionMenuPosition.Top;
        BtnActionMenuLeft.IsChecked = preferred == ActionMenuPosition.Left;

        // The note appears only for the case preferred Top but effective Left; in every other case
        // the text is cleared and the note collapsed.
        var fallback = preferred == ActionMenuPosition.Top && _actionMenuEffective == ActionMenuPosition.Left;
        ActionMenuFallbackNote.Text = fallback
            ? "Bu ekranda masalar sığmadığı için işlem menüsü solda gösteriliyor."
            : "";
        ActionMenuFallbackNote.Visibility = fallback ? Visibility.Visible : Visibility.Collapsed;
    }

    // Görünüm paneli > İşlem menüsü "Özelleştir": düzenleme penceresini açar; kayıtla
    // düzen o anki etkin konuma (Top/Left) yeniden uygulanır.
    private void OnEditActionMenu(object sender, RoutedEventArgs e)
    {
        // The Görünüm popup is closed first so it does not stay open over the modal editor.
        FloorViewPopup.IsOpen = false;
        var editor = new ActionMenuEditorWindow
        {
            Owner = this,
        };
        if (editor.ShowDialog() == true)
        {
            // The layout is reapplied to the effective position, so with Top preferred but Left
            // forced, the edited layout is shown on the left.
            ApplyActionMenuLayout(_actionMenuEffective);
        }
    }

    private void OnActionMenuPosition(object sender, RoutedEventArgs e)
    {
        // The requested position comes from the clicked element's string Tag, which
        // ActionMenuLayout.Parse turns into a position.
        if (sender is not FrameworkElement fe || fe.Tag is not string tag)
        {
            return;
        }

        var requested = ActionMenuLayout.Parse(tag);
        // Seçim değiştiyse ya da tercih henüz varsayılansa personelin seçimi kaydedilir
        // ve geçiş bildirimi kapanır.
        if (requested != UiPreferences.ActionMenuPosition || UiPreferences.ActionMenuPositionIsDefault)
        {
            UiPreferences.ActionMenuPosition = requested;
            HideLayoutNotice();
        }
        FloorViewPopup.IsOpen = false;

        // Setting the pending flag right before the call makes the evaluation run now.
        // RenderActionMenuSetting follows so the toggles and fallback note reflect the new
        // effective position.
        _actionMenuEvaluationPending = true;
        EvaluateActionMenuIfPending();
        RenderActionMenuSetting();

        // Üstte istenip ekran işlem menüsünü solda tutuyorsa, Görünüm paneli yeni
        // yapışma noktasıyla yeniden açılır.
        if (requested == ActionMenuPosition.Top && !_actionMenuEvaluationPending && _actionMenuEffective == ActionMenuPosition.Left)
        {
            // The reopen is queued on the dispatcher so it runs after this handler returns.
            // ActionAnchor then picks BtnStripMore if BtnFloorView sits in the overflow list.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                FloorViewPopup.PlacementTarget = ActionAnchor(BtnFloorView);
                FloorViewPopup.IsOpen = true;
            });
        }
    }

    // Geçiş bildirimini yalnız masalar ekranı açık, tur kaplaması görünmüyor ve
    // hiçbir iletişim kutusu açık değilken gösterir.
    private void TryShowLayoutNotice()
    {
        // A missing TourOverlay counts as not visible, so its absence does not block the notice.
        var screenReady = _active == "masalar" && IsLoaded && IsVisible
            && TourOverlay is null or { Visibility: not Visibility.Visible }
            && !IsAnyDialogOpen();

        ShowLayoutNoticeIfDue(screenReady);
    }

    // Bildirimin gerçekten gösterilip gösterilmediğini döner.
    private bool ShowLayoutNoticeIfDue(bool screenReady)
    {
        // If the notice is already visible the method returns false without restarting the timer.
        // It also stays silent until an action menu decision exists.
        if (!screenReady || LayoutNotice.Visibility == Visibility.Visible || _actionMenuDecision is null)
        {
            return false;
        }

        var noticeState = UiPreferences.ActionMenuNoticeState;
        // ActionMenuNotice.ShouldShow decides from the stored notice state together with the
        // effective position.
        if (!ActionMenuNotice.ShouldShow(noticeState, _actionMenuEffective))
        {
            return false;
        }

        // "done" is stored before the notice is shown, so later calls pass that state to
        // ShouldShow.
        UiPreferences.ActionMenuNoticeState = "done";
        LayoutNoticeText.Text = "Ekran düzeni değişti: işlem menüsü artık üstte. Eski düzene Görünüm → İşlem menüsü → Solda ile dönebilirsiniz.";
        LayoutNotice.Visibility = Visibility.Visible;

        // The timer is created once and reused. Stop then Start restarts the full 60-second
        // countdown each time the notice is shown.
        _layoutNoticeTimer ??= CreateLayoutNoticeTimer();
        _layoutNoticeTimer.Stop();
        _layoutNoticeTimer.Start();
        return true;
    }

    private DispatcherTimer CreateLayoutNoticeTimer()
    {
        var timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(60),
        };
        // Each tick goes through HideLayoutNotice, which also stops the timer, so it fires only
        // once per showing.
        timer.Tick += (_, _) => HideLayoutNotice();
        return timer;
    }

    // Zaman aşımı ya da İşlem menüsü ayarı düğmeleri çağırır (OnActionMenuPosition,
    // OnLayoutNoticeClose).
    private void HideLayoutNotice()
    {
        // The null-conditional covers the case where the notice was never shown and no timer
        // exists yet.
        _layoutNoticeTimer?.Stop();
        LayoutNotice.Visibility = Visibility.Collapsed;
    }

    private void OnLayoutNoticeClose(object sender, RoutedEventArgs e)
    {
        HideLayoutNotice();
    }

    // Ses ayarları: ayar okunamazsa varsayılan politika kullanılır,
    // istasyon çalışmaya devam eder.
    private async Task FetchAlarmSoundSettingsAsync()
    {
        try
        {
            // A JSON null body yields null and falls back to defaults through ??. Only the three
            // exception types listed below are caught; any other exception propagates to the
            // caller.
            var settings = await Http.GetFromJsonAsync<AlarmSoundSettingsView>("/api/local/alarm-sound", Json);
            _alarmSettings = settings ?? AlarmSoundPolicy.Defaults;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            _alarmSettings = AlarmSoundPolicy.Defaults;
        }
    }

    // Ayarlar ekranındaki ses kartını bağlar ve güncel ayarları yükler; kartta
    // kaydedilen ayarlar sonraki alarmlarda kullanılır.
    private async Task LoadAlarmCardAsync()
    {
        // A null Http on the card marks it as not yet wired. This attaches the Saved handler once,
        // so repeated loads do not stack handlers.
        if (SettingsAlarmCard.Http is null)
        {
            SettingsAlarmCard.Http = Http;
            SettingsAlarmCard.Saved += settings => { _alarmSettings = settings; };
        }
        // The settings.manage permission is passed to the card's LoadAsync call.
        var canManage = Can("settings.manage");
        var settings = await SettingsAlarmCard.LoadAsync(canManage);
        // A null result from the card leaves the current _alarmSettings unchanged, whether it came
        // from defaults or an earlier fetch.
        if (settings != null) _alarmSettings = settings;
    }

    // Politikanın seçtiği sesi çalar; çalınacak ses yoksa false döner.
    private bool PlayAlarm(AlarmTrigger trigger)
    {
        // The policy receives the mute flag along with the settings and trigger. A null sound
        // means nothing to play, and the caller gets false.
        var sound = AlarmSoundPolicy.SoundFor(_alarmSettings, trigger, _expiryAlarmMuted);
        if (sound is null) return false;
        AlarmSoundPlayer.Play(sound, _alarmSettings.Volume);
        return true;
    }

    private void ShowSessionChanges(long? sessionId, List<SessionChangeEntry> items)
    {
        // Masa/oturum değişince paneli varsayılan (kapalı) duruma döndür.
        if (sessionId != _selChangesSessionId)
        {
            _selChangesExpanded = false;
        }
        _selChangesSessionId = sessionId;
        _selChanges = items;
        RenderSessionChanges();
    }

    // Panel içeriği: ilk üç satır her zaman; "tamamını gör" geçişiyle hepsi.
    // Satır metni Shared.SessionChangeText.Describe ile üretilir.
    private void RenderSessionChanges()
    {
        var zone = TimeZoneInfo.Local;
        // When collapsed, Take(CollapsedCount) shows at most three entries. A list of two shows both.
        var shown = _selChangesExpanded ? _selChanges : _selChanges.Take(SessionChangeText.CollapsedCount);
        // Each entry is copied with `with`, so the masked or nulled user name never changes the
        // stored _selChanges list. Blank names are passed to Describe as null.
        SelChangesItems.ItemsSource = shown
            // Kullanıcı adı, ad maskeleme açıksa maskelenerek verilir.
            .Select(entry => new SessionChangeVm(RalteTor.Edge.Shared.SessionChangeText.Describe(
                entry with { UserName = string.IsNullOrWhiteSpace(entry.UserName) ? null : ViewPrivacy.MaskNameIf(entry.UserName, _namesMasked) },
                zone)))
            .ToList();

        // For five entries the count reads "5 kayıt". An empty list clears the count and collapses
        // the whole panel.
        SelChangesCount.Text = _selChanges.Count > 0 ? $"{_selChanges.Count} kayıt" : string.Empty;
        SelChangesPanel.Visibility = _selChanges.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Üç satırdan çoksa geçiş düğmesi görünür.
        var hasMore = _selChanges.Count > SessionChangeText.CollapsedCount;
        BtnSelChangesMore.Visibility = hasMore ? Visibility.Visible : Visibility.Collapsed;
        // ToggleText receives the total count and the expanded state, so the button text follows
        // both.
        BtnSelChangesMore.Content = SessionChangeText.ToggleText(_selChanges.Count, _selChangesExpanded);
    }

    private void OnToggleSelChanges(object sender, RoutedEventArgs e)
    {
        _selChangesExpanded = !_selChangesExpanded;
        RenderSessionChanges();
    }

    private void EnsureCustomerInboxCloseHook()
    {
        // Both OpenCustomerInbox and SyncCustomerRequestPopup call this, and the flag keeps Closed
        // from being subscribed twice.
        if (_customerInboxCloseHooked)
        {
            return;
        }

        _customerInboxCloseHooked = true;
        Closed += OnCustomerInboxHostClosed;
    }

    private void OnCustomerInboxHostClosed(object? sender, EventArgs e)
    {
        // After this flag is set, SyncCustomerRequestPopup and OnPopupItemMutatedAsync return
        // immediately.
        _isCustomerInboxHostClosed = true;
        _popupShownIds.Clear();
        var popup = _customerRequestPopup;
        if (popup is not null)
        {
            // The field is cleared before ShutdownForOwnerClose, so code that runs during the
            // shutdown already sees no current popup.
            _customerRequestPopup = null;
            popup.ShutdownForOwnerClose();
        }
    }

    private void OnOpenCustomerInbox(object sender, RoutedEventArgs e)
    {
        OpenCustomerInbox();
    }

    private void OpenCustomerInbox()
    {
        EnsureCustomerInboxCloseHook();
        var win = new CustomerInboxWindow
        {
            Owner = this,
            StationToken = _stationToken,
            OnMutated = OnCustomerInboxMutatedAsync,
        };
        // ShowDialog blocks until the inbox closes. LoadActiveAsync is then started without being
        // awaited.
        win.ShowDialog();
        _ = LoadActiveAsync();
    }

    private async Task OnPopupItemMutatedAsync()
    {
        if (_isCustomerInboxHostClosed)
        {
            return;
        }

        await OnCustomerInboxMutatedAsync();
        await RefreshCustomerInboxHeaderAsync();
        // The stored kitchen signature is replaced with the stale marker before any kitchen
        // reload.
        _kitchenSig = KitchenSignatureStale;
        if (_active == "kitchen")
        {
            // The kitchen reload runs only when the kitchen screen is active. Its exceptions are
            // swallowed so the popup's mutation callback still completes.
            try
            {
                await LoadKitchenAsync();
            }
            catch
            {
            }
        }
    }

    private void SyncCustomerRequestPopup(
        IReadOnlyList<CustomerInboxItemDto> currentItems,
        WaiterCallLabel callLabel)
    {
        EnsureCustomerInboxCloseHook();

        // Nothing is synced after the window closes or before it has loaded.
        if (_isCustomerInboxHostClosed || !IsLoaded)
        {
            return;
        }

        // Both sets are computed against _popupShownIds, the ids this window has already shown in
        // a popup.
        var activeIds = CustomerRequestPopupPolicy.ActivePopupIds(currentItems);
        var newItems = CustomerRequestPopupPolicy.SelectNewPopupItems(currentItems, _popupShownIds);

        // A loaded popup is reconciled in place, and the taskbar flashes only when there are new
        // items, not for removals alone.
        if (_customerRequestPopup is { IsLoaded: true } popup)
        {
            popup.Reconcile(activeIds, newItems, callLabel);
            if (newItems.Count > 0)
            {
                TaskbarFlash.Flash(this);
            }

            return;
        }

        // Without a loaded popup and with nothing new, no window is created.
        if (newItems.Count == 0)
        {
            return;
        }

        var created = new CustomerRequestPopupWindow(
            this,
            Http,
            ReadCustomerInboxErrorAsync,
            OnPopupItemMutatedAsync,
            OpenCustomerInbox,
            Feed,
            Status);
        // The field is cleared only if it still points to this instance, so the closing of an
        // older popup cannot drop a newer one.
        created.Closed += (_, _) =>
        {
            if (ReferenceEquals(_customerRequestPopup, created))
            {
                _customerRequestPopup = null;
            }
        };

        _customerRequestPopup = created;
        created.Reconcile(activeIds, newItems, callLabel);
        // The popup is shown only if Reconcile left pending rows. An unshown window is not loaded,
        // so the next sync builds a fresh popup instead of reconciling this one.
        if (created.PendingRowCount > 0)
        {
            created.Show();
            TaskbarFlash.Flash(this);
        }
    }

    // Müşteri talepleri değiştiğinde masaları, başlığı ve açıksa turnuva penceresini yeniler.
    private async Task OnCustomerInboxMutatedAsync()
    {
        // All exceptions are swallowed, and a failure skips the remaining steps. If
        // LoadTablesAsync throws, the header and the tournaments window are not refreshed.
        try
        {
            await LoadTablesAsync();
            await LoadHeaderAsync();
            if (_tournamentsWin is { IsLoaded: true })
            {
                await _tournamentsWin.RefreshNowAsync();
            }
        }
        catch
        {
        }
    }

    // Mutfak ekranından bir müşteri siparişini tamamlanmış olarak işaretler.
    private async Task CompleteInboxOrderFromKitchenAsync(long inboxItemId)
    {
        try
        {
            // The request body is an empty JSON object, and the response is disposed when the
            // method exits.
            using var response = await Http.PostAsJsonAsync($"/api/local/customer-inbox/{inboxItemId}/done", new { });
            if (!response.IsSuccessStatusCode)
            {
                // The error text is the server's "error" string when present, otherwise a message
                // with the HTTP status code.
                var error = await ReadCustomerInboxErrorAsync(response);
                Feed($"KDS: {error}", "error", "customer_inbox.kitchen_complete_failed");
                MessageBox.Show(
                    this,
                    error,
                    "Sipariş tamamlanamadı",
                    System.Windows.MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The kitchen and inbox header are refreshed only after a successful completion.
            _kitchenSig = KitchenSignatureStale;
            await LoadKitchenAsync();
            await RefreshCustomerInboxHeaderAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Network failures and timeouts only mark the connection as lost and show no dialog;
            // any other exception propagates.
            SetConn(false);
        }
    }

    private static async Task<string> ReadCustomerInboxErrorAsync(HttpResponseMessage response)
    {
        try
        {
            // Only a string "error" property of a JSON object is used. A body of {"error":"x"}
            // returns "x". A non-JSON body raises JsonException and falls through to the status
            // message, for example "(HTTP 409)".
            var payload = await response.Content.ReadFromJsonAsync<JsonElement>();
            if (payload.ValueKind == JsonValueKind.Object &&
                payload.TryGetProperty("error", out var error) &&
                error.ValueKind == JsonValueKind.String)
            {
                return error.GetString() ?? "İşlem tamamlanamadı.";
            }
        }
        catch (JsonException)
        {
        }

        return $"İşlem tamamlanamadı (HTTP {(int)response.StatusCode}).";
    }
}
