/*
 * Builds one canonical JSON shape, {"tariff": {...}, "schedules": [...]}, for a tariff from a
 * SnapshotTariff row, a TariffDto, or a conflict response body, and compares two such documents.
 * Both BuildJson overloads sort schedules by Id and normalize their times before Build assembles
 * the object, and Scale trims decimals so equal amounts serialize alike. TryBuildFromConflictBody
 * reads snake_case or camelCase keys from the body's "current" object into the same camelCase
 * shape. DiffFields then returns the names of the tariff fields that differ, plus "schedules" when
 * the schedule lines differ. No state is shared between calls, since all members are static.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

public static class TariffCloudState
{
    /// <summary>
    /// Only these tariff properties are compared, so id, publicId and revision never appear in a
    /// diff.
    /// </summary>
    private static readonly string[] ComparedFields =
    [
        "name", "type", "hourlyRate", "openingFee", "minimumMinutes", "incrementMinutes",
        "incrementPrice", "minCharge", "roundingStep", "roundingType", "isActive",
        "durationMinutes", "categoryIds"
    ];
    /// <summary>
    /// Colons are escaped because TimeSpan custom formats need it; with or without seconds, so
    /// "9:05" parses and is written back as "09:05:00".
    /// </summary>
    private static readonly string[] TimeFormats = ["h\\:mm", "hh\\:mm", "h\\:mm\\:ss", "hh\\:mm\\:ss"];

    /// <summary>
    /// Json has the same shape Build produces; Revision is the one read from the response, or the
    /// caller's fallback.
    /// </summary>
    public sealed record CloudConflictState(string Json, int Revision);

    /// <summary>
    /// Common form of a schedule line, so both BuildJson overloads pass Build identical data.
    /// </summary>
    private sealed record ScheduleState(long Id, int? DayOfWeek, string StartTime, string EndTime,
        decimal Price, decimal OpeningFee, bool IsActive, decimal? MinCharge);

    /// <summary>
    /// Ordering by Id keeps the schedules array order stable, so the same data always yields the
    /// same JSON; category ids come from stored JSON text, and blank or invalid text becomes null.
    /// </summary>
    public static string BuildJson(SnapshotTariff row, IEnumerable<SnapshotTariffSchedule> schedules)
        => Build(row.Id, row.PublicId, row.Revision, row.Name, row.Type, row.HourlyRate, row.OpeningFee,
            row.MinimumMinutes, row.IncrementMinutes, row.IncrementPrice, row.MinCharge, row.RoundingStep,
            row.RoundingType, row.IsActive, row.DurationMinutes, ParseCategoryIds(row.CategoryIdsJson),
            schedules.OrderBy(x => x.Id).Select(x => new ScheduleState(
                x.Id, x.DayOfWeek, NormalizeTime(x.StartTime), NormalizeTime(x.EndTime), x.Price, x.OpeningFee,
                x.IsActive, x.MinCharge)));

    /// <summary>
    /// A null CategoryIds stays null and serializes as JSON null rather than an empty array.
    /// </summary>
    public static string BuildJson(TariffDto tariff, IEnumerable<TariffScheduleDto> schedules)
        => Build(tariff.Id, tariff.PublicId, tariff.Revision, tariff.Name, tariff.Type, tariff.HourlyRate,
            tariff.OpeningFee, tariff.MinimumMinutes, tariff.IncrementMinutes, tariff.IncrementPrice, tariff.MinCharge,
            tariff.RoundingStep, tariff.RoundingType, tariff.IsActive, tariff.DurationMinutes,
            tariff.CategoryIds?.ToArray(),
            schedules.OrderBy(x => x.Id).Select(x => new ScheduleState(
                x.Id, x.DayOfWeek, NormalizeTime(x.StartTime), NormalizeTime(x.EndTime), x.Price, x.OpeningFee,
                x.IsActive, x.MinCharge)));

    public static string NormalizeTime(string time)
    {
        // Null becomes empty, while whitespace-only input is returned unchanged; text that matches
        // no format is returned trimmed but otherwise as given.
        if (string.IsNullOrWhiteSpace(time)) return time ?? string.Empty;
        var trimmed = time.Trim();
        return TimeSpan.TryParseExact(trimmed, TimeFormats, CultureInfo.InvariantCulture, out var parsed)
            ? parsed.ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture)
            : trimmed;
    }

    public static IReadOnlyList<string> DiffFields(string localJson, string remoteJson)
    {
        var result = new List<string>();
        // Blank input, unparseable JSON, or a root without "tariff" all yield an empty list rather
        // than an error.
        if (string.IsNullOrWhiteSpace(localJson) || string.IsNullOrWhiteSpace(remoteJson)) return result;
        try
        {
            using var local = JsonDocument.Parse(localJson);
            using var remote = JsonDocument.Parse(remoteJson);
            if (!local.RootElement.TryGetProperty("tariff", out var localTariff)
                || !remote.RootElement.TryGetProperty("tariff", out var remoteTariff)) return result;
            foreach (var field in ComparedFields)
            {
                // A field counts only when present on both sides, so a property missing from one
                // document is never reported; values are compared as raw JSON text, which is why
                // Scale normalizes decimals first.
                if (localTariff.TryGetProperty(field, out var left) && remoteTariff.TryGetProperty(field, out var right)
                    && left.GetRawText() != right.GetRawText()) result.Add(field);
            }
            // Schedules are compared as ordered lists of line keys that exclude id, so renumbered
            // but equal lines match, while a different order or an extra line makes the sequences
            // unequal.
            if (HasScheduleArray(local.RootElement) && HasScheduleArray(remote.RootElement)
                && !ScheduleKeys(local.RootElement).SequenceEqual(
                    ScheduleKeys(remote.RootElement), StringComparer.Ordinal)) result.Add("schedules");
        }
        catch (JsonException) { }
        return result;
    }

    public static CloudConflictState? TryBuildFromConflictBody(
        string responseJson, long localId, string publicId, int fallbackRevision)
    {
        // Returns null for blank input, a non-object root or invalid JSON.
        if (string.IsNullOrWhiteSpace(responseJson)) return null;
        try
        {
            using var root = JsonDocument.Parse(responseJson);
            if (root.RootElement.ValueKind != JsonValueKind.Object) return null;
            var body = root.RootElement;
            var revision = ReadInt(body, "current_revision", "currentRevision") ?? fallbackRevision;
            JsonElement current = default;
            // A missing or non-object "current" is reset to default, whose kind is Undefined, so
            // the tariff keeps only id, publicId and revision.
            if (!body.TryGetProperty("current", out current) || current.ValueKind != JsonValueKind.Object) current = default;
            // id and publicId come from the caller, not from the response body.
            var tariff = new JsonObject
            {
                ["id"] = localId,
                ["publicId"] = publicId,
                ["revision"] = revision
            };
            if (current.ValueKind == JsonValueKind.Object)
            {
                CopyString(current, tariff, "name", "name"); CopyString(current, tariff, "type", "type");
                // Remote "price" maps to hourlyRate; each Copy call sets a property only when the
                // value has the expected JSON kind, so absent or mistyped fields stay absent and
                // DiffFields skips them, and categoryIds is never copied.
                CopyDecimal(current, tariff, "price", "hourlyRate"); CopyDecimal(current, tariff, "opening_fee", "openingFee");
                CopyDecimal(current, tariff, "increment_price", "incrementPrice"); CopyDecimal(current, tariff, "min_charge", "minCharge");
                CopyInt(current, tariff, "minimum_minutes", "minimumMinutes"); CopyInt(current, tariff, "increment_minutes", "incrementMinutes");
                CopyInt(current, tariff, "rounding_step", "roundingStep"); CopyString(current, tariff, "rounding_type", "roundingType");
                CopyBool(current, tariff, "is_active", "isActive"); CopyInt(current, tariff, "duration_minutes", "durationMinutes");
            }
            var payload = new JsonObject { ["tariff"] = tariff };
            // Without an array here the payload has no "schedules" key, and DiffFields then skips
            // the schedule comparison.
            if (current.ValueKind == JsonValueKind.Object && current.TryGetProperty("schedules", out var lines)
                && lines.ValueKind == JsonValueKind.Array) payload["schedules"] = ConflictSchedules(lines);
            return new CloudConflictState(payload.ToJsonString(), revision);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static JsonArray ConflictSchedules(JsonElement lines)
    {
        var result = new JsonArray();
        foreach (var line in lines.EnumerateArray())
        {
            // Entries that are not objects are dropped.
            if (line.ValueKind != JsonValueKind.Object) continue;
            // Missing price and openingFee default to 0, a missing minCharge stays null, and
            // isActive is true unless explicitly false, matching how Build writes these values.
            var item = new JsonObject
            {
                ["dayOfWeek"] = TryRead(line, "day_of_week", "dayOfWeek", out var dayValue)
                    && dayValue.ValueKind == JsonValueKind.Number && dayValue.TryGetInt32(out var dayOfWeek)
                    ? dayOfWeek : null,
                ["startTime"] = NormalizeTime(ReadText(line, "start_time", "startTime") ?? string.Empty),
                ["endTime"] = NormalizeTime(ReadText(line, "end_time", "endTime") ?? string.Empty),
                ["price"] = Scale(ReadNumber(line, "price", "price") ?? 0m),
                ["openingFee"] = Scale(ReadNumber(line, "opening_fee", "openingFee") ?? 0m),
                ["minCharge"] = ReadNumber(line, "min_charge", "minCharge") is { } min ? Scale(min) : null,
                ["isActive"] = !TryRead(line, "is_active", "isActive", out var active) || active.ValueKind != JsonValueKind.False
            };
            // id is added only for an integer value; ScheduleKeys ignores it, so its position and
            // presence do not affect the comparison.
            if (TryRead(line, "id", "id", out var lineId) && lineId.ValueKind == JsonValueKind.Number
                && lineId.TryGetInt64(out var sourceId)) item["id"] = sourceId;
            result.Add(item);
        }
        return result;
    }

    private static string? ReadText(JsonElement source, string snakeName, string canonicalName)
        => TryRead(source, snakeName, canonicalName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    /// <summary>
    /// Returns null when the value is not a number or does not fit a decimal.
    /// </summary>
    private static decimal? ReadNumber(JsonElement source, string snakeName, string canonicalName)
        => TryRead(source, snakeName, canonicalName, out var value) && value.ValueKind == JsonValueKind.Number
           && value.TryGetDecimal(out var number) ? number : null;

    private static string Build(long id, string publicId, int revision, string name, string type, decimal hourlyRate,
        decimal openingFee, int minimumMinutes, int incrementMinutes, decimal incrementPrice, decimal minCharge,
        int roundingStep, string roundingType, bool isActive, int? durationMinutes, IReadOnlyList<long>? categoryIds,
        IEnumerable<ScheduleState> schedules)
    {
        // Money values go through Scale so that, for example, 10.00m and 10m both serialize as 10.
        var tariff = new JsonObject
        {
            ["id"] = id, ["publicId"] = publicId, ["revision"] = revision, ["name"] = name, ["type"] = type,
            ["hourlyRate"] = Scale(hourlyRate), ["openingFee"] = Scale(openingFee),
            ["minimumMinutes"] = minimumMinutes, ["incrementMinutes"] = incrementMinutes,
            ["incrementPrice"] = Scale(incrementPrice), ["minCharge"] = Scale(minCharge),
            ["roundingStep"] = roundingStep, ["roundingType"] = roundingType, ["isActive"] = isActive,
            ["durationMinutes"] = durationMinutes,
            ["categoryIds"] = categoryIds == null ? null : new JsonArray(categoryIds.Select(x => JsonValue.Create(x)).ToArray())
        };
        var scheduleArray = new JsonArray();
        foreach (var item in schedules)
        {
            scheduleArray.Add(new JsonObject
            {
                ["id"] = item.Id, ["dayOfWeek"] = item.DayOfWeek, ["startTime"] = NormalizeTime(item.StartTime),
                ["endTime"] = NormalizeTime(item.EndTime), ["price"] = Scale(item.Price),
                ["openingFee"] = Scale(item.OpeningFee), ["minCharge"] = item.MinCharge is { } min ? Scale(min) : null,
                ["isActive"] = item.IsActive
            });
        }
        return new JsonObject { ["tariff"] = tariff, ["schedules"] = scheduleArray }.ToJsonString();
    }

    /// <summary>
    /// Formats with at most four decimals and no trailing zeros and parses the result back: 10.500m
    /// becomes 10.5, and 1.23456m rounds to 1.2346.
    /// </summary>
    private static decimal Scale(decimal value) => decimal.Parse(
        value.ToString("0.####", CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture);

    private static IReadOnlyList<long>? ParseCategoryIds(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Invalid JSON gives null; JSON text "null" also deserializes to null.
        try { return JsonSerializer.Deserialize<long[]>(json); } catch (JsonException) { return null; }
    }

    private static string RawOrNull(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) ? value.GetRawText() : "null";

    private static bool HasScheduleArray(JsonElement root)
        => root.TryGetProperty("schedules", out var lines) && lines.ValueKind == JsonValueKind.Array;

    /// <summary>
    /// The snake name wins; an explicit JSON null is treated as absent and falls through to the
    /// canonical name, and when both names are equal, as with "price" and "id", the lookup simply
    /// repeats.
    /// </summary>
    private static bool TryRead(JsonElement source, string snakeName, string canonicalName, out JsonElement value)
        => (source.TryGetProperty(snakeName, out value) && value.ValueKind != JsonValueKind.Null)
           || (source.TryGetProperty(canonicalName, out value) && value.ValueKind != JsonValueKind.Null);

    private static void CopyString(JsonElement source, JsonObject target, string snakeName, string canonicalName)
    {
        if (TryRead(source, snakeName, canonicalName, out var value) && value.ValueKind == JsonValueKind.String)
            target[canonicalName] = value.GetString();
    }

    private static void CopyDecimal(JsonElement source, JsonObject target, string snakeName, string canonicalName)
    {
        if (TryRead(source, snakeName, canonicalName, out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetDecimal(out var number)) target[canonicalName] = Scale(number);
    }

    private static void CopyInt(JsonElement source, JsonObject target, string snakeName, string canonicalName)
    {
        if (TryRead(source, snakeName, canonicalName, out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var number)) target[canonicalName] = number;
    }

    private static void CopyBool(JsonElement source, JsonObject target, string snakeName, string canonicalName)
    {
        if (TryRead(source, snakeName, canonicalName, out var value)
            && value.ValueKind is JsonValueKind.True or JsonValueKind.False) target[canonicalName] = value.GetBoolean();
    }

    /// <summary>
    /// Unlike TryRead, a non-number or out-of-range value under the snake name also falls through
    /// to the camel name, and a number too big for int gives null.
    /// </summary>
    private static int? ReadInt(JsonElement parent, string snakeName, string camelName)
    {
        foreach (var name in new[] { snakeName, camelName })
        {
            if (parent.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt32(out var number))
                return number;
        }

        return null;
    }

    private static List<string> ScheduleKeys(JsonElement root)
    {
        var result = new List<string>();
        if (!root.TryGetProperty("schedules", out var lines) || lines.ValueKind != JsonValueKind.Array) return result;
        // Each line becomes the raw JSON of seven properties joined by '|', e.g.
        // 1|"09:00:00"|"18:00:00"|5|0|null|true, kept in array order.
        foreach (var line in lines.EnumerateArray())
            result.Add(string.Join('|',
                RawOrNull(line, "dayOfWeek"), RawOrNull(line, "startTime"), RawOrNull(line, "endTime"),
                RawOrNull(line, "price"), RawOrNull(line, "openingFee"), RawOrNull(line, "minCharge"),
                RawOrNull(line, "isActive")));
        return result;
    }
}
