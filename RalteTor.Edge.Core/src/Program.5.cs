/*
 * Top-level startup for the edge service: it builds the web host, runs it as a Windows service
 * with Serilog logging, registers the feature services in dependency injection, maps the
 * minimal-API HTTP endpoints onto them, and then runs until shutdown. Services must be registered
 * on the builder before Build, and all routes are mapped on the built app before RunAsync. Most
 * handlers only bind route, query or body values, call one injected service and wrap its result in
 * a 200 response. The few with their own logic pick between status codes, fill in defaults or log
 * a refusal before failing. Singleton services are shared across every request, while scoped ones
 * are created fresh per request.
 */
using System.Text;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using RalteTor.Edge.Agent.Protocol;
using RalteTor.Edge.Core;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using Serilog;
using Serilog.Events;

var builder = WebApplication.CreateBuilder(args);

// Giving the service a name matters only when the process is hosted by the Windows Service Control
// Manager; when started from a console this call leaves hosting unchanged.
builder.Host.UseWindowsService(o => { o.ServiceName = "RalteTor"; });
// The two overrides read the standard ASP.NET "Logging:LogLevel" keys and fall back to Warning
// when a key is absent, so framework and EF Core chatter stays quiet by default; Serilog's own
// configuration section is applied after them.
builder.Host.UseSerilog((context, services, config) => config
    .MinimumLevel.Override("Microsoft.AspNetCore", context.Configuration.GetValue("Logging:LogLevel:Microsoft.AspNetCore", LogEventLevel.Warning))
    .MinimumLevel.Override("Microsoft.EntityFrameworkCore", context.Configuration.GetValue("Logging:LogLevel:Microsoft.EntityFrameworkCore", LogEventLevel.Warning))
    .ReadFrom.Configuration(context.Configuration)
    .Enrich.FromLogContext());

builder.Services.AddRalteTorEdge(builder.Configuration);
// These seven services live for the whole process and are shared by every request, so anything
// they hold is shared state and they cannot take scoped services such as a per-request DbContext
// directly in their constructors.
builder.Services.AddSingleton<PrepaidService>();
builder.Services.AddSingleton<TableMergeService>();
builder.Services.AddSingleton<BulkTableMergeService>();
builder.Services.AddSingleton<TableMoveService>();
builder.Services.AddSingleton<TableTransferService>();
builder.Services.AddSingleton<PartialPaymentService>();
builder.Services.AddSingleton<CashbookService>();
// Scoped registrations get a new instance per HTTP request, which lets them depend on
// request-scoped services.
builder.Services.AddScoped<EodControlService>();
builder.Services.AddScoped<DailyReportService>();
builder.Services.AddScoped<ManagerMessageService>();
builder.Services.AddScoped<CrmService>();
builder.Services.AddScoped<ServiceCallService>();
builder.Services.AddScoped<ProductMappingService>();

var app = builder.Build();

app.MapGet("/health", () => Results.Ok(new { ok = true, service = "RalteTor.Edge" }));

// When no program is configured the client still gets 200, with a placeholder marking the feature
// unsupported and carrying an empty tier list, so callers never have to handle a null body.
app.MapGet("/api/visit-discount", async (VisitDiscountService s, CancellationToken ct) =>
{
    var program = await s.GetProgramAsync(ct);
    return program is null ? Results.Ok(new { supported = false, pending = false, tiers = Array.Empty<object>() })
        : Results.Ok(program);
});
// Handlers that return the task directly let minimal APIs serialize the awaited value as JSON with
// status 200.
app.MapGet("/api/settings/loyalty", (LoyaltySettingsService s, CancellationToken ct) => s.GetLoyaltyAsync(ct));
app.MapPost("/api/settings/loyalty", async (LoyaltyProgramSaveRequest req, LoyaltySettingsService s, CancellationToken ct) =>
    await s.SaveLoyaltyAsync(req, ct));
// Unlike /api/visit-discount, this returns the service result unchanged, with no placeholder when
// there is no program.
app.MapGet("/api/settings/visit-discount", (VisitDiscountService s, CancellationToken ct) => s.GetProgramAsync(ct));
// Reads of the visit-discount program go through VisitDiscountService, but saves go through
// LoyaltySettingsService.
app.MapPost("/api/settings/visit-discount", async (VisitDiscountProgramSaveRequest req, LoyaltySettingsService s, CancellationToken ct) =>
    await s.SaveVisitDiscountAsync(req, ct));
// The route segment is turned into a permission by ApproverPermissionForKind, and that permission
// is passed as the last argument of the static approvers query.
app.MapGet("/api/settings/approvers/{kind}", (string kind, EdgeDbContext db, StationContext station, CancellationToken ct) =>
        LoyaltySettingsService.ApproversAsync(db, station, ct, LoyaltySettingsService.ApproverPermissionForKind(kind)));
app.MapPost("/api/settings/approval-code", async (ApprovalCodeSetRequest req, LoyaltySettingsService s, CancellationToken ct) =>
    await s.SetApprovalCodeAsync(req, ct));
app.MapGet("/api/storage/deep-stats", (EdgeDbContext db, StationContext station, CancellationToken ct) =>
    OperationalStorageService.ComputeDeepStatsAsync(db, station, ct));
// Deep reset is a static helper that also receives CardSystemIdService alongside the database and
// station context.
app.MapPost("/api/storage/deep-reset", (OperationalStorageService.DeepResetRequest req, EdgeDbContext db, CardSystemIdService ids, StationContext station, CancellationToken ct) =>
    OperationalStorageService.DeepResetAsync(req, db, ids, station, ct));

// Prints a test cafe-loyalty receipt. A 409 with a message to check the internet connection comes
// back when no cafe code has arrived from the cloud yet. Otherwise the resolved printer's column
// count sets the receipt width, header, footer and brand come from settings and config, and the
// print result is logged before being returned with the receipt's plain text.
app.MapPost("/api/loyalty/test-fis", async (EdgeDbContext db, LoyaltyService loyalty, PrinterSettingsService printers, ConfigSyncService config, CancellationToken ct) =>
{
    var cafeCode = await EnsureCafeCodeAsync(loyalty, ct);
    if (cafeCode is null)
        return Results.Conflict(new { error = "Kafe kodu henüz buluttan gelmedi. İnternet bağlantısını kontrol edip birkaç dakika sonra tekrar deneyin." });

    // The printer is resolved only after the cafe code check passes, so a missing code never
    // touches the printer.
    var printer = await printers.ResolveAsync(ct);
    var header = await SettingsService.ReceiptHeaderAsync(db, ct);
    var footer = await SettingsService.ReceiptFooterMessageAsync(db, ct);
    var columns = printer.Columns;
    var brand = await config.GetBrandAsync(ct);
    var receipt = ReceiptBuilder.BuildCafeLoyaltyReceipt(header, cafeCode, footer, columns, brand);
    var result = printers.Logged(await printer.Printer.PrintWithQrAsync(receipt, ct));
    return ReceiptActionResult(result, receipt.PlainText);
});
// Returns the cafe code without printing: the code, the tenant name and a base64 PNG QR image of
// the code for display.
app.MapPost("/api/loyalty/test-kod", async (EdgeDbContext db, LoyaltyService loyalty, CancellationToken ct) =>
{
    var cafeCode = await EnsureCafeCodeAsync(loyalty, ct);
    if (cafeCode is null)
        return Results.Conflict(new { error = "Kafe kodu henüz buluttan gelmedi. İnternet bağlantısını kontrol edip birkaç dakika sonra tekrar deneyin." });

    // FindAsync looks up the Meta row by primary key; when no "cloud.tenantName" row exists it
    // yields null and the tenant name in the response is null.
    var meta = await db.Meta.FindAsync(new object[] { "cloud.tenantName" }, ct);
    return Results.Ok(new CafeQrDto(cafeCode, meta?.Value, Convert.ToBase64String(QrImage.Png(cafeCode, 12))));
});
app.MapGet("/api/customer-inbox", async (CustomerInboxService inbox, CancellationToken ct) =>
    Results.Ok(await inbox.ListAsync(ct)));
app.MapPost("/api/customer-inbox/{id:long}/approve-order", async (long id, CustomerInboxService inbox, CancellationToken ct) =>
    Results.Ok(await inbox.ApproveOrderAsync(id, ct)));
// The body is optional; with no body the reason passed to RejectAsync is null.
app.MapPost("/api/customer-inbox/{id:long}/reject", async (long id, CustomerInboxRejectRequest? req, CustomerInboxService inbox, CancellationToken ct) =>
    Results.Ok(await inbox.RejectAsync(id, req?.Reason, ct)));
app.MapPost("/api/customer-inbox/{id:long}/complete", async (long id, CustomerInboxService inbox, CancellationToken ct) =>
    Results.Ok(await inbox.CompleteAsync(id, ct)));
app.MapPost("/api/customer-inbox/{id:long}/open-table", async (long id, CustomerInboxOpenRequest req, CustomerInboxService inbox, CancellationToken ct) =>
    Results.Ok(await inbox.OpenTableAsync(id, req, ct)));
// With no body, or no payment method in it, an empty string is passed rather than null.
app.MapPost("/api/customer-inbox/{id:long}/approve-tournament", async (long id, CustomerInboxTournamentApproveRequest? req, CustomerInboxService inbox, CancellationToken ct) =>
    Results.Ok(await inbox.ApproveTournamentJoinAsync(id, req?.PaymentMethod ?? string.Empty, ct)));
// The waiting filter defaults to true when the query parameter is omitted.
app.MapGet("/api/waiting", async (WaitingService s, bool? waiting, CancellationToken ct) =>
    Results.Ok(await s.ListAsync(waiting ?? true, ct)));
app.MapGet("/api/waiting/count", async (WaitingService s, CancellationToken ct) =>
    Results.Ok(new { waiting = await s.CountAsync(ct) }));
app.MapPost("/api/waiting", async (CreateWaitingRequest req, WaitingService s, CancellationToken ct) =>
    Results.Ok(await s.CreateAsync(req.CustomerName, req.Phone, req.PartySize, req.Notes, ct)));
// The three transition routes differ only in the status string and activity key passed; note the
// stored status uses an underscore ("no_show") while the route uses a hyphen.
app.MapPost("/api/waiting/{id:long}/seated", async (long id, WaitingService s, CancellationToken ct) =>
    Results.Ok(await s.TransitionAsync(id, "seated", "waiting.seated", ct)));
app.MapPost("/api/waiting/{id:long}/cancelled", async (long id, WaitingService s, CancellationToken ct) =>
    Results.Ok(await s.TransitionAsync(id, "cancelled", "waiting.cancelled", ct)));
app.MapPost("/api/waiting/{id:long}/no-show", async (long id, WaitingService s, CancellationToken ct) =>
    Results.Ok(await s.TransitionAsync(id, "no_show", "waiting.no_show", ct)));

app.MapPost("/api/iplog", async (IpLogIngestRequest req, IpLogService s, CancellationToken ct) =>
    Results.Ok(await s.IngestAsync(req, ct)));
app.MapGet("/api/iplog", async (IpLogService s, DateTime? date, CancellationToken ct) =>
    Results.Ok(await s.ListAsync(date, ct)));
// The export reuses the same list as GET /api/iplog for the given date and sends it as a UTF-8 CSV
// download named iplog.csv; Encoding.UTF8.GetBytes adds no byte-order mark.
app.MapGet("/api/iplog/export", async (IpLogService s, DateTime? date, CancellationToken ct) =>
    Results.File(Encoding.UTF8.GetBytes(IpLogService.BuildCsv(await s.ListAsync(date, ct))),
        "text/csv", "iplog.csv"));

app.MapGet("/api/terminal-state", async (TerminalStateService s, CancellationToken ct) =>
    Results.Ok(await s.GetAllAsync(ct)));
app.MapGet("/api/terminal-state/{stationId:long}", async (long stationId, TerminalStateService s, CancellationToken ct) =>
{
    var state = await s.GetAsync(stationId, ct);
    // A null state for the station becomes 404 instead of a 200 with an empty body.
    return state is null ? Results.NotFound() : Results.Ok(state);
});
app.MapPost("/api/terminal-state/{stationId:long}/status", async (long stationId, TerminalStatusRequest req, TerminalStateService s, CancellationToken ct) =>
    Results.Ok(await s.ForceStatusAsync(stationId, req.Status, ct)));
// Commands are queued through AgentService rather than TerminalStateService, so this route does
// not itself change the stored terminal state.
app.MapPost("/api/terminal-state/{stationId:long}/command", async (long stationId, TerminalCommandRequest req, AgentService agents, CancellationToken ct) =>
    Results.Ok(await agents.QueueStationCommandAsync(stationId, req.Kind, req.Message, ct)));

app.MapPost("/api/tickets/generate", async (GenerateTicketsRequest req, TicketService s, CancellationToken ct) =>
    Results.Ok(await s.GenerateAsync(req, ct)));
app.MapGet("/api/tickets", async (TicketService s, string? status, CancellationToken ct) =>
    Results.Ok(await s.ListAsync(status, ct)));
app.MapGet("/api/tickets/{barcode}", async (string barcode, TicketService s, CancellationToken ct) =>
    Results.Ok(await s.FindByBarcodeAsync(barcode, ct)));
app.MapPost("/api/tickets/{barcode}/sell", async (string barcode, SellTicketRequest req, TicketService s, CancellationToken ct) =>
    Results.Ok(await s.SellAsync(barcode, req.PaymentMethod, ct)));
app.MapPost("/api/tickets/{barcode}/redeem", async (string barcode, RedeemTicketRequest req, TicketService s, CancellationToken ct) =>
    Results.Ok(await s.RedeemAsync(barcode, req.TableId, req.TariffId, ct)));
app.MapPost("/api/tickets/{barcode}/expire", async (string barcode, TicketService s, CancellationToken ct) =>
    Results.Ok(await s.ExpireAsync(barcode, ct)));

app.MapGet("/api/system/policy", async (ConfigSyncService config, CancellationToken ct) =>
{
    // Four policy values are list-shaped and go through FileListValueParser, while usbMode is a
    // single string that defaults to "allow" when the meta key is missing.
    var domains = FileListValueParser(await config.GetMetaAsync("policy.blockedDomains", ct));
    var banned = FileListValueParser(await config.GetMetaAsync("policy.bannedPrograms", ct));
    var usbMode = await config.GetMetaAsync("policy.usbMode", ct) ?? "allow";
    var words = FileListValueParser(await config.GetMetaAsync("policy.wordFilter", ct));
    var protectedPaths = FileListValueParser(await config.GetMetaAsync("policy.protectedPaths", ct));
    return Results.Ok(new { blockedDomains = domains, bannedPrograms = banned, usbMode, wordFilter = words, protectedPaths });
});
app.MapGet("/api/system/checkout-visibility", async (ConfigSyncService config, CancellationToken ct) =>
    Results.Ok(await config.GetCheckoutVisibilityAsync(ct)));
app.MapGet("/api/system/approval-policy", async (ConfigSyncService config, CancellationToken ct) =>
    Results.Ok(await config.GetApprovalPolicyAsync(ct)));

app.MapGet("/api/settings", async (SettingsService settings, CancellationToken ct) =>
    Results.Ok(await settings.GetAsync(ct)));
app.MapPost("/api/settings/loyalty-policy", (LoyaltyPolicySaveRequest req, LoyaltySettingsService loyaltySettings, SettingsService settings, CancellationToken ct) =>
    loyaltySettings.SaveVerificationPolicyAsync(req, settings, ct));
// A failed apply becomes 422 carrying the error and the settings view, while success returns the
// whole save result with 200.
app.MapPost("/api/settings", async (SettingsUpdateRequest req, SettingsService settings, CancellationToken ct) =>
{
    var saveResult = await settings.ApplyAsync(req.Changes, ct);
    return saveResult.Ok
        ? Results.Ok(saveResult)
        : Results.Json(new { error = saveResult.Error, view = saveResult.View }, statusCode: 422);
});

// The station session is whatever the pipeline stored in HttpContext.Items under "stationSession";
// the "as" cast yields null when it is missing or of another type, and that null is passed on.
app.MapGet("/api/staff", async (HttpContext ctx, StaffService staff, CancellationToken ct) =>
    Results.Ok(await staff.ListAsync(ctx.Items["stationSession"] as StationSession, ct)));
app.MapPost("/api/staff/{id:long}", async (HttpContext ctx, long id, StaffUpdateRequest req, StaffService staff, ActivityLogService activity, EdgeDbContext db, CancellationToken ct) =>
{
    var station = ctx.Items["stationSession"] as StationSession;
    // The refusal check runs before any update. A non-null message means the edit is denied: the
    // denial is logged, saved, and then thrown as an exception.
    var refusal = await staff.RefusalAsync(station, id, req.IsActive, ct);
    if (refusal is not null)
    {
        await activity.LogAsync("staff.edit.denied", $"Personel düzenlemesi REDDEDİLDİ (hedef #{id}): {refusal}", cancellationToken: ct);
        // SaveChangesAsync must run before the throw so the denial entry is written; without it
        // the logged activity would be lost when the exception leaves the handler.
        await db.SaveChangesAsync(ct);
        throw new InvalidOperationException(refusal);
    }

    // Approval PIN fields are passed after the cancellation token, as trailing arguments of
    // UpdateAsync.
    var view = await staff.UpdateAsync(station, id, req.Name, req.IsActive, req.Pin, ct, req.ApprovalPin, req.ClearApprovalPin);
    return Results.Ok(view);
});

app.MapGet("/api/rentals/devices", async (RentalService rentals, CancellationToken ct) =>
    Results.Ok(await rentals.ListDevicesAsync(ct)));
// Without the open query parameter all rentals are listed, because the filter defaults to false.
app.MapGet("/api/rentals", async (RentalService rentals, bool? open, CancellationToken ct) =>
    Results.Ok(await rentals.ListRentalsAsync(open ?? false, ct)));
// The ID number is passed after the cancellation token, as a trailing argument of RentAsync.
app.MapPost("/api/rentals", async (RentRequest req, RentalService rentals, CancellationToken ct) =>
    Results.Ok(await rentals.RentAsync(req.DeviceId, req.CustomerName, req.Amount, req.DueMinutes, req.Phone, ct, req.IdNumber)));
app.MapGet("/api/rentals/unpaid", async (RentalService rentals, CancellationToken ct) =>
    Results.Ok(await rentals.ListUnpaidAsync(ct)));
app.MapPost("/api/rentals/{id:long}/return", async (long id, ReturnRentalRequest req, RentalService rentals, CancellationToken ct) =>
    Results.Ok(await rentals.ReturnAsync(id, req.ExtraFee, req.ReturnCondition, ct)));
app.MapPost("/api/rentals/{id:long}/pay", async (long id, MarkRentalPaidRequest req, RentalService rentals, CancellationToken ct) =>
    Results.Ok(await rentals.MarkPaidAsync(id, req.PaymentMethod, ct)));

// Backup routes call BackupService synchronously; a manual run is tagged "manual".
app.MapPost("/api/backup/run", (BackupService backup) => Results.Ok(backup.CreateBackup("manual")));
app.MapGet("/api/backup/list", (BackupService backup) => Results.Ok(backup.ListBackups()));
// The requested path is echoed back next to the validity flag so the caller can match results to
// requests.
app.MapPost("/api/backup/verify", (VerifyBackupRequest req, BackupService backup) =>
    Results.Ok(new { path = req.Path, valid = backup.VerifyBackup(req.Path) }));
app.MapPost("/api/system/update-check", (UpdateCheckSignal signal) =>
{
    // RequestNow only signals that a check is wanted; the response reports acceptance, not the
    // outcome of any check.
    signal.RequestNow();
    return Results.Ok(new { accepted = true });
});
app.MapPost("/api/system/update-download", async (UpdateDownloadService downloads, CancellationToken ct) =>
    Results.Ok(await downloads.DownloadAndStageAsync(ct)));

// The dry run evaluates the signed command against the current UTC time taken when the request is
// handled.
app.MapPost("/api/agent/dry-run", (SignedAgentCommand cmd, AgentCommandService agentCommands) =>
    Results.Ok(agentCommands.DryRun(cmd, DateTimeOffset.UtcNow)));

app.MapGet("/api/reservations", async (ReservationService res, bool? upcoming, CancellationToken ct) =>
    Results.Ok(await res.ListAsync(upcoming ?? true, ct)));
// Only creation passes the client's MutationId; the update route below does not forward it.
app.MapPost("/api/reservations", async (ReservationRequest req, ReservationService res, CancellationToken ct) =>
    Results.Ok(await res.CreateAsync(req.TableId, req.CustomerName, req.Phone, req.ReservedAt, req.PartySize, req.Note, req.DurationMinutes, ct, req.MutationId)));
app.MapPut("/api/reservations/{id:long}", async (long id, ReservationRequest req, ReservationService res, CancellationToken ct) =>
    Results.Ok(await res.UpdateAsync(id, req.TableId, req.CustomerName, req.Phone, req.ReservedAt, req.PartySize, req.Note, req.DurationMinutes, ct)));
app.MapPost("/api/reservations/{id:long}/cancel", async (long id, ReservationService res, CancellationToken ct) =>
    Results.Ok(await res.CancelAsync(id, ct)));
app.MapPost("/api/reservations/{id:long}/release-table", async (long id, ReservationService res, CancellationToken ct) =>
    Results.Ok(await res.ReleaseTableAsync(id, ct)));

// These extension methods map the route groups for the feature services registered as singletons
// and scoped services above.
app.MapPrepaidEndpoints();
app.MapTableMergeEndpoints();
app.MapBulkTableMergeEndpoints();
app.MapTableMoveEndpoints();
app.MapTableTransferEndpoints();
app.MapPartialPaymentEndpoints();
app.MapCashbookEndpoints();
app.MapEodControlEndpoints();
app.MapDailyReportEndpoints();
app.MapManagerMessageEndpoints();
app.MapCrmEndpoints();
app.MapServiceCallEndpoints();
app.MapSnackMissingEndpoints();
app.MapProductMappingEndpoints();
app.MapPrinterServiceEndpoints();

// SeedManager.ClearRuntime is registered to run once the host has fully stopped.
app.Lifetime.ApplicationStopped.Register(TestHost.SeedManager.ClearRuntime);

app.MapDiagnosticsEndpoints();
// The web fallback is mapped after all API routes and diagnostics.
app.MapWebFallback();

// The finally block makes sure CloseAndFlushAsync runs even if RunAsync throws, so buffered log
// events are written before the process exits.
try
{
    Log.Information("RalteTor.Edge ayakta (ham port)");
    await app.RunAsync();
}
finally
{
    await Log.CloseAndFlushAsync();
}
