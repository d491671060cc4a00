/*
 * A dialog that sends a customer message to one table's session or, in broadcast mode, to every
 * open table, by calling local agent endpoints over HTTP. Message templates are fetched when the
 * window loads and again after the template editor closes, and they only feed the preview hint.
 * The template key is chosen with radio buttons, and the "custom" key adds title and body inputs.
 * OnSend checks custom text, posts a JSON body with an idempotency key, parses the reply into one
 * of the nested records, and turns it into a coloured banner through the static Format* functions.
 * The _sending flag blocks a second send and Cancel while a request is in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

/// <summary>
/// Masada oturan müşteriye (ya da tüm açık masalara) mesaj gönderir.
/// UI yalnız edge-agent yerel endpointlerini çağırır.
/// </summary>
public partial class CustomerMessageWindow : FluentWindow
{
    /// <summary>
    /// Web defaults make property matching case-insensitive on read, and snake_case_lower maps
    /// record members such as RecipientsCount to "recipients_count" in the agent's JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    // Tema sözlüğünde kaynak bulunamazsa kullanılan yedek renkler.
    private static readonly Brush SuccessSoftFallback = new SolidColorBrush(Color.FromArgb(34, 0x16, 0xA3, 0x4A));
    /// <summary>
    /// The ink brushes are opaque and serve as both border and text colour when a theme key is
    /// missing. The soft brushes carry alpha 34 or 38 out of 255, so they only tint the banner
    /// background.
    /// </summary>
    private static readonly Brush SuccessInkFallback = new SolidColorBrush(Color.FromRgb(0x16, 0xA3, 0x4A));
    private static readonly Brush WarnSoftFallback = new SolidColorBrush(Color.FromArgb(38, 0xF5, 0x9E, 0x0B));
    private static readonly Brush WarnInkFallback = new SolidColorBrush(Color.FromRgb(0xD9, 0x77, 0x06));
    private static readonly Brush DangerSoftFallback = new SolidColorBrush(Color.FromArgb(38, 0xDC, 0x26, 0x26));
    private static readonly Brush DangerInkFallback = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));

    // Toplu gönderim uzun sürebileceği için ayrı, uzun zaman aşımlı yerel istemci.
    private static readonly HttpClient BroadcastHttp = new()
    {
        BaseAddress = new Uri("http://127.0.0.1:9477"),
        Timeout = TimeSpan.FromMinutes(3),
    };

    /// <summary>
    /// Used for template loads, the template editor and sends. In broadcast mode this is
    /// BroadcastHttp.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Broadcast windows pass 0 here and a null session, and both are still serialized into the
    /// request body.
    /// </summary>
    private readonly long _tableId;
    private readonly long? _sessionId;
    /// <summary>
    /// Starting key before any radio button fires. It is sent verbatim as template_key.
    /// </summary>
    private string _selectedTemplate = "treat";
    /// <summary>
    /// Set from just before the first await of a send until its finally block runs.
    /// </summary>
    private bool _sending;
    // Broadcast modu: tüm açık masalara gönderim.
    private bool _broadcast;
    /// <summary>
    /// Assigned only by ForAllOpenTables. It is sent as X-Edge-Auth on template loads and broadcast
    /// sends, but never on single-table sends.
    /// </summary>
    private string? _stationToken;
    /// <summary>
    /// 32 hex characters (Guid format "N"), sent both as a header and as a body field. It is kept
    /// across failed attempts so a retry reuses it.
    /// </summary>
    private string _idempotencyKey = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Stays empty until the first load succeeds, and is replaced wholesale on every load.
    /// </summary>
    private IReadOnlyList<TemplateText> _templates = Array.Empty<TemplateText>();

    /// <summary>
    /// Init-only, so an object initializer sets it after the constructor has finished. That is why
    /// it is read in the Loaded handler and not in the constructor.
    /// </summary>
    public bool CanEditTemplates { get; init; }

    /// <summary>
    /// Factory for broadcast mode: it uses the shared three-minute client, table id 0 and no
    /// session.
    /// </summary>
    public static CustomerMessageWindow ForAllOpenTables(Window owner, string? stationToken, bool canEditTemplates)
    {
        // The initializer assigns the private fields after the constructor body, including its
        // first UpdateTemplateUi call, has already run with _broadcast false.
        var window = new CustomerMessageWindow(BroadcastHttp, 0, null, "Tüm açık masalar")
        {
            Owner = owner,
            _broadcast = true,
            _stationToken = stationToken,
            CanEditTemplates = canEditTemplates,
        };

        // Tek masaya özel süre/sipariş/hesap şablonları toplu gönderimde gösterilmez.
        window.TplTimeWarning.Visibility = Visibility.Collapsed;
        window.TplOrderReady.Visibility = Visibility.Collapsed;
        window.TplBillReady.Visibility = Visibility.Collapsed;

        return window;
    }

    /// <summary>
    /// Single-table constructor. The caller supplies the client, whose base address decides which
    /// agent is called.
    /// </summary>
    public CustomerMessageWindow(HttpClient http, long tableId, long? sessionId, string tableName)
    {
        InitializeComponent();
        _http = http;
        _tableId = tableId;
        _sessionId = sessionId;

        var title = $"{tableName} — Müşteriye mesaj";
        Title = title;
        HeaderTitle.Text = title;

        // Runs before any templates exist, so a non-custom selection shows the generic hint text.
        UpdateTemplateUi();

        // Şablonlar yerel agent'tan yüklenir; yüklenemezse genel açıklama metni gösterilir.
        Loaded += async (_, _) =>
        {
            EditTemplatesButton.Visibility = CanEditTemplates ? Visibility.Visible : Visibility.Collapsed;
            // ConfigureAwait(true) keeps the continuation on the UI thread, which
            // LoadTemplatesAsync needs because it updates controls.
            await LoadTemplatesAsync().ConfigureAwait(true);
        };
    }

    /// <summary>
    /// Only the JSON "ok" field is checked, not the HTTP status. A blank body, ok=false or a
    /// missing list all leave an empty template list.
    /// </summary>
    private async Task LoadTemplatesAsync()
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "/api/local/customer-message-templates");
            if (!string.IsNullOrWhiteSpace(_stationToken))
            {
                req.Headers.TryAddWithoutValidation("X-Edge-Auth", _stationToken);
            }

            using var resp = await _http.SendAsync(req).ConfigureAwait(true);
            var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(true);
            // A blank body is treated like a failed response rather than passed to the
            // deserializer.
            var parsed = string.IsNullOrWhiteSpace(raw)
                ? null
                : JsonSerializer.Deserialize<TemplatesResponse>(raw, Json);
            _templates = (parsed?.Ok == true ? parsed.Templates : null) ?? new List<TemplateText>();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Transport errors, timeouts and malformed JSON fall back to no templates. Other
            // exception types are not caught here.
            _templates = Array.Empty<TemplateText>();
        }

        // Runs on both paths so the hint reflects whatever list was just stored.
        UpdateTemplateUi();
    }

    /// <summary>
    /// The editor is modal, so the reload starts only after it closes and shows any edited titles
    /// or bodies in the hint.
    /// </summary>
    private async void OnEditTemplates(object sender, RoutedEventArgs e)
    {
        var editor = new MessageTemplatesWindow(this, _http, _stationToken);
        editor.ShowDialog();
        await LoadTemplatesAsync().ConfigureAwait(true);
    }

    public string CurrentIdempotencyKey => _idempotencyKey;

    /// <summary>
    /// The radio button's Tag holds the template key. Senders without a string Tag are ignored.
    /// </summary>
    private void OnTemplateChanged(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton r && r.Tag is string t)
        {
            _selectedTemplate = t;
            UpdateTemplateUi();
        }
    }

    /// <summary>XAML event'i (RadioButton.Checked) kurucu InitializeComponent
    /// tamamlanmadan da tetiklenebilir; adlandırılmış elemanların hazır olup
    /// olmadığı önce kontrol edilir.</summary>
    private void UpdateTemplateUi()
    {
        if (CustomInputPanel is null || TemplateHintBorder is null || TemplateHintTitle is null)
        {
            return;
        }

        // "custom" is matched ignoring case, while the template lookup below compares keys
        // exactly.
        var isCustom = string.Equals(_selectedTemplate, "custom", StringComparison.OrdinalIgnoreCase);
        CustomInputPanel.Visibility = isCustom ? Visibility.Visible : Visibility.Collapsed;

        TemplateHintBorder.Visibility = isCustom ? Visibility.Collapsed : Visibility.Visible;
        if (!isCustom)
        {
            TemplateHintTitle.Text = "Seçili şablon: " + TemplateLabel(_selectedTemplate);
            // Case-sensitive match, and the first entry wins if the agent returns duplicate keys.
            var template = _templates.FirstOrDefault(t => t.Key == _selectedTemplate);
            TemplateHintText.Text = template is null
                ? "Hazır şablon metni müşterinin telefonuna ve uygulama kutusuna gönderilir."
                : template.Title + " — " + template.Body;
        }
    }

    /// <summary>
    /// Keys without a Turkish label are shown as the raw key.
    /// </summary>
    private static string TemplateLabel(string template) => template switch
    {
        "treat" => "İkram",
        "time_warning" => "Süre uyarısı",
        "order_ready" => "Sipariş hazır",
        "bill_ready" => "Hesap hazır",
        "thank_you" => "Teşekkür",
        "custom" => "Serbest metin",
        _ => template,
    };

    /// <summary>
    /// Counters only display lengths against the 60 and 200 limits; the limits are enforced in
    /// OnSend. The null checks cover TextChanged firing while InitializeComponent is still building
    /// the controls.
    /// </summary>
    private void OnCustomTextChanged(object sender, TextChangedEventArgs e)
    {
        if (TitleCountText is not null && TitleBox is not null)
        {
            TitleCountText.Text = $"{TitleBox.Text.Length}/60";
        }
        if (BodyCountText is not null && BodyBox is not null)
        {
            BodyCountText.Text = $"{BodyBox.Text.Length}/200";
        }
    }

    /// <summary>
    /// Template sends skip all text checks. Custom sends need a non-blank body, and the title may
    /// be empty.
    /// </summary>
    private async void OnSend(object sender, RoutedEventArgs e)
    {
        if (_sending)
        {
            return;
        }

        var isCustom = string.Equals(_selectedTemplate, "custom", StringComparison.OrdinalIgnoreCase);
        string? trimmedTitle = null;
        string? trimmedBody = null;
        if (isCustom)
        {
            trimmedTitle = TitleBox.Text.Trim();
            trimmedBody = BodyBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(trimmedBody))
            {
                ShowBanner("Serbest metin gönderiminde mesaj metni zorunludur.", isSuccess: false, isWarning: true);
                return;
            }
            // Limits apply after trimming. For example, a 62-character title with one space at
            // each end trims to 60 and passes.
            if (trimmedTitle.Length > 60 || trimmedBody.Length > 200)
            {
                ShowBanner("Başlık en fazla 60, mesaj metni en fazla 200 karakter olabilir.", isSuccess: false, isWarning: true);
                return;
            }
            if (ContainsUrl(trimmedTitle) || ContainsUrl(trimmedBody))
            {
                ShowBanner("Mesaj metninde bağlantı (http://, https://, www.) kullanılamaz.", isSuccess: false, isWarning: true);
                return;
            }
        }

        // Set before the first await, so a second click during the request returns at the top.
        _sending = true;
        SendButton.IsEnabled = false;
        SendButton.Content = "Gönderiliyor...";

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _broadcast ? "/api/local/customer-messages/broadcast" : "/api/local/customer-messages");
            // The same key also goes into the body as idempotency_key.
            req.Headers.TryAddWithoutValidation("Idempotency-Key", _idempotencyKey);
            // İstasyon tokenı yalnız toplu gönderimde X-Edge-Auth başlığıyla iletilir.
            if (_broadcast && !string.IsNullOrWhiteSpace(_stationToken))
            {
                req.Headers.TryAddWithoutValidation("X-Edge-Auth", _stationToken);
            }
            // The Json options field is not passed here. The literal snake_case names survive
            // JsonContent's web defaults because camel casing only lowers the first letter, and
            // null members are written as JSON nulls.
            req.Content = JsonContent.Create(new
            {
                session_id = _sessionId,
                table_id = _tableId,
                template_key = _selectedTemplate,
                custom_title = isCustom && !string.IsNullOrWhiteSpace(trimmedTitle) ? trimmedTitle : null,
                message = isCustom ? trimmedBody : null,
                idempotency_key = _idempotencyKey,
            });

            using var resp = await _http.SendAsync(req).ConfigureAwait(true);
            var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(true);

            if (_broadcast)
            {
                // Null for an empty or non-JSON body, which routes to the error banner below.
                var summary = ParseBroadcast(raw);
                if (resp.IsSuccessStatusCode && summary is not null)
                {
                    // Anahtar yalnız tüm masalara sorunsuz gidince yenilenir; aksi halde
                    // aynı anahtarla yeniden deneme gönderilmiş masaları tekrarlamaz.
                    if (summary.TablesSent > 0 && summary.TablesFailed == 0 && summary.Error is null)
                    {
                        _idempotencyKey = Guid.NewGuid().ToString("N");
                    }
                    // Example: 3 tables sent and 1 failed gives isSuccess true and isWarning true,
                    // so the banner is amber. 0 sent is also amber, never green.
                    ShowBanner(FormatBroadcastMessage(summary), isSuccess: summary.TablesSent > 0,
                        isWarning: summary.TablesSent == 0 || summary.TablesFailed > 0);
                    return;
                }
                // With no parsable summary the error code is null, so the text falls back to the
                // HTTP status code.
                ShowBanner(FormatErrorMessage(summary?.Error, null, (int)resp.StatusCode),
                    isSuccess: false, isWarning: false);
                return;
            }

            var parsed = ParseResponse(raw);
            if (resp.IsSuccessStatusCode && parsed?.Ok == true)
            {
                // Sonraki gönderim için anahtarı yenile.
                _idempotencyKey = Guid.NewGuid().ToString("N");
                // FormatSuccessMessage receives the counts and returns the banner text.
                var message = FormatSuccessMessage(parsed.RecipientsCount, parsed.PushReachableCount);
                // Example: 2 recipients with 0 push-reachable is success plus warning, shown
                // amber. 0 recipients is a warning without success, also amber.
                var partial = parsed.RecipientsCount <= 0 || parsed.PushReachableCount <= 0;
                ShowBanner(message, isSuccess: parsed.RecipientsCount > 0, isWarning: partial);
                return;
            }

            // Reached for a non-2xx status, ok=false or an unparsable body. The idempotency key is
            // kept for the retry.
            var errorMessage = FormatErrorMessage(parsed?.Error, parsed?.Message, (int)resp.StatusCode);
            ShowBanner(errorMessage, isSuccess: false, isWarning: false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Connection failures and timeouts, including the three-minute broadcast timeout, are
            // reported as the offline message with status 503.
            ShowBanner(FormatErrorMessage("offline", null, 503), isSuccess: false, isWarning: false);
        }
        catch (Exception ex)
        {
            // Any other exception shows its raw message after a fixed prefix.
            ShowBanner("Mesaj gönderilemedi: " + ex.Message, isSuccess: false, isWarning: false);
        }
        finally
        {
            // The finally block runs on every early return inside the try, so the button is always
            // restored.
            _sending = false;
            SendButton.IsEnabled = true;
            SendButton.Content = "Gönder";
        }
    }

    /// <summary>Başarılı gönderim mesajı; telefona bildirim gidemediyse mesajın
    /// uygulama içi kutuda görüneceği belirtilir. Test için saf fonksiyon.</summary>
    public static string FormatSuccessMessage(int recipientsCount, int pushReachableCount)
    {
        // With zero or fewer recipients the push count is not consulted at all.
        if (recipientsCount <= 0)
        {
            return "Bu masada uygulamaya bağlı müşteri yok";
        }
        var message = $"Mesaj {recipientsCount} müşteriye gönderildi";
        if (pushReachableCount <= 0)
        {
            message += " (telefona bildirim gitmedi, uygulama içi kutuda görünecek)";
        }
        return message;
    }

    /// <summary>Hata koduna göre kullanıcıya gösterilecek Türkçe mesaj. Test için saf
    /// fonksiyon — WPF penceresi olmadan doğrulanabilir.</summary>
    public static string FormatErrorMessage(string? errorCode, string? serverMessage, int statusCode = 0)
    {
        // The error code is matched first, and several codes prefer a non-blank server message.
        // Unknown or null codes fall through to the status code. For example, ("x", null, 429)
        // gives the rate-limit text, and (null, "busy", 500) returns "busy".
        return errorCode switch
        {
            "offline" or "unpaired" => "İnternet yok, mesaj gönderilemez.",
            "no_active_session" => "Bu masada aktif oturum bulunamadı.",
            "session_not_synced" => "Oturum henüz buluta ulaşmadı. Lütfen birkaç saniye bekleyip tekrar deneyin.",
            "stale" => !string.IsNullOrWhiteSpace(serverMessage)
                ? serverMessage
                : "Bu oturum bulutta zaman aşımına uğramış (16 saatten eski).",
            "validation" => !string.IsNullOrWhiteSpace(serverMessage)
                ? serverMessage
                : "Doğrulama hatası: mesaj metni zorunludur; başlık en fazla 60, metin en fazla 200 karakter olmalı ve bağlantı içermemelidir.",
            "rate_limited" => !string.IsNullOrWhiteSpace(serverMessage)
                ? serverMessage
                : "Çok kısa sürede çok fazla istek gönderildi; birkaç saniye sonra tekrar deneyin.",
            "forbidden" or "FORBIDDEN" or "unauthenticated" or "AUTH_REQUIRED" => "Bu işlem için yetkiniz yok veya cihaz buluta yetkili değil.",
            "cloud_error" => !string.IsNullOrWhiteSpace(serverMessage)
                ? serverMessage
                : "Bulut sunucusu şu an yanıt vermiyor, lütfen tekrar deneyin.",
            _ => statusCode switch
            {
                503 => "İnternet yok, mesaj gönderilemez.",
                429 => "Çok kısa sürede çok fazla istek gönderildi; birkaç saniye sonra tekrar deneyin.",
                401 or 403 => "Bu işlem için yetkiniz yok veya cihaz buluta yetkili değil.",
                _ => string.IsNullOrWhiteSpace(serverMessage) ? "Mesaj gönderilemedi, lütfen tekrar deneyin." : serverMessage,
            },
        };
    }

    private static bool ContainsUrl(string text) =>
        text.Contains("http://", StringComparison.OrdinalIgnoreCase)
        || text.Contains("https://", StringComparison.OrdinalIgnoreCase)
        || text.Contains("www.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The warning flag overrides success: green is used only when isSuccess is true and isWarning
    /// is false.
    /// </summary>
    private void ShowBanner(string message, bool isSuccess, bool isWarning)
    {
        StatusBanner.Visibility = Visibility.Visible;
        StatusBannerText.Text = message;

        // Başarı yeşil, uyarı amber, hata kırmızı tonla gösterilir.
        if (isSuccess && !isWarning)
        {
            // The success background always uses the fallback tint, while border and text look up
            // the StBusy theme brush.
            StatusBanner.Background = SuccessSoftFallback;
            StatusBanner.BorderBrush = TryFindResource("StBusy") as Brush ?? SuccessInkFallback;
            StatusBannerText.Foreground = TryFindResource("StBusy") as Brush ?? SuccessInkFallback;
        }
        else if (isWarning)
        {
            StatusBanner.Background = TryFindResource("WarnSoft") as Brush ?? WarnSoftFallback;
            StatusBanner.BorderBrush = TryFindResource("WarnLine") as Brush ?? WarnInkFallback;
            StatusBannerText.Foreground = TryFindResource("StWarn") as Brush ?? WarnInkFallback;
        }
        else
        {
            StatusBanner.Background = TryFindResource("DangerSoft") as Brush ?? DangerSoftFallback;
            StatusBanner.BorderBrush = TryFindResource("DangerLine") as Brush ?? DangerInkFallback;
            StatusBannerText.Foreground = TryFindResource("StExpired") as Brush ?? DangerInkFallback;
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Ignored while a send is running. Setting DialogResult closes a window that was opened
        // with ShowDialog.
        if (!_sending)
        {
            DialogResult = false;
        }
    }

    /// <summary>Toplu gönderim özeti.</summary>
    public sealed record BroadcastSummary(
        bool Ok,
        string? Error = null,
        int TablesSent = 0,
        int TablesWithoutApp = 0,
        int TablesFailed = 0,
        int RecipientsCount = 0,
        int PushReachableCount = 0,
        List<string>? FailedTables = null);

    /// <summary>Toplu gönderim sonuç metni. Test için saf fonksiyon.</summary>
    public static string FormatBroadcastMessage(BroadcastSummary summary)
    {
        // Checks run in order: offline with nothing sent, offline after partial sending, nothing
        // sent and nothing failed, then the normal summary with optional extras.
        if (summary.Error == "offline" && summary.TablesSent == 0)
        {
            return FormatErrorMessage("offline", null, 503);
        }

        if (summary.Error == "offline")
        {
            // The key is not renewed when Error is set (see OnSend), so a retry reuses it, and the
            // text tells staff that already-served tables will not get a second message.
            return $"Mesaj {summary.TablesSent} masada {summary.RecipientsCount} müşteriye gönderildi, sonra internet kesildi. Kalan masalar için yeniden Gönder'e basın; gönderilmiş masalara ikinci mesaj gitmez.";
        }

        if (summary.TablesSent == 0 && summary.TablesFailed == 0)
        {
            // TablesWithoutApp separates "open tables exist but none have the app" from "no open
            // tables".
            return summary.TablesWithoutApp > 0
                ? "Açık masalarda uygulamaya bağlı müşteri yok, mesaj gönderilmedi."
                : "Açık masa yok, mesaj gönderilmedi.";
        }

        var message = $"Mesaj {summary.TablesSent} masada {summary.RecipientsCount} müşteriye gönderildi.";
        if (summary.TablesWithoutApp > 0)
        {
            message += $" {summary.TablesWithoutApp} masada uygulamalı müşteri yok.";
        }
        if (summary.TablesFailed > 0)
        {
            // The failed table names are appended only when the list is present and non-empty.
            var failedList = summary.FailedTables is { Count: > 0 } list
                ? " (" + string.Join(", ", list) + ")"
                : "";
            message += $" {summary.TablesFailed} masaya gönderilemedi{failedList}; bu masalara biraz sonra tek tek gönderebilirsiniz.";
        }
        return message;
    }

    /// <summary>
    /// Returns null for a blank body or a JsonException. Other deserializer exceptions are not
    /// caught.
    /// </summary>
    private static BroadcastSummary? ParseBroadcast(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<BroadcastSummary>(raw, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Same contract as ParseBroadcast, but for the single-table reply shape.
    /// </summary>
    private static LocalCustomerMessageResponse? ParseResponse(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<LocalCustomerMessageResponse>(raw, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // Yalnız bu pencerenin okuduğu yanıt alanları.
    private sealed record LocalCustomerMessageResponse(
        bool Ok,
        int RecipientsCount = 0,
        int PushReachableCount = 0,
        bool Replayed = false,
        string? Error = null,
        string? Message = null);

    /// <summary>
    /// Templates is null when the agent omits the list, and LoadTemplatesAsync turns that into an
    /// empty list.
    /// </summary>
    private sealed record TemplatesResponse(bool Ok, List<TemplateText>? Templates = null);

    /// <summary>Yerel agent şablon DTO'su; Key istek gövdesindeki template_key
    /// değeri, Title ve Body ön izlemede gösterilen metindir.</summary>
    public sealed record TemplateText(string Key, string Title, string Body);
}
