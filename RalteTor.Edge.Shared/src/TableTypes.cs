/*
 * A catalogue of table type values, each with a display label and an optional icon hint. Find
 * trims and lowercases its input, then searches the cloud list before the legacy list, and Label
 * and DisplayLabel build their fallbacks on that. CloudValueOf accepts only exact cloud values.
 * EditorChoices offers the cloud values and adds a blank "not set" entry first when the current
 * value is not one of them.
 */
namespace RalteTor.Edge.Shared;

/// <summary>
/// Tek doğruluk kaynağı: masa türü katalogu. Bulut değerleri ilk madde; eski yerel
/// değerler yalnızca okuma tarafında etiketlenir.
/// </summary>
public sealed record TableTypeInfo(string Value, string Label, TableIconKind? IconHint);

public sealed record TableTypeChoice(string Value, string Label);

public static class TableTypes
{
    public const string NeutralLabel = "Masa";
    public const string NotSetLabel = "Belirtilmemiş";
    public const string UnknownValueMessage = "Masa türü tanınmıyor.";

    /// <summary>
    /// The order of this list is the order of the editor choices, and only these values pass
    /// CloudValueOf.
    /// </summary>
    public static readonly IReadOnlyList<TableTypeInfo> CloudValues =
    [
        new TableTypeInfo("playstation", "PlayStation", TableIconKind.PlayStation),
        new TableTypeInfo("pc", "Bilgisayar", TableIconKind.Pc),
        new TableTypeInfo("billiard", "Bilardo", TableIconKind.Billiards),
        new TableTypeInfo("foosball", "Langırt", null),
        new TableTypeInfo("vr", "VR", TableIconKind.Simulator),
        new TableTypeInfo("table_tennis", "Masa Tenisi", null),
        new TableTypeInfo("dart", "Dart", null),
        new TableTypeInfo("other", "Diğer", null),
    ];

    /// <summary>
    /// Legacy entries can be reached only through Find, so they get labels but are never offered in
    /// EditorChoices.
    /// </summary>
    private static readonly IReadOnlyList<TableTypeInfo> LegacyValues =
    [
        new TableTypeInfo("ps5", "PlayStation 5", TableIconKind.PlayStation),
        new TableTypeInfo("ps4", "PlayStation 4", TableIconKind.PlayStation),
        new TableTypeInfo("bilardo", "Bilardo", TableIconKind.Billiards),
        new TableTypeInfo("simulator", "Simülatör", TableIconKind.Simulator),
        new TableTypeInfo("racing", "Yarış", TableIconKind.Simulator),
        new TableTypeInfo("vip", "VIP Oda", TableIconKind.Vip),
        new TableTypeInfo("cafe", "Kafe", TableIconKind.Cafe),
        new TableTypeInfo("masa", "Masa", null),
    ];

    public static TableTypeInfo? Find(string? value)
    {
        var key = Normalize(value);
        if (key.Length == 0)
        {
            return null;
        }

        // Cloud entries win over legacy ones. " PS5 " normalizes to "ps5", misses the cloud list
        // and returns the PlayStation 5 entry.
        return CloudValues.FirstOrDefault(t => t.Value == key)
            ?? LegacyValues.FirstOrDefault(t => t.Value == key);
    }

    public static string Label(string? value)
    {
        // Blank or unrecognised values show the neutral "Masa" label.
        return Find(value)?.Label ?? NeutralLabel;
    }

    public static string DisplayLabel(string? typeLabel, string? type)
    {
        // A non-null normalized panel label takes priority over the catalogue label for the type.
        return NormalizeTypeLabel(typeLabel) ?? Label(type);
    }

    public static string? NormalizeTypeLabel(string? typeLabel)
    {
        return DisplayText.SingleLine(typeLabel);
    }

    public static string? PanelTypeHint(string? typeLabel)
    {
        // The hint is produced only when the normalized label is non-null.
        var normalized = NormalizeTypeLabel(typeLabel);
        if (normalized is null)
        {
            return null;
        }

        return $"Panelde atanan tür: {normalized}. Buradan başka bir tür seçerseniz paneldeki tür ataması kalkar.";
    }

    public static string? CloudValueOf(string? value)
    {
        // Unlike Find, this does not trim or lowercase the value. "PC" returns null here, while
        // Find("PC") matches the pc entry.
        return value is not null && CloudValues.Any(t => t.Value == value) ? value : null;
    }

    public static IReadOnlyList<TableTypeChoice> EditorChoices(string? currentType)
    {
        var choices = CloudValues
            .Select(t => new TableTypeChoice(t.Value, t.Label))
            .ToList();

        // A null, legacy or unknown current type gets a blank-valued "Belirtilmemiş" entry in
        // first place. Each call builds a new list.
        if (CloudValueOf(currentType) is null)
        {
            choices.Insert(0, new TableTypeChoice(string.Empty, NotSetLabel));
        }

        return choices;
    }

    private static string Normalize(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) ? value.Trim().ToLowerInvariant() : string.Empty;
    }
}
