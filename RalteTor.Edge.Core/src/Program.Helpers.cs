using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Core;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

/// <summary>
/// Request helpers the Program handlers share: the station session the auth gate stored, and
/// the permission, approval and section answers drawn from it.
/// </summary>
public partial class Program
{
    /// <summary>The UI sends the station token in the X-Edge-Auth header.</summary>
    internal static string? ReadSessionToken(HttpContext ctx) =>
        ctx.Request.Headers["X-Edge-Auth"].FirstOrDefault();

    /// <summary>
    /// The session the gate stored; null when no credential exists yet and login is not required.
    /// </summary>
    private static StationSession? Station(HttpContext ctx) => ctx.Items["stationSession"] as StationSession;

    /// <summary>
    /// With no stored session (login not required) the gate checked nothing, so the actor is not
    /// limited here either.
    /// </summary>
    internal static bool HasPermission(HttpContext ctx, string permission) =>
        Station(ctx)?.HasPermission(permission) ?? true;

    /// <summary>The actor's role permits the action itself (no manager PIN needed for the role).</summary>
    internal static bool PermissionGrant(HttpContext ctx, string permission) => HasPermission(ctx, permission);

    /// <summary>
    /// The actor holds a permission that may sign this approval; the services then ask the
    /// approval policy (ApprovalPolicyStore.WaivesAsync) whether the PIN prompt is waived.
    /// ManagerOverride stands for the long-open approval the session moves and closes ask.
    /// </summary>
    internal static bool ApprovalGrant(HttpContext ctx, ApprovalAction action)
    {
        if (action == ApprovalAction.ManagerOverride) action = ApprovalAction.LongOpenSession;
        IReadOnlyList<string> signers;
        try { signers = ApprovalPinRule.SignerPermissions(action); }
        catch (ArgumentOutOfRangeException) { return false; }
        return signers.Any(p => HasPermission(ctx, p));
    }

    /// <summary>The table sections the actor may touch.</summary>
    internal static ReportScope StationSectionScope(HttpContext ctx) =>
        Station(ctx)?.ReportScope ?? ReportScope.Unrestricted;

    /// <summary>The scope the acting operator may inspect.</summary>
    internal static ReportScope ResolveOperator(HttpContext ctx) => StationSectionScope(ctx);

    internal static IResult SectionForbidden() =>
        Results.Json(new { error = TableSectionGuard.DeniedMessage, code = TableSectionGuard.Code },
            statusCode: StatusCodes.Status403Forbidden);

    /// <summary>The role permit comes from the actor's session, not from the client.</summary>
    internal static DiscountInput? ResolveDiscount(HttpContext ctx, DiscountInput? discount) =>
        discount is null ? null : discount with { RolePermit = HasPermission(ctx, "session.discount") };

    internal static IReadOnlyList<string>? ParsePermissions(string? json) => OverrideService.ParsePermissions(json);

    /// <summary>
    /// The credential's stored section scope; a malformed value allows nothing and is logged.
    /// </summary>
    internal static ReportScope ResolveReportScope(SnapshotOverrideCredential? user, ILoggerFactory loggers)
    {
        var scope = ReportScope.FromStored(user?.ReportCategoryScopeJson, out var malformed);
        if (malformed)
            loggers.CreateLogger("Yetki").LogWarning("'{Credential}' için bölüm kapsamı okunamadı; hiçbir bölüm açılmadı.", user?.Name);
        return scope;
    }

    internal static IResult PrintResult(ReceiptPrintResult result, string content) => Results.Ok(new
    {
        printed = result.PrintedOnPaper,
        target = result.Target,
        warning = result.Warning,
        error = result.Error,
        diagnostic = result.Diagnostic,
        content,
    });

    /// <summary>
    /// The discounts a session's bill may carry at <paramref name="gross"/>: visit discount,
    /// customer campaign and, when eligible, the best promotion, combined by the campaign rules.
    /// Without a valid customer proof (when verification is required) the offers stay empty.
    /// </summary>
    internal static async Task<SessionDiscountOffers> LoadDiscountOffersAsync(LocalSession session, decimal gross,
        long? customerId, bool promotionEligible, VisitDiscountService visitDiscounts, CustomerCampaignService campaigns,
        PromotionService promotions, EdgeDbContext db, DateTimeOffset now, CancellationToken ct)
    {
        var verificationRequired = await SettingsService.LoyaltyVerificationRequiredAsync(db, ct);
        var verified = !verificationRequired || SessionService.HasValidCustomerBenefitProof(session, now);
        var visit = customerId is { } id
            ? await visitDiscounts.ComputeForCustomerAsync(id, gross, now, ct, session.CustomerVerifiedVisitDaysJson)
            : await visitDiscounts.ComputeForSessionAsync(session.Id, gross, now, ct);
        var campaign = await campaigns.ComputeForSessionAsync(session.Id, gross, now, ct);
        var promotion = promotionEligible
            ? await promotions.QuoteAsync(gross, customerId ?? session.CustomerId, Array.Empty<long>(), ct)
            : null;
        return CustomerCampaignService.Combine(visit, campaign, promotion, promotionEligible, verificationRequired, verified,
            verified ? null : "Müşteri doğrulaması yapılmadı.");
    }

    internal static IResult UnknownPrinterRole(string? role) =>
        Results.BadRequest(new { error = $"Bilinmeyen yazıcı rolü: '{role}'." });
}
