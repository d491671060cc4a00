/*
 * Declares two immutable positional records that carry customer and customer-session values and
 * are compared by value across all fields.
 */
using System;

namespace RalteTor.Edge.Core;

/// <summary>
/// Only the first four parameters are required; the rest default to null, zero or false.
/// </summary>
public sealed record CustomerView(long Id, string Name, decimal Balance, int LoyaltyPoints, string? Phone = null, string? Email = null,
     DateTimeOffset? BirthDate = null, string? Notes = null, DateTimeOffset? LastVisitAt = null, int VisitCount = 0, bool PendingCloud = false);

public sealed record CustomerSessionView(long Id, long TableId, string TableName, DateTimeOffset StartedAt, DateTimeOffset? EndedAt, int Minutes, decimal Total);
