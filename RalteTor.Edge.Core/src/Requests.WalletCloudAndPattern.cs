/*
 * Immutable positional records carry the inputs for wallet top-ups and adjustments, PIN checks,
 * cloud pairing, data reset and pattern login, and they compare by value rather than by reference.
 */
namespace RalteTor.Edge.Core;

public sealed record TopUpRequest(decimal Amount, string Method, string ManagerPin, string? IdempotencyKey = null, string? Note = null);
public sealed record BalanceAdjustRequest(decimal Delta, string Reason, string ManagerPin, string? IdempotencyKey = null);
public sealed record VerifyOverrideRequest(string Pin);

public sealed record CloudPairRequest(string BaseUrl, string Email, string Password, string DeviceName);
public sealed record CloudUnpairRequest(bool Force = false);

/// <summary>
/// ResetCustomerWallets and IdempotencyKey are optional and default to false and null when a caller
/// omits them.
/// </summary>
public sealed record DataResetRequest(
    string Email,
    string Password,
    string ManagerPin,
    bool ResetCustomerWallets = false,
    string? IdempotencyKey = null);

public sealed record PatternLoginRequest(string Pattern);
public sealed record PatternSetRequest(string Pin, string Pattern);
