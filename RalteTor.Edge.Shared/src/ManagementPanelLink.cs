using System;
using System.Text.Json.Serialization;

namespace RalteTor.Edge.Shared;

/// <summary>
/// İşletme yönetim panelinin açılış URL'si — one-shot bilet URL <i>path</i>'ında değil
/// fragment'ta taşınır.
/// </summary>
public static class ManagementPanelLink
{
    /// <summary>Bilet değişim yolu.</summary>
    public const string ExchangePath = "/auth/exchange";

    /// <summary>Taban URL verilmediğinde kullanılan panel adresi.</summary>
    public const string DefaultBaseUrl = "https://app.venuecloud.example";

    /// <summary>Şifremi unuttum panel yolu.</summary>
    public const string ForgotPasswordPath = "/forgot-password";

    /// <summary>Personel yönetimi sayfa yolu (deep link hedefi).</summary>
    public const string StaffPath = "/users";

    /// <summary>Şifremi unuttum sayfasının şemasız adresi (host + yol).</summary>
    public static string ForgotPasswordAddress
        => new Uri(DefaultBaseUrl).Host + ForgotPasswordPath;

    /// <summary>Sadakat raporu sekmesi (deep link hedefi).</summary>
    public const string LoyaltyReportPath = "/reports?tab=loyalty";

    /// <summary>Sadakat hatırlatıcıları ayar sekmesi (deep link hedefi).</summary>
    public const string LoyaltyRemindersPath = "/settings?tab=loyalty";

    /// <summary>Masalar ekranı (deep link hedefi).</summary>
    public const string TablesPath = "/tables";

    public static string Build(string? baseUrl, string ticket)
        => $"{(string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim()).TrimEnd('/')}" +
           $"{ExchangePath}#t={ticket}";

    /// <summary>
    /// Exchange URL'sinin biletsiz köküne göreli deep link: kök + "/" + path.
    /// Kök çözülemezse veya path boşsa null.
    /// </summary>
    public static string? BuildDeepLink(string? exchangeUrl, string? path)
    {
        if (!string.IsNullOrWhiteSpace(path)
            && RootOf(exchangeUrl) is { } root)
            return root + "/" + path.Trim().TrimStart('/');
        // A whitespace-only path or an unresolvable root gives null rather than a link to the bare
        // panel root.
        return null;
    }

    /// <summary>
    /// Exchange URL'sindeki bilet (fragment) ve exchange yolu hariç kök.
    /// </summary>
    public static string? RootOf(string? exchangeUrl)
    {
        if (string.IsNullOrWhiteSpace(exchangeUrl)) return null;
        // The fragment is cut first so the ticket can never end up in the root or in a deep link.
        var hash = exchangeUrl.IndexOf('#');
        var main = hash >= 0 ? exchangeUrl[..hash] : exchangeUrl;
        // LastIndexOf with ignored case finds the exchange path even if the base URL itself
        // contains the same text earlier. When the path is absent, the whole URL minus its
        // fragment is treated as the root.
        var at = main.LastIndexOf(ExchangePath, StringComparison.OrdinalIgnoreCase);
        // Trailing slashes are trimmed so BuildDeepLink can always add a single "/".
        return (at >= 0 ? main[..at] : main).TrimEnd('/');
    }

    /// <summary>
    /// URL bilet değişim yolunu içeriyor mu?
    /// </summary>
    public static bool IsExchangeUrl(string? url)
        => url is not null && url.Contains(ExchangePath, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Yönetim paneli açılış hatalarının kullanıcı metinleri ve durum kodu eşlemesi.
/// </summary>
public static class ManagementPanelMessages
{
    /// <summary>Bağlantı yokken gösterilen ipucu.</summary>
    public const string OfflineHint =
        "Yönetim paneli internet bağlantısı ister — bağlantı gelince Yenile'ye basın.";

    /// <summary>WebView2 Runtime yükleyici adresi.</summary>
    public const string RuntimeDownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    /// <summary>Hız sınırına takılınca gösterilen ipucu.</summary>
    public const string RateLimitedHint =
        "Çok sık denendi, birkaç saniye bekleyin.";

    /// <summary>429 sonrası otomatik yeniden denemeden önce beklenen süre.</summary>
    public static readonly TimeSpan RateLimitRetryDelay = TimeSpan.FromSeconds(3);

    /// <summary>
    /// HTTP durum kodunu hata türüne eşler: 0 yerel erişilemez, 503 çevrimdışı,
    /// 401/403 yetkisiz, 429 hız sınırı, diğerleri bulut hatası.
    /// </summary>
    public static ManagementPanelFailure FromStatusCode(int statusCode)
        => statusCode switch
        {
            0 => ManagementPanelFailure.LocalUnavailable,
            503 => ManagementPanelFailure.Offline,
            401 or 403 => ManagementPanelFailure.Forbidden,
            429 => ManagementPanelFailure.RateLimited,
            _ => ManagementPanelFailure.CloudError,
        };


    /// <summary>
    /// Başlık + açıklama + WebView2 indirme bağlantısının gösterilip gösterilmeyeceği.
    /// </summary>
    public static (string Title, string Hint, bool ShowRuntimeDownload) Describe(
        ManagementPanelFailure failure) => failure switch
        {
            ManagementPanelFailure.Offline =>
                ("İnternet bağlantısı yok", OfflineHint, false),
            ManagementPanelFailure.LocalUnavailable =>
                ("Edge Core'a ulaşılamıyor",
                 "Yönetim paneli internet bağlantısı ister — bağlantı gelince "
                 + "Yenile'ye basın. Sorun sürerse Edge Core servisinin çalıştığını kontrol edin.", false),
            ManagementPanelFailure.Forbidden =>
                ("Bu kullanıcı paneli açamaz",
                 "Web yönetim paneli için yetkiniz yok. Yetkiyi işletme sahibinden isteyin.", false),
            ManagementPanelFailure.RateLimited =>
                ("Çok sık denendi",
                 "Çok sık denendi, birkaç saniye bekleyin. Panel birkaç saniye "
                 + "içinde kendiliğinden bir kez daha denenecek.", false),
            ManagementPanelFailure.RuntimeMissing =>
                ("WebView2 bileşeni kurulu değil",
                 "Yönetim panelini bu bilgisayarda açabilmek için Microsoft Edge "
                 + "WebView2 Runtime gerekir. Aşağıdaki bağlantıdan kurun, sonra "
                 + "Yenile'ye basın.", true),
            ManagementPanelFailure.SessionResetFailed =>
                ("Panel güvenli açılamadı",
                 "Önceki panel oturumu temizlenemediği için güvenlik gereği panel "
                 + "açılmadı. Yenile'ye basın; sorun sürerse kasa uygulamasını kapatıp "
                 + "yeniden açın.", false),
            _ => ("Bulut şu an cevap veremiyor",
                 "Yönetim paneli bileti alınamadı. Biraz sonra Yenile'ye basıp tekrar deneyin.", false),
        };
}
