namespace RalteTor.Edge.Shared;

/// <summary>One selectable alarm sound. A closed catalogue by design — see <see cref="AlarmSounds"/>.</summary>
public sealed record AlarmSoundOption(string Id, string Label);

/// <summary>
/// The sounds an operator can attach to alarm triggers.
///
/// <para>The <b>id</b> is what persists, so the label can change without orphaning an install.
/// A closed catalogue means the kiosk never plays a value the operator didn't see.</para>
/// </summary>
public static class AlarmSounds
{
    public const string TwoTone = "two-tone";
    public const string Bell = "bell";
    public const string TripleBeep = "triple-beep";
    public const string Rising = "rising";
    public const string Siren = "siren";
    public const string Chime = "chime";
    /// <summary>
    /// Silent is a real catalogue entry, so it passes IsKnown and persists like any sound; SoundFor
    /// turns it into null at play time.
    /// </summary>
    public const string Silent = "silent";

    /// <summary>Order is the order shown in the picker.</summary>
    public static readonly IReadOnlyList<AlarmSoundOption> All = new[]
    {
        new AlarmSoundOption(TwoTone, "İki ton"),
        new AlarmSoundOption(Bell, "Zil"),
        new AlarmSoundOption(TripleBeep, "Üçlü bip"),
        new AlarmSoundOption(Rising, "Yükselen"),
        new AlarmSoundOption(Siren, "Siren"),
        new AlarmSoundOption(Chime, "Bildirim çanı"),
        new AlarmSoundOption(Silent, "Sessiz"),
    };

    /// <summary>
    /// Null is rejected explicitly, so a missing stored value counts as unknown and takes the
    /// default.
    /// </summary>
    public static bool IsKnown(string id) => id != null && All.Any(option => option.Id == id);

    /// <summary>The catalogue label, the id itself when unknown, or a dash for null.</summary>
    public static string LabelOf(string id) => All.FirstOrDefault(option => option.Id == id)?.Label ?? id ?? "—";
}
