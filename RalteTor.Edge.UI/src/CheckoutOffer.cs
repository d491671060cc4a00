namespace RalteTor.Edge.UI;

    /// <summary>
    /// Ödeme diyaloğunda aktif kampanya veya ziyaret indirimi teklifi.
    /// </summary>
    /// <param name="IsActive">En az bir indirim aktif mi.</param>
    /// <param name="DiscountPercent">İndirim yüzdesi.</param>
    /// <param name="DiscountAmount">İndirim tutarı (TL).</param>
    /// <param name="CampaignName">Aktif kampanya adı.</param>
    /// <param name="VisitNumber">Müşterinin ziyaret sırası.</param>
    public sealed record CheckoutOffer(
        bool IsActive,
        decimal DiscountPercent,
        decimal DiscountAmount,
        string CampaignName = "",
        int VisitNumber = 0);
