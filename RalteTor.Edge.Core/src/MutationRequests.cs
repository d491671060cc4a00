/*
 * Immutable request records for edge-side changes: session start times, refunds and reopens,
 * customer deletion, settings, role permissions, staff updates and discounts, several carrying an
 * optional manager PIN.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace RalteTor.Edge.Core;

public sealed record SetStartTimeRequest(
    DateTimeOffset StartedAt,
    string? ManagerPin = null);

public sealed record RefundSessionRequest(
    string? Reason = null,
    string? ManagerPin = null,
    string? Pin = null)
{
    /// <summary>
    /// Falls back to Pin when ManagerPin is null, so a request built with only Pin "1" still
    /// reports ManagerPin "1".
    /// </summary>
    public string? ManagerPin { get; init; } = ManagerPin ?? Pin;
}

public sealed record ReopenSessionRequest(
    string? Reason = null,
    string? ManagerPin = null,
    string? Pin = null)
{
    /// <summary>
    /// Uses the same Pin fallback as the refund request.
    /// </summary>
    public string? ManagerPin { get; init; } = ManagerPin ?? Pin;
}

public sealed record DeleteCustomerRequest(
    string? ManagerPin = null,
    string? Reason = null,
    bool Force = false);

/// <summary>
/// Each change value stays an untyped JsonElement keyed by string.
/// </summary>
public sealed record SettingsUpdateRequest(
    IReadOnlyDictionary<string, JsonElement> Changes);

public sealed record UpdateRolePermissionsRequest(
    IReadOnlyList<string> Permissions,
    IReadOnlyList<long>? ReportCategoryIds = null);

public sealed record StaffUpdateRequest(
    string? Name,
    bool? IsActive,
    string? Pin,
    string? ApprovalPin = null,
    bool ClearApprovalPin = false);

public sealed record DiscountInput(
    decimal? Amount,
    decimal? Percent,
    string? Reason,
    bool RolePermit,
    string? ManagerPin);
