/*
 * HTTP endpoint handlers for table sessions and table records, kept in a partial of Program. Most
 * handlers pass the route id and request fields to a service and add permission or approval values
 * taken from the HttpContext through ApprovalGrant, PermissionGrant and HasPermission. They wrap
 * the service result in 200 OK. The remote-session handlers call the cloud through ICloudClient
 * and refresh the local RemoteSessionStore mirror through ConfigSyncService. They turn cloud
 * failures into HTTP status codes, codes and Turkish messages for the till. The table handlers
 * hand work to TableEditorService, CatalogManageService and CatalogConflictService.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;

using RalteTor.Edge.Core;

public partial class Program
{
    private static async Task<IResult> SetTimeLimitAsync(HttpContext ctx, long id, TimeLimitRequest req, SessionService sessions, CancellationToken ct)
    {
        // Salt "uzat" istegi (toplam dakika/tutar yok): dogrudan sure eklenir.
        if (req.Action == "extend" && req.TotalMinutes is null && req.TotalAmount is null)
        {
            // A missing Minutes becomes 0 here, so a bare "extend" request with no minutes reaches
            // AddTimeAsync with 0 instead of being refused. Example: Action "extend", Minutes 30
            // and both totals null calls AddTimeAsync(id, 30).
            return Results.Ok(await sessions.AddTimeAsync(id, req.Minutes.GetValueOrDefault(), ct));
        }

        // TotalMinutes always wins. Minutes only counts as a total for "set". Example: Action
        // "set", Minutes 90, TotalMinutes null gives 90. Action "extend" with TotalAmount 50 gives
        // null minutes and an amount of 50, so it takes this path instead of AddTimeAsync.
        var totalMinutes = req.TotalMinutes ?? (req.Action == "set" ? req.Minutes : null);
        // The change is unlimited if either the Unlimited flag is set or the action is
        // "unlimited". The prepaid, reason, PIN and idempotency fields pass through unchanged.
        var change = new TimeLimitChange(totalMinutes, req.TotalAmount, req.Unlimited || req.Action == "unlimited", req.PrepaidDelta, req.PrepaidMethod, req.Reason, req.ManagerPin, req.IdempotencyKey);
        return Results.Ok(await sessions.SetTimeLimitAsync(id, change, ct, ApprovalGrant(ctx, ApprovalAction.TimeLimitChange)));
    }

    private static async Task<IResult> MoveSessionAsync(HttpContext ctx, long id, MoveSessionRequest req, SessionService sessions, TableSectionGuard sections, CancellationToken ct)
    {
        // The section check looks at the destination table, and a refusal returns before any move
        // is attempted.
        if (!await sections.CoversTableAsync(StationSectionScope(ctx), req.TableId, ct))
        {
            return SectionForbidden();
        }

        return Results.Ok(await sessions.MoveAsync(id, req.TableId, ct, req.ManagerPin, ApprovalGrant(ctx, ApprovalAction.ManagerOverride)));
    }

    private static async Task<IResult> SwapSessionAsync(HttpContext ctx, long id, SwapSessionRequest req, SessionService sessions, TableSectionGuard sections, CancellationToken ct)
    {
        // Only the target session is checked against the station's section scope here.
        if (!await sections.CoversSessionAsync(StationSectionScope(ctx), req.TargetId, ct))
        {
            return SectionForbidden();
        }

        // Both expected table ids go through to SwapAsync, so the service gets the tables the
        // client believed each session was on.
        return Results.Ok(await sessions.SwapAsync(id, req.TargetId, req.ExpectedSourceTableId, req.ExpectedTargetTableId, ct));
    }

    private static async Task<IResult> ChangeTariffAsync(long id, ChangeTariffRequest req, SessionService sessions, CancellationToken ct)
    {
        return Results.Ok(await sessions.ChangeTariffAsync(id, req.TariffId, ct, req.ApplyFromArrival));
    }

    private static async Task<IResult> AttachCustomerAsync(long id, AttachCustomerRequest req, SessionService sessions, CancellationToken ct)
    {
        return Results.Ok(await sessions.AttachCustomerAsync(id, req.CustomerId, ct));
    }

    private static async Task<IResult> VerifyCustomerQrAsync(long id, CustomerQrVerifyRequest req, LoyaltyVerificationService verification, CancellationToken ct)
    {
        var outcome = await verification.VerifyQrAsync(id, req.Qr, ct);
        return LoyaltyVerificationService.ToResult(outcome);
    }

    private static async Task<IResult> VerifyCustomerApprovalAsync(long id, CustomerApprovalVerifyRequest req, LoyaltyVerificationService verification, CancellationToken ct)
    {
        var outcome = await verification.VerifyApprovalAsync(id, req.CustomerId, req.Approval, req.Reason, ct);
        return LoyaltyVerificationService.ToResult(outcome);
    }

    private static async Task<IResult> CancelSessionAsync(HttpContext ctx, long id, CancelSessionRequest req, SessionService sessions, CancellationToken ct)
    {
        return Results.Ok(await sessions.CancelAsync(id, req.Reason, req.ManagerPin, ct, PermissionGrant(ctx, "session.cancel")));
    }

    private static async Task<IResult> RefundSessionAsync(HttpContext ctx, long id, RefundSessionRequest req, SessionService sessions, CancellationToken ct)
    {
        return Results.Ok(await sessions.RefundAsync(id, req.Reason, req.ManagerPin, ct, PermissionGrant(ctx, "session.refund"), false));
    }

    private static async Task<IResult> ReopenSessionAsync(HttpContext ctx, long id, ReopenSessionRequest req, SessionService sessions, CancellationToken ct)
    {
        return Results.Ok(await sessions.ReopenAsync(id, req.Reason, req.ManagerPin, ct, PermissionGrant(ctx, "session.reopen"), ApprovalGrant(ctx, ApprovalAction.Reopen)));
    }

    private static async Task<IResult> SetStartTimeAsync(HttpContext ctx, long id, SetStartTimeRequest req, SessionService sessions, CancellationToken ct)
    {
        return Results.Ok(await sessions.SetStartTimeAsync(id, req.StartedAt, ct, req.ManagerPin, HasPermission(ctx, "session.edit_start_unlimited")));
    }

    private static async Task<IResult> PauseSessionAsync(long id, SessionService sessions, CancellationToken ct)
    {
        return Results.Ok(await sessions.PauseAsync(id, ct));
    }

    private static async Task<IResult> ResumeSessionAsync(long id, bool? includePaused, SessionService sessions, CancellationToken ct)
    {
        // A missing includePaused query value means false.
        return Results.Ok(await sessions.ResumeAsync(id, ct, includePaused.GetValueOrDefault()));
    }

    private static async Task<IResult> CloseSessionAsync(HttpContext ctx, long id, CloseSessionRequest req, SessionService sessions, CancellationToken ct)
    {
        // The discount passes through ResolveDiscount with the context before it reaches the
        // service. The "session.free" permission goes in as a boolean, and the ManagerOverride
        // approval grant is passed last.
        var view = await sessions.CloseAsync(
            id,
            req.PaymentMethod,
            req.CustomerId,
            ResolveDiscount(ctx, req.Discount),
            req.CouponCode,
            req.PointsToRedeem,
            req.UseBonus,
            req.FinalPayment,
            req.FreeClose,
            req.FreeReason,
            req.FreeManagerPin,
            ct,
            req.QuotedAt,
            req.DiscountBreakdown,
            HasPermission(ctx, "session.free"),
            req.CashAmount,
            req.CardAmount,
            req.ApplyVisitDiscount,
            req.ApplyCampaign,
            req.ManagerPin,
            ApprovalGrant(ctx, ApprovalAction.ManagerOverride));
        return Results.Ok(view);
    }

    private static async Task<IResult> GetRemoteSessionAsync(long cloudId, ConfigSyncService config, RemoteSessionStore remoteSessions, CancellationToken ct)
    {
        // The mirror is refreshed first, so both the Online flag and the lookup below reflect that
        // fetch. When offline, 503 is returned before any lookup.
        await config.RefreshRemoteSessionsAsync(ct);
        if (!remoteSessions.Online)
        {
            return Results.Json(new { ok = false, error = "Bulut erişilemiyor (çevrimdışı). Web hesabı internet gelince kapatılabilir." }, statusCode: 503);
        }

        // A cloud id that the refreshed mirror does not hold returns 404.
        var remote = remoteSessions.ByCloudId(cloudId);
        return remote is not null
            ? Results.Ok(new { ok = true, cloudSessionId = remote.CloudSessionId, currentAmount = remote.CurrentAmount, quotedAt = remote.QuotedAt, isPaused = remote.IsPaused, customerId = remote.CustomerId, customerName = remote.CustomerName })
            : Results.Json(new { ok = false, error = "Bu web hesabı artık açık değil — masa yenilendi." }, statusCode: 404);
    }

    private static async Task<IResult> CloseRemoteSessionAsync(HttpContext ctx, long cloudId, RemoteCloseRequest req, ICloudClient cloud, ConfigSyncService config, RemoteSessionStore remoteSessions, ILoggerFactory logs, OverrideService ov, EdgeDbContext db, CancellationToken ct)
    {
        // Closing needs a station session that carries a credential id. Without the item or with a
        // null CredentialId the call stops with 403 before any validation.
        if ((ctx.Items["stationSession"] as StationSession)?.CredentialId is not { } credentialId)
        {
            return Results.Json(new { ok = false, error = "Web hesabını kapatmak için kasaya personel PIN'iyle giriş yapın." }, statusCode: 403);
        }

        // The close request id goes into the cloud command and is echoed in the success reply. The
        // cloud reports a repeat of the same id as Replayed.
        if (!RemoteCloseContract.IsValidRequestId(req.CloseRequestId))
        {
            return Results.Json(new { ok = false, error = "closeRequestId zorunlu (8–64 karakter: harf, rakam, - ya da _).", code = "REQUEST_ID_REQUIRED" }, statusCode: 400);
        }

        // An empty approval code is treated as absent, so "" and null behave the same in the
        // pairing check.
        var approvalCode = string.IsNullOrEmpty(req.ApprovalCode) ? null : req.ApprovalCode;
        // Approver and approval code must be given together or not at all, and a given code must
        // pass IsValidApprovalCode. Example: ApproverId 7 with no code returns 400
        // APPROVAL_MALFORMED.
        if ((req.ApproverId is null) != (approvalCode is null)
            || (approvalCode is not null && !RemoteCloseContract.IsValidApprovalCode(approvalCode)))
        {
            return Results.Json(new { ok = false, error = "Onay için onaylayan kişi ve 6–8 haneli onay kodu birlikte girilmeli.", code = "APPROVAL_MALFORMED" }, statusCode: 400);
        }

        // The table id comes from the mirror, not the request. An id the mirror does not know
        // returns 409 so the client refreshes its tables.
        if (remoteSessions.TableOf(cloudId) is not { } tableId)
        {
            return Results.Json(new { ok = false, error = "Bu web hesabı kasada bilinmiyor — masaları yenileyip tekrar deneyin.", code = "REMOTE_SESSION_UNKNOWN" }, statusCode: 409);
        }

        // A non-null owner till means the account belongs to another till, and closing is refused
        // with 409 OTHER_TILL.
        var ownerTill = remoteSessions.ByCloudId(cloudId)?.OwnerTillName;
        if (ownerTill is not null)
        {
            return Results.Json(new { ok = false, error = RemoteSessionDto.OtherTillMessage(ownerTill), code = "OTHER_TILL" }, statusCode: 409);
        }

        // Yetkili personel onay kodu vermeden kapatiyorsa ve onay sorulari kapaliysa onaylayan kendisidir.
        var permission = RemoteCloseContract.ApprovalPermission(req.CloseKind, req.DiscountAmount, req.DiscountPercent);
        // All four conditions must hold: no code given, the close kind or discount needs a
        // permission, the station holds it, and the approval policy has prompts disabled. The
        // policy is fetched only when the earlier conditions are already true.
        var approvalNotAsked = approvalCode is null
            && permission is not null
            && HasPermission(ctx, permission)
            && !(await config.GetApprovalPolicyAsync(ct)).ApprovalPromptsEnabled;
        // Otherwise the request's ApproverId is sent, which is null when no approval was supplied.
        var approverId = approvalNotAsked ? credentialId : req.ApproverId;

        var command = new RemoteCloseCommand(req.CloseRequestId, tableId, req.CloseKind, credentialId, req.ExpectedGross, req.QuotedAt, req.PaymentMethod, req.CashAmount, req.CardAmount, req.DiscountAmount, req.DiscountPercent, req.DiscountReason, req.FreeReason, approverId, approvalCode, req.UseBonus);
        var result = await cloud.CloseSessionAsync(cloudId, command, ct);

        // The note is written only for a first successful cloud write, not for a replay, so
        // retrying the same close request id logs once. It runs before the AlreadyClosed
        // conversion below, so a non-replayed AlreadyClosed result is still logged.
        // SaveChangesAsync follows on the same context.
        if (approvalNotAsked && result.Ok && !result.Replayed)
        {
            await ov.LogApprovalNotAskedAsync($"Web hesabını kasadan {(req.CloseKind == "free" ? "ikramla" : "iskontoyla")} kapatma (bulut #{cloudId})", ct);
            await db.SaveChangesAsync(ct);
        }

        if (result is { Ok: true, AlreadyClosed: true })
        {
            // The cloud accepted the call but the account was already closed elsewhere. It becomes
            // a 409 refusal so the till does not collect the money a second time.
            result = result with { Ok = false, StatusCode = 409, Code = "ALREADY_CLOSED", Message = "Hesap başka yerden kapatılmış — kasada tahsil etmeyin." };
        }

        if (result.Ok)
        {
            // After a successful close the mirror is refreshed so the closed account no longer
            // shows as open. A replay gets its own message, and otherwise the cloud message or a
            // default is used.
            await config.RefreshRemoteSessionsAsync(ct);
            var message = result.Replayed
                ? "Web hesabı kapatılmıştı (aynı işlem bulutta zaten yazılmış)."
                : result.Message ?? "Web hesabı kapatıldı.";
            return Results.Ok(new
            {
                ok = true,
                replayed = result.Replayed,
                closeRequestId = req.CloseRequestId,
                sessionId = result.SessionId,
                message,
                closeKind = result.CloseKind,
                gross = result.Gross,
                discount = result.Discount,
                net = result.Net,
                collectedNow = result.CollectedNow
            });
        }

        // On failure the mirror is refreshed only when ShouldRefreshMirror says the result means
        // it may be stale.
        if (RemoteCloseContract.ShouldRefreshMirror(result))
        {
            await config.RefreshRemoteSessionsAsync(ct);
        }

        // Refusal turns the cloud result into the HTTP status, code and message. CLOUD_UNREACHABLE
        // is logged as a warning with the close request id, because the cloud's outcome is unknown
        // and the same id can be retried.
        var (status, code, error) = RemoteCloseContract.Refusal(result);
        if (code == "CLOUD_UNREACHABLE")
        {
            logs.CreateLogger("RemoteClose").LogWarning("Web hesabi kapanisi belirsiz: cloud #{CloudId}, closeRequestId {RequestId}, bulut durumu {Status}.", cloudId, req.CloseRequestId, result.StatusCode);
        }

        // The current amount, retry delay and remaining attempts are passed on so the client can
        // show the new total or throttling state. cloudStatus keeps the raw cloud status next to
        // the mapped one.
        return Results.Json(new
        {
            ok = false,
            error,
            code,
            currentAmount = result.CurrentAmount,
            retryAfterSeconds = result.RetryAfterSeconds,
            remainingAttempts = result.RemainingAttempts,
            cloudStatus = result.StatusCode
        }, statusCode: status);
    }

    private static async Task<IResult> ListRemoteCloseApproversAsync(string kind, EdgeDbContext db, CancellationToken ct)
    {
        // A kind that maps to no permission returns 400.
        var permission = RemoteCloseContract.PermissionFor(kind);
        if (permission is null)
        {
            return Results.Json(new { ok = false, error = "kind 'free' ya da 'discount' olmalı." }, statusCode: 400);
        }

        // All credentials are loaded and then filtered in memory with MayApprove. They are sorted
        // by name using the current culture's comparison.
        var credentials = await db.OverrideCredentials.ToListAsync(ct);
        var approvers = credentials
            .Where(row => RemoteCloseContract.MayApprove(row, permission))
            .OrderBy(row => row.Name, StringComparer.CurrentCulture)
            .Select(row => new { id = row.Id, name = row.Name })
            .ToList();
        return Results.Ok(new { approvers });
    }

    private static async Task<IResult> AdoptRemoteSessionAsync(long cloudId, SessionAdoptionService adoption, CancellationToken ct)
    {
        var outcome = await adoption.AdoptAsync(cloudId, ct);
        if (outcome.Ok)
        {
            return Results.Ok(new { ok = true, sessionId = outcome.SessionId, message = "Masa devralındı — hesap artık kasada." });
        }

        // Known adoption error codes get fixed messages. "other_till" and any unknown code use the
        // service's own message when it has one, and the reply uses the outcome's status code as
        // the HTTP status.
        var error = outcome.Error switch
        {
            "offline" => "Bulut erişilemiyor (çevrimdışı). Devralma internet gerektirir.",
            "already_adopted" => "Bu hesap başka bir kasaya devredilmiş.",
            "not_active" => "Hesap artık açık değil — yenileyin.",
            "paused" => "Duraklatılmış hesap devralınamaz — önce panelden devam ettirin.",
            "multi_period" => "Bu hesabın tarifesi panelde değişmiş — kasaya devralınamaz, panelden kapatın.",
            "table_busy" => "Bu masada kasada zaten açık bir hesap var — önce çakışmayı çözün.",
            "other_till" => outcome.Message ?? "Bu hesap başka bir kasada açık — o kasadan yönetin.",
            _ => outcome.Message ?? "Hesap devralınamadı.",
        };
        return Results.Json(new { ok = false, error, status = outcome.StatusCode }, statusCode: outcome.StatusCode);
    }

    private static async Task<IResult> CancelRemoteSessionAsync(HttpContext ctx, long cloudId, RemoteCancelRequest req, ICloudClient cloud, ConfigSyncService config, RemoteSessionStore remoteSessions, CancellationToken ct)
    {
        // Unlike the close path, a missing credential or an invalid request id does not refuse the
        // call. They are sent to the cloud as null.
        var credentialId = (ctx.Items["stationSession"] as StationSession)?.CredentialId;
        var requestId = RemoteCloseContract.IsValidRequestId(req.RequestId) ? req.RequestId : null;
        var result = await cloud.CancelSessionAsync(cloudId, req.Reason, credentialId, requestId, ct);
        if (result.Ok)
        {
            // The entry is dropped from the mirror before the refresh, so it is gone locally even
            // if the refreshed data still lists it.
            remoteSessions.Forget(cloudId);
            await config.RefreshRemoteSessionsAsync(ct);
            var message = result.AlreadyClosed
                ? "Paneldeki hesap zaten kapanmış — çakışma çözüldü."
                : "Paneldeki hesap iptal edildi — kasadaki hesap geçerli.";
            return Results.Ok(new { ok = true, alreadyClosed = result.AlreadyClosed, sessionId = result.SessionId, message });
        }

        // The arms are checked in order. 0 means no response and gives 503. 401 or 403 gives 502,
        // as the device's cloud authorization failed, not the user's. Any 5xx gives 502. Another
        // 4xx with a message keeps the cloud status and message, so 409 with a message gives 409.
        // Anything else gives 502 with the error text.
        var (status, error) = result.StatusCode switch
        {
            0 => (503, "Bulut erişilemiyor (çevrimdışı). İnternet gelince tekrar deneyin."),
            401 or 403 => (502, "Bulut yetkisi reddedildi (cihaz eşleştirmesi)."),
            >= 500 => (502, "Bulut sunucu hatası — tekrar deneyin."),
            >= 400 when !string.IsNullOrEmpty(result.Message) => (result.StatusCode, result.Message),
            _ => (502, "Paneldeki hesap iptal edilemedi (" + result.Error + ")."),
        };
        return Results.Json(new { ok = false, error, code = result.Code, cloudStatus = result.StatusCode }, statusCode: status);
    }

    private static async Task<IResult> ListTablesAsync(CatalogManageService catalog, CancellationToken ct)
    {
        return Results.Ok(await catalog.ListTablesAsync(ct));
    }

    private static async Task<IResult> CreateTableAsync(TableDraft draft, TableEditorService editor, CancellationToken ct)
    {
        var table = await editor.CreateAsync(draft, ct);
        // The new table's local id and public id are both returned to the client.
        return Results.Ok(new { id = table.Id, publicId = table.PublicId });
    }

    private static async Task<IResult> UpdateTableAsync(long id, TableDraft draft, TableEditorService editor, CancellationToken ct)
    {
        await editor.UpdateAsync(id, draft, ct);
        return Results.Ok(new { id });
    }

    private static async Task<IResult> RemoveTableAsync(long id, TableEditorService editor, CancellationToken ct)
    {
        await editor.RemoveAsync(id, ct);
        return Results.Ok(new { id });
    }

    private static async Task<IResult> RestoreTableAsync(long id, TableEditorService editor, CancellationToken ct)
    {
        await editor.RestoreAsync(id, ct);
        return Results.Ok(new { id });
    }

    private static async Task<IResult> RetryTableSyncAsync(long id, EdgeDbContext db, CatalogConflictService conflicts, CancellationToken ct)
    {
        // The table's public id is looked up by local id. A missing table throws
        // KeyNotFoundException, and the sync retry is not attempted.
        var publicId = await db.Tables
            .Where(t => t.Id == id)
            .Select(t => t.PublicId)
            .FirstOrDefaultAsync(ct) ?? throw new KeyNotFoundException("Masa bulunamadı.");
        // The failed sync is retried under the "table" entity kind, keyed by public id, not by
        // local id.
        await conflicts.RetryFailedAsync("table", publicId, ct);
        return Results.Ok(new { id });
    }
}
