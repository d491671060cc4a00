/*
 * Immutable records carry gamepad asset data for editing one asset, creating a batch, sending a
 * unit to repair and receiving it back, and viewing a repair record. They hold values only, with
 * no validation or behavior.
 */
using System;

namespace RalteTor.Edge.Shared
{
    // RALTETOR EDGE — Gamepad Management DTOs
    // ════════════════════════════════════════════════════════════════════════

    public sealed record GamepadAssetUpdateDto(
        string AssetCode,
        string Model,
        long? AssignedTableId,
        string Status,
        string Condition,
        string? Notes
    );

    /// <summary>
    /// Holds only the inputs for a batch; how Prefix, StartNo and Count become asset codes is
    /// decided by whatever consumes it.
    /// </summary>
    public sealed record GamepadBatchCreateDto(
        string Prefix,
        int StartNo,
        int Count,
        string Model,
        string Status,
        long? StartTableId
    );

    public sealed record GamepadSendToServiceDto(
        string IssueDescription,
        string RepairVendor,
        decimal EstimatedCost,
        string? Notes
    );

    public sealed record GamepadReturnFromServiceDto(
        decimal ActualCost,
        string ReturnCondition,
        string NewStatus,
        long? AssignTableId,
        string? Notes
    );

    /// <summary>
    /// ReturnDate is nullable, so a record can hold a sent date with no return date set.
    /// </summary>
    public sealed record GamepadServiceRecordViewDto(
        long Id,
        long GamepadAssetId,
        string GamepadCode,
        string GamepadModel,
        string IssueDescription,
        string RepairVendor,
        DateTimeOffset SentDate,
        DateTimeOffset? ReturnDate,
        decimal Cost,
        string Status,
        string? Notes
    );
}
