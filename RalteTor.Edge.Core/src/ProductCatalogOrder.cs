using System.Globalization;
using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core;

/// <summary>
/// Ürün kataloğunun TEK okuma sırası.
/// Önce kategori sırası, sonra ürünün kendi sırası, sonra Türkçe ada göre. Kataloğu gösteren
/// ekranlar AYNI sırayı üretsin diye sıralama burada tek yerde yapılır.
/// </summary>
public static class ProductCatalogOrder
{
    /// <summary>İsim sırası Türkçe harfleri ayırt etmeli (ı/İ, ö/Ö).</summary>
    private static readonly StringComparer TurkishNames
        = StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), ignoreCase: false);

    /// <summary>
    /// Kategorisiz ürünler sona düşer.
    /// </summary>
    public static List<SnapshotProduct> Sort(
        IEnumerable<SnapshotProduct> products, IEnumerable<SnapshotProductCategory> categories)
    {
        var categoryList = categories.ToList();
        // ToDictionary throws if two categories share an Id.
        var categoriesById = categoryList.ToDictionary(c => c.Id);
        // Aynı PublicId'ye sahip birden fazla kategori varsa ilki kullanılır.
        var categoriesByPublicId = categoryList
            .Where(c => !string.IsNullOrWhiteSpace(c.PublicId))
            .GroupBy(c => c.PublicId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        return products
            .Select(product => new
            {
                product,
                category = FindCategory(product, categoriesById, categoriesByPublicId),
            })
            .OrderBy(x => x.category is null ? 1 : 0)
            .ThenBy(x => x.category?.SortOrder ?? 0)
            .ThenBy(x => x.category?.Id ?? 0)
            .ThenBy(x => x.product.SortOrder)
            .ThenBy(x => x.product.Name, TurkishNames)
            .ThenBy(x => x.product.Id)
            .Select(x => x.product)
            .ToList();
    }

    private static SnapshotProductCategory? FindCategory(
        SnapshotProduct product,
        Dictionary<long, SnapshotProductCategory> categoriesById,
        Dictionary<string, SnapshotProductCategory> categoriesByPublicId)
    {
        // Matching by numeric Id takes precedence; PublicId is tried only when the Id is absent or
        // unknown.
        if (product.CategoryId is long categoryId
            && categoriesById.TryGetValue(categoryId, out var categoryById))
        {
            return categoryById;
        }

        return !string.IsNullOrWhiteSpace(product.CategoryPublicId)
               && categoriesByPublicId.TryGetValue(product.CategoryPublicId, out var categoryByPublicId)
            ? categoryByPublicId
            : null;
    }
}
