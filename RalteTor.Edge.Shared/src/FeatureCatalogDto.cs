/*
 * Immutable records for a feature catalog: feature items grouped in lists under dictionary keys,
 * plus a list of plans.
 */
namespace RalteTor.Edge.Shared;

public sealed record FeatureCatalogDto(
    IReadOnlyDictionary<string, IReadOnlyList<FeatureCatalogItemDto>> Catalog,
    IReadOnlyList<FeatureCatalogPlanDto> Plans);

public sealed record FeatureCatalogItemDto(
    string Key,
    string Label,
    string Description,
    string Icon,
    string Category);

/// <summary>
/// FeatureKeys holds plain strings, not item records.
/// </summary>
public sealed record FeatureCatalogPlanDto(
    long Id,
    string Name,
    bool IsPopular,
    IReadOnlyList<string> FeatureKeys);
