using System.Text.Json.Serialization;

namespace RalteTor.Edge.Core;

public sealed record TableStatusRequest(string Status, string? ManagerPin = null, string? Reason = null);
/// <summary>
/// Delta (sent as "points") is signed, so one request shape both adds and removes points. The optional key can tag a
/// repeated submission.
/// </summary>
public sealed record AdjustPointsRequest([property: JsonPropertyName("points")] int Delta, string? Reason = null, string? ManagerPin = null, string? IdempotencyKey = null);
