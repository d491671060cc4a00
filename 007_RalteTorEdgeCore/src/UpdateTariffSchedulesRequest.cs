using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// ClearPlan defaults to false, so callers that omit it send only the schedule list.
/// </summary>
public sealed record UpdateTariffSchedulesRequest(List<TariffScheduleDraft> Schedules, bool ClearPlan = false);
