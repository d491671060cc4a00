/*
 * Converts campaign weekdays between three numberings: an internal index with Monday as 0, ISO
 * numbers with Monday 1 through Sunday 7, and the Carbon numbering with Sunday as 0. Encoders drop
 * invalid indexes, remove duplicates and sort before mapping, and return null when nothing is
 * left. Decoders drop out-of-range wire values and return sorted, distinct indexes, which Describe
 * turns into short labels.
 */
using System.Linq;

namespace RalteTor.Edge.Shared;

public static class CampaignDays
{
    public const string EveryDay = "Her gün";

    public static readonly string[] ShortLabels =
        {
            "Pzt", "Sal", "Çar", "Per", "Cum", "Cmt", "Paz",
        };

    public static int IsoOf(int dayIndex) => dayIndex + 1;

    /// <summary>
    /// Sunday, index 6, wraps to (6+1)%7 = 0; Monday, index 0, becomes 1.
    /// </summary>
    public static int CarbonOf(int dayIndex) => (dayIndex + 1) % 7;

    public static int IndexOfIso(int iso) => iso - 1;

    /// <summary>
    /// Inverse of CarbonOf: 0 maps back to 6, and other values shift down by one.
    /// </summary>
    public static int IndexOfCarbon(int carbon) => carbon == 0 ? 6 : carbon - 1;

    public static bool IsValidIso(int iso) => iso is >= 1 and <= 7;

    public static bool IsValidCarbon(int carbon) => carbon is >= 0 and <= 6;

    public static bool IsValidIndex(int dayIndex) => dayIndex is >= 0 and <= 6;

    public static IReadOnlyList<int>? ToIso(IEnumerable<int>? dayIndexes) =>
        Encode(dayIndexes, IsoOf);

    public static IReadOnlyList<int>? ToCarbon(IEnumerable<int>? dayIndexes) =>
        Encode(dayIndexes, CarbonOf);

    public static IReadOnlyList<int> IndexesFromIso(IEnumerable<int>? iso) =>
        Decode(iso, IsValidIso, IndexOfIso);

    public static IReadOnlyList<int> IndexesFromCarbon(IEnumerable<int>? carbon) =>
        Decode(carbon, IsValidCarbon, IndexOfCarbon);

    public static string Describe(IEnumerable<int>? dayIndexes)
    {
        var distinct = (dayIndexes ?? Array.Empty<int>())
            .Where(IsValidIndex)
            .Distinct()
            .OrderBy(index => index)
            .ToList();

        // No valid days and all seven days are both described with the EveryDay text.
        return distinct.Count is 0 or 7
            ? EveryDay
            : string.Join(", ", distinct.Select(day => ShortLabels[day]));
    }

    public static string DescribeIso(IEnumerable<int>? iso) => Describe(IndexesFromIso(iso));

    public static string DescribeCarbon(IEnumerable<int>? carbon) => Describe(IndexesFromCarbon(carbon));

    private static IReadOnlyList<int>? Encode(IEnumerable<int>? dayIndexes, Func<int, int> map)
    {
        var encoded = (dayIndexes ?? Array.Empty<int>())
            .Where(IsValidIndex)
            .Distinct()
            .OrderBy(index => index)
            .Select(map)
            .ToList();

        // Returns null rather than an empty list when no valid day remains.
        return encoded.Count == 0 ? null : encoded;
    }

    private static IReadOnlyList<int> Decode(
        IEnumerable<int>? wire,
        Func<int, bool> valid,
        Func<int, int> map)
    {
        // Invalid values are dropped before mapping, so the index functions never see out-of-range
        // input; for example, Carbon [0, 1, 9] yields indexes [0, 6].
        return (wire ?? Array.Empty<int>())
            .Where(valid)
            .Select(map)
            .Distinct()
            .OrderBy(index => index)
            .ToList();
    }
}
