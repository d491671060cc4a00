/*
 * Immutable pairing outcome with token and HMAC secret, unlike AccountPairResult, which has none.
 */
namespace RalteTor.Edge.Shared;

public sealed record PairResult(string EdgeToken, string HmacSecret, long TenantId, long BranchId);
