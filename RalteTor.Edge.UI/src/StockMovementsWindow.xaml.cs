/*
 * Shows stock movements read from a local HTTP API, filtered by product, movement type and date
 * range. When the window loads, it applies StationToken as an auth header, loads the product
 * filter and then the movements. The refresh button reloads only the movements, using whatever
 * filters are currently selected. Errors are caught and shown in the summary text rather than
 * thrown. The HttpClient belongs to the window and is disposed when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

public partial class StockMovementsWindow : FluentWindow
{
    private const string LocalApi = "http://127.0.0.1:9477";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http = new()
    {
        BaseAddress = new Uri(LocalApi),
        Timeout = TimeSpan.FromSeconds(8),
    };
    /// <summary>
    /// Bound to MovementList and refilled wholesale on every load.
    /// </summary>
    private readonly ObservableCollection<StockMovementItem> items = new();

    public string? StationToken { get; init; }

    public StockMovementsWindow()
    {
        InitializeComponent();
        WindowSizingHelper.FitToWorkArea(this);
        MovementList.ItemsSource = items;
        // The default range covers the last 30 days, including today.
        MovementFromDate.SelectedDate = DateTime.Today.AddDays(-30);
        MovementToDate.SelectedDate = DateTime.Today;
        Loaded += OnLoaded;
        Closed += OnWindowClosed;
    }

    private async void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            // Remove first, because Add appends another value instead of replacing the existing
            // one. A blank token sends no header.
            http.DefaultRequestHeaders.Remove("X-Edge-Auth");
            http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }

        // Products load first so the filter's "all products" entry is selected before the movement
        // query reads it.
        await LoadProductsAsync();
        await LoadMovementsAsync();
    }

    private void OnWindowClosed(object? sender, EventArgs e) => http.Dispose();

    private async void OnRefresh(object sender, System.Windows.RoutedEventArgs e)
        => await LoadMovementsAsync();

    private async System.Threading.Tasks.Task LoadProductsAsync()
    {
        try
        {
            var products = await http.GetFromJsonAsync<List<StockMovementProduct>>("/api/local/stock", Json)
                ?? new List<StockMovementProduct>();
            // Sorted by name, case-insensitive in the current culture, with an "all products"
            // entry placed at index 0.
            MovementProductFilter.ItemsSource = products.OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
                .Prepend(new StockMovementProduct(null, "Tüm ürünler")).ToList();
            MovementProductFilter.SelectedIndex = 0;
        }
        catch { ResultSummary.Text = "Ürün filtresi yüklenemedi."; }
    }

    private async System.Threading.Tasks.Task LoadMovementsAsync()
    {
        try
        {
            // Every request sends limit=200; each filter below adds a parameter only when it is
            // set.
            var query = new List<string> { "limit=200" };
            // Matches only a non-null ProductId, so the "all products" entry adds no filter.
            if (MovementProductFilter.SelectedItem is StockMovementProduct { ProductId: { } productId })
                query.Add($"productId={productId}");
            // An empty Tag on the type item means no type filter.
            if (MovementTypeFilter.SelectedItem is System.Windows.Controls.ComboBoxItem typeItem
                && typeItem.Tag is string type && type.Length > 0)
                query.Add($"type={Uri.EscapeDataString(type)}");
            if (MovementFromDate.SelectedDate is { } from)
                query.Add($"from={Uri.EscapeDataString(ToOffset(from.Date).ToString("O"))}");
            if (MovementToDate.SelectedDate is { } to)
                query.Add($"to={Uri.EscapeDataString(ToOffset(to.Date.AddDays(1).AddTicks(-1)).ToString("O"))}");

            var rows = await http.GetFromJsonAsync<List<StockMovementDto>>(
                "/api/local/stock/movements?" + string.Join('&', query), Json) ?? new List<StockMovementDto>();
            items.Clear();
            foreach (var row in rows) items.Add(StockMovementItem.From(row));
            ResultSummary.Text = $"{items.Count:N0} hareket";
            EmptyState.Visibility = items.Count == 0
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }
        catch { ResultSummary.Text = "Stok hareketleri yüklenemedi."; }
    }

    /// <summary>
    /// Uses the local zone's offset at that date, so dates on either side of a DST change get
    /// different offsets.
    /// </summary>
    private static DateTimeOffset ToOffset(DateTime value) =>
        new(value, TimeZoneInfo.Local.GetUtcOffset(value));
}

/// <summary>
/// A null ProductId marks the "all products" filter entry.
/// </summary>
internal sealed record StockMovementProduct(long? ProductId, string Name);
/// <summary>
/// One movement row as returned by the API, turned into a list item by StockMovementItem.From.
/// </summary>
internal sealed record StockMovementDto(long Id, long ProductId, string ProductName, decimal Delta,
    decimal StockBefore, decimal StockAfter, decimal? UnitCost, string Reason, string Type, DateTimeOffset CreatedAt);
