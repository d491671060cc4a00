/*
 * Detail-tab switching and timeline rendering. Tariff rates are cached for 60 seconds, and a
 * failed fetch keeps the old cache. Switching tabs updates the toggle states and body
 * visibilities. It then reloads the timeline, or loads history once per table. Timeline rendering
 * filters every stored record through the current filter into the bound list and updates the empty
 * text, the filter note and the chips. Clicking a chip saves the filter key to preferences and
 * renders again.
 */
using System.Net.Http.Json;
using System.Windows;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

public partial class MainWindow
{
    private async Task<TariffRateRow?> FetchTariffRateAsync(long tariffId)
    {
        // Tarife listesini API'den çek: cache *yoksa ya da 60 sn'den eskiyse* yenile;
        // istek düşerse eski cache kalır.
        if (_tariffRates is null || DateTime.UtcNow - _tariffRatesFetchedAt > TimeSpan.FromSeconds(60))
        {
            try
            {
                var fresh = await Http.GetFromJsonAsync<List<TariffRateRow>>("/api/local/tariffs", Json);
                // A null response is stored as an empty list, so the cache counts as loaded and is
                // not refetched for 60 seconds.
                _tariffRates = fresh ?? new List<TariffRateRow>();
                _tariffRatesFetchedAt = DateTime.UtcNow;
            }
            catch
            {
                /* eski cache (ya da null) kalır */
            }
        }
        // Returns null when the cache was never filled or no tariff has that id.
        return _tariffRates?.FirstOrDefault(t => t.Id == tariffId);
    }

    private void OnDetailTabChecked(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || sender is not FrameworkElement tb || tb.Tag is not string t) return;
        // Any unrecognised tag falls back to the orders tab.
        var tab = t switch
        {
            "timeline" => DetailTab.Timeline,
            "history" => DetailTab.History,
            "detail" => DetailTab.Detail,
            _ => DetailTab.Orders,
        };
        // Re-checking the current tab does nothing. Because ShowDetailTab sets _detailTab before
        // changing IsChecked, any Checked events it raises stop here.
        if (tab == _detailTab)
            return;
        ShowDetailTab(tab);
    }

    private async void ShowDetailTab(DetailTab tab)
    {
        _detailTab = tab;
        TabOrders.IsChecked = tab == DetailTab.Orders;
        TabTimeline.IsChecked = tab == DetailTab.Timeline;
        TabHistory.IsChecked = tab == DetailTab.History;
        TabDetail.IsChecked = tab == DetailTab.Detail;
        TabBodyDetail.Visibility = tab == DetailTab.Detail ? Visibility.Visible : Visibility.Collapsed;
        // The detail empty state depends only on whether any of the four detail blocks is visible,
        // whichever tab is chosen.
        DetailEmpty.Visibility = new UIElement[] { SelChangesPanel, PeriodsGroup, SelInfoPanel, DangerZone }
                .Any(b => b.Visibility == Visibility.Visible)
            ? Visibility.Collapsed
            : Visibility.Visible;
        TabBodyOrders.Visibility = tab == DetailTab.Orders ? Visibility.Visible : Visibility.Collapsed;
        TabBodyTimeline.Visibility = tab == DetailTab.Timeline ? Visibility.Visible : Visibility.Collapsed;
        TabBodyHistory.Visibility = tab == DetailTab.History ? Visibility.Visible : Visibility.Collapsed;

        if (_selectedTableId is not { } id) return;
        var it = _tables.FirstOrDefault(t => t.Id == id);
        if (it is null) return;

        // The timeline is reloaded on every visit, while history loads only when it was last
        // loaded for a different table.
        if (tab == DetailTab.Timeline)
            await LoadTimelineAsync(it);
        else if (tab == DetailTab.History && _historyLoadedFor != it.Id)
            await LoadHistoryAsync(it, false);
    }

    private void RenderTimeline()
    {
        _timeline.Clear();
        foreach (var row in _timelineAll.Where(row => RalteTor.Edge.Shared.TimelineFilters.Matches(_timelineFilter, row.Kind)))
            _timeline.Add(row);

        var hidden = _timelineAll.Count - _timeline.Count;
        // For example, with 12 records and none matching the filter, the second message reports
        // all 12 as hidden.
        TimelineEmpty.Text = _timelineAll.Count == 0
            ? "Bu hesapta kayıtlı işlem yok."
            : $"Bu süzgeçte gösterilecek işlem yok ({_timelineAll.Count} kayıt gizli).";
        TimelineEmpty.Visibility = _timeline.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Yalnız süzgeç gerçekten bir şeyi gizliyorsa uyar
        TimelineFilterNote.Text = hidden > 0 && _timeline.Count > 0
            ? $"{_timeline.Count} işlem gösteriliyor · {hidden} kayıt süzgeç dışında."
            : "";
        // The note is collapsed when its text is empty, that is when nothing is hidden or nothing
        // is shown.
        TimelineFilterNote.Visibility = TimelineFilterNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        RenderTimelineFilterChips();
    }

    private void RenderTimelineFilterChips()
    {
        TimelineFilterChips.ItemsSource = RalteTor.Edge.Shared.TimelineFilters.All
            .Select(filter => new TimelineFilterChipVm(filter, filter == _timelineFilter))
            .ToList();
    }

    private void OnTimelineFilterChip(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string key })
            return;

        // The raw key is saved to preferences while FromKey maps it to the active filter before
        // re-rendering.
        _timelineFilter = RalteTor.Edge.Shared.TimelineFilters.FromKey(key);
        UiPreferences.TimelineFilter = key;
        RenderTimeline();
    }
}
