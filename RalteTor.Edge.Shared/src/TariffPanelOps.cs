namespace RalteTor.Edge.Shared;

/// <summary>The tariffs screen's row KEY: the public id when the cloud has pinned one,
/// otherwise the stable local <c>Id</c> behind a <c>local:</c> prefix.</summary>
public static class TariffRowKey
{
    public static string Of(TariffManageView tariff)
    {
        var publicId = tariff.PublicId;
        // The prefix keeps local-only keys from colliding with any public id.
        return publicId is { Length: > 0 } ? publicId : "local:" + tariff.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>Locates a tariff the operator opened for edit inside a FRESHLY re-read
/// list — matched by public id when one is given, otherwise by the local <c>Id</c> —
/// so a row changed elsewhere between open and save is not clobbered from a stale copy.</summary>
public static class TariffPlanGuard
{
    public const string StaleMessage =
        "Bu plan siz düzenlerken panelden değiştirildi. Yeniden yükleyip tekrar deneyin.";

    /// <summary>The operator's own row in <paramref name="rows"/>, or null when it is
    /// no longer there.</summary>
    public static TariffManageView? FindSame(IEnumerable<TariffManageView> rows, long tariffId, string? publicId)
    {
        if (rows is null)
            return null;
        // Materialises the input once so that both lookups below walk the same rows.
        var list = rows as IReadOnlyList<TariffManageView> ?? [.. rows];
        // A public id that matches no row falls back to the local Id instead of failing the
        // lookup.
        return (publicId is { Length: > 0 }
                   ? list.FirstOrDefault(row => string.Equals(row.PublicId, publicId, StringComparison.Ordinal))
                   : null)
               ?? list.FirstOrDefault(row => row.Id == tariffId);
    }

    /// <summary>True when the row is no longer the one rendered (deleted or edited
    /// elsewhere).</summary>
    public static bool IsStale(int openedRevision, TariffManageView? latest) =>
        latest is null || latest.Revision != openedRevision;
}
