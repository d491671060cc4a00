using System;
using System.Collections.Generic;
using System.Linq;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Pure contract rules for cloud-managed (web-account) session closes: the cashier's closeKind
/// normalization, who may approve each flow, mirror refresh decisions, and how every cloud
/// outcome — including the old "stranded" timeout — collapses into one HTTP status + stable code
/// so the local UI never shows a blank error (or tells staff a table is closed when the bill is
/// still open in the cloud). Extracted so it's table-tested.
/// </summary>
public static class RemoteCloseContract
{
    /// <summary>
    /// These roles approve any permission, compared case-insensitively.
    /// </summary>
    private static readonly IReadOnlySet<string> PrivilegedSlugs =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "admin", "owner" };

    /// <summary>Code returned when the cloud call's outcome is unknown (timeout/network dead).</summary>
    public const string CloudUnreachable = "CLOUD_UNREACHABLE";
    public const string AlreadyClosed = "ALREADY_CLOSED";
    public const string AlreadyClosedMessage = "Hesap başka yerden kapatılmış — kasada tahsil etmeyin.";
    public const string CloudUnreachableMessage =
        "Bulut cevabı alınamadı — hesap kapanmış olabilir. Kasada tahsil etmeden önce " +
        "\"Tekrar dene\" ile aynı işlemi yeniden gönderin; aynı işlem iki kez kapanmaz.";

    /// <summary>Stable per-attempt close id: kept across the cashier's retries, new per distinct attempt (spec).</summary>
    public static bool IsValidRequestId(string? requestId) =>
        requestId is { Length: >= 8 and <= 64 }
        && requestId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>Approval code from the request body: 6–8 decimal digits, never parsed into a number (spec).</summary>
    public static bool IsValidApprovalCode(string? code) =>
        code is { Length: >= 6 and <= 8 } && code.All(char.IsAsciiDigit);

    /// <summary>The permission a closeKind concretely exercises (browser <c>approvalPermission</c>): free → session.free,
    /// discount amount/percent → session.discount, zero/absent discounts none.</summary>
    public static string? ApprovalPermission(string? closeKind, decimal? discountAmount, decimal? discountPercent) =>
        closeKind == "free" ? PermissionFor("free")
            : discountAmount is > 0m || discountPercent is > 0m ? PermissionFor("discount")
            : null;

    /// <summary>The permission a close kind needs; unknown kinds return null.</summary>
    public static string? PermissionFor(string? kind) => kind switch
    {
        "free" => "session.free",
        "discount" => "session.discount",
        _ => null,
    };

    /// <summary>
    /// Whether a credential may approve the given permission: Owner/Admin always, anyone else
    /// only when their own permissions allow it.
    /// </summary>
    public static bool MayApprove(SnapshotOverrideCredential row, string permission)
    {
        // A blank RoleSlug falls back to Role; both are checked against the privileged set.
        var slug = string.IsNullOrWhiteSpace(row.RoleSlug) ? row.Role : row.RoleSlug!;
        if (PrivilegedSlugs.Contains(slug) || PrivilegedSlugs.Contains(row.Role)) return true;
        // The credential is wrapped as an actor, so non-privileged rows use the same permission
        // check as a signed-in override.
        var asActor = new OverrideResult(true, row.Id, row.Role, row.CanDiscount,
            null, row.RoleSlug, OverrideService.ParsePermissions(row.PermissionsJson),
            false, false);
        return asActor.CanElevate(permission);
    }

    /// <summary>
    /// Refresh the local mirror right after a remote close? Yes for every "that account is not
    /// open here anymore" outcome (ALREADY_CLOSED, NOT_FOUND, AMOUNT_CHANGED, EDGE_MANAGED,
    /// TABLE_MISMATCH); the timeout/network-dead cases keep the mirror so the stale line
    /// HOLDS for the casher (never a fake "closed elsewhere").
    /// </summary>
    public static bool ShouldRefreshMirror(RemoteCloseResult result) =>
        result.Code is AlreadyClosed or "NOT_FOUND" or "AMOUNT_CHANGED" or "EDGE_MANAGED" or "TABLE_MISMATCH";

    /// <summary>
    /// One frame for every non-OK remote close: edge gate codes (unpaired/unsupported) pass
    /// through with their own status; timeout/network dead collapses to 504 and a 5xx to 502
    /// CLOUD_UNREACHABLE with the retry guidance; a 401/403 on the device key is 502 CLOUD_AUTH
    /// (cloud config, not a close failure); other cloud outcomes keep their 4xx status.
    /// </summary>
    public static (int Status, string Code, string Message) Refusal(RemoteCloseResult result)
    {
        // The edge gate errors are checked before the HTTP status, because they come from this
        // side and carry no cloud status.
        if (result.Error == "unpaired")
            return (503, "CLOUD_UNPAIRED", "Kasa buluta eşleşmemiş — web hesabı kasadan kapatılamaz.");
        if (result.Error == "unsupported")
            return (503, "UNSUPPORTED",
                result.Message ?? "Bu kasa web hesabı kapatmayı desteklemiyor.");
        // Status 0 means no answer arrived: the close may have happened, so staff are told to
        // retry with the same request id, never to collect.
        if (result.StatusCode == 0)
            return (504, CloudUnreachable, CloudUnreachableMessage);
        if (result.StatusCode >= 500)
            return (502, CloudUnreachable, CloudUnreachableMessage);
        // Auth failures on the device key are reported as 502, so they do not read as a refused
        // close.
        if (result.StatusCode is 401 or 403)
            return (502, "CLOUD_AUTH", "Bulut yetkisi reddedildi (cihaz eşleştirmesi).");
        // A missing code is synthesized from the status, for example 422 becomes HTTP_422, so the
        // UI always has a code.
        var code = result.Code ?? $"HTTP_{result.StatusCode}";
        // The cloud's own message wins, then the fallback for a known code, then a generic text
        // with the raw error.
        var message = !string.IsNullOrWhiteSpace(result.Message)
            ? result.Message!
            : FallbackMessages.TryGetValue(code, out var known)
                ? known
                : "Web hesabı kapatılamadı (" + result.Error + ").";
        // 409 for a cloud NOT_FOUND or STALE_GENERATION; other 4xx keep their status, the rest is 502.
        int status = code is "NOT_FOUND" or "STALE_GENERATION"
            ? 409
            : result.StatusCode is >= 400 and < 500 ? result.StatusCode : 502;
        // A non-4xx status that is under 500 and nonzero, such as 302, lands here as 502.
        return (status, code, message);
    }

    /// <summary>Fallback copy for known codes when the cloud body carries no Turkish message (cashier-facing, spec).</summary>
    private static readonly IReadOnlyDictionary<string, string> FallbackMessages = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [AlreadyClosed] = AlreadyClosedMessage,
        ["NOT_FOUND"] = "Bu web hesabı bulutta bulunamadı — kapanmış ya da silinmiş " +
            "olabilir. Kasada tahsil etmeyin, masaları yenileyin.",
        ["AMOUNT_CHANGED"] = "Hesap tutarı değişti — ödeme ekranını yeni tutarla yeniden açın.",
        ["EDGE_MANAGED"] = "Bu hesap bir kasaya devredilmiş — o kasadan kapatın.",
        ["TABLE_MISMATCH"] = "Web hesabı bu masada görünmüyor — masaları yenileyip tekrar deneyin.",
        ["REQUEST_ID_REUSED"] = "Bu işlem kimliği başka bir hesapta kullanılmış — ödeme ekranını yeniden açın.",
        ["ACTOR_NOT_PERMITTED"] = "Kasada oturum açan personelin hesap kapatma yetkisi yok.",
        ["APPROVAL_REQUIRED"] = "Bu işlem için yetkili onayı gerekli.",
        ["APPROVAL_INVALID"] = "Onay kodu geçersiz.",
        ["APPROVAL_LOCKED"] = "Çok fazla hatalı onay denemesi — bir süre bekleyin.",
        ["APPROVAL_CODE_NOT_SET"] =
            "Seçilen kişinin onay kodu tanımlı değil — panelde \"Onay kodu\" bölümünden belirlemeli.",
        ["STALE_GENERATION"] = "Kasa bekleyen bir veri sıfırlamasını uygulamalı — web hesabı şimdi kapatılamaz.",
    };
}
