/*
 * Fills and maintains the report-range filter controls: the table, product, staff, kind and
 * revenue dropdowns, a multi-select zone popup with an optional counter entry, and the start and
 * end clock boxes. InitializeFilterControls first gives every dropdown a single selected entry.
 * The async loaders then replace those entries with data from the local HTTP API and keep the old
 * ones when a request fails. The zone list comes from the table catalog, and each zone toggle
 * rebuilds the table dropdown through _catalogTables and _zoneOptions. The business-day hour and
 * time zone loaded from the diag endpoint drive the date presets, and BuildRangeQuery turns the
 * chosen filters into a query string.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>Bölüm / masa / ürün / kişi / düzey açılır listeleri ve çok bölüm seçimi.</summary>
public partial class ReportsWindow
{
    /// <summary>
    /// Each id dropdown starts with a null-Id "all" entry selected, so it has a valid selection
    /// before the catalog loads finish or if they fail. The kind keys are plain text, and "all" is
    /// the key that BuildRangeQuery leaves out.
    /// </summary>
    private void InitializeFilterControls()
    {
        SetZoneOptions(Array.Empty<string>());
        RangeTableFilter.ItemsSource = new List<FilterIdOption> { new(null, "Tüm Masalar") };
        RangeTableFilter.SelectedIndex = 0;
        RangeProductFilter.ItemsSource = new List<FilterIdOption> { new(null, "Tüm Ürünler") };
        RangeProductFilter.SelectedIndex = 0;
        RangeStaffFilter.ItemsSource = new List<FilterIdOption> { new(null, "Tüm Personel") };
        RangeStaffFilter.SelectedIndex = 0;
        RangeKindFilter.ItemsSource = new List<FilterTextOption>
        {
            new("all", "Tümü"),
            new("discounted", "İskontolu"),
            new("free", "Ücretsiz (İkram)"),
            new("cancelled", "İptal"),
            new("refunded", "İade")
        };
        RangeKindFilter.SelectedIndex = 0;
        RangeRevenueFilter.ItemsSource = new List<RevenueFocusOption>
        {
            new(RevenueFocus.All, RevenueFocusRules.Label(RevenueFocus.All)),
            new(RevenueFocus.GoodsOnly, RevenueFocusRules.Label(RevenueFocus.GoodsOnly)),
            new(RevenueFocus.OperationalOnly, RevenueFocusRules.Label(RevenueFocus.OperationalOnly))
        };
        RangeRevenueFilter.SelectedIndex = 0;
    }

    /// <summary>
    /// The tables request and the snapshot request sit in separate try blocks. A network, JSON or
    /// cancellation failure in the first one still lets the product list load. A failed request
    /// leaves its controls as they were.
    /// </summary>
    private async Task LoadFilterCatalogAsync()
    {
        try
        {
            var tables = await _http.GetFromJsonAsync<List<TableFilterDto>>("/api/local/tables", Json);
            if (tables is not null)
            {
                // The map is cleared only after a non-null response arrives, so a failed refresh
                // keeps the earlier table-to-section entries.
                _tableZonesById.Clear();
                _catalogTables = tables
                    .Where(t => Scope.Allows(t.CategoryId))
                    .Select(t =>
                    {
                        // CategoryName wins over Zone, and both are trimmed. A table with
                        // CategoryName " Teras " and Zone "A" gets "Teras", and one with a blank
                        // CategoryName and Zone "Bahçe" gets "Bahçe". Tables with neither get an
                        // empty section and stay out of _tableZonesById.
                        var section = !string.IsNullOrWhiteSpace(t.CategoryName)
                            ? t.CategoryName.Trim()
                            : !string.IsNullOrWhiteSpace(t.Zone) ? t.Zone.Trim() : string.Empty;
                        if (!string.IsNullOrEmpty(section))
                        {
                            _tableZonesById[t.Id] = section;
                        }

                        return new TableCatalogItem(t.Id, t.Name, section, t.CategorySort);
                    })
                    .OrderBy(t => t.CategorySort)
                    .ThenBy(t => t.Name, NaturalNameOrder.Instance)
                    .ToList();

                // Sections are grouped case-insensitively, so "Teras" and "teras" become one
                // option, spelled as in the first table in catalog order. Groups are ordered by
                // the lowest CategorySort among their tables. Sections "Salon" (sort 1) and
                // "Teras" (sort 2) therefore appear as Salon, Teras.
                var sections = _catalogTables
                    .Where(t => !string.IsNullOrEmpty(t.Section))
                    .GroupBy(t => t.Section!, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g.Min(x => x.CategorySort))
                    .ThenBy(g => g.Key, StringComparer.CurrentCulture)
                    .Select(g => g.First().Section!)
                    .ToList();
                // Replacing the zone options drops any ticked zones. The table list is then
                // rebuilt against that cleared selection.
                SetZoneOptions(sections);
                RebuildTableFilterOptions();
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
        }

        try
        {
            var snapshot = await _http.GetFromJsonAsync<SnapshotFilterDto>("/api/local/snapshot", Json);
            var products = snapshot?.Products;
            if (products is not null)
            {
                // Ingredients and nameless products are excluded. OrderByDescending on the bool
                // puts active products first, and within each group the names are sorted by the
                // current culture.
                var items = products
                    .Where(p => !p.IsIngredient && !string.IsNullOrWhiteSpace(p.Name))
                    .OrderByDescending(p => p.IsActive)
                    .ThenBy(p => p.Name, StringComparer.CurrentCulture)
                    .Select(p => new FilterIdOption(p.Id, p.Name))
                    .ToList();
                var withAll = new List<FilterIdOption> { new(null, "Tüm Ürünler") };
                withAll.AddRange(items);
                // Swapping ItemsSource and resetting the index to 0 discards any product the user
                // had already picked.
                RangeProductFilter.ItemsSource = withAll;
                RangeProductFilter.SelectedIndex = 0;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
        }
    }

    /// <summary>
    /// A null response returns and keeps the current list. A request failure instead resets the
    /// list to the lone "all" entry.
    /// </summary>
    private async Task LoadStaffOptionsAsync()
    {
        try
        {
            var staff = await _http.GetFromJsonAsync<List<StaffFilterDto>>("/api/local/reports/staff", Json);
            if (staff is null) return;

            var withAll = new List<FilterIdOption> { new(null, "Tüm Personel") };
            withAll.AddRange(staff.Select(person => new FilterIdOption(person.Id, person.Name)));
            RangeStaffFilter.ItemsSource = withAll;
            RangeStaffFilter.SelectedIndex = 0;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
            RangeStaffFilter.ItemsSource = new List<FilterIdOption> { new(null, "Tüm Personel") };
            RangeStaffFilter.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Recomputed on every read from the IsSelected flags, in the order of the zone options. The
    /// counter entry is never part of it.
    /// </summary>
    private IReadOnlyList<string> SelectedRangeZones =>
        _zoneOptions.Where(o => o.IsSelected).Select(o => o.Name).ToList();

    /// <summary>
    /// The counter only counts while its panel is visible. A checked box inside a hidden panel
    /// yields false.
    /// </summary>
    private bool SelectedCounter =>
        RangeCounterPanel.Visibility == Visibility.Visible && RangeCounterOption.IsChecked == true;

    private void SetZoneOptions(IEnumerable<string> sectionNames)
    {
        _zoneOptions = sectionNames.Select(name => new ZoneOptionVm(name)).ToList();
        RangeZoneOptions.ItemsSource = _zoneOptions;
        RangeZoneEmpty.Visibility = _zoneOptions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateRangeZoneLabel();
    }

    /// <summary>
    /// The counter's display name is appended only for the label and tooltip. The query carries it
    /// separately as counter=true. The clear button is enabled whenever a zone or the counter is
    /// selected.
    /// </summary>
    private void UpdateRangeZoneLabel()
    {
        var labelZones = SelectedCounter
            ? SelectedRangeZones.Append("Hızlı Satış (Tezgâh)").ToArray()
            : SelectedRangeZones.ToArray();
        RangeZoneLabel.Text = ReportZoneSelection.Label(labelZones);
        RangeZoneButton.ToolTip = labelZones.Length > 0
            ? string.Join(", ", labelZones)
            : "Birden fazla bölüm seçebilirsiniz";
        RangeZoneClear.IsEnabled = labelZones.Length > 0;
    }

    private void OnRangeZoneMenu(object sender, RoutedEventArgs e)
    {
        // A popup that closed less than 250 ms ago is taken to have closed because of this same
        // click. Ignoring the click keeps the button from instantly reopening the popup.
        if (DateTime.UtcNow - _rangeZonePopupClosedAt < TimeSpan.FromMilliseconds(250))
        {
            return;
        }

        RangeZonePopup.IsOpen = true;
    }

    /// <summary>
    /// The timestamp is UTC so that the 250 ms comparison is unaffected by local clock shifts.
    /// </summary>
    private void OnRangeZonePopupClosed(object? sender, EventArgs e) => _rangeZonePopupClosedAt = DateTime.UtcNow;

    private void OnRangeZoneToggled(object sender, RoutedEventArgs e)
    {
        UpdateRangeZoneLabel();
        // A toggle can hide the selected table, so the table list is rebuilt after every change.
        RebuildTableFilterOptions();
    }

    private void OnRangeZoneClear(object sender, RoutedEventArgs e)
    {
        ClearRangeZoneSelection();
        RebuildTableFilterOptions();
    }

    /// <summary>
    /// The counter is unchecked first so that the label refresh inside SetZoneOptions already sees
    /// it off. The zone options are then rebuilt from their current names.
    /// </summary>
    private void ClearRangeZoneSelection()
    {
        RangeCounterOption.IsChecked = false;
        SetZoneOptions(_zoneOptions.Select(o => o.Name).ToList());
    }

    /// <summary>
    /// The selected table is kept when it is still in the filtered list. If table 12 was picked and
    /// the user ticks a zone without it, FindIndex returns -1 and the selection falls back to index
    /// 0, "all".
    /// </summary>
    private void RebuildTableFilterOptions()
    {
        var zones = SelectedRangeZones;
        var previous = (RangeTableFilter.SelectedItem as FilterIdOption)?.Id;
        var visible = _catalogTables.Where(t => ReportZoneSelection.Includes(zones, t.Section)).ToList();
        var withAll = new List<FilterIdOption> { new(null, "Tüm Masalar") };
        withAll.AddRange(visible.Select(t => new FilterIdOption(t.Id, t.Name)));

        RangeTableFilter.ItemsSource = withAll;
        var index = previous is null
            ? 0
            : withAll.FindIndex(o => o.Id == previous);
        RangeTableFilter.SelectedIndex = index >= 0 ? index : 0;
    }

    private async void OnLoadRange(object sender, RoutedEventArgs e) => await LoadRangeAsync();

    /// <summary>
    /// Clears both time-of-day boxes, then loads the most recent closed sessions.
    /// </summary>
    private async void OnQuickRecent(object sender, RoutedEventArgs e)
    {
        RangeStartTime.Text = "";
        RangeEndTime.Text = "";
        await LoadRecentSessionsAsync();
    }

    /// <summary>
    /// A null Value becomes an empty list, so the renderer always gets a list together with any
    /// error text.
    /// </summary>
    private async Task LoadRecentQuickSalesAsync()
    {
        var result = await GetAsync<List<QuickSaleDto>>(
            $"/api/local/reports/recent-quick-sales?limit={RecentClosedPermission.Limit}",
            "Bu raporu görüntüleme yetkiniz yok.");
        _rangeQuickSales = result.Value ?? new List<QuickSaleDto>();
        RenderRangeQuickSales(result.Error);
    }

    /// <summary>
    /// Loads the last RecentClosedPermission.Limit closed sessions. Unless RecentClosedOnly is set,
    /// it also moves the date pickers to the business days those sessions span and loads totals,
    /// products and quick sales for that span.
    /// </summary>
    private async Task LoadRecentSessionsAsync()
    {
        _rangeRequested = true;
        RangeAwaitingPrompt.Visibility = Visibility.Collapsed;
        RangeError.Text = "";
        // Export stays disabled until the end of the method. Every early return leaves it off.
        RangeCsvBtn.IsEnabled = false;
        _rangeEndIsOpen = false;

        var result = await GetAsync<List<SessionDto>>(
            $"/api/local/reports/recent-closed?limit={RecentClosedPermission.Limit}",
            "Bu raporu görüntüleme yetkiniz yok.");
        var sessions = result.Value;
        // On failure the previous _rangeSessions stay untouched. In recent-only mode the recent
        // quick sales are still requested.
        if (sessions is null)
        {
            RangeError.Text = result.Error ?? "Son hesaplar alınamadı.";
            if (RecentClosedOnly)
            {
                await LoadRecentQuickSalesAsync();
            }

            return;
        }

        _rangeSessions = sessions;
        // Recent-only mode skips all range requests, leaves the pickers unchanged and keeps CSV
        // export disabled.
        if (RecentClosedOnly)
        {
            await LoadRecentQuickSalesAsync();
            RenderRangeSessions();
            return;
        }

        if (sessions.Count > 0)
        {
            // Dates are taken as business days so a bill closed after midnight UTC still falls on
            // the business day shown in the pickers.
            var from = BusinessDay.Of(sessions.Min(r => r.EndedAt), _businessDayStartHour, _businessZone);
            var to = BusinessDay.Of(sessions.Max(r => r.EndedAt), _businessDayStartHour, _businessZone);
            RangeStart.SelectedDate = from;
            RangeEnd.SelectedDate = to;
            _rangeStart = from;
            _rangeEnd = to;

            // Only the date span is sent. The zone, table, product, staff and kind filters are not
            // applied to these follow-up requests.
            var query = $"start={_rangeStart:yyyy-MM-dd}&end={_rangeEnd:yyyy-MM-dd}";
            // Each follow-up request fails on its own. Missing totals clear the totals and payment
            // panels, and missing products or quick sales become empty lists with their error
            // passed to the renderer.
            var totalsResult = await GetAsync<RangeDto>("/api/local/reports/range?" + query, "Bu raporu görüntüleme yetkiniz yok.");
            var totals = totalsResult.Value;
            if (totals is not null)
            {
                ShowRangeTotals(totals.Totals);
                RenderRangeMethods(totals.PaymentDistribution);
            }
            else
            {
                ShowRangeTotals(null);
                RenderRangeMethods(null);
            }

            var productsResult = await GetAsync<List<ProductReportDto>>(
                "/api/local/reports/products?" + query,
                "Bu raporu görüntüleme yetkiniz yok.");
            _rangeProducts = productsResult.Value ?? new List<ProductReportDto>();
            RenderRangeProducts(productsResult.Error, false);

            var quickResult = await GetAsync<List<QuickSaleDto>>(
                $"/api/local/reports/quick-sales?{query}",
                "Hızlı satışları görüntüleme yetkiniz yok.");
            _rangeQuickSales = quickResult.Value ?? new List<QuickSaleDto>();
            RenderRangeQuickSales(quickResult.Error);
        }
        else
        {
            // With no sessions, every panel is cleared without any request, and the pickers keep
            // their dates.
            ShowRangeTotals(null);
            RenderRangeMethods(null);
            _rangeProducts = new List<ProductReportDto>();
            RenderRangeProducts(null, false);
            _rangeQuickSales = new List<QuickSaleDto>();
            RenderRangeQuickSales(null);
        }

        UpdateQuickSalesVisibility();
        RenderRangeSessions();
        RangeCsvBtn.IsEnabled = CanExportRange();
    }

    /// <summary>
    /// Any failure, or a response without TimeZone, keeps the current _businessDayStartHour and
    /// _businessZone.
    /// </summary>
    private async Task LoadBusinessDayAsync()
    {
        try
        {
            var diag = await _http.GetFromJsonAsync<DiagDto>("/api/local/diag", Json);
            var zone = diag?.TimeZone;
            if (zone is null)
            {
                return;
            }

            // Out-of-range hours are clamped, so 26 becomes 23 and -1 becomes 0.
            _businessDayStartHour = Math.Clamp(zone.BusinessDayStartHour, 0, 23);
            if (!string.IsNullOrWhiteSpace(zone.Tenant))
            {
                try
                {
                    // Tenant is looked up as a system time-zone id. An unknown or invalid id
                    // leaves the previous zone in place.
                    _businessZone = TimeZoneInfo.FindSystemTimeZoneById(zone.Tenant.Trim());
                }
                catch (TimeZoneNotFoundException)
                {
                }
                catch (InvalidTimeZoneException)
                {
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
        }
    }

    private DateTime BusinessToday() => BusinessDay.Of(DateTimeOffset.Now, _businessDayStartHour, _businessZone);

    /// <summary>
    /// Returns the wall-clock time in the business zone as a DateTime without the offset.
    /// </summary>
    private DateTime ToBusinessTime(DateTimeOffset moment) => TimeZoneInfo.ConvertTime(moment, _businessZone).DateTime;

    /// <summary>
    /// Weeks start on Monday. Sunday (DayOfWeek 0) steps back (0+6)%7 = 6 days, Wednesday (3) steps
    /// back 2, and Monday steps back 0.
    /// </summary>
    private static DateTime StartOfWeek(DateTime day) => day.AddDays(-(((int)day.DayOfWeek + 6) % 7));

    /// <summary>
    /// The button's Tag picks the preset. "month" spans the 1st of the current month through today,
    /// and any unknown tag falls back to today only. Both clock boxes are cleared, so presets cover
    /// whole days.
    /// </summary>
    private async void OnQuickRange(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement f || f.Tag is not string mode) return;
        RangeStartTime.Text = "";
        RangeEndTime.Text = "";
        var today = BusinessToday();
        var (start, end) = mode switch
        {
            "yesterday" => (today.AddDays(-1), today.AddDays(-1)),
            "week" => (StartOfWeek(today), today),
            "month" => (new DateTime(today.Year, today.Month, 1), today),
            "lastmonth" => LastMonthRange(today),
            _ => (today, today),
        };
        RangeStart.SelectedDate = start; RangeEnd.SelectedDate = end;
        await LoadRangeAsync();
    }

    /// <summary>
    /// Only digits may be typed. Space is blocked in PreviewKeyDown because a WPF TextBox does not
    /// raise PreviewTextInput for it.
    /// </summary>
    private void OnRangeClockPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (e.Text.Any(ch => !char.IsDigit(ch)))
        {
            e.Handled = true;
        }
    }

    private void OnRangeClockPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Space)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// ClockInputMask.Format receives both the new and the previous text of this box. Writing
    /// box.Text raises TextChanged again, and _rangeClockMasking makes that nested call return at
    /// once. The finally block makes sure the flag is reset even if the assignment throws.
    /// </summary>
    private void OnRangeClockTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_rangeClockMasking || sender is not TextBox box)
        {
            return;
        }

        var raw = box.Text ?? "";
        _rangeClockPrevious.TryGetValue(box, out var before);
        var masked = ClockInputMask.Format(raw, before);
        if (!string.Equals(masked, raw, StringComparison.Ordinal))
        {
            _rangeClockMasking = true;
            try
            {
                box.Text = masked;
                // The caret moves to the end so the user keeps typing after the reformatted text.
                box.CaretIndex = masked.Length;
            }
            finally
            {
                _rangeClockMasking = false;
            }
        }

        // The previous text is stored per box, so the start and end boxes each keep their own
        // history.
        _rangeClockPrevious[box] = box.Text ?? "";
    }

    private void OnRangeClockLostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox box)
        {
            return;
        }

        // On leaving the box, a partial entry is completed by ClockInputMask.Complete, using the
        // same re-entry guard as the text-changed handler.
        var completed = ClockInputMask.Complete(box.Text);
        if (string.Equals(completed, box.Text, StringComparison.Ordinal))
        {
            _rangeClockPrevious[box] = box.Text ?? "";
            return;
        }

        _rangeClockMasking = true;
        try
        {
            box.Text = completed;
            box.CaretIndex = completed.Length;
        }
        finally
        {
            _rangeClockMasking = false;
        }

        _rangeClockPrevious[box] = completed;
    }

    /// <summary>
    /// Blank input means no bound and returns true with null. "9:05" returns true as "09:05", while
    /// "25:00" and "24:00" return false because TimeOnly hours end at 23.
    /// </summary>
    private static bool TryParseClockInput(string? raw, out string? normalized)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            normalized = null;
            return true;
        }

        if (TimeOnly.TryParseExact(
                raw.Trim(),
                ["HH:mm", "H:mm"],
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var time))
        {
            normalized = time.ToString("HH:mm", CultureInfo.InvariantCulture);
            return true;
        }

        normalized = null;
        return false;
    }

    /// <summary>İlk/son gün ve rapor çubuğu filtreleri.</summary>
    private static string BuildRangeQuery(
        DateTime start,
        DateTime? end,
        string? startTime,
        string? endTime,
        IReadOnlyList<string> zones,
        long? tableId,
        long? productId,
        string? kind,
        bool counter,
        long? staffId = null)
    {
        // The parameters follow a fixed order: start, the optional end, times, one zone= per zone,
        // counter, ids, kind. With zones Teras and Bahçe, counter on, tableId 7 and kind "free",
        // the tail reads &zone=Teras&zone=Bah%C3%A7e&counter=true&tableId=7&kind=free.
        var parts = new List<string> { $"start={start:yyyy-MM-dd}" };
        if (end.HasValue) parts.Add($"end={end.Value:yyyy-MM-dd}");
        if (!string.IsNullOrEmpty(startTime)) parts.Add("startTime=" + Uri.EscapeDataString(startTime));
        if (!string.IsNullOrEmpty(endTime)) parts.Add("endTime=" + Uri.EscapeDataString(endTime));

        parts.AddRange(zones.Select(zone => "zone=" + Uri.EscapeDataString(zone)));
        if (counter) parts.Add("counter=true");
        // Ids are formatted with the invariant culture so that the number digits do not depend on
        // the user's locale.
        if (tableId is not null) parts.Add("tableId=" + tableId.Value.ToString(CultureInfo.InvariantCulture));
        if (productId is not null) parts.Add("productId=" + productId.Value.ToString(CultureInfo.InvariantCulture));
        if (staffId is not null) parts.Add("staffId=" + staffId.Value.ToString(CultureInfo.InvariantCulture));
        // A blank kind or "all" in any casing means no kind filter, so the parameter is omitted.
        if (!string.IsNullOrWhiteSpace(kind) && !string.Equals(kind, "all", StringComparison.OrdinalIgnoreCase))
        {
            parts.Add("kind=" + Uri.EscapeDataString(kind));
        }

        return string.Join("&", parts);
    }
}
