/*
 * HTTP handlers for a cashier station. They send customer messages to one table's open session or
 * to every open table through the cloud, preview and send app broadcasts, and read and save
 * message templates. They also handle pattern login, set and reset patterns, and print order and
 * payment receipts. Most handlers return 403 unless the request context carries a StationSession
 * under "stationSession". Cloud results flagged as a stale generation put the
 * DataResetFenceMonitor into its blocked state. The messaging handlers share one rule for choosing
 * an idempotency key.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Core;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;

public partial class Program
{
    // Tek masaya müşteri mesajı: aktif oturumu bulur ve mesajı buluta iletir.
    static async Task
        <Microsoft.AspNetCore.Http.IResult> SendCustomerMessage
        (Microsoft.AspNetCore.Http.HttpContext ctx,
         CustomerMessageLocalRequest req,
         EdgeDbContext db,
         ICloudClient cloud,
         ActivityLogService activity,
         DataResetFenceMonitor fence,
         CancellationToken ct)
    {
        // The handler does no authentication of its own. It only checks for a StationSession under
        // "stationSession" and returns 403 when that entry is missing or of another type.
        var station = ctx.Items["stationSession"] as StationSession;
        if (station is null)
            return Results.Json(new { ok = false, error = "forbidden", message = "Müşteriye mesaj göndermek için önce PIN veya desenle giriş yapın." }, statusCode: 403);

        LocalSession? session = null;
        // A positive SessionId takes precedence over TableId, and only Active or Idle sessions
        // match. A lookup by table picks the highest Id. When neither id is positive, session
        // stays null and the 409 below is returned.
        if (req?.SessionId is long sessionId && sessionId > 0)
            session = await db.Sessions.FirstOrDefaultAsync(s => s.Id == sessionId && (s.Status == SessionState.Active || s.Status == SessionState.Idle), ct);
        else if (req?.TableId is long tableId && tableId > 0)
            session = await db.Sessions.Where(s => s.TableId == tableId && (s.Status == SessionState.Active || s.Status == SessionState.Idle))
                                       .OrderByDescending(s => s.Id).FirstOrDefaultAsync(ct);

        // The cloud request is keyed by LocalUuid rather than the local Id, so a session without
        // one cannot be messaged.
        if (session is null || string.IsNullOrWhiteSpace(session.LocalUuid))
            return Results.Json(new { ok = false, error = "no_active_session", message = "Bu masada aktif oturum yok." }, statusCode: 409);

        // A trimmed non-empty key from the body wins, then a non-blank Idempotency-Key header,
        // trimmed. Otherwise a fresh GUID in "N" format (32 hex digits) is used. For example, a
        // body key of " abc " becomes "abc". With the GUID fallback, two retries without a key are
        // treated as distinct sends.
        var idempotencyKey = (req?.IdempotencyKey?.Trim()) switch
        {
            { Length: > 0 } body => body,
            _ when ctx.Request.Headers["Idempotency-Key"].FirstOrDefault() is { } header && !string.IsNullOrWhiteSpace(header) => header.Trim(),
            _ => Guid.NewGuid().ToString("N")
        };

        CustomerMessageResult result;
        try
        {
            result = await cloud.SendCustomerMessageAsync(
                new CustomerMessageRequestDto(session.LocalUuid!, req?.Template, req?.Title, req?.Body, idempotencyKey),
                ct);
        }
        catch (StaleGenerationException stale)
        {
            // The exception is turned into a failed result whose error is "stale". The request
            // therefore ends in the 409 "stale" branch of the switch below instead of propagating.
            fence.MarkBlocked(DateTimeOffset.UtcNow, stale.Message);
            result = new CustomerMessageResult(false, null, 0, 0, null, false, "stale", stale.Message, true);
        }

        // The cloud can also report a stale generation without throwing, so the fence is marked
        // here as well.
        if (result.StaleGeneration)
            fence.MarkBlocked(DateTimeOffset.UtcNow, result.Message);

        if (result.Ok)
        {
            // FindAsync may return null, for example for a deleted table. The log text then falls
            // back to "Masa #" plus the table id.
            var tableRow = await db.Tables.FindAsync([session.TableId], ct);
            var tableName = tableRow?.Name ?? $"Masa #{session.TableId}";
            var template = string.IsNullOrWhiteSpace(req?.Template) ? "custom" : req!.Template!.Trim();
            // When the station has no name, its credential id is used, so a nameless station with
            // credential 7 is logged as "#7".
            var stationName = !string.IsNullOrWhiteSpace(station.Name) ? station.Name : $"#{station.CredentialId}";
            // The activity entry is written only on the success path; failed sends leave no log
            // entry.
            await activity.LogAsync(
                "session.customer_message",
                $"{tableName} masasına müşteri mesajı gönderildi (kasiyer={stationName}, şablon={template}, alıcı={result.RecipientsCount})",
                via: null,
                entityType: "session",
                entityId: session.Id,
                ct: ct);
            // Saving happens after the log call and only when the cloud accepted the message.
            await db.SaveChangesAsync(ct);

            // Each value is returned under two field names. A null MessageIds becomes an empty
            // array in both.
            return Results.Ok(new
            {
                ok = true,
                delivery_id = result.DispatchUuid,
                dispatch_id = result.DispatchUuid,
                recipients_count = result.RecipientsCount,
                recipients = result.RecipientsCount,
                push_reachable_count = result.PushReachableCount,
                push_reachable = result.PushReachableCount,
                message_ids = result.MessageIds ?? Array.Empty<long>(),
                messageIds = result.MessageIds ?? Array.Empty<long>(),
                replayed = result.Replayed
            });
        }

        // The cloud's message is preferred over the default text. "offline" and "unpaired" both
        // map to 503 "offline". Any other or null error code falls through to 502 "cloud_error".
        return result.Error switch
        {
            "offline" or "unpaired" => Results.Json(new { ok = false, error = "offline", message = "İnternet yok, mesaj gönderilemez." }, statusCode: 503),
            "forbidden" => Results.Json(new { ok = false, error = "forbidden", message = result.Message ?? "Bu kasa bulut hesabına yetkili değil." }, statusCode: 403),
            "rate_limited" => Results.Json(new { ok = false, error = "rate_limited", message = result.Message ?? "Bu oturum için mesaj gönderim sınırına ulaşıldı (30 saniyede 1, toplam en fazla 10 mesaj)." }, statusCode: 429),
            "session_not_synced" => Results.Json(new { ok = false, error = "session_not_synced", message = result.Message ?? "Oturum henüz buluta ulaşmadı, birkaç saniye sonra tekrar deneyin." }, statusCode: 409),
            "stale" => Results.Json(new { ok = false, error = "stale", message = result.Message ?? "Oturum bulutta zaman aşımına uğramış (16 saatten eski)." }, statusCode: 409),
            "validation" => Results.Json(new { ok = false, error = "validation", message = result.Message ?? "Mesaj doğrulaması başarısız oldu." }, statusCode: 422),
            _ => Results.Json(new { ok = false, error = "cloud_error", message = result.Message ?? "Bulut sunucusu şu an yanıt vermiyor." }, statusCode: 502),
        };
    }

    // Tüm açık masalara müşteri mesajı gönderimi.
    static async Task
        <Microsoft.AspNetCore.Http.IResult> BroadcastCustomerMessage
        (Microsoft.AspNetCore.Http.HttpContext ctx,
         CustomerMessageLocalRequest req,
         CustomerMessageBroadcastService broadcast,
         EdgeDbContext db,
         ActivityLogService activity,
         DataResetFenceMonitor fence,
         CancellationToken ct)
    {
        // Same station gate as the single-table send.
        var station = ctx.Items["stationSession"] as StationSession;
        if (station is null)
            return Results.Json(new { ok = false, error = "forbidden", message = "Müşteriye mesaj göndermek için önce PIN veya desenle giriş yapın." }, statusCode: 403);

        // Same key choice as in SendCustomerMessage: trimmed body value, then trimmed header, then
        // a new GUID.
        var idempotencyKey = (req?.IdempotencyKey?.Trim()) switch
        {
            { Length: > 0 } body => body,
            _ when ctx.Request.Headers["Idempotency-Key"].FirstOrDefault() is { } header && !string.IsNullOrWhiteSpace(header) => header.Trim(),
            _ => Guid.NewGuid().ToString("N")
        };

        CustomerMessageBroadcastResult result;
        try
        {
            // No session lookup happens here; selecting the open tables is left to the broadcast
            // service.
            result = await broadcast.BroadcastAsync(req?.Template, req?.Title, req?.Body, idempotencyKey, ct);
        }
        catch (StaleGenerationException stale)
        {
            // Unlike the single-table send, a thrown stale error returns 409 at once, with no
            // logging or save.
            fence.MarkBlocked(DateTimeOffset.UtcNow, stale.Message);
            return Results.Json(new { ok = false, error = "stale", message = stale.Message }, statusCode: 409);
        }

        // A stale flag on the result marks the fence with a fixed message. The handler still
        // continues and answers 200 with error "stale".
        if (result.StaleGeneration)
            fence.MarkBlocked(DateTimeOffset.UtcNow, "Kasa verisi sıfırlandı; mesaj gönderilemedi.");

        // Logging and saving run only when at least one table received the message.
        if (result.TablesSent > 0)
        {
            var stationName = !string.IsNullOrWhiteSpace(station.Name) ? station.Name : $"#{station.CredentialId}";
            var template = string.IsNullOrWhiteSpace(req?.Template) ? "custom" : req!.Template!.Trim();
            await activity.LogAsync(
                "session.customer_message_broadcast",
                $"Tüm açık masalara müşteri mesajı gönderildi (kasiyer={stationName}, şablon={template}, masa={result.TablesSent}, alıcı={result.RecipientsCount})",
                via: null,
                entityType: "session",
                entityId: null,
                ct: ct);
            await db.SaveChangesAsync(ct);
        }

        // The response is always 200. ok is true exactly when TablesSent is above zero, and
        // "offline" takes precedence over "stale" in error. failed_tables excludes tables without
        // the app. For example, 5 tables with 3 sent, 1 without app and 1 failed give ok true and
        // one name in failed_tables.
        return Results.Ok(new
        {
            ok = result.TablesSent > 0,
            error = result.Offline ? "offline" : result.StaleGeneration ? "stale" : null,
            tables_sent = result.TablesSent,
            tables_without_app = result.TablesWithoutApp,
            tables_failed = result.TablesFailed,
            recipients_count = result.RecipientsCount,
            push_reachable_count = result.PushReachableCount,
            failed_tables = result.Tables.Where(t => !t.Sent && !t.WithoutApp).Select(t => t.TableName).ToList()
        });
    }

    // Duyuru kitlesi önizlemesi.
    static async Task
        <Microsoft.AspNetCore.Http.IResult> PreviewAppBroadcast
        (Microsoft.AspNetCore.Http.HttpContext ctx, string? audience, AppBroadcastService broadcasts, CancellationToken ct)
    {
        // Only the presence of a station session is checked. The audience value is passed to the
        // service unvalidated.
        if (ctx.Items["stationSession"] is not StationSession)
            return Results.Json(new { ok = false, error = "forbidden", message = "Duyuru için önce PIN veya desenle giriş yapın." }, statusCode: 403);

        // The service result is relayed field by field with status 200, even when preview.Ok is
        // false.
        var preview = await broadcasts.PreviewAsync(audience, ct);
        return Results.Ok(new
        {
            ok = preview.Ok,
            error = preview.Error,
            message = preview.Message,
            count = preview.Count,
            push_enabled = preview.PushEnabled
        });
    }

    static async Task
        <Microsoft.AspNetCore.Http.IResult> SendAppBroadcast
        (Microsoft.AspNetCore.Http.HttpContext ctx,
         AppBroadcastLocalRequest req,
         AppBroadcastService broadcasts,
         DataResetFenceMonitor fence,
         CancellationToken ct)
    {
        var station = ctx.Items["stationSession"] as StationSession;
        if (station is null)
            return Results.Json(new { ok = false, error = "forbidden", message = "Duyuru için önce PIN veya desenle giriş yapın." }, statusCode: 403);

        // Unlike the customer-message handlers, the key is not trimmed and has no GUID fallback.
        // It is null when neither the body nor the header supplies one.
        var idempotencyKey = !string.IsNullOrWhiteSpace(req?.IdempotencyKey)
            ? req!.IdempotencyKey
            : ctx.Request.Headers["Idempotency-Key"].FirstOrDefault();
        // The station's name, or "#" plus its credential id, is passed to the service as the
        // sender label.
        var stationName = !string.IsNullOrWhiteSpace(station.Name) ? station.Name : $"#{station.CredentialId}";
        var result = await broadcasts.SendAsync(req?.Audience, req?.Title, req?.Message, idempotencyKey, stationName, ct);
        // When the result has no message, a fixed text is recorded on the fence.
        if (result.StaleGeneration)
            fence.MarkBlocked(DateTimeOffset.UtcNow, result.Message ?? "Kasa verisi sıfırlandı; duyuru gönderilemedi.");
        // Failures are reported through ok and error in a 200 response, not through the status
        // code.
        return Results.Ok(new
        {
            ok = result.Ok,
            error = result.Error,
            message = result.Message,
            broadcast_id = result.BroadcastId,
            recipients_count = result.RecipientCount,
            replayed = result.Replayed
        });
    }

    static async Task
        <Microsoft.AspNetCore.Http.IResult> GetMessageTemplates
        (Microsoft.AspNetCore.Http.HttpContext ctx, MessageTemplateService templates, CancellationToken ct)
    {
        if (ctx.Items["stationSession"] is not StationSession)
            return Results.Json(new { ok = false, error = "forbidden", message = "Şablonlar için önce PIN veya desenle giriş yapın." }, statusCode: 403);

        // Reading templates needs only a station session; the service's outcome is relayed as is.
        var result = await templates.GetAsync(ct);
        return Results.Ok(new { ok = result.Ok, error = result.Error, message = result.Message, templates = result.Templates });
    }

    static async Task
        <Microsoft.AspNetCore.Http.IResult> SaveMessageTemplates
        (Microsoft.AspNetCore.Http.HttpContext ctx, MessageTemplatesLocalRequest req, MessageTemplateService templates, DataResetFenceMonitor fence, CancellationToken ct)
    {
        var station = ctx.Items["stationSession"] as StationSession;
        if (station is null)
            return Results.Json(new { ok = false, error = "forbidden", message = "Şablonlar için önce PIN veya desenle giriş yapın." }, statusCode: 403);

        var stationName = !string.IsNullOrWhiteSpace(station.Name) ? station.Name : $"#{station.CredentialId}";
        // A missing template list is sent to the service as an empty collection rather than null.
        var result = await templates.SaveAsync(req?.Templates ?? [], stationName, ct);
        // A stale result blocks the fence but the save outcome is still returned with status 200.
        if (result.StaleGeneration)
            fence.MarkBlocked(DateTimeOffset.UtcNow, result.Message ?? "Kasa verisi sıfırlandı; şablonlar kaydedilemedi.");
        return Results.Ok(new { ok = result.Ok, error = result.Error, message = result.Message, templates = result.Templates });
    }

    // Desenle giriş: deseni doğrular ve oturum token'ı verir.
    static async Task
        <Microsoft.AspNetCore.Http.IResult> PatternLogin
        (PatternLoginRequest req, OverrideService ov, LocalAuthService auth, EdgeDbContext db, ILoggerFactory loggers, CancellationToken ct)
    {
        // No station gate here, since this endpoint is what issues a station token. An
        // InvalidOperationException from verification is reported as ok false with its message,
        // still with status 200.
        OverrideResult result;
        try
        {
            result = await ov.VerifyPatternAsync(req.Pattern, ct);
        }
        catch (InvalidOperationException e)
        {
            return Results.Ok(new { ok = false, role = (string?)null, roleName = (string?)null, token = (string?)null, error = e.Message });
        }

        if (!result.Ok)
            return Results.Ok(new { ok = false, role = (string?)null, roleName = (string?)null, token = (string?)null, error = result.Error });

        // The credential row is loaded only when verification names a user. Otherwise name, role
        // slug and permissions JSON are passed to Issue as null.
        var user = result.UserId is null ? null : await db.OverrideCredentials.FindAsync([result.UserId], ct);
        // The issued session decides the role slug, permissions, admin flag and report scope
        // returned below.
        var session = auth.Issue(
            result.UserId, user?.Name, result.Role, user?.RoleSlug,
            ParsePermissions(user?.PermissionsJson),
            ResolveReportScope(user, loggers));
        // roleSlug, permissions, isAdmin and reportCategoryIds come from the issued session, not
        // from the credential row.
        return Results.Ok(new
        {
            ok = true,
            adminName = user?.Name,
            role = result.Role,
            roleName = user?.RoleName,
            roleSlug = session.RoleSlug,
            permissions = session.Permissions,
            permissionsMirrored = session.PermissionsMirrored,
            isAdmin = session.IsAdmin,
            reportCategoryIds = session.ReportScope.CategoryIds,
            token = session.Token,
            error = (string?)null
        });
    }

    // Desen ayarla/değiştir — PIN ile doğrulanır.
    static async Task
        <Microsoft.AspNetCore.Http.IResult> SetPattern
        (PatternSetRequest req, OverrideService ov, CancellationToken ct)
    {
        OverrideResult r;
        try
        {
            // PIN checking happens inside SetPatternAsync; this handler only maps its outcome or
            // exception to a 200 response.
            r = await ov.SetPatternAsync(req.Pin, req.Pattern, ct);
        }
        catch (InvalidOperationException e)
        {
            return Results.Ok(new { ok = false, error = e.Message });
        }
        return Results.Ok(new { ok = r.Ok, error = r.Error });
    }

    // Desen sıfırla — yönetici PIN'i ile doğrulanır.
    static async Task
        <Microsoft.AspNetCore.Http.IResult> ResetPattern
        (PatternResetRequest req, OverrideService ov, CancellationToken ct)
    {
        OverrideResult r;
        try
        {
            // The admin PIN and the target credential id are both checked by the service. An
            // InvalidOperationException becomes ok false with its message.
            r = await ov.ResetPatternAsync(req.AdminPin, req.CredentialId, ct);
        }
        catch (InvalidOperationException e)
        {
            return Results.Ok(new { ok = false, error = e.Message });
        }
        return Results.Ok(new { ok = r.Ok, error = r.Error });
    }

    // Sipariş fişi basımı.
    static async Task
        <Microsoft.AspNetCore.Http.IResult> PrintOrderReceipt
        (long id, OrderService orders, EdgeDbContext db, PrinterSettingsService printers, CancellationToken ct)
    {
        // A missing order gives 404 before any printer is resolved.
        var order = await orders.GetAsync(id, ct);
        if (order is null)
            return Results.NotFound();

        var tableRow = await db.Tables.FindAsync([order.TableId], ct);
        var tableName = tableRow?.Name;
        // The resolved printer's column count is passed to the receipt builder along with the
        // configured footer and header.
        var printer = await printers.ResolveAsync(ct);
        var content = ReceiptBuilder.BuildOrderReceipt(
            order, tableName, await SettingsService.ReceiptFooterMessageAsync(db, ct), printer.Columns,
            await SettingsService.ReceiptHeaderAsync(db, ct));
        // The print outcome goes through printers.Logged before PrintResult builds the response
        // together with the printed content.
        return PrintResult(printers.Logged(await printer.Printer.PrintAsync(content, ct)), content);
    }

    // Ödeme fişi basımı.
    static async Task
        <Microsoft.AspNetCore.Http.IResult> PrintPaymentReceipt
        (long id, EdgeDbContext db, PrinterSettingsService printers, SessionService sessions, CancellationToken ct)
    {
        // The order is loaded from the context with its items instead of through OrderService.
        var order = await db.Orders
            .Include(o => o.Items)
            .FirstOrDefaultAsync(o => o.Id == id, ct);
        if (order is null)
            return Results.NotFound();

        // Line totals are recomputed as Quantity × UnitPrice, so 3 × 12.50 gives 37.50.
        var orderView = new OrderView(
            order.Id, order.LocalUuid, order.TableId, order.SessionId, order.Total, order.Status,
            order.Items.Select(i => new OrderItemView(i.Id, i.ProductId, i.Name, i.Quantity, i.UnitPrice, i.Quantity * i.UnitPrice)).ToList());
        var tableRow = await db.Tables.FindAsync([order.TableId], ct);
        var tableName = tableRow?.Name;
        // Only this order's payments are listed, in Id order.
        var paymentLines = (await db.Payments.Where(p => p.OrderId == order.Id).OrderBy(p => p.Id).ToListAsync(ct))
            .Select(p => (p.Id, p.Method, p.Amount))
            .ToList();
        var receiptPaymentsTotal = paymentLines.Sum(p => p.Amount);
        // The remaining balance is clamped at zero: a total of 100 with 120 paid gives 0, not -20.
        var remainingBalance = Math.Max(0m, order.Total - receiptPaymentsTotal);

        decimal? balanceDue = null;
        var orderSession = order.SessionId is { } sessionId ? await db.Sessions.FindAsync([sessionId], ct) : null;
        // isPaketOrder is true when the order has no session, the session row is not found, or the
        // session has no table. In those cases no session balance is computed.
        var isPaketOrder = order.SessionId is null || orderSession?.TableId is null;

        if (!isPaketOrder)
        {
            var s = orderSession!;
            // All orders of the session are loaded whatever their status. SumBillableOrders
            // decides which of them count toward the bill.
            var sessionOrders = await db.Orders
                .Include(o => o.Items)
                .Where(o => o.SessionId == s.Id)
                .ToListAsync(ct);
            var sessionOrderIds = sessionOrders.Select(o => (long?)o.Id).ToList();
            var sessionPayments = await db.Payments.Where(p => sessionOrderIds.Contains(p.OrderId)).ToListAsync(ct);
            var billable = ReceiptTotals.SumBillableOrders(sessionOrders.Select(o => new OrderView(
                o.Id, o.LocalUuid, o.TableId, o.SessionId, o.Total, o.Status,
                o.Items.Select(i => new OrderItemView(i.Id, i.ProductId, i.Name, i.Quantity, i.UnitPrice, i.Quantity * i.UnitPrice)).ToList())), false);
            // Payments are grouped per session order before summing, so payments that belong to no
            // session order are left out.
            var sessionPaid = ReceiptTotals.SumSessionPaid(sessionOrders.Select(o => sessionPayments.Where(p => p.OrderId == o.Id).Select(p => p.Amount)));
            var sessionRemaining = ReceiptTotals.RemainingUntilSessionPaid(billable, sessionPaid);
            // Remainders up to 0.005 are treated as paid. For example, 0.004 leaves balanceDue
            // null, while 12.30 is printed as the balance due.
            if (sessionRemaining > 0.005m)
            {
                balanceDue = sessionRemaining;
            }
        }

        var printer = await printers.ResolveAsync(ct);
        var footer = await SettingsService.ReceiptFooterMessageAsync(db, ct);
        var header = await SettingsService.ReceiptHeaderAsync(db, ct);
        var content = ReceiptBuilder.BuildPaymentReceipt(
            orderView, tableName, paymentLines, receiptPaymentsTotal, remainingBalance,
            balanceDue, footer, printer.Columns, header);
        return PrintResult(printers.Logged(await printer.Printer.PrintAsync(content, ct)), content);
    }
}
