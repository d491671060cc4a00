/*
 * Declares two immutable positional records for customer inbox data: a full item with its order
 * lines, and a shorter notice whose resolution time is always set.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RalteTor.Edge.Shared;

/// <summary>
/// HandledByName and ExpiresAt default to null, so callers may leave them out; record equality
/// compares Items by reference, not by content.
/// </summary>
public sealed record CustomerInboxItemDto(
    long Id,
    string Kind,
    long CloudRequestId,
    string SessionUuid,
    long? LocalSessionId,
    string TablePublicId,
    long? LocalTableId,
    string TableName,
    string CustomerName,
    string Status,
    string Resolution,
    string Stage,
    string WaiterType,
    string TableOpenMode,
    string Note,
    decimal TotalAmount,
    IReadOnlyList<CustomerInboxOrderLineDto> Items,
    string WarningMessage,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ResolvedAt,
    string HandledByName = null,
    DateTimeOffset? ExpiresAt = null);

/// <summary>
/// ResolvedAt is non-nullable here, unlike on the item record.
/// </summary>
public sealed record CustomerInboxAutoOpenNoticeDto(
    long Id,
    long CloudRequestId,
    string TableName,
    string CustomerName,
    string SessionUuid,
    DateTimeOffset ResolvedAt);
