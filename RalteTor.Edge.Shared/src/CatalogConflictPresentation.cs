/*
 * Turns three JSON snapshots of one catalog record (this device, the cloud and the common base)
 * into readable Turkish text for a conflict card, with one row for each conflicting field. Compare
 * parses each snapshot once through TryParse. For each field it takes the label from the
 * dictionary that LabelsFor picks, looks the value up with ValueOf and renders it with
 * FormatValue. The entity type string picks both the label table and the JSON root property, and
 * any unrecognised or null type falls back to product. The snapshots are only read; the fixed
 * texts and the hint helpers supply the action titles and notes.
 */
using System.Text.Json;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Ürün/masa/grup/kampanya katalog çatışmasının "cihaz ve cloud" kartı için okunabilir metinler ve
/// alan-alan karşılaştırma satırları üretir — böylece JSON anahtarı, ürün grubu ya da diğer
/// public UUID'ler olduğu gibi görünmez.
///
/// Saf ve yan etkisizdir; snapshot JSON'ları yalnız okunur.
/// </summary>
public static class CatalogConflictPresentation
{
    /// <summary>
    /// Placeholder returned wherever a value is missing, JSON null, of the wrong JSON kind or not
    /// parsable as the expected number.
    /// </summary>
    public const string Unknown = "—";

    /// <summary>
    /// Returned by LabelOf for a null field or one that is absent from the entity type's label
    /// table; such rows also get KnownField false.
    /// </summary>
    public const string UnknownFieldLabel = "Diğer alan";

    /// <summary>
    /// Keep-local and accept-remote each pair a title with a stock-count hint; the ...For helpers
    /// swap in usage-history wording for the campaign family.
    /// </summary>
    public const string KeepLocalTitle = "Bu cihazdaki değişiklikleri cloud'a gönder";
    public const string KeepLocalHint = "Cloud'daki kayıt bu cihazdaki değerlerle güncellenir. Stok sayımı etkilenmez.";
    public const string AcceptRemoteTitle = "Cloud'daki sürümü bu cihaza uygula";
    public const string AcceptRemoteHint = "Bu cihazda kaydedilmiş ama gönderilmemiş değişiklikler kaldırılır. Stok sayımı etkilenmez.";
    /// <summary>
    /// Chosen by NoCopyOptionNoteFor for every entity type outside the campaign family, including
    /// table and product group.
    /// </summary>
    public const string NoCopyOptionNote = "Ürün için 'ikisi de kalsın' seçeneği yoktur: aynı ürünün ikinci bir kaydı, ikinci bir stok bakiyesi ve menüde iki kez görünen bir satır demektir.";

    public const string NoCopyOptionNoteCampaign = "Kampanya için 'ikisi de kalsın' seçeneği yoktur: aynı kuralın ikinci bir kopyası, aynı hesaba iki kez inen bir indirim demektir.";

    /// <summary>
    /// RemoteCompleteWarning returns this only when the cloud snapshot had no readable known field.
    /// </summary>
    public const string RemoteIncompleteWarning = "Cloud'daki güncel kayıt henüz alınamadı; senkronizasyon sonrası yeniden deneyin ya da 'bu cihazdaki değişiklikleri gönder' seçeneğini kullanın.";
    public const string NoPermission = "Çözüm için yetkiniz yok.";

    /// <summary>
    /// Promosyon ve müşteri kampanyası için ipucu stok yerine kullanım geçmişinden söz eder.
    /// </summary>
    public static string KeepLocalHintFor(string? entityType)
        => IsCampaignFamily(entityType) ? "Cloud'daki kayıt bu cihazdaki değerlerle güncellenir. Kullanım geçmişi etkilenmez." : KeepLocalHint;

    /// <summary>
    /// Uses the same campaign-family split as KeepLocalHintFor; null and unknown types get the
    /// stock-count wording.
    /// </summary>
    public static string AcceptRemoteHintFor(string? entityType)
        => IsCampaignFamily(entityType) ? "Bu cihazda kaydedilmiş ama gönderilmemiş değişiklikler kaldırılır. Kullanım geçmişi etkilenmez." : AcceptRemoteHint;

    public static string NoCopyOptionNoteFor(string? entityType)
        => IsCampaignFamily(entityType) ? NoCopyOptionNoteCampaign : NoCopyOptionNote;

    /// <summary>
    /// Exact, case-sensitive match, so "Promotion" is not treated as a campaign.
    /// </summary>
    private static bool IsCampaignFamily(string? entityType) =>
        entityType is "promotion" or "customerCampaign";

    /// <summary>
    /// Because LabelsFor maps a null or unknown entity type to the product labels, "price" counts
    /// as known when entityType is null.
    /// </summary>
    public static bool IsKnownField(string? entityType, string? field) =>
        field is not null && LabelsFor(entityType).ContainsKey(field);

    public static string LabelOf(string? entityType, string? field) =>
        field is not null && LabelsFor(entityType).TryGetValue(field, out string? label)
            ? label
            : UnknownFieldLabel;

    /// <summary>
    /// The fallback to "Ürün" matches the product fallback in LabelsFor and ValueOf, so labels and
    /// values stay consistent for unknown types.
    /// </summary>
    public static string EntityTypeLabel(string? entityType) => entityType switch
    {
        "table" => "Masa",
        "productCategory" => "Ürün grubu",
        "promotion" => "Promosyon",
        "customerCampaign" => "Müşteri kampanyası",
        _ => "Ürün",
    };

    /// <summary>
    /// Only "pull" and "push409" get specific wording; null or any other source gets the generic
    /// sentence.
    /// </summary>
    public static string DetectedSourceText(string? detectedSource) => detectedSource switch
    {
        "pull" => "Cloud'dan gelen güncellemeyle fark oluştu.",
        "push409" => "Cihazdan gönderim sırasında fark oluştu.",
        _ => "Cihaz ile cloud arasında fark oluştu.",
    };

    /// <summary>
    /// Delegates to the tariff presenter, so both conflict cards show the detection time in the
    /// same format.
    /// </summary>
    public static string DetectedAtText(DateTimeOffset detectedAt) => TariffConflictPresentation.DetectedAtText(detectedAt);

    /// <summary>
    /// Cloud'daki güncel kayıt okunamadıysa çözüm eylemlerinin üzerine yazılacak uyarı.
    /// </summary>
    public static string? RemoteCompleteWarning(bool remoteComplete) => remoteComplete ? null : RemoteIncompleteWarning;

    /// <summary>
    /// Returns rows in the order the fields first occur. A snapshot that is blank, invalid JSON or
    /// not a JSON object gives "—" for every row in that column instead of throwing.
    /// </summary>
    public static IReadOnlyList<CatalogConflictFieldRow> Compare(
        string? entityType,
        string localSnapshotJson,
        string remoteSnapshotJson,
        string baseSnapshotJson,
        IEnumerable<string>? conflictingFields,
        IReadOnlyDictionary<string, string>? categoryNames = null)
    {
        // Blank names are dropped, and the ordinal Distinct keeps the first occurrence. With
        // product type, ["price","price"," ","foo"] gives two rows: price, and foo labelled "Diğer
        // alan" with KnownField false.
        var fields = (conflictingFields ?? [])
            .Where(field => !string.IsNullOrWhiteSpace(field))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Returning early skips parsing all three snapshots when there is nothing to show.
        if (fields.Count == 0)
        {
            // No rows are produced when the field list is null, empty or all blank.
            return [];
        }

        using JsonDocument? local = TryParse(localSnapshotJson);
        using JsonDocument? remote = TryParse(remoteSnapshotJson);
        using JsonDocument? baseline = TryParse(baseSnapshotJson);

        // ToList runs the query before the using declarations dispose the documents; JsonElement
        // values cannot be read after their JsonDocument is disposed.
        return fields.Select(field => new CatalogConflictFieldRow(
            Field: field,
            Label: LabelOf(entityType, field),
            KnownField: IsKnownField(entityType, field),
            LocalText: FormatValue(field, ValueOf(local, entityType, field), categoryNames, entityType),
            RemoteText: FormatValue(field, ValueOf(remote, entityType, field), categoryNames, entityType),
            BaseText: FormatValue(field, ValueOf(baseline, entityType, field), categoryNames, entityType))).ToList();
    }

    /// <param name="categoryNames">Bilinen ürün grubu adları (category public UUID → ad)</param>
    public static string FormatValue(
        string? field,
        JsonElement? value,
        IReadOnlyDictionary<string, string>? categoryNames = null,
        string? entityType = null)
    {
        // For these two fields an explicit JSON null means "no restriction", so it is tested
        // before the generic null check. A missing property, where ValueOf returns null, still
        // shows "—".
        if (field == "daysOfWeek" && value is { ValueKind: JsonValueKind.Null })
        {
            return "Her gün";
        }

        if (field == "applicableCategories" && value is { ValueKind: JsonValueKind.Null })
        {
            return "Tüm gruplar";
        }

        // Both a missing element (null) and a JSON null end here for every other field.
        if (value is null or { ValueKind: JsonValueKind.Undefined or JsonValueKind.Null })
        {
            return Unknown;
        }

        JsonElement element = value.Value;

        // Each case checks the JSON kind first, so a price sent as the string "12" shows "—"
        // rather than a number.
        switch (field)
        {
            case "daysOfWeek":
                return element.ValueKind == JsonValueKind.Array ? DaysText(element, entityType) : Unknown;
            case "applicableCategories":
                // A non-array, such as an object, cannot be counted and shows "—".
                if (element.ValueKind != JsonValueKind.Array)
                {
                    return Unknown;
                }

                {
                    // An empty array also means all groups; three entries read "3 grup".
                    int selected = element.GetArrayLength();
                    return selected == 0 ? "Tüm gruplar" : selected + " grup";
                }
            case "type":
                return element.ValueKind == JsonValueKind.String ? CampaignFormats.TypeLabel(element.GetString()) : Unknown;
            case "discountPercent":
                // The "0.##" format keeps at most two fraction digits and drops trailing zeros, so
                // 10.00 prints without a fraction.
                return element.ValueKind == JsonValueKind.Number && element.TryGetDecimal(out decimal percent)
                    ? "%" + percent.ToString("0.##", TariffFormats.Tr)
                    : Unknown;
            case "value":
            case "maxDiscount":
            case "minBasket":
                return element.ValueKind == JsonValueKind.Number && element.TryGetDecimal(out decimal amount)
                    ? amount.ToString("0.##", TariffFormats.Tr)
                    : Unknown;
            // Only the number of recipe components is shown, never their contents: two entries
            // read "2 bileşen".
            case "recipeItems":
                if (element.ValueKind != JsonValueKind.Array)
                {
                    return Unknown;
                }

                {
                    int components = element.GetArrayLength();
                    return components == 0 ? "reçete yok" : components + " bileşen";
                }
            case "stationType":
                return element.ValueKind == JsonValueKind.String ? TableTypes.Label(element.GetString()) : Unknown;
            // Resolved to a group name through categoryNames when possible, so the raw UUID is not
            // shown.
            case "categoryPublicId":
                return element.ValueKind == JsonValueKind.String ? CategoryText(element.GetString(), categoryNames) : Unknown;
            // isActive reads as active or passive, while the stock and ingredient flags below read
            // as yes or no.
            case "isActive":
                return element.ValueKind switch
                {
                    JsonValueKind.True => "Aktif",
                    JsonValueKind.False => "Pasif",
                    _ => Unknown,
                };
            case "tracksStock":
            case "isIngredient":
                return element.ValueKind switch
                {
                    JsonValueKind.True => "Evet",
                    JsonValueKind.False => "Hayır",
                    _ => Unknown,
                };
            case "unit":
                return element.ValueKind == JsonValueKind.String ? ProductFormats.UnitLabel(element.GetString()) : Unknown;
            case "prepStation":
                return element.ValueKind == JsonValueKind.String ? ProductFormats.PrepStationLabel(element.GetString()) : Unknown;
            case "cost":
            case "price":
                return element.ValueKind == JsonValueKind.Number && element.TryGetDecimal(out decimal money)
                    ? ProductFormats.Money(money)
                    : Unknown;
            case "taxRate":
                return element.ValueKind == JsonValueKind.Number && element.TryGetDecimal(out decimal rate)
                    ? "%" + rate.ToString("0.##", TariffFormats.Tr)
                    : Unknown;
            // Fields with no specific case still render: a non-empty string as is, an empty string
            // as "—", and numbers, arrays or objects as their raw JSON text. For example,
            // sortOrder 3 shows "3".
            default:
                return element.ValueKind switch
                {
                    JsonValueKind.String => string.IsNullOrEmpty(element.GetString()) ? Unknown : element.GetString()!,
                    JsonValueKind.True => "Evet",
                    JsonValueKind.False => "Hayır",
                    _ => element.GetRawText(),
                };
        }
    }

    /// <summary>Snapshot JSON'undan yalnız insan-okur adı ("name" alanı) döndürür; okunamazsa null</summary>
    public static string? ReadName(string? entityType, string? snapshotJson)
    {
        using JsonDocument? doc = TryParse(snapshotJson);
        // Returns null when the snapshot is unreadable, when the entity object or its name is
        // missing, or when the name is not a JSON string.
        return doc is not null && ValueOf(doc, entityType, "name") is { ValueKind: JsonValueKind.String } v
            ? v.GetString()
            : null;
    }

    /// <summary>
    /// Cloud snapshot'ında bilinen alanlardan en az biri dolu okunabiliyorsa true. `recipeItems`
    /// ayrı bir child alan olduğu için tek başına sayılmaz.
    /// </summary>
    public static bool IsRemoteComplete(string? entityType, string remoteSnapshotJson)
    {
        using JsonDocument? doc = TryParse(remoteSnapshotJson);
        // An unreadable snapshot counts as incomplete, which makes RemoteCompleteWarning return
        // its warning.
        if (doc is null)
        {
            return false;
        }

        // At least one labelled field other than recipeItems must hold a non-null value.
        // {"product":{"price":null}} gives false, while {"product":{"price":0}} gives true.
        return LabelsFor(entityType).Keys
            .Where(field => field != "recipeItems")
            .Any(field => ValueOf(doc, entityType, field) is { ValueKind: not (JsonValueKind.Undefined or JsonValueKind.Null) });
    }

    /// <summary>
    /// The result drives both labelling and the completeness check, so a field missing here is
    /// never known for that type.
    /// </summary>
    private static Dictionary<string, string> LabelsFor(string? entityType) => entityType switch
    {
        "table" => TableLabels,
        "productCategory" => CategoryLabels,
        "promotion" => PromotionLabels,
        "customerCampaign" => CustomerCampaignLabels,
        _ => ProductLabels,
    };

    private static string DaysText(JsonElement array, string? entityType)
    {
        // Only integer numbers are collected; strings, fractions and out-of-range values are
        // skipped.
        List<int> days = [];
        foreach (JsonElement item in array.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out int value))
            {
                days.Add(value);
            }
        }

        // An array with no usable entries reads as every day, the same as an empty array or JSON
        // null.
        if (days.Count == 0)
        {
            return "Her gün";
        }

        // Promotions and customer campaigns are described by different CampaignDays methods; other
        // types list the raw numbers, so [1,3] reads "1, 3".
        return entityType switch
        {
            "promotion" => CampaignDays.DescribeIso(days),
            "customerCampaign" => CampaignDays.DescribeCarbon(days),
            _ => string.Join(", ", days),
        };
    }

    private static string CategoryText(string? publicId, IReadOnlyDictionary<string, string>? categoryNames)
    {
        if (string.IsNullOrWhiteSpace(publicId))
        {
            return Unknown;
        }

        // An empty mapped name is treated as unknown. Then at most the first eight characters of
        // the UUID are shown, and shorter IDs are shown whole.
        if (categoryNames is not null && categoryNames.TryGetValue(publicId, out string? name) && name.Length > 0)
        {
            return name;
        }

        /*
         * Adı bilinmeyen grubun UUID'inin yalnız ilk sekiz karakteri gösterilir.
         */
        return "(bilinmeyen grup " + publicId[..Math.Min(8, publicId.Length)] + ")";
    }

    private static JsonDocument? TryParse(string? json)
    {
        // Blank input is reported as unreadable without parsing.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            JsonDocument document = JsonDocument.Parse(json);
            // A root that is an array or scalar is reported as unreadable, exactly like invalid
            // JSON.
            return document.RootElement.ValueKind == JsonValueKind.Object ? document : null;
        }
        catch (JsonException)
        {
            // Only malformed JSON is caught; any other exception from Parse propagates.
            return null;
        }
    }

    private static JsonElement? ValueOf(JsonDocument? doc, string? entityType, string? field)
    {
        if (doc is null)
        {
            return null;
        }

        // recipeItems sits at the document root, next to the entity object rather than inside it,
        // so it is read from the root.
        if (field == "recipeItems")
        {
            return doc.RootElement.TryGetProperty("recipeItems", out JsonElement recipe) ? recipe : null;
        }

        // The root property name follows the same type fallback as LabelsFor: any unknown type
        // reads from "product".
        string root = entityType switch
        {
            "table" => "table",
            "productCategory" => "productCategory",
            "promotion" => "promotion",
            "customerCampaign" => "customerCampaign",
            _ => "product",
        };

        // If the root property is missing or not an object, the field reads as absent, which
        // FormatValue shows as "—".
        return doc.RootElement.TryGetProperty(root, out JsonElement entity)
            && entity.ValueKind == JsonValueKind.Object
            && entity.TryGetProperty(field!, out JsonElement value)
            ? value
            : null;
    }

    /// <summary>
    /// The keys must match the snapshot's property names, since they decide KnownField, the labels
    /// and which fields IsRemoteComplete checks.
    /// </summary>
    private static readonly Dictionary<string, string> ProductLabels = new(StringComparer.Ordinal)
    {
        ["name"] = "Ürün adı",
        ["categoryPublicId"] = "Ürün grubu",
        ["price"] = "Satış fiyatı",
        ["cost"] = "Maliyet",
        ["taxRate"] = "KDV oranı",
        ["barcode"] = "Barkod",
        ["description"] = "Açıklama",
        ["unit"] = "Birim",
        ["isIngredient"] = "Malzeme mi",
        ["tracksStock"] = "Stok takibi",
        ["minStock"] = "Minimum stok",
        ["isActive"] = "Aktiflik",
        ["prepStation"] = "Hazırlık istasyonu",
        ["sortOrder"] = "Sıra numarası",
        ["recipeItems"] = "Reçete",
    };

    /// <summary>
    /// Table fields with no specific FormatValue case, such as categoryId or icon, are shown
    /// through the default branch.
    /// </summary>
    private static readonly Dictionary<string, string> TableLabels = new(StringComparer.Ordinal)
    {
        ["name"] = "Masa adı",
        ["categoryId"] = "Bölüm",
        ["defaultTariffPublicId"] = "Varsayılan tarife",
        ["icon"] = "Simge",
        ["stationType"] = "Tür",
        ["isActive"] = "Durum",
    };

    /// <summary>
    /// Product groups have only three comparable fields, so a group snapshot is complete once any
    /// one of them is non-null.
    /// </summary>
    private static readonly Dictionary<string, string> CategoryLabels = new(StringComparer.Ordinal)
    {
        ["name"] = "Grup adı",
        ["sortOrder"] = "Sıra numarası",
        ["isActive"] = "Aktiflik",
    };

    /// <summary>
    /// Promotion dates, times and limits have no specific FormatValue case and are shown as their
    /// raw string or number.
    /// </summary>
    private static readonly Dictionary<string, string> PromotionLabels = new(StringComparer.Ordinal)
    {
        ["name"] = "Promosyon adı",
        ["type"] = "İndirim tipi",
        ["value"] = "İndirim değeri",
        ["maxDiscount"] = "Üst sınır",
        ["minBasket"] = "Alt sepet tutarı",
        ["startsAt"] = "Başlangıç tarihi",
        ["endsAt"] = "Bitiş tarihi",
        ["daysOfWeek"] = "Günler",
        ["startTime"] = "Başlangıç saati",
        ["endTime"] = "Bitiş saati",
        ["applicableCategories"] = "Ürün grupları",
        ["offlineAllowed"] = "Çevrimdışı uygulanabilir",
        ["usageLimit"] = "Toplam kullanım sınırı",
        ["usagePerCustomer"] = "Müşteri başına sınır",
        ["firstTimeOnly"] = "Yalnız ilk gelişte",
        ["priority"] = "Öncelik",
        ["isActive"] = "Aktiflik",
    };

    /// <summary>
    /// Customer campaigns use discountPercent and the startsOn/endsOn date pair instead of the
    /// promotion fields.
    /// </summary>
    private static readonly Dictionary<string, string> CustomerCampaignLabels = new(StringComparer.Ordinal)
    {
        ["name"] = "Kampanya adı",
        ["type"] = "Kampanya tipi",
        ["discountPercent"] = "İndirim yüzdesi",
        ["daysOfWeek"] = "Günler",
        ["startTime"] = "Başlangıç saati",
        ["endTime"] = "Bitiş saati",
        ["startsOn"] = "Başlangıç tarihi",
        ["endsOn"] = "Bitiş tarihi",
        ["stacksWithVisitDiscount"] = "Ziyaret indirimiyle birleşir",
        ["isActive"] = "Aktiflik",
    };
}

/// <summary>Kart üzerinde bir alanın cihaz ve cloud değerlerinin yan yana, okunabilir hâli — JSON anahtarı asla görünmez</summary>
public sealed record CatalogConflictFieldRow(
    string Field,
    string Label,
    bool KnownField,
    string LocalText,
    string RemoteText,
    string BaseText);
