namespace RalteTor.Edge.Shared;

/// <summary>
/// Resultado do pareamento por conta (email+senha): tenant, id do dispositivo
/// e token bruto devolvidos pelo cloud. Sem segredo HMAC.
/// </summary>
public sealed record AccountPairResult(
    bool Ok,
    int StatusCode,
    string? Error,
    string? EdgeToken,
    long TenantId,
    string? TenantName,
    long DeviceId,
    string? DeviceName,
    long BranchId);
