/*
 * Runs the core edge process. Command-line modes are dispatched first: install commands, headless
 * commands, development team creation, and the guest, catalog and discovery CLIs each end the
 * process before any web host exists. Otherwise it resolves paths and settings, saves connection
 * changes from the arguments, configures logging and builds an ASP.NET Core host. That host has
 * rate-limit policies, a fixed middleware chain, and minimal API endpoints for setup, station
 * lookup, configuration sync, app management, updates, tariffs and the catalog, followed by static
 * asset serving. The endpoint lambdas share `corePathOptions`, `corePaths` and
 * `builder.Configuration`, and most local-management routes first pass `IsSafeLocalAppRequest`.
 * Logs are flushed in the `finally` block whichever way the `try` block exits.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using RalteTor.Edge.Agent.Protocol;
using RalteTor.Edge.Core;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using QRCoder;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting.WindowsServices;
using Serilog;

// Install-flow arguments are parsed before anything else, so install-type commands run without
// loading settings, configuring logging or building the web host.
var installFlow = CoreInstallFlow.Parse(args);
if (installFlow.ShouldHandleBeforeRuntime)
{
    // The installer command is logged only for an explicit install request, and before `Handle`
    // runs, so the log entry exists even if the command itself fails.
    if (installFlow.Action == CoreInstallFlowAction.InstallRequested)
        CoreWindowsServiceController.LogInstallerCommandIfAvailable(args);
    // The value returned by `Handle` becomes the process exit code, and nothing further in the
    // program runs on this path.
    return CoreHeadlessCommands.Handle(args);
}

// Each CLI mode below ends the process with exit code 0 when it runs. They are checked in this
// fixed order, so arguments that match more than one mode run only the first match.
var team = EdgeBootstrap.CreateDevelopmentTeamIfRequested(args);
if (team is not null)
    return 0;

if (await EdgeBootstrap.RunGuestCliIfRequestedAsync(args))
    return 0;

if (await EdgeBootstrap.RunCatalogCliIfRequestedAsync(args))
    return 0;

if (await EdgeBootstrap.RunDiscoveryDiagnosticsIfRequestedAsync(args))
    return 0;

// This one path-options object is reused by the configuration writer, the infrastructure
// registration and the per-request `EdgePaths` instances in the endpoints. All of them therefore
// resolve against the same detected root.
var corePathOptions = EdgePaths.CreateOptions(EdgeProjectDetector.DetectCore);
var corePaths = new EdgePaths(corePathOptions);
var initialSettings = await EdgeConfiguration.LoadAsync(corePathOptions);
// Connection arguments may produce changed settings. The file is rewritten only when `Equals`
// reports a difference, so a start with matching settings leaves the configuration file untouched.
var coreConnection = CoreConnectionResolver.Resolve(args);
if (!coreConnection.UpdatedSettings.Equals(initialSettings))
{
    await new EdgeConfigurationWriter(corePathOptions).SaveAsync(coreConnection.UpdatedSettings);
    // `initialSettings` is kept in step with what was just saved, so logging is configured from
    // the persisted values rather than the stale ones.
    initialSettings = coreConnection.UpdatedSettings;
}
// Logging is set up from the saved settings before the `try` block. The `finally` block's
// `CloseAndFlush` then has a configured logger to flush even if host construction throws.
EdgeLogConfiguration.Configure(corePaths, initialSettings);
// This service-mode check is repeated when the host is built, so the startup event is logged only
// when the service integration will also be enabled.
if (CoreWindowsServiceController.ShouldRunAsWindowsService(args))
    CoreWindowsServiceController.LogStartupEvent("Windows service startup beginning");

try
{
    var builder = WebApplication.CreateBuilder(new WebApplicationOptions
    {
        Args = args,
        ContentRootPath = corePaths.AppRoot
    });

    // Settings are read again from disk rather than reusing `initialSettings`. The host therefore
    // binds to whatever the file holds after any connection update above.
    var coreStartupSettings = await EdgeConfiguration.LoadAsync(corePathOptions);
    builder.WebHost.UseUrls($"http://{coreStartupSettings.BindAddress}:{coreStartupSettings.Port}");
    builder.Host.UseSerilog((_, config) => EdgeLogConfiguration.Configure(config, corePaths, coreStartupSettings));
    // Windows service hosting is enabled only under the same flag used for the startup event. The
    // service name is the one later used to build the Program Files install root.
    if (CoreWindowsServiceController.ShouldRunAsWindowsService(args))
        builder.Host.UseWindowsService(options => options.ServiceName = CoreWindowsServiceController.ServiceName);
    builder.Services.AddEdgeInfrastructure(corePathOptions);
    builder.Services.AddSingleton<CoreServiceLifecycle>();
    builder.Services.AddSingleton<CoreTerminalDisplay>();
    builder.Services.AddHttpClient("EdgeRestore");
    // The "EdgeAgent" client gets a 3-second overall timeout and a JSON Accept header. The LAN
    // check reuses it but cancels each probe much sooner with its own token.
    builder.Services.AddHttpClient("EdgeAgent")
    .ConfigureHttpClient(http =>
    {
        http.Timeout = TimeSpan.FromSeconds(3);
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    });

    // The two policy names match the names passed to `IRateLimitPolicy.TryAcquire` in the
    // station-lookup and LAN-check endpoints. With `QueueLimit` 0, requests over the limit are
    // rejected at once instead of waiting for the next window.
    builder.Services.AddRateLimiter(options =>
    {
        options.AddFixedWindowLimiter("stationLookup", window =>
        {
            // Five lookups are allowed per one-minute window; for example, a sixth lookup inside
            // the same minute is refused until the window resets.
            window.PermitLimit = 5;
            window.Window = TimeSpan.FromMinutes(1);
            window.QueueLimit = 0;
        });
        options.AddFixedWindowLimiter("discoveryProbe", window =>
        {
            // Two discovery probes are allowed per 10 seconds; a third request within those 10
            // seconds is refused.
            window.PermitLimit = 2;
            window.Window = TimeSpan.FromSeconds(10);
            window.QueueLimit = 0;
        });
    });

    var app = builder.Build();
    // Presence timing is read from configuration after the app is built. It falls back to 90
    // seconds of activity and 150 seconds before an entry goes stale when the keys are absent.
    EdgeRequestThrottle.ConfigureActiveUsers(builder.Configuration.GetValue("EdgePresence:ActiveRequestWindowSeconds", 90));
    EdgeRequestThrottle.ConfigureStaleAfter(
        TimeSpan.FromSeconds(builder.Configuration.GetValue("EdgePresence:StaleAfterSeconds", 150)));

    // A fresh install is attempted only while no install metadata exists. The token comes from
    // configuration trimmed, and is null when the key is missing.
    if (await corePaths.GetMetadataIfExistsAsync() is null)
    {
        var freshToken = builder.Configuration["EdgeBootstrap:FreshInstallToken"]?.Trim();
        var freshResult = await EdgeBootstrap.CreateFreshInstallIfRequestedAsync(corePaths, freshToken);
        if (freshResult is not null)
        {
            app.Logger.LogInformation("Fresh install initialized for {StationName}", freshResult.StationName);
            // The fresh-install result is shown on the terminal as well as logged, so an operator
            // watching the console sees the initialized station.
            CoreTerminalDisplay.DisplayFreshInstallResult(freshResult);
        }
    }

    // Metadata is checked again because the fresh-install step above may just have created it. The
    // production startup gate runs only if metadata is still absent; an existing install yields
    // true. The gate receives the PIN file setting and two candidate setup files, one under the
    // content root and one under the configuration directory.
    var coreReady = await corePaths.GetMetadataIfExistsAsync() is null
        ? await ProductionStartupGate.RunAsync(
            app.Configuration[EdgeSecurityOptions.ManagerPinFileKey],
            Path.Combine(app.Environment.ContentRootPath, "appsettings.MacSetup.json"),
            Path.Combine(corePaths.ConfigurationPath, "appsettings.MacSetup.json"))
        : true;

    var appLifetime = app.Services.GetRequiredService<IHostApplicationLifetime>();
    var lifecycle = app.Services.GetRequiredService<CoreServiceLifecycle>();
    // The `ApplicationStarted` callback fires once the host has started. It marks the lifecycle as
    // started and logs the completion event, and that event call is not conditioned on service
    // mode.
    appLifetime.ApplicationStarted.Register(() =>
    {
        lifecycle.MarkStarted();
        CoreWindowsServiceController.LogStartupEvent("Windows service startup completed");
    });

    // Forwarded headers are applied first, so every later middleware and endpoint sees the client
    // IP and scheme taken from X-Forwarded-For and X-Forwarded-Proto. By default ASP.NET Core
    // honours these headers only from known proxies, which are loopback unless configured
    // otherwise.
    app.UseForwardedHeaders(new ForwardedHeadersOptions
    {
        ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
    });
    // Middleware runs in registration order. USB distribution and restore handling see each
    // request before setup, user, permission, license, tenant, admin-session and station-auth
    // checks. Reordering these lines changes which checks a request has already passed when each
    // one runs.
    app.UseMiddleware<UsbDistributionMiddleware>();
    app.UseMiddleware<RestoreMiddleware>(corePaths);
    app.UseMiddleware<SetupMiddleware>();
    app.UseMiddleware<RequestPerformanceMiddleware>();
    app.UseMiddleware<RequestUserMiddleware>();
    app.UseMiddleware<RolePermissionMiddleware>();
    app.UseMiddleware<LicenseMiddleware>();
    app.UseMiddleware<AdminRateLimitMiddleware>();
    app.UseMiddleware<TenantMiddleware>();
    app.UseMiddleware<AdminSessionMiddleware>();
    app.UseMiddleware<StationAuthMiddleware>();
    // The rate limiter sits after the custom middleware and applies endpoint policies. Routes
    // marked with `DisableRateLimiting` below are exempt from it.
    app.UseRateLimiter();
    app.UseStaticFiles(new StaticFileOptions
    {
        OnPrepareResponse = context =>
        {
            // A file without a physical path is treated as an empty string, which matches none of
            // the conditions and keeps default caching.
            var path = context.File.PhysicalPath ?? string.Empty;
            // No-cache headers are set for anything under a `_Hyperview` path and for .css, .js,
            // .xaml and .html files, all compared case-insensitively. For example, "site.JS" gets
            // no-store, while "logo.png" keeps default caching.
            if (path.Contains("_Hyperview", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".css", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".js", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
            {
                context.Context.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate, max-age=0";
                context.Context.Response.Headers.Pragma = "no-cache";
                context.Context.Response.Headers.Expires = "0";
            }
        }
    });

    // Reports this machine's preferred LAN addresses to local callers. `address` is the first
    // preferred address, or null when none is found.
    app.MapGet("/api/setup/lan-address", (HttpContext ctx, NetworkAddressProvider networkAddresses) =>
    {
        if (!IsSafeLocalAppRequest(ctx, app.Environment.IsProduction(), builder.Configuration))
            return Results.Forbid();
        var addresses = networkAddresses.GetPreferredLanAddresses().ToList();
        return Results.Ok(new
        {
            address = addresses.FirstOrDefault(),
            addresses,
            port = app.Configuration["ASPNETCORE_URLS"]?.Split(';')
                .Select(u => u.Split(':').LastOrDefault())
                .FirstOrDefault(p => int.TryParse(p, out _)) ?? "5001"
        });
    });

    app.MapGet("/api/setup/pin-qr.svg", async (HttpContext ctx, EdgePinAttemptGuard guard, IConfiguration cfg) =>
    {
        var isProduction = app.Environment.IsProduction();
        // PIN QR display is gated first by `ManagerPinProtection` using the production flag,
        // before any attempt is counted.
        if (!ManagerPinProtection.CanShowPinQr(ctx, isProduction, cfg))
            return Results.Forbid();
        // Attempts are tracked per client key. When the guard refuses, the wait is rounded up to
        // whole seconds with a minimum of 1; for example, 2.3 s becomes 3 and 0.2 s becomes 1.
        var clientKey = EdgePinAttemptGuard.GetClientKey(ctx);
        if (!guard.TryAcquire(clientKey, out var retryAfter))
        {
            var seconds = Math.Max(1, (int)Math.Ceiling(retryAfter.TotalSeconds));
            return Results.Problem("PIN QR için çok fazla deneme yapıldı. Lütfen bir süre sonra tekrar deneyin.",
                statusCode: StatusCodes.Status429TooManyRequests,
                extensions: new Dictionary<string, object?> { ["retryAfterSeconds"] = seconds });
        }
        var loopbackAddress = ctx.Connection.RemoteIpAddress;
        // The request counts as loopback only when a remote address is known and is loopback. A
        // missing remote address, as with some in-process test hosts, counts as not local.
        var isLoopback = loopbackAddress is not null
            && (System.Net.IPAddress.IsLoopback(loopbackAddress) || loopbackAddress.ToString() == "::1");
        var pin = cfg[EdgeSecurityOptions.ManagerPinKey];
        var allowEnvironmentPinFallback = ManagerPinProtection.AllowEnvironmentPinFallback(isProduction, cfg);
        // The environment variable is consulted only when the configured PIN is blank, the caller
        // is loopback, and the fallback is allowed for this environment.
        if (string.IsNullOrWhiteSpace(pin) && isLoopback && allowEnvironmentPinFallback)
            pin = Environment.GetEnvironmentVariable("RALTETOR_MANAGER_PIN");
        // With no PIN available, read-only methods such as this GET have their failure released on
        // the guard. If a PIN is configured but not usable, `Results.Problem` returns a 500;
        // otherwise the result is 404, as though no PIN QR existed.
        if (string.IsNullOrWhiteSpace(pin))
        {
            if (EdgePinAttemptGuard.IsReadOnlyRequest(ctx.Request.Method))
                guard.ReleaseFailure(clientKey);
            return ManagerPinProtection.IsConfigured(cfg)
                ? Results.Problem("Manager PIN is not configured safely for this install.")
                : Results.NotFound();
        }
        // Reaching this point means a PIN was resolved, so the guard records a success for this
        // client before the QR is generated.
        guard.ReleaseSuccess(clientKey);

        using var generator = new QRCodeGenerator();
        // Error-correction level Q lets a scanner recover roughly a quarter of damaged modules,
        // which suits a code shown on a screen or printed.
        using var data = generator.CreateQrCode(pin, QRCodeGenerator.ECCLevel.Q);
        using var qr = new SvgQRCode(data);
        // Pixels per module default to 4 and are clamped to the range 2–10; for example, a
        // configured 25 renders at 10 and a configured 1 renders at 2.
        var svg = qr.GetGraphic(Math.Clamp(cfg.GetValue("EdgeSecurity:PinQrPixelsPerModule", 4), 2, 10));
        return Results.Text(svg, "image/svg+xml");
    });

    app.MapPost("/api/setup/check-lan", async (HttpContext ctx, NetworkAddressProvider networkAddresses,
        IRateLimitPolicy rateLimiters, IHttpClientFactory httpFactory) =>
    {
        if (!IsSafeLocalAppRequest(ctx, app.Environment.IsProduction(), builder.Configuration))
            return Results.Forbid();
        // This uses the "discoveryProbe" budget of two requests per 10 seconds, with the wait
        // rounded up to at least one second as in the other throttled endpoints.
        if (!rateLimiters.TryAcquire("discoveryProbe", ctx, out var retryAfter))
        {
            var seconds = Math.Max(1, (int)Math.Ceiling(retryAfter.TotalSeconds));
            return Results.Problem("LAN check requests are being throttled.",
                statusCode: StatusCodes.Status429TooManyRequests,
                extensions: new Dictionary<string, object?> { ["retryAfterSeconds"] = seconds });
        }
        // At most five preferred addresses are probed, which bounds the number of outbound
        // requests per LAN check.
        var limit = 5;
        var addresses = networkAddresses.GetPreferredLanAddresses().Take(limit).ToList();
        // With no LAN address the endpoint still returns 200, but with `ok` and
        // `reachabilityVerified` false and an empty list, so the UI can show guidance.
        if (addresses.Count == 0)
        {
            return Results.Ok(new
            {
                ok = false,
                message = "No LAN IP detected. Check Ethernet/Wi-Fi connection.",
                addresses = Array.Empty<string>(),
                reachabilityVerified = false
            });
        }
        var httpClient = httpFactory.CreateClient("EdgeAgent");
        // The probes run concurrently, each against port 5001 on its address. Each uses a token
        // linked to the client's request, so an aborted request stops them, and each is cut off
        // after 500 ms. Any exception, whether a timeout, a refused connection or a cancellation,
        // becomes `ok` false, so `WhenAll` does not fault.
        var probeTasks = addresses.Select(async ip =>
        {
            try
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
                timeoutCts.CancelAfter(TimeSpan.FromMilliseconds(500));
                using var res = await httpClient.GetAsync($"http://{ip}:5001/api/setup/lan-address", timeoutCts.Token);
                return new { ip, ok = res.IsSuccessStatusCode };
            }
            catch
            {
                return new { ip, ok = false };
            }
        }).ToList();
        // Because the probes run concurrently, waiting for all of them takes about as long as the
        // slowest single probe, roughly 500 ms at most.
        var results = await Task.WhenAll(probeTasks);
        var verified = results.Any(r => r.ok);
        var okIps = results.Where(r => r.ok).Select(r => r.ip).ToList();
        var message = verified
            ? $"LAN OK — {okIps[0]}:5001"
            : "LAN IP detected but port 5001 not reachable. Check Windows Firewall.";
        return Results.Ok(new { ok = verified, addresses, reachabilityVerified = verified, message, okIps });
    });

    // Station lookup is not behind the local-app check, so floor devices can reach it. It is
    // throttled by the "stationLookup" policy at five requests per minute instead.
    app.MapPost("/api/floor/station/lookup/{publicId}", async (string publicId, HttpContext ctx, EdgeDbContext db, IRateLimitPolicy rateLimiters, EdgeFloorEventBus events, CancellationToken ct) =>
    {
        if (!rateLimiters.TryAcquire("stationLookup", ctx, out var retryAfter))
        {
            var seconds = Math.Max(1, (int)Math.Ceiling(retryAfter.TotalSeconds));
            return Results.Problem("Station lookup requests are being throttled. Retry after the current lookup window.",
                statusCode: StatusCodes.Status429TooManyRequests,
                extensions: new Dictionary<string, object?>
                {
                    ["retryAfterSeconds"] = seconds
                });
        }
        // Body validation is checked in the order content type (415), invalid JSON (400), then
        // size (413). A body flagged both invalid and too large therefore gets 400.
        var body = await ReadStationLookupBodyAsync(ctx.Request, ct);
        if (body.InvalidContentType)
            return Results.StatusCode(StatusCodes.Status415UnsupportedMediaType);
        if (body.InvalidJson)
            return Results.BadRequest(new { error = "Invalid station lookup payload." });
        if (body.TooLarge)
            return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);

        // The trial flag is true only when the setting value equals the exact string "true" under
        // `object.Equals`, which is case-sensitive. "True", an absent value, or a non-string value
        // all give false.
        TryGetSetting(body.Settings, StationSettingKeys.TrialStartsOnLookup, out var trialStartsOnLookup);
        // Guest contact fields are taken from the same settings bag by fixed key names and passed
        // through unchanged to the lookup request.
        var guestPhone = GetStationSettingValue(body.Settings, "PhoneNumber");
        var guestFirstName = GetStationSettingValue(body.Settings, "FirstName");
        var guestLastName = GetStationSettingValue(body.Settings, "LastName");
        var guestFullName = GetStationSettingValue(body.Settings, "Name");
        var result = await new StationAuthService(db, events).LookupAsync(
            new StationLookupRequest(
                publicId,
                body.Pin,
                Equals(trialStartsOnLookup, "true"),
                guestPhone,
                guestFirstName,
                guestLastName,
                guestFullName), ct);
        // A successful lookup returns 200 with its value. The "pin_required" problem becomes 428
        // so the client knows to prompt for a PIN, and any other problem becomes 401.
        return result.Ok
            ? Results.Ok(result.Value)
            : result.Problem == "pin_required"
                ? Results.Json(new { error = result.Problem }, statusCode: StatusCodes.Status428PreconditionRequired)
                : Results.Unauthorized();
    });

    app.MapGet("/api/system/update-check", async (IConfiguration cfg) =>
    {
        // Update checking is off unless explicitly enabled. The current version falls back to
        // `EdgeUpdateOptions.FallbackVersion` when it is not configured.
        var enabled = cfg.GetValue("EdgeUpdate:Enabled", false);
        var current = cfg.GetValue("EdgeUpdate:CurrentVersion", RalteTor.Edge.Core.EdgeUpdateOptions.FallbackVersion);
        var url = cfg.GetValue<string?>("EdgeUpdate:UpdateJsonUrl");
        // When updates are disabled or no manifest URL is configured, the response reports
        // `enabled` false without any network call.
        if (!enabled || string.IsNullOrWhiteSpace(url))
            return Results.Ok(new { enabled = false, currentVersion = current, updateAvailable = false });
        try
        {
            var manifest = await EdgeUpdateService.GetManifestAsync(url);
            // Versions are compared as strings after stripping leading "v" or "V"; "v1.4.0" and
            // "1.4.0" count as the same. Any other difference, including a lower remote version,
            // sets `updateAvailable`.
            var hasUpdate = !string.IsNullOrWhiteSpace(manifest.ClientUpdate?.Version)
                            && manifest.ClientUpdate.Version.TrimStart('v', 'V') != current.TrimStart('v', 'V');
            return Results.Ok(new
            {
                enabled = true,
                currentVersion = current,
                latestVersion = manifest.ClientUpdate?.Version,
                updateAvailable = hasUpdate,
                downloadUrl = manifest.ClientUpdate?.DownloadUrl,
                notesUrl = manifest.ClientUpdate?.NotesUrl,
                sha256 = manifest.ClientUpdate?.Sha256
            });
        }
        catch
        {
            // Any failure fetching or reading the manifest is reported as enabled with no update
            // available, rather than as an error status.
            return Results.Ok(new { enabled = true, currentVersion = current, updateAvailable = false });
        }
    });

    app.MapGet("/api/distribution/release", (HttpContext ctx, DistributionReleaseResolver resolver) =>
    {
        // Disallowed callers, judged from the remote and local addresses, receive 404, the same
        // response as an unknown route.
        if (!resolver.IsRequestAllowed(ctx.Connection.RemoteIpAddress, ctx.Connection.LocalIpAddress))
            return Results.NotFound();
        return Results.Ok(resolver.DescribeReleases(ctx.Request));
    });

    // Further route groups are registered by helper methods. The tariff and catalog helpers appear
    // in the partial `Program` class below.
    MapRolePermissions(app);
    MapCompanyTeam(app);
    MapTariffs(app);
    MapProductCatalog(app);
    MapRestoreTransfer(app);

    app.MapGet("/api/config/check", async (ConfigSyncService config, HttpContext ctx, EdgeConfigurationService edgeConfiguration) =>
    {
        if (!IsSafeLocalAppRequest(ctx, app.Environment.IsProduction(), builder.Configuration))
            return Results.Forbid();
        // Product-sync status and runtime configuration status are combined into one flat
        // response, so a single call covers both counts and restart or health state.
        var status = await config.GetConfigStatusAsync();
        var safeStatus = IsSafeLocalAppRequest(ctx, app.Environment.IsProduction(), builder.Configuration)
            ? status
            : status with { HasError = false, ErrorMessage = null };
        var appStatus = await edgeConfiguration.GetStatusAsync(CancellationToken.None);
        return Results.Ok(new
        {
            safeStatus.ProductCount,
            safeStatus.PromotionCount,
            safeStatus.SyncedProductCount,
            safeStatus.LatestUpdatedAt,
            safeStatus.HasError,
            safeStatus.ErrorMessage,
            appStatus.PendingAction,
            appStatus.IsRestarting,
            appStatus.IsHealthy,
            appStatus.RuntimeHash,
            appStatus.RecentHealthAt
        });
    });

    // `Update` attaches the posted product and marks it for saving in full. In EF Core, an entity
    // whose generated key is unset is inserted instead of updated. A missing or unparseable body
    // produces a null product and a 400.
    app.MapPost("/api/config/update", async (HttpContext ctx, EdgeDbContext db, SnapshotProduct? product) =>
    {
        if (!IsSafeLocalAppRequest(ctx, app.Environment.IsProduction(), builder.Configuration))
            return Results.Forbid();
        if (product is null)
            return Results.BadRequest(new { message = "Invalid product payload." });

        db.Products.Update(product);
        await db.SaveChangesAsync();
        return Results.Ok(new { message = "Product configuration updated locally." });
    });

    app.MapGet("/api/config/export", async (ConfigSyncService config, HttpContext ctx) =>
    {
        if (!IsSafeLocalAppRequest(ctx, app.Environment.IsProduction(), builder.Configuration))
            return Results.Forbid();
        // The snapshot comes straight from `ConfigSyncService` and is returned as-is, which makes
        // it the payload format the import endpoint expects.
        var snapshot = await config.CreateSnapshotAsync();
        return Results.Ok(snapshot);
    });

    app.MapPost("/api/config/import", async (HttpContext ctx, ConfigSyncService config, ImportConfigRequest request) =>
    {
        if (!IsSafeLocalAppRequest(ctx, app.Environment.IsProduction(), builder.Configuration))
            return Results.Forbid();
        // An import needs both a snapshot and an explicit `Confirm`. Each rejection repeats its
        // text in `error` and `message` for clients that read either field.
        if (request.Snapshot is null)
            return Results.BadRequest(new { error = "Missing snapshot object.", message = "Missing snapshot object." });
        if (!request.Confirm)
            return Results.BadRequest(new { error = "Confirmation required.", message = "Confirmation required." });

        // Existing entries are overwritten. The counts in the response come from the request's
        // snapshot, with missing lists counted as 0.
        await config.ImportSnapshotAsync(request.Snapshot, overwriteExisting: true);
        return Results.Ok(new
        {
            message = "Snapshot import completed.",
            productCount = request.Snapshot.Products?.Count ?? 0,
            promotionCount = request.Snapshot.Promotions?.Count ?? 0
        });
    });

    app.MapGet("/api/config/apply-local-restart", async (ConfigSyncService config, HttpContext ctx, EdgeConfigurationService edgeConfiguration) =>
    {
        if (!IsSafeLocalAppRequest(ctx, app.Environment.IsProduction(), builder.Configuration))
            return Results.Forbid();
        // The configuration status is read before the restart request. The response reports status
        // "restarting" whatever `result.Success` holds; only `applied` and `restarted` reflect the
        // outcome.
        await config.GetConfigStatusAsync();
        var result = await edgeConfiguration.RequestRuntimeRestartAsync(CancellationToken.None);
        return Results.Ok(new
        {
            message = result.Message,
            applied = result.Success,
            restarted = result.Success,
            status = "restarting"
        });
    });

    app.MapPost("/api/app-management/backup", async (HttpContext ctx, EdgeConfigurationService management) =>
    {
        if (!IsSafeLocalAppRequest(ctx, app.Environment.IsProduction(), builder.Configuration))
            return Results.Forbid();
        // Backup creation and backup download share the throttle key "app-management-backup".
        // Together they allow three requests per 30 seconds, so downloads use up the same budget
        // as backups.
        if (!await EdgeRequestThrottle.AllowAsync(ctx, "app-management-backup", TimeSpan.FromSeconds(30), 3, CancellationToken.None))
            return EdgeRequestThrottle.TooManyRequests(ctx);
        var path = await management.CreateBackupAsync(CancellationToken.None);
        return Results.Ok(new { message = "Yedek oluşturuldu.", path });
    });

    app.MapGet("/app-management/backup/download/{fileName}", async (string fileName, HttpContext ctx, EdgeConfigurationService management) =>
    {
        if (!IsSafeLocalAppRequest(ctx, app.Environment.IsProduction(), builder.Configuration))
            return Results.Forbid();
        if (!await EdgeRequestThrottle.AllowAsync(ctx, "app-management-backup", TimeSpan.FromSeconds(30), 3, CancellationToken.None))
            return EdgeRequestThrottle.TooManyRequests(ctx);
        // Names containing a slash, a backslash or ".." are rejected before any path is built; for
        // example, "../x.zip" is refused while "backup-2.zip" passes.
        if (fileName.Contains('/') || fileName.Contains('\\') || fileName.Contains(".."))
            return Results.BadRequest(new { message = "Geçersiz dosya adı." });
        // Only .zip names are served, compared case-insensitively, which matches the
        // "application/zip" content type returned below.
        if (!fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            return Results.BadRequest(new { message = "Dosya yalnızca .zip formatında indirilebilir." });

        // A fresh `EdgePaths` is built from the shared options so the backup directory resolves to
        // the same root the rest of the host uses.
        var paths = new EdgePaths(corePathOptions);
        var filePath = Path.Combine(paths.BackupsPath, fileName);
        if (!File.Exists(filePath))
            return Results.NotFound(new { message = "Yedek dosyası bulunamadı." });

        return Results.File(filePath, "application/zip", fileName);
    });

    app.MapPost("/api/app-management/export", async (HttpContext ctx, EdgeConfigurationService management) =>
    {
        if (!IsSafeLocalAppRequest(ctx, app.Environment.IsProduction(), builder.Configuration))
            return Results.Forbid();
        // The export path is obtained first, and the configuration status is then read, so the
        // returned snapshot id and revision describe the state after the export.
        var path = await management.ExportConfigurationAsync(CancellationToken.None);
        var config = await management.GetConfigurationStatusAsync(CancellationToken.None);
        return Results.Ok(new
        {
            message = "Yapılandırma dışa aktarıldı: " + path,
            path,
            snapshotId = config.SnapshotId,
            revision = config.Revision
        });
    });

    // An import has three outcomes. A confirmed request without the license bypass is validated
    // first and may be rejected with details. An unconfirmed request gets a preview asking for
    // confirmation. A confirmed request that passes validation runs through the
    // sensitive-operation challenge.
    app.MapPost("/api/app-management/import", async (HttpContext ctx, EdgeConfigurationService management, ConfigImportRequest? request, CancellationToken ct) =>
    {
        if (!IsSafeLocalAppRequest(ctx, app.Environment.IsProduction(), builder.Configuration))
            return Results.Forbid();
        if (request is null)
            return Results.BadRequest(new { error = "body_required" });

        var inspector = app.Services.GetRequiredService<ConfigurationImportInspector>();

        // License validation is skipped for unconfirmed previews and when the request sets
        // `BypassLicenseRestriction`.
        if (request.Confirm && !request.BypassLicenseRestriction)
        {
            var rejection = await inspector.TryValidateForApplyAsync(request.Path, ct);
            if (rejection is not null)
            {
                var rejectedImport = inspector.Describe(request.Path, rejection);
                // In this rejection branch the manifest is loaded from the normalized package
                // path. The `currentLicense` reported here is therefore inspected from that
                // package's manifest.
                var candidateRoot = inspector.NormalizePackagePath(request.Path);
                var current = await new EdgeConfigurationWriter(corePathOptions)
                    .LoadManifestAsync(candidateRoot, includeSensitive: true);
                LicenseInspection? currentLicense = null;
                if (current is not null)
                    currentLicense = new LicenseImportInspector(builder.Configuration)
                        .Inspect(current, fingerprint: null, allowLegacy: true);
                return Results.Ok(new
                {
                    message = rejection.Message,
                    requiresConfirmation = false,
                    error = rejection.ErrorCode,
                    importInspection = rejectedImport,
                    currentSnapshot = rejectedImport.Snapshot,
                    currentLicense,
                    incomingLicense = rejectedImport.License,
                    restartRequired = false
                });
            }
        }

        if (!request.Confirm)
        {
            // The preview runs the inspection with sensitive match checks. It loads the candidate
            // manifest from the package and the current manifest from the default location, so
            // both can be shown side by side.
            var inspection = await management.InspectConfigurationAsync(request.Path, includeSensitiveMatchChecks: true, ct);
            var candidateRoot = inspector.NormalizePackagePath(request.Path);
            var candidate = await new EdgeConfigurationWriter(corePathOptions)
                .LoadManifestAsync(candidateRoot, includeSensitive: true);
            var current = await new EdgeConfigurationWriter(corePathOptions)
                .LoadManifestAsync(ct: ct);
            LicenseInspection? currentLicense = null;
            if (current is not null)
                currentLicense = new LicenseImportInspector(builder.Configuration)
                    .Inspect(current, fingerprint: null, allowLegacy: true);
            return Results.Ok(new
            {
                message = inspection.PreflightStatus == "licenseProbable"
                    ? "Bu paketteki lisans cihaza atanmış görünmüyor."
                    : "Yedek içeri aktarmayı onaylıyor musunuz?",
                requiresConfirmation = true,
                importInspection = new
                {
                    inspection.CanImport,
                    inspection.PreflightStatus,
                    inspection.StatusReason,
                    inspection.StationScope,
                    inspection.ManagerPinIncluded,
                    inspection.PackagePinPresent,
                    inspection.RecommendedAction,
                    inspection.ReviewReasonCode
                },
                currentSnapshot = current is null ? null : new
                {
                    snapshotId = current.SnapshotId, revision = current.Revision, createdAt = current.CreatedAt,
                    configVersion = current.ConfigVersion, createdUtc = current.CreatedUtc, source = current.Source,
                    installationId = current.InstallationId, stationScope = current.StationScope,
                    isExecutionCandidate = current.IsExecutionCandidate, candidateReason = current.CandidateReason,
                    managerPinWasRedacted = current.ManagerPinWasRedacted, includesLicense = current.IncludesLicense,
                    hasLicenseChecksum = current.HasLicenseChecksum, hasLicenseSignature = current.HasLicenseSignature,
                    hasAccessPolicyChecksum = current.HasAccessPolicyChecksum
                },
                currentLicense,
                incomingLicense = inspection.License,
                candidateSnapshot = candidate is null ? null : new
                {
                    snapshotId = candidate.SnapshotId, revision = candidate.Revision, createdAt = candidate.CreatedAt,
                    configVersion = candidate.ConfigVersion, source = candidate.Source,
                    installationId = candidate.InstallationId, stationScope = candidate.StationScope,
                    isExecutionCandidate = candidate.IsExecutionCandidate, candidateReason = candidate.CandidateReason,
                    managerPinWasRedacted = candidate.ManagerPinWasRedacted, includesLicense = candidate.IncludesLicense,
                    hasLicenseChecksum = candidate.HasLicenseChecksum, hasLicenseSignature = candidate.HasLicenseSignature,
                    hasAccessPolicyChecksum = candidate.HasAccessPolicyChecksum
                },
                restartRequired = false
            });
        }

        // The runner either returns a challenge response or runs the import. `await using`
        // disposes the approval when the handler returns, after the result has been read.
        await using var approval = await CoreSensitiveOperationRunner.RunWithChallengeAsync(
            ctx,
            app.Services,
            (_, cancellationToken) => management.ImportConfigurationAsync(request.Path, useNewest: false, cancellationToken));

        // A non-null `ChallengeResult` is returned as-is, and the import result is not used in
        // that case.
        if (approval.ChallengeResult is not null)
            return approval.ChallengeResult;

        // Without a challenge, `Result` is dereferenced with the null-forgiving operator, so the
        // runner is relied on to have set it.
        return Results.Ok(new
        {
            message = "Yapılandırma içeri aktarıldı. Sunucu yeniden yüklenecek.",
            restartRequired = false,
            notificationWarning = approval.Result!.NotificationWarning
        });
    });

    app.MapPost("/api/app-management/restart", async (HttpContext ctx, EdgeConfigurationService management, AppRestartRequest? request) =>
    {
        if (!IsSafeLocalAppRequest(ctx, app.Environment.IsProduction(), builder.Configuration))
            return Results.Forbid();
        // A restart goes ahead only when the body sets `Confirm` to true; a missing body counts as
        // unconfirmed. A refusal is returned as 428 with the service's message.
        var result = await management.RequestRestartAsync(request?.Confirm == true, CancellationToken.None);
        return result.Success
            ? Results.Ok(new { message = result.Message })
            : Results.Json(new { message = result.Message }, statusCode: 428);
    });
    // `StartFreshRequest` is not nullable, so a missing body fails binding with a 400 before this
    // handler runs.
    app.MapPost("/api/app-management/start-fresh", async (HttpContext ctx, EdgeConfigurationService management, StartFreshRequest request) =>
    {
        if (!IsSafeLocalAppRequest(ctx, app.Environment.IsProduction(), builder.Configuration))
            return Results.Forbid();
        // Each backup is checked with restore metadata rules when `ConfigurationRestoreSelection`
        // supports it, and with management metadata rules otherwise.
        var backup = management.FindLatestBackupForStartFresh((s, v) => ConfigurationRestoreSelection.Supports(s, v)
            ? ConfigurationRestoreSelection.HasCompatibleRestoreMetadata(s, v)
            : ConfigurationRestoreSelection.HasCompatibleManagementMetadata(s, v));
        // Without a compatible backup, the request is refused with status "exportFirst" and the
        // expected backup directory, before any reset is attempted.
        if (!backup.Found)
            return Results.BadRequest(new
            {
                message = "Yapılandırmayı önce Yönetim Portalı'ndan dışa aktarın, sonra fabrika ayarlarına dönün.",
                accepted = false,
                status = "exportFirst",
                expectedLocation = ClientSetup.ExpectedBackupDirectory
            });

        var result = await management.StartFreshAsync(request.Confirm, CancellationToken.None);
        return result.Success
            ? Results.Ok(new { message = result.Message, accepted = true, status = "started", needsRestart = false })
            : Results.BadRequest(new { message = result.Message, accepted = false, status = "rejected", needsRestart = false });
    });

    app.MapPost("/api/app-management/close", async (HttpContext ctx, IHostApplicationLifetime lifetime, EdgeConfigurationService management, AppCloseRequest? request) =>
    {
        if (!IsSafeLocalAppRequest(ctx, app.Environment.IsProduction(), builder.Configuration))
            return Results.Forbid();
        var result = await management.RequestCloseAsync(request?.Confirm == true, CancellationToken.None);
        // The stop is scheduled only when closing succeeded and the response has not started. The
        // pattern also fails if the response feature is missing. The 250 ms delay on a background
        // task lets this response reach the client before the host stops.
        if (result.Success && ctx.Features.Get<IHttpResponseFeature>() is { HasStarted: false })
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromMilliseconds(250));
                lifetime.StopApplication();
            });
        // The close diagnostic is written whether or not the close was accepted. Both `accepted`
        // and `success` record `result.Success`, and a missing host header is written as
        // "(unknown)".
        await EdgeDiagnosticsWriter.WriteWindowCloseAsync(new EdgePaths(corePathOptions),
            "edge_close_requested",
            $"confirmed={request?.Confirm == true},accepted={result.Success},success={result.Success},host={ctx.Request.Host.Value ?? "(unknown)"}");
        return result.Success
            ? Results.Ok(new { message = result.Message, closeMode = result.CloseMode })
            : Results.Json(new { message = result.Message }, statusCode: 428);
    });

    MapAdminMaintenance(app);

    app.MapGet("/api/check-version", async (IHttpClientFactory httpFactory, CoreServiceLifecycle lifecycle) =>
    {
        // The default unnamed HTTP client is used, so the 3-second "EdgeAgent" timeout does not
        // apply here.
        var client = httpFactory.CreateClient();
        try
        {
            // The manifest JSON is passed through unchanged. Fetch success or failure also updates
            // lifecycle health, so this check doubles as a health signal.
            var json = await client.GetStringAsync("https://updates.example/download/version.json");
            lifecycle.MarkHealthy();
            return Results.Content(json, "application/json");
        }
        catch
        {
            lifecycle.MarkUnhealthy("Version check failed.");
            return Results.Json(new { error = "Version check failed" }, statusCode: 502);
        }
    });

    app.MapGet("/api/mac-update/status", async (IConfiguration cfg, HttpContext ctx, EdgePaths paths) =>
    {
        if (!IsSafeLocalAppRequest(ctx, app.Environment.IsProduction(), builder.Configuration))
            return Results.Forbid();
        // Status is read with both the manifest URL and the current version. The install
        // endpoint's first read passes only the paths.
        var url = cfg.GetValue<string>("EdgeUpdate:MacManifestUrl");
        var current = cfg.GetValue("EdgeUpdate:CurrentVersion", RalteTor.Edge.Core.EdgeUpdateOptions.FallbackVersion);
        var status = await MacUpdateStatusReader.ReadAsync(paths, url, current);
        return Results.Ok(status);
    });

    app.MapPost("/api/mac-update/install", async (IConfiguration cfg, HttpContext ctx, EdgePaths paths) =>
    {
        if (!IsSafeLocalAppRequest(ctx, app.Environment.IsProduction(), builder.Configuration))
            return Results.Forbid();

        // The cached status is read without a manifest URL and logged as a
        // "manual_update_attempted" diagnostic before any decision, so every install request
        // leaves a trace.
        var status = await MacUpdateStatusReader.ReadAsync(paths);
        await EdgeDiagnosticsWriter.WriteUpdateAsync(paths, new
        {
            action = "manual_update_attempted",
            currentVersion = status.CurrentVersion,
            latestVersion = status.RemoteVersion,
            updateAvailable = status.UpdateAvailable,
            isUpdating = status.IsUpdating,
            lockPresent = status.LockPresent,
            lastState = status.LastState,
            lastMessage = status.LastMessage,
            stagePath = status.StagePath
        });
        // A lock file with no active update is treated as stale. The request is refused with 409
        // "busy" and nothing is launched.
        if (status.LockPresent && !status.IsUpdating)
        {
            await EdgeDiagnosticsWriter.WriteUpdateAsync(paths, new
            {
                action = "manual_update_rejected",
                reason = "stale_lock_present",
                currentVersion = status.CurrentVersion
            });
            return Results.Json(new
            {
                started = false,
                accepted = false,
                success = false,
                status = "busy",
                message = "Önceki güncelleme kilidi bulunuyor. Daha sonra yeniden deneyin.",
                state = "Busy",
                isUpdating = false,
                restartRequired = false
            }, statusCode: StatusCodes.Status409Conflict);
        }
        // When no update is available, the response is 200 with `success` true and status
        // "notNeeded", so clients do not treat it as an error.
        if (!status.UpdateAvailable)
        {
            await EdgeDiagnosticsWriter.WriteUpdateAsync(paths, new
            {
                action = "manual_update_not_needed",
                currentVersion = status.CurrentVersion,
                latestVersion = status.RemoteVersion
            });
            return Results.Ok(new
            {
                started = false,
                accepted = false,
                success = true,
                status = "notNeeded",
                message = "Zaten güncel",
                state = "UpToDate",
                isUpdating = false,
                restartRequired = false
            });
        }
        // If the launcher does not start, the reason is logged and the status is read again with
        // the manifest URL. The 409 response is then built from both the live and the cached
        // status.
        var started = MacUpdateLauncher.TryStart(paths);
        if (!started.Started)
        {
            await EdgeDiagnosticsWriter.WriteUpdateAsync(paths, new
            {
                action = "manual_update_not_started",
                reason = started.Reason,
                currentVersion = status.CurrentVersion,
                latestVersion = status.RemoteVersion
            });
            var blockedStatus = await MacUpdateStatusReader.ReadAsync(paths, cfg.GetValue<string>("EdgeUpdate:MacManifestUrl"));
            return Results.Json(MacUpdateLauncher.BuildResponse(
                started: false,
                reason: null,
                liveStatus: blockedStatus,
                cachedStatus: status,
                manifestError: blockedStatus.ManifestError,
                updateError: blockedStatus.LastMessage), statusCode: StatusCodes.Status409Conflict);
        }

        await EdgeDiagnosticsWriter.WriteUpdateAsync(paths, new
        {
            action = "manual_update_started",
            currentVersion = status.CurrentVersion,
            latestVersion = status.RemoteVersion
        });
        // After a successful start, the handler waits for the launcher's early result. If that
        // carries no live status, the status is read once more, so the response always holds a
        // live status.
        var startedReturn = await MacUpdateLauncher.AwaitStartReturnAsync(
            paths,
            cfg.GetValue<string>("EdgeUpdate:MacManifestUrl"));
        return Results.Ok(MacUpdateLauncher.BuildResponse(
            started: true,
            reason: null,
            liveStatus: startedReturn.LiveStatus ?? await MacUpdateStatusReader.ReadAsync(paths, cfg.GetValue<string>("EdgeUpdate:MacManifestUrl")),
            cachedStatus: status,
            manifestError: startedReturn.LiveStatus?.ManifestError,
            updateError: startedReturn.UpdateError));
    });

    // A Windows install root is supplied only when `PROGRAMFILES` is set and non-empty; for
    // example, "C:\Program Files" joined with the service name. Otherwise it is null.
    var assets = new CoreAssetRootResolver(new CoreAssetRootResolverOptions(
        ContentRootPath: app.Environment.ContentRootPath,
        BaseDirectory: AppContext.BaseDirectory,
        EntryAssemblyLocation: Assembly.GetEntryAssembly()?.Location,
        IsWindows: OperatingSystem.IsWindows(),
        WindowsInstallRoot: Environment.GetEnvironmentVariable("PROGRAMFILES") is { Length: > 0 } programFiles
            ? Path.Combine(programFiles, CoreWindowsServiceController.ServiceName)
            : null));
    // The web root is supplied as a factory. It prefers the configured `corePaths.WebRoot` when
    // the resolver says it exists, and otherwise uses the resolver's own root directory.
    var webRoot = assets.WebRoot(() => assets.Exists(corePaths.WebRoot) ? corePaths.WebRoot : assets.GetRootDirectory());

    // The site root redirects to the admin page and is exempt from rate limiting.
    app.MapGet("/", () => Results.Redirect("/admin.html"))
        .DisableRateLimiting();

    app.MapStaticAssets(new StaticAssetRouteOptions
    {
        Root = webRoot
    });
    // The fallback serves index.html for routes that nothing else matched. API endpoints are
    // matched first, and this route is also exempt from rate limiting.
    app.MapFallbackToFile("index.html", new StaticFileOptions { FileProvider = assets.WebProvider() })
        .DisableRateLimiting();

    // `RunAsync` returns only when the host shuts down, for example after the close endpoint calls
    // `StopApplication`. The process then exits with 0.
    await app.RunAsync();
    return 0;
}
finally
{
    // Buffered log events are flushed on every exit from the `try` block, including an exception
    // during startup.
    Log.CloseAndFlush();
}

public partial class Program
{
    static void MapRolePermissions(WebApplication app)
    {
        // The session is read from `HttpContext.Items` under the key "stationSession". A missing
        // session or a non-admin session passes false to `UpdateAsync`, which decides what that
        // caller may change.
        app.MapPut("/api/roles/{slug}/permissions", async (HttpContext ctx, string slug, UpdateRolePermissionsRequest req, RolePermissionService roles, CancellationToken ct) =>
        {
            var session = ctx.Items["stationSession"] as StationSession;
            var role = await roles.UpdateAsync(session is not null && session.IsAdmin, slug, req.Permissions, req.ReportCategoryIds, ct);
            return Results.Ok(role);
        });
    }

    static void MapTariffs(WebApplication app)
    {
        // Tariffs are listed in a stable order of name, then id. Schedules are loaded once and
        // shared across every `Describe` call, and "now" is local machine time, not UTC.
        app.MapGet("/api/tariffs", async (EdgeDbContext db, CancellationToken ct) =>
        {
            var tariffs = await db.Tariffs.OrderBy(t => t.Name).ThenBy(t => t.Id).ToListAsync(ct);
            var schedules = await db.TariffSchedules.OrderBy(s => s.Id).ToListAsync(ct);
            var localNow = DateTime.Now;
            return Results.Ok(tariffs.Select(t => TariffGridView.Describe(t, schedules, localNow)).ToList());
        });

        app.MapGet("/api/tariffs/manage", async (TariffManageService tariffs, CancellationToken ct) =>
            Results.Ok(await tariffs.ListAsync(ct)));

        app.MapGet("/api/tariffs/categories", async (TariffManageService tariffs, CancellationToken ct) =>
            Results.Ok(await tariffs.ListCategoriesAsync(ct)));

        // Each tariff edit runs through `RunTariffEditAsync` with an operation label for
        // diagnostics. Each returns the tariff re-read from the manage service, so responses match
        // the GET shape.
        app.MapPost("/api/tariffs/manage", (TariffDraft draft, TariffEditorService editor, TariffManageService tariffs, TariffEditorDiagnostics diag, CancellationToken ct) =>
            RunTariffEditAsync(diag, "create", async () =>
            {
                var tariff = await editor.CreateAsync(draft, ct);
                return Results.Ok(await tariffs.GetAsync(tariff.Id, ct));
            }));

        app.MapPut("/api/tariffs/manage/{id:long}", (long id, TariffDraft draft, TariffEditorService editor, TariffManageService tariffs, TariffEditorDiagnostics diag, CancellationToken ct) =>
            RunTariffEditAsync(diag, "update", async () =>
            {
                // Schedules are cleared from the draft before the update, so this endpoint never
                // changes them. Schedules change only through the schedules endpoint below.
                await editor.UpdateAsync(id, draft with { Schedules = null }, ct);
                return Results.Ok(await tariffs.GetAsync(id, ct));
            }));

        app.MapPost("/api/tariffs/manage/{id:long}/activate", (long id, TariffEditorService editor, TariffManageService tariffs, TariffEditorDiagnostics diag, CancellationToken ct) =>
            RunTariffEditAsync(diag, "activate", async () =>
            {
                await editor.SetActiveAsync(id, true, ct);
                return Results.Ok(await tariffs.GetAsync(id, ct));
            }));

        app.MapPost("/api/tariffs/manage/{id:long}/deactivate", (long id, TariffEditorService editor, TariffManageService tariffs, TariffEditorDiagnostics diag, CancellationToken ct) =>
            RunTariffEditAsync(diag, "deactivate", async () =>
            {
                await editor.SetActiveAsync(id, false, ct);
                return Results.Ok(await tariffs.GetAsync(id, ct));
            }));

        app.MapPost("/api/tariffs/manage/{id:long}/archive", (long id, TariffEditorService editor, TariffManageService tariffs, TariffEditorDiagnostics diag, CancellationToken ct) =>
            RunTariffEditAsync(diag, "archive", async () =>
            {
                await editor.ArchiveAsync(id, ct);
                return Results.Ok(await tariffs.GetAsync(id, ct));
            }));

        app.MapPut("/api/tariffs/manage/{id:long}/schedules", (long id, UpdateTariffSchedulesRequest req, TariffEditorService editor, TariffManageService tariffs, TariffEditorDiagnostics diag, CancellationToken ct) =>
            RunTariffEditAsync(diag, "schedules", async () =>
            {
                // A null schedule list is treated as empty, and `ClearPlan` is forwarded as given.
                await editor.UpdateSchedulesAsync(id, req.Schedules ?? new List<TariffScheduleDraft>(), ct, req.ClearPlan);
                return Results.Ok(await tariffs.GetAsync(id, ct));
            }));

        app.MapPost("/api/tariffs/manage/{id:long}/duplicate", (long id, DuplicateTariffRequest req, TariffEditorService editor, TariffManageService tariffs, TariffEditorDiagnostics diag, CancellationToken ct) =>
            RunTariffEditAsync(diag, "duplicate", async () =>
            {
                // The duplicate is looked up by the copy's id, so the response describes the new
                // tariff, not the source.
                var copy = await editor.DuplicateAsync(id, req.Name, ct);
                return Results.Ok(await tariffs.GetAsync(copy.Id, ct));
            }));
    }

    static void MapProductCatalog(WebApplication app)
    {
        app.MapGet("/api/catalog/products", async (CatalogManageService catalog, CancellationToken ct) =>
            Results.Ok(await catalog.ListProductsAsync(ct)));

        app.MapGet("/api/catalog/categories", async (CatalogManageService catalog, CancellationToken ct) =>
            Results.Ok(await catalog.ListCategoriesAsync(ct)));

        // Each create or update call is followed by a re-read through `CatalogManageService`, so
        // responses carry the same shape as the list and detail views.
        app.MapPost("/api/catalog/products", async (ProductDraft draft, ProductEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
        {
            var product = await editor.CreateAsync(draft, ct);
            return Results.Ok(await catalog.GetProductAsync(product.Id, ct));
        });

        app.MapPut("/api/catalog/products/{id:long}", async (long id, ProductDraft draft, ProductEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
        {
            await editor.UpdateAsync(id, draft, ct);
            return Results.Ok(await catalog.GetProductAsync(id, ct));
        });

        app.MapPost("/api/catalog/products/{id:long}/activate", async (long id, ProductEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
        {
            await editor.SetActiveAsync(id, true, ct);
            return Results.Ok(await catalog.GetProductAsync(id, ct));
        });

        app.MapPost("/api/catalog/products/{id:long}/deactivate", async (long id, ProductEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
        {
            await editor.SetActiveAsync(id, false, ct);
            return Results.Ok(await catalog.GetProductAsync(id, ct));
        });

        app.MapPut("/api/catalog/products/{id:long}/recipe", async (long id, SetProductRecipeRequest req, ProductEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
        {
            await editor.SetRecipeAsync(id, req.Items ?? new List<ProductRecipeLineDraft>(), ct);
            return Results.Ok(await catalog.GetProductAsync(id, ct));
        });

        app.MapPost("/api/catalog/categories", async (ProductCategoryDraft draft, ProductCategoryEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
        {
            var category = await editor.CreateAsync(draft, ct);
            return Results.Ok(await catalog.GetCategoryAsync(category.Id, ct));
        });

        app.MapPut("/api/catalog/categories/{id:long}", async (long id, ProductCategoryDraft draft, ProductCategoryEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
        {
            await editor.UpdateAsync(id, draft, ct);
            return Results.Ok(await catalog.GetCategoryAsync(id, ct));
        });

        app.MapPost("/api/catalog/categories/{id:long}/activate", async (long id, ProductCategoryEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
        {
            await editor.SetActiveAsync(id, true, ct);
            return Results.Ok(await catalog.GetCategoryAsync(id, ct));
        });

        app.MapPost("/api/catalog/categories/{id:long}/deactivate", async (long id, ProductCategoryEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
        {
            await editor.SetActiveAsync(id, false, ct);
            return Results.Ok(await catalog.GetCategoryAsync(id, ct));
        });

        app.MapGet("/api/catalog/promotions", async (CatalogManageService catalog, CancellationToken ct) =>
            Results.Ok(await catalog.ListPromotionsAsync(ct)));

        app.MapGet("/api/catalog/customer-campaigns", async (CatalogManageService catalog, CancellationToken ct) =>
            Results.Ok(await catalog.ListCustomerCampaignsAsync(ct)));

        app.MapPost("/api/catalog/promotions", async (PromotionDraft draft, PromotionEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
        {
            var promotion = await editor.CreateAsync(draft, ct);
            return Results.Ok(await catalog.GetPromotionAsync(promotion.Id, ct));
        });

        app.MapPut("/api/catalog/promotions/{id:long}", async (long id, PromotionDraft draft, PromotionEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
        {
            await editor.UpdateAsync(id, draft, ct);
            return Results.Ok(await catalog.GetPromotionAsync(id, ct));
        });

        app.MapPost("/api/catalog/promotions/{id:long}/activate", async (long id, PromotionEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
        {
            await editor.SetActiveAsync(id, true, ct);
            return Results.Ok(await catalog.GetPromotionAsync(id, ct));
        });

        app.MapPost("/api/catalog/promotions/{id:long}/deactivate", async (long id, PromotionEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
        {
            await editor.SetActiveAsync(id, false, ct);
            return Results.Ok(await catalog.GetPromotionAsync(id, ct));
        });

        app.MapPost("/api/catalog/customer-campaigns", async (CustomerCampaignDraft draft, CustomerCampaignEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
        {
            var campaign = await editor.CreateAsync(draft, ct);
            return Results.Ok(await catalog.GetCustomerCampaignAsync(campaign.Id, ct));
        });

        app.MapPut("/api/catalog/customer-campaigns/{id:long}", async (long id, CustomerCampaignDraft draft, CustomerCampaignEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
        {
            await editor.UpdateAsync(id, draft, ct);
            return Results.Ok(await catalog.GetCustomerCampaignAsync(id, ct));
        });

        app.MapPost("/api/catalog/customer-campaigns/{id:long}/activate", async (long id, CustomerCampaignEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
        {
            await editor.SetActiveAsync(id, true, ct);
            return Results.Ok(await catalog.GetCustomerCampaignAsync(id, ct));
        });

        app.MapPost("/api/catalog/customer-campaigns/{id:long}/deactivate", async (long id, CustomerCampaignEditorService editor, CatalogManageService catalog, CancellationToken ct) =>
        {
            await editor.SetActiveAsync(id, false, ct);
            return Results.Ok(await catalog.GetCustomerCampaignAsync(id, ct));
        });

        // Deletion reads an optional JSON body even on DELETE. A missing body passes a null PIN
        // and reason, and the approval context is resolved for the catalog-delete action.
        app.MapDelete("/api/catalog/products/{id:long}", async (HttpContext ctx, long id, [FromBody] DeleteCatalogEntryRequest? req, CatalogDeletionService deletions, CancellationToken ct) =>
        {
            var result = await deletions.DeleteProductAsync(id, req?.ManagerPin, req?.Reason, ct, ResolveApprovalContext(ctx, ApprovalAction.CatalogDelete));
            return Results.Ok(result);
        });

        app.MapDelete("/api/catalog/categories/{id:long}", async (HttpContext ctx, long id, [FromBody] DeleteCatalogEntryRequest? req, CatalogDeletionService deletions, CancellationToken ct) =>
        {
            var result = await deletions.DeleteCategoryAsync(id, req?.ManagerPin, req?.Reason, ct, ResolveApprovalContext(ctx, ApprovalAction.CatalogDelete));
            return Results.Ok(result);
        });

        app.MapDelete("/api/catalog/promotions/{id:long}", async (HttpContext ctx, long id, [FromBody] DeleteCatalogEntryRequest? req, CatalogDeletionService deletions, CancellationToken ct) =>
        {
            var result = await deletions.DeletePromotionAsync(id, req?.ManagerPin, req?.Reason, ct, ResolveApprovalContext(ctx, ApprovalAction.CatalogDelete));
            return Results.Ok(result);
        });

        app.MapDelete("/api/catalog/customer-campaigns/{id:long}", async (HttpContext ctx, long id, [FromBody] DeleteCatalogEntryRequest? req, CatalogDeletionService deletions, CancellationToken ct) =>
        {
            var result = await deletions.DeleteCustomerCampaignAsync(id, req?.ManagerPin, req?.Reason, ct, ResolveApprovalContext(ctx, ApprovalAction.CatalogDelete));
            return Results.Ok(result);
        });

        // Resolved conflicts are excluded unless `includeResolved` is given as true.
        app.MapGet("/api/catalog/conflicts", async (CatalogConflictService conflicts, bool? includeResolved, CancellationToken ct) =>
            Results.Ok(await conflicts.GetConflictsAsync(includeResolved ?? false, ct)));

        app.MapGet("/api/catalog/conflicts/{id:long}", async (long id, CatalogConflictService conflicts, CancellationToken ct) =>
        {
            var detail = await conflicts.GetConflictDetailAsync(id, ct);
            // An unknown conflict id returns 404 with a message rather than an empty 200.
            return detail is not null
                ? Results.Ok(detail)
                : Results.NotFound(new { message = "Çakışma kaydı bulunamadı." });
        });

        app.MapPost("/api/catalog/conflicts/{id:long}/keep-local", async (long id, CatalogConflictService conflicts, CancellationToken ct) =>
            Results.Ok(await conflicts.ResolveKeepLocalAsync(id, ct)));

        app.MapPost("/api/catalog/conflicts/{id:long}/accept-remote", async (long id, CatalogConflictService conflicts, CancellationToken ct) =>
            Results.Ok(await conflicts.ResolveAcceptRemoteAsync(id, ct)));

        app.MapPost("/api/catalog/products/{id:long}/retry-sync", async (long id, EdgeDbContext db, CatalogConflictService conflicts, CatalogManageService catalog, CancellationToken ct) =>
        {
            // The numeric id is mapped to the product's public id, which the retry call uses
            // together with the "product" kind. An unknown id throws `KeyNotFoundException`
            // instead of returning a result.
            var publicId = await db.Products
                .Where(p => p.Id == id)
                .Select(p => p.PublicId)
                .FirstOrDefaultAsync(ct)
                ?? throw new KeyNotFoundException("Ürün bulunamadı.");
            await conflicts.RetryFailedAsync("product", publicId, ct);
            return Results.Ok(await catalog.GetProductAsync(id, ct));
        });
    }
}

/// <summary>
/// Holds mutable restore progress; `Message` starts empty rather than null, while `Log` may stay
/// null.
/// </summary>
public sealed class RestoreStatus
{
    public bool Running { get; set; }
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? Log { get; set; }
}

public sealed record CoreStartupGateLines(
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings);

public static class CoreStartupGateDiagnostics
{
    /// <summary>
    /// Each supplier is called once, errors first, and a null result becomes an empty list, so
    /// callers never see null collections.
    /// </summary>
    public static CoreStartupGateLines Capture(
        Func<IReadOnlyList<string>?> errorsSupplier,
        Func<IReadOnlyList<string>?> warningsSupplier)
    {
        return new CoreStartupGateLines(errorsSupplier() ?? [], warningsSupplier() ?? []);
    }
}

#region Windows Firewall Diagnostic

/// <summary>
/// Carries the outcome of a firewall check: a success flag, a message, the ports involved and a
/// health label.
/// </summary>
public record FirewallCheckResult(bool Success, string Message, List<int> Ports, string Health);

#endregion
