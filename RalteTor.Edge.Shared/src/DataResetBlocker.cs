using System.Collections.Generic;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Veri sıfırlamayı engelleyen bir durum: kod, mesaj ve isteğe bağlı ayrıntı satırları.
/// </summary>
public sealed record DataResetBlocker(string Code, string Message, IReadOnlyList<string>? Detail = null);

/// <summary>
/// CurrentGeneration and DeviceGeneration default to zero, so a zero here may mean the value was
/// simply not set.
/// </summary>
public sealed record DataResetPendingResult(
    bool Ok,
    bool Pending,
    string? ResetId = null,
    long? Generation = null,
    bool? ResetCustomerWallets = null,
    long CurrentGeneration = 0,
    long DeviceGeneration = 0,
    string? Error = null);
