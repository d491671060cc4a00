/*
 * Minimal API handlers for catalog editing and the product/tariff conflict center. The three Get
 * handlers first turn the numeric id into the entity's public id. They then have
 * CatalogConflictService retry for that public id, and only after that load edit data through
 * CatalogManageService, so the read sees whatever the retry changed. The conflict-center handlers
 * pass straight to TariffConflictService and wrap its results in 200 responses; only the detail
 * handler maps a null result to 404.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Core.Api.Filters;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core.Api.Features.Catalog;

/// <summary>Katalog yöneticisi + çakışma merkezi + tarife çakışma uçları.</summary>
public static class CatalogFeature
{
    // ---------------- Katalog yöneticisi ----------------

    /// <summary>Tek kategorinin düzenleme verisi.</summary>
    public static async Task<IResult> GetCategory(long id, EdgeDbContext db, CatalogConflictService conflicts,
        CatalogManageService catalog, CancellationToken ct)
    {
        // Only the PublicId column is fetched. FirstOrDefaultAsync yields null when no category
        // has this id, and the null-coalescing throw turns that into a KeyNotFoundException before
        // any conflict or catalog service is called.
        var publicId = await db.ProductCategories.Where(c => c.Id == id)
            .Select(c => c.PublicId).FirstOrDefaultAsync(ct)
            ?? throw new KeyNotFoundException("Ürün grubu bulunamadı.");
        // The string key tells the conflict service which entity kind the public id belongs to.
        // The retry is awaited before the edit read, not run alongside it, so the returned data
        // reflects any change the retry made.
        await conflicts.RetryFailedAsync("productCategory", publicId, ct);
        return Results.Ok(await catalog.GetCategoryAsync(id, ct));
    }

    /// <summary>Tek promosyonun düzenleme verisi.</summary>
    public static async Task<IResult> GetPromotion(long id, EdgeDbContext db, CatalogConflictService conflicts,
        CatalogManageService catalog, CancellationToken ct)
    {
        // Same lookup-then-throw step as GetCategory, against the Promotions set and with the
        // promotion-specific not-found message.
        var publicId = await db.Promotions.Where(p => p.Id == id)
            .Select(p => p.PublicId).FirstOrDefaultAsync(ct)
            ?? throw new KeyNotFoundException("Promosyon bulunamadı.");
        // Only the entity set, the key string and the catalog read method change across the three
        // Get handlers; the order of steps stays the same.
        await conflicts.RetryFailedAsync("promotion", publicId, ct);
        return Results.Ok(await catalog.GetPromotionAsync(id, ct));
    }

    /// <summary>Tek kampanyanın düzenleme verisi.</summary>
    public static async Task<IResult> GetCustomerCampaign(long id, EdgeDbContext db, CatalogConflictService conflicts,
        CatalogManageService catalog, CancellationToken ct)
    {
        var publicId = await db.CustomerCampaigns.Where(c => c.Id == id)
            .Select(c => c.PublicId).FirstOrDefaultAsync(ct)
            ?? throw new KeyNotFoundException("Kampanya bulunamadı.");
        // Campaigns use the "customerCampaign" key with the same retry-before-read order.
        await conflicts.RetryFailedAsync("customerCampaign", publicId, ct);
        return Results.Ok(await catalog.GetCustomerCampaignAsync(id, ct));
    }

    // ---------------- Çakışma merkezi (ürün/tarife) ----------------

    /// <summary>Çakışma listesi (özet).</summary>
    public static async Task<IResult> GetConflicts(TariffConflictService conflicts, bool? includeResolved,
        CancellationToken ct)
    {
        // A missing includeResolved query value is sent to the service as false.
        var items = await conflicts.GetConflictsAsync(includeResolved ?? false, ct);
        return Results.Ok(items);
    }

    /// <summary>Çakışma detayı.</summary>
    public static async Task<IResult> GetConflictDetail(long id, TariffConflictService conflicts, CancellationToken ct)
    {
        var d = await conflicts.GetConflictDetailAsync(id, ct);
        // A null detail becomes a 404 with a message body instead of a 200 with an empty payload.
        return d is null ? Results.NotFound(new { message = "Çakışma kaydı bulunamadı." }) : Results.Ok(d);
    }

    /// <summary>Yerel versiyonu koru.</summary>
    public static async Task<IResult> ResolveKeepLocal(long id, TariffConflictService conflicts, CancellationToken ct)
        => Results.Ok(await conflicts.ResolveKeepLocalAsync(id, ct));

    /// <summary>Merkez versiyonu kabul et.</summary>
    public static async Task<IResult> ResolveAcceptRemote(long id, TariffConflictService conflicts, CancellationToken ct)
        => Results.Ok(await conflicts.ResolveAcceptRemoteAsync(id, ct));

    /// <summary>Yerel versiyondan kopya oluştur.</summary>
    public static async Task<IResult> ResolveAsCopy(long id, TariffConflictService conflicts, CancellationToken ct)
        => Results.Ok(await conflicts.ResolveAsCopyAsync(id, ct));
}
