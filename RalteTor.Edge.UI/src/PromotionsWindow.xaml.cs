/*
 * Runs a two-tab WPF editor for promotions and customer campaigns, backed by a local HTTP API on
 * the loopback address. On load it fetches categories, promotions and campaigns, reconciles them
 * into observable row collections shown through filtered collection views, and then polls every
 * five seconds so background sync outcomes appear without reopening the window. Selecting a row
 * fills a form from a draft object, and the form's read-back is kept as a baseline so unsaved
 * edits can be detected by comparing drafts. Saves, activate/deactivate, retry and conflict
 * resolution all go to the API and then reload every list and re-select the affected row. The
 * shared `_busy`, `_refreshing`, `_populatingForm` and `_syncingSelection` flags keep the polling,
 * the selection handlers and the form writes from stepping on each other.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI
{
    public partial class PromotionsWindow : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Base address of the local API; every request path below is relative to it.
        /// </summary>
        private const string LocalApi = "http://127.0.0.1:9477";

        /// <summary>
        /// One client for the window's lifetime; the auth header is attached to its default headers
        /// once the window loads, and the eight-second timeout bounds each load, save and poll
        /// request.
        /// </summary>
        private readonly HttpClient _http = new()
        {
            BaseAddress = new Uri(LocalApi),
            Timeout = TimeSpan.FromSeconds(8),
        };
        /// <summary>
        /// Live row collections that the list views wrap; `Reconcile` updates them in place rather
        /// than replacing them, so the views and the current selection keep pointing at the same
        /// row objects.
        /// </summary>
        private readonly ObservableCollection<PromotionRowVm> _promotions = new();
        private readonly ObservableCollection<CustomerCampaignRowVm> _campaigns = new();
        private ICollectionView? _promotionView;
        private ICollectionView? _campaignView;
        /// <summary>
        /// Restarted on every search keystroke, so filtering runs only after typing pauses for 200
        /// ms.
        /// </summary>
        private readonly DispatcherTimer _searchDebounce;
        /// <summary>
        /// Five-second poll timer that drives `RefreshStatusAsync`.
        /// </summary>
        private readonly DispatcherTimer _refresh;

        /// <summary>
        /// Row whose form is open; `null` either means nothing is selected or that a new, unsaved
        /// record is being edited.
        /// </summary>
        private PromotionRowVm? _selectedPromotion;
        private CustomerCampaignRowVm? _selectedCampaign;
        /// <summary>
        /// Snapshot of the form as read back right after it was filled; `IsPromotionDirty` compares
        /// the current form against it, and setting it to `null` discards pending edits as far as
        /// dirty checks are concerned.
        /// </summary>
        private PromotionFormDraft? _promotionOriginal;
        private CustomerCampaignFormDraft? _campaignOriginal;
        /// <summary>
        /// Server id of the record being edited; `null` makes a save POST a new record instead of
        /// PUTting to an existing one.
        /// </summary>
        private long? _promotionId;
        private long? _campaignId;
        /// <summary>
        /// Filter inputs captured by `CaptureFilters`, so the per-row filter callbacks read fields
        /// instead of touching the controls for every row.
        /// </summary>
        private string _promotionQuery = string.Empty;
        private ProductStateFilter _promotionState;
        private TariffSyncFilter _promotionSync;
        private string _campaignQuery = string.Empty;
        private ProductStateFilter _campaignState;
        private TariffSyncFilter _campaignSync;
        /// <summary>
        /// Set once the first full load completes; until then the search, filter and tab handlers
        /// and the poll do nothing.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Marks a save, action or modal conflict dialog in progress; it blocks further saves and
        /// actions and makes the poll skip.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Prevents overlapping polls when a refresh takes longer than the timer interval.
        /// </summary>
        private bool _refreshing;
        /// <summary>
        /// Shared by both forms: true while code writes values into a form, so change handlers and
        /// dirty checks ignore those programmatic edits.
        /// </summary>
        private bool _populatingForm;
        /// <summary>
        /// Shared by both lists: true while code sets `SelectedItem`, so the resulting
        /// SelectionChanged is not treated as a user click.
        /// </summary>
        private bool _syncingSelection;
        /// <summary>
        /// False when category loading failed; promotion saves check it so a promotion with
        /// categories is not saved from an empty picker.
        /// </summary>
        private bool _categoriesLoaded;

        /// <summary>
        /// Timers are created here but only the poll is started, after the first load in
        /// `OnWindowLoaded`; both are stopped on closing so no tick runs against a closed window.
        /// </summary>
        public PromotionsWindow()
        {
            InitializeComponent();

            _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            // The tick stops the timer, so a paused search refreshes the views only once rather
            // than every 200 ms.
            _searchDebounce.Tick += (_, _) =>
            {
                _searchDebounce.Stop();
                RefreshViews();
            };

            _refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            // Each tick awaits a refresh; `RefreshStatusAsync` decides on its own whether it is a
            // good moment to run.
            _refresh.Tick += async (_, _) => await RefreshStatusAsync();

            Loaded += OnWindowLoaded;
            Closing += (_, _) =>
            {
                _refresh.Stop();
                _searchDebounce.Stop();
            };
        }

        /// <summary>
        /// Sent as the auth header on every request and handed on to the conflict dialog; when
        /// blank, requests go without the header.
        /// </summary>
        public string StationToken { get; init; }

        public StationPermissions Permissions { get; init; }

        /// <summary>
        /// A missing `Permissions` object counts as having no permissions, since the
        /// null-conditional result is compared with `true`.
        /// </summary>
        private bool Can(string permission) => Permissions?.Can(permission) == true;

        private bool CanManage => Can("catalog.manage");

        /// <summary>
        /// A new array on each access; a button's position in it is the day index stored in drafts,
        /// 0 through 6.
        /// </summary>
        private ToggleButton[] PromotionDayButtons =>
            new[] { PromoDay0, PromoDay1, PromoDay2, PromoDay3, PromoDay4, PromoDay5, PromoDay6 };

        private ToggleButton[] CampaignDayButtons =>
            new[] { CampDay0, CampDay1, CampDay2, CampDay3, CampDay4, CampDay5, CampDay6 };

        /// <summary>
        /// Order matters: the header has to exist before the first request, and the views and
        /// filters must be in place before rows arrive, so the first reconcile already shows
        /// filtered lists.
        /// </summary>
        private async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(StationToken))
            {
                // Removing first keeps the header single-valued if this handler runs more than
                // once.
                _http.DefaultRequestHeaders.Remove("X-Edge-Auth");
                _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
            }

            // The default view wraps the live collection, so later reconciles show up without
            // resetting `ItemsSource`.
            _promotionView = CollectionViewSource.GetDefaultView(_promotions);
            _promotionView.Filter = FilterPromotionRow;
            PromotionList.ItemsSource = _promotionView;

            _campaignView = CollectionViewSource.GetDefaultView(_campaigns);
            _campaignView.Filter = FilterCampaignRow;
            CampaignList.ItemsSource = _campaignView;

            // Editing controls are hidden rather than disabled for users without catalog
            // management rights.
            ApplyPermissionVisibility();
            await LoadAllAsync();
            _refresh.Start();
        }

        private void ApplyPermissionVisibility()
        {
            Visibility manage = CanManage ? Visibility.Visible : Visibility.Collapsed;
            BtnNewPromotion.Visibility = manage;
            BtnPromotionSave.Visibility = manage;
            BtnPromotionToggleActive.Visibility = manage;
            // Retry buttons start hidden for everyone; `RenderPromotionStatus` and
            // `RenderCampaignStatus` show them only for a failed sync and a user who can manage.
            BtnPromotionRetry.Visibility = Visibility.Collapsed;
            BtnNewCampaign.Visibility = manage;
            BtnCampaignSave.Visibility = manage;
            BtnCampaignToggleActive.Visibility = manage;
            BtnCampaignRetry.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Used for the first load and after every save or action, and run in sequence.
        /// </summary>
        private async Task LoadAllAsync()
        {
            // Categories come first, so a promotion form filled after a reload can match its
            // category ids against the fresh picker items.
            await LoadCategoriesAsync();
            await LoadPromotionsAsync();
            await LoadCampaignsAsync();
            // `_loaded` is set only after all three loads so that filter input arriving earlier is
            // ignored; `RefreshViews` then applies whatever filters the controls hold.
            _loaded = true;
            RefreshViews();
        }

        /// <summary>
        /// Category chips for a promotion's scope. Only categories with an id
        /// are offered; inactive ones are marked as such.
        /// </summary>
        private async Task LoadCategoriesAsync()
        {
            // A failure leaves `_categoriesLoaded` false and the picker unchanged, and the window
            // keeps working; only saves of promotions that have categories are blocked.
            try
            {
                var categories = await _http.GetFromJsonAsync<List<ProductCategoryManageView>>(
                                     "/api/local/product-categories/manage", Json) ?? new();
                // Rows with a zero or negative id are dropped, and inactive categories get a
                // suffix on their label; for example, an inactive category "Drinks" with id 5
                // becomes the pick item (5, "Drinks (pasif)").
                FormPromotionCategories.ItemsSource = categories
                    .Where(c => c.Id > 0)
                    .Select(c => new PromotionCategoryPickVm(
                        c.Id, c.IsActive ? c.Name : c.Name + " (pasif)"))
                    .ToList();
                // Not cleared by a later failure, so once one load has succeeded the flag stays
                // true.
                _categoriesLoaded = true;
            }
            catch (Exception ex)
            {
                UiLog.Error("PromotionsWindow.LoadCategories", ex);
            }
        }

        /// <summary>
        /// A failed read logs, shows a hint under the list and returns without touching the current
        /// rows; a null body is treated as an empty list, which removes every row.
        /// </summary>
        private async Task LoadPromotionsAsync()
        {
            List<PromotionManageView> rows;
            try
            {
                rows = await _http.GetFromJsonAsync<List<PromotionManageView>>(
                           "/api/local/promotions/manage", Json)
                       ?? new();
            }
            catch (Exception ex)
            {
                UiLog.Error("PromotionsWindow.LoadPromotions", ex);
                // A connection-level failure is the likely cause here, so the hint asks whether
                // the core service is running.
                PromotionListHint.Text = "Promosyonlar okunamadı — Core çalışıyor mu?";
                return;
            }
            Reconcile(rows);
        }

        /// <summary>
        /// Same pattern as `LoadPromotionsAsync`, for the campaigns tab.
        /// </summary>
        private async Task LoadCampaignsAsync()
        {
            List<CustomerCampaignManageView> rows;
            try
            {
                rows = await _http.GetFromJsonAsync<List<CustomerCampaignManageView>>(
                           "/api/local/customer-campaigns/manage", Json)
                       ?? new();
            }
            catch (Exception ex)
            {
                UiLog.Error("PromotionsWindow.LoadCampaigns", ex);
                CampaignListHint.Text = "Kampanyalar okunamadı — Core çalışıyor mu?";
                return;
            }
            Reconcile(rows);
        }

        /// <summary>
        /// Re-reads both lists so a background push outcome is visible without
        /// reopening the window.
        /// </summary>
        private async Task RefreshStatusAsync()
        {
            // Polling is skipped while a save or action runs, while a previous poll is still in
            // flight, before the first load, and while either form holds unsaved edits, so a
            // reconcile never swaps a model out from under an edit.
            if (_busy || _refreshing || !_loaded || IsPromotionDirty() || IsCampaignDirty())
            {
                return;
            }
            // Reset in `finally`, so an exception or early return never leaves polling stuck off.
            _refreshing = true;
            try
            {
                // Both lists are fetched before either is applied; if either comes back null,
                // neither list is updated on that tick.
                var promotions = await _http.GetFromJsonAsync<List<PromotionManageView>>(
                    "/api/local/promotions/manage", Json);
                var campaigns = await _http.GetFromJsonAsync<List<CustomerCampaignManageView>>(
                    "/api/local/customer-campaigns/manage", Json);
                if (promotions is null || campaigns is null)
                {
                    return;
                }
                // Reconciling keeps the selected row objects, so `_selectedPromotion.Model` below
                // already holds the fresh server state.
                Reconcile(promotions);
                Reconcile(campaigns);
                // The hint counts are refreshed here without re-running the filters, so the
                // visible rows keep the filter results from the last `RefreshViews`.
                UpdateHints();
                // Only the status strip and buttons are repainted; the form fields are not
                // rewritten, which is acceptable because polling only runs while the form is
                // clean.
                if (_selectedPromotion is not null)
                {
                    RenderPromotionStatus(_selectedPromotion.Model);
                }
                if (_selectedCampaign is not null)
                {
                    RenderCampaignStatus(_selectedCampaign.Model);
                }
            }
            catch (Exception ex)
            {
                UiLog.Error("PromotionsWindow.RefreshStatus", ex);
            }
            finally
            {
                _refreshing = false;
            }
        }

        /// <summary>
        /// Updates row view-models in place (so list selection survives), inserts
        /// new rows, and drops rows the server no longer returns.
        /// </summary>
        private void Reconcile(IReadOnlyList<PromotionManageView> incoming)
        {
            // Index the current rows by key; if two live rows share a key, the later one wins the
            // entry.
            var previous = new Dictionary<string, PromotionRowVm>(StringComparer.Ordinal);
            foreach (var row in _promotions)
            {
                previous[row.Key] = row;
            }
            // `ordered` follows the server's order and becomes the target layout for `Sync`.
            var ordered = new List<PromotionRowVm>(incoming.Count);
            // `reused` ensures a row object is placed only once; a second incoming model with the
            // same key gets a fresh row instead of reusing one row twice.
            var reused = new HashSet<PromotionRowVm>();
            foreach (var model in incoming)
            {
                // A matching key reuses the existing row and updates it in place, which keeps the
                // list selection and `_selectedPromotion` pointing at the same object.
                if (previous.TryGetValue(CampaignRowKey.Of(model), out var existing) && reused.Add(existing))
                {
                    existing.Update(model);
                    ordered.Add(existing);
                }
                else
                {
                    // Unknown keys, and keys already claimed by an earlier model in this batch,
                    // get a new row.
                    ordered.Add(new PromotionRowVm(model));
                }
            }
            // `Sync` edits the live collection with removes, moves and inserts instead of clearing
            // it, so the bound list does not lose its selection.
            Sync(_promotions, ordered);
        }

        /// <summary>
        /// Same reconcile as the promotion overload, for campaign rows.
        /// </summary>
        private void Reconcile(IReadOnlyList<CustomerCampaignManageView> incoming)
        {
            var previous = new Dictionary<string, CustomerCampaignRowVm>(StringComparer.Ordinal);
            foreach (var row in _campaigns)
            {
                previous[row.Key] = row;
            }
            var ordered = new List<CustomerCampaignRowVm>(incoming.Count);
            var reused = new HashSet<CustomerCampaignRowVm>();
            foreach (var model in incoming)
            {
                if (previous.TryGetValue(CampaignRowKey.Of(model), out var existing) && reused.Add(existing))
                {
                    existing.Update(model);
                    ordered.Add(existing);
                }
                else
                {
                    ordered.Add(new CustomerCampaignRowVm(model));
                }
            }
            Sync(_campaigns, ordered);
        }

        /// <summary>
        /// Makes `live` equal to `ordered` with minimal collection edits, matching elements by
        /// reference. Example: live [A,B,C] and ordered [C,A,D]: B is removed giving [A,C]; C moves
        /// from 1 to 0 giving [C,A]; A is already at 1; D is inserted at 2, giving [C,A,D].
        /// </summary>
        private static void Sync<T>(ObservableCollection<T> live, List<T> ordered) where T : class
        {
            // Reference set of rows that must survive; anything else is removed first.
            var keep = new HashSet<T>(ordered);
            // Walks backwards so removing an element does not shift the indexes still to be
            // visited.
            for (var i = live.Count - 1; i >= 0; i--)
            {
                if (!keep.Contains(live[i]))
                {
                    live.RemoveAt(i);
                }
            }
            // After the removals, every row in `live` is also in `ordered`, so placing each one at
            // index i in turn leaves positions 0 to i already correct.
            for (var i = 0; i < ordered.Count; i++)
            {
                var current = live.IndexOf(ordered[i]);
                if (current < 0)
                {
                    live.Insert(i, ordered[i]);
                }
                else if (current != i)
                {
                    live.Move(current, i);
                }
            }
        }

        /// <summary>
        /// Tab switches trigger a refresh of both views and hints.
        /// </summary>
        private void OnTabChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from lists and combo boxes inside the tabs; only events
            // raised by `Tabs` itself count as a tab change.
            if (!_loaded || !ReferenceEquals(e.OriginalSource, Tabs))
            {
                return;
            }
            // The list header and the empty-state text follow the active tab.
            RefreshViews();
        }

        private void OnPromotionSearchChanged(object sender, TextChangedEventArgs e) => Debounce();

        private void OnCampaignSearchChanged(object sender, TextChangedEventArgs e) => Debounce();

        /// <summary>
        /// Each call restarts the 200 ms wait, so only the last keystroke in a burst leads to a
        /// refresh.
        /// </summary>
        private void Debounce()
        {
            if (!_loaded)
            {
                return;
            }
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }

        /// <summary>
        /// Combo-box filters refresh at once, without the debounce used for typed search.
        /// </summary>
        private void OnPromotionFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_loaded)
            {
                return;
            }
            RefreshViews();
        }

        private void OnCampaignFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_loaded)
            {
                return;
            }
            RefreshViews();
        }

        /// <summary>
        /// Unknown or missing tags fall back to each enum's default value, which acts as the
        /// unfiltered choice for these filters.
        /// </summary>
        private void CaptureFilters()
        {
            _promotionQuery = PromotionSearch.Text ?? string.Empty;
            _promotionState = SelectedEnum(PromotionStateFilterBox, default(ProductStateFilter));
            _promotionSync = SelectedEnum(PromotionSyncFilter, default(TariffSyncFilter));
            _campaignQuery = CampaignSearch.Text ?? string.Empty;
            _campaignState = SelectedEnum(CampaignStateFilterBox, default(ProductStateFilter));
            _campaignSync = SelectedEnum(CampaignSyncFilter, default(TariffSyncFilter));
        }

        /// <summary>
        /// Filters must be captured before `Refresh`, because the view calls the filter callbacks
        /// synchronously during it.
        /// </summary>
        private void RefreshViews()
        {
            // The hint counts are recomputed after both views refresh, since they enumerate the
            // filtered views.
            CaptureFilters();
            _promotionView?.Refresh();
            _campaignView?.Refresh();
            UpdateHints();
        }

        /// <summary>
        /// Used as the view's Filter predicate; returning false hides the row.
        /// </summary>
        private bool FilterPromotionRow(object item)
        {
            if (item is not PromotionRowVm row)
            {
                return false;
            }
            // The row whose form is open always stays visible, even when the current filters would
            // hide it, so editing never loses its list entry.
            if (ReferenceEquals(row, _selectedPromotion) && IsPromotionFormOpen)
            {
                return true;
            }
            // `CampaignListFilter.Matches` is shared with the campaign tab and receives the
            // captured query and filter values.
            return CampaignListFilter.Matches(row.Model, _promotionQuery, _promotionState, _promotionSync);
        }

        private bool FilterCampaignRow(object item)
        {
            if (item is not CustomerCampaignRowVm row)
            {
                return false;
            }
            if (ReferenceEquals(row, _selectedCampaign) && IsCampaignFormOpen)
            {
                return true;
            }
            return CampaignListFilter.Matches(row.Model, _campaignQuery, _campaignState, _campaignSync);
        }

        /// <summary>
        /// Visible counts come from enumerating the filtered views; for example, 10 promotions with
        /// 3 matching give the hint "3 / 10 promosyon gösteriliyor", and 10 with all matching give
        /// "10 promosyon".
        /// </summary>
        private void UpdateHints()
        {
            var promotionVisible = _promotionView?.Cast<object>().Count() ?? 0;
            PromotionListHint.Text = _promotions.Count == 0
                ? "Promosyon bulunamadı."
                : promotionVisible < _promotions.Count
                    ? $"{promotionVisible} / {_promotions.Count} promosyon gösteriliyor"
                    : $"{_promotions.Count} promosyon";
            // The empty-pane text says nothing matches the filters only when rows exist but none
            // are visible; otherwise it asks the user to pick a row.
            PromotionEmptyText.Text = _promotions.Count > 0 && promotionVisible == 0
                ? "Süzgeçlere uyan promosyon yok."
                : "Soldan bir promosyon seçin.";

            var campaignVisible = _campaignView?.Cast<object>().Count() ?? 0;
            CampaignListHint.Text = _campaigns.Count == 0
                ? "Kampanya bulunamadı."
                : campaignVisible < _campaigns.Count
                    ? $"{campaignVisible} / {_campaigns.Count} kampanya gösteriliyor"
                    : $"{_campaigns.Count} kampanya";
            CampaignEmptyText.Text = _campaigns.Count > 0 && campaignVisible == 0
                ? "Süzgeçlere uyan kampanya yok."
                : "Soldan bir kampanya seçin.";
        }

        /// <summary>
        /// The form pane's visibility is what "a form is open" means for dirty checks and for
        /// keeping a row pinned in the filter.
        /// </summary>
        private bool IsPromotionFormOpen => PromotionFormPane.Visibility == Visibility.Visible;

        private bool IsCampaignFormOpen => CampaignFormPane.Visibility == Visibility.Visible;

        // ---------- promotions ----------

        private async void OnPromotionSelected(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes raised by code through `RestorePromotionSelection`, and
            // deselection to null.
            if (_syncingSelection || PromotionList.SelectedItem is not PromotionRowVm row)
            {
                return;
            }
            // Re-selecting the open row does nothing, so the form is not rewritten and edits are
            // not lost.
            if (ReferenceEquals(row, _selectedPromotion))
            {
                return;
            }
            // With unsaved edits, the user picks save, discard or stay; staying, or a save that
            // fails, puts the list selection back on the previous row.
            if (IsPromotionDirty() && !await ConfirmLeavePromotionAsync())
            {
                // Reverting goes through `RestorePromotionSelection`, so it does not fire this
                // handler again.
                RestorePromotionSelection(_selectedPromotion);
                return;
            }
            // The new row becomes current before the form is filled, and its id decides PUT versus
            // POST on the next save.
            _selectedPromotion = row;
            _promotionId = row.Model.Id;
            // Re-asserts the selection under the guard, which also covers a selection that moved
            // while the confirmation dialog was awaited.
            RestorePromotionSelection(row);
            PopulatePromotionForm(row.Model);
        }

        /// <summary>
        /// Sets the list selection with `_syncingSelection` raised, so `OnPromotionSelected`
        /// ignores the change it causes.
        /// </summary>
        private void RestorePromotionSelection(PromotionRowVm? row)
        {
            _syncingSelection = true;
            PromotionList.SelectedItem = row;
            _syncingSelection = false;
        }

        /// <summary>
        /// Opens a blank form for a new promotion, after the same save/discard/stay check used when
        /// switching rows.
        /// </summary>
        private async void OnNewPromotion(object sender, RoutedEventArgs e)
        {
            if (IsPromotionDirty() && !await ConfirmLeavePromotionAsync())
            {
                return;
            }
            // A null id makes the next save a POST.
            _selectedPromotion = null;
            _promotionId = null;
            RestorePromotionSelection(null);

            PromotionFormTitle.Text = "Yeni Promosyon";
            PromotionFormSub.Text = "Kaydedildiğinde bu cihazda hemen geçerli olur, ardından cloud'a gönderilir.";
            PromotionFormPane.Visibility = Visibility.Visible;
            PromotionEmptyPane.Visibility = Visibility.Collapsed;

            // The default draft is written first, and the baseline is then read back from the
            // controls rather than taken from the draft, so formatting and normalisation done by
            // the controls never counts as an edit.
            WritePromotionForm(PromotionFormDraft.NewDefault());
            _promotionOriginal = ReadPromotionForm();

            PromotionStatusText.Text = "Yeni promosyon · Kaydedildiğinde bu cihazda hemen geçerli olur, ardından cloud'a gönderilir.";
            PaintStatus(PromotionStatusStrip, PromotionStatusIcon, "pending");
            BtnPromotionConflict.Visibility = Visibility.Collapsed;
            BtnPromotionRetry.Visibility = Visibility.Collapsed;
            // A record that does not exist on the server yet has nothing to activate or
            // deactivate, and usage counts do not apply.
            BtnPromotionToggleActive.IsEnabled = false;
            PromotionUsageCard.Visibility = Visibility.Collapsed;
            FormPromotionName.Focus();
        }

        /// <summary>
        /// Shows the form for an existing promotion, with header, fields, usage and sync status
        /// taken from the server model.
        /// </summary>
        private void PopulatePromotionForm(PromotionManageView model)
        {
            PromotionFormPane.Visibility = Visibility.Visible;
            PromotionEmptyPane.Visibility = Visibility.Collapsed;
            PromotionFormTitle.Text = model.Name;
            PromotionFormSub.Text = $"{CampaignFormats.TypeLabel(model.Type)} · {CampaignFormats.DiscountText(model.Type, model.Value)}";
            WritePromotionForm(PromotionFormDraft.From(model));
            // The baseline is read back after the write, for the same reason as in
            // `OnNewPromotion`.
            _promotionOriginal = ReadPromotionForm();
            RenderUsage(model);
            RenderPromotionStatus(model);
            PromotionFormScroll.ScrollToTop();
        }

        /// <summary>
        /// All writes run with `_populatingForm` raised, so change handlers and dirty checks ignore
        /// them.
        /// </summary>
        private void WritePromotionForm(PromotionFormDraft draft)
        {
            _populatingForm = true;
            FormPromotionName.Text = draft.Name;
            SelectByTag(FormPromotionType, draft.Type);
            FormPromotionValue.Text = draft.Value;
            FormPromotionMaxDiscount.Text = draft.MaxDiscount;
            FormPromotionMinBasket.Text = draft.MinBasket;
            FormPromotionPriority.Text = draft.Priority;
            FormPromotionStartTime.Text = draft.StartTime;
            FormPromotionEndTime.Text = draft.EndTime;
            FormPromotionUsageLimit.Text = draft.UsageLimit;
            FormPromotionUsagePerCustomer.Text = draft.UsagePerCustomer;
            // Draft dates are offsets; the picker shows only the calendar day in local time, and
            // `AsOffset` turns it back into local midnight when read.
            FormPromotionStartsAt.SelectedDate = draft.StartsAt?.LocalDateTime.Date;
            FormPromotionEndsAt.SelectedDate = draft.EndsAt?.LocalDateTime.Date;
            FormPromotionActive.IsChecked = draft.IsActive;
            FormPromotionOfflineAllowed.IsChecked = draft.OfflineAllowed;
            FormPromotionFirstTimeOnly.IsChecked = draft.FirstTimeOnly;
            WriteDays(PromotionDayButtons, draft.DayIndexes);

            // Category picks are matched by id against the current picker items, so this works
            // even after `LoadCategoriesAsync` has replaced them with new objects; ids with no
            // picker item are simply not shown.
            FormPromotionCategories.SelectedItems.Clear();
            foreach (var category in FormPromotionCategories.Items.OfType<PromotionCategoryPickVm>())
            {
                if (draft.CategoryIds.Contains(category.Id))
                {
                    FormPromotionCategories.SelectedItems.Add(category);
                }
            }
            // The value label is updated explicitly, since the type combo's change handler fires
            // while the form is being populated.
            UpdatePromotionValueLabel();
            ClearPromotionError();
            // Cleared last, after every control has settled, so any change events raised by the
            // writes above are ignored.
            _populatingForm = false;
        }

        /// <summary>
        /// Builds a draft from the raw control values; nulls become empty strings, an unselected
        /// type becomes "percentage", and category ids are sorted so the same set compares equal
        /// regardless of selection order.
        /// </summary>
        private PromotionFormDraft ReadPromotionForm() => new()
        {
            Name = FormPromotionName.Text ?? string.Empty,
            Type = SelectedTag(FormPromotionType, "percentage"),
            Value = FormPromotionValue.Text ?? string.Empty,
            MaxDiscount = FormPromotionMaxDiscount.Text ?? string.Empty,
            MinBasket = FormPromotionMinBasket.Text ?? string.Empty,
            StartsAt = AsOffset(FormPromotionStartsAt.SelectedDate),
            EndsAt = AsOffset(FormPromotionEndsAt.SelectedDate),
            DayIndexes = ReadDays(PromotionDayButtons),
            StartTime = FormPromotionStartTime.Text ?? string.Empty,
            EndTime = FormPromotionEndTime.Text ?? string.Empty,
            CategoryIds = FormPromotionCategories.SelectedItems
                .OfType<PromotionCategoryPickVm>()
                .Select(x => x.Id)
                .OrderBy(x => x)
                .ToList(),
            OfflineAllowed = FormPromotionOfflineAllowed.IsChecked == true,
            UsageLimit = FormPromotionUsageLimit.Text ?? string.Empty,
            UsagePerCustomer = FormPromotionUsagePerCustomer.Text ?? string.Empty,
            FirstTimeOnly = FormPromotionFirstTimeOnly.IsChecked == true,
            Priority = FormPromotionPriority.Text ?? string.Empty,
            IsActive = FormPromotionActive.IsChecked == true,
        };

        /// <summary>
        /// Dirty means the open form differs from the baseline; a closed form, a form being
        /// written, or a discarded baseline is never dirty.
        /// </summary>
        private bool IsPromotionDirty()
        {
            if (!IsPromotionFormOpen || _populatingForm || _promotionOriginal is null)
            {
                return false;
            }
            // `SameAs` compares two drafts read from the controls, so only real user edits
            // register.
            return !ReadPromotionForm().SameAs(_promotionOriginal);
        }

        private void OnPromotionTypeChanged(object sender, SelectionChangedEventArgs e) => UpdatePromotionValueLabel();

        /// <summary>
        /// A "fixed" type labels the value in lira; any other tag, including the fallback, labels
        /// it as a percentage.
        /// </summary>
        private void UpdatePromotionValueLabel()
        {
            PromotionValueLabel.Text = SelectedTag(FormPromotionType, "percentage")
                                       == "fixed"
                ? "DEĞER (₺) *"
                : "DEĞER (%) *";
        }

        /// <summary>
        /// Example: a usage count of 4 with a limit of 10 shows "4 / 10"; with no limit it shows
        /// just "4", formatted with the invariant culture.
        /// </summary>
        private void RenderUsage(PromotionManageView model)
        {
            PromotionUsageCard.Visibility = Visibility.Visible;
            // `UsageLimit is int limit` both tests for a limit and unwraps it.
            PromotionUsageText.Text = model.UsageLimit is int limit
                ? $"{model.UsageCount} / {limit}"
                : model.UsageCount.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Status text is the sync state's label and explanation, plus notes for inactive and
        /// local-only records, joined with " · ".
        /// </summary>
        private void RenderPromotionStatus(PromotionManageView model)
        {
            var lines = new List<string> { CampaignSyncLabels.Describe(model.SyncState), CampaignSyncLabels.Explain(model.SyncState) };
            if (!model.IsActive)
            {
                lines.Add("Bu promosyon pasif; hesapta uygulanmaz.");
            }
            if (model.LocalOnly)
            {
                lines.Add("Yerel değişiklik: yalnızca bu cihazda oluşturuldu.");
            }

            PromotionStatusText.Text = string.Join(" · ", lines);
            PaintStatus(PromotionStatusStrip, PromotionStatusIcon, model.SyncState);
            // Conflict resolution is offered only to managers, only in the "conflict" state, and
            // only when the server supplies an open conflict id for the dialog.
            BtnPromotionConflict.Visibility = CanManage && model.SyncState == "conflict" && model.OpenConflictId is not null
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Retry is offered only to managers and only after a failed sync.
            BtnPromotionRetry.Visibility = CanManage && model.SyncState == "failed"
                ? Visibility.Visible
                : Visibility.Collapsed;
            BtnPromotionToggleActive.Content = model.IsActive ? "Pasife Al" : "Aktif Et";
            BtnPromotionToggleActive.IsEnabled = true;
        }

        /// <summary>
        /// Async void event entry point; all error handling happens inside `TrySavePromotionAsync`.
        /// </summary>
        private async void OnPromotionSave(object sender, RoutedEventArgs e) => await TrySavePromotionAsync();

        /// <summary>
        /// Returns true only when the server accepted the save; `ConfirmLeavePromotionAsync` relies
        /// on this to decide whether to leave the form.
        /// </summary>
        private async Task<bool> TrySavePromotionAsync()
        {
            if (_busy || !CanManage)
            {
                return false;
            }
            // If categories could not be loaded, the picker has no items and would read back an
            // empty category list; saving an existing promotion that has categories is refused
            // rather than sending that empty list.
            if (!_categoriesLoaded && _selectedPromotion is not null &&
                PromotionFormDraft.From(_selectedPromotion.Model).CategoryIds.Any())
            {
                ShowPromotionError("Kategoriler okunamadı — Core çalışıyor mu?");
                return false;
            }
            // `Parse` validates the raw strings before any request; only a parsed draft is sent.
            var result = ReadPromotionForm().Parse();
            if (!result.Ok)
            {
                // Duplicate messages are dropped, one message per line, and focus goes to the
                // first failing field.
                ShowPromotionError(string.Join("\n", result.Errors.Select(err => err.Message).Distinct()));
                FocusPromotionField(result.Errors[0].Field);
                return false;
            }

            // From here until `finally`, the save button is disabled and shows a progress label,
            // and `_busy` blocks other actions and polling.
            _busy = true;
            BtnPromotionSave.IsEnabled = false;
            var savedContent = BtnPromotionSave.Content;
            BtnPromotionSave.Content = "Kaydediliyor…";
            ClearPromotionError();
            try
            {
                HttpResponseMessage response;
                // An existing id PUTs to that promotion; no id POSTs a new one.
                if (_promotionId is long id)
                {
                    response = await _http.PutAsJsonAsync($"/api/local/promotions/{id}", result.Draft, Json);
                }
                else
                {
                    response = await _http.PostAsJsonAsync("/api/local/promotions", result.Draft, Json);
                }
                // A rejected save keeps the form and the user's edits as they are and shows the
                // server's message.
                if (!response.IsSuccessStatusCode)
                {
                    ShowPromotionError(await ReadErrorAsync(response));
                    return false;
                }
                // The response body is the saved promotion; its key and id are used to re-select
                // the row after the reload.
                var model = await response.Content.ReadFromJsonAsync<PromotionManageView>(Json);
                // `_busy` is lowered before the reload and re-selection run, and `finally` lowers
                // it again on every path.
                _busy = false;
                await ReloadAndSelectPromotionAsync(model);
                return true;
            }
            catch (Exception ex)
            {
                UiLog.Error("PromotionsWindow.SavePromotion", ex);
                ShowPromotionError("Kaydedilemedi — Core çalışıyor mu?");
                return false;
            }
            finally
            {
                // Runs on every exit, including validation errors from the server and exceptions,
                // so the button never stays disabled.
                _busy = false;
                BtnPromotionSave.IsEnabled = true;
                BtnPromotionSave.Content = savedContent;
            }
        }

        /// <summary>
        /// Maps a validation field name to its control; unknown names leave focus where it is.
        /// </summary>
        private void FocusPromotionField(string field)
        {
            Control? control = field switch
            {
                "name" => FormPromotionName,
                "type" => FormPromotionType,
                "value" => FormPromotionValue,
                "maxDiscount" => FormPromotionMaxDiscount,
                "minBasket" => FormPromotionMinBasket,
                "startTime" => FormPromotionStartTime,
                "endTime" => FormPromotionEndTime,
                "usageLimit" => FormPromotionUsageLimit,
                "usagePerCustomer" => FormPromotionUsagePerCustomer,
                "priority" => FormPromotionPriority,
                "startsAt" => FormPromotionStartsAt,
                _ => null,
            };
            control?.Focus();
        }

        /// <summary>
        /// Reloads everything, then finds the saved record's row and opens it; a null `saved` just
        /// reloads and leaves the current selection.
        /// </summary>
        private async Task ReloadAndSelectPromotionAsync(PromotionManageView? saved)
        {
            // The full reload also refreshes categories, so the form below is filled against a
            // fresh picker.
            await LoadAllAsync();
            if (saved is null)
            {
                return;
            }
            var key = CampaignRowKey.Of(saved);
            // Rows are matched by key first, then by server id when no row has the saved key.
            var row = _promotions.FirstOrDefault(r => r.Key == key) ?? _promotions.FirstOrDefault(r => r.Model.Id == saved.Id);
            if (row is null)
            {
                return;
            }
            _selectedPromotion = row;
            _promotionId = row.Model.Id;
            RestorePromotionSelection(row);
            PopulatePromotionForm(row.Model);
        }

        /// <summary>
        /// Discard path: after confirming, an existing record's form is refilled from its last
        /// known server model, and a new record's form is closed.
        /// </summary>
        private void OnPromotionCancel(object sender, RoutedEventArgs e)
        {
            // Confirmation is asked only when there are unsaved edits.
            if (IsPromotionDirty() &&
                MessageBox.Show("Kaydedilmemiş değişiklikler var.\n\nDeğişiklikleri atmak istediğinize emin misiniz?",
                    "Değişiklikleri at", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            if (_selectedPromotion is not null)
            {
                PopulatePromotionForm(_selectedPromotion.Model);
            }
            else
            {
                // Clearing the baseline and closing the pane makes the dirty check false for the
                // abandoned new record.
                _promotionOriginal = null;
                PromotionFormPane.Visibility = Visibility.Collapsed;
                PromotionEmptyPane.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Activation runs straight away; deactivation asks for confirmation first.
        /// </summary>
        private async void OnPromotionToggleActive(object sender, RoutedEventArgs e)
        {
            if (_selectedPromotion is null || _busy || !CanManage)
            {
                return;
            }
            var model = _selectedPromotion.Model;
            if (model.IsActive &&
                MessageBox.Show($"'{model.Name}' pasife alınacak.\n\nHesaplarda artık uygulanmayacak. Geçmiş kullanımlar etkilenmez.\n\nDevam edilsin mi?",
                    "Promosyonu pasife al", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            // The current state picks the endpoint: an active promotion is deactivated, an
            // inactive one activated.
            var action = model.IsActive ? "deactivate" : "activate";
            await PostPromotionActionAsync($"/api/local/promotions/{model.Id}/{action}");
        }

        /// <summary>
        /// Re-queues a failed cloud sync for the selected promotion through the API.
        /// </summary>
        private async void OnPromotionRetry(object sender, RoutedEventArgs e)
        {
            if (_selectedPromotion is null || _busy || !CanManage)
            {
                return;
            }
            await PostPromotionActionAsync($"/api/local/promotions/{_selectedPromotion.Model.Id}/retry-sync");
        }

        /// <summary>
        /// Shared by toggle and retry: POSTs with no body, shows the server's message on failure,
        /// and on success reloads and re-selects the returned promotion.
        /// </summary>
        private async Task PostPromotionActionAsync(string url)
        {
            // Raised for the request so the poll and other actions stay out; lowered before the
            // reload and again in `finally`.
            _busy = true;
            try
            {
                var response = await _http.PostAsync(url, null);
                if (!response.IsSuccessStatusCode)
                {
                    ShowPromotionError(await ReadErrorAsync(response));
                    return;
                }
                var model = await response.Content.ReadFromJsonAsync<PromotionManageView>(Json);
                // Mirrors the save path: `_busy` is dropped before reloading.
                _busy = false;
                await ReloadAndSelectPromotionAsync(model);
            }
            catch (Exception ex)
            {
                UiLog.Error("PromotionsWindow.PromotionAction", ex);
                ShowPromotionError("İşlem tamamlanamadı — Core çalışıyor mu?");
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Only runs when the selected promotion has an open conflict id and nothing else is busy.
        /// </summary>
        private async void OnPromotionConflict(object sender, RoutedEventArgs e)
        {
            if (_busy || _selectedPromotion?.Model.OpenConflictId is not long conflictId)
            {
                return;
            }
            // The row is captured now, so the reload after the dialog targets the row that was
            // selected when the dialog opened.
            var row = _selectedPromotion;
            await ShowConflictAsync(conflictId, () => ReloadAndSelectPromotionAsync(row.Model));
        }

        /// <summary>
        /// Returns true when the caller may move on: after a successful save or after the user
        /// chooses to discard.
        /// </summary>
        private async Task<bool> ConfirmLeavePromotionAsync()
        {
            var answer = MessageBox.Show(
                "Kaydedilmemiş değişiklikler var.\n\nEvet: kaydet ve devam et\nHayır: değişiklikleri at\nİptal: formda kal",
                "Kaydedilmemiş değişiklikler", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            // Cancel keeps the user on the current form.
            if (answer == MessageBoxResult.Cancel)
            {
                return false;
            }
            // Discarding clears the baseline, so the dirty check reports clean for the rest of the
            // switch.
            if (answer == MessageBoxResult.No)
            {
                _promotionOriginal = null;
                return true;
            }
            // Save-and-continue succeeds only if the save itself succeeded; a failed save keeps
            // the user on the form with the error shown.
            return await TrySavePromotionAsync();
        }

        // ---------- customer campaigns ----------

        private async void OnCampaignSelected(object sender, SelectionChangedEventArgs e)
        {
            // Same flow as `OnPromotionSelected`, for the campaign list and form.
            if (_syncingSelection || CampaignList.SelectedItem is not CustomerCampaignRowVm row)
            {
                return;
            }
            if (ReferenceEquals(row, _selectedCampaign))
            {
                return;
            }
            if (IsCampaignDirty() && !await ConfirmLeaveCampaignAsync())
            {
                RestoreCampaignSelection(_selectedCampaign);
                return;
            }
            _selectedCampaign = row;
            _campaignId = row.Model.Id;
            RestoreCampaignSelection(row);
            PopulateCampaignForm(row.Model);
        }

        /// <summary>
        /// Sets the campaign list selection with `_syncingSelection` raised, so
        /// `OnCampaignSelected` ignores the change it causes.
        /// </summary>
        private void RestoreCampaignSelection(CustomerCampaignRowVm? row)
        {
            _syncingSelection = true;
            CampaignList.SelectedItem = row;
            _syncingSelection = false;
        }

        /// <summary>
        /// Opens a blank campaign form; as with promotions, the baseline is read back from the
        /// controls after the default draft is written.
        /// </summary>
        private async void OnNewCampaign(object sender, RoutedEventArgs e)
        {
            if (IsCampaignDirty() && !await ConfirmLeaveCampaignAsync())
            {
                return;
            }
            _selectedCampaign = null;
            _campaignId = null;
            RestoreCampaignSelection(null);

            CampaignFormPane.Visibility = Visibility.Visible;
            CampaignEmptyPane.Visibility = Visibility.Collapsed;
            CampaignFormTitle.Text = "Yeni Kampanya";
            CampaignFormSub.Text = "Kaydedildiğinde bu cihazda hemen geçerli olur, ardından cloud'a gönderilir.";
            WriteCampaignForm(CustomerCampaignFormDraft.NewDefault());
            _campaignOriginal = ReadCampaignForm();

            CampaignStatusText.Text = "Yeni kampanya · Kaydedildiğinde bu cihazda hemen geçerli olur, ardından cloud'a gönderilir.";
            PaintStatus(CampaignStatusStrip, CampaignStatusIcon, "pending");
            BtnCampaignConflict.Visibility = Visibility.Collapsed;
            BtnCampaignRetry.Visibility = Visibility.Collapsed;
            BtnCampaignToggleActive.IsEnabled = false;
            FormCampaignName.Focus();
        }

        /// <summary>
        /// Campaign header shows the type label and the discount percent; campaigns have no usage
        /// card.
        /// </summary>
        private void PopulateCampaignForm(CustomerCampaignManageView model)
        {
            CampaignFormPane.Visibility = Visibility.Visible;
            CampaignEmptyPane.Visibility = Visibility.Collapsed;
            CampaignFormTitle.Text = model.Name;
            CampaignFormSub.Text = $"{CampaignFormats.TypeLabel(model.Type)} · {CampaignFormats.Percent(model.DiscountPercent)}";
            WriteCampaignForm(CustomerCampaignFormDraft.From(model));
            _campaignOriginal = ReadCampaignForm();
            RenderCampaignStatus(model);
            CampaignFormScroll.ScrollToTop();
        }

        /// <summary>
        /// Writes a campaign draft into the form with `_populatingForm` raised, so the dirty check
        /// and the type-change handler ignore the writes.
        /// </summary>
        private void WriteCampaignForm(CustomerCampaignFormDraft draft)
        {
            _populatingForm = true;
            FormCampaignName.Text = draft.Name;
            SelectByTag(FormCampaignType, draft.Type);
            FormCampaignDiscountPercent.Text = draft.DiscountPercent;
            FormCampaignStartTime.Text = draft.StartTime;
            FormCampaignEndTime.Text = draft.EndTime;
            FormCampaignStartsOn.SelectedDate = draft.StartsOn?.LocalDateTime.Date;
            FormCampaignEndsOn.SelectedDate = draft.EndsOn?.LocalDateTime.Date;
            FormCampaignStacks.IsChecked = draft.StacksWithVisitDiscount;
            FormCampaignActive.IsChecked = draft.IsActive;
            WriteDays(CampaignDayButtons, draft.DayIndexes);
            // Called explicitly because `OnCampaignTypeChanged` returns early while
            // `_populatingForm` is set; for a birthday campaign it also clears any times the draft
            // carried.
            ApplyCampaignTypeRules();
            ClearCampaignError();
            _populatingForm = false;
        }

        /// <summary>
        /// Builds a campaign draft from the controls; an unselected type falls back to
        /// "happy_hour".
        /// </summary>
        private CustomerCampaignFormDraft ReadCampaignForm() => new()
        {
            Name = FormCampaignName.Text ?? string.Empty,
            Type = SelectedTag(FormCampaignType, "happy_hour"),
            DiscountPercent = FormCampaignDiscountPercent.Text ?? string.Empty,
            DayIndexes = ReadDays(CampaignDayButtons),
            StartTime = FormCampaignStartTime.Text ?? string.Empty,
            EndTime = FormCampaignEndTime.Text ?? string.Empty,
            StartsOn = AsOffset(FormCampaignStartsOn.SelectedDate),
            EndsOn = AsOffset(FormCampaignEndsOn.SelectedDate),
            StacksWithVisitDiscount = FormCampaignStacks.IsChecked == true,
            IsActive = FormCampaignActive.IsChecked == true,
        };

        /// <summary>
        /// Same dirty rule as the promotion form, against `_campaignOriginal`.
        /// </summary>
        private bool IsCampaignDirty()
        {
            if (!IsCampaignFormOpen || _populatingForm || _campaignOriginal is null)
            {
                return false;
            }
            return !ReadCampaignForm().SameAs(_campaignOriginal);
        }

        /// <summary>
        /// Type changes made by the user re-apply the birthday rules at once; changes made while
        /// the form is being written are handled by `WriteCampaignForm`.
        /// </summary>
        private void OnCampaignTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_populatingForm)
            {
                return;
            }
            ApplyCampaignTypeRules();
        }

        /// <summary>
        /// A birthday campaign's discount window is the customer's birthday,
        /// not a clock, so the clock fields are cleared and disabled.
        /// </summary>
        private void ApplyCampaignTypeRules()
        {
            // Any tag other than "birthday", including the fallback, keeps the time fields
            // editable.
            var birthday = SelectedTag(FormCampaignType, "happy_hour") == "birthday";
            if (birthday)
            {
                // Switching to birthday wipes typed times, and switching back does not restore
                // them.
                FormCampaignStartTime.Text = string.Empty;
                FormCampaignEndTime.Text = string.Empty;
            }
            FormCampaignStartTime.IsEnabled = !birthday;
            FormCampaignEndTime.IsEnabled = !birthday;
            CampaignTimeHint.Text = birthday
                ? "Doğum günü kampanyasında saat aralığı yoktur; indirim müşterinin doğum gününde gün boyu geçerlidir."
                : "İkisi de boşsa kampanya gün boyu geçerlidir.";
        }

        /// <summary>
        /// Same status rules as `RenderPromotionStatus`, applied to the campaign controls.
        /// </summary>
        private void RenderCampaignStatus(CustomerCampaignManageView model)
        {
            var lines = new List<string> { CampaignSyncLabels.Describe(model.SyncState), CampaignSyncLabels.Explain(model.SyncState) };
            if (!model.IsActive)
            {
                lines.Add("Bu kampanya pasif; hesapta uygulanmaz.");
            }
            if (model.LocalOnly)
            {
                lines.Add("Yerel değişiklik: yalnızca bu cihazda oluşturuldu.");
            }

            CampaignStatusText.Text = string.Join(" · ", lines);
            PaintStatus(CampaignStatusStrip, CampaignStatusIcon, model.SyncState);
            BtnCampaignConflict.Visibility = CanManage && model.SyncState == "conflict" && model.OpenConflictId is not null
                ? Visibility.Visible
                : Visibility.Collapsed;
            BtnCampaignRetry.Visibility = CanManage && model.SyncState == "failed"
                ? Visibility.Visible
                : Visibility.Collapsed;
            BtnCampaignToggleActive.Content = model.IsActive ? "Pasife Al" : "Aktif Et";
            BtnCampaignToggleActive.IsEnabled = true;
        }

        private async void OnCampaignSave(object sender, RoutedEventArgs e) => await TrySaveCampaignAsync();

        /// <summary>
        /// Same save flow as `TrySavePromotionAsync`, without the category check and without
        /// changing the button's label.
        /// </summary>
        private async Task<bool> TrySaveCampaignAsync()
        {
            if (_busy || !CanManage)
            {
                return false;
            }
            var result = ReadCampaignForm().Parse();
            if (!result.Ok)
            {
                ShowCampaignError(string.Join("\n", result.Errors.Select(err => err.Message).Distinct()));
                FocusCampaignField(result.Errors[0].Field);
                return false;
            }

            // `_busy` and the disabled button block repeat saves until `finally` runs.
            _busy = true;
            BtnCampaignSave.IsEnabled = false;
            ClearCampaignError();
            try
            {
                HttpResponseMessage response;
                if (_campaignId is long id)
                {
                    response = await _http.PutAsJsonAsync($"/api/local/customer-campaigns/{id}", result.Draft, Json);
                }
                else
                {
                    response = await _http.PostAsJsonAsync("/api/local/customer-campaigns", result.Draft, Json);
                }
                if (!response.IsSuccessStatusCode)
                {
                    ShowCampaignError(await ReadErrorAsync(response));
                    return false;
                }
                var model = await response.Content.ReadFromJsonAsync<CustomerCampaignManageView>(Json);
                _busy = false;
                await ReloadAndSelectCampaignAsync(model);
                return true;
            }
            catch (Exception ex)
            {
                UiLog.Error("PromotionsWindow.SaveCampaign", ex);
                ShowCampaignError("Kaydedilemedi — Core çalışıyor mu?");
                return false;
            }
            finally
            {
                _busy = false;
                BtnCampaignSave.IsEnabled = true;
            }
        }

        /// <summary>
        /// Maps campaign validation field names to controls; unknown names leave focus unchanged.
        /// </summary>
        private void FocusCampaignField(string field)
        {
            Control? control = field switch
            {
                "name" => FormCampaignName,
                "type" => FormCampaignType,
                "discountPercent" => FormCampaignDiscountPercent,
                "startTime" => FormCampaignStartTime,
                "endTime" => FormCampaignEndTime,
                "startsOn" => FormCampaignStartsOn,
                _ => null,
            };
            control?.Focus();
        }

        /// <summary>
        /// Reloads all lists, then re-selects the saved campaign by key, falling back to id.
        /// </summary>
        private async Task ReloadAndSelectCampaignAsync(CustomerCampaignManageView? saved)
        {
            await LoadAllAsync();
            if (saved is null)
            {
                return;
            }
            var key = CampaignRowKey.Of(saved);
            var row = _campaigns.FirstOrDefault(r => r.Key == key) ?? _campaigns.FirstOrDefault(r => r.Model.Id == saved.Id);
            if (row is null)
            {
                return;
            }
            _selectedCampaign = row;
            _campaignId = row.Model.Id;
            RestoreCampaignSelection(row);
            PopulateCampaignForm(row.Model);
        }

        /// <summary>
        /// Discards campaign edits after confirmation: refills from the selected model, or closes
        /// the form for an unsaved new campaign.
        /// </summary>
        private void OnCampaignCancel(object sender, RoutedEventArgs e)
        {
            if (IsCampaignDirty() &&
                MessageBox.Show("Kaydedilmemiş değişiklikler var.\n\nDeğişiklikleri atmak istediğinize emin misiniz?",
                    "Değişiklikleri at", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            if (_selectedCampaign is not null)
            {
                PopulateCampaignForm(_selectedCampaign.Model);
            }
            else
            {
                _campaignOriginal = null;
                CampaignFormPane.Visibility = Visibility.Collapsed;
                CampaignEmptyPane.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Only deactivation asks for confirmation; the dialog notes that the record is kept.
        /// </summary>
        private async void OnCampaignToggleActive(object sender, RoutedEventArgs e)
        {
            if (_selectedCampaign is null || _busy || !CanManage)
            {
                return;
            }
            var model = _selectedCampaign.Model;
            // Declining the dialog leaves the campaign unchanged and sends no request.
            if (model.IsActive &&
                MessageBox.Show($"'{model.Name}' pasife alınacak.\n\nHesaplarda artık uygulanmayacak. Kayıt silinmez.\n\nDevam edilsin mi?",
                    "Kampanyayı pasife al", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            var action = model.IsActive ? "deactivate" : "activate";
            await PostCampaignActionAsync($"/api/local/customer-campaigns/{model.Id}/{action}");
        }

        /// <summary>
        /// Re-queues a failed cloud sync for the selected campaign.
        /// </summary>
        private async void OnCampaignRetry(object sender, RoutedEventArgs e)
        {
            if (_selectedCampaign is null || _busy || !CanManage)
            {
                return;
            }
            await PostCampaignActionAsync($"/api/local/customer-campaigns/{_selectedCampaign.Model.Id}/retry-sync");
        }

        /// <summary>
        /// Campaign counterpart of `PostPromotionActionAsync`: bodyless POST, error display, then
        /// reload and re-select.
        /// </summary>
        private async Task PostCampaignActionAsync(string url)
        {
            _busy = true;
            try
            {
                var response = await _http.PostAsync(url, null);
                if (!response.IsSuccessStatusCode)
                {
                    ShowCampaignError(await ReadErrorAsync(response));
                    return;
                }
                var model = await response.Content.ReadFromJsonAsync<CustomerCampaignManageView>(Json);
                _busy = false;
                await ReloadAndSelectCampaignAsync(model);
            }
            catch (Exception ex)
            {
                UiLog.Error("PromotionsWindow.CampaignAction", ex);
                ShowCampaignError("İşlem tamamlanamadı — Core çalışıyor mu?");
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Opens the conflict dialog for the selected campaign's open conflict, if any.
        /// </summary>
        private async void OnCampaignConflict(object sender, RoutedEventArgs e)
        {
            if (_busy || _selectedCampaign?.Model.OpenConflictId is not long conflictId)
            {
                return;
            }
            var row = _selectedCampaign;
            await ShowConflictAsync(conflictId, () => ReloadAndSelectCampaignAsync(row.Model));
        }

        /// <summary>
        /// Campaign counterpart of `ConfirmLeavePromotionAsync`, with the same three outcomes.
        /// </summary>
        private async Task<bool> ConfirmLeaveCampaignAsync()
        {
            var answer = MessageBox.Show(
                "Kaydedilmemiş değişiklikler var.\n\nEvet: kaydet ve devam et\nHayır: değişiklikleri at\nİptal: formda kal",
                "Kaydedilmemiş değişiklikler", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
            if (answer == MessageBoxResult.Cancel)
            {
                return false;
            }
            if (answer == MessageBoxResult.No)
            {
                _campaignOriginal = null;
                return true;
            }
            return await TrySaveCampaignAsync();
        }

        /// <summary>
        /// Shows the modal conflict dialog with this window's token and permissions, and reloads
        /// through `reload` only if the dialog reports the conflict resolved.
        /// </summary>
        private async Task ShowConflictAsync(long conflictId, Func<Task> reload)
        {
            var dialog = new CatalogConflictDialog(conflictId) { Owner = this, StationToken = StationToken, Permissions = Permissions };
            // `_busy` stays raised while the modal dialog is open, so poll ticks skip and the
            // lists do not change underneath it.
            _busy = true;
            bool resolved;
            try
            {
                // `ShowDialog` blocks until the dialog closes; `finally` lowers `_busy` even if
                // the dialog throws.
                dialog.ShowDialog();
                resolved = dialog.Resolved;
            }
            finally
            {
                _busy = false;
            }
            // Closing the dialog without resolving leaves the lists as they were.
            if (resolved)
            {
                await reload();
            }
        }

        // ---------- shared form helpers ----------

        private static void WriteDays(ToggleButton[] buttons, IReadOnlyList<int> dayIndexes)
        {
            // Button i is checked exactly when i is among the day indexes; indexes outside 0 to 6
            // match no button and are ignored.
            for (var i = 0; i < buttons.Length; i++)
            {
                buttons[i].IsChecked = dayIndexes.Contains(i);
            }
        }

        /// <summary>
        /// Returns the checked button positions in ascending order, matching what `WriteDays`
        /// reads.
        /// </summary>
        private static IReadOnlyList<int> ReadDays(ToggleButton[] buttons)
        {
            var result = new List<int>(buttons.Length);
            for (var i = 0; i < buttons.Length; i++)
            {
                if (buttons[i].IsChecked == true)
                {
                    result.Add(i);
                }
            }
            return result;
        }

        /// <summary>
        /// Turns a picked calendar date into local midnight with the local UTC offset for that
        /// date; no date gives null.
        /// </summary>
        private static DateTimeOffset? AsOffset(DateTime? value)
        {
            if (value is not DateTime d)
            {
                return null;
            }
            // `.Date` drops any time part, so only the day is kept.
            var date = d.Date;
            // The offset is taken for that specific date, so a date on the other side of a
            // daylight-saving change gets that date's offset.
            return new DateTimeOffset(date, TimeZoneInfo.Local.GetUtcOffset(date));
        }

        /// <summary>
        /// Colours the status strip and icon from theme resources by sync state; resource
        /// references follow later theme changes.
        /// </summary>
        private static void PaintStatus(Border strip, Wpf.Ui.Controls.SymbolIcon icon, string? syncState)
        {
            string brushResource;
            string backgroundResource;
            string borderResource;
            Wpf.Ui.Controls.SymbolRegular symbol;
            // Unrecognised or null states get the neutral colours with an info icon; "pending"
            // uses the same colours with a clock icon.
            switch (syncState)
            {
                case "conflict":
                    brushResource = "StExpired";
                    backgroundResource = "DangerSoft";
                    borderResource = "DangerLine";
                    symbol = Wpf.Ui.Controls.SymbolRegular.Warning24;
                    break;
                case "failed":
                    brushResource = "StWarn";
                    backgroundResource = "WarnSoft";
                    borderResource = "WarnLine";
                    symbol = Wpf.Ui.Controls.SymbolRegular.Warning24;
                    break;
                case "syncing":
                    brushResource = "Primary";
                    backgroundResource = "PrimaryTint";
                    borderResource = "PrimaryLine";
                    symbol = Wpf.Ui.Controls.SymbolRegular.ArrowSync24;
                    break;
                case "pending":
                    brushResource = "Ink3";
                    backgroundResource = "Surface2";
                    borderResource = "Stroke";
                    symbol = Wpf.Ui.Controls.SymbolRegular.Clock24;
                    break;
                default:
                    brushResource = "Ink3";
                    backgroundResource = "Surface2";
                    borderResource = "Stroke";
                    symbol = Wpf.Ui.Controls.SymbolRegular.Info24;
                    break;
            }
            // `SetResourceReference` binds to the resource key rather than copying the current
            // brush.
            icon.SetResourceReference(Wpf.Ui.Controls.IconElement.ForegroundProperty, brushResource);
            strip.SetResourceReference(Border.BackgroundProperty, backgroundResource);
            strip.SetResourceReference(Border.BorderBrushProperty, borderResource);
            icon.Symbol = symbol;
        }

        /// <summary>
        /// The promotion error panel shows until `ClearPromotionError` runs, which happens when the
        /// form is rewritten or a save starts.
        /// </summary>
        private void ShowPromotionError(string message)
        {
            PromotionErrorText.Text = message;
            PromotionErrorPanel.Visibility = Visibility.Visible;
        }

        private void ClearPromotionError()
        {
            PromotionErrorText.Text = string.Empty;
            PromotionErrorPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowCampaignError(string message)
        {
            CampaignErrorText.Text = message;
            CampaignErrorPanel.Visibility = Visibility.Visible;
        }

        private void ClearCampaignError()
        {
            CampaignErrorText.Text = string.Empty;
            CampaignErrorPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Turns a failed response into a user message: a fixed text for 403, otherwise the body's
        /// "error" string if present, otherwise a generic retry message.
        /// </summary>
        private static async Task<string> ReadErrorAsync(HttpResponseMessage response)
        {
            // Forbidden responses get a permission message without the body being read.
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                return "Bu işlem için yetkiniz yok.";
            }
            try
            {
                // Any read failure, including a non-JSON body, is caught below and leads to the
                // generic message.
                var body = await response.Content.ReadFromJsonAsync<JsonElement>(Json);
                if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("error", out var error))
                {
                    // `GetString` throws for non-string values; that exception is also caught, so
                    // only a non-empty string becomes the message.
                    var message = error.GetString();
                    if (!string.IsNullOrEmpty(message))
                    {
                        return message;
                    }
                }
            }
            catch
            {
                // An unreadable error envelope falls through to the safe message.
            }
            return "İşlem tamamlanamadı. Lütfen tekrar deneyin.";
        }

        /// <summary>
        /// Reads the selected item's string Tag; no selection, a non-`ComboBoxItem` item or a
        /// non-string tag yields the fallback.
        /// </summary>
        private static string SelectedTag(ComboBox box, string fallback) =>
            (box.SelectedItem as ComboBoxItem)?.Tag as string ?? fallback;

        /// <summary>
        /// Selects the first item whose Tag equals the given tag exactly.
        /// </summary>
        private static void SelectByTag(ComboBox box, string tag)
        {
            foreach (var item in box.Items.OfType<ComboBoxItem>())
            {
                if (item.Tag as string == tag)
                {
                    box.SelectedItem = item;
                    return;
                }
            }
            // An unknown tag selects the first item, so the combo never stays empty after a form
            // write.
            box.SelectedIndex = 0;
        }

        /// <summary>
        /// Parses the selected item's Tag as an enum name; a missing tag or an unknown name yields
        /// the fallback.
        /// </summary>
        private static TEnum SelectedEnum<TEnum>(ComboBox box, TEnum fallback) where TEnum : struct, Enum =>
            Enum.TryParse<TEnum>((box.SelectedItem as ComboBoxItem)?.Tag as string, out var parsed)
                ? parsed
                : fallback;

        /// <summary>
        /// Web defaults: camelCase property names and case-insensitive matching, used for every
        /// request and response here.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    }
}
