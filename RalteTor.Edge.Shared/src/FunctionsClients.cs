namespace RalteTor.Edge.Shared;

/// <summary>Product (menu item) creation request.</summary>
public sealed record ProductDraft(
    string Name,
    string? CategoryPublicId = null,
    decimal Price = 0m,
    decimal? Cost = null,
    decimal? TaxRate = null,
    string? Barcode = null,
    string? Description = null,
    string Unit = "adet",
    bool IsIngredient = false,
    bool TracksStock = false,
    int MinStock = 0,
    bool IsActive = true,
    string PrepStation = "none",
    int SortOrder = 0);

/// <summary>One component line in a product recipe draft.</summary>
public sealed record ProductRecipeLineDraft(string ComponentPublicId, decimal Quantity);

/// <summary>Product category creation request.</summary>
public sealed record ProductCategoryDraft(string Name, int SortOrder = 0, bool IsActive = true);
