/*
 * Immutable record reporting tenant access state, plan limits, usage counts and feature lists.
 */
namespace RalteTor.Edge.Shared;

/// <summary>
/// Plan fields and limits are nullable, usage counts are not, and PendingPayment defaults to null
/// when omitted.
/// </summary>
public sealed record LicenseStatusDto(
    bool TenantActive,
    bool AccessValid,
    string AccessSource,
    string State,
    DateTimeOffset? EffectiveStartsAt,
    DateTimeOffset? EffectiveEndsAt,
    long? SubscriptionId,
    string? BillingCycle,
    long? PlanId,
    string? PlanName,
    int? MaxTables,
    int? MaxUsers,
    int TablesUsed,
    int UsersUsed,
    IReadOnlyList<string> FeatureKeys,
    IReadOnlyList<string> FeatureLabels,
    PendingPaymentDto? PendingPayment = null);
