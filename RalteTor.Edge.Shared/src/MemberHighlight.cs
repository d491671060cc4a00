namespace RalteTor.Edge.Shared;

/// <summary>
/// Üye masa vurgusunun ortak kuralları: seçili varyant ve rozet metni.
/// </summary>
public static class MemberHighlight
{
    /// <summary>
    /// Seçilmiş vurgu varyantı.
    /// </summary>
    public const MemberHighlightVariant Selected = MemberHighlightVariant.GoldFrame;

    /// <summary>Rozet metnindeki üye kelimesi; karşılaştırma tr-TR kültürüyle yapılır.</summary>
    private const string MemberWord = "Üye";
    /// <summary>
    /// Turkish casing is used because the invariant culture maps "I" and "İ" differently, which
    /// would make the "üye" suffix check unreliable.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Rozet metni: ★ + seviye adı + " Üye" — seviye adı "Üye" ile bitiyorsa tekrar
    /// eklenmez, boş/boşluk ise yalnız "★ Üye".</summary>
    public static string BadgeText(string? tierName)
    {
        // A null tier is treated like an empty one, giving the plain "★ Üye" badge.
        var name = (tierName ?? "").Trim();
        if (name.Length == 0) return "★ " + MemberWord;
        // Both sides are lowered with the same culture, then compared ordinally. Example: "Gold
        // Üye" keeps its own suffix, while "Gold" becomes "★ Gold Üye".
        return name.ToLower(Tr).EndsWith(MemberWord.ToLower(Tr), System.StringComparison.Ordinal)
            ? "★ " + name
            : "★ " + name + " " + MemberWord;
    }

    /// <summary>Tooltip metni: rozet metninin ★'suz hali.</summary>
    public static string TooltipText(string? tierName)
    {
        // Every badge starts with "★ " (one char plus a space), so dropping two chars always
        // leaves the name without the star.
        var badge = BadgeText(tierName);
        return badge[2..];
    }

    /// <summary>
    /// Altın kenarlık uygulanır mı? Yalnız dolu masada ve varyant yalnız-glow değilse.
    /// </summary>
    public static bool UsesGoldBorder(MemberHighlightVariant variant, bool calmOccupied)
        => calmOccupied && variant != MemberHighlightVariant.GlowOnly;

    /// <summary>Altın dolgu varyantı mı?</summary>
    public static bool UsesGoldFill(MemberHighlightVariant variant)
        => variant == MemberHighlightVariant.GoldFill;

    /// <summary>Glow uygulanıyor mu? (Altın dolgu varyantında hayır.)</summary>
    public static bool UsesGlow(MemberHighlightVariant variant)
        => variant != MemberHighlightVariant.GoldFill;
}
