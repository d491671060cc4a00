namespace RalteTor.Edge.Shared;

/// <summary>The shop's current alarm sound settings. Ids, not labels — the kiosk resolves the label.</summary>
public sealed record AlarmSoundSettingsView(
    string ExpirySound,
    string WarningSound,
    int Volume,
    bool Repeat,
    string CustomerRequestSound = "chime");

/// <summary>A partial update from the panel. Every field optional; a field left null keeps the
/// current value.</summary>
public sealed record AlarmSoundUpdateRequest(
    string ExpirySound = null,
    string WarningSound = null,
    int? Volume = null,
    bool? Repeat = null,
    string CustomerRequestSound = null);
