/*
 * Request records for creating a device service job with only customer and device names required,
 * for changing its status with an optional note and final cost, and for marking it paid.
 */
namespace RalteTor.Edge.Core;

public sealed record CreateDeviceServiceRequest(string CustomerName, string DeviceName, string? CustomerPhone = null, string? DeviceType = null, string? SerialNumber = null, string? Problem = null, decimal? EstimatedCost = null, string? Notes = null);
public sealed record DeviceServiceStatusRequest(string Status, string? Note = null, decimal? FinalCost = null);
/// <summary>
/// IsPaid travels in JSON as "paid".
/// </summary>
public sealed record DeviceServicePaidRequest([property: System.Text.Json.Serialization.JsonPropertyName("paid")] bool IsPaid);
