/*
 * Immutable record carrying one closed entry: table, end time, total, optional refund time and
 * customer flag.
 */
using System;

namespace RalteTor.Edge.UI;

internal sealed record ClosedTodayRowDto(
    long Id,
    long TableId,
    string TableName,
    DateTimeOffset EndedAt,
    decimal Total,
    DateTimeOffset? RefundedAt,
    bool HasCustomer);
