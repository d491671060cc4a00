/*
 * Starts the edge host. It points the working directory at the executable folder, builds Serilog
 * logging, stacks the configuration sources and registers the database, background workers, menu
 * mirrors, update pipeline and other singletons. Before serving, it runs the schema bootstrap and
 * creates a one-row startup-progress table through one temporary scope. It then marks readiness
 * "listening", maps the static folders, CORS, the /api endpoints and the desktop UI, marks
 * readiness "ui" and blocks in app.Run. One InMemoryLogBuffer instance receives events from both
 * loggers and is registered for injection, so the /site endpoint reads the same buffer.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;
using RalteTor.Edge.Core;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;
using Serilog;
using System.Net;

// UTF-8 console output lets the Turkish log messages print correctly.
Console.OutputEncoding = System.Text.Encoding.UTF8;

// Windows hizmeti (LocalService) olarak çalışınca varsayılan çalışma dizini
// system32 olur.
var appBase = AppContext.BaseDirectory;
Directory.SetCurrentDirectory(appBase);

var logBuffer = new InMemoryLogBuffer();

// Static logger in force until the host logger is configured. Files roll daily, at most 31 are
// kept, and each is capped at 50 * 1024 * 1024 = 52,428,800 bytes.
Log.Logger = new LoggerConfiguration()
    .Enrich.FromLogContext()
    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
    .WriteTo.File(
        path: Path.Combine(appBase, "logs", "edge-.log"),
        rollingInterval: RollingInterval.Day,
        retainedFileCountLimit: 31,
        fileSizeLimitBytes: 50 * 1024 * 1024,
        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
    .WriteTo.Sink(logBuffer)
    .CreateLogger();

var builder = WebApplication.CreateBuilder(args);
// Later sources override earlier ones: environment variables beat appsettings.edge.json, and the
// upgrade snapshot file beats both. Both JSON files are optional and reload on change.
builder.Configuration.AddJsonFile("appsettings.edge.json", optional: true, reloadOnChange: true);
builder.Configuration.AddEnvironmentVariables();
builder.Configuration.AddJsonFile(Path.Combine(appBase, UpgradeFloor.SnapshotFileName), optional: true, reloadOnChange: true);

var updateDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

// A missing key defaults to "Loopback", so LAN binding is off unless configured.
var edgeBind = builder.Configuration["EdgeApi:Bind"] ?? "Loopback";
// Any other value than "Loopback", "false" or "0", compared case-insensitively, enables LAN
// binding; for example "LAN" gives true and "FALSE" gives false.
var allowWan = !string.Equals(edgeBind, "Loopback", StringComparison.OrdinalIgnoreCase)
    && !string.Equals(edgeBind, "false", StringComparison.OrdinalIgnoreCase)
    && !string.Equals(edgeBind, "0", StringComparison.OrdinalIgnoreCase);
if (allowWan)
{
    builder.Services.AddSingleton<IStartupFilter, EdgeLanBindingStartupFilter>();
}

// Host logger reads its Serilog settings from configuration, repeats the console and file sinks,
// and feeds the shared buffer only Warning and above, unlike the bootstrap logger, which feeds it
// every level.
builder.Host.UseSerilog((ctx, cfg) => cfg
    .ReadFrom.Configuration(ctx.Configuration)
    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
    .WriteTo.File(
        path: Path.Combine(appBase, "logs", "edge-.log"),
        rollingInterval: RollingInterval.Day,
        retainedFileCountLimit: 31,
        fileSizeLimitBytes: 50 * 1024 * 1024,
        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
    .WriteTo.Sink(logBuffer, Serilog.Events.LogEventLevel.Warning));

var optionsSection = builder.Configuration.GetSection(ResilienceOptions.SectionName);
builder.Services.Configure<ResilienceOptions>(optionsSection);

builder.Services.AddSingleton(sp => new AppSettingsUpgradeSnapshot(
    appBase,
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<AppSettingsUpgradeSnapshot>>()));

// Without a "Default" connection string, the SQLite file is data/raltetor.db under the executable
// folder.
var connectionString = builder.Configuration.GetConnectionString("Default")
                       ?? $"Data Source={Path.Combine(AppContext.BaseDirectory, "data", "raltetor.db")}";

// A scoped context and a context factory share one connection string, so consumers can take
// either.
builder.Services.AddDbContext<EdgeDbContext>(o => o.UseSqlite(connectionString));
builder.Services.AddDbContextFactory<EdgeDbContext>(o => o.UseSqlite(connectionString));

builder.Services.AddHostedService<DatabaseInitializer>();
builder.Services.AddHostedService<SyncWorker>();
builder.Services.AddHostedService<UsageTicker>();
// Missing key gives 0, which is passed unchanged to the scheduler.
var backupIntervalHours = builder.Configuration.GetValue<int>("Backup:IntervalHours", 0);
builder.Services.AddSingleton(sp => new BackupScheduler(
    sp.GetRequiredService<BackupService>(),
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<BackupScheduler>>(),
    backupIntervalHours));
// The hosted service resolves the singleton above, so the injectable BackupScheduler and the
// running background service are the same instance.
builder.Services.AddHostedService(sp => sp.GetRequiredService<BackupScheduler>());
builder.Services.AddSingleton(logBuffer);
builder.Services.AddEdgeSync(builder.Configuration);
builder.Services.AddSingleton<EdgeStartupReadiness>();
builder.Services.AddSingleton<OrderMenuSourceCache>();
builder.Services.AddSingleton<OrderDraftStore>();
builder.Services.AddSingleton<CashCoursierArrivalMonitor>();
builder.Services.AddSingleton<CashCoursierHandoffService>();
builder.Services.AddSingleton<ClockSkewMonitor>();
builder.Services.AddSingleton<DataPacketService>();
builder.Services.AddSingleton<TariffEditorDiagnostics>();
builder.Services.AddSingleton(new VxdCollectionService(
    Path.Combine(AppContext.BaseDirectory, "packs", "vxd"),
    Path.Combine(AppContext.BaseDirectory, "update", "staged", "vxd")));
// Each mirror registers a snapshot/entity pair with its sync path and a fingerprint selector;
// departments fingerprint the aggregate of their menu categories.
EdgeMenuMirror.Add<DepartmentSnapshot, SnapshotDepartment>(builder.Services, "/api/edge/sync/departments",
    d => SettingsService.MenuCategoryAggregateFingerprint(d.MenuCategories));
EdgeMenuMirror.Add<ProductSnapshot, SnapshotProduct>(builder.Services, "/api/edge/sync/products", p => p.Fingerprint);
EdgeMenuMirror.Add<TableSnapshot, SnapshotTable>(builder.Services, "/api/edge/sync/tables", t => t.Fingerprint);
EdgeMenuMirror.Add<ShiftSnapshot, SnapshotShift>(builder.Services, "/api/edge/sync/shifts", EdgeAuthority.ShiftFields);
EdgeMenuMirror.Add<CourseSnapshot, SnapshotCourse>(builder.Services, "/api/edge/sync/courses", EdgeAuthority.CourseFields);
EdgeMenuMirror.Add<PersonnelSnapshot, SnapshotPersonnel>(builder.Services, "/api/edge/sync/personnel", EdgeAuthority.PersonnelFields);
builder.Services.AddHostedService<SnapshotStalenessMonitor>();
// Trimmed once here and reused both as the HTTP client base address and as the fallback QR link
// root; null or empty leaves the client with no base address.
var cloudBaseUrl = builder.Configuration["Edge:CloudBaseUrl"]?.Trim();
builder.Services.AddHttpClient(GoodsReceiptPdfRenderer.CloudClientName)
    .ConfigureHttpClient(c =>
    {
        if (!string.IsNullOrEmpty(cloudBaseUrl))
        {
            c.BaseAddress = new Uri(cloudBaseUrl);
        }
    });
builder.Services.AddSingleton<ImagePackService>();
// Both locks resolve from the common application data folder, the same root the update services
// use.
builder.Services.AddSingleton<StagingLock>(_ => StagingLock.Resolve(updateDataDir));
builder.Services.AddSingleton<InstallerLock>(_ => InstallerLock.Resolve(updateDataDir));
// The journal takes the StagingLock singleton, which the install pipeline also receives, so both
// share one lock.
builder.Services.AddSingleton<UpdateInstallJournal>(sp => new UpdateInstallJournal(new UpdateStagePaths(updateDataDir, AppContext.BaseDirectory), sp.GetRequiredService<StagingLock>()));

// Missing variable gives an empty tag; otherwise it is trimmed and lowercased.
var releaseTag = (Environment.GetEnvironmentVariable("RALTETOR_RELEASE_TAG")?.Trim() ?? "").ToLowerInvariant();
var version = builder.Configuration["Edge:Version"] ?? "dev";
var buildInfo = BuildInfo.Resolve(releaseTag, version);
builder.Services.AddSingleton(buildInfo);

// Built once at startup and returned unchanged by /version and /update.
var buildPayload = new
{
    version = buildInfo.Version,
    releaseTag = buildInfo.ReleaseTag,
    channel = buildInfo.Channel,
    display = buildInfo.Display,
    trusted = buildInfo.Trusted,
    releaseManifestSha256 = buildInfo.ReleaseManifestSha256,
    sourceRevision = buildInfo.SourceRevision,
    packageSha256 = buildInfo.PackageSha256
};

builder.Services.AddSingleton<UpdateStagePaths>(sp => new UpdateStagePaths(updateDataDir, AppContext.BaseDirectory));
builder.Services.AddSingleton<UpdateSnapshotService>();
builder.Services.AddSingleton<UpdateInstallerLauncher>();
// Built by hand because the constructor mixes plain path and tag strings with resolved services.
builder.Services.AddSingleton<UpdateInstallPipeline>(sp => new UpdateInstallPipeline(
    updateDataDir, AppContext.BaseDirectory,
    sp.GetRequiredService<IUpdateSignatureVerifier>(),
    sp.GetRequiredService<IReleaseTrust>(),
    sp.GetRequiredService<UpdateSnapshotService>(),
    sp.GetRequiredService<UpdateInstallerLauncher>(),
    sp.GetRequiredService<UpdateInstallJournal>(),
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<UpdateInstallPipeline>>(),
    releaseTag,
    appBase,
    sp.GetRequiredService<StagingLock>()));
builder.Services.AddSingleton<UpdateInstallNowService>(sp => new UpdateInstallNowService(
    updateDataDir, AppContext.BaseDirectory,
    sp.GetRequiredService<EdgeStartupReadiness>(),
    sp.GetRequiredService<UpdateStagePaths>(),
    sp.GetRequiredService<UpdateInstallerLauncher>(),
    sp.GetRequiredService<InstallerLock>(),
    sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<UpdateInstallNowService>>()));
builder.Services.AddHostedService<UpdateMonitor>();

var host = builder.Host;
// Windows service integration runs on Windows unless Edge:RunAsService is "false" in any casing; a
// missing key enables it.
if (OperatingSystem.IsWindows() &&
    !string.Equals(builder.Configuration["Edge:RunAsService"], "false", StringComparison.OrdinalIgnoreCase))
{
    host.UseWindowsService();
}

var app = builder.Build();

var startupScope = app.Services.CreateScope();
var db = startupScope.ServiceProvider.GetRequiredService<EdgeDbContext>();
// The schema bootstrap runs only on a relational provider.
if (db.Database.IsRelational())
{
    await DbSchemaBootstrap.EnsureAsync(db, CancellationToken.None);
}

// CHECK (id = 1) allows at most one progress row; updated_at defaults to an ISO-8601 UTC timestamp
// with fractional seconds.
await db.Database.ExecuteSqlRawAsync(@"CREATE TABLE IF NOT EXISTS edge_startup_progress (
    id           INTEGER PRIMARY KEY CHECK (id = 1),
    phase        TEXT    NOT NULL DEFAULT 'starting',
    message      TEXT    NOT NULL DEFAULT '',
    browser_url  TEXT    NOT NULL DEFAULT '',
    updated_at   TEXT    NOT NULL DEFAULT (STRFTIME('%Y-%m-%dT%H:%M:%fZ','now')))");
var startupReadiness = app.Services.GetRequiredService<EdgeStartupReadiness>();
var webUrl = $"http://{builder.Configuration["EdgeApi:Loopback"] ?? $"127.0.0.1:5005"}";

startupReadiness.Apply(EdgeStartupReadiness.Fresh(webUrl, "listening"));

app.Logger.LogInformation("Edge uygulama sürümü {release}, pazar dürtü dört, channel={channel}, prod={prod}, source={src}.",
    buildInfo.Version, buildInfo.ReleaseTag, buildInfo.Channel, buildInfo.Trusted, buildInfo.SourceRevision ?? "(yok)");

// Warns whenever the stored receipt logo differs, by ordinal comparison, from the default branding
// value.
if (!(await SettingsService.ReceiptLogoAsync(db, CancellationToken.None)).Equals(SettingsService.DefaultBranding, StringComparison.Ordinal))
{
    app.Logger.LogWarning(
        "Fiş logosu markasız bırakıldı: {key} ayarı boş/geçersiz (bulut tekliş edilmediği için RalteTor tohumu üretilmedi) — fatura fişi varsayılan koltuğa yaslanır.",
        AppSetting.ReceiptLogoImage);
}
startupScope.Dispose();

// PhysicalFileProvider rejects a root that does not exist, so each of these three folders must be
// present at startup.
app.UseStaticFiles(new StaticFileOptions
{
    RequestPath = "/design-system",
    FileProvider = new PhysicalFileProvider(
        Path.Combine(AppContext.BaseDirectory, "design-system"))
});

app.UseStaticFiles(new StaticFileOptions
{
    RequestPath = "/online",
    FileProvider = new PhysicalFileProvider(
        Path.Combine(AppContext.BaseDirectory, "online"))
});

app.UseStaticFiles(new StaticFileOptions
{
    RequestPath = "/onizleme/uploads",
    FileProvider = new PhysicalFileProvider(
        Path.Combine(AppContext.BaseDirectory, "wwwroot", "uploads"))
});

// Only the web URL origin is allowed, with any header and method.
app.UseCors(b => b.WithOrigins(webUrl).AllowAnyHeader().AllowAnyMethod());

var api = app.MapGroup("/api");

// Non-loopback callers get only a status. Loopback callers also get the version, tag, build
// payload and check time. A null remote address is treated as non-loopback.
api.MapGet("/version", (HttpContext ctx) =>
{
    var remoteIp = ctx.Connection.RemoteIpAddress;
    var isLoopback = remoteIp != null && IPAddress.IsLoopback(remoteIp);
    if (!isLoopback)
    {
        return Results.Ok(new { status = "ok" });
    }
    return Results.Ok(new { status = "ok", version = version, releaseTag = releaseTag, build = buildPayload, checkedAt = DateTimeOffset.UtcNow });
});

// Health data comes from EdgeHealth.Build with the release tag captured at startup.
api.MapGet("/site", async (EdgeDbContext db, ConfigSyncService config, RemoteSessionStore remote, IConfiguration cfg, IEdgeTokenStore tokens, InMemoryLogBuffer logs, ClockSkewMonitor skew, ReportOptions policy, TariffEditorDiagnostics tariffEditor, UpdateInstallJournal updateJournal, CloudAuthMonitor cloudAuth, CancellationToken ct)
    => EdgeHealth.Build(db, config, remote, cfg, tokens, logs, releaseTag, skew, policy, tariffEditor, updateJournal, cloudAuth));

api.MapGet("/edge/order-qr-sheet", async (EdgeDbContext db, LoyaltyService loyalty, ConfigSyncService config, CancellationToken ct) =>
{
    // The root synced from cloud config wins; cloudBaseUrl is only the fallback.
    var qrLinkRoot = await config.QrLinkRootAsync(ct);
    var configuredRoot = qrLinkRoot ?? cloudBaseUrl;
    var linkRoot = OrderQrLink.RootOf(configuredRoot);
    // No usable root returns 409 with the specific root problem, or the generic message when none
    // is given.
    if (linkRoot is null)
    {
        return Results.Conflict(new
        {
            message = OrderQrLink.RootProblem(configuredRoot)
                      ?? "Bu kasada bulut adresi tanımlı değil; QR bağlantısı kurulamaz. Kasa buluta bağlandıktan sonra tekrar deneyin."
        });
    }

    var cafeCode = await ReadCafeCodeAsync(loyalty, ct);
    if (cafeCode is null)
    {
        return Results.Conflict(new
        {
            message = "Kafe kodu henüz buluttan gelmedi. İnternet bağlantısını kontrol edip birkaç dakika sonra tekrar deneyin."
        });
    }

    // Only active tables are loaded, untracked, because the sheet is read-only.
    var snapshotTables = await db.Tables.AsNoTracking()
        .Where(t => t.IsActive)
        .ToListAsync(ct);

    // Kategori + doğal masa-adı sırası.
    var orderedTables = snapshotTables
        .OrderBy(t => t.CategorySort)
        .ThenBy(t => t.Name, NaturalNameOrder.Instance)
        .ToList();

    // Tables are split into two lists that keep the same order: those with a QR code get a
    // per-table link, and the rest are reported as missing. The third flag is true when the id is
    // zero or negative.
    var printableTables = orderedTables.Where(HasQrCode)
        .Select(t => new OrderQrTableDto(
            t.Id, t.Name, t.QrCode!.Trim(),
            PrintableQrLink(OrderQrLink.Table(linkRoot, cafeCode, t.QrCode))))
        .ToList();
    var tablesWithoutCode = orderedTables.Where(t => !HasQrCode(t))
        .Select(t => new OrderQrMissingTableDto(t.Id, t.Name, t.Id <= 0))
        .ToList();

    // The tenant name comes from the Meta row "cloud.tenantName"; a blank value becomes null, and
    // any other value is trimmed.
    var tenantNameRow = await db.Meta.FindAsync(new object[] { "cloud.tenantName" }, ct);
    var tenantName = tenantNameRow?.Value;

    return Results.Ok(new OrderQrSheetDto(
        cafeCode,
        string.IsNullOrWhiteSpace(tenantName) ? null : tenantName.Trim(),
        await config.IsWhiteLabelEnabledAsync(ct),
        await SettingsService.ReceiptLogoAsync(db, ct),
        PrintableQrLink(OrderQrLink.Venue(linkRoot, cafeCode)),
        printableTables,
        tablesWithoutCode));
});

api.MapGet("/update", async (IConfiguration cfg, IUpdateSignatureVerifier verifier, UpdateInstallJournal journal, UpdateStagePaths stagePaths, UpdateInstallNowService installNow, EdgeDbContext db, CancellationToken ct) =>
{
    // Readiness, journal and floor counts are read fresh on every request.
    var readiness = installNow.Assess(releaseTag);
    var install = journal.Read();
    var floor = await UpdateFloorState.MeasureAsync(db, ct);
    return Results.Ok(new
    {
        version = version,
        releaseTag = releaseTag,
        build = buildPayload,
        channel = cfg["Update:Channel"] ?? "stable",
        manifestConfigured = !string.IsNullOrWhiteSpace(cfg["Update:ManifestUrl"]),
        signatureVerifierActive = verifier is not StubSignatureVerifier,

        previewApplyGateEnabled = false,
        stagedRelease = stagePaths.ReadStagedInfo(),
        install = new
        {
            targetVersion = install.TargetVersion,
            attempts = install.Attempts,
            maxAttempts = UpdateInstallJournal.MaxAttempts,
            lastAttemptAt = install.LastAttemptAt,
            result = install.Result,
            error = install.Error
        },
        mandatory = readiness.Mandatory,
        openSessions = floor.OpenSessions,
        openOrders = floor.OpenOrders,
        pendingOutbox = floor.PendingOutbox,
        installNow = new
        {
            ready = readiness.Staged && readiness.ServiceReady,
            blockCode = readiness.BlockCode,
            blockMessage = readiness.BlockMessage,
            targetVersion = readiness.TargetVersion,
            sourceRevision = readiness.SourceRevision,
            logPath = readiness.LogPath,
            loopbackPort = LocalApiPort.Resolve(cfg)
        },
        windowPolicy = new
        {
            idleThresholdMinutes = RalteTor.Edge.Shared.UpdateWindowPolicy.IdleThreshold.TotalMinutes,
            countdownSeconds = RalteTor.Edge.Shared.UpdateWindowPolicy.CountdownLength.TotalSeconds,
            maxDeferrals = 3,
            deferralWindowHours = RalteTor.Edge.Shared.UpdateWindowPolicy.DeferralWindow.TotalHours
        },
    });
});

// Consent "idle-window", case-insensitive, selects IdleWindow. Anything else, including a missing
// body, means Immediate. Open-session confirmation counts only when explicitly true.
api.MapPost("/update/install-now", async (UpdateInstallNowRequest? req, UpdateInstallNowService installNow, EdgeDbContext db, CancellationToken ct) =>
{
    var consent = string.Equals(req?.Consent, "idle-window", StringComparison.OrdinalIgnoreCase)
        ? RalteTor.Edge.Shared.UpdateInstallConsent.IdleWindow
        : RalteTor.Edge.Shared.UpdateInstallConsent.Immediate;
    // Floor counts are measured before TryStart and echoed back, so the caller sees what blocked
    // or allowed the start.
    var floor = await UpdateFloorState.MeasureAsync(db, ct);
    var r = installNow.TryStart(consent, req?.ConfirmOpenSessions == true, floor, releaseTag);
    var body = new
    {
        started = r.Started,
        code = r.Code,
        error = r.Started ? null : r.Message,
        message = r.Message,
        targetVersion = r.TargetVersion,
        logPath = r.LogPath,
        needsOpenSessionConsent = r.NeedsOpenSessionConsent,
        openSessions = floor.OpenSessions,
        openOrders = floor.OpenOrders,
        pendingOutbox = floor.PendingOutbox
    };
    // 202 when the install started, 409 otherwise; error stays null on success.
    return r.Started ? Results.Json(body, statusCode: StatusCodes.Status202Accepted) : Results.Json(body, statusCode: StatusCodes.Status409Conflict);
});

// Channel precedence is the request value, then Update:Channel, then "stable".
api.MapPost("/update/check", (UpdateCheckRequest req, [FromServices] UpdateService updates, IConfiguration cfg)
    => Results.Ok(updates.Check(req.Manifest, releaseTag, req.Channel ?? cfg["Update:Channel"] ?? "stable")));

api.MapGet("/release-notes", async (ReleaseNotesService releaseNotes, RalteTor.Edge.Sync.ICloudClient cloud, CancellationToken ct) =>
{
    // Notes are fetched for the version resolved at startup, not the configured "Edge:Version"
    // string.
    var notes = await releaseNotes.GetReleaseNotesAsync(cloud, buildInfo.Version, ct);
    return Results.Ok(notes);
});

app.Logger.LogDebug("Edge API map complete.");
app.Logger.LogDebug("Edge web: UsePrimaryUi (kök / masaüstü kabuğu)");
// The desktop UI is mapped after the API group.
app.MapDesktopUi();

startupReadiness.Apply(EdgeStartupReadiness.Fresh(webUrl, "ui"));
// Blocks until the host shuts down.
app.Run();

public partial class Program
{
}
