namespace RalteTor.Edge.Shared;

/// <summary>Tek bir ikon renk seçeneğinin anahtarını, etiketini ve renk kodunu taşır.</summary>
public sealed record TableIconColorOption(string Key, string Label, string Hex);

/// <summary>
/// Masa ikonu renk ayarlarının istemcilere taşınan, arayüz kütüphanesine bağımlı olmayan çekirdeği.
/// </summary>
public sealed record TableIconColorPreferences(
    TableIconColorMode Mode,
    string OpenColor,
    string ClosedColor,
    string FixedColor)
{
    /// <summary>Başlangıç/varsayılan ikon renk tercihi seti.</summary>
    public static TableIconColorPreferences Default { get; } = new(
        TableIconColorMode.State,
        "emerald",
        "slate",
        "indigo");

    /// <summary>Kaydedilmiş mod metni ve üç renk anahtarından (güvenilmez kayıt verisi) türetir.</summary>
    public static TableIconColorPreferences FromSaved(string? mode, string? openColor, string? closedColor, string? fixedColor)
    {
        // Each saved value goes through its own parser or normalizer, so null or unknown keys in
        // stored data become valid preferences.
        return new TableIconColorPreferences(
            TableIconAppearance.ParseMode(mode),
            TableIconAppearance.NormalizeOpenColor(openColor),
            TableIconAppearance.NormalizeClosedColor(closedColor),
            TableIconAppearance.NormalizeFixedColor(fixedColor));
    }

    /// <summary>Mod ve renkleri yeniden normalize edilmiş bir kopya döndürür.</summary>
    public TableIconColorPreferences Normalized() =>
        FromSaved(TableIconAppearance.GetKey(Mode), OpenColor, ClosedColor, FixedColor);

    /// <summary>
    /// Programatik güncelleme (suppressEvents) atlanır; boş (null) seçimde ilgili mod/renk korunur;
    /// verilen etiketler normalize edilir; sonuç bu kopyadan farklıysa true döner.
    /// </summary>
    public bool TryApplySelection(bool suppressEvents, string? selectedModeTag, string? selectedOpenTag, string? selectedClosedTag, string? selectedFixedTag, out TableIconColorPreferences updated)
    {
        // Updates made by code must not count as user changes, so this returns the current
        // instance and reports no change.
        if (suppressEvents)
        {
            updated = this;
            return false;
        }

        // A null tag keeps the current value as is, but a non-null tag is always parsed or
        // normalized, even if it is unknown.
        var mode = selectedModeTag is null ? Mode : TableIconAppearance.ParseMode(selectedModeTag);
        var openColor = selectedOpenTag is null ? OpenColor : TableIconAppearance.NormalizeOpenColor(selectedOpenTag);
        var closedColor = selectedClosedTag is null ? ClosedColor : TableIconAppearance.NormalizeClosedColor(selectedClosedTag);
        var fixedColor = selectedFixedTag is null ? FixedColor : TableIconAppearance.NormalizeFixedColor(selectedFixedTag);

        updated = new TableIconColorPreferences(mode, openColor, closedColor, fixedColor);
        // Record value equality compares all four fields, so reselecting the same values reports
        // false.
        return updated != this;
    }

    // --- Arayüz kütüphanesi bağımlılığı olmadan görünürlük türetmeleri ---
    public bool IsStateColorSelectionEnabled => Mode == TableIconColorMode.State;
    /// <summary>
    /// In any mode other than State or Fixed, both selection groups are disabled.
    /// </summary>
    public bool IsFixedColorSelectionEnabled => Mode == TableIconColorMode.Fixed;
}
