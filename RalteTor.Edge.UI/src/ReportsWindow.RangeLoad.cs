/*
 * Runs the date-range report tab. It checks the typed dates and optional clock times, fills in
 * defaults, and builds one query string. That query is then sent to the range totals, sessions,
 * products and quick-sales endpoints in turn, and each result is drawn as it arrives. If an
 * unfiltered range returns no sessions, a single fallback guarded by _recentFallbackAttempted
 * loads recently closed sessions and rebuilds the query from their business days. Which sessions
 * show, and in what order, is worked out locally from _rangeSessions using the kind filter, the
 * checkboxes, the revenue focus and the current sort column.
 */
using System.Globalization;
using System.Net.Http;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using RalteTor.Edge.Shared;
using WinEnv = System.Environment;

namespace RalteTor.Edge.UI;

public partial class ReportsWindow
{
    /// <summary>
    /// Empties the cached lists as well as the grids. Sorting, revenue changes and the export check
    /// all read these lists, so after this they find nothing to redraw or export. Totals are reset
    /// to zero and the prompt asking for a range is shown.
    /// </summary>
    private void ShowRangeIdle()
    {
        _rangeSessions = [];
        _rangeQuickSales = [];
        _rangeProducts = [];
        RangeSessions.ItemsSource = null;
        RangeQuickSales.ItemsSource = null;
        RangeProducts.ItemsSource = null;
        RangeSessionsEmpty.Text = "";
        RangeProductsEmpty.Text = "";
        RangeProductsSummary.Text = "";
        RangeQuickSalesEmpty.Text = "";
        RangeQuickSaleCount.Text = "";
        RangeSessionCount.Text = "";
        RangeError.Text = "";
        RangeCsvBtn.IsEnabled = false;
        RangeSummaryCountText.Text = $"Adet: {0}";
        RangeSummaryDurationText.Text = $"Toplam Süre: 0 dk";
        RangeSummaryAvgDurationText.Text = $"Ortalama Süre: —";
        RangeSummaryNetText.Text = RangeNetSummaryText(0m, false);
        RangeSummarySplitText.Visibility = Visibility.Collapsed;
        RangeSummaryCancelledText.Text = "";
        RangeSummaryCancelledBadge.Visibility = Visibility.Collapsed;
        ShowRangeTotals(new TotalsDto(0, 0, 0, 0, 0, 0));
        RenderRangeMethods(null);
        RangeAwaitingPrompt.Visibility = Visibility.Visible;
    }

    private async Task LoadRangeTabAsync()
    {
        // The tab stays idle only when the auto-load rule says no and no range has been asked for
        // yet. Once LoadRangeAsync has run, _rangeRequested stays true, so opening the tab again
        // reloads.
        if (!RangeAutoLoad.ShouldLoadOnOpen(RecentClosedOnly) && !_rangeRequested)
        {
            ShowRangeIdle();
            return;
        }
        await LoadRangeAsync();
    }

    private async Task LoadRangeAsync()
    {
        // This is set before validation, so even a range rejected below counts as requested for
        // later tab opens.
        _rangeRequested = true;
        RangeAwaitingPrompt.Visibility = Visibility.Collapsed;
        RangeError.Text = "";
        // CSV export stays off through every early return below and is turned back on only at the
        // very end.
        RangeCsvBtn.IsEnabled = false;

        // Eksik saat serbest; girilmisse SS:dd.
        var timeError = "Lütfen SS:dd (ör. 14:00) biçiminde girin.";
        // An empty box gives null here. A non-null value is passed on as a string, and the
        // same-day check below re-parses it with the exact HH:mm format.
        if (!TryParseClockInput(RangeStartTime.Text, out var ts))
        {
            RangeError.Text = $"Başlangıç saati geçersiz. {timeError}";
            return;
        }
        if (!TryParseClockInput(RangeEndTime.Text, out var te))
        {
            RangeError.Text = "Bitiş saati geçersiz. Lütfen SS:dd (ör. 03:00) biçiminde girin.";
            return;
        }

        var start = RangeStart.SelectedDate;
        // Covers text typed into the picker that it has not turned into SelectedDate. The current
        // culture is tried first, then the invariant one, and a successful parse is written back
        // to the picker.
        if (start is null && !string.IsNullOrWhiteSpace(RangeStart.Text))
        {
            if (DateTime.TryParse(RangeStart.Text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var parsed) ||
                DateTime.TryParse(RangeStart.Text, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                start = parsed;
                RangeStart.SelectedDate = parsed;
            }
            else
            {
                RangeError.Text = "Başlangıç tarihi geçersiz.";
                return;
            }
        }

        var end = RangeEnd.SelectedDate;
        if (end is null && !string.IsNullOrWhiteSpace(RangeEnd.Text))
        {
            if (DateTime.TryParse(RangeEnd.Text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var parsed) ||
                DateTime.TryParse(RangeEnd.Text, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                end = parsed;
                RangeEnd.SelectedDate = parsed;
            }
            else
            {
                RangeError.Text = "Bitiş tarihi geçersiz.";
                return;
            }
        }

        var today = BusinessToday();
        // With nothing entered, the default is the last seven business days including today: if
        // today is the 10th, the range runs from the 4th to the 10th.
        if (start is null && end is null && ts is null && te is null)
        {
            start = today.AddDays(-6);
            end = today;
            RangeStart.SelectedDate = start;
            RangeEnd.SelectedDate = end;
        }
        else if (start is null)
        {
            // An end date alone starts the range on that same day. Times alone, with no dates,
            // start the range today.
            start = (end ?? today).Date;
            RangeStart.SelectedDate = start;
        }

        // With no end date there is no order check, because the query sends no end date.
        if (end is not null)
        {
            if (end.Value.Date < start.Value.Date)
            {
                RangeError.Text = "Bitiş tarihi başlangıçtan önce olamaz.";
                return;
            }
            // Times are compared only when both dates fall on the same day. Across days, a start
            // of 22:00 and an end of 03:00 is allowed, but on one day 14:00 to 03:00 is rejected.
            if (end.Value.Date == start.Value.Date && ts is not null && te is not null)
            {
                var st = TimeOnly.ParseExact(ts, "HH:mm", CultureInfo.InvariantCulture);
                var et = TimeOnly.ParseExact(te, "HH:mm", CultureInfo.InvariantCulture);
                if (et < st)
                {
                    RangeError.Text = "Bitiş saati başlangıç saatinden önce olamaz.";
                    return;
                }
            }
        }

        var zones = SelectedRangeZones;
        var counter = SelectedCounter;
        var tableId = (RangeTableFilter.SelectedItem as FilterIdOption)?.Id;
        var productId = (RangeProductFilter.SelectedItem as FilterIdOption)?.Id;
        var staffId = (RangeStaffFilter.SelectedItem as FilterIdOption)?.Id;
        var kind = SelectedRangeKind;

        // _rangeEnd falls back to today for display and export, while the query still gets a null
        // end. The end counts as open only when both the end date and the end time are missing.
        _rangeStart = start.Value.Date; _rangeEnd = (end ?? today).Date; _rangeEndIsOpen = end is null && te is null;
        var query = BuildRangeQuery(
            _rangeStart, end?.Date, ts, te,
            zones, tableId, productId, kind, counter, staffId);
        // A missing end date counts as a filter. So the recent-sessions fallback can run only when
        // both dates are set or defaulted, with no times, zones, counter, table, product or staff,
        // and the kind is "all".
        var hasExplicitFilter = ts is not null || te is not null || end is null
            || zones.Count > 0 || counter || tableId is not null
            || productId is not null || staffId is not null
            || !string.Equals(kind, "all", StringComparison.OrdinalIgnoreCase);

        var report = await GetAsync<RangeDto>(
            $"/api/local/reports/range?{query}", "Bu raporu görüntüleme yetkiniz yok.");
        if (report.Value is { } rep)
        {
            ShowRangeTotals(rep.Totals);
            RenderRangeMethods(rep.PaymentDistribution);
            // The distribution is still drawn first, then its summary is replaced with a note
            // whenever any filter or a restricted scope applies. SelectedIndex > 0 means an option
            // other than the first is chosen.
            if (zones.Count > 0 || counter || Scope.IsRestricted || RangeTableFilter.SelectedIndex > 0
                || RangeProductFilter.SelectedIndex > 0 || staffId is not null
                || RangeKindFilter.SelectedIndex > 0)
                RangeMethodsSummary.Text = "Ödeme dağılımı yalnız süzgeçsiz raporda gösterilir";
        }
        else
        {
            // Totals and methods are cleared, but report.Error is kept for the message below in
            // case the session call also fails.
            ShowRangeTotals(null);
            RenderRangeMethods(null);
        }

        var rangeSessions = await GetAsync<List<SessionDto>>(
            $"/api/local/reports/sessions?{query}", "Bu raporu görüntüleme yetkiniz yok.");
        var rows = rangeSessions.Value;
        if (rows is null)
        {
            // Errors are shown in this order: the sessions error, then the range error, then a
            // generic message. Products and quick sales are then not fetched.
            RangeError.Text = rangeSessions.Error ?? report.Error ?? "Oturum listesi alınamadı.";
            return;
        }

        // This runs at most once per window while the flag is false, and never under a restricted
        // scope.
        if (rows.Count == 0 && !hasExplicitFilter && !_recentFallbackAttempted && !Scope.IsRestricted)
        {
            _recentFallbackAttempted = true;
            var recent = await GetAsync<List<SessionDto>>(
                $"/api/local/reports/recent-closed?limit={RecentClosedPermission.Limit}", "Bu raporu görüntüleme yetkiniz yok.");
            if (recent.Value is { Count: > 0 } recentRows)
            {
                rows = recentRows;
                // Each EndedAt is mapped to its business day using the configured start hour and
                // zone. The earliest and latest of these become the new range shown in the
                // pickers.
                var minEnd = BusinessDay.Of(recentRows.Min(r => r.EndedAt), _businessDayStartHour, _businessZone);
                var maxEnd = BusinessDay.Of(recentRows.Max(r => r.EndedAt), _businessDayStartHour, _businessZone);
                RangeStart.SelectedDate = minEnd;
                RangeEnd.SelectedDate = maxEnd;
                _rangeStart = minEnd; _rangeEnd = maxEnd; _rangeEndIsOpen = false;
                // The query is rebuilt from the fallback rows' business days, so
                // products and quick sales cover the same days as the recent sessions. This new
                // query carries no filters, so it only holds because the fallback runs when none
                // are set.
                query = $"start={_rangeStart:yyyy-MM-dd}&end={_rangeEnd:yyyy-MM-dd}";
                // The totals and payment methods drawn earlier for the empty range are replaced
                // with those for the fallback days.
                var fallbackReport = await GetAsync<RangeDto>(
                    $"/api/local/reports/range?{query}", "Bu raporu görüntüleme yetkiniz yok.");
                ShowRangeTotals(fallbackReport.Value?.Totals);
                RenderRangeMethods(fallbackReport.Value?.PaymentDistribution);
            }
        }

        var products = await GetAsync<List<ProductReportDto>>(
            $"/api/local/reports/products?{query}", "Bu raporu görüntüleme yetkiniz yok.");
        // A failed call leaves an empty list, and its error is passed to the renderer along with
        // whether a product filter is set.
        _rangeProducts = products.Value ?? [];
        RenderRangeProducts(products.Error, productId is not null);

        _rangeSessions = rows;
        // The sessions are stored before rendering, because RenderRangeSessions reads
        // _rangeSessions.
        RenderRangeSessions();

        var quick = await GetAsync<List<QuickSaleDto>>(
            $"/api/local/reports/quick-sales?{query}", "Hızlı satışları görüntüleme yetkiniz yok.");
        _rangeQuickSales = quick.Value ?? [];
        RenderRangeQuickSales(quick.Error);
        UpdateQuickSalesVisibility();
        // With the counter filter on, the quick-sales section is opened, since that is where its
        // results appear.
        if (counter)
            ExpanderQuickSales.IsExpanded = true;
        // This is checked only after both sessions and quick sales are stored, because
        // CanExportRange reads both.
        RangeCsvBtn.IsEnabled = CanExportRange();
    }

    /// <summary>
    /// The ?. handles a control that is still null during start-up, and "all" is used when nothing
    /// is selected.
    /// </summary>
    private string SelectedRangeKind =>
        (RangeKindFilter?.SelectedItem as FilterTextOption)?.Value ?? "all";

    private RevenueFocus SelectedRevenueFocus =>
        (RangeRevenueFilter?.SelectedItem as RevenueFocusOption)?.Value ?? RevenueFocus.All;

    private void UpdateQuickSalesVisibility()
    {
        ExpanderQuickSales.Visibility = RevenueFocusRules.ShowsQuickSales(SelectedRevenueFocus)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Export is possible if any session passes the visibility filters, or if quick sales are shown
    /// for this focus and at least one exists.
    /// </summary>
    private bool CanExportRange() =>
        GetVisibleRangeSessions().Count > 0
        || (RevenueFocusRules.ShowsQuickSales(SelectedRevenueFocus) && _rangeQuickSales.Count > 0);

    private void OnRangeRevenueChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateQuickSalesVisibility();
        // Before the window loads, or with no data, only the section's visibility changes.
        if (!IsLoaded || (_rangeSessions.Count == 0 && _rangeQuickSales.Count == 0))
            return;
        RenderRangeSessions();
        RangeCsvBtn.IsEnabled = CanExportRange();
    }

    private void OnSortSessions(object? sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement el || el.Tag is not string column)
            return;
        // Clicking the same header flips the direction. A new column starts ascending for the text
        // columns (cashier, table, tariff) and descending for all others.
        if (_rangeSortColumn == column)
            _rangeSortAscending = !_rangeSortAscending;
        else
        {
            _rangeSortColumn = column;
            _rangeSortAscending = column is "cashier" or "table" or "tariff";
        }
        RenderRangeSessions();
    }

    /// <summary>
    /// Choosing a kind of refunded or free forces those rows to show whatever the checkbox says.
    /// Cancelled rows show only when the kind is "cancelled". The revenue focus then decides from
    /// each row's usage and order totals.
    /// </summary>
    private List<SessionDto> GetVisibleRangeSessions()
    {
        var kind = SelectedRangeKind;
        var focus = SelectedRevenueFocus;
        var showRefunded = RangeShowRefunded.IsChecked.GetValueOrDefault() || kind == "refunded";
        var showFree = RangeShowFree.IsChecked.GetValueOrDefault() || kind == "free";
        var showCancelled = kind == "cancelled";
        return _rangeSessions
            .Where(r =>
                (showCancelled || !r.IsCancelled)
                && (showRefunded || r.RefundedAt is null)
                && (showFree || !r.IsFree)
                && RevenueFocusRules.Includes(focus, r.UsageTotal, r.OrderTotal))
            .ToList();
    }

    /// <summary>
    /// An unset or unknown column sorts by EndedAt. A null cashier sorts as an empty string, and
    /// "total" sorts by RevenueOf.
    /// </summary>
    private List<SessionDto> SortRangeSessions(IReadOnlyList<SessionDto> sessions) =>
        (_rangeSortColumn switch
        {
            "cashier" => _rangeSortAscending ? sessions.OrderBy(r => r.Cashier ?? "") : sessions.OrderByDescending(r => r.Cashier ?? ""),
            "table" => _rangeSortAscending ? sessions.OrderBy(r => r.TableName) : sessions.OrderByDescending(r => r.TableName),
            "tariff" => _rangeSortAscending ? sessions.OrderBy(r => r.TariffName) : sessions.OrderByDescending(r => r.TariffName),
            "usage" => _rangeSortAscending ? sessions.OrderBy(r => r.UsageTotal) : sessions.OrderByDescending(r => r.UsageTotal),
            "order" => _rangeSortAscending ? sessions.OrderBy(r => r.OrderTotal) : sessions.OrderByDescending(r => r.OrderTotal),
            "discount" => _rangeSortAscending ? sessions.OrderBy(r => r.Discount) : sessions.OrderByDescending(r => r.Discount),
            "total" => _rangeSortAscending ? sessions.OrderBy(RevenueOf) : sessions.OrderByDescending(RevenueOf),
            "start" => _rangeSortAscending ? sessions.OrderBy(r => r.StartedAt) : sessions.OrderByDescending(r => r.StartedAt),
            "duration" => _rangeSortAscending ? sessions.OrderBy(r => r.Minutes) : sessions.OrderByDescending(r => r.Minutes),
            _ => _rangeSortAscending ? sessions.OrderBy(r => r.EndedAt) : sessions.OrderByDescending(r => r.EndedAt)
        }).ToList();
}
