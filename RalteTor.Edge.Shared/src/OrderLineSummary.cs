/*
 * Builds the short product summary for table cards: each line becomes a name with its quantity,
 * only the first three are named, the rest are counted, and a positive total can be appended.
 */
namespace RalteTor.Edge.Shared;

/// <summary>Özet için madde adı ve adedi.</summary>
public readonly record struct OrderLineSummaryItem(string Name, int Quantity);

/// <summary>Masa durumu kartları “Ürünler” özeti.</summary>
public static class OrderLineSummary
{
    /// <summary>İlk 3 ad + “+N ürün”.</summary>
    public const int MaxNamedLines = 3;

    /// <summary>
    /// A blank name is replaced by a placeholder word.
    /// </summary>
    public static string Line(string name, int quantity)
        => $"{(string.IsNullOrWhiteSpace(name) ? "Ürün" : name.Trim())} ×{quantity}";

    public static string Describe(IEnumerable<OrderLineSummaryItem> lines, string emptyText = "boş adisyon")
    {
        // A plain enumerable is copied once, because it is both counted and read.
        var rows = lines as IReadOnlyList<OrderLineSummaryItem> ?? [.. lines];
        if (rows.Count == 0)
            return emptyText;

        var names = string.Join(", ", rows
            .Take(MaxNamedLines)
            .Select(row => Line(row.Name, row.Quantity)));

        // Five lines give three names plus " +2 ürün"; with three or fewer lines nothing is added.
        var remaining = rows.Count - MaxNamedLines;
        return remaining > 0 ? $"{names} +{remaining} ürün" : names;
    }

    public static string DescribeWithTotal(
        IEnumerable<OrderLineSummaryItem> lines,
        decimal total,
        string emptyText = "boş adisyon")
    {
        var summary = Describe(lines, emptyText);
        // The total uses the current culture's number format; a zero or negative total is left
        // off.
        return total > 0 ? $"{summary} (₺{total:N2})" : summary;
    }
}
