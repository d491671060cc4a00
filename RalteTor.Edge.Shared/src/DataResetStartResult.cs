namespace RalteTor.Edge.Shared;

/// <summary>Outcome of starting a data reset, with any blockers that
/// prevented it.</summary>
public sealed record DataResetStartResult(
    bool Ok,
    string? ResetId = null,
    long? Generation = null,
    bool AlreadyRunning = false,
    int StatusCode = 0,
    string? Error = null,
    string? Message = null,
    IReadOnlyList<DataResetBlocker>? Blockers = null);
