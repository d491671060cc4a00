using System.Text.Json.Serialization;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// ClearPlan (sent as "clear") defaults to false, so callers that omit it send only the schedule list.
/// </summary>
public sealed record UpdateTariffSchedulesRequest(List<TariffScheduleDraft> Schedules, [property: JsonPropertyName("clear")] bool ClearPlan = false);
