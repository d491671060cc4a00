/*
 * Binds a loyalty-verified customer to an open or suspended local session, using either a raw QR
 * or an operator-named customer plus an approver code. Both entry points first pass PrepareAsync
 * (loyalty setting on, session status allowed), snapshot the session's customer id and bind
 * version, and send the cloud client the next bind version. ApplyAsync then re-reads the session
 * to catch concurrent rebinds, refuses a QR that resolves to a different already-bound customer,
 * and hands the expected snapshot to SessionService for the final write. ToResult turns an outcome
 * into an HTTP result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

/// <summary>
/// Outcome of one verification attempt. On failure, StatusCode, Code and Message describe the
/// refusal, and the retry hints come from the cloud. TargetCustomerId and TargetCustomerName are
/// filled only for CustomerChangeNeedsApprovalCode, and Session only on success.
/// </summary>
public sealed record LoyaltyVerificationOutcome(
    bool Ok,
    int StatusCode,
    string? Code = null,
    string? Message = null,
    SessionView? Session = null,
    int? RetryAfterSeconds = null,
    int? RemainingAttempts = null,
    long? TargetCustomerId = null,
    string? TargetCustomerName = null);

/// <summary>
/// Local loyalty proof. The Cloud decides whether a credential identifies one
/// customer; Edge applies the verified customer to the session.
/// </summary>
public sealed class LoyaltyVerificationService
{
    private readonly EdgeDbContext db;
    private readonly ICloudClient cloud;
    private readonly SessionService sessions;
    private readonly StationContext? station;

    public LoyaltyVerificationService(EdgeDbContext db, ICloudClient cloud, SessionService sessions,
        StationContext? station = null)
    {
        this.db = db;
        this.cloud = cloud;
        this.sessions = sessions;
        this.station = station;
    }

    /// <summary>
    /// BindChangedCode is returned both when ApplyAsync's own re-read sees a changed bind and when
    /// SessionService throws CustomerBindChangedException.
    /// </summary>
    public const string CustomerChangeNeedsApprovalCode = "CUSTOMER_CHANGE_NEEDS_APPROVAL";
    public const string BindChangedCode = "BIND_CHANGED";
    public const string BindChangedMessage = "Müşteri değişti, yeniden okutun.";

    public async Task<LoyaltyVerificationOutcome> VerifyQrAsync(long sessionId, string rawQr, CancellationToken ct)
    {
        // A blank QR is rejected before any database or cloud call is made.
        if (string.IsNullOrWhiteSpace(rawQr))
            return new LoyaltyVerificationOutcome(false, 422, "VALIDATION", "QR okunamadı.");

        var (outcome, session) = await PrepareAsync(sessionId, ct);
        if (outcome != null) return outcome;

        // The snapshot is taken before the cloud round trip so that ApplyAsync can tell whether
        // another request rebound the session while this one waited.
        var expectedCustomerId = session!.CustomerId;
        var expectedBindVersion = session.CustomerBindVersion;
        // For example, a session at bind version 3 sends version 4 to the cloud, and the same 4 is
        // later written locally.
        var bindVersion = NextBindVersion(expectedBindVersion);

        var result = await cloud.VerifyCustomerAsync(
            new CustomerVerifyQrRequestDto(rawQr.Trim(), session.LocalUuid, bindVersion), ct);

        return await ApplyAsync(sessionId, expectedCustomerId, expectedBindVersion, result, proof: "qr",
            bindVersion: bindVersion, ct);
    }

    /// <summary>The operator names the customer and an approver's code vouches for the bind (no QR).</summary>
    public async Task<LoyaltyVerificationOutcome> VerifyApprovalAsync(long sessionId, long customerId, ProgramApproval? approval,
        string? reason, CancellationToken ct)
    {
        // All four inputs are checked up front, so a missing approval never reaches PrepareAsync
        // or the cloud.
        if (customerId <= 0 || approval is null || approval.ApproverId <= 0 || string.IsNullOrWhiteSpace(approval.Code))
            return new LoyaltyVerificationOutcome(false, 422, "VALIDATION", "Müşteri ve onay kodu gerekli.");

        var (outcome, session) = await PrepareAsync(sessionId, ct);
        if (outcome != null) return outcome;

        var expectedCustomerId = session!.CustomerId;
        var expectedBindVersion = session.CustomerBindVersion;
        var bindVersion = NextBindVersion(expectedBindVersion);
        var result = await cloud.VerifyCustomerApprovalAsync(new CustomerVerifyApprovalRequestDto(
            customerId, session.LocalUuid, bindVersion, approval.ApproverId, approval.Code, reason), ct);

        // requestedCustomerId lets ApplyAsync fall back to the operator-named customer when the
        // cloud result carries no Customer object.
        return await ApplyAsync(sessionId, expectedCustomerId, expectedBindVersion, result, proof: "approval",
            bindVersion: bindVersion, ct, requestedCustomerId: customerId);
    }

    public static IResult ToResult(LoyaltyVerificationOutcome outcome)
    {
        if (!outcome.Ok)
        {
            // A failure whose StatusCode is 0 is sent as 503. Every other status is passed through
            // unchanged.
            return Results.Json(
                new
                {
                    ok = false,
                    code = outcome.Code,
                    message = outcome.Message,
                    retryAfterSeconds = outcome.RetryAfterSeconds,
                    remainingAttempts = outcome.RemainingAttempts,
                    targetCustomerId = outcome.TargetCustomerId,
                    targetCustomerName = outcome.TargetCustomerName
                },
                statusCode: outcome.StatusCode == 0 ? 503 : outcome.StatusCode);
        }

        // The success body carries only the session view and no codes.
        return Results.Ok(new { ok = true, session = outcome.Session });
    }

    /// <summary>
    /// The result is never below 1. For example, 0 gives 1, -5 gives 1 and 3 gives 4.
    /// </summary>
    private static int NextBindVersion(int currentBindVersion) => Math.Max(1, currentBindVersion + 1);

    // --- internals -----------------------------------------------------------

    private async Task<(LoyaltyVerificationOutcome? Outcome, LocalSession? Session)> PrepareAsync(
        long sessionId, CancellationToken ct)
    {
        // The cafe-wide loyalty setting is checked before the session is read, so a disabled
        // setting wins even for an unknown session id.
        if (!await SettingsService.LoyaltyVerificationRequiredAsync(this.db, ct))
        {
            return (new LoyaltyVerificationOutcome(false, 422, "VERIFICATION_OFF",
                "Sadakat doğrulaması bu kafede kapalı."), null);
        }

        // A missing session surfaces as a KeyNotFoundException, not as an outcome.
        var session = await ReadFreshSessionAsync(sessionId, ct);
        if (session.Status is not (SessionState.Open or SessionState.Suspended))
        {
            return (new LoyaltyVerificationOutcome(false, 422, "VALIDATION",
                "Yalnız açık bir hesap doğrulanabilir."), null);
        }

        return (null, session);
    }

    /// <summary>
    /// AsNoTracking makes each read return the current database row rather than an entity already
    /// cached by this context, which the bind-version comparisons depend on.
    /// </summary>
    private async Task<LocalSession> ReadFreshSessionAsync(long sessionId, CancellationToken ct)
        => await this.db.Sessions.AsNoTracking().FirstOrDefaultAsync(x => x.Id == sessionId, ct)
           ?? throw new KeyNotFoundException($"session {sessionId} not found");

    private async Task<LoyaltyVerificationOutcome> ApplyAsync(long sessionId, long? expectedCustomerId,
        int expectedBindVersion, CustomerVerifyResultDto result, string proof, int bindVersion, CancellationToken ct,
        long? requestedCustomerId = null)
    {
        // A cloud reply without a verification code is treated as a failure even if Ok is true,
        // and the cloud's status, error and retry hints pass through unchanged.
        if (!result.Ok || string.IsNullOrWhiteSpace(result.VerificationCode))
        {
            return new LoyaltyVerificationOutcome(false, result.StatusCode, result.Error,
                result.Message ?? "Doğrulama yapılamadı.", null, result.RetryAfterSeconds,
                result.RemainingAttempts);
        }

        // Precedence is the cloud's customer object, then the operator-requested id, then the
        // cloud's bare CustomerId.
        var candidateCustomerId = result.Customer?.Id ?? requestedCustomerId ?? result.CustomerId;
        if (candidateCustomerId is null)
        {
            return new LoyaltyVerificationOutcome(false, 502, "invalid_response", "Bulut müşteri bilgisini göndermedi.");
        }

        // The session is read a second time after the cloud call. If the customer or bind version
        // differs from the snapshot, a 409 is returned and the caller must re-scan.
        var fresh = await ReadFreshSessionAsync(sessionId, ct);
        if (fresh.CustomerId != expectedCustomerId || fresh.CustomerBindVersion != expectedBindVersion)
        {
            return new LoyaltyVerificationOutcome(false, 409, BindChangedCode, BindChangedMessage);
        }

        // The status is rechecked because the session may have been closed while the cloud call
        // was in progress.
        if (fresh.Status is not (SessionState.Open or SessionState.Suspended))
        {
            return new LoyaltyVerificationOutcome(false, 422, "VALIDATION",
                "Yalnız açık bir hesap doğrulanabilir.");
        }

        // A QR is only a speculative credential. If it resolves to another
        // customer, never bind it directly. The operator needs an account
        // approval, and the desktop must use this candidate rather than the QR.
        if (proof == "qr" && fresh.CustomerId is { } currentCustomerId && currentCustomerId != candidateCustomerId.Value)
        {
            // The name comes from the cloud reply if present, otherwise from the local Customers
            // table. It may still be null.
            var candidateName = result.Customer?.Name
                ?? (await this.db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == candidateCustomerId.Value, ct))?.Name;
            return new LoyaltyVerificationOutcome(false, 422, CustomerChangeNeedsApprovalCode,
                "Hesaba başka bir müşteri bağlı. Müşteri değişikliği yalnızca yönetici onay kodu ile yapılabilir.",
                null, null, null, candidateCustomerId.Value, candidateName);
        }

        // Visits are stored as a JSON string, or as null when the cloud sent none.
        string? verifiedVisitsJson = result.VerifiedVisits is { } visits ? System.Text.Json.JsonSerializer.Serialize(visits) : null;
        try
        {
            // The expected customer and bind version are passed again so that SessionService can
            // reject a rebind that raced past the check above. That rejection is mapped to the
            // same 409 outcome below.
            var session = await this.sessions.ApplyCustomerVerificationAsync(
                sessionId, candidateCustomerId.Value, proof, result.VerificationCode, result.ExpiresAt,
                bindVersion, verifiedVisitsJson, expectedCustomerId, expectedBindVersion, ct,
                result.Customer);
            return new LoyaltyVerificationOutcome(true, 200, Session: session);
        }
        catch (CustomerBindChangedException ex)
        {
            return new LoyaltyVerificationOutcome(false, 409, BindChangedCode, ex.Message);
        }
    }
}
/// <summary>Local override manager PIN'i gerekir (manager_pin_required).</summary>
public sealed class ManagerPinRequiredException : InvalidOperationException
{
    /// <summary>
    /// This constant is the machine-readable code that accompanies this exception.
    /// </summary>
    public const string Code = "manager_pin_required";
    public ManagerPinRequiredException(string message) : base(message) { }
}
