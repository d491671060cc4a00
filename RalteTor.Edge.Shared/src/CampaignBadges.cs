/*
 * Turns a promotion or customer campaign row into up to two derived badges and a multi-line
 * tooltip. Both public Derive overloads reduce the row to its sync state and active flag and pass
 * them to one private builder, so badge order is the same for both kinds. The Tooltip overloads
 * build their lines from CampaignFormats and CampaignSyncLabels.
 */
namespace RalteTor.Edge.Shared;

/// <summary>
/// Promosyon ve müşteri kampanyası satırının TÜREV rozetleri: senkron durumu rozeti önce,
/// Pasif sonra.
/// </summary>
public static class CampaignBadges
{
    public static IReadOnlyList<CatalogBadge> Derive(PromotionManageView promotion) =>
        Derive(promotion.SyncState, promotion.IsActive);

    public static IReadOnlyList<CatalogBadge> Derive(CustomerCampaignManageView campaign) =>
        Derive(campaign.SyncState, campaign.IsActive);

    /// <summary>
    /// Example: state "failed" with isActive false gives [Senkron hatası (Warn), Pasif (Muted)]. An
    /// up-to-date active row gives an empty list.
    /// </summary>
    private static IReadOnlyList<CatalogBadge> Derive(string syncState, bool isActive)
    {
        var badges = new List<CatalogBadge>(capacity: 2);
        // Any state other than the four listed, including an unrecognised string, gets no sync
        // badge, so it is shown the same as an up-to-date row.
        var syncBadge = syncState switch
        {
            "conflict" => new CatalogBadge("Çakışma var", TariffBadgeTone.Danger),
            "failed" => new CatalogBadge("Senkron hatası", TariffBadgeTone.Warn),
            "syncing" => new CatalogBadge("Senkronize ediliyor", TariffBadgeTone.Info),
            "pending" => new CatalogBadge("Senkron bekliyor", TariffBadgeTone.Muted),
            _ => null,
        };
        if (syncBadge is not null) badges.Add(syncBadge);
        if (!isActive) badges.Add(new CatalogBadge("Pasif", TariffBadgeTone.Muted));
        return badges;
    }

    public static string Tooltip(PromotionManageView promotion)
    {
        // The name, subtitle, state and sync lines are added first in that order. The local-only
        // and pending lines are appended only when they apply, and all lines are joined with "\n".
        var parts = new List<string>
        {
            promotion.Name,
            CampaignFormats.ListSubtitle(promotion),
            "Durum: " + CampaignFormats.StateLabel(promotion.IsActive),
            "Senkron: " + CampaignSyncLabels.Describe(promotion.SyncState),
        };
        if (promotion.LocalOnly) parts.Add("Bu promosyon yalnızca bu cihazda oluşturuldu.");
        // A pending count of zero or below adds no line.
        if (promotion.PendingOps > 0) parts.Add($"{promotion.PendingOps} değişiklik gönderilmeyi bekliyor.");
        return string.Join("\n", parts);
    }

    public static string Tooltip(CustomerCampaignManageView campaign)
    {
        var parts = new List<string>
        {
            campaign.Name,
            CampaignFormats.ListSubtitle(campaign),
            "Durum: " + CampaignFormats.StateLabel(campaign.IsActive),
            "Senkron: " + CampaignSyncLabels.Describe(campaign.SyncState),
        };
        if (campaign.LocalOnly) parts.Add("Bu kampanya yalnızca bu cihazda oluşturuldu.");
        if (campaign.PendingOps > 0) parts.Add($"{campaign.PendingOps} değişiklik gönderilmeyi bekliyor.");
        return string.Join("\n", parts);
    }
}
