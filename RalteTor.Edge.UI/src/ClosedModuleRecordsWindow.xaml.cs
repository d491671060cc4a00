/*
 * Loads the records still open in closed modules from the local service and renders them grouped
 * under their module label, with one button per allowed action. The window creates its own
 * HttpClient, sets the station auth header once on load, and disposes the client when the window
 * closes. Clicking a button builds a relative URL and body for that action, sometimes after a
 * modal dialog, then posts it. Whatever the outcome, the list is reloaded afterwards. The _busy
 * flag keeps more than one post from running at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

public partial class ClosedModuleRecordsWindow
{
    /// <summary>
    /// Relative paths given to GetFromJsonAsync and PostAsJsonAsync resolve against this loopback
    /// base address.
    /// </summary>
    private const string LocalApi = "http://127.0.0.1:9477";
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, so record fields bind
    /// whatever case the service sends.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);
    /// <summary>
    /// The 8-second timeout surfaces as TaskCanceledException, which both LoadAsync and RunAsync
    /// catch and report in the status text.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = new Uri(LocalApi), Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// This is true only while a post is in flight, and the finally block clears it even when the
    /// post fails.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// The value is init-only, so it must be set in the object initializer; OnLoaded reads it and
    /// copies it into the request header.
    /// </summary>
    public string? StationToken { get; init; }

    public ClosedModuleRecordsWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Closed += (_, _) => _http.Dispose();
    }

    private async void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            // Removing the header before adding it keeps one value even if Loaded runs more than
            // once.
            _http.DefaultRequestHeaders.Remove("X-Edge-Auth");
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }
        await LoadAsync();
    }

    private async void OnRefresh(object sender, System.Windows.RoutedEventArgs e) => await LoadAsync();
    private void OnClose(object sender, System.Windows.RoutedEventArgs e) => Close();

    private async Task LoadAsync()
    {
        List<ClosedModuleRecord>? records;
        // A JSON null body yields null here, and the code below renders that as an empty list.
        try { records = await _http.GetFromJsonAsync<List<ClosedModuleRecord>>("/api/local/closed-module-records", Json); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Only network errors, timeouts and malformed JSON are caught here. The rows already
            // on screen stay, and only the status text changes.
            UiLog.Error("ClosedModuleRecords.Load", ex);
            StatusText.Text = "Kayıtlar okunamadı.";
            return;
        }
        Render(records ?? new());
    }

    private void Render(IReadOnlyList<ClosedModuleRecord> records)
    {
        // The panel is rebuilt from scratch on each load, so buttons from earlier rows go with
        // them.
        RowsPanel.Children.Clear();
        if (records.Count == 0)
        {
            RowsPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Kapatılan bölümlerde açık kayıt yok.", FontSize = 13, Foreground = Brush("Ink3")
            });
            return;
        }
        // GroupBy orders groups by the first appearance of each label and keeps input order inside
        // a group. Records with the same label that arrive apart still land under one header.
        foreach (var group in records.GroupBy(record => record.ModuleLabel))
        {
            RowsPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = group.Key, FontSize = 14, FontWeight = System.Windows.FontWeights.Bold,
                Foreground = Brush("Ink"), Margin = new(0, 10, 0, 6)
            });
            foreach (var record in group) RowsPanel.Children.Add(Row(record));
        }
    }

    /// <summary>
    /// The text takes the remaining width in the star column, and the buttons size to their content
    /// in column 1. A record with no actions gets a row with no buttons.
    /// </summary>
    private System.Windows.Controls.Border Row(ClosedModuleRecord record)
    {
        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new() { Width = new(1, System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = System.Windows.GridLength.Auto });

        var text = new System.Windows.Controls.StackPanel();
        text.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = record.Title, FontSize = 13.5, FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = Brush("Ink"), TextWrapping = System.Windows.TextWrapping.Wrap
        });
        text.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = record.Detail, FontSize = 12, Foreground = Brush("Ink3"),
            TextWrapping = System.Windows.TextWrapping.Wrap
        });
        grid.Children.Add(text);

        var actions = new System.Windows.Controls.StackPanel
        { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        foreach (var action in record.Actions)
        {
            var button = new Wpf.Ui.Controls.Button
            { Content = ClosedModuleActions.Label(action), Margin = new(6, 0, 0, 0) };
            // The lambda captures this row's record and action, so each button posts for its own
            // record.
            button.Click += async (_, _) => await RunAsync(record, action);
            actions.Children.Add(button);
        }
        System.Windows.Controls.Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);

        return new System.Windows.Controls.Border
        {
            Child = grid, Padding = new(10, 8, 10, 8), Margin = new(0, 0, 0, 6),
            CornerRadius = new(8), BorderThickness = new(1), BorderBrush = Brush("Stroke")
        };
    }

    private async Task RunAsync(ClosedModuleRecord record, string action)
    {
        if (_busy) return;
        var request = Request(record, action);
        // Null means an unknown action or a dismissed dialog, and then nothing is posted and
        // nothing reloads.
        if (request is not { } openRequest) return;
        _busy = true;
        try
        {
            using var response = await _http.PostAsJsonAsync(openRequest.Url, openRequest.Body, Json);
            // A failed status shows its numeric code, for example "…: işlem yapılamadı (409)".
            StatusText.Text = response.IsSuccessStatusCode
                ? $"{record.Title}: işlem tamamlandı."
                : $"{record.Title}: işlem yapılamadı ({(int)response.StatusCode}).";
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            UiLog.Error("ClosedModuleRecords.Run", exception);
            StatusText.Text = "Core'a ulaşılamadı.";
        }
        finally { _busy = false; }
        // This runs after the finally block, so _busy is already false. It reloads after both
        // success and failure.
        await LoadAsync();
    }

    /// <summary>
    /// Maps an action key to a relative URL and an anonymous body. The two rental actions first
    /// collect input through a modal dialog owned by this window.
    /// </summary>
    private (string Url, object Body)? Request(ClosedModuleRecord record, string action)
    {
        switch (action)
        {
            case "rental.return":
            {
                var dialog = new ReturnDialog(record.Title) { Owner = this };
                // Cancelling, closing the dialog, or a dialog with no result all return null.
                if (dialog.ShowDialog() != true || dialog.Result is not { } draft) return null;
                return ($"/api/local/rentals/{record.Id}/return",
                    new { extraFee = draft.ExtraFee, returnCondition = draft.ReturnCondition });
            }
            case "rental.pay":
            {
                var dialog = new PayMethodDialog(record.Title + " · ödeme", record.Detail) { Owner = this };
                if (dialog.ShowDialog() != true || dialog.PaymentMethod is not { } method) return null;
                return ($"/api/local/rentals/{record.Id}/pay", new { paymentMethod = method });
            }
            // Deliver and cancel post to the same status endpoint and differ only in the status
            // value.
            case "service.deliver":
                return ($"/api/local/device-services/{record.Id}/status", new { status = "delivered" });
            case "service.cancel":
                return ($"/api/local/device-services/{record.Id}/status", new { status = "cancelled" });
            case "service.paid":
                return ($"/api/local/device-services/{record.Id}/paid", new { paid = true });
            case "reservation.cancel":
                // The empty anonymous object serializes as {}.
                return ($"/api/local/reservations/{record.Id}/cancel", new { });
            case "promotion.deactivate":
                return ($"/api/local/promotions/{record.Id}/deactivate", new { });
            case "campaign.deactivate":
                return ($"/api/local/customer-campaigns/{record.Id}/deactivate", new { });
            default:
                return null;
        }
    }

    /// <summary>
    /// Looks the key up in the application-wide resources. A missing key gives null, and a resource
    /// of another type fails the cast.
    /// </summary>
    private static System.Windows.Media.Brush Brush(string key) =>
        (System.Windows.Media.Brush)System.Windows.Application.Current.Resources[key];
}
