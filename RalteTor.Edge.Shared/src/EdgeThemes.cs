/*
 * Holds the fixed set of colour themes, each a named palette that maps the token names in Keys to
 * hex colour strings. Callers resolve a theme with ById, which always returns one of the four
 * entries in All, falling back to the default when the id does not match. Keys and All are
 * separate lists: nothing in this class checks that a theme's dictionary covers every key, so a
 * new token must be added to Keys and to every theme by hand.
 */
using System.Linq;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Edge'in tema/palet kaynağı: her tema aynı token anahtarlarına renk değeri verir.
/// </summary>
public static class EdgeThemes
{
    /// <summary>
    /// Must equal the Id of an entry in All, because ById's fallback calls First on that id and
    /// throws if none matches; "aydinlik" is the only theme with IsDark false.
    /// </summary>
    public const string DefaultId = "aydinlik";

    /// <summary>
    /// Matches ids case-insensitively, so "NEON" finds the "neon" theme. Any unmatched id,
    /// including null or empty, falls through to the default theme rather than returning null;
    /// static string.Equals returns false for a null argument without throwing. Each call scans the
    /// four-entry list linearly.
    /// </summary>
    public static EdgeThemeDefinition ById(string id) =>
        All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase))
        ?? All.First(t => t.Id == DefaultId);

    /// <summary>Tema token anahtarları.</summary>
    public static readonly IReadOnlyList<string> Keys =
    [
        "WinBg", "Surface", "Surface2", "Stroke", "RibbonBg", "StripBg", "PanelBg", "FeedBg", "Scrim",
        "Ink", "Ink2", "Ink3", "OnStatus", "PrimaryInk", "Primary", "PrimaryLite", "PrimaryDeep",
        "BrandSoft", "Teal", "NavActiveBg", "NavActiveInk",
        "StFree", "StBusy", "StWarn", "StExpired", "StReserve", "StRental", "ShadowColor"
    ];

    /// <summary>
    /// Four themes, each giving a value for all 28 names listed in Keys, in the same order. The
    /// list order is also the order callers get when they enumerate themes. Colour strings mix six-
    /// and eight-digit hex forms and are stored as given, without parsing. The inner dictionaries
    /// use the default ordinal, case-sensitive comparer, so token lookups must use the exact
    /// spelling in Keys.
    /// </summary>
    public static readonly IReadOnlyList<EdgeThemeDefinition> All =
    [
        new(Id: "neon", Label: "Neon Arena", Description: "Mor-siyah arcade, neon cyan", IsDark: true, Colors: new Dictionary<string, string>
        {
            ["WinBg"] = "#0A0118",
            ["Surface"] = "#140A26",
            ["Surface2"] = "#1C1036",
            ["Stroke"] = "#2A1A45",
            ["RibbonBg"] = "#0D041C",
            ["StripBg"] = "#0B0219",
            ["PanelBg"] = "#0D041C",
            ["FeedBg"] = "#0C0320",
            ["Scrim"] = "#AA07010F",
            ["Ink"] = "#F8F6FF",
            ["Ink2"] = "#C2B2E0",
            ["Ink3"] = "#8A76B5",
            ["OnStatus"] = "#0A0118",
            ["PrimaryInk"] = "#FFFFFF",
            ["Primary"] = "#A855F7",
            ["PrimaryLite"] = "#D8B4FE",
            ["PrimaryDeep"] = "#7E22CE",
            ["BrandSoft"] = "#40A855F7",
            ["Teal"] = "#22D3EE",
            ["NavActiveBg"] = "#26A855F7",
            ["NavActiveInk"] = "#E9D5FF",
            ["StFree"] = "#6B5B8A",
            ["StBusy"] = "#22C55E",
            ["StWarn"] = "#FBBF24",
            ["StExpired"] = "#FB5F6D",
            ["StReserve"] = "#818CF8",
            ["StRental"] = "#22D3EE",
            ["ShadowColor"] = "#000000"
        }),
        new(Id: "midnight", Label: "Midnight", Description: "Koyu lacivert, buz mavisi", IsDark: true, Colors: new Dictionary<string, string>
        {
            ["WinBg"] = "#0B1220",
            ["Surface"] = "#111A2E",
            ["Surface2"] = "#16223C",
            ["Stroke"] = "#1E2D4D",
            ["RibbonBg"] = "#0E1626",
            ["StripBg"] = "#0B1220",
            ["PanelBg"] = "#0E1626",
            ["FeedBg"] = "#0D1524",
            ["Scrim"] = "#AA020617",
            ["Ink"] = "#F8FAFC",
            ["Ink2"] = "#AAB8CC",
            ["Ink3"] = "#78899F",
            ["OnStatus"] = "#0B1220",
            ["PrimaryInk"] = "#FFFFFF",
            ["Primary"] = "#3B82F6",
            ["PrimaryLite"] = "#93C5FD",
            ["PrimaryDeep"] = "#1D4ED8",
            ["BrandSoft"] = "#403B82F6",
            ["Teal"] = "#38BDF8",
            ["NavActiveBg"] = "#263B82F6",
            ["NavActiveInk"] = "#BFDBFE",
            ["StFree"] = "#64748B",
            ["StBusy"] = "#22C55E",
            ["StWarn"] = "#FCD34D",
            ["StExpired"] = "#F05252",
            ["StReserve"] = "#60A5FA",
            ["StRental"] = "#38BDF8",
            ["ShadowColor"] = "#000000"
        }),
        new(Id: "karbon", Label: "Karbon", Description: "Siyah karbon, esports yeşil", IsDark: true, Colors: new Dictionary<string, string>
        {
            ["WinBg"] = "#0A0A0A",
            ["Surface"] = "#161616",
            ["Surface2"] = "#1F1F1F",
            ["Stroke"] = "#262626",
            ["RibbonBg"] = "#101010",
            ["StripBg"] = "#0D0D0D",
            ["PanelBg"] = "#101010",
            ["FeedBg"] = "#0F0F0F",
            ["Scrim"] = "#AA000000",
            ["Ink"] = "#FAFAFA",
            ["Ink2"] = "#B8B8C0",
            ["Ink3"] = "#85858F",
            ["OnStatus"] = "#0A0A0A",
            ["PrimaryInk"] = "#052E16",
            ["Primary"] = "#22C55E",
            ["PrimaryLite"] = "#86EFAC",
            ["PrimaryDeep"] = "#15803D",
            ["BrandSoft"] = "#4022C55E",
            ["Teal"] = "#FB923C",
            ["NavActiveBg"] = "#2622C55E",
            ["NavActiveInk"] = "#BBF7D0",
            ["StFree"] = "#6B7280",
            ["StBusy"] = "#22C55E",
            ["StWarn"] = "#FACC15",
            ["StExpired"] = "#F05252",
            ["StReserve"] = "#60A5FA",
            ["StRental"] = "#FB923C",
            ["ShadowColor"] = "#000000"
        }),
        new(Id: "aydinlik", Label: "Aydınlık", Description: "Beyaz & temiz, kurumsal", IsDark: false, Colors: new Dictionary<string, string>
        {
            ["WinBg"] = "#F1F5F9",
            ["Surface"] = "#FFFFFF",
            ["Surface2"] = "#F8FAFC",
            ["Stroke"] = "#E2E8F0",
            ["RibbonBg"] = "#FFFFFF",
            ["StripBg"] = "#F8FAFC",
            ["PanelBg"] = "#FFFFFF",
            ["FeedBg"] = "#F8FAFC",
            ["Scrim"] = "#660F172A",
            ["Ink"] = "#0F172A",
            ["Ink2"] = "#475569",
            ["Ink3"] = "#64748B",
            ["OnStatus"] = "#FFFFFF",
            ["PrimaryInk"] = "#FFFFFF",
            ["Primary"] = "#6366F1",
            ["PrimaryLite"] = "#4F46E5",
            ["PrimaryDeep"] = "#4338CA",
            ["BrandSoft"] = "#E0E7FF",
            ["Teal"] = "#0E7490",
            ["NavActiveBg"] = "#EEF2FF",
            ["NavActiveInk"] = "#4338CA",
            ["StFree"] = "#94A3B8",
            ["StBusy"] = "#15803D",
            ["StWarn"] = "#B45309",
            ["StExpired"] = "#DC2626",
            ["StReserve"] = "#3B5BD0",
            ["StRental"] = "#0D9488",
            ["ShadowColor"] = "#94A3B8"
        }),
    ];
}
