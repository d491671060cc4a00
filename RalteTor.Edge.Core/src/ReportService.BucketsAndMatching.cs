using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Offline rapor motoru.
/// </summary>
public sealed partial class ReportService
{
    /// <summary>
    /// Ödeme yöntemi kovalarının SABİT gösterim sırası (nakit → kart →
    /// bakiye → havale → kredi → diğer).
    /// </summary>
    private static readonly string[] BucketOrder =
        { "cash", "card", "balance", "transfer", "credit", "other" };

    /// <summary>
    /// SIFIR işlemli olsa da HER ZAMAN gösterilen kovalar.
    /// </summary>
    private static readonly HashSet<string> AlwaysShownBuckets =
        new(StringComparer.Ordinal) { "cash", "card", "balance" };

    /// <summary>
    /// Stok Uyarıları varsayılan alt sınırı.
    /// </summary>
    public static readonly decimal DefaultLowStockFloor = 5m;

    // Gün etiketleri — .NET DayOfWeek (Sun=0) ile index hizalı.
    private static readonly string[] DayNames =
        { "Pazar", "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi" };

    /// <summary>
    /// Satırın ödeme YÖNTEMİ kova anahtarı: kanonik bilinenler kendi
    /// anahtarında, boş/bilinmeyen → "other".
    /// </summary>
    internal static string PaymentBucket(string method) =>
        PaymentMethods.IsCanonical(method) ? method : "other";

    /// <summary>
    /// Satır filtresi: masa, kategori yetkisi, yer ve tezgâh satışı.
    /// Yetki kümesi verilmişse masası/kategorisi bu kümede olmayan satır elenir.
    /// </summary>
    private static bool MatchesLocation(
        ReportFilter filter,
        long tableId,
        bool directSale,
        IReadOnlyDictionary<long, SnapshotTable> tableById,
        IReadOnlyDictionary<long, string> categoryNames)
    {
        if (filter.TableId is { } t && tableId != t)
        {
            return false;
        }

        // Ids of zero or below mean no table and skip the lookup.
        var tableRow = tableId > 0 ? tableById.GetValueOrDefault(tableId) : null;

        // With a scope set, a row without a table, or whose table has no category, is always
        // dropped, so counter sales never pass a category scope.
        if (filter.ScopeCategoryIds is { } scope
            && !(tableRow?.CategoryId is { } tCat && scope.Contains(tCat)))
        {
            return false;
        }

        var zones = filter.EffectiveZones;
        // No zone filter and no counter flag means the location filter is off, so every row that
        // passed table and scope checks is kept.
        if (zones is null && !filter.Counter)
        {
            return true;
        }

        // Counter sales pass when the counter flag is set, even if zones are also given; with
        // zones they are matched in addition, not instead.
        if (filter.Counter && directSale)
        {
            return true;
        }

        // A counter-only filter without zones rejects every non-direct sale; rows whose table id
        // is missing from the lookup never match a zone.
        return zones is not null && tableRow is not null
            && TableMatchesAnyZone(tableRow, zones, categoryNames);
    }

    private static bool TableMatchesAnyZone(
        SnapshotTable table,
        IReadOnlyList<string> zoneFilters,
        IReadOnlyDictionary<long, string> categoryNames)
    {
        // An empty zone list matches nothing, so the row is rejected.
        return zoneFilters.Any(zoneFilter =>
            TableMatchesZone(table, zoneFilter, categoryNames));
    }

    private static bool TableMatchesZone(
        SnapshotTable? table,
        string zoneFilter,
        IReadOnlyDictionary<long, string> categoryNames)
    {
        if (table is null)
        {
            return false;
        }

        var resolved = ResolveTableZone(table, categoryNames);
        // A table matches if its resolved zone, its trimmed category name or its trimmed zone
        // equals the filter, ignoring case; any one is enough.
        if (string.Equals(resolved, zoneFilter, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(table.CategoryName)
            && string.Equals(
                table.CategoryName.Trim(), zoneFilter, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(table.Zone)
            && string.Equals(table.Zone.Trim(), zoneFilter, StringComparison.OrdinalIgnoreCase);
    }

    // Haftanın başı (Pazartesi).
    private static DateTime StartOfWeek(DateTime day) =>
        day.AddDays(-(((int)day.DayOfWeek + 6) % 7));

    private DateTime Day(DateTimeOffset moment) =>
        BusinessDay.Of(moment, _cutoverHour, _zone);

    private sealed record QuickSaleSource(
        List<LocalOrder> Orders,
        Dictionary<long, string> Customers,
        Dictionary<long, List<LocalPayment>> PaymentsByOrder);

    /// <param name="From">Çözülmüş başlangıç.</param>
    /// <param name="To">Çözülmüş bitiş.</param>
    /// <param name="StartDay">Çözülmüş aralığın İLK iş günü.</param>
    /// <param name="EndDay">Çözülmüş aralığın SON iş günü.</param>
    /// <param name="FullBusinessDaysOnly">Yalnız tam iş günleri kapsanmışsa true.</param>
    private readonly record struct ResolvedWindow(
        DateTimeOffset From,
        DateTimeOffset To,
        DateTime StartDay,
        DateTime EndDay,
        bool FullBusinessDaysOnly);

    /// <summary>
    /// Kapanmış oturum özeti.
    /// </summary>
    /// <param name="Day">Oturumun iş günü.</param>
    /// <param name="TableId">Masa (0 = masasız).</param>
    /// <param name="Minutes">Oturum süresi (dakika).</param>
    /// <param name="UsageAmount">Oturum kullanım ücreti.</param>
    /// <param name="OrderAmount">Oturumdaki sipariş tutarı.</param>
    /// <param name="StartHour">Oturumun başlangıç saati (0–23).</param>
    private sealed record ClosedSession(
        DateTime Day,
        long TableId,
        int Minutes,
        decimal UsageAmount,
        decimal OrderAmount,
        int StartHour)
    {
        /// <summary>
        /// Usage fee plus order amount; neither part is clamped, so a negative part lowers the
        /// total.
        /// </summary>
        public decimal TotalAmount => UsageAmount + OrderAmount;
    }

    /// <summary>
    /// Oturumsuz sipariş.
    /// </summary>
    /// <param name="Day">Siparişin iş günü.</param>
    /// <param name="Total">Sipariş tutarı.</param>
    private sealed record DirectOrder(DateTime Day, decimal Total);
}
