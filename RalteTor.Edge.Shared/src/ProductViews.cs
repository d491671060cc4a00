/*
 * Holds the editable state of the product and product-group cards and turns it into validated
 * drafts. Numeric fields are kept as the typed strings. From fills a card from a saved view, and
 * SameAs compares two cards field by field with ordinal string equality. Parse either returns a
 * typed draft with an empty error list, or a null draft with every error found. The group card
 * follows the same pattern with only name, sort order and active flag.
 */
namespace RalteTor.Edge.Shared;

public sealed class ProductFormDraft
{
    /// <summary>
    /// These values are what Parse puts into CatalogFieldError.Field, so each key names exactly one
    /// input, and renaming one changes the key seen by callers.
    /// </summary>
    public const string FieldName = "name";
    public const string FieldCategory = "categoryPublicId";
    public const string FieldPrice = "price";
    public const string FieldCost = "cost";
    public const string FieldTaxRate = "taxRate";
    public const string FieldBarcode = "barcode";
    public const string FieldDescription = "description";
    public const string FieldUnit = "unit";
    public const string FieldMinStock = "minStock";
    public const string FieldPrepStation = "prepStation";
    public const string FieldSortOrder = "sortOrder";

    /// <summary>
    /// Boolean fields are not validated: Parse copies IsIngredient, TracksStock and IsActive into
    /// the draft as they stand.
    /// </summary>
    public bool IsIngredient { get; set; }

    public string Name { get; set; } = string.Empty;
    public string CategoryPublicId { get; set; } = string.Empty;
    public string Price { get; set; } = string.Empty;
    public string Cost { get; set; } = string.Empty;
    public string TaxRate { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// These defaults match the fallbacks Parse uses and are members of ValidUnits and
    /// ValidPrepStations, so a new card passes the unit and station checks as created.
    /// </summary>
    public string Unit { get; set; } = "adet";
    public bool TracksStock { get; set; } = true;
    public string MinStock { get; set; } = "0";
    public bool IsActive { get; set; } = true;
    public string PrepStation { get; set; } = "none";
    public string SortOrder { get; set; } = "0";

    /// <summary>
    /// Membership is tested with default string equality, which is ordinal and case-sensitive: "Kg"
    /// or "KG" is rejected even though "kg" is valid.
    /// </summary>
    public static readonly string[] ValidUnits = ["adet", "gram", "kg", "ml", "litre", "paket"];
    public static readonly string[] ValidPrepStations = ["none", "kitchen", "bar"];

    /// <summary>
    /// With no category given the field is an empty string, which Parse reports as a missing group.
    /// </summary>
    public static ProductFormDraft NewDefault(string? categoryPublicId = null)
        => new()
        {
            CategoryPublicId = categoryPublicId ?? string.Empty,
        };

    /// <summary>
    /// Missing cost and tax rate become empty strings, so Parse treats them as absent rather than
    /// invalid. A blank unit or station is replaced with its default.
    /// </summary>
    public static ProductFormDraft From(ProductManageView product)
        => new()
        {
            Name = product.Name,
            CategoryPublicId = product.CategoryPublicId ?? string.Empty,
            Price = TariffFormDraft.MoneyField(product.Price),
            Cost = product.Cost is { } cost ? TariffFormDraft.MoneyField(cost) : string.Empty,
            TaxRate = product.TaxRate is { } taxRate ? TariffFormDraft.MoneyField(taxRate) : string.Empty,
            Barcode = product.Barcode ?? string.Empty,
            Description = product.Description ?? string.Empty,
            Unit = string.IsNullOrWhiteSpace(product.Unit) ? "adet" : product.Unit,
            IsIngredient = product.IsIngredient,
            TracksStock = product.TracksStock,
            MinStock = TariffFormDraft.CountField(product.MinStock),
            IsActive = product.IsActive,
            PrepStation = string.IsNullOrWhiteSpace(product.PrepStation) ? "none" : product.PrepStation,
            SortOrder = TariffFormDraft.CountField(product.SortOrder),
        };

    /// <summary>İki kartın alan alan karşılaştırması.</summary>
    public bool SameAs(ProductFormDraft other)
        => string.Equals(Name, other.Name, StringComparison.Ordinal)
           && string.Equals(CategoryPublicId, other.CategoryPublicId, StringComparison.Ordinal)
           && string.Equals(Price, other.Price, StringComparison.Ordinal)
           && string.Equals(Cost, other.Cost, StringComparison.Ordinal)
           && string.Equals(TaxRate, other.TaxRate, StringComparison.Ordinal)
           && string.Equals(Barcode, other.Barcode, StringComparison.Ordinal)
           && string.Equals(Description, other.Description, StringComparison.Ordinal)
           && string.Equals(Unit, other.Unit, StringComparison.Ordinal)
           && IsIngredient == other.IsIngredient
           && TracksStock == other.TracksStock
           && string.Equals(MinStock, other.MinStock, StringComparison.Ordinal)
           && IsActive == other.IsActive
           && string.Equals(PrepStation, other.PrepStation, StringComparison.Ordinal)
           && string.Equals(SortOrder, other.SortOrder, StringComparison.Ordinal);

    /// <summary>Alanları doğrular; her hata kendi <see cref="CatalogFieldError.Field"/>'ı
    /// ile döner.</summary>
    public ProductFormResult Parse()
    {
        // All fields are checked and every error is collected, so the user sees every problem at
        // once instead of only the first.
        var errors = new List<CatalogFieldError>();

        // Length limits apply to the trimmed text, and the trimmed name is what goes into the
        // draft.
        var name = Name?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            errors.Add(new CatalogFieldError(FieldName, "Ürün adı gerekli."));
        }
        else if (name.Length > 255)
        {
            errors.Add(new CatalogFieldError(FieldName, "Ürün adı en fazla 255 karakter olabilir."));
        }

        // Trimmed returns null for empty or whitespace-only text, so a blank group id counts as
        // missing.
        var category = Trimmed(CategoryPublicId);
        if (category is null)
        {
            errors.Add(new CatalogFieldError(FieldCategory, "Ürün grubu zorunlu."));
        }

        // Money adds its own parse error and returns null, so the negative check runs only on a
        // parsed value and a field never gets both messages.
        var price = Money(Price, FieldPrice, "Fiyat", errors);
        if (price is not null && price.Value < 0)
        {
            errors.Add(new CatalogFieldError(FieldPrice, "Fiyat negatif olamaz."));
        }

        // A blank cost is allowed and stays null in the draft; only non-blank text is parsed.
        var cost = OptionalMoney(Cost, FieldCost, "Maliyet", errors);
        if (cost is not null && cost.Value < 0)
        {
            errors.Add(new CatalogFieldError(FieldCost, "Maliyet negatif olamaz."));
        }

        var taxRate = OptionalMoney(TaxRate, FieldTaxRate, "KDV oranı", errors);
        // Both bounds are inclusive: 0 and 100 pass, while -1 or 100.5 are rejected.
        if (taxRate is not null && (taxRate.Value < 0 || taxRate.Value > 100))
        {
            errors.Add(new CatalogFieldError(FieldTaxRate, "KDV oranı 0-100 aralığında olmalı."));
        }

        var barcode = Trimmed(Barcode);
        if (barcode is not null && barcode.Length > 100)
        {
            errors.Add(new CatalogFieldError(FieldBarcode, "Barkod en fazla 100 karakter olabilir."));
        }

        var description = Trimmed(Description);
        if (description is not null && description.Length > 1000)
        {
            errors.Add(new CatalogFieldError(FieldDescription, "Açıklama en fazla 1000 karakter olabilir."));
        }

        // A blank unit falls back to "adet" before the membership check, so only a non-blank,
        // unlisted value is an error.
        var unit = Trimmed(Unit) ?? "adet";
        if (!ValidUnits.Contains(unit))
        {
            errors.Add(new CatalogFieldError(FieldUnit, "Birim 'adet', 'gram', 'kg', 'ml', 'litre' veya 'paket' olmalı."));
        }

        var prepStation = Trimmed(PrepStation) ?? "none";
        if (!ValidPrepStations.Contains(prepStation))
        {
            errors.Add(new CatalogFieldError(FieldPrepStation, "Hazırlık istasyonu 'none', 'kitchen' veya 'bar' olmalı."));
        }

        var minStock = Count(MinStock, FieldMinStock, "Minimum stok", errors);
        // The pattern is false for null, so a value that failed to parse gets only the parse
        // error.
        if (minStock is < 0)
        {
            errors.Add(new CatalogFieldError(FieldMinStock, "Minimum stok negatif olamaz."));
        }

        var sortOrder = Count(SortOrder, FieldSortOrder, "Sıra numarası", errors);
        if (sortOrder is < 0)
        {
            errors.Add(new CatalogFieldError(FieldSortOrder, "Sıra numarası negatif olamaz."));
        }

        // Any error voids the whole draft, and partial results are never returned.
        if (errors.Count > 0)
        {
            return new ProductFormResult(null, errors);
        }

        // The null-forgiving operators rely on reaching this point with no errors. That means the
        // category was non-blank and price, minimum stock and sort order all parsed. Cost, tax
        // rate, barcode and description may still be null.
        return new ProductFormResult(
            new ProductDraft(
                name,
                category!,
                price!.Value,
                cost,
                taxRate,
                barcode,
                description,
                unit,
                IsIngredient,
                TracksStock,
                minStock!.Value,
                IsActive,
                prepStation,
                sortOrder!.Value),
            []);
    }

    static decimal? Money(string? text, string field, string label, List<CatalogFieldError> errors)
    {
        if (TariffFormDraft.TryMoney(text, out var value))
        {
            return value;
        }
        errors.Add(new CatalogFieldError(field, $"{label} için geçerli bir tutar girin."));
        return null;
    }

    /// <summary>
    /// Blank text yields null with no error. Otherwise the untrimmed text goes to Money, which
    /// decides whether it is valid.
    /// </summary>
    static decimal? OptionalMoney(string? text, string field, string label, List<CatalogFieldError> errors)
        => Trimmed(text) is null ? null : Money(text, field, label, errors);

    static int? Count(string? text, string field, string label, List<CatalogFieldError> errors)
    {
        if (TariffFormDraft.TryCount(text, out var value))
        {
            return value;
        }
        errors.Add(new CatalogFieldError(field, $"{label} için geçerli bir sayı girin."));
        return null;
    }

    /// <summary>
    /// Example: "  abc " gives "abc", while "   " and null both give null.
    /// </summary>
    static string? Trimmed(string? value)
        => value is null || value.Trim().Length == 0 ? null : value.Trim();
}

/// <summary>Ürün grubu kartı formunun <see cref="ProductFormResult"/>'i — yalnızca ad /
/// sıra / etkin.</summary>
public sealed record ProductCategoryFormResult(
    ProductCategoryDraft? Draft,
    IReadOnlyList<CatalogFieldError> Errors)
{
    /// <summary>
    /// Ok needs both a draft and no errors; Parse only builds one of those two states.
    /// </summary>
    public bool Ok => Draft is not null && Errors.Count == 0;
}

public sealed class ProductCategoryFormDraft
{
    public const string FieldName = "name";
    public const string FieldSortOrder = "sortOrder";

    public string Name { get; set; } = string.Empty;
    public string SortOrder { get; set; } = "0";
    public bool IsActive { get; set; } = true;

    public static ProductCategoryFormDraft NewDefault() => new();

    /// <summary>
    /// Only name, sort order and active flag are copied, and SameAs and Parse look at these same
    /// three fields.
    /// </summary>
    public static ProductCategoryFormDraft From(ProductCategoryManageView category)
        => new()
        {
            Name = category.Name,
            SortOrder = TariffFormDraft.CountField(category.SortOrder),
            IsActive = category.IsActive,
        };

    public bool SameAs(ProductCategoryFormDraft other)
        => string.Equals(Name, other.Name, StringComparison.Ordinal)
           && string.Equals(SortOrder, other.SortOrder, StringComparison.Ordinal)
           && IsActive == other.IsActive;

    public ProductCategoryFormResult Parse()
    {
        var errors = new List<CatalogFieldError>();

        var name = Name?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            errors.Add(new CatalogFieldError(FieldName, "Grup adı gerekli."));
        }
        else if (name.Length > 255)
        {
            errors.Add(new CatalogFieldError(FieldName, "Grup adı en fazla 255 karakter olabilir."));
        }

        // sortOrder is declared by the out variable and is used below only when both checks
        // passed, since any error returns before the draft is built.
        if (!TariffFormDraft.TryCount(SortOrder, out var sortOrder))
        {
            errors.Add(new CatalogFieldError(FieldSortOrder, "Sıra numarası için geçerli bir sayı girin."));
        }
        else if (sortOrder < 0)
        {
            errors.Add(new CatalogFieldError(FieldSortOrder, "Sıra numarası negatif olamaz."));
        }

        if (errors.Count > 0)
        {
            return new ProductCategoryFormResult(null, errors);
        }

        return new ProductCategoryFormResult(
            new ProductCategoryDraft(name, sortOrder, IsActive),
            []);
    }
}
