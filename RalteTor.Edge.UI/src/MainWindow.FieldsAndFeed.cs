/*
 * Holds the main window's state, its constructor wiring, the activity feed, the status line and
 * the table selection and view-mode handlers. The constructor restores saved preferences, binds
 * each observable collection to its control and hooks three timers: a 2.5 s data refresh that
 * pauses itself while a load runs, a 1 s clock that also ticks expired sessions, and a 5 s status
 * clear that StatusError arms. Feed lines come from the server activity log or from Feed calls
 * into _feed, and _feedVisible is kept as the subset that matches _feedFilter. Selection handlers
 * reset the shared selection state, then re-render the detail panel and quick action bar.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Media;
using System.Net.Http.Json;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using RalteTor.Edge.Shared;

using WpfApplication = System.Windows.Application;

namespace RalteTor.Edge.UI;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    private ActionMenuPosition _actionMenuEffective = ActionMenuPosition.Right;
    private int _actionMenuTableCount = -1;
    private readonly List<UIElement> _railOrder = new();
    private readonly Dictionary<Button, bool> _actionMenuRuleVisible = new();
    private AlarmSoundSettingsView _alarmSettings = AlarmSoundPolicy.Defaults;
    private List<SessionChangeEntry> _selChanges = new();
    private readonly HashSet<long> _seenCustomerInboxIds = new();
    private readonly HashSet<long> _seenAutoOpenIds = new();
    private readonly HashSet<long> _seenCustomerJoinIds = new();
    private readonly HashSet<long> _popupShownIds = new();
    private List<CustomerInboxItemDto> _customerInboxSnapshot = new();
    private readonly HashSet<long> _seenSignupCustomerIds = new();
    /// <summary>
    /// Starting at MinValue makes any elapsed-time comparison against it treat the last check as
    /// long past.
    /// </summary>
    private DateTimeOffset _customerSignupsCheckedAt = DateTimeOffset.MinValue;
    private readonly HashSet<long> _marqueeBase = new();
    private double _quickEditsBlockHeight = 40;
    private readonly HashSet<long> _seenSupportMessageIds = new();
    private DateTimeOffset _supportNotificationsCheckedAt = DateTimeOffset.MinValue;
    private readonly DispatcherTimer _updateWindowTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private DateTimeOffset _updateSnapshotAt = DateTimeOffset.MinValue;
    private DateTimeOffset _updateWindowBackoffUntil = DateTimeOffset.MinValue;
    private readonly ObservableCollection<TableItem> _tables = new();
    private TableIconColorPreferences _tableIconColors = TableIconColorPreferences.Default;
    private bool _suppressPrivacyEvents = true;
    private int _floorColumns = WebTableMetrics.ColumnsDefault;
    private readonly ObservableCollection<DeviceItem> _devices = new();
    private readonly ObservableCollection<RentalItem> _unpaid = new();
    private readonly ObservableCollection<ReservationItem> _reservations = new();
    private readonly ObservableCollection<KitchenItem> _kitchen = new();
    private readonly List<KitchenItem> _kitchenAll = new();
    /// <summary>
    /// Keyed by a long id, each entry keeps the kitchen item together with the time its
    /// cancellation was detected.
    /// </summary>
    private readonly Dictionary<long, (KitchenItem Item, DateTimeOffset DetectedAt)> _kitchenCancelled = new();
    private string _kdsStation = "all";
    private readonly ObservableCollection<StockItem> _stock = new();
    private readonly List<StockRow> _stockAll = new();
    private readonly ObservableCollection<DetailLine> _adisyon = new();
    private readonly ObservableCollection<DetailLine> _selInfo = new();
    private readonly ObservableCollection<OrderLineVm> _orderLines = new();
    private readonly ObservableCollection<TimelineVm> _timeline = new();
    private readonly List<TimelineVm> _timelineAll = new();
    private TimelineFilter _timelineFilter = TimelineFilters.FromKey(UiPreferences.TimelineFilter);
    private readonly ObservableCollection<TableHistoryVm> _history = new();
    /// <summary>
    /// Holds every feed line in arrival order; Feed trims it to 300 entries, removing the oldest
    /// first.
    /// </summary>
    private readonly ObservableCollection<FeedLine> _feed = new();
    /// <summary>
    /// Always the subset of _feed that matches _feedFilter, in the same order; this, not _feed, is
    /// bound to FeedItems.
    /// </summary>
    private readonly ObservableCollection<FeedLine> _feedVisible = new();
    private TimelineFilter _feedFilter = TimelineFilters.FromKey(UiPreferences.FeedFilter);
    private string _selectedOrdersSig = "";
    private readonly ObservableCollection<DetailLine> _repByMethod = new();
    private readonly ObservableCollection<DetailLine> _repTop = new();
    private readonly ObservableCollection<DetailLine> _repLow = new();
    private readonly ObservableCollection<DetailLine> _repCoupons = new();
    private readonly ObservableCollection<DetailLine> _repByTariff = new();
    private readonly ObservableCollection<DetailLine> _repByTableType = new();
    private readonly ObservableCollection<ExpenseRow> _expenses = new();
    private readonly ObservableCollection<WaitingRow> _waiting = new();
    private readonly ObservableCollection<DetailLine> _ledger = new();
    private readonly ObservableCollection<DetailLine> _diagDevice = new();
    private readonly ObservableCollection<DiagErrorItem> _diagErrors = new();
    private string _lastDiagJson = "";
    private string _waitSig = "";
    private readonly ObservableCollection<CmdItem> _cmd = new();
    private readonly ObservableCollection<ExpiredToastVm> _expiredToasts = new();
    private readonly HashSet<long> _manualToastDismissed = new();
    private List<SnapProduct> _cmdProducts = new();
    private List<SnapCustomer> _cmdCustomers = new();
    private readonly DispatcherTimer _dataRefresh = new() { Interval = TimeSpan.FromSeconds(2.5) };
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _statusClear = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Page key of the current view; the refresh tick compares it against "settings", "status" and
    /// "reports".
    /// </summary>
    private string _active = "masalar";
    private readonly HashSet<long> _multiSelection = new();
    private string _devicesSig = "";
    private string _reservationsSig = "";
    private string _kitchenSig = KitchenSignatureStale;
    private string _stockSig = "";
    private string _unpaidSig = "";
    private string _userName = "";
    private string _role = "";
    private StationPermissions _perms = StationPermissions.Legacy(null);
    private readonly KitchenRequestGate _kitchenGate = new(null);
    private bool _floorAutoFit = true;
    private string _settingsSection = "cash";
    private List<RoleCatalogItem> _permCatalog = new();
    private readonly ObservableCollection<PermEditRow> _roleEditRows = new();
    private List<RoleReportCategoryDto> _roleReportCategories = new();
    private readonly ObservableCollection<PermEditRow> _roleScopeRows = new();
    private HashSet<long> _roleScopeInitial = new();
    private readonly ObservableCollection<StaffDto> _staff = new();
    private DateTimeOffset _lastExpiryAlarmAt = DateTimeOffset.MinValue;
    private readonly HashSet<long> _expiredStripDismissed = new();
    private readonly HashSet<string> _trayAlertsSent = new();
    private readonly ModuleSignatureWatch _moduleWatch = new();
    private readonly List<(string, string)> _navOverflow = new();
    private IReadOnlyList<ReleaseNoteDto> _availableReleaseNotes = Array.Empty<ReleaseNoteDto>();
    private readonly CardLayout _cardLayout = new();
    /// <summary>
    /// MinValue makes UtcNow minus this far exceed 30 seconds, so the first refresh tick on the
    /// reports page is never throttled.
    /// </summary>
    private DateTime _reportsRefreshedAt = DateTime.MinValue;
    private DateTime _suppressSelectUntil = DateTime.MinValue;
    private DateTime _tariffRatesFetchedAt = DateTime.MinValue;
    private CheckoutVisibilityDto _checkoutVisibility = CheckoutVisibilityDto.AllVisible;
    private readonly ObservableCollection<CheckoutPolicyItem> _checkoutRows = new();

    public MainWindow()
    {
        InitializeComponent();
        SyncThemeButton();
        InitScreenFit();
        InitSessionFacts();
        // Preferences are read before the table view is built, because the comparer below is
        // created from _tableFloorSort.
        _floorColumns = UiPreferences.FloorColumns;
        _floorAutoFit = UiPreferences.FloorAutoFit;
        if (UiPreferences.FloorClassicView)
            _tableFloorViewMode = TableFloorViewMode.Classic;
        FloorAutoFitCheck.IsChecked = _floorAutoFit;
        FillSalesGridColumnsChoices();
        FillProductNameSizeChoices();
        _pricesHidden = UiPreferences.PricesHidden;
        _durationsHidden = UiPreferences.DurationsHidden;
        _namesMasked = UiPreferences.NamesMasked;
        _feedPrivacyMode = UiPreferences.FeedPrivacyMode;
        _tableIconColors = UiPreferences.TableIconColors;
        TableItem.SetIconColorPreferences(_tableIconColors);
        _tableFloorSort = SortFromKey(UiPreferences.FloorSort);

        // A single collection view is shared by the card grid and the list, so sorting applies to
        // both alike; CustomSort is set only when the view is a ListCollectionView.
        var source = new CollectionViewSource { Source = _tables };
        if (source.View is ListCollectionView listView)
            listView.CustomSort = new TableFloorComparer(_tableFloorSort);
        _tableView = source.View;
        TablesItems.ItemsSource = _tableView;
        TablesList.ItemsSource = _tableView;
        // The grid's Tag carries the shared card layout object.
        TablesItems.Tag = _cardLayout;

        InitActionMenu();
        PageMasalar.SizeChanged += (_, _) => RelayoutFloor();
        DetailBodyScroll.SizeChanged += (_, _) => FitOrderList();
        DetailBodyScroll.ScrollChanged += (_, e) =>
        {
            // ScrollChanged also fires on plain scrolling; the order list is re-fitted only when
            // the content or viewport height actually changed.
            if (e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0)
                FitOrderList();
        };

        ApplyDetailPanelState();
        RelayoutFloor();
        ApplyTableFloorViewMode();
        ApplyTableFloorSort();
        RenderColumnStepper();
        SyncPrivacyControls();
        ApplyPrivacySettings();
        RenderPrivateAmounts();

        DevicesItems.ItemsSource = _devices;
        ExpiredToastItems.ItemsSource = _expiredToasts;
        UnpaidItems.ItemsSource = _unpaid;
        BalanceLedger.ItemsSource = _ledger;
        ReservationsItems.ItemsSource = _reservations;
        KitchenItems.ItemsSource = _kitchen;
        StockItems.ItemsSource = _stock;
        // The stock category filter starts with a single null-keyed "all categories" entry.
        StockCategoryFilter.ItemsSource = new List<StockCategoryFilterItem>
        {
            new StockCategoryFilterItem(null, "Tüm kategoriler"),
        };
        AdisyonItems.ItemsSource = _adisyon;
        SelInfoItems.ItemsSource = _selInfo;
        OrderLineItems.ItemsSource = _orderLines;
        TimelineItems.ItemsSource = _timeline;
        HistoryItems.ItemsSource = _history;
        FeedItems.ItemsSource = _feedVisible;
        RenderFeedFilterChips();
        RepByMethod.ItemsSource = _repByMethod;
        RepTopProducts.ItemsSource = _repTop;
        RepLowStock.ItemsSource = _repLow;
        RepCoupons.ItemsSource = _repCoupons;
        RepByTariff.ItemsSource = _repByTariff;
        RepByTableType.ItemsSource = _repByTableType;
        ExpenseItems.ItemsSource = _expenses;
        WaitingItems.ItemsSource = _waiting;
        CmdResults.ItemsSource = _cmd;
        DiagDeviceLines.ItemsSource = _diagDevice;
        DiagErrorItems.ItemsSource = _diagErrors;

        Loaded += OnLoaded;
        ThemeService.Changed += OnThemeChanged;
        Closing += OnMainWindowClosing;
        // ThemeService.Changed is unsubscribed on close, because a handler on a static event would
        // otherwise keep the closed window reachable.
        Closed += (_, _) =>
        {
            ThemeService.Changed -= OnThemeChanged;
            StopUpdateWindow();
            // The update check is requested only when the close was an explicit exit.
            if (_closeIntent == WindowCloseIntent.Exit)
                RequestUpdateCheckOnExit();
        };

        _dataRefresh.Tick += async (_, _) =>
        {
            // Nothing is loaded while the settings or status page is open.
            if (_active is "settings" or "status")
                return;
            // Reports are reloaded at most once per 30 seconds, so the 2.5 s timer
            // does not refetch heavy report data on every tick while that page is open.
            if (_active == "reports" && DateTime.UtcNow - _reportsRefreshedAt < TimeSpan.FromSeconds(30))
                return;

            // Stopping the timer before awaiting keeps loads from overlapping; the finally
            // restarts it even if the load throws. For example, a 4 s load starts the next one
            // about 2.5 s after it finishes, not during it.
            _dataRefresh.Stop();
            try
            {
                await LoadActiveAsync();
            }
            finally
            {
                _dataRefresh.Start();
            }
        };

        _clock.Tick += (_, _) =>
        {
            // Both texts use the Tr culture; the same one-second tick also drives
            // TickExpiredSessions.
            Clock.Text = DateTime.Now.ToString("HH:mm:ss", Tr);
            DateText.Text = DateTime.Now.ToString("dd MMMM dddd", Tr);
            TickExpiredSessions();
        };

        BuildInfo build = BuildInfo.FromAssembly(Assembly.GetExecutingAssembly(), null);
        // A build that is not a clean release gets a trailing star, so version 1.2.3 shows as
        // "v1.2.3 *".
        StatVersion.Text = build.IsCleanRelease ? "v" + build.Version : "v" + build.Version + " *";
        StatVersion.ToolTip = "Kasa arayüzü: " + build.DisplayLabel;

        _statusClear.Tick += (_, _) =>
        {
            // The timer stops itself, so each Start clears the status exactly once, five seconds
            // later.
            _statusClear.Stop();
            Status("");
        };
    }

    // ==================== Akış (feed) ====================

    public static string FeedBrushKey(string kind) => kind switch
    {
        "open" => "StBusy",
        "money" => "Teal",
        "order" => "StReserve",
        "warn" => "StWarn",
        "error" => "StExpired",
        _ => "Ink2",
    };

    /// <summary>
    /// Checks run in order and the first match wins. "order.cancelled" contains "order" and so
    /// becomes "order", not "warn". "session.closed" becomes "money". Only a "session.started"
    /// prefix gives "open". Null, empty or unmatched actions give "info".
    /// </summary>
    public static string FeedKindFromAction(string action)
    {
        if (string.IsNullOrEmpty(action))
            return "info";
        if (action.StartsWith("session.started", StringComparison.OrdinalIgnoreCase))
            return "open";
        if (action.Contains("order", StringComparison.OrdinalIgnoreCase))
            return "order";
        if (action.Contains("payment", StringComparison.OrdinalIgnoreCase)
            || action.Contains("paid", StringComparison.OrdinalIgnoreCase)
            || action.Contains("collected", StringComparison.OrdinalIgnoreCase)
            || action.Contains("closed", StringComparison.OrdinalIgnoreCase)
            || action.Contains("discount", StringComparison.OrdinalIgnoreCase))
            return "money";
        if (action.Contains("warn", StringComparison.OrdinalIgnoreCase)
            || action.Contains("cancel", StringComparison.OrdinalIgnoreCase)
            || action.Contains("void", StringComparison.OrdinalIgnoreCase)
            || action.Contains("refund", StringComparison.OrdinalIgnoreCase))
            return "warn";
        return "info";
    }

    private async Task LoadRecentFeedAsync()
    {
        // Any failure in the fetch or the rebuild is swallowed, so a failed request does not reach
        // the caller.
        try
        {
            var envelope = await Http.GetFromJsonAsync<ActivityLogEnvelope>("/api/local/activity-logs", Json);
            // A null or empty response returns before the clear, leaving the current feed as it
            // was.
            if (envelope?.Items is null || envelope.Items.Count == 0)
                return;

            // Keeps the first 60 items returned and reverses them, so the first returned item ends
            // up last in _feed and becomes the FeedLast line.
            List<ActivityLogDto> recent = envelope.Items.Take(60).Reverse().ToList();
            _feed.Clear();
            _feedVisible.Clear();
            foreach (ActivityLogDto entry in recent)
            {
                string brushKey = FeedBrushKey(FeedKindFromAction(entry.Action));
                string time = entry.CreatedAt.ToLocalTime().ToString("HH:mm:ss", Tr);
                // The line keeps the privacy-formatted text, a brush resolved from application
                // resources at this moment, the action used for filtering, and the raw time and
                // description.
                var line = new FeedLine(
                    ViewPrivacy.FormatFeedLine(time, entry.Description, _feedPrivacyMode, null),
                    (System.Windows.Media.Brush)WpfApplication.Current.Resources[brushKey],
                    entry.Action,
                    time,
                    entry.Description);
                _feed.Add(line);
                if (TimelineFilters.Matches(_feedFilter, entry.Action))
                    _feedVisible.Add(line);
            }

            UpdateFeedFilterNote();
            if (_feed.Count > 0)
            {
                FeedLine last = _feed[^1];
                string lastKey = FeedBrushKey(FeedKindFromAction(last.Action));
                FeedLast.Text = last.MessageOnly;
                // SetResourceReference makes the colour follow theme changes, unlike the brush
                // captured inside the FeedLine.
                FeedLast.SetResourceReference(TextBlock.ForegroundProperty, lastKey);
            }

            // The feed scrolls to the newest line only while it is open.
            if (_feedOpen)
                FeedScroll.ScrollToEnd();
        }
        catch
        {
        }
    }

    /// <summary>
    /// kind chooses only the colour, while action alone decides which filter the line matches; the
    /// default null action is passed straight to TimelineFilters.Matches.
    /// </summary>
    private void Feed(string message, string kind = "info", string action = null)
    {
        string brushKey = FeedBrushKey(kind);
        string time = DateTime.Now.ToString("HH:mm:ss", Tr);
        var line = new FeedLine(
            ViewPrivacy.FormatFeedLine(time, message, _feedPrivacyMode, null),
            (System.Windows.Media.Brush)WpfApplication.Current.Resources[brushKey],
            action,
            time,
            message);
        _feed.Add(line);
        // Each line removed from _feed is also removed from _feedVisible, so the visible list
        // stays a subset. The 301st line drops _feed[0].
        while (_feed.Count > 300)
        {
            FeedLine oldest = _feed[0];
            _feed.RemoveAt(0);
            _feedVisible.Remove(oldest);
        }

        // The new line joins the visible list only after trimming, and only if it matches the
        // current filter.
        if (TimelineFilters.Matches(_feedFilter, action))
            _feedVisible.Add(line);

        UpdateFeedFilterNote();
        // Unlike the list entry, the one-line summary is formatted with FormatFeedEvent and given
        // no time prefix.
        FeedLast.Text = ViewPrivacy.FormatFeedEvent(message, _feedPrivacyMode, null);
        FeedLast.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        if (_feedOpen)
            FeedScroll.ScrollToEnd();
    }

    private void Status(string message)
    {
        // Stopping the clear timer keeps an ordinary message visible until it is replaced. The
        // timer itself calls Status("") to blank the line.
        _statusClear.Stop();
        PageSub.Text = message;
        PageSub.FontSize = 12;
        PageSub.SetResourceReference(TextBlock.ForegroundProperty, "Teal");
    }

    /// <summary>
    /// Errors use a larger red-keyed style and are also logged to the feed in the "error" colour.
    /// </summary>
    private void StatusError(string message)
    {
        PageSub.Text = message;
        PageSub.FontSize = 14;
        PageSub.SetResourceReference(TextBlock.ForegroundProperty, "StExpired");
        Feed(message, "error");
        // Stop followed by Start restarts the five-second interval, so the line clears five
        // seconds after the most recent error.
        _statusClear.Stop();
        _statusClear.Start();
    }

    private void OnToggleFeed(object sender, MouseButtonEventArgs e)
    {
        // Cycles the state 0, 1, 2 and back to 0; state 2 doubles the scroll height to 224.
        _feedState = (_feedState + 1) % 3;
        FeedScroll.Visibility = _feedOpen ? Visibility.Visible : Visibility.Collapsed;
        FeedFilterChips.Visibility = _feedOpen ? Visibility.Visible : Visibility.Collapsed;
        FeedScroll.Height = _feedState == 2 ? 224 : 112;
        FeedChevron.Text = _feedState switch
        {
            0 => "▴",
            1 => "▴▴",
            _ => "▾",
        };
        UpdateFeedFilterNote();
        if (_feedOpen)
            FeedScroll.ScrollToEnd();
        // The floor is re-laid out because the feed area's size has just changed.
        RelayoutFloor();
    }

    private void OnFeedFilterChip(object sender, MouseButtonEventArgs e)
    {
        // Each chip carries its filter key in Tag; a sender without a string Tag is ignored.
        if (sender is not FrameworkElement { Tag: string key })
            return;

        _feedFilter = TimelineFilters.FromKey(key);
        // The key is saved so the filter survives a restart, then the chips and the visible list
        // are rebuilt.
        UiPreferences.FeedFilter = key;
        RenderFeedFilterChips();
        ApplyFeedFilter();
    }

    private void RenderFeedFilterChips()
    {
        // A new chip list is built on each call, and only the chip whose filter equals _feedFilter
        // is flagged as selected.
        FeedFilterChips.ItemsSource = TimelineFilters.All
            .Select(filter => new TimelineFilterChipVm(filter, filter == _feedFilter))
            .ToList();
    }

    private void ApplyFeedFilter()
    {
        // Rebuilds the visible list from scratch in _feed order, so no stale or misordered lines
        // survive a filter change.
        _feedVisible.Clear();
        foreach (FeedLine line in _feed.Where(line => TimelineFilters.Matches(_feedFilter, line.Action)))
            _feedVisible.Add(line);

        UpdateFeedFilterNote();
        if (_feedOpen)
            FeedScroll.ScrollToEnd();
    }

    private void UpdateFeedFilterNote()
    {
        // If 50 lines exist and none match, the note reads as the "no such entries, 50 hidden"
        // text; with 10 matching it reports 40 hidden. The note shows only while the feed is open.
        int hidden = _feed.Count - _feedVisible.Count;
        bool show = _feedOpen && hidden > 0;
        FeedFilterNote.Text = show
            ? _feedVisible.Count == 0
                ? $"Bu türde işlem yok — {hidden} satır süzgeçle gizlendi."
                : $"{hidden} satır süzgeçle gizlendi."
            : "";
        FeedFilterNote.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    // ==================== Seçim ve masa görünümü ====================

    private void ClearSelection()
    {
        // Resets the single selection, its orders signature, the multi-selection set and every
        // table's IsSelected flag together.
        _selectedTableId = null;
        _selectedOrdersSig = "";
        _multiSelection.Clear();
        foreach (TableItem table in _tables)
            table.IsSelected = false;
        // DangerZone is checked for null before it is collapsed.
        if (DangerZone is not null)
            DangerZone.IsExpanded = false;
        RenderMultiSelection();
        ApplyDetailPanelState();
        RefreshQuickActionBar(null);
    }

    private void OnDeselectTable(object sender, RoutedEventArgs e) => ClearSelection();

    /// <summary>
    /// Toggling the detail panel closes it by clearing the selection, the same as deselecting.
    /// </summary>
    private void OnToggleDetailPanel(object sender, RoutedEventArgs e) => ClearSelection();

    private void OnTableViewMode(object sender, RoutedEventArgs e)
    {
        // Clicks that arrive before the window has loaded, or that come from a sender without a
        // string Tag, are ignored.
        if (!IsLoaded || sender is not FrameworkElement { Tag: string key })
            return;

        // Any key other than "list" or "classic" falls back to Grid.
        TableFloorViewMode mode = key switch
        {
            "list" => TableFloorViewMode.List,
            "classic" => TableFloorViewMode.Classic,
            _ => TableFloorViewMode.Grid,
        };
        // Picking the mode already active does nothing, so the preference write and re-layout are
        // skipped.
        if (mode == _tableFloorViewMode)
            return;

        _tableFloorViewMode = mode;
        // Only whether the mode is Classic is saved, so choosing List or Grid both store false.
        UiPreferences.FloorClassicView = mode == TableFloorViewMode.Classic;
        ApplyTableFloorViewMode();
        RequestActionMenuEvaluation(false);
    }
}
