using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace RalteTor.Edge.Shared;

/// <summary>Recorded Cloud upload status of one attachment, read back from the ticket endpoints.</summary>
public sealed record SupportCloudAttachment(
    long Id,
    string Format,
    int Width,
    int Height,
    long SizeBytes,
    bool Expired);

/// <summary>One resolved image, what the support service actually prepared. Not what the
/// client said it would.</summary>
public sealed record SupportAttachmentPayload(string AttachmentUuid, string Format, byte[] Bytes);

/// <summary>
/// Duplicate may be true alongside Ok. RetryAfter and HttpStatus are optional, so callers must
/// handle them being null.
/// </summary>
public sealed record SupportCloudUploadResult(
    bool Ok,
    bool Duplicate = false,
    long? AttachmentId = null,
    string? Error = null,
    string? Code = null,
    string? Message = null,
    TimeSpan? RetryAfter = null,
    int? HttpStatus = null);

public sealed record SupportCloudImageResult(
    bool Ok,
    byte[]? Bytes,
    string? Format,
    string? Error = null,
    string? Message = null);

/// <summary>
/// What a support image is allowed to be, and what it will say about itself.
///
/// Only PNG and JPEG are recognised, and the count, byte and edge limits come from the policy the
/// server hands out. Everything that is shown stores its dimensions. Nothing is displayed by
/// assuming every picture is square.
/// </summary>
public static class SupportAttachmentCatalog
{
    public const string FormatPng = "png";
    public const string FormatJpeg = "jpeg";

    private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
    /// <summary>
    /// Only the first three bytes are compared here, so a truncated JPEG still passes this check
    /// and is rejected later by the dimension read.
    /// </summary>
    private static readonly byte[] JpegSignature = { 0xFF, 0xD8, 0xFF };

    /// <summary>
    /// Read from the bytes, never from a file name. A photo saved as "screenshot.jpg" is still the
    /// photo. Null means neither a PNG nor a JPEG, and it is refused.
    /// </summary>
    public static string? DetectFormat(ReadOnlySpan<byte> bytes)
    {
        // PNG is tested first. The two signatures differ in their first byte, so the order never
        // changes the result.
        if (bytes.StartsWith(PngSignature)) return FormatPng;
        if (bytes.StartsWith(JpegSignature)) return FormatJpeg;
        return null;
    }

    /// <summary>
    /// Any format other than "png" maps to JPEG, so callers should pass only values produced by the
    /// detector.
    /// </summary>
    public static string MimeType(string format) =>
        format == FormatPng ? "image/png" : "image/jpeg";

    /// <summary>What a downloaded attachment should be called. Built from the format, not taken from
    /// anything typed.</summary>
    public static string Extension(string format) =>
        format == FormatPng ? "png" : "jpg";

    // The reasons below are shown to the operator. They are calm and they say what to do next.
    public const string ScreenshotWarning = "Ekran görüntüsünde müşteri adı/telefonu varsa ekip görebilir.";

    // The operator sees what the device looks like, not Cloud's vocabulary.
    public const string PendingNote = "Ekler gönderiliyor";
    public const string FailedNote = "Ek gönderilemedi";
    public const string ExpiredText = "Ekin saklama süresi doldu.";

    public const string InvalidType = "Yalnız PNG ya da JPEG görsel eklenebilir.";
    public const string Unreadable = "Görsel okunamadı, dosya bozuk olabilir.";
    public const string DimensionsTooLarge = "Görselin boyutları çok büyük.";
    public const string Unavailable = "Görsel eki şu an eklenemiyor: bulut bu kasadan görsel kabul etmiyor.";

    /// <summary>Limits on a source picture before anything is cut: its size in bytes, its longest
    /// edge and its pixel count.</summary>
    public const long MaxSourceBytes = 20 * 1024 * 1024;
    public const int MaxSourceEdge = 8_000;
    public const long MaxSourcePixels = 16_000_000;

    /// <summary>Shown when a source file is larger than <see cref="MaxSourceBytes"/>.</summary>
    public static readonly string SourceTooLarge = $"Dosya çok büyük; en çok {MaxSourceBytes / (1024 * 1024)} MB'lık bir görsel seçin.";

    /// <summary>
    /// Position is printed as given, so callers pass a number counted from one.
    /// </summary>
    public static string RefusedImage(int position, string reason) => $"{position}. görsel eklenemedi: {reason}";

    public static string TooMany(SupportAttachmentsDto policy) =>
        $"Bir mesaja en fazla {policy.MaxPerMessage} görsel eklenebilir.";

    public static string TicketLimit(SupportAttachmentsDto policy) =>
        $"Bu talebe en fazla {policy.MaxPerTicket} görsel eklenebilir.";

    /// <summary>
    /// Integer division rounds down. With MaxBytes at 5.5 MB the message says 5 MB.
    /// </summary>
    public static string TooLarge(SupportAttachmentsDto policy) =>
        $"Görsel en fazla {policy.MaxBytes / (1024 * 1024)} MB olabilir.";

    /// <summary>How many the gallery may show at once: what still fits under the pick cap and
    /// under the ticket's remaining room. Both already counted, so the dialog is exactly the page.</summary>
    public static int Room(SupportAttachmentsDto policy, int alreadyOnTicket) =>
        Math.Max(0, Math.Min(policy.MaxPerMessage, policy.MaxPerTicket - alreadyOnTicket));

    public static string? ValidateCount(int incoming, int alreadyOnTicket, SupportAttachmentsDto policy)
    {
        // An empty pick is never an error, even when the ticket is already at or over its cap.
        if (incoming == 0) return null;
        // The ticket cap is checked before the per-message cap, so an oversize pick on a nearly
        // full ticket reports the ticket limit.
        if (alreadyOnTicket + incoming > policy.MaxPerTicket) return TicketLimit(policy);
        return incoming > policy.MaxPerMessage ? TooMany(policy) : null;
    }

    /// <summary>
    /// What one finished image is checked against: format, byte size, readable dimensions and the
    /// policy's longest edge.
    ///
    /// It runs on the prepared image rather than on the source, because a source picture can
    /// legitimately have a longer edge than the policy allows. Judging the downscaled thing is what
    /// lets an operator attach their own screenshot at all.
    /// </summary>
    public static string? ValidatePrepared(ReadOnlySpan<byte> bytes, SupportAttachmentsDto policy)
    {
        var detected = DetectFormat(bytes);
        if (detected is null || !Accepts(policy, detected))
            return InvalidType;
        if (bytes.Length > policy.MaxBytes)
            return TooLarge(policy);

        // Zero or negative dimensions count as unreadable, as does a failed header read. This
        // keeps the edge check below from passing an image it could not measure.
        if (!ReceiptLogoDataUrl.TryReadDimensions(bytes, out var width, out var height) || width <= 0 || height <= 0)
            return Unreadable;
        // Only the longest edge is compared, so a 4000 by 100 strip fails a 2048 limit even though
        // its pixel count is small.
        return Math.Max(width, height) > policy.MaxLongEdge ? DimensionsTooLarge : null;
    }

    /// <summary>
    /// A policy with a null or empty format list accepts every detected format. Matching is
    /// ordinal, so the listed names must be exactly "png" or "jpeg".
    /// </summary>
    public static bool Accepts(SupportAttachmentsDto policy, string format) =>
        policy.Formats is not { Count: > 0 } || policy.Formats.Contains(format, StringComparer.Ordinal);

    /// <summary>
    /// Null when it is not base64 at all or decodes to nothing, so a corrupt draft is dropped at the
    /// door rather than waking the service.
    /// </summary>
    public static byte[]? DecodeBase64(string? dataBase64)
    {
        if (string.IsNullOrEmpty(dataBase64)) return null;
        // Base64 yields at most three bytes per four characters, so this bound holds every decode.
        // Whitespace is allowed between characters, which can only make the real output shorter.
        // For 8 characters the buffer is 9 bytes and the decode needs at most 6.
        var buffer = new byte[(dataBase64.Length / 4) * 3 + 3];
        // A false result or a zero length both give null, so an empty or corrupt draft never
        // reaches the service.
        return Convert.TryFromBase64String(dataBase64, buffer, out var length) && length > 0
            ? buffer[..length]
            : null;
    }
}
