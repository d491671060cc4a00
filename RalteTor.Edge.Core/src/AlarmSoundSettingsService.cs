/*
 * Keeps the alarm sound settings as five key/value rows in the local meta table. GetAsync loads
 * whichever of those keys exist and builds the view through AlarmSoundPolicy.FromStored. SaveAsync
 * merges a request into that current view; on failure it writes nothing, otherwise it upserts
 * every key and commits them in one save.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using System.Globalization;

namespace RalteTor.Edge.Core;

/// <summary>
/// When Ok is false, Error carries the merge message and Settings holds the unchanged current view.
/// </summary>
public sealed record AlarmSoundSaveResult(bool Ok, string? Error, AlarmSoundSettingsView? Settings);

// Sesli alarm ayarı (Admin ▸ Ayarlar): beş `device.alarm.*` anahtarı yerel meta tablosunda tutulur. Okuma
// `AlarmSoundPolicy.FromStored` üzerinden yapılır; kayıt `AlarmSoundPolicy.Merge` doğrulamasından geçmezse hiçbir şey yazılmaz.
public sealed class AlarmSoundSettingsService(EdgeDbContext db)
{
    private static readonly string[] Keys =
    [
        "device.alarm.expirySound", "device.alarm.warningSound",
        "device.alarm.volume", "device.alarm.repeat",
        "device.alarm.customerRequestSound"
    ];

    public async Task<AlarmSoundSettingsView> GetAsync(CancellationToken ct = default)
    {
        // Keys missing from the table are absent from the dictionary, so GetValueOrDefault passes
        // null for them.
        var stored = await db.Meta.AsNoTracking().Where(m => Keys.Contains(m.Key)).ToDictionaryAsync(m => m.Key, m => m.Value, StringComparer.Ordinal, ct);
        return AlarmSoundPolicy.FromStored(
            stored.GetValueOrDefault("device.alarm.expirySound"),
            stored.GetValueOrDefault("device.alarm.warningSound"),
            stored.GetValueOrDefault("device.alarm.volume"),
            stored.GetValueOrDefault("device.alarm.repeat"),
            stored.GetValueOrDefault("device.alarm.customerRequestSound"));
    }

    public async Task<AlarmSoundSaveResult> SaveAsync(AlarmSoundUpdateRequest request, CancellationToken ct = default)
    {
        var current = await GetAsync(ct);
        var (merged, error) = AlarmSoundPolicy.Merge(current, request);
        // Returning here means no row has been staged and SaveChangesAsync is never reached.
        if (merged is null) return new(false, error, current);

        await SetAsync("device.alarm.expirySound", merged.ExpirySound, ct);
        await SetAsync("device.alarm.warningSound", merged.WarningSound, ct);
        // Invariant culture keeps the stored number independent of the machine's regional format.
        await SetAsync("device.alarm.volume", merged.Volume.ToString(CultureInfo.InvariantCulture), ct);
        await SetAsync("device.alarm.repeat", merged.Repeat ? "true" : "false", ct);
        await SetAsync("device.alarm.customerRequestSound", merged.CustomerRequestSound, ct);
        // The five SetAsync calls only stage changes, so this single call commits them together.
        await db.SaveChangesAsync(ct);
        return new(true, null, merged);
    }

    private async Task SetAsync(string key, string value, CancellationToken ct)
    {
        // Updates the row when the key exists, or adds a new one.
        var meta = await db.Meta.FindAsync([key], ct);
        if (meta is null) db.Meta.Add(new EdgeMeta { Key = key, Value = value });
        else meta.Value = value;
    }
}
