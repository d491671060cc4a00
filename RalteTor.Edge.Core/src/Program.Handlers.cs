/*
 * Minimal-API endpoint handlers on Program take route values, query values and request bodies
 * together with injected services, pass them to reservation, kitchen, stock, console, agent and
 * table-category services, and wrap each result in an IResult. Most handlers hand their arguments
 * straight through and return 200 with whatever the service returns. The console handlers first
 * read settings and answer 400 when discovery or wake automation is switched off, so no service
 * work starts in that case. The agent handlers turn a false or null result from the service into
 * 401.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Agent.Protocol;
using RalteTor.Edge.Core;
using RalteTor.Edge.Core.Consoles;
using RalteTor.Edge.Data;

public partial class Program
{
    // ---- Reservations ----

    static async Task<IResult> MarkReservationNoShowAsync(long id, ReservationService res, CancellationToken ct) =>
        Results.Ok(await res.MarkNoShowAsync(id, ct));

    /// <summary>
    /// This handler has no not-found or validation branch of its own; the 200 body is
    /// ConfirmAsync's result exactly as returned.
    /// </summary>
    static async Task<IResult> ConfirmReservationAsync(long id, ReservationService res, CancellationToken ct) =>
        Results.Ok(await res.ConfirmAsync(id, ct));

    /// <summary>
    /// The request's optional fields go in by position after the cancellation token, so their order
    /// must match SeatAsync's parameter list exactly.
    /// </summary>
    static async Task<IResult> SeatReservationAsync(long id, SeatRequest req, ReservationService res, CancellationToken ct) =>
        Results.Ok(await res.SeatAsync(id, req.TariffId, req.PlannedMinutes, ct, req.PrepaidAmount, req.PrepaidMethod,
            req.PlayerCount, req.TimeBudgetAmount, req.CustomerId));

    // ---- Kitchen ----

    static async Task<IResult> ListKitchenAsync(KitchenService kitchen, CancellationToken ct) =>
        Results.Ok(await kitchen.ListActiveAsync(ct));

    static async Task<IResult> SetKitchenStatusAsync(long id, KitchenStatusRequest req, KitchenService kitchen, CancellationToken ct) =>
        Results.Ok(await kitchen.SetStatusAsync(id, req.Status, ct));

    // ---- Stock ----

    static async Task<IResult> ListStockAsync(long? categoryId, bool? lowOnly, string? q, StockService stock, CancellationToken ct) =>
        Results.Ok(await stock.ListAsync(categoryId, lowOnly ?? false, q, ct));

    /// <summary>
    /// When the query omits limit, 100 is used; the other filters pass through as null when absent.
    /// </summary>
    static async Task<IResult> ListStockMovementsAsync(long? productId, string? type, DateTimeOffset? from, DateTimeOffset? to, int? limit,
        StockService stock, CancellationToken ct) =>
        Results.Ok(await stock.MovementsAsync(productId, type, from, to, limit ?? 100, ct));

    /// <summary>
    /// MutationId is passed after the token, so it reaches the service unchanged from the request
    /// body.
    /// </summary>
    static async Task<IResult> AdjustStockAsync(StockAdjustRequest req, StockService stock, CancellationToken ct) =>
        Results.Ok(await stock.AdjustAsync(req.ProductId, req.NewQuantity, req.Reason, ct, req.MutationId));

    static async Task<IResult> EnterStockAsync(StockEntryRequest req, StockService stock, CancellationToken ct) =>
        Results.Ok(await stock.EntryAsync(req.ProductId, req.Quantity, req.UnitCost, ct, req.MutationId));

    // ---- Consoles ----

    static async Task<IResult> ListConsolesAsync(ConsoleDiscoveryService consoles, ConsoleSettingsProvider settings, CancellationToken ct)
    {
        // Settings are read even though this endpoint never refuses, so the response can report
        // whether discovery is enabled alongside the list.
        var options = await settings.CurrentAsync(ct);
        var list = await consoles.ListAsync(ct);
        return Results.Ok(new { enabled = options.Enabled, consoles = list });
    }

    static async Task<IResult> RunConsoleDiscoveryAsync(ConsoleDiscoveryService consoles, ConsoleSettingsProvider settings, CancellationToken ct)
    {
        var options = await settings.CurrentAsync(ct);
        // When discovery is disabled, the handler returns 400 before any discovery round begins.
        if (!options.Enabled)
            return Results.BadRequest(new { error = "Konsol keşfi kapalı." });
        return Results.Ok(await consoles.RunRoundAsync(ct));
    }

    static async Task<IResult> ProbeConsoleAsync(ConsoleProbeRequest req, ConsoleDiscoveryService consoles, ConsoleSettingsProvider settings, CancellationToken ct)
    {
        var options = await settings.CurrentAsync(ct);
        if (!options.Enabled)
            return Results.BadRequest(new { error = "Konsol keşfi kapalı." });
        if (!IPAddress.TryParse(req.Address, out var address))
            return Results.BadRequest(new { error = "Geçersiz IP adresi." });
        return Results.Ok(await consoles.ProbeAddressAsync(address, ct));
    }

    static async Task<IResult> ImportConsoleCredentialAsync(long id, ConsoleCredentialRequest req, ConsoleCredentialService credentials, CancellationToken ct)
    {
        // On failure, the service's Code value becomes the error field of the 400 body.
        var result = await credentials.ImportAsync(id, req.RegistKey, ct);
        return result.Ok
            ? Results.Ok(new { hasCredential = true })
            : Results.BadRequest(new { error = result.Code });
    }

    static async Task<IResult> ClearConsoleCredentialAsync(long id, ConsoleCredentialService credentials, CancellationToken ct)
    {
        var cleared = await credentials.ClearAsync(id, ct);
        // A false result from ClearAsync is reported as 404 rather than 400.
        return cleared ? Results.Ok(new { hasCredential = false }) : Results.NotFound();
    }

    static async Task<IResult> UpdateConsoleAutomationAsync(long id, ConsoleAutomationRequest req, ConsoleManagementService management,
        ConsoleSettingsProvider settings, CancellationToken ct)
    {
        var options = await settings.CurrentAsync(ct);
        if (!options.Enabled)
            return Results.BadRequest(new { error = "Konsol keşfi kapalı." });
        var view = await management.UpdateAutomationAsync(id,
            new ConsoleAutomationUpdate(req.TableId, req.AutomationEnabled, req.WakeOnSessionStart), ct);
        // A null view from the service is treated as an unknown console id and mapped to 404.
        return view is null ? Results.NotFound() : Results.Ok(view);
    }

    /// <summary>
    /// The number of recent commands returned is fixed at 20 here.
    /// </summary>
    static async Task<IResult> ListConsoleCommandsAsync(long id, ConsoleManagementService management, CancellationToken ct) =>
        Results.Ok(await management.RecentCommandsAsync(id, 20, ct));

    static async Task<IResult> WakeConsoleAsync(long id, ConsoleManagementService management, ConsoleSettingsProvider settings,
        EdgeDbContext db, HttpContext ctx, CancellationToken ct)
    {
        // Wake is gated by the automation settings' Wake flag, not by the discovery Enabled flag
        // that the other console handlers check.
        var automation = await settings.AutomationAsync(ct);
        if (!automation.Wake)
            return Results.BadRequest(new { error = "Konsol otomasyonu kapalı." });

        var device = await db.Consoles.FindAsync(new object[] { id }, ct);
        if (device is null)
            return Results.NotFound();
        // The credential is checked before enqueueing, so no wake command is queued for an
        // unpaired console; the code field "no_credential" lets clients branch on the cause
        // without parsing the message.
        if (!ConsoleCredentialService.HasCredential(device))
            return Results.BadRequest(new { error = "Konsolun PSN kayıt anahtarı tanımlı değil — önce eşleştirin.", code = "no_credential" });

        // The actor name comes from the station session stored in HttpContext.Items; with no
        // session there, null is passed as the actor.
        var actor = (ctx.Items["stationSession"] as StationSession)?.Name;
        var enqueued = await management.EnqueueManualWakeAsync(id, actor, ct);
        // A duplicate counts as success: the response is 200 with created false and the public id
        // the service returns. Any other reason yields 400.
        return enqueued.Created || enqueued.Reason == "duplicate"
            ? Results.Ok(new { created = enqueued.Created, publicId = enqueued.PublicId })
            : Results.BadRequest(new { error = enqueued.Reason });
    }

    static async Task<IResult> RunConsoleAcceptanceAsync(ConsoleAcceptanceRequest? req, ConsoleAcceptanceHarness harness,
        ConsoleSettingsProvider settings, CancellationToken ct)
    {
        var options = await settings.CurrentAsync(ct);
        if (!options.Enabled)
            return Results.BadRequest(new { error = "Konsol keşfi kapalı." });

        IPAddress? address = null;
        // Address is optional: when it is null or blank, address stays null and the harness
        // receives null. Because of short-circuiting, TryParse runs only on non-blank input. The
        // body itself may be absent, hence req?.
        if (!string.IsNullOrWhiteSpace(req?.Address) && !IPAddress.TryParse(req.Address, out address))
            return Results.BadRequest(new { error = "Geçersiz IP adresi." });

        return Results.Ok(await harness.RunAsync(address, req?.Repeats, ct));
    }

    // ---- Agents ----

    static async Task<IResult> PairAgentAsync(PairAgentRequest req, AgentService agents, CancellationToken ct) =>
        Results.Ok(await agents.PairAsync(req.StationId, ct));

    static async Task<IResult> AgentHeartbeatAsync(SignedEnvelope env, AgentService agents, CancellationToken ct)
    {
        // A false result from the service means the heartbeat was rejected, so the handler answers
        // 401.
        var accepted = await agents.HeartbeatAsync(env, ct);
        return accepted ? Results.Ok(new { ok = true }) : Results.Unauthorized();
    }

    static async Task<IResult> PollAgentCommandsAsync(SignedEnvelope env, AgentService agents, CancellationToken ct)
    {
        var commands = await agents.PollCommandsAsync(env, ct);
        // Null means the envelope was not accepted and yields 401, while an empty command list is
        // a 200 with an empty array. The projection limits each command to four fields.
        return commands is null
            ? Results.Unauthorized()
            : Results.Ok(commands.Select(c => new { c.Id, c.Kind, c.PayloadJson, c.CreatedAt }));
    }

    // ---- Table categories ----

    static async Task<IResult> ListTableCategoriesAsync(EdgeDbContext db, CancellationToken ct)
    {
        // Categories are ordered by SortOrder, with Name breaking ties between equal SortOrder
        // values, and only Id and Name are selected.
        var categories = await db.TableCategories
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name)
            .Select(c => new { c.Id, c.Name })
            .ToListAsync(ct);
        return Results.Ok(categories);
    }
}
