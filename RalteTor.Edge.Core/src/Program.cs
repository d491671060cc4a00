/*
 * Runs the edge core as a local ASP.NET Core minimal-API host that can also run as a Windows
 * service. Content root, web root and log paths are fixed to one root folder, Serilog is
 * configured, and the domain, cloud and console services are registered. Before listening, a
 * one-time bootstrap runs in its own scope; a failure there is logged, not thrown. Three
 * middlewares then run in order on each request: exception-to-status translation, a loopback-only
 * gate and a permission gate. The permission gate stores the caller's session in HttpContext.Items
 * for later endpoints. The remaining route groups are mapped before the host runs.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using RalteTor.Edge.Core;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

// UTF-8 konsol: Türkçe log satırları ekranda bozuk çıkmasın.
try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch { /* headless */ }

// This bootstrap logger covers only the time before the host is built; UseSerilog below replaces
// it with the configured pipeline.
Log.Logger = new LoggerConfiguration()
    .WriteTo.Console()
    .CreateBootstrapLogger();

// Windows Hizmeti olarak çalışabilmek için İÇERİK KÖKÜ exe'nin dizinine SABİTLENİR
// (Hizmet modunda çalışma dizini System32'dir; göreli "Data\...", "Web\..." o dizinde
// aranıp hem DB hem statik dosyalar kaybolurdu). Test/host: RALTETOR_EDGE_CORE_ROOT.
var coreRoot = Environment.GetEnvironmentVariable("RALTETOR_EDGE_CORE_ROOT")
               ?? AppContext.BaseDirectory;

// ContentRootPath and WebRootPath both come from coreRoot, so static files are served from the Web
// folder beside the database and logs, whatever the process working directory is.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = coreRoot,
    WebRootPath = Path.Combine(coreRoot, "Web"),
});

// The UI and the agent call Core on this port unless --urls / ASPNETCORE_URLS names another.
if (string.IsNullOrWhiteSpace(builder.Configuration["Urls"]))
    builder.WebHost.UseUrls($"http://127.0.0.1:{LocalApiPort.Default}");

// UseWindowsService only changes lifetime and logging behaviour when the process is actually
// started by the service manager. Serilog writes to four places: configuration-defined sinks, the
// console, the in-memory buffer resolved from DI, and a daily rolling file. The rolling file sink
// inserts the date after the hyphen, giving one edge-core-<date>.log per day, and keeps at most 14
// such files.
builder.Host
    .UseWindowsService(o => o.ServiceName = "RalteTor Edge Core")
    .UseSerilog((ctx, services, cfg) => cfg
        .ReadFrom.Configuration(ctx.Configuration)
        .WriteTo.Console()
        .WriteTo.Sink(services.GetRequiredService<InMemoryLogBuffer>())
        .WriteTo.File(Path.Combine(coreRoot, "Logs", "edge-core-.log"),
            rollingInterval: RollingInterval.Day,
            retainedFileCountLimit: 14));

// --- Servisler ---
builder.Services.AddEdgeData();
AddStartServices(builder.Services, coreRoot);
// The container resolves a single service from the last registration of its type, so the order of
// these calls matters only where a type is registered more than once.
builder.Services.AddCatalogServices().AddCustomerServices();
builder.Services.AddSessionServices();
builder.Services.AddOpsServices().AddDeviceServices();
AddCloudServices(builder.Services);
builder.Services.AddScoped<BootstrapService>();
builder.Services.AddScoped<SessionCodeImportService>();
builder.Services.AddScoped<OpenSessionValidator>();
builder.Services.AddScoped<ClosedModuleRecordService>();
builder.Services.AddScoped<DiningSessionService>();
builder.Services.AddScoped<AutoChargeService>();
// The receipts folder is built from AppContext.BaseDirectory, not coreRoot, so
// RALTETOR_EDGE_CORE_ROOT does not move it.
builder.Services.AddSingleton<ReceiptPrinterFactory>(sp => new ReceiptPrinterFactory(
    sp.GetRequiredService<IPrintSpooler>(),
    Path.Combine(AppContext.BaseDirectory, "receipts"),
    new ReceiptLogoCache(sp.GetRequiredService<ILogger<ReceiptLogoCache>>())));
// StationTicketQueue takes the same ReceiptPrinterFactory singleton as every other consumer, so
// both share one receipts folder and logo cache.
builder.Services.AddSingleton<StationTicketQueue>(sp => new StationTicketQueue(
    sp.GetRequiredService<ReceiptPrinterFactory>(),
    sp.GetRequiredService<ILogger<StationTicketQueue>>(),
    null));
builder.Services.AddScoped<CommandInboxService>();
builder.Services.AddScoped<CommandInboxService>();
builder.Services.AddSingleton<LocalAuthService>();
builder.Services.AddScoped<RolePermissionService>();
builder.Services.AddScoped<StaffService>();
builder.Services.AddScoped<SettingsService>();
builder.Services.AddScoped<StationContext>();
builder.Services.AddSingleton<MachineIdentityProvider>();
// AddHttpClient registers ICloudClient and ConfigSyncService as typed clients. These are
// transient, and each instance receives an HttpClient built with the handler chain that
// UseCloudHttpHandler configures.
builder.Services.AddHttpClient<RalteTor.Edge.Sync.ICloudClient, RalteTor.Edge.Sync.HttpCloudClient>()
    .UseCloudHttpHandler();
builder.Services.AddHttpClient<ConfigSyncService>()
    .UseCloudHttpHandler();
builder.Services.AddSingleton<V1MigrationService>();
builder.Services.AddSingleton<DataResetFenceMonitor>();
builder.Services.AddSingleton<CloudAuthMonitor>();
// Hosted services start only when app.Run starts the host, which is after the bootstrap block
// below has finished.
builder.Services.AddHostedService<SyncWorker>();
builder.Services.AddSingleton<FeatureReconcileMonitor>();
builder.Services.AddSingleton<SystemStatusService>();
builder.Services.AddSingleton<TariffEditorDiagnostics>();
builder.Services.AddSingleton<LocalAutomationLock>();
builder.Services.AddScoped<IdempotencyStore>();
builder.Services.AddScoped<OverrideService>();
builder.Services.AddScoped<CommerceFinalizer>();
builder.Services.AddScoped<TablePricingService>();
builder.Services.AddScoped<BillingPreviewService>();
builder.Services.AddScoped<SessionPaymentService>();
builder.Services.AddScoped<AutomationDiagnosticsStore>();
builder.Services.AddScoped<StockService>();
builder.Services.AddScoped<ReservationService>();
builder.Services.AddScoped<SessionAddonService>();
builder.Services.AddSingleton<PrintSpoolMonitor>();
builder.Services.AddSingleton<PermissionSyncMonitor>();
builder.Services.AddSingleton<StationJobMonitor>();
builder.Services.AddSingleton<EventureTokenStore>();
builder.Services.AddHostedService<WatchdogService>();
builder.Services.AddSingleton<EventurePaymentService>();
builder.Services.AddSingleton<PrizePaymentService>();
builder.Services.AddScoped<TournamentService>();
builder.Services.AddHostedService<SyncWorker>();
builder.Services.AddScoped<OrderService>();
builder.Services.AddSingleton<PosChannelMonitor>();
builder.Services.AddScoped<POSPaymentResolverService>();
builder.Services.AddScoped<OrderService>();
// The UDP channel is a singleton, so both wake adapters registered below send through the same
// instance.
builder.Services.AddSingleton<RalteTor.Edge.Core.Consoles.IUdpDatagramChannel, RalteTor.Edge.Core.Consoles.UdpDatagramChannel>();
builder.Services.AddSingleton<RalteTor.Edge.Core.Consoles.DdpFrameBuilder>();
builder.Services.AddSingleton<RalteTor.Edge.Core.Consoles.StationLineProbe>();
builder.Services.AddScoped<RalteTor.Edge.Core.Consoles.ConsoleDiscoveryService>();
// Forwards to the scope's ConsoleDiscoveryService (it reads the scoped database), so the observer
// and the discovery service are the same instance, not two.
builder.Services.AddScoped<RalteTor.Edge.Core.Consoles.IConsolePowerObserver>(sp =>
    sp.GetRequiredService<RalteTor.Edge.Core.Consoles.ConsoleDiscoveryService>());
// There are two IConsoleCommandAdapter registrations, one per console family. Injecting
// IEnumerable<IConsoleCommandAdapter> yields both, PlayStation first. A single resolve returns the
// Xbox one, because it is registered last.
builder.Services.AddSingleton<RalteTor.Edge.Core.Consoles.IConsoleCommandAdapter>(sp =>
    new RalteTor.Edge.Core.Consoles.DdpWakeCommandAdapter(
        RalteTor.Edge.Shared.ConsoleFamily.PlayStation,
        sp.GetRequiredService<RalteTor.Edge.Core.Consoles.IUdpDatagramChannel>(),
        sp.GetRequiredService<ILogger<RalteTor.Edge.Core.Consoles.DdpWakeCommandAdapter>>()));
builder.Services.AddSingleton<RalteTor.Edge.Core.Consoles.IConsoleCommandAdapter>(sp =>
    new RalteTor.Edge.Core.Consoles.DdpWakeCommandAdapter(
        RalteTor.Edge.Shared.ConsoleFamily.Xbox,
        sp.GetRequiredService<RalteTor.Edge.Core.Consoles.IUdpDatagramChannel>(),
        sp.GetRequiredService<ILogger<RalteTor.Edge.Core.Consoles.DdpWakeCommandAdapter>>()));

// After Build the service collection is frozen, so every registration must come before this line.
var app = builder.Build();

// Boot'ta migration + seed + admin aşılama (idempotent).
using (var scope = app.Services.CreateScope())
{
    // Both services are resolved outside the try, so a missing registration ends startup with an
    // exception instead of being logged and ignored.
    var bootstrap = scope.ServiceProvider.GetRequiredService<BootstrapService>();
    var reporting = scope.ServiceProvider.GetRequiredService<BootstrapSummaryReporter>();
    try
    {
        // bootstrap.Steps is read only after RunAsync completes, so the reporter sees the full
        // step list of this run. CancellationToken.None means host shutdown cannot interrupt the
        // migration and seed steps.
        reporting.Report(await bootstrap.RunAsync(CancellationToken.None), bootstrap.Steps);
    }
    catch (Exception ex)
    {
        // Hizmet restart-loop'a düşmesin diye yutulur; hata log'da görünür kalır.
        app.Logger.LogError(ex, "Boot bootstrap hatası (migration/seed/aşı).");
    }
}

// Merkezi hata dönüşümü: domain istisnaları 500 dönmek yerine amaçlı koda çevrilir.
app.Use(async (ctx, next) =>
{
    // This middleware is registered first, so it wraps both gates and every endpoint. It can
    // change the status code only if the endpoint has not yet started writing the response body.
    // Exceptions of any type not listed here propagate unchanged.
    try
    {
        await next();
    }
    catch (KeyNotFoundException nf)
    {
        // Lookups that throw KeyNotFoundException become 404 with the exception message as the
        // error text.
        ctx.Response.StatusCode = StatusCodes.Status404NotFound;
        await ctx.Response.WriteAsJsonAsync(new { error = nf.Message });
    }
    catch (ReportScopeDeniedException ex)
    {
        // Vardiya/personel rapor kapsamı dışı talep.
        ctx.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("Yetki")
            .LogWarning("403 {Method} {Path}: rapor bölüm kapsamı dışı istek ({Reason}).",
                ctx.Request.Method, ctx.Request.Path, ex.Message);
        // The denial is logged before the response is written, so the log keeps the method, path
        // and reason even if writing the body fails.
        ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
        await ctx.Response.WriteAsJsonAsync(new { error = ex.Message, code = ReportScopeDeniedException.Code });
    }
    catch (LongOpenSessionException ex)
    {
        // The body carries the session and table details plus a fixed requiresManagerApproval
        // flag, so the UI can show an approval prompt without a second request.
        ctx.Response.StatusCode = StatusCodes.Status409Conflict;
        await ctx.Response.WriteAsJsonAsync(new
        {
            error = ex.Message, title = ex.Title,
            kind = LongOpenSessionException.Code, requiresManagerApproval = true,
            sessionId = ex.SessionId, tableId = ex.TableId, tableLabel = ex.TableLabel,
            durationText = ex.DurationText, totalAmount = ex.TotalAmount,
        });
    }
    catch (TimeBudgetTooLowException ex)
    {
        // minimumAmount tells the client the lowest acceptable amount, so it can correct the input
        // without guessing.
        ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
        await ctx.Response.WriteAsJsonAsync(new
        {
            error = ex.Message, kind = TimeBudgetTooLowException.Code, minimumAmount = ex.MinimumAmount,
        });
    }
    catch (CustomerBindChangedException ex)
    {
        // This response uses ok/code/message instead of the error field the other branches use, so
        // clients must read it by code "BIND_CHANGED".
        ctx.Response.StatusCode = StatusCodes.Status409Conflict;
        await ctx.Response.WriteAsJsonAsync(new { ok = false, code = "BIND_CHANGED", message = ex.Message });
    }
    catch (ManagerPinRequiredException ex)
    {
        ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
        await ctx.Response.WriteAsJsonAsync(new { error = ex.Message, code = "manager_pin_required" });
    }
    catch (InvalidOperationException ex)
    {
        // InvalidOperationException is caught last, as a general rule-violation fallback. Because
        // the more specific catches come first, they still win for their own exception types.
        ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
        await ctx.Response.WriteAsJsonAsync(new { error = ex.Message });
    }
});

// Güvenlik geçidi: /api/local yerel API yalnız makinenin kendisinden (loopback)
// erişilebilir; başka cihazdan doğrudan erişim reddedilir.
app.Use(async (ctx, next) =>
{
    // StartsWithSegments matches whole segments and ignores case by default, so /api/local and
    // /API/Local/x are gated but /api/localfoo is not.
    if (ctx.Request.Path.StartsWithSegments("/api/local"))
    {
        var remote = ctx.Connection.RemoteIpAddress;
        // A connection with no remote address is rejected like a remote one. Only loopback
        // addresses get through.
        if (remote is null || !System.Net.IPAddress.IsLoopback(remote))
        {
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            await ctx.Response.WriteAsJsonAsync(new { error = "Local API yalnızca bu makineden erişilebilir" });
            return;
        }
    }
    // Non-local paths and loopback callers continue to the permission gate.
    await next();
});

// Yetki geçidi: /api/local'daki her işlem PermissionCatalog'da eşleştirilmiş olmalı;
// yerel kimlik tanımlıysa oturum, izin kodu, bölüm kapsamı ve modül anahtarı denetlenir.
app.Use(async (ctx, next) =>
{
    // A method and path pair unknown to LocalPermissions is refused even when no login is
    // configured. Each new /api/local route must therefore be listed there, or it returns
    // PERMISSION_POLICY_MISSING.
    if (ctx.Request.Path.StartsWithSegments("/api/local"))
    {
        if (!LocalPermissions.IsKnown(ctx.Request.Method, ctx.Request.Path))
        {
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            await ctx.Response.WriteAsJsonAsync(new
            {
                error = "Bu yerel API işlemi için erişim politikası tanımlanmamış",
                code = "PERMISSION_POLICY_MISSING",
            });
            return;
        }
    }

    // Exempt routes, for example ones that must work before login, skip every check below,
    // including module switches.
    if (ctx.Request.Path.StartsWithSegments("/api/local") &&
        !LocalPermissions.IsAuthenticationExempt(ctx.Request.Method, ctx.Request.Path))
    {
        var db = ctx.RequestServices.GetRequiredService<EdgeDbContext>();
        // Login is enforced only when at least one override credential exists. With an empty
        // credentials table, every known route passes without a session, and the role, section and
        // module checks below are skipped too.
        var loginRequired = await db.OverrideCredentials.AnyAsync(ctx.RequestAborted);
        if (loginRequired)
        {
            var auth = ctx.RequestServices.GetRequiredService<LocalAuthService>();
            // A missing, unknown or expired token yields null from Validate and ends the request
            // with 401.
            var session = auth.Validate(ReadSessionToken(ctx));
            if (session is null)
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await ctx.Response.WriteAsJsonAsync(new
                {
                    error = "Oturum gerekli — PIN veya desenle giriş yapın",
                    code = "AUTH_REQUIRED",
                });
                return;
            }
            // The session goes into HttpContext.Items for endpoints such as closed-module-records,
            // and is adopted into the scoped StationContext so the services of this request see
            // the same caller.
            ctx.Items["stationSession"] = session;
            ctx.RequestServices.GetRequiredService<StationContext>().Adopt(session);

            // İstek-kapısı: işlemin izin kodu rolde yoksa sunucu reddeder.
            var required = LocalPermissions.Required(ctx.Request.Method, ctx.Request.Path);
            // The checks run in a fixed order: permission code, table-operation right, section
            // coverage, venue-wide report, then module switch. The first one that fails returns
            // 403.
            if (LocalPermissions.BlocksAtGate(
                    session, ctx.Request.Method, ctx.Request.Path, required))
            {
                ctx.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("Yetki")
                    .LogWarning("403 {Method} {Path}: '{Credential}' ({Role}) için gereken yetki yok: {Required}",
                        ctx.Request.Method, ctx.Request.Path, session.Name, session.RoleSlug,
                        string.Join("|", required));
                // Only mutating tariff requests are also recorded in the TariffEditorDiagnostics
                // singleton; denied GETs are logged but not recorded.
                if (ctx.Request.Path.StartsWithSegments("/api/local/tariffs") &&
                    !HttpMethods.IsGet(ctx.Request.Method))
                {
                    ctx.RequestServices.GetRequiredService<TariffEditorDiagnostics>().RecordFailure(
                        $"{ctx.Request.Method} {ctx.Request.Path}",
                        "Yetki reddedildi (" + session.RoleSlug + "): " + string.Join("|", required));
                }
                // pinOverridable tells the UI whether a manager PIN can lift this specific denial.
                ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                await ctx.Response.WriteAsJsonAsync(new
                {
                    error = "Bu işlem için yetkiniz yok",
                    code = "FORBIDDEN",
                    required,
                    pinOverridable = LocalPermissions.IsPinOverridable(required),
                });
                return;
            }
            // Operasyon ayrımı: yansıtılmış izinli rol masa işlemi için session.operate ister.
            if (session.PermissionsMirrored && LocalPermissions.RequiresTableOperation(
                    ctx.Request.Method, ctx.Request.Path) &&
                !session.HasPermission("session.operate"))
            {
                ctx.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("Yetki")
                    .LogWarning("403 {Method} {Path}: '{Credential}' ({Role}) için masa aç-kapat yetkisi yok.",
                        ctx.Request.Method, ctx.Request.Path, session.Name, session.RoleSlug);
                ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                await ctx.Response.WriteAsJsonAsync(new
                {
                    error = "Masa açma-kapatma ve sipariş yetkiniz yok.",
                    code = "FORBIDDEN",
                    required = new[] { "session.operate" },
                    pinOverridable = false,
                });
                return;
            }
            // Bölüm kapsamı: bölüm kısıtlı rol yalnız yetkili bölümlerindeki masalara dokunur.
            if (session.ReportScope.IsRestricted &&
                !await ctx.RequestServices.GetRequiredService<TableSectionGuard>()
                    .CoversPathAsync(session.ReportScope, ctx.Request.Path, ctx.RequestAborted))
            {
                ctx.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("Yetki")
                    .LogWarning("403 {Method} {Path}: '{Credential}' ({Role}) için masa bölüm kapsamı dışında.",
                        ctx.Request.Method, ctx.Request.Path, session.Name, session.RoleSlug);
                ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                await ctx.Response.WriteAsJsonAsync(new
                {
                    error = TableSectionGuard.DeniedMessage, code = TableSectionGuard.Code,
                });
                return;
            }
            // Bölüm kısıtlı rol işletme geneli raporları göremez.
            if (session.ReportScope.IsRestricted &&
                LocalPermissions.IsVenueWideReport(ctx.Request.Method, ctx.Request.Path))
            {
                ctx.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("Yetki")
                    .LogWarning("403 {Method} {Path}: '{Credential}' ({Role}) bölüm kısıtlı; işletme geneli rapor kapalı.",
                        ctx.Request.Method, ctx.Request.Path, session.Name, session.RoleSlug);
                ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                await ctx.Response.WriteAsJsonAsync(new
                {
                    error = ReportScopeDeniedException.VenueWideMessage,
                    code = ReportScopeDeniedException.Code,
                });
                return;
            }
            // Modül anahtarı sunucu tarafı zorlama: kapatılan modülün uçları 403;
            // modül kapatma-devir ucu bundan muaftır.
            if (LocalPermissions.Module(ctx.Request.Path) is { } module &&
                !LocalPermissions.IsModuleCloseOut(ctx.Request.Method, ctx.Request.Path))
            {
                // Module switches are read from the database on each request, so turning a module
                // off takes effect on the next call without a restart.
                var switches = await SettingsService.ModuleSwitchesAsync(db, ctx.RequestAborted);
                if (!switches.IsOn(module))
                {
                    ctx.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger("Yetki")
                        .LogWarning("403 {Method} {Path}: '{Module}' modülü işletme ayarlarında kapalı.",
                            ctx.Request.Method, ctx.Request.Path, TillModules.CloudKey(module));
                    ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                    await ctx.Response.WriteAsJsonAsync(new
                    {
                        error = TillModules.DisabledMessage(module),
                        code = "MODULE_DISABLED",
                        module = TillModules.CloudKey(module),
                    });
                    return;
                }
            }
        }
    }
    // Requests outside /api/local, and local requests that passed every check, reach routing here.
    // The minimal-API host runs endpoints after all app.Use middleware, so every route mapped
    // below passes these gates.
    await next();
});

// Kapatılmış modül kayıtları (yalnız yönetici).
app.MapGet("/api/local/closed-module-records", async (HttpContext ctx, EdgeDbContext db,
    ClosedModuleRecordService records, CancellationToken ct) =>
{
    // When no session was stored, because login is not configured, the pattern does not match and
    // the list is returned. The admin check applies only to logged-in callers.
    if (ctx.Items["stationSession"] is StationSession session && !session.IsAdmin)
        return Results.Json(new { error = "Bu liste yalnız yöneticiye açıktır", code = "FORBIDDEN" },
            statusCode: StatusCodes.Status403Forbidden);
    var switches = await SettingsService.ModuleSwitchesAsync(db, ct);
    return Results.Ok(await records.ListAsync(switches, ct));
});

// Three reads run one after another and are combined into one response; config.lastPullAt holds
// whatever ConfigSyncService last stored under that key.
app.MapGet("/api/local/license-status", async (ConfigSyncService config, CancellationToken ct) =>
{
    var lastPullAt = await config.GetMetaAsync("config.lastPullAt", ct);
    var license = await config.GetLicenseStatusAsync(ct);
    var features = await config.GetFeatureCatalogAsync(ct);
    return Results.Ok(new { lastConfigPullAt = lastPullAt, licenseStatus = license, featureCatalog = features });
});

app.MapGet("/api/local/branding/status", async (ConfigSyncService config, CancellationToken ct) =>
{
    var tenantName = await config.GetMetaAsync("cloud.tenantName", ct);
    var whiteLabel = await config.IsWhiteLabelEnabledAsync(ct);
    return Results.Ok(new { tenantName, whiteLabel });
});

// ---- Turnuvalar ----
app.MapGet("/api/local/tournaments", async (TournamentService tournaments, CancellationToken ct) =>
    Results.Ok(await tournaments.ListTournamentsAsync(ct)));

// The 201 response carries a Location header built from the new tournament's Id.
app.MapPost("/api/local/tournaments", async (CreateTournamentRequest req, TournamentService tournaments,
    CancellationToken ct) =>
{
    var created = await tournaments.CreateTournamentAsync(req, ct);
    return Results.Created($"/api/local/tournaments/{created.Id}", created);
});

// The long route constraint means a non-numeric id never reaches this handler and gets a routing
// 404 instead.
app.MapGet("/api/local/tournaments/{id:long}", async (long id, TournamentService tournaments,
    CancellationToken ct) =>
{
    var detail = await tournaments.GetTournamentDetailAsync(id, ct);
    return detail is null
        ? Results.NotFound(new { error = "Turnuva bulunamadı." })
        : Results.Ok(detail);
});

app.MapPost("/api/local/tournaments/{id:long}/participants", async (long id, RegisterParticipantRequest req,
    TournamentService tournaments, CancellationToken ct) =>
{
    // Catching Exception here turns every failure, KeyNotFoundException included, into 400. The
    // central middleware's 404 mapping never applies to this route.
    try
    {
        return Results.Ok(await tournaments.RegisterParticipantAsync(id, req, ct));
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});

app.MapDelete("/api/local/tournaments/participants/{id:long}", async (long id, TournamentService tournaments,
    CancellationToken ct) =>
{
    try
    {
        // RemoveParticipantAsync returning false, meaning nothing was removed, becomes 404 without
        // a body.
        var removed = await tournaments.RemoveParticipantAsync(id, ct);
        return removed ? Results.Ok(new { ok = true }) : Results.NotFound();
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});

app.MapPost("/api/local/tournaments/participants/{id:long}/pay-prize", async (long id, TournamentService tournaments,
    CancellationToken ct) =>
{
    // The catch order matters: not found gives 404, a refused prize payment gives 400 with its own
    // code, and any other failure gives a plain 400.
    try
    {
        return Results.Ok(await tournaments.PayPrizeAsync(id, ct));
    }
    catch (KeyNotFoundException ex)
    {
        return Results.NotFound(new { error = ex.Message });
    }
    catch (PrizePaymentRefusedException ex)
    {
        return Results.BadRequest(new { error = ex.Message, code = ex.Code });
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});

app.MapPost("/api/local/tournaments/{id:long}/cancel", async (long id, TournamentService tournaments,
    CancellationToken ct) =>
{
    // Only KeyNotFoundException and InvalidOperationException are handled here; any other
    // exception type goes on to the central middleware.
    try
    {
        return Results.Ok(await tournaments.CancelTournamentAsync(id, ct));
    }
    catch (KeyNotFoundException ex)
    {
        return Results.NotFound(new { error = ex.Message });
    }
    catch (InvalidOperationException ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});

app.MapPost("/api/local/tournaments/{id:long}/generate-bracket", async (long id, TournamentService tournaments,
    CancellationToken ct) =>
{
    // Any failure while building the bracket becomes 400 with the exception message.
    try
    {
        return Results.Ok(await tournaments.GenerateBracketAsync(id, ct));
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});

app.MapPost("/api/local/tournaments/matches/{id:long}/assign-table", async (long id, AssignMatchTableRequest req,
    TournamentService tournaments, CancellationToken ct) =>
{
    // Assigning a table reports every failure as 400; no failure maps to 404 on this route.
    try
    {
        return Results.Ok(await tournaments.AssignTableAsync(id, req, ct));
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});

app.MapPost("/api/local/tournaments/matches/{id:long}/score", async (long id, RecordMatchScoreRequest req,
    TournamentService tournaments, CancellationToken ct) =>
{
    // Score recording follows the same pattern: any exception becomes 400 with its message.
    try
    {
        return Results.Ok(await tournaments.RecordScoreAsync(id, req, ct));
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});

// Bulut ayarlarını elle çek; bulut erişilemezse 503 ile çevrimdışı bildirilir.
app.MapPost("/api/local/config/pull", async (ConfigSyncService config, ILoggerFactory logs,
    CancellationToken ct) =>
{
    // Only HttpRequestException is turned into 503 CLOUD_OFFLINE and logged at information level.
    // Other failures go through the central middleware.
    try
    {
        return Results.Ok(await config.PullAsync(ct));
    }
    catch (HttpRequestException ex)
    {
        logs.CreateLogger("ConfigPull").LogInformation(ex, "Config pull: bulut erişilemez (çevrimdışı).");
        return Results.Json(new
        {
            error = "Bulut şu an erişilemiyor — ayarlar çevrimdışı kopyadan okunuyor.",
            code = "CLOUD_OFFLINE",
        }, statusCode: StatusCodes.Status503ServiceUnavailable);
    }
});

app.MapGet("/api/local/roles", async (RolePermissionService roles, CancellationToken ct) =>
{
    // PermissionCatalog entries are tuples: Item1 is the code, Item2 the label, Item3 the group.
    var permissions = PermissionCatalog.Items
        .Select(i => new { key = i.Item1, label = i.Item2, group = i.Item3 })
        .ToList();
    // Roles and report categories are read one after the other from the same scoped
    // RolePermissionService.
    var roleList = await roles.ListAsync(ct);
    var reportCategories = await roles.ReportCategoriesAsync(ct);
    return Results.Ok(new { catalog = permissions, roles = roleList, reportCategories });
});

// The remaining route groups go through the same middleware pipeline as the routes above, because
// endpoint execution always follows all app.Use calls.
MapStartRoutes(app);
MapSyncAndDiagnosticsEndpoints(app);
MapCatalogRoutes(app);
MapCustomerRoutes(app);
app.MapSessionRoutes();
MapOpsRoutes(app);
MapDeviceRoutes(app);
MapCloudRoutes(app);

// Run starts the hosted services and blocks until the host shuts down.
app.Run();

public partial class Program
{
}
