namespace RalteTor.Edge.Shared;

/// <summary>Promosyon form kurucusunun UI'a dönüş değeri.</summary>
public sealed record PromotionFormResult(PromotionDraft? Draft, IReadOnlyList<CatalogFieldError> Errors)
{
    /// <summary>
    /// A draft that still has errors is not Ok; a result needs a draft and no errors to count as
    /// Ok.
    /// </summary>
    public bool Ok => Draft is not null && Errors.Count == 0;
}

/// <summary>Müşteri kampanyası form kurucusunun dönüş değeri.</summary>
public sealed record CustomerCampaignFormResult(CustomerCampaignDraft? Draft, IReadOnlyList<CatalogFieldError> Errors)
{
    public bool Ok => Draft is not null && Errors.Count == 0;
}
