/*
 * Immutable request records for quoting table openings and sessions, collecting payments and
 * receivables, and creating support tickets and replies.
 */
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public sealed record QuoteOpeningRequest(long TableId, long TariffId, decimal? Amount = null, int? Minutes = null);
public sealed record QuoteSessionRequest(decimal? Amount = null, int? Minutes = null);
public sealed record CollectPaymentRequest(decimal Amount, string Method, string? Type = null, string? Note = null, long? CustomerId = null, string? IdempotencyKey = null);
public sealed record CollectReceivableRequest(decimal Amount, string Method, string? Note, string IdempotencyKey,
    string? PaymentMethod = null, string? PaymentNote = null)
{
    /// <summary>
    /// Takes the positional Method and falls back to PaymentMethod only when Method is null, so a
    /// request with Method null and PaymentMethod "cash" ends up with Method "cash".
    /// </summary>
    public string Method { get; init; } = Method ?? PaymentMethod;
    /// <summary>
    /// Same fallback for the note: PaymentNote is used only when Note is null.
    /// </summary>
    public string? Note { get; init; } = Note ?? PaymentNote;
}
public sealed record CreateSupportTicketRequest(
    string Category,
    string Priority,
    string Subject,
    string Body,
    string? MutationId = null,
    string? Screen = null,
    IReadOnlyList<SupportAttachmentUpload>? Attachments = null);
public sealed record CreateSupportReplyRequest(
    string Body,
    string? MutationId = null,
    IReadOnlyList<SupportAttachmentUpload>? Attachments = null);
