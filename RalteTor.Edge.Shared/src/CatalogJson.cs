/*
 * Normalizes catalog JSON that may use either snake-case or canonical property names, and compares
 * or opens server response bodies. TryRead looks up the snake name first and then the canonical
 * name. The Copy methods build on it to write a normalized value into a JsonObject under the
 * canonical name: trimmed text, decimals cut to four places, times cut to hours and minutes, UTC
 * timestamps, plain dates, and id lists deduplicated and sorted. Diff compares one entity and one
 * child collection across local and remote documents. OpenConflictBody and OpenAccepted return
 * cloned elements, so the results stay usable after the parsed document is disposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalteTor.Edge.Shared;

internal static class CatalogJson
{
    /// <summary>
    /// Rounds to at most four decimal places and drops trailing zeros by going through invariant
    /// text, so 12.50000 becomes 12.5 and 1.23456 becomes 1.2346.
    /// </summary>
    internal static decimal Scale(decimal value)
        => decimal.Parse(value.ToString("0.####", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null for null, empty or whitespace-only input, so callers never store blank text.
    /// </summary>
    internal static string Trimmed(string? value)
    {
        var trimmed = value?.Trim();
        return trimmed is { Length: > 0 } ? trimmed : null;
    }

    /// <summary>
    /// Returns the distinct values in ascending order, so [3, 1, 3] becomes [1, 3]. It returns null
    /// instead of an empty array when the input is null or has no values.
    /// </summary>
    internal static JsonNode? Numbers(IEnumerable<long>? values)
    {
        if (values is null)
        {
            return null;
        }

        var list = values.Distinct().OrderBy(x => x).ToList();
        if (list.Count == 0)
        {
            return null;
        }

        var array = new JsonArray();
        foreach (var value in list)
        {
            array.Add(value);
        }

        return array;
    }

    internal static string? Time(string? value)
    {
        var trimmed = Trimmed(value);
        if (trimmed is null)
        {
            return null;
        }

        // Only text with a colon at index 2 is cut to its first five characters, so "09:30:00"
        // becomes "09:30". Other shapes such as "9:30" are kept as given.
        return trimmed.Length >= 5 && trimmed[2] == ':'
            ? trimmed[..5]
            : trimmed;
    }

    /// <summary>
    /// Converts to UTC and drops fractions of a second, always ending in a literal Z.
    /// </summary>
    internal static string? Timestamp(DateTimeOffset? value)
        => value?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// A blank or unparsable string yields null. RoundtripKind keeps any offset or Z in the input,
    /// so the UTC conversion above uses the right instant.
    /// </summary>
    internal static string? Timestamp(string? value)
        => DateTimeOffset.TryParse(
            Trimmed(value),
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var timestamp)
            ? Timestamp(timestamp)
            : null;

    /// <summary>
    /// Uses the calendar date in the value's own offset and does no UTC conversion, unlike
    /// Timestamp.
    /// </summary>
    internal static string? DateOnly(DateTimeOffset? value)
        => value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    internal static string? DateOnly(string? value)
        => DateTimeOffset.TryParse(
            Trimmed(value),
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var parsed)
            ? DateOnly(parsed)
            : null;

    internal static void CopyDate(
        JsonElement source,
        JsonObject target,
        string snakeName,
        string canonicalName)
    {
        // An absent value, a JSON null or a non-string value leaves the target untouched. A string
        // that fails to parse writes an explicit null instead.
        if (TryRead(source, snakeName, canonicalName, out var value)
            && value.ValueKind == JsonValueKind.String)
        {
            target[canonicalName] = DateOnly(value.GetString());
        }
    }

    internal static void CopyTime(
        JsonElement source,
        JsonObject target,
        string snakeName,
        string canonicalName)
    {
        // As with CopyDate, a string value always overwrites the target, even when normalizing it
        // gives null.
        if (TryRead(source, snakeName, canonicalName, out var value)
            && value.ValueKind == JsonValueKind.String)
        {
            target[canonicalName] = Time(value.GetString());
        }
    }

    internal static void CopyTimestamp(
        JsonElement source,
        JsonObject target,
        string snakeName,
        string canonicalName)
    {
        if (TryRead(source, snakeName, canonicalName, out var value)
            && value.ValueKind == JsonValueKind.String)
        {
            target[canonicalName] = Timestamp(value.GetString());
        }
    }

    internal static void CopyNumbers(
        JsonElement source,
        JsonObject target,
        string snakeName,
        string canonicalName)
    {
        // Both an array and a comma-separated string are accepted. If neither yields a number,
        // Numbers writes null into the target.
        if (!TryRead(source, snakeName, canonicalName, out var value))
        {
            return;
        }

        // Any other value kind, such as a bare number or an object, is ignored and the target is
        // left as it was.
        switch (value.ValueKind)
        {
            case JsonValueKind.Array:
                target[canonicalName] = Numbers(ReadNumberArray(value));
                break;
            case JsonValueKind.String:
                target[canonicalName] = Numbers(ParseCsv(value.GetString()));
                break;
        }
    }

    /// <summary>
    /// Entries that are empty or not integers are skipped without error, so "3, x,,5" gives [3, 5].
    /// Order and duplicates are kept, and deduplication is left to Numbers or ToCsv.
    /// </summary>
    internal static List<long> ParseCsv(string? csv)
    {
        var values = new List<long>();
        if (string.IsNullOrWhiteSpace(csv))
        {
            return values;
        }

        foreach (var raw in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                values.Add(value);
            }
        }

        return values;
    }

    /// <summary>
    /// Produces the text form that ParseCsv reads back: distinct values in ascending order, joined
    /// by commas. Null or empty input gives null rather than an empty string.
    /// </summary>
    internal static string? ToCsv(IEnumerable<long>? values)
    {
        var ordered = (values ?? Array.Empty<long>())
            .Distinct()
            .OrderBy(x => x)
            .ToList();
        return ordered.Count == 0
            ? null
            : string.Join(',', ordered.Select(x => x.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Accepts JSON integers that fit in a long and numeric strings. Fractional numbers,
    /// out-of-range values and other kinds are dropped silently.
    /// </summary>
    private static List<long> ReadNumberArray(JsonElement array)
    {
        var values = new List<long>();
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out var value))
            {
                values.Add(value);
                continue;
            }

            if (item.ValueKind == JsonValueKind.String
                && long.TryParse(item.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                values.Add(value);
            }
        }

        return values;
    }

    /// <summary>
    /// Returns the names of compared fields whose raw JSON text differs under entityKey. Blank
    /// input, a JsonException or a missing entity on either side gives an empty list.
    /// </summary>
    internal static IReadOnlyList<string> Diff(
        string? localJson,
        string? remoteJson,
        string entityKey,
        IReadOnlyList<string> comparedFields,
        string? childKey = null,
        Func<JsonElement, List<string>>? childKeys = null)
    {
        var changed = new List<string>();
        if (string.IsNullOrWhiteSpace(localJson) || string.IsNullOrWhiteSpace(remoteJson))
        {
            return changed;
        }

        try
        {
            using var localDoc = JsonDocument.Parse(localJson);
            using var remoteDoc = JsonDocument.Parse(remoteJson);
            if (!localDoc.RootElement.TryGetProperty(entityKey, out var local)
                || !remoteDoc.RootElement.TryGetProperty(entityKey, out var remote))
            {
                return changed;
            }

            // A field counts only when both sides have it. The comparison is textual, so 1.0 and 1
            // count as different.
            foreach (var field in comparedFields)
            {
                if (local.TryGetProperty(field, out var l)
                    && remote.TryGetProperty(field, out var r)
                    && l.GetRawText() != r.GetRawText())
                {
                    changed.Add(field);
                }
            }

            // The child collection is checked only when both roots hold an array under childKey.
            // The key lists the delegate extracts must match in the same order, compared
            // ordinally.
            if (childKey is not null
                && childKeys is not null
                && HasArray(localDoc.RootElement, childKey)
                && HasArray(remoteDoc.RootElement, childKey))
            {
                var l = childKeys(localDoc.RootElement);
                var r = childKeys(remoteDoc.RootElement);
                if (!l.SequenceEqual(r, StringComparer.Ordinal))
                {
                    changed.Add(childKey);
                }
            }

            return changed;
        }
        catch (JsonException)
        {
            return changed;
        }
    }

    internal static (JsonElement Envelope, JsonElement Remote, int Revision)? OpenConflictBody(
        string? responseJson,
        int fallbackRevision)
    {
        if (string.IsNullOrWhiteSpace(responseJson))
        {
            return null;
        }

        try
        {
            // The document is disposed on leaving the try block. Everything returned is taken from
            // a clone so it outlives the document.
            using var body = JsonDocument.Parse(responseJson);
            if (body.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var envelope = body.RootElement.Clone();
            // The snake-case revision wins when both forms are present. If neither holds an int,
            // the caller's fallbackRevision is used.
            var revision = ReadIntEither(envelope, "current_revision", "currentRevision")
                ?? fallbackRevision;
            // When "current" is missing or not an object, Remote is a default element whose
            // ValueKind is Undefined, and callers must check that before reading it.
            var remote = envelope.TryGetProperty("current", out var current)
                && current.ValueKind == JsonValueKind.Object
                ? current
                : default;
            return (envelope, remote, revision);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static (JsonElement Root, long Id, int Revision)? OpenAccepted(string? json, string entityKey)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // The entity is read from the clone, not from doc, so the element returned stays valid
            // after disposal.
            var root = doc.RootElement.Clone();
            if (!root.TryGetProperty(entityKey, out var entity) || entity.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // A missing or non-positive id rejects the whole body. A missing revision becomes 0.
            var id = ReadLong(entity, "id") ?? 0;
            return id <= 0 ? null : (root, id, ReadInt(entity, "revision") ?? 0);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static bool TryRead(
        JsonElement source,
        string snakeName,
        string canonicalName,
        out JsonElement value)
    {
        // An explicit JSON null under the snake name counts as absent, so the canonical name is
        // tried next. With a null snake key and a set canonical key, the canonical value is read.
        if (source.TryGetProperty(snakeName, out value) && value.ValueKind != JsonValueKind.Null)
        {
            return true;
        }

        return source.TryGetProperty(canonicalName, out value) && value.ValueKind != JsonValueKind.Null;
    }

    internal static void CopyString(
        JsonElement source,
        JsonObject target,
        string snakeName,
        string canonicalName)
    {
        if (TryRead(source, snakeName, canonicalName, out var value)
            && value.ValueKind == JsonValueKind.String)
        {
            // Text that is only whitespace is written as null.
            target[canonicalName] = Trimmed(value.GetString());
        }
    }

    internal static void CopyDecimal(
        JsonElement source,
        JsonObject target,
        string snakeName,
        string canonicalName)
    {
        if (TryRead(source, snakeName, canonicalName, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetDecimal(out var number))
        {
            // The value is stored after Scale, so at most four decimal places reach the target.
            target[canonicalName] = Scale(number);
        }
    }

    internal static void CopyInt(
        JsonElement source,
        JsonObject target,
        string snakeName,
        string canonicalName)
    {
        // Only integral values that fit in a long are copied. A value such as 2.5 fails
        // TryGetInt64 and leaves the target unchanged.
        if (TryRead(source, snakeName, canonicalName, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out var number))
        {
            target[canonicalName] = number;
        }
    }

    internal static void CopyBool(
        JsonElement source,
        JsonObject target,
        string snakeName,
        string canonicalName)
    {
        // Only JSON true or false literals are copied. The string "true" is ignored.
        if (TryRead(source, snakeName, canonicalName, out var value)
            && (value.ValueKind is JsonValueKind.True or JsonValueKind.False))
        {
            target[canonicalName] = value.GetBoolean();
        }
    }

    internal static string? ReadTextEither(JsonElement source, string snakeName, string canonicalName)
        => TryRead(source, snakeName, canonicalName, out var value) && value.ValueKind == JsonValueKind.String
            ? Trimmed(value.GetString())
            : null;

    /// <summary>
    /// Unlike CopyDecimal, the number is returned unscaled.
    /// </summary>
    internal static decimal? ReadNumberEither(JsonElement source, string snakeName, string canonicalName)
        => TryRead(source, snakeName, canonicalName, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetDecimal(out var number)
            ? number
            : null;

    /// <summary>
    /// These single-name readers have no fallback name. A wrong kind or an out-of-range value gives
    /// null.
    /// </summary>
    internal static long? ReadLong(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : null;

    internal static int? ReadInt(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : null;

    internal static decimal? ReadDecimal(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number) ? number : null;

    internal static string? ReadString(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? Trimmed(value.GetString()) : null;

    /// <summary>
    /// A missing property gives the literal text "null", so the result can be compared textually
    /// with GetRawText output.
    /// </summary>
    internal static string RawOrNull(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) ? value.GetRawText() : "null";

    /// <summary>
    /// Unlike TryRead, a present but non-integer value under the snake name also falls through to
    /// the camel name.
    /// </summary>
    private static int? ReadIntEither(JsonElement parent, string snakeName, string camelName)
    {
        foreach (var name in new[] { snakeName, camelName })
        {
            if (parent.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt32(out var number))
            {
                return number;
            }
        }

        return null;
    }

    private static bool HasArray(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array;
}
