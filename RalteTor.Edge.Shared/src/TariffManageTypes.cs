/*
 * Immutable records for form results, field visibility, per-field errors and badges shown in the
 * tariff screens.
 */
using System.Collections.Generic;

namespace RalteTor.Edge.Shared;

public sealed record TariffFormResult(TariffDraft? Draft, IReadOnlyList<TariffFieldError> Errors)
{
    /// <summary>
    /// Both parts are needed: a draft that still has errors is not Ok.
    /// </summary>
    public bool Ok => Draft is not null && Errors.Count == 0;
}

public sealed record TariffFieldVisibility(string RateLabel, bool ShowDuration, bool ShowIncrement, bool ShowSchedulePlan);

public sealed record TariffFieldError(string Field, string Message);

public sealed record TariffBadge(string Text, TariffBadgeTone Tone);
