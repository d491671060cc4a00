/*
 * Lists tariff sync conflicts and resolves a pending one in one of three ways: keep the local
 * tariff, adopt the cloud snapshot, or fork a copy of the local tariff and then adopt the cloud
 * snapshot. Every resolution starts with LoadResolvableAsync, cancels the tariff's open mutations
 * and ends with MarkResolvedAsync. Cloud data comes only from the conflict's stored remote
 * snapshot JSON: a "tariff" object for fields and a "schedules" array for the price plan.
 * Keep-local instead hands the local row back to TariffEditorService to be sent again. Summaries
 * resolve tariff names with one batched query per call.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// FAZ 5 — tarife çakışmalarını okur ve üç çözümden birini uygular. Yalnızca önceden tespit edilmiş
/// kayıtlar işlenir. Her çözüm kendi tarife satırını tazeler ki senkron motoru çakışmayı
/// tekrar yakalamasın; çakışan işlemler iptal edilir.
/// </summary>
public sealed class TariffConflictService
{
    /// <summary>
    /// Only these states count as open, Conflict (the refused operation) included. Operations in
    /// any other state are neither cancelled nor allowed to block a resolution.
    /// </summary>
    private static readonly TariffMutationState[] UnresolvedStates = { TariffMutationState.PendingValidation, TariffMutationState.Sending, TariffMutationState.Failed, TariffMutationState.Conflict };

    private readonly EdgeDbContext db;
    /// <summary>
    /// Used only by the keep-local path (to send the local state again) and the copy path (to
    /// create the duplicate tariff).
    /// </summary>
    private readonly TariffEditorService editor;

    public TariffConflictService(EdgeDbContext db, TariffEditorService editor)
    {
        this.db = db;
        this.editor = editor;
    }

    /// <summary>Açık (çözülmemiş) çakışmalar; isteğe bağlı olarak kapatılmış olanlar da eklenir.</summary>
    public async Task<IReadOnlyList<TariffConflictSummary>> GetConflictsAsync(bool includeResolved = false, CancellationToken ct = default)
    {
        // With includeResolved false only Pending rows are returned; rows come newest first by Id.
        var rows = await db.TariffSyncConflicts
            .Where(c => includeResolved || c.State == TariffConflictState.Pending)
            .OrderByDescending(c => c.Id)
            .ToListAsync(ct);
        // One name lookup covers every row, not one query per conflict.
        var names = await TariffNamesAsync(rows, ct);
        return rows.Select(c => Summarize(c, names)).ToList();
    }

    /// <summary>Tek çakışmanın özeti + yerel/buluttaki görüntü anlık görüntüleri (karşılaştırma modalı için).</summary>
    public async Task<TariffConflictDetail?> GetConflictDetailAsync(long id, CancellationToken ct = default)
    {
        var conflict = await db.TariffSyncConflicts.FirstOrDefaultAsync(c => c.Id == id, ct);
        if (conflict is null)
        {
            // An unknown id yields null here, while the resolve methods throw KeyNotFoundException
            // for the same case.
            return null;
        }
        var names = await TariffNamesAsync(new[] { conflict }, ct);
        // The HasSchedules flag shows whether accept-remote and copy can succeed, since both run
        // the same check in EnsureRemoteComplete and refuse otherwise.
        return new TariffConflictDetail(
            Summarize(conflict, names),
            conflict.LocalSnapshotJson,
            conflict.RemoteSnapshotJson,
            HasSchedules(conflict.RemoteSnapshotJson),
            conflict.BaseSnapshotJson,
            ParseList(conflict.RelatedOperationIdsJson));
    }

    /// <summary>KEEP_LOCAL: yerel hâl korunur; buluttaki revision adopte edilir ve çakışan işlemler iptal edilir.</summary>
    public async Task<TariffConflictSummary> ResolveKeepLocalAsync(long id, CancellationToken ct = default)
    {
        // Keep-local does not check the remote snapshot, so it still works when the cloud
        // schedules were never fetched.
        var (conflict, row, openOps) = await LoadResolvableAsync(id, ct);
        CancelOperations(openOps);
        row.Revision = conflict.RemoteRevision;
        // This save stores the cancellations and the adopted remote revision before the editor
        // runs its own update on the row.
        await db.SaveChangesAsync(ct);

        // Yerel hâl editor servisi üzerinden yeniden gönderilir; zam planı yalnızca çakışan alanlar arasındaysa.
        var schedules = await SchedulesAsync(row.Id, ct);
        await editor.UpdateAsync(row.Id, DraftFrom(row), ct);
        // The match is ordinal, so only an exact lowercase "schedules" entry in the conflicting
        // fields triggers resending the plan.
        if (ParseList(conflict.ConflictingFieldsJson).Contains("schedules", StringComparer.Ordinal))
        {
            await editor.UpdateSchedulesAsync(row.Id, schedules.Select(TariffEditorService.ToDraft).ToList(), ct, clearPlan: true);
        }
        return await MarkResolvedAsync(conflict, "keep_local", ct);
    }

    /// <summary>ACCEPT_REMOTE: yerel hâl buluttaki hâlle değiştirilir ve çakışan işlemler iptal edilir. Buluttaki hâl eksikse çözüm reddedilir (sessizce başarı gösterilmez).</summary>
    public async Task<TariffConflictSummary> ResolveAcceptRemoteAsync(long id, CancellationToken ct = default)
    {
        var (conflict, row, openOps) = await LoadResolvableAsync(id, ct);
        // The check runs before anything changes, so a refused resolution leaves the tariff, its
        // schedules and its mutations untouched.
        EnsureRemoteComplete(conflict);
        await ApplyRemoteAsync(conflict, row, ct);
        // The cancellations are only tracked here; MarkResolvedAsync's save persists them together
        // with the resolved state.
        CancelOperations(openOps);
        return await MarkResolvedAsync(conflict, "accept_remote", ct);
    }

    /// <summary>DUPLICATE_LOCAL: yerelden yeni bir tarife ("&lt;ad&gt; (kopya)") açılır, orijinal buluttaki hâline döner; çakışan işlemler iptal edilir.</summary>
    public async Task<TariffConflictSummary> ResolveAsCopyAsync(long id, CancellationToken ct = default)
    {
        var (conflict, row, openOps) = await LoadResolvableAsync(id, ct);
        EnsureRemoteComplete(conflict);
        // Read before ApplyRemoteAsync deletes and replaces the schedules, so the copy keeps the
        // local plan.
        var schedules = await SchedulesAsync(row.Id, ct);
        // The copy is created before the row is overwritten, so it takes the local field values. A
        // tariff named "Gece" yields a copy named "Gece (kopya)".
        await editor.CreateAsync(DraftFrom(row, row.Name + " (kopya)", schedules), ct);
        await ApplyRemoteAsync(conflict, row, ct);
        CancelOperations(openOps);
        return await MarkResolvedAsync(conflict, "duplicate_local", ct);
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown id and InvalidOperationException for a resolved
    /// conflict, a missing local tariff or a sync in progress. Nothing is modified before these
    /// checks pass.
    /// </summary>
    private async Task<(TariffSyncConflict Conflict, SnapshotTariff Row, List<TariffMutation> OpenOps)> LoadResolvableAsync(long id, CancellationToken ct)
    {
        var conflict = await db.TariffSyncConflicts.FirstOrDefaultAsync(c => c.Id == id, ct)
            ?? throw new KeyNotFoundException("Çakışma kaydı bulunamadı.");
        if (conflict.State != TariffConflictState.Pending)
        {
            throw new InvalidOperationException("Bu çakışma zaten çözülmüş.");
        }
        var row = await db.Tariffs.FirstOrDefaultAsync(t => t.PublicId == conflict.TariffPublicId, ct)
            ?? throw new InvalidOperationException("Çakışan tarife yerelde bulunamadı.");

        // Mutations already in Conflict state are included, so the refused operation is cancelled
        // along with the rest.
        var openOps = await db.TariffMutations
            .Where(m => m.TariffPublicId == conflict.TariffPublicId && UnresolvedStates.Contains(m.State))
            .OrderBy(m => m.Id)
            .ToListAsync(ct);
        // A single Sending mutation blocks the whole resolution, because cancelling it mid-send
        // could race the sync engine.
        if (openOps.Any(m => m.State == TariffMutationState.Sending))
        {
            throw new InvalidOperationException("Bu tarifenin senkronu şu anda sürüyor — birkaç saniye sonra tekrar deneyin.");
        }
        return (conflict, row, openOps);
    }

    private static void EnsureRemoteComplete(TariffSyncConflict conflict)
    {
        // Only a snapshot containing a "schedules" array passes; an empty array counts as
        // complete.
        if (!HasSchedules(conflict.RemoteSnapshotJson))
        {
            throw new TariffValidationException("Buluttaki zam planı bilgisi henüz alınamadı — senkronizasyon tamamlandıktan sonra tekrar deneyin ya da 'yerel hâli koru' seçeneğini kullanın.");
        }
    }

    /// <summary>
    /// Returns true only when the JSON is an object whose "schedules" property is an array. Null,
    /// blank, malformed JSON or another root kind all give false.
    /// </summary>
    private static bool HasSchedules(string? snapshotJson)
    {
        if (string.IsNullOrWhiteSpace(snapshotJson))
        {
            return false;
        }
        try
        {
            using var doc = JsonDocument.Parse(snapshotJson);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("schedules", out var schedules)
                && schedules.ValueKind == JsonValueKind.Array;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// One shared timestamp is used, and nothing is saved here; the caller's next SaveChangesAsync
    /// writes the cancellations.
    /// </summary>
    private static void CancelOperations(List<TariffMutation> openOps)
    {
        var at = DateTimeOffset.UtcNow;
        foreach (var op in openOps)
        {
            op.State = TariffMutationState.Cancelled;
            op.UpdatedAt = at;
        }
    }

    /// <summary>
    /// This save also persists any earlier tracked changes, such as the cancellations and the row's
    /// new revision and LastSyncedJson.
    /// </summary>
    private async Task<TariffConflictSummary> MarkResolvedAsync(TariffSyncConflict conflict, string resolutionType, CancellationToken ct)
    {
        conflict.State = TariffConflictState.Resolved;
        conflict.ResolvedAt = DateTimeOffset.UtcNow;
        conflict.ResolutionType = resolutionType;
        await db.SaveChangesAsync(ct);
        // Names are looked up after the save, so the summary shows the tariff's current local
        // name, including a name just taken from the cloud.
        var names = await TariffNamesAsync(new[] { conflict }, ct);
        return Summarize(conflict, names);
    }

    /// <summary>Tarife satırına + zam planına buluttaki görüntü hâlini aynen tazeler.</summary>
    private async Task ApplyRemoteAsync(TariffSyncConflict conflict, SnapshotTariff row, CancellationToken ct)
    {
        // A null or blank snapshot becomes an empty object, so neither block applies and only the
        // revision and LastSyncedJson change.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(conflict.RemoteSnapshotJson) ? "{}" : conflict.RemoteSnapshotJson!);
        if (doc.RootElement.ValueKind == JsonValueKind.Object
            && doc.RootElement.TryGetProperty("tariff", out var t)
            && t.ValueKind == JsonValueKind.Object)
        {
            // Only fields present with the expected JSON kind overwrite the row; see
            // ApplyRemoteFields.
            ApplyRemoteFields(row, t);
        }
        if (doc.RootElement.ValueKind == JsonValueKind.Object
            && doc.RootElement.TryGetProperty("schedules", out var schedules)
            && schedules.ValueKind == JsonValueKind.Array)
        {
            // The deletion is saved before inserting, so a cloud schedule id equal to a deleted
            // local id can be added without two tracked entities sharing a key.
            db.TariffSchedules.RemoveRange(await SchedulesAsync(row.Id, ct));
            await db.SaveChangesAsync(ct);

            var syncedAt = DateTimeOffset.UtcNow;
            // Fallback ids count down from below both zero and the lowest existing id. If the
            // lowest id is 5, min(5, 0) = 0 and items get -1, -2, and so on; if the lowest is -3,
            // they start at -4. An empty table gives 0, so they start at -1.
            var nextId = Math.Min((await db.TariffSchedules.MinAsync(x => (long?)x.Id, ct)) ?? 0, 0) - 1;
            foreach (var item in schedules.EnumerateArray())
            {
                // Non-object array entries are skipped rather than failing the whole import.
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                // Missing values default to a full-day window, zero price and zero opening fee. A
                // missing MinCharge stays null, and a schedule is active unless isActive is
                // literally false.
                db.TariffSchedules.Add(new SnapshotTariffSchedule
                {
                    Id = ReadLong(item, "id") ?? nextId--,
                    TariffId = row.Id,
                    DayOfWeek = ReadInt(item, "dayOfWeek"),
                    StartTime = TariffCloudState.NormalizeTime(ReadString(item, "startTime") ?? "00:00:00"),
                    EndTime = TariffCloudState.NormalizeTime(ReadString(item, "endTime") ?? "23:59:59"),
                    Price = ReadDecimal(item, "price") ?? 0m,
                    OpeningFee = ReadDecimal(item, "openingFee") ?? 0m,
                    MinCharge = ReadDecimal(item, "minCharge"),
                    IsActive = !item.TryGetProperty("isActive", out var active) || active.ValueKind != JsonValueKind.False,
                    SyncedAt = syncedAt,
                });
            }
            await db.SaveChangesAsync(ct);
        }

        // These row changes are not saved here; the following MarkResolvedAsync save writes them.
        row.Revision = conflict.RemoteRevision;
        // Built from the schedules re-read after the save, so it reflects exactly what is stored
        // now.
        row.LastSyncedJson = TariffCloudState.BuildJson(row, await SchedulesAsync(row.Id, ct));
    }

    /// <summary>
    /// Most fields keep their current value when absent or of the wrong kind. durationMinutes and
    /// categoryIds differ: if present but not a number or an array, they are cleared to null. For
    /// example, "durationMinutes": null clears the value, while a missing key leaves it as it is.
    /// </summary>
    private static void ApplyRemoteFields(SnapshotTariff row, JsonElement tariff)
    {
        if (ReadString(tariff, "name") is { } name) row.Name = name;
        if (ReadString(tariff, "type") is { } type) row.Type = type;
        if (ReadString(tariff, "roundingType") is { } rounding) row.RoundingType = rounding;
        if (ReadDecimal(tariff, "hourlyRate") is { } hourly) row.HourlyRate = hourly;
        if (ReadDecimal(tariff, "openingFee") is { } opening) row.OpeningFee = opening;
        if (ReadDecimal(tariff, "incrementPrice") is { } increment) row.IncrementPrice = increment;
        if (ReadDecimal(tariff, "minCharge") is { } minCharge) row.MinCharge = minCharge;
        if (ReadInt(tariff, "minimumMinutes") is { } minimum) row.MinimumMinutes = minimum;
        if (ReadInt(tariff, "incrementMinutes") is { } incrementMinutes) row.IncrementMinutes = incrementMinutes;
        if (ReadInt(tariff, "roundingStep") is { } roundingStep) row.RoundingStep = roundingStep;
        // Only JSON true or false is applied; strings like "true" are ignored.
        if (tariff.TryGetProperty("isActive", out var active) && active.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            row.IsActive = active.GetBoolean();
        }
        if (tariff.TryGetProperty("durationMinutes", out var duration))
        {
            row.DurationMinutes = duration.ValueKind == JsonValueKind.Number && duration.TryGetInt32(out var d) ? d : null;
        }
        if (tariff.TryGetProperty("categoryIds", out var categories))
        {
            row.CategoryIdsJson = categories.ValueKind == JsonValueKind.Array ? categories.GetRawText() : null;
        }
    }

    /// <summary>
    /// Ordered by Id so resent and copied plans keep a stable order.
    /// </summary>
    private Task<List<SnapshotTariffSchedule>> SchedulesAsync(long tariffId, CancellationToken ct) =>
        db.TariffSchedules.Where(x => x.TariffId == tariffId).OrderBy(x => x.Id).ToListAsync(ct);

    /// <summary>Çakışmalar için tarife adlarını tek toplu sorguyla çözer (public id → yerel ad).</summary>
    private async Task<Dictionary<string, string>> TariffNamesAsync(IReadOnlyCollection<TariffSyncConflict> conflicts, CancellationToken ct)
    {
        // An empty input returns early without querying the database.
        var publicIds = conflicts.Select(c => c.TariffPublicId).Distinct().ToList();
        if (publicIds.Count == 0)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        var rows = await db.Tariffs
            .Where(t => t.PublicId != null && publicIds.Contains(t.PublicId))
            .Select(t => new { t.PublicId, t.Name })
            .ToListAsync(ct);
        // Keys compare case-insensitively, so a conflict's public id matches regardless of letter
        // case.
        return rows.ToDictionary(x => x.PublicId!, x => x.Name, StringComparer.OrdinalIgnoreCase);
    }

    private static TariffConflictSummary Summarize(TariffSyncConflict c, Dictionary<string, string> names) => new(
        c.Id,
        c.TariffPublicId,
        c.LocalTariffId,
        names.TryGetValue(c.TariffPublicId, out var name) ? name : SnapshotName(c.LocalSnapshotJson),
        c.DetectedAt,
        c.DetectedSource,
        ParseList(c.ConflictingFieldsJson),
        c.LocalRevision,
        c.RemoteRevision,
        c.State.ToString(),
        c.ResolvedAt,
        c.ResolutionType);

    /// <summary>
    /// Returns the "tariff.name" string from the local snapshot, or the placeholder when it is
    /// absent or the JSON is malformed.
    /// </summary>
    private static string SnapshotName(string? localSnapshotJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(localSnapshotJson ?? "{}");
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("tariff", out var tariff)
                && tariff.ValueKind == JsonValueKind.Object
                && ReadString(tariff, "name") is { } name)
            {
                return name;
            }
        }
        catch (JsonException)
        {
        }
        return "(bilinmeyen tarife)";
    }

    private static TariffDraft DraftFrom(SnapshotTariff row, string? nameOverride = null, IReadOnlyList<SnapshotTariffSchedule>? schedules = null)
    {
        return TariffEditorService.DraftFrom(row, nameOverride, schedules);
    }

    /// <summary>
    /// Blank input, a JSON null, malformed JSON or an array holding non-string items all yield an
    /// empty list.
    /// </summary>
    private static IReadOnlyList<string> ParseList(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<string>();
        }
        try
        {
            return JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>();
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Each reader returns null when the property is missing, has another JSON kind, or does not
    /// fit the target type. For example, 3.5 or 3000000000 gives null from ReadInt.
    /// </summary>
    private static long? ReadLong(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.Number && property.TryGetInt64(out var value) ? value : null;

    private static int? ReadInt(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out var value) ? value : null;

    private static decimal? ReadDecimal(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.Number && property.TryGetDecimal(out var value) ? value : null;

    /// <summary>
    /// A JSON null value is not a String kind, so it also yields null.
    /// </summary>
    private static string? ReadString(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String ? property.GetString() : null;
}
