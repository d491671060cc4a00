using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

/// <summary>
/// Picks a customer from Core's list (/api/local/customers, searched by ?q=). Confirming with
/// "Müşterisiz" returns true with no customer, which clears the caller's choice.
/// </summary>
public partial class CustomerPickDialog : FluentWindow
{
    private const string LocalApi = "http://127.0.0.1:9477";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = new() { BaseAddress = new Uri(LocalApi), Timeout = TimeSpan.FromSeconds(8) };
    private readonly DispatcherTimer _searchDebounce = new() { Interval = TimeSpan.FromMilliseconds(300) };

    public CustomerPickDialog()
    {
        InitializeComponent();
        _searchDebounce.Tick += async (_, _) => { _searchDebounce.Stop(); await LoadAsync(); };
        Closed += (_, _) => { _searchDebounce.Stop(); _http.Dispose(); };
    }

    public string? StationToken { get; init; }
    public long? SelectedCustomerId { get; private set; }
    public string? SelectedCustomerName { get; private set; }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(StationToken)) _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        SearchBox.Focus();
        await LoadAsync();
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private async Task LoadAsync()
    {
        var query = SearchBox.Text?.Trim() ?? "";
        try
        {
            var rows = await _http.GetFromJsonAsync<List<CustomerRowVm>>(
                "/api/local/customers" + (query.Length == 0 ? "" : "?q=" + Uri.EscapeDataString(query)), Json) ?? [];
            CustomerList.ItemsSource = rows;
            StatusText.Text = rows.Count == 0 ? "Eşleşen müşteri bulunamadı." : "";
        }
        catch (Exception ex)
        {
            UiLog.Error("CustomerPickDialog.Load", ex);
            StatusText.Text = "Müşteriler okunamadı: " + LocalApiFailureText.For(ex);
        }
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) =>
        PickButton.IsEnabled = CustomerList.SelectedItem is CustomerRowVm;

    private void OnPick(object sender, RoutedEventArgs e)
    {
        if (CustomerList.SelectedItem is not CustomerRowVm row) return;
        SelectedCustomerId = row.Id;
        SelectedCustomerName = row.Name;
        DialogResult = true;
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        SelectedCustomerId = null;
        SelectedCustomerName = null;
        DialogResult = true;
    }
}
