/*
 * A WPF window for composing a push announcement (title, message and audience). It asks a local
 * HTTP service for the expected reach and posts the send with an idempotency key.
 * RefreshPreviewAsync stores the reach in _preview, which gates the send button, shapes the
 * confirmation text and supplies the expected count in the request. ApplySendResult routes each
 * outcome. Success clears the draft and rotates the key. An uncertain outcome holds the payload in
 * _pending, locks the composer and turns the button into a retry that reuses the same key. Other
 * failures keep the text but rotate the key. Discarding a held delivery needs confirmation and
 * then re-queries the reach.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RalteTor.Edge.UI;

public partial class AppBroadcastWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Deserialized from the preview response, or built locally for offline and unparseable
    /// replies. Count defaults to 0, so a missing count keeps the send button disabled.
    /// </summary>
    public sealed record AudiencePreview(bool Ok, int Count = 0, bool PushEnabled = false, string? Error = null, string? Message = null);

    /// <summary>
    /// RecipientCount is mapped explicitly to "recipients_count" because the snake_case policy
    /// would otherwise expect "recipient_count".
    /// </summary>
    public sealed record SendResult(bool Ok, long? BroadcastId = null, [property: JsonPropertyName("recipients_count")] int RecipientCount = 0, bool Replayed = false, string? Error = null, string? Message = null);

    /// <summary>
    /// Used here only to format the length counters in OnTextChanged.
    /// </summary>
    private const int TitleMax = 60;
    private const int MessageMax = 200;

    /// <summary>
    /// Selects the brush set in ShowBanner.
    /// </summary>
    private enum BannerKind { Success, Warning, Danger }

    // A delivery whose outcome is uncertain on this station, held until the
    // operator retries or discards it.
    private sealed record PendingBroadcast(string Audience, string Title, string Message);

    /// <summary>
    /// Web defaults give case-insensitive matching, and the snake_case policy maps fields such as
    /// "push_enabled" to PushEnabled.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    /// <summary>
    /// One client shared by every instance, pointed at the loopback service. When the 30-second
    /// timeout expires, the call throws TaskCanceledException, which the callers treat as offline.
    /// </summary>
    private static readonly HttpClient LocalHttp = new()
    {
        BaseAddress = new Uri("http://127.0.0.1:9477"),
        Timeout = TimeSpan.FromSeconds(30),
    };
    // Fallback brushes: used where a theme resource is missing (TryFindResource
    // below), keeping the banner coherent.
    private static readonly Brush SuccessSoftFallback =
        new SolidColorBrush(Color.FromArgb(34, 22, 163, 74));
    private static readonly Brush SuccessInkFallback = new SolidColorBrush(Color.FromRgb(22, 163, 74));
    private static readonly Brush WarnSoftFallback =
        new SolidColorBrush(Color.FromArgb(38, 245, 158, 11));
    private static readonly Brush WarnInkFallback = new SolidColorBrush(Color.FromRgb(217, 119, 6));
    private static readonly Brush DangerSoftFallback =
        new SolidColorBrush(Color.FromArgb(38, 220, 38, 38));
    private static readonly Brush DangerInkFallback = new SolidColorBrush(Color.FromRgb(220, 38, 38));

    /// <summary>
    /// Sent by AddAuth as a header; a blank token sends no header at all.
    /// </summary>
    private readonly string _stationToken;
    /// <summary>
    /// AudienceLabel shows any value it does not match as all members.
    /// </summary>
    private string _audience = "all";
    private AudiencePreview? _preview;
    /// <summary>
    /// Incremented on every refresh so that only the latest preview response is applied.
    /// </summary>
    private int _previewVersion;
    private bool _sending;
    /// <summary>
    /// Kept across retries of a held delivery and replaced only in ResetDraft, so each new draft
    /// gets its own key.
    /// </summary>
    private string _idempotencyKey = Guid.NewGuid().ToString("N");
    // The single accepted-but-uncertain delivery, held until the operator
    // retries it or discards it (see PendingBroadcast/HoldPending).
    private PendingBroadcast? _pending;

    public AppBroadcastWindow(Window owner, string stationToken)
    {
        InitializeComponent();
        Owner = owner;
        _stationToken = stationToken;
        // The first reach query waits for Loaded, and OnAudienceChanged ignores events before
        // IsLoaded, so radio state set while loading does not start a second fetch.
        Loaded += async (_, _) => await RefreshPreviewAsync();
    }

    private async void OnAudienceChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton rb || rb.Tag is not string audience || !IsLoaded)
        {
            return;
        }
        _audience = audience;
        await RefreshPreviewAsync();
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire during InitializeComponent before every named element exists, so it
        // bails out until all four are set.
        if (TitleCountText is null || MessageCountText is null
            || TitleBox is null || BodyBox is null)
        {
            return;
        }
        TitleCountText.Text = $"{TitleBox.Text.Length}/{TitleMax}";
        MessageCountText.Text = $"{BodyBox.Text.Length}/{MessageMax}";
        UpdateSendButton();
    }

    private async Task RefreshPreviewAsync()
    {
        // Example: two quick audience changes start versions 1 and 2. If response 1 arrives last,
        // it sees _previewVersion 2 and is dropped.
        var version = ++_previewVersion;
        ReachText.Text = "Ulaşım tahmini yükleniyor…";
        // The button stays disabled while loading; UpdateSendButton re-evaluates it once the
        // current response is applied.
        SendButton.IsEnabled = false;
        AudiencePreview preview;
        try
        {
            using var req = new HttpRequestMessage(
                HttpMethod.Get,
                "/api/local/app-broadcasts/audience?audience=" + Uri.EscapeDataString(_audience));
            AddAuth(req);
            using var resp = await LocalHttp.SendAsync(req);
            var raw = await resp.Content.ReadAsStringAsync();
            // The HTTP status is not checked, so an error body from the service becomes the
            // preview. An empty or malformed body becomes cloud_error.
            preview = Parse<AudiencePreview>(raw) ?? new AudiencePreview(false, Error: "cloud_error");
        }
        catch (HttpRequestException)
        {
            preview = new AudiencePreview(false, Error: "offline");
        }
        catch (TaskCanceledException)
        {
            preview = new AudiencePreview(false, Error: "offline");
        }
        if (version != _previewVersion)
        {
            return;
        }
        _preview = preview;
        ReachText.Text = FormatReach(preview);
        UpdateSendButton();
    }

    private void UpdateSendButton()
    {
        if (SendButton is null || BodyBox is null)
        {
            return;
        }
        // While a delivery is held, the button is its retry and stays enabled.
        SendButton.IsEnabled = !_sending
            && (_pending is not null
                || (_preview is { Ok: true, PushEnabled: true, Count: > 0 }
                    && BodyBox.Text.Trim().Length > 0));
    }

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        // A held delivery is retried as-is with the SAME key, so the cloud
        // replays the original outcome instead of double-sending.
        var payload = _pending;
        if (payload is null)
        {
            // A usable preview puts the customer count in the confirmation; otherwise the dialog
            // asks whether to send anyway.
            var replace = _preview is { Ok: true, PushEnabled: true, Count: > 0 };
            var reachLine = replace
                ? $"{_preview!.Count} müşteriye gidecek."
                : "Ulaşım tahmini alınamadı — yine de gönderilsin mi?";
            var result = MessageBox.Show(this,
                $"Kitle: {AudienceLabel(_audience)}\n{reachLine}\n\n" +
                "Gönderilen bildirim geri alınamaz. Devam edilsin mi?",
                "Duyuruyu gönder",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question,
                MessageBoxResult.Cancel);
            if (result != MessageBoxResult.OK)
            {
                return;
            }
            // Title and body are captured as typed, without trimming.
            payload = new PendingBroadcast(_audience, TitleBox.Text, BodyBox.Text);
        }

        // While set, this disables the button and makes OnClose and OnDiscardPending do nothing.
        _sending = true;
        UpdateSendButton();
        SendResult sendResult;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "/api/local/app-broadcasts");
            AddAuth(req);
            req.Content = JsonContent.Create(new
            {
                audience = payload.Audience,
                title = payload.Title,
                message = payload.Message,
                idempotency_key = _idempotencyKey,
                expected_audience_count = _preview is { Ok: true } ? _preview?.Count : null,
            });
            using var resp = await LocalHttp.SendAsync(req);
            var raw = await resp.Content.ReadAsStringAsync();
            sendResult = Parse<SendResult>(raw) ?? new SendResult(false, Error: "cloud_error");
        }
        catch (HttpRequestException)
        {
            sendResult = new SendResult(false, Error: "offline");
        }
        catch (TaskCanceledException)
        {
            sendResult = new SendResult(false, Error: "offline");
        }
        finally
        {
            // Cleared before ApplySendResult so the final UpdateSendButton can re-enable the
            // button.
            _sending = false;
        }
        ApplySendResult(sendResult, payload);
        UpdateSendButton();
    }

    private void ApplySendResult(SendResult result, PendingBroadcast payload)
    {
        if (result.Ok)
        {
            ResetDraft(clearText: true);
            ShowBanner(FormatSuccess(result), BannerKind.Success);
            return;
        }

        // Trace: a first send that returns "offline" is held with a Danger banner. A retry that
        // then returns "validation" stays held, with a Warning banner. A retry that returns
        // "conflict" falls through to a normal reset.
        var resendingHeld = _pending is not null;
        var unresolved = IsUncertain(result.Error)
            || (resendingHeld && result.Error is not ("conflict" or "broadcast_failed"));
        if (unresolved)
        {
            HoldPending(payload);
            ShowBanner(
                FormatError(result.Error, result.Message)
                    + " Duyuru bulutta oluşmuş olabilir; \"Tekrar dene\" aynı duyuruyu "
                    + "ikinci kez göndermeden tamamlar.",
                IsUncertain(result.Error) ? BannerKind.Danger : BannerKind.Warning);
            return;
        }

        // A definite failure keeps the text for editing but rotates the key, so the next send
        // counts as a new broadcast.
        ResetDraft(clearText: false);
        ShowBanner(
            FormatError(result.Error, result.Message),
            result.Error is "rate_limited" or "validation" or "conflict"
                ? BannerKind.Warning
                : BannerKind.Danger);
    }

    /// <summary>True when the outcome is unknown and the cloud may have
    /// recorded a broadcast: retrying may double-send, so the message is held
    /// for the SAME-key retry rather than discarded.</summary>
    public static bool IsUncertain(string? error) =>
        error is "offline" or "cloud_error";

    /// <summary>Holds an accepted-but-uncertain delivery: drafting is paused,
    /// the primary button becomes the safe retry (same key ⇒ replay), and the
    /// operator may instead discard after an explicit confirmation.</summary>
    private void HoldPending(PendingBroadcast payload)
    {
        _pending = payload;
        // Reflect the held message in the controls so a discard/retry reuses
        // it faithfully rather than the (now stale) composer state.
        _audience = payload.Audience;
        TitleBox.Text = payload.Title;
        BodyBox.Text = payload.Message;
        // Radios are matched by Tag equality; if no tag equals the held audience, none is checked.
        foreach (var rb in new[] { AudienceAll, AudienceActive, AudienceInactive, AudienceBirthday })
        {
            rb.IsChecked = Equals(rb.Tag, payload.Audience);
        }
        // Locking keeps the controls identical to the held payload until it is retried or
        // discarded.
        SetDraftLocked(true);

        SendButton.Content = "Tekrar dene";
        DiscardButton.Visibility = Visibility.Visible;
    }

    /// <summary>Clears the held delivery and resets drafting and the
    /// primary button. <paramref name="clearText"/> also empties the
    /// composer (the definitive-success path).</summary>
    private void ResetDraft(bool clearText)
    {
        _pending = null;
        // A fresh key ensures the next send cannot replay the previous outcome.
        _idempotencyKey = Guid.NewGuid().ToString("N");
        SetDraftLocked(false);

        SendButton.Content = "Duyuruyu Gönder";
        DiscardButton.Visibility = Visibility.Collapsed;
        if (clearText)
        {
            // Clearing raises TextChanged, which refreshes the counters and the send button.
            TitleBox.Text = "";
            BodyBox.Text = "";
        }
    }

    private void SetDraftLocked(bool locked)
    {
        TitleBox.IsReadOnly = locked;
        BodyBox.IsReadOnly = locked;
        foreach (var rb in new[] { AudienceAll, AudienceActive, AudienceInactive, AudienceBirthday })
        {
            rb.IsEnabled = !locked;
        }
    }

    private async void OnDiscardPending(object sender, RoutedEventArgs e)
    {
        // Ignored during a send, because ApplySendResult could hold the payload again right after
        // the reset.
        if (_sending)
        {
            return;
        }
        var result = MessageBox.Show(this,
            "Önceki duyuru müşterilere gitmiş olabilir. Vazgeçip yeni bir duyuru yazarsanız " +
            "ikisi birden gidebilir. Devam edilsin mi?",
            "Duyurudan vazgeç",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }
        // Text is kept but the key is renewed. The preview is re-queried because the held state
        // may have left it stale, and the refresh also re-evaluates the button.
        ResetDraft(clearText: false);
        StatusBanner.Visibility = Visibility.Collapsed;
        await RefreshPreviewAsync();
    }

    private void AddAuth(HttpRequestMessage req)
    {
        if (!string.IsNullOrWhiteSpace(_stationToken))
        {
            // TryAddWithoutValidation adds the header without checking the format of its value.
            req.Headers.TryAddWithoutValidation("X-Edge-Auth", _stationToken);
        }
    }

    /// <summary>
    /// Returns null for blank or malformed input (and for a JSON null literal), and callers
    /// substitute a cloud_error result.
    /// </summary>
    private static T? Parse<T>(string? raw) where T : class
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<T>(raw, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static string FormatReach(AudiencePreview? preview)
    {
        if (preview is not { Ok: true })
        {
            // A null preview reaches FormatError(null, null) and gets the generic no-response
            // text.
            return FormatError(preview?.Error, preview?.Message);
        }
        if (!preview.PushEnabled)
        {
            return "Mobil bildirim altyapısı bu işletmede kapalı; duyuru gönderilemez.";
        }
        if (preview.Count <= 0)
        {
            return "Bu kitlede uygulamayı kullanan ve duyuru almayı kabul eden müşteri yok.";
        }
        return $"Bu duyuru {preview.Count} müşteriye gidecek.";
    }

    public static string FormatSuccess(SendResult result) =>
        result.Replayed
            ? "Bu duyuru zaten gönderilmişti; müşterilere ikinci kez gitmedi."
            : $"Duyuru {result.RecipientCount} müşteriye gönderiliyor.";

    /// <summary>
    /// Order matters. offline, forbidden, stale and conflict use their own wording first, and only
    /// stale uses the server message. After that, any non-blank server message wins. For example,
    /// ("rate_limited", "Wait") yields "Wait", while ("rate_limited", null) yields the built-in
    /// text.
    /// </summary>
    public static string FormatError(string? error, string? serverMessage) =>
        error switch
        {
            "offline" => "İnternet yok; duyuru internet gelince gönderilebilir.",
            "forbidden" =>
                "Duyuru göndermek için yetkiniz yok (Kampanyalar yetkisi gerekir) veya kasa buluta bağlı değil.",
            "stale" => string.IsNullOrWhiteSpace(serverMessage)
                ? "Kasa verisi sıfırlandı; duyuru gönderilemedi."
                : serverMessage,
            "conflict" => "Bu gönderim başka bir duyuruyla karıştı; duyuruyu yeniden yazıp gönderin.",
            _ when !string.IsNullOrWhiteSpace(serverMessage) => serverMessage!,
            "rate_limited" => "Çok kısa sürede çok fazla istek gönderildi; birkaç saniye sonra tekrar deneyin.",
            _ => "Bulut şu an yanıt vermiyor; biraz sonra tekrar deneyin.",
        };

    /// <summary>
    /// Labels the audience in the confirmation dialog; unknown values fall back to all members.
    /// </summary>
    private static string AudienceLabel(string audience) => audience switch
    {
        "active_30" => "Aktif üyeler",
        "inactive_30" => "Uzun süredir gelmeyen üyeler",
        "birthday_today" => "Doğum gününde olan üyeler",
        _ => "Uygulamayı kullanan tüm üyeler",
    };

    // Inline status banner, coloured by kind: success, warning or danger.
    private void ShowBanner(string message, BannerKind kind)
    {
        StatusBanner.Visibility = Visibility.Visible;
        StatusBannerText.Text = message;
        // Success uses a fixed soft background and the StBusy resource for both border and text;
        // the other kinds look up three separate theme resources.
        var (background, border, text) = kind switch
        {
            BannerKind.Success => (
                SuccessSoftFallback,
                TryFindResource("StBusy") as Brush ?? SuccessInkFallback,
                TryFindResource("StBusy") as Brush ?? SuccessInkFallback),
            BannerKind.Warning => (
                TryFindResource("WarnSoft") as Brush ?? WarnSoftFallback,
                TryFindResource("WarnLine") as Brush ?? WarnInkFallback,
                TryFindResource("StWarn") as Brush ?? WarnInkFallback),
            _ => (
                TryFindResource("DangerSoft") as Brush ?? DangerSoftFallback,
                TryFindResource("DangerLine") as Brush ?? DangerInkFallback,
                TryFindResource("StExpired") as Brush ?? DangerInkFallback),
        };
        StatusBanner.Background = background;
        StatusBanner.BorderBrush = border;
        StatusBannerText.Foreground = text;
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        // Closing is ignored while a send is in flight, so the window stays until ApplySendResult
        // has run.
        if (!_sending)
        {
            Close();
        }
    }
}
