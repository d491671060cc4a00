/*
 * Registers the services the table-session routes depend on and maps the till's /api/local
 * endpoints for sessions, tables, orders, payments, receivables and checkout discounts.
 * AddSessionServices uses TryAdd so that a registration made before it keeps its place, then adds
 * the watchdog hosted service. MapSessionRoutes binds most paths to SessionFeature handlers or to
 * inline lambdas that resolve scoped services per request. Several handlers read the station's
 * section scope or a permission grant from the HttpContext before calling a service. At the end it
 * calls Program.MapSessionHandlers, which maps the Program-side handlers under the same /api/local
 * prefix.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection.Extensions;
using RalteTor.Edge.Core.Api.Features.Sessions;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core
{
    /// <summary>Body of an order refund as the till sends it.</summary>
    public sealed record OrderRefundRequest(string? Reason = null, string? Pin = null);

    /// <summary>
    /// The money loop's till routes (/api/local): table sessions, orders and kitchen, payments and
    /// receivables, checkout discounts and the tables admin, with the services they need.
    /// </summary>
    public static class SessionRoutes
    {
        /// <summary>
        /// Every TryAdd call below registers its type only when no registration for it exists yet.
        /// Calling this after other setup code keeps that code's registrations. If a plain
        /// AddSingleton or AddScoped for the same type runs later, it adds a second registration,
        /// and a single resolve returns the last one.
        /// </summary>
        public static IServiceCollection AddSessionServices(this IServiceCollection services)
        {
            // TimeProvider.System and RemoteSessionStore are also registered by AddStartServices.
            // With TryAdd, whichever of the two setups runs first supplies the one instance that
            // is shared.
            services.TryAddSingleton(TimeProvider.System);
            services.TryAddSingleton<RemoteSessionStore>();
            // The shared SessionSwapGate instance is registered itself, so every resolve returns
            // that same object.
            services.TryAddSingleton(SessionSwapGate.Shared);
            services.TryAddScoped<OverrideService>();
            services.TryAddScoped<ActivityLogService>();
            services.TryAddScoped<CouponService>();
            services.TryAddScoped<LoyaltyService>();
            services.TryAddScoped<PromotionService>();
            services.TryAddScoped<VisitDiscountService>();
            services.TryAddScoped<CustomerCampaignService>();
            services.TryAddScoped<SessionService>();
            services.TryAddScoped<OrderService>();
            services.TryAddScoped<KitchenService>();
            services.TryAddScoped<DiscountCatalogService>();
            services.TryAddScoped<TableEditorService>();
            // TableSectionGuard is also added in AddStartServices. TryAdd stops a duplicate scoped
            // registration when this method runs after that one.
            services.TryAddScoped<TableSectionGuard>();
            services.TryAddScoped<SessionHistoryService>();
            services.TryAddScoped<SessionAdoptionService>();
            services.TryAddScoped<ReservationService>();
            services.TryAddScoped<CatalogManageService>();
        services.AddHostedService<WatchdogService>();
            return services;
        }

        /// <summary>
        /// Returns the same builder, so calls can be chained in startup.
        /// </summary>
        public static IEndpointRouteBuilder MapSessionRoutes(this IEndpointRouteBuilder app)
        {
            // Every route mapped on api below gets the /api/local prefix.
            var api = app.MapGroup("/api/local");

            // Sessions and tables
            api.MapGet("/sessions", SessionFeature.Active);
            api.MapPost("/sessions", SessionFeature.Open);
            api.MapPost("/sessions/pause-all", SessionFeature.PauseAll);
            api.MapPost("/sessions/resume-all", SessionFeature.ResumeAll);
            api.MapPost("/sessions/quote-minutes", SessionFeature.QuoteOpening);
            api.MapGet("/sessions/{id:long}/quote-minutes", SessionFeature.QuoteSession);
            api.MapGet("/sessions/{id:long}/detail", SessionFeature.Get);
            api.MapGet("/sessions/{id:long}/timeline", SessionFeature.Timeline);
            api.MapGet("/sessions/{id:long}/changes", SessionFeature.Changes);
            api.MapPost("/sessions/{id:long}/transfer-to", SessionFeature.TransferInto);
            api.MapGet("/tables/{tableId:long}/history", SessionFeature.TableHistory);
            api.MapPut("/tables/{id:long}/status", SessionFeature.SetTableStatus);
            api.MapGet("/tables", ListLiveTablesAsync);
            api.MapGet("/snapshot", SnapshotAsync);
            // Today's closed sessions for a table are filtered by the calling station's section
            // scope, which is read from the request.
            api.MapGet("/tables/{id:long}/closed-today", async (HttpContext ctx, long id, ReportService reports, CancellationToken ct) =>
                Results.Ok(await reports.GetClosedTodayAsync(id, global::Program.StationSectionScope(ctx), ct)));
            api.MapPost("/tables/{id:long}/release-reservation", async (long id, ReservationService reservations, CancellationToken ct) =>
                Results.Ok(await reservations.ReleaseTableAsync(id, ct)));
            api.MapGet("/qr-code", OrderQrSheetAsync);

            // Orders
            api.MapGet("/orders", async (OrderService orders, CancellationToken ct) => Results.Ok(await orders.ListOpenAsync(ct)));
            // A request that carries only OpenedForSessionId still ties the new order to that
            // session, because SessionId falls back to it when null.
            api.MapPost("/orders", async (CreateOrderRequest req, OrderService orders, CancellationToken ct) =>
                Results.Ok(await orders.CreateAsync(req.TableId, req.SessionId ?? req.OpenedForSessionId, req.Items, ct)));
            api.MapPost("/orders/{id:long}/items", async (long id, OrderItemInput item, OrderService orders, CancellationToken ct) =>
                Results.Ok(await orders.AddItemAsync(id, item, ct)));
            // The amount to take off is By, then Quantity, then 1. A body of {"quantity":2}
            // removes 2, and an empty body removes 1. The order.remove grant and the manager PIN
            // are passed on, and the service decides what they allow.
            api.MapPost("/orders/{id:long}/items/{itemId:long}/decrease", async (HttpContext ctx, long id, long itemId,
                DecreaseOrderItemRequest req, OrderService orders, CancellationToken ct) =>
                Results.Ok(await orders.DecreaseItemAsync(id, itemId, req.By ?? req.Quantity ?? 1, ct,
                    global::Program.PermissionGrant(ctx, "order.remove"), req.ManagerPin)));
            // The body is nullable, so a remove can be posted with no body; the manager PIN is
            // then null.
            api.MapPost("/orders/{id:long}/items/{itemId:long}/remove", async (HttpContext ctx, long id, long itemId,
                RemoveOrderItemRequest? req, OrderService orders, CancellationToken ct) =>
                Results.Ok(await orders.RemoveItemAsync(id, itemId, ct, global::Program.PermissionGrant(ctx, "order.remove"), req?.ManagerPin)));
            // A refund is checked against the session.refund grant, unlike item removal, which
            // uses order.remove.
            api.MapPost("/orders/{id:long}/refund", async (HttpContext ctx, long id, OrderRefundRequest req, OrderService orders, CancellationToken ct) =>
                Results.Ok(await orders.RefundAsync(id, req.Reason, req.Pin, ct, global::Program.PermissionGrant(ctx, "session.refund"))));

            // Payments and receivables
            api.MapPost("/orders/{id:long}/pay", async (HttpContext ctx, long id, PayRequest req, OrderService orders, CancellationToken ct) =>
                Results.Ok(await orders.PayAsync(id, req.Method, req.CustomerId, global::Program.ResolveDiscount(ctx, req.Discount), ct)));
            // Collecting on a running session goes through SessionFeature; per-order payment uses
            // the /orders/{id}/pay route above.
            api.MapPost("/sessions/{id:long}/collect", SessionFeature.CollectPayment);
            api.MapGet("/receivables", SessionFeature.ListReceivables);
            api.MapPost("/receivables", SessionFeature.CreateReceivable);
            api.MapGet("/receivables/by-customer", SessionFeature.ListReceivablesByCustomer);
            api.MapPost("/receivables/customers/{id:long}/clear", SessionFeature.ClearReceivables);
            api.MapPost("/receivables/customers/{id:long}/collect", SessionFeature.CollectCustomerReceivables);
            api.MapPost("/receivables/manual/{id:long}/collect", SessionFeature.CollectManualReceivable);
            api.MapPost("/receivables/manual/{id:long}/delete", SessionFeature.DeleteDebitReceivable);
            // Waiving a session's receivable is bound to ClearReceivable, and clearing all of a
            // customer's receivables is bound to ClearReceivables.
            api.MapPost("/receivables/sessions/{id:long}/waive", SessionFeature.ClearReceivable);
            api.MapPost("/receivables/{id:long}/collect", SessionFeature.CollectReceivable);

            // Checkout discounts
            api.MapGet("/checkout-visibility", async (SettingsService settings, CancellationToken ct) =>
                Results.Ok((await settings.GetAsync(ct)).Checkout));
            // The approval policy is read from the synced config rather than from local settings.
            api.MapGet("/approval-policy", async (ConfigSyncService config, CancellationToken ct) => Results.Ok(await config.GetApprovalPolicyAsync(ct)));
            api.MapGet("/coupons/usable", async (CouponService coupons, CancellationToken ct) =>
                Results.Ok(new { usable = await coupons.HasUsableAsync(ct) }));
            api.MapPost("/coupons/validate", async (CouponValidateRequest req, CouponService coupons, CancellationToken ct) =>
                Results.Ok(await coupons.ValidateAsync(req.Code, req.SessionAmount, req.CustomerId, ct)));
            // The catalogue of discounts offered at checkout, loaded from the
            // DiscountCatalogService.
            api.MapGet("/discount-catalog", async (DiscountCatalogService catalog, CancellationToken ct) => Results.Ok(await catalog.GetAsync(ct)));
            // A manual discount (amount, coupon or points) takes the place of a promotion.
            api.MapGet("/sessions/{id:long}/discount-offers", async (long id, decimal? amount, long? customerId, decimal? discount,
                string? couponCode, int? points, SessionService sessions, VisitDiscountService visitDiscounts,
                CustomerCampaignService campaigns, PromotionService promotions, EdgeDbContext db, TimeProvider clock, CancellationToken ct) =>
            {
                // An unknown session id returns 404 before any amount is worked out.
                if (await db.Sessions.FindAsync([id], ct) is not { } session)
                    return Results.NotFound(new { message = "Oturum bulunamadı." });
                // The active list is only scanned when the caller gave no amount. A session that
                // is not active is not in that list, so view stays null.
                var view = amount is null ? (await sessions.ListActiveAsync(ct)).FirstOrDefault(v => v.Id == id) : null;
                // For example, live 120 + open orders 45.50 + transferred 30 gives 195.50. With no
                // amount and no active view, the total is 0.
                var total = amount ?? (view is null ? 0m : view.LiveAmount + view.OpenOrdersTotal + view.TransferredAmount);
                // These are lifted nullable comparisons, so a null points or discount counts as
                // false. Only a non-blank coupon, points above 0 or a discount above 0 marks the
                // request as manual.
                var hasManualDiscount = !string.IsNullOrWhiteSpace(couponCode) || points > 0 || discount > 0m;
                // The fourth argument is true only when none of the three manual inputs was given.
                return Results.Ok(await global::Program.LoadDiscountOffersAsync(session, total, customerId, !hasManualDiscount,
                    visitDiscounts, campaigns, promotions, db, clock.GetLocalNow(), ct));
            });

            // This maps onto app rather than api, so MapSessionHandlers creates its own /api/local
            // group for the Program-side handlers.
            global::Program.MapSessionHandlers(app);
            return app;
        }

        /// <summary>Body of a coupon check at checkout.</summary>
        public sealed record CouponValidateRequest(string Code, decimal SessionAmount, long? CustomerId = null);

        /// <summary>The floor: every active table with its running session, in section order.</summary>
        private static async Task<IResult> ListLiveTablesAsync(HttpContext ctx, EdgeDbContext db, SessionService sessions,
            TableSectionGuard sections, RemoteSessionStore remote, CancellationToken ct)
        {
            // A null result means the station has no section limit, and every active table is
            // listed.
            var covered = await sections.CoveredTableIdsAsync(global::Program.StationSectionScope(ctx), ct);
            // All active tables are loaded first. Section filtering and the culture-aware sort by
            // CategorySort then Name run in memory.
            var tables = (await db.Tables.AsNoTracking().Where(t => t.IsActive).ToListAsync(ct))
                .Where(t => covered is null || covered.Contains(t.Id))
                .OrderBy(t => t.CategorySort).ThenBy(t => t.Name, StringComparer.CurrentCulture).ToList();
            // Grouping by TableId keeps one active session per table (the first in the list). This
            // prevents ToDictionary from throwing if a table has more than one.
            var open = (await sessions.ListActiveAsync(ct)).GroupBy(s => s.TableId).ToDictionary(g => g.Key, g => g.First());
            // Each flag combines the web-opened session for the table with the local one. A remote
            // session with no local session sets remoteOccupied, and it is also adoptable when
            // OwnerTillName is null. A remote session with a local one sets conflict and reports
            // its CloudSessionId.
            return Results.Ok(tables.Select(t => new
            {
                id = t.Id, name = t.Name, zone = t.Zone, type = t.Type, occupied = open.ContainsKey(t.Id),
                session = open.GetValueOrDefault(t.Id), categorySort = t.CategorySort, categoryName = t.CategoryName,
                defaultTariffId = t.DefaultTariffId, categoryId = t.CategoryId, status = t.Status, icon = t.Icon, typeLabel = t.TypeLabel,
                // A session opened on the web: shown on a free table, a conflict on a busy one; adoptable as AdoptAsync allows.
                remoteSession = remote.ForTable(t.Id), remoteOccupied = remote.ForTable(t.Id) is not null && !open.ContainsKey(t.Id),
                conflict = remote.ForTable(t.Id) is not null && open.ContainsKey(t.Id),
                conflictCloudSessionId = open.ContainsKey(t.Id) ? remote.ForTable(t.Id)?.CloudSessionId : null,
                adoptable = remote.ForTable(t.Id) is { OwnerTillName: null } && !open.ContainsKey(t.Id),
            }));
        }

        /// <summary>
        /// The order QR sheet: the venue link on the cloud address with the cafe code, and the tables:
        /// each with the QR code the cloud gave it gets its menu link, the others are listed as without one.
        /// </summary>
        private static async Task<IResult> OrderQrSheetAsync(EdgeDbContext db, LoyaltyService loyalty, ConfigSyncService config, CancellationToken ct)
        {
            // The cloud base URL saved at pairing is the root for every link on the sheet.
            var cloudAddress = await config.GetMetaAsync(CloudPairingService.BaseUrlKey, ct);
            // When no link root can be built from that address, the sheet is refused with 409 and
            // the message from RootProblem.
            if (OrderQrLink.RootOf(cloudAddress) is not { } linkRoot)
                return Results.Conflict(new { message = OrderQrLink.RootProblem(cloudAddress) });
            // A missing or empty cafe code from the loyalty program also gives 409, because every
            // link needs it.
            if ((await loyalty.GetProgramAsync(ct))?.CafeCode is not { Length: > 0 } cafeCode)
                return Results.Conflict(new { message = "Kafe kodu henüz buluttan gelmedi. İnternet bağlantısını kontrol edip birkaç dakika sonra tekrar deneyin." });
            var venue = OrderQrLink.Venue(linkRoot, cafeCode);
            // Here names sort with NaturalNameOrder, unlike the floor list, which uses
            // StringComparer.CurrentCulture.
            var tables = (await db.Tables.AsNoTracking().Where(t => t.IsActive).ToListAsync(ct))
                .OrderBy(t => t.CategorySort).ThenBy(t => t.Name, NaturalNameOrder.Instance);
            var tenantName = await config.GetMetaAsync("cloud.tenantName", ct);
            // Each link is returned with the QR rows built from its own URL.
            OrderQrLinkDto Link(string url) => new(url, QrImage.Rows(url));
            // A blank tenant name is sent as null, and a non-blank one is trimmed. Tables split
            // into two lists: those with a non-blank QrCode get a trimmed code and a table link,
            // and the rest are listed as missing along with whether their id is zero or less.
            return Results.Ok(new OrderQrSheetDto(cafeCode, string.IsNullOrWhiteSpace(tenantName) ? null! : tenantName.Trim(),
                await config.IsWhiteLabelEnabledAsync(ct), await SettingsService.ReceiptLogoAsync(db, ct),
                new OrderQrLinkDto(venue, QrImage.Rows(venue)),
                tables.Where(t => !string.IsNullOrWhiteSpace(t.QrCode)).Select(t => new OrderQrTableDto(t.Id, t.Name, t.QrCode!.Trim(),
                    Link(OrderQrLink.Table(linkRoot, cafeCode, t.QrCode.Trim())))).ToList(),
                tables.Where(t => string.IsNullOrWhiteSpace(t.QrCode)).Select(t => new OrderQrMissingTableDto(t.Id, t.Name, t.Id <= 0)).ToList()));
        }

        /// <summary>The till's catalogue snapshot: tariffs, products, customers and product groups.</summary>
        private static async Task<IResult> SnapshotAsync(EdgeDbContext db, CancellationToken ct) => Results.Ok(new
        {
            tariffs = await db.Tariffs.AsNoTracking().ToListAsync(ct),
            products = await db.Products.AsNoTracking().ToListAsync(ct),
            customers = await db.Customers.AsNoTracking().Where(c => c.DeletedAt == null)
                .Select(c => new { c.Id, c.Name, c.Balance, c.LoyaltyPoints }).ToListAsync(ct),
            productCategories = await db.ProductCategories.AsNoTracking().ToListAsync(ct),
        });
    }

}

/// <summary>Maps the session-area handlers that live on Program (Program.SessionAndTableHandlers, Program.Handlers).</summary>
public partial class Program
{
    /// <summary>
    /// Called from MapSessionRoutes, after the SessionRoutes endpoints are mapped.
    /// </summary>
    internal static void MapSessionHandlers(IEndpointRouteBuilder app)
    {
        // This is a separate group from the one in MapSessionRoutes, with the same /api/local
        // prefix, so paths such as /sessions/{id}/close end up beside the SessionFeature routes.
        var api = app.MapGroup("/api/local");
        api.MapGet("/sessions/remote/approvers", ListRemoteCloseApproversAsync);
        api.MapPost("/sessions/remote/{cloudId:long}/adopt", AdoptRemoteSessionAsync);
        api.MapPost("/sessions/remote/{cloudId:long}/cancel", CancelRemoteSessionAsync);
        api.MapPost("/sessions/remote/{cloudId:long}/close", CloseRemoteSessionAsync);
        api.MapPost("/sessions/{id:long}/cancel", CancelSessionAsync);
        api.MapPost("/sessions/{id:long}/change-tariff", ChangeTariffAsync);
        api.MapPost("/sessions/{id:long}/close", CloseSessionAsync);
        api.MapPut("/sessions/{id:long}/customer", AttachCustomerAsync);
        api.MapPost("/sessions/{id:long}/move", MoveSessionAsync);
        api.MapPost("/sessions/{id:long}/pause", PauseSessionAsync);
        api.MapPost("/sessions/{id:long}/refund", RefundSessionAsync);
        api.MapPost("/sessions/{id:long}/reopen", ReopenSessionAsync);
        api.MapPost("/sessions/{id:long}/resume", ResumeSessionAsync);
        api.MapPut("/sessions/{id:long}/start-time", SetStartTimeAsync);
        api.MapPost("/sessions/{id:long}/swap", SwapSessionAsync);
        api.MapPost("/sessions/{id:long}/time-limit", SetTimeLimitAsync);
        // Kitchen queue listing and per-item status changes are mapped here, beside the session
        // routes.
        api.MapGet("/kitchen", ListKitchenAsync);
        api.MapPost("/kitchen/items/{id:long}/status", SetKitchenStatusAsync);
        api.MapGet("/table-categories", ListTableCategoriesAsync);
        // /tables/manage is the admin list, while /tables in SessionRoutes is the live floor.
        api.MapGet("/tables/manage", ListTablesAsync);
        api.MapPost("/tables", CreateTableAsync);
        api.MapPut("/tables/{id:long}", UpdateTableAsync);
        api.MapPost("/tables/{id:long}/remove", RemoveTableAsync);
        api.MapPost("/tables/{id:long}/restore", RestoreTableAsync);
        // Lets a table whose cloud sync did not complete be sent again.
        api.MapPost("/tables/{id:long}/retry-sync", RetryTableSyncAsync);
    }
}
