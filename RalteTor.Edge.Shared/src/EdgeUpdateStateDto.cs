using System;

namespace RalteTor.Edge.Shared;

// Edge güncelleme durumunun istemci↔edge HTTP sınırındaki gövdesi: indirilmiş (staged)
// sürüm ve son kurulum denemesinin sonucu.
public sealed record EdgeUpdateStateDto(
    string? StagedVersion,
    DateTimeOffset? LastInstallAttemptAt,
    string? LastInstallResult,
    string? LastInstallError,
    int Attempts = 0,
    int MaxAttempts = 0);
