namespace RalteTor.Edge.UI;

/// <summary>
/// The cashier's order and hidden set of the table action buttons, stored as comma-separated
/// action keys in UiPreferences. Unknown keys are dropped when read.
/// </summary>
internal static class ActionMenuCustomization
{
    /// <summary>The compiled order of the customizable action buttons.</summary>
    public static readonly IReadOnlyList<string> DefaultOrder =
        ["open", "timed", "pause", "resume", "order", "print", "customer", "loyalty", "reports", "recent-closed", "outage"];

    public static string Label(string key) => key switch
    {
        "open" => "Süresiz Başlat",
        "timed" => "Süreli Başlat",
        "pause" => "Duraklat",
        "resume" => "Devam",
        "order" => "Sipariş Ekle",
        "print" => "Adisyon Yazdır",
        "customer" => "Müşteri",
        "loyalty" => "Sadakat",
        "reports" => "Raporlar",
        "recent-closed" => "Son Kapananlar",
        "outage" => "Elektrik Kesintisi",
        _ => key,
    };

    /// <summary>The known keys of a stored list, in stored order, each once; empty for null.</summary>
    public static IReadOnlyList<string> Parse(string? stored) =>
        (stored ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(DefaultOrder.Contains)
            .Distinct(StringComparer.Ordinal)
            .ToList();

    public static IReadOnlySet<string> ParseHidden(string? stored) => Parse(stored).ToHashSet(StringComparer.Ordinal);

    /// <summary>The given order followed by every default key it leaves out.</summary>
    public static IReadOnlyList<string> FullOrder(IEnumerable<string> ordered)
    {
        var list = ordered.Where(DefaultOrder.Contains).Distinct(StringComparer.Ordinal).ToList();
        list.AddRange(DefaultOrder.Where(k => !list.Contains(k)));
        return list;
    }

    /// <summary>False when nothing is hidden and the order (once completed) is the default one.</summary>
    public static bool IsCustomized(IEnumerable<string> ordered, IReadOnlySet<string> hidden) =>
        hidden.Count > 0 || !FullOrder(ordered).SequenceEqual(DefaultOrder);

    public static string Serialize(IEnumerable<string> keys) => string.Join(",", keys);
}
