/*
 * Immutable value-equality records carrying support data: an overview wrapping a ticket list with
 * a cloud flag and notice, and message items with optional attachments.
 */
namespace RalteTor.Edge.Shared;

/// <summary>
/// Parameters from HasUnreadReply onward have defaults, so callers may omit unread, attachment and
/// rating details.
/// </summary>
public sealed record SupportTicketItem(
    long? CloudId,
    string LocalUuid,
    string Category,
    string CategoryLabel,
    string Priority,
    string PriorityLabel,
    string Subject,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? LastReplyAt,
    string StatusLabel,
    bool CanReply,
    bool HasUnreadReply = false,
    string? AttachmentNote = null,
    bool CanRetryAttachments = false,
    int? Rating = null,
    string? RatingComment = null,
    DateTimeOffset? RatedAt = null,
    bool CanRate = false);

public sealed record SupportOverview(
    bool CloudAvailable,
    string? Notice,
    IReadOnlyList<SupportTicketItem> Items,
    SupportAttachmentsDto? Attachments = null);

/// <summary>
/// Attachments defaults to null, so readers must handle null as well as an empty list.
/// </summary>
public sealed record SupportMessageItem(
    string AuthorLabel,
    string Body,
    DateTimeOffset? CreatedAt,
    IReadOnlyList<SupportAttachmentItem>? Attachments = null);
