/*
 * Supplies the poster and instruction texts for a cafe's QR, filling in the app name or cafe code,
 * plus a check for customer-card payloads.
 */
namespace RalteTor.Edge.Shared;

public static class CafePosterText
{
    public const string Step3 =
        "3) Telefon numaranla giriş yap; hesap öderken 'Müşteri Kartım' QR'ını kasaya göster.";

    public const string CodeLabel = "Kafe Kodu";

    public const string CafeCodeMissing =
        "Kafe kodu henüz buluttan gelmedi. İnternet bağlantısını kontrol edip birkaç dakika sonra tekrar deneyin.";

    public const string CustomerCardPrefix = "TORSAZO:";

    /// <summary>
    /// A variant of Step2 that carries no code and instead refers to the code printed above it.
    /// </summary>
    public const string Step2WithoutCode =
        "2) 'Kafeni Seç' ekranında 'QR Kodu Okut'a bas ve bu kodu okut (ya da üstteki kafe kodunu elle yaz).";

    public static string Headline(string appName) =>
        $"{appName} uygulamasıyla puan kazan";

    public static string Step1(string appName) =>
        $"1) {appName} uygulamasını indir ve aç.";

    public static string StoreLine(string appName) =>
        $"Google Play: {appName}  •  App Store: {appName}";

    public static string Step2(string cafeCode) =>
        $"2) 'Kafeni Seç' ekranında 'QR Kodu Okut'a bas ve bu kodu okut (ya da kafe kodunu yaz: {cafeCode}).";

    /// <summary>
    /// Trims first and matches the prefix ignoring case, so leading spaces or lower-case prefix
    /// letters still match; null or blank input is rejected.
    /// </summary>
    public static bool IsCustomerCardPayload(string? payload) =>
        !string.IsNullOrWhiteSpace(payload) &&
        payload.Trim().StartsWith(CustomerCardPrefix, StringComparison.OrdinalIgnoreCase);
}
