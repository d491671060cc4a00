using System.Globalization;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Pure stock arithmetic for the till.
///
/// A product with a <b>recipe</b> is not judged by its own stock row: a recipe-driven drink can sit
/// at 0 on its own row while the products it consumes still hold stock. This only shapes the UI —
/// the server stays authoritative.
/// </summary>
public static class StockAvailability
{
    /// <summary>
    /// Whether the row can no longer be sold at all. Recipe-driven items are never "sold out" here,
    /// and the rule is skipped when negative stock is allowed.
    /// </summary>
    /// <param name="tracksStock">The product row has stock tracking enabled.</param>
    /// <param name="stock">Its current count.</param>
    /// <param name="hasRecipe">The item consumes other products.</param>
    /// <param name="allowNegative">Negative stock is allowed.</param>
    public static bool IsSoldOut(bool tracksStock, decimal stock, bool hasRecipe, bool allowNegative) =>
        !allowNegative && !hasRecipe && tracksStock && stock <= 0m;

    /// <summary>
    /// The insufficiency message, phrased for the sale moment: the salable shortfall
    /// ("Yetersiz stok: Cola (mevcut: 1, istenen: 3)."), with the sold-out phrasing when nothing is
    /// left at all.
    /// </summary>
    public static string ShortageMessage(string productName, decimal available, decimal requested) =>
        available <= 0m
            ? $"{productName} tükendi."
            : $"Yetersiz stok: {productName} (mevcut: {Format(available)}, istenen: {Format(requested)}).";

    /// <summary>
    /// Invariant culture and "0.###" give at most three decimals with trailing zeros dropped: 1.500
    /// prints "1.5", 2 prints "2", 0.12345 prints "0.123".
    /// </summary>
    private static string Format(decimal value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
