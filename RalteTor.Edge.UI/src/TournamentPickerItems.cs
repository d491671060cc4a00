namespace RalteTor.Edge.UI;

/// <summary>Manuel turnuva seçici öğesi.</summary>
public sealed record TournamentPickerItem(
    long Id, string Name, string Game, string Status, string DisplayName);

/// <summary>Turnuva modalındaki manuel masa seçici havuzu.</summary>
public sealed record TablePickerItem(
    long Id, string Name, string Type, bool Occupied)
{
    /// <summary>
    /// Type is upper-cased with the invariant culture, so a Turkish UI culture cannot turn "i" into
    /// a dotted "İ"; Occupied only picks the tag, it never hides the table.
    /// </summary>
    public string DisplayName =>
        $"{Name} ({Type.ToUpperInvariant()}) {(Occupied ? "[Dolu]" : "[Müsait]")}";
}
