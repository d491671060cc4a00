using System.Globalization;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Maps a live alarm trigger to the sound it should play, and validates a settings update.
///
/// <para>This is the single answer to "what does the kiosk play for this customer?". Keeping it here
/// rather than inline in the page keeps it testable without a timer or an audio element.</para>
/// </summary>
public static class AlarmSoundPolicy
{
    /// <summary>Bounds for the volume, in percent.</summary>
    public const int MinVolume = 10;
    public const int MaxVolume = 100;

    /// <summary>Defaults for every deployment that has never saved a setting — and the values the
    /// kiosk uses when its cached copy can't be read.</summary>
    public static readonly AlarmSoundSettingsView Defaults = new(
        ExpirySound: AlarmSounds.TwoTone,
        WarningSound: AlarmSounds.Silent,
        Volume: 100,
        Repeat: true,
        CustomerRequestSound: AlarmSounds.Chime);

    /// <summary>
    /// The sound id to play for <paramref name="trigger"/>, or null for "play nothing".
    ///
    /// <para><b>The operator mute silences every trigger except a customer request.</b> A customer
    /// request means the customer is NOT at the counter, so the chime is the only way it reaches
    /// the operator.</para>
    /// </summary>
    public static string SoundFor(AlarmSoundSettingsView settings, AlarmTrigger trigger, bool muted)
    {
        // Checked before the lookup, so muting suppresses even a configured Expired sound but
        // never a customer request.
        if (muted && trigger != AlarmTrigger.CustomerRequest) return null;
        var id = trigger switch
        {
            AlarmTrigger.Expired => settings.ExpirySound,
            AlarmTrigger.ExpiredRepeat => settings.Repeat ? settings.ExpirySound : null,
            AlarmTrigger.FiveMinutesLeft => settings.WarningSound,
            AlarmTrigger.CustomerRequest => settings.CustomerRequestSound,
            _ => null,
        };
        // A value the client doesn't know is "play nothing", not a crash: the catalogue is closed,
        // and a save from a DIFFERENT build could carry an id this one doesn't have.
        return id != null && id != AlarmSounds.Silent && AlarmSounds.IsKnown(id) ? id : null;
    }

    /// <summary>
    /// Applies a partial update to the current settings. Returns the merged settings and a null
    /// error when the request is valid, or null settings and the operator-facing reason it was
    /// refused.
    /// </summary>
    public static (AlarmSoundSettingsView Settings, string Error) Merge(
        AlarmSoundSettingsView current, AlarmSoundUpdateRequest request)
    {
        if (request is null) return (null, "Ayar gönderilmedi.");
        // Null means "keep current"; a non-null value is trimmed, so " bell " is accepted as bell,
        // while an empty string stays empty and is refused as unknown.
        var expiry = request.ExpirySound?.Trim() ?? current.ExpirySound;
        var warning = request.WarningSound?.Trim() ?? current.WarningSound;
        var customer = request.CustomerRequestSound?.Trim() ?? current.CustomerRequestSound;
        // Every sound is checked, including ones carried over from current, so a stale stored id
        // blocks any save until corrected.
        if (!AlarmSounds.IsKnown(expiry)) return (null, "Bilinmeyen ses: " + expiry);
        if (!AlarmSounds.IsKnown(warning)) return (null, "Bilinmeyen ses: " + warning);
        if (!AlarmSounds.IsKnown(customer)) return (null, "Bilinmeyen ses: " + customer);
        var volume = request.Volume ?? current.Volume;
        // Bounds are inclusive: 10 and 100 pass, 9 and 101 are refused.
        if (volume < MinVolume || volume > MaxVolume)
            return (null, $"Ses düzeyi %{MinVolume} ile %{MaxVolume} arasında olmalı.");
        // Nothing is merged unless every field validated, so a refused request never half-applies.
        return (current with
        {
            ExpirySound = expiry,
            WarningSound = warning,
            Volume = volume,
            Repeat = request.Repeat ?? current.Repeat,
            CustomerRequestSound = customer,
        }, null);
    }

    /// <summary>Operator-facing summary line for the settings screen's current-state readout.</summary>
    public static string Describe(AlarmSoundSettingsView settings)
    {
        // Silent expiry omits the repeat note, since there is nothing to repeat.
        var expiry = settings.ExpirySound == AlarmSounds.Silent
            ? "Sessiz"
            : AlarmSounds.LabelOf(settings.ExpirySound) + " (" + (settings.Repeat ? "tekrarlar" : "bir kez") + ")";
        return $"Süre dolunca: {expiry} · 5 dk kala: {AlarmSounds.LabelOf(settings.WarningSound)} · "
             + $"Müşteri isteği: {AlarmSounds.LabelOf(settings.CustomerRequestSound)} · Ses %{settings.Volume}";
    }

    /// <summary>Rebuilds a view from stored raw values, substituting the defaults for anything
    /// missing or unreadable — a half-written cache must not produce a kiosk that plays nothing
    /// because one field didn't parse.</summary>
    public static AlarmSoundSettingsView FromStored(
        string expirySound, string warningSound, string volume, string repeat, string customerRequestSound = null)
    {
        // Out-of-range numbers are clamped rather than defaulted: "250" gives 100, "5" gives 10;
        // only unparseable text gives the default 100.
        var volumeValue = int.TryParse(volume, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? Math.Clamp(parsed, MinVolume, MaxVolume)
            : Defaults.Volume;
        return new AlarmSoundSettingsView(
            AlarmSounds.IsKnown(expirySound) ? expirySound : Defaults.ExpirySound,
            AlarmSounds.IsKnown(warningSound) ? warningSound : Defaults.WarningSound,
            volumeValue,
            bool.TryParse(repeat, out var parsedRepeat) ? parsedRepeat : Defaults.Repeat,
            AlarmSounds.IsKnown(customerRequestSound) ? customerRequestSound : Defaults.CustomerRequestSound);
    }
}
