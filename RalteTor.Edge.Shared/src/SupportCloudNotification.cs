/*
 * Immutable record of one message notification, where CreatedAt may be null.
 */
namespace RalteTor.Edge.Shared;

public sealed record SupportCloudNotification(
    long MessageId,
    long TicketId,
    string Subject,
    string AuthorLabel,
    string Excerpt,
    string Kind,
    DateTimeOffset? CreatedAt);
