/*
 * Builds the table floor's category chips, device-type filter and quick-action bar, and routes
 * quick-bar clicks to the table handlers. RefreshCategoryTabs groups tables by category, then
 * zone, then a fallback name, and rebuilds the chip row and rail. It then calls
 * ApplyCategoryFilter, which sets a predicate on the tables' default collection view and relays
 * out the floor. The chosen category and type live in the _categoryFilter and _typeFilter fields,
 * which chip clicks and the type toggle update before re-filtering. RefreshQuickActionBar reads
 * the selected table's flags, asks TableQuickBarLogic for each button's enabled state and tooltip,
 * and applies them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RalteTor.Edge.Shared;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Separator = System.Windows.Controls.Separator;

namespace RalteTor.Edge.UI
{
    public partial class MainWindow : FluentWindow
    {
        /// <summary>
        /// Each group sorts by the smallest CategorySort among its tables, with ties broken by
        /// name. For example, Salon tables with sorts 2 and 5 and a Bahçe table with sort 3 give
        /// the order Salon (2), then Bahçe (3).
        /// </summary>
        private void RefreshCategoryTabs()
        {
            // Bölüm = kategori; etiketi yok → altkırılım anlamsız, chip satırı gizli.
            var groups = _tables.GroupBy(GroupKey)
                .Select(g => new { Name = g.Key, Sort = g.Min(x => x.CategorySort), Count = g.Count() })
                .OrderBy(g => g.Sort).ThenBy(g => g.Name).ToList();
            // With zero or one group there is nothing to choose between, so the strip is hidden
            // and emptied. ApplyCategoryFilter runs here only when a leftover filter had to be
            // cleared.
            if (groups.Count < 2)
            {
                CategoryTabs.Children.Clear();
                CategoryRailList.Children.Clear();
                ShowCategoryStrip(false);
                if (_categoryFilter != null)
                {
                    _categoryFilter = null;
                    ApplyCategoryFilter();
                }
                return;
            }
            // After a sync the selected group may no longer exist, so the filter falls back to
            // showing all tables instead of a category nobody can click.
            if (_categoryFilter != null && groups.All(g => g.Name != _categoryFilter))
                _categoryFilter = null;
            // The "Tümü" chip has an empty key, which OnCategoryTab turns back into a null filter.
            // Its badge shows the total table count rather than a group count.
            var chips = new List<CategoryTab> { new("", "Tümü", $"{_tables.Count}", _categoryFilter == null) };
            chips.AddRange(groups.Select(g => new CategoryTab(g.Name, g.Name, $"{g.Count}", _categoryFilter == g.Name)));
            CategoryTabs.Children.Clear();
            foreach (var chip in chips) CategoryTabs.Children.Add(BuildCategoryChip(chip));
            RenderCategoryRail(chips);
            // The strip is only shown on the "masalar" page, but the filter is still applied on
            // other pages.
            ShowCategoryStrip(_active == "masalar");
            ApplyCategoryFilter();
        }

        /// <summary>
        /// Selection styling is fixed when the chip is built: a 3-pixel bottom border in Primary
        /// for the selected chip and WebTabUnderlineIdle for the others. Resource references let
        /// the brushes follow theme changes, and Tag carries the group key for the click handler.
        /// </summary>
        private Button BuildCategoryChip(CategoryTab chip)
        {
            var label = new TextBlock { Text = chip.Label, FontSize = 14, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center };
            label.SetResourceReference(TextBlock.ForegroundProperty, chip.IsSelected ? "PrimaryLite" : "Ink2");
            var countText = new TextBlock { Text = chip.CountText, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            countText.SetResourceReference(TextBlock.ForegroundProperty, "Ink2");
            var countBadge = new Border { CornerRadius = new CornerRadius(9999), Padding = new Thickness(7, 0, 7, 0), Margin = new Thickness(6, 0, 0, 0), Height = 18, MinWidth = 18, VerticalAlignment = VerticalAlignment.Center, Child = countText };
            countBadge.SetResourceReference(Border.BackgroundProperty, "Surface2");
            var content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(label);
            content.Children.Add(countBadge);
            var underline = new Border { BorderThickness = new Thickness(0, 0, 0, 3), Padding = new Thickness(16, 12, 16, 12), HorizontalAlignment = HorizontalAlignment.Left, Child = content };
            underline.SetResourceReference(Border.BorderBrushProperty, chip.IsSelected ? "Primary" : "WebTabUnderlineIdle");
            var button = new Button { Content = underline, Tag = chip.Key, Padding = new Thickness(0), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };
            AutomationProperties.SetName(button, chip.Label + " bölümü");
            button.Click += OnCategoryTab;
            return button;
        }

        /// <summary>
        /// Every chip is rebuilt on a click because the selected look is not bound to the filter
        /// and cannot change on an existing chip.
        /// </summary>
        private void OnCategoryTab(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string key }) return;
            _categoryFilter = string.IsNullOrEmpty(key) ? null : key;
            RefreshCategoryTabs();
        }

        /// <summary>
        /// When the type toggle is hidden, a non-All filter is reset so it does not come back
        /// later. Re-filtering is left to the caller.
        /// </summary>
        private void RefreshTypeFilterVisibility()
        {
            if (QuickTypeFilterBorder == null) return;
            var visible = TableQuickBarLogic.ShouldShowTypeFilter(_tables.Select(t => t.DeviceKind));
            QuickTypeFilterBorder.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (!visible && _typeFilter != TableTypeFilter.All)
            {
                _typeFilter = TableTypeFilter.All;
                if (BtnTypeAll != null) BtnTypeAll.IsChecked = true;
            }
        }

        private void OnTableTypeFilter(object sender, RoutedEventArgs e)
        {
            // Clicks that arrive before the window has loaded are ignored, as are senders without
            // a string Tag.
            if (!IsLoaded ||
                sender is not FrameworkElement { Tag: string tag })
                return;
            var next = TableQuickBarLogic.ParseTypeFilter(tag);
            if (next == _typeFilter) return;
            _typeFilter = next;
            // The view button's caption shows the active device type, e.g. "Görünüm · PS".
            BtnFloorView.Content = next == TableTypeFilter.All
                ? "Görünüm"
                : "Görünüm · " + (next == TableTypeFilter.Pc ? "PC" : "PS");
            ApplyCategoryFilter();
        }

        private void ApplyCategoryFilter()
        {
            // Falls back to _tables when no ItemsSource is set.
            var view = CollectionViewSource.GetDefaultView(TablesItems.ItemsSource ?? _tables);
            if (view == null) return;
            var typeFilterVisible = QuickTypeFilterBorder?.Visibility == Visibility.Visible;
            var hasCategoryFilter = !string.IsNullOrEmpty(_categoryFilter);
            var hasTypeFilter = typeFilterVisible && _typeFilter != TableTypeFilter.All;
            // With no active filter the predicate is null, so every item shows. A type filter only
            // counts while its toggle is visible. The lambda reads the fields when Refresh runs,
            // so later changes take effect on the next refresh.
            view.Filter = (!hasCategoryFilter && !hasTypeFilter)
                ? null
                : o => o is TableItem t && TableQuickBarLogic.MatchesFilter(
                    GroupKey(t), _categoryFilter, t.DeviceKind, _typeFilter, typeFilterVisible);
            // Refresh comes before RelayoutFloor because the layout counts the items that are
            // visible after filtering.
            view.Refresh();
            RelayoutFloor();
        }

        private void RefreshQuickActionBar(TableItem? explicitSelected = null)
        {
            if (QuickActionBar == null) return;
            // A table passed in takes priority over looking up _selectedTableId, so callers can
            // refresh the bar for a table that is not yet stored as selected.
            var table = explicitSelected
                ?? (_selectedTableId is { } sid ? _tables.FirstOrDefault(t => t.Id == sid) : null);
            var hasSelection = table != null;
            var selectedName = table?.Name;
            var occupied = table?.Occupied == true;
            var remoteOccupied = table?.RemoteOccupied == true;
            var paused = table?.Paused == true;
            var expiredAuto = table?.IsExpiredAutoPaused == true;
            var maintenance = table?.IsMaintenance == true;
            var hasCustomer = table?.HasCustomer == true;
            var customerText = table?.CustomerText;
            var customerDiscount = table?.CustomerDiscountPercent ?? 0;
            // anyOccupied counts running sessions and anyPaused counts occupied tables that are
            // paused. Both look at the whole floor, not just the selection.
            var anyOccupied = _tables.Any(x => x.Occupied && !x.Paused);
            var anyPaused = _tables.Any(x => x.Occupied && x.Paused);

            // The arguments are positional, so their order must match the QuickBarEvaluationInput
            // constructor.
            var state = TableQuickBarLogic.EvaluateActions(new QuickBarEvaluationInput(
                hasSelection,
                selectedName,
                occupied,
                remoteOccupied,
                paused,
                maintenance,
                hasCustomer,
                customerText,
                customerDiscount,
                anyOccupied,
                anyPaused,
                _outageBusy,
                true,
                true,
                true,
                true,
                Can("session.transfer"),
                _perms.CanSeeRecentClosed(),
                true,
                true,
                expiredAuto));

            ApplyQuickActionButton(BtnQuickOpen, state.OpenUntimed);
            ApplyQuickActionButton(BtnQuickTimed, state.Timed);
            ApplyQuickActionButton(BtnQuickPause, state.Pause);
            ApplyQuickActionButton(BtnQuickResume, state.Resume);
            ApplyQuickActionButton(BtnQuickBarOrder, state.Order);
            ApplyQuickActionButton(BtnQuickBarCustomer, state.AttachCustomer);
            // Only one of Resume and Pause is shown in the action menu, chosen by the selected
            // table's paused flag.
            SetActionMenuVisibility(BtnQuickResume, paused);
            SetActionMenuVisibility(BtnQuickPause, !paused);
            // Print and the adisyon panel button both need an occupied table with a session id.
            var hasSession = table?.Occupied == true && table.SessionId.HasValue;
            BtnQuickPrint.IsEnabled = hasSession;
            // Tables that were paused automatically after their time ran out do not get the panel
            // resume button.
            BtnPanelResume.Visibility = paused && table?.IsExpiredAutoPaused != true
                ? Visibility.Visible
                : Visibility.Collapsed;

            // The same reports permission also decides whether the revenue KPI looks clickable,
            // with a hand cursor and an underline.
            var reportsOk = NavEntryAllowed("Raporlar (detaylı)");
            SetActionMenuVisibility(BtnQuickReports, reportsOk);
            KpiRevenue.Cursor = reportsOk ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
            KpiRevenue.TextDecorations = reportsOk ? TextDecorations.Underline : null;

            BtnPanelAdisyon.Visibility = hasSession ? Visibility.Visible : Visibility.Collapsed;
            ApplyQuickEditsRowVisibility();

            // An empty or null badge text hides the badge and clears the old text.
            if (QuickCustomerBadge != null && QuickCustomerBadgeText != null)
            {
                var badge = state.CustomerBadgeText;
                if (!string.IsNullOrEmpty(badge))
                {
                    QuickCustomerBadgeText.Text = badge;
                    QuickCustomerBadge.Visibility = Visibility.Visible;
                }
                else
                {
                    QuickCustomerBadgeText.Text = "";
                    QuickCustomerBadge.Visibility = Visibility.Collapsed;
                }
            }

            ApplyQuickActionButton(BtnRecentClosed, state.RecentClosed);
            ApplyQuickActionButton(BtnOutage, state.Outage);
            ApplyActionStripState(state.OutageResumeMode);
            // In outage resume mode the icon changes to a counter-clockwise arrow.
            if (QuickOutageIcon != null)
                QuickOutageIcon.Symbol = state.OutageResumeMode ? SymbolRegular.ArrowCounterclockwise24 : SymbolRegular.CloudOff24;
            ApplyQuickActionButton(BtnQuickSale, state.QuickSale);

            // Runs after the visibility calls above, so those calls do not overwrite it during
            // this refresh.
            ApplyActionMenuUserHides();
        }

        /// <summary>
        /// A null button is skipped, so buttons that have not been created yet cause no error.
        /// </summary>
        private static void ApplyQuickActionButton(Button? button, QuickActionButtonState state)
        {
            if (button == null) return;
            button.IsEnabled = state.IsEnabled;
            button.ToolTip = state.ToolTip;
        }

        /// <summary>
        /// The table is checked again when clicked, and a table that is occupied locally or
        /// remotely is left alone.
        /// </summary>
        private async void OnQuickBarOpenUntimed(object sender, RoutedEventArgs e)
        {
            CancelMoveMode();
            if (_selectedTableId is not { } id) return;
            var table = _tables.FirstOrDefault(x => x.Id == id);
            if (table == null || table.Occupied || table.RemoteOccupied) return;
            await OpenTableAsync(table, untimed: true);
        }

        private async void OnQuickBarTimed(object sender, RoutedEventArgs e)
        {
            CancelMoveMode();
            if (_selectedTableId is not { } id) return;
            var table = _tables.FirstOrDefault(x => x.Id == id);
            if (table == null) return;
            // On a table that is already occupied, the timed button sets a time limit instead of
            // opening a session.
            if (table.Occupied)
            {
                OnTimeLimit(sender, e);
                return;
            }
            if (!table.RemoteOccupied)
                await OpenTableAsync(table, untimed: false);
        }

        private void OnQuickBarPause(object sender, RoutedEventArgs e)
        {
            if (_selectedTableId is not { } id) return;
            var table = _tables.FirstOrDefault(x => x.Id == id);
            // Pause is allowed on an occupied table that is running or was paused automatically
            // after expiry. Resume requires any paused occupied table. Both delegate to OnPause,
            // and only their guards differ.
            if (table == null || !table.Occupied || (table.Paused && !table.IsExpiredAutoPaused)) return;
            OnPause(sender, e);
        }

        private void OnQuickBarResume(object sender, RoutedEventArgs e)
        {
            if (_selectedTableId is not { } id) return;
            var table = _tables.FirstOrDefault(x => x.Id == id);
            if (table == null || !table.Occupied || !table.Paused) return;
            OnPause(sender, e);
        }

        private void OnQuickBarCustomer(object sender, RoutedEventArgs e) => OnAttachCustomer(sender, e);

        private void OnQuickBarLoyalty(object sender, RoutedEventArgs e)
        {
            CancelMoveMode();
            TableItem? table = _selectedTableId is { } id ? _tables.FirstOrDefault(x => x.Id == id) : null;
            // Attaching a customer needs an occupied table with a session and the session.transfer
            // permission. The tooltip says which condition failed.
            var canTransfer = table?.Occupied == true && table.SessionId.HasValue && Can("session.transfer");
            long? cid = table?.CustomerId;
            var attachItem = MenuAction(cid == null ? "Müşteri Tanıt (QR / kod)" : "Müşteriyi Değiştir", Symbols.Customer, () => OnAttachCustomer(this, new RoutedEventArgs()), null, "Primary");
            attachItem.IsEnabled = canTransfer;
            if (!canTransfer)
            {
                attachItem.ToolTip = table == null || !table.Occupied ? "Önce kasada açık olan bir masa seçin" : "Oturuma müşteri tanıtmak için yetkiniz yok";
                // WPF does not show tooltips on disabled elements by default, so this makes the
                // reason visible.
                ToolTipService.SetShowOnDisabled(attachItem, true);
            }

            var menu = new ContextMenu { PlacementTarget = ActionAnchor(BtnQuickLoyalty), Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, MinWidth = 232 };
            menu.Items.Add(attachItem);
            // The customers and loyalty entries appear only when navigation to those pages is
            // allowed.
            if (NavEntryAllowed("Müşteriler")) menu.Items.Add(MenuAction("Müşteriler ve Puanlar", Symbols.Customers, OpenCustomers));
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuAction("Kafe QR Afişi", Symbols.Customer, OpenCafeQr));
            if (NavEntryAllowed("Sadakat")) menu.Items.Add(MenuAction("Sadakat Programı", Symbols.LoyaltyStar, OpenLoyalty));
            menu.IsOpen = true;
        }

        private void OnFloorScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The scrollbar appears only when the overflow is larger than FloorScrollTolerance, so
            // a few pixels of overflow do not show a bar.
            TablesGridScroll.VerticalScrollBarVisibility = TablesGridScroll.ScrollableHeight > FloorScrollTolerance
                ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden;
        }

        private void RelayoutFloor()
        {
            if (PageMasalar == null || TablesItems == null || TablesGridScroll == null) return;
            // Counts the items left after filtering when the source is a collection view.
            var visibleCount = TablesItems.ItemsSource is System.ComponentModel.ICollectionView v
                ? v.Cast<object>().Count() : _tables.Count;
            _cardLayout.AutoFit = _floorAutoFit;
            if (!_floorAutoFit) _cardLayout.Columns = _floorColumns;
            // The width subtracts the side padding plus 8. The height subtracts the category strip
            // and the vertical padding twice, once for the top and once for the bottom.
            var availableWidth = PageMasalar.ActualWidth - FloorSidePadding - 8.0;
            var availableHeight = PageMasalar.ActualHeight - CategoryStrip.ActualHeight - FloorVerticalPadding - FloorVerticalPadding;
            // In auto-fit or classic mode the grid is sized for every table, not just the filtered
            // ones.
            _cardLayout.Recalculate(availableWidth, availableHeight, _floorAutoFit || _cardLayout.ClassicMode ? _tables.Count : visibleCount);
            RenderColumnStepper();
            RefreshFloorEmptyState(visibleCount);
        }

        private void ApplyFloorIconKinds()
        {
            // The majority icon kind per category is computed once over all tables. Each table
            // then uses it unless its web icon supplies both the kind and the model.
            var inferred = TableIconKinds.CategoryMajority(_tables.Select(t => (t.RawType, EffectiveDeviceType(t), t.Name)));
            foreach (var t in _tables)
            {
                var web = TableIconKinds.FromWebIcon(t.WebIcon);
                var kind = web?.Kind ?? TableIconKinds.ResolveInFloor(t.RawType, EffectiveDeviceType(t), t.Name, inferred);
                var model = web?.Model ?? TableIconKinds.ConsoleModel(t.RawType, EffectiveDeviceType(t), t.Name);
                t.SetIconKind(kind, model);
            }
        }

        private void RefreshFloorEmptyState(int visibleCount)
        {
            if (FloorEmpty == null) return;
            // The empty message stays hidden until tables have loaded, so it does not flash during
            // the first load.
            if (!_tablesLoaded || visibleCount > 0)
            {
                FloorEmpty.Visibility = Visibility.Collapsed;
                return;
            }
            // Separates "no tables at all" from "the current filters hide every table".
            var noTables = _tables.Count == 0;
            FloorEmptyTitle.Text = noTables ? "Henüz masa yok" : "Bu filtrede masa yok";
            FloorEmptyHint.Text = noTables
                ? "Masaları yönetim panelinden ekleyin; eklenen masalar senkronla buraya gelir."
                : "Başka bir bölüm ya da cihaz filtresinde Tümü'nü seçin.";
            FloorEmpty.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// A category name comes first, then the zone, and "Diğer" is the fallback. Blank or
        /// whitespace-only values count as missing.
        /// </summary>
        private static string GroupKey(TableItem t)
        {
            if (!string.IsNullOrWhiteSpace(t.CategoryName)) return t.CategoryName;
            if (!string.IsNullOrWhiteSpace(t.Zone)) return t.Zone;
            return "Diğer";
        }

        /// <summary>
        /// Each part begins with two spaces so the parts can be joined directly.
        /// </summary>
        private static string BuildFenceMessage(string? reason, int pending, DateTimeOffset? since)
        {
            var head = string.IsNullOrWhiteSpace(reason)
                ? "Bekleyen bir veri sıfırlaması bu kasayı bayat sayıyor."
                : reason!;
            // Under a minute reads "Az önce başladı". Otherwise the minutes are truncated, e.g.
            // 150 seconds gives m = 2.5, which prints as "2 dakikadır sürüyor".
            var age = since is { } s
                ? ((DateTimeOffset.UtcNow - s).TotalMinutes is var m && m < 1
                    ? "  Az önce başladı."
                    : $"  {(int)m} dakikadır sürüyor.")
                : string.Empty;
            // A positive pending count is shown as a number; zero or a negative count gives the
            // empty-queue sentence.
            var tail = pending > 0
                ? $"  {pending} işlem gönderilemeden bekliyor."
                : "  Şu an kuyrukta bekleyen işlem yok.";
            return head + age + tail;
        }
    }
}
