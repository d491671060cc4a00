/*
 * Keeps per-product stock balances in the local database and records every change as a stock
 * movement plus an outbox event. Instance methods serve manual work: listing stock, querying
 * movements, setting an absolute quantity and booking an entry. The last two take a mutation id,
 * and a repeated request is answered from the stored movement. Static methods run during order
 * handling: they expand each order item through its recipe, move stock for the resulting products
 * and leave saving to the caller. Every change goes through Move, which derives StockAfter from
 * before plus delta and enqueues a "stock.moved" event.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

/// <summary>
/// Local stock management. Bakiyeler offline yaşar; her hareket outbox'a yazılır ve sonraki
/// sync push'u onu yayımlar.
/// </summary>
public sealed class StockService
{
    private readonly EdgeDbContext _db;
    /// <summary>
    /// Optional station context; it is passed on to each movement's outbox event and may be null.
    /// </summary>
    private readonly StationContext? _actor;
    public StockService(EdgeDbContext db, StationContext? actor = null) { _db = db; _actor = actor; }

    /// <summary>
    /// Unfiltered listing: no category, no low-stock filter and no search term.
    /// </summary>
    public Task<IReadOnlyList<StockView>> ListAsync(CancellationToken ct) => ListAsync(null, false, null, ct);

    public async Task<IReadOnlyList<StockView>> ListAsync(
        long? categoryId,
        bool lowOnly,
        string? q,
        CancellationToken ct)
    {
        // Only active products are loaded, and every filter below runs in memory on this list.
        var products = await _db.Products.Where(product => product.IsActive).ToListAsync(ct);
        // Map from category id to name, used both by the search term and to fill each view's
        // category name.
        var categories = await _db.ProductCategories.ToDictionaryAsync(category => category.Id, category => category.Name, ct);
        IEnumerable<SnapshotProduct> query = products.AsEnumerable();
        if (categoryId is { } selectedCategoryId)
            query = query.Where(product => product.CategoryId == selectedCategoryId);
        if (lowOnly)
            query = query.Where(IsLow);
        if (!string.IsNullOrWhiteSpace(q))
        {
            // Search is a case-insensitive substring match: "  Tea " becomes "tea" and can match
            // the name, barcode, prep station or category name.
            var term = q.Trim().ToLowerInvariant();
            query = query.Where(product =>
                product.Name.ToLowerInvariant().Contains(term) ||
                (product.Barcode?.ToLowerInvariant().Contains(term) ?? false) ||
                (product.PrepStation?.ToLowerInvariant().Contains(term) ?? false) ||
                (product.CategoryId is { } categoryId &&
                    categories.TryGetValue(categoryId, out var categoryName) &&
                    categoryName.ToLowerInvariant().Contains(term)));
        }

        // Sorted by name ignoring case under the current culture, then mapped to views.
        return query
            .OrderBy(product => product.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(product => View(product, categories))
            .ToList();
    }

    public async Task<IReadOnlyList<StockMovementView>> MovementsAsync(
        long? productId,
        string? type,
        DateTimeOffset? from,
        DateTimeOffset? to,
        int limit,
        CancellationToken ct)
    {
        // The whole movement table and the names of all products, active or not, are read
        // untracked. Filters, sorting and the limit then run in memory.
        var rows = await _db.StockMovements.AsNoTracking().ToListAsync(ct);
        // A movement whose product is missing from this map is shown with the "Ürün #id" fallback
        // name.
        var products = await _db.Products.AsNoTracking().ToDictionaryAsync(product => product.Id, product => product.Name, ct);
        IEnumerable<LocalStockMovement> query = rows;

        if (productId is { } selectedProductId)
            query = query.Where(movement => movement.ProductId == selectedProductId);
        // Type matches ignoring case after trimming, so " Sale " matches "sale".
        if (!string.IsNullOrWhiteSpace(type))
        {
            var selectedType = type.Trim();
            query = query.Where(movement => string.Equals(movement.Type, selectedType, StringComparison.OrdinalIgnoreCase));
        }
        // Both date bounds are inclusive.
        if (from is { } fromAt)
            query = query.Where(movement => movement.CreatedAt >= fromAt);
        if (to is { } toAt)
            query = query.Where(movement => movement.CreatedAt <= toAt);

        // Newest first, with Id breaking ties between equal timestamps. The limit is clamped to
        // 1..200, so 0 yields one row and 500 yields 200.
        return query
            .OrderByDescending(movement => movement.CreatedAt)
            .ThenByDescending(movement => movement.Id)
            .Take(Math.Clamp(limit, 1, 200))
            .Select(movement => new StockMovementView(
                movement.Id,
                movement.ProductId,
                products.GetValueOrDefault(movement.ProductId, $"Ürün #{movement.ProductId}"),
                movement.Delta,
                movement.StockBefore,
                movement.StockAfter,
                movement.UnitCost,
                movement.Reason,
                movement.Type,
                movement.CreatedAt))
            .ToList();
    }

    /// <summary>
    /// Low means tracked and at or under the minimum: Stock 5 with MinStock 5 is low, and untracked
    /// products never are.
    /// </summary>
    private static bool IsLow(SnapshotProduct p) => p.TracksStock && p.Stock <= p.MinStock;

    /// <summary>
    /// Without a category map, as in AdjustAsync and EntryAsync, the category name is null even
    /// when CategoryId is set.
    /// </summary>
    private static StockView View(SnapshotProduct product, IReadOnlyDictionary<long, string>? categories = null) =>
        new(product.Id, product.Name, product.Stock, product.TracksStock, IsLow(product),
            product.CategoryId, product.CategoryId is { } id && categories?.TryGetValue(id, out var name) == true ? name : null,
            product.Price, product.Barcode, product.MinStock, product.PrepStation);

    /// <summary>Set a new stock quantity (>=0). Movement has a signed delta. A repeated mutationId
    /// returns the current state when it matches the earlier adjustment.</summary>
    public async Task<StockView> AdjustAsync(long productId, decimal newQuantity, string reason, CancellationToken ct, string? mutationId = null)
    {
        // Zero is allowed. Only a negative target is rejected, and that happens before the
        // mutation id is used.
        if (newQuantity < 0) throw new InvalidOperationException("Stok negatif olamaz.");
        var localUuid = MutationId.Normalize(mutationId);
        // The lease is held until the method returns, covering both the lookup for an earlier
        // movement and the new write.
        using var mutationLease = await MutationId.AcquireAsync("stock-movement", localUuid, ct);

        var p = await _db.Products.FindAsync([productId], ct) ?? throw new KeyNotFoundException($"product {productId} not found");
        // A movement already stored under this id marks the request as a repeat.
        var existing = await _db.StockMovements.FirstOrDefaultAsync(movement => movement.LocalUuid == localUuid, ct);
        if (existing is not null)
        {
            // A repeat must describe the same adjustment. A match returns the current stock
            // without writing; any difference throws.
            if (existing.ProductId != productId || existing.Type != "adjustment" ||
                existing.Reason != reason || existing.StockAfter != newQuantity)
                throw new InvalidOperationException("mutationId farklı bir stok düzeltmesi için daha önce kullanılmış.");

            return View(p);
        }

        // Example: stock 12 and newQuantity 8 give delta -4, recorded with before 12 and after 8.
        var delta = newQuantity - p.Stock;
        // When stock already equals the target, no movement is stored. A later repeat with the
        // same id therefore takes this path again instead of the replay check.
        if (delta != 0)
        {
            var before = p.Stock;
            p.Stock = newQuantity;
            Move(_db, productId, before, delta, reason, "adjustment", null, localUuid, _actor);
            // The product change and its movement are saved in one call.
            await _db.SaveChangesAsync(ct);
        }
        return View(p);
    }

    /// <summary>Record a stock entry as a positive delta. quantity > 0 olmalı.</summary>
    public async Task<StockView> EntryAsync(
        long productId,
        decimal quantity,
        decimal? unitCost,
        CancellationToken ct,
        string? mutationId = null)
    {
        // Zero and negative quantities are rejected; an entry only adds stock.
        if (quantity <= 0) throw new InvalidOperationException("Giriş miktarı pozitif olmalı.");
        var localUuid = MutationId.Normalize(mutationId);
        using var mutationLease = await MutationId.AcquireAsync("stock-movement", localUuid, ct);

        var p = await _db.Products.FindAsync([productId], ct) ?? throw new KeyNotFoundException($"product {productId} not found");
        var existing = await _db.StockMovements.FirstOrDefaultAsync(movement => movement.LocalUuid == localUuid, ct);
        if (existing is not null)
        {
            // Replay compares product, type, quantity and unit cost. The reason is always "entry",
            // so it is not compared.
            if (existing.ProductId != productId || existing.Type != "entry" ||
                existing.Delta != quantity || existing.UnitCost != unitCost)
                throw new InvalidOperationException("mutationId farklı bir stok girişi için daha önce kullanılmış.");

            return View(p);
        }

        var before = p.Stock;
        // Example: stock 3 plus quantity 10 gives 13, and the movement stores before 3 and after
        // 13.
        p.Stock += quantity;
        Move(_db, productId, before, quantity, "entry", "entry", unitCost, localUuid, _actor);
        await _db.SaveChangesAsync(ct);
        return View(p);
    }

    /// <summary>
    /// Sipariş kalemi açıldığında stoktan düşür. Recipe-tabanlı bileşenler varsa onlara dağıt;
    /// yoksa doğrudan ürünün kendi stoğundan düş.
    /// </summary>
    public static async Task DeductForOrderItemsAsync(
        EdgeDbContext db,
        IEnumerable<LocalOrderItem> items,
        CancellationToken ct,
        StationContext? actor = null)
    {
        // “Stok Girişsiz Satışa İzin Ver” açıksa stok eksiye inebilir. Meta yoksa default strict.
        var allowNegative = await AllowsNegativeAsync(db, ct);
        // Nothing here calls SaveChangesAsync; changed products and new movements stay tracked on
        // db for the caller to save. If a shortage throws partway, earlier items are already
        // changed on the tracked entities.
        foreach (var item in items)
        {
            // Items without a product id move no stock.
            if (item.ProductId is not { } productId) continue;
            foreach (var (targetId, quantity) in await ResolveDeductionsAsync(db, productId, item.Quantity, ct))
            {
                // FindAsync returns the already tracked entity, so two items for the same product
                // see each other's deduction.
                var p = await db.Products.FindAsync([targetId], ct);
                // Unknown products and products that don't track stock are skipped, recipe
                // components included.
                if (p is null || !p.TracksStock) continue;
                // In strict mode the check runs per target: stock 2 against a need of 3 throws,
                // while stock 3 passes and drops to 0.
                if (!allowNegative && p.Stock < quantity)
                    throw new InvalidOperationException(RalteTor.Edge.Shared.StockAvailability.ShortageMessage(p.Name, p.Stock, quantity));
                var before = p.Stock;
                p.Stock -= quantity;
                // No mutation id is passed, so Move creates a fresh id for each movement.
                Move(db, targetId, before, -quantity, "sale", "sale", null, actor: actor);
            }
        }
    }

    /// <summary>Meta'da policy.allowNegativeStock "true" ise negatif stoğa izin verilir.</summary>
    public static async Task<bool> AllowsNegativeAsync(EdgeDbContext db, CancellationToken ct)
    {
        var m = await db.Meta.FindAsync(["policy.allowNegativeStock"], ct);
        // Only the exact string "true" enables it. A missing row or any other value keeps strict
        // mode.
        return m?.Value == "true";
    }

    public static async Task<IReadOnlySet<long>> SoldOutProductIdsAsync(EdgeDbContext db, CancellationToken ct)
    {
        // When negative stock is allowed, no product counts as sold out.
        if (await AllowsNegativeAsync(db, ct)) return new HashSet<long>();

        // The ids of products that have a recipe are collected once, so each tracked product can
        // be checked with a set lookup.
        var recipeProductIds = (await db.RecipeItems.Select(r => r.ProductId).Distinct().ToListAsync(ct)).ToHashSet();
        // Ürün+stok yalnız kolon düzeyinde çekilir, değerlendirme bellekte yapılır.
        var trackingStock = await db.Products.Where(p => p.TracksStock)
            .Select(p => new { p.Id, p.Stock }).ToListAsync(ct);
        // Each tracked product is judged by the shared availability rule, using its stock and
        // whether it has a recipe.
        return trackingStock
            .Where(p => RalteTor.Edge.Shared.StockAvailability.IsSoldOut(
                true, p.Stock, recipeProductIds.Contains(p.Id), false))
            .Select(p => p.Id)
            .ToHashSet();
    }

    /// <summary>İptal/void: düşülen stoğu geri ver (signed delta).</summary>
    public static async Task ReturnForOrderItemsAsync(
        EdgeDbContext db,
        IEnumerable<LocalOrderItem> items,
        CancellationToken ct,
        StationContext? actor = null)
    {
        // Mirrors the deduction. The recipe is expanded again at return time, and the resulting
        // amounts are added back with a positive delta. There is no stock policy check, and saving
        // is again left to the caller.
        foreach (var item in items)
        {
            if (item.ProductId is not { } productId) continue;
            foreach (var (targetId, quantity) in await ResolveDeductionsAsync(db, productId, item.Quantity, ct))
            {
                var p = await db.Products.FindAsync([targetId], ct);
                if (p is null || !p.TracksStock) continue;
                var before = p.Stock;
                p.Stock += quantity;
                Move(db, targetId, before, quantity, "return", "return", null, actor: actor);
            }
        }
    }

    /// <summary>
    /// Turns one sold product into the stock targets it consumes.
    /// </summary>
    private static async Task<IReadOnlyList<(long ProductId, decimal Quantity)>> ResolveDeductionsAsync(
        EdgeDbContext db, long productId, decimal soldQuantity, CancellationToken ct)
    {
        var recipe = await db.RecipeItems.Where(r => r.ProductId == productId).ToListAsync(ct);
        // Example: a recipe with component A at 0.2 and component B at 1, sold 3 times, gives (A,
        // 0.6) and (B, 3). With no recipe rows, the product itself loses 3.
        return recipe.Count != 0
            ? recipe.Select(r => (r.ComponentProductId, r.Quantity * soldQuantity)).ToList()
            : [(productId, soldQuantity)];
    }

    private static void Move(
        EdgeDbContext db,
        long productId,
        decimal before,
        decimal delta,
        string reason,
        string type,
        decimal? unitCost,
        string? localUuid = null,
        StationContext? actor = null)
    {
        // The movement and its event share one LocalUuid. When none is given, a new GUID is used
        // in its 32-digit form without hyphens.
        var m = new LocalStockMovement
        {
            LocalUuid = localUuid ?? Guid.NewGuid().ToString("N"),
            ProductId = productId,
            Delta = delta,
            Reason = reason,
            Type = type,
            StockBefore = before,
            StockAfter = before + delta,
            UnitCost = unitCost,
            CreatedAt = DateTimeOffset.UtcNow,
        };
        // The movement is only added to the context here; the row is written when the caller
        // saves.
        db.StockMovements.Add(m);
        // Stock mutations share the business-event outbox the agent drains.
        OutboxWriter.Enqueue(db, m.LocalUuid, "stock.moved", new
        {
            productId,
            delta,
            reason,
            type,
            stockBefore = before,
            stockAfter = before + delta,
            unitCost,
        }, actor);
    }
}
