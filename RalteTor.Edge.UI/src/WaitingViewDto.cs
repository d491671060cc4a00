/*
 * Immutable record of one waiting entry with status, notes and creation time.
 */
using System;

namespace RalteTor.Edge.UI;

internal sealed record WaitingViewDto(
    long Id,
    string CustomerName,
    string? Phone,
    int PartySize,
    string? Notes,
    string Status,
    DateTimeOffset CreatedAt);
