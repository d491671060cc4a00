/*
 * Decides which product and group rows pass the list's state, category, sync and text filters.
 * Apply runs the product Matches over each item and materializes the result, so both give the same
 * answer for a row. Every condition must hold. The text query is checked last and is compared
 * against the same formatted strings the row shows, so what the user sees is what they can search.
 */
namespace RalteTor.Edge.Shared;

/// <summary>
/// Ürün listesinin filtresi. Arama ad ve barkodun yanında satırda görünen fiyat, durum,
/// senkron etiketi ve kategori adında da yapılıyor.
/// </summary>
public static class ProductListFilter
{
    /// <param name="categoryNames"><see cref="ProductManageView.CategoryPublicId"/> →
    /// kategori adı haritası; verilirse arama kategorinin adını da bulabiliyor.</param>
    public static IReadOnlyList<ProductManageView> Apply(
        IEnumerable<ProductManageView> items,
        string? query,
        string? categoryPublicId,
        ProductStateFilter state,
        TariffSyncFilter sync,
        IReadOnlyDictionary<string, string>? categoryNames = null)
        => items.Where(item => Matches(item, query, categoryPublicId, state, sync, categoryNames)).ToList();

    /// <summary>Tek ürün için <see cref="Apply"/> ile aynı eşleşme kuralı.</summary>
    public static bool Matches(
        ProductManageView product,
        string? query,
        string? categoryPublicId,
        ProductStateFilter state,
        TariffSyncFilter sync,
        IReadOnlyDictionary<string, string>? categoryNames = null)
        => MatchesState(product, state)
           && MatchesCategory(product, categoryPublicId)
           && MatchesSync(product.SyncState, sync)
           && MatchesQuery(product, query, categoryNames);

    /// <summary>Kategori satırları için aynı kural — arama adı ve senkron etiketini
    /// hedefliyor.</summary>
    public static bool Matches(
        ProductCategoryManageView category,
        string? query,
        ProductStateFilter state,
        TariffSyncFilter sync)
    {
        // Any filter value other than Active or Passive lets every row through, as in
        // MatchesState.
        var stateMatch = state switch
        {
            ProductStateFilter.Active => category.IsActive,
            ProductStateFilter.Passive => !category.IsActive,
            _ => true,
        };
        // A null or whitespace-only query matches every category. Otherwise the trimmed query is
        // tried against the name and the sync label only.
        return stateMatch
               && MatchesSync(category.SyncState, sync)
               && (string.IsNullOrWhiteSpace(query)
                   || TariffListFilter.ContainsLoose(category.Name, query!.Trim())
                   || TariffListFilter.ContainsLoose(
                       CatalogSyncLabels.Describe(category.SyncState), query.Trim()));
    }

    static bool MatchesState(ProductManageView product, ProductStateFilter state) => state switch
    {
        ProductStateFilter.Active => product.IsActive,
        ProductStateFilter.Passive => !product.IsActive,
        _ => true,
    };

    /// <summary>
    /// A null or empty filter means there is no category filter. Otherwise the comparison ignores
    /// case, and a product with no category fails it.
    /// </summary>
    static bool MatchesCategory(ProductManageView product, string? categoryPublicId)
        => string.IsNullOrEmpty(categoryPublicId)
           || string.Equals(product.CategoryPublicId, categoryPublicId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// UpToDate accepts every state other than the four named ones, including empty or unknown
    /// strings. This is the same set that gets no sync badge and the default Explain text. Filter
    /// values not listed pass all rows.
    /// </summary>
    static bool MatchesSync(string syncState, TariffSyncFilter sync) => sync switch
    {
        TariffSyncFilter.Conflict => syncState == "conflict",
        TariffSyncFilter.Failed => syncState == "failed",
        TariffSyncFilter.Syncing => syncState == "syncing",
        TariffSyncFilter.Pending => syncState == "pending",
        TariffSyncFilter.UpToDate => syncState is not ("conflict" or "failed" or "syncing" or "pending"),
        _ => true,
    };

    static bool MatchesQuery(
        ProductManageView product,
        string? query,
        IReadOnlyDictionary<string, string>? categoryNames)
    {
        var needle = query?.Trim();
        if (string.IsNullOrEmpty(needle))
        {
            return true;
        }
        // The price is searched in its formatted form from ProductFormats.Money, so a query must
        // follow that display format to match it.
        if (TariffListFilter.ContainsLoose(product.Name, needle)
            || TariffListFilter.ContainsLoose(product.Barcode, needle)
            || TariffListFilter.ContainsLoose(ProductFormats.Money(product.Price), needle)
            || TariffListFilter.ContainsLoose(ProductFormats.StateLabel(product.IsActive), needle)
            || TariffListFilter.ContainsLoose(CatalogSyncLabels.Describe(product.SyncState), needle))
        {
            return true;
        }
        // The category name is consulted only when the map is given, the product has a non-empty
        // category id, and that id is a key in the map. Otherwise an unmatched query ends as
        // false.
        if (categoryNames is not null
            && product.CategoryPublicId is { Length: > 0 } categoryPublicId
            && categoryNames.TryGetValue(categoryPublicId, out var categoryName))
        {
            return TariffListFilter.ContainsLoose(categoryName, needle);
        }
        return false;
    }
}
