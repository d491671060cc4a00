/*
 * Records for moving gamepad asset data: a read-side view with table and open-service details, and
 * a create request.
 */
namespace RalteTor.Edge.Shared;

public sealed record GamepadAssetViewDto(
    long Id,
    string AssetCode,
    string Model,
    long? AssignedTableId,
    string? AssignedTableName,
    string Status,
    string? Condition,
    string? Notes,
    DateTimeOffset? LastCountedAt,
    int OpenServiceCount);

/// <summary>
/// Only AssetCode is non-nullable; every other create field may be null.
/// </summary>
public sealed record GamepadAssetCreateDto(
    string AssetCode,
    string? Model,
    long? AssignedTableId,
    string? Status,
    string? Condition,
    string? Notes);
