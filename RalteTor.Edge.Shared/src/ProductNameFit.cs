namespace RalteTor.Edge.Shared;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Pure presentation rules for fitting variable sale-product names into 104px.</summary>
public static class ProductNameFit
{
    /// <summary>The product-name area is exactly two lines tall.</summary>
    public const int MaxLines = 2;

    /// <summary>The stable text width between the cashier's horizontal outer padding.</summary>
    public const double TextWidth = 104.0;

    /// <summary>Conservative average Arial/Helvetica glyph width used before browser measurement.</summary>
    public const double AverageGlyphWidthEm = 0.52;

    /// <summary>The Normal preference's primary size.</summary>
    public const double NormalFontSize = 14.0;

    /// <summary>Normal's one-step reduction.</summary>
    public const double ReducedNormalFontSize = 12.0;

    /// <summary>The Small preference's primary size.</summary>
    public const double SmallFontSize = 12.0;

    /// <summary>Small's one-step reduction.</summary>
    public const double ReducedSmallFontSize = 11.0;

    /// <summary>The smallest cashier size; below this the clipped text is the accepted fallback.</summary>
    public const double MinimumFontSize = 10.0;

    public static string GetKey(this ProductNameSize size)
        => size == ProductNameSize.Small ? "small" : "normal";

    public static string GetLabel(this ProductNameSize size)
        => size == ProductNameSize.Small ? "Küçük" : "Normal";

    public static ProductNameSize Parse(string? key)
        => string.Equals(key?.Trim(), "small", StringComparison.OrdinalIgnoreCase)
            ? ProductNameSize.Small
            : ProductNameSize.Normal;

    /// <summary>A deterministic .NET estimate used only before browser measurement or without JavaScript.</summary>
    public static double FontSize(string? name, ProductNameSize preference)
    {
        // Only one reduction step is estimated here; the further sizes are tried only by the
        // browser measurement.
        var (primary, reduced) = preference == ProductNameSize.Small
            ? (SmallFontSize, ReducedSmallFontSize)
            : (NormalFontSize, ReducedNormalFontSize);
        return EstimateLines(name, primary) <= MaxLines ? primary : reduced;
    }

    /// <summary>The ordered sizes tried when the browser measures the name.</summary>
    public static IReadOnlyList<double> MeasuredCandidates(ProductNameSize preference)
        => preference == ProductNameSize.Small
            ? [SmallFontSize, ReducedSmallFontSize, MinimumFontSize]
            : [NormalFontSize, ReducedNormalFontSize, ReducedSmallFontSize, MinimumFontSize];

    /// <summary>The fixed ProductName slot height for the preference's primary size.</summary>
    public static double ReservedHeight(ProductNameSize preference)
        => MaxHeight(preference == ProductNameSize.Small ? SmallFontSize : NormalFontSize);

    /// <summary>The whole-line count that fits the available content height.</summary>
    public static int LinesThatFit(double fontSize, ProductNameSize preference, double? availableHeight = null)
    {
        // The 4px off the reserved slot height is kept free inside it; a measured height can only
        // shrink the space, never grow it.
        var height = ReservedHeight(preference) - 4.0;
        if (availableHeight is { } measured)
        {
            height = Math.Min(height, measured);
        }

        // At least one line is always allowed. Example: Normal reserves 18*2+8 = 44, less 4 gives
        // 40; at size 12 the line height is 16, so 2 lines fit.
        return Math.Max(1, (int)Math.Floor(height / LineHeight(fontSize)));
    }

    /// <summary>Applies the ordered sizes until the injected browser layout says the full text fits.</summary>
    public static double FitMeasured(
        ProductNameSize preference,
        Func<double, int> measuredLines,
        double? availableHeight = null)
    {
        ArgumentNullException.ThrowIfNull(measuredLines);
        var candidates = MeasuredCandidates(preference);
        foreach (var size in candidates)
        {
            // Sizes are tried largest first, so the first size whose measured lines fit is the
            // largest that shows the whole name.
            if (measuredLines(size) <= LinesThatFit(size, preference, availableHeight))
            {
                return size;
            }
        }

        // When nothing fits, the smallest size is returned and the clipped text is accepted.
        return candidates[^1];
    }

    /// <summary>
    /// Rounded to whole pixels: 14 gives 18.2, rounded to 18; 12 gives 15.6, rounded to 16; 10
    /// gives 13.
    /// </summary>
    public static double LineHeight(double fontSize) => Math.Round(fontSize * 1.3);

    public static double MaxHeight(double fontSize) => (LineHeight(fontSize) * MaxLines) + 8.0;

    /// <summary>
    /// A deterministic, environment-independent estimate of wrapped line count: words on one line
    /// share the available estimated glyphs, and a word too long for one line gets its own rows.
    /// </summary>
    public static int EstimateLines(string? name, double fontSize)
    {
        // Example: at 14px a glyph is about 7.28px, so floor(104 / 7.28) = 14 chars per line; at
        // 12px it is 16.
        var charsPerLine = Math.Max(1, (int)Math.Floor(TextWidth / (fontSize * AverageGlyphWidthEm)));
        var words = (name ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0)
        {
            // An empty or null name still takes one line.
            return 1;
        }

        var lines = 1;
        var used = 0;
        foreach (var word in words)
        {
            var length = word.Length;
            // A word joins the current line only if it fits with its separating space.
            if (used > 0 && used + 1 + length <= charsPerLine)
            {
                used += 1 + length;
                continue;
            }

            if (used > 0)
            {
                lines++;
            }

            // An overlong word fills whole rows; its remainder starts the next line's usage.
            // Example: a 30-char word at 14 chars per line gives 3 lines with 2 chars used.
            while (length > charsPerLine)
            {
                lines++;
                length -= charsPerLine;
            }

            used = length;
        }

        return lines;
    }

    public static IReadOnlyList<ProductNameSize> All { get; } = [ProductNameSize.Normal, ProductNameSize.Small];
}
