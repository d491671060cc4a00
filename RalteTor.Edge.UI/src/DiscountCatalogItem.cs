/*
 * Turns three catalog DTO kinds (promotions, coupons and customer campaigns) into one flat display
 * row with ready-made strings and a status brush. Each From overload chooses which optional rules
 * apply and formats them through the shared helpers. The rules are joined with " · ", so a rule
 * with no data drops out of the line. The label and the colour both come from the same eligibility
 * status string.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace RalteTor.Edge.UI;

internal sealed record DiscountCatalogItem(
    string Name, string ValueText, string RuleText,
    string EligibilityLabel, string EligibilityReason,
    Brush EligibilityBrush, string LocalUsageText)
{
    /// <summary>
    /// Used only for month names in Window; amounts in the interpolated strings follow the thread's
    /// current culture instead.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Promotion rules keep a fixed order: basket minimum, date window, hours, offline flag,
    /// unbounded flag. The offline flag always yields one of its two texts, so this rule line is
    /// never empty.
    /// </summary>
    public static DiscountCatalogItem From(PromotionCatalogDto row)
        => new(
            row.Name,
            Value(row.Type, row.Value),
            JoinRules(
                row.MinBasket is { } min ? $"Min. sepet ₺{min:N2}" : null,
                Window(row.StartsAt, row.EndsAt),
                Hours(row.StartTime, row.EndTime),
                row.OfflineAllowed ? "Çevrimdışı kullanılabilir" : "Çevrimiçi gerekli",
                row.IsUnbounded ? "Süresiz · sınırsız" : null),
            MapEligibilityLabel(row.Eligibility),
            row.EligibilityReason,
            MapEligibilityBrush(row.Eligibility),
            $"Bu kasada {row.LocalUsageCount:N0} kullanım · ₺{row.LocalDiscountTotal:N2} indirim (snapshot: {row.CloudUsageCount:N0})");

    public static DiscountCatalogItem From(CouponCatalogDto row)
        => new(
            row.Name,
            Value(row.Type, row.Value),
            JoinRules(
                row.MinAmount is { } min ? $"Min. tutar ₺{min:N2}" : null,
                row.MaxDiscount is { } max ? $"Tavan ₺{max:N2}" : null,
                Window(row.StartsAt, row.EndsAt)),
            MapEligibilityLabel(row.Eligibility),
            row.EligibilityReason,
            MapEligibilityBrush(row.Eligibility),
            $"Bu kasada {row.LocalUsageCount:N0} kullanım · ₺{row.LocalDiscountTotal:N2} net indirim (snapshot: {row.CloudUsageCount:N0})");

    /// <summary>
    /// Any Type other than "birthday" is labelled as an hour-range campaign. Customer campaigns
    /// carry no local usage figures, so that text is empty.
    /// </summary>
    public static DiscountCatalogItem From(CustomerCampaignCatalogDto row)
        => new(
            row.Name,
            $"%{row.DiscountPercent:N0}",
            JoinRules(
                row.Type == "birthday" ? "Doğum günü" : "Saat aralığı",
                Hours(row.StartTime, row.EndTime),
                Window(row.StartsOn, row.EndsOn),
                row.StacksWithVisitDiscount ? "Ziyaret indirimiyle birleşebilir" : "Yüksek indirim seçilir"),
            MapEligibilityLabel(row.Eligibility),
            row.EligibilityReason,
            MapEligibilityBrush(row.Eligibility),
            "");

    /// <summary>
    /// Only "percentage" becomes a percent with no decimals; every other type is shown as a lira
    /// amount with two decimals.
    /// </summary>
    private static string Value(string type, decimal value)
        => type == "percentage" ? $"%{value:N0}" : $"₺{value:N2}";

    private static string Window(DateTimeOffset? starts, DateTimeOffset? ends)
    {
        if (!starts.HasValue && !ends.HasValue) return "";
        // A missing end shows as "…", so a window with only a start reads as that day and month, a
        // dash, then "…". Times are converted to the machine's local zone before formatting.
        return $"{starts?.ToLocalTime().ToString("dd MMM", Tr) ?? "…"} – {ends?.ToLocalTime().ToString("dd MMM", Tr) ?? "…"}";
    }

    /// <summary>
    /// Both ends are needed; a half-given hour range is left out entirely.
    /// </summary>
    private static string Hours(string? start, string? end)
        => string.IsNullOrWhiteSpace(start) || string.IsNullOrWhiteSpace(end) ? "" : $"{start}–{end}";

    private static string JoinRules(params string?[] values)
        => string.Join(" · ", values.Where(value => !string.IsNullOrWhiteSpace(value)));

    // Server owns the rule; the badge colour is status semantics only.
    private static string MapEligibilityLabel(string eligibility) => eligibility switch
    {
        "eligible_now" => "ŞİMDİ UYGUN",
        "checkout_context" or "customer_context" => "HESAPTA KESİNLEŞİR",
        "upcoming" => "YAKLAŞAN",
        "expired" => "SÜRESİ DOLDU",
        "offline_unavailable" => "ÇEVRİMDIŞI KAPALI",
        "outside_schedule" => "ŞU AN KAPALI",
        "limit_reached" => "LİMİT DOLDU",
        _ => "PASİF"
    };

    /// <summary>
    /// Only "eligible_now" gets StBusy, and the context and upcoming states get StWarn. Every other
    /// status, unknown ones included, gets StExpired, matching the label fallback.
    /// </summary>
    private static Brush MapEligibilityBrush(string eligibility) => (Brush)Application.Current.Resources[eligibility switch
    {
        "eligible_now" => "StBusy",
        "checkout_context" or "customer_context" or "upcoming" => "StWarn",
        _ => "StExpired"
    }];
}
