/*
 * Holds the support ticket option lists, display labels, length limits and validation for the till
 * client, all as static members with no mutable state. Label lookups go through LabelOf, which
 * returns the raw value when no option matches. Validate checks category, then priority, then
 * subject, then hands the body to ValidateBody, and returns the first Turkish error it finds or
 * null. The rating helpers check a star count and comment, normalize the comment, and render
 * fixed-width star strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Kasa istemcisinin destek talebi katalogu + saf doğrulama.
/// </summary>
public static class SupportTicketCatalog
{
    /// <summary>
    /// CategoryLabel falls back to CategorySupport for a null or empty category. CategoryFeedback
    /// is the only category for which AsksPriority returns false.
    /// </summary>
    public const string CategorySupport = "support";
    public const string CategoryFeedback = "feedback";

    /// <summary>
    /// Validate accepts only these Value strings, with an exact, case-sensitive match, so "Bug" is
    /// rejected.
    /// </summary>
    public static readonly IReadOnlyList<SupportOption> Categories =
    [
        new SupportOption("support", "Destek"),
        new SupportOption("bug", "Hata"),
        new SupportOption("feature_request", "Öneri"),
        new SupportOption("feedback", "Geri Bildirim"),
    ];

    public static readonly IReadOnlyList<SupportOption> Priorities =
    [
        new SupportOption("low", "Düşük"),
        new SupportOption("normal", "Normal"),
        new SupportOption("high", "Yüksek"),
    ];

    public const string DefaultPriority = "normal";
    public const string StatusClosed = "closed";

    /// <summary>Feedback kategorisinde öncelik sorulmaz.</summary>
    public static bool AsksPriority(string? category) => category != CategoryFeedback;

    /// <summary>
    /// The null-forgiving operator holds because a non-empty value falls back to itself and an
    /// empty one maps to "support". For example, null gives "Destek" and "other" gives "other".
    /// </summary>
    public static string CategoryLabel(string? category)
        => LabelOf(Categories, string.IsNullOrEmpty(category) ? CategorySupport : category)!;

    /// <summary>
    /// There is no default here, so a null priority stays null because LabelOf returns the value it
    /// was given.
    /// </summary>
    public static string? PriorityLabel(string? priority) => LabelOf(Priorities, priority);

    /// <summary>Bulut durum etiketi: açık/yanıtlandı/kapalı; bilinmiyorsa ham değer.</summary>
    public static string? CloudStatusLabel(string? status) => status switch
    {
        "open" => "Açık",
        "answered" => "Yanıtlandı",
        "closed" => "Kapalı",
        _ => status,
    };

    public const string ClientName = "kasa";

    /// <summary>İstemci sürüm metni: "kasa &lt;sürüm&gt;".</summary>
    public static string ClientVersion(string? version) => "kasa " + version;

    public const int MaxScreenLength = 100;

    /// <summary>Ekran adını trim eder, boşsa null, uzunsa kırpar.</summary>
    public static string? NormalizeScreen(string? screen)
    {
        // Trimming first turns whitespace-only input into null rather than an empty name.
        var trimmed = screen?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        // The cut is made at 100 characters and then the tail is trimmed, so the result can be
        // shorter. A 105-character name with a space at position 100 comes back as 99 characters.
        return trimmed.Length <= MaxScreenLength
            ? trimmed
            : trimmed.Substring(0, MaxScreenLength).TrimEnd();
    }

    /// <summary>Bulut bildiriminin kapanma türü.</summary>
    public const string NotificationKindClosed = "closed";

    /// <summary>Kapalı talebin satırındaki sönük ipucu.</summary>
    public const string ReopenHint = "Bu talep kapatıldı. Yazarsanız talep yeniden açılır.";

    /// <summary>Okunmamış bulut mesaj bildirimi rozeti.</summary>
    public const string UnreadReplyLabel = "Yeni yanıt";

    public const string PendingLabel = "Gönderilecek";
    public const string SentLabel = "Gönderildi";
    public const string FailedLabel = "Gönderilemedi";

    public const string AuthorTenant = "tenant";
    public const string SupportTeamLabel = "Destek Ekibi";

    /// <summary>Yazar görünüm etiketi: tenant'ın kendi mesajı "Siz", destekten olan "Destek Ekibi".</summary>
    public static string AuthorLabel(string? authorType)
        => authorType == AuthorTenant ? "Siz" : SupportTeamLabel;

    public const int MaxSubjectLength = 120;
    public const int MaxBodyLength = 4000;

    /// <summary>Doğrular; uygunsa null, değilse Türkçe hata metni.</summary>
    public static string? Validate(string? category, string? priority, string? subject, string? body)
    {
        // A null or unknown category fails here, before any other field is checked.
        if (!Categories.Any(option => option.Value == category))
        {
            return "Kategori seçin.";
        }

        // Feedback skips this check, so its priority may be null or any string. A null category
        // never reaches this line.
        if (AsksPriority(category) && !Priorities.Any(option => option.Value == priority))
        {
            return "Öncelik seçin.";
        }

        // Length is measured after trimming. A 125-character subject with 10 leading spaces counts
        // as 115 and passes.
        var trimmedSubject = subject?.Trim() ?? string.Empty;
        if (trimmedSubject.Length == 0)
        {
            return "Konu boş olamaz.";
        }

        if (trimmedSubject.Length > MaxSubjectLength)
        {
            return $"Konu en çok {MaxSubjectLength} karakter olabilir.";
        }

        // The body is checked last, so the caller sees only one message, for the first field that
        // fails.
        return ValidateBody(body);
    }

    /// <summary>Yalnız açıklama doğrulaması — geçerliyse null.</summary>
    public static string? ValidateBody(string? body)
    {
        // This applies the same trim-then-measure rule as the subject, with a limit of 4000.
        var trimmedBody = body?.Trim() ?? string.Empty;
        if (trimmedBody.Length == 0)
        {
            return "Açıklama boş olamaz.";
        }

        if (trimmedBody.Length > MaxBodyLength)
        {
            return $"Açıklama en çok {MaxBodyLength} karakter olabilir.";
        }

        return null;
    }

    public const int MinRating = 1;
    public const int MaxRating = 5;
    public const int MaxRatingCommentLength = 1000;

    /// <summary>A star count from MinRating to MaxRating; zero means none picked yet.</summary>
    public static bool IsValidRating(int rating) => rating >= MinRating && rating <= MaxRating;

    /// <summary>
    /// These texts hard-code 1, 5 and 1000, so they match MinRating, MaxRating and
    /// MaxRatingCommentLength only while those constants keep their values.
    /// </summary>
    public const string RatingOutOfRange = "Puan 1 ile 5 arasında olmalı.";
    public const string RatingCommentTooLong = "Yorum en çok 1000 karakter olabilir.";
    public const string AlreadyRatedText = "Bu talep zaten puanlandı.";
    public const string NotClosedText = "Yalnız kapanmış talepler puanlanabilir.";
    public const string RatingFailedText = "Puan gönderilemedi.";

    /// <summary>Puan + yorum çiftini doğrular; geçerliyse null, değilse Türkçe hata
    /// metni. Yorum boş olabilir, en çok 1000 karakter.</summary>
    public static string? ValidateRating(int rating, string? comment)
    {
        // A rating of 0, meaning no star is picked yet, fails here with RatingOutOfRange.
        if (rating < MinRating || rating > MaxRating)
        {
            return RatingOutOfRange;
        }

        // A null or blank comment is valid, and its length is counted after trimming.
        var trimmed = comment?.Trim() ?? string.Empty;
        return trimmed.Length <= MaxRatingCommentLength ? null : RatingCommentTooLong;
    }

    /// <summary>Yorumu trim + boş→null normalize eder.</summary>
    public static string? NormalizeRatingComment(string? comment)
    {
        var trimmed = comment?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>1-5 puanı: dolu ★ + boş ☆ (her zaman 5 hücre).</summary>
    public static string RatingStars(int rating)
    {
        // Clamping keeps the string at five cells for any input. For example, 3 gives ★★★☆☆, 7
        // gives ★★★★★ and -2 gives ☆☆☆☆☆.
        var filled = Math.Clamp(rating, 0, MaxRating);
        return new string('★', filled) + new string('☆', MaxRating - filled);
    }

    /// <summary>Talep satırındaki puan etiketi: "Puanınız: ★★★★★".</summary>
    public static string RatedLine(int rating) => "Puanınız: " + RatingStars(rating);

    /// <summary>Kısa teşekkür satırı.</summary>
    public static string ThanksLine(int rating) => "Teşekkürler, puanınız: " + RatingStars(rating);

    /// <summary>
    /// This returns the label of the first option whose Value equals the input, so unknown or null
    /// codes are shown as they stand.
    /// </summary>
    private static string? LabelOf(IReadOnlyList<SupportOption> options, string? value)
        => options.FirstOrDefault(option => option.Value == value)?.Label ?? value;
}
