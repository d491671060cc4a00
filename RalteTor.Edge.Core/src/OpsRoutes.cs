/*
 * Maps the till's shift, printing, expense, report and assistant endpoints and registers the
 * services behind them. Reports that take a filter go through Filtered, which reads the query,
 * narrows the filter to the caller's section scope and turns scope denials into 403 and bad input
 * into 400. The assistant routes build insights over a number of days and blank the
 * suspicious-activity part for callers without the reports.suspicious permission. AddOpsServices
 * uses TryAdd registrations, so any service already registered keeps that earlier registration.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection.Extensions;
using RalteTor.Edge.Core;

/// <summary>
/// Shift, cash, expense, report, assistant and printing till routes (/api/local).
/// </summary>
public partial class Program
{
    internal static void MapOpsRoutes(WebApplication app)
    {
        // Shifts, shift policy, printer, station reprint, alarm sound, pre-bill and the day report.
        MapPrinterAndShiftEndpoints(app);
        app.MapPost("/api/local/orders/{id:long}/receipt", PrintOrderReceipt);
        app.MapPost("/api/local/sessions/{id:long}/receipt", PrintClosedSessionReceiptAsync);

        // ---- Expenses ----
        app.MapGet("/api/local/expenses", async (ExpenseService s, CancellationToken ct) => Results.Ok(await s.ListAsync(ct)));
        app.MapPost("/api/local/expenses", (CreateExpenseRequest req, ExpenseService s, CancellationToken ct) =>
            Guarded(async () => Results.Ok(await s.CreateAsync(req.Category, req.Title, req.Amount, req.ExpenseDate, ct, req.MutationId, req.PaidFromDrawer))));
        // The route answers 200 with the id whenever DeleteAsync returns without throwing.
        app.MapDelete("/api/local/expenses/{id:long}", async (long id, ExpenseService s, CancellationToken ct) =>
        {
            await s.DeleteAsync(id, ct);
            return Results.Ok(new { id });
        });

        // ---- Reports ----
        app.MapGet("/api/local/reports/weekly", async (ReportService reports, DateTime? date, CancellationToken ct) =>
            Results.Ok(await reports.WeeklyAsync(date ?? DateTime.Now, ct)));
        // As on the weekly route, a missing date falls back to DateTime.Now, the machine's local
        // clock rather than UTC.
        app.MapGet("/api/local/reports/monthly", async (ReportService reports, DateTime? date, CancellationToken ct) =>
            Results.Ok(await reports.MonthlyAsync(date ?? DateTime.Now, ct)));
        // The range, sessions, quick-sales and products reports share Filtered, so they parse the
        // query the same way, apply the same section scope and map errors to the same statuses.
        app.MapGet("/api/local/reports/range", (HttpContext ctx, ReportService reports, CancellationToken ct) =>
            Filtered(ctx, reports, async f => Results.Ok(await reports.RangeAsync(f, ct)), ct));
        app.MapGet("/api/local/reports/sessions", (HttpContext ctx, ReportService reports, CancellationToken ct) =>
            Filtered(ctx, reports, async f => Results.Ok(await reports.SessionsAsync(f, ct)), ct));
        app.MapGet("/api/local/reports/quick-sales", (HttpContext ctx, ReportService reports, CancellationToken ct) =>
            Filtered(ctx, reports, async f => Results.Ok(await reports.QuickSalesAsync(f, ct)), ct));
        app.MapGet("/api/local/reports/products", (HttpContext ctx, ReportService reports, CancellationToken ct) =>
            Filtered(ctx, reports, async f => Results.Ok(await reports.ProductsAsync(f, ct)), ct));
        app.MapGet("/api/local/reports/staff", async (ReportService reports, CancellationToken ct) =>
            Results.Ok(await reports.StaffOptionsAsync(ct)));
        // Defaults when the query omits them: hourly covers 7 days, top tables 30 days, and both
        // recent lists return 20 rows.
        app.MapGet("/api/local/reports/hourly", async (ReportService reports, int? days, CancellationToken ct) =>
            Results.Ok(await reports.HourlyAsync(days ?? 7, ct)));
        app.MapGet("/api/local/reports/top-tables", async (ReportService reports, int? days, CancellationToken ct) =>
            Results.Ok(await reports.TopTablesAsync(days ?? 30, ct)));
        app.MapGet("/api/local/reports/recent-closed", async (ReportService reports, int? limit, CancellationToken ct) =>
            Results.Ok(await reports.RecentClosedSessionsAsync(limit ?? 20, ct)));
        app.MapGet("/api/local/reports/recent-quick-sales", async (ReportService reports, int? limit, CancellationToken ct) =>
            Results.Ok(await reports.RecentQuickSalesAsync(limit ?? 20, ct)));
        // start and end are non-nullable bindings, so a request missing either is rejected during
        // binding before this handler runs; customerId is optional.
        app.MapGet("/api/local/reports/discounts", async (DiscountReportService reports, DateTime start, DateTime end, long? customerId, CancellationToken ct) =>
            Results.Ok(await reports.RangeAsync(start, end, customerId, ct)));
        app.MapGet("/api/local/activity-logs", async (ActivityLogService logs, DateTimeOffset? from, DateTimeOffset? to, string? action, string? search, CancellationToken ct) =>
            Results.Ok(await logs.QueryAsync(from, to, action, search, ct)));

        // ---- Assistant ----
        app.MapGet("/api/local/ai/summary", async (HttpContext ctx, AiInsightBuilder insightBuilder, LocalAiProvider ai, int? days, CancellationToken ct) =>
        {
            // Without a days value the insights cover 1 day.
            var insights = await insightBuilder.BuildAsync(days ?? 1, ct);
            // The full insight set is built first. The suspicious-activity section is then
            // replaced by its Empty value, so neither the summary text nor the returned insights
            // carry it for this caller.
            if (!HasPermission(ctx, "reports.suspicious"))
                insights = insights with { SuspiciousActivity = AiSuspiciousActivity.Empty };
            return Results.Ok(new { text = ai.Summarise(insights), insights });
        });
        app.MapPost("/api/local/ai/ask", async (HttpContext ctx, AskAiRequest req, AiInsightBuilder insightBuilder, LocalAiProvider ai, CancellationToken ct) =>
        {
            const int maxQuestionLength = 500;
            // A null question counts as empty, and trimming comes first. Whitespace-only input is
            // therefore rejected as empty, and 600 characters left after trimming are rejected
            // with the limit message.
            var question = req.Question?.Trim() ?? string.Empty;
            if (question.Length is 0 or > maxQuestionLength)
                return Results.BadRequest(new { error = question.Length == 0 ? "Soru boş olamaz." : $"Soru en fazla {maxQuestionLength} karakter olabilir." });
            var canSeeStaff = HasPermission(ctx, "reports.suspicious");
            // The intent check runs before any insights are built. A suspicious-activity question
            // from a caller without the permission gets a 403 naming the missing key, and no
            // report work is done.
            if (ai.DetectIntent(question) == AiIntent.Suspicious && !canSeeStaff)
                return Results.Json(new { error = "Personel hareket incelemesi için yetkiniz yok", code = "FORBIDDEN",
                    requiredPermissions = new[] { "reports.suspicious" } }, statusCode: StatusCodes.Status403Forbidden);
            var insights = await insightBuilder.BuildAsync(req.Days ?? 1, ct);
            // Other questions from such a caller are still answered, but from insights without the
            // suspicious-activity section.
            if (!canSeeStaff)
                insights = insights with { SuspiciousActivity = AiSuspiciousActivity.Empty };
            return Results.Ok(new { text = ai.Answer(question, insights), insights });
        });
    }

    /// <summary>
    /// Reads the report filter from the query (start, end, startTime, endTime, zone[], tableId,
    /// productId, kind, counter, staffId), narrows it to the operator's sections and runs the report;
    /// a bad filter is a 400 and a section outside the operator's scope a 403.
    /// </summary>
    static async Task<IResult> Filtered(HttpContext ctx, ReportService reports, Func<ReportFilter, Task<IResult>> run, CancellationToken ct)
    {
        var q = ctx.Request.Query;
        // An unparsable number or date becomes null instead of an error; for example, tableId=abc
        // simply drops the table filter.
        static long? Long(string? v) => long.TryParse(v, out var n) ? n : null;
        // The invariant culture keeps the accepted date formats independent of the server's
        // regional settings.
        static DateTime? Date(string? v) => DateTime.TryParse(v, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : null;
        try
        {
            // zone may repeat, as in zone=a&zone=b, and null entries are dropped. counter is on
            // only when it is a single value exactly equal to the lowercase word true.
            var filter = reports.CreateFilter(Date(q["start"]), Date(q["end"]), q["startTime"], q["endTime"],
                q["zone"].Where(z => z is not null).Select(z => z!), Long(q["tableId"]), Long(q["productId"]),
                q["kind"], q["counter"] == "true", Long(q["staffId"]));
            // The filter is scoped to the caller's sections before the report runs, so the report
            // only ever sees the narrowed filter.
            return await run(await reports.ApplyScopeAsync(filter, StationSectionScope(ctx), ct));
        }
        catch (ReportScopeDeniedException ex)
        {
            // A scope denial answers 403 with the exception's message and its fixed Code.
            return Results.Json(new { error = ex.Message, code = ReportScopeDeniedException.Code }, statusCode: StatusCodes.Status403Forbidden);
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException from building, scoping or running the report becomes a
            // 400 with its message; other exception types propagate.
            return Results.BadRequest(new { error = ex.Message });
        }
    }
}

namespace RalteTor.Edge.Core
{
    public static class OpsServices
    {
        /// <summary>Services behind the shift, report and printing routes.</summary>
        public static IServiceCollection AddOpsServices(this IServiceCollection services)
        {
            // TryAdd leaves earlier registrations in place. TimeProvider.System and a
            // default-constructed ReportOptions are used only when nothing has been registered for
            // those types before.
            services.TryAddSingleton(TimeProvider.System);
            services.TryAddSingleton(new ReportOptions());
            // One shared winspool-backed spooler serves every print request.
            services.TryAddSingleton<IPrintSpooler, WinSpoolPrintSpooler>();
            services.TryAddScoped<ShiftService>();
            services.TryAddScoped<ShiftPolicySettingsService>();
            services.TryAddScoped<ExpenseService>();
            services.TryAddScoped<ReportService>();
            services.TryAddScoped<DiscountReportService>();
            services.TryAddScoped<ActivityLogService>();
            services.TryAddScoped<AiInsightBuilder>();
            // LocalAiProvider is a single shared instance, while the insight builder that feeds it
            // is created per scope.
            services.TryAddSingleton<LocalAiProvider>();
            services.TryAddScoped<PrinterSettingsService>();
            services.TryAddScoped<StationTicketService>();
            services.TryAddScoped<AlarmSoundSettingsService>();
            services.TryAddScoped<TournamentService>();
            return services;
        }
    }
}
