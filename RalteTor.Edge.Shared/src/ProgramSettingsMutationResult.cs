namespace RalteTor.Edge.Shared;

/// <summary>
/// Program ayarı yazma çağrısının sonucu: sonuç türü, HTTP durum kodu ve sunucunun
/// döndürdüğü ayrıntılar (kod, mesaj, revizyon, program JSON'u, bekleme ve kalan deneme).
/// </summary>
public sealed record ProgramSettingsMutationResult(
    ProgramSettingsOutcome Outcome,
    int StatusCode,
    string? Code = null,
    string? Message = null,
    int? Revision = null,
    string? ProgramJson = null,
    int? RetryAfterSeconds = null,
    int? RemainingAttempts = null);
