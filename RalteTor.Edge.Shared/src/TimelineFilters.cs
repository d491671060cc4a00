/*
 * Sorts raw action names into display buckets and gives each bucket a label, a description and a
 * lowercase key that persists a selection. Classify trims the name and checks money first, then
 * orders, then sessions, falling back to Other, so each name lands in exactly one bucket. Matches
 * lets All accept every name, and FromKey turns a stored key back into a bucket by scanning the
 * All list.
 */
using System.Collections.ObjectModel;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Kovalar, hesap çizgisini okumayı kolaylaştırır; ham kayıt bozulmaz. Kovalar kesişmez:
/// her kayıt tam olarak birine düşer.
/// </summary>
public enum TimelineFilter
{
    /// <summary>
    /// All must keep the value 0: FromKey's FirstOrDefault returns default(TimelineFilter) when no
    /// key matches, so an unknown or null key such as "unknown" falls back to All.
    /// </summary>
    All,
    Orders,
    Sessions,
    Money,
    Other
}

public static class TimelineFilters
{
    /// <summary>
    /// FromKey searches this list, so a bucket left out here can never be restored from its key.
    /// </summary>
    public static IReadOnlyList<TimelineFilter> All { get; } = new ReadOnlyCollection<TimelineFilter>(
        [TimelineFilter.All, TimelineFilter.Orders, TimelineFilter.Sessions, TimelineFilter.Money, TimelineFilter.Other]);

    /// <summary>Ödeme yazımı parayı, yönetici iskonto yazımı iskontoyu değiştirir.</summary>
    private static readonly HashSet<string> MoneySessionActions = new(StringComparer.OrdinalIgnoreCase)
    {
        "session.payment",
        "session.discount",
        "session.auto_discount"
    };

    public static string GetLabel(this TimelineFilter filter) => filter switch
    {
        TimelineFilter.All => "Tümü",
        TimelineFilter.Orders => "Siparişler",
        TimelineFilter.Sessions => "Oturumlar",
        TimelineFilter.Money => "Tahsilat/İskonto",
        TimelineFilter.Other => "Diğer",
        _ => "Tümü"
    };

    public static string GetDescription(this TimelineFilter filter) => filter switch
    {
        TimelineFilter.All => "Bu hesaptaki bütün işlemler",
        TimelineFilter.Orders => "Adisyona eklenen ve çıkarılan ürünler",
        TimelineFilter.Sessions => "Oturumun kendisi: süre, tarife, masa, kapanış",
        TimelineFilter.Money => "Tahsilat, iskonto ve alacak hareketleri",
        TimelineFilter.Other => "Diğer kovalara girmeyen kayıtlar",
        _ => "Bu hesaptaki bütün işlemler"
    };

    /// <summary>Kalıcı anahtar; ekran etiketi değiştiğinde seçim bozulmaz.</summary>
    public static string GetKey(this TimelineFilter filter) => filter switch
    {
        TimelineFilter.Orders => "orders",
        TimelineFilter.Sessions => "sessions",
        TimelineFilter.Money => "money",
        TimelineFilter.Other => "other",
        _ => "all"
    };

    public static TimelineFilter FromKey(string key) => All.FirstOrDefault(
        f => string.Equals(f.GetKey(), key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Ham eylem adından kovayı türetir.
    /// Para zinciri önce sınanır: iskonto <c>session.</c> eylemidir ama parayı etkiler.
    /// </summary>
    public static TimelineFilter Classify(string kind)
    {
        // Blank or null names go to Other, so they show only under All and Other.
        if (string.IsNullOrWhiteSpace(kind))
        {
            return TimelineFilter.Other;
        }

        // Trimming matters because the money set compares whole strings: " session.payment " would
        // otherwise miss it.
        var action = kind.Trim();
        // Money must be tested before the session prefix, or "session.discount" would be
        // classified as Sessions.
        if (IsMoney(action))
        {
            return TimelineFilter.Money;
        }

        if (action.StartsWith("order.", StringComparison.OrdinalIgnoreCase)
            || action.StartsWith("sale.", StringComparison.OrdinalIgnoreCase))
        {
            return TimelineFilter.Orders;
        }

        if (action.StartsWith("session.", StringComparison.OrdinalIgnoreCase))
        {
            return TimelineFilter.Sessions;
        }

        return TimelineFilter.Other;
    }

    /// <summary>
    /// All short-circuits before Classify, so even a blank kind matches it.
    /// </summary>
    public static bool Matches(this TimelineFilter filter, string kind)
        => filter == TimelineFilter.All || Classify(kind) == filter;

    /// <summary>
    /// The set lookup is case-insensitive like the prefixes, so "Session.Payment" counts as money
    /// too.
    /// </summary>
    private static bool IsMoney(string action)
        => action.StartsWith("payment.", StringComparison.OrdinalIgnoreCase)
            || action.StartsWith("receivable.", StringComparison.OrdinalIgnoreCase)
            || action.StartsWith("balance.", StringComparison.OrdinalIgnoreCase)
            || action.StartsWith("shift.", StringComparison.OrdinalIgnoreCase)
            || action.StartsWith("cash.", StringComparison.OrdinalIgnoreCase)
            || MoneySessionActions.Contains(action);
}
