/*
 * Immutable records hold a UI-side snapshot of tariffs, products, customers and optional product
 * categories. Tariffs decide whether they can be offered by delegating to the shared
 * TariffOffer.IsOfferable check.
 */
using System.Collections.Generic;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

internal sealed record SnapTariff(
    long                Id,
    string              Name,
    decimal             HourlyRate,
    bool                IsActive            = true,
    int?                DurationMinutes     = null,
    string?             CategoryIdsJson     = null)
{
    /// <summary>
    /// Passes the active flag and raw category JSON, unparsed, to the shared check together with
    /// the table's category.
    /// </summary>
    public bool OfferableFor(long? tableCategoryId)
        => TariffOffer.IsOfferable(IsActive, CategoryIdsJson, tableCategoryId);

    /// <summary>
    /// Runs the same shared check, also passing this tariff's own Id and the table's default tariff
    /// id.
    /// </summary>
    public bool OfferableFor(long? tableCategoryId, long? tableDefaultTariffId)
        => TariffOffer.IsOfferable(IsActive, CategoryIdsJson, tableCategoryId,
                                   tariffId: Id, tableDefaultTariffId: tableDefaultTariffId);
}

internal sealed record SnapProduct(
    long                Id,
    string              Name,
    decimal             Price,
    long?               CategoryId  = null,
    string?             Barcode     = null,
    bool                IsActive    = true,
    bool                IsIngredient = false,
    bool                SoldOut     = false);

internal sealed record SnapCategory(
    long                Id,
    string              Name,
    int                 SortOrder   = 0);

internal sealed record SnapCustomer(
    long                Id,
    string              Name,
    decimal             Balance,
    int                 LoyaltyPoints = 0);

/// <summary>
/// ProductCategories defaults to null, so readers must handle a missing list.
/// </summary>
internal sealed record SnapshotDto(
    List<SnapTariff>    Tariffs,
    List<SnapProduct>   Products,
    List<SnapCustomer>  Customers,
    List<SnapCategory>? ProductCategories = null);
