/*
 * Lets the till change the loyalty points program, the visit-discount tier ladder and the loyalty
 * verification policy by sending each change to the cloud, and passes approval-code setting
 * through to the cloud as well. Each save first checks the request locally and resolves an
 * approver: either the signed-in station user who already holds the permission, or a supplied
 * approver id and code. It then calls the cloud client and writes to local configuration only
 * after the cloud answers. On a revision conflict the cloud's current copy is stored locally
 * instead, and any other failure leaves local state untouched. Every reply is a JSON envelope with
 * ok, a code and a user-facing message, built by Refuse, Conflict or MapFailure.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

/// <summary>
/// Sadakat puanı programı, ziyaret indirimi merdiveni ve sadakat doğrulama politikası kasadan
/// bulutta değiştirilir; onay kodu belirleme de buluta iletilir. Yerel ayar yalnızca bulutun kabul
/// ettiği (ya da çakışmada bulutun güncel) değerlerle güncellenir; buluta ulaşılamazsa ayar değişmez.
/// </summary>
public sealed class LoyaltySettingsService
{
    /// <summary>
    /// Cloud is the only route to the cloud. Config writes accepted or cloud-current programs
    /// locally, and Loyalty and Visits read the stored views back for the response.
    /// </summary>
    private readonly ICloudClient Cloud;
    private readonly ConfigSyncService Config;
    private readonly LoyaltyService Loyalty;
    private readonly VisitDiscountService Visits;
    private readonly ILogger<LoyaltySettingsService>? Logger;
    /// <summary>
    /// Station and Db are optional. When either is null, the self-approval shortcut in
    /// ResolveApprovalAsync and the not-asked record in LogNotAskedAsync are both skipped, so every
    /// save then needs an explicit approver and code.
    /// </summary>
    private readonly StationContext? Station;
    private readonly EdgeDbContext? Db;

    public LoyaltySettingsService(ICloudClient cloud, ConfigSyncService config,
        LoyaltyService loyalty, VisitDiscountService visits,
        ILogger<LoyaltySettingsService>? logger = null, StationContext? station = null,
        EdgeDbContext? db = null)
    {
        Cloud = cloud;
        Config = config;
        Loyalty = loyalty;
        Visits = visits;
        Logger = logger;
        Station = station;
        Db = db;
    }

    /// <summary>Sadakat puanı ayarı: değerler ve durum. Hedef revizyonla buluta gönderilir;
    /// doğrulama politikası ayrıdır, birlikte kaydedilmez.</summary>
    public async Task<IResult> SaveLoyaltyAsync(LoyaltyProgramSaveRequest req,
        CancellationToken ct)
    {
        var payload = req.Payload;
        // The checks run in a fixed order: body, then operation id, then approval. A malformed
        // request is refused before the self-approval lookup touches the database.
        if (payload is null) return Refuse(400, "VALIDATION", "Ayar gövdesi eksik.");
        var denial = CheckOperationId(req.OperationId);
        if (denial is not null) return denial;
        var (approval, notAsked, approvalError) = await ResolveApprovalAsync(
            req.Approval, "catalog.manage", ct);
        if (approvalError is not null) return approvalError;
        // Only these four values go to the cloud. The default serializer options keep the property
        // names exactly as written (PascalCase), unlike the camelCase Web options used when
        // reading replies.
        var entityJson = JsonSerializer.Serialize(new
        {
            payload.PointsPerCurrency, payload.PointValue, payload.MinPointsToRedeem,
            payload.IsActive
        });
        var result = await SendAsync("loyaltyProgram", req.OperationId, req.BaseRevision,
            entityJson, approval, ct);
        switch (result.Outcome)
        {
            case ProgramSettingsOutcome.Applied:
                var local = await Loyalty.GetProgramAsync(ct);
                // The cloud's echoed program is preferred. If the body is missing or unusable, the
                // request values are stored instead, with the local device count (or 1 when no
                // local program exists), the local cafe code, and the returned revision (or 0).
                var accepted = ReadLoyalty(result.ProgramJson, local, result.Revision)
                    ?? new LoyaltyProgramDto(payload.PointsPerCurrency, payload.PointValue,
                        payload.MinPointsToRedeem, payload.IsActive,
                        local?.ActiveEdgeDevices ?? 1, local?.CafeCode, result.Revision ?? 0);
                await Config.ApplyAcceptedLoyaltyProgramAsync(accepted, ct);
                await LogNotAskedAsync(notAsked, "Sadakat puanı ayarı", ct);
                // The program is read back after the write so the response shows what was actually
                // stored. If that read returns null, the revision falls back to the accepted one.
                var saved = await Loyalty.GetProgramAsync(ct);
                Logger?.LogInformation(
                    "Sadakat puani ayari kasadan kaydedildi: revision {Revision}, onaylayan #{ApproverId}, islem {OperationId}.",
                    saved?.Revision, approval.ApproverId, req.OperationId);
                return Results.Ok(new { ok = true, revision = saved?.Revision ?? accepted.Revision,
                    program = saved });
            case ProgramSettingsOutcome.Conflict:
                // The local program is read first because ReadLoyalty uses it to fill in a device
                // count or cafe code the cloud body leaves out. If the body cannot be read,
                // nothing is written and the unchanged local program is returned.
                var localAfterConflict = await Loyalty.GetProgramAsync(ct);
                var conflict = ReadLoyalty(result.ProgramJson, localAfterConflict, result.Revision);
                if (conflict is not null)
                    await Config.ApplyCloudCurrentLoyaltyProgramAsync(conflict, ct);
                var after = await Loyalty.GetProgramAsync(ct);
                // The reported revision is taken from the cloud first, then from the local
                // program, then 0.
                return Conflict(result.Revision ?? after?.Revision ?? 0, after);
            default:
                // Offline, unsupported and rejected outcomes all go to MapFailure, and local
                // configuration is not written.
                return MapFailure(result, "loyaltyProgram", req.OperationId);
        }
    }

    /// <summary>Sadakat doğrulama politikası: açık/kapalı, eşik dakika, eşik tutar. Kabul edilen kayıt
    /// <b>bulutun döndürdüğü</b> değerleri, politika sürümünü ve revizyonu yerel ayara işler;
    /// buluta ulaşılamayınca ayar değişmez.</summary>
    public async Task<IResult> SaveVerificationPolicyAsync(
        LoyaltyPolicySaveRequest req, SettingsService settings, CancellationToken ct)
    {
        // At least one of the three values must be present. Any value left null is still passed to
        // the cloud as null.
        if (req.LoyaltyVerificationRequired is null && req.VisitMinMinutes is null
            && req.VisitMinAmount is null)
            return Refuse(400, "VALIDATION", "Değişen bir ayar yok.");
        var (approval, notAsked, approvalError) = await ResolveApprovalAsync(
            req.Approval, "settings.manage", ct);
        if (approvalError is not null) return approvalError;
        // The local settings revision is sent as the base, so the cloud can detect a concurrent
        // change.
        var current = await settings.GetAsync(ct);
        var result = await Cloud.UpdateLoyaltyPolicyAsync(new LoyaltyPolicyUpdateDto(
            req.LoyaltyVerificationRequired, req.VisitMinMinutes, req.VisitMinAmount,
            current.Revision, approval.ApproverId, approval.Code), ct);
        if (!result.Ok)
        {
            Logger?.LogWarning("Sadakat politikasi kaydedilmedi: HTTP {Status} {Code}.",
                result.StatusCode, result.Code);
            // For example, status 0 (no response) becomes 503 "offline", and 500 or 503 become 502
            // CLOUD_ERROR. Any other status, such as 422, is passed through with the cloud's code
            // (or REJECTED) and its message.
            return result.StatusCode switch
            {
                0 => Refuse(503, "offline",
                    "İnternet bağlantısı gerekli — ayar kaydedilmedi. Bağlantı gelince tekrar kaydedin."),
                >= 500 => Refuse(502, "CLOUD_ERROR",
                    "Bulut şu an cevap vermiyor — ayar kaydedilmedi."),
                _ => Refuse(result.StatusCode, result.Code ?? "REJECTED",
                    result.Message ?? "Bulut ayarı kabul etmedi.")
            };
        }
        // Sürüm ve revizyon yerel sayaçtan türetilmez: bulutun döndürdüğü değerler saklanır.
        var view = await settings.ApplyAcceptedLoyaltyPolicyAsync(
            result.LoyaltyVerificationRequired, result.VisitMinMinutes, result.VisitMinAmount,
            result.LoyaltyPolicyVersion, result.Revision, ct);
        await LogNotAskedAsync(notAsked, "Sadakat doğrulama ayarı", ct);
        return Results.Ok(new { ok = true, settings = view });
    }

    /// <summary>Ziyaret indirimi merdiveni: etkinlik, son kademede kalma ve kademe listesi. Aynı ziyaret
    /// numarası için iki kademe reddedilir. Kayıt her zaman kademe listesinin tamamını gönderir; bulut
    /// gövde döndürmezse gönderilen kademeler geçici kimliklerle yerel ayara işlenir.</summary>
    public async Task<IResult> SaveVisitDiscountAsync(VisitDiscountProgramSaveRequest req,
        CancellationToken ct)
    {
        // A missing body and a missing tier list get the same refusal. An empty list is allowed
        // through.
        if (req.Payload?.Tiers is null)
            return Refuse(400, "VALIDATION", "Ayar gövdesi eksik (kademe listesi yok).");
        // Example: tiers for visit 3 at 10% and visit 3 at 15% form one group with two entries, so
        // the reply is 422 naming visit 3. Only the first duplicated visit number is reported.
        var duplicate = req.Payload.Tiers.GroupBy(t => t.VisitNumber).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
            return Refuse(422, "VALIDATION",
                $"{duplicate.Key}. ziyaret için iki kademe var — birini silin.");
        var operationDenial = CheckOperationId(req.OperationId);
        if (operationDenial is not null) return operationDenial;
        var (approval, notAsked, approvalError) = await ResolveApprovalAsync(
            req.Approval, "catalog.manage", ct);
        if (approvalError is not null) return approvalError;
        // Tiers are sent sorted by visit number as number and percent pairs only. Tier ids are
        // never sent.
        var entityJson = JsonSerializer.Serialize(new
        {
            req.Payload.IsActive, req.Payload.HoldLastTier,
            tiers = req.Payload.Tiers.OrderBy(t => t.VisitNumber)
                .Select(t => new { t.VisitNumber, t.DiscountPercent }).ToArray()
        });
        var result = await SendAsync("visitDiscountProgram", req.OperationId, req.BaseRevision,
            entityJson, approval, ct);
        switch (result.Outcome)
        {
            case ProgramSettingsOutcome.Applied:
                // When the cloud returns no usable body, the request tiers are stored with Id 0.
                // SynthesizeTierIds sees zero ids as invalid and numbers them -1, -2, and so on in
                // visit order.
                var accepted = ReadVisitDiscount(result.ProgramJson, result.Revision)
                    ?? new VisitDiscountProgramDto(req.Payload.IsActive, req.Payload.HoldLastTier,
                        SynthesizeTierIds(req.Payload.Tiers.Select(t =>
                            new VisitDiscountTierDto(0, t.VisitNumber, t.DiscountPercent))),
                        result.Revision ?? 0);
                await Config.ApplyAcceptedVisitDiscountProgramAsync(accepted, ct);
                await LogNotAskedAsync(notAsked, "Ziyaret indirimi ayarı", ct);
                var saved = await Visits.GetProgramAsync(ct);
                Logger?.LogInformation(
                    "Ziyaret indirimi ayari kasadan kaydedildi: revision {Revision}, {TierCount} kademe, onaylayan #{ApproverId}, islem {OperationId}.",
                    saved?.Revision, saved?.Tiers.Count, approval.ApproverId, req.OperationId);
                return Results.Ok(new { ok = true, revision = saved?.Revision ?? accepted.Revision,
                    program = saved });
            case ProgramSettingsOutcome.Conflict:
                // Unlike the loyalty path, no local read is needed before parsing, because the
                // tier program has no fields to fill from local state.
                var conflict = ReadVisitDiscount(result.ProgramJson, result.Revision);
                if (conflict is not null)
                    await Config.ApplyCloudCurrentVisitDiscountProgramAsync(conflict, ct);
                var after = await Visits.GetProgramAsync(ct);
                return Conflict(result.Revision ?? after?.Revision ?? 0, after);
            default:
                return MapFailure(result, "visitDiscountProgram", req.OperationId);
        }
    }

    /// <summary>İstemcinin onay türünü onaylayanın taşıması gereken yetkiye çevirir; tanınmayan tür
    /// katalog yetkisine düşer.</summary>
    public static string ApproverPermissionForKind(string? kind) =>
        kind?.Trim().ToLowerInvariant() switch
        {
            "verify-approval" or "verify" or "discount" or "session.discount" => "session.discount",
            "settings.manage" or "policy" or "settings" or "loyalty-policy" => "settings.manage",
            _ => "catalog.manage"
        };

    /// <summary>Ayar onayı verebilecek kullanıcılar. <c>permission</c> verilmezse katalog yetkisi
    /// aranır; kasada oturum açmış kullanıcı <c>isCurrent</c> ile işaretlenir.</summary>
    public static async Task<IResult> ApproversAsync(EdgeDbContext db, StationContext station,
        CancellationToken ct, string? permission = null)
    {
        // All credentials are loaded and filtered in memory with MayApprove. A blank or whitespace
        // permission falls back to catalog.manage.
        var rows = await db.OverrideCredentials.ToListAsync(ct);
        // Sıralama istemciyle aynı kültüre göre yapılır.
        var list = rows.Where(row => RemoteCloseContract.MayApprove(row,
            string.IsNullOrWhiteSpace(permission) ? "catalog.manage" : permission))
            .OrderBy(row => row.Name, StringComparer.CurrentCulture)
            .Select(row => new
            {
                id = row.Id, name = row.Name,
                isCurrent = station.CredentialId == row.Id
            })
            .ToList();
        // isCurrent is true only for the row whose id equals the station's credential id. If the
        // station has no credential, no row is marked.
        return Results.Ok(new { approvers = list });
    }

    /// <summary>Onay kullanıcısının onay kodunu bulutta belirleyen yazma endpoint'i. İstek yerelde
    /// doğrulanır ve buluta iletilir. Yanıt her zaman aynı zarfı taşır: ok / code / error (+ field).</summary>
    public async Task<IResult> SetApprovalCodeAsync(ApprovalCodeSetRequest req,
        CancellationToken ct)
    {
        // Bozuk istek buluta gönderilmez.
        if (req.UserId <= 0)
            return Refuse(422, "VALIDATION", "Kodu belirlenecek kişiyi seçin.", "userId");
        if (string.IsNullOrEmpty(req.Password))
            return Refuse(422, "VALIDATION", "Hesap şifresi gerekli.", "password");
        // The current code is checked only when one is supplied. An empty or whitespace value
        // skips this check.
        if (!string.IsNullOrWhiteSpace(req.CurrentApprovalCode)
            && !RemoteCloseContract.IsValidApprovalCode(req.CurrentApprovalCode!))
            return Refuse(422, "VALIDATION", "Mevcut onay kodu 6–8 rakam olmalı.", "currentApprovalCode");
        if (!RemoteCloseContract.IsValidApprovalCode(req.ApprovalCode))
            return Refuse(422, "VALIDATION", "Onay kodu 6–8 rakam olmalı.", "approvalCode");
        // The comparison is ordinal, so both entries must match character for character.
        if (!string.Equals(req.ApprovalCode, req.ApprovalCodeConfirmation, StringComparison.Ordinal))
            return Refuse(422, "VALIDATION", "Onay kodları birbirini tutmuyor.",
                "approvalCodeConfirmation");

        // The request, including the password, is forwarded unchanged. Nothing is written locally
        // on either outcome.
        var result = await Cloud.SetApprovalCodeAsync(req, ct);
        if (result.Ok)
        {
            // Şifreler ve kodlar loglara yazılmaz; yalnız değiştirilen kişi.
            Logger?.LogInformation(
                "Onay kodu kasadan belirlendi: kullanici #{UserId}.", req.UserId);
            return Results.Ok(new { ok = true, current = true, setAt = result.SetAt });
        }
        Logger?.LogWarning(
            "Onay kodu belirlenemedi: kullanici #{UserId}, bulut {Status} {Error}.",
            req.UserId, result.StatusCode, result.Error);
        // Each error string from the cloud picks a status and code. For example, "forbidden"
        // becomes 422 FORBIDDEN, and an unknown or null error becomes 502 CLOUD_ERROR.
        return result.Error switch
        {
            "offline" => Refuse(503, "offline",
                "İnternet bağlantısı gerekli — onay kodu belirlenmedi."),
            "unsupported" => Refuse(503, "UNSUPPORTED",
                result.Message ?? "Bu kasa onay kodu belirlemeyi desteklemiyor."),
            "validation" => ValidationRefusal(result),
            "forbidden" => Refuse(422, "FORBIDDEN",
                result.Message ?? "Bu kişi onay kodu belirleyemez (yetkisi yok ya da hesabı pasif)."),
            "rate_limited" => Refuse(429, "RATE_LIMITED",
                "Çok fazla deneme yapıldı — 15 dakika sonra tekrar deneyin."),
            "unauthorized" => Refuse(502, "CLOUD_AUTH",
                "Bulut kasayı tanımadı (cihaz eşleştirmesi) — onay kodu belirlenmedi."),
            _ => Refuse(502, "CLOUD_ERROR",
                "Bulut şu an cevap vermiyor — onay kodu belirlenmedi. Biraz sonra tekrar deneyin.")
        };
    }

    // Bulutun reddettiği ilk alan ve mesajı döner; alan hatası yoksa bulutun genel mesajı kullanılır.
    private static IResult ValidationRefusal(ApprovalCodeSetResult result)
    {
        // This picks the first entry whose message array is non-empty. Example: {"approvalCode":
        // ["..."]} gives field approvalCode and that first message. With no such entry, field is
        // null.
        var first = result.FieldErrors?
            .FirstOrDefault(e => e.Value is { Length: > 0 });
        var field = first?.Key;
        var message = first?.Value?.FirstOrDefault() ?? result.Message
            ?? "Bilgiler bulutta doğrulanamadı.";
        return Refuse(422, "VALIDATION", message, field);
    }

    private static IResult? CheckOperationId(string operationId)
    {
        // This runs before any approval lookup or cloud call. An invalid id gives 400 with the
        // INVALID_OPERATION_ID code.
        return RemoteCloseContract.IsValidRequestId(operationId)
            ? null
            : Refuse(400, "INVALID_OPERATION_ID",
                "İşlem kimliği geçersiz — pencereyi kapatıp yeniden açın.");
    }

    /// <summary>
    /// Returns the approver to send, whether the approval prompt was skipped, and any refusal. The
    /// shortcut applies only with no code, a database, and a station credential.
    /// </summary>
    private async Task<(ProgramApproval? approval, bool notAsked, IResult? error)> ResolveApprovalAsync(
        ProgramApproval? approval, string permission, CancellationToken ct)
    {
        // Onay kodu girilmediyse ve kasada oturum açmış kullanıcı bu yetkiyi kendisi taşıyorsa,
        // onaylayan o kullanıcıdır (kodsuz) ve onayın sorulmadığı kaydedilir.
        if (string.IsNullOrEmpty(approval?.Code) && Db is not null
            && Station?.CredentialId is { } actorId)
        {
            // The permission check is passed as a predicate. A non-null result means the signed-in
            // user may approve this change without a code.
            var elevated = await new OverrideService(Db, null, Station, null)
                .SelfApprovalAsync(null, self => self.CanElevate(permission), ct);
            if (elevated is not null)
            {
                // The approval carries the station user's id and a null code, and notAsked tells
                // the save to record that no approval was requested.
                return (new ProgramApproval(actorId, null), true, null);
            }
        }

        // CheckApproval returns null only for a non-null approval, so callers can use the approval
        // once the error is null.
        return (approval, false, CheckApproval(approval));
    }

    // Onay sorulmadan kaydedilen değişiklik yerel olarak kayda geçirilir.
    private async Task LogNotAskedAsync(bool notAsked, string purpose, CancellationToken ct)
    {
        // Only the self-approval path records this, and it needs both Db and Station. The record
        // is saved immediately on the same context.
        if (!notAsked || Db is null || Station is null) return;
        await new OverrideService(Db, null, Station, null).LogApprovalNotAskedAsync(purpose, ct);
        await Db.SaveChangesAsync(ct);
    }

    private static IResult? CheckApproval(ProgramApproval? approval)
    {
        // A missing approval, a non-positive approver id or an empty code is reported as
        // APPROVAL_REQUIRED before the code format is checked.
        if (approval is null || approval.ApproverId <= 0 || string.IsNullOrEmpty(approval.Code))
            return Refuse(422, "APPROVAL_REQUIRED",
                FallbackMessages["APPROVAL_REQUIRED"]);
        if (!RemoteCloseContract.IsValidApprovalCode(approval.Code))
            return Refuse(422, "APPROVAL_INVALID",
                "Onay kodu 6–8 rakam olmalı.");
        return null;
    }

    /// <summary>
    /// A negative base revision is sent as 0, for example -1 becomes 0. The code is null when the
    /// station user approved without one.
    /// </summary>
    private Task<ProgramSettingsMutationResult> SendAsync(
        string entityType, string operationId, int baseRevision, string payloadJson,
        ProgramApproval approval, CancellationToken ct) =>
        Cloud.MutateProgramSettingsAsync(new ProgramSettingsMutationDto(
            operationId, entityType, Math.Max(0, baseRevision), payloadJson,
            approval.ApproverId, approval.Code), ct);

    private IResult MapFailure(ProgramSettingsMutationResult result, string entityType,
        string operationId)
    {
        Logger?.LogWarning(
            "Program ayari kaydedilmedi ({EntityType}, islem {OperationId}): {Outcome} HTTP {Status} {Code}.",
            entityType, operationId, result.Outcome, result.StatusCode, result.Code);
        // Offline covers both a lost connection and an unpaired station. The code "unpaired"
        // selects the pairing message.
        if (result.Outcome == ProgramSettingsOutcome.Offline)
            return Refuse(503, "offline",
                result.Code == "unpaired"
                    ? "Kasa buluta eşleşmemiş — ayar kasadan değiştirilemez."
                    : "İnternet bağlantısı gerekli — ayar kaydedilmedi. Bağlantı gelince tekrar kaydedin.");
        if (result.Outcome == ProgramSettingsOutcome.UnsupportedCloud)
            return Refuse(503, "UNSUPPORTED",
                result.Message ?? "Bu kasa ayarı buluta yazamıyor.");
        var status = result.StatusCode;
        // No status or any 5xx becomes 502, because the save may or may not have been applied in
        // the cloud.
        if (status == 0 || status >= 500)
            return Refuse(502, "CLOUD_ERROR",
                "Bulut şu an cevap vermiyor — ayar kaydedilmemiş olabilir. Tekrar deneyin; aynı işlem iki kez uygulanmaz.");
        // A 401 always means the device was not recognised. A 403 means this only without a code;
        // a 403 with a code, such as an approval refusal, continues below with its own status.
        if (status is 401 || (status == 403 && result.Code is null))
            return Refuse(502, "CLOUD_AUTH",
                "Bulut kasayı tanımadı (cihaz eşleştirmesi) — ayar kaydedilmedi.");
        if (status == 404)
            return Refuse(502, "UNSUPPORTED",
                "Bulut bu ayarı kasadan değiştirmeyi henüz desteklemiyor — ayar kaydedilmedi.");
        // Example: 422 without a code becomes VALIDATION, and 400 without a code becomes HTTP_400.
        // The message is the cloud's text, else the FallbackMessages entry for the code (for
        // example APPROVAL_LOCKED), else a generic rejection.
        var code = result.Code ?? (status == 422 ? "VALIDATION" : $"HTTP_{status}");
        var message = !string.IsNullOrWhiteSpace(result.Message)
            ? result.Message!
            : FallbackMessages.TryGetValue(code, out var fallback)
                ? fallback
                : "Ayar bulutta reddedildi.";
        // The cloud's status is reused as the HTTP status, and any retry-after and
        // remaining-attempt counts are passed on to the client.
        return Results.Json(new
        {
            ok = false, code, error = message,
            retryAfterSeconds = result.RetryAfterSeconds,
            remainingAttempts = result.RemainingAttempts
        }, statusCode: status);
    }

    /// <summary>
    /// The 409 reply carries the stored revision and the program now held locally, so the form can
    /// reload while keeping the user's edits.
    /// </summary>
    private static IResult Conflict(int currentRevision, object? current) => Results.Json(new
    {
        ok = false,
        code = "revision_conflict",
        message = "Bu ayar başka yerden değişmiş; güncel hali yüklendi, değişikliğiniz formda duruyor.",
        currentRevision,
        current
    }, statusCode: 409);

    /// <summary>
    /// field is null unless one input is at fault, so the client can always read the same keys.
    /// </summary>
    private static IResult Refuse(int status, string code, string message, string? field = null) =>
        Results.Json(new { ok = false, code, error = message, field }, statusCode: status);

    /// <summary>Bulutun işlediği program okunur; gövdede cihaz sayısı ya da kafe kodu yoksa yerel
    /// değer kullanılır. Beklenmeyen şekil null döner — yerel hâl değişmez.</summary>
    private static LoyaltyProgramDto? ReadLoyalty(string? json, LoyaltyProgramView? local,
        int? revision)
    {
        // The document is parsed separately so that a missing property can be told apart from one
        // deserialized to its default value.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var cloud = JsonSerializer.Deserialize<LoyaltyProgramDto>(root, Web);
            // A program whose points-per-currency or point value is zero or negative is treated as
            // unusable, and the caller keeps its own fallback.
            if (cloud is null || cloud.PointsPerCurrency <= 0 || cloud.PointValue <= 0)
                return null;
            // A missing activeEdgeDevices uses the local count or 1. A cafeCode that is present
            // but null, or missing, uses the local code. The caller's revision wins over the
            // body's.
            return cloud with
            {
                ActiveEdgeDevices = root.TryGetProperty("activeEdgeDevices", out _)
                    ? cloud.ActiveEdgeDevices : local?.ActiveEdgeDevices ?? 1,
                CafeCode = root.TryGetProperty("cafeCode", out _)
                    ? cloud.CafeCode ?? local?.CafeCode : local?.CafeCode,
                Revision = revision ?? cloud.Revision
            };
        }
        catch (JsonException) { return null; }
    }

    // Bulutun işlediği ziyaret indirimi programı okunur; kademe kimlikleri SynthesizeTierIds ile denetlenir.
    private static VisitDiscountProgramDto? ReadVisitDiscount(string? json, int? revision)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // A null tier list becomes empty, so a program with no tiers can still be stored.
            var cloud = JsonSerializer.Deserialize<VisitDiscountProgramDto>(json, Web);
            if (cloud is null) return null;
            return cloud with
            {
                Tiers = SynthesizeTierIds(cloud.Tiers ?? Array.Empty<VisitDiscountTierDto>()),
                Revision = revision ?? cloud.Revision
            };
        }
        catch (JsonException) { return null; }
    }

    // Kademeler ziyaret numarasına göre sıralanır. Tüm kimlikler pozitif ve birbirinden farklıysa
    // korunur; değilse sırayla -1 ... -count geçici kimlikleri verilir.
    private static IReadOnlyList<VisitDiscountTierDto> SynthesizeTierIds(
        IEnumerable<VisitDiscountTierDto> tiers)
    {
        // Example: ids 3 and 7 are kept, while ids 5 and 5, or any id of 0, become -1 and -2. An
        // empty list passes the check and is returned empty.
        var list = tiers.OrderBy(t => t.VisitNumber).ToList();
        var valid = list.All(t => t.Id > 0) && list.Select(t => t.Id).Distinct().Count() == list.Count;
        return valid
            ? list
            : list.Select((t, index) => t with { Id = -(index + 1) }).ToList();
    }

    /// <summary>
    /// Web defaults read camelCase names without regard to case and accept numbers written as
    /// strings, matching the shape of cloud reply bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Web =
        new(JsonSerializerDefaults.Web);

    // Bulutun mesajı boş gelirse koda göre gösterilecek metin; düz kod hiçbir zaman gösterilmez.
    private static readonly IReadOnlyDictionary<string, string> FallbackMessages =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["APPROVAL_REQUIRED"] =
                "Bu değişiklik için yetkili onayı gerekli.",
            ["APPROVAL_INVALID"] =
                "Onay kodu ya da onaylayanın yetkisi doğrulanamadı.",
            ["APPROVAL_LOCKED"] =
                "Çok fazla hatalı onay denemesi — bir süre bekleyin.",
            ["APPROVAL_CODE_NOT_SET"] =
                "Seçilen kişinin onay kodu tanımlı değil.",
            ["STALE_GENERATION"] =
                "Kasa bekleyen bir veri sıfırlamasını uygulamalı — ayar şimdi kaydedilemez."
        };
}
