/*
 * Immutable record of a ticket whose rating fields default to null and CanRate to false when
 * omitted.
 */
using System;

namespace RalteTor.Edge.Shared;

public sealed record SupportCloudTicket(long Id, string LocalUuid, string Status, string Category, string Priority, string Subject, DateTimeOffset? LastReplyAt, DateTimeOffset? CreatedAt, int? Rating = null, string? RatingComment = null, DateTimeOffset? RatedAt = null, bool CanRate = false);
