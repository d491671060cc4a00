/*
 * Configures and runs a local HTTP host, which can run as a Windows service, for the agent's
 * table, session, report, support, discount and customer features. A configuration read done
 * before the host exists feeds a bootstrap Serilog logger, so failures during host construction
 * are still logged. Services are then registered, mostly as singletons, and several are wired to
 * each other through delegates or factory lambdas. After the host is built, one exception-handling
 * middleware wraps every minimal-API endpoint mapped below it. The endpoints bind route, query and
 * body values, call the registered services, and map their outcomes to HTTP status codes.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Core;
using RalteTor.Edge.Data;
using RalteTor.Edge.Agent.Protocol;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;
using RalteTor.Edge.Platform.Windows;
using Serilog;
using Serilog.Events;

// This configuration exists only to set up logging before the web host is built; the host adds the
// same two files again later with reload enabled.
var configuration = new ConfigurationBuilder()
    .AddJsonFile("appsettings.json", optional: true)
    .AddJsonFile("appsettings.Local.json", optional: true)
    .Build();

// When Logging:Path is not set, logs go to a logs folder beside the executable, and the daily
// rolling interval inserts the date before the extension.
var logPath = configuration["Logging:Path"]
    ?? Path.Combine(AppContext.BaseDirectory, "logs", "kafe-agent-.log");

var clock = TimeProvider.System;

// A bootstrap logger writes to the console and to a daily file, keeping at most 14 files, during
// startup. UseSerilog further down routes host logging through this static logger.
Log.Logger = new LoggerConfiguration()
    .ReadFrom.Configuration(configuration)
    .Enrich.FromLogContext()
    .WriteTo.Console()
    .WriteTo.File(logPath,
        outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} {Level:u3}] {Message:lj}{NewLine}{Exception}",
        rollingInterval: RollingInterval.Day,
        retainedFileCountLimit: 14)
    .CreateBootstrapLogger();

// The try has no catch, so a startup or runtime failure still propagates; the finally block only
// makes sure buffered log events are flushed first.
try
{
    // On Windows the content root is pinned to the executable's folder, so relative content paths
    // resolve next to the binaries rather than in the process working directory.
    var builder = OperatingSystem.IsWindows()
        ? WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        })
        : WebApplication.CreateBuilder(args);

    // The JSON files are loaded relative to the executable folder and reload on change. Being
    // added after the defaults, their values override earlier sources with the same keys.
    builder.Host.ConfigureAppConfiguration(configBuilder => configBuilder
        .SetBasePath(AppContext.BaseDirectory)
        .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
        .AddJsonFile("appsettings.Local.json", optional: true, reloadOnChange: true));

    // UseWindowsService only takes effect when the process is started by the Windows service
    // manager; otherwise the host runs as a normal console app.
    builder.Host.UseWindowsService(options =>
        options.ServiceName = AppPaths.ServiceName);

    builder.Host.UseSerilog();

    // ValidateOnStart makes options validation run while the host starts, so invalid EdgeOptions
    // stop startup instead of failing on first use.
    builder.Services.AddOptions<EdgeOptions>()
        .Bind(builder.Configuration.GetSection(EdgeOptions.SectionName))
        .ValidateOnStart();

    // This standalone options instance is registered below as the JsonSerializerOptions singleton
    // for any component that resolves that type.
    var jsonOptions = new Microsoft.AspNetCore.Http.Json.JsonOptions();
    jsonOptions.SerializerOptions.PropertyNamingPolicy =
        System.Text.Json.JsonNamingPolicy.CamelCase;
    jsonOptions.SerializerOptions.DictionaryKeyPolicy =
        System.Text.Json.JsonNamingPolicy.CamelCase;
    // allowIntegerValues false means numeric enum values are rejected when deserializing; enums
    // must arrive as names, formatted by KebabSafeNamingPolicy.
    jsonOptions.SerializerOptions.Converters.Add(
        new JsonStringEnumConverter(new KebabSafeNamingPolicy(), allowIntegerValues: false));

    // The same clock instance is shared through DI and by the factory lambdas below, so every
    // component reads time from one source.
    builder.Services.AddSingleton(clock);
    builder.Services.AddSingleton(jsonOptions.SerializerOptions);
    builder.Services.AddSingleton(ErrorHandlingOptions.Defaults);
    builder.Services.AddSingleton<TokenStore>();
    builder.Services.AddSingleton<AuthState>();
    builder.Services.AddSingleton<EdgeResilienceOptions>(_ => EdgeResilienceOptions.Defaults);
    builder.Services.AddSingleton<EdgeFailureTracker>();
    builder.Services.AddSingleton<IPairedAgentClientAccessor, PairedAgentClientAccessor>();
    builder.Services.AddSingleton<PairingService>();

    // Called with the shared clock before the typed CloudClient registration.
    builder.Services.AddHttpClientTimeouts(clock);

    builder.Services.AddHttpClient<CloudClient>(http =>
    {
        // The typed CloudClient's HttpClient gets a fixed 30-second timeout for each request.
        http.Timeout = TimeSpan.FromSeconds(30);
    });

    // A factory is used because AgentHubClient receives the cloud base address from
    // GetCloudBase(sp) and the shared clock, along with DI-resolved services.
    builder.Services.AddSingleton<AgentHubClient>(sp => new AgentHubClient(
        sp.GetRequiredService<RalteTor.Edge.Data.IEdgeDbContextFactory>(),
        sp.GetRequiredService<AuthState>(),
        GetCloudBase(sp),
        clock));
    // These three registrations forward to the single AgentHubClient instance. Registering the
    // interfaces against the class directly would create a separate singleton for each interface.
    builder.Services.AddSingleton<IAgentHubClient>(sp => sp.GetRequiredService<AgentHubClient>());
    builder.Services.AddSingleton<IAgentCounterHubClient>(sp => sp.GetRequiredService<AgentHubClient>());
    builder.Services.AddSingleton<IAgentRemoteControlHubClient>(sp => sp.GetRequiredService<AgentHubClient>());

    builder.Services.AddEdgeData(GetConnectionString);
    // Every sync option here is a delegate, so CurrentAgentId, the cached version and device data
    // are read each time sync calls them, not captured once at startup.
    builder.Services.AddEdgeSync(opts =>
    {
        opts.AgentIdSource = () => CurrentAgentId;
        opts.VersionSource = () => TryGetCached()?.Version;
        opts.Device = DeviceSnapshot.Collect;
        opts.LinkDevice = link => link.UpsertDevice(DeviceSnapshot.Collect());
        opts.ExportAgentAppSettings = _ => ExportAgentAppSettingsAsync();
        opts.FetchAgentAppSettings = ct => FetchAgentAppSettingsAsync(ct);
        // Side effects run with CancellationToken.None, so they are not cancelled through a
        // caller's token.
        opts.OnAgentAppSettingsApplied = () => ApplyAgentSettingsSideEffectsAsync(CancellationToken.None);

        // Marking the leaderboard dirty is forwarded as a fire-and-forget hub event instead of
        // being awaited by sync.
        opts.MarkCustomerLeaderboardDirty = () =>
            AgentHubDispatch.FireEventAsync(h => h.MarkCustomerLeaderboardDirtyAsync());

        opts.SalesPresence = new AgentSalesPresence();
    });

    builder.Services.AddSingleton<OfflineSubscriptionRevenueTracker>();

    builder.Services.AddPingBulletinSync();
    builder.Services.AddSupportTicketCloud();
    builder.Services.AddSupportTicketNotifications();
    builder.Services.AddSingleton<RalteTor.Edge.Core.CustomerLimitService>();

    builder.Services.AddSingleton<OutPath>();
    builder.Services.AddSingleton<ProcessRunner>();
    builder.Services.AddSingleton<ArtcoreCheck>();
    builder.Services.AddSingleton<ArtcoreLauncher>();
    builder.Services.AddSingleton<AgentRtspRestorer>();
    builder.Services.AddSingleton<GameTablePowerStateBookkeeper>();
    builder.Services.AddSingleton<GameTablePowerReconciler>();
    builder.Services.AddSingleton<TableCommandService>();
    builder.Services.AddSingleton<LiveState>();
    builder.Services.AddSingleton<AgentHeartbeatMonitor>();
    builder.Services.AddSingleton<CloudEchoTracker>();
    builder.Services.AddSingleton<CloudStatusNotifier>();
    // Built by hand so the shared clock can be passed alongside the DI-resolved collaborators.
    builder.Services.AddSingleton<AblyOpsClient>(sp => new AblyOpsClient(
        sp.GetRequiredService<AuthState>(),
        sp.GetRequiredService<CloudClient>(),
        sp.GetRequiredService<CloudEchoTracker>(),
        sp.GetRequiredService<CloudStatusNotifier>(),
        sp.GetRequiredService<ILoggerFactory>(),
        clock));

    builder.Services.AddSingleton<CustomerIdentityService>();
    builder.Services.AddSingleton<IGameWingAutomation, GameWingAutomation>();
    builder.Services.AddHostedService<ArtcoreWatchdog>();
    builder.Services.AddSingleton<BlackoutGuard>();
    builder.Services.AddSingleton<OutPlayerLifecycle>();
    builder.Services.AddSingleton<SessionService>();
    builder.Services.AddSingleton<ExpenseService>();
    builder.Services.AddSingleton<SupportTicketService>();
    builder.Services.AddSingleton<CustomerSignupService>();
    builder.Services.AddHostedService<SupportNotificationSweeper>();
    builder.Services.AddSingleton<GameExchangeService>();
    builder.Services.AddSingleton<LoyaltyService>();
    builder.Services.AddSingleton<VisitDiscountService>();
    builder.Services.AddSingleton<PromotionService>();
    builder.Services.AddSingleton<DiscountCatalogService>();
    builder.Services.AddSingleton<CouponService>();
    builder.Services.AddSingleton<CustomerCampaignService>();
    builder.Services.AddSingleton<ReportService>();
    builder.Services.AddSingleton<DiscountReportService>();
    builder.Services.AddSingleton<DiscountPdfBuilder>();
    builder.Services.AddSingleton<AiInsightBuilder>();
    builder.Services.AddSingleton<LocalAiProvider>();
    builder.Services.AddSingleton<DailyReportMailer>();
    builder.Services.AddSingleton<InventoryService>();
    builder.Services.AddSingleton<AgentWebSocketHandler>();
    builder.Services.AddSingleton<ReceiptService>();
    builder.Services.AddSingleton<ReceiptPront>();
    builder.Services.AddHostedService<ReceiptPrinterService>();
    builder.Services.AddHostedService<AblyOpsHostedService>();
    builder.Services.AddHostedService<BlackoutScheduler>();
    builder.Services.AddHostedService<StoreCloseCountdownService>();
    builder.Services.AddHostedService<SubscriptionCheckService>();
    builder.Services.AddHostedService<CriticalLimitMonitor>();

    // Build freezes the service collection; later registrations have no effect.
    var app = builder.Build();

    // Registered first, so it wraps every endpoint below. Exceptions are logged with method and
    // path, then turned into a 500 JSON ApiError. The exception type name appears in the body only
    // in Development, and it is always recorded on the request's features as an ApiCrashFeature.
    app.Use(async (context, next) =>
    {
        try
        {
            await next();
        }
        catch (Exception ex)
        {
            var logger = context.RequestServices.GetRequiredService<ILogger<Program>>();
            logger.LogError(ex, "Edge request failed for {Method} {Path}", context.Request.Method, context.Request.Path);

            // If headers or body have already been sent, the status and content type can no longer
            // be changed, so the exception is rethrown to the server instead.
            if (context.Response.HasStarted)
            {
                throw;
            }

            var webHost = app.Environment;
            var showDetail = webHost.IsDevelopment();
            context.Features.Set(new ApiCrashFeature(ex.GetType().Name));
            context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            context.Response.ContentType = "application/json";
            // After this write the exception is swallowed, and the client sees a normal 500
            // response with an InternalError fallback code.
            await context.Response.WriteAsJsonAsync(new ApiError(
                "Beklenmeyen sunucu hatası.",
                showDetail ? ex.GetType().Name : null,
                ApiErrorCodeExtensions.CodeOrFallback(null, ex, ApiErrorCode.InternalError)));
        }
    });

    app.MapGet("/health/auth", AuthDiagnosticsService.Start);

    app.MapGet("/version/kafe", () => new AgentVersionInfo(
            AgentVersion.Current,
            AgentBuildInfo.Channel,
            AgentBuildInfo.CommitShortSha,
            AgentBuildInfo.BuildTimestampUtc,
            AgentBuildInfo.CommitSubject))
        .WithTags("Agent")
        .WithName("AgentVersion");

    // Returns whatever LiveState currently holds, keyed by table number.
    app.MapGet("/tables", async (LiveState live) => await live.GetByTableNoAsync())
       .WithTags("Tables")
       .WithName("ListTables");

    app.MapPost("/tables/{table}/command", async (
        string table, TableCommandRequest req,
        TableCommandService svc,
        HttpContext http, CancellationToken ct) =>
    {
        var forwarded = http.Request.Headers.TryGetValue("X-Forwarded-For", out var v)
            ? v.ToString().Split(',')[0].Trim()
            : null;
        var ip = forwarded
            ?? http.Connection.RemoteIpAddress?.ToString();

        // The client address falls back to "unknown" when neither source yields one. The same
        // response body is returned with 200 on success or 400 on failure.
        var resp = await svc.ExecuteAsync(table, req, ip ?? "unknown", ct);
        return resp.Success ? Results.Ok(resp) : Results.BadRequest(resp);
    })
    .WithTags("Tables")
    .WithName("SendTableCommand");

    // query, tableId and status come from the query string by name, and any of them may be absent.
    app.MapGet($"/{RouteConstants.Sessions}", async (
        string? query, long? tableId, string? status,
        SessionService sessions, CancellationToken ct) =>
    {
        var result = await sessions.ListAsync(query, tableId, status, ct);
        return Results.Ok(result);
    });

    // With no date given, the server's local current time is used; the monthly report below does
    // the same.
    app.MapGet("/reports/weekly", async (ReportService reports, DateTime? date, CancellationToken ct) =>
        Results.Ok(await reports.WeeklyAsync(date ?? DateTime.Now, ct)));

    app.MapGet("/reports/monthly", async (ReportService reports, DateTime? date, CancellationToken ct) =>
        Results.Ok(await reports.MonthlyAsync(date ?? DateTime.Now, ct)));

    // The range, sessions, quick-sales and products reports share one parameter list, which
    // BuildReportFilterAsync turns into a filter together with the HttpContext. A new filter
    // parameter has to be added to all four routes.
    app.MapGet("/reports/range", async (
        HttpContext ctx, ReportService reports,
        DateTime? start, DateTime? end, string? startTime, string? endTime,
        string[]? zone, string[]? categoryName, long? tableId, long? productId,
        string? kind, bool? counter, long? staffId, CancellationToken ct) =>
    {
        var filter = await BuildReportFilterAsync(ctx, reports, start, end, startTime, endTime, zone, categoryName, tableId, productId, kind, counter, staffId, ct);
        return Results.Ok(await reports.RangeAsync(filter, ct));
    });

    app.MapGet("/reports/staff-options", async (ReportService reports, CancellationToken ct) =>
        Results.Ok(await reports.StaffOptionsAsync(ct)));

    // Defaults: 7 days for hourly, 30 for top tables, and a limit of 20 for the recent-session and
    // quick-sale lists below.
    app.MapGet("/reports/hourly", async (ReportService reports, int? days, CancellationToken ct) =>
        Results.Ok(await reports.HourlyAsync(days ?? 7, ct)));

    app.MapGet("/reports/top-tables", async (ReportService reports, int? days, CancellationToken ct) =>
        Results.Ok(await reports.TopTablesAsync(days ?? 30, ct)));

    app.MapGet("/reports/sessions", async (
        HttpContext ctx, ReportService reports,
        DateTime? start, DateTime? end, string? startTime, string? endTime,
        string[]? zone, string[]? categoryName, long? tableId, long? productId,
        string? kind, bool? counter, long? staffId, CancellationToken ct) =>
    {
        var filter = await BuildReportFilterAsync(ctx, reports, start, end, startTime, endTime, zone, categoryName, tableId, productId, kind, counter, staffId, ct);
        return Results.Ok(await reports.SessionsAsync(filter, ct));
    });

    app.MapGet("/reports/recent-sessions", async (ReportService reports, int? limit, CancellationToken ct) =>
        Results.Ok(await reports.RecentClosedSessionsAsync(limit ?? 20, ct)));

    app.MapGet("/reports/recent-quick-sales", async (ReportService reports, int? limit, CancellationToken ct) =>
        Results.Ok(await reports.RecentQuickSalesAsync(limit ?? 20, ct)));

    // The :long constraint means a non-numeric tableId matches no route and gets 404. The staff
    // scope is derived from the request through ReportStaffScope.
    app.MapGet("/reports/tables/{tableId:long}/closed-today", async (HttpContext ctx, long tableId, ReportService reports, CancellationToken ct) =>
        Results.Ok(await reports.ClosedTodayAsync(tableId, ReportStaffScope(ctx), ct)));

    app.MapGet("/reports/quick-sales", async (
        HttpContext ctx, ReportService reports,
        DateTime? start, DateTime? end, string? startTime, string? endTime,
        string[]? zone, string[]? categoryName, long? tableId, long? productId,
        string? kind, bool? counter, long? staffId, CancellationToken ct) =>
    {
        var filter = await BuildReportFilterAsync(ctx, reports, start, end, startTime, endTime, zone, categoryName, tableId, productId, kind, counter, staffId, ct);
        return Results.Ok(await reports.QuickSalesAsync(filter, ct));
    });

    app.MapGet("/reports/products", async (
        HttpContext ctx, ReportService reports,
        DateTime? start, DateTime? end, string? startTime, string? endTime,
        string[]? zone, string[]? categoryName, long? tableId, long? productId,
        string? kind, bool? counter, long? staffId, CancellationToken ct) =>
    {
        var filter = await BuildReportFilterAsync(ctx, reports, start, end, startTime, endTime, zone, categoryName, tableId, productId, kind, counter, staffId, ct);
        return Results.Ok(await reports.ProductsAsync(filter, ct));
    });

    // start and end are non-nullable, so a request that omits either is rejected during binding
    // before the service is called.
    app.MapGet("/reports/discounts", async (DiscountReportService reports, DateTime start, DateTime end, long? customerId, CancellationToken ct) =>
        Results.Ok(await reports.RangeAsync(start, end, customerId, ct)));

    // Suspicious activity is replaced with the empty value before Summarise runs, so neither the
    // summary text nor the returned insights include it for callers without that permission. days
    // defaults to 1.
    app.MapGet("/ai/insights", async (HttpContext ctx, AiInsightBuilder insightBuilder, LocalAiProvider ai, int? days, CancellationToken ct) =>
    {
        var insights = await insightBuilder.BuildAsync(days ?? 1, ct);
        if (!CanViewSuspiciousActivity(ctx))
        {
            insights = insights with { SuspiciousActivity = AiSuspiciousActivity.Empty };
        }
        return Results.Ok(new { answer = ai.Summarise(insights), insights });
    });

    app.MapPost("/ai/ask", async (HttpContext ctx, AskAiRequest req, AiInsightBuilder insightBuilder, LocalAiProvider ai, CancellationToken ct) =>
    {
        const int maxQuestionLength = AskAiRequest.MaxQuestionLength;
        // A null question becomes empty after the null-coalesce, so both missing and
        // whitespace-only questions get the same 400.
        var question = req.Question?.Trim() ?? string.Empty;
        if (question.Length == 0)
        {
            return Results.BadRequest(new { error = "Soru boş olamaz." });
        }
        if (question.Length > maxQuestionLength)
        {
            return Results.BadRequest(new { error = $"Soru en fazla {maxQuestionLength} karakter olabilir." });
        }
        // Intent is checked before any insights are built, so a suspicious-activity question from
        // an unauthorised caller returns 403 without querying anything.
        if (ai.DetectIntent(question) == AiIntent.Suspicious && !CanViewSuspiciousActivity(ctx))
        {
            return Results.Json(new
            {
                error = "Personel hareket incelemesi için yetkiniz yok",
                code = "FORBIDDEN",
                requiredPermissions = new[] { "reports.suspicious" },
            }, statusCode: StatusCodes.Status403Forbidden);
        }

        var insights = await insightBuilder.BuildAsync(req.Days ?? 1, ct);
        // Other questions are still answered from insights with suspicious activity removed, so a
        // misdetected intent cannot expose it.
        if (!CanViewSuspiciousActivity(ctx))
        {
            insights = insights with { SuspiciousActivity = AiSuspiciousActivity.Empty };
        }
        return Results.Ok(new { answer = ai.Answer(question, insights), insights });
    });

    app.MapGet("/expenses", async (ExpenseService s, CancellationToken ct) =>
        Results.Ok(await s.ListAsync(ct)));

    // The request fields are passed positionally, with the mutation id and drawer flag placed
    // after the cancellation token.
    app.MapPost("/expenses", async (CreateExpenseRequest req, ExpenseService s, CancellationToken ct) =>
        Results.Ok(await s.CreateAsync(req.Category, req.Title, req.Amount, req.ExpenseDate, ct, req.MutationId, req.PaidFromDrawer)));

    // The id is echoed back with 200 after DeleteAsync returns; the response carries no separate
    // indication of whether a row existed.
    app.MapDelete("/expenses/{id:long}", async (long id, ExpenseService s, CancellationToken ct) =>
    {
        await s.DeleteAsync(id, ct);
        return Results.Ok(new { id });
    });

    app.MapGet("/support/overview", async (SupportTicketService s, CancellationToken ct) =>
        Results.Ok(await s.OverviewAsync(ct)));

    app.MapGet("/support/notifications", async (SupportTicketService s, CancellationToken ct) =>
        Results.Ok(await s.NotificationsAsync(ct)));

    app.MapGet("/customer-signups", async (CustomerSignupService s, CancellationToken ct) =>
        Results.Ok(await s.ListAsync(ct)));

    app.MapPost("/customer-signups/{customerId:long}/{decision}", async (long customerId, string decision, CustomerSignupService s, CancellationToken ct) =>
        Results.Ok(await s.DecideAsync(customerId, decision, ct)));

    app.MapPost("/support/tickets", async (CreateSupportTicketRequest req, SupportTicketService s, CancellationToken ct) =>
        Results.Ok(await s.CreateAsync(req, ct)));

    app.MapPost("/support/attachments/prepare", async (PrepareSupportAttachmentRequest req, SupportTicketService s, CancellationToken ct) =>
        Results.Ok(await s.PrepareAsync(req, ct)));

    app.MapPost("/support/attachments/retry", async (RetrySupportAttachmentsRequest req, SupportAttachmentUploader uploader, CancellationToken ct) =>
    {
        // A blank ticket id counts as zero retried. Zero retried, for whatever reason, yields 400
        // rather than an empty success.
        var retried = string.IsNullOrWhiteSpace(req.TicketLocalUuid)
            ? 0
            : await uploader.RetryAsync(req.TicketLocalUuid, ct);
        return retried > 0
            ? Results.Ok(new { retried })
            : Results.BadRequest(new { error = "Yeniden gönderilecek görsel kalmadı; görseller yeni bir talep ya da yanıtla eklenebilir." });
    });

    // Both attachment routes use one helper; the boolean is false here for inline viewing and true
    // on the /download route.
    app.MapGet("/support/tickets/{id:long}/attachments/{attachmentId:long}", (long id, long attachmentId, SupportTicketService s, HttpContext ctx, CancellationToken ct) =>
        ServeSupportAttachmentAsync(s, id, attachmentId, false, ctx, ct));

    app.MapGet("/support/tickets/{id:long}/attachments/{attachmentId:long}/download", (long id, long attachmentId, SupportTicketService s, HttpContext ctx, CancellationToken ct) =>
        ServeSupportAttachmentAsync(s, id, attachmentId, true, ctx, ct));

    app.MapGet("/support/tickets/{id:long}", async (long id, SupportTicketService s, CancellationToken ct) =>
    {
        // The service returns either a detail or an error code and message. The HTTP status comes
        // from FailureStatus for that code, and a default message is used when none is given.
        var (detail, error, message) = await s.DetailAsync(id, ct);
        return detail is not null
            ? Results.Ok(detail)
            : Results.Json(new { error = message ?? "Mesajlar okunamadı.", code = error }, statusCode: SupportTicketService.FailureStatus(error));
    });

    app.MapPost("/support/tickets/{id:long}/replies", async (long id, CreateSupportReplyRequest req, SupportTicketService s, CancellationToken ct) =>
    {
        var result = await s.ReplyAsync(id, req, ct);
        return result.Ok
            ? Results.Ok(new { ok = true })
            : Results.Json(new { error = result.Message ?? "Yanıt gönderilemedi.", code = result.Error }, statusCode: SupportTicketService.FailureStatus(result.Error));
    });

    // On success, the stored rating, comment and timestamp from the result are echoed back to the
    // client.
    app.MapPost("/support/tickets/{id:long}/rating", async (long id, RateSupportTicketRequest req, SupportTicketService s, CancellationToken ct) =>
    {
        var result = await s.RateAsync(id, req.Rating, req.Comment, ct);
        return result.Ok
            ? Results.Ok(new { ok = true, rating = result.Rating, ratingComment = result.RatingComment, ratedAt = result.RatedAt })
            : Results.Json(new { error = result.Message ?? "Puan gönderilemedi.", code = result.Error }, statusCode: SupportTicketService.FailureStatus(result.Error));
    });

    // q has a default of null, so the search term is optional on both catalogue and exchange
    // listing.
    app.MapGet("/games", async (GameExchangeService s, CancellationToken ct, string? q = null) =>
        Results.Ok(await s.CatalogueAsync(ct, q)));

    // The listing passes a fixed 200 as its third argument.
    app.MapGet("/game-exchanges", async (GameExchangeService s, CancellationToken ct, string? q = null) =>
        Results.Ok(await s.ListAsync(ct, q, 200)));

    app.MapGet("/game-exchanges/{id:long}", async (long id, GameExchangeService s, CancellationToken ct) =>
    {
        var exchange = await s.GetAsync(id, ct);
        return exchange is not null ? Results.Ok(exchange) : Results.NotFound();
    });

    // Only InvalidOperationException is turned into a 400 with its message; any other exception
    // reaches the middleware and becomes a 500.
    app.MapPost("/game-exchanges", async (CreateGameExchangeRequest req, GameExchangeService s, CancellationToken ct) =>
    {
        try
        {
            var exchange = await s.CreateAsync(req.Items, ct, req.CustomerName, req.CustomerPhone, req.PaymentMethod, req.Notes);
            return Results.Ok(exchange);
        }
        catch (InvalidOperationException ex)
        {
            return Results.BadRequest(new { error = ex.Message });
        }
    });

    app.MapDelete("/game-exchanges/{id:long}", async (long id, GameExchangeService s, CancellationToken ct) =>
    {
        await s.DeleteAsync(id, ct);
        return Results.Ok(new { id });
    });

    app.MapPost("/coupons/validate", async (ValidateCouponRequest req, CouponService s, CancellationToken ct) =>
        Results.Ok(await s.ValidateAsync(req.Code, req.Amount, req.CustomerId, ct)));

    app.MapGet("/coupons/has-usable", async (CouponService s, CancellationToken ct) =>
    {
        var hasUsable = await s.HasUsableAsync(ct);
        return Results.Ok(new { hasUsable });
    });

    app.MapGet("/discounts/catalog", async (DiscountCatalogService catalog, CancellationToken ct) =>
        Results.Ok(await catalog.GetAsync(ct)));

    // A session missing from the database returns 404 before any total is worked out.
    app.MapGet($"/{RouteConstants.Sessions}/{{id:long}}/discount-offers", async (
        long id, decimal? amount, long? customerId, decimal? discount, string? couponCode, int? points,
        SessionService sessions, VisitDiscountService visitDiscounts, CustomerCampaignService campaigns,
        PromotionService promotions, EdgeDbContext db, TimeProvider clock, CancellationToken ct) =>
    {
        var session = await db.Sessions.FindAsync([id], ct);
        if (session is null)
        {
            return Results.NotFound(new { message = "Oturum bulunamadı." });
        }

        decimal total;
        // An explicit amount wins. Otherwise the total is taken from the active-session view, for
        // example live 120 + open orders 45.5 + transferred 30 = 195.5. A session absent from the
        // active list totals 0.
        if (amount.HasValue)
        {
            total = amount.Value;
        }
        else
        {
            var active = await sessions.ListActiveAsync(ct);
            var view = active.FirstOrDefault(v => v.Id == id);
            total = view is null ? 0m : view.LiveAmount + view.OpenOrdersTotal + view.TransferredAmount;
        }

        // Comparisons with null on the nullable points and discount are false, so only a non-blank
        // coupon, positive points or a positive discount count as a manual discount.
        var hasManualDiscount = !string.IsNullOrWhiteSpace(couponCode) || points > 0 || discount > 0m;
        // Offers are evaluated at local time from the injected clock.
        var offers = await BuildSessionDiscountOffersAsync(session, total, customerId, hasManualDiscount, visitDiscounts, campaigns, promotions, db, clock.GetLocalNow(), ct);
        return Results.Ok(offers);
    });

    // With no amount, the visit discount is computed for 0.
    app.MapGet($"/{RouteConstants.Customers}/{{id:long}}/visit-discount", async (long id, decimal? amount, VisitDiscountService s, TimeProvider clock, CancellationToken ct) =>
        Results.Ok(await s.ComputeForCustomerAsync(id, amount ?? 0m, clock.GetLocalNow(), ct, null)));

    // A missing program still returns 200, with enabled false, so clients need no special case for
    // 404.
    app.MapGet("/loyalty/program", async (LoyaltyService s, CancellationToken ct) =>
    {
        var program = await s.GetProgramAsync(ct);
        return program is not null ? Results.Ok(program) : Results.Ok(new { enabled = false });
    });

    app.MapGet($"/{RouteConstants.Customers}/{{id:long}}/loyalty-points", async (long id, LoyaltyService svc, CancellationToken ct) =>
    {
        var pts = await svc.PointsAsync(id, ct);
        return Results.Ok(new { points = pts });
    });

    app.MapPost($"/{RouteConstants.Customers}/loyalty-redeem", async (RedeemValueRequest req, LoyaltyService svc, EdgeDbContext db, TimeProvider clock, CancellationToken ct) =>
    {
        // Proof is checked only when a session id is supplied and the loyalty verification setting
        // is on; without a session id the quote is computed directly.
        if (req.SessionId is { } verifiedSessionId &&
            await SettingsService.LoyaltyVerificationRequiredAsync(db, ct))
        {
            var now = clock.GetUtcNow();
            var session = await db.Sessions.FindAsync([verifiedSessionId], ct);
            // The request is blocked if the session is missing, if it belongs to a different
            // customer than the one given, or if it has no valid customer benefit proof at the
            // current UTC time.
            if (session is null ||
                (req.CustomerId is { } cid && session.CustomerId != cid) ||
                !SessionService.HasValidCustomerBenefitProof(session, now))
            {
                // A blocked request still gets 200, but with zero value and points and an
                // explanatory message, so clients handle it like a normal quote.
                return Results.Ok(new
                {
                    value = 0m,
                    usablePoints = 0,
                    maxPoints = (int?)0,
                    message = SessionService.DescribeCustomerBenefitBlock(session!, req.CustomerId ?? session?.CustomerId, now),
                });
            }
        }

        // The quote is built from requested points, an optional value cap and the customer.
        var quote = await svc.CalculateRedeemQuoteAsync(req.Points, req.MaxValue, ct, req.CustomerId);
        return Results.Ok(new
        {
            value = quote.Value,
            usablePoints = quote.UsablePoints,
            maxPoints = quote.MaxPoints,
            message = quote.Message,
        });
    });

    // This route and table-catalog below make the same call, with null as the first argument.
    app.MapGet($"/{RouteConstants.Sessions}/suggestions", async (string? query, SessionService sessions, CancellationToken ct) =>
    {
        var result = await sessions.ListTableSuggestionsAsync(null, query, ct);
        return Results.Ok(result);
    });

    app.MapGet($"/{RouteConstants.Sessions}/table-catalog", async (string? query, SessionService sessions, CancellationToken ct) =>
    {
        var result = await sessions.ListTableSuggestionsAsync(null, query, ct);
        return Results.Ok(result);
    });

    app.MapPost($"/{RouteConstants.Sessions}/visitors", async (RegisterVisitorRequest req, SessionService sessions, ILoggerFactory logs, CancellationToken ct) =>
    {
        try
        {
            var result = await sessions.RegisterVisitorAsync(req, ct);
            return Results.Ok(result);
        }
        catch (Exception ex)
        {
            // Logs the failing phone number and exception details to the CustomerLogin file log,
            // then rethrows so the middleware still produces the 500 response.
            await AppLog.FileAsync(
                logs.CreateLogger("CustomerLogin"), "SESSION",
                "visitor-register-failed",
                "Müşteri telefon akışında RegisterVisitorAsync istisna fırlattı",
                new { req.PhoneNumber, exceptionType = ex.GetType().FullName, ex.Message });
            throw;
        }
    });

    app.MapGet($"/{RouteConstants.Sessions}/customer-count", async (HistoryService history, CancellationToken ct) =>
    {
        var count = await history.AccountCountAsync(ct);
        return Results.Ok(count);
    });

    app.MapGet($"/{RouteConstants.Customers}/lookup", async (string query, CustomerIdentityService identity, CancellationToken ct) =>
    {
        var list = await identity.SearchAsync(query, ct);
        return Results.Ok(list);
    });

    // Uses its own context from the factory, disposed with await using when the method ends. The
    // route id is matched against Customers.CloudId and Sessions.CustomerId, while the gift count
    // uses the local customer.Id.
    async Task<IResult> CustomerStateRoute(long id, IEdgeDbContextFactory factory, TimeProvider clock, CancellationToken ct)
    {
        await using var db = factory.Create();
        var customer = await db.Customers.FirstOrDefaultAsync(c => c.CloudId == id, ct);
        if (customer is null) return Results.NotFound();

        var now = clock.GetLocalNow();
        // Takes the most recently opened session that is checked-in or active; AsNoTracking is
        // used because nothing is modified.
        var session = await db.Sessions.AsNoTracking()
            .Where(x => x.CustomerId == id && (x.Status == "checked-in" || x.Status == "active"))
            .OrderByDescending(x => x.OpenedAt)
            .FirstOrDefaultAsync(ct);

        // The sum is over a nullable decimal, so an empty set gives null, which becomes 0 instead
        // of an error on an empty aggregate.
        var openOrders = session is null ? 0m : await db.Orders.AsNoTracking()
            .Where(o => o.SessionId == session.SessionId && o.Status == "open")
            .SumAsync(o => (decimal?)o.Total, ct) ?? 0m;

        var transferred = session is null ? 0m : await db.SessionTransfers.AsNoTracking()
            .Where(t => t.ToSessionId == session.SessionId)
            .SumAsync(t => (decimal?)t.Amount, ct) ?? 0m;

        // Elapsed seconds are clamped at zero before the int cast, so an OpenedAt later than now
        // yields a live amount for 0 seconds, not a negative one.
        var onlineTime = session is null ? TimeSpan.Zero : now - session.OpenedAt;
        var liveAmount = session is null
            ? 0m
            : SessionService.ComputeLiveAmount(session.MinuteRate, session.HourRate, (int)Math.Max(onlineTime.TotalSeconds, 0));

        var pendingGifts = await db.CustomerGiftInbox.AsNoTracking()
            .CountAsync(g => g.CustomerId == customer.Id && g.Status == CustomerGiftInboxStatus.Pending, ct);

        // Because the query already filters on these statuses, this is true exactly when an open
        // session was found.
        var adisyonda = session is not null && (session.Status == "checked-in" || session.Status == "active");
        // onlineSeconds is always a number, 0 when there is no session. The name falls back to
        // first and last name, trimmed, when there is no terminal display name.
        return Results.Ok(new
        {
            customerId = id,
            name = customer.TerminalDisplayName ?? $"{customer.FirstName} {customer.LastName}".Trim(),
            phoneNumber = customer.PhoneNumber,
            adisyonda,
            sessionId = session?.SessionId,
            tableName = session?.TableName,
            openedAt = session?.OpenedAt,
            onlineSeconds = (long?)Math.Max(0, onlineTime.TotalSeconds),
            liveAmount,
            openOrders,
            transferred,
            pendingGiftCount = pendingGifts,
        });
    }
    // The endpoint name is built from RouteConstants.PascalSuffix, so changing that constant also
    // changes the name used for link generation.
    app.MapGet($"/{RouteConstants.Customers}/{{id:long}}/state", CustomerStateRoute)
        .WithName($"Customer{RouteConstants.PascalSuffix}State");

    // Run blocks until the host shuts down.
    app.Run();
}
finally
{
    // Runs after a normal shutdown and after a failure, so the file sink writes out any pending
    // events.
    Log.CloseAndFlush();
}

public partial class Program
{
}
