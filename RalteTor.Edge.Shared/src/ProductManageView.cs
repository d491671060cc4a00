namespace RalteTor.Edge.Shared;

/// <summary>항목 관리 시트의 편집 대상.</summary>
public sealed record ProductManageView(
    long Id,
    string PublicId,
    int Revision,
    string Name,
    string? CategoryPublicId,
    long? CategoryId,
    decimal Price,
    decimal? Cost,
    decimal? TaxRate,
    string? Barcode,
    string? Description,
    string Unit,
    bool IsIngredient,
    bool TracksStock,
    int MinStock,
    bool IsActive,
    string? PrepStation,
    int SortOrder,
    IReadOnlyList<ProductRecipeLineDraft> Recipe,
    bool LocalOnly,
    string SyncState,
    long? OpenConflictId,
    int PendingOps);

/// <summary>관리 시트 편집 대상의 분류.</summary>
public sealed record ProductCategoryManageView(
    long Id,
    string PublicId,
    int Revision,
    string Name,
    int SortOrder,
    bool IsActive,
    bool LocalOnly,
    string SyncState,
    long? OpenConflictId,
    int PendingOps);
