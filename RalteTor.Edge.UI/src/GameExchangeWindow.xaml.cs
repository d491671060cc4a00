/*
 * Runs a game trade-in form against a local HTTP engine on loopback. Two baskets of lines (given
 * and taken) are re-summed on every edit, and the net amount (taken minus given) drives the
 * caption, the color and whether saving is allowed. On load the station token header is set, then
 * the catalogue and the history are fetched, and each basket gets one starting line. Saving posts
 * only complete lines, resets the form and reloads the history, while _busy keeps saves from
 * overlapping. History search is debounced by a timer, and choosing a row fetches its detail and
 * swaps the history pane for a detail pane.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

/// <summary>
/// Oyun Takası penceresi. Satış formu iki sepetten oluşur (Esnafın Verdiği /
/// Esnafın Aldığı); yanında takas geçmişi + arama; satıra tıklayınca o takasın
/// tüm kalemleri detay paneli olarak gösterilir. Tüm I/O yerel motor
/// üzerindendir; motor erişilemezse geçmiş boş kalır, pencere açık kalır.
/// </summary>
public partial class GameExchangeWindow : FluentWindow
{
    // Local engine: token-authed plain HTTP on host loopback.
    private const string LocalApi = "http://127.0.0.1:9477";
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, so properties like
    /// ExchangeNo bind to the engine's exchangeNo fields.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The 8-second timeout caps every engine call, so an unreachable engine surfaces as an
    /// exception that the callers catch rather than as a hang.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(LocalApi),
        Timeout = TimeSpan.FromSeconds(8),
    };
    private readonly ObservableCollection<ExchangeLineVm> _given = new();
    private readonly ObservableCollection<ExchangeLineVm> _taken = new();
    /// <summary>
    /// Each keystroke restarts this timer, so history reloads only after 250 ms without typing.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce;

    /// <summary>
    /// Each line keeps the catalogue reference it was given in AddLine, so a line only sees the
    /// list that was loaded before it was created.
    /// </summary>
    private IReadOnlyList<GameOptionVm> _catalogue = Array.Empty<GameOptionVm>();
    /// <summary>
    /// True while a save request is in flight; it blocks a second save and keeps SaveButton
    /// disabled in Recalculate.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Being init-only, the token must be set in the object initializer, before Loaded fires and
    /// OnWindowLoaded reads it.
    /// </summary>
    public string? StationToken { get; init; }

    public GameExchangeWindow()
    {
        InitializeComponent();
        WindowSizingHelper.FitToWorkArea(this);
        GivenItems.ItemsSource = _given;
        TakenItems.ItemsSource = _taken;

        _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _searchDebounce.Tick += async (_, _) =>
        {
            // Stopping first makes the timer fire once per pause instead of every 250 ms.
            _searchDebounce.Stop();
            await LoadHistoryAsync();
        };
        Loaded += OnWindowLoaded;
    }

    /// <summary>Para metni: "1.234,50 ₺".</summary>
    internal static string Money(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture) + " ₺";

    /// <summary>Net fark etiketi: pozitif → müşteri öder, negatif → müşteriye ödenir.</summary>
    internal static string NetCaptionFor(decimal net) => net >= 0 ? "Müşteri öder" : "Müşteriye ödenir";

    /// <summary>Net rengi: pozitif → StBusy, negatif → StExpired;
    /// kaynak bulunamazsa düz gri.</summary>
    internal static Brush NetBrushFor(decimal net) =>
        (Application.Current?.TryFindResource(net >= 0 ? "StBusy" : "StExpired") as Brush) ?? Brushes.Gray;

    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        // Local engine calls carry the station token when one is set.
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            // Remove before Add so that a repeated Loaded does not leave two header values.
            _http.DefaultRequestHeaders.Remove("X-Edge-Auth");
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }
        // The catalogue is awaited before the lines are added, so the starting lines get the
        // loaded list rather than the empty default.
        await LoadCatalogueAsync();
        await LoadHistoryAsync();
        // Ekrana açılır açılmaz her sepette hazır bir satır olsun.
        AddLine(_given);
        AddLine(_taken);
        Recalculate();
    }

    private async Task LoadCatalogueAsync()
    {
        try
        {
            var items = await _http.GetFromJsonAsync<List<GameOptionVm>>("/api/local/games", Json);
            // A null body becomes an empty list, and any failure (network, timeout or bad JSON)
            // falls to the empty catalogue below.
            _catalogue = items ?? new List<GameOptionVm>();
        }
        catch
        {
            _catalogue = Array.Empty<GameOptionVm>();
        }
        CatalogueHint.Text = _catalogue.Count > 0
            ? $"{_catalogue.Count} oyun katalogda · fiyatlar yöne göre otomatik gelir"
            : "Katalog boş — oyun adını yazıp fiyatı elle girebilirsiniz.";
    }

    // ----------------------------------------------------------- form serisi

    private void OnAddGivenLine(object sender, RoutedEventArgs e) => AddLine(_given);

    private void OnAddTakenLine(object sender, RoutedEventArgs e) => AddLine(_taken);

    private void AddLine(ObservableCollection<ExchangeLineVm> basket)
    {
        // The direction comes from which collection instance was passed, not from its contents.
        var line = new ExchangeLineVm
        {
            Direction = ReferenceEquals(basket, _given) ? "given" : "taken",
            Catalogue = _catalogue,
        };
        // Subscribing here is what makes every edit of a line refresh the totals.
        line.Changed += (_, _) => Recalculate();
        basket.Add(line);
        Recalculate();
    }

    private void OnRemoveLine(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is its row's line; removing from both baskets is harmless
        // because Remove on a collection without the item does nothing.
        if (sender is not FrameworkElement { DataContext: ExchangeLineVm line }) return;
        _given.Remove(line);
        _taken.Remove(line);
        Recalculate();
    }

    /// <summary>Her iki sepet ve net şerit tek noktada yeniden hesaplanır.</summary>
    private void Recalculate()
    {
        var given = _given.Sum(l => l.LineTotal);
        var taken = _taken.Sum(l => l.LineTotal);
        // Example: given 500 and taken 300 gives net -200, shown as "200,00 ₺" with the "Müşteriye
        // ödenir" caption and the StExpired brush; a net of exactly zero takes the positive
        // branch.
        var net = taken - given;

        GivenTotalText.Text = Money(given);
        TakenTotalText.Text = Money(taken);
        // The sign is carried by the caption and the color, so only the magnitude is shown.
        NetAmountText.Text = Money(Math.Abs(net));
        NetAmountText.Foreground = NetBrushFor(net);
        NetCaption.Text = NetCaptionFor(net);
        NetBreakdown.Text = $"Verdiği {Money(given)} · Aldığı {Money(taken)}";

        GivenEmpty.Visibility = _given.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TakenEmpty.Visibility = _taken.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Incomplete lines do not block saving; a single complete line in either basket is enough.
        SaveButton.IsEnabled = !_busy && _given.Concat(_taken).Any(l => l.IsComplete);
    }

    // --------------------------------------------------------------- kayıt

    private async void OnSaveExchange(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        // Yarım satırlar düşürülür; kayıt yalnız tamamlanmış satırlarla gönderilir.
        var lines = _given.Concat(_taken)
            .Where(l => l.IsComplete)
            .Select(l => new
            {
                direction = l.Direction,
                gameId = l.GameId,
                name = l.Name.Trim(),
                unitPrice = l.UnitPrice,
                quantity = l.Quantity,
            })
            .ToList();
        // When every line is incomplete nothing is posted and the hint explains why.
        if (lines.Count == 0)
        {
            CatalogueHint.Text = "Kaydetmek için en az bir oyun satırı doldurun.";
            return;
        }

        var request = new
        {
            lines,
            customerName = CustomerNameBox.Text?.Trim(),
            customerPhone = CustomerPhoneBox.Text?.Trim(),
            notes = NotesBox.Text?.Trim(),
        };

        // Set before the first await so that a second click during the post returns at the guard.
        _busy = true;
        SaveButton.IsEnabled = false;
        try
        {
            var resp = await _http.PostAsJsonAsync("/api/local/game-exchanges", request, Json);
            if (!resp.IsSuccessStatusCode)
            {
                // The raw response body is shown; the finally block still clears _busy.
                CatalogueHint.Text = "Takas kaydedilemedi: " + await resp.Content.ReadAsStringAsync();
                return;
            }
            // Resetting and reloading happen only after a success status; saved is null when the
            // body is JSON null, which falls back to the plain message.
            var saved = await resp.Content.ReadFromJsonAsync<ExchangeRowVm>(Json);
            ResetForm();
            await LoadHistoryAsync();
            CatalogueHint.Text = saved is null
                ? "Takas kaydedildi."
                : $"{saved.ExchangeNo} kaydedildi · {NetCaptionFor(saved.NetAmount)} {Money(Math.Abs(saved.NetAmount))}";
        }
        catch (Exception ex)
        {
            CatalogueHint.Text = "Takas kaydedilemedi: " + ex.Message;
        }
        finally
        {
            // The finally block runs on every path, including the early return, so Recalculate
            // re-enables the button when lines allow it.
            _busy = false;
            Recalculate();
        }
    }

    /// <summary>Kayıt sonrası formu sıfırlar: iki sepet + müşteri + not boş, her
    /// sepete yeni bir boş satır eklenir.</summary>
    private void ResetForm()
    {
        // AddLine calls Recalculate afterwards, so the totals and empty hints refresh after the
        // clear.
        _given.Clear();
        _taken.Clear();
        CustomerNameBox.Text = "";
        CustomerPhoneBox.Text = "";
        NotesBox.Text = "";
        AddLine(_given);
        AddLine(_taken);
    }

    // ----------------------------------------------------------- geçmiş

    private void OnHistorySearchChanged(object sender, TextChangedEventArgs e)
    {
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private async Task LoadHistoryAsync()
    {
        // A null Text becomes an empty query, which requests the unfiltered history.
        var query = HistorySearchBox.Text?.Trim() ?? "";
        try
        {
            // EscapeDataString keeps spaces, '&' and '=' in the search text from breaking the
            // query string.
            var url = "/api/local/game-exchanges" + (query.Length == 0 ? "" : "?q=" + Uri.EscapeDataString(query));
            var list = await _http.GetFromJsonAsync<List<ExchangeRowVm>>(url, Json) ?? new List<ExchangeRowVm>();
            HistoryList.ItemsSource = list;
            HistoryEmpty.Text = list.Count == 0
                ? query.Length == 0 ? "Henüz takas kaydı yok." : "Eşleşen takas bulunamadı."
                : "";
        }
        catch (Exception ex)
        {
            // On failure the stale list is dropped and the error takes the place of the
            // empty-state text.
            HistoryList.ItemsSource = null;
            HistoryEmpty.Text = "Takas geçmişi okunamadı: " + ex.Message;
        }
    }

    private async void OnHistorySelected(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection in OnDetailBack raises this handler with no item, which returns
        // here.
        if (HistoryList.SelectedItem is not ExchangeRowVm row) return;
        try
        {
            var detail = await _http.GetFromJsonAsync<ExchangeDetailDto>($"/api/local/game-exchanges/{row.Id}", Json);
            if (detail is null) return;

            DetailNo.Text = detail.ExchangeNo;
            // Empty customer fields and a synced record yield null parts, which are filtered out
            // so no doubled " · " separators appear.
            DetailSub.Text = string.Join(" · ", new[]
            {
                detail.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture),
                string.IsNullOrWhiteSpace(detail.CustomerName) ? null : detail.CustomerName,
                string.IsNullOrWhiteSpace(detail.CustomerPhone) ? null : detail.CustomerPhone,
                string.IsNullOrWhiteSpace(detail.Notes) ? null : detail.Notes,
                detail.PendingCloud ? "Buluta gönderilmedi" : null,
            }.Where(part => part is not null));
            DetailNetCaption.Text = NetCaptionFor(detail.NetAmount);
            DetailNetAmount.Text = Money(Math.Abs(detail.NetAmount));
            DetailNetAmount.Foreground = NetBrushFor(detail.NetAmount);
            // Null items become an empty list so the detail grid shows nothing instead of keeping
            // the previous exchange's lines.
            DetailItems.ItemsSource = detail.Items ?? new List<ExchangeDetailItemVm>();

            HistoryPane.Visibility = Visibility.Collapsed;
            DetailPane.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            HistoryEmpty.Text = "Takas detayı okunamadı: " + ex.Message;
        }
    }

    private void OnDetailBack(object sender, RoutedEventArgs e)
    {
        DetailPane.Visibility = Visibility.Collapsed;
        HistoryPane.Visibility = Visibility.Visible;
        // Clearing the selection lets a click on the same row raise SelectionChanged again and
        // reopen its detail.
        HistoryList.SelectedItem = null;
    }

    /// <summary>GET /api/local/game-exchanges/{id} yanıtı.</summary>
    private sealed record ExchangeDetailDto(
        long Id,
        string? ExchangeNo,
        string? CustomerName,
        string? CustomerPhone,
        decimal GivenTotal,
        decimal TakenTotal,
        decimal NetAmount,
        string Status,
        string? PaymentMethod,
        string? Notes,
        DateTimeOffset CreatedAt,
        bool PendingCloud,
        List<ExchangeDetailItemVm>? Items);
}
