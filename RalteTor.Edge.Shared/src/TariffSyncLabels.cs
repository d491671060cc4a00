/*
 * Maps raw sync state strings to short labels and longer explanations, treating any unknown state
 * as up to date. It also reduces a cloud rejection to a single sentence that can be displayed.
 */
using System;

namespace RalteTor.Edge.Shared;

public static class TariffSyncLabels
{
    public const string UpToDate = "Güncel";
    public const string Pending = "Senkron bekliyor";
    public const string Syncing = "Senkronize ediliyor";
    public const string Conflict = "Çakışma var";
    public const string Failed = "Senkron hatası";
    public const string LocalChange = "Yerel değişiklik";

    public const int RejectionSentenceMaxLength = 160;

    public static string Describe(string syncState) => syncState switch
    {
        "conflict" => Conflict,
        "failed" => Failed,
        "syncing" => Syncing,
        "pending" => Pending,
        _ => UpToDate,
    };

    public static string RejectionSentence(string errorCode, string? message)
    {
        var raw = message?.Trim();
        // Only a validation_failed code with message text shows the cloud's own words; text
        // starting with '<', '[' or '{' looks like markup or JSON, so it falls back to the generic
        // sentence.
        if (errorCode != "validation_failed" || string.IsNullOrEmpty(raw) || raw[0] is '<' or '[' or '{')
        {
            return "Cloud bu değişikliği kabul etmedi.";
        }

        // Splitting on a null separator array splits on whitespace, so runs of spaces, tabs and
        // newlines collapse into single spaces.
        var sentence = string.Join(' ', raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Longer sentences keep their first 159 characters, drop trailing spaces and gain "…", so
        // the result never exceeds 160: a 200-character sentence becomes 159 characters plus the
        // ellipsis.
        return sentence.Length > RejectionSentenceMaxLength ? sentence[..(RejectionSentenceMaxLength - 1)].TrimEnd() + "…" : sentence;
    }

    public static string Explain(string syncState) => syncState switch
    {
        "conflict" => "Bu tarife için cihaz ile cloud arasında fark var.",
        "failed" => "Cloud bu tarifenin son değişikliğini kabul etmedi; kasa kendi kaydıyla çalışıyor, sorun çözülene kadar sonraki değişiklikler bekliyor ve cloud güncellemeleri bu tarifeye uygulanmıyor.",
        "syncing" => "Bu tarifenin değişiklikleri şu anda cloud'a gönderiliyor.",
        "pending" => "Bu tarifenin değişiklikleri cloud'a gönderilmeyi bekliyor.",
        _ => "Bu tarife cloud ile aynı.",
    };
}
