/*
 * Loads one day's billed revenue from a loopback HTTP endpoint and combines it with eight typed
 * amounts through CashCalculator to show the expected cash and its gap from the counted cash.
 * OnLoaded adds the auth header once and starts the first load. Picking a date clears the entries
 * and reloads, and any edit recalculates. The flags _ready, _loading, _settingDate and _closed
 * keep the event handlers from overlapping. OnClosed cancels any pending request and disposes the
 * client.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>Read-only cash reconciliation tool. It never posts an expense.</summary>
public partial class CashCalculatorWindow
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// BilledRevenue is nullable, so a response without it leaves _sales null instead of zero.
    /// </summary>
    private sealed record SalesSummary(string Date, decimal? BilledRevenue);

    /// <summary>
    /// A request that stalls past 15 seconds throws and ends in the load error path.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = new Uri("http://127.0.0.1:9477"), Timeout = TimeSpan.FromSeconds(15) };
    private readonly CancellationTokenSource _lifetime = new();
    public string StationToken { get; init; } = "";
    /// <summary>
    /// Stays null until a load succeeds, and Recalculate shows only a waiting message while it is
    /// null.
    /// </summary>
    private decimal? _sales;
    private bool _ready;
    private bool _loading;
    private bool _closed;
    /// <summary>
    /// Set while LoadSalesAsync fills in the default date, so OnDateChanged does not clear the
    /// entries in reaction to it.
    /// </summary>
    private bool _settingDate;
    private string? _loadError;

    public CashCalculatorWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, and this guard keeps the header from being added twice.
        if (_ready) return;
        if (!string.IsNullOrWhiteSpace(StationToken)) _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        _ready = true;
        await LoadSalesAsync();
    }

    /// <summary>
    /// _closed is set before the client is disposed, so a load still awaiting returns early instead
    /// of touching disposed objects or controls.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e) { _closed = true; _lifetime.Cancel(); _http.Dispose(); _lifetime.Dispose(); }
    private async void OnRefresh(object sender, RoutedEventArgs e) => await LoadSalesAsync();

    private async void OnDateChanged(object sender, SelectionChangedEventArgs e)
    {
        // A date picked during a load is ignored rather than queued, and the entries stay as they
        // are.
        if (!_ready || _settingDate || _loading) return;
        ClearEntries();
        await LoadSalesAsync();
    }

    private void OnAmountChanged(object sender, TextChangedEventArgs e) { if (_ready) Recalculate(); }
    private void OnClear(object sender, RoutedEventArgs e) => ClearEntries();

    private void ClearEntries()
    {
        foreach (var (box, _) in Entries()) box.Clear();
        Recalculate();
    }

    /// <summary>
    /// The order is positional, because Recalculate passes indexes 0 to 7 to CashCalculatorInput in
    /// this order and index 7 is the counted cash.
    /// </summary>
    private (TextBox Box, string Label)[] Entries() =>
    [
        (OpeningCash, "Gün başlangıcı nakit"),
        (DebtCollections, "Nakit borç tahsilatı"),
        (MaterialPurchases, "Nakit malzeme alımı"),
        (OtherExpenses, "Diğer nakit gider / çıkış"),
        (CreditSales, "Bugünkü işten veresiye"),
        (CardSales, "Bugünkü işten kart"),
        (OtherNonCashSales, "Diğer nakit dışı tutar"),
        (CountedCash, "Kasada sayılan nakit")
    ];

    private void Recalculate()
    {
        // The display is reset on each pass, so no stale result survives an entry that has become
        // invalid.
        ExpectedCashText.Text = "—"; DifferenceText.SetResourceReference(TextBlock.ForegroundProperty, "Ink2");
        DifferenceText.Text = "Karşılaştırmak için kasadaki nakdi yazın.";
        ErrorText.Text = _loadError ?? "";
        var entries = Entries();
        var amounts = new decimal[entries.Length];
        for (var index = 0; index < entries.Length; index++)
        {
            // Only the first unparsable box is reported, and no total is shown until it is fixed.
            if (!CashCalculator.TryParseAmount(entries[index].Box.Text, out amounts[index]))
            {
                ErrorText.Text = $"{entries[index].Label}: 0 veya daha büyük bir tutar yazın (örnek: 1250,50; en fazla 2 ondalık).";
                DifferenceText.SetResourceReference(TextBlock.ForegroundProperty, "StExpired");
                DifferenceText.Text = "Geçersiz tutarı düzeltin.";
                return;
            }
        }
        if (_sales == null) { DifferenceText.SetResourceReference(TextBlock.ForegroundProperty, "Ink2"); DifferenceText.Text = "Günün işi yüklenince hesaplanır."; return; }
        try
        {
            // A blank counted-cash box is passed as null, so "not counted yet" is kept apart from
            // a count of zero.
            var result = CashCalculator.Calculate(new CashCalculatorInput(_sales.Value, amounts[0], amounts[1], amounts[2], amounts[3], amounts[4], amounts[5], amounts[6], string.IsNullOrWhiteSpace(CountedCash.Text) ? null : amounts[7]));
            ExpectedCashText.Text = Money(result.ExpectedCash);
            // A negative difference is shown as a shortage of its magnitude, so -150 displays as
            // "⚠ 150,00 ₺ eksik".
            if (result.Difference == null) { DifferenceText.SetResourceReference(TextBlock.ForegroundProperty, "Ink2"); DifferenceText.Text = "Karşılaştırmak için kasadaki nakdi yazın."; }
            else if (result.Difference.Value == 0) { DifferenceText.SetResourceReference(TextBlock.ForegroundProperty, "StBusy"); DifferenceText.Text = "✓ Kasa tutuyor · fark yok"; }
            else if (result.Difference.Value < 0) { DifferenceText.SetResourceReference(TextBlock.ForegroundProperty, "StExpired"); DifferenceText.Text = $"⚠ {Money(-result.Difference.Value)} eksik"; }
            else { DifferenceText.SetResourceReference(TextBlock.ForegroundProperty, "StWarn"); DifferenceText.Text = $"+ {Money(result.Difference.Value)} fazla"; }
        }
        catch (OverflowException) { ErrorText.Text = "Girilen tutarlar hesaplanamayacak kadar büyük. Tutarları kontrol edin."; }
    }

    /// <summary>
    /// Turkish N2 formatting turns 1250.5 into "1.250,50 ₺".
    /// </summary>
    private static string Money(decimal amount) => amount.ToString("N2", Turkish) + " ₺";

    /// <summary>
    /// Reads the chosen day's billed revenue from Core's day report (today when no date is
    /// picked). A failed read leaves no sales figure and shows why.
    /// </summary>
    private async Task LoadSalesAsync()
    {
        // This check blocks reentry, so a refresh click during a load does nothing.
        if (_closed || _loading) return;
        _loading = true;
        RefreshButton.IsEnabled = false;
        var day = CalculationDate.SelectedDate ?? DateTime.Today;
        try
        {
            if (CalculationDate.SelectedDate == null)
            {
                _settingDate = true;
                CalculationDate.SelectedDate = day;
                _settingDate = false;
            }
            // The date is formatted with the invariant culture so that Turkish settings cannot
            // change the query, and closing the window cancels the request through _lifetime.
            var summary = await _http.GetFromJsonAsync<SalesSummary>(
                $"/api/local/reports/summary?date={day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}", _lifetime.Token);
            _sales = summary?.BilledRevenue;
            // A null body or a null revenue gets its own message, apart from the connection
            // failure caught below.
            _loadError = _sales == null ? "Günün satış tutarı alınamadı." : null;
        }
        catch (Exception ex)
        {
            // After the window closes, the cancellation exception is dropped without logging,
            // while finally still clears _loading.
            if (_closed) return;
            UiLog.Error("CashCalculatorWindow.LoadSales", ex);
            _sales = null;
            _loadError = "Günün satış tutarı alınamadı — Core çalışıyor mu?";
        }
        finally
        {
            _loading = false;
            if (!_closed) RefreshButton.IsEnabled = true;
        }
        // The window may have closed during the await, so no controls are touched after that.
        if (_closed) return;
        SalesText.Text = _sales is { } sales ? Money(sales) : "—";
        LoadedAtText.Text = day.ToString("d MMMM yyyy", Turkish) + " · " + DateTime.Now.ToString("HH:mm", Turkish);
        Recalculate();
    }
}
