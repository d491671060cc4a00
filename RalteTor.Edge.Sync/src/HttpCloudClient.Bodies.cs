using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Sync;

/// <summary>
/// Wire bodies the other pieces of the client send or read and no piece declared. Keys follow the
/// client's web JSON options (camelCase, case-insensitive on read).
/// </summary>
public sealed partial class HttpCloudClient
{
    /// <summary>The approver and the code they typed, sent with every approval-gated mutation.</summary>
    private sealed record ApprovalBody(long ApproverId, string ApprovalCode);

    /// <summary>Sent with OmitNulls, so a first-time setup leaves currentApprovalCode out.</summary>
    private sealed record ApprovalCodeBody(long UserId, string Password, string ApprovalCode, string ApprovalCodeConfirmation, string? CurrentApprovalCode);

    private sealed record CustomerSignupsBody(int UnreadCount, int PendingCount, List<CustomerSignupItem>? Items);

    private sealed record SupportUploadBody(bool Ok, bool Duplicate, SupportCloudAttachment? Attachment);

    /// <summary>
    /// Reply of the session close/cancel and customer-verify calls: a refusal's code and message, or
    /// a close's outcome with the billed payment.
    /// </summary>
    private sealed record RefusalBody(
        string? Code,
        string? Message,
        bool? AlreadyClosed,
        bool? Replayed,
        string? Reason,
        ClosePaymentBody? Payment,
        int? RetryAfterSeconds,
        int? RemainingAttempts);

    /// <summary>What the cloud billed when it closed a session.</summary>
    private sealed record ClosePaymentBody(string? CloseKind, decimal? Gross, decimal? Discount, decimal? Net, decimal? CollectedNow)
    {
        /// <summary>A payment without a close kind, gross or net amount cannot be shown; it throws.</summary>
        public BillingPackageSnapshot ToSnapshot() =>
            CloseKind is { } kind && Gross is { } gross && Net is { } net
                ? new BillingPackageSnapshot(kind, gross, Discount ?? 0m, net, CollectedNow ?? 0m)
                : throw new InvalidOperationException("Kapanış ödemesi eksik (closeKind/gross/net).");
    }

    private sealed record BillingPackageSnapshot(string CloseKind, decimal Gross, decimal Discount, decimal Net, decimal CollectedNow);
}
