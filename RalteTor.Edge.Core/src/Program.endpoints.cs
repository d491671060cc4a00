/*
 * Registers the local HTTP endpoints on the WebApplication as part of the partial Program class.
 * They cover pre-bill printing, printer and alarm-sound settings, station-ticket reprints, shift
 * policy, the shift lifecycle, the day report, outbox sync and diagnostics. Most handlers take
 * their services by injection, forward to one service call and turn the result into Ok or
 * NotFound, or into a JSON error with status 409, 422 or 503. The pre-bill handler runs the
 * longest chain: it checks the session state, loads open orders, computes discount offers, builds
 * the receipt and prints it. The settings PUT handlers share one pattern: the service returns an
 * Ok flag, and on failure the endpoint answers 422 with the error and the returned config or
 * settings.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

using RalteTor.Edge.Core;

public partial class Program
{
    /// <summary>
    /// Maps the pre-bill, printer, alarm-sound, shift-policy, shift and day-report routes; it is
    /// called once while the app is being set up.
    /// </summary>
    private static void MapPrinterAndShiftEndpoints(WebApplication app)
    {
        // Prints a pre-bill for an open session; the injected TimeProvider supplies the local time
        // used when discount offers are evaluated.
        app.MapPost("/api/local/sessions/{id:long}/prebill", async (long id, SessionService sessions, EdgeDbContext db, PrinterSettingsService printers, VisitDiscountService visitDiscounts, CustomerCampaignService campaigns, PromotionService promotions, TimeProvider clock, CancellationToken ct) =>
        {
            // The pre-bill must never include a phantom charge for a closed table.
            var status = await db.Sessions.AsNoTracking().Where(s => s.Id == id).Select(s => (SessionState?)s.Status).FirstOrDefaultAsync(ct);
            // Projecting Status to a nullable SessionState lets a missing session come back as
            // null, so it gets a 404 instead of being confused with a default enum value.
            if (status is null) return Results.NotFound();
            // Only Open and Paused sessions pass; every other state gets a 409 whose message
            // points to the receipt for closed bills in the history view.
            if (status is not (SessionState.Open or SessionState.Paused))
                return Results.Json(new { error = "Adisyon yalnız açık masa için yazdırılır; kapanmış hesap için Geçmiş Hesaplar'daki \"Fiş\"i kullanın." }, statusCode: StatusCodes.Status409Conflict);
            var view = await sessions.GetAsync(id, ct);
            // Only orders whose status string is exactly "open" are included, ordered by Id so the
            // receipt lists them in a stable order.
            var orders = await db.Orders.AsNoTracking().Include(o => o.Items)
                .Where(o => o.SessionId == id && o.Status == "open")
                .OrderBy(o => o.Id)
                .ToListAsync(ct);
            // Each line total is computed here as Quantity times UnitPrice, e.g. 3 × 12.50 gives
            // 37.50; items are ordered by Id within each order.
            var openOrders = orders.Select(o => new OrderView(o.Id, o.LocalUuid, o.TableId, o.SessionId, o.Total, o.Status,
                o.Items.OrderBy(i => i.Id).Select(i => new OrderItemView(i.Id, i.ProductId, i.Name, i.Quantity, i.UnitPrice, i.Quantity * i.UnitPrice)).ToList(),
                o.TransferredFromTable)).ToList();
            // FirstAsync throws rather than returning null if the session row disappears between
            // the status check and this load.
            var session = await db.Sessions.AsNoTracking().FirstAsync(s => s.Id == id, ct);
            // Offers are evaluated against the gross total of a breakdown built without any
            // discount, so the discount never reduces its own base.
            var offers = await Program.LoadDiscountOffersAsync(session, PreBill.Breakdown(view, openOrders).GrossTotal, null, false, visitDiscounts, campaigns, promotions, db, clock.GetLocalNow(), ct);
            // The receipt carries the default checkout discount lines, added up in the
            // breakdown's own subtotal/total.
            var discountLines = offers.DefaultCheckoutLines(PreBill.Breakdown(view, openOrders).GrossTotal);
            var printer = await printers.ResolveAsync(ct);
            // The breakdown is rebuilt with the summed discount lines, e.g. lines of 10 and 5 pass
            // 15 as the discount into the subtotal and total.
            var breakdown = PreBill.Breakdown(view, openOrders, discountLines.Sum(line => line.Amount));
            // The printed timestamp comes from the system clock, not from the injected
            // TimeProvider used for the offers above.
            var printedAt = DateTimeOffset.Now;
            var header = await SettingsService.ReceiptHeaderAsync(db, ct);
            var footer = await SettingsService.ReceiptFooterMessageAsync(db, ct);
            // The receipt is laid out for the resolved printer's column count, so the same data
            // can wrap differently on different printers.
            var content = ReceiptBuilder.BuildPreBill(view, breakdown, printedAt, header, footer, printer.Columns, discountLines);
            // The raw print result goes through printers.Logged before PrintResult shapes the
            // response, which also carries the printed content.
            var result = printers.Logged(await printer.Printer.PrintAsync(content, ct));
            return Program.PrintResult(result, content);
        });
        app.MapGet("/api/local/printer", async (string? role, PrinterSettingsService printers, CancellationToken ct) =>
        {
            // Normalize returns null for a role it does not recognise, and that case is answered
            // by UnknownPrinterRole.
            var printerRole = PrinterRoles.Normalize(role);
            return printerRole != null
                ? Results.Ok(await printers.GetAsync(printerRole, ct))
                : UnknownPrinterRole(role);
        });

        // Windows print queues for the printer settings page.
        app.MapGet("/api/local/printer/queues", (PrinterSettingsService printers) => {
            // Only Win32, missing-DLL and missing-entry-point failures are turned into a 503 with
            // the exception message; any other exception propagates.
            try { return Results.Ok(printers.ListQueues()); }
            catch (Exception exception) when (exception is Win32Exception or DllNotFoundException or EntryPointNotFoundException)
            { return Results.Json(new { error = "Windows yazıcıları okunamadı: " + exception.Message }, statusCode: StatusCodes.Status503ServiceUnavailable); }
        });
        app.MapPut("/api/local/printer", async (string? role, PrinterUpdateRequest? req, PrinterSettingsService printers, CancellationToken ct) =>
        {
            // A role in the query string takes precedence; the body's Role is used only when the
            // query has none.
            role ??= req?.Role;
            var printerRole = PrinterRoles.Normalize(role);
            if (printerRole == null)
                return UnknownPrinterRole(role);
            // On failure the 422 response carries both the error text and the config returned by
            // SaveAsync.
            var saved = await printers.SaveAsync(printerRole, req, ct);
            return saved.Ok
                ? Results.Ok(saved.Config)
                : Results.Json(new { error = saved.Error, config = saved.Config }, statusCode: StatusCodes.Status422UnprocessableEntity);
        });

        // Failed station tickets and their manual reprint.
        app.MapGet("/api/local/printer/station-failures", (StationTicketQueue stationTickets) => Results.Ok(stationTickets.Failures()));
        // A null reprint result means the failure entry is no longer listed, giving 404; on
        // success PrintResult gets an empty content string.
        app.MapPost("/api/local/printer/station-failures/{id:long}/reprint", async (long id, StationTicketService stationTickets, CancellationToken ct) => {
            var result = await stationTickets.ReprintAsync(id, ct);
            return result == null ? Results.Json(new { error = "Bu fiş artık listede yok; yeniden basılmış olabilir." }, statusCode: StatusCodes.Status404NotFound) : Program.PrintResult(result, string.Empty);
        });

        // Alarm melodisi ayarları. PUT yalnız başarıyla uygulanan ayarı döndürür;
        // geçersiz ayar 422 ile reddedilir.
        app.MapGet("/api/local/alarm-sound", async (AlarmSoundSettingsService alarms, CancellationToken ct) => {
            var settings = await alarms.GetAsync(ct);
            return Results.Ok(settings);
        });
        // The service decides validity; a rejected update returns 422 with the error and the
        // settings object from the save result.
        app.MapPut("/api/local/alarm-sound", async (AlarmSoundUpdateRequest req, AlarmSoundSettingsService alarms, CancellationToken ct) => {
            var saved = await alarms.SaveAsync(req, ct);
            return saved.Ok
                ? Results.Ok(saved.Settings)
                : Results.Json(new { error = saved.Error, settings = saved.Settings },
                    statusCode: StatusCodes.Status422UnprocessableEntity);
        });
        app.MapPost("/api/local/printer/test", async (string? role, PrinterUpdateRequest? req, PrinterSettingsService printers, EdgeDbContext db, ConfigSyncService config, CancellationToken ct) => {
            // As in the PUT route, the query role wins over the body's Role.
            role ??= req?.Role;
            string? printerRole = PrinterRoles.Normalize(role);
            if (printerRole == null)
                return UnknownPrinterRole(role);
            ActiveReceiptPrinter printer;
            // With no Mode in the body the saved config for the role is printed to; otherwise the
            // request is validated as a prospective config and used without saving, so a setup can
            // be tested first.
            if (string.IsNullOrWhiteSpace(req?.Mode))
            {
                printer = await printers.ResolveAsync(
                    await printers.GetAsync(printerRole, ct), ct);
            }
            else
            {
                // Validate returns a null config when the request is invalid, and its second item
                // then holds the error text sent back with 422.
                var (prospective, printerText) = printers.Validate(printerRole, req);
                if (prospective == null)
                    return Results.Json(new { error = printerText }, statusCode: StatusCodes.Status422UnprocessableEntity);
                printer = await printers.ResolveAsync(prospective, ct);
            }
            // An unconfigured printer is described as writing to a file; a configured one shows
            // its target and paper width in mm.
            var target = printer.Config.Configured
                ? $"{PrinterStatusText.Target(printer.Config)} ({printer.Config.Width} mm)"
                : "yazıcı yok (dosyaya kaydediliyor)";
            string content;
            // Only the "receipt" role gets the full test receipt with the header and brand; every
            // other normalised role gets a station test ticket.
            if (printerRole == "receipt")
            {
                var header = await SettingsService.ReceiptHeaderAsync(db, ct);
                content = ReceiptBuilder.BuildTestReceipt(header, target, printer.Config.Width, DateTimeOffset.Now, await config.GetBrandAsync(ct));
            }
            else
            {
                content = ReceiptBuilder.BuildStationTestTicket(printerRole, target, printer.Config.Width, DateTimeOffset.Now);
            }
            var result = printers.Logged(await printer.Printer.PrintAsync(content, ct));
            return Program.PrintResult(result, content);
        });

        // Vardiya politikası ayarları.
        app.MapGet("/api/local/shift-policy", async (ShiftPolicySettingsService shiftPolicy, CancellationToken ct) => {
            var policy = await shiftPolicy.GetAsync(ct);
            return Results.Ok(policy);
        });
        app.MapPut("/api/local/shift-policy", async (ShiftPolicyUpdateRequest req, ShiftPolicySettingsService shiftPolicy, CancellationToken ct) => {
            // A null body gets a 400 before the service is called.
            if (req == null)
                return Results.BadRequest(new { error = "Vardiya politikası güncelleme gövdesi zorunludur." });
            var view = await shiftPolicy.SaveAsync(req, ct);
            return Results.Ok(view);
        });

        // Shifts: current, recent, movements, handover, open, cash in/out, close.
        app.MapGet("/api/local/shifts/current", async (ShiftService shifts, CancellationToken ct) => {
            var current = await shifts.CurrentAsync(ct);
            return Results.Ok(current);
        });
        app.MapGet("/api/local/shifts", async (ShiftService shifts, CancellationToken ct) => {
            // The recent-shifts list is requested with a fixed limit of 20.
            var recent = await shifts.ListAsync(20, ct);
            return Results.Ok(recent);
        });
        app.MapGet("/api/local/shifts/{id:long}", async (long id, ShiftService shifts, CancellationToken ct) => {
            var shift = await shifts.GetAsync(id, ct);
            // A null shift gives 404; the movement routes below return whatever list the service
            // produces.
            return shift != null ? Results.Ok(shift) : Results.NotFound();
        });
        app.MapGet("/api/local/shifts/{id:long}/movements", async (long id, ShiftService shifts, CancellationToken ct) => {
            var moves = await shifts.MovementsAsync(id, ct);
            return Results.Ok(moves);
        });
        app.MapGet("/api/local/shifts/{id:long}/out-of-shift", async (long id, ShiftService shifts, CancellationToken ct) => {
            var moves = await shifts.OutOfShiftMovementsAsync(id, ct);
            return Results.Ok(moves);
        });

        // Vardiya teslimi: sayılan nakitle bu vardiya devredilir; devralan personel
        // açılış kasasıyla yeni vardiyayı alır.
        app.MapPost("/api/local/shifts/{id:long}/handover", async (long id, ShiftHandoverRequest req, ShiftService shifts, OverrideService ov, EdgeDbContext db, CancellationToken ct) => {
            // The name from the request is the default; a verified PIN below can replace it with
            // the credential owner's name.
            var incomingName = req.IncomingName;
            // Optional identity check: the incoming operator proves themselves by PIN and
            // must hold cash.manage; the handover then carries their name.
            if (!string.IsNullOrWhiteSpace(req.IncomingPin))
            {
                // The PIN must verify and its holder must be able to elevate to cash.manage;
                // either failure gives a 400 before any shift change is made.
                var elevated = await ov.VerifyLoginAsync(req.IncomingPin, ct);
                if (!elevated.Ok)
                    return Results.BadRequest(new { error = "Devralan personelin PIN'i gecersiz." });
                if (!elevated.CanElevate("cash.manage"))
                    return Results.BadRequest(new { error = "Devralan personelin kasa (vardiya) yetkisi yok." });
                // If the login has no UserId or no credential row is found, the name from the
                // request is kept.
                var owner = elevated.UserId is { } ownerId
                    ? await db.OverrideCredentials.FindAsync([ownerId], ct) : null;
                incomingName = owner?.Name ?? incomingName;
            }
            // The counted cash closes out this shift and the opening float starts the incoming
            // one, both inside HandoverAsync.
            return Results.Ok(await shifts.HandoverAsync(id, req.CountedCash, incomingName, req.OpeningFloat, ct));
        });
        app.MapPost("/api/local/shifts", async (OpenShiftRequest req, ShiftService shifts, CancellationToken ct) => {
            var shift = await shifts.OpenAsync(req.OpenedBy, req.OpeningFloat, ct);
            return Results.Ok(shift);
        });
        app.MapPost("/api/local/shifts/{id:long}/cash", async (long id, CashMovementRequest req, ShiftService shifts, CancellationToken ct) => {
            // The request's MutationId is passed through to the service along with amount, type
            // and note.
            var shift = await shifts.CashMovementAsync(id, req.Amount, req.Type, req.Note, ct, req.MutationId);
            return Results.Ok(shift);
        });
        app.MapPost("/api/local/shifts/{id:long}/close", async (long id, CloseShiftRequest req, ShiftService shifts, CancellationToken ct) => {
            var shift = await shifts.CloseAsync(id, req.CountedCash, ct);
            return Results.Ok(shift);
        });

        // Day report (Z report).
        app.MapGet("/api/local/reports/summary", async (ReportService reports, DateTime? date, CancellationToken ct) => {
            // The date is optional and passed through as null when absent, leaving the choice of
            // day to the service.
            var summary = await reports.SummaryAsync(date, ct);
            return Results.Ok(summary);
        });
    }

    /// <summary>
    /// Maps the outbox sync controls and the diagnostic routes.
    /// </summary>
    private static void MapSyncAndDiagnosticsEndpoints(WebApplication app)
    {
        app.MapPost("/api/local/sync/now", async (SyncService sync, CancellationToken ct) =>
        {
            return Results.Ok(await sync.FlushAsync(ct));
        });
        app.MapGet("/api/local/sync/status", async (SyncService sync, CancellationToken ct) =>
        {
            return Results.Ok(await sync.StatusAsync(ct));
        });
        app.MapGet("/api/local/sync/outbox/skipped", async (SyncService sync, CancellationToken ct) =>
        {
            return Results.Ok(await sync.SkippedDetailsAsync(ct));
        });
        // Without a take value the 10 most recent log entries are requested.
        app.MapGet("/api/local/sync/log", async (SyncService sync, int? take, CancellationToken ct)
            => Results.Ok(await sync.RecentLogsAsync(take ?? 10, ct)));
        app.MapPost("/api/local/sync/verify-chain", async (SyncService sync, CancellationToken ct) =>
        {
            return Results.Ok(await sync.VerifyChainAsync(ct));
        });
        app.MapPost("/api/local/sync/outbox/requeue-skipped", async (RequeueSkippedRequest? req, SyncService sync, ActivityLogService activity, EdgeDbContext db, ILoggerFactory logs, CancellationToken ct) =>
        {
            // A null body or an empty Ids list becomes null, which the service and the messages
            // below treat as "all skipped events".
            var ids = req?.Ids is { Count: > 0 } sel ? sel : null;
            var requeued = await sync.RequeueSkippedAsync(ids, ct);
            // The activity message records the returned count and, for a selection, how many ids
            // were sent.
            await activity.LogAsync("sync.outbox_requeued", ids == null ? $"Ölü kuyruktaki {requeued} olay yeniden kuyruğa alındı (tümü)" : $"Ölü kuyruktaki {requeued} olay yeniden kuyruğa alındı (seçilen {ids.Count} kayıt)", ct: ct);
            // The context is saved after the activity entry is recorded, before the warning log
            // and the response.
            await db.SaveChangesAsync(ct);
            // The warning lists the selected ids joined by commas, or the word for "all" when no
            // selection was given.
            logs.CreateLogger("Sync").LogWarning("Olu kuyruktan {Count} olay yeniden kuyruga alindi (secim: {Scope}).", requeued, ids == null ? "tumu" : string.Join(',', ids));
            return Results.Ok(new
            {
                requeued = requeued
            });
        });
        app.MapPost("/api/local/sync/outbox/dismiss-skipped", async (RequeueSkippedRequest? req, SyncService sync, ActivityLogService activity, EdgeDbContext db, ILoggerFactory logs, CancellationToken ct) =>
        {
            // Same selection rule as requeue: null or empty Ids means every skipped event is
            // dismissed.
            var ids = req?.Ids is { Count: > 0 } sel ? sel : null;
            var dismissed = await sync.DismissSkippedAsync(ids, ct);
            await activity.LogAsync("sync.outbox_dismissed", ids == null ? $"Ölü kuyruktaki {dismissed} olay kapatıldı (buluta gönderilmeyecek, tümü)" : $"Ölü kuyruktaki {dismissed} olay kapatıldı (buluta gönderilmeyecek, seçilen {ids.Count} kayıt)", ct: ct);
            await db.SaveChangesAsync(ct);
            logs.CreateLogger("Sync").LogWarning("Olu kuyruktan {Count} olay kapatildi (secim: {Scope}).", dismissed, ids == null ? "tumu" : string.Join(',', ids));
            return Results.Ok(new
            {
                dismissed = dismissed
            });
        });
        // Without a take value the 100 most recent buffered entries are returned.
        app.MapGet("/api/local/diag/errors", (InMemoryLogBuffer logs, int? take) => Results.Ok(logs.Recent(take ?? 100)));

        // Pricing snapshot diagnostics for a session.
        app.MapGet("/api/local/diag/sessions/{id:long}/pricing", async (HttpContext ctx, long id, SessionService sessions, CancellationToken ct) => {
            // The pricing snapshot inspection is run with the operator resolved from the current
            // HTTP context.
            return Results.Ok(await sessions.InspectPricingSnapshotAsync(id, Program.ResolveOperator(ctx), ct));
        });
    }
}
