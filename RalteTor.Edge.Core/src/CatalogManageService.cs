/*
 * Builds read-only management views of products, product categories, tables, promotions and
 * customer campaigns from the local database copy, each tagged with its synchronization status.
 * Every list or get method first loads its rows. It then calls LoadSyncStateAsync once with those
 * rows' public ids, which fetches the matching catalog mutations and open conflicts in two
 * queries. Those shared lists go to a Describe overload, or an inline projection for tables, which
 * narrows them to each row through OpsOf and ConflictOf. SyncStateOf reduces a row's mutations and
 * conflict to one status string, and rows with a negative Id are reported as local-only.
 */
using Microsoft.EntityFrameworkCore;

using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Yönetim ekranı katalog okuyucusu. Veritabanındaki kopyaya EF Core üzerinden
/// erişir ve her kaydın senkronizasyon durumunu ekler.
/// </summary>
public sealed class CatalogManageService
{
    /// <summary>
    /// The single injected context for every query. Each query is awaited before the next one
    /// starts, which EF Core requires because a DbContext does not support concurrent operations.
    /// </summary>
    EdgeDbContext _db;

    public CatalogManageService(EdgeDbContext db) => _db = db;

    public async Task<IReadOnlyList<ProductManageView>> ListProductsAsync(CancellationToken ct)
    {
        // Products and categories are loaded whole because ProductCatalogOrder.Sort orders them in
        // memory rather than in SQL.
        var all = await _db.Products.ToListAsync(ct);
        var categories = await _db.ProductCategories.ToListAsync(ct);
        var rows = ProductCatalogOrder.Sort(all, categories);
        // The full recipe table is read once and filtered per product inside Describe, instead of
        // running one query per product.
        var recipe = await _db.RecipeItems.ToListAsync(ct);
        var publicIds = await ProductPublicIdMapAsync(ct);
        // Sync state for all listed products comes from one pair of queries; rows with a null
        // PublicId are dropped inside LoadSyncStateAsync.
        var (mutations, conflicts) = await LoadSyncStateAsync("product", rows.Select(p => p.PublicId), ct);
        return rows.Select(row => Describe(row, recipe, publicIds, mutations, conflicts)).ToList();
    }

    public async Task<ProductManageView> GetProductAsync(long productId, CancellationToken ct)
    {
        // An unknown id throws KeyNotFoundException instead of returning null, so callers must
        // handle the exception.
        var row = await _db.Products.FirstOrDefaultAsync(p => p.Id == productId, ct)
            ?? throw new KeyNotFoundException("Ürün bulunamadı.");
        // Only this product's recipe lines are needed, but the public id map below still covers
        // every product because a component can be any product.
        var recipe = await _db.RecipeItems.Where(r => r.ProductId == productId).ToListAsync(ct);
        var publicIds = await ProductPublicIdMapAsync(ct);
        // If the product has no PublicId yet, LoadSyncStateAsync returns empty lists, and the view
        // reports "upToDate" with no conflict.
        var (mutations, conflicts) = await LoadSyncStateAsync("product", new[] { row.PublicId }, ct);
        return Describe(row, recipe, publicIds, mutations, conflicts);
    }

    public async Task<IReadOnlyList<ProductCategoryManageView>> ListCategoriesAsync(CancellationToken ct)
    {
        // Ordered in SQL; the Id tiebreak keeps the order stable when several categories share a
        // SortOrder.
        var rows = await _db.ProductCategories
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Id)
            .ToListAsync(ct);
        var (mutations, conflicts) = await LoadSyncStateAsync(
            "productCategory", rows.Select(c => c.PublicId), ct);
        return rows.Select(row => Describe(row, mutations, conflicts)).ToList();
    }

    public async Task<ProductCategoryManageView> GetCategoryAsync(long categoryId, CancellationToken ct)
    {
        var row = await _db.ProductCategories.FirstOrDefaultAsync(c => c.Id == categoryId, ct)
            ?? throw new KeyNotFoundException("Ürün grubu bulunamadı.");
        var (mutations, conflicts) = await LoadSyncStateAsync(
            "productCategory", new[] { row.PublicId }, ct);
        return Describe(row, mutations, conflicts);
    }

    /// <summary>
    /// Masa haritası için görünüm: motorun sakladığı alanlar + açık fiş var mı
    /// sorusu gösterilir.
    /// </summary>
    public async Task<IReadOnlyList<TableManageView>> ListTablesAsync(CancellationToken ct)
    {
        // Sorting happens in memory because the custom NaturalNameOrder comparer cannot be
        // translated into a database query.
        var all = await _db.Tables.ToListAsync(ct);
        var rows = all
            .OrderBy(t => t.CategorySort)
            .ThenBy(t => t.Name, NaturalNameOrder.Instance)
            .ToList();

        var (mutations, conflicts) = await LoadSyncStateAsync(
            "table", rows.Select(t => t.PublicId), ct);

        // A table has an open bill when any session in Active or Billing state references it; the
        // hash set makes the per-row lookup constant time.
        var openBills = (await _db.Sessions
            .Where(s => s.Status == SessionState.Active || s.Status == SessionState.Billing)
            .Select(s => s.TableId)
            .ToListAsync(ct)).ToHashSet();

        return rows.Select(row =>
        {
            var ops = OpsOf(row.PublicId, mutations);
            var openConflict = ConflictOf(row.PublicId, conflicts);
            // The error shown is the one on the Failed mutation with the highest Id. For example,
            // failed mutations 12 and 15 show the message of 15, and the value is null when no
            // mutation failed.
            var lastError = ops
                .OrderByDescending(m => m.Id)
                .FirstOrDefault(m => m.State == CatalogMutationState.Failed)?.LastErrorMessage;
            return new TableManageView(
                row.Id,
                row.PublicId,
                row.Revision,
                row.Name,
                row.CategoryId,
                row.CategoryName,
                row.OwnDefaultTariffId,
                row.Icon,
                row.Type,
                row.IsActive,
                LocalOnly: row.Id < 0,
                HasOpenBill: openBills.Contains(row.Id),
                SyncState: SyncStateOf(ops, openConflict),
                OpenConflictId: openConflict,
                LastError: lastError,
                TypeLabel: row.TypeLabel);
        }).ToList();
    }

    public async Task<IReadOnlyList<PromotionManageView>> ListPromotionsAsync(CancellationToken ct)
    {
        // Higher priority comes first, then name, then Id, so promotions with equal priority and
        // name still come out in a fixed order.
        var rows = await _db.Promotions
            .OrderByDescending(p => p.Priority)
            .ThenBy(p => p.Name)
            .ThenBy(p => p.Id)
            .ToListAsync(ct);
        var (mutations, conflicts) = await LoadSyncStateAsync(
            "promotion", rows.Select(p => p.PublicId), ct);
        return rows.Select(row => Describe(row, mutations, conflicts)).ToList();
    }

    public async Task<PromotionManageView> GetPromotionAsync(long promotionId, CancellationToken ct)
    {
        var row = await _db.Promotions.FirstOrDefaultAsync(p => p.Id == promotionId, ct)
            ?? throw new KeyNotFoundException("Promosyon bulunamadı.");
        var (mutations, conflicts) = await LoadSyncStateAsync(
            "promotion", new[] { row.PublicId }, ct);
        return Describe(row, mutations, conflicts);
    }

    public async Task<IReadOnlyList<CustomerCampaignManageView>> ListCustomerCampaignsAsync(CancellationToken ct)
    {
        // Name first, then Id as a tiebreak, so campaigns with the same name keep a stable order.
        var rows = await _db.CustomerCampaigns
            .OrderBy(c => c.Name)
            .ThenBy(c => c.Id)
            .ToListAsync(ct);
        var (mutations, conflicts) = await LoadSyncStateAsync(
            "customerCampaign", rows.Select(c => c.PublicId), ct);
        return rows.Select(row => Describe(row, mutations, conflicts)).ToList();
    }

    public async Task<CustomerCampaignManageView> GetCustomerCampaignAsync(long campaignId, CancellationToken ct)
    {
        var row = await _db.CustomerCampaigns.FirstOrDefaultAsync(c => c.Id == campaignId, ct)
            ?? throw new KeyNotFoundException("Kampanya bulunamadı.");
        var (mutations, conflicts) = await LoadSyncStateAsync(
            "customerCampaign", new[] { row.PublicId }, ct);
        return Describe(row, mutations, conflicts);
    }

    /// <summary>
    /// Ürün kimliğinden ortak (public) kimliğe eşleme; reçete satırları
    /// bileşen ürünü bu değerle gösterir.
    /// </summary>
    async Task<Dictionary<long, string>> ProductPublicIdMapAsync(CancellationToken ct)
    {
        // Only Id and PublicId are selected, which keeps the query narrow since just the mapping
        // is needed.
        var rows = await _db.Products
            .Select(p => new { p.Id, p.PublicId })
            .ToListAsync(ct);
        return rows.ToDictionary(p => p.Id, p => p.PublicId);
    }

    /// <summary>
    /// Mutations are returned in every state so that callers can detect Failed, InFlight and the
    /// others, while conflicts are limited to Open ones. Both lists are filtered by the entity type
    /// string, so ids of different kinds never mix.
    /// </summary>
    async Task<(List<CatalogMutation> Mutations, List<CatalogSyncConflict> Conflicts)>
        LoadSyncStateAsync(string entityType, IEnumerable<string?> publicIdSource, CancellationToken ct)
    {
        // Yeni yerel taslakların henüz bir ortak kimliği yok (null); bunlar
        // eşleştirmeye katılmaz.
        var publicIds = publicIdSource.Where(x => x != null).Select(x => x!).Distinct().ToList();
        // With no usable public ids, for example a category list made only of new local drafts,
        // both queries are skipped and empty lists are returned.
        if (publicIds.Count is 0)
        {
            return (new List<CatalogMutation>(), new List<CatalogSyncConflict>());
        }

        // publicIds.Contains is translated into an SQL IN clause over the distinct ids.
        var mutations = await _db.CatalogMutations
            .Where(m => m.EntityType == entityType && publicIds.Contains(m.EntityPublicId))
            .ToListAsync(ct);
        var conflicts = await _db.CatalogSyncConflicts
            .Where(c => c.EntityType == entityType
                && c.State == CatalogConflictState.Open
                && publicIds.Contains(c.EntityPublicId))
            .ToListAsync(ct);
        return (mutations, conflicts);
    }

    /// <summary>
    /// These are the states counted in PendingOps. Failed is not among them, and Rejected
    /// is counted here even though SyncStateOf does not check for it.
    /// </summary>
    static readonly CatalogMutationState[] PendingStates =
    {
        CatalogMutationState.Pending,
        CatalogMutationState.InFlight,
        CatalogMutationState.Rejected,
        CatalogMutationState.Conflict,
    };

    /// <summary>Ürün + reçete bileşenleri.</summary>
    static ProductManageView Describe(
        SnapshotProduct row,
        IReadOnlyCollection<SnapshotRecipeItem> allRecipe,
        IReadOnlyDictionary<long, string> publicIdByProductId,
        IReadOnlyCollection<CatalogMutation> allMutations,
        IReadOnlyCollection<CatalogSyncConflict> allConflicts)
    {
        // Narrows the shared mutation and conflict lists to this product; a null PublicId yields
        // no ops and no conflict.
        var ops = OpsOf(row.PublicId, allMutations);
        var openConflict = ConflictOf(row.PublicId, allConflicts);
        // Recipe lines are ordered by Id, and each component product id is turned into its public
        // id. A component missing from the map, or one whose PublicId is null, becomes an empty
        // string; for example, component 7 with no map entry gives "".
        var recipe = allRecipe
            .Where(r => r.ProductId == row.Id)
            .OrderBy(r => r.Id)
            .Select(r => new ProductRecipeLineDraft(
                (publicIdByProductId.TryGetValue(r.ComponentProductId, out var cid)
                    ? cid
                    : null) ?? string.Empty,
                r.Quantity))
            .ToList();
        // Several fields get defaults here: MinStock is truncated toward zero (2.9 gives 2, -1.5
        // gives -1), and a blank PrepStation becomes "none". PendingOps counts this product's
        // mutations whose state is in PendingStates.
        return new ProductManageView(
            row.Id,
            row.PublicId,
            row.Revision,
            row.Name,
            row.CategoryPublicId,
            row.CategoryId,
            row.Price,
            row.Cost,
            row.TaxRate,
            row.Barcode,
            row.Description,
            // Boş birim için varsayılan "adet".
            string.IsNullOrWhiteSpace(row.Unit) ? "adet" : row.Unit,
            row.IsIngredient,
            row.TracksStock,
            (int)decimal.Truncate(row.MinStock),
            row.IsActive,
            string.IsNullOrWhiteSpace(row.PrepStation) ? "none" : row.PrepStation,
            row.SortOrder,
            recipe,
            LocalOnly: row.Id < 0,
            SyncState: SyncStateOf(ops, openConflict),
            OpenConflictId: openConflict,
            PendingOps: ops.Count(m => PendingStates.Contains(m.State)));
    }

    static ProductCategoryManageView Describe(
        SnapshotProductCategory row,
        IReadOnlyCollection<CatalogMutation> allMutations,
        IReadOnlyCollection<CatalogSyncConflict> allConflicts)
    {
        // Same per-row narrowing as the product overload; categories carry no recipe and no extra
        // defaults.
        var ops = OpsOf(row.PublicId, allMutations);
        var openConflict = ConflictOf(row.PublicId, allConflicts);
        // PendingOps counts only the mutations whose state is in PendingStates, not every mutation
        // of the category.
        return new ProductCategoryManageView(
            row.Id,
            row.PublicId,
            row.Revision,
            row.Name,
            row.SortOrder,
            row.IsActive,
            LocalOnly: row.Id < 0,
            SyncState: SyncStateOf(ops, openConflict),
            OpenConflictId: openConflict,
            PendingOps: ops.Count(m => PendingStates.Contains(m.State)));
    }

    /// <summary>
    /// Editör modelini paylaşır: gün ve kategori listeleri
    /// <see cref="PromotionEditorService"/> üzerinden çözülür.
    /// </summary>
    static PromotionManageView Describe(
        SnapshotPromotion row,
        IReadOnlyCollection<CatalogMutation> allMutations,
        IReadOnlyCollection<CatalogSyncConflict> allConflicts)
    {
        var ops = OpsOf(row.PublicId, allMutations);
        var openConflict = ConflictOf(row.PublicId, allConflicts);
        // Days of week and applicable categories are read through the editor service's parsing.
        // Null results are replaced with empty arrays below, so the view never carries null lists.
        var state = PromotionEditorService.Describe(row);
        return new PromotionManageView(
            row.Id,
            row.PublicId,
            row.Revision,
            row.Name,
            // Boş tür için varsayılan "percentage".
            string.IsNullOrWhiteSpace(row.Type) ? "percentage" : row.Type,
            row.Value,
            row.MaxDiscount,
            row.MinBasket,
            row.StartsAt,
            row.EndsAt,
            state.DaysOfWeek ?? Array.Empty<int>(),
            row.StartTime,
            row.EndTime,
            state.ApplicableCategories ?? Array.Empty<long>(),
            row.OfflineAllowed,
            row.UsageLimit,
            row.UsagePerCustomer,
            row.FirstTimeOnly,
            row.Priority,
            row.IsActive,
            row.UsageCount,
            LocalOnly: row.Id < 0,
            SyncState: SyncStateOf(ops, openConflict),
            OpenConflictId: openConflict,
            PendingOps: ops.Count(m => PendingStates.Contains(m.State)));
    }

    /// <summary>
    /// Kampanya satırı; gün listesi <see cref="CustomerCampaignStateInput"/>
    /// üzerinden editör modeliyle aynı şekilde çözülür.
    /// </summary>
    static CustomerCampaignManageView Describe(
        SnapshotCustomerCampaign row,
        IReadOnlyCollection<CatalogMutation> allMutations,
        IReadOnlyCollection<CatalogSyncConflict> allConflicts)
    {
        var ops = OpsOf(row.PublicId, allMutations);
        var openConflict = ConflictOf(row.PublicId, allConflicts);
        // The day list comes from the campaign editor's parsing; a null result becomes an empty
        // array in the view.
        var state = CustomerCampaignEditorService.Describe(row);
        return new CustomerCampaignManageView(
            row.Id,
            row.PublicId,
            row.Revision,
            row.Name,
            // Boş tür için varsayılan "happy_hour".
            string.IsNullOrWhiteSpace(row.Type) ? "happy_hour" : row.Type,
            row.DiscountPercent,
            state.DaysOfWeek ?? Array.Empty<int>(),
            row.StartTime,
            row.EndTime,
            row.StartsOn,
            row.EndsOn,
            row.StacksWithVisitDiscount,
            row.IsActive,
            LocalOnly: row.Id < 0,
            SyncState: SyncStateOf(ops, openConflict),
            OpenConflictId: openConflict,
            PendingOps: ops.Count(m => PendingStates.Contains(m.State)));
    }

    /// <summary>
    /// A null publicId returns an empty list without scanning, so a draft never picks up mutations,
    /// not even ones whose EntityPublicId is null.
    /// </summary>
    static List<CatalogMutation> OpsOf(string? publicId, IReadOnlyCollection<CatalogMutation> all)
    {
        return publicId is null
            ? new List<CatalogMutation>()
            : all.Where(m => m.EntityPublicId == publicId).ToList();
    }

    /// <summary>
    /// Picks the conflict with the highest Id for the row; for example, open conflicts 4 and 9 give
    /// 9, and none gives null. Only Open conflicts reach here because of the filter in
    /// LoadSyncStateAsync.
    /// </summary>
    static long? ConflictOf(string? publicId, IReadOnlyCollection<CatalogSyncConflict> all)
    {
        return publicId is null
            ? null
            : all.Where(c => c.EntityPublicId == publicId)
                .OrderByDescending(c => c.Id).Select(c => (long?)c.Id).FirstOrDefault();
    }

    /// <summary>
    /// States are checked by precedence: conflict, then failed, then syncing, then pending,
    /// otherwise "upToDate". For example, a row with one Failed and one Pending mutation reports
    /// "failed".
    /// </summary>
    static string SyncStateOf(IReadOnlyCollection<CatalogMutation> ops, long? openConflictId)
    {
        // Either an open conflict record or any mutation in Conflict state is enough, so a
        // conflict shows even when the conflict list is empty.
        if (openConflictId is not null
            || ops.Any(m => m.State == CatalogMutationState.Conflict))
        {
            return "conflict";
        }
        if (ops.Any(m => m.State == CatalogMutationState.Failed))
        {
            return "failed";
        }
        if (ops.Any(m => m.State == CatalogMutationState.InFlight))
        {
            return "syncing";
        }
        if (ops.Any(m => m.State == CatalogMutationState.Pending))
        {
            return "pending";
        }
        return "upToDate";
    }
}
