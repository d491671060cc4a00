using System.Globalization;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Liste satırı anahtarı: <c>PublicId</c> varsa o, henüz cloud'a gitmemiş kayıt için
/// <c>local:{Id}</c>.
/// </summary>
public static class CatalogRowKey
{
    public static string Of(ProductManageView product) => Of(product.PublicId, product.Id);

    public static string Of(ProductCategoryManageView category) => Of(category.PublicId, category.Id);

    /// <summary>
    /// An empty PublicId counts as missing; Id is formatted invariantly so the key does not change
    /// with locale, e.g. id 42 gives "local:42".
    /// </summary>
    static string Of(string? publicId, long id)
        => publicId is { Length: > 0 }
            ? publicId
            : "local:" + id.ToString(CultureInfo.InvariantCulture);
}
