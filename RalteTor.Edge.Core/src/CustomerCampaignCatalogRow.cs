using System;

namespace RalteTor.Edge.Core;

/// <summary>
/// Read-only snapshot of a promotion campaign with computed local eligibility.
/// </summary>
/// <param name="Id">Cloud campaign id.</param>
/// <param name="Name">Display name.</param>
/// <param name="Type">Campaign type as reported by the cloud.</param>
/// <param name="DiscountPercent">Discount percentage.</param>
/// <param name="DaysOfWeek">Days of week the campaign applies; null = every day.</param>
/// <param name="StartTime">Daily start time; null = no time window.</param>
/// <param name="EndTime">Daily end time; null = no time window.</param>
/// <param name="StartsOn">Earliest moment the campaign is active; null = no start gate.</param>
/// <param name="EndsOn">Latest moment the campaign is active; null = no end gate.</param>
/// <param name="StacksWithVisitDiscount">Whether the campaign discount may stack with the visit-level discount.</param>
/// <param name="Eligibility">Local eligibility classification.</param>
/// <param name="EligibilityReason">Human-readable reason for the eligibility verdict.</param>
public sealed record CustomerCampaignCatalogRow(
    long Id,
    string Name,
    string Type,
    decimal DiscountPercent,
    string? DaysOfWeek,
    string? StartTime,
    string? EndTime,
    DateTimeOffset? StartsOn,
    DateTimeOffset? EndsOn,
    bool StacksWithVisitDiscount,
    string Eligibility,
    string? EligibilityReason);
