using System;
using System.Collections.Generic;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Onay kodu belirleme çağrısının sonucu; başarısızlıkta HTTP durum kodu, hata kodu,
/// mesaj ve alan bazlı hatalar taşınır.
/// </summary>
public sealed record ApprovalCodeSetResult(
    bool Ok,
    int StatusCode = 0,
    string? Error = null,
    string? Message = null,
    DateTimeOffset? SetAt = null,
    IReadOnlyDictionary<string, string[]>? FieldErrors = null);
