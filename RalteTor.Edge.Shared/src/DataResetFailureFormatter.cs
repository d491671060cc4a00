/*
 * Turns a failed data-reset start into a notice: a fixed title, an optional summary message, and
 * one item per blocker with its cleaned text, details and a suggested action. Raw JSON text is
 * parsed by FromJson(string), read field by field in FromJson(JsonElement), and passed to
 * FromResult, which also accepts an already-built result. FromResult maps known error codes to
 * fixed messages and formats each blocker through FormatBlocker and ActionForBlocker. Missing,
 * empty or unparseable input never throws; it yields the default blocked message with no items.
 * FormatText then renders a notice as plain multi-line text.
 */
using System.Text;
using System.Text.Json;

namespace RalteTor.Edge.Shared;

public static class DataResetFailureFormatter
{
    public const string DefaultTitle = "Veri sıfırlama başlatılamadı";
    public const string OpenRegistersAction = "Panelde Kasa sayfasından açık kasayı kapatın, sonra tekrar deneyin.";
    public const string OpenAccountsAction = "Önce açık hesapları kapatın.";
    public const string OpenShiftsAction = "Önce açık vardiyayı kapatın, sonra tekrar deneyin.";
    public const string OutdatedDevicesAction = "Listelenen kasaları güncelleyin, sonra tekrar deneyin.";
    public const string ForbiddenMessage = "Panel hesabı yönetici değil ya da e-posta/şifre hatalı.";
    public const string OfflineMessage = "Buluta ulaşılamadı; internet bağlantısını kontrol edin.";
    public const string DefaultPinMessage = "Geçersiz yönetici PIN.";
    public const string DefaultBlockedMessage = "İşletmede sıfırlamayı engelleyen açık kayıtlar var.";

    /// <summary>
    /// Only string-valued "error" and "message" fields count, so a number or null there is treated
    /// as absent. A non-object root gives the same default notice as empty input.
    /// </summary>
    public static DataResetFailureNotice FromJson(JsonElement json)
    {
        if (json.ValueKind != JsonValueKind.Object)
        {
            return FromResult(null, null, null);
        }

        var error = json.TryGetProperty("error", out var errorProp) && errorProp.ValueKind == JsonValueKind.String
            ? errorProp.GetString()
            : null;
        var message = json.TryGetProperty("message", out var messageProp) && messageProp.ValueKind == JsonValueKind.String
            ? messageProp.GetString()
            : null;

        List<DataResetBlocker>? blockers = null;
        if (json.TryGetProperty("blockers", out var blockersProp) && blockersProp.ValueKind == JsonValueKind.Array)
        {
            // An empty "blockers" array still produces an empty list, which FromResult treats the
            // same as null.
            blockers = [];
            foreach (var blockerProp in blockersProp.EnumerateArray())
            {
                if (blockerProp.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // A missing or non-string code becomes an empty string rather than null, and so
                // does the message below.
                var code = blockerProp.TryGetProperty("code", out var codeProp) && codeProp.ValueKind == JsonValueKind.String
                    ? codeProp.GetString() ?? string.Empty
                    : string.Empty;
                var blockerMessage = blockerProp.TryGetProperty("message", out var blockerMessageProp) && blockerMessageProp.ValueKind == JsonValueKind.String
                    ? blockerMessageProp.GetString() ?? string.Empty
                    : string.Empty;

                List<string>? detail = null;
                if (blockerProp.TryGetProperty("detail", out var detailProp) && detailProp.ValueKind == JsonValueKind.Array)
                {
                    detail = [];
                    foreach (var detailItem in detailProp.EnumerateArray())
                    {
                        // Non-string detail entries keep their raw JSON text, so the number 3
                        // becomes "3".
                        var line = detailItem.ValueKind == JsonValueKind.String
                            ? detailItem.GetString()
                            : detailItem.GetRawText();
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            detail.Add(line.Trim());
                        }
                    }
                }

                // Each object in the array is added here even if every field is blank; FromResult
                // decides later whether it is shown.
                blockers.Add(new DataResetBlocker(code, blockerMessage, detail));
            }
        }

        return FromResult(error, message, blockers);
    }

    public static DataResetFailureNotice FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return FromResult(null, null, null);
        }

        try
        {
            // The root element is valid only while the document is alive, so all values are read
            // into strings before disposal.
            using var document = JsonDocument.Parse(json);
            return FromJson(document.RootElement);
        }
        catch (JsonException)
        {
            // Only JsonException is caught, so invalid JSON falls back to the default notice
            // instead of failing the caller.
            return FromResult(null, null, null);
        }
    }

    public static DataResetFailureNotice FromResult(DataResetStartResult result)
    {
        return FromResult(result.Error, result.Message, result.Blockers);
    }

    public static DataResetFailureNotice FromResult(
        string? error,
        string? message,
        IReadOnlyList<DataResetBlocker>? blockers = null)
    {
        var items = new List<DataResetFailureItem>();
        if (blockers is not null)
        {
            foreach (var blocker in blockers)
            {
                if (blocker is null)
                {
                    continue;
                }

                var item = FormatBlocker(blocker);
                // Because FormatBlocker falls back to the code, a blocker is dropped only when its
                // message and code are both blank and HasDetails is false.
                if (!string.IsNullOrWhiteSpace(item.Message) || item.HasDetails)
                {
                    items.Add(item);
                }
            }
        }

        // Trimming and lowercasing let " HTTP_401 " match "http_401".
        var normalizedError = error?.Trim().ToLowerInvariant();
        var cleanMessage = CleanMessage(message);
        // Auth and offline errors ignore the server text. For an unrecognised error with no shown
        // blockers, message "Sifirlama baslatilamaz." is cleaned to null, so DefaultBlockedMessage
        // is used. When any blocker item exists, the summary is null and the items speak for
        // themselves.
        var noticeMessage = normalizedError switch
        {
            "forbidden" or "unauthorized" or "http_401" or "http_403" => ForbiddenMessage,
            "offline" => OfflineMessage,
            "invalid_pin" => cleanMessage ?? DefaultPinMessage,
            "invalid_request" => cleanMessage ?? "Panel hesabının e-postası ve şifresi gerekli.",
            _ => items.Count > 0 ? null : cleanMessage ?? DefaultBlockedMessage,
        };

        return new DataResetFailureNotice(DefaultTitle, noticeMessage, items);
    }

    public static DataResetFailureItem FormatBlocker(DataResetBlocker blocker)
    {
        // Blocker instances can come from FromResult(DataResetStartResult) as well as from JSON,
        // so code, message and details are cleaned again here.
        var code = blocker.Code?.Trim() ?? string.Empty;
        // A blocker whose message is the generic cloud text, with code "open_shifts", shows
        // "open_shifts" and gets OpenShiftsAction.
        var message = CleanMessage(blocker.Message) ?? code;
        var details = (blocker.Detail ?? [])
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => line.Trim())
            .ToList();
        var action = ActionForBlocker(code);

        return new DataResetFailureItem(code, message, details, action);
    }

    public static string? ActionForBlocker(string? code)
    {
        // Matching ignores case and surrounding spaces; null or unknown codes get no action.
        // "open_sessions" maps to OpenAccountsAction.
        return code?.Trim().ToLowerInvariant() switch
        {
            "open_registers" => OpenRegistersAction,
            "open_sessions" => OpenAccountsAction,
            "open_shifts" => OpenShiftsAction,
            "outdated_devices" => OutdatedDevicesAction,
            _ => null,
        };
    }

    /// <summary>
    /// The title comes first, then the message if HasMessage is true. Each blocker follows as a
    /// bullet, with its details indented and dashed and its action indented. Line breaks are added
    /// before each new line, so the text has no trailing newline.
    /// </summary>
    public static string FormatText(DataResetFailureNotice notice)
    {
        var builder = new StringBuilder();
        builder.Append(notice.Title);
        if (notice.HasMessage)
        {
            builder.AppendLine();
            builder.Append(notice.Message);
        }

        foreach (var blocker in notice.Blockers)
        {
            builder.AppendLine();
            builder.Append("• ").Append(blocker.Message);

            foreach (var detail in blocker.Details)
            {
                builder.AppendLine();
                builder.Append("  - ").Append(detail);
            }

            if (blocker.HasAction)
            {
                builder.AppendLine();
                builder.Append("  ").Append(blocker.Action);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Returns null for blank text and for the generic cloud blocked sentence, so callers fall back
    /// to their own defaults.
    /// </summary>
    private static string? CleanMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return null;
        }

        var trimmed = message.Trim();
        if (IsRawCloudBlockedMessage(trimmed))
        {
            return null;
        }

        return trimmed;
    }

    /// <summary>
    /// Accepts the sentence with or without Turkish dotted letters and with or without a final
    /// period, compared ordinally and ignoring case.
    /// </summary>
    private static bool IsRawCloudBlockedMessage(string text)
    {
        return text.Equals("Sifirlama baslatilamaz.", StringComparison.OrdinalIgnoreCase)
            || text.Equals("Sifirlama baslatilamaz", StringComparison.OrdinalIgnoreCase)
            || text.Equals("Sıfırlama başlatılamaz.", StringComparison.OrdinalIgnoreCase)
            || text.Equals("Sıfırlama başlatılamaz", StringComparison.OrdinalIgnoreCase);
    }
}
