/*
 * Immutable record describing one device service job: its customer, device, status, costs, payment
 * flag and received, ready and delivered times.
 */
namespace RalteTor.Edge.Shared;

/// <summary>
/// Only the first six parameters are required; later ones default to null, and IsPaid defaults to
/// false.
/// </summary>
public sealed record DeviceServiceDto(
    long Id,
    string ServiceNo,
    string TrackingToken,
    string CustomerName,
    string DeviceName,
    string Status,
    string? CustomerPhone = null,
    string? DeviceType = null,
    string? SerialNumber = null,
    string? Problem = null,
    decimal? EstimatedCost = null,
    decimal? FinalCost = null,
    bool IsPaid = false,
    DateTimeOffset? ReceivedAt = null,
    DateTimeOffset? ReadyAt = null,
    DateTimeOffset? DeliveredAt = null,
    string? Notes = null,
    long? EdgeDeviceId = null,
    string? EdgeLocalUuid = null);
