/*
 * Fetches the cafe's loyalty QR code from a local HTTP service on the loopback address, displays
 * it, and prints it either as a receipt or as a locally built A4 poster. The constructor fills the
 * fixed texts and hooks Loaded. The Loaded handler optionally adds the station auth header, then
 * calls LoadQrAsync. Every load ends in ShowQr or ShowMissing, which set or clear the shared _qr
 * and _qrBitmap fields and switch panels and buttons to match. Both print handlers depend on that
 * state, and the HttpClient lives until the window closes.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Wpf.Ui.Controls;
using RalteTor.Edge.Shared;
using Button = Wpf.Ui.Controls.Button;
using Image = System.Windows.Controls.Image;
using TextBlock = System.Windows.Controls.TextBlock;

namespace RalteTor.Edge.UI;

public partial class CafeQrWindow : FluentWindow
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching for every request
    /// and response body in this window.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private const string LocalApi = "http://127.0.0.1:9477";

    private static readonly Size A4 = A4Printing.PageSize;
    /// <summary>
    /// Used as both width and height of the poster's QR image, in device-independent units.
    /// </summary>
    private const double PosterQrSize = 378;

    /// <summary>
    /// Must be set at construction, because it is read only in the Loaded handler; null or
    /// whitespace means no auth header is sent.
    /// </summary>
    public string? StationToken { get; init; }

    /// <summary>
    /// One client per window; a request that exceeds the 10 second timeout surfaces as
    /// TaskCanceledException, which LocalApiErrorText maps to the "unreachable" message.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(LocalApi),
        Timeout = TimeSpan.FromSeconds(10),
    };
    /// <summary>
    /// Set together by ShowQr and cleared together by ShowMissing; a non-null value means a
    /// printable code is loaded.
    /// </summary>
    private CafeQrDto? _qr;
    private BitmapSource? _qrBitmap;

    public CafeQrWindow()
    {
        InitializeComponent();
        WindowSizingHelper.FitToWorkArea(this);
        Language = System.Windows.Markup.XmlLanguage.GetLanguage("tr-TR");
        HeadlineText.Text = CafePosterText.Headline(BrandContext.Current.AppName);
        CodeLabelText.Text = "Kafe Kodu";
        Step1Text.Text = CafePosterText.Step1(BrandContext.Current.AppName);
        // Placeholder wording, identical to the one ShowMissing restores; ShowQr replaces it with
        // the code-specific step.
        Step2Text.Text = "2) 'Kafeni Seç' ekranında 'QR Kodu Okut'a bas ve bu kodu okut (ya da üstteki kafe kodunu elle yaz).";
        Step3Text.Text = "3) Telefon numaranla giriş yap; hesap öderken 'Müşteri Kartım' QR'ını kasaya göster.";

        Loaded += OnWindowLoaded;
        Closed += (_, _) => _http.Dispose();
    }

    private async void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(StationToken))
        {
            // Removing first keeps the default headers to a single value if this runs more than
            // once.
            _http.DefaultRequestHeaders.Remove("X-Edge-Auth");
            _http.DefaultRequestHeaders.Add("X-Edge-Auth", StationToken);
        }
        await LoadQrAsync();
    }

    private async Task LoadQrAsync()
    {
        try
        {
            using var resp = await _http.GetAsync("/api/local/loyalty/cafe-qr");
            if (!resp.IsSuccessStatusCode)
            {
                ShowMissing(await ErrorTextAsync(resp, "Kafe QR'ı okunamadı."));
                return;
            }

            var qr = await resp.Content.ReadFromJsonAsync<CafeQrDto>(Json);
            // A successful response still counts as missing unless both the code and the PNG are
            // non-blank.
            if (qr is null || string.IsNullOrWhiteSpace(qr.CafeCode) || string.IsNullOrWhiteSpace(qr.QrPng))
            {
                ShowMissing("Kafe kodu henüz buluttan gelmedi. İnternet bağlantısını kontrol edip birkaç dakika sonra tekrar deneyin.");
                return;
            }

            // Bad base64 or undecodable image data throws here and ends in the catch below, which
            // shows the exception message.
            ShowQr(qr, DecodePng(qr.QrPng));
        }
        catch (Exception ex)
        {
            ShowMissing(LocalApiErrorText(ex, "Kafe QR'ı okunamadı"));
        }
    }

    private async void OnRetry(object sender, RoutedEventArgs e)
    {
        // Disabled during the load so a second click cannot start an overlapping request; on
        // success ShowQr collapses the button anyway.
        RetryBtn.IsEnabled = false;
        QrMissingText.Text = "Kafe kodu okunuyor…";
        await LoadQrAsync();
        RetryBtn.IsEnabled = true;
    }

    /// <summary>
    /// Network failures and timeouts get fixed guidance; anything else appends the raw message,
    /// e.g. "Kafe QR'ı okunamadı: " followed by ex.Message.
    /// </summary>
    private static string LocalApiErrorText(Exception ex, string action)
        => ex is HttpRequestException or TaskCanceledException
            ? action + ": kasa servisine ulaşılamadı. Birkaç saniye sonra tekrar deneyin; düzelmezse kasa programını yeniden başlatın."
            : action + ": " + ex.Message;

    private void ShowQr(CafeQrDto qr, BitmapSource bitmap)
    {
        // Stores state before touching controls, so the enabled print buttons always find both
        // fields set.
        _qr = qr;
        _qrBitmap = bitmap;
        CafeNameText.Text = CafeName(qr);
        QrImage.Source = bitmap;
        CafeCodeText.Text = qr.CafeCode;
        Step2Text.Text = CafePosterText.Step2(qr.CafeCode);
        QrPanel.Visibility = Visibility.Visible;
        QrMissingPanel.Visibility = Visibility.Collapsed;
        RetryBtn.Visibility = Visibility.Collapsed;
        PrintReceiptBtn.IsEnabled = true;
        PrintPosterBtn.IsEnabled = true;
    }

    private void ShowMissing(string message)
    {
        _qr = null;
        _qrBitmap = null;
        QrMissingText.Text = message;
        QrPanel.Visibility = Visibility.Collapsed;
        QrMissingPanel.Visibility = Visibility.Visible;
        RetryBtn.Visibility = Visibility.Visible;
        CafeCodeText.Text = "—";
        Step2Text.Text = "2) 'Kafeni Seç' ekranında 'QR Kodu Okut'a bas ve bu kodu okut (ya da üstteki kafe kodunu elle yaz).";
        PrintReceiptBtn.IsEnabled = false;
        PrintPosterBtn.IsEnabled = false;
        PrintReceiptBtn.ToolTip = "Kafe kodu olmadan basılamaz";
        PrintPosterBtn.ToolTip = "Kafe kodu olmadan basılamaz";
        // Disabled buttons normally show no tooltip; this makes the reason visible.
        ToolTipService.SetShowOnDisabled(PrintReceiptBtn, true);
        ToolTipService.SetShowOnDisabled(PrintPosterBtn, true);
    }

    /// <summary>
    /// Uses the trimmed cafe name, falling back to the brand's app name when it is blank.
    /// </summary>
    private static string CafeName(CafeQrDto qr)
    {
        if (!string.IsNullOrWhiteSpace(qr.CafeName))
            return qr.CafeName.Trim();
        return BrandContext.Current.AppName;
    }

    private static BitmapSource DecodePng(string base64)
    {
        var bytes = Convert.FromBase64String(base64);
        using var ms = new MemoryStream(bytes);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream on return is
        // fine; Freeze makes the bitmap read-only and shareable across threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = ms;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private async void OnPrintReceipt(object sender, RoutedEventArgs e)
    {
        PrintReceiptBtn.IsEnabled = false;
        SetStatus("Kafe QR fişi yazdırılıyor…", StatusKind.Info);
        try
        {
            // Sends an empty JSON object; the local service does the actual receipt printing.
            using var resp = await _http.PostAsJsonAsync(
                "/api/local/loyalty/cafe-receipt", new { }, Json);

            ReceiptPrintReply? reply = null;
            // A body that is not valid JSON leaves reply null, and the outcome is then classified
            // from the status code alone.
            try { reply = await resp.Content.ReadFromJsonAsync<ReceiptPrintReply>(Json); }
            catch (JsonException) { reply = null; }

            var outcome = ReceiptOutcomes.Classify(reply, (int)resp.StatusCode);
            switch (outcome.Kind)
            {
                case ReceiptOutcomeKind.Printed:
                    SetStatus("Kafe QR fişi yazıcıya gönderildi.", StatusKind.Success);
                    break;
                case ReceiptOutcomeKind.Unconfigured:
                    SetStatus("Yazıcı ayarlı değil: kafe QR fişi kağıda basılmadı. Yazıcıyı Ayarlar → Yazıcı sekmesinden seçip kaydettikten sonra yeniden basın.", StatusKind.Warning);
                    break;
                case ReceiptOutcomeKind.Problem:
                    SetStatus(outcome.ProblemText, StatusKind.Error);
                    break;
                default:
                    // Any other kind reports the classifier's Detail text as an error.
                    SetStatus(outcome.Detail, StatusKind.Error);
                    break;
            }
        }
        catch (Exception ex)
        {
            SetStatus(LocalApiErrorText(ex, "Kafe QR fişi yazdırılamadı"), StatusKind.Error);
        }
        finally
        {
            // Re-enabled only while a QR is still loaded.
            PrintReceiptBtn.IsEnabled = _qr is not null;
        }
    }

    /// <summary>
    /// Returns the string "error" property of a JSON object body, else the fallback: {"error":"x"}
    /// gives "x", while [] or {"error":5} give the fallback.
    /// </summary>
    private static async Task<string> ErrorTextAsync(HttpResponseMessage resp, string fallback)
    {
        try
        {
            var obj = await resp.Content.ReadFromJsonAsync<JsonElement>(Json);
            return obj.ValueKind == JsonValueKind.Object
                && obj.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String
                    ? error.GetString() ?? fallback
                    : fallback;
        }
        catch (JsonException)
        {
            return fallback;
        }
    }

    private void OnPrintPoster(object sender, RoutedEventArgs e)
    {
        // Runs synchronously and silently does nothing when no QR is loaded or the dialog is
        // cancelled.
        if (_qr is null || _qrBitmap is null)
            return;

        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // Stops before building anything when the chosen printer looks like a narrow receipt
            // printer.
            if (!A4Printing.CanPrintA4(dialog))
            {
                SetStatus("Seçilen yazıcı dar kağıtlı, fiş yazıcısı gibi görünüyor. A4 afiş için A4 kağıtlı bir yazıcı seçin; fiş için 'Fiş Yazıcıdan Bas'ı kullanın.", StatusKind.Warning);
                return;
            }

            A4Printing.TryPreferA4(dialog);

            var doc = BuildPoster(_qr, _qrBitmap);
            dialog.PrintDocument(doc.DocumentPaginator, BrandContext.Current.AppName + " Kafe QR Afişi");
            SetStatus("A4 afiş yazıcıya gönderildi.", StatusKind.Success);
        }
        catch (Exception ex)
        {
            SetStatus("A4 afiş yazdırılamadı: " + ex.Message, StatusKind.Error);
        }
    }

    private static FixedDocument BuildPoster(CafeQrDto qr, BitmapSource qrBitmap)
    {
        var ink = Brushes.Black;
        // The width is the page width minus 120, and the panel is placed at left 60, which leaves
        // 60-unit margins on both sides.
        var panel = new StackPanel { Width = A4.Width - 120, HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(PosterText(CafeName(qr), 44, FontWeights.Bold, ink, new Thickness(0, 0, 0, 8)));
        panel.Children.Add(PosterText(
            CafePosterText.Headline(BrandContext.Current.AppName),
            28, FontWeights.SemiBold, ink, new Thickness(0, 0, 0, 28)));

        var img = new Image
        {
            Source = qrBitmap,
            Width = PosterQrSize,
            Height = PosterQrSize,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Nearest-neighbour scaling keeps QR module edges sharp when the bitmap is stretched to
        // the poster size, where smoothing would blur them.
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
        panel.Children.Add(img);

        panel.Children.Add(PosterText("Kafe Kodu", 20, FontWeights.Normal, ink, new Thickness(0, 20, 0, 0)));
        var codeText = PosterText(qr.CafeCode, 40, FontWeights.Bold, ink, new Thickness(0, 0, 0, 28));
        // A monospace font keeps similar-looking characters of the code distinct.
        codeText.FontFamily = new FontFamily("Consolas");
        panel.Children.Add(codeText);

        foreach (var line in new[]
        {
            CafePosterText.Step1(BrandContext.Current.AppName),
            CafePosterText.Step2(qr.CafeCode),
            "3) Telefon numaranla giriş yap; hesap öderken 'Müşteri Kartım' QR'ını kasaya göster.",
        })
        {
            var p = PosterText(line, 18, FontWeights.Normal, ink, new Thickness(0, 0, 0, 10));
            // Steps read better left-aligned, so this overrides PosterText's centered default.
            p.TextAlignment = TextAlignment.Left;
            panel.Children.Add(p);
        }

        panel.Children.Add(PosterText(
            CafePosterText.StoreLine(BrandContext.Current.AppName),
            14, FontWeights.SemiBold, ink, new Thickness(0, 24, 0, 0)));

        var page = new FixedPage
        {
            Width = A4.Width,
            Height = A4.Height,
            Background = Brushes.White,
        };
        FixedPage.SetLeft(panel, 60);
        FixedPage.SetTop(panel, 70);
        page.Children.Add(panel);
        // The page is never shown on screen, so layout is forced here before it is handed to the
        // printer.
        page.Measure(A4);
        page.Arrange(new Rect(A4));
        page.UpdateLayout();

        var pageContent = new PageContent();
        ((System.Windows.Markup.IAddChild)pageContent).AddChild(page);

        var doc = new FixedDocument
        {
            DocumentPaginator = { PageSize = A4 },
        };
        doc.Pages.Add(pageContent);
        return doc;
    }

    /// <summary>
    /// Shared poster style: wrapped, centered text stretched to the panel width, so long lines
    /// break inside the margins.
    /// </summary>
    private static TextBlock PosterText(string text, double size, FontWeight weight, Brush? ink, Thickness margin)
        => new()
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            Foreground = ink,
            Margin = margin,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

    private enum StatusKind { Info, Success, Warning, Error }

    private void SetStatus(string message, StatusKind kind)
    {
        StatusText.Text = message;
        // A resource reference (not a fixed brush) lets the colour follow theme resources; Info
        // and any unlisted kind use "Ink2".
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, kind switch
        {
            StatusKind.Success => "StBusy",
            StatusKind.Warning => "StWarn",
            StatusKind.Error => "StExpired",
            _ => "Ink2",
        });
    }

    /// <summary>
    /// Closing raises Closed, which disposes the HttpClient.
    /// </summary>
    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
