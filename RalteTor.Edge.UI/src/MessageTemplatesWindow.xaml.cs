/*
 * Edits the customer-facing message templates, each a title and a body, kept behind a local
 * endpoint. When the window loads, a GET through CallAsync fetches the list. Render then builds
 * one editable card per template and records it in _rows. Every text change re-evaluates whether
 * Save is enabled. OnSave collects only the changed rows, refuses a row whose body was cleared
 * while its title was kept, sends the rest in one PUT, and redraws from the full list the reply
 * carries. The _saving flag ties Save, Close and the button state together so that one PUT runs at
 * a time.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RalteTor.Edge.UI;

/// <summary>
/// Müşteriye giden mesaj metinlerini (başlık + metin) düzenleme penceresi. Şablonlar
/// yerel <c>customer-message-templates</c> ucundan GET ile okunur, değişenler PUT ile kaydedilir.
/// </summary>
public partial class MessageTemplatesWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Character limits applied as MaxLength on the title and body boxes; they bound typing only
    /// and are not rechecked before the PUT.
    /// </summary>
    private const int TitleMax = 60;
    private const int BodyMax = 200;

    private readonly HttpClient _http;
    private readonly string _stationToken;
    /// <summary>
    /// One entry per rendered card, in server order; Render clears and refills it together with
    /// RowsPanel so the two stay in step.
    /// </summary>
    private readonly List<TemplateRow> _rows = new();

    /// <summary>PUT isteği sürerken ikinci kayda izin verilmez (çifte PUT + çelişen bayat banner yok).</summary>
    private bool _saving;

    /// <summary>
    /// Reply shape shared by GET and PUT; Ok together with a non-empty Templates list is the only
    /// shape either caller treats as success.
    /// </summary>
    private sealed record TemplatesResponse(
        bool Ok,
        List<TemplateDto>? Templates = null,
        string? Error = null,
        string? Message = null);

    public MessageTemplatesWindow(Window owner, HttpClient http, string stationToken)
    {
        InitializeComponent();
        Owner = owner;
        _http = http;
        _stationToken = stationToken;

        // Loading waits for Loaded so the named XAML elements exist; a failed load builds no rows
        // and only replaces the loading text.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var response = await CallAsync(new HttpRequestMessage(HttpMethod.Get, "/api/local/customer-message-templates"));
        // An empty list also counts as failure; with no error code and no message, FormatError
        // falls through to the generic cloud-unavailable text.
        if (response is not null && response.Ok && response.Templates is { Count: > 0 } templates)
        {
            Render(templates);
            return;
        }

        LoadingText.Text = FormatError(response?.Error, response?.Message);
    }

    private void Render(IReadOnlyList<TemplateDto> templates)
    {
        // Both collections are cleared first because after a save the server's list fully replaces
        // the old rows and their text boxes.
        RowsPanel.Children.Clear();
        _rows.Clear();

        foreach (var template in templates)
        {
            var row = new TemplateRow(template);
            _rows.Add(row);
            RowsPanel.Children.Add(BuildRow(row));
        }

        UpdateSaveButton();
    }

    private Border BuildRow(TemplateRow row)
    {
        var titleBox = new TextBox
        {
            Text = row.Template.Title, MaxLength = TitleMax, Padding = new Thickness(10, 8, 10, 8),
            FontSize = 13.5, Margin = new Thickness(0, 4, 0, 8),
        };
        var bodyBox = new TextBox
        {
            Text = row.Template.Body, MaxLength = BodyMax, Padding = new Thickness(10, 8, 10, 8),
            FontSize = 13.5, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MinHeight = 64, VerticalContentAlignment = System.Windows.VerticalAlignment.Top,
        };
        var defaultLabel = new TextBlock
        {
            Text = $"Varsayılan: {row.Template.DefaultTitle} — {row.Template.DefaultBody}",
            FontSize = 11.5, Foreground = TryFindResource("Ink3") as Brush ?? Brushes.Gray,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
        };
        var resetButton = new Wpf.Ui.Controls.Button
        {
            Content = "Varsayılana dön", Appearance = Wpf.Ui.Controls.ControlAppearance.Secondary,
            Margin = new Thickness(0, 8, 0, 0),
        };

        // The row reads its live values through these boxes; before they are set, Title and Body
        // are empty strings.
        row.TitleBox = titleBox;
        row.BodyBox = bodyBox;

        titleBox.TextChanged += (_, _) => UpdateSaveButton();
        bodyBox.TextChanged += (_, _) => UpdateSaveButton();
        // Reset only rewrites the boxes; the resulting TextChanged events refresh Save, and
        // nothing is sent until Save is pressed.
        resetButton.Click += (_, _) =>
        {
            titleBox.Text = row.Template.DefaultTitle;
            bodyBox.Text = row.Template.DefaultBody;
        };

        var content = new StackPanel();
        content.Children.Add(new TextBlock
        {
            Text = row.Template.Label, FontSize = 14, FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = TryFindResource("Ink") as Brush ?? Brushes.Black,
        });
        content.Children.Add(new TextBlock { Text = "BAŞLIK", FontSize = 11, FontWeight = System.Windows.FontWeights.Bold, Foreground = TryFindResource("Ink3") as Brush ?? Brushes.Gray, Margin = new Thickness(0, 8, 0, 0) });
        content.Children.Add(titleBox);
        content.Children.Add(new TextBlock { Text = "METİN", FontSize = 11, FontWeight = System.Windows.FontWeights.Bold, Foreground = TryFindResource("Ink3") as Brush ?? Brushes.Gray });
        content.Children.Add(bodyBox);
        content.Children.Add(defaultLabel);
        content.Children.Add(resetButton);

        return new Border
        {
            Child = content, Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 10),
            CornerRadius = new System.Windows.CornerRadius(10),
            Background = TryFindResource("Surface2") as Brush ?? Brushes.Transparent,
            BorderBrush = TryFindResource("Stroke") as Brush ?? Brushes.LightGray,
            BorderThickness = new Thickness(1),
        };
    }

    private void UpdateSaveButton()
    {
        // Enabled only when no save is running and at least one row differs from the values it was
        // rendered with.
        SaveButton.IsEnabled = !_saving && _rows.Any(r => r.IsChanged);
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        // Guards against a second click that lands before the disabled state takes effect.
        if (_saving)
        {
            return;
        }

        var changed = _rows
            .Where(r => r.IsChanged)
            .Select(r => r.ToUpdate())
            .ToList();
        if (changed.Count == 0)
        {
            return;
        }

        // Başlığı dolu olup metni silinmiş satır kaydedilmez.
        var emptied = _rows.FirstOrDefault(r => r.IsChanged && r.Body.Length == 0
                                                      && r.Title.Length > 0);
        // A row with both fields cleared passes this check and, through ToUpdate, is sent with
        // null title and body, the same payload as a reset.
        if (emptied is not null)
        {
            ShowBanner($"{emptied.Template.Label}: metin boş olamaz. Varsayılana dönmek için \"Varsayılana dön\"e basın.", success: false);
            return;
        }

        // Set before the await so Close and further Save clicks are refused while the PUT runs;
        // finally clears it even when CallAsync returns null.
        _saving = true;
        SaveButton.Content = "Kaydediliyor...";
        UpdateSaveButton();
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Put, "/api/local/customer-message-templates")
            {
                Content = JsonContent.Create(new { templates = changed }),
            };
            var response = await CallAsync(request);
            if (response is not null && response.Ok && response.Templates is { Count: > 0 } templates)
            {
                // Cevaptaki tam liste yeniden çizilir.
                Render(templates);
                ShowBanner("Şablonlar kaydedildi. Yeni metin bütün kasalarda ve panelde geçerli.", success: true);
                return;
            }

            // On failure the rows keep the user's edits, so the finally block re-enables Save for
            // a retry.
            ShowBanner(FormatError(response?.Error, response?.Message), success: false);
        }
        finally
        {
            _saving = false;
            SaveButton.Content = "Kaydet";
            UpdateSaveButton();
        }
    }

    /// <summary>GET ve PUT için ortak istek yolu.</summary>
    private async Task<TemplatesResponse?> CallAsync(HttpRequestMessage request)
    {
        try
        {
            request.Headers.Add("X-Station-Token", _stationToken);
            using var response = await _http.SendAsync(request);
            // The body is parsed whatever the status code, so an error reply carrying ok, error
            // and message still reaches FormatError.
            var body = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<TemplatesResponse>(body, Json);
        }
        catch (JsonException)
        {
            // Every failure path returns null, which callers turn into the generic message because
            // no error code is available.
            return null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
        catch (TaskCanceledException)
        {
            // A timeout surfaces as TaskCanceledException and is treated like a network failure.
            return null;
        }
    }

    // ---------------- formatlama ----------------

    public static string FormatError(string? error, string? serverMessage) => error switch
    {
        "offline" => "İnternet yok; şablonlar internet gelince düzenlenebilir.",
        "forbidden" => "Şablonları düzenlemek için Kampanyalar yetkisi gerekir.",
        _ when !string.IsNullOrWhiteSpace(serverMessage) => serverMessage!,
        _ => "Bulut şu an yanıt vermiyor; biraz sonra tekrar deneyin.",
    };

    // ---------------- banner & aksiyon ----------------

    private void ShowBanner(string message, bool success)
    {
        StatusBanner.Visibility = System.Windows.Visibility.Visible;
        StatusBannerText.Text = message;
        // A success banner takes its ink from StBusy and always uses the built-in soft green
        // background; a failure banner looks up both brushes, and each falls back to the static
        // colours when the resource is missing.
        var ink = success
            ? TryFindResource("StBusy") as Brush ?? SuccessInkFallback
            : TryFindResource("StExpired") as Brush ?? DangerInkFallback;
        StatusBanner.Background = success
            ? SuccessSoftFallback
            : TryFindResource("DangerSoft") as Brush ?? DangerSoftFallback;
        StatusBanner.BorderBrush = ink;
        StatusBannerText.Foreground = ink;
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        // Ignored while a PUT is in flight, matching the disabled Save button.
        if (!_saving)
        {
            Close();
        }
    }

    /// <summary>
    /// Web defaults give case-insensitive, camelCase property matching when reading replies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Fallback colours used when theme resources are absent; each soft variant repeats its ink's
    /// RGB bytes with a low alpha.
    /// </summary>
    private static readonly Brush SuccessInkFallback = new SolidColorBrush(Color.FromRgb(0x16, 0xA3, 0x4A));
    private static readonly Brush SuccessSoftFallback = new SolidColorBrush(Color.FromArgb(0x22, 0x16, 0xA3, 0x4A));
    private static readonly Brush DangerInkFallback = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
    private static readonly Brush DangerSoftFallback = new SolidColorBrush(Color.FromArgb(0x26, 0xDC, 0x26, 0x26));

    /// <summary>
    /// One template as the server reports it: the current Title and Body plus the defaults that the
    /// reset button restores.
    /// </summary>
    public sealed record TemplateDto(
        string Key,
        string Label,
        string Title,
        string Body,
        string DefaultTitle,
        string DefaultBody,
        bool Customized);

    /// <summary>
    /// Pairs a server template with its two edit boxes; all comparisons use trimmed text, so spaces
    /// added at either end never count as a change.
    /// </summary>
    private sealed class TemplateRow
    {
        public TemplateRow(TemplateDto template) => Template = template;

        public TemplateDto Template { get; }
        public TextBox? TitleBox { get; set; }
        public TextBox? BodyBox { get; set; }

        public string Title => TitleBox?.Text.Trim() ?? "";
        public string Body => BodyBox?.Text.Trim() ?? "";
        /// <summary>
        /// Compares against the template as rendered, not against its defaults: with server Title
        /// "A", a box holding " A " trims to "A" and is unchanged.
        /// </summary>
        public bool IsChanged => Title != Template.Title || Body != Template.Body;

        /// <summary>
        /// An empty title counts as default when the body equals the default body, so clearing the
        /// title and keeping the default body is sent as a reset.
        /// </summary>
        private bool IsDefault => (Title.Length == 0 || Title == Template.DefaultTitle)
                                  && Body == Template.DefaultBody;

        /// <summary>
        /// A default row is sent with null title and body; otherwise each empty field becomes null
        /// and the others are sent trimmed, so a cleared title with body "X" gives title null, body
        /// "X".
        /// </summary>
        public object ToUpdate() => IsDefault
            ? new { key = Template.Key, title = (string?)null, body = (string?)null }
            : new
            {
                key = Template.Key,
                title = Title.Length > 0 ? Title : null,
                body = Body.Length > 0 ? Body : null,
            };
    }
}
