/*
 * Pushes the device's queued tariff operations to the cloud and folds each cloud answer back into
 * the local database. Each FlushAsync pass first resets Syncing rows that have sat past a timeout
 * back to Pending. It then picks at most one Pending operation per tariff and sends the picks one
 * at a time. SendOneAsync saves the Syncing state before the network call and then, by outcome,
 * marks the row Synced, records a conflict, marks it Rejected, or puts it back to Pending with a
 * delay. The operation's State and NextAttemptAt columns carry all ordering between passes, and
 * every step shares the one EdgeDbContext.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Agent.Protocol;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

/// <summary>
/// Cihazın yerel tarife işlem kuyruğunu cloud'a aktarır. Genel sırayla gönderilmez: aynı
/// <see cref="RalteTor.Edge.Data.TariffMutation.TariffPublicId"/>'ye ait işlemler kendi içinde sıralı,
/// ama farklı tariflerin ilerlemesi birbirini engellemez.
///
/// Takılı kalan gönderimler aynı <c>OperationId</c> ile yeniden denenir; cloud'ın 409 sürüm
/// çakışması sessizce yutulmaz, çakışma kaydına yazılır ve o tarifenin kuyruğu çözülene kadar bloklu kalır.
/// </summary>
public sealed class TariffSyncEngine(
    EdgeDbContext db,
    ICloudClient cloud,
    TariffRekeyService rekey,
    ILogger<TariffSyncEngine> logger,
    TariffSyncOptions? options = null)
{
    /// <summary>
    /// When no options are passed, Default supplies the batch size, warning threshold, Syncing
    /// timeout, auth delay and backoff bounds used throughout.
    /// </summary>
    private readonly TariffSyncOptions _options = options ?? TariffSyncOptions.Default;

    /// <summary>
    /// Synced is the only state left out. Conflict and Rejected rows stay "incomplete", so they
    /// still count toward the backlog and still block their tariff during selection.
    /// </summary>
    private static readonly TariffMutationState[] IncompleteStates = new[]
    {
        TariffMutationState.Pending,
        TariffMutationState.Syncing,
        TariffMutationState.Conflict,
        TariffMutationState.Rejected,
    };

    /// <summary>
    /// Tüm tarifler üzerinden — cihaz offline şişse bile tek geçişte boğulmayacak şekilde
    /// <see cref="TariffSyncOptions.BatchSize"/> tarife kadar. Kalan tarifler döndürülen
    /// <see cref="TariffSyncFlushResult"/>'taki <c>Deferred</c> sayacında izlenebilir, sessizce
    /// kaybolmaz.
    /// </summary>
    public async Task<TariffSyncFlushResult> FlushAsync(CancellationToken ct = default)
    {
        // One timestamp serves both the stuck-row cutoff and the NextAttemptAt comparison, so both
        // checks in a pass measure against the same instant.
        var now = DateTimeOffset.UtcNow;

        // This must run before selection. A Syncing row left by a crash is non-Pending, so without
        // this reset SelectCandidatesAsync would defer its tariff on every pass.
        await RecoverStuckAsync(now, ct);

        // deferred starts with the tariffs skipped during selection. Sends that end without a
        // final result are added to it below.
        var (candidateOpIds, deferred) = await SelectCandidatesAsync(now, ct);

        var sent = 0;
        var succeeded = 0;
        var conflicted = 0;
        var failed = 0;

        // Sends are sequential, and the list holds at most one operation per tariff, so operations
        // for the same tariff can never overlap.
        foreach (var opId in candidateOpIds)
        {
            ct.ThrowIfCancellationRequested();

            var outcome = await SendOneAsync(opId, ct);
            // A null result means the row disappeared or stopped being Pending after selection. It
            // counts toward neither sent nor any outcome bucket.
            if (outcome is not null)
            {
                sent++;
                switch (outcome)
                {
                    case TariffMutationOutcome.Accepted:
                    case TariffMutationOutcome.AlreadyApplied:
                        succeeded++;
                        break;
                    case TariffMutationOutcome.Conflict:
                        conflicted++;
                        break;
                    case TariffMutationOutcome.PermanentReject:
                        failed++;
                        break;
                    // This branch takes Unauthorized and Transient, including an accepted send
                    // whose body could not be read. For example, results Accepted, Unauthorized
                    // and Conflict give sent 3, succeeded 1, conflicted 1 and one more deferred.
                    default:
                        deferred++;
                        break;
                }
            }
        }

        // Kuyruk derinliği — log satırı değil, tipli alan olarak döner.
        var backlog = await db.TariffMutations.CountAsync(m => IncompleteStates.Contains(m.State), ct);
        // The comparison is strict, so a backlog exactly equal to WarnThreshold raises no warning.
        // Rows in Conflict or Rejected count toward the backlog.
        var warnBacklog = backlog > _options.WarnThreshold;
        if (warnBacklog)
        {
            logger.LogWarning(
                "Tarife senkron kuyrugu buyuyor: {Backlog} cozulmemis islem (esik {Threshold}). Cihaz uzun suredir offline olabilir ya da bir tarifenin kuyrugu cakisma yuzunden bloklu.",
                backlog, _options.WarnThreshold);
        }

        return new TariffSyncFlushResult(sent, succeeded, conflicted, failed, deferred, warnBacklog);
    }

    /// <summary>
    /// Gönderim sırasında uygulama kapanmış olabilir; <c>Syncing</c>'te takılı kalan işlem
    /// yanıt alınmamış olabileceği için anahtarı değiştirmeden aynısıyla yeniden denenmek üzere
    /// <c>Pending</c>'e döner (idempotency sözleşmesi gönderici tarafı şartı).
    /// </summary>
    private async Task RecoverStuckAsync(DateTimeOffset now, CancellationToken ct)
    {
        // With a five-minute SyncingTimeout, a row last attempted six minutes ago is reset, while
        // one attempted four minutes ago is left alone because its send may still be in flight.
        var cutoff = now - _options.SyncingTimeout;

        // Tüm Syncing satırları çekilir; zaman karşılaştırması istemci tarafında yapılır.
        var syncingRows = await db.TariffMutations
            .Where(m => m.State == TariffMutationState.Syncing)
            .ToListAsync(ct);

        // A Syncing row with no LastAttemptAt has no age to measure, so it is always treated as
        // stuck.
        var stuck = syncingRows
            .Where(m => m.LastAttemptAt is null || m.LastAttemptAt < cutoff)
            .ToList();

        if (stuck.Count == 0)
        {
            return;
        }

        foreach (var m in stuck)
        {
            // OperationId and NextAttemptAt are left unchanged, so the retry reuses the same key
            // and honours any backoff that is still in force.
            m.State = TariffMutationState.Pending;
            m.UpdatedAt = now;
        }

        // A single save persists all reset rows together.
        await db.SaveChangesAsync(ct);
        logger.LogWarning(
            "{Count} tarife islemi gonderim ortasinda kalmis (uygulama kapanmis olabilir) — ayni anahtarla yeniden denenecek.",
            stuck.Count);
    }

    /// <summary>
    /// Her tarife için yalnız o tarifenin en eski bekleyen işlemini aday seçer. Bir tarife
    /// şu durumlarda bu turda ertelenir ve ertelenen sayacına bir kez eklenir:
    /// <list type="bullet">
    ///   <item>İnceleme bekleyen bir çakışma kaydı var.</item>
    ///   <item>Kuyruğunda <see cref="TariffMutationState.Pending"/> dışında bir işlem var.</item>
    ///   <item>En eski işlemin geri çekilme süresi henüz dolmadı.</item>
    ///   <item><see cref="TariffSyncOptions.BatchSize"/> sınırına ulaşıldı.</item>
    /// </list>
    /// </summary>
    private async Task<(List<long> OpIds, int Deferred)> SelectCandidatesAsync(DateTimeOffset now, CancellationToken ct)
    {
        // This is a read-only projection of every incomplete row, oldest Id first. Conflict and
        // Rejected rows are loaded on purpose so they can block their tariff below.
        var all = await db.TariffMutations
            .AsNoTracking()
            .Where(m => IncompleteStates.Contains(m.State))
            .OrderBy(m => m.Id)
            .Select(m => new { m.Id, m.State, m.NextAttemptAt, m.TariffPublicId })
            .ToListAsync(ct);

        // The resulting set matches tariff ids without regard to case.
        var conflicted = (await db.TariffSyncConflicts
                .Where(c => c.State == TariffConflictState.PendingReview)
                .Select(c => c.TariffPublicId)
                .Distinct()
                .ToListAsync(ct))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var selected = new List<long>();
        var deferred = 0;

        // Each tariff group adds either one selected Id or exactly one to deferred, never both.
        foreach (var group in all.GroupBy(m => m.TariffPublicId))
        {
            // After this sort, ops[0] is the tariff's oldest incomplete operation, the only one
            // that may be sent this pass.
            var ops = group.OrderBy(m => m.Id).ToList();

            if (conflicted.Contains(group.Key))
            {
                // İnceleme bekleyen çakışma varken bu tarifenin kuyruğu gönderilmez.
                deferred++;
                continue;
            }

            var first = ops[0];

            // A non-Pending row anywhere in the group blocks the tariff, even when the oldest row
            // is Pending. A Conflict or Rejected row keeps blocking it until some other code
            // changes that row's state.
            if (ops.Any(m => m.State != TariffMutationState.Pending))
            {
                // Syncing, Conflict ya da Rejected bir satır bu tarifenin sırasını tutuyor.
                deferred++;
                continue;
            }

            // A null NextAttemptAt makes this lifted comparison false, so an operation that has
            // never been deferred is eligible at once.
            if (first.NextAttemptAt > now)
            {
                deferred++;
                continue;
            }

            // The batch limit is checked last, so blocked tariffs use up no slots. With BatchSize
            // 2 and four eligible tariffs, the first two in group order are selected and the other
            // two are counted as deferred.
            if (selected.Count >= _options.BatchSize)
            {
                deferred++;
                continue;
            }

            selected.Add(first.Id);
        }

        return (selected, deferred);
    }

    /// <summary>
    /// Tek bir işlemi gönderir. İşlem bulunamazsa ya da artık bekleyen değilse <c>null</c> döner.
    /// </summary>
    private async Task<TariffMutationOutcome?> SendOneAsync(long opId, CancellationToken ct)
    {
        // The row is loaded again with tracking, because selection used a no-tracking projection
        // and another step may have changed its state since.
        var op = await db.TariffMutations.FirstOrDefaultAsync(m => m.Id == opId, ct);
        if (op is null || op.State != TariffMutationState.Pending)
        {
            return null;
        }

        // The tariff may be missing locally. The request then falls back to the revision and
        // remote id stored on the operation.
        var tariff = await db.Tariffs.FirstOrDefaultAsync(t => t.PublicId == op.TariffPublicId, ct);

        var now = DateTimeOffset.UtcNow;
        // Syncing, the attempt time and the incremented AttemptCount are saved before the network
        // call. A crash mid-send therefore leaves a row that RecoverStuckAsync can find, and
        // AttemptCount drives Backoff.
        op.State = TariffMutationState.Syncing;
        op.LastAttemptAt = now;
        op.AttemptCount++;
        op.UpdatedAt = now;
        await db.SaveChangesAsync(ct);

        // A create sends no base revision. Any other type prefers the local tariff's current
        // revision and falls back to the one stored on the operation.
        int? baseRevision = op.OperationType != TariffMutationType.Create
            ? tariff?.Revision ?? op.BaseRevision
            : null;
        // A positive local id is used as the cloud id. A zero or negative id falls back to the
        // RemoteTariffId stored on the operation.
        long? remoteTariffId = tariff is not null && tariff.Id > 0 ? tariff.Id : op.RemoteTariffId;

        var request = new TariffMutationRequestDto(
            op.OperationId,
            Wire(op.OperationType),
            op.TariffPublicId,
            remoteTariffId,
            baseRevision,
            op.PayloadJson);

        TariffMutationResult result;
        try
        {
            result = await cloud.MutateTariffAsync(request, ct);
        }
        catch (Exception ex) when (!ShutdownCancellation.IsShutdown(ex, ct))
        {
            logger.LogWarning(ex, "Tarife islemi {OperationId} gonderiminde beklenmeyen hata.", op.OperationId);
            result = new TariffMutationResult(TariffMutationOutcome.Transient, 0, "transport", ex.Message, null, null);
        }

        switch (result.Outcome)
        {
            case TariffMutationOutcome.Accepted:
            case TariffMutationOutcome.AlreadyApplied:
                return await ApplyAcceptedAsync(op, result, ct);

            case TariffMutationOutcome.Conflict:
                // The Conflict state keeps this tariff blocked. The conflict record is only added
                // to the context, and the one save below persists it together with the operation
                // row.
                op.State = TariffMutationState.Conflict;
                op.LastErrorCode = "revision_conflict";
                op.LastErrorMessage = result.ResponseJson ?? result.ErrorMessage;
                op.UpdatedAt = DateTimeOffset.UtcNow;
                await RecordPushConflictAsync(op, tariff, result, ct);
                await db.SaveChangesAsync(ct);
                logger.LogWarning(
                    "Tarife {PublicId} surum cakismasi — bu tarifenin kuyrugu cozulene kadar bloklu.",
                    op.TariffPublicId);
                return result.Outcome;

            case TariffMutationOutcome.PermanentReject:
                op.State = TariffMutationState.Rejected;
                // Without an ErrorCode, status 422 gives the code "http_422". Rejected rows are
                // never retried here, and they hold up their tariff's queue.
                op.LastErrorCode = result.ErrorCode ?? $"http_{result.StatusCode}";
                op.LastErrorMessage = result.ErrorMessage ?? result.ResponseJson;
                op.UpdatedAt = DateTimeOffset.UtcNow;
                await db.SaveChangesAsync(ct);
                logger.LogWarning(
                    "Tarife islemi {OperationId} kalici olarak reddedildi ({Code}) — bu tarifenin kuyrugu bloklu.",
                    op.OperationId, op.LastErrorCode);
                return result.Outcome;

            case TariffMutationOutcome.Unauthorized:
                // An auth failure waits for the fixed AuthRetryDelay instead of the growing
                // backoff, although AttemptCount has still been incremented.
                await DeferAsync(op, _options.AuthRetryDelay, result.ErrorCode ?? "auth_failed", result.ErrorMessage, ct);
                logger.LogWarning("Tarife senkronu yetkisiz (401) — cihaz yeniden eslestirilene kadar kuyruk bekliyor.");
                return result.Outcome;

            default:
                // Any other outcome is deferred with backoff and reported as Transient, whatever
                // value the cloud returned.
                await DeferAsync(op, Backoff(op.AttemptCount, result.RetryAfter), result.ErrorCode ?? "transient", result.ErrorMessage, ct);
                return TariffMutationOutcome.Transient;
        }
    }

    /// <summary>
    /// 409 sürüm çakışmasını yerel ve cloud görüntüsüyle birlikte çakışma kaydına yazar. Aynı
    /// tarife için inceleme bekleyen kayıt varsa yalnız cloud tarafı güncellenir.
    /// </summary>
    private async Task RecordPushConflictAsync(
        RalteTor.Edge.Data.TariffMutation op,
        SnapshotTariff? tariff,
        TariffMutationResult result,
        CancellationToken ct)
    {
        // If the local tariff or its public id is missing, no record is written, yet the caller
        // still sets the operation to Conflict.
        if (tariff is null || string.IsNullOrWhiteSpace(op.TariffPublicId) || tariff.PublicId is null)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;

        var schedules = await db.TariffSchedules
            .Where(x => x.TariffId == tariff.Id)
            .ToListAsync(ct);
        // The local side is the tariff together with all of its schedule rows, serialized the same
        // way as LastSyncedJson.
        var localJson = TariffCloudState.BuildJson(tariff, schedules);

        // When the 409 body yields no remote state, the remote snapshot becomes "{}" and the
        // remote revision falls back to the local one.
        var remote = TariffCloudState.TryBuildFromConflictBody(result.ResponseJson, tariff.Id, tariff.PublicId, tariff.Revision);
        var remoteJson = remote?.Json ?? "{}";
        var remoteRevision = remote?.Revision ?? tariff.Revision;

        var existing = await db.TariffSyncConflicts
            .Where(c => c.TariffPublicId == op.TariffPublicId && c.State == TariffConflictState.PendingReview)
            .OrderBy(c => c.Id)
            .FirstOrDefaultAsync(ct);

        // An existing review record keeps its original local snapshot, base snapshot and related
        // ids. Only the remote side is refreshed, and the field diff is recomputed against the
        // stored local snapshot.
        if (existing is not null)
        {
            existing.RemoteSnapshotJson = remoteJson;
            existing.RemoteRevision = remoteRevision;
            existing.DetectedAt = now;
            existing.ConflictingFieldsJson = SerializeList(TariffCloudState.DiffFields(existing.LocalSnapshotJson, remoteJson));
            return;
        }

        // The current operation is included in this list, because its stored state is Syncing and
        // both Syncing and Conflict are incomplete.
        var relatedOperationIds = await db.TariffMutations
            .Where(m => m.TariffPublicId == op.TariffPublicId && IncompleteStates.Contains(m.State))
            .OrderBy(m => m.Id)
            .Select(m => m.OperationId)
            .ToListAsync(ct);

        // The new record is only added to the context here. The caller's SaveChangesAsync writes
        // it.
        db.TariffSyncConflicts.Add(new TariffSyncConflict
        {
            TariffPublicId = op.TariffPublicId,
            LocalTariffId = tariff.Id,
            LocalSnapshotJson = localJson,
            RemoteSnapshotJson = remoteJson,
            BaseSnapshotJson = tariff.LastSyncedJson,
            LocalRevision = tariff.Revision,
            RemoteRevision = remoteRevision,
            ConflictingFieldsJson = SerializeList(TariffCloudState.DiffFields(localJson, remoteJson)),
            DetectedAt = now,
            RelatedOperationIdsJson = SerializeList(relatedOperationIds),
            DetectedSource = "push409",
            State = TariffConflictState.PendingReview,
        });
    }

    /// <summary>
    /// The values are copied into an array, so the serializer always writes a plain JSON array of
    /// strings.
    /// </summary>
    private static string SerializeList(IEnumerable<string> values) =>
        JsonSerializer.Serialize(values.ToArray());

    /// <summary>
    /// Kabul edilen işlemin kanonik yanıtını yerel kayda işler: geçici (negatif) kimlikli tarife
    /// cloud kimliğine taşınır, zaman dilimi güncellemesinde takvim satırları değiştirilir.
    /// </summary>
    private async Task<TariffMutationOutcome> ApplyAcceptedAsync(
        RalteTor.Edge.Data.TariffMutation op,
        TariffMutationResult result,
        CancellationToken ct)
    {
        // An accepted response that cannot be read is put back to Pending with backoff. The next
        // send reuses the same OperationId, so the cloud can answer it again.
        if (!TryReadAccepted(result.ResponseJson, out var accepted))
        {
            logger.LogWarning(
                "Tarife islemi {OperationId} kabul edildi ama yanit govdesi okunamadi — yeniden sorulacak.",
                op.OperationId);
            await DeferAsync(op, Backoff(op.AttemptCount, null), "unreadable_response", result.ResponseJson, ct);
            return TariffMutationOutcome.Transient;
        }

        // AlreadyApplied follows the same path as Accepted from here on. Only the warning differs.
        if (result.Outcome == TariffMutationOutcome.AlreadyApplied)
        {
            logger.LogWarning(
                "Tarife {PublicId} cloud'da zaten vardi (id {CloudId}): onceki gonderim yanitini kaybetmisiz — kopya olusturulmadan mevcut kayitla birlestirildi.",
                op.TariffPublicId, accepted.CloudId);
        }

        var publicId = op.TariffPublicId;
        SnapshotTariff? tariff = await db.Tariffs.FirstOrDefaultAsync(t => t.PublicId == publicId, ct);

        // A negative local id is a temporary key. It is moved to the cloud id, and schedules are
        // passed only if the response held a schedules array. The operation and tariff are queried
        // again so later writes apply to the rows as they stand after RekeyAsync.
        if (tariff is not null && tariff.Id < 0 && accepted.CloudId > 0)
        {
            await rekey.RekeyAsync(tariff.Id, accepted.CloudId, accepted.Revision, accepted.HasSchedules ? accepted.Schedules : null, ct);
            op = await db.TariffMutations.FirstAsync(m => m.Id == op.Id, ct);
            tariff = await db.Tariffs.FirstOrDefaultAsync(t => t.PublicId == publicId, ct);
        }
        else if (op.OperationType == TariffMutationType.ScheduleUpdate && accepted.HasSchedules && tariff is not null)
        {
            await ReplaceSchedulesAsync(tariff.Id, accepted.Schedules, ct);
        }

        if (tariff is not null)
        {
            // LastSyncedJson becomes the new agreed base. A later push conflict stores it as
            // BaseSnapshotJson.
            tariff.Revision = accepted.Revision;
            var schedules = await db.TariffSchedules
                .Where(x => x.TariffId == tariff.Id)
                .ToListAsync(ct);
            tariff.LastSyncedJson = TariffCloudState.BuildJson(tariff, schedules);
        }
        else
        {
            logger.LogWarning(
                "Tarife {PublicId} cloud tarafindan kabul edildi ama yerelde bulunamadi — islem kapatildi, satir hizalanmadi.",
                publicId);
        }

        var now = DateTimeOffset.UtcNow;
        op.State = TariffMutationState.Synced;
        op.RemoteRevision = accepted.Revision;
        // The previous RemoteTariffId is kept when the response id is not positive.
        op.RemoteTariffId = accepted.CloudId > 0 ? accepted.CloudId : op.RemoteTariffId;
        op.CompletedAt = now;
        op.UpdatedAt = now;
        op.LastErrorCode = null;
        op.LastErrorMessage = null;
        // One save persists the tariff revision, its snapshot and the operation's Synced state.
        await db.SaveChangesAsync(ct);

        return result.Outcome;
    }

    private async Task ReplaceSchedulesAsync(long tariffId, IReadOnlyList<CloudScheduleRow> rows, CancellationToken ct)
    {
        var existing = await db.TariffSchedules
            .Where(x => x.TariffId == tariffId)
            .ToListAsync(ct);
        // The deletion is saved first, so new rows carrying the same cloud Ids are never tracked
        // alongside the removed ones.
        db.TariffSchedules.RemoveRange(existing);
        await db.SaveChangesAsync(ct);

        var now = DateTimeOffset.UtcNow;
        // Each row takes its Id from the cloud, or 0 if it was absent, and every row gets the same
        // SyncedAt.
        foreach (var row in rows)
        {
            db.TariffSchedules.Add(new SnapshotTariffSchedule
            {
                Id = row.Id,
                TariffId = tariffId,
                DayOfWeek = row.DayOfWeek,
                StartTime = row.StartTime,
                EndTime = row.EndTime,
                Price = row.Price,
                OpeningFee = row.OpeningFee,
                MinCharge = row.MinCharge,
                IsActive = row.IsActive,
                SyncedAt = now,
            });
        }

        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// İşlemi hata bilgisiyle birlikte bekleyen duruma geri alır; <paramref name="delay"/> dolana
    /// kadar yeniden gönderilmez.
    /// </summary>
    private async Task DeferAsync(RalteTor.Edge.Data.TariffMutation op, TimeSpan delay, string? errorCode, string? errorMessage, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        op.State = TariffMutationState.Pending;
        // A 30-second delay sets NextAttemptAt to now plus 30 seconds. Until then,
        // SelectCandidatesAsync counts the tariff as deferred.
        op.NextAttemptAt = now + delay;
        op.LastErrorCode = errorCode;
        op.LastErrorMessage = errorMessage;
        op.UpdatedAt = now;
        await db.SaveChangesAsync(ct);
    }

    private TimeSpan Backoff(int attemptCount, TimeSpan? retryAfter)
    {
        // AttemptCount 0 or 1 both give exponent 0, so the first retry waits about BackoffBase.
        var exponent = Math.Min(Math.Max(attemptCount - 1, 0), 20); // 2^20 ≈ 1M üst sınırı
        // With a 2-second base, attempt 4 gives 2·2³ = 16 seconds before the cap is applied.
        var baseSeconds = Math.Min(_options.BackoffBase.TotalSeconds * Math.Pow(2, exponent), _options.BackoffCap.TotalSeconds);
        // The factor falls between 0.8 and 1.2, so 16 seconds becomes 12.8 to 19.2. Jitter is
        // applied after the cap, so the result can exceed BackoffCap by up to 20%.
        var jitter = 1.0 + (Random.Shared.NextDouble() * 0.4 - 0.2); // ±%20, oscillasyonu önlemek için
        var computed = TimeSpan.FromSeconds(baseSeconds * jitter);
        // A server Retry-After hint wins only when it is longer than the computed delay.
        return retryAfter is { } hint && hint > computed ? hint : computed;
    }

    /// <summary>
    /// These strings are the operation type names sent to the cloud. A value not listed throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static string Wire(TariffMutationType type) => type switch
    {
        TariffMutationType.Create => "create",
        TariffMutationType.Update => "update",
        TariffMutationType.Activate => "activate",
        TariffMutationType.Deactivate => "deactivate",
        TariffMutationType.Archive => "archive",
        TariffMutationType.ScheduleUpdate => "schedule_update",
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Bilinmeyen tarife islem tipi."),
    };

    // --- kabul edilmiş yanıt okuma ------------------------------------------------------

    private sealed record AcceptedTariff(long CloudId, int Revision, IReadOnlyList<CloudScheduleRow> Schedules, bool HasSchedules);

    /// <summary>
    /// Üst düzeyde <c>tariff</c> (asgari <c>id</c> + <c>revision</c>) ve isteğe bağlı
    /// <c>schedules</c> okunur. Okunamayan gövde sessizce geçilmez — yerel uygulama
    /// sessizce bozulurdu.
    /// </summary>
    private static bool TryReadAccepted(string? json, out AcceptedTariff accepted)
    {
        // The out value is assigned first, so every false return still hands back an empty,
        // schedule-less result.
        accepted = new AcceptedTariff(0, 0, Array.Empty<CloudScheduleRow>(), false);
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("tariff", out var t) || t.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // The id must be a JSON number that fits an Int64 and is above zero. Otherwise the
            // whole body counts as unreadable.
            if (ReadLong(t, "id") is not { } cloudId || cloudId <= 0)
            {
                return false;
            }

            // A missing or non-integer revision is read as 0.
            var revision = ReadInt(t, "revision") ?? 0;

            var schedules = new List<CloudScheduleRow>();
            // Only a JSON array counts as present. A null, an object or a missing key leaves
            // HasSchedules false.
            var hasSchedules = root.TryGetProperty("schedules", out var s) && s.ValueKind == JsonValueKind.Array;
            if (hasSchedules)
            {
                foreach (var e in s.EnumerateArray())
                {
                    // Entries that are not objects are skipped without failing the parse.
                    if (e.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    // The camelCase key is tried before the snake_case one. Missing fields default
                    // to day null, start 00:00:00, end 23:59:59, price 0, opening fee 0 and
                    // MinCharge null. IsActive is true when neither key exists; if "isActive"
                    // exists, "is_active" is not read, and only a literal false disables the row,
                    // so "isActive": 0 stays active.
                    schedules.Add(new CloudScheduleRow(
                        Id: ReadLong(e, "id") ?? 0,
                        DayOfWeek: ReadInt(e, "dayOfWeek") ?? ReadInt(e, "day_of_week"),
                        // Saatler yerel kanonik biçime normalize edilir
                        StartTime: TariffCloudState.NormalizeTime(ReadString(e, "startTime") ?? ReadString(e, "start_time") ?? "00:00:00"),
                        EndTime: TariffCloudState.NormalizeTime(ReadString(e, "endTime") ?? ReadString(e, "end_time") ?? "23:59:59"),
                        Price: ReadDecimal(e, "price") ?? 0m,
                        OpeningFee: ReadDecimal(e, "openingFee") ?? ReadDecimal(e, "opening_fee") ?? 0m,
                        IsActive: !e.TryGetProperty("isActive", out var active) && !e.TryGetProperty("is_active", out active) || active.ValueKind != JsonValueKind.False,
                        MinCharge: ReadDecimal(e, "minCharge") ?? ReadDecimal(e, "min_charge")));
                }
            }

            accepted = new AcceptedTariff(cloudId, revision, schedules, hasSchedules);
            return true;
        }
        catch (JsonException)
        {
            // Only JsonException is turned into false. Any other exception raised while reading
            // propagates to the caller.
            return false;
        }
    }

    /// <summary>
    /// Numbers with a fraction or outside the Int64 range give null, as do strings holding digits.
    /// </summary>
    private static long? ReadLong(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var v) ? v : null;

    /// <summary>
    /// Values outside the Int32 range give null rather than being truncated.
    /// </summary>
    private static int? ReadInt(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var v) ? v : null;

    /// <summary>
    /// A number too large for decimal gives null.
    /// </summary>
    private static decimal? ReadDecimal(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetDecimal(out var v) ? v : null;

    /// <summary>
    /// Only a JSON string is returned. Numbers, booleans and null give null.
    /// </summary>
    private static string? ReadString(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
}
