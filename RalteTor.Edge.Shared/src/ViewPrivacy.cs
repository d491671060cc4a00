using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Salt görünüm katmanı gizlilik eşlemesi — Gizlilik ayarlarındaki durumu
/// masa / sipariş kartı metinlerine çevirir. Tüm formatlama burada tek
/// noktadan yapılır.
/// <para>
/// Fiyat ve süre gizliliği ayrı ayrı değerlendirilir — biri gizli diğeri
/// açık olabileceği için her biri kendi bayrağı/maskesine sahip.
/// </para>
/// <para>
/// Gizli değer boş hücre olarak değil, her zaman görünür bir maskeyle (<see cref="PriceMask"/>,
/// <see cref="DurationMask"/>) temsil edilir.
/// </para>
/// </summary>
public static class ViewPrivacy
{
    /// <summary>Gizli fiyat hücresi için sabit maske (dört nokta).</summary>
    public const string PriceMask = "••••";

    /// <summary>Gizli süre hücresi için sabit maske (saat:dakika biçimine paralel).</summary>
    public const string DurationMask = "••:••";

    /// <summary>Gizli tutarın yanında gösterilen bağlam ('Ayarlar'da gizlendi').</summary>
    public const string HiddenTooltip = "Ayarlar'dan gizlendi";

    public static string GetKey(this FeedPrivacyMode mode) => mode switch
    {
        FeedPrivacyMode.EventsOnly => "events_only",
        FeedPrivacyMode.Hidden => "hidden",
        _ => "show_amounts",
    };

    public static string GetLabel(this FeedPrivacyMode mode) => mode switch
    {
        FeedPrivacyMode.EventsOnly => "Yalnız olay (ör. 'Masa 3 kapandı')",
        FeedPrivacyMode.Hidden => "Akışı gösterme",
        _ => "Tutarları göster",
    };

    /// <summary>Anahtar veya bilinen Türkçe etiketten <see cref="FeedPrivacyMode"/> üretir.</summary>
    public static FeedPrivacyMode ParseFeedMode(string raw)
    {
        // Empty or unrecognised input falls back to ShowAmounts, so a missing setting shows the
        // amounts.
        if (string.IsNullOrWhiteSpace(raw)) return FeedPrivacyMode.ShowAmounts;
        var trimmed = raw.Trim();
        // Both the stored key and the Turkish label from GetLabel are accepted, so a value saved
        // from either source parses back to the same mode.
        if (string.Equals(trimmed, "events_only", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "eventsonly", System.StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("Yalnız olay", System.StringComparison.OrdinalIgnoreCase))
            return FeedPrivacyMode.EventsOnly;
        if (string.Equals(trimmed, "hidden", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "none", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "Akışı gösterme", System.StringComparison.OrdinalIgnoreCase))
            return FeedPrivacyMode.Hidden;
        return FeedPrivacyMode.ShowAmounts;
    }

    /// <summary>Akış şeridi görünür mü? Yalnız <see cref="FeedPrivacyMode.Hidden"/> kipinde gizlenir.</summary>
    public static bool IsFeedStripVisible(FeedPrivacyMode mode) => mode != FeedPrivacyMode.Hidden;

    /// <summary>
    /// Ayrı fiyat/süre bayrakları kaydedilmemişse tek <c>hide_amounts_on_devices</c>
    /// değerine düşer — eski ayarların davranışı korunur.
    /// </summary>
    public static (bool HidePrices, bool HideDurations) ResolveSplitFlags(bool legacyAmountsHidden, bool? savedPricesHidden, bool? savedDurationsHidden)
    {
        // A saved split flag always wins. The legacy single flag applies only to the flags that
        // were never saved, and each one falls back on its own.
        var prices = savedPricesHidden ?? legacyAmountsHidden;
        var durations = savedDurationsHidden ?? legacyAmountsHidden;
        return (prices, durations);
    }

    /// <summary>
    /// Tutar metnini gizlilik kipine göre döner: boş metin için boş, fiyat gizliyse
    /// sabit maske (<see cref="PriceMask"/>), aksi halde metnin kendisi.
    /// </summary>
    public static string FormatPrice(string amountText, bool hidePrices)
    {
        if (string.IsNullOrWhiteSpace(amountText)) return string.Empty;
        if (!hidePrices) return amountText;
        return PriceMask;
    }

    /// <summary>Fiyat gizli ise maske; aksi halde boşsa placeholder (kartlar "—" gösterir).</summary>
    public static string FormatPriceOrPlaceholder(string amountText, bool hidePrices)
    {
        // Unlike FormatPrice, a hidden price is masked even when the text is empty, so a card
        // never shows that there is nothing behind the mask.
        if (hidePrices) return PriceMask;
        return string.IsNullOrWhiteSpace(amountText) ? "—" : amountText;
    }

    /// <summary>Süre gizli ve masa dolu ise maske; değilse ham süre (boş masada süre yoktur).</summary>
    public static string FormatDuration(string timeText, bool hideDurations, bool isOccupied = true)
    {
        if (string.IsNullOrWhiteSpace(timeText)) return string.Empty;
        // A free table keeps its raw time text even when durations are hidden. Only occupied
        // tables are masked.
        if (hideDurations && isOccupied) return DurationMask;
        return timeText;
    }

    /// <summary>
    /// Gizli değerin bağlam metni (tooltip / erişilebilirlik açıklaması).
    /// Bir şey gizli değilse <c>null</c> döner.
    /// </summary>
    public static string GetPrivacyTooltip(bool isHidden) => isHidden ? HiddenTooltip : null;

    /// <summary>
    /// Ad maskelemesi — boşlukla ayrılmış her token'ın ilk harfi kalır; ilk token'a
    /// '**', sonrakilere '*' eklenir ('Ad Soyad' -> 'A** S*').
    /// </summary>
    public static string MaskName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        // Splitting on a null separator array splits on any whitespace, and RemoveEmptyEntries
        // guarantees that every token has at least one character, so tokens[i][0] is always valid.
        var tokens = name.Split(default(char[]?), System.StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) return string.Empty;
        var masked = new string[tokens.Length];
        for (var i = 0; i < tokens.Length; i++)
        {
            var initial = tokens[i][0];
            // Only the first token gets two stars. Each mask keeps just the initial, so the length
            // of the name is never revealed.
            masked[i] = i == 0 ? $"{initial}**" : $"{initial}*";
        }

        return string.Join(' ', masked);
    }

    /// <summary>
    /// <paramref name="maskNames"/> açıksa <see cref="MaskName"/>, değilse kırpılmış adı döner.
    /// </summary>
    public static string MaskNameIf(string name, bool maskNames)
    {
        if (string.IsNullOrWhiteSpace(name))
            return string.Empty;
        if (!maskNames)
            return name.Trim();
        return MaskName(name);
    }

    /// <summary>
    /// Masa / seçim satırına <i>müşteri adı</i> yazar; "Walk-in" maskelenmez, diğer adlar
    /// <paramref name="maskNames"/> açıksa maskelenir. Kasa personeli için
    /// <see cref="FormatCashierStatus"/>.
    /// </summary>
    public static string FormatCustomerLabel(string rawCustomerName, bool maskNames)
    {
        if (string.IsNullOrWhiteSpace(rawCustomerName))
            return string.Empty;
        var t = rawCustomerName.Trim();
        // The "Walk-in" match ignores case, but the output is always the canonical "Walk-in" and
        // is never masked.
        if (string.Equals(t, "Walk-in", System.StringComparison.OrdinalIgnoreCase))
            return "Walk-in";
        if (!maskNames)
            return t;
        return MaskName(t);
    }

    /// <summary>
    /// Kullanıcı adını (gerekirse maskeli) ve varsa rol etiketini "ad • rol" biçiminde döner;
    /// ad yoksa "Vardiya kapalı", <c>Açık</c> maskelenmez.
    /// </summary>
    public static string FormatUserWithRole(string userName, string roleLabel, bool maskNames)
    {
        if (string.IsNullOrWhiteSpace(userName))
            return "Vardiya kapalı";
        var t = userName.Trim();
        var displayName = string.Equals(t, "Açık", System.StringComparison.OrdinalIgnoreCase)
            ? "Açık"
            : (maskNames ? MaskName(t) : t);
        if (!string.IsNullOrWhiteSpace(roleLabel))
            return displayName + " • " + roleLabel.Trim();
        return displayName;
    }

    /// <summary>
    /// Durum çubuğunda kasa personeli gösterimi — ad maskNames ile uyumlu;
    /// <c>Açık</c> değeri maskelenmez.
    /// </summary>
    public static string FormatCashierStatus(string userName, bool maskNames)
    {
        if (string.IsNullOrWhiteSpace(userName))
            return "Kasiyer: —";
        var t = userName.Trim();
        if (string.Equals(t, "Açık", System.StringComparison.OrdinalIgnoreCase))
            return "Kasiyer: Açık";
        var display = maskNames ? MaskName(t) : t;
        return "Kasiyer: " + display;
    }

    private static readonly Regex BracketedAmountRegex = new Regex(
        @"\s*\[[^\]]*(?:₺|TL)[^\]]*\]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ParenCommaAmountRegex = new Regex(
        @",\s*[+-]?(?:₺\s*\d[\d.,]*|\d[\d.,]*\s*(?:₺|TL))(?=\s*\))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ParenAmountBeforeWordRegex = new Regex(
        @"(?<=\()\s*[+-]?(?:₺\s*\d[\d.,]*|\d[\d.,]*\s*(?:₺|TL))\s+(?=\p{L})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex PureAmountParenRegex = new Regex(
        @"\s*\([^)]*(?:₺|TL)[^)]*\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex MiddleDotAmountWithMethodRegex = new Regex(
        @"\s*[·•—-]\s*[+-]?(?:₺\s*\d[\d.,]*|\d[\d.,]*\s*(?:₺|TL))(?:\s*\([^)]*\))?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex InlineCurrencyRegex = new Regex(
        @"\s*[+-]?(?:₺\s*\d[\d.,]*|\d[\d.,]*\s*(?:₺|TL))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex MultiSpaceRegex = new Regex(@"\s{2,}", RegexOptions.Compiled);

    /// <summary>
    /// Akış mesajındaki tutar ifadelerini (₺ / TL) ayıklar; fazla boşlukları ve
    /// sonda kalan ayırıcıyı temizler.
    /// </summary>
    public static string StripAmounts(string? message)
    {
        // Each pass removes one amount shape, and the order matters. Bracketed and parenthesised
        // forms go first so that the broad InlineCurrencyRegex at the end can't strip only the
        // number and leave an empty "()" or "[]" behind.
        if (string.IsNullOrWhiteSpace(message)) return string.Empty;
        var s = message;
        s = BracketedAmountRegex.Replace(s, string.Empty);
        // This drops a trailing ", 120 TL" just before a closing parenthesis and keeps the words
        // before the comma. For example, "(Kart, 120 TL)" becomes "(Kart)".
        s = ParenCommaAmountRegex.Replace(s, string.Empty);
        // An amount at the start of a parenthesis is removed only when a letter follows it, so
        // "(120 TL nakit)" becomes "(nakit)".
        s = ParenAmountBeforeWordRegex.Replace(s, string.Empty);
        // Any parenthesis that still holds ₺ or TL after the earlier passes is removed whole,
        // including its text.
        s = PureAmountParenRegex.Replace(s, string.Empty);
        // A separator, the amount and an optional payment-method parenthesis that follows are
        // removed together. For example, "Masa 3 · 120 TL (Kart)" becomes "Masa 3".
        s = MiddleDotAmountWithMethodRegex.Replace(s, string.Empty);
        s = InlineCurrencyRegex.Replace(s, string.Empty);
        // The earlier removals can leave double spaces behind, so runs of whitespace are collapsed
        // to one space before the trailing-separator check.
        s = MultiSpaceRegex.Replace(s, " ").Trim();
        // A removed amount can leave a dangling " ·" or " —" at the end. Only these two separators
        // are trimmed, and only once.
        if (s.EndsWith(" ·", System.StringComparison.Ordinal) || s.EndsWith(" —", System.StringComparison.Ordinal))
        {
            s = s.Substring(0, s.Length - 2).TrimEnd();
        }
        return s;
    }

    /// <summary>
    /// Akışa gönderilecek gövdeyi gizlilik kipine göre döner:
    /// <list type="bullet">
    /// <item><see cref="FeedPrivacyMode.ShowAmounts"/> — olduğu gibi.</item>
    /// <item><see cref="FeedPrivacyMode.EventsOnly"/> — eventOnlyVariant, yoksa tutarsız fallback (<see cref="StripAmounts"/>).</item>
    /// <item><see cref="FeedPrivacyMode.Hidden"/> — boş döner.</item>
    /// </list>
    /// </summary>
    public static string FormatFeedEvent(string? fullMessage, FeedPrivacyMode mode, string? eventOnlyVariant = null)
    {
        if (string.IsNullOrWhiteSpace(fullMessage)) return string.Empty;
        return mode switch
        {
            FeedPrivacyMode.EventsOnly =>
                !string.IsNullOrWhiteSpace(eventOnlyVariant)
                    ? eventOnlyVariant!.Trim()
                    : StripAmounts(fullMessage),
            FeedPrivacyMode.Hidden => string.Empty,
            _ => fullMessage,
        };
    }

    public static string FormatFeedLine(string? timestamp, string? fullMessage, FeedPrivacyMode mode, string? eventOnlyVariant = null)
    {
        var body = FormatFeedEvent(fullMessage, mode, eventOnlyVariant);
        // When the body is empty, which includes Hidden mode, the whole line is dropped and no
        // lone timestamp is shown.
        if (string.IsNullOrEmpty(body)) return string.Empty;
        return string.IsNullOrWhiteSpace(timestamp)
            ? body
            : $"{timestamp} → {body}";
    }

    /// <summary>Ayarlar ekranındaki seçim için tüm geçerli feed modları (sırası korunmalı).</summary>
    public static IReadOnlyList<FeedPrivacyMode> AllFeedModes { get; } =
    [
        FeedPrivacyMode.ShowAmounts,
        FeedPrivacyMode.EventsOnly,
        FeedPrivacyMode.Hidden,
    ];
}
