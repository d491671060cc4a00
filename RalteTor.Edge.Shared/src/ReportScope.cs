using System.Text.Json;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Raporların kategori kapsamı: <see cref="CategoryIds"/> null ise kısıtsız,
/// aksi halde yalnız listelenen kategori kimlikleri.
/// </summary>
public sealed class ReportScope
{
    /// <summary>
    /// The private constructor means every instance is either this unrestricted one or built
    /// through Restricted, so ids are always distinct and sorted.
    /// </summary>
    public static ReportScope Unrestricted { get; } = new(null);

    private ReportScope(IReadOnlyList<long>? categoryIds) => CategoryIds = categoryIds;

    /// <summary>null → kısıtlanmamış.</summary>
    public IReadOnlyList<long>? CategoryIds { get; }
    /// <summary>
    /// A restricted scope with an empty list allows nothing, unlike the unrestricted scope whose
    /// list is null.
    /// </summary>
    public bool IsRestricted => CategoryIds is not null;

    public static ReportScope Restricted(IEnumerable<long> categoryIds) =>
        new(categoryIds.Distinct().OrderBy(id => id).ToList());

    /// <summary>
    /// When restricted, a null category is rejected, so uncategorised rows are hidden from any
    /// scoped report.
    /// </summary>
    public bool Allows(long? categoryId)
        => CategoryIds is not { } ids ? true : categoryId.HasValue && ids.Contains(categoryId.Value);

    /// <summary>Bozuk kayıt fail-open olamaz: boş kapsam döner ve <paramref name="malformed"/> ile duyurulur.</summary>
    public static ReportScope FromStored(string? json, out bool malformed)
    {
        malformed = false;
        // Blank storage means no restriction; this is the only path, besides valid ids, that does
        // not set malformed.
        if (string.IsNullOrWhiteSpace(json)) return Unrestricted;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (TryReadIds(document.RootElement, out var ids)) return Restricted(ids);
        }
        catch (JsonException)
        {
        }

        malformed = true;
        // Invalid JSON, a non-array, or any non-positive or non-integer element lands here and
        // yields a scope that allows nothing.
        return Restricted([]);
    }

    /// <summary>
    /// Tel üstünden gelen değeri saklanır biçime çevirir: boş → null (kısıt kalkar),
    /// bozuksa <paramref name="malformed"/> ile işaretlenir.
    /// </summary>
    public static string? NormalizeIncoming(JsonElement? value, out bool malformed)
    {
        malformed = false;
        if (value is not { } element || element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return null;
        if (!TryReadIds(element, out var ids))
        {
            malformed = true;
            // "[]" is stored instead of null so that a bad input restricts everything rather than
            // lifting the restriction.
            return "[]";
        }

        return Serialize(ids);
    }

    public static string? Serialize(IEnumerable<long>? categoryIds)
    {
        var ids = categoryIds?.Distinct().OrderBy(id => id).ToList() ?? [];
        // An empty list serialises to null, which FromStored reads back as unrestricted; for
        // example [3,1,3] becomes "[1,3]", but [] becomes null.
        return ids.Count == 0 ? null : JsonSerializer.Serialize(ids);
    }

    private static bool TryReadIds(JsonElement element, out List<long> ids)
    {
        ids = [];
        if (element.ValueKind != JsonValueKind.Array) return false;
        foreach (var item in element.EnumerateArray())
        {
            // One bad element rejects the whole array; 0, negatives, 1.5 and strings all fail.
            if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt64(out var id) || id <= 0) return false;
            ids.Add(id);
        }

        return true;
    }
}
