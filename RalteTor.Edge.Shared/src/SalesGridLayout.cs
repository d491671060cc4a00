/*
 * Sizes sales-grid tiles and maps column-count choices to keys, labels and width limits.
 * FitTileHeight first counts how many minimum-height rows fit, then divides the viewport evenly
 * among those rows within the height limits. The column extensions turn a SalesGridColumns value
 * into its stored key, display label and width cap, and Parse maps a key back to a value.
 */
namespace RalteTor.Edge.Shared;

public readonly record struct SalesTileSize(double Height, double Image);

public static class SalesGridLayout
{
    // Kategori listesi genişliği.
    public const double CategoryListWidth = 128;

    // Kart ve görsel tavanları.
    public const double TileMaxHeight = 128;
    public const double TileImageMax = 56;

    // Kart ve görsel alt sınırları.
    public const double TileMinHeight = 99;
    public const double TileImageMin = 28;
    public const double TileGap = 6;

    // Kartın görsel dışındaki yüksekliği.
    public const double TileChrome = 71;

    public const double TileRoundingSlack = 1;

    // Bir sütunun kapladığı genişlik.
    public const double TileSlotWidth = 122;

    /// <summary>
    /// Example: a 600 viewport fits 5 rows at 106 each, so the height is floor(600/5) − 6 − 1 = 113
    /// and the image is 113 − 71 = 42.
    /// </summary>
    public static SalesTileSize FitTileHeight(double viewportHeight)
    {
        // Non-finite or non-positive heights fall back to the largest tile.
        if (!double.IsFinite(viewportHeight) || viewportHeight <= 0)
            return new(TileMaxHeight, TileImageMax);

        // A viewport shorter than one row still gets one row, so the tile height is clamped up to
        // 99.
        var rows = Math.Max(1, VisibleRowsAtMinimum(viewportHeight));
        var height = Math.Clamp(
            Math.Floor(viewportHeight / rows) - TileGap - TileRoundingSlack,
            TileMinHeight,
            TileMaxHeight);
        return new(height, Math.Clamp(height - TileChrome, TileImageMin, TileImageMax));
    }

    // En küçük kart yüksekliğiyle görünür satır sayısı.
    public static int VisibleRowsAtMinimum(double viewportHeight)
    {
        if (!double.IsFinite(viewportHeight) || !(viewportHeight > 0))
            return 0;

        return (int)Math.Floor(viewportHeight / (TileMinHeight + TileGap + TileRoundingSlack));
    }

    public static string GetKey(this SalesGridColumns columns) => columns switch
    {
        SalesGridColumns.Four => "4",
        SalesGridColumns.Five => "5",
        SalesGridColumns.Six => "6",
        _ => "auto",
    };

    public static string GetLabel(this SalesGridColumns columns) => columns switch
    {
        SalesGridColumns.Four => "4 sütun",
        SalesGridColumns.Five => "5 sütun",
        SalesGridColumns.Six => "6 sütun",
        _ => "Otomatik (pencereye göre)",
    };

    public static int? ColumnCount(this SalesGridColumns columns) => columns switch
    {
        SalesGridColumns.Four => 4,
        SalesGridColumns.Five => 5,
        SalesGridColumns.Six => 6,
        _ => null,
    };

    // Sabit sütun sayısında ızgara genişliği sütun başına bir kart yuvasıyla sınırlanır.
    public static double MaxGridWidth(this SalesGridColumns columns)
    {
        var count = columns.ColumnCount();
        // Four columns cap the width at 4 × 122 = 488; Auto has no cap.
        return count is { } value ? value * TileSlotWidth : double.PositiveInfinity;
    }

    /// <summary>
    /// A null or unmatched key returns the enum's default value; surrounding whitespace and case
    /// are ignored.
    /// </summary>
    public static SalesGridColumns Parse(string? key) =>
        All.FirstOrDefault(columns => string.Equals(
            columns.GetKey(),
            key?.Trim(),
            StringComparison.OrdinalIgnoreCase));

    public static IReadOnlyList<SalesGridColumns> All { get; } =
    [
        SalesGridColumns.Auto,
        SalesGridColumns.Four,
        SalesGridColumns.Five,
        SalesGridColumns.Six,
    ];
}
