using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RalteTor.Edge.Shared;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

/// <summary>
/// Order QR codes: the venue code and one per table, from Core's QR sheet (GET
/// /api/local/qr-code, an OrderQrSheetDto whose links carry the module rows, '1' = black).
/// The chosen code is drawn from those rows and can be printed.
/// </summary>
public partial class QrCodeWindow : FluentWindow
{
    /// <summary>
    /// TableId and TableCode are null for the venue entry; Label is what the list and the printed
    /// title show.
    /// </summary>
    private sealed record QrTarget(string Label, long? TableId, string? TableCode, OrderQrLinkDto Link);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = new() { BaseAddress = new Uri("http://127.0.0.1:9477"), Timeout = TimeSpan.FromSeconds(10) };

    public QrCodeWindow()
    {
        InitializeComponent();
        // The client belongs to this window and is disposed when the window closes.
        Closed += (_, _) => _http.Dispose();
    }

    public string? StationToken { get; init; }

    /// <summary>The table selected first; null selects the venue code.</summary>
    public long? InitialTableId { get; init; }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(StationToken)) _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        StatusText.Text = "QR kodları okunuyor…";
        try
        {
            using var response = await _http.GetAsync("/api/local/qr-code");
            if (!response.IsSuccessStatusCode)
            {
                StatusText.Text = await MessageOf(response);
                return;
            }
            var sheet = await response.Content.ReadFromJsonAsync<OrderQrSheetDto>(Json);
            if (sheet is null)
            {
                StatusText.Text = "QR bilgisi okunamadı.";
                return;
            }
            Show(sheet);
        }
        catch (Exception ex)
        {
            UiLog.Error("QrCodeWindow.Load", ex);
            StatusText.Text = "QR kodları okunamadı: " + LocalApiFailureText.For(ex);
        }
    }

    private void Show(OrderQrSheetDto sheet)
    {
        CafeNameText.Text = string.IsNullOrWhiteSpace(sheet.CafeName) ? sheet.CafeCode : sheet.CafeName;
        var targets = new List<QrTarget>();
        if (sheet.Venue is { } venue) targets.Add(new QrTarget("Kafe (genel)", null, null, venue));
        targets.AddRange(sheet.Tables.Select(t => new QrTarget(t.TableName, t.TableId, t.TableCode, t.Link)));
        TargetList.ItemsSource = targets;
        // A null InitialTableId matches the venue entry, whose TableId is null. An id not on the
        // sheet falls back to the first entry, and an empty list selects nothing.
        TargetList.SelectedItem = targets.FirstOrDefault(t => t.TableId == InitialTableId) ?? targets.FirstOrDefault();
        StatusText.Text = sheet.TablesWithoutCode.Count == 0
            ? ""
            : "QR kodu olmayan masalar: " + string.Join(", ", sheet.TablesWithoutCode.Select(t => t.DisplayName));
        // The prefix goes in front so the list of tables without a code is kept after it.
        if (targets.Count == 0) StatusText.Text = "Yazdırılacak QR kodu yok. " + StatusText.Text;
    }

    private void OnTargetChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TargetList.SelectedItem is not QrTarget target)
        {
            QrImage.Source = null;
            PrintButton.IsEnabled = false;
            return;
        }
        TargetText.Text = target.TableCode is { Length: > 0 } code ? $"{target.Label} · {code}" : target.Label;
        UrlText.Text = target.Link.Url;
        QrImage.Source = Render(target.Link.Modules);
        PrintButton.IsEnabled = QrImage.Source != null;
    }

    /// <summary>One pixel per module, black where the row has '1'; the Image scales it without smoothing.</summary>
    private static BitmapSource? Render(IReadOnlyList<string> rows)
    {
        var edge = rows.Count;
        // The rows must form a square, e.g. 21 rows of 21 characters. An empty or ragged sheet
        // gives null, which leaves Print disabled.
        if (edge == 0 || rows.Any(r => r.Length != edge)) return null;
        // Gray8 uses one byte per pixel, so the stride is edge: 21x21 modules give 441 bytes.
        var pixels = new byte[edge * edge];
        for (var y = 0; y < edge; y++)
            for (var x = 0; x < edge; x++)
                pixels[y * edge + x] = rows[y][x] == '1' ? (byte)0 : (byte)255;
        var bitmap = BitmapSource.Create(edge, edge, 96, 96, PixelFormats.Gray8, null, pixels, edge);
        bitmap.Freeze();
        return bitmap;
    }

    private void OnPrint(object sender, RoutedEventArgs e)
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() == true) dialog.PrintVisual(Card, "QR Kod " + TargetText.Text);
    }

    private static async Task<string> MessageOf(HttpResponseMessage response)
    {
        try
        {
            var body = await response.Content.ReadFromJsonAsync<JsonElement>();
            if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                return m.GetString()!;
        }
        catch (JsonException) { }
        // This is used when the body has no string "message"; e.g. a 503 response shows that code.
        return $"QR kodları alınamadı ({(int)response.StatusCode}).";
    }
}
