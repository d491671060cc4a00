namespace RalteTor.Edge.Core;

/// <summary>
/// İstemcinin kampanya teklifini taşıyan kayıt.
/// </summary>
public sealed record CampaignOffer(
    bool IsActive,
    long CampaignId,
    string CampaignName,
    string CampaignType,
    decimal DiscountPercent,
    decimal BaseAmount,
    decimal DiscountAmount,
    bool StacksWithVisitDiscount);
