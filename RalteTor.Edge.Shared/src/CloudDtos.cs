using System;

namespace RalteTor.Edge.Shared;

/// <summary>
/// One visit discount tier row: the discount percent granted on a given
/// visit number. Carries no PublicId or Revision.
/// </summary>
public sealed record VisitDiscountTierDto(long Id, int VisitNumber, decimal DiscountPercent);

/// <summary>
/// One customer campaign row. The schedule fields (days of week, start/end
/// time, start/end date) are optional; PublicId/Revision identify and version
/// the row.
/// </summary>
public sealed record CustomerCampaignDto(
    long Id,
    string Name,
    string Type,
    bool IsActive,
    decimal DiscountPercent,
    string? DaysOfWeekCsv = null,
    string? StartTime = null,
    string? EndTime = null,
    DateTimeOffset? StartsOn = null,
    DateTimeOffset? EndsOn = null,
    bool StacksWithVisitDiscount = true,
    string? PublicId = null,
    int Revision = 0);

/// <summary>
/// One product category row. PublicId/Revision identify and version the row.
/// </summary>
public sealed record ProductCategoryDto(
    long Id,
    string Name,
    int SortOrder = 0,
    string? PublicId = null,
    int Revision = 0);

/// <summary>
/// One recipe row: the quantity of a component product used by a product.
/// </summary>
public sealed record RecipeItemDto(
    long Id,
    long ProductId,
    long ComponentProductId,
    decimal Quantity);
