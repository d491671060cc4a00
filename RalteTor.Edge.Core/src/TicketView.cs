/*
 * Read-only ticket shape handed to callers, carrying barcode, minutes, price, lifecycle timestamps
 * and the session that used it.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

public sealed record TicketView(
    long Id, string Barcode, int Minutes, string ValidityRule, decimal SoldPrice, string? PromotionNote,
    string Status, DateTimeOffset? SoldAt, DateTimeOffset? ExpiresAt, DateTimeOffset? UsedAt, long? UsedSessionId, DateTimeOffset CreatedAt);
