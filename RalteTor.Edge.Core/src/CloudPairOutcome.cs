/*
 * Carries a cloud pairing result: success flag, error, tenant and device names.
 */
namespace RalteTor.Edge.Core;
public sealed record CloudPairOutcome(bool Ok, string? Error, string? TenantName, string? DeviceName);
