using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>Describes local catalog rows (and product DTOs) as the shared state inputs.</summary>
public static class CatalogLocalState
{
    /// <summary>
    /// MinStock is truncated toward zero to fit the long field, so 2.9 becomes 2 and -1.5 becomes
    /// -1.
    /// </summary>
    public static ProductStateInput Describe(SnapshotProduct row) => new(row.Id, row.PublicId, row.Revision, row.Name, row.CategoryPublicId,
        row.Price, row.Cost, row.TaxRate, row.Barcode, row.Description, row.Unit, row.IsIngredient, row.TracksStock, (long)decimal.Truncate(row.MinStock),
        row.IsActive, row.PrepStation, row.SortOrder);

    public static ProductCategoryStateInput Describe(SnapshotProductCategory row) => new(row.Id, row.PublicId, row.Revision, row.Name, row.SortOrder, row.IsActive);

    public static TableStateInput Describe(SnapshotTable row) => new(row.Id, row.PublicId, row.Revision, row.Name, row.CategoryId, row.DefaultTariffPublicId, row.Icon, row.Type, row.IsActive);

    /// <summary>Builds the state from a DTO — optional fields the DTO leaves empty fall back to the local row.</summary>
    public static ProductStateInput Describe(ProductDto dto, SnapshotProduct? local) => new(
        dto.Id, dto.PublicId ?? local?.PublicId, dto.Revision, dto.Name, dto.CategoryPublicId ?? local?.CategoryPublicId, dto.Price,
        dto.Cost ?? local?.Cost, dto.TaxRate ?? local?.TaxRate, dto.Barcode, dto.Description ?? local?.Description, dto.Unit ?? local?.Unit,
        dto.IsIngredient ?? local?.IsIngredient ?? false, dto.TracksStock, (long)decimal.Truncate(dto.MinStock), dto.IsActive,
        dto.PrepStation, dto.SortOrder ?? local?.SortOrder ?? 0);

    /// <summary>Maps recipe components to their product public ids; components without a known public id stay <c>null</c>.</summary>
    public static IReadOnlyList<ProductRecipeState> DescribeRecipe(IEnumerable<SnapshotRecipeItem> rows, IReadOnlyDictionary<long, string?> publicIdByProductId)
        => rows.Select(r => new ProductRecipeState(r.Id, publicIdByProductId.TryGetValue(r.ComponentProductId, out var pub) ? pub : null, r.Quantity)).ToList();
}
