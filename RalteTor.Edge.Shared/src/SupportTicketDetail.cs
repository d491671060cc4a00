/*
 * Immutable record that pairs ticket fields with its message list; when omitted, IsClosed is
 * false, PendingLocalAttachments is zero and the rating fields are null.
 */
using System;
using System.Collections.Generic;

namespace RalteTor.Edge.Shared;

public sealed record SupportTicketDetail(long CloudId, string Subject, string StatusLabel, bool CanReply, IReadOnlyList<SupportMessageItem> Messages, bool IsClosed = false, int PendingLocalAttachments = 0, int? Rating = null, string? RatingComment = null, DateTimeOffset? RatedAt = null, bool CanRate = false);
