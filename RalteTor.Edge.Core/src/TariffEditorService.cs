/*
 * Validates tariff edits from the register, applies them to the local SnapshotTariff and
 * SnapshotTariffSchedule rows, and adds a pending TariffMutation for each change to the same EF
 * Core context, so one SaveChangesAsync stores the mirror change and its queue entry together.
 * Tariffs and schedules created here get negative ids counting down from the smallest existing id,
 * so they stay apart from positive ids; a mutation carries a remote id only when the row id is
 * positive. Each mutation gets a fresh operation id, an idempotency key built from it, a
 * camel-case JSON payload and that payload's SHA-256 hash. Editing is refused once a
 * non-superseded Archive mutation exists for the tariff's public id. Bad input throws
 * TariffValidationException, and TariffEditorDiagnostics keeps the last action, time and error
 * behind a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Agent.Protocol;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>Kasadan gelen yetersiz/geçersiz tarife isteği — kasaya <c>VALIDATION_ERROR</c> olarak döner.</summary>
public sealed class TariffValidationException(string message) : InvalidOperationException(message);

/// <summary>Tarife editörünün son işlem zamanını, adını ve hatasını tutar.</summary>
public sealed class TariffEditorDiagnostics
{
    /// <summary>
    /// Record writes all three fields together under this lock, but each getter takes it on its
    /// own, so two properties read one after another can come from different Record calls.
    /// </summary>
    private readonly object _gate = new();
    private DateTimeOffset? _lastAttemptAt;
    private string? _lastError;
    private string? _lastAction;

    public DateTimeOffset? LastAttemptAt
    {
        get
        {
            lock (_gate)
                return _lastAttemptAt;
        }
    }

    public string? LastError
    {
        get
        {
            lock (_gate)
                return _lastError;
        }
    }

    public string? LastAction
    {
        get
        {
            lock (_gate)
                return _lastAction;
        }
    }

    public void RecordSuccess(string action) => Record(action, null);

    /// <summary>
    /// A blank or whitespace error is replaced by a fixed placeholder, so a failure always leaves a
    /// non-null LastError, while a success leaves it null.
    /// </summary>
    public void RecordFailure(string action, string? error) =>
        Record(action, string.IsNullOrWhiteSpace(error) ? "bilinmeyen hata" : error);

    /// <summary>
    /// Each call overwrites the previous record and stamps UTC time, so a success clears any
    /// earlier error.
    /// </summary>
    private void Record(string action, string? error)
    {
        lock (_gate)
        {
            _lastAttemptAt = DateTimeOffset.UtcNow;
            _lastAction = action;
            _lastError = error;
        }
    }
}

/// <summary>
/// Tarife editörü: kasadan gelen her tarife değişikliği edge'in yerel aynasına
/// (<c>SnapshotTariff</c>) uygulanır ve bulut kuyruğuna (<c>TariffMutations</c>) yazılır.
/// </summary>
public sealed class TariffEditorService(EdgeDbContext db)
{
    /// <summary>
    /// Upper bound shared by every money field of a tariff and of its schedule rows.
    /// </summary>
    private const decimal MaxMoney = 99_999_999.99m;
    private const int MaxNameLength = TariffLimits.MaxNameLength;

    /// <summary>
    /// Null properties are dropped from the payload; for example an update body has schedules =
    /// null, so no schedules key is written, and a zero increment price, normalized to null, is
    /// omitted too.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Checked with LINQ Contains and the default string comparer, so matching is case-sensitive:
    /// "Hourly" is rejected.
    /// </summary>
    private static readonly string[] ValidTypes = ["hourly", "package", "daily"];
    private static readonly string[] ValidRoundingTypes = ["up", "down", "nearest", "none"];

    public async Task<SnapshotTariff> CreateAsync(TariffDraft draft, CancellationToken ct)
    {
        var clean = Validate(draft);

        // Yerel kimlik, mevcut en düşük negatif kimlikten inilerek seçilir.
        var row = new SnapshotTariff
        {
            Id = await NextLocalTariffIdAsync(ct),
            PublicId = NewPublicId(),
            Revision = 0,
            SyncedAt = DateTimeOffset.UtcNow,
        };
        Apply(row, clean);
        db.Tariffs.Add(row);
        // MinAsync reads the database and does not see schedule rows added but not yet saved, so
        // the id is fetched once and decremented locally; with a smallest id of -4 the new rows
        // get -5, -6, and so on.
        var nextScheduleLocalId = await NextLocalScheduleIdAsync(ct);
        foreach (var s in clean.Schedules ?? [])
            db.TariffSchedules.Add(ToScheduleRow(nextScheduleLocalId--, row.Id, s));
        // The row already has its negative id here, so the mutation gets that LocalTariffId and a
        // null RemoteTariffId; Create is the only type sent without a base revision and with
        // schedules in the body.
        Enqueue(row, TariffMutationType.Create, baseRevision: null, FullBody(clean, includeSchedules: true));
        await db.SaveChangesAsync(ct);
        return row;
    }

    /// <summary>
    /// Schedules are left untouched here and left out of the payload; the current Revision is sent
    /// as the base and is not changed locally.
    /// </summary>
    public async Task UpdateAsync(long tariffId, TariffDraft draft, CancellationToken ct)
    {
        var clean = Validate(draft);
        var row = await LoadEditableAsync(tariffId, ct);
        Apply(row, clean);
        Enqueue(row, TariffMutationType.Update, row.Revision, FullBody(clean, includeSchedules: false));
        await db.SaveChangesAsync(ct);
    }

    public async Task SetActiveAsync(long tariffId, bool isActive, CancellationToken ct)
    {
        // Uses LoadAsync, not LoadEditableAsync, so activation can still be toggled on an archived
        // tariff.
        var row = await LoadAsync(tariffId, ct);
        row.IsActive = isActive;
        Enqueue(row, isActive ? TariffMutationType.Activate : TariffMutationType.Deactivate,
            row.Revision, new { isActive });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// After this Archive mutation is saved, LoadEditableAsync rejects the tariff until the
    /// mutation's state becomes Superseded; the payload serializes as an empty JSON object.
    /// </summary>
    public async Task ArchiveAsync(long tariffId, CancellationToken ct)
    {
        var row = await LoadAsync(tariffId, ct);
        row.IsActive = false;
        Enqueue(row, TariffMutationType.Archive, row.Revision, new { });
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateSchedulesAsync(long tariffId, IReadOnlyList<TariffScheduleDraft> rows,
        CancellationToken ct, bool clearPlan = false)
    {
        // Zero-price rows are dropped here, before the emptiness check below sees the list.
        var clean = NormalizeSchedules(rows);
        var row = await LoadEditableAsync(tariffId, ct);
        var existing = await db.TariffSchedules
            .Where(x => x.TariffId == tariffId)
            .ToListAsync(ct);

        // Guards against wiping a plan by accident: two stored rows and a submission whose only
        // row has price 0 give an empty list and throw unless clearPlan is set.
        if (clean.Count == 0 && existing.Count > 0 && !clearPlan)
            throw new TariffValidationException(
                "Zam planında özel fiyat kalmadı; kayıt planın tamamını silerdi. "
                + "Planı gerçekten kaldırmak istiyorsanız \"Tümünü Temizle\"yi kullanın.");

        // The whole stored set is replaced, not merged; the removed rows stay in the database
        // until save, so the id query below still counts them and new ids go below them.
        db.TariffSchedules.RemoveRange(existing);
        var nextScheduleLocalId = await NextLocalScheduleIdAsync(ct);
        foreach (var s in clean)
            db.TariffSchedules.Add(ToScheduleRow(nextScheduleLocalId--, tariffId, s));

        // The payload always lists the full new set, so an empty list is sent when the plan is
        // cleared.
        Enqueue(row, TariffMutationType.Schedules, row.Revision, new
        {
            schedules = clean.Select(ScheduleBody).ToList(),
        });
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Mevcut bir tarifeyi zam planı satırlarıyla birlikte verilen adla yeni bir yerel
    /// tarife olarak kopyalar.
    /// </summary>
    public async Task<SnapshotTariff> DuplicateAsync(long sourceId, string name, CancellationToken ct)
    {
        // LoadEditableAsync means an archived tariff cannot be copied; ordering by Id keeps the
        // copied schedule rows in their stored order.
        var source = await LoadEditableAsync(sourceId, ct);
        var schedules = await db.TariffSchedules
            .Where(x => x.TariffId == sourceId)
            .OrderBy(x => x.Id)
            .ToListAsync(ct);

        // Going through CreateAsync revalidates the name and rows and gives the copy its own
        // negative id, public id and Create mutation.
        return await CreateAsync(DraftFrom(source, name, schedules), ct);
    }

    /// <summary>
    /// Gönderim anında hesaplanan hash: yük JSON'unun küçük harfli SHA-256 özeti.
    /// </summary>
    public static string ComputePayloadHash(string payloadJson) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payloadJson))).ToLowerInvariant();

    /// <summary>
    /// Only adds to the context; the caller's SaveChangesAsync persists it, and NextAttemptAt set
    /// to now makes it due at once.
    /// </summary>
    private void Enqueue(SnapshotTariff row, TariffMutationType type, int? baseRevision, object payload)
    {
        var payloadJson = JsonSerializer.Serialize(payload, PayloadJson);
        var opId = Guid.NewGuid().ToString("N");
        var now = DateTimeOffset.UtcNow;
        db.TariffMutations.Add(new TariffMutation
        {
            OperationId = opId,
            IdempotencyKey = "tariff:" + opId,
            LocalTariffId = row.Id,
            RemoteTariffId = row.Id > 0 ? row.Id : null,
            TariffPublicId = row.PublicId,
            OperationType = type,
            BaseRevision = baseRevision,
            PayloadJson = payloadJson,
            PayloadHash = ComputePayloadHash(payloadJson),
            State = TariffMutationState.Pending,
            CreatedAt = now,
            UpdatedAt = now,
            NextAttemptAt = now,
        });
    }

    private async Task<SnapshotTariff> LoadAsync(long tariffId, CancellationToken ct)
    {
        // FindAsync looks up the primary key; a missing tariff is reported to the register as a
        // validation error, not as a null.
        var row = await db.Tariffs.FindAsync([tariffId], ct)
            ?? throw new TariffValidationException("Tarife bulunamadı.");
        row.PublicId ??= NewPublicId(); // eski kayıtlar editlenirken kimlik alır
        return row;
    }

    private async Task<SnapshotTariff> LoadEditableAsync(long tariffId, CancellationToken ct)
    {
        var row = await LoadAsync(tariffId, ct);
        // Any mutation state other than Superseded counts, so a pending, unsent archive already
        // locks the tariff.
        var archived = await db.TariffMutations.AnyAsync(
            m => m.TariffPublicId == row.PublicId
                && m.OperationType == TariffMutationType.Archive
                && m.State != TariffMutationState.Superseded, ct);
        if (archived)
            throw new TariffValidationException($"'{row.Name}' tarifesi arşivlenmiş — düzenlenemez.");
        return row;
    }

    /// <summary>Editör formunu (<see cref="TariffDraft"/>) mevcut bir satırdan kurar; isteğe bağlı olarak adı değiştirir.</summary>
    public static TariffDraft DraftFrom(SnapshotTariff row, string? nameOverride = null, IReadOnlyList<SnapshotTariffSchedule>? schedules = null) => new(
        nameOverride ?? row.Name, row.Type, row.HourlyRate, row.OpeningFee, row.MinimumMinutes,
        row.IncrementMinutes, row.IncrementPrice > 0 ? row.IncrementPrice : null, row.MinCharge,
        row.RoundingStep < 1 ? 1 : row.RoundingStep,
        string.IsNullOrWhiteSpace(row.RoundingType) ? "up" : row.RoundingType, row.IsActive,
        row.DurationMinutes, ParseCategoryIds(row.CategoryIdsJson),
        schedules?.Select(ToDraft).ToList());
    public static TariffScheduleDraft ToDraft(SnapshotTariffSchedule s) => new(
        TariffCloudState.NormalizeTime(s.StartTime),
        TariffCloudState.NormalizeTime(s.EndTime),
        s.Price, s.DayOfWeek, s.OpeningFee, s.IsActive, s.MinCharge);

    /// <summary>
    /// Returns null for blank input, malformed JSON, or the JSON literal null, so a bad stored
    /// value never stops a draft from being built.
    /// </summary>
    public static IReadOnlyList<long>? ParseCategoryIds(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            return JsonSerializer.Deserialize<long[]>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string NewPublicId() => Guid.NewGuid().ToString("D").ToLowerInvariant();

    /// <summary>
    /// Always returns a negative id: smallest id 15 gives Min(15, 0) - 1 = -1, smallest -3 gives
    /// -4, and an empty table gives null, then 0, then -1.
    /// </summary>
    private async Task<long> NextLocalTariffIdAsync(CancellationToken ct) =>
        Math.Min(await db.Tariffs.MinAsync(t => (long?)t.Id, ct) ?? 0, 0) - 1;

    private async Task<long> NextLocalScheduleIdAsync(CancellationToken ct) =>
        Math.Min(await db.TariffSchedules.MinAsync(x => (long?)x.Id, ct) ?? 0, 0) - 1;

    private static SnapshotTariffSchedule ToScheduleRow(long id, long tariffId, TariffScheduleDraft s) => new()
    {
        Id = id,
        TariffId = tariffId,
        DayOfWeek = s.DayOfWeek,
        StartTime = s.StartTime,
        EndTime = s.EndTime,
        Price = s.Price,
        OpeningFee = s.OpeningFee,
        MinCharge = s.MinCharge,
        IsActive = s.IsActive,
        SyncedAt = DateTimeOffset.UtcNow,
    };

    /// <summary>
    /// A null increment price is stored as 0, which DraftFrom turns back into null; CategoryIds are
    /// stored as a JSON array or null.
    /// </summary>
    private static void Apply(SnapshotTariff row, TariffDraft d)
    {
        row.Name = d.Name;
        row.Type = d.Type;
        row.HourlyRate = d.HourlyRate;
        row.OpeningFee = d.OpeningFee;
        row.MinimumMinutes = d.MinimumMinutes;
        row.IncrementMinutes = d.IncrementMinutes;
        row.IncrementPrice = d.IncrementPrice ?? 0m;
        row.MinCharge = d.MinCharge;
        row.RoundingStep = d.RoundingStep;
        row.RoundingType = d.RoundingType;
        row.IsActive = d.IsActive;
        row.DurationMinutes = d.DurationMinutes;
        row.CategoryIdsJson = d.CategoryIds is null ? null : JsonSerializer.Serialize(d.CategoryIds);
    }

    /// <summary>
    /// Property names come from the anonymous type and are camel-cased by PayloadJson; with
    /// includeSchedules false, schedules is null and omitted.
    /// </summary>
    private static object FullBody(TariffDraft d, bool includeSchedules) => new
    {
        d.Name, d.Type, d.HourlyRate, d.OpeningFee, d.MinimumMinutes, d.IncrementMinutes,
        d.IncrementPrice, d.MinCharge, d.RoundingStep, d.RoundingType, d.IsActive,
        d.DurationMinutes, d.CategoryIds,
        schedules = includeSchedules ? (d.Schedules ?? []).Select(ScheduleBody).ToList() : null,
    };

    private static object ScheduleBody(TariffScheduleDraft s) => new
    {
        s.DayOfWeek, s.StartTime, s.EndTime, s.Price, s.OpeningFee, s.MinCharge, s.IsActive,
    };

    /// <summary>
    /// Checks run in order and the first failure is thrown; the returned copy differs from the
    /// input only in IncrementPrice and Schedules.
    /// </summary>
    private static TariffDraft Validate(TariffDraft draft)
    {
        if (string.IsNullOrWhiteSpace(draft.Name))
            throw new TariffValidationException("Tarife adı gerekli.");
        // The name is trimmed only for the length check; Apply stores it as given.
        if (draft.Name.Trim().Length > MaxNameLength)
            throw new TariffValidationException(TariffLimits.NameTooLong);
        if (!ValidTypes.Contains(draft.Type))
            throw new TariffValidationException("Tarife tipi 'hourly', 'package' veya 'daily' olmalı.");
        if (draft.HourlyRate < 0)
            throw new TariffValidationException("Saatlik ücret negatif olamaz.");
        if (draft.OpeningFee < 0)
            throw new TariffValidationException("Açılış ücreti negatif olamaz.");
        if (draft.MinCharge < 0)
            throw new TariffValidationException("Taban ücret negatif olamaz.");
        if (draft.HourlyRate > MaxMoney)
            throw new TariffValidationException(TariffLimits.MoneyTooLarge("Saatlik ücret"));
        if (draft.OpeningFee > MaxMoney)
            throw new TariffValidationException(TariffLimits.MoneyTooLarge("Açılış ücreti"));
        if (draft.MinCharge > MaxMoney)
            throw new TariffValidationException(TariffLimits.MoneyTooLarge("Taban ücret"));
        if (draft.MinimumMinutes < 0)
            throw new TariffValidationException("Minimum süre negatif olamaz.");
        // Package and daily tariffs need a duration of at least 1; an hourly tariff may omit it,
        // but one it gives must also be at least 1.
        if (draft.Type is "package" or "daily" && draft.DurationMinutes is null or < 1)
            throw new TariffValidationException("Paket/günlük tarifede süre (dakika) zorunlu.");
        if (draft.DurationMinutes is < 1)
            throw new TariffValidationException("Paket süresi en az 1 dakika olmalı.");
        if (draft.IncrementMinutes < 0)
            throw new TariffValidationException("Ek dilim süresi negatif olamaz.");
        if (draft.IncrementPrice < 0)
            throw new TariffValidationException("Ek dilim ücreti negatif olamaz.");
        if (draft.IncrementPrice > MaxMoney)
            throw new TariffValidationException(TariffLimits.MoneyTooLarge("Ek dilim ücreti"));
        // A zero increment price becomes null, so price 0 with 0 increment minutes passes, while
        // price 5 with 0 minutes throws.
        var incrementPrice = draft.IncrementPrice is > 0 ? draft.IncrementPrice : null;
        if (incrementPrice is not null && draft.IncrementMinutes < 1)
            throw new TariffValidationException("Ek dilim ücreti verildiyse ek dilim süresi de gerekli.");
        if (!ValidRoundingTypes.Contains(draft.RoundingType))
            throw new TariffValidationException("Yuvarlama tipi 'up', 'down', 'nearest' veya 'none' olmalı.");
        if (draft.RoundingStep < 1)
            throw new TariffValidationException("Yuvarlama adımı en az 1 olmalı.");

        // Null schedules stay null, so CreateAsync adds no rows; a given list is validated and has
        // its zero-price rows removed.
        var schedules = draft.Schedules is null ? null : NormalizeSchedules(draft.Schedules);
        return draft with { IncrementPrice = incrementPrice, Schedules = schedules }; // 0 ek dilim ücreti = null
    }

    /// <summary>
    /// OfType drops the nulls that ValidateSchedule returns for zero-price rows; any exception it
    /// throws aborts the whole list.
    /// </summary>
    private static List<TariffScheduleDraft> NormalizeSchedules(IEnumerable<TariffScheduleDraft>? rows) =>
        (rows ?? []).Select(ValidateSchedule).OfType<TariffScheduleDraft>().ToList();

    /// <summary>
    /// A zero-price row returns null before the day and time checks, so a zero-price row with a bad
    /// day or time is dropped, not rejected.
    /// </summary>
    private static TariffScheduleDraft? ValidateSchedule(TariffScheduleDraft s)
    {
        if (s.Price < 0)
            throw new TariffValidationException("Zam planı fiyatı negatif olamaz.");
        if (s.Price > MaxMoney)
            throw new TariffValidationException(TariffLimits.MoneyTooLarge("Zam planı fiyatı"));
        // Fiyatı 0 olan satır kaydedilmez, atlanır.
        if (s.Price == 0)
            return null;
        if (s.DayOfWeek is < 0 or > 6)
            throw new TariffValidationException("Zam planı günü 0-6 aralığında olmalı.");
        // Needs exact two-digit hh:mm:ss text: "08:00:00" passes, while "8:00" and "08:00" throw.
        if (!TimeSpan.TryParseExact(s.StartTime, @"hh\:mm\:ss", null, out _)
            || !TimeSpan.TryParseExact(s.EndTime, @"hh\:mm\:ss", null, out _))
            throw new TariffValidationException("Zam planı saatleri 'HH:mm:ss' biçiminde olmalı.");
        if (TariffTimeWindow.IsZeroLength(s.StartTime, s.EndTime))
            throw new TariffValidationException("Zam planı bitiş saati başlangıçtan farklı olmalı.");
        if (s.OpeningFee < 0)
            throw new TariffValidationException("Zam planı açılış ücreti negatif olamaz.");
        // MinCharge is nullable and a null value skips both its range checks.
        if (s.MinCharge is < 0)
            throw new TariffValidationException("Zam planı taban ücreti negatif olamaz.");
        if (s.OpeningFee > MaxMoney
            || s.MinCharge is > MaxMoney)
            throw new TariffValidationException(
                TariffLimits.MoneyTooLarge("Zam planı açılış/taban ücreti"));

        return s;
    }
}
