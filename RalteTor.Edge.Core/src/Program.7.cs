using System.Net;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Http;
using RalteTor.Edge.Data;
using RalteTor.Edge.Sync;
using RalteTor.Edge.Agent.Protocol;
using Microsoft.Extensions.Hosting.WindowsServices;
using RalteTor.Edge.Data.Repositories;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Core;
using RalteTor.Edge.Core.Repositories;
using QRCoder;
using Serilog;
using Serilog.Events;
using System.Data.Common;
using System.Reflection;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddWindowsService(options => { options.ServiceName = Inno.AgentServiceName; });
builder.Host.UseSerilog((ctx, services, cfg) => cfg
    .ReadFrom.Configuration(ctx.Configuration)
    .ReadFrom.Services(services)
    .Enrich.FromLogContext()
    .WriteTo.AuditAndConsoleSinks());

// Shared S2S HMAC key lives in DI so anywhere S2S is needed resolves S2sCredentials.
builder.Services.AddSingleton<S2sCredentials>(sp => new S2sCredentials(sp.GetRequiredService<S2sKeyService>().Current));

// Data paths are rooted at the binary directory.
var appBase = AppContext.BaseDirectory;

// Roots a path against appBase.
string Rooted(string path) => DataFileAcl.Rooted(appBase, path);

// Single in-memory tail buffer for the logs endpoint.
var logBuffer = new InMemoryLogBuffer();

// SQLite — resolve to absolute path, anchored at appBase.
var connectionString = builder.Configuration.GetConnectionString("Default")
    ?? "Data Source=data/offline.db";
var builderRoot = AppContext.BaseDirectory;
var sqliteBuilder = new SqliteConnectionStringBuilder(connectionString);
// Only a relative Data Source is rewritten; an absolute one is kept as given. Rooting matters
// because a Windows service does not start in the binary directory, so "data/offline.db" must
// become "<appBase>\data\offline.db" to reach the same file on every start.
if (builderRoot.Length > 0 && !string.IsNullOrEmpty(sqliteBuilder.DataSource) && !Path.IsPathRooted(sqliteBuilder.DataSource))
{
    sqliteBuilder.DataSource = Rooted(sqliteBuilder.DataSource);
    connectionString = sqliteBuilder.ToString();
}

// Production refuses to boot when the S2S HMAC key is a placeholder.
if (builder.Environment.IsProduction())
{
    var s2sKey = builder.Configuration["S2sSharedSecret"];
    // The key must be exactly 64 characters and contain neither marker word. A 63- or 65-character
    // value fails here, even though the message asks for "32+ bytes".
    if (string.IsNullOrEmpty(s2sKey)
        || s2sKey.Contains("PLACEHOLDER", StringComparison.OrdinalIgnoreCase)
        || s2sKey.Contains("CHANGEME", StringComparison.OrdinalIgnoreCase)
        || s2sKey.Length != 64)
        throw new InvalidOperationException("Edge.S2sCredentials key is a placeholder or missing — set S2sSharedSecret to 32+ bytes (64 hex chars) via appsettings or env var before going to production.");
}

// Credential encryption for replication peer credentials and local admin auth.
builder.Services.AddSingleton(sp => new CredentialEncryptor(Rooted("data/s2s-hmac.key")));

// Repository pattern (DI registration must precede Build).
builder.Services.AddRepositories();

// Logging pipeline.
builder.Services.AddLoggingConfig(builder.Configuration);

// Database + sync infrastructure.
builder.Services.AddEdgeInfrastructure(builder.Configuration);

// Develop-only API auth handler.
if (builder.Environment.IsDevelopment())
    builder.Services.AddDevAuthHandler();

// A missing or non-numeric BackupIntervalHours falls back to 1.
var backupIntervalHours = int.TryParse(builder.Configuration["BackupIntervalHours"] ?? "1", out var biv) ? biv : 1;

// Cloud client uses IHttpClientFactory so sockets rotate and pool.
// Production must use https:// and the boot fails otherwise.
var cloudBaseUrl = builder.Configuration.GetConnectionString("Cloud") ?? "http://localhost:5028";
// The scheme check runs before the client is registered, so a non-https URL in production stops
// startup before any HTTP client exists.
if (builder.Environment.IsProduction()
    && !cloudBaseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
    throw new InvalidOperationException("Cloud base URL must be https:// in production.");
builder.Services.AddHttpClient("raltetor", http => http.BaseAddress = new Uri(cloudBaseUrl));

var version = "1.45.16";

// Release tag taken from the informational version suffix; falls back to "dev".
string releaseTag;
{
    var srcVer = Assembly.GetExecutingAssembly()
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
    if (!string.IsNullOrEmpty(srcVer))
    {
        var plus = srcVer.IndexOf('+');
        // Everything after the first '+' becomes the tag. "1.45.16+abc123" gives "abc123", while
        // "1.45.16" with no '+' gives "dev".
        releaseTag = plus >= 0 ? srcVer[(plus + 1)..] : "dev";
    }
    else
    {
        releaseTag = "dev";
    }
}
var buildPayload = new
{
    commitSha = releaseTag, assemblyVersion = version,
    releaseTag = releaseTag,
    dotnet = RuntimeInformation.FrameworkDescription, platform = RuntimeInformation.RuntimeIdentifier,
    startupUtc = DateTime.UtcNow.ToString("o"),
    physicalDir = appBase, repoRoot = ""
};

var buildInfo = new RalteTor.Edge.Shared.BuildInfo
{
    CommitSha = releaseTag, // release tag fills in for the short hash shorthand here
    AssemblyVersion = version,
    BuiltUtc = DateTime.UtcNow,
    ReleaseTag = releaseTag,
    Dotnet = RuntimeInformation.FrameworkDescription,
    Platform = RuntimeInformation.RuntimeIdentifier,
    Pid = Environment.ProcessId,
    StartupUtc = DateTime.UtcNow.ToString("o"),
    PhysicalDir = appBase,
    RepoRoot = "",
};

// HSTS is registered under the same flag that later enables UseHsts. The two must stay in step or
// the middleware runs without its options.
if (builder.Configuration.GetValue<bool?>("Edge:UseHttpsRedirection") is true)
    builder.Services.AddHsts(o => { o.MaxAge = TimeSpan.FromDays(365); o.IncludeSubDomains = true; });
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.WriteIndented = true);

var app = builder.Build();

// Request scope (method, path, traceId) flows into every log line emitted within the request.
SerilogMiddlewareExtensions.AddSerilogRequestLogging(app);

// Route the logging sink through the in-memory tail buffer.
app.Services.GetRequiredService<ILoggingService>().AttachInMemorySink(logBuffer);

// === Forwarded-headers and HTTPS redirect ===
// X-Forwarded-For honoured ONLY for TrustedProxies.
if (builder.Configuration.GetValue<bool?>("Edge:UseForwardedHeaders") is true
    && builder.Configuration.GetValue<bool?>("Edge:UseHttpsRedirection") is true
    && (builder.Configuration.GetSection("Edge:TrustedProxies").Get<string[]>() is not { Length: > 0 }))
    throw new InvalidOperationException("Edge:UseForwardedHeaders+UseHttpsRedirection require non-empty TrustedProxies — refuse to start with the bypass vector.");
if (builder.Configuration.GetValue<bool?>("Edge:UseForwardedHeaders") is true)
{
    var fw = new ForwardedHeadersOptions
    {
        ForwardedHeaders = ForwardedHeaders.All,
        KnownProxies = { }, KnownNetworks = { },
    };
    // Each entry must be a literal IP address. IPAddress.Parse throws on anything else, which
    // stops startup.
    if (builder.Configuration.GetSection("Edge:TrustedProxies").Get<string[]>() is { Length: > 0 } proxies)
        foreach (var ip in proxies) fw.KnownProxies.Add(IPAddress.Parse(ip));
    // Forwarded headers are applied before the auth gate and HTTPS redirect. Those later
    // middlewares therefore see the forwarded address and scheme from trusted proxies.
    app.UseForwardedHeaders(fw);
}
// HTTPS redirect is opt-in via Edge:UseHttpsRedirection.
if (builder.Configuration.GetValue<bool?>("Edge:UseHttpsRedirection") is true)
{
    // HSTS is added before the redirect so that redirected responses also carry the header.
    app.UseHsts();
    app.UseHttpsRedirection();
}

// === Auth middleware gate ===
app.UseAuthGate();

// Root `/` and `/health` for the Windows service probe.
app.MapGet("/", () => new { service = "RalteTor.Edge", version, ok = true });
app.MapGet("/health", () => Results.Ok(new
{
    service = "RalteTor.Edge", version = version,
}));
app.MapGet("/readyz", () => Results.Ok(new
{
    service = "RalteTor.Edge", version = version,
}));
app.MapGet("/favicon.svg", ServeFavicon);

// Directory ACLs are applied against absolute paths rooted at appBase.
foreach (var (csDir, csPerms) in CatalogueStockComputeService.Permissions)
{
    DataFileAcl.ApplyDirectoryAcl(appBase, csDir, csPerms);
}
foreach (var (bDir, bPerms) in BackupService.Permissions)
{
    DataFileAcl.ApplyDirectoryAcl(appBase, bDir, bPerms);
}
foreach (var (bstDir, bstPerms) in BootstrapPersistenceService.Permissions)
{
    DataFileAcl.ApplyDirectoryAcl(appBase, bstDir, bstPerms);
}
foreach (var (asDir, asPerms) in AssetPaths.Permissions)
{
    DataFileAcl.ApplyDirectoryAcl(appBase, asDir, asPerms);
}
foreach (var (idDir, idPerms) in IdentityStore.Permissions)
{
    DataFileAcl.ApplyDirectoryAcl(appBase, idDir, idPerms);
}
foreach (var (mrDir, mrPerms) in ManagementRoleStore.Permissions)
{
    DataFileAcl.ApplyDirectoryAcl(appBase, mrDir, mrPerms);
}

app.UseStaticFiles();

// ID generator bootstrap
RalteTor.Edge.Data.Entities.IdGenerator.EnsureInitialized();

// One-shot initial pull if the local DB looks empty (e.g. fresh install).
var db = app.Services.CreateScope().ServiceProvider.GetRequiredService<EdgeDbContext>();
// The startup pull runs only when customers, sessions and products are all empty. A single row in
// any of the three skips it.
if (!await db.Customers.AnyAsync() && !await db.Sessions.AnyAsync() && !await db.Products.AnyAsync())
    await app.Services.GetRequiredService<PullService>().PullAsync();

// Readiness reports ready once the initial pull cycle has completed.
var barrier = new PullCompletionBarrier();
// The barrier is attached after the one-shot startup pull has finished, so readiness waits for a
// pull cycle observed from this point on.
barrier.Attach(app.Services.GetRequiredService<PullService>());
ReadinessEndpoints.MapReadinessEndpoints(app, barrier);

// Flush Serilog's sinks before the process exits.
var lifetime = app.Lifetime;
// Serilog buffers in its sinks; flushing on ApplicationStopped keeps the final log lines from
// being lost on service stop.
lifetime.ApplicationStopped.Register(() =>
{
    Log.Information("Edge API stopped — flushing sinks");
    Log.CloseAndFlush();
});

// This handler covers only crashes raised after it is registered. Exceptions thrown during the
// configuration checks above terminate startup before it exists.
AppDomain.CurrentDomain.UnhandledException += (_, args) =>
{
    var popup = new PopupService("RalteTor Edge API Crashed", popupType: PopupType.Stopped);
    popup.ShowAlert(args.ExceptionObject?.ToString() ?? "unknown crash");
    WindowsEventService.WriteFatal("RalteTor Edge API Crashed", args.ExceptionObject?.ToString() ?? "unknown");
};

// Attach global handlers via DI.
app.Services.GetRequiredService<ILoggingService>().AttachPopupsAndLoggingToFramework();

// Local replication inbox: peer edges push mutations here.
RalteTor.Edge.Sync.PeerEdgeEndpoints.MapPeerEdgeEndpoints(app);

RalteTor.Edge.Sync.SyncHubs.Startup(builder.Services, appBase, SqlSnapshotService.BackupDir, SqlSnapshotService.MaxBackups);

app.MapGet("/admin/catalogue", async (EdgeDbContext db, ConfigSyncService config, CancellationToken ct) =>
{
    // Component ids are loaded into a HashSet so that each per-product lookup below is constant
    // time.
    var recipeComponentIds = (await db.RecipeItems.Select(r => r.ComponentProductId).Distinct().ToListAsync(ct)).ToHashSet();
    var soldOutIds = await StockService.SoldOutProductIdsAsync(db, ct);

    var categories = await db.ProductCategories
        .OrderBy(c => c.SortOrder).ThenBy(c => c.Id)
        .ToListAsync(ct);
    var products = await db.Products.ToListAsync(ct);
    // Products are ordered by the already-sorted category list, so categories must be sorted
    // first.
    products = ProductCatalogOrder.Sort(products, categories);

    var lastPullAt = await config.GetMetaAsync("config.lastPullAt", ct);
    var etag = await config.GetMetaAsync("config.etag", ct);

    var tables = await db.Tables
        .OrderBy(t => t.Id)
        .Select(t => new { t.Id, t.Name, t.Status, t.CategoryId, t.Zone, t.Type })
        .ToListAsync(ct);

    var tariffs = await db.Tariffs
        .Select(t => new { t.Id, t.Name, t.HourlyRate, t.IsActive, t.DurationMinutes, t.CategoryIdsJson, t.PublicId, t.Revision })
        .ToListAsync(ct);
    // Ordering happens in memory after the query because the custom name comparer cannot be
    // translated to SQL. Tariffs are sorted by hourly rate first, with the natural name order
    // breaking ties.
    tariffs = tariffs.OrderBy(t => t.HourlyRate)
        .ThenBy(t => t.Name, NaturalNameOrder.Instance)
        .ToList();

    var productsOut = products.Select(p => new
    {
        p.Id, p.Name,
        p.Price,
        p.CategoryId,
        p.Type,
        p.IsActive,
        Sellable = !recipeComponentIds.Contains(p.Id),
        SoldOut = soldOutIds.Contains(p.Id),
    }).ToList();

    var categoriesOut = categories.Select(c => new { c.Id, c.Name, c.SortOrder }).ToList();

    var customersOut = await db.Customers
        .Where(c => c.DeletedAt == null)
        .OrderBy(c => c.Id)
        .Select(c => new { c.Id, c.Name, c.Balance, c.LoyaltyPoints })
        .ToListAsync(ct);

    return Results.Ok(new { lastPullAt, etag, tables, tariffs, products = productsOut, categories = categoriesOut, customers = customersOut });
});

app.MapGet("/__spa_marker", () => Results.NoContent());

app.MapPost("/api/v1/edge/admin/bootstrap/save", async (HttpContext ctx, IBootstrapPersistenceService svc) =>
    await svc.SaveBootstrapAsync(ctx));

// These run inside the localhost + API-key-authed /admin/* pipeline.
app.MapPost("/admin/sync/config", async (ConfigSyncService svc) =>
{
    // The snapshot is read after the pull, so the response reports the state the pull left behind.
    var ok = await svc.PullOnceAsync();
    var (lastPullAt, etag, _) = svc.Snapshot();
    return Results.Ok(new { ok, lastPullAt, etag });
});

app.MapPost("/admin/sync/local-date", async (LocalDateSyncService svc, PullService pull) =>
{
    var ok = await svc.PullOnceAsync();
    // The full pull runs only after a successful local-date sync. A failed sync returns ok=false
    // without pulling.
    if (ok) await pull.PullAsync(); // push promptly rather than waiting ~30s pull tick
    return Results.Ok(new { ok, localDateYmd = svc.LocalDateYmd, lastSyncUtc = svc.LastSyncUtc });
});
SystemMonitor.Startup(builder.Services, appBase, buildInfo, buildPayload.assemblyVersion, db, svc =>
{
    (bool ok, string? localDate, DateTimeOffset? last) local = svc.Snapshot();
    (bool ok, DateTime? last, string? error) cloud = svc.CloudUnreachableState();
    return (local, cloud);
}, store =>
{
    // With no connection state, the ops count reports 0 and pending mutations is null.
    var (_, _, connState) = store.Snapshot();
    return (connState?.OpsCount ?? 0, connState?.PendingMutations);
});

// Inno Setup Pascal step
app.MapPost("/api/v1/edge/admin/shutdown", async (HttpContext ctx, IHostApplicationLifetime lifetime, ILoggingService logService) =>
    await CatalogueStockComputeService.ShutdownAsync(ctx, lifetime, logService));

// Backup endpoint:
//   1. Rate limit per configured backup interval.
//   2. Name collision → 409 Conflict — ensures only one process writes any given filename.
//   3. All responses are valid JSON with explicit status codes.
app.MapPost("/admin/backup", async (HttpContext ctx) =>
{
    // The 429 path uses a Cache-Control header so callers can back off properly.
    var limit = BackupLimiter.Check(ctx, DateTime.UtcNow, backupIntervalHours, ctx.RequestAborted);
    // The rate-limit check comes before the name-collision check, so a limited request gets 429
    // even if its filename would also collide.
    if (!limit.Allowed) {
        ctx.Response.Headers["Cache-Control"] = "no-store";
        return Results.Json(new { ok = false, error = "RateLimitExceeded", message = "Too many backup requests. Try again in 60 minutes." },
            statusCode: 429);
    }
    // Name collision — prevent a concurrent request from overlapping the same filename.
    if (limit.ErrorStatus == 409) {
        return Results.Json(new { ok = false, error = "NameCollision", message = string.Format("Snapshot filename already exists for {0}.", limit.TimestampUtc.ToString("yyyyMMdd_HHmmss")) },
            statusCode: 409);
    }
    // Inline backup.
    try {
        var ms = await BackupLimiter.RunInlineBackupAsync(limit.TimestampUtc, ctx.RequestAborted);
        // pruned is 1 when the run took at least MinBackupIntervalHours × 60 milliseconds. For
        // example, with an interval of 1 the threshold is 60 ms.
        return Results.Json(new { ok = true, data = new { timestampUtc = limit.TimestampUtc, durationMs = ms, pruned = ms >= limit.MinBackupIntervalHours * 60 ? 1 : 0 } });
    } catch (Exception ex) {
        // On failure the full exception text, stack trace included, goes into the response body.
        return Results.Json(new { ok = false, error = "BackupFailed", message = ex.ToString() }, statusCode: 500);
    }
});

// Backup files listing + download. Paths are sanitised to prevent traversal.
app.MapGet("/api/v1/edge/admin/backups", async (HttpContext ctx) =>
    await CatalogueStockComputeService.ListBackupsAsync(ctx, Path.Combine("data", "backups")));

// The name comes straight from the route and is passed along with the backups directory for the
// service to resolve.
app.MapGet("/api/v1/edge/admin/backups/{name}", async (HttpContext ctx, string name) =>
    await CatalogueStockComputeService.DownloadBackupAsync(ctx, name, Path.Combine("data", "backups")));

app.MapPost("/app/session/new", async (HttpContext ctx, EdgeDbContext db,
    ConfigSyncService configSync, SyncService replication, CancellationToken ct) =>
{
    // CreateSessionAsync is given ctx.RequestAborted rather than the bound token, so client
    // disconnects cancel session creation.
    var (response, terminate, sniffLocalDate, createReq) = await SessionCreationService.CreateSessionAsync(ctx, ctx.RequestAborted);
    // terminate means the creation service has already settled the response, so nothing further is
    // written.
    if (terminate)
        return Results.Empty;

    // An empty sniffed date is normalised to null before the local-date check.
    var sniffedDateYmd = string.IsNullOrEmpty(sniffLocalDate) ? null : sniffLocalDate;
    await SessionCreationService.EnsureLocalDatePresentAsync(db, configSync, sniffedDateYmd, ctx.RequestAborted);

    // The session row is written through the replication service so that peers receive it.
    var (respondTo, persisted) = await SessionClock.CreateSessionRowAsync(db, replication, createReq, ctx.RequestAborted);
    // With no persisted row, the response is returned without firing the creation hooks.
    if (persisted is null)
        return Results.Json(respondTo);

    // The hooks are not awaited, so the response does not wait for them. They receive the
    // request-abort token, which can cancel them if the client disconnects.
    _ = ClientOrchestration.FireSessionCreatedHooks(persisted, ctx.RequestAborted);
    return Results.Json(respondTo);
});

await app.RunAsync();

public partial class Program;
