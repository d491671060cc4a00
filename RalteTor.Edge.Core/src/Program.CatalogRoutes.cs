/*
 * Maps the till's catalogue endpoints on one /api/local route group: tariffs and their schedules,
 * products, product categories, stock, promotions, customer campaigns, and the sync-conflict
 * routes for tariffs and catalogue items. Write routes follow one pattern. An editor service
 * changes or creates the record, then the matching manage service reads it back by id, so the
 * response shows the manage view of the stored record. Local helpers (rates, tariffAction and the
 * activate/deactivate loops) register several near-identical routes from a single lambda. Stock
 * routes bind to Program's handler methods.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Core;
using RalteTor.Edge.Core.Api.Features.Catalog;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

/// <summary>Till routes of tariffs, products, categories, stock, promotions and campaigns (/api/local).</summary>
public partial class Program
{
    static void MapCatalogRoutes(IEndpointRouteBuilder app)
    {
        // Every route below is registered on this group, so the paths here leave out the
        // /api/local prefix.
        var api = app.MapGroup("/api/local");

        // ---- Tariffs ----
        RouteHandlerBuilder rates(string path) => api.MapGet(path, async (EdgeDbContext db, CancellationToken ct) =>
        {
            // Tariffs are ordered by name and then id, which gives equal names a stable order. All
            // schedules are loaded once and shared by every Describe call.
            var tariffs = await db.Tariffs.OrderBy(t => t.Name).ThenBy(t => t.Id).ToListAsync(ct);
            var schedules = await db.TariffSchedules.OrderBy(s => s.Id).ToListAsync(ct);
            // One local timestamp is taken per request, so every tariff row is judged at the same
            // instant on the machine's clock.
            var localNow = DateTime.Now;
            return Results.Ok(tariffs.Select(t => TariffGridView.Describe(t, schedules, localNow)).ToList());
        });
        // The same grid is served under two paths by one helper, so both always return identical
        // data.
        rates("/tariffs");
        rates("/tariff-rates");
        api.MapGet("/tariffs/manage", async (TariffManageService tariffs, CancellationToken ct) => Results.Ok(await tariffs.ListAsync(ct)));
        api.MapGet("/tariffs/categories", async (TariffManageService tariffs, CancellationToken ct) => Results.Ok(await tariffs.ListCategoriesAsync(ct)));
        // The Id of the created tariff is read back through the manage service. The response is
        // the manage view, not the editor's return value.
        api.MapPost("/tariffs", async (TariffDraft draft, TariffEditorService editor, TariffManageService tariffs, CancellationToken ct) =>
            Results.Ok(await tariffs.GetAsync((await editor.CreateAsync(draft, ct)).Id, ct)));
        api.MapPut("/tariffs/{id:long}", async (long id, TariffDraft draft, TariffEditorService editor, TariffManageService tariffs, CancellationToken ct) =>
        {
            // Schedules is set to null before the update, so schedules sent with this body are not
            // passed on. Only the schedules route below passes them to the editor.
            await editor.UpdateAsync(id, draft with { Schedules = null }, ct);
            return Results.Ok(await tariffs.GetAsync(id, ct));
        });
        // Registers POST /tariffs/{id}/{verb}, which runs the given editor call and then returns
        // the tariff's manage view. For example, verb archive maps POST
        // /api/local/tariffs/5/archive to ArchiveAsync(5).
        void tariffAction(string verb, Func<TariffEditorService, long, CancellationToken, Task> run) =>
            api.MapPost("/tariffs/{id:long}/" + verb, async (long id, TariffEditorService editor, TariffManageService tariffs, CancellationToken ct) =>
            {
                await run(editor, id, ct);
                return Results.Ok(await tariffs.GetAsync(id, ct));
            });
        tariffAction("activate", (e, id, ct) => e.SetActiveAsync(id, true, ct));
        tariffAction("deactivate", (e, id, ct) => e.SetActiveAsync(id, false, ct));
        tariffAction("archive", (e, id, ct) => e.ArchiveAsync(id, ct));
        // The response reads back the copy's new Id, not the id of the tariff that was duplicated.
        api.MapPost("/tariffs/{id:long}/duplicate", async (long id, DuplicateTariffRequest req, TariffEditorService editor, TariffManageService tariffs, CancellationToken ct) =>
            Results.Ok(await tariffs.GetAsync((await editor.DuplicateAsync(id, req.Name, ct)).Id, ct)));
        api.MapPut("/tariffs/{id:long}/schedules", async (long id, UpdateTariffSchedulesRequest req, TariffEditorService editor, TariffManageService tariffs, CancellationToken ct) =>
        {
            // A body without Schedules is passed as an empty list, and ClearPlan is passed through
            // unchanged.
            await editor.UpdateSchedulesAsync(id, req.Schedules ?? new List<TariffScheduleDraft>(), ct, req.ClearPlan);
            return Results.Ok(await tariffs.GetAsync(id, ct));
        });
        // Tariff conflicts are served by CatalogFeature's handlers, separately from the catalogue
        // conflict routes further down.
        api.MapGet("/tariff-conflicts", CatalogFeature.GetConflicts);
        api.MapGet("/tariff-conflicts/{id:long}", CatalogFeature.GetConflictDetail);
        api.MapPost("/tariff-conflicts/{id:long}/resolve-keep-local", CatalogFeature.ResolveKeepLocal);
        api.MapPost("/tariff-conflicts/{id:long}/resolve-accept-remote", CatalogFeature.ResolveAcceptRemote);
        api.MapPost("/tariff-conflicts/{id:long}/resolve-as-copy", CatalogFeature.ResolveAsCopy);

        // ---- Products and categories ----
        api.MapGet("/products/manage", async (CatalogManageService catalog, CancellationToken ct) => Results.Ok(await catalog.ListProductsAsync(ct)));
        api.MapPost("/products", async (ProductDraft draft, ProductEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
            Results.Ok(await catalog.GetProductAsync((await editor.CreateAsync(draft, ct)).Id, ct)));
        api.MapPut("/products/{id:long}", async (long id, ProductDraft draft, ProductEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
        {
            await editor.UpdateAsync(id, draft, ct);
            return Results.Ok(await catalog.GetProductAsync(id, ct));
        });
        // foreach gives each pass its own copy of on, so the lambda for activate sees true and the
        // one for deactivate sees false.
        foreach (var on in new[] { true, false })
            api.MapPost("/products/{id:long}/" + (on ? "activate" : "deactivate"), async (long id, ProductEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
            {
                await editor.SetActiveAsync(id, on, ct);
                return Results.Ok(await catalog.GetProductAsync(id, ct));
            });
        api.MapPost("/products/{id:long}/recipe", async (long id, SetProductRecipeRequest req, ProductEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
        {
            await editor.SetRecipeAsync(id, req.Lines ?? new List<ProductRecipeLineDraft>(), ct);
            return Results.Ok(await catalog.GetProductAsync(id, ct));
        });
        // The product's PublicId is looked up first, because failed syncs are retried by entity
        // type product and that PublicId, not by the local id.
        api.MapPost("/products/{id:long}/retry-sync", async (long id, EdgeDbContext db, CatalogConflictService conflicts, CatalogManageService catalog, CancellationToken ct) =>
        {
            // An unknown product id throws KeyNotFoundException before any retry is attempted.
            var publicId = await db.Products.Where(p => p.Id == id).Select(p => p.PublicId).FirstOrDefaultAsync(ct)
                ?? throw new KeyNotFoundException("Ürün bulunamadı.");
            await conflicts.RetryFailedAsync("product", publicId, ct);
            return Results.Ok(await catalog.GetProductAsync(id, ct));
        });
        api.MapGet("/product-categories/manage", async (CatalogManageService catalog, CancellationToken ct) => Results.Ok(await catalog.ListCategoriesAsync(ct)));
        api.MapPost("/product-categories", async (ProductCategoryDraft draft, ProductCategoryEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
            Results.Ok(await catalog.GetCategoryAsync((await editor.CreateAsync(draft, ct)).Id, ct)));
        api.MapPut("/product-categories/{id:long}", async (long id, ProductCategoryDraft draft, ProductCategoryEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
        {
            await editor.UpdateAsync(id, draft, ct);
            return Results.Ok(await catalog.GetCategoryAsync(id, ct));
        });
        // Same loop as for products: each pass registers one route with its own captured on value.
        foreach (var on in new[] { true, false })
            api.MapPost("/product-categories/{id:long}/" + (on ? "activate" : "deactivate"), async (long id, ProductCategoryEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
            {
                await editor.SetActiveAsync(id, on, ct);
                return Results.Ok(await catalog.GetCategoryAsync(id, ct));
            });
        api.MapPost("/product-categories/{id:long}/retry-sync", CatalogFeature.GetCategory);
        // Resolved conflicts are left out unless includeResolved=true is given.
        api.MapGet("/catalog-conflicts", async (CatalogConflictService conflicts, bool? includeResolved, CancellationToken ct) =>
            Results.Ok(await conflicts.GetConflictsAsync(includeResolved ?? false, ct)));
        // A missing conflict gives 404 with a message; a found one returns its detail.
        api.MapGet("/catalog-conflicts/{id:long}", async (long id, CatalogConflictService conflicts, CancellationToken ct) =>
            await conflicts.GetConflictDetailAsync(id, ct) is { } detail ? Results.Ok(detail) : Results.NotFound(new { message = "Çakışma kaydı bulunamadı." }));
        // Keep-local and accept-remote return whatever the conflict service reports for the
        // resolution.
        api.MapPost("/catalog-conflicts/{id:long}/resolve-keep-local", async (long id, CatalogConflictService conflicts, CancellationToken ct) =>
            Results.Ok(await conflicts.ResolveKeepLocalAsync(id, ct)));
        api.MapPost("/catalog-conflicts/{id:long}/resolve-accept-remote", async (long id, CatalogConflictService conflicts, CancellationToken ct) =>
            Results.Ok(await conflicts.ResolveAcceptRemoteAsync(id, ct)));

        // ---- Stock (handlers in Program.Handlers.cs) ----
        api.MapGet("/stock", ListStockAsync);
        // The stock routes bind to Program's handler methods directly.
        api.MapGet("/stock/movements", ListStockMovementsAsync);
        api.MapPost("/stock/adjust", AdjustStockAsync);
        api.MapPost("/stock/entry", EnterStockAsync);

        // ---- Promotions and customer campaigns ----
        api.MapGet("/promotions/manage", async (CatalogManageService catalog, CancellationToken ct) => Results.Ok(await catalog.ListPromotionsAsync(ct)));
        // Promotions follow the same create-then-read-back pattern as products.
        api.MapPost("/promotions", async (PromotionDraft draft, PromotionEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
            Results.Ok(await catalog.GetPromotionAsync((await editor.CreateAsync(draft, ct)).Id, ct)));
        api.MapPut("/promotions/{id:long}", async (long id, PromotionDraft draft, PromotionEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
        {
            await editor.UpdateAsync(id, draft, ct);
            return Results.Ok(await catalog.GetPromotionAsync(id, ct));
        });
        // The activate and deactivate routes for promotions, registered one per pass of the loop.
        foreach (var on in new[] { true, false })
            api.MapPost("/promotions/{id:long}/" + (on ? "activate" : "deactivate"), async (long id, PromotionEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
            {
                await editor.SetActiveAsync(id, on, ct);
                return Results.Ok(await catalog.GetPromotionAsync(id, ct));
            });
        api.MapPost("/promotions/{id:long}/retry-sync", CatalogFeature.GetPromotion);
        api.MapGet("/customer-campaigns/manage", async (CatalogManageService catalog, CancellationToken ct) => Results.Ok(await catalog.ListCustomerCampaignsAsync(ct)));
        api.MapPost("/customer-campaigns", async (CustomerCampaignDraft draft, CustomerCampaignEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
            Results.Ok(await catalog.GetCustomerCampaignAsync((await editor.CreateAsync(draft, ct)).Id, ct)));
        api.MapPut("/customer-campaigns/{id:long}", async (long id, CustomerCampaignDraft draft, CustomerCampaignEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
        {
            await editor.UpdateAsync(id, draft, ct);
            return Results.Ok(await catalog.GetCustomerCampaignAsync(id, ct));
        });
        // The activate and deactivate routes for customer campaigns, registered the same way.
        foreach (var on in new[] { true, false })
            api.MapPost("/customer-campaigns/{id:long}/" + (on ? "activate" : "deactivate"), async (long id, CustomerCampaignEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
            {
                await editor.SetActiveAsync(id, on, ct);
                return Results.Ok(await catalog.GetCustomerCampaignAsync(id, ct));
            });
        api.MapPost("/customer-campaigns/{id:long}/retry-sync", CatalogFeature.GetCustomerCampaign);
    }
}
