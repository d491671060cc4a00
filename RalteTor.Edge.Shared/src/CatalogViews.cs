/*
 * Turns catalog view records into display text for the product and group lists: badge lists from
 * the sync state and active flag, multi-line tooltips, and Turkish labels for units, preparation
 * stations, state and list subtitles. Tooltips and subtitles reuse the same ProductFormats and
 * CatalogSyncLabels helpers, so a tooltip line shows the same text as the row it belongs to.
 */
using System.Globalization;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Bir <c>ProductManageView</c>/<c>ProductCategoryManageView</c> için en fazla iki
/// rozet: önce senkron durumu, sonra pasif.
/// </summary>
public static class CatalogBadges
{
    public static IReadOnlyList<CatalogBadge> Derive(ProductManageView product)
        => Derive(product.SyncState, product.IsActive);

    public static IReadOnlyList<CatalogBadge> Derive(ProductCategoryManageView category)
        => Derive(category.SyncState, category.IsActive);

    /// <summary>
    /// Four lines are always present, and the local-only, recipe and pending lines follow in that
    /// fixed order only when they apply. Example: a product with 3 recipe items, 2 pending changes
    /// and no local-only flag gives six lines.
    /// </summary>
    public static string Tooltip(ProductManageView product, string? categoryName)
    {
        var lines = new List<string>
        {
            product.Name,
            ProductFormats.ListSubtitle(product, categoryName),
            "Durum: " + ProductFormats.StateLabel(product.IsActive),
            "Senkron: " + CatalogSyncLabels.Describe(product.SyncState),
        };
        if (product.LocalOnly)
        {
            lines.Add("Bu ürün yalnızca bu cihazda oluşturuldu.");
        }
        if (product.Recipe.Count > 0)
        {
            lines.Add($"Reçetesinde {product.Recipe.Count} bileşen var.");
        }
        if (product.PendingOps > 0)
        {
            lines.Add($"{product.PendingOps} değişiklik gönderilmeyi bekliyor.");
        }
        // Lines are joined with a bare newline, with no trailing newline.
        return string.Join("\n", lines);
    }

    public static string Tooltip(ProductCategoryManageView category)
    {
        var lines = new List<string>
        {
            category.Name,
            $"Sıra: {category.SortOrder}",
            "Durum: " + ProductFormats.StateLabel(category.IsActive),
            "Senkron: " + CatalogSyncLabels.Describe(category.SyncState),
        };
        if (category.LocalOnly)
        {
            lines.Add("Bu grup yalnızca bu cihazda oluşturuldu.");
        }
        if (category.PendingOps > 0)
        {
            lines.Add($"{category.PendingOps} değişiklik gönderilmeyi bekliyor.");
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The capacity of 2 is the maximum: at most one sync badge, then the passive badge. Sync
    /// states are matched exactly and case-sensitively, and any other value, including an empty
    /// string, adds no sync badge. Example: "failed" with IsActive false gives [Senkron
    /// hatası/Warn, Pasif/Muted].
    /// </summary>
    static IReadOnlyList<CatalogBadge> Derive(string syncState, bool isActive)
    {
        var badges = new List<CatalogBadge>(2);
        var sync = syncState switch
        {
            "conflict" => new CatalogBadge("Çakışma var", TariffBadgeTone.Danger),
            "failed" => new CatalogBadge("Senkron hatası", TariffBadgeTone.Warn),
            "syncing" => new CatalogBadge("Senkronize ediliyor", TariffBadgeTone.Info),
            "pending" => new CatalogBadge("Senkron bekliyor", TariffBadgeTone.Muted),
            _ => null,
        };
        if (sync is not null)
        {
            badges.Add(sync);
        }
        if (!isActive)
        {
            badges.Add(new CatalogBadge("Pasif", TariffBadgeTone.Muted));
        }
        return badges;
    }
}

/// <summary>Ürün / grup ekranının Türkçe biçimlemesi.</summary>
public static class ProductFormats
{
    public static string Money(decimal value)
        => TariffFormats.Money(value);

    /// <summary>
    /// Every unit outside the five listed shows as "Adet", including "adet" itself and any unknown
    /// value.
    /// </summary>
    public static string UnitLabel(string unit) => unit switch
    {
        "gram" => "Gram",
        "kg" => "Kg",
        "ml" => "ml",
        "litre" => "Litre",
        "paket" => "Paket",
        _ => "Adet",
    };

    /// <summary>
    /// "none" and any unknown value both show as "Yok".
    /// </summary>
    public static string PrepStationLabel(string prepStation) => prepStation switch
    {
        "kitchen" => "Mutfak",
        "bar" => "Bar",
        _ => "Yok",
    };

    public static string StateLabel(bool isActive) => isActive ? "Aktif" : "Pasif";

    /// <summary>
    /// A null or blank category name drops the prefix and leaves only the price.
    /// </summary>
    public static string ListSubtitle(ProductManageView product, string? categoryName)
    {
        if (!string.IsNullOrWhiteSpace(categoryName))
        {
            return $"{categoryName} · {Money(product.Price)}";
        }
        return Money(product.Price);
    }

    public static string ListSubtitle(ProductCategoryManageView category)
        => "Sıra " + category.SortOrder.ToString(CultureInfo.InvariantCulture)
           + " · " + StateLabel(category.IsActive);
}
