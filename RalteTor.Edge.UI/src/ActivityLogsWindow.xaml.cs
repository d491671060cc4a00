/*
 * Shows a filtered list of activity log rows fetched from a local HTTP API. The constructor binds
 * the list to an observable collection and sets the date range to the last seven days. On load the
 * window attaches the station token header and calls LoadAsync; the refresh button and Enter in
 * the search box call it too. LoadAsync builds a query from the date pickers, action combo box and
 * search text, replaces the rows, and updates the empty-state and summary texts. ActivityLogItem
 * turns each DTO into display strings, and the HTTP client is disposed when the window closes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

public partial class ActivityLogsWindow : FluentWindow
{
    private const string LocalApi = "http://127.0.0.1:9477";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    public string StationToken { get; init; } = string.Empty;
    /// <summary>
    /// One client per window with an 8 second timeout; a slower request throws and ends in
    /// LoadAsync's catch.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(LocalApi),
        Timeout = TimeSpan.FromSeconds(8)
    };
    /// <summary>
    /// Clearing and adding to this collection is what updates the bound list, so LoadAsync never
    /// replaces ItemsSource.
    /// </summary>
    private readonly ObservableCollection<ActivityLogItem> _items = [];

    public ActivityLogsWindow()
    {
        InitializeComponent();
        ActivityList.ItemsSource = _items;
        FromDate.SelectedDate = DateTime.Today.AddDays(-7);
        ToDate.SelectedDate = DateTime.Today;
        Loaded += OnLoaded;
        Closed += OnWindowClosed;
    }

    /// <summary>
    /// The token is read here rather than in the constructor because init setters run after the
    /// constructor body. Remove before Add keeps a single header value if this handler runs more
    /// than once. With a blank token no header is sent.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            _http.DefaultRequestHeaders.Remove("X-Edge-Auth");
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }
        await LoadAsync();
    }

    private void OnWindowClosed(object? sender, EventArgs e) => _http.Dispose();

    private async void OnRefresh(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            await LoadAsync();
    }

    /// <summary>
    /// The request completes before _items.Clear(), so a failed request leaves the previous rows on
    /// screen and only changes the summary text.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            var parameters = new List<string>();
            // The start bound is midnight of the chosen day with the local offset, in round-trip
            // "O" format, escaped because the offset contains '+' and ':'.
            if (FromDate.SelectedDate is { } from)
                parameters.Add("from=" + Uri.EscapeDataString(ToOffset(from).ToString("O")));
            // The end bound is the last tick of the chosen day, so picking 15 March sends 15 March
            // 23:59:59.9999999 and includes the whole day.
            if (ToDate.SelectedDate is { } to)
                parameters.Add("to=" + Uri.EscapeDataString(ToOffset(to.Date.AddDays(1).AddTicks(-1)).ToString("O")));
            // Only an item whose Tag is a non-empty string adds a filter, so an item with an empty
            // Tag means no action filter.
            if (ActionFilter.SelectedItem is System.Windows.Controls.ComboBoxItem action
                && action.Tag is string actionValue
                && actionValue.Length > 0)
                parameters.Add("action=" + Uri.EscapeDataString(actionValue));
            if (!string.IsNullOrWhiteSpace(SearchBox.Text))
                parameters.Add("search=" + Uri.EscapeDataString(SearchBox.Text.Trim()));

            // For example, a search of "abc" with both dates cleared and no action gives
            // "/api/local/activity-logs?search=abc".
            var path = "/api/local/activity-logs" + (parameters.Count == 0 ? string.Empty : "?" + string.Join('&', parameters));
            var response = await _http.GetFromJsonAsync<ActivityLogEnvelope>(path, Json);
            _items.Clear();
            foreach (var row in response?.Items ?? Array.Empty<ActivityLogDto>())
                _items.Add(ActivityLogItem.From(row));
            EmptyState.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ResultSummary.Text = response?.Truncated == true
                ? $"İlk {_items.Count:N0} kayıt gösteriliyor"
                : $"{_items.Count:N0} kayıt";
        }
        catch
        {
            ResultSummary.Text = "Kayıtlar yüklenemedi.";
        }
    }

    /// <summary>
    /// Uses the local zone's offset at that moment, so a range crossing a daylight-saving change
    /// gets a different offset on each bound.
    /// </summary>
    private static DateTimeOffset ToOffset(DateTime value) =>
        new(value, TimeZoneInfo.Local.GetUtcOffset(value));
}

internal sealed record ActivityLogItem(
    string CreatedAtText,
    string UserName,
    string ActionLabel,
    string Description,
    string AmountText,
    string ViaLabel)
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Empty user names, missing amounts and unknown Via values get fallback labels. The date uses
    /// the tr-TR culture, but the amount uses the current culture, because interpolation formats
    /// with it.
    /// </summary>
    public static ActivityLogItem From(ActivityLogDto row)
    {
        var createdAt = row.CreatedAt.ToLocalTime();
        return new ActivityLogItem(
            createdAt.ToString("dd.MM.yyyy HH:mm", Tr),
            string.IsNullOrWhiteSpace(row.UserName) ? "Sistem" : row.UserName,
            ActivityActionLabels.For(row.Action),
            row.Description,
            row.Amount is { } amount ? $"₺{amount:N2}" : "—",
            row.Via switch
            {
                "password" => "Yönetici",
                "permission" => "Yetki",
                _ => "—"
            });
    }
}
