/*
 * Turns a JSON event body into display rows for the UI, plus an indented raw dump. Describe parses
 * the body and sends each top-level property through Format for its value and Label for its
 * caption. Key suffixes decide the formatting: keys ending in a money suffix get lira formatting,
 * and keys ending in "at" get local date-time formatting. Null values, empty strings and empty
 * arrays produce no row. Nested objects and non-empty arrays get only a placeholder and are left
 * to the Pretty dump.
 */
using System.Globalization;
using System.Text.Json;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Label is the Turkish caption and Value the already formatted text, so a row can be shown without
/// further processing.
/// </summary>
public sealed record EventPayloadRow(string Label, string Value);

/// <summary>
/// Olay gövdesini (JSON) etiketli, okunur satırlara döker; ayrıca girintili ham döküm verir.
/// </summary>
public static class EventPayloadReader
{
    /// <summary>
    /// Every culture-dependent step here uses tr-TR: number grouping, date layout and the
    /// upper/lower casing that Label applies to unknown keys.
    /// </summary>
    private static readonly CultureInfo Tr =
        CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Gösterge adları. Bilinmeyen anahtar: camelCase → «boşluklu» okunur ad.
    /// </summary>
    private static readonly Dictionary<string, string> Labels =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["schemaVersion"] = "Sözleşme sürümü",
            ["localUuid"] = "Kayıt kimliği",
            ["occurredAt"] = "İşlem anı",
            ["endedAt"] = "Kapanış anı",
            ["startedAt"] = "Başlangıç (çıpa)",
            ["arrivedAt"] = "Geliş saati",
            ["billedAt"] = "Hesabın kesildiği an",
            ["paidAt"] = "Tahsilat anı",
            ["takenAt"] = "Tahsilat anı",
            ["occupiedMinutes"] = "Doluluk (dk)",
            ["minutes"] = "Süre (dk)",
            ["plannedMinutes"] = "Süre limiti (dk)",
            ["timeAmount"] = "Süre ücreti",
            ["ordersTotal"] = "Adisyon toplamı",
            ["discount"] = "İskonto",
            ["discountTotal"] = "İskonto toplamı",
            ["net"] = "Net tutar",
            ["total"] = "Brüt toplam",
            ["gross"] = "Brüt toplam",
            ["amount"] = "Tutar",
            ["paidSoFar"] = "Önceden tahsil edilen",
            ["finalPayment"] = "Kapanışta tahsil edilen",
            ["paidAmount"] = "Toplam tahsil edilen",
            ["remainingAmount"] = "Kalan (veresiye)",
            ["changeAmount"] = "İade edilen peşin fazlası",
            ["isFree"] = "Ücretsiz (ikram)",
            ["freeRemainder"] = "Kalanı ikram edildi",
            ["freeAmount"] = "İkram edilen tutar",
            ["freeReason"] = "İkram gerekçesi",
            ["reason"] = "Gerekçe",
            ["note"] = "Açıklama",
            ["paymentMethod"] = "Ödeme yöntemi",
            ["method"] = "Ödeme yöntemi",
            ["customerId"] = "Müşteri no",
            ["sessionUuid"] = "Hesap kimliği",
            ["receivableUuid"] = "Alacak kimliği",
            ["authBy"] = "Onaylayan (kullanıcı no)",
            ["credentialId"] = "İşlemi yapan (kullanıcı no)",
            ["userName"] = "İşlemi yapan",
            ["via"] = "Yetki yolu",
            ["percent"] = "İskonto oranı (%)",
            ["autoDiscount"] = "Otomatik indirim",
            ["manualDiscount"] = "Kasiyer iskontosu",
            ["scope"] = "Kapsam",
            ["status"] = "Durum",
            ["paymentsBooked"] = "Ödemeler kaydedildi",
            ["reopenSequence"] = "Kaçıncı geri alma",
            ["tableId"] = "Masa no",
            ["tariffId"] = "Tarife no",
            ["playerCount"] = "Kişi sayısı",
            ["quantity"] = "Adet",
            ["unitPrice"] = "Birim fiyat",
            ["action"] = "İşlem",
            ["description"] = "Açıklama",
            ["entityType"] = "Kayıt türü",
            ["entityId"] = "Kayıt no",
        };

    // Para alanlarının son ekleri (küçük harfle karşılaştırılır).
    private static readonly string[] MoneySuffixes =
        ["amount", "total", "discount", "net", "gross", "price", "paidsofar", "finalpayment"];

    // Tarih-saat alanları «-At» ile biter.
    private static readonly string[] MomentSuffixes = ["at"];

    /// <summary>
    /// Bozuk/boş gövde boş liste döner.
    /// </summary>
    public static IReadOnlyList<EventPayloadRow> Describe(string? json)
    {
        // Null, empty or whitespace-only input returns an empty list instead of throwing.
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<EventPayloadRow>();

        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(json);
            // Clone is needed because the document is disposed when the using block ends, and the
            // cloned root is read afterwards by the loop.
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Malformed JSON yields no rows, so a single bad payload does not stop the caller.
            return Array.Empty<EventPayloadRow>();
        }

        // Only an object has named properties to list; a top-level array, string or number returns
        // an empty list.
        if (root.ValueKind != JsonValueKind.Object)
            return Array.Empty<EventPayloadRow>();

        var rows = new List<EventPayloadRow>();
        foreach (var property in root.EnumerateObject())
        {
            // Properties come out in document order; a duplicate key in the JSON gives two rows.
            var value = Format(property.Name, property.Value);
            // Format returns null for values with nothing to show, so such keys are left out
            // entirely instead of getting an empty row.
            if (value is not null) rows.Add(new(Label(property.Name), value));
        }

        return rows;
    }

    public static string Label(string key)
    {
        // A dictionary hit wins, and it ignores case, so "PaidAt" and "paidAt" share a caption.
        if (Labels.TryGetValue(key, out var label)) return label;

        // Bilinmeyen alan camelCase kuralıyla okunur hale getirilir.
        var spaced = string.Concat(key.Select((ch, index) =>
            index > 0 && char.IsUpper(ch) ? $" {char.ToLower(ch, Tr)}" : ch.ToString()));
        // Example: "roundCount" becomes "round count", then the first letter is raised, giving
        // "Round count".
        return char.ToUpper(spaced[0], Tr) + spaced[1..];
    }

    /// <summary>
    /// Girintili JSON dökümü; bozuk gövde olduğu gibi döner.
    /// </summary>
    public static string Pretty(string? json)
    {
        // Unlike Describe, empty input returns an empty string rather than an empty collection.
        if (string.IsNullOrWhiteSpace(json)) return string.Empty;

        try
        {
            using var document = JsonDocument.Parse(json);
            // Re-serializing the root element writes the same content with indentation.
            return JsonSerializer.Serialize(
                document.RootElement, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (JsonException)
        {
            // Malformed input is returned exactly as received, so the raw text is still visible.
            return json;
        }
    }

    private static string? Format(string key, JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Undefined:
            case JsonValueKind.Null:
                return null;
            case JsonValueKind.True:
            case JsonValueKind.False:
                // Booleans are shown as the Turkish words for yes and no.
                return value.GetBoolean() ? "Evet" : "Hayır";
            case JsonValueKind.Number:
                // Example: key "timeAmount" with value 1234.5 gives "₺1.234,50", since tr-TR
                // groups with dots and uses a comma for decimals.
                if (IsMoney(key) && value.TryGetDecimal(out var amount))
                    return $"₺{amount.ToString("N2", Tr)}";
                // Non-money numbers, or numbers that do not fit a decimal, keep their exact JSON
                // spelling.
                return value.GetRawText();
            case JsonValueKind.String:
            {
                var text = value.GetString() ?? string.Empty;
                // An empty string is treated like null and gives no row.
                if (text.Length == 0) return null;
                // Tarih-saat yerel saatle gösterilir.
                if (IsMoment(key)
                    && DateTimeOffset.TryParse(
                    text, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var moment))
                    return moment.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Tr);
                // A moment key whose text does not parse as a date falls back to the raw text.
                return text;
            }
            case JsonValueKind.Array:
            {
                var length = value.GetArrayLength();
                // A non-empty array is shown only as a count, for example "3 satır …"; its items
                // are left to the Pretty output.
                return length == 0 ? null : $"{length} satır (teknik ayrıntıda)";
            }
            case JsonValueKind.Object:
            default:
                return "(ayrıntı teknik bölümde)";
        }
    }

    private static bool IsMoney(string key)
    {
        var lower = key.ToLowerInvariant();
        // Matching is on the lowered key's ending, so "unitPrice" matches "price" and "paidAmount"
        // matches "amount".
        return MoneySuffixes.Any(suffix => lower.EndsWith(suffix, StringComparison.Ordinal));
    }

    private static bool IsMoment(string key)
    {
        var lower = key.ToLowerInvariant();
        // The length check excludes a key that is exactly "at"; any longer key ending in "at",
        // such as "paidAt", is treated as a date.
        return MomentSuffixes.Any(suffix => lower.EndsWith(suffix, StringComparison.Ordinal))
            && lower.Length > 2;
    }
}
