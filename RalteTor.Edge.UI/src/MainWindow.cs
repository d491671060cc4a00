/*
 * Builds the main window for a signed-in user and handles several groups of its controls. The
 * constructor sets the user, role and permissions, shows admin-only buttons, installs the station
 * token as a default HTTP header, and starts two background fetches. Handlers for the table floor
 * switch the view mode, cycle the sort order, change the column count and toggle auto-fit, saving
 * each choice to UiPreferences and then relaying out the floor. Privacy toggles and table icon
 * colour combos write their fields and preferences, then ApplyPrivacySettings pushes the state to
 * tables, the feed, the timeline and the KPI labels. SyncPrivacyControls sets
 * _suppressPrivacyEvents while it fills controls from fields, so the handlers ignore those
 * programmatic changes. Settings tabs show only the cards for the chosen section, and size changes
 * move those cards between a stacked layout and a two-column layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Data;
using System.Globalization;
using Microsoft.Win32;
using System.Windows.Threading;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

public partial class MainWindow
{
    /// <summary>
    /// Chains to the parameterless constructor first, then stores identity fields; when no
    /// permissions are passed, StationPermissions.Legacy derives them from the plain role string.
    /// </summary>
    public MainWindow(string userName, string role, string? stationToken = null, StationPermissions? perms = null, string? roleName = null) : this()
    {
        _userName = userName;
        _role = role;
        _roleName = roleName;
        _perms = perms ?? StationPermissions.Legacy(role);
        // Identity display and permission visibility read the fields set just above, so these
        // calls must stay after the assignments.
        UpdateNavOverflow();
        RefreshUserIdentityDisplay();
        UnpairBtn.Visibility = role == "admin" ? Visibility.Visible : Visibility.Collapsed;
        DataResetBtn.Visibility = role == "admin" ? Visibility.Visible : Visibility.Collapsed;
        ApplyPermissionVisibility();
        // The header is removed first so a previous token never lingers; Add on default headers
        // appends a value, so without this a second token could be sent. A blank token leaves the
        // header absent.
        Http.DefaultRequestHeaders.Remove("X-Edge-Auth");
        _stationToken = stationToken;
        if (!string.IsNullOrWhiteSpace(stationToken))
            Http.DefaultRequestHeaders.Add("X-Edge-Auth", stationToken);
        // Neither task is awaited, so the constructor returns before the checkout visibility or
        // alarm sound settings have arrived.
        _ = FetchCheckoutVisibilityAsync();
        _ = FetchAlarmSoundSettingsAsync();
    }

    private void RefreshUserIdentityDisplay()
    {
        // Without a user name the labels are left as they are rather than showing an empty
        // identity.
        if (string.IsNullOrWhiteSpace(_userName)) return;

        if (ShiftUser != null)
        {
            ShiftUser.Text = ViewPrivacy.FormatUserWithRole(_userName, RoleLabel, _namesMasked);
            // When names are masked the tooltip is cleared, so hovering cannot reveal the full
            // name that the text hides.
            ShiftUser.ToolTip = _namesMasked ? null : _userName + " • " + RoleLabel;
        }
        if (StatCashier != null)
        {
            StatCashier.Text = ViewPrivacy.FormatCashierStatus(_userName, _namesMasked);
            StatCashier.ToolTip = null;
        }
    }

    /// <summary>
    /// Prefers the custom role name and falls back to the label for the legacy role string when no
    /// custom name resolves.
    /// </summary>
    private string RoleLabel => RoleDisplayName.Resolve(_roleName, RoleDisplayName.ForLegacyRole(_role));

    // ---- Masa zemini: görünüm filtreleri ----

    private void ApplyTableFloorViewMode()
    {
        if (TablesGridScroll == null || TablesListHost == null) return;

        // Grid and Classic both use the grid scroller and only List uses the list host; Classic
        // differs only in its tile template.
        var showsGrid = _tableFloorViewMode != TableFloorViewMode.List;
        var isClassic = _tableFloorViewMode == TableFloorViewMode.Classic;
        // The card template from XAML is cached on the first call; without it, switching to
        // Classic would overwrite the template and Grid could not restore it.
        _floorCardTemplate ??= TablesItems.ItemTemplate;
        TablesItems.ItemTemplate = isClassic
            ? (DataTemplate)TablesGridScroll.FindResource("TableClassicTile")
            : _floorCardTemplate;
        _cardLayout.ClassicMode = isClassic;
        TablesGridScroll.Visibility = showsGrid ? Visibility.Visible : Visibility.Collapsed;
        TablesListHost.Visibility = showsGrid ? Visibility.Collapsed : Visibility.Visible;
        BtnGridView.IsChecked = _tableFloorViewMode == TableFloorViewMode.Grid;
        BtnClassicView.IsChecked = isClassic;
        BtnListView.IsChecked = !showsGrid;
        // The stepper depends on the mode, because it is visible only in Grid, so it is
        // re-rendered before the relayout.
        RenderColumnStepper();
        RelayoutFloor();
    }

    private void OnTableSortCycle(object sender, RoutedEventArgs e)
    {
        // Cycles Name → Status → Amount → Duration → Name; any other value restarts at Name.
        _tableFloorSort = _tableFloorSort switch
        {
            TableFloorSort.Name => TableFloorSort.Status,
            TableFloorSort.Status => TableFloorSort.Amount,
            TableFloorSort.Amount => TableFloorSort.Duration,
            _ => TableFloorSort.Name
        };
        // Persisted as a lowercase key that SortFromKey reads back; an unknown saved key falls
        // back to Name.
        UiPreferences.FloorSort = SortKey(_tableFloorSort);
        ApplyTableFloorSort();
    }

    private void ApplyTableFloorSort()
    {
        if (SortSelect != null) SortSelect.Content = SortLabel(_tableFloorSort);
        // Only a ListCollectionView supports CustomSort, so any other view type keeps the label
        // change but is not re-sorted.
        if (_tableView is not ListCollectionView lv) return;
        lv.CustomSort = new TableFloorComparer(_tableFloorSort);
        lv.Refresh();
    }

    private static string SortLabel(TableFloorSort sort) => sort switch
    {
        TableFloorSort.Status => "Durum",
        TableFloorSort.Amount => "Tutar",
        TableFloorSort.Duration => "Süre",
        _ => "İsim"
    };

    private static string SortKey(TableFloorSort sort) => sort switch
    {
        TableFloorSort.Status => "status",
        TableFloorSort.Amount => "amount",
        TableFloorSort.Duration => "duration",
        _ => "name"
    };



    private static TableFloorSort SortFromKey(string key) => key switch
    {
        "status" => TableFloorSort.Status,
        "amount" => TableFloorSort.Amount,
        "duration" => TableFloorSort.Duration,
        _ => TableFloorSort.Name
    };


    private void OnFloorViewMenu(object sender, RoutedEventArgs e)
    {
        // A click within 250 ms of the popup closing is ignored, so the same click that dismissed
        // the popup does not immediately reopen it.
        if (DateTime.UtcNow - _floorViewClosedAt < TimeSpan.FromMilliseconds(250)) return;
        RenderActionMenuSetting();
        FloorViewPopup.PlacementTarget = ActionAnchor(BtnFloorView);
        FloorViewPopup.IsOpen = true;
    }

    private void OnFloorViewClosed(object? sender, EventArgs e)
    {
        // Records the moment of closing for the 250 ms check in OnFloorViewMenu.
        _floorViewClosedAt = DateTime.UtcNow;
    }

    private void OnFloorAutoFit(object sender, RoutedEventArgs e)
    {
        // IsChecked is nullable; an indeterminate state is treated as off.
        _floorAutoFit = FloorAutoFitCheck.IsChecked == true;
        UiPreferences.FloorAutoFit = _floorAutoFit;
        RelayoutFloor();
    }

    private void FillSalesGridColumnsChoices()
    {
        // Items are appended, then the saved layout is selected by its key; selecting it raises
        // SelectionChanged, which returns early because the value already matches.
        var current = UiPreferences.SalesGridColumns;
        foreach (var choice in SalesGridLayout.All)
            ComboSalesGridColumns.Items.Add(new ComboBoxItem
            {
                Tag = SalesGridLayout.GetKey(choice),
                Content = SalesGridLayout.GetLabel(choice)
            });
        SelectComboByTag(ComboSalesGridColumns, SalesGridLayout.GetKey(current));
    }

    private void FillProductNameSizeChoices()
    {
        var current = UiPreferences.ProductNameSize;
        foreach (var choice in ProductNameFit.All)
            ComboProductNameSize.Items.Add(new ComboBoxItem
            {
                Tag = ProductNameFit.GetKey(choice),
                Content = ProductNameFit.GetLabel(choice)
            });
        SelectComboByTag(ComboProductNameSize, ProductNameFit.GetKey(current));
    }

    private void OnProductNameSizeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ComboProductNameSize.SelectedItem is ComboBoxItem item
            && item.Tag is string key)
        {
            var next = ProductNameFit.Parse(key);
            // Skips the write when the parsed value equals the stored one, for example when the
            // initial selection is applied from preferences.
            if (next == UiPreferences.ProductNameSize) return;
            UiPreferences.ProductNameSize = next;
        }
    }

    private void OnSalesGridColumnsChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ComboSalesGridColumns.SelectedItem is ComboBoxItem item
            && item.Tag is string key)
        {
            var next = SalesGridLayout.Parse(key);
            if (next == UiPreferences.SalesGridColumns) return;
            UiPreferences.SalesGridColumns = next;
        }
    }

    private void OnColumnsStep(object sender, RoutedEventArgs e)
    {
        // The button Tag holds a signed step as text; with 5 columns and Tag "-1" the request
        // becomes NormalizeColumns(4).
        if (sender is not FrameworkElement fe
            || fe.Tag is not string tag
            || !int.TryParse(tag, out var delta)) return;
        var next = WebTableMetrics.NormalizeColumns(_floorColumns + delta);
        // When normalization returns the current count, for example at a limit, nothing is saved
        // or re-laid out.
        if (next == _floorColumns) return;
        _floorColumns = next;
        UiPreferences.FloorColumns = next;
        RenderColumnStepper();
        SyncPrivacyControls();
        ApplyPrivacySettings();
        RelayoutFloor();
    }

    private void RenderColumnStepper()
    {
        if (ColumnCount == null) return;
        // With auto-fit on, the computed column count from _cardLayout is shown dimmed and both
        // step buttons are disabled.
        var shown = _floorAutoFit ? _cardLayout.Columns : _floorColumns;
        ColumnCount.Text = shown.ToString(CultureInfo.InvariantCulture);
        ColumnCount.Opacity = _floorAutoFit ? 0.55 : 1;
        // Stepping is allowed within 3..15, so at 3 the minus button is disabled and at 15 the
        // plus button is disabled.
        BtnColMinus.IsEnabled = !_floorAutoFit && _floorColumns > 3;
        BtnColMinus.Opacity = BtnColMinus.IsEnabled ? 1 : 0.3;
        BtnColPlus.IsEnabled = !_floorAutoFit && _floorColumns < 15;
        BtnColPlus.Opacity = BtnColPlus.IsEnabled ? 1 : 0.3;
        // Only Grid mode shows the stepper; Classic and List hide it.
        ColumnStepper.Visibility = _tableFloorViewMode == TableFloorViewMode.Grid
            ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- Ekran gizleme ayarları ----

    private void OnPrivacyToggleChanged(object sender, RoutedEventArgs e)
    {
        // Ignored while SyncPrivacyControls fills the toggles, so loading saved state does not
        // write it straight back.
        if (_suppressPrivacyEvents) return;

        // Every toggle that exists is read and saved on each change, not only the one that fired.
        if (ToggleHidePrices != null)
        {
            _pricesHidden = ToggleHidePrices.IsChecked == true;
            UiPreferences.PricesHidden = _pricesHidden;
        }
        if (ToggleHideDurations != null)
        {
            _durationsHidden = ToggleHideDurations.IsChecked == true;
            UiPreferences.DurationsHidden = _durationsHidden;
        }
        if (ToggleMaskNames != null)
        {
            _namesMasked = ToggleMaskNames.IsChecked == true;
            UiPreferences.NamesMasked = _namesMasked;
        }

        ApplyPrivacySettings();
    }

    private void OnFeedPrivacyModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressPrivacyEvents) return;
        // Ignores selections that are not ComboBoxItems with a string Tag.
        if (ComboFeedPrivacy?.SelectedItem is not ComboBoxItem item || item.Tag is not string tag) return;
        var next = ViewPrivacy.ParseFeedMode(tag);
        if (_feedPrivacyMode == next) return;
        _feedPrivacyMode = next;
        UiPreferences.FeedPrivacyMode = next;
        ApplyFeedPrivacySettings();
    }

    private void OnTableIconColorSettingsChanged(object sender, SelectionChangedEventArgs e)
    {
        // A missing combo or selection yields null for that part; TryApplySelection receives the
        // suppress flag and returns false when nothing should be applied, in which case no
        // preference is saved.
        var mode = (ComboTableIconColorMode?.SelectedItem as ComboBoxItem)?.Tag as string;
        var open = (ComboTableIconOpenColor?.SelectedItem as ComboBoxItem)?.Tag as string;
        var closed = (ComboTableIconClosedColor?.SelectedItem as ComboBoxItem)?.Tag as string;
        var fixedColor = (ComboTableIconFixedColor?.SelectedItem as ComboBoxItem)?.Tag as string;
        if (!_tableIconColors.TryApplySelection(
                _suppressPrivacyEvents,
                mode,
                open,
                closed,
                fixedColor,
                out var selection)) return;
        _tableIconColors = selection;
        UiPreferences.TableIconColors = selection;
        UpdateTableIconColorControlEnablement();
        ApplyTableIconAppearanceSettings();
    }

    private void UpdateTableIconColorControlEnablement()
    {
        // The open and closed colour combos share one enabled flag, and the fixed colour combo has
        // its own, so only the controls that matter for the current mode can be used.
        if (ComboTableIconOpenColor != null)
            ComboTableIconOpenColor.IsEnabled = _tableIconColors.IsStateColorSelectionEnabled;
        if (ComboTableIconClosedColor != null)
            ComboTableIconClosedColor.IsEnabled = _tableIconColors.IsStateColorSelectionEnabled;
        if (ComboTableIconFixedColor != null)
            ComboTableIconFixedColor.IsEnabled = _tableIconColors.IsFixedColorSelectionEnabled;
    }

    private void ApplyTableIconAppearanceSettings()
    {
        // The shared colour preference is set before each table refreshes, so every table reads
        // the new colours.
        TableItem.SetIconColorPreferences(_tableIconColors);
        foreach (var table in _tables) table.RefreshIconAppearance();
    }

    private static void SelectComboByTag(ComboBox? combo, string targetKey)
    {
        if (combo == null) return;
        foreach (var raw in combo.Items)
        {
            if (raw is not ComboBoxItem item) continue;
            // Tags match case-insensitively; with no match the current selection is left
            // unchanged.
            if (item.Tag is string tag && string.Equals(tag, targetKey, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = item;
                return;
            }
        }
    }

    private static void SelectColorCombo(ComboBox? combo, string savedColor)
    {
        if (combo == null) return;

        // A saved colour outside the predefined options gets its own item so it can still be
        // selected; the Any check stops repeated syncs from adding it twice.
        var custom = TableIconAppearance.CustomOptionFor(savedColor);
        if (custom != null && !combo.Items.OfType<ComboBoxItem>()
            .Any(item => string.Equals(item.Tag as string, custom.Key, StringComparison.OrdinalIgnoreCase)))
            combo.Items.Add(new ComboBoxItem { Tag = custom.Key, Content = custom.Label });

        SelectComboByTag(combo, savedColor);
    }

    private void SyncPrivacyControls()
    {
        // try/finally resets the flag even if setting a control throws, so later user changes are
        // not silently ignored.
        _suppressPrivacyEvents = true;
        try
        {
            if (ToggleHidePrices != null)
                ToggleHidePrices.IsChecked = _pricesHidden;
            if (ToggleHideDurations != null)
                ToggleHideDurations.IsChecked = _durationsHidden;
            if (ToggleMaskNames != null)
                ToggleMaskNames.IsChecked = _namesMasked;
            // Combos are selected by key, which raises SelectionChanged; the suppress flag keeps
            // the handlers from saving these values again.
            SelectComboByTag(ComboFeedPrivacy, ViewPrivacy.GetKey(_feedPrivacyMode));
            SelectComboByTag(
                ComboTableIconColorMode,
                TableIconAppearance.GetKey(_tableIconColors.Mode));
            SelectColorCombo(ComboTableIconOpenColor, _tableIconColors.OpenColor);
            SelectColorCombo(ComboTableIconClosedColor, _tableIconColors.ClosedColor);
            SelectColorCombo(ComboTableIconFixedColor, _tableIconColors.FixedColor);
            UpdateTableIconColorControlEnablement();
        }
        finally
        {
            _suppressPrivacyEvents = false;
        }
    }

    private void ApplyFeedPrivacySettings()
    {
        if (FeedStrip != null)
            FeedStrip.Visibility = ViewPrivacy.IsFeedStripVisible(_feedPrivacyMode)
                ? Visibility.Visible
                : Visibility.Collapsed;
        // Each feed line gets the mode before the last-line label is redrawn from the newest
        // entry.
        foreach (var line in _feed)
            line.SetPrivacyMode(_feedPrivacyMode);
        RefreshFeedLastLine();
        // Showing or hiding the feed strip changes the space left for the floor, so the floor is
        // laid out again.
        RelayoutFloor();
    }

    /// <summary>Seçili masa timeline / sepet isim satırları maskelenmeli.</summary>
    private void RefreshSelectedTablePrivacy()
    {
        foreach (var vm in _timelineAll) vm.SetNamesMasked(_namesMasked);
        RenderSessionChanges();
    }

    private void RefreshFeedLastLine()
    {
        // With no feed entries the label keeps its previous text.
        if (FeedLast == null || _feed.Count == 0) return;
        var line = _feed[^1];
        var brushKey = FeedBrushKey(FeedKindFromAction(line.Action));
        FeedLast.Text = line.MessageOnly;
        // A resource reference is used instead of a fixed brush, so the colour follows later
        // changes to that resource.
        FeedLast.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
    }

    private void ApplyPrivacySettings()
    {
        // Tables are updated first, then the identity labels, feed, timeline and amount labels, so
        // every view reflects the same three flags.
        foreach (var table in _tables)
            table.SetPrivacy(_pricesHidden, _durationsHidden, _namesMasked);

        RefreshUserIdentityDisplay();
        ApplyFeedPrivacySettings();
        RefreshSelectedTablePrivacy();
        RenderPrivateAmounts();
    }

    private void RenderPrivateAmounts()
    {
        if (StatOpenTotal == null || KpiRevenue == null) return;

        KpiRevenue.ToolTip   = ViewPrivacy.GetPrivacyTooltip(_pricesHidden);
        StatOpenTotal.ToolTip = ViewPrivacy.GetPrivacyTooltip(_pricesHidden);

        // Zero totals show "0 ₺" only when the core connection is known to be up; when it is down
        // or unknown they show "—".
        var placeholder = _coreConnected == true ? "0 ₺" : "—";
        // Non-zero totals use N0 in the current culture, so 1250 appears with that culture's group
        // separator and no decimals.
        StatOpenTotal.Text = _pricesHidden
            ? "••••"
            : _openTablesTotal > 0 ? $"{_openTablesTotal:N0} ₺" : placeholder;
        KpiRevenue.Text = _pricesHidden
            ? "••••"
            : _shiftRevenue > 0 ? $"{_shiftRevenue:N0} ₺" : placeholder;

        // The header of the selected table is rebuilt so its amounts also follow the hidden-price
        // setting.
        if (_selectedTableId is long id
            && _tables.FirstOrDefault(t => t.Id == id) is { } selected)
            PopulateHeaderDetail(selected);
    }


    // ---- Ayarlar: üst bölüm sekmeleri ----

    /// <summary>Üst şerit: bölüm seçimi — yalnız ilgili kart açılır, diğerleri gizlenir.</summary>
    private void OnSettingsTab(object sender, RoutedEventArgs e)
    {
        // The sender's Tag carries the section key, such as "cash" or "printer"; other senders are
        // ignored.
        if (sender is not FrameworkElement fe || fe.Tag is not string section) return;
        _settingsSection = section;
        ApplySettingsSection();
        PageSettings?.ScrollToTop();
        // Printer and alarm cards load their data each time their tab is chosen, not when the
        // window opens.
        if (section == "printer") _ = LoadPrinterCardAsync();
        if (section == "alarm") _ = LoadAlarmCardAsync();
    }

    private void ApplySettingsSection()
    {
        // Any missing card aborts the whole update, so visibility is never half-applied.
        if (SettingsSyncCard == null || SettingsStaffCard == null
            || SettingsPrinterCard == null || SettingsReceiptCard == null
            || SettingsAlarmCard == null) return;
        if (SettingsKitchenPrinterCard == null || SettingsBarPrinterCard == null) return;

        static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;
        var cash = _settingsSection == "cash";
        var business = _settingsSection == "business";
        var qr = _settingsSection == "qr";
        var staff = _settingsSection == "staff";
        var sync = _settingsSection == "sync";

        // The cash management card also needs the cash.manage permission, while the balance,
        // expense and checkout cards show to anyone in that section.
        CashCard.Visibility = Show(cash && Can("cash.manage"));
        SettingsBalanceCard.Visibility = Show(cash);
        SettingsExpenseCard.Visibility = Show(cash);
        SettingsCheckoutCard.Visibility = Show(cash);
        // One business card serves both the business and qr sections; its inner panels and titles
        // switch between them.
        SettingsBusinessCard.Visibility = Show(business || qr);
        BusinessGeneralPanel.Visibility = Show(business);
        BusinessLoyaltyPanel.Visibility = Show(business);
        BusinessQrPanel.Visibility = Show(qr);
        // The hint shows in the business section, and also in other sections for users without
        // settings.manage.
        BusinessPolicyHint.Visibility = Show(business || !Can("settings.manage"));
        BusinessCardTitle.Text = qr ? "QR VE MÜŞTERİ UYGULAMASI" : "İŞLETME POLİTİKALARI";
        BusinessCardSubtitle.Text = qr
            ? "QR ile masa açma, garson çağırma ve hesap isteme"
            : "İskonto, stok limitleri, konsol tarama frekansı ve sipariş yönlendirme kuralları";
        SettingsPermCard.Visibility = Show(staff);
        SettingsStaffCard.Visibility = Show(staff && Can("staff.manage"));
        SettingsSyncCard.Visibility = Show(sync);
        // Yazıcı bölümü kendi sekmesi; fiş tercihleri de o sekmede.
        SettingsPrinterCard.Visibility = Show(_settingsSection == "printer");
        SettingsKitchenPrinterCard.Visibility = Show(_settingsSection == "printer");
        SettingsBarPrinterCard.Visibility = Show(_settingsSection == "printer");
        SettingsReceiptCard.Visibility = Show(_settingsSection == "printer");
        SettingsAlarmCard.Visibility = Show(_settingsSection == "alarm");
    }

    private void OnSettingsSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Below 940 px every card takes a full-width row (balance row 1, expense row 2, then rows
        // 3–7); at 940 px or more balance and expense share row 1, and the cards after them move
        // up one row.
        if (PageSettings.ActualWidth < 940)
        {
            Grid.SetRow(SettingsBalanceCard, 1);
            Grid.SetColumn(SettingsBalanceCard, 0);
            Grid.SetColumnSpan(SettingsBalanceCard, 2);
            SettingsBalanceCard.Margin = new Thickness(0, 12, 0, 0);
            Grid.SetRow(SettingsExpenseCard, 2);
            Grid.SetColumn(SettingsExpenseCard, 0);
            Grid.SetColumnSpan(SettingsExpenseCard, 2);
            SettingsExpenseCard.Margin = new Thickness(0, 12, 0, 0);
            Grid.SetRow(SettingsSyncCard, 3);
            Grid.SetRow(SettingsCheckoutCard, 4);
            Grid.SetRow(SettingsBusinessCard, 5);
            Grid.SetRow(SettingsPermCard, 6);
            Grid.SetRow(SettingsStaffCard, 7);
        }
        else
        {
            Grid.SetRow(SettingsBalanceCard, 1);
            Grid.SetColumn(SettingsBalanceCard, 0);
            Grid.SetColumnSpan(SettingsBalanceCard, 1);
            SettingsBalanceCard.Margin = new Thickness(0, 12, 6, 0);
            Grid.SetRow(SettingsExpenseCard, 1);
            Grid.SetColumn(SettingsExpenseCard, 1);
            Grid.SetColumnSpan(SettingsExpenseCard, 1);
            SettingsExpenseCard.Margin = new Thickness(6, 12, 0, 0);
            Grid.SetRow(SettingsSyncCard, 2);
            Grid.SetRow(SettingsCheckoutCard, 3);
            Grid.SetRow(SettingsBusinessCard, 4);
            Grid.SetRow(SettingsPermCard, 5);
            Grid.SetRow(SettingsStaffCard, 6);
        }

        if (SettingsKitchenPrinterCard != null && SettingsBarPrinterCard != null)
        {
            // Uses the width of the window content, then the window width, then the page width as
            // fallbacks, because a width of zero means that element has not been measured yet.
            var contentWidth = (Content as FrameworkElement)?.ActualWidth ?? 0;
            var layoutWidth = contentWidth > 0
                ? contentWidth
                : ActualWidth > 0 ? ActualWidth : PageSettings.ActualWidth;
            // Below StationPrinterSingleColumnWidth the kitchen and bar printer cards stack on
            // rows 8 and 9; otherwise they sit side by side on row 8 with a 6 px gap on each inner
            // edge.
            var stack = layoutWidth < StationPrinterSingleColumnWidth;
            if (stack)
            {
                Grid.SetRow(SettingsKitchenPrinterCard, 8);
                Grid.SetColumn(SettingsKitchenPrinterCard, 0);
                Grid.SetColumnSpan(SettingsKitchenPrinterCard, 2);
                SettingsKitchenPrinterCard.Margin = new Thickness(0, 12, 0, 0);
                Grid.SetRow(SettingsBarPrinterCard, 9);
                Grid.SetColumn(SettingsBarPrinterCard, 0);
                Grid.SetColumnSpan(SettingsBarPrinterCard, 2);
                SettingsBarPrinterCard.Margin = new Thickness(0, 12, 0, 0);
            }
            else
            {
                Grid.SetRow(SettingsKitchenPrinterCard, 8);
                Grid.SetColumn(SettingsKitchenPrinterCard, 0);
                Grid.SetColumnSpan(SettingsKitchenPrinterCard, 1);
                SettingsKitchenPrinterCard.Margin = new Thickness(0, 12, 6, 0);
                Grid.SetRow(SettingsBarPrinterCard, 8);
                Grid.SetColumn(SettingsBarPrinterCard, 1);
                Grid.SetColumnSpan(SettingsBarPrinterCard, 1);
                SettingsBarPrinterCard.Margin = new Thickness(6, 12, 0, 0);
            }
        }
    }
}
