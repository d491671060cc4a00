/*
 * Drives a WPF report window that reads figures from a local HTTP API on the loopback address and
 * shows them as daily, weekly, monthly, date-range and shift views. On load it attaches the
 * station token as an auth header, loads the business day, hides views the access profile does not
 * allow, then selects and loads one tab. Tabs load on selection through LoadTabAsync, while the
 * week and month views are re-fetched by their own previous/next buttons. The range view keeps its
 * last totals so that the money privacy toggle can mask or reveal amounts without a new request.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RalteTor.Edge.Shared;
using MessageBox = System.Windows.MessageBox;

namespace RalteTor.Edge.UI;

public partial class ReportsWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Base address for _http, so every request below passes only a relative path.
    /// </summary>
    private const string LocalApi = "http://127.0.0.1:9477";
    private const double MaxBarHeight = 110;
    private const string ExpenseNotePrefix = "expense ";

    /// <summary>
    /// When not blank, sent as the X-Edge-Auth header on every request from _http; it must be set
    /// at construction, before the Loaded handler runs.
    /// </summary>
    public string? StationToken { get; init; }

    /// <summary>Runtime access profile for the token that opened this panel.</summary>
    public StationPermissions? Permissions { get; init; }

    /// <summary>The category that was active when the report window opened.</summary>
    public ReportsTab InitialTab { get; init; }

    /// <summary>Lands on "Son 20" — the idle station's recent-closed-account view.</summary>
    public bool RecentClosedOnly { get; init; }
    /// <summary>
    /// Read together with RecentClosedOnly to choose whether range totals start masked, and with
    /// the restricted scope to choose whether recent sessions load on open.
    /// </summary>
    public bool OpenedFromRecentClosed { get; init; }
    /// <summary>
    /// A missing permissions profile makes every check false.
    /// </summary>
    private bool Can(string permission) => Permissions?.Can(permission) == true;
    /// <summary>
    /// Without a permissions profile the scope falls back to Unrestricted, which keeps the full tab
    /// set visible.
    /// </summary>
    private ReportScope Scope => Permissions?.ReportScope ?? ReportScope.Unrestricted;
    private bool _rangeEndIsOpen;
    /// <summary>
    /// One client owned by the window with a 15 second timeout; its default headers are changed
    /// only in OnWindowLoaded.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(LocalApi),
        Timeout = TimeSpan.FromSeconds(15)
    };
    /// <summary>
    /// Indexes of tabs already marked as loaded; the open paths add the range tab (3) by hand after
    /// selecting it.
    /// </summary>
    private readonly HashSet<int> _loadedTabs = new();
    /// <summary>
    /// Sent as the date query of the weekly report and moved seven days per button press; the
    /// server works out the week that contains it.
    /// </summary>
    private DateTime _weekReference = DateTime.Today;
    private DateTime _monthReference = DateTime.Today;
    private List<SessionDto> _rangeSessions = new();
    private List<QuickSaleDto> _rangeQuickSales = new();
    private List<ProductReportDto> _rangeProducts = new();
    private List<ShiftDto> _shifts = new();
    private List<TableCatalogItem> _catalogTables = new();
    private readonly Dictionary<long, string> _tableZonesById = new();
    private DateTime _rangeStart = DateTime.Today;
    private DateTime _rangeEnd = DateTime.Today;
    private List<MovementDto> _selectedMovements = new();
    private List<MovementDto> _selectedOutOfShift = new();
    private ShiftDto? _selectedShift;
    private List<ZoneOptionVm> _zoneOptions = new();
    /// <summary>
    /// Stays false until the opening tab has been chosen, so OnTabChanged ignores the selection the
    /// load code makes itself.
    /// </summary>
    private bool _ready;
    private bool _recentFallbackAttempted;
    private bool _rangeRequested;
    private bool _rangeNetHidden;
    private DateTime _rangeZonePopupClosedAt = DateTime.MinValue;
    private bool _suppressTabReload;
    private bool _rangeClockMasking;
    private readonly Dictionary<System.Windows.Controls.TextBox, string> _rangeClockPrevious = new();
    private int _businessDayStartHour;
    private TimeZoneInfo _businessZone = TimeZoneInfo.Local;
    private const string HiddenMoney = "•••• ₺";
    private string _rangeSortColumn = "end";

    public ReportsWindow()
    {
        // Async work waits for Loaded, so the handler can set the auth header before any request
        // is sent.
        InitializeComponent();
        InitializeFilterControls();
        WindowSizingHelper.FitToWorkArea(this);
        Loaded += OnWindowLoaded;
    }

    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            // DefaultRequestHeaders.Add appends rather than replaces, so the old value is removed
            // first to avoid sending two tokens.
            _http.DefaultRequestHeaders.Remove("X-Edge-Auth");
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }

        // Must run before BusinessToday() below so the default range uses the business day rather
        // than the calendar day.
        await LoadBusinessDayAsync();
        ApplyAccessLayout();
        // Recent-closed-only mode skips the filter catalog, the staff options and the default date
        // range, and goes straight to the range tab.
        if (RecentClosedOnly)
        {
            // Index 3 is the range/sessions tab in LoadTabAsync; _ready is set only after this so
            // the resulting SelectionChanged does not trigger a second load.
            Tabs.SelectedIndex = 3;
            _ready = true;
            _loadedTabs.Add(3);
            if (RangeAutoLoad.ShouldLoadOnOpen(RecentClosedOnly))
                await LoadRecentSessionsAsync();
            else
                ShowRangeIdle();
            return;
        }

        await LoadFilterCatalogAsync();
        await LoadStaffOptionsAsync();
        var today = BusinessToday();
        // Defaults to seven business days including today, for example the 4th through the 10th
        // when today is the 10th.
        RangeStart.SelectedDate = today.AddDays(-6);
        RangeEnd.SelectedDate = today;
        // A restricted scope always lands here, because ApplyAccessLayout collapses every other
        // report tab for it.
        if (InitialTab == ReportsTab.Sessions || Scope.IsRestricted)
        {
            Tabs.SelectedIndex = 3;
            _ready = true;
            _loadedTabs.Add(3);
            if (RangeAutoLoad.LoadsRecentOnOpen(OpenedFromRecentClosed, Scope.IsRestricted))
                await LoadRecentSessionsAsync();
            else if (RangeAutoLoad.ShouldLoadOnOpen(RecentClosedOnly))
                await LoadRangeAsync();
            else
                ShowRangeIdle();
            return;
        }
        // Set before the direct load so later tab clicks are handled; the daily tab loads
        // explicitly because selecting index 0 raises no change.
        _ready = true;
        await LoadTabAsync(0);
    }

    private void ApplyAccessLayout()
    {
        // Full reports show only when the window is neither in recent-closed-only mode nor under a
        // restricted scope.
        var fullReportVisibility = !RecentClosedOnly && !Scope.IsRestricted ? Visibility.Visible : Visibility.Collapsed;
        TabDaily.Visibility = fullReportVisibility;
        TabWeekly.Visibility = fullReportVisibility;
        TabMonthly.Visibility = fullReportVisibility;
        TabShifts.Visibility = fullReportVisibility;
        TabLoyalty.Visibility = fullReportVisibility;
        RangeCounterPanel.Visibility = Scope.IsRestricted ? Visibility.Collapsed : Visibility.Visible;
        QuickRecent20.Visibility = Scope.IsRestricted ? Visibility.Collapsed : Visibility.Visible;
        // Sets the starting masked state before the first render so amounts never flash unmasked.
        _rangeNetHidden = RangeAutoLoad.HidesTotalsOnOpen(RecentClosedOnly, OpenedFromRecentClosed);
        ApplyRangeNetPrivacy();
        // Everything below relabels the range tab for the last-20 view and hides its filters,
        // totals, method and product sections.
        if (!RecentClosedOnly) return;

        TabRange.Header = "Kapanan Son 20 Hesap";
        RecentOnlyCaption.Visibility = Visibility.Visible;
        RangeFilterCard.Visibility = Visibility.Collapsed;
        RangeTotals.Visibility = Visibility.Collapsed;
        ExpanderRangeMethods.Visibility = Visibility.Collapsed;
        ExpanderRangeProducts.Visibility = Visibility.Collapsed;
        ExpanderQuickSales.Visibility = Visibility.Visible;
        ExpanderQuickSales.IsExpanded = true;
        RangeQuickSalesTitle.Text = "Son 20 Hızlı Satış";
    }

    private void OnToggleRangeNetVisibility(object sender, RoutedEventArgs e)
    {
        // Re-renders from cached data with no request; quick sales are redrawn only once a range
        // has actually been loaded.
        _rangeNetHidden = !_rangeNetHidden;
        ApplyRangeNetPrivacy();
        ShowRangeTotals(_rangeTotals);
        RenderRangeSessions();
        if (_rangeRequested) RenderRangeQuickSales(null);
    }

    private string RangeMoney(decimal amount)
        => _rangeNetHidden ? HiddenMoney : Money(amount);

    /// <summary>
    /// Caches the totals for later toggles. The masked variant keeps the session count and minutes
    /// and hides the four money fields.
    /// </summary>
    private void ShowRangeTotals(TotalsDto? totals)
    {
        _rangeTotals = totals;
        RangeTotals.Content = totals is null
            ? null
            : _rangeNetHidden
            ? new TotalsVm
            {
                SessionsText = ToTotals(totals).SessionsText,
                MinutesText = ToTotals(totals).MinutesText,
                SessionRevenueText = HiddenMoney,
                OrderRevenueText = HiddenMoney,
                DiscountText = HiddenMoney,
                TotalRevenueText = HiddenMoney
            }
            : ToTotals(totals);
    }
    private TotalsDto? _rangeTotals;
    private bool _rangeSortAscending;

    private void ApplyRangeNetPrivacy()
    {
        RangeSummaryNetToggle.ToolTip = _rangeNetHidden ? "Tutarı göster" : "Tutarı gizle";
        RangeSummaryNetIcon.Symbol = _rangeNetHidden
            ? Wpf.Ui.Controls.SymbolRegular.EyeOff24
            : Wpf.Ui.Controls.SymbolRegular.Eye24;
        // Only the masked state writes the text here; the unmasked figure comes from
        // RangeNetSummaryText when the range view is rendered.
        if (_rangeNetHidden) RangeSummaryNetText.Text = HiddenNetSummary;
    }

    /// <summary>
    /// With a product filter the caption names the accounts that contain that product; otherwise it
    /// is the plain net revenue.
    /// </summary>
    private string RangeNetSummaryText(decimal netTotal, bool productSelected)
        => _rangeNetHidden
            ? HiddenNetSummary
            : productSelected
                ? "Bu ürünün geçtiği hesaplar: " + Money(netTotal)
                : "Net Ciro: " + Money(netTotal);

    private const string HiddenNetSummary = "Net Ciro: •••• ₺";

    /// <summary>
    /// Reload targets the last-20 list in recent-only mode and the chosen date range otherwise.
    /// </summary>
    private Task ReloadSessionsAsync()
    {
        if (!RecentClosedOnly) return LoadRangeAsync();
        return LoadRecentSessionsAsync();
    }

    private async void OnTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors nested inside the tab pages, so only changes
        // raised by Tabs itself are acted on.
        if (!_ready || _suppressTabReload || !ReferenceEquals(e.OriginalSource, Tabs)) return;
        await LoadTabAsync(Tabs.SelectedIndex);
    }

    /// <summary>
    /// Any index without a case, such as the loyalty tab, loads nothing here.
    /// </summary>
    private async Task LoadTabAsync(int index)
    {
        switch (index)
        {
            case 0: await LoadDailyAsync(); break;
            case 1: await LoadWeekAsync(); break;
            case 2: await LoadMonthAsync(); break;
            case 3: await LoadRangeTabAsync(); break;
            case 4: await LoadShiftsAsync(); break;
        }
    }

    private void OnOpenLoyaltyReport(object sender, RoutedEventArgs e)
    {
        // Without a MainWindow owner there is nowhere to open the management panel, so the window
        // just closes.
        if (Owner is not MainWindow owner)
        {
            Close();
            return;
        }

        // Closes first, then asks the owner to open the management panel on its loyalty reports
        // path.
        Close();
        owner.OpenManagementPanel("/reports?tab=loyalty");
    }

    private async void OnRefreshWeek(object sender, RoutedEventArgs e) => await LoadWeekAsync();
    private async void OnRefreshMonth(object sender, RoutedEventArgs e) => await LoadMonthAsync();
    private async void OnRefreshDaily(object sender, RoutedEventArgs e) => await LoadDailyAsync();

    private async Task LoadDailyAsync()
    {
        DailyError.Text = "";
        // On a null Value the response's error text is shown, and the tiles keep whatever they
        // held before.
        var response = await GetAsync<SummaryDto>("/api/local/reports/summary", "Bu raporu görüntüleme yetkiniz yok.");
        var data = response.Value;
        if (data is null)
        {
            DailyError.Text = response.Error;
            return;
        }
        DailyDateText.Text = data.Date;
        TileRevenue.Text = Money(data.BilledRevenue);
        TileCollected.Text = Money(data.CollectedRevenue);
        RenderCollectedBreakdown(data);
        TileReceivable.Text = Money(data.ReceivableRevenue);
        TileFree.Text = $"{data.FreeSessionsCount} · {Money(data.FreeAmount)}";
        TileDiscount.Text = Money(data.Discounts);
        TileClosed.Text = data.ClosedSessions.ToString(System.Globalization.CultureInfo.CurrentCulture);
        TileActive.Text = data.ActiveSessions.ToString(System.Globalization.CultureInfo.CurrentCulture);

        DailyMethods.ItemsSource = data.ByMethod.Select(l => new ReportLineVm
        { Left = MethodLabel(l.Left), Right = l.Right }).ToList();
        DailyTopProducts.ItemsSource = data.TopProducts.Select(ToLine).ToList();
        DailyProductsEmpty.Visibility = data.TopProducts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DailyLowStock.ItemsSource = data.LowStock.Select(ToLine).ToList();
        DailyStockEmpty.Visibility = data.LowStock.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // If the hourly request returns no value, the bars keep their previous content and no
        // error is shown.
        var hours = (await GetAsync<List<HourDto>>("/api/local/reports/hourly?days=7", "Bu raporu görüntüleme yetkiniz yok.")).Value;
        if (hours is not null)
        {
            // The guard avoids calling Max on an empty list; every bar is then scaled against the
            // highest hourly revenue.
            var peak = hours.Count == 0 ? 0 : hours.Max(h => h.Revenue);
            HourlyBars.ItemsSource = hours.Select(h => new BarVm
            {
                Label = h.Hour % 3 == 0 ? h.Label : "",
                ValueText = h.Sessions == 0 ? "" : h.Sessions.ToString(System.Globalization.CultureInfo.CurrentCulture),
                Tip = $"{h.Label} · {h.Sessions} oturum · {Money(h.Revenue)}",
                BarHeight = Scale(h.Revenue, peak)
            }).ToList();
        }

        var tablesResponse = await GetAsync<List<TableUsageDto>>("/api/local/reports/top-tables?days=30",
                                                                 "Bu raporu görüntüleme yetkiniz yok.");
        var tables = tablesResponse.Value;
        if (tables is not null)
        {
            DailyTopTables.ItemsSource = tables.Select(t => new TableUsageVm
            {
                Name = t.Name,
                UsageText = $"{t.Sessions} oturum · {DurationLabel.Format(t.Minutes)}",
                RevenueText = Money(t.Revenue)
            }).ToList();
            DailyTablesEmpty.Visibility = tables.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            // A failed table request replaces any text already in DailyError.
            DailyError.Text = tablesResponse.Error;
        }
    }

    private void RenderCollectedBreakdown(SummaryDto data)
    {
        var collected = data.Collected;
        // Without the collected breakdown, only a general tooltip is shown and the breakdown line
        // is cleared.
        if (collected is null)
        {
            TileCollectedBreakdown.Text = "";
            TileCollectedTip.Text = "Bugün kasaya giren toplam para (hangi gün kapandığından bağımsız).";
            return;
        }

        var parts = new List<string>
        {
            "bugün kapananlardan " + Money(collected.FromTodaySessions)
        };
        // Money from earlier accounts is shown whenever it is nonzero, including negative amounts;
        // refunds and change only when positive.
        if (collected.FromEarlier != 0m)
            parts.Add("önceki hesap/alacaklardan " + Money(collected.FromEarlier));
        if (collected.Refunds > 0m)
            parts.Add("iade −" + Money(collected.Refunds));
        if (collected.ChangeGiven > 0m)
            parts.Add("para üstü −" + Money(collected.ChangeGiven));
        TileCollectedBreakdown.Text = string.Join(" · ", parts);
        // The total comes from the data and is not summed here. With 1000 from today, 200 from
        // earlier, 50 refunds and 30 change, the tip reads 1000 + 200 − 50 − 30 = the reported
        // Total.
        TileCollectedTip.Text =
            $"Bu gün alınan ödemeler: bugün kapanan hesaplardan {Money(collected.FromTodaySessions)} " +
            $"+ önceki hesaplardan/alacaklardan {Money(collected.FromEarlier)} " +
            $"− iade {Money(collected.Refunds)} − para üstü {Money(collected.ChangeGiven)} = {Money(collected.Total)}.\n\n" +
            "Ciro kartı KAPANIŞ günlüdür (bugün kapanan hesapların net tutarı); bu kart ise paranın alındığı güne yazılır. " +
            "İkisinin farkı gün içinde doğan ya da kapanan alacaktır.";
    }

    private async void OnWeekPrevious(object sender, RoutedEventArgs e)
    { _weekReference = _weekReference.AddDays(-7); await LoadWeekAsync(); }
    private async void OnWeekNext(object sender, RoutedEventArgs e)
    { _weekReference = _weekReference.AddDays(7); await LoadWeekAsync(); }

    private async Task LoadWeekAsync()
    {
        WeekError.Text = "";
        var response = await GetAsync<RangeDto>($"/api/local/reports/weekly?date={_weekReference:yyyy-MM-dd}",
                                                "Bu raporu görüntüleme yetkiniz yok.");
        var data = response.Value;
        if (data is null)
        {
            WeekError.Text = response.Error;
            return;
        }
        // The period shown is the start and end dates returned by the server, not ones computed
        // from _weekReference.
        WeekPeriod.Text = $"{data.Start:dd.MM.yyyy} — {data.End:dd.MM.yyyy}";
        WeekTotals.Content = ToTotals(data.Totals);
        WeekBars.ItemsSource = ToBars(data.Daily);
        // Week rows are labelled with the day label plus day and month, for example "label ·
        // 04.03".
        WeekRows.ItemsSource = data.Daily.Select(d => ToDayRow(d, $"{d.Label} · {d.Date:dd.MM}")).ToList();
    }

    private async void OnMonthPrevious(object sender, RoutedEventArgs e)
    { _monthReference = _monthReference.AddMonths(-1); await LoadMonthAsync(); }
    /// <summary>
    /// AddMonths clamps to the month's last day, so stepping from 31 January gives 28 or 29
    /// February, and the next step lands on the 28th or 29th of March.
    /// </summary>
    private async void OnMonthNext(object sender, RoutedEventArgs e)
    { _monthReference = _monthReference.AddMonths(1); await LoadMonthAsync(); }

    private async Task LoadMonthAsync()
    {
        MonthError.Text = "";
        var response = await GetAsync<RangeDto>($"/api/local/reports/monthly?date={_monthReference:yyyy-MM-dd}",
                                                "Bu raporu görüntüleme yetkiniz yok.");
        var data = response.Value;
        if (data is null)
        {
            MonthError.Text = response.Error;
            return;
        }
        MonthPeriod.Text = $"{data.Start:dd.MM.yyyy} — {data.End:dd.MM.yyyy}";
        MonthTotals.Content = ToTotals(data.Totals);
        MonthBars.ItemsSource = ToBars(data.Daily);
        // Month rows carry the full date because a month has too many rows for day labels to be
        // unambiguous.
        MonthRows.ItemsSource = data.Daily
            .Select(d => ToDayRow(d, d.Date.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture)))
            .ToList();
    }
}
