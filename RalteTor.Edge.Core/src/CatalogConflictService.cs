/*
 * Resolves catalog sync conflicts between local snapshot rows and the Cloud copy for products,
 * product categories, promotions, customer campaigns and tables. Each resolve call first loads the
 * open conflict and the entity's unresolved outbox operations through LoadResolvableAsync, which
 * refuses while any of them is pushing. It then branches on the conflict's entity type string; any
 * type not matched falls through to the product path. Keep-local cancels those operations, moves
 * the row's Revision to the remote revision, saves, and saves the row again through its editor
 * service so a new edit is queued. Accept-remote copies fields out of the stored remote JSON onto
 * the row, records the adopted state in LastSyncedJson and cancels the operations. Both paths end
 * in MarkResolvedAsync, whose single SaveChanges on the shared EdgeDbContext persists everything
 * pending and returns a summary named through NamesAsync.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

/// <summary>
/// The resolution surface for catalog conflicts between this venue and the Cloud: conflicts
/// are listed, pair-compared, and resolved here — keep the local edit (the local row is
/// re-based on the remote revision and saved again, so the next push sends it) or accept the
/// remote one (the local row's queued edits are cancelled, the row is adopted from the
/// preserved remote snapshot).
/// </summary>
public sealed class CatalogConflictService
{
    /// <summary>
    /// Every method works through this one context, so changes made by one helper stay tracked
    /// until a later SaveChanges, often the one in MarkResolvedAsync, writes them.
    /// </summary>
    private EdgeDbContext _db;

    private ProductEditorService _productEditor;

    private ProductCategoryEditorService _categoryEditor;

    private PromotionEditorService _promotionEditor;

    private CustomerCampaignEditorService _campaignEditor;

    /// <summary>
    /// Optional; when no instance is supplied, accept-remote for a table never requests a config
    /// pull.
    /// </summary>
    private ConfigPullRequest? _configPull;

    /// <summary>
    /// Built over the same context when the caller passes none, so its saves share the change
    /// tracker with this service.
    /// </summary>
    private readonly TableEditorService _tableEditor;
    /// <summary>
    /// Set by ApplyRemoteTypeLabelAsync and read by ResolveAcceptRemoteAsync after the save; it is
    /// instance state, reset at the start of each table adoption.
    /// </summary>
    private bool _typeNameNeedsConfigPull;

    /// <summary>
    /// Operation states that still count as pending for an entity; Cancelled is not listed, so
    /// operations cancelled by an earlier resolve are never loaded again.
    /// </summary>
    private static readonly CatalogMutationState[] UnresolvedStates =
    {
        CatalogMutationState.Queued,
        CatalogMutationState.Pushing,
        CatalogMutationState.FailedRetryable,
        CatalogMutationState.Conflict,
    };

    /// <summary>
    /// tableEditor and configPull may be omitted; the other editors are stored as given.
    /// </summary>
    public CatalogConflictService(
        EdgeDbContext db,
        ProductEditorService productEditor,
        ProductCategoryEditorService categoryEditor,
        PromotionEditorService promotionEditor,
        CustomerCampaignEditorService campaignEditor,
        TableEditorService? tableEditor = null,
        ConfigPullRequest? configPull = null)
    {
        _db = db;
        _productEditor = productEditor;
        _categoryEditor = categoryEditor;
        _promotionEditor = promotionEditor;
        _campaignEditor = campaignEditor;
        _configPull = configPull;
        _tableEditor = tableEditor ?? new TableEditorService(_db);
    }

    /// <summary>
    /// Conflicts for the operator panel, newest first, with entity names resolved from the
    /// current snapshot (falling back to the name captured into the local snapshot at
    /// detection time).
    /// </summary>
    public async Task<IReadOnlyList<CatalogConflictSummary>> GetConflictsAsync(
        bool includeResolved = false,
        CancellationToken ct = default)
    {
        // With includeResolved false only Open conflicts are returned; descending Id serves as
        // newest first.
        List<CatalogSyncConflict> rows = await _db.CatalogSyncConflicts
            .Where(c => includeResolved || c.State == CatalogConflictState.Open)
            .OrderByDescending(c => c.Id)
            .ToListAsync(ct);
        // One batched lookup covers all rows, so the list costs at most one query per entity type
        // rather than one per conflict.
        Dictionary<string, string> names = await NamesAsync(rows, ct);
        return rows.Select(c => Summarize(c, names)).ToList();
    }

    /// <summary>
    /// A conflict plus the local snapshot and the remote wire payload (the pair the panel
    /// compares side by side) and the still-open local operations behind it.
    /// </summary>
    public async Task<CatalogConflictDetail?> GetConflictDetailAsync(long id, CancellationToken ct = default)
    {
        // Unlike the resolve paths, an unknown id here returns null instead of throwing.
        CatalogSyncConflict? conflict = await _db.CatalogSyncConflicts.FirstOrDefaultAsync(c => c.Id == id, ct);
        if (conflict is null)
        {
            return null;
        }

        Dictionary<string, string> names = await NamesAsync(new[] { conflict }, ct);
        // The completeness flag is computed from the same check EnsureRemoteComplete uses, so the
        // panel can tell ahead of time whether accept-remote will be refused.
        return new CatalogConflictDetail(
            Summarize(conflict, names),
            conflict.LocalSnapshotJson,
            conflict.RemoteSnapshotJson,
            CatalogConflictPresentation.IsRemoteComplete(conflict.EntityType, conflict.RemoteSnapshotJson),
            conflict.BaseSnapshotJson,
            ParseList(conflict.RelatedOperationIdsJson));
    }

    /// <summary>
    /// Keep the local edit: the row stays as the operator changed it, it is re-based on the
    /// remote revision and saved again through its editor so the next push cycle sends it.
    /// The conflict closes as <c>resolved / keep_local</c>.
    /// </summary>
    public async Task<CatalogConflictSummary> ResolveKeepLocalAsync(long id, CancellationToken ct = default)
    {
        (CatalogSyncConflict conflict, List<CatalogMutation> openOps) = await LoadResolvableAsync(id, ct);

        // Entity types are compared with exact, case-sensitive string equality; a type that
        // matches none of the four named branches is handled as a product below.
        if (conflict.EntityType == "table")
        {
            SnapshotTable table = await RequireTableAsync(conflict, ct);
            // An open Cancel or Occupy operation means the table's active state was edited
            // locally; after the draft is saved, ResendActiveStateAsync queues it again.
            bool activeStateWasEdited = openOps.Any(op => op.OperationType is CatalogMutationType.Cancel or CatalogMutationType.Occupy);
            // CancelOperations only changes the tracked operations; the SaveChanges below writes
            // the cancellations and the new revision together before the editor runs.
            CancelOperations(openOps);
            // The draft must diff as unchanged or the next save would enqueue a phantom edit:
            // align the local snapshot with the Cloud's authoritative basis first.
            table.Revision = conflict.RemoteRevision;
            await _db.SaveChangesAsync(ct);
            // The draft is built from the row's current local values, so the editor re-queues the
            // operator's edit against the remote revision.
            await _tableEditor.UpdateAsync(table.Id, TableEditorService.DraftFrom(table), ct);
            if (activeStateWasEdited)
            {
                await _tableEditor.ResendActiveStateAsync(table.Id, ct);
            }

            // Closes the conflict only after the editor calls succeeded; an exception above leaves
            // it Open.
            return await MarkResolvedAsync(conflict, "keep_local", ct);
        }

        if (conflict.EntityType == "productCategory")
        {
            SnapshotProductCategory category = await RequireCategoryAsync(conflict, ct);
            // The category, promotion and campaign branches follow the same order as the table
            // one: cancel, re-base, save, re-save through the editor, mark resolved.
            CancelOperations(openOps);
            category.Revision = conflict.RemoteRevision;
            await _db.SaveChangesAsync(ct);
            await _categoryEditor.UpdateAsync(category.Id, ProductCategoryEditorService.DraftFrom(category), ct);
            return await MarkResolvedAsync(conflict, "keep_local", ct);
        }

        if (conflict.EntityType == "promotion")
        {
            SnapshotPromotion promotion = await RequirePromotionAsync(conflict, ct);
            CancelOperations(openOps);
            promotion.Revision = conflict.RemoteRevision;
            await _db.SaveChangesAsync(ct);
            await _promotionEditor.UpdateAsync(promotion.Id, PromotionEditorService.DraftFrom(promotion), ct);
            return await MarkResolvedAsync(conflict, "keep_local", ct);
        }

        if (conflict.EntityType == "customerCampaign")
        {
            SnapshotCustomerCampaign campaign = await RequireCampaignAsync(conflict, ct);
            CancelOperations(openOps);
            campaign.Revision = conflict.RemoteRevision;
            await _db.SaveChangesAsync(ct);
            await _campaignEditor.UpdateAsync(campaign.Id, CustomerCampaignEditorService.DraftFrom(campaign), ct);
            return await MarkResolvedAsync(conflict, "keep_local", ct);
        }

        // A product missing locally makes RequireProductAsync throw before anything is cancelled.
        SnapshotProduct product = await RequireProductAsync(conflict, ct);
        // The current local recipe lines are captured here, before the editor update, so they can
        // be replayed through SetRecipeAsync further down.
        List<ProductRecipeLineDraft> recipe = await RecipeDraftAsync(product.Id, ct);
        // Whether the recipe was edited has to be read before CancelOperations, as for a table.
        bool recipeWasEdited = openOps.Any(op => op.OperationType == CatalogMutationType.ReplaceRecipe);

        // The scalar open operations and any ReplaceRecipe operation are all cancelled; the editor
        // calls below queue fresh ones.
        CancelOperations(openOps);

        // The local drafts must diff as unchanged or the next save would enqueue a phantom
        // edit: align the local snapshot with the Cloud's authoritative basis first.
        product.Revision = conflict.RemoteRevision;
        await _db.SaveChangesAsync(ct);
        await _productEditor.UpdateAsync(product.Id, ProductEditorService.DraftFrom(product), ct);
        // The recipe is set again when the conflict lists recipeItems or a queued recipe edit was
        // cancelled above, so a scalar-only conflict queues no recipe edit of its own.
        if (recipeWasEdited || ParseList(conflict.ConflictingFieldsJson).Contains("recipeItems", StringComparer.Ordinal))
        {
            // Example: conflicting fields ["price"] with no queued recipe edit skips this call;
            // ["recipeItems"] or a cancelled ReplaceRecipe operation re-sends the captured lines.
            await _productEditor.SetRecipeAsync(product.Id, recipe, ct);
        }

        return await MarkResolvedAsync(conflict, "keep_local", ct);
    }

    /// <summary>
    /// Accept the Cloud version: the local row and its queued edits are cancelled, then the
    /// row is adopted from the preserved remote snapshot (name, price, cost, prep station,
    /// description and tax; and — for a product — its full recipe). The conflict closes as
    /// <c>resolved / accept_remote</c>.
    /// </summary>
    public async Task<CatalogConflictSummary> ResolveAcceptRemoteAsync(long id, CancellationToken ct = default)
    {
        (CatalogSyncConflict conflict, List<CatalogMutation> openOps) = await LoadResolvableAsync(id, ct);
        // Runs before any row is loaded or changed, so a refused adoption leaves the conflict Open
        // and the operations untouched.
        EnsureRemoteComplete(conflict);

        if (conflict.EntityType == "table")
        {
            SnapshotTable table = await RequireTableAsync(conflict, ct);
            // Cleared per call because one service instance can resolve several conflicts; only
            // this adoption's type label decides whether a pull is needed.
            _typeNameNeedsConfigPull = false;
            await ApplyRemoteTableAsync(conflict, table, ct);
            table.Revision = conflict.RemoteRevision;
            // LastSyncedJson is built from the row after adoption, recording the adopted values as
            // the last state known to match the Cloud.
            table.LastSyncedJson = TableCloudState.BuildJson(CatalogLocalState.Describe(table));
            CancelOperations(openOps);
            // This SaveChanges writes the adopted fields, the cancellations and any removed config
            // etag at once.
            CatalogConflictSummary summary = await MarkResolvedAsync(conflict, "accept_remote", ct);
            if (_typeNameNeedsConfigPull)
            {
                // Requested only after the save, so a pull finds the etag already gone; with no
                // ConfigPullRequest injected nothing is requested.
                _configPull?.Request();
            }

            return summary;
        }

        if (conflict.EntityType == "productCategory")
        {
            SnapshotProductCategory category = await RequireCategoryAsync(conflict, ct);
            ApplyRemoteCategory(conflict, category);
            category.Revision = conflict.RemoteRevision;
            category.LastSyncedJson = ProductCategoryCloudState.BuildJson(CatalogLocalState.Describe(category));
            CancelOperations(openOps);
            return await MarkResolvedAsync(conflict, "accept_remote", ct);
        }

        if (conflict.EntityType == "promotion")
        {
            SnapshotPromotion promotion = await RequirePromotionAsync(conflict, ct);
            ApplyRemotePromotion(conflict, promotion);
            promotion.Revision = conflict.RemoteRevision;
            promotion.LastSyncedJson = PromotionCloudState.BuildJson(PromotionEditorService.Describe(promotion));
            CancelOperations(openOps);
            return await MarkResolvedAsync(conflict, "accept_remote", ct);
        }

        if (conflict.EntityType == "customerCampaign")
        {
            SnapshotCustomerCampaign campaign = await RequireCampaignAsync(conflict, ct);
            ApplyRemoteCampaign(conflict, campaign);
            campaign.Revision = conflict.RemoteRevision;
            campaign.LastSyncedJson = CustomerCampaignCloudState.BuildJson(CustomerCampaignEditorService.Describe(campaign));
            CancelOperations(openOps);
            return await MarkResolvedAsync(conflict, "accept_remote", ct);
        }

        SnapshotProduct product = await RequireProductAsync(conflict, ct);
        // Unlike the other branches, this helper sets Revision and LastSyncedJson itself, and when
        // it replaces the recipe it calls SaveChanges, which also writes the scalar changes
        // already made on the row.
        await ApplyRemoteProductAsync(conflict, product, ct);

        // The operations are cancelled after adoption; their new state is written by the save in
        // MarkResolvedAsync.
        CancelOperations(openOps);

        return await MarkResolvedAsync(conflict, "accept_remote", ct);
    }

    /// <summary>
    /// Resend after an operator fix: the entity's failed-retryable operations become queued
    /// again and the next cycle retries them.
    /// </summary>
    /// <returns>How many failed operations became retryable.</returns>
    public async Task<int> RetryFailedAsync(string entityType, string entityPublicId, CancellationToken ct = default)
    {
        // Same unresolved-state filter as the resolve path, ordered by Id so retries keep their
        // original sequence.
        List<CatalogMutation> ops = await _db.CatalogMutations
            .Where(m => m.EntityType == entityType && m.EntityPublicId == entityPublicId)
            .Where(m => UnresolvedStates.Contains(m.State))
            .OrderBy(m => m.Id)
            .ToListAsync(ct);

        // An operation being pushed blocks the whole retry; this path throws
        // InvalidOperationException while the resolve path uses CatalogValidationException for the
        // same case.
        if (ops.Any(m => m.State == CatalogMutationState.Pushing))
        {
            throw new InvalidOperationException("Bu kaydın senkronu şu anda sürüyor — birkaç saniye sonra tekrar deneyin.");
        }

        // Only FailedRetryable operations change; Queued and Conflict ones stay as they are.
        // Example: states [Queued, FailedRetryable, Conflict, FailedRetryable] requeue two and
        // return 2.
        List<CatalogMutation> failed = ops.Where(m => m.State == CatalogMutationState.FailedRetryable).ToList();
        if (failed.Count == 0)
        {
            // Nothing is saved when there is nothing to retry.
            return 0;
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        foreach (CatalogMutation op in failed)
        {
            op.State = CatalogMutationState.Queued;
            // A next-attempt time of now makes the operations due on the very next cycle instead
            // of waiting out any backoff.
            op.NextAttemptAt = now;
            op.UpdatedAt = now;
        }

        await _db.SaveChangesAsync(ct);
        return failed.Count;
    }

    private async Task<(CatalogSyncConflict Conflict, List<CatalogMutation> OpenOps)> LoadResolvableAsync(
        long id,
        CancellationToken ct)
    {
        // An unknown id throws KeyNotFoundException, while the state checks below throw
        // CatalogValidationException.
        CatalogSyncConflict conflict = await _db.CatalogSyncConflicts.FirstOrDefaultAsync(c => c.Id == id, ct)
            ?? throw new KeyNotFoundException("Çakışma kaydı bulunamadı.");

        // A conflict can be resolved only once; a second resolve call on the same id is refused
        // here.
        if (conflict.State != CatalogConflictState.Open)
        {
            throw new CatalogValidationException("Bu çakışma zaten çözülmüş.");
        }

        // Operations are matched by entity type and public id; every state in UnresolvedStates,
        // Conflict included, is returned for cancelling.
        List<CatalogMutation> openOps = await _db.CatalogMutations
            .Where(m => m.EntityType == conflict.EntityType && m.EntityPublicId == conflict.EntityPublicId
                && UnresolvedStates.Contains(m.State))
            .OrderBy(m => m.Id)
            .ToListAsync(ct);

        // Refusing while a push is running means the resolver never cancels or re-bases an
        // operation that is in flight.
        if (openOps.Any(m => m.State == CatalogMutationState.Pushing))
        {
            throw new CatalogValidationException("Bu kaydın senkronu şu anda sürüyor — birkaç saniye sonra tekrar deneyin.");
        }

        return (conflict, openOps);
    }

    /// <summary>
    /// Each Require helper finds the local row by PublicId; when that row no longer exists locally
    /// the conflict can be resolved neither way and stays Open.
    /// </summary>
    private async Task<SnapshotProduct> RequireProductAsync(CatalogSyncConflict conflict, CancellationToken ct)
    {
        return await _db.Products.FirstOrDefaultAsync(p => p.PublicId == conflict.EntityPublicId, ct)
            ?? throw new CatalogValidationException("Çakışan ürün yerelde bulunamadı.");
    }

    private async Task<SnapshotTable> RequireTableAsync(CatalogSyncConflict conflict, CancellationToken ct)
    {
        return await _db.Tables.FirstOrDefaultAsync(t => t.PublicId == conflict.EntityPublicId, ct)
            ?? throw new CatalogValidationException("Çakışan masa yerelde bulunamadı.");
    }

    private async Task<SnapshotProductCategory> RequireCategoryAsync(CatalogSyncConflict conflict, CancellationToken ct)
    {
        return await _db.ProductCategories.FirstOrDefaultAsync(c => c.PublicId == conflict.EntityPublicId, ct)
            ?? throw new CatalogValidationException("Çakışan ürün grubu yerelde bulunamadı.");
    }

    private async Task<SnapshotPromotion> RequirePromotionAsync(CatalogSyncConflict conflict, CancellationToken ct)
    {
        return await _db.Promotions.FirstOrDefaultAsync(p => p.PublicId == conflict.EntityPublicId, ct)
            ?? throw new CatalogValidationException("Çakışan promosyon yerelde bulunamadı.");
    }

    private async Task<SnapshotCustomerCampaign> RequireCampaignAsync(CatalogSyncConflict conflict, CancellationToken ct)
    {
        return await _db.CustomerCampaigns.FirstOrDefaultAsync(c => c.PublicId == conflict.EntityPublicId, ct)
            ?? throw new CatalogValidationException("Çakışan kampanya yerelde bulunamadı.");
    }

    // A conflict whose remote half is incomplete is NOT adoptable: its null fields are
    // unknown, not deleted, and adopting would write a lossy row.
    private static void EnsureRemoteComplete(CatalogSyncConflict conflict)
    {
        // The same completeness test backs the flag returned by GetConflictDetailAsync.
        if (!CatalogConflictPresentation.IsRemoteComplete(conflict.EntityType, conflict.RemoteSnapshotJson))
        {
            throw new CatalogValidationException(
                "Cloud'daki güncel kayıt henüz alınamadı; senkronizasyon sonrası yeniden deneyin ya da 'bu cihazdaki değişiklikleri gönder' seçeneğini kullanın.");
        }
    }

    private async Task<List<ProductRecipeLineDraft>> RecipeDraftAsync(long productId, CancellationToken ct)
    {
        // Ordered by the local row id so a re-set replays the lines as they were entered.
        List<SnapshotRecipeItem> items = await _db.RecipeItems
            .Where(r => r.ProductId == productId)
            .OrderBy(r => r.Id)
            .ToListAsync(ct);

        // Maps the id of every local product to its PublicId, so each recipe line's component id
        // can be turned into a public id.
        Dictionary<long, string> publicIds = await _db.Products
            .Select(p => new { p.Id, p.PublicId })
        .ToDictionaryAsync(p => p.Id, p => p.PublicId!, ct);

        var list = new List<ProductRecipeLineDraft>(items.Count);
        foreach (SnapshotRecipeItem item in items)
        {
            // Lines whose component is not a known product or has an empty public id are dropped.
            // Example: components 7 and 9 with only 7 mapped yield one draft line.
            if (publicIds.TryGetValue(item.ComponentProductId, out string? componentId) && !String.IsNullOrEmpty(componentId))
            {
                list.Add(new ProductRecipeLineDraft(componentId, item.Quantity));
            }
        }

        return list;
    }

    /// <summary>
    /// Adopts the remote product row: the preserved remote snapshot's product scalars, then
    /// (when present) its recipe lines — remote ids that name nothing local are skipped
    /// rather than invented. Keeps the local ids and PublicIds.
    /// </summary>
    private async Task ApplyRemoteProductAsync(
        CatalogSyncConflict conflict,
        SnapshotProduct row,
        CancellationToken ct)
    {
        // A blank snapshot parses as an empty object, so no field or recipe is adopted but the
        // revision and LastSyncedJson below are still updated; malformed JSON makes Parse throw.
        using var doc = JsonDocument.Parse(
            string.IsNullOrWhiteSpace(conflict.RemoteSnapshotJson) ? "{}" : conflict.RemoteSnapshotJson);

        if (doc.RootElement.ValueKind == JsonValueKind.Object &&
            doc.RootElement.TryGetProperty("product", out JsonElement product) && product.ValueKind == JsonValueKind.Object)
        {
            ApplyRemoteProductFields(row, product);
            // Runs after the fields are copied, so it resolves the categoryPublicId just adopted.
            await AlignCategoryAsync(row, ct);
        }

        // The recipe is replaced only when the payload carries a recipeItems array; without one
        // the local recipe rows are kept.
        if (doc.RootElement.ValueKind == JsonValueKind.Object &&
            doc.RootElement.TryGetProperty("recipeItems", out JsonElement lines) && lines.ValueKind == JsonValueKind.Array)
        {
            await ReplaceRecipeAsync(row.Id, lines, ct);
        }

        row.Revision = conflict.RemoteRevision;
        // Built after ReplaceRecipeAsync has saved, so the recorded JSON reflects the recipe now
        // stored.
        row.LastSyncedJson = await BuildProductJsonAsync(row, ct);
    }

    private static void ApplyRemoteProductFields(SnapshotProduct row, JsonElement product)
    {
        // Fields read through the Read helpers change only when present with the expected JSON
        // type; for example "price": null or "price": "12" leaves the local price unchanged.
        if (ReadString(product, "name") is { } name)
        {
            row.Name = name;
        }

        if (ReadDecimal(product, "price") is { } price)
        {
            row.Price = price;
        }

        if (ReadString(product, "unit") is { } unit)
        {
            row.Unit = unit;
        }

        if (ReadInt(product, "sortOrder") is { } sort)
        {
            row.SortOrder = sort;
        }

        if (ReadInt(product, "minStock") is { } min)
        {
            row.MinStock = min;
        }

        if (ReadBool(product, "isActive") is { } active)
        {
            row.IsActive = active;
        }

        if (ReadBool(product, "isIngredient") is { } ingredient)
        {
            row.IsIngredient = ingredient;
        }

        if (ReadBool(product, "tracksStock") is { } tracks)
        {
            row.TracksStock = tracks;
        }

        // Fields read through TryGetProperty plus an As helper are overwritten whenever the key
        // exists: "cost": null sets Cost to null, and a wrong-typed value also clears it, while a
        // missing key keeps the local value.
        if (product.TryGetProperty("cost", out JsonElement cost))
        {
            row.Cost = AsDecimal(cost);
        }

        if (product.TryGetProperty("taxRate", out JsonElement tax))
        {
            row.TaxRate = AsDecimal(tax);
        }

        if (product.TryGetProperty("barcode", out JsonElement barcode))
        {
            row.Barcode = AsString(barcode);
        }

        if (product.TryGetProperty("description", out JsonElement description))
        {
            row.Description = AsString(description);
        }

        if (product.TryGetProperty("prepStation", out JsonElement prep))
        {
            row.PrepStation = AsString(prep);
        }

        // The category changes only for a string value; a null categoryPublicId does not clear the
        // local category.
        if (product.TryGetProperty("categoryPublicId", out JsonElement category) &&
            AsString(category) is { } categoryId)
        {
            row.CategoryPublicId = categoryId;
        }
    }

    /// <summary>Aligns the local CategoryId with the adopted PublicId (a Cloud category may be unknown locally yet).</summary>
    private async Task AlignCategoryAsync(SnapshotProduct row, CancellationToken ct)
    {
        // A null or empty category public id leaves CategoryId as it was.
        if (row.CategoryPublicId is { Length: > 0 } publicId)
        {
            SnapshotProductCategory? category = await _db.ProductCategories
                .FirstOrDefaultAsync(c => c.PublicId == publicId, ct);
            // When the category is not yet known locally, CategoryId keeps its previous value
            // while CategoryPublicId already names the adopted category.
            if (category is not null)
            {
                row.CategoryId = category.Id;
            }
        }
    }

    /// <summary>
    /// Replaces the product's local recipe with the remote lines (clear-then-add of the venue's
    /// own set). Recipe ids come from the remote lines when present, synthetic otherwise.
    /// </summary>
    private async Task ReplaceRecipeAsync(long productId, JsonElement lines, CancellationToken ct)
    {
        List<SnapshotRecipeItem> existing = await _db.RecipeItems.Where(r => r.ProductId == productId).ToListAsync(ct);
        // The removal is saved before any new line is added, so a remote line carrying the id of a
        // removed row is inserted after that row is gone.
        _db.RecipeItems.RemoveRange(existing);
        await _db.SaveChangesAsync(ct);

        // Case-insensitive keys, so a component public id in the payload matches a local product
        // whose PublicId differs only in letter case.
        Dictionary<string, long> idByPublicId = await _db.Products
            .Where(p => p.PublicId != null)
            .Select(p => new { p.PublicId, p.Id })
            .ToDictionaryAsync(p => p.PublicId!, p => p.Id, StringComparer.OrdinalIgnoreCase, ct);

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Synthetic ids count down from below the smallest remaining id, never above -1. Example:
        // no rows or only positive ids give -1, -2, …; a remaining minimum of -3 gives -4, -5, ….
        long synthetic = Math.Min((await _db.RecipeItems.MinAsync(r => (long?)r.Id, ct)) ?? 0, 0) - 1;
        foreach (JsonElement line in lines.EnumerateArray())
        {
            // A line is skipped when it is not an object, lacks a string componentPublicId, or
            // names a component with no local product; no placeholder product is created.
            if (line.ValueKind != JsonValueKind.Object ||
                ReadString(line, "componentPublicId") is not { } componentPublicId ||
                !idByPublicId.TryGetValue(componentPublicId, out long componentId))
            {
                continue;
            }

            // The remote id is used when it is an integer, otherwise the next synthetic id; a
            // missing or non-numeric quantity becomes 0.
            _db.RecipeItems.Add(new SnapshotRecipeItem
            {
                Id = ReadLong(line, "id") ?? synthetic--,
                ProductId = productId,
                ComponentProductId = componentId,
                Quantity = ReadDecimal(line, "quantity") ?? 0,
                SyncedAt = now,
            });
        }

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Adopts the remote table row — name, station type, icon, type label, active flag,
    /// category, default tariff — over the local one, keeping the local ids and PublicIds.
    /// The tariff arrives as a PublicId and resolves back to the local tariff's id.
    /// </summary>
    private async Task ApplyRemoteTableAsync(
        CatalogSyncConflict conflict,
        SnapshotTable row,
        CancellationToken ct)
    {
        using var doc = JsonDocument.Parse(
            string.IsNullOrWhiteSpace(conflict.RemoteSnapshotJson) ? "{}" : conflict.RemoteSnapshotJson);

        // Without a table object nothing is adopted, the type-label flag stays false and only the
        // caller's revision and LastSyncedJson updates apply.
        if (doc.RootElement.ValueKind != JsonValueKind.Object ||
            !doc.RootElement.TryGetProperty("table", out JsonElement table) || table.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        if (ReadString(table, "name") is { } name)
        {
            row.Name = name;
        }

        // Unlike the name, the icon is always overwritten: a missing or non-string icon becomes an
        // empty string.
        row.Icon = ReadString(table, "icon") ?? string.Empty;
        ApplyRemoteStationType(table, row);
        // Awaited because it may look up and remove the config etag row; it may also set
        // _typeNameNeedsConfigPull.
        await ApplyRemoteTypeLabelAsync(table, row, ct);

        if (ReadBool(table, "isActive") is { } active)
        {
            row.IsActive = active;
        }

        // A numeric categoryId replaces the local one; a missing or non-numeric one keeps the
        // local category.
        if (table.TryGetProperty("categoryId", out JsonElement categoryIdEl) && categoryIdEl.ValueKind == JsonValueKind.Number)
        {
            row.CategoryId = categoryIdEl.GetInt64();
            // When the category is not known locally, CategoryId is still the adopted number but
            // CategoryName and CategorySort keep their old values.
            SnapshotTableCategory? category = await _db.TableCategories.FindAsync(new object[] { row.CategoryId.Value }, ct);
            if (category is not null)
            {
                row.CategoryName = category.Name;
                row.CategorySort = category.SortOrder;
            }
        }

        // The PublicId is stored as sent; a missing or non-string value sets it to null.
        string? tariffPublicId = ReadString(table, "defaultTariffPublicId");
        row.DefaultTariffPublicId = tariffPublicId;
        // An unknown tariff PublicId resolves to null, the same as no tariff at all.
        row.OwnDefaultTariffId = tariffPublicId is null
            ? null
            : (await _db.Tariffs.Where(t => t.PublicId == tariffPublicId)
                .Select(t => (long?)t.Id).FirstOrDefaultAsync(ct));

        // The category default tariff is looked up for whichever CategoryId the row now carries,
        // adopted or kept.
        long? resolvedCategoryDefault = row.CategoryId is { } adoptedCategoryId
            ? (await _db.TableCategories.FindAsync(new object[] { adoptedCategoryId }, ct))?.DefaultTariffId
            : null;
        // The table's own tariff wins over its category's default. Example: own tariff null and
        // category default 4 give DefaultTariffId 4; own tariff 2 gives 2.
        row.DefaultTariffId = row.OwnDefaultTariffId ?? resolvedCategoryDefault;
    }

    /// <summary>
    /// Adopts the remote type label. When the remote payload does not carry it, the adoption
    /// cannot restore it: the config etag is cleared and a config pull is flagged so the name
    /// arrives with the Cloud's config stream instead.
    /// </summary>
    private async Task ApplyRemoteTypeLabelAsync(
        JsonElement table,
        SnapshotTable row,
        CancellationToken ct)
    {
        // When the key exists, a string is normalized through TableTypes and any other value, such
        // as null, clears the label; only a missing key triggers the pull below.
        if (table.TryGetProperty("typeLabel", out JsonElement typeLabel))
        {
            row.TypeLabel = typeLabel.ValueKind == JsonValueKind.String
                ? TableTypes.NormalizeTypeLabel(typeLabel.GetString())
                : null;

            return;
        }

        // Clearing the etag forces the next config round to deliver the stream.
        EdgeMeta? etag = await _db.Meta.FindAsync(new object[] { "config.etag" }, ct);
        if (etag is not null)
        {
            // The removal is only tracked here; the save in MarkResolvedAsync writes it.
            _db.Meta.Remove(etag);
        }

        // Tells ResolveAcceptRemoteAsync to request a config pull once the adoption is saved.
        _typeNameNeedsConfigPull = true;
    }

    private static void ApplyRemoteStationType(JsonElement table, SnapshotTable row)
    {
        // A missing stationType key leaves the local type unchanged.
        if (!table.TryGetProperty("stationType", out JsonElement stationType))
        {
            return;
        }

        if (stationType.ValueKind == JsonValueKind.String)
        {
            // A string value is adopted as given; a null result from GetString becomes an empty
            // string.
            row.Type = stationType.GetString() ?? string.Empty;
            return;
        }

        // A non-string value (null): Cloud reverted to the default station — clear a local
        // type that maps to a Cloud value.
        if (TableTypes.CloudValueOf(row.Type) is not null)
        {
            // An empty string is the default station type; a local type with no Cloud value is
            // kept.
            row.Type = string.Empty;
        }
    }

    /// <summary>Adopts the remote category row (name, sort, active) over the local one, keeping its ids.</summary>
    private static void ApplyRemoteCategory(CatalogSyncConflict conflict, SnapshotProductCategory row)
    {
        using var doc = JsonDocument.Parse(
            string.IsNullOrWhiteSpace(conflict.RemoteSnapshotJson) ? "{}" : conflict.RemoteSnapshotJson);

        // Without a productCategory object nothing is changed here; the caller still moves the
        // revision and LastSyncedJson.
        if (doc.RootElement.ValueKind != JsonValueKind.Object ||
            !doc.RootElement.TryGetProperty("productCategory", out JsonElement category) ||
            category.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // Name, sort order and active flag change only when present with the expected JSON type;
        // null values keep the local ones.
        if (ReadString(category, "name") is { } name)
        {
            row.Name = name;
        }

        if (ReadInt(category, "sortOrder") is { } sort)
        {
            row.SortOrder = sort;
        }

        if (ReadBool(category, "isActive") is { } active)
        {
            row.IsActive = active;
        }
    }

    /// <summary>Adopts the remote promotion row over the local one, keeping its ids. Times are time-of-day strings exactly as the protocol writes them.</summary>
    private static void ApplyRemotePromotion(CatalogSyncConflict conflict, SnapshotPromotion row)
    {
        using var doc = JsonDocument.Parse(
            string.IsNullOrWhiteSpace(conflict.RemoteSnapshotJson) ? "{}" : conflict.RemoteSnapshotJson);

        // Without a promotion object nothing is changed; the caller still updates revision and
        // LastSyncedJson.
        if (doc.RootElement.ValueKind != JsonValueKind.Object ||
            !doc.RootElement.TryGetProperty("promotion", out JsonElement promotion) ||
            promotion.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // These scalars follow the Read pattern: present with the right type they overwrite,
        // otherwise the local value stays.
        if (ReadString(promotion, "name") is { } name)
        {
            row.Name = name;
        }

        if (ReadString(promotion, "type") is { } type)
        {
            row.Type = type;
        }

        if (ReadDecimal(promotion, "value") is { } value)
        {
            row.Value = value;
        }

        if (ReadBool(promotion, "offlineAllowed") is { } offline)
        {
            row.OfflineAllowed = offline;
        }

        if (ReadBool(promotion, "firstTimeOnly") is { } firstTime)
        {
            row.FirstTimeOnly = firstTime;
        }

        if (ReadInt(promotion, "priority") is { } priority)
        {
            row.Priority = priority;
        }

        if (ReadBool(promotion, "isActive") is { } active)
        {
            row.IsActive = active;
        }

        // From here on a present key always overwrites, so an explicit null in the remote payload
        // clears the limit, window or list.
        if (promotion.TryGetProperty("maxDiscount", out JsonElement maxDiscount))
        {
            row.MaxDiscount = AsDecimal(maxDiscount);
        }

        if (promotion.TryGetProperty("minBasket", out JsonElement minBasket))
        {
            row.MinBasket = AsDecimal(minBasket);
        }

        if (promotion.TryGetProperty("startsAt", out JsonElement startsAt))
        {
            // A string that does not parse as a date-time is stored as null, the same as an
            // explicit null.
            row.StartsAt = AsInstant(startsAt);
        }

        if (promotion.TryGetProperty("endsAt", out JsonElement endsAt))
        {
            row.EndsAt = AsInstant(endsAt);
        }

        if (promotion.TryGetProperty("startTime", out JsonElement startTime))
        {
            // Time-of-day strings are copied verbatim without parsing.
            row.StartTime = AsString(startTime);
        }

        if (promotion.TryGetProperty("endTime", out JsonElement endTime))
        {
            row.EndTime = AsString(endTime);
        }

        if (promotion.TryGetProperty("usageLimit", out JsonElement usageLimit))
        {
            // A non-integer or out-of-range number clears the limit, as AsInt returns null.
            row.UsageLimit = AsInt(usageLimit);
        }

        if (promotion.TryGetProperty("usagePerCustomer", out JsonElement usagePerCustomer))
        {
            row.UsagePerCustomer = AsInt(usagePerCustomer);
        }

        if (promotion.TryGetProperty("daysOfWeek", out JsonElement days))
        {
            // Stored as a sorted comma-separated list of distinct integers; an empty or non-array
            // value stores null.
            row.DaysOfWeekCsv = AsCsv(days);
        }

        if (promotion.TryGetProperty("applicableCategories", out JsonElement applicable))
        {
            row.ApplicableCategoriesCsv = AsCsv(applicable);
        }
    }

    /// <summary>Adopts the remote campaign row over the local one, keeping its ids. Times are time-of-day strings exactly as the protocol writes them.</summary>
    private static void ApplyRemoteCampaign(CatalogSyncConflict conflict, SnapshotCustomerCampaign row)
    {
        using var doc = JsonDocument.Parse(
            string.IsNullOrWhiteSpace(conflict.RemoteSnapshotJson) ? "{}" : conflict.RemoteSnapshotJson);

        // Without a customerCampaign object nothing is changed; the caller still updates revision
        // and LastSyncedJson.
        if (doc.RootElement.ValueKind != JsonValueKind.Object ||
            !doc.RootElement.TryGetProperty("customerCampaign", out JsonElement campaign) ||
            campaign.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // Name, type, percent and the two flags overwrite only when present with the expected JSON
        // type.
        if (ReadString(campaign, "name") is { } name)
        {
            row.Name = name;
        }

        if (ReadString(campaign, "type") is { } type)
        {
            row.Type = type;
        }

        if (ReadDecimal(campaign, "discountPercent") is { } percent)
        {
            row.DiscountPercent = percent;
        }

        if (ReadBool(campaign, "stacksWithVisitDiscount") is { } stacks)
        {
            row.StacksWithVisitDiscount = stacks;
        }

        if (ReadBool(campaign, "isActive") is { } active)
        {
            row.IsActive = active;
        }

        // From here on a present key overwrites even with null, so the Cloud can clear a time
        // window or day list.
        if (campaign.TryGetProperty("startTime", out JsonElement startTime))
        {
            row.StartTime = AsString(startTime);
        }

        if (campaign.TryGetProperty("endTime", out JsonElement endTime))
        {
            row.EndTime = AsString(endTime);
        }

        if (campaign.TryGetProperty("startsOn", out JsonElement startsOn))
        {
            // Dates parse with the same rules as promotion instants; an unparsable string clears
            // the value.
            row.StartsOn = AsInstant(startsOn);
        }

        if (campaign.TryGetProperty("endsOn", out JsonElement endsOn))
        {
            row.EndsOn = AsInstant(endsOn);
        }

        if (campaign.TryGetProperty("daysOfWeek", out JsonElement days))
        {
            row.DaysOfWeekCsv = AsCsv(days);
        }
    }

    /// <summary>The payload-shaped product string for the adopted row, read back from the CURRENT local picture (recipe included) so the recorded state matches what the outbox actually carries.</summary>
    private async Task<string> BuildProductJsonAsync(SnapshotProduct row, CancellationToken ct)
    {
        // Read from the database, so after ReplaceRecipeAsync it holds the new lines, and
        // otherwise the existing ones; ascending Id puts synthetic negative ids first.
        List<SnapshotRecipeItem> recipe = await _db.RecipeItems.Where(r => r.ProductId == row.Id).OrderBy(r => r.Id).ToListAsync(ct);
        // The full product id map lets DescribeRecipe name each component by PublicId.
        Dictionary<long, string> publicIds = await _db.Products
            .Select(p => new { p.Id, p.PublicId })
            .ToDictionaryAsync(p => p.Id, p => p.PublicId!, ct);

        return ProductCloudState.BuildJson(CatalogLocalState.Describe(row), CatalogLocalState.DescribeRecipe(recipe, publicIds));
    }

    /// <summary>
    /// Only the tracked entities change here; nothing is written until the caller's next
    /// SaveChanges.
    /// </summary>
    private static void CancelOperations(List<CatalogMutation> openOps)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        foreach (CatalogMutation op in openOps)
        {
            op.State = CatalogMutationState.Cancelled;
            op.UpdatedAt = now;
        }
    }

    private async Task<CatalogConflictSummary> MarkResolvedAsync(
        CatalogSyncConflict conflict,
        string resolutionType,
        CancellationToken ct)
    {
        // This SaveChanges also writes every pending change of the resolve call, so a failure here
        // leaves the conflict Open and those changes unsaved.
        conflict.State = CatalogConflictState.Resolved;
        conflict.ResolvedAt = DateTimeOffset.UtcNow;
        conflict.ResolutionType = resolutionType;
        await _db.SaveChangesAsync(ct);

        // The summary is rebuilt after the save, so the returned name reflects the adopted or kept
        // row.
        Dictionary<string, string> names = await NamesAsync(new[] { conflict }, ct);
        return Summarize(conflict, names);
    }

    /// <summary>Batched name lookup from the current snapshot; Summarize falls back to the name captured at detection.</summary>
    private async Task<Dictionary<string, string>> NamesAsync(
        IReadOnlyCollection<CatalogSyncConflict> conflicts,
        CancellationToken ct)
    {
        // The public ids are collected per entity type so each type costs at most one query.
        List<string> productIds = IdsOf(conflicts, "product");
        List<string> categoryIds = IdsOf(conflicts, "productCategory");
        List<string> promotionIds = IdsOf(conflicts, "promotion");
        List<string> campaignIds = IdsOf(conflicts, "customerCampaign");
        List<string> tableIds = IdsOf(conflicts, "table");
        // Keys join the entity type and the public id with a space, for example "product P1", and
        // are matched case-insensitively.
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // "type publicId" → name

        // Each lookup runs only when at least one conflict of that type is present.
        if (promotionIds.Count > 0)
        {
            var rows = await _db.Promotions
                .Where(p => p.PublicId != null && promotionIds.Contains(p.PublicId))
                .Select(p => new { p.PublicId, p.Name })
                .ToListAsync(ct);
            foreach (var row in rows)
            {
                names["promotion " + row.PublicId] = row.Name;
            }
        }

        if (campaignIds.Count > 0)
        {
            var rows = await _db.CustomerCampaigns
                .Where(c => c.PublicId != null && campaignIds.Contains(c.PublicId))
                .Select(c => new { c.PublicId, c.Name })
                .ToListAsync(ct);
            foreach (var row in rows)
            {
                names["customerCampaign " + row.PublicId] = row.Name;
            }
        }

        if (productIds.Count > 0)
        {
            var rows = await _db.Products
                .Where(p => p.PublicId != null && productIds.Contains(p.PublicId))
                .Select(p => new { p.PublicId, p.Name })
                .ToListAsync(ct);
            foreach (var row in rows)
            {
                names["product " + row.PublicId] = row.Name;
            }
        }

        if (tableIds.Count > 0)
        {
            var rows = await _db.Tables
                .Where(t => t.PublicId != null && tableIds.Contains(t.PublicId))
                .Select(t => new { t.PublicId, t.Name })
                .ToListAsync(ct);
            foreach (var row in rows)
            {
                names["table " + row.PublicId] = row.Name;
            }
        }

        if (categoryIds.Count > 0)
        {
            var rows = await _db.ProductCategories
                .Where(c => c.PublicId != null && categoryIds.Contains(c.PublicId))
                .Select(c => new { c.PublicId, c.Name })
                .ToListAsync(ct);
            foreach (var row in rows)
            {
                names["productCategory " + row.PublicId] = row.Name;
            }
        }

        return names;
    }

    /// <summary>
    /// Type matching is ordinal and exact; Distinct keeps a public id that appears in several
    /// conflicts to one query parameter.
    /// </summary>
    private static List<string> IdsOf(IReadOnlyCollection<CatalogSyncConflict> conflicts, string entityType) =>
        conflicts
            .Where(c => string.Equals(c.EntityType, entityType, StringComparison.Ordinal))
            .Select(c => c.EntityPublicId)
            .Distinct()
            .ToList();

    private static CatalogConflictSummary Summarize(CatalogSyncConflict c, Dictionary<string, string> names)
    {
        // The current local name wins; when the row is gone, the name captured in the local
        // snapshot is used, then a fixed placeholder string.
        string name = names.TryGetValue(c.EntityType + " " + c.EntityPublicId, out string? found)
            ? found
            : CatalogConflictPresentation.ReadName(c.EntityType, c.LocalSnapshotJson) ?? "(bilinmeyen kayıt)";

        return new CatalogConflictSummary(
            c.Id,
            c.EntityType,
            c.EntityPublicId,
            c.LocalEntityId,
            name,
            c.DetectedAt,
            c.DetectedSource,
            ParseList(c.ConflictingFieldsJson),
            c.LocalRevision,
            c.RemoteRevision,
            c.State.ToString(),
            c.ResolvedAt,
            c.ResolutionType);
    }

    /// <summary>
    /// Parses a JSON string array such as ["name","price"]; blank input, a JSON null or invalid
    /// JSON all give an empty list.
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

    // Loose JSON reads: a missing, null or differently-typed scalar simply reads as "not there".
    private static long? ReadLong(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out JsonElement el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out long v)
            ? v
            : null;

    /// <summary>
    /// A fraction such as 2.5 or a value beyond the int range reads as null, just like a missing
    /// key.
    /// </summary>
    private static int? ReadInt(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out JsonElement el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out int v)
            ? v
            : null;

    /// <summary>
    /// Any number that fits a decimal is accepted; strings that look numeric are not.
    /// </summary>
    private static decimal? ReadDecimal(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out JsonElement el) && el.ValueKind == JsonValueKind.Number && el.TryGetDecimal(out decimal v)
            ? v
            : null;

    /// <summary>
    /// Only JSON strings count; a number such as 42 reads as null rather than "42".
    /// </summary>
    private static string? ReadString(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out JsonElement el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;

    /// <summary>
    /// Only true and false literals count; 1, 0 or "true" read as null.
    /// </summary>
    private static bool? ReadBool(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out JsonElement el) && el.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? el.GetBoolean()
            : null;

    /// <summary>
    /// Unlike ReadDecimal, these helpers take the element itself, because the caller has already
    /// decided the key's presence means overwrite.
    /// </summary>
    private static decimal? AsDecimal(JsonElement el) =>
        el.ValueKind == JsonValueKind.Number && el.TryGetDecimal(out decimal v) ? v : null;

    private static int? AsInt(JsonElement el) =>
        el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out int v) ? v : null;

    private static string? AsString(JsonElement el) =>
        el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    /// <summary>
    /// Parsed with the invariant culture and round-trip kind, so the parse does not depend on the
    /// machine's locale; any unparsable or non-string value gives null.
    /// </summary>
    private static DateTimeOffset? AsInstant(JsonElement el) =>
        el.ValueKind == JsonValueKind.String &&
            DateTimeOffset.TryParse(el.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset v)
                ? v
                : null;

    /// <summary>
    /// Example: [5, 1, 5, "x", 2.5] keeps 5, 1 and 5, then yields "1,5"; a non-array value or an
    /// array with no integers yields null.
    /// </summary>
    private static string? AsCsv(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var values = new List<long>();
        foreach (JsonElement item in el.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out long v))
            {
                values.Add(v);
            }
        }

        // Duplicates are removed and values sorted, so the same set always produces the same
        // string.
        return values.Count == 0 ? null : string.Join(',', values.Distinct().OrderBy(x => x));
    }
}
