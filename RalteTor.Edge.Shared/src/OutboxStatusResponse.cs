using System;

namespace RalteTor.Edge.Shared;

// Atlanan drop'lar (EventType, Reason) başına tek gruplanmış bir satır olarak taşınır.
public sealed record OutboxSkippedDetailDto(
    string EventType,
    string Reason,
    int Count,
    DateTimeOffset FirstAt,
    DateTimeOffset LastAt);

// Atlama nedenini plain-language bir kategoriye çevirir. Eski cümleleri de karşılayabilmek
// için `StartsWith` kullanılır (tam eşitlik değil). `Label()` kategorinin etiketini üretir.
public static class OutboxSkipCategory
{
    public const string Rejected     = "rejected";      // bulut kabul ETMEDİ
    public const string RetryBudget  = "retry_budget";  // retry bütçesi doldu/tükendi
    public const string ClientError  = "client_error";  // bulut isteği REDDETTİ
    public const string Other        = "other";         // bilinmeyen/yeni sebep

    public const int MaxGroups = 20;

    /// <summary>
    /// Gösterilecek atlama nedeninin en fazla kaç karakter tutulacağı; daha uzun ve çok
    /// satırlı metinler tek satıra indirilip bu tavanda "…" ile kırpılır.
    /// </summary>
    public const int MaxReasonLength = 140;

    public static string Shorten(string? lastError, string skipReason)
    {
        // A non-blank lastError wins over skipReason; only if both are blank does the text fall
        // back to the Other label.
        var raw = string.IsNullOrWhiteSpace(lastError) ? skipReason : lastError;
        if (string.IsNullOrWhiteSpace(raw)) return Label(Other);
        var flat = raw.ReplaceLineEndings(" ").Trim();
        // Keeps the total at MaxReasonLength: 139 characters plus the ellipsis gives 140, so a
        // 200-character error comes back 140 long.
        return flat.Length <= MaxReasonLength ? flat : flat[..(MaxReasonLength - 1)] + "…";
    }

    public static string From(string? skipReason)
    {
        if (skipReason is null) return Other;
        // Prefix checks run in order and ignore case, so "Cloud rejected: 409" maps to Rejected; a
        // null or unmatched reason maps to Other.
        if (skipReason.StartsWith("cloud rejected", StringComparison.OrdinalIgnoreCase)) return Rejected;
        if (skipReason.StartsWith("retry bütçesi", StringComparison.OrdinalIgnoreCase)) return RetryBudget;
        if (skipReason.StartsWith("bulut istemci", StringComparison.OrdinalIgnoreCase)) return ClientError;
        return Other;
    }

    /// <summary>
    /// Any value outside the three known categories, including Other, gets the unknown-reason
    /// label.
    /// </summary>
    public static string Label(string category) => category switch
    {
        Rejected    => "Bulut kabul etmedi",
        RetryBudget => "Deneme hakkı doldu",
        ClientError => "Bulut isteği reddetti",
        _           => "Bilinmeyen neden"
    };
}
