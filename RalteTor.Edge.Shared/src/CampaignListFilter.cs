/*
 * Decides whether a promotion or customer campaign row stays visible in the list, and gives each
 * row a stable key. A row matches only when the state filter, the sync filter and the free-text
 * query all pass. The query is checked loosely against the name and against the same type, state
 * and sync labels the screen shows, so typing a displayed word such as "Pasif" finds those rows.
 */
namespace RalteTor.Edge.Shared;

/// <summary>
/// Promosyon ve müşteri kampanyası listesinin SAF filtresi: durum + senkron + basit arama.
/// Arama ad + tür/durum sözcükleri + senkron sözcüğü üzerinde
/// <c>TariffListFilter.ContainsLoose</c> ile çalışır.
/// </summary>
public static class CampaignListFilter
{
    /// <summary>
    /// A null, empty or whitespace-only query matches every row. Otherwise the trimmed query needs
    /// to hit just one of the four texts.
    /// </summary>
    public static bool Matches(PromotionManageView promotion, string? query, ProductStateFilter state, TariffSyncFilter sync) =>
        MatchesState(promotion.IsActive, state)
        && MatchesSync(promotion.SyncState, sync)
        && (string.IsNullOrWhiteSpace(query)
            || TariffListFilter.ContainsLoose(promotion.Name, query.Trim())
            || TariffListFilter.ContainsLoose(CampaignFormats.TypeLabel(promotion.Type), query.Trim())
            || TariffListFilter.ContainsLoose(CampaignFormats.StateLabel(promotion.IsActive), query.Trim())
            || TariffListFilter.ContainsLoose(CampaignSyncLabels.Describe(promotion.SyncState), query.Trim()));

    public static bool Matches(CustomerCampaignManageView campaign, string? query, ProductStateFilter state, TariffSyncFilter sync) =>
        MatchesState(campaign.IsActive, state)
        && MatchesSync(campaign.SyncState, sync)
        && (string.IsNullOrWhiteSpace(query)
            || TariffListFilter.ContainsLoose(campaign.Name, query.Trim())
            || TariffListFilter.ContainsLoose(CampaignFormats.TypeLabel(campaign.Type), query.Trim())
            || TariffListFilter.ContainsLoose(CampaignFormats.StateLabel(campaign.IsActive), query.Trim())
            || TariffListFilter.ContainsLoose(CampaignSyncLabels.Describe(campaign.SyncState), query.Trim()));

    /// <summary>
    /// Any filter value besides Active and Passive lets every row through.
    /// </summary>
    private static bool MatchesState(bool isActive, ProductStateFilter state) =>
        state switch
        {
            ProductStateFilter.Active => isActive,
            ProductStateFilter.Passive => !isActive,
            _ => true,
        };

    private static bool MatchesSync(string syncState, TariffSyncFilter sync) =>
        sync switch
        {
            TariffSyncFilter.Conflict => syncState == "conflict",
            TariffSyncFilter.Failed => syncState == "failed",
            TariffSyncFilter.Syncing => syncState == "syncing",
            TariffSyncFilter.Pending => syncState == "pending",
            TariffSyncFilter.UpToDate => syncState is not "conflict" and not "failed" and not "syncing" and not "pending",
            _ => true,
        };
}

/// <summary>
/// Promosyon/müşteri kampanyası satırının KARARLI anahtarı: cloud kimliği olanlar
/// <c>publicId</c>, yalnız yerel olanlar <c>local:localId</c>.
/// </summary>
public static class CampaignRowKey
{
    public static string Of(PromotionManageView promotion) => Of(promotion.PublicId, promotion.Id);

    public static string Of(CustomerCampaignManageView campaign) => Of(campaign.PublicId, campaign.Id);

    /// <summary>
    /// Example: publicId "abc" gives "abc", while a null or empty publicId with id 42 gives
    /// "local:42". Invariant culture keeps the digits independent of the device locale.
    /// </summary>
    private static string Of(string? publicId, long id) =>
        !string.IsNullOrEmpty(publicId) ? publicId : "local:" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
