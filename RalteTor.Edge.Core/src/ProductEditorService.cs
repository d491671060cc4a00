/*
 * Keeps a local product catalog editable offline: each public method validates input, changes
 * tracked product or recipe rows, and queues a pending catalog mutation describing the change,
 * then persists both with a single SaveChangesAsync so the edit and its mutation are stored
 * together or not at all. Drafts pass through Validate first, which trims and defaults fields,
 * then category lookup and uniqueness checks, and only then Apply copies them onto the row. New
 * rows get negative ids counted down from the lowest existing id. Recipe replacement resolves
 * component public ids to row ids and refuses any chain that loops back to the product.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Edits the local product/category/recipe snapshot and records each change as a pending
/// <see cref="CatalogMutation"/>, saved together with the edit in one SaveChangesAsync call.
///
/// Local (negative, synthetic) ids are assigned here for rows created on this Edge; the mutation
/// carries the synthetic id, and only ids greater than zero are recorded as remote ids.
/// </summary>
public sealed class ProductEditorService
{
    /// <summary>
    /// Every helper only stages changes on this context; nothing is written until the calling
    /// public method reaches its SaveChangesAsync.
    /// </summary>
    private readonly EdgeDbContext _db;

    /// <summary>
    /// Matched with the default string equality, which is ordinal and case-sensitive, so "Kg" is
    /// refused while "kg" passes.
    /// </summary>
    static readonly string[] ValidUnits = ["adet", "gram", "kg", "ml", "litre", "paket"];
    static readonly string[] ValidPrepStations = ["none", "kitchen", "bar"];

    /// <summary>
    /// Mutation payloads are serialized once with these options and that exact string is hashed, so
    /// keys come out camelCase and null members are dropped; a draft with no barcode produces JSON
    /// with no barcode key at all.
    /// </summary>
    internal static readonly JsonSerializerOptions PayloadJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public ProductEditorService(EdgeDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Checks run before any id is taken or row added, so a validation failure leaves the context
    /// untouched. The new row starts at revision 0 and zero stock, and its Create mutation has no
    /// base revision.
    /// </summary>
    public async Task<SnapshotProduct> CreateAsync(ProductDraft draft, CancellationToken ct)
    {
        var clean = Validate(draft);
        var category = await RequireCategoryAsync(clean.CategoryPublicId, ct);
        await GuardUniquenessAsync(clean, exceptId: null, ct);

        // The id is negative, so NewMutation records no remote id for it.
        var row = new SnapshotProduct
        {
            Id = await NextLocalProductIdAsync(ct),
            PublicId = NewPublicId(),
            Revision = 0,
            Stock = 0,
            SyncedAt = DateTimeOffset.UtcNow
        };
        Apply(row, clean, category);
        _db.Products.Add(row);
        Enqueue(row, CatalogMutationType.Create, baseRevision: null, payload: FullBody(clean));

        await _db.SaveChangesAsync(ct);
        return row;
    }

    /// <summary>
    /// Apply never touches Revision, so the revision passed to the mutation is the one loaded from
    /// the database, not a bumped value.
    /// </summary>
    public async Task UpdateAsync(long productId, ProductDraft draft, CancellationToken ct)
    {
        var clean = Validate(draft);
        var row = await LoadAsync(productId, ct);
        var category = await RequireCategoryAsync(clean.CategoryPublicId, ct);
        await GuardUniquenessAsync(clean, exceptId: row.Id, ct);

        Apply(row, clean, category);
        // The base revision travels with the edit.
        Enqueue(row, CatalogMutationType.Update, baseRevision: row.Revision, payload: FullBody(clean));

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// No draft validation or uniqueness check happens here; only the active flag changes, and the
    /// payload serializes as {"isActive":true} or {"isActive":false}.
    /// </summary>
    public async Task SetActiveAsync(long productId, bool isActive, CancellationToken ct)
    {
        var row = await LoadAsync(productId, ct);
        row.IsActive = isActive;
        Enqueue(row,
            isActive ? CatalogMutationType.Activate : CatalogMutationType.Deactivate,
            baseRevision: row.Revision,
            payload: new { isActive });
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Replaces the whole recipe of a product; a null or empty list clears it and still queues a
    /// ReplaceRecipe mutation.
    /// </summary>
    public async Task SetRecipeAsync(
        long productId,
        IReadOnlyList<ProductRecipeLineDraft> lines,
        CancellationToken ct)
    {
        var row = await LoadAsync(productId, ct);
        // Resolution throws before anything is removed, so an invalid recipe leaves the stored
        // lines intact.
        var drafts = await ResolveRecipeAsync(row, lines ?? [], ct);

        var existing = await _db.RecipeItems.Where(x => x.ProductId == productId).ToListAsync(ct);
        _db.RecipeItems.RemoveRange(existing);

        // MinAsync queries the database, where the lines removed above still exist until save, so
        // the new ids also stay below them. Example: lowest recipe id -7 gives -8, -9, -10 for
        // three lines.
        var localId = await NextLocalRecipeIdAsync(ct);
        var now = DateTimeOffset.UtcNow;
        foreach (var (componentProductId, quantity) in drafts)
        {
            _db.RecipeItems.Add(new SnapshotRecipeItem
            {
                Id = localId--,
                ProductId = productId,
                ComponentProductId = componentProductId,
                Quantity = quantity,
                SyncedAt = now
            });
        }

        // The payload carries component public ids and the quantities as given, not local row ids;
        // the trim cannot hit null here because resolution already refused blank components.
        Enqueue(row, CatalogMutationType.ReplaceRecipe, baseRevision: row.Revision,
            payload: new { lines = (lines ?? []).Select(x => new { componentPublicId = x.ComponentPublicId.Trim(), quantity = x.Quantity }).ToList() });

        await _db.SaveChangesAsync(ct);
    }

    // =========================================================================================
    // Helpers
    // =========================================================================================

    public static string ComputePayloadHash(string payloadJson) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payloadJson))).ToLowerInvariant();

    /// <summary>
    /// Lowercase hyphenated GUID text, 36 characters.
    /// </summary>
    internal static string NewPublicId() => Guid.NewGuid().ToString("D").ToLowerInvariant();

    internal static CatalogMutation NewMutation(
        string entityType,
        string entityPublicId,
        long localId,
        CatalogMutationType type,
        int? baseRevision,
        object payload)
    {
        // The same string is stored and hashed, so the stored hash always matches the stored
        // payload.
        var json = JsonSerializer.Serialize(payload, PayloadJson);
        // The idempotency key is derived from the operation id, so the two always belong to the same
        // mutation.
        var operationId = Guid.NewGuid().ToString("N");
        // One timestamp is shared by creation, update and next attempt, so the mutation is due
        // immediately.
        var now = DateTimeOffset.UtcNow;

        return new CatalogMutation
        {
            OperationId = operationId,
            IdempotencyKey = "catalog:" + operationId,
            EntityType = entityType,
            EntityPublicId = entityPublicId,
            LocalEntityId = localId,
            RemoteEntityId = localId > 0 ? localId : null,
            OperationType = type,
            BaseRevision = baseRevision,
            PayloadJson = json,
            PayloadHash = ComputePayloadHash(json),
            State = CatalogMutationState.Pending,
            CreatedAt = now,
            UpdatedAt = now,
            NextAttemptAt = now
        };
    }

    /// <summary>
    /// Builds a draft from an existing row, defaulting an empty unit and prep station.
    /// </summary>
    public static ProductDraft DraftFrom(SnapshotProduct row) => new(
        Name: row.Name,
        CategoryPublicId: row.CategoryPublicId,
        Price: row.Price,
        Cost: row.Cost,
        TaxRate: row.TaxRate,
        Barcode: row.Barcode,
        Description: row.Description,
        Unit: string.IsNullOrWhiteSpace(row.Unit) ? "adet" : row.Unit,
        IsIngredient: row.IsIngredient,
        TracksStock: row.TracksStock,
        MinStock: (int)decimal.Truncate(row.MinStock),
        IsActive: row.IsActive,
        PrepStation: string.IsNullOrWhiteSpace(row.PrepStation) ? "none" : row.PrepStation,
        SortOrder: row.SortOrder
    );

    /// <summary>
    /// Every mutation queued by this class is tagged with the entity type "product" and keyed by
    /// the row's public id and local id.
    /// </summary>
    private void Enqueue(SnapshotProduct row, CatalogMutationType type, int? baseRevision, object payload)
    {
        _db.CatalogMutations.Add(NewMutation("product", row.PublicId, row.Id, type, baseRevision, payload));
    }

    /// <summary>
    /// FindAsync returns an already tracked instance when there is one, otherwise it queries by
    /// key; a missing product throws.
    /// </summary>
    private async Task<SnapshotProduct> LoadAsync(long productId, CancellationToken ct)
    {
        var row = await _db.Products.FindAsync([productId], ct)
                  ?? throw new CatalogValidationException("Ürün bulunamadı.");

        // A row without a publicId gets a stable one the moment it is edited. This saves nothing
        // itself: the caller's SaveChangesAsync persists it.
        if (row.PublicId is null)
        {
            row.PublicId = NewPublicId();
        }

        return row;
    }

    /// <summary>
    /// Callers pass the public id after Validate has trimmed it, so a blank value arrives as null
    /// and is refused here; otherwise the match is exact.
    /// </summary>
    private async Task<SnapshotProductCategory> RequireCategoryAsync(string? categoryPublicId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(categoryPublicId))
        {
            throw new CatalogValidationException("Ürün grubu zorunlu.");
        }

        var category = await _db.ProductCategories
            .FirstOrDefaultAsync(c => c.PublicId == categoryPublicId, ct);

        return category ?? throw new CatalogValidationException("Seçilen ürün grubu bulunamadı.");
    }

    /// <summary>
    /// A duplicate name or barcode is refused at save time rather than queued.
    /// </summary>
    private async Task GuardUniquenessAsync(ProductDraft draft, long? exceptId, CancellationToken ct)
    {
        // Id, name and barcode of every product are loaded and compared in memory, so trimming and
        // culture-insensitive comparison apply to stored names too.
        var others = await _db.Products
            .Select(p => new { p.Id, p.Name, p.Barcode })
            .ToListAsync(ct);

        // On create exceptId is null, and a long never equals null, so every row is compared.
        // Example: a stored " Çay " clashes with a draft "çay".
        var nameTaken = others.Any(p =>
            p.Id != exceptId
            && string.Equals(p.Name.Trim(), draft.Name, StringComparison.InvariantCultureIgnoreCase));
        if (nameTaken)
        {
            throw new CatalogValidationException("Bu isimde bir ürün zaten var.");
        }

        // A product without a barcode skips the check, so any number of products may have none; a
        // given barcode must match exactly, case included.
        if (draft.Barcode is not null)
        {
            var barcodeTaken = others.Any(p =>
                p.Id != exceptId
                && string.Equals(p.Barcode, draft.Barcode, StringComparison.Ordinal));
            if (barcodeTaken)
            {
                throw new CatalogValidationException("Bu barkod başka bir üründe kullanılıyor.");
            }
        }
    }

    /// <summary>
    /// The recipe a draft would give the row, checked for a missing, repeated or self-referencing
    /// component, a quantity below 0.001, and a chain that leads back to the product.
    /// </summary>
    private async Task<List<(long ComponentProductId, decimal Quantity)>> ResolveRecipeAsync(
        SnapshotProduct row,
        IReadOnlyList<ProductRecipeLineDraft> lines,
        CancellationToken ct)
    {
        var resolved = new List<(long ComponentProductId, decimal Quantity)>();
        // Repeats are detected case-insensitively, so "ab12" and "AB12" in one recipe count as the
        // same component.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var line in lines)
        {
            // Components are referenced by publicId.
            var componentPublicId = line.ComponentPublicId?.Trim();
            if (string.IsNullOrEmpty(componentPublicId))
            {
                throw new CatalogValidationException("Reçete bileşeni seçilmedi.");
            }
            if (!seen.Add(componentPublicId))
            {
                throw new CatalogValidationException("Aynı bileşen reçetede iki kez yer alamaz.");
            }
            // The lower bound is inclusive: 0.001 passes, 0.0005 is refused.
            if (line.Quantity < 0.001m)
            {
                throw new CatalogValidationException("Reçete miktarı en az 0,001 olmalı.");
            }

            // One query per line; an unknown public id throws before later lines are checked.
            var component = await _db.Products.FirstOrDefaultAsync(p => p.PublicId == componentPublicId, ct)
                            ?? throw new CatalogValidationException("Reçete bileşeni bulunamadı.");
            if (component.Id == row.Id)
            {
                throw new CatalogValidationException("Bir ürün kendi reçetesinin bileşeni olamaz.");
            }
            resolved.Add((component.Id, line.Quantity));
        }

        // The loop check runs once, after all lines resolve, with the full new component list.
        if (await ReachesProductAsync(row.Id, resolved.Select(x => x.ComponentProductId).ToList(), ct))
        {
            throw new CatalogValidationException("Bu reçete kendine dönen bir zincir oluşturuyor.");
        }

        return resolved;
    }

    /// <summary>
    /// The stored recipe graph with this product's lines replaced by the new component ids, searched
    /// depth-first from those ids. A chain deeper than 10 levels counts as reaching the product.
    /// </summary>
    private async Task<bool> ReachesProductAsync(long productId, IReadOnlyList<long> componentIds, CancellationToken ct)
    {
        // All stored recipe edges are read into memory to build an adjacency list from product to
        // component.
        var recipes = await _db.RecipeItems.Select(r => new { r.ProductId, r.ComponentProductId })
            .ToListAsync(ct);

        var graph = new Dictionary<long, List<long>>();
        foreach (var item in recipes)
        {
            if (!graph.TryGetValue(item.ProductId, out var list))
            {
                graph[item.ProductId] = list = [];
            }
            list.Add(item.ComponentProductId);
        }
        // This product's stored edges are overwritten with the proposed ones, so the lines being
        // replaced cannot cause a false loop.
        graph[productId] = [.. componentIds];

        // Direct components start at depth 1. Example: product -5 gets component B, stored B→C and
        // C→-5; popping B pushes C at 2, popping C pushes -5 at 3, which equals the product and
        // returns true.
        var stack = new Stack<(long Id, int Depth)>(componentIds.Select(id => (id, 1)));
        var visited = new HashSet<long>();
        while (stack.Count > 0)
        {
            var (id, depth) = stack.Pop();
            // The depth test comes before the visited test, so a chain of eleven nested components
            // is refused even without a loop.
            if (id == productId || depth > 10)
            {
                return true;
            }
            // A node already expanded is not expanded again, which keeps shared sub-recipes from
            // being walked twice.
            if (!visited.Add(id))
            {
                continue;
            }
            foreach (var next in graph.TryGetValue(id, out var edges) ? edges : [])
            {
                stack.Push((next, depth + 1));
            }
        }
        return false;
    }

    /// <summary>
    /// Always below both zero and the lowest id. Examples: ids {12, -3, 7} give -4; only positive
    /// ids {5, 9} give -1; an empty table gives null, treated as 0, so -1.
    /// </summary>
    private async Task<long> NextLocalProductIdAsync(CancellationToken ct)
    {
        var lowest = await _db.Products.MinAsync(p => (long?)p.Id, ct) ?? 0;
        return Math.Min(lowest, 0) - 1;
    }

    private async Task<long> NextLocalRecipeIdAsync(CancellationToken ct)
    {
        var lowest = await _db.RecipeItems.MinAsync(r => (long?)r.Id, ct) ?? 0;
        return Math.Min(lowest, 0) - 1;
    }

    /// <summary>
    /// Stock is never written here.
    /// </summary>
    private static void Apply(SnapshotProduct row, ProductDraft d, SnapshotProductCategory category)
    {
        // Id, PublicId, Revision and SyncedAt are left as they are; only draft fields and the
        // category link change.
        row.Name = d.Name;
        // Both the category's local id and its public id come from the row RequireCategoryAsync
        // found, so they always agree.
        row.CategoryId = category.Id;
        row.CategoryPublicId = category.PublicId;
        row.Price = d.Price;
        row.Cost = d.Cost;
        row.TaxRate = d.TaxRate;
        row.Barcode = d.Barcode;
        row.Description = d.Description;
        row.Unit = d.Unit;
        row.IsIngredient = d.IsIngredient;
        row.TracksStock = d.TracksStock;
        row.MinStock = d.MinStock;
        row.IsActive = d.IsActive;
        row.PrepStation = d.PrepStation;
        row.SortOrder = d.SortOrder;
    }

    /// <summary>
    /// Built from the cleaned draft, so names and barcodes are trimmed and unit and prep station
    /// already defaulted; the category appears only as its public id.
    /// </summary>
    private static object FullBody(ProductDraft d) => new
    {
        d.Name,
        d.CategoryPublicId,
        d.Price,
        d.Cost,
        d.TaxRate,
        d.Barcode,
        d.Description,
        d.Unit,
        d.IsIngredient,
        d.TracksStock,
        d.MinStock,
        d.IsActive,
        d.PrepStation,
        d.SortOrder
    };

    /// <summary>
    /// Checks run in order and the first failure throws; on success a copy is returned with trimmed
    /// text and defaults filled in, the input record left unchanged.
    /// </summary>
    private static ProductDraft Validate(ProductDraft draft)
    {
        var name = (draft.Name ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            throw new CatalogValidationException("Ürün adı gerekli.");
        }
        // Length is counted after trimming: 255 characters pass, 256 are refused.
        if (name.Length > 255)
        {
            throw new CatalogValidationException("Ürün adı en fazla 255 karakter olabilir.");
        }
        if (draft.Price < 0)
        {
            throw new CatalogValidationException("Fiyat negatif olamaz.");
        }
        if (draft.Cost is < 0)
        {
            throw new CatalogValidationException("Maliyet negatif olamaz.");
        }
        // Both ends are inclusive: 0 and 100 pass, 100.01 is refused.
        if (draft.TaxRate is < 0 or > 100)
        {
            throw new CatalogValidationException("KDV oranı 0-100 aralığında olmalı.");
        }

        var barcode = Trimmed(draft.Barcode);
        if (barcode is { Length: > 100 })
        {
            throw new CatalogValidationException("Barkod en fazla 100 karakter olabilir.");
        }

        var description = Trimmed(draft.Description);
        if (description is { Length: > 1000 })
        {
            throw new CatalogValidationException("Açıklama en fazla 1000 karakter olabilir.");
        }

        // A missing or whitespace-only unit becomes "adet" before the list check, so only an
        // explicit unknown value is refused.
        var unit = Trimmed(draft.Unit) ?? "adet";
        if (!ValidUnits.Contains(unit))
        {
            throw new CatalogValidationException("Birim 'adet', 'gram', 'kg', 'ml', 'litre' veya 'paket' olmalı.");
        }

        var prepStation = Trimmed(draft.PrepStation) ?? "none";
        if (!ValidPrepStations.Contains(prepStation))
        {
            throw new CatalogValidationException("Hazırlık istasyonu 'none', 'kitchen' veya 'bar' olmalı.");
        }

        // Zero is accepted for both minimum stock and sort order.
        if (draft.MinStock < 0)
        {
            throw new CatalogValidationException("Minimum stok negatif olamaz.");
        }
        if (draft.SortOrder < 0)
        {
            throw new CatalogValidationException("Sıra numarası negatif olamaz.");
        }

        return draft with
        {
            Name = name,
            CategoryPublicId = Trimmed(draft.CategoryPublicId),
            Barcode = barcode,
            Description = description,
            Unit = unit,
            PrepStation = prepStation
        };
    }

    /// <summary>
    /// Turns blank text into null so optional fields store null rather than an empty string: "  x "
    /// gives "x", and "   " gives null.
    /// </summary>
    private static string? Trimmed(string? value)
    {
        if (value is null)
        {
            return null;
        }
        var trimmed = value.Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }
}
