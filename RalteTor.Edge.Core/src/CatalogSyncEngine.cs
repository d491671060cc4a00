/*
 * Pushes locally queued catalog edits (products, product categories, promotions, customer
 * campaigns and tables) to the cloud and folds the cloud's answers back into the local database.
 * Each FlushAsync round first returns sends that were interrupted to Pending, then picks at most
 * one operation per entity, sends them one by one and sorts each outcome. An accepted operation
 * rekeys provisional negative local ids and refreshes the row's revision and last-synced snapshot.
 * A conflict is recorded as an open conflict row that blocks that entity's queue, and transient or
 * auth failures reschedule the operation with a delay. All steps share one EdgeDbContext, so queue
 * rows and catalog rows are saved through the same change tracker.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Data;
using RalteTor.Edge.Sync;
using RalteTor.Edge.Shared;
using System.Text.Json;

namespace RalteTor.Edge.Core;

/// <summary>
/// Katalog outbox kuyruğunu buluta boşaltan motor. Her turda yarıda kalmış gönderimleri
/// kurtarır, kayıt başına en eski bekleyen işlemi seçer, sırayla gönderir ve sonucu hem
/// kuyruğa hem de yerel katalog satırlarına işler.
/// </summary>
public sealed class CatalogSyncEngine
{
    private readonly EdgeDbContext _db;
    private readonly ICloudClient _cloud;
    private readonly ProductRekeyService _productRekey;
    private readonly ProductCategoryRekeyService _categoryRekey;
    private readonly PromotionRekeyService _promotionRekey;
    private readonly CustomerCampaignRekeyService _campaignRekey;
    private readonly TableRekeyService _tableRekey;
    private readonly ILogger<CatalogSyncEngine> _logger;
    private readonly CatalogSyncOptions _options;

    /// <summary>
    /// States treated as unresolved: they count toward the backlog warning, make a row a selection
    /// candidate and are gathered as related operation ids when a conflict is first recorded.
    /// </summary>
    private static readonly CatalogMutationState[] IncompleteStates =
        new[] { CatalogMutationState.Pending, CatalogMutationState.Syncing, CatalogMutationState.Conflict, CatalogMutationState.Rejected };

    public CatalogSyncEngine(
        EdgeDbContext db,
        ICloudClient cloud,
        ProductRekeyService productRekey,
        ProductCategoryRekeyService categoryRekey,
        PromotionRekeyService promotionRekey,
        CustomerCampaignRekeyService campaignRekey,
        ILogger<CatalogSyncEngine> logger,
        CatalogSyncOptions? options = null,
        TableRekeyService? tableRekey = null)
    {
        _db = db;
        _cloud = cloud;
        _productRekey = productRekey;
        _categoryRekey = categoryRekey;
        _promotionRekey = promotionRekey;
        _campaignRekey = campaignRekey;
        // tableRekey verilmezse motorun kendi TableRekeyService örneği kurulur.
        _tableRekey = tableRekey ?? new TableRekeyService(_db);
        _logger = logger;
        // With no options supplied, the batch size, timeouts, backoff and warning threshold all
        // come from CatalogSyncOptions.Default.
        _options = options ?? CatalogSyncOptions.Default;
    }

    /// <summary>
    /// Runs one sync round and returns per-outcome counts plus whether the backlog is over the
    /// warning threshold; the deferred count starts with entities held back at selection and grows
    /// with sends that came back unauthorized or transient.
    /// </summary>
    public async Task<CatalogSyncFlushResult> FlushAsync(CancellationToken ct = default)
    {
        // One timestamp serves both stuck recovery and the NextAttemptAt check, so a row recovered
        // in this round is judged against the same instant.
        var now = DateTimeOffset.UtcNow;
        await RecoverStuckAsync(now, ct);

        // Only operation ids are kept here; SendOneAsync reloads each row so it sees any change
        // saved since selection.
        var (pending, deferred) = await SelectCandidatesAsync(now, ct);

        var sent = 0;
        var succeeded = 0;
        var conflicted = 0;
        var failed = 0;
        foreach (var opId in pending)
        {
            // Cancellation is checked between sends, never in the middle of one, so finished sends
            // keep their saved state.
            ct.ThrowIfCancellationRequested();
            // A null outcome means the row vanished or left Pending after selection; such ids are
            // not counted as sent or in any bucket.
            if (await SendOneAsync(opId, ct) is { } outcome)
            {
                sent++;
                switch (outcome)
                {
                    // Stale means the cloud already held the entity and returned it, so it is
                    // counted as a success like Succeeded.
                    case CatalogMutationOutcome.Succeeded or CatalogMutationOutcome.Stale:
                        succeeded++;
                        break;
                    case CatalogMutationOutcome.Conflicted:
                        conflicted++;
                        break;
                    case CatalogMutationOutcome.Rejected:
                        failed++;
                        break;
                    default: // yetkisiz ya da geçici hata — işlem yeniden denenmek üzere ertelendi
                        deferred++;
                        break;
                }
            }
        }

        // Çözülmemiş kuyruk eşiği aşarsa uyar.
        var backlog = await _db.CatalogMutations.CountAsync(m => IncompleteStates.Contains(m.State), ct);
        // The count is taken after the sends, so it reflects what is still unresolved; the warning
        // fires only when strictly greater than WarnThreshold.
        var backlogHigh = backlog > _options.WarnThreshold;
        if (backlogHigh)
        {
            _logger.LogWarning(
                "Katalog senkron kuyrugu buyuyor: {Backlog} cozulmemis islem (esik {Threshold}). Cihaz uzun suredir offline olabilir ya da bir urunun kuyrugu cakisma yuzunden bloklu.",
                backlog, _options.WarnThreshold);
        }

        return new CatalogSyncFlushResult(sent, succeeded, conflicted, failed, deferred, backlogHigh);
    }

    /// <summary><c>Syncing</c> olarak kalmış — göndermeye başladıktan sonra servis ortasında
    /// kapanmış — operasyonları tekrar <c>Pending</c>'e çeker; aynı işlem anahtarıyla yeniden
    /// denenirler.</summary>
    private async Task RecoverStuckAsync(DateTimeOffset now, CancellationToken ct)
    {
        // A Syncing row is considered stuck once its last attempt is older than SyncingTimeout, or
        // it has no LastAttemptAt at all; for example, with a 5-minute timeout a row last tried 6
        // minutes ago is reset, one tried 2 minutes ago is left alone.
        var cutoff = now - _options.SyncingTimeout;
        var syncing = await _db.CatalogMutations.Where(m => m.State == CatalogMutationState.Syncing).ToListAsync(ct);
        // The age filter runs in memory on the loaded Syncing rows rather than in the database
        // query.
        var stuck = syncing.Where(m => m.LastAttemptAt is null || m.LastAttemptAt < cutoff).ToList();
        if (stuck.Count == 0)
        {
            return;
        }

        foreach (var item in stuck)
        {
            // Only the state goes back to Pending; NextAttemptAt is untouched, so the row is
            // eligible as soon as the selection step allows, and it keeps its OperationId for the
            // resend.
            item.State = CatalogMutationState.Pending;
            item.UpdatedAt = now;
        }
        await _db.SaveChangesAsync(ct);
        _logger.LogWarning("{Count} katalog islemi gonderim ortasinda kalmis (uygulama kapanmis olabilir) — ayni anahtarla yeniden denenecek.", stuck.Count);
    }

    /// <summary>Tur seçimi: her kayıt için yalnız en eski işlem aday olur. Açık çakışması olan,
    /// gönderimi süren, bekleme süresi dolmamış ya da kategorisi henüz buluta ulaşmamış ürün
    /// kayıtları ve parti sınırını aşanlar bu turda ertelenir.</summary>
    private async Task<(List<long> Chunk, int Deferred)> SelectCandidatesAsync(DateTimeOffset now, CancellationToken ct)
    {
        // Read untracked and projected to a few columns, since selection needs no entity updates;
        // ordering by Id gives oldest-first order within the candidate list.
        var candidates = await _db.CatalogMutations.AsNoTracking()
            .Where(m => IncompleteStates.Contains(m.State))
            .OrderBy(m => m.Id)
            .Select(m => new
            {
                m.Id,
                m.State,
                m.NextAttemptAt,
                m.EntityType,
                m.EntityPublicId,
                m.PayloadJson
            })
            .ToListAsync(ct);

        // Açık çakışması olan kayıtların kuyruğu çözülene kadar bloklu.
        var openConflicts = await _db.CatalogSyncConflicts
            .Where(c => c.State == CatalogConflictState.Open)
            .Select(c => new { c.EntityType, c.EntityPublicId })
            .ToListAsync(ct);
        // Keys join entity type and public id; the set compares case-insensitively, matching the
        // grouping below.
        var blockedKeys = openConflicts.Select(c => Key(c.EntityType, c.EntityPublicId))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Henüz buluta ulaşmamış kategori oluşturmaları — bu kategorilere bağlı ürünler bir tur ertelenir.
        var pendingCategoryIds = (await _db.CatalogMutations
            .Where(m => m.EntityType == "productCategory"
                        && m.OperationType == CatalogMutationType.Create
                        && (m.State == CatalogMutationState.Pending || m.State == CatalogMutationState.Syncing))
            .Select(m => m.EntityPublicId)
            .ToListAsync(ct)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var chunk = new List<long>();
        var deferred = 0;

        // Grouping in memory keeps groups in the order of their first element, so with the Id
        // ordering above entities whose oldest operation is oldest come first and fill the batch
        // first.
        var ordered = candidates.GroupBy(m => Key(m.EntityType, m.EntityPublicId), StringComparer.OrdinalIgnoreCase);

        foreach (var group in ordered)
        {
            // Each group contributes at most its oldest operation, so a later edit to the same
            // entity is never sent before an earlier one.
            var chronological = group.OrderBy(m => m.Id).ToList();

            // An entity with an open conflict is skipped entirely until that conflict is no longer
            // Open.
            if (blockedKeys.Contains(group.Key))
            {
                deferred++;
                continue;
            }

            // If any operation of the entity is Syncing, Conflict or Rejected, the whole entity
            // waits; a rejected operation therefore holds back every later edit to the same
            // record.
            if (chronological.Any(m => m.State != CatalogMutationState.Pending))
            {
                deferred++;
                continue;
            }

            var first = chronological[0];

            // Only the oldest operation's NextAttemptAt matters; a row rescheduled by DeferAsync
            // is skipped until its delay has passed.
            if (first.NextAttemptAt > now)
            {
                deferred++;
                continue;
            }

            // A product whose payload names a category still waiting for its Create to reach the
            // cloud is held back, so the product is not sent before its category exists there.
            if (first.EntityType == "product"
                && PayloadCategory(first.PayloadJson) is { } payloadCategoryId
                && pendingCategoryIds.Contains(payloadCategoryId))
            {
                deferred++;
                continue;
            }

            // Once the chunk holds BatchSize ids, every further eligible entity is counted as
            // deferred; for example, with a batch size of 2 and five eligible entities, two are
            // sent and three are deferred.
            if (chunk.Count >= _options.BatchSize)
            {
                deferred++;
                continue;
            }

            chunk.Add(first.Id);
        }

        // Deferred counts entities, not operations, so an entity with four queued edits adds one
        // at most.
        return (chunk, deferred);
    }

    /// <summary>
    /// Returns the categoryPublicId string from a product payload, or null when the payload is not
    /// an object, lacks the property, holds a non-string value or is not valid JSON; null means the
    /// product is not held back for a category.
    /// </summary>
    private static string? PayloadCategory(string payloadJson)
    {
        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("categoryPublicId", out var category)
                || category.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            return category.GetString();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A NUL separator keeps type and id apart, so the pair cannot run together into another
    /// entity's key.
    /// </summary>
    private static string Key(string entityType, string publicId) => entityType + "\0" + publicId;

    /// <summary>
    /// Sends one queued operation and turns the cloud's answer into a new queue state; returns null
    /// without sending when the row is gone or no longer Pending.
    /// </summary>
    private async Task<CatalogMutationOutcome?> SendOneAsync(long opId, CancellationToken ct)
    {
        var op = await _db.CatalogMutations.FirstOrDefaultAsync(m => m.Id == opId, ct);
        if (op is null || op.State != CatalogMutationState.Pending)
        {
            return null;
        }

        // The local row's id and revision are read before the state change, to fill the request's
        // remote id and base revision.
        var (localId, localRevision) = await ReadLocalAsync(op, ct);

        var now = DateTimeOffset.UtcNow;
        // Syncing is saved before the network call, so if the process stops mid-send the row stays
        // Syncing and RecoverStuckAsync later puts it back to Pending.
        op.State = CatalogMutationState.Syncing;
        op.LastAttemptAt = now;
        op.AttemptCount++;
        op.UpdatedAt = now;
        await _db.SaveChangesAsync(ct);

        // Oluşturmada taban sürüm gönderilmez; diğerlerinde yerel sürüm, yoksa kuyruktaki taban sürüm.
        int? baseRevision = op.OperationType == CatalogMutationType.Create
            ? null
            : localRevision ?? op.BaseRevision;
        // A positive local id is already the cloud id; a missing or non-positive one falls back to
        // the id remembered on the queue row.
        var remoteId = localId is > 0 ? localId : op.RemoteEntityId;
        var request = new CatalogMutationRequestDto(
            op.OperationId,
            op.EntityType,
            Wire(op.OperationType),
            op.EntityPublicId,
            remoteId,
            baseRevision,
            op.PayloadJson);

        CatalogMutationResult result;
        try
        {
            // The request carries the queued OperationId, so a resend after recovery presents the
            // same operation key.
            result = await _cloud.MutateCatalogAsync(request, ct);
        }
        catch (Exception ex) when (!ShutdownCancellation.IsShutdown(ex, ct))
        {
            _logger.LogWarning(ex, "Katalog islemi {OperationId} gonderiminde beklenmeyen hata.", op.OperationId);
            result = new CatalogMutationResult(CatalogMutationOutcome.Transient, 0, "transport", ex.Message, null, null);
        }

        switch (result.Outcome)
        {
            case CatalogMutationOutcome.Succeeded:
            case CatalogMutationOutcome.Stale:
                // Both accepted outcomes go through the same path, which returns Transient instead
                // when the response body cannot be read.
                return await ApplyAcceptedAsync(op, result, ct);

            case CatalogMutationOutcome.Conflicted:
                op.State = CatalogMutationState.Conflicted;
                op.LastErrorCode = "revision_conflict";
                op.LastErrorMessage = result.ResponseJson ?? result.ErrorMessage;
                op.UpdatedAt = DateTimeOffset.UtcNow;
                // The conflict row is only added to the context here; the SaveChangesAsync after
                // it stores the queue row and conflict row together.
                await RecordPushConflictAsync(op, result, ct);
                await _db.SaveChangesAsync(ct);
                _logger.LogWarning("Katalog {EntityType}/{PublicId} surum cakismasi — bu kaydin kuyrugu cozulene kadar bloklu.",
                    op.EntityType, op.EntityPublicId);
                return result.Outcome;

            case CatalogMutationOutcome.Rejected:
                op.State = CatalogMutationState.Rejected;
                // Without an error code from the cloud the code is built from the HTTP status,
                // e.g. a 422 becomes "http_422".
                op.LastErrorCode = result.ErrorCode ?? $"http_{result.StatusCode}";
                op.LastErrorMessage = result.ErrorMessage ?? result.ResponseJson;
                op.UpdatedAt = DateTimeOffset.UtcNow;
                await _db.SaveChangesAsync(ct);
                _logger.LogWarning("Katalog islemi {OperationId} kalici olarak reddedildi ({Code}) — bu kaydin kuyrugu bloklu.",
                    op.OperationId, op.LastErrorCode);
                return result.Outcome;

            case CatalogMutationOutcome.Unauthorized:
                // Auth failures wait a fixed AuthRetryDelay instead of exponential backoff and do
                // not count toward the failed total.
                await DeferAsync(op, _options.AuthRetryDelay, result.ErrorCode ?? "auth_failed", result.ErrorMessage, ct);
                _logger.LogWarning("Katalog senkronu yetkisiz (401) — cihaz yeniden eslestirilene kadar kuyruk bekliyor.");
                return result.Outcome;

            default:
                // Every other outcome is retried with backoff; AttemptCount was already raised
                // above, so the first failure uses exponent 0.
                await DeferAsync(op, Backoff(op.AttemptCount, result.RetryAfter), result.ErrorCode ?? "transient", result.ErrorMessage, ct);
                // The outcome is reported as Transient whatever value the cloud returned, so
                // FlushAsync counts it as deferred.
                return CatalogMutationOutcome.Transient;
        }
    }

    /// <summary>
    /// Looks up the local row by public id and returns its id and revision, both null when no row
    /// exists; any entity type not named in the cases is read as a product.
    /// </summary>
    private async Task<(long? LocalId, int? LocalRevision)> ReadLocalAsync(CatalogMutation op, CancellationToken ct)
    {
        switch (op.EntityType)
        {
            case "productCategory":
            {
                var category = await _db.ProductCategories.AsNoTracking()
                    .FirstOrDefaultAsync(c => c.PublicId == op.EntityPublicId, ct);
                return (category?.Id, category?.Revision);
            }
            case "promotion":
            {
                var promotion = await _db.Promotions.AsNoTracking()
                    .FirstOrDefaultAsync(p => p.PublicId == op.EntityPublicId, ct);
                return (promotion?.Id, promotion?.Revision);
            }
            case "customerCampaign":
            {
                var campaign = await _db.CustomerCampaigns.AsNoTracking()
                    .FirstOrDefaultAsync(c => c.PublicId == op.EntityPublicId, ct);
                return (campaign?.Id, campaign?.Revision);
            }
            case "table":
            {
                var table = await _db.Tables.AsNoTracking()
                    .FirstOrDefaultAsync(t => t.PublicId == op.EntityPublicId, ct);
                return (table?.Id, table?.Revision);
            }
            default:
            {
                var product = await _db.Products.AsNoTracking()
                    .FirstOrDefaultAsync(p => p.PublicId == op.EntityPublicId, ct);
                return (product?.Id, product?.Revision);
            }
        }
    }

    /// <summary>
    /// Parses the accepted response with the parser for the entity type, aligns the local row with
    /// it and marks the queue row Completed.
    /// </summary>
    private async Task<CatalogMutationOutcome> ApplyAcceptedAsync(CatalogMutation op, CatalogMutationResult result, CancellationToken ct)
    {
        AcceptedCatalogEntity? accepted;
        bool readable;
        switch (op.EntityType)
        {
            case "table":
                readable = TableCloudState.TryReadAccepted(result.ResponseJson, out accepted);
                break;
            case "productCategory":
                readable = ProductCategoryCloudState.TryReadAccepted(result.ResponseJson, out accepted);
                break;
            case "promotion":
                readable = PromotionCloudState.TryReadAccepted(result.ResponseJson, out accepted);
                break;
            case "customerCampaign":
                readable = CustomerCampaignCloudState.TryReadAccepted(result.ResponseJson, out accepted);
                break;
            default:
                readable = ProductCloudState.TryReadAccepted(result.ResponseJson, out accepted);
                break;
        }

        // An accepted response that cannot be parsed is not treated as success: the row goes back
        // to Pending with backoff and the raw body kept as the error message.
        if (!readable || accepted is null)
        {
            _logger.LogWarning("Katalog islemi {OperationId} kabul edildi ama yanit govdesi okunamadi — yeniden sorulacak.", op.OperationId);
            await DeferAsync(op, Backoff(op.AttemptCount, null), "unreadable_response", result.ResponseJson, ct);
            return CatalogMutationOutcome.Transient;
        }

        if (result.Outcome == CatalogMutationOutcome.Stale)
        {
            _logger.LogWarning(
                "Katalog {EntityType}/{PublicId} bulutta zaten vardi (id {CloudId}): onceki gonderim yanitini kaybetmisiz — kopya olusturulmadan mevcut kayitla birlestirildi.",
                op.EntityType, op.EntityPublicId, accepted.CloudId);
        }

        // The id is kept because the queue row is fetched again below under this id once the
        // entity-specific step has run.
        var opId = op.Id;
        switch (op.EntityType)
        {
            case "table":
                await ApplyAcceptedTableAsync(op, accepted, ct);
                break;
            case "productCategory":
                await ApplyAcceptedCategoryAsync(op, accepted, ct);
                break;
            case "promotion":
                await ApplyAcceptedPromotionAsync(op, accepted, ct);
                break;
            case "customerCampaign":
                await ApplyAcceptedCampaignAsync(op, accepted, ct);
                break;
            default:
                await ApplyAcceptedProductAsync(op, accepted, ct);
                break;
        }

        // Yeniden anahtarlama sonrası kuyruk satırı taze okunur.
        op = await _db.CatalogMutations.FirstAsync(m => m.Id == opId, ct);
        var now = DateTimeOffset.UtcNow;
        op.State = CatalogMutationState.Completed;
        op.RemoteRevision = accepted.Revision;
        // A non-positive cloud id leaves the previously stored remote id in place.
        op.RemoteEntityId = accepted.CloudId > 0 ? accepted.CloudId : op.RemoteEntityId;
        op.CompletedAt = now;
        op.UpdatedAt = now;
        // Error fields are cleared so a completed row carries no leftover message from an earlier
        // failed attempt.
        op.LastErrorCode = null;
        op.LastErrorMessage = null;
        await _db.SaveChangesAsync(ct);
        return result.Outcome;
    }

    /// <summary>
    /// Aligns the local product with the accepted state: rekeys a provisional id, replaces the
    /// recipe for recipe updates and stores the new revision and snapshot.
    /// </summary>
    private async Task ApplyAcceptedProductAsync(CatalogMutation op, AcceptedCatalogEntity accepted, CancellationToken ct)
    {
        var publicId = op.EntityPublicId;
        var row = await _db.Products.FirstOrDefaultAsync(p => p.PublicId == publicId, ct);
        // A negative id marks a row created offline; with a positive cloud id it is rekeyed to
        // that id and then reloaded by public id, since its key has changed.
        if (row is not null && row.Id < 0 && accepted.CloudId > 0)
        {
            await _productRekey.RekeyAsync(row.Id, accepted.CloudId, accepted.Revision, ct);
            row = await _db.Products.FirstOrDefaultAsync(p => p.PublicId == publicId, ct);
        }

        // A missing local row is only logged; the caller still marks the operation Completed.
        if (row is null)
        {
            _logger.LogWarning("Urun {PublicId} bulut tarafindan kabul edildi ama yerelde bulunamadi — islem kapatildi, satir hizalanmadi.", publicId);
            return;
        }

        if (op.OperationType == CatalogMutationType.RecipeUpdate && accepted.HasRecipeItems)
        {
            // The recipe is replaced only for RecipeUpdate operations whose response carried
            // recipe items; other updates leave local recipe rows as they are.
            await ReplaceRecipeAsync(row.Id, accepted.RecipeItems, ct);
        }

        row.Revision = accepted.Revision;
        // LastSyncedJson is rebuilt from the local row after alignment and later serves as the
        // base snapshot when a conflict is recorded.
        row.LastSyncedJson = await BuildProductJsonAsync(row, ct);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Same flow as the product case for tables, without any recipe step.
    /// </summary>
    private async Task ApplyAcceptedTableAsync(CatalogMutation op, AcceptedCatalogEntity accepted, CancellationToken ct)
    {
        var publicId = op.EntityPublicId;
        var row = await _db.Tables.FirstOrDefaultAsync(t => t.PublicId == publicId, ct);
        if (row is not null && row.Id < 0 && accepted.CloudId > 0)
        {
            await _tableRekey.RekeyAsync(row.Id, accepted.CloudId, accepted.Revision, ct);
            row = await _db.Tables.FirstOrDefaultAsync(t => t.PublicId == publicId, ct);
        }

        if (row is null)
        {
            _logger.LogWarning("Masa {PublicId} bulut tarafindan kabul edildi ama yerelde bulunamadi — islem kapatildi.", publicId);
            return;
        }

        row.Revision = accepted.Revision;
        row.LastSyncedJson = TableCloudState.BuildJson(CatalogLocalState.Describe(row));
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Same flow for product categories.
    /// </summary>
    private async Task ApplyAcceptedCategoryAsync(CatalogMutation op, AcceptedCatalogEntity accepted, CancellationToken ct)
    {
        var publicId = op.EntityPublicId;
        var row = await _db.ProductCategories.FirstOrDefaultAsync(c => c.PublicId == publicId, ct);
        if (row is not null && row.Id < 0 && accepted.CloudId > 0)
        {
            await _categoryRekey.RekeyAsync(row.Id, accepted.CloudId, accepted.Revision, ct);
            row = await _db.ProductCategories.FirstOrDefaultAsync(c => c.PublicId == publicId, ct);
        }

        if (row is null)
        {
            _logger.LogWarning("Urun grubu {PublicId} bulut tarafindan kabul edildi ama yerelde bulunamadi — islem kapatildi.", publicId);
            return;
        }

        row.Revision = accepted.Revision;
        row.LastSyncedJson = ProductCategoryCloudState.BuildJson(CatalogLocalState.Describe(row));
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Same flow for promotions, whose snapshot is built from PromotionEditorService.Describe.
    /// </summary>
    private async Task ApplyAcceptedPromotionAsync(CatalogMutation op, AcceptedCatalogEntity accepted, CancellationToken ct)
    {
        var publicId = op.EntityPublicId;
        var row = await _db.Promotions.FirstOrDefaultAsync(p => p.PublicId == publicId, ct);
        if (row is not null && row.Id < 0 && accepted.CloudId > 0)
        {
            await _promotionRekey.RekeyAsync(row.Id, accepted.CloudId, accepted.Revision, ct);
            row = await _db.Promotions.FirstOrDefaultAsync(p => p.PublicId == publicId, ct);
        }

        if (row is null)
        {
            _logger.LogWarning("Promosyon {PublicId} bulut tarafindan kabul edildi ama yerelde bulunamadi — islem kapatildi.", publicId);
            return;
        }

        row.Revision = accepted.Revision;
        row.LastSyncedJson = PromotionCloudState.BuildJson(PromotionEditorService.Describe(row));
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Same flow for customer campaigns, whose snapshot is built from
    /// CustomerCampaignEditorService.Describe.
    /// </summary>
    private async Task ApplyAcceptedCampaignAsync(CatalogMutation op, AcceptedCatalogEntity accepted, CancellationToken ct)
    {
        var publicId = op.EntityPublicId;
        var row = await _db.CustomerCampaigns.FirstOrDefaultAsync(c => c.PublicId == publicId, ct);
        if (row is not null && row.Id < 0 && accepted.CloudId > 0)
        {
            await _campaignRekey.RekeyAsync(row.Id, accepted.CloudId, accepted.Revision, ct);
            row = await _db.CustomerCampaigns.FirstOrDefaultAsync(c => c.PublicId == publicId, ct);
        }

        if (row is null)
        {
            _logger.LogWarning("Musteri kampanyasi {PublicId} bulut tarafindan kabul edildi ama yerelde bulunamadi — islem kapatildi.", publicId);
            return;
        }

        row.Revision = accepted.Revision;
        row.LastSyncedJson = CustomerCampaignCloudState.BuildJson(CustomerCampaignEditorService.Describe(row));
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Replaces a product's recipe with the cloud's rows, translating each component's public id to
    /// the current local product id.
    /// </summary>
    private async Task ReplaceRecipeAsync(long productId, IReadOnlyList<ProductRecipeState> rows, CancellationToken ct)
    {
        var existing = await _db.RecipeItems.Where(x => x.ProductId == productId).ToListAsync(ct);
        _db.RecipeItems.RemoveRange(existing);
        // The deletions are saved before the replacement rows are added, which may reuse the same
        // ids.
        await _db.SaveChangesAsync(ct);

        var products = await _db.Products
            .Where(p => p.PublicId != null)
            .Select(p => new { p.Id, p.PublicId })
            .ToListAsync(ct);
        // Only products with a public id are mapped, and keys compare case-insensitively.
        var idsByPublicId = products.ToDictionary(p => p.PublicId, p => p.Id, StringComparer.OrdinalIgnoreCase);

        var now = DateTimeOffset.UtcNow;
        foreach (var row in rows)
        {
            // Rows whose component has no public id or no local product are skipped with a
            // warning, so the stored recipe can hold fewer rows than the cloud's.
            if (row.ComponentPublicId is null || !idsByPublicId.TryGetValue(row.ComponentPublicId, out var componentId))
            {
                _logger.LogWarning("Recete satiri atlandi: bilesen {ComponentPublicId} yerelde yok (urun {ProductId}).",
                    row.ComponentPublicId, productId);
                continue;
            }

            _db.RecipeItems.Add(new SnapshotRecipeItem
            {
                Id = row.Id,
                ProductId = productId,
                ComponentProductId = componentId,
                Quantity = row.Quantity,
                SyncedAt = now
            });
        }

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Records a 409 as an open conflict holding local, remote and base snapshots plus the
    /// differing fields; nothing is recorded when the local row is gone.
    /// </summary>
    private async Task RecordPushConflictAsync(CatalogMutation op, CatalogMutationResult result, CancellationToken ct)
    {
        var local = await DescribeLocalAsync(op, ct);
        if (local is null)
        {
            return;
        }

        var (localJson, baseJson, localId, localRevision) = local.Value;
        var remote = TryReadRemote(op.EntityType, result.ResponseJson, localId, op.EntityPublicId, localRevision);
        // An unreadable conflict body yields an empty remote snapshot "{}" and takes the local
        // revision as the remote one.
        var remoteJson = remote?.Json ?? "{}";
        var remoteRevision = remote?.Revision ?? localRevision;
        var diff = DiffFields(op.EntityType, localJson, remoteJson);
        var now = DateTimeOffset.UtcNow;

        var open = await _db.CatalogSyncConflicts
            .Where(c => c.EntityType == op.EntityType
                        && c.EntityPublicId == op.EntityPublicId
                        && c.State == CatalogConflictState.Open)
            .OrderBy(c => c.Id)
            .FirstOrDefaultAsync(ct);
        if (open is not null)
        {
            // Açık çakışma varsa yerel görüntüsü korunur, yalnız bulut tarafı tazelenir.
            open.RemoteSnapshotJson = remoteJson;
            open.RemoteRevision = remoteRevision;
            open.DetectedAt = now;
            // The refreshed field diff is taken against the stored local snapshot, not the current
            // local state.
            open.ConflictingFieldsJson = SerializeList(DiffFields(op.EntityType, open.LocalSnapshotJson, remoteJson));
            return;
        }

        // Links the new conflict to the entity's queued operations whose state is in
        // IncompleteStates, oldest first.
        var relatedOperationIds = await _db.CatalogMutations
            .Where(m => m.EntityType == op.EntityType
                        && m.EntityPublicId == op.EntityPublicId
                        && IncompleteStates.Contains(m.State))
            .OrderBy(m => m.Id)
            .Select(m => m.OperationId)
            .ToListAsync(ct);

        _db.CatalogSyncConflicts.Add(new CatalogSyncConflict
        {
            EntityType = op.EntityType,
            EntityPublicId = op.EntityPublicId,
            LocalEntityId = localId,
            LocalSnapshotJson = localJson,
            RemoteSnapshotJson = remoteJson,
            BaseSnapshotJson = baseJson,
            LocalRevision = localRevision,
            RemoteRevision = remoteRevision,
            ConflictingFieldsJson = SerializeList(diff),
            DetectedAt = now,
            RelatedOperationIdsJson = SerializeList(relatedOperationIds),
            DetectedSource = "push409",
            State = CatalogConflictState.Open
        });
    }

    /// <summary>
    /// Builds the current local snapshot and pairs it with LastSyncedJson as the base; returns null
    /// when no local row has the public id.
    /// </summary>
    private async Task<(string LocalJson, string? BaseJson, long LocalId, int LocalRevision)?> DescribeLocalAsync(CatalogMutation op, CancellationToken ct)
    {
        switch (op.EntityType)
        {
            case "table":
            {
                var table = await _db.Tables.FirstOrDefaultAsync(t => t.PublicId == op.EntityPublicId, ct);
                return table is not null
                    ? (TableCloudState.BuildJson(CatalogLocalState.Describe(table)), table.LastSyncedJson, table.Id, table.Revision)
                    : null;
            }
            case "productCategory":
            {
                var category = await _db.ProductCategories.FirstOrDefaultAsync(c => c.PublicId == op.EntityPublicId, ct);
                return category is not null
                    ? (ProductCategoryCloudState.BuildJson(CatalogLocalState.Describe(category)), category.LastSyncedJson, category.Id, category.Revision)
                    : null;
            }
            case "promotion":
            {
                var promotion = await _db.Promotions.FirstOrDefaultAsync(p => p.PublicId == op.EntityPublicId, ct);
                return promotion is not null
                    ? (PromotionCloudState.BuildJson(PromotionEditorService.Describe(promotion)), promotion.LastSyncedJson, promotion.Id, promotion.Revision)
                    : null;
            }
            case "customerCampaign":
            {
                var campaign = await _db.CustomerCampaigns.FirstOrDefaultAsync(c => c.PublicId == op.EntityPublicId, ct);
                return campaign is not null
                    ? (CustomerCampaignCloudState.BuildJson(CustomerCampaignEditorService.Describe(campaign)), campaign.LastSyncedJson, campaign.Id, campaign.Revision)
                    : null;
            }
            default:
            {
                var product = await _db.Products.FirstOrDefaultAsync(p => p.PublicId == op.EntityPublicId, ct);
                if (product is null)
                {
                    return null;
                }

                var productJson = await BuildProductJsonAsync(product, ct);
                return (productJson, product.LastSyncedJson, product.Id, product.Revision);
            }
        }
    }

    /// <summary>
    /// Picks the conflict-body parser by entity type, with products as the default; local id,
    /// public id and fallback revision fill whatever the body lacks.
    /// </summary>
    private static CatalogCloudConflictState? TryReadRemote(string entityType, string? responseJson, long localId, string publicId, int fallbackRevision) =>
        entityType switch
        {
            "table" => TableCloudState.TryBuildFromConflictBody(responseJson, localId, publicId, fallbackRevision),
            "productCategory" => ProductCategoryCloudState.TryBuildFromConflictBody(responseJson, localId, publicId, fallbackRevision),
            "promotion" => PromotionCloudState.TryBuildFromConflictBody(responseJson, localId, publicId, fallbackRevision),
            "customerCampaign" => CustomerCampaignCloudState.TryBuildFromConflictBody(responseJson, localId, publicId, fallbackRevision),
            _ => ProductCloudState.TryBuildFromConflictBody(responseJson, localId, publicId, fallbackRevision)
        };

    /// <summary>
    /// Picks the field-diff routine by entity type, with products as the default.
    /// </summary>
    private static IReadOnlyList<string> DiffFields(string entityType, string localJson, string remoteJson) =>
        entityType switch
        {
            "table" => TableCloudState.DiffFields(localJson, remoteJson),
            "productCategory" => ProductCategoryCloudState.DiffFields(localJson, remoteJson),
            "promotion" => PromotionCloudState.DiffFields(localJson, remoteJson),
            "customerCampaign" => CustomerCampaignCloudState.DiffFields(localJson, remoteJson),
            _ => ProductCloudState.DiffFields(localJson, remoteJson)
        };

    /// <summary>
    /// Builds a product snapshot that includes its recipe, with component ids translated to public
    /// ids through a map of all local products.
    /// </summary>
    private async Task<string> BuildProductJsonAsync(SnapshotProduct row, CancellationToken ct)
    {
        var recipe = await _db.RecipeItems
            .Where(r => r.ProductId == row.Id)
            .OrderBy(r => r.Id)
            .ToListAsync(ct);
        var products = await _db.Products
            .Select(p => new { p.Id, p.PublicId })
            .ToListAsync(ct);
        var publicIdsById = products.ToDictionary(p => p.Id, p => p.PublicId);

        return ProductCloudState.BuildJson(
            CatalogLocalState.Describe(row),
            CatalogLocalState.DescribeRecipe(recipe, publicIdsById));
    }

    /// <summary>
    /// Writes the values as a JSON array of strings, e.g. ["price","name"].
    /// </summary>
    private static string SerializeList(IEnumerable<string> values) => JsonSerializer.Serialize(values.ToArray());

    /// <summary>
    /// Returns the row to Pending with NextAttemptAt = now + delay; selection skips it until then,
    /// and AttemptCount stays as SendOneAsync left it.
    /// </summary>
    private async Task DeferAsync(CatalogMutation op, TimeSpan delay, string errorCode, string? errorMessage, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        op.State = CatalogMutationState.Pending;
        op.NextAttemptAt = now + delay;
        op.LastErrorCode = errorCode;
        op.LastErrorMessage = errorMessage;
        op.UpdatedAt = now;
        await _db.SaveChangesAsync(ct);
    }

    private TimeSpan Backoff(int attemptCount, TimeSpan? retryAfter)
    {
        // Exponent is AttemptCount minus one, clamped to 0..20; e.g. the third attempt uses 2.
        var exponent = Math.Min(Math.Max(attemptCount - 1, 0), 20);
        // With a 2-second base and third attempt: 2 × 2² = 8 s, then capped at BackoffCap.
        var seconds = Math.Min(_options.BackoffBase.TotalSeconds * Math.Pow(2, exponent), _options.BackoffCap.TotalSeconds);
        // Jitter is a factor between 0.8 and 1.2, applied after the cap, so a delay can exceed the
        // cap by up to 20%; 8 s becomes somewhere in 6.4–9.6 s.
        var jitter = 1 + (Random.Shared.NextDouble() * 0.4 - 0.2);
        var delay = TimeSpan.FromSeconds(seconds * jitter);
        // A server-sent Retry-After is used only when it is longer than the computed delay.
        return retryAfter is { } serverDelay && serverDelay > delay ? serverDelay : delay;
    }

    /// <summary>
    /// Maps operation types to the strings sent in requests; an unmapped type throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static string Wire(CatalogMutationType type) => type switch
    {
        CatalogMutationType.Create => "create",
        CatalogMutationType.Update => "update",
        CatalogMutationType.Activate => "activate",
        CatalogMutationType.Deactivate => "deactivate",
        CatalogMutationType.RecipeUpdate => "recipe_update",
        _ => throw new ArgumentOutOfRangeException(nameof(type), type, "Bilinmeyen katalog islem tipi.")
    };
}
