/*
 * Moves a locally created product, product category, promotion or customer campaign from its local
 * id to the id the cloud assigned, and rewrites every row shown here that points at it. Each of
 * the four services runs the same sequence on its EdgeDbContext: reject a non-positive cloud id,
 * read the local row untracked for its PublicId, open a transaction, delete any row already
 * holding the cloud id, repoint references and sync bookkeeping, change the row's own key last,
 * commit, then clear the change tracker. The services do not call one another.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core;

/// <summary>
/// Rekeys a product; unlike the other services it also carries recipe, order and stock rows over to
/// the new id.
/// </summary>
public sealed class ProductRekeyService
{
    private readonly EdgeDbContext _db;

    public ProductRekeyService(EdgeDbContext db)
    {
        _db = db;
    }

    public async Task RekeyAsync(long localNegativeId, long cloudId, int cloudRevision, CancellationToken ct)
    {
        // A cloud id of zero or below is rejected before any database work, so nothing is read or
        // written.
        if (cloudId <= 0) throw new CatalogValidationException("Bulut ürün kimliği pozitif olmalı.");

        var local = await _db.Products.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == localNegativeId, ct);
        // An absent local row returns quietly with no transaction; a second call after a completed
        // rekey lands here because the row no longer carries localNegativeId.
        if (local is null) return;

        var publicId = local.PublicId;

        // Every statement below shares this transaction; if one throws or ct cancels before
        // CommitAsync, disposing the uncommitted transaction rolls all of them back.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // Clears any row already keyed at cloudId so the final key change cannot collide with it;
        // recipe lines naming that product on either side are deleted before the product row
        // itself.
        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"DELETE FROM RecipeItems WHERE ProductId = {cloudId} OR ComponentProductId = {cloudId}", ct);
        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"DELETE FROM Products WHERE Id = {cloudId}", ct);

        // Order lines, stock movements and both recipe columns move from the local id to cloudId
        // while the product still sits under the local id.
        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE OrderItems SET ProductId = {cloudId} WHERE ProductId = {localNegativeId}", ct);
        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE StockMovements SET ProductId = {cloudId} WHERE ProductId = {localNegativeId}", ct);
        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE RecipeItems SET ProductId = {cloudId} WHERE ProductId = {localNegativeId}", ct);
        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE RecipeItems SET ComponentProductId = {cloudId} WHERE ComponentProductId = {localNegativeId}", ct);

        // Queued mutations for this product are matched by LocalEntityId; the public-id block then
        // fills RemoteEntityId and updates conflict records.
        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE CatalogMutations SET LocalEntityId = {cloudId} WHERE EntityType = 'product' AND LocalEntityId = {localNegativeId}", ct);
        // With a null or empty PublicId those two public-id updates are skipped, leaving matching
        // mutations and conflicts untouched.
        if (!string.IsNullOrEmpty(publicId))
        {
            await _db.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE CatalogMutations SET RemoteEntityId = {cloudId} WHERE EntityType = 'product' AND EntityPublicId = {publicId}", ct);
            await _db.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE CatalogSyncConflicts SET LocalEntityId = {cloudId} WHERE EntityType = 'product' AND EntityPublicId = {publicId}", ct);
        }

        // The row's own key changes last and takes the cloud revision; for example localNegativeId
        // -7, cloudId 1042 and cloudRevision 3 leave the row as Id 1042, Revision 3.
        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE Products SET Id = {cloudId}, Revision = {cloudRevision} WHERE Id = {localNegativeId}", ct);

        await tx.CommitAsync(ct);
        // The raw SQL bypasses the change tracker, so clearing it after commit drops every entity
        // this context was tracking, including any held under the old key.
        _db.ChangeTracker.Clear();
    }
}

/// <summary>
/// Same sequence for a category; only Products.CategoryId refers to it here, and no dependent rows
/// are deleted before a category already at cloudId is removed.
/// </summary>
public sealed class ProductCategoryRekeyService
{
    private readonly EdgeDbContext _db;

    public ProductCategoryRekeyService(EdgeDbContext db)
    {
        _db = db;
    }

    public async Task RekeyAsync(long localNegativeId, long cloudId, int cloudRevision, CancellationToken ct)
    {
        if (cloudId <= 0) throw new CatalogValidationException("Bulut ürün grubu kimliği pozitif olmalı.");

        var local = await _db.ProductCategories.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == localNegativeId, ct);
        if (local is null) return;

        var publicId = local.PublicId;

        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"DELETE FROM ProductCategories WHERE Id = {cloudId}", ct);

        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE Products SET CategoryId = {cloudId} WHERE CategoryId = {localNegativeId}", ct);

        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE CatalogMutations SET LocalEntityId = {cloudId} WHERE EntityType = 'productCategory' AND LocalEntityId = {localNegativeId}", ct);
        if (!string.IsNullOrEmpty(publicId))
        {
            await _db.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE CatalogMutations SET RemoteEntityId = {cloudId} WHERE EntityType = 'productCategory' AND EntityPublicId = {publicId}", ct);
            await _db.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE CatalogSyncConflicts SET LocalEntityId = {cloudId} WHERE EntityType = 'productCategory' AND EntityPublicId = {publicId}", ct);
        }

        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE ProductCategories SET Id = {cloudId}, Revision = {cloudRevision} WHERE Id = {localNegativeId}", ct);

        await tx.CommitAsync(ct);
        _db.ChangeTracker.Clear();
    }
}

/// <summary>
/// Same sequence for a promotion, carrying PromotionRedemptions over to the new id.
/// </summary>
public sealed class PromotionRekeyService
{
    private readonly EdgeDbContext _db;

    public PromotionRekeyService(EdgeDbContext db)
    {
        _db = db;
    }

    public async Task RekeyAsync(long localNegativeId, long cloudId, int cloudRevision, CancellationToken ct)
    {
        if (cloudId <= 0) throw new CatalogValidationException("Bulut promosyon kimliği pozitif olmalı.");

        var local = await _db.Promotions.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == localNegativeId, ct);
        if (local is null) return;

        var publicId = local.PublicId;

        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"DELETE FROM Promotions WHERE Id = {cloudId}", ct);

        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE PromotionRedemptions SET PromotionId = {cloudId} WHERE PromotionId = {localNegativeId}", ct);

        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE CatalogMutations SET LocalEntityId = {cloudId} WHERE EntityType = 'promotion' AND LocalEntityId = {localNegativeId}", ct);
        if (!string.IsNullOrEmpty(publicId))
        {
            await _db.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE CatalogMutations SET RemoteEntityId = {cloudId} WHERE EntityType = 'promotion' AND EntityPublicId = {publicId}", ct);
            await _db.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE CatalogSyncConflicts SET LocalEntityId = {cloudId} WHERE EntityType = 'promotion' AND EntityPublicId = {publicId}", ct);
        }

        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE Promotions SET Id = {cloudId}, Revision = {cloudRevision} WHERE Id = {localNegativeId}", ct);

        await tx.CommitAsync(ct);
        _db.ChangeTracker.Clear();
    }
}

/// <summary>
/// Same sequence for a customer campaign, where only mutation and conflict records refer to the
/// entity.
/// </summary>
public sealed class CustomerCampaignRekeyService
{
    private readonly EdgeDbContext _db;

    public CustomerCampaignRekeyService(EdgeDbContext db)
    {
        _db = db;
    }

    public async Task RekeyAsync(long localNegativeId, long cloudId, int cloudRevision, CancellationToken ct)
    {
        if (cloudId <= 0) throw new CatalogValidationException("Bulut kampanya kimliği pozitif olmalı.");

        var local = await _db.CustomerCampaigns.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == localNegativeId, ct);
        if (local is null) return;

        var publicId = local.PublicId;

        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"DELETE FROM CustomerCampaigns WHERE Id = {cloudId}", ct);

        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE CatalogMutations SET LocalEntityId = {cloudId} WHERE EntityType = 'customerCampaign' AND LocalEntityId = {localNegativeId}", ct);
        if (!string.IsNullOrEmpty(publicId))
        {
            await _db.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE CatalogMutations SET RemoteEntityId = {cloudId} WHERE EntityType = 'customerCampaign' AND EntityPublicId = {publicId}", ct);
            await _db.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE CatalogSyncConflicts SET LocalEntityId = {cloudId} WHERE EntityType = 'customerCampaign' AND EntityPublicId = {publicId}", ct);
        }

        await _db.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE CustomerCampaigns SET Id = {cloudId}, Revision = {cloudRevision} WHERE Id = {localNegativeId}", ct);

        await tx.CommitAsync(ct);
        _db.ChangeTracker.Clear();
    }
}
