/*
 * Pure text formatting for campaign and promotion screens: type and state labels, discount, time
 * window and date text, and a one-line list subtitle that joins them with " · ". Money and Tr come
 * from TariffFormats through the static import. Sync wording is delegated to the tariff labels so
 * both lists read alike.
 */
using static RalteTor.Edge.Shared.TariffFormats;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Kampanya/promosyon ekranlarının saf biçimlendirmesi. Para/gün/senkron sözcükleri ürün
/// listesiyle ORTAK (<see cref="TariffFormats"/>, <see cref="CampaignDays"/>).
/// </summary>
public static class CampaignFormats
{
    /// <summary>
    /// Unknown types are shown as their raw value. Only a null type falls back to "—".
    /// </summary>
    public static string TypeLabel(string type) =>
        type switch
        {
            "percentage" => "Yüzde indirim",
            "fixed" => "Tutar indirimi",
            "happy_hour" => "Mutlu saat",
            "birthday" => "Doğum günü",
            _ => type ?? "—",
        };

    public static string StateLabel(bool isActive) => isActive ? "Aktif" : "Pasif";

    /// <summary>
    /// Promosyon türüne göre indirim metni: yüzde = "%" + sayı, sabit = <c>Money</c>
    /// biçiminde tutar.
    /// </summary>
    public static string DiscountText(string type, decimal value) =>
        type == "fixed" ? Money(value) : "%" + value.ToString("0.##", Tr);

    /// <summary>Müşteri kampanyası indirim yüzdesi (<c>"%" + sayı</c>).</summary>
    public static string Percent(decimal value) => "%" + value.ToString("0.##", Tr);

    /// <summary>"18:00–23:00" veya alanlardan biri boşken gün boyu.</summary>
    public static string WindowText(string? startTime, string? endTime) =>
        string.IsNullOrWhiteSpace(startTime) || string.IsNullOrWhiteSpace(endTime)
            ? "gün boyu"
            : $"{startTime}–{endTime}";

    /// <summary>
    /// A null date renders as "—".
    /// </summary>
    public static string DateText(DateTimeOffset? value) =>
        value?.ToString("dd.MM.yyyy", Tr) ?? "—";

    public static string ListSubtitle(PromotionManageView promotion) =>
        string.Join(" · ", DiscountText(promotion.Type, promotion.Value), CampaignDays.DescribeIso(promotion.DaysOfWeek), WindowText(promotion.StartTime, promotion.EndTime));

    /// <summary>
    /// Unlike the promotion subtitle, this one has no time window and describes days through
    /// DescribeCarbon rather than DescribeIso.
    /// </summary>
    public static string ListSubtitle(CustomerCampaignManageView campaign) =>
        string.Join(" · ", TypeLabel(campaign.Type), Percent(campaign.DiscountPercent), CampaignDays.DescribeCarbon(campaign.DaysOfWeek));
}

public static class CampaignSyncLabels
{
    public static string Describe(string syncState) => TariffSyncLabels.Describe(syncState);

    /// <summary>
    /// Any state outside the four listed, including an unknown one, is explained as being identical
    /// to the cloud.
    /// </summary>
    public static string Explain(string syncState) =>
        syncState switch
        {
            "conflict" => "Bu kayıt için cihaz ile cloud arasında fark var.",
            "failed" => "Bu kaydın son değişikliği cloud'a gönderilemedi.",
            "syncing" => "Bu kaydın değişiklikleri şu anda cloud'a gönderiliyor.",
            "pending" => "Bu kaydın değişiklikleri cloud'a gönderilmeyi bekliyor.",
            _ => "Bu kayıt cloud ile aynı.",
        };
}
