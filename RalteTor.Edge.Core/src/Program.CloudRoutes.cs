/*
 * Registers the support, backup and scheduled-backup services and maps the till's login, cloud
 * pairing, panel link, diagnostics, settings, staff and role, data reset, support ticket and
 * update endpoints. Most routes turn a UI request body, the private records here, into a service
 * call and reshape the result as anonymous JSON. Failures come back either as 200 with ok=false or
 * with a status code chosen from an error code. The cloud base URL is read from configuration
 * first, with the value stored in the Meta table as fallback. Update routes combine installer
 * readiness, the install journal and a fresh count of open sessions, orders and pending outbox
 * rows.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Core;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;

/// <summary>
/// Cloud pairing, diagnostics, settings, staff and roles, login, data reset, support tickets and
/// updates under /api/local, with the services they and the background work need.
/// </summary>
public partial class Program
{
    static void AddCloudServices(IServiceCollection services)
    {
        // The notification cache and attachment store are single shared instances, while ticket
        // and upload services are created per scope.
        services.AddSingleton<SupportNotificationCache>();
        services.AddSingleton(sp => new SupportAttachmentStore(Path.Combine(
            sp.GetRequiredService<IHostEnvironment>().ContentRootPath, "Data", "support-attachments")));
        services.AddScoped<SupportTicketService>();
        services.AddScoped<SupportAttachmentUploader>();
        services.AddSingleton(sp =>
        {
            // Paths are built from ContentRootPath. The database file under Data is backed up into
            // a Backups folder next to it, so both paths follow the install directory.
            var root = sp.GetRequiredService<IHostEnvironment>().ContentRootPath;
            return new BackupService(new BackupOptions(Path.Combine(root, "Data", "raltetor.db"), Path.Combine(root, "Backups"), 14));
        });
        // Backup:IntervalHours = 0 (the default) leaves the scheduled backup off.
        services.AddHostedService(sp => new BackupScheduler(sp.GetRequiredService<BackupService>(),
            sp.GetRequiredService<ILogger<BackupScheduler>>(),
            sp.GetRequiredService<IConfiguration>().GetValue("Backup:IntervalHours", 0)));
    }

    // Request bodies as the UI sends them (names differ from the service DTOs).
    sealed record PinLoginRequest(string? Pin);
    /// <summary>
    /// Username and Password go to pairing; StationName and Name both feed the device name chosen
    /// in the pair route.
    /// </summary>
    sealed record CloudPairBody(string? Username, string? Password, string? Name, string? StationName);
    /// <summary>
    /// Changes and Settings are alternatives: the settings route uses Changes when present and
    /// Settings otherwise.
    /// </summary>
    sealed record SettingsBody(Dictionary<string, JsonElement>? Changes, Dictionary<string, JsonElement>? Settings);
    sealed record RolePermissionsBody(List<string>? Keys, List<long>? Scope);
    /// <summary>
    /// If ConfirmationId is missing, the route generates a new one on each call, so two calls
    /// without it send different ids to the cloud.
    /// </summary>
    sealed record DataResetBody(string? OwnerEmail, string? OwnerPassword, string? ManagerPin, bool ResetCustomerWallets, string? ConfirmationId);
    sealed record SupportTicketBody(string Category, string Priority, string Subject, string Body, string? ClientRequestId,
        string? Screen, List<SupportAttachmentUpload>? Attachments);
    sealed record SupportReplyBody(string Body, string? ClientRequestId, List<SupportAttachmentUpload>? Attachments);
    sealed record SupportPrepareBody(string? Data);
    sealed record SupportRetryBody(string? LocalUuid);
    /// <summary>
    /// Initiator idle-window, in any letter case, selects idle-window consent; anything else, or no
    /// body, selects immediate consent.
    /// </summary>
    sealed record InstallNowBody(string? Initiator, bool ConfirmOpenSessions);

    static string CoreVersion => typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    static void MapCloudRoutes(WebApplication app)
    {
        // ---- Login ----
        app.MapPost("/api/local/auth/login", PinLogin);
        app.MapPost("/api/local/auth/pattern/login", PatternLogin);
        app.MapPost("/api/local/auth/pattern/set", SetPattern);
        app.MapPost("/api/local/auth/pattern/reset", ResetPattern);
        // ok carries Revoke's result for the request's session token; the route answers 200 either
        // way.
        app.MapPost("/api/local/auth/logout", (HttpContext ctx, LocalAuthService auth) =>
            Results.Ok(new { ok = auth.Revoke(ReadSessionToken(ctx)) }));

        // ---- Cloud pairing ----
        app.MapPost("/api/local/cloud/pair", async (CloudPairBody req, CloudPairingService pairing, IConfiguration cfg, CancellationToken ct) =>
        {
            // Device name is StationName when it has non-blank text, else Name, else the machine
            // name. A blank StationName with a null Name gives Environment.MachineName, while an
            // empty Name is used as it is.
            var deviceName = string.IsNullOrWhiteSpace(req.StationName) ? req.Name ?? Environment.MachineName : req.StationName;
            // A missing base URL setting, username or password is passed as an empty string.
            var r = await pairing.PairAsync(cfg[CloudHttpClientBuilderExtensions.BaseUrlSetting] ?? "", req.Username ?? "", deviceName, req.Password ?? "", ct);
            return Results.Ok(new { ok = r.Ok, error = r.Error, tenantName = r.TenantName, deviceName = r.DeviceName });
        });
        app.MapPost("/api/local/cloud/unpair", async (CloudUnpairRequest? req, CloudPairingService pairing, CancellationToken ct) =>
        {
            // Force applies only when the body explicitly sets it to true; a missing body means no
            // force.
            var r = await pairing.UnpairAsync(req?.Force == true, ct);
            return Results.Ok(new { ok = r.Ok, error = r.Error, pendingCount = r.PendingCount, requiresForce = r.RequiresForce });
        });
        app.MapPost("/api/local/panel/ticket", async (HttpContext ctx, ICloudClient cloud, IConfiguration cfg, EdgeDbContext db, CancellationToken ct) =>
        {
            // When Station(ctx) yields nothing, credential id 0 is sent to the cloud.
            var r = await cloud.RequestPanelTicketAsync(Station(ctx)?.CredentialId ?? 0, ct);
            // offline maps to 503, forbidden to 403, rate_limited to 429, and any other error to
            // 502. An Ok answer with a blank ticket also gets 502.
            if (!r.Ok || string.IsNullOrWhiteSpace(r.Ticket))
                return Results.Json(new { error = r.Error }, statusCode: r.Error switch { "offline" => 503, "forbidden" => 403, "rate_limited" => 429, _ => 502 });
            // Configuration wins over the URL stored at pairing, the same order the diagnostics
            // route uses.
            var baseUrl = cfg[CloudHttpClientBuilderExtensions.BaseUrlSetting]
                ?? await db.Meta.Where(m => m.Key == CloudPairingService.BaseUrlKey).Select(m => m.Value).FirstOrDefaultAsync(ct);
            return Results.Ok(new { url = ManagementPanelLink.Build(baseUrl, r.Ticket) });
        });

        // ---- Diagnostics ----
        app.MapGet("/api/local/diag", async (EdgeDbContext db, IConfiguration cfg, IEdgeTokenStore tokens, RemoteSessionStore remote,
            CloudAuthMonitor cloudAuth, ConfigSyncService config, UpdateInstallJournal journal, UpdateStagePaths stage, ReportOptions report, CancellationToken ct) =>
        {
            // Runs a synchronous query on each call; it is used for the base URL fallback and the
            // four device keys.
            string? Meta(string key) => db.Meta.Where(m => m.Key == key).Select(m => m.Value).FirstOrDefault();
            var baseUrl = cfg[CloudHttpClientBuilderExtensions.BaseUrlSetting] ?? Meta(CloudPairingService.BaseUrlKey);
            // The last sync is the SyncLogs row with the highest Id.
            var lastSync = await db.SyncLogs.OrderByDescending(l => l.Id).FirstOrDefaultAsync(ct);
            // Applied migrations are listed in order, so the last one is the newest. Pending is
            // the model's migrations minus the applied ones, compared ordinally.
            var applied = (await db.Database.GetAppliedMigrationsAsync(ct)).ToList();
            var install = journal.Read();
            // mode is offline-mock when no base URL is known, and paired means a non-blank token.
            // Outbox rows split three ways: pending (neither synced nor skipped), skipped
            // (skipped, not synced) and synced (any synced row). A row both skipped and synced
            // counts only as synced.
            return Results.Ok(new
            {
                version = CoreVersion,
                tag = typeof(Program).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
                    .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion,
                cloud = new
                {
                    mode = string.IsNullOrWhiteSpace(baseUrl) ? "offline-mock" : "cloud",
                    baseUrl,
                    paired = !string.IsNullOrWhiteSpace(tokens.Current),
                    online = remote.Online,
                    lastContactAt = remote.LastRefreshOkAt,
                    lastError = remote.LastError,
                    authInvalid = cloudAuth.IsAuthInvalid,
                    authWarning = cloudAuth.CurrentWarning,
                },
                outbox = new
                {
                    pending = await db.Outbox.CountAsync(o => o.SyncedAt == null && o.SkippedAt == null, ct),
                    skipped = await db.Outbox.CountAsync(o => o.SkippedAt != null && o.SyncedAt == null, ct),
                    synced = await db.Outbox.CountAsync(o => o.SyncedAt != null, ct),
                },
                timeZone = new { tenant = report.TimeZoneId, businessDayStartHour = report.DayCutoverHour },
                lastSyncAt = lastSync?.FinishedAt,
                lastSessionMirrorAt = remote.LastRefreshOkAt,
                config = new { lastPullAt = await config.GetMetaAsync("config.lastPullAt", ct), etag = await config.GetMetaAsync("config.etag", ct) },
                device = new
                {
                    name = Meta(CloudPairingService.DeviceNameKey),
                    tenantId = Meta(CloudPairingService.TenantIdKey),
                    branchId = Meta(CloudPairingService.BranchIdKey),
                    edgeDeviceId = Meta(CloudPairingService.DeviceIdKey),
                },
                schema = new
                {
                    appliedMigration = applied.LastOrDefault(),
                    pendingMigrations = db.Database.GetMigrations().Except(applied, StringComparer.Ordinal).Count(),
                },
                update = new
                {
                    lastResult = install.Result ?? "none",
                    stagedVersion = stage.ReadStagedRecord()?.TargetVersion,
                    lastAttemptAt = install.LastAttemptAt,
                    lastError = install.Error,
                },
            });
        });

        // ---- Settings, staff, roles ----
        app.MapGet("/api/local/settings", async (SettingsService settings, CancellationToken ct) =>
            Results.Ok(await settings.GetAsync(ct)));
        // Changes is used when present, else Settings, and an empty dictionary when both are null.
        app.MapPost("/api/local/settings", async (SettingsBody req, SettingsService settings, CancellationToken ct) =>
        {
            // A failed save answers 422 with the error and the current view, so the form can be redisplayed.
            var saved = await settings.ApplyAsync(req.Changes ?? req.Settings ?? [], ct);
            return saved.Ok ? Results.Ok(saved) : Results.Json(new { error = saved.Error, view = saved.View }, statusCode: 422);
        });
        app.MapGet("/api/local/staff", async (HttpContext ctx, StaffService staff, CancellationToken ct) =>
            Results.Ok(await staff.ListAsync(Station(ctx)!, ct)));
        app.MapPost("/api/local/staff/{id:long}", async (HttpContext ctx, long id, StaffUpdateRequest req, StaffService staff,
            ActivityLogService activity, EdgeDbContext db, CancellationToken ct) =>
        {
            // The route relies on Station(ctx) returning the caller's station here and passes it
            // to both the refusal check and the update.
            var station = Station(ctx)!;
            // A refused edit is still recorded: the denial is logged and saved before the error.
            if (await staff.RefusalAsync(station, id, req.IsActive, ct) is { } refusal)
            {
                await activity.LogAsync("staff.edit.denied", $"Personel düzenlemesi REDDEDİLDİ (hedef #{id}): {refusal}", ct: ct);
                await db.SaveChangesAsync(ct);
                // The refusal text becomes the exception message after the denial has been logged
                // and saved.
                throw new InvalidOperationException(refusal);
            }
            // The approval PIN fields are passed through alongside name, active flag and PIN.
            return Results.Ok(await staff.UpdateAsync(station, id, req.Name, req.IsActive, req.Pin, ct, req.ApprovalPin, req.ClearApprovalPin));
        });
        // Admin status is false when no station is found. Null Keys become an empty list, while a
        // null Scope is passed on as null.
        app.MapPost("/api/local/roles/{slug}/permissions", async (HttpContext ctx, string slug, RolePermissionsBody req,
            RolePermissionService roles, CancellationToken ct) =>
            Results.Ok(await roles.UpdateAsync(Station(ctx)?.IsAdmin == true, slug, req.Keys ?? [], req.Scope, ct)));

        // ---- Data reset: the cloud starts it; each till applies it on its next sync round ----
        app.MapPost("/api/local/data-reset", async (DataResetBody req, OverrideService ov, ICloudClient cloud, CancellationToken ct) =>
        {
            // The manager PIN is checked locally before the cloud is contacted; a wrong PIN
            // returns 200 with ok=false and error manager_pin.
            var pin = await ov.VerifyAsync(req.ManagerPin ?? "", ct);
            if (!pin.Ok)
                return Results.Ok(new { ok = false, error = "manager_pin", message = pin.Error });
            // The generated id uses the N format: 32 hex digits without hyphens.
            var r = await cloud.StartDataResetAsync(req.OwnerEmail ?? "", req.OwnerPassword ?? "", req.ResetCustomerWallets,
                req.ConfirmationId ?? Guid.NewGuid().ToString("N"), ct);
            // The cloud's answer is passed through, including the blockers that kept the reset
            // from starting.
            return Results.Ok(new
            {
                ok = r.Ok, resetId = r.ResetId, generation = r.Generation, alreadyRunning = r.AlreadyRunning,
                error = r.Error, message = r.Message, blockers = r.Blockers,
            });
        });

        // ---- Support tickets ----
        app.MapGet("/api/local/support", async (SupportTicketService s, CancellationToken ct) => Results.Ok(await s.OverviewAsync(ct)));
        app.MapGet("/api/local/support/notifications", async (SupportTicketService s, CancellationToken ct) =>
            Results.Ok(await s.NotificationsAsync(ct)));
        app.MapPost("/api/local/support", async (SupportTicketBody req, SupportTicketService s, CancellationToken ct) =>
            Results.Ok(await s.CreateAsync(new CreateSupportTicketRequest(req.Category, req.Priority, req.Subject, req.Body,
                req.ClientRequestId, req.Screen, req.Attachments), ct)));
        // Missing data is passed on as an empty string.
        app.MapPost("/api/local/support/attachments/prepare", async (SupportPrepareBody req, SupportTicketService s, CancellationToken ct) =>
            Results.Ok(await s.PrepareAsync(new PrepareSupportAttachmentRequest(req.Data ?? ""), ct)));
        app.MapPost("/api/local/support/attachments/retry", async (SupportRetryBody req, SupportAttachmentUploader uploader, CancellationToken ct) =>
        {
            // A blank LocalUuid skips the uploader and counts as zero retried, so it gets the same
            // 400 as an upload with nothing left to retry.
            var retried = string.IsNullOrWhiteSpace(req.LocalUuid) ? 0 : await uploader.RetryAsync(req.LocalUuid, ct);
            return retried > 0
                ? Results.Ok(new { retried })
                : Results.BadRequest(new { error = "Yeniden gönderilecek görsel kalmadı; görseller yeni bir talep ya da yanıtla eklenebilir." });
        });
        app.MapGet("/api/local/support/{id:long}", async (long id, SupportTicketService s, CancellationToken ct) =>
        {
            // DetailAsync returns either a detail or an error code with a message. FailureStatus
            // turns the code into the HTTP status, and a missing message falls back to a default
            // text.
            var (detail, error, message) = await s.DetailAsync(id, ct);
            return detail is not null
                ? Results.Ok(detail)
                : Results.Json(new { error = message ?? "Mesajlar okunamadı.", code = error }, statusCode: SupportTicketService.FailureStatus(error));
        });
        // The full image and its thumbnail share one handler and differ only in the thumbnail
        // flag.
        app.MapGet("/api/local/support/{id:long}/attachments/{attachmentId:long}", (long id, long attachmentId, SupportTicketService s, CancellationToken ct) =>
            ServeSupportAttachmentAsync(s, id, attachmentId, false, ct));
        app.MapGet("/api/local/support/{id:long}/attachments/{attachmentId:long}/thumbnail", (long id, long attachmentId, SupportTicketService s, CancellationToken ct) =>
            ServeSupportAttachmentAsync(s, id, attachmentId, true, ct));
        app.MapPost("/api/local/support/{id:long}/reply", async (long id, SupportReplyBody req, SupportTicketService s, CancellationToken ct) =>
        {
            // A failed reply maps its error code to a status the same way the detail route does.
            var result = await s.ReplyAsync(id, new CreateSupportReplyRequest(req.Body, req.ClientRequestId, req.Attachments), ct);
            return result.Ok
                ? Results.Ok(new { ok = true })
                : Results.Json(new { error = result.Message ?? "Yanıt gönderilemedi.", code = result.Error }, statusCode: SupportTicketService.FailureStatus(result.Error));
        });
        app.MapPost("/api/local/support/{id:long}/rating", async (long id, RateSupportTicketRequest req, SupportTicketService s, CancellationToken ct) =>
        {
            // A successful rating echoes the stored rating, comment and time back to the caller.
            var result = await s.RateAsync(id, req.Rating, req.Comment, ct);
            return result.Ok
                ? Results.Ok(new { ok = true, rating = result.Rating, ratingComment = result.RatingComment, ratedAt = result.RatedAt })
                : Results.Json(new { error = result.Message ?? "Puan gönderilemedi.", code = result.Error }, statusCode: SupportTicketService.FailureStatus(result.Error));
        });

        // ---- Updates ----
        app.MapGet("/api/local/update/status", async (IConfiguration cfg, IUpdateSignatureVerifier verifier, UpdateInstallJournal journal,
            UpdateStagePaths stagePaths, UpdateInstallNowService installNow, EdgeDbContext db, CancellationToken ct) =>
        {
            // Readiness is assessed against the running version and supplies the staged, mandatory
            // and install-now fields.
            var readiness = installNow.Assess(CoreVersion);
            var install = journal.Read();
            // Open sessions, open orders and pending outbox rows are counted afresh on each
            // request.
            var floor = await UpdateFloorState.MeasureAsync(db, ct);
            // signatureVerifierActive is false only when the registered verifier is the stub type.
            // Install-now is available only when an update is staged and the service reports
            // ready.
            return Results.Ok(new
            {
                version = CoreVersion,
                channel = cfg["Update:Channel"] ?? "stable",
                manifestConfigured = !string.IsNullOrWhiteSpace(cfg["Update:ManifestUrl"]),
                signatureVerifierActive = verifier is not StubSignatureVerifier,
                staged = readiness.Staged ? new { targetVersion = readiness.TargetVersion, mandatory = readiness.Mandatory } : null,
                stagedRelease = stagePaths.ReadStagedInfo(),
                install = new
                {
                    targetVersion = install.TargetVersion, attempts = install.Attempts, maxAttempts = UpdateInstallJournal.MaxAttempts,
                    lastAttemptAt = install.LastAttemptAt, result = install.Result, error = install.Error,
                },
                mandatory = readiness.Mandatory,
                openSessions = floor.OpenSessions,
                openOrders = floor.OpenOrders,
                pendingOutbox = floor.PendingOutbox,
                installNow = new
                {
                    available = readiness.Staged && readiness.ServiceReady, code = readiness.BlockCode,
                    reason = readiness.BlockMessage, targetVersion = readiness.TargetVersion,
                    sourceRevision = readiness.SourceRevision, logPath = readiness.LogPath, healthPort = LocalApiPort.Resolve(cfg),
                },
            });
        });
        app.MapPost("/api/local/update/check-now", (UpdateCheckSignal signal) =>
        {
            // Only signals the scheduler; the check runs in the background.
            signal.RequestNow();
            return Results.Ok(new { accepted = true });
        });
        // Downloading and staging run within the request, and the response is the service's
        // result.
        app.MapPost("/api/local/update/download", async (UpdateDownloadService downloads, CancellationToken ct) =>
            Results.Ok(await downloads.DownloadAndStageAsync(ct)));
        app.MapPost("/api/local/update/install-now", async (InstallNowBody? req, UpdateInstallNowService installNow, EdgeDbContext db, CancellationToken ct) =>
        {
            // A missing body or an Initiator other than idle-window gives immediate consent.
            var consent = string.Equals(req?.Initiator, "idle-window", StringComparison.OrdinalIgnoreCase)
                ? UpdateInstallConsent.IdleWindow : UpdateInstallConsent.Immediate;
            var floor = await UpdateFloorState.MeasureAsync(db, ct);
            // Open-session confirmation counts only when the body sets it to true; the measured
            // floor goes to TryStart.
            var r = installNow.TryStart(consent, req?.ConfirmOpenSessions == true, floor, CoreVersion);
            var body = new
            {
                started = r.Started, code = r.Code, error = r.Started ? null : r.Message, message = r.Message,
                targetVersion = r.TargetVersion, logPath = r.LogPath, needsOpenSessionConsent = r.NeedsOpenSessionConsent,
                openSessions = floor.OpenSessions, openOrders = floor.OpenOrders, pendingOutbox = floor.PendingOutbox,
            };
            // A started install answers 202 with error null, and a refused one answers 409 with
            // its message as error. message is filled either way.
            return Results.Json(body, statusCode: r.Started ? StatusCodes.Status202Accepted : StatusCodes.Status409Conflict);
        });
    }

    // PIN login: the PIN identifies the credential, and a session token is issued for it.
    static async Task<IResult> PinLogin(PinLoginRequest req, OverrideService ov, LocalAuthService auth, EdgeDbContext db,
        ILoggerFactory loggers, CancellationToken ct)
    {
        OverrideResult result;
        // An InvalidOperationException from PIN verification becomes 200 with ok=false and the
        // exception message, the same shape as a rejected PIN.
        try { result = await ov.VerifyLoginAsync(req.Pin ?? "", ct); }
        catch (InvalidOperationException e) { return Results.Ok(new { ok = false, error = e.Message }); }
        if (!result.Ok) return Results.Ok(new { ok = false, error = result.Error });

        // Without a UserId there is no credential row, so null name, role slug and permissions
        // JSON go to Issue, with Role still taken from the verification result.
        var user = result.UserId is null ? null : await db.OverrideCredentials.FindAsync([result.UserId], ct);
        var session = auth.Issue(result.UserId, user?.Name, result.Role, user?.RoleSlug,
            ParsePermissions(user?.PermissionsJson), ResolveReportScope(user, loggers));
        // roleSlug, permissions, admin flag and report categories are read from the issued
        // session, not from the credential row.
        return Results.Ok(new
        {
            ok = true, adminName = user?.Name, role = result.Role, roleName = user?.RoleName, roleSlug = session.RoleSlug,
            permissions = session.Permissions, permissionsMirrored = session.PermissionsMirrored, isAdmin = session.IsAdmin,
            reportCategoryIds = session.ReportScope.CategoryIds, token = session.Token, error = (string?)null,
        });
    }

    static async Task<IResult> ServeSupportAttachmentAsync(SupportTicketService s, long id, long attachmentId, bool thumbnail, CancellationToken ct)
    {
        var image = await s.AttachmentAsync(id, attachmentId, thumbnail, ct);
        // Only format png is served as image/png; every other format is served as image/jpeg. A
        // failed result, or one without bytes, answers with JSON and the status from
        // FailureStatus.
        return image is { Ok: true, Bytes: { } bytes }
            ? Results.Bytes(bytes, image.Format == "png" ? "image/png" : "image/jpeg")
            : Results.Json(new { error = image.Message ?? "Görsel açılamadı.", code = image.Error }, statusCode: SupportTicketService.FailureStatus(image.Error));
    }
}
