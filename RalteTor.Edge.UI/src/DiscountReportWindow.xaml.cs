/*
 * Fetches a discount report for a chosen date range from the local service on the loopback address
 * and lists its customer groups in a grid. The HttpClient and the cancellation source live as long
 * as the window, and closing it cancels any request in flight and disposes the client. A
 * successful load replaces the cached customer list. The search box only re-filters that cache and
 * recomputes the totals, without sending a new request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

public partial class DiscountReportWindow
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri("http://127.0.0.1:9477"),
        Timeout = TimeSpan.FromSeconds(20)
    };
    private readonly CancellationTokenSource _lifetime = new();
    private IReadOnlyList<DiscountReportCustomer> _customers = [];

    public DiscountReportWindow()
    {
        InitializeComponent();
        Language = System.Windows.Markup.XmlLanguage.GetLanguage("tr-TR");
        // The default range runs from the first day of the current month to today.
        StartDate.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        EndDate.SelectedDate = DateTime.Today;
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    public string? StationToken { get; init; }

    /// <summary>
    /// The auth header is added only on load, so StationToken has to be set in the initializer
    /// before the window is shown.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(StationToken))
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        await LoadAsync();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _lifetime.Cancel();
        _http.Dispose();
    }

    private async void OnRefresh(object sender, RoutedEventArgs e) => await LoadAsync();

    private void OnCustomerSearch(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // TextChanged can fire while the layout is still loading, before the grid is connected.
        if (CustomerRows is not null) ShowCustomers();
    }

    private async Task LoadAsync()
    {
        // A missing date or an end before the start stops here; equal dates are accepted and cover
        // a single day.
        if (StartDate.SelectedDate is not { } start || EndDate.SelectedDate is not { } end || end < start)
        {
            StatusText.Text = "Geçerli bir başlangıç ve bitiş tarihi seçin.";
            return;
        }
        // Disabling the filters keeps a second load from starting while one is pending; finally
        // turns them back on.
        Filters.IsEnabled = false;
        StatusText.Text = "Rapor yükleniyor…";
        try
        {
            var path = "/api/local/reports/discounts?" +
                       $"start={start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}" +
                       $"&end={end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}";
            var report = await _http.GetFromJsonAsync<DiscountReport>(path, _lifetime.Token);
            _customers = report?.Customers ?? [];
            ShowCustomers();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // The window was closed; no disposed control is touched.
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException)
        {
            // A 20-second timeout raises OperationCanceledException without the lifetime token
            // being cancelled, so it lands here and clears the grid like a network or JSON
            // failure.
            _customers = [];
            CustomerRows.ItemsSource = null;
            TotalsText.Text = "Rapor alınamadı";
            StatusText.Text = "Yerel bağlantıyı kontrol edip Raporu getir düğmesiyle yeniden deneyin.";
        }
        finally
        {
            Filters.IsEnabled = true;
        }
    }

    private void ShowCustomers()
    {
        var search = CustomerSearch.Text.Trim();
        // Matching is a case-insensitive substring search under Turkish rules for dotted and
        // dotless i. An empty search keeps every row, because IndexOf of an empty string returns
        // 0.
        var visible = _customers
            .Where(row => Turkish.CompareInfo.IndexOf(row.CustomerName, search, CompareOptions.IgnoreCase) >= 0)
            .ToList();
        CustomerRows.ItemsSource = visible;
        // Sums cover only the visible rows, so a search narrows the totals too.
        TotalsText.Text = $"Sadakat {Money(visible.Sum(row => row.Totals.Loyalty))}   ·   Kampanya {Money(visible.Sum(row => row.Totals.Campaign))}   ·   Tüm indirimler {Money(visible.Sum(row => row.Totals.Total))}";
        StatusText.Text = visible.Count == 0
            ? "Bu seçimde indirimli hesap bulunamadı."
            : $"{visible.Count} müşteri grubu · {visible.Sum(row => row.Totals.Accounts)} indirimli hesap · Tutarlar seçili müşterilerin toplamıdır.";
    }

    /// <summary>
    /// Turkish formatting uses dots for thousands and a comma for decimals, so 1234.5 becomes
    /// "1.234,50 ₺".
    /// </summary>
    private static string Money(decimal amount) => amount.ToString("N2", Turkish) + " ₺";
}
