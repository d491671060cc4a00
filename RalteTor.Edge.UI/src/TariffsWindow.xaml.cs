/*
 * Forms the window shell around the form and plan code. It talks to the local Core over HTTP with
 * a station token header, loads categories, the managed tariff list and the painted weekly grid,
 * and polls the list every five seconds. Rows are reconciled in place, and updates to the row
 * being edited are deferred. Filters and a debounced search drive a collection view. Selection
 * changes pass through the editor guards before the detail pane is rendered with the status strip,
 * the effective rate and the info chips. _busy, _selected, _deferredRowUpdate and the pane
 * visibility are the state shared across all three files.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using RalteTor.Edge.Shared;
using SymbolIcon = Wpf.Ui.Controls.SymbolIcon;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;
using WpfApp = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfMessageBox = System.Windows.MessageBox;

namespace RalteTor.Edge.UI;

public partial class TariffsWindow
{
    /// <summary>
    /// All request paths below are relative to this loopback address.
    /// </summary>
    private const string LocalApi = "http://127.0.0.1:9477";

    /// <summary>
    /// Web defaults: camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Turkish culture for money, hours and day names. Money(1234.5) gives "1.234,50 ₺".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Local API credential (dependency injection).
    /// </summary>
    public string? StationToken { get; init; }

    /// <summary>
    /// Capabilities of the local operator (dependency injection). Every
    /// mutating button is hidden and, one layer deeper, refused by the Core.
    /// </summary>
    public StationPermissions Permissions { get; init; } = null!;

    /// <summary>
    /// The 8-second timeout turns an unresponsive Core into an exception, which each caller's catch
    /// reports.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(LocalApi),
        Timeout = TimeSpan.FromSeconds(8),
    };

    /// <summary>
    /// Observable, so Reconcile's insert, move and remove calls reach the list as individual
    /// changes.
    /// </summary>
    private readonly ObservableCollection<TariffRowVm> _rows = [];
    /// <summary>
    /// Assigned in OnWindowLoaded or LoadSyntheticForRender. RefreshView and UpdateListHint
    /// tolerate null until then.
    /// </summary>
    private ICollectionView _view = null!;
    private readonly DispatcherTimer _searchDebounce;
    private readonly DispatcherTimer _refresh;

    /// <summary>The tariff being viewed; null when nothing is selected.</summary>
    private TariffRowVm? _selected;

    /// <summary>
    /// Loaded tariff schedules, fetched from the Core. Indexed by
    /// <see cref="TariffRowVm.Id"/>.
    /// </summary>
    private Dictionary<long, TariffVm> _grid = new();
    /// <summary>
    /// Feeds the form's category picker and the category filter.
    /// </summary>
    private IReadOnlyList<TariffCategoryView> _categories = [];

    // Categories referenced by a tariff's scope, resolved to names. A
    // category missing from the map was deleted; its ID falls back to a count.
    private Dictionary<long, string> _categoryNames = new();

    /// <summary>A poll update held back while an editor is open on that row.</summary>
    private (TariffRowVm Row, TariffManageView Model)? _deferredRowUpdate;

    // ---- filters ----

    private string _filterQuery = string.Empty;
    /// <summary>
    /// Filter values captured once per refresh, so FilterRow does not read the controls for every
    /// row.
    /// </summary>
    private string _filterType = string.Empty;
    private TariffStateFilter _filterState;
    private long? _filterCategoryId;
    private TariffSyncFilter _filterSync;

    /// <summary>
    /// Capabilities of the local operator. Every mutating button is hidden and,
    /// one layer deeper, refused by the Core's guard.
    /// </summary>
    private bool Can(string permission) => Permissions?.Can(permission) == true;

    /// <summary>
    /// Set after the first successful load. Filter handlers and the poll do nothing before it.
    /// </summary>
    private bool _loaded;

    /// <summary>A mutation is in flight — block reloads and re-render (TOCTOU).</summary>
    private bool _busy;
    /// <summary>
    /// The poll tick is async, so a slow request could overlap the next tick. This flag skips such
    /// overlaps.
    /// </summary>
    private bool _refreshing;

    /// <summary>While form fields are filled programmatically the type-change
    /// handler must not react.</summary>
    private bool _populatingForm;
    /// <summary>
    /// Set while the code itself changes the list selection, so OnTariffSelected ignores that
    /// change.
    /// </summary>
    private bool _syncingSelection;

    /// <summary>The operator already confirmed leaving the open editor; the next close goes through.</summary>
    private bool _closeApproved;

    public TariffsWindow()
    {
        InitializeComponent();

        // Each keystroke restarts the 200 ms timer, so a burst of typing causes one refresh after
        // the pause.
        _searchDebounce = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200),
        };
        _searchDebounce.Tick += (_, _) =>
        {
            // Stopped first so the one-shot tick does not repeat every 200 ms.
            _searchDebounce.Stop();
            RefreshView();
        };

        // Created here but started only after the first load in OnWindowLoaded.
        _refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _refresh.Tick += async (_, _) => await RefreshStatusAsync();

        Loaded += OnWindowLoaded;
        Closing += OnWindowClosing;
    }

    internal static string Money(decimal value) => value.ToString("N2", Tr) + " ₺";

    /// <summary>
    /// Keeps the first five characters, so "18:30:00" becomes "18:30". Shorter text is returned
    /// unchanged, and blank text becomes a dash.
    /// </summary>
    internal static string Hhmm(string time)
    {
        if (string.IsNullOrWhiteSpace(time)) return "—";
        return time.Length < 5 ? time : time.Substring(0, 5);
    }

    // ---- lifecycle ----

    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            // Removed before adding, so the header holds a single value if Loaded runs again.
            _http.DefaultRequestHeaders.Remove("X-Edge-Auth");
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }

        BuildLegend();
        BuildPlanLegend();
        ApplyPermissionVisibility();

        // The filter is attached to the default view, so the list shows only rows FilterRow
        // accepts.
        _view = CollectionViewSource.GetDefaultView(_rows);
        _view.Filter = FilterRow;
        TariffList.ItemsSource = _view;

        // Categories load before tariffs so the names are available for filtering and chips on the
        // first render.
        await LoadCategoriesAsync();
        await LoadAllAsync();

        _refresh.Start();
    }

    /// <summary>Hides every action the operator may not perform.</summary>
    private void ApplyPermissionVisibility()
    {
        // Create covers both New and Duplicate, since both make a new tariff.
        BtnNew.Visibility = Can("tariff.create") ? Visibility.Visible : Visibility.Collapsed;
        BtnDuplicate.Visibility = Can("tariff.create") ? Visibility.Visible : Visibility.Collapsed;
        BtnEdit.Visibility = Can("tariff.update") ? Visibility.Visible : Visibility.Collapsed;
        BtnToggleActive.Visibility = Can("tariff.activate") ? Visibility.Visible : Visibility.Collapsed;
        BtnArchive.Visibility = Can("tariff.archive") ? Visibility.Visible : Visibility.Collapsed;
        BtnEditPlan.Visibility = Can("tariff.schedule.update") ? Visibility.Visible : Visibility.Collapsed;

        // Only the row actions count here. New is not in this list.
        var anyAction = new[] { BtnEdit, BtnEditPlan, BtnDuplicate, BtnToggleActive, BtnArchive }
            .Any(button => button.Visibility == Visibility.Visible);
        NoWriteAccessNotice.Visibility = anyAction ? Visibility.Collapsed : Visibility.Visible;

        // The hint shows only to operators who can edit plans and have not dismissed it before.
        PlanHintBanner.Visibility = BtnEditPlan.Visibility == Visibility.Visible && !UiPreferences.TariffPlanHintSeen
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void OnDismissPlanHint(object sender, RoutedEventArgs e)
    {
        UiPreferences.TariffPlanHintSeen = true;
        PlanHintBanner.Visibility = Visibility.Collapsed;
    }

    private async Task LoadCategoriesAsync()
    {
        IReadOnlyList<TariffCategoryView> categories;
        try
        {
            // A null body and a failed request both end in an empty category list instead of an
            // error.
            categories = await _http.GetFromJsonAsync<List<TariffCategoryView>>(
                             "/api/local/tariffs/categories", Json) ?? new List<TariffCategoryView>();
        }
        catch (Exception ex)
        {
            UiLog.Error(nameof(TariffsWindow) + ".LoadCategories", ex);
            categories = Array.Empty<TariffCategoryView>();
        }

        ApplyCategories(categories);
    }

    private void ApplyCategories(IReadOnlyList<TariffCategoryView> categories)
    {
        _categories = categories;
        // Grouping by id tolerates duplicate ids that ToDictionary would reject. The first name
        // wins.
        _categoryNames = categories.GroupBy(c => c.Id)
            .ToDictionary(g => g.Key, g => g.First().Name);

        // The leading entry has a null id, and choosing it means no category filter.
        var filterItems = new List<CategoryFilterVm> { new(null, "Tümü") };
        filterItems.AddRange(categories.Select(c => new CategoryFilterVm(c.Id, c.Name)));
        CategoryFilter.ItemsSource = filterItems;

        // Resets the category filter to "all". Before _loaded, OnFilterChanged ignores the
        // resulting event.
        CategoryFilter.SelectedIndex = 0;
    }

    /// <summary>
    /// Loads the tariffs and the full grid. A failed request shows a notice
    /// instead of an empty list that could be mistaken for "no tariffs" —
    /// which would read as a data loss on a billing surface.
    /// </summary>
    private async Task LoadAllAsync()
    {
        // On failure, rows, grid and _loaded are left as they were and only the hint text changes.
        List<TariffManageView> manage;
        try
        {
            manage = await _http.GetFromJsonAsync<List<TariffManageView>>(
                         "/api/local/tariffs/manage", Json) ?? new List<TariffManageView>();
        }
        catch (Exception ex)
        {
            UiLog.Error(nameof(TariffsWindow) + ".Load", ex);
            ListHint.Text = "Tarifeler okunamadı — Core çalışıyor mu?";
            return;
        }

        // The grid loads before Reconcile so a row rendered later finds its painted schedule.
        await LoadGridAsync();
        Reconcile(manage);
        _loaded = true;
        RefreshView();
    }

    // ---- synthetic render ----

    /// <summary>
    /// Loads catalogue data without a Core, for the synthetic render. The
    /// tariffs travel through the ordinary filter and identity reconcile path.
    /// </summary>
    internal void LoadSyntheticForRender(
        IReadOnlyList<TariffCategoryView> categories,
        IReadOnlyList<TariffManageView> tariffs,
        IReadOnlyList<TariffVm> painted)
    {
        // Repeats the setup steps of OnWindowLoaded without HTTP. No poll timer is started.
        BuildLegend();
        BuildPlanLegend();
        ApplyPermissionVisibility();

        _view = CollectionViewSource.GetDefaultView(_rows);
        _view.Filter = FilterRow;
        TariffList.ItemsSource = _view;

        ApplyCategories(categories);

        // Duplicate ids keep their first entry, as in LoadGridAsync.
        _grid = painted.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First());

        Reconcile(tariffs);
        _loaded = true;
        RefreshView();
    }

    /// <summary>Selects the row at <paramref name="index"/> and renders it.</summary>
    internal bool SelectForRender(int index)
    {
        // Out-of-range indexes return false and change nothing.
        if (index < 0 || index >= _rows.Count) return false;
        _selected = _rows[index];
        RestoreSelection(_selected);
        RenderView(_selected);
        return true;
    }

    /// <summary>Opens the real editor for the selected tariff.</summary>
    internal void ShowFormForRender()
    {
        // Both editors are reset first so the real handler starts from a closed state.
        CloseForm();
        ClosePlan();
        OnEditTariff(this, new RoutedEventArgs());
    }

    /// <summary>Opens the real plan editor for the selected tariff.</summary>
    internal void ShowPlanForRender()
    {
        CloseForm();
        ClosePlan();
        OnEditPlan(this, new RoutedEventArgs());
    }

    private async Task LoadGridAsync()
    {
        try
        {
            var tariffs = await _http.GetFromJsonAsync<List<TariffVm>>(
                              "/api/local/tariffs", Json) ?? new List<TariffVm>();
            // Duplicate ids keep their first entry.
            _grid = tariffs.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First());
        }
        catch (Exception ex)
        {
            // Keep the previous grid; the rows still show correct summaries.
            UiLog.Error(nameof(TariffsWindow) + ".LoadGrid", ex);
        }
    }

    // ---- live sync ----

    private async Task RefreshStatusAsync()
    {
        // Skips while a mutation runs, while an earlier poll is still running, or before the first
        // load.
        if (_busy || _refreshing || !_loaded) return;

        _refreshing = true;
        try
        {
            var manage = await _http.GetFromJsonAsync<List<TariffManageView>>(
                "/api/local/tariffs/manage", Json);
            // Only the managed list is polled. The painted grid is refreshed only by a full load.
            if (manage is null) return;

            Reconcile(manage);
            UpdateListHint();

            // With an editor open, the detail status and buttons are left alone, and the row's
            // update waits in _deferredRowUpdate.
            if (_selected is not null && !IsEditorOpen)
            {
                RenderStatusStrip(_selected.Model);
                ApplyRowStateToActions(_selected.Model);
            }
        }
        catch (Exception ex)
        {
            UiLog.Error(nameof(TariffsWindow) + ".RefreshStatus", ex);
        }
        finally
        {
            _refreshing = false;
        }
    }

    /// <summary>
    /// Updates the collection IN PLACE, matching rows by public id first and
    /// by local id second.
    /// </summary>
    private void Reconcile(IReadOnlyList<TariffManageView> incoming)
    {
        // Existing rows are indexed by public id (when present) and by local id. A later row with
        // the same key replaces an earlier one in these maps.
        var byPublicId = new Dictionary<string, TariffRowVm>(StringComparer.Ordinal);
        var byId = new Dictionary<long, TariffRowVm>();
        foreach (var row in _rows)
        {
            if (!string.IsNullOrEmpty(row.Model.PublicId))
            {
                byPublicId[row.Model.PublicId!] = row;
            }
            byId[row.Model.Id] = row;
        }

        // Tracks rows already matched, so two incoming items never claim the same existing row.
        var reused = new HashSet<TariffRowVm>();
        var kept = new List<TariffRowVm>(incoming.Count);

        foreach (var item in incoming)
        {
            var row = FindExisting(item, byPublicId, byId, reused);
            if (row is null)
            {
                kept.Add(new TariffRowVm(item));
                continue;
            }

            reused.Add(row);

            // A user mid-edit must not lose their form to a poll.
            if (IsEditorOpen && row == _selected)
            {
                // Only the latest held-back update is kept. It is applied when the editor closes.
                _deferredRowUpdate = (row, item);
            }
            else
            {
                row.Update(item);
            }

            kept.Add(row);
        }

        var keepSet = new HashSet<TariffRowVm>(kept);
        // Removes rows absent from the incoming list. It walks backwards so the remaining indexes
        // stay valid.
        for (var i = _rows.Count - 1; i >= 0; i--)
        {
            if (!keepSet.Contains(_rows[i]))
            {
                _rows.RemoveAt(i);
            }
        }
        // Reorders to the incoming order. For example, rows [A,B] with incoming [B,C] lose A, keep
        // B at 0, and insert new C at 1, giving [B,C].
        for (var i = 0; i < kept.Count; i++)
        {
            var at = _rows.IndexOf(kept[i]);
            if (at < 0)
            {
                _rows.Insert(i, kept[i]);
            }
            else if (at != i)
            {
                _rows.Move(at, i);
            }
        }
    }

    /// <summary>
    /// Public id first, then the local Id; a row already matched is skipped.
    /// </summary>
    private static TariffRowVm? FindExisting(
        TariffManageView item,
        Dictionary<string, TariffRowVm> byPublicId,
        Dictionary<long, TariffRowVm> byId,
        HashSet<TariffRowVm> reused)
    {
        // A row whose public id matches wins, unless another incoming item already took it.
        if (!string.IsNullOrEmpty(item.PublicId)
            && byPublicId.TryGetValue(item.PublicId!, out var exact)
            && !reused.Contains(exact))
        {
            return exact;
        }

        // The local id is the fallback, for example for a row that has no public id yet.
        if (byId.TryGetValue(item.Id, out var byLocalId) && !reused.Contains(byLocalId))
        {
            return byLocalId;
        }

        return null;
    }

    // ---- filtering ----

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        // Each change restarts the debounce timer rather than refreshing immediately.
        if (!_loaded) return;
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private void OnFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loaded) return;
        RefreshView();
    }

    private void CaptureFilters()
    {
        // A blank type tag means no type filter. The enum filters fall back to Any and All when
        // their tag is missing.
        _filterQuery = SearchBox.Text ?? string.Empty;
        _filterType = SelectedTag(TypeFilter, string.Empty);
        _filterState = SelectedEnum(StateFilter, TariffStateFilter.Any);
        _filterCategoryId = (CategoryFilter.SelectedItem as CategoryFilterVm)?.Id;
        _filterSync = SelectedEnum(SyncFilter, TariffSyncFilter.All);
    }

    private void RefreshView()
    {
        // Recorded before the refresh, which may drop the selected row from the view.
        var hadSelection = _selected is not null;
        CaptureFilters();
        _view?.Refresh();

        UpdateListHint();

        // The open row can leave the filtered view (search, filter); a stale
        // detail pane over a fresh list would mislead.
        if (hadSelection && TariffList.SelectedItem is null && !IsEditorOpen)
        {
            // Selecting the first visible row triggers OnTariffSelected, which renders it. An
            // empty view leaves nothing selected.
            if (_view?.IsEmpty == false)
            {
                TariffList.SelectedIndex = 0;
            }
        }
    }

    private bool FilterRow(object item)
    {
        if (item is not TariffRowVm row) return false;
        // The row being edited always stays visible, so filters cannot hide it mid-edit.
        if (IsEditorOpen && row == _selected) return true;
        return TariffListFilter.Matches(
            row.Model, _filterQuery, _filterType, _filterState,
            _filterCategoryId, _filterSync, _categoryNames);
    }

    private void UpdateListHint()
    {
        // _view is null until the list is bound.
        var shown = _view?.Cast<object>().Count() ?? 0;
        // Trimmed only to decide which empty-list message to show.
        var trimmed = _filterQuery.Trim();

        // For example, 3 rows visible out of 10 reads "3 / 10" tarife. When all rows are visible,
        // only the total is shown.
        ListHint.Text = _rows.Count == 0
            ? "Tarife bulunamadı."
            : shown < _rows.Count
                ? $"{shown} / {_rows.Count} tarife gösteriliyor"
                : $"{_rows.Count} tarife";

        // A search text blames the search. Otherwise the message blames the filters.
        EmptyText.Text = _rows.Count > 0 && shown == 0
            ? trimmed.Length > 0 ? "Aramaya uyan tarife yok." : "Süzgeçlere uyan tarife yok."
            : "Soldan bir tarife seçin.";
    }

    // ---- selection / detail ----

    private async void OnTariffSelected(object sender, SelectionChangedEventArgs e)
    {
        // Programmatic selection changes from RestoreSelection are ignored.
        if (_syncingSelection) return;

        if (TariffList.SelectedItem is not TariffRowVm row)
        {
            // Losing selection only means "no tariff" when nothing is open; an
            // open plan or form keeps its own row realized.
            if (!IsEditorOpen)
            {
                _selected = null;
                ShowPane(EmptyPane);
            }
            return;
        }

        // Reselecting the shown row with no editor open does nothing.
        if (row == _selected && !IsEditorOpen) return;

        if (IsEditorOpen && row != _selected)
        {
            var previous = _selected;
            // On Cancel or a failed save, the list goes back to the row being edited.
            if (!await ConfirmLeaveEditorsAsync())
            {
                RestoreSelection(previous!);
                return;
            }
        }

        _selected = row;
        RestoreSelection(row);
        RenderView(row);
    }

    /// <summary>
    /// Sets the list selection without running OnTariffSelected again.
    /// </summary>
    private void RestoreSelection(TariffRowVm row)
    {
        _syncingSelection = true;
        TariffList.SelectedItem = row;
        _syncingSelection = false;
    }

    /// <summary>Renders the view pane for <paramref name="row"/>. Loaded rows only.</summary>
    private void RenderView(TariffRowVm row)
    {
        // The pane is switched before the editors are closed, so their deferred row updates are
        // applied before the model is read below.
        ShowPane(ViewPane);
        CloseForm();
        ClosePlan();

        var model = row.Model;
        // Missing painted data leaves painted null. Base values are then used and the schedule
        // parts are hidden.
        _grid.TryGetValue(model.Id, out var painted);

        DetailName.Text = model.Name;
        DetailSub.Text = TariffFormats.TypeLabel(model.Type)
                         + " tarife · baz ücret " + TariffFormats.RateText(model);

        RenderStatusStrip(model);
        ApplyRowStateToActions(model);

        // Effective state right now: the schedule may already differ from the
        // base rate.
        var effective = painted?.EffectiveRate ?? model.HourlyRate;
        EffectiveRateText.Text = Money(effective)
                                 + (model.Type == "hourly" ? " / saat" : string.Empty);
        EffectiveMinChargeText.Text = BuildEffectiveMinChargeText(model, painted);
        // An empty text means no floor, and the line is collapsed.
        EffectiveMinChargeText.Visibility = EffectiveMinChargeText.Text.Length == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
        EffectiveSubText.Text = BuildEffectiveSubtitle(model, painted);

        InfoChips.ItemsSource = BuildChips(model, painted);

        var hasSchedule = painted?.HasSchedule == true;
        var scheduleVisibility = hasSchedule ? Visibility.Visible : Visibility.Collapsed;
        WeekHint.Visibility = scheduleVisibility;
        WeekHost.Visibility = scheduleVisibility;
        LegendPanel.Visibility = scheduleVisibility;

        NoSchedulePanel.Visibility = hasSchedule ? Visibility.Collapsed : Visibility.Visible;
        BuildWeekGrid(painted);

        ScheduleRows.ItemsSource = painted?.Schedules;
        NoSlotsText.Visibility = painted is null || painted.Schedules.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        DetailPane.ScrollToTop();
        FadeInDetail();
    }

    // ---- status strip ----

    /// <summary>
    /// Quiet for a synced row. Every other state names what the operator can
    /// do — and none of them implies the tariff is gone.
    /// </summary>
    private void RenderStatusStrip(TariffManageView model)
    {
        // The state label and its explanation always come first. The other notes are added after
        // them.
        var lines = new List<string> { TariffSyncLabels.Describe(model.SyncState) };
        lines.Add(TariffSyncLabels.Explain(model.SyncState));
        // The Core's rejection text is shown only for a failed sync that has one.
        if (model.SyncState == "failed" && model.RejectedChange is { } rejected)
        {
            lines.Add("Cloud'un yanıtı: " + rejected);
        }
        // Archived takes precedence, so an archived tariff never also gets the inactive note.
        if (model.Archived)
        {
            lines.Add("Bu tarife arşivlendi; listelerde görünmez ve düzenlenemez.");
        }
        else if (!model.IsActive)
        {
            lines.Add("Bu tarife pasif; yeni oturumlarda sunulmaz.");
        }
        if (model.LocalOnly)
        {
            lines.Add("Yerel değişiklik: yalnızca bu cihazda oluşturuldu.");
        }
        StatusText.Text = string.Join(" · ", lines);

        string foreground, background, border;
        SymbolRegular symbol;
        switch (model.SyncState)
        {
            case "conflict":
                (foreground, background, border, symbol) =
                    ("StExpired", "DangerSoft", "DangerLine", SymbolRegular.ErrorCircle24);
                break;
            case "failed":
                (foreground, background, border, symbol) =
                    ("StWarn", "WarnSoft", "WarnLine", SymbolRegular.ErrorCircle24);
                break;
            case "syncing":
                (foreground, background, border, symbol) =
                    ("Primary", "PrimaryTint", "PrimaryLine", SymbolRegular.ArrowSync24);
                break;
            case "pending":
                (foreground, background, border, symbol) =
                    ("Ink3", "Surface2", "Stroke", SymbolRegular.CloudArrowUp24);
                break;
            // Synced and any state not listed above share the neutral look.
            default:
                (foreground, background, border, symbol) =
                    ("Ink3", "Surface2", "Stroke", SymbolRegular.CheckmarkCircle24);
                break;
        }

        StatusIcon.SetResourceReference(SymbolIcon.ForegroundProperty, foreground);
        StatusStrip.SetResourceReference(BackgroundProperty, background);
        StatusStrip.SetResourceReference(BorderBrushProperty, border);
        StatusIcon.Symbol = symbol;

        // The inspect button needs both the conflict state and an open conflict id.
        BtnInspectConflict.Visibility = model.SyncState == "conflict"
                                        && model.OpenConflictId is not null
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private async void OnInspectConflict(object sender, RoutedEventArgs e)
    {
        // Needs a selected row with an open conflict, and no request in flight.
        if (_busy || _selected is not { } row || row.Model.OpenConflictId is not { } conflictId) return;

        var dialog = new TariffConflictDialog(conflictId)
        {
            Owner = this,
            StationToken = StationToken,
            Permissions = Permissions,
        };

        // Held during the modal dialog so the poll does not change rows underneath it.
        _busy = true;
        try
        {
            dialog.ShowDialog();
        }
        finally
        {
            _busy = false;
        }

        // Cancelling the dialog leaves the tariff as it was; only a real
        // resolution reloads it.
        if (dialog.Resolved)
        {
            // The row's model captured before the dialog re-selects the same tariff after the
            // reload.
            await ReloadAndSelectAsync(row.Model);
        }
    }

    private void ApplyRowStateToActions(TariffManageView model)
    {
        // An archived tariff keeps every action disabled. The toggle label follows the active
        // state.
        BtnEdit.IsEnabled = !model.Archived;
        BtnDuplicate.IsEnabled = !model.Archived;
        BtnArchive.IsEnabled = !model.Archived;
        BtnToggleActive.IsEnabled = !model.Archived;
        BtnToggleActive.Content = model.IsActive ? "Pasife Al" : "Aktif Et";
        BtnEditPlan.IsEnabled = !model.Archived;
    }

    private void ShowPane(UIElement pane)
    {
        // Exactly one pane is visible afterwards. IsFormOpen and IsPlanOpen are read from this.
        EmptyPane.Visibility = ReferenceEquals(pane, EmptyPane) ? Visibility.Visible : Visibility.Collapsed;
        ViewPane.Visibility = ReferenceEquals(pane, ViewPane) ? Visibility.Visible : Visibility.Collapsed;
        FormPane.Visibility = ReferenceEquals(pane, FormPane) ? Visibility.Visible : Visibility.Collapsed;
        PlanPane.Visibility = ReferenceEquals(pane, PlanPane) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void FadeInDetail()
    {
        // Starts from 0.45 opacity so each newly rendered tariff fades in over 150 ms.
        ViewPane.BeginAnimation(OpacityProperty, new DoubleAnimation(0.45, 1, TimeSpan.FromMilliseconds(150))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        });
    }

    // ---- read-only chips ----

    private static string BuildEffectiveMinChargeText(TariffManageView model, TariffVm? painted)
    {
        // Schedule rows can carry their own floor; the effective text is the
        // right place to surface "this slot does not inherit the tariff's
        // floor".
        var effective = painted?.EffectiveMinCharge ?? model.MinCharge;
        // No text when no floor applies. The caller collapses the line.
        if (effective <= 0) return string.Empty;

        // For example, tariff floor 50 with a slot floor of 80 reads 80 with the slot note. Equal
        // values add no note.
        var inherits = painted is null || painted.EffectiveMinCharge == model.MinCharge;
        return "Taban ücret " + Money(effective) + (inherits ? string.Empty : " · bu dilimin kendi tabanı");
    }

    private static string BuildEffectiveSubtitle(TariffManageView model, TariffVm? painted)
    {
        // Current local time with the Turkish day name, matching the moment the effective values
        // describe.
        var parts = new List<string> { DateTime.Now.ToString("dddd HH:mm", Tr) };

        var opening = painted?.EffectiveOpeningFee ?? model.OpeningFee;
        if (opening > 0)
        {
            parts.Add("açılış " + Money(opening));
        }

        var effective = painted?.EffectiveRate ?? model.HourlyRate;
        // Without a schedule, the base-rate wording is used. Otherwise the effective rate compared
        // with the base chooses surcharge, discount or base.
        parts.Add(painted?.HasSchedule != true ? "zam planı yok, baz ücret"
            : effective > model.HourlyRate ? "zamlı dilim"
            : effective < model.HourlyRate ? "indirimli dilim"
            : "baz ücret");

        return string.Join(" · ", parts);
    }

    private List<InfoChipVm> BuildChips(TariffManageView model, TariffVm? painted)
    {
        // Hourly tariffs get an increment chip. Other types get a package-duration chip instead.
        var hourly = model.Type == "hourly";
        var list = new List<InfoChipVm>
        {
            new()
            {
                Label = hourly ? "SAATLİK ÜCRET" : "PAKET FİYATI",
                Value = Money(model.HourlyRate) + (hourly ? "/sa" : string.Empty),
            },
            new() { Label = "AÇILIŞ ÜCRETİ", Value = Money(model.OpeningFee) },
            new()
            {
                Label = "ASGARİ SÜRE",
                Value = model.MinimumMinutes <= 0 ? "yok" : $"{model.MinimumMinutes} dk",
            },
        };

        if (!hourly)
        {
            list.Add(new InfoChipVm
            {
                Label = "PAKET SÜRESİ",
                Value = model.DurationMinutes is { } duration ? $"{duration} dk" : "tanımsız",
            });
        }
        else
        {
            list.Add(new InfoChipVm
            {
                Label = "ARTIM",
                Value = model.IncrementMinutes > 0 && model.IncrementPrice is > 0
                    ? $"{model.IncrementMinutes} dk / {Money(model.IncrementPrice.Value)}"
                    : "yok",
            });
        }

        var minCharge = painted?.EffectiveMinCharge ?? model.MinCharge;
        list.Add(new InfoChipVm
        {
            Label = "TABAN ÜCRET",
            Value = minCharge > 0
                ? Money(minCharge) + (minCharge != model.MinCharge ? " (dilim)" : string.Empty)
                : "yok",
        });

        list.Add(new InfoChipVm
        {
            Label = "YUVARLAMA",
            Value = model.RoundingStep > 1
                ? $"{RoundingLabel(model.RoundingType)} · {model.RoundingStep} ₺"
                : RoundingLabel(model.RoundingType),
        });

        list.Add(new InfoChipVm { Label = "KATEGORİLER", Value = CategoryNames(model.CategoryIds) });

        return list;
    }

    /// <summary>
    /// Unknown types read as "Yukarı", the same default SelectedTag gives the rounding combo.
    /// </summary>
    private static string RoundingLabel(string roundingType) => roundingType switch
    {
        "down" => "Aşağı",
        "nearest" => "En yakın",
        "none" => "Yok",
        _ => "Yukarı",
    };

    private string CategoryNames(IReadOnlyList<long> categoryIds)
    {
        // An empty list means the tariff applies to all categories.
        if (categoryIds.Count == 0) return "tümü";

        // Ids missing from the name map are dropped. For [3,7] with only 3 known, just the name of
        // 3 is shown.
        var names = categoryIds.Select(id => _categoryNames.TryGetValue(id, out var name) ? name : null)
                               .Where(name => !string.IsNullOrWhiteSpace(name))
                               .ToList();
        // When no id resolves, the count is shown instead of names.
        return names.Count > 0 ? string.Join(", ", names) : $"{categoryIds.Count} kategori";
    }

}
