/*
 * Creates and edits product categories in the local database and queues a catalog mutation for
 * each change. The mutation and the row are written by the same SaveChangesAsync call. Updates and
 * activation changes load the row first and pass its current revision as the base revision. New
 * rows get negative local ids.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>Ürün grubu (kategori) oluşturma/düzenleme + aktif/pasif toggle’ı.
/// Her değişiklik katalog mutasyon kuyruğuna eklenir; yeni gruplar negatif
/// yerel Id ile oluşturulur.</summary>
public sealed class ProductCategoryEditorService
{
    private readonly EdgeDbContext _db;

    public ProductCategoryEditorService(EdgeDbContext db)
    {
        _db = db;
    }

    public async Task<SnapshotProductCategory> CreateAsync(ProductCategoryDraft draft, CancellationToken ct)
    {
        // Validation runs before any database access, so a bad draft throws before an id is
        // allocated or anything is added.
        var clean = Validate(draft);
        var row = new SnapshotProductCategory
        {
            Id = await NextLocalCategoryIdAsync(ct),
            PublicId = ProductEditorService.NewPublicId(),
            Revision = 0,
            Name = clean.Name,
            SortOrder = clean.SortOrder,
            IsActive = true,
            SyncedAt = DateTimeOffset.UtcNow,
        };
        _db.ProductCategories.Add(row);
        // The mutation is added before saving, so the category row and its queue entry are
        // committed together.
        Enqueue(row, CatalogMutationType.Create, null, Body(clean));
        await _db.SaveChangesAsync(ct);
        return row;
    }

    public async Task UpdateAsync(long categoryId, ProductCategoryDraft draft, CancellationToken ct)
    {
        var clean = Validate(draft);
        var row = await LoadAsync(categoryId, ct);
        row.Name = clean.Name;
        row.SortOrder = clean.SortOrder;
        // The revision is not changed here, so the mutation records the revision the edit started
        // from.
        Enqueue(row, CatalogMutationType.Update, row.Revision, Body(clean));
        await _db.SaveChangesAsync(ct);
    }

    public async Task SetActiveAsync(long categoryId, bool isActive, CancellationToken ct)
    {
        var row = await LoadAsync(categoryId, ct);
        row.IsActive = isActive;
        Enqueue(row, isActive ? CatalogMutationType.Activate : CatalogMutationType.Deactivate,
            row.Revision, new { isActive });
        await _db.SaveChangesAsync(ct);
    }

    public static ProductCategoryDraft DraftFrom(SnapshotProductCategory row) =>
        new(row.Name, row.SortOrder, row.IsActive);

    private void Enqueue(SnapshotProductCategory row, CatalogMutationType type, int? baseRevision, object payload) =>
        _db.CatalogMutations.Add(ProductEditorService.NewMutation(
            "productCategory", row.PublicId, row.Id, type, baseRevision, payload));

    private async Task<SnapshotProductCategory> LoadAsync(long categoryId, CancellationToken ct)
    {
        var row = await _db.ProductCategories.FindAsync([categoryId], ct)
            ?? throw new CatalogValidationException("Ürün grubu bulunamadı.");
        // A row without a public id gets one here. It is saved by the caller's SaveChangesAsync
        // together with the mutation that uses it.
        row.PublicId ??= ProductEditorService.NewPublicId();
        return row;
    }

    private async Task<long> NextLocalCategoryIdAsync(CancellationToken ct)
    {
        // An empty table gives null, which becomes 0. For ids {5, -2} the minimum is -2, so the
        // result is -3. For ids {3, 7}, Math.Min(3, 0) is 0, so the result is -1.
        var min = await _db.ProductCategories.MinAsync(c => (long?)c.Id, ct) ?? 0;
        return Math.Min(min, 0) - 1;
    }

    /// <summary>
    /// This payload is used for create and update only. SetActiveAsync sends just the isActive
    /// flag.
    /// </summary>
    private static object Body(ProductCategoryDraft d) => new { name = d.Name, sortOrder = d.SortOrder };

    private static ProductCategoryDraft Validate(ProductCategoryDraft draft)
    {
        var name = (draft.Name ?? string.Empty).Trim();
        if (name.Length == 0) throw new CatalogValidationException("Grup adı gerekli.");
        if (name.Length > 255) throw new CatalogValidationException("Grup adı en fazla 255 karakter olabilir.");
        if (draft.SortOrder < 0) throw new CatalogValidationException("Sıra numarası negatif olamaz.");
        // Only the name is trimmed in the returned copy. SortOrder and IsActive are kept as given.
        return draft with { Name = name };
    }
}
