namespace RalteTor.Edge.Shared;

/// <summary>
/// Rapor bölüm seçicisinin ETİKETİ ve süzgeci: boş küme "Tüm Bölümler" anlamına gelir.
/// </summary>
public static class ReportZoneSelection
{
    /// <summary>
    /// An empty selection both shows this label and includes every row.
    /// </summary>
    public const string AllLabel = "Tüm Bölümler";

    /// <summary>Tezgâhtaki hızlı satışların sabit adı.</summary>
    public const string CounterLabel = "Hızlı Satış (Tezgâh)";

    /// <summary>Seçili bölümlerin etiketi: hiçbiri seçili değilse tümü, en çok ikisi seçiliyse adları, aksi halde sayısı.</summary>
    public static string Label(IReadOnlyList<string> selectedZones) => selectedZones.Count switch
    {
        0 => AllLabel,
        <= 2 => string.Join(", ", selectedZones),
        _ => $"{selectedZones.Count} bölüm",
    };

    /// <summary>Satırın bölümü seçili kümeye dahil mi — boş küme "hepsi".</summary>
    public static bool Includes(IReadOnlyCollection<string> selectedZones, string? section) =>
        selectedZones.Count == 0 || (!string.IsNullOrWhiteSpace(section) && selectedZones.Contains(section.Trim(), StringComparer.OrdinalIgnoreCase));
}
