namespace RalteTor.Edge.Shared;

using System;
using System.Collections.Generic;
using System.Text.Json;

/// <summary>
/// The receipt-header editor policy, shared by the panel and kasa copies. Merges the fields a
/// surface changed onto the freshest settings at save time, computes the minimal change set, and
/// parses the returned <see cref="SettingsView"/>.
/// </summary>
public static class ReceiptHeaderEdit
{
    /// <summary>The web-default serializer options used to read the saved view.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The form merged onto <paramref name="current"/>: a field takes the form's value only
    /// when it differs from <paramref name="previous"/>; every other field keeps the current value.</summary>
    public static ReceiptHeaderForm Merge(SettingsView previous, SettingsView current, ReceiptHeaderForm form)
    {
        // Changes are measured against the view the form was rendered from, so a field the
        // operator left alone cannot overwrite a newer value saved elsewhere meanwhile.
        var changes = Changes(previous, form.BusinessName, form.Address, form.Phone, form.Logo);
        return new ReceiptHeaderForm(
            changes.ContainsKey("business_name") ? form.BusinessName : current.BusinessName ?? string.Empty,
            changes.ContainsKey("address") ? form.Address : current.BusinessAddress ?? string.Empty,
            changes.ContainsKey("phone") ? form.Phone : current.BusinessPhone ?? string.Empty,
            changes.ContainsKey("receipt_logo") ? form.Logo : current.ReceiptLogo);
    }

    /// <summary>The <see cref="SettingsView"/> from a settings-save body —
    /// <c>{ "view": … }</c> — or null for any other body.</summary>
    public static SettingsView? SavedView(string responseBody)
    {
        // Any unparsable, non-object or view-less body yields null instead of throwing.
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("view", out var view)
                    ? JsonSerializer.Deserialize<SettingsView>(view, Json)
                    : null;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>The minimal settings-save body from the rendered view and the form: only fields that
    /// differ after trimming, so saving untouched text (whitespace, <c>null</c> vs <c>""</c> on an
    /// optional field) is a no-op and never touches the logo.</summary>
    public static Dictionary<string, object?> Changes(
        SettingsView view, string? businessName, string? address, string? phone, string? receiptLogo)
    {
        var changes = new Dictionary<string, object?>(StringComparer.Ordinal);
        var name = businessName?.Trim() ?? string.Empty;
        // The business name is required, so it is compared and sent trimmed, never as null; a null
        // view name counts as empty.
        if (!string.Equals(name, view.BusinessName ?? string.Empty, StringComparison.Ordinal))
        {
            changes["business_name"] = name;
        }

        // For address and phone, null, empty and whitespace all mean absent, so switching between
        // them sends nothing.
        AddOptional(changes, "address", address, view.BusinessAddress);
        AddOptional(changes, "phone", phone, view.BusinessPhone);

        // A blank logo control never clears a logo the view omitted; only a new data URL replaces it.
        var logo = string.IsNullOrEmpty(receiptLogo) ? null : receiptLogo;
        // A blank control only sends a logo removal when the view really had no logo omitted; an
        // omitted, oversized panel logo is left alone.
        if (!string.Equals(logo, view.ReceiptLogo, StringComparison.Ordinal)
            && (logo is not null || !view.ReceiptLogoOmitted))
        {
            changes["receipt_logo"] = logo;
        }

        return changes;
    }

    public static Dictionary<string, object?> Changes(SettingsView view, ReceiptHeaderForm form) =>
        Changes(view, form.BusinessName, form.Address, form.Phone, form.Logo);

    private static void AddOptional(
        Dictionary<string, object?> changes, string cloudKey, string? typed, string? current)
    {
        // A blanked optional field is sent as null, which clears it.
        var normalized = string.IsNullOrWhiteSpace(typed) ? null : typed.Trim();
        if (!string.Equals(normalized, string.IsNullOrWhiteSpace(current) ? null : current.Trim(), StringComparison.Ordinal))
        {
            changes[cloudKey] = normalized;
        }
    }
}

/// <summary>The receipt-header form's submitted values.</summary>
public sealed record ReceiptHeaderForm(string BusinessName, string Address, string Phone, string Logo);

/// <summary>
/// Validates, decodes and reads the dimensions of the receipt logo, kept as a PNG or JPEG data URL.
/// The data URL length, the decoded file size and the pixel dimensions are capped. PNG dimensions come
/// from IHDR; JPEG dimensions come from the first frame marker found by a bounded marker scan.
/// </summary>
public static class ReceiptLogoDataUrl
{
    /// <summary>
    /// The prefixes are matched ordinally and case-sensitively; other image types or casing are
    /// rejected.
    /// </summary>
    public const string PngPrefix = "data:image/png;base64,";
    public const string JpegPrefix = "data:image/jpeg;base64,";

    /// <summary>The longest data URL accepted; the length is checked before decoding.</summary>
    public const int MaxLength = 280_000;

    /// <summary>The largest logo file accepted, in bytes.</summary>
    public const int MaxFileBytes = 204_800;

    /// <summary>The pixel bound for each side of the logo.</summary>
    public const int MaxSidePixels = 4096;

    /// <summary>16 megapixels.</summary>
    public const long MaxPixels = 16_000_000L;

    /// <summary>The operator-facing notice when the panel's logo is larger than the kasa accepts and
    /// the receipt prints without it.</summary>
    public const string OmittedNotice = "Paneldeki logo kasanın"
        + " sınırından büyük; fiş logosuz basılır. Logoyu panelden küçültün.";

    /// <summary>Null when the data URL is a supported, readable logo within the limits; otherwise the
    /// Turkish text describing the problem.</summary>
    public static string? Validate(string dataUrl)
    {
        // The length is checked first so an oversized string is never decoded.
        if (dataUrl.Length > MaxLength)
        {
            return "Fiş logosu çok büyük; en çok 200 KB'lık bir PNG ya da JPEG seçin.";
        }
        if (!dataUrl.StartsWith(PngPrefix, StringComparison.Ordinal)
            && !dataUrl.StartsWith(JpegPrefix, StringComparison.Ordinal))
        {
            return "Fiş logosu PNG ya da JPEG olmalı.";
        }
        return TryGetBytes(dataUrl, out var bytes)
            ? DimensionProblem(bytes)
            : "Fiş logosu okunamadı; dosya bozuk ya da PNG/JPEG değil.";
    }

    /// <summary>The decoded file bytes of a supported data URL — no whitespace, standard alphabet
    /// only — whose bytes begin with the format's signature.</summary>
    public static bool TryGetBytes(string dataUrl, out byte[] bytes)
    {
        // On any failure the out bytes stay empty, never partial.
        bytes = [];
        if (string.IsNullOrEmpty(dataUrl) || dataUrl.Length > MaxLength)
        {
            return false;
        }

        (string Prefix, byte[] Signature) pair;
        if (dataUrl.StartsWith(PngPrefix, StringComparison.Ordinal))
        {
            pair = (PngPrefix, PngSignature);
        }
        else
        {
            pair = dataUrl.StartsWith(JpegPrefix, StringComparison.Ordinal)
                ? (JpegPrefix, JpegSignature)
                : (null, null);
        }

        if (pair.Prefix is not { } prefix || pair.Signature is not { } signature)
        {
            return false;
        }

        ReadOnlySpan<char> payload = dataUrl.AsSpan(prefix.Length);
        if (!IsStrictBase64(payload))
        {
            return false;
        }

        // The buffer is sized for the unpadded payload length; padding only makes the decoded
        // output shorter.
        var decoded = new byte[(payload.Length / 4) * 3];
        // Too few decoded bytes to hold the signature count as unreadable.
        if (!Convert.TryFromBase64Chars(payload, decoded, out var written) || written < signature.Length)
        {
            return false;
        }

        bytes = decoded[..written];
        return bytes.AsSpan(0, signature.Length).SequenceEqual(signature);
    }

    /// <summary>The dimension problem for decoded PNG/JPEG bytes: null when the dimensions are
    /// readable, positive and within both the per-side and pixel caps; otherwise the Turkish text to
    /// show.</summary>
    public static string? DimensionProblem(ReadOnlySpan<byte> image) =>
        TryReadDimensions(image, out var width, out var height)
        && width > 0 && height > 0
        && width <= MaxSidePixels && height <= MaxSidePixels
        && (long)width * height <= MaxPixels
            ? null
            : TryReadDimensions(image, out width, out height)
                ? $"Logo çok büyük ({width}×{height} piksel); en çok {MaxSidePixels}×{MaxSidePixels} ve 16 megapiksel olabilir."
                : "Logonun boyutu okunamadı; dosya bozuk olabilir.";

    /// <summary>Reads the IHDR dimensions of a PNG or the first frame marker's dimensions of a JPEG.
    /// Returns false when the signature is unknown, the header is too short, or the marker scan ends
    /// at an end-of-image, start-of-scan or malformed segment before any frame marker.</summary>
    public static bool TryReadDimensions(ReadOnlySpan<byte> image, out int width, out int height)
    {
        // The PNG IHDR check needs 24 bytes: signature 8, length 4, type 4, then width and height
        // at offsets 16 and 20.
        width = height = 0;
        if (image.StartsWith(PngSignature))
        {
            if (image.Length < 24 || !image.Slice(12, 4).SequenceEqual(IhdrType))
            {
                return false;
            }
            // Read as signed, so a value with the high bit set comes out negative and fails the
            // positive check in DimensionProblem.
            width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(image.Slice(16, 4));
            height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(image.Slice(20, 4));
            return true;
        }

        if (!image.StartsWith(JpegSignature))
        {
            return false;
        }
        var scanIndex = 2;
        // The scan needs a marker pair plus a 2-byte length; a truncated file ends the loop with
        // false.
        while (scanIndex + 4 <= image.Length)
        {
            if (image[scanIndex] != 0xFF)
            {
                return false;
            }
            var marker = image[scanIndex + 1];
            // A repeated 0xFF is fill padding before the real marker byte, so it is skipped one
            // byte at a time.
            if (marker is 0xFF)
            {
                scanIndex++;
                continue;
            }

            // Standalone markers carry no length field.
            if (marker is >= 0xD0 and <= 0xD7 or 0x01)
            {
                scanIndex += 2;
                continue;
            }
            // EOI and SOS: no frame dimensions were found before either terminal structure.
            if (marker is 0xD9 or 0xDA)
            {
                return false;
            }

            var segmentLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(
                image.Slice(scanIndex + 2, 2));
            // C4, C8 and CC are excluded from the frame markers; a frame marker's height and width
            // follow the length and one precision byte.
            if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
            {
                if (scanIndex + 9 > image.Length)
                {
                    return false;
                }
                height = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(
                    image.Slice(scanIndex + 5, 2));
                width = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(
                    image.Slice(scanIndex + 7, 2));
                return true;
            }
            // A length under 2 cannot cover its own length field and would stall the scan, so it
            // is rejected.
            if (segmentLength < 2)
            {
                return false;
            }
            // The length includes its own two bytes, so this lands on the next marker.
            scanIndex += 2 + segmentLength;
        }
        return false;
    }

    /// <summary>A selected file → the logo control's value: null for an empty, >200 KB, non-PNG/JPEG,
    /// unreadable or oversized file (the problem says why), else the file's data URL.</summary>
    public static (string? DataUrl, string? Problem) FromFile(byte[] fileBytes)
    {
        if (fileBytes.Length == 0)
        {
            return (null, "Seçilen dosya boş.");
        }
        if (fileBytes.Length > MaxFileBytes)
        {
            return (null, "Logo dosyası 200 KB'tan büyük; daha küçük bir PNG ya da JPEG seçin.");
        }

        // The type comes from the file's bytes, not from its name.
        var prefix = fileBytes.AsSpan().StartsWith(PngSignature) ? PngPrefix
            : fileBytes.AsSpan().StartsWith(JpegSignature) ? JpegPrefix
            : null;
        if (prefix is null)
        {
            return (null, "Logo PNG ya da JPEG olmalı.");
        }

        var problem = DimensionProblem(fileBytes);
        return problem is null
            ? (prefix + Convert.ToBase64String(fileBytes), null)
            : (null, problem);
    }

    // One strict Base64 grammar, allocation-free: no whitespace, no URL-safe alphabet, padding only
    // at the end of the whole payload.
    private static bool IsStrictBase64(ReadOnlySpan<char> payload)
    {
        // Strict Base64 is whole quads; empty or ragged input is rejected.
        if (payload.Length == 0 || payload.Length % 4 != 0)
        {
            return false;
        }
        // A lone '=' in the second-to-last place counts as one padding char; any '=' earlier fails
        // the alphabet check.
        var padding = payload[^1] == '=' ? payload[^2] == '=' ? 2 : 1 : 0;
        foreach (var c in payload[..^padding])
        {
            var valid = c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '+' or '/';
            if (!valid)
            {
                return false;
            }
        }
        return true;
    }

    private static readonly byte[] PngSignature = [137, 80, 78, 71, 13, 10, 26, 10];
    private static readonly byte[] JpegSignature = [0xFF, 0xD8, 0xFF];

    private static readonly byte[] IhdrType = System.Text.Encoding.ASCII.GetBytes("IHDR");
}
