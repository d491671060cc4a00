/*
 * Starts the edge service and lets it run as a Windows service. Legacy profile migration runs
 * first, then configuration is layered, then the database, options, cloud client and background
 * hosted services are registered, and finally static files and two read-only JSON endpoints are
 * mapped. The status endpoint reads outbox counts, migration state, clock skew, cloud, pairing and
 * update-journal state and returns them as one anonymous object. The partial Program class holds
 * two generated regexes and a product projection helper.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;
using Serilog;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseWindowsService();

var version = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
var releaseTag = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
// Loaded once at startup and returned unchanged as the build field of /api/status.
var buildPayload = SourceBuildIdentity.TryLoadBuildPayload(builder.Environment.ContentRootPath);

builder.Host.UseSerilog((ctx, services, logger) => logger
    .ReadFrom.Configuration(ctx.Configuration).ReadFrom.Services(services)
    .Enrich.WithProperty("DeviceName", ctx.Configuration["Edge:DeviceName"] ?? Environment.MachineName)
    .Enrich.WithProperty("Version", version));

var kafeConfigDir = LegacyProfileMigration.ResolveConfigDir();
var updateJournal = new EdgeUpdateJournal(RalteTor.Edge.Core.UpdateState.ResolveStateDir(kafeConfigDir));
// Migration runs before the configuration sources below are added, so edge.json is read from
// kafeConfigDir as it stands after migration.
LegacyProfileMigration.MigrateIfNeeded(new LegacyMigrationContext(
    builder.Environment.ContentRootPath, kafeConfigDir, updateJournal.StateDir));

// Later sources override earlier ones: appsettings.json, then edge.json, then environment
// variables prefixed EDGE_. The prefix is stripped and a double underscore maps to a colon. Both
// JSON files are optional, so a missing file is skipped.
builder.Configuration
    .AddJsonFile(Path.Combine(builder.Environment.ContentRootPath, "appsettings.json"), optional: true)
    .AddJsonFile(Path.Combine(kafeConfigDir, "edge.json"), optional: true)
    .AddEnvironmentVariables("EDGE_");

builder.Services.AddDbContext<EdgeDbContext>(o => o.UseSqlite(EdgeDbContext.BuildConnectionString(builder.Configuration)));
builder.Services.AddSingleton(RalteTor.Edge.Shared.BronzeLoyaltyOptions.FromConfiguration(builder.Configuration));
builder.Services.AddSingleton<TimeValidation>();
builder.Services.AddSingleton<TimeValidationOptions>(_ => TimeValidationOptions.FromConfiguration(builder.Configuration));
builder.Services.AddHostedService<StateSnapshotHostedService>();
builder.Services.AddHostedService<OfflineMockAuditHostedService>();
builder.Services.AddHostedService<OfflineCashierAuditHostedService>();
builder.Services.AddHostedService<TimeAuditRetentionHostedService>();
builder.Services.AddHostedService<TimeValidationMonitorHostedService>();
builder.Services.AddHostedService<OfflineAuditRetentionHostedService>();
builder.Services.AddHostedService<DataHygieneHostedService>();
// Missing URL, token or cloud id settings become empty strings. Each boolean flag is true only
// when its value equals "true" ignoring case; a missing or any other value yields false.
builder.Services.AddSingleton<CloudClient>(_ => new CloudClient(new EdgeApiClientOptions(
    builder.Configuration["Cloud:BaseUrl"] ?? string.Empty,
    builder.Configuration["Cloud:Token"] ?? string.Empty,
    builder.Configuration["Cloud:ExpectedCloudId"] ?? string.Empty,
    builder.Configuration["Cloud:AllowInsecureLoopback"] is string rawInsecure && string.Equals(rawInsecure, "true", StringComparison.OrdinalIgnoreCase),
    builder.Configuration["Cloud:RequireSignedGenesis"] is string rawGenesis && string.Equals(rawGenesis, "true", StringComparison.OrdinalIgnoreCase) && !string.Equals(rawGenesis, "false", StringComparison.OrdinalIgnoreCase))));
builder.Services.AddSingleton<CloudAuthState>(sp => new CloudAuthState(tokenProtector: new EdgeTokenProtector(kafeConfigDir)));
builder.Services.AddHostedService<CloudSyncHostedService>();
builder.Services.AddHostedService<CloudInboundHostedService>();

// Forwarded headers are honoured only when Edge:TrustForwardedHeaders is true.
var honourForwardedHeaders = builder.Configuration.GetValue("Edge:TrustForwardedHeaders", false);
// The ASP.NET Core default accepts forwarded headers only from loopback. Clearing KnownNetworks
// and KnownProxies makes the middleware accept X-Forwarded-For and X-Forwarded-Proto from any
// remote address.
if (honourForwardedHeaders)
{
    builder.Services.Configure<ForwardedHeadersOptions>(options =>
    {
        options.ForwardedHeaders = Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedFor
            | Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedProto;
        options.KnownNetworks.Clear();
        options.KnownProxies.Clear();
    });
}

var app = builder.Build();
// Registered before request logging so the logged client IP and scheme already reflect the
// forwarded headers.
if (honourForwardedHeaders) app.UseForwardedHeaders();
app.UseSerilogRequestLogging();

// UseDefaultFiles only rewrites a directory request to its default file, such as index.html. It
// must come before UseStaticFiles, which then serves that file.
app.UseDefaultFiles();
app.UseStaticFiles();

app.MapGet("/api/status", async (EdgeDbContext db, IConfiguration cfg, CloudTokenStore tokens, BusinessDayPolicy policy,
    RemoteStateCache remote, CloudAuthState cloudAuth, ConfigMetaStore config, EdgeLogBuffer logs,
    ClockSkewMonitor skew, TariffEditorState tariffEditor, CancellationToken ct) =>
{
    // Each outbox row lands in exactly one count. Pending rows are neither synced nor skipped,
    // skipped rows are skipped but unsynced, and any row with SyncedAt set counts as synced even
    // if it was also skipped.
    var pending = await db.Outbox.CountAsync(o => o.SyncedAt == null && o.SkippedAt == null, ct);
    var skipped = await db.Outbox.CountAsync(o => o.SkippedAt != null && o.SyncedAt == null, ct);
    var synced = await db.Outbox.CountAsync(o => o.SyncedAt != null, ct);
    // Takes the five lowest-Id pending rows. After the query runs, the rows are re-projected in
    // memory into lowercase property names for the JSON.
    var oldest = (await db.Outbox
            .Where(o => o.SyncedAt == null && o.SkippedAt == null)
            .OrderBy(o => o.Id)
            .Take(5)
            .Select(o => new { o.Id, o.EventType, o.Attempts, o.LastError, o.CreatedAt })
            .ToListAsync(ct))
        .Select(o => new { id = o.Id, eventType = o.EventType, attempts = o.Attempts, lastError = o.LastError, createdAt = o.CreatedAt })
        .ToList();
    // Highest Id counts as the latest sync. With no rows this is null, so lastSyncAt and
    // lastSyncId serialize as null.
    var lastSync = await db.SyncLogs.OrderByDescending(l => l.Id).FirstOrDefaultAsync(ct);
    var update = updateJournal.Read();
    var cloudUrl = cfg["Cloud:BaseUrl"];
    var hasToken = !string.IsNullOrWhiteSpace(tokens.Current);
    // Pending is the known migrations minus the applied ones, compared ordinally. For example,
    // known [A,B,C] and applied [A] report applied "A", latest "C" and pending 2.
    var applied = (await db.Database.GetAppliedMigrationsAsync(ct)).ToList();
    var known = db.Database.GetMigrations().ToList();

    // A blank Cloud:BaseUrl reports mode "offline-mock". When cloud auth is invalid, lastError is
    // replaced by a fixed re-pairing message instead of remote.LastError. branchId defaults to
    // "1", and the update channel defaults to "stable".
    return Results.Ok(new
    {
        version,
        build = buildPayload,
        migrations = new
        {
            applied = applied.LastOrDefault(),
            latest = known.LastOrDefault(),
            pending = known.Except(applied, StringComparer.Ordinal).Count()
        },
        time = new
        {
            timeZoneId = policy.TimeZoneId,
            machineTimeZoneId = TimeZoneInfo.Local.Id,
            machineZoneDiffers = policy.MachineZoneDiffers,
            dayCutoverHour = policy.DayCutoverHour
        },
        releaseTag,
        cloud = new
        {
            mode = string.IsNullOrWhiteSpace(cloudUrl) ? "offline-mock" : "cloud",
            baseUrl = cloudUrl,
            hasToken,
            online = remote.Online,
            lastRefreshOkAt = remote.LastRefreshOkAt,
            lastError = cloudAuth.IsAuthInvalid ? "Bulut oturumu geçersiz — kasayı yeniden eşleştirin." : remote.LastError,
            authInvalid = cloudAuth.IsAuthInvalid,
            warning = cloudAuth.CurrentWarning
        },
        pairing = new
        {
            paired = hasToken,
            tenantName = await config.GetMetaAsync("cloud.tenantName", ct),
            deviceName = await config.GetMetaAsync("cloud.deviceName", ct)
        },
        device = new
        {
            name = cfg["Edge:DeviceName"],
            tenantId = cfg["Edge:TenantId"],
            branchId = cfg["Edge:BranchId"] ?? "1",
            deviceId = cfg["Edge:DeviceId"]
        },
        outbox = new { pending, skipped, synced, oldest },
        lastSyncAt = lastSync?.FinishedAt,
        lastSyncId = lastSync?.Id,
        config = new
        {
            lastPullAt = await config.GetMetaAsync("config.lastPullAt", ct),
            etag = await config.GetMetaAsync("config.etag", ct)
        },
        remoteCount = remote.Count,
        remoteRefreshedAt = remote.LastRefreshOkAt,
        logCount = logs.Count,
        clock = new
        {
            skewSeconds = skew.Skew?.TotalSeconds,
            drifted = skew.IsDrifted,
            measuredAt = skew.MeasuredAt
        },
        tariffEditor = new
        {
            lastAttemptAt = tariffEditor.LastAttemptAt,
            lastError = tariffEditor.LastError,
            lastAction = tariffEditor.LastAction
        },
        update = new
        {
            channel = cfg["Update:Channel"] ?? "stable",
            manifestConfigured = !string.IsNullOrWhiteSpace(cfg["Update:ManifestUrl"]),
            targetVersion = update.TargetVersion,
            attempts = update.Attempts,
            maxAttempts = UpdateInstallJournal.MaxAttempts,
            lastAttemptAt = update.LastAttemptAt,
            result = update.Result,
            error = update.Error,
            logPath = updateJournal.LogPathFor(update.TargetVersion),
            recentLog = updateJournal.RecentLogLines(update.TargetVersion, 20)
        }
    });
});

// Returns only the version and touches neither the database nor any injected service.
app.MapGet("/api/ping", () => Results.Ok(new { version }));

await app.RunAsync();

public partial class Program
{
    /// <summary>
    /// Exactly six characters: ASCII letters or digits 2 to 9, so 0 and 1 are rejected. "AB3xK9"
    /// matches, while "AB10CD" fails.
    /// </summary>
    [GeneratedRegex("^[A-Za-z2-9]{6}$")]
    internal static partial Regex PairCodeRegex();

    /// <summary>
    /// Requires 32 lowercase hex characters, then .png or .jpg, with an optional .part suffix. A
    /// name ending in ".jpg.part" matches, but uppercase hex or a ".jpeg" extension fails.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{32}\\.(png|jpg)(\\.part)?$", RegexOptions.CultureInvariant)]
    internal static partial Regex MediaFileNameRegex();

    /// <summary>
    /// The Select is deferred, so the sets are consulted only when the result is enumerated. A
    /// product counts as an ingredient if it is flagged itself or its Id appears among the recipe
    /// component ids. It is sold out when its Id is in soldOutIds.
    /// </summary>
    internal static IEnumerable<object> ProjectProducts(IEnumerable<SnapshotProduct> products, HashSet<long> recipeComponentIds, IReadOnlySet<long> soldOutIds)
        => products.Select(p => new
        {
            p.Id,
            p.Name,
            p.Price,
            p.CategoryId,
            p.Barcode,
            p.IsActive,
            IsIngredient = p.IsIngredient || recipeComponentIds.Contains(p.Id),
            IsSoldOut = soldOutIds.Contains(p.Id)
        });
}
