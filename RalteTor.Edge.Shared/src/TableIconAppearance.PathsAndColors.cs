/*
 * Maps a table icon's kind and occupied state to a vector path-data string and a display color,
 * and reduces saved color settings to a standard stored form. A color can be written as a palette
 * key in any case, as a palette hex, or as any six-digit hex with or without a leading '#'. Every
 * resolver tries those three forms in that order and falls back to a default when none matches.
 * ResolveVisualState ties the parts together: occupancy picks the open or closed variant, the
 * variant picks the path, and the color mode decides whether the open, closed or fixed color
 * applies.
 */
namespace RalteTor.Edge.Shared;

public static class TableIconAppearance
{
    /// <summary>
    /// GetKey writes this for every mode except Fixed; ParseMode never compares against it, because
    /// any text that is not a fixed-mode spelling already yields State.
    /// </summary>
    public const string DefaultModeKey = "state";
    public const string FixedModeKey = "fixed";

    /// <summary>
    /// Fallback keys that NormalizeColor returns for blank or unrecognised input; each one names a
    /// Palette entry.
    /// </summary>
    public const string DefaultOpenColorKey = "emerald";
    public const string DefaultClosedColorKey = "slate";
    public const string DefaultFixedColorKey = "indigo";

    /// <summary>
    /// Fallback hexes for ResolveColorHex; each equals the Palette hex of the matching default key,
    /// so the key path and the hex path agree on the same default.
    /// </summary>
    public const string DefaultOpenColorHex = "#10B981";
    public const string DefaultClosedColorHex = "#64748B";
    public const string DefaultFixedColorHex = "#6366F1";

    /// <summary>
    /// Keys and hexes must each be unique regardless of case, because ToDictionary below throws on
    /// a duplicate during type initialization and then every member of this class fails.
    /// </summary>
    public static readonly IReadOnlyList<TableIconColorOption> Palette =
    [
        new("emerald", "Yeşil", "#10B981"),
        new("slate", "Gri (Nötr)", "#64748B"),
        new("indigo", "İndigo", "#6366F1"),
        new("blue", "Mavi", "#3B82F6"),
        new("cyan", "Turkuaz", "#06B6D4"),
        new("teal", "Deniz Yeşili", "#14B8A6"),
        new("purple", "Mor", "#A855F7"),
        new("amber", "Kehribar", "#F59E0B"),
        new("orange", "Turuncu", "#F97316"),
        new("rose", "Kırmızı", "#EF4444"),
    ];

    /// <summary>
    /// Case-insensitive lookup, so "Emerald" and "EMERALD" both find the "emerald" entry.
    /// </summary>
    private static readonly Dictionary<string, TableIconColorOption> ByKey =
        Palette.ToDictionary(option => option.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Matches only the exact "#RRGGBB" form, in any case; a hex without '#' misses here and is
    /// handled by TryNormalizeHex instead.
    /// </summary>
    private static readonly Dictionary<string, TableIconColorOption> ByHex =
        Palette.ToDictionary(option => option.Hex, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each kind has an open path and a closed path; the closed variant keeps the open outline and
    /// adds or changes inner shapes.
    /// </summary>
    public const string PlayStationOpenPath = "M21.58 16.09 L20.49 8.43 C20.21 6.46 18.52 5 16.53 5 L7.47 5 C5.48 5 3.79 6.46 3.51 8.43 L2.42 16.09 C2.2 17.63 3.39 19 4.94 19 C5.62 19 6.26 18.73 6.74 18.25 L9 16 L15 16 L17.25 18.25 C17.73 18.73 18.37 19 19.05 19 C20.61 19 21.8 17.63 21.58 16.09 Z M7.7 7.9 L9.3 7.9 L9.3 9.7 L11.1 9.7 L11.1 11.3 L9.3 11.3 L9.3 13.1 L7.7 13.1 L7.7 11.3 L5.9 11.3 L5.9 9.7 L7.7 9.7 Z M15 7.8 A1.2 1.2 0 1 0 15 10.2 A1.2 1.2 0 1 0 15 7.8 Z M17.4 10.6 A1.2 1.2 0 1 0 17.4 13 A1.2 1.2 0 1 0 17.4 10.6 Z";
    public const string PlayStationClosedPath = "M21.58 16.09 L20.49 8.43 C20.21 6.46 18.52 5 16.53 5 L7.47 5 C5.48 5 3.79 6.46 3.51 8.43 L2.42 16.09 C2.2 17.63 3.39 19 4.94 19 C5.62 19 6.26 18.73 6.74 18.25 L9 16 L15 16 L17.25 18.25 C17.73 18.73 18.37 19 19.05 19 C20.61 19 21.8 17.63 21.58 16.09 Z M16.53 7 L18.52 7 L19.5 14.5 L16.2 14.5 L14.7 13.8 L9.3 13.8 L7.8 14.5 L4.5 14.5 L5.48 7 Z";
    public const string PcOpenPath = "M21 2 L3 2 C1.9 2 1 2.9 1 4 L1 16 C1 17.1 1.9 18 3 18 L9 18 L9 20 L7 20 L7 22 L17 22 L17 20 L15 20 L15 18 L21 18 C22.1 18 23 17.1 23 16 L23 4 C23 2.9 22.1 2 21 2 Z M21 16 L3 16 L3 4.5 L21 4.5 Z";
    public const string PcClosedPath = "M21 2 L3 2 C1.9 2 1 2.9 1 4 L1 16 C1 17.1 1.9 18 3 18 L10 18 L10 20 L8 20 L8 21.6 L16 21.6 L16 20 L14 20 L14 18 L21 18 C22.1 18 23 17.1 23 16 L23 4 C23 2.9 22.1 2 21 2 Z M20.5 15.5 L3.5 15.5 L3.5 4 L20.5 4 Z M9 9.5 L15 9.5 L15 11 L9 11 Z";
    /// <summary>
    /// This is the only path that starts with the F1 fill-rule prefix of XAML path markup, so it is
    /// filled by a different rule than the others.
    /// </summary>
    public const string SimulatorOpenPath = "F1 M12 2 A10 10 0 1 1 12 22 A10 10 0 1 1 12 2 Z M12 4.2 A7.8 7.8 0 1 0 12 19.8 A7.8 7.8 0 1 0 12 4.2 Z M12 9.3 A2.7 2.7 0 1 1 12 14.7 A2.7 2.7 0 1 1 12 9.3 Z M3.5 10.9 L10 10.9 L10 13.1 L3.5 13.1 Z M14 10.9 L20.5 10.9 L20.5 13.1 L14 13.1 Z M10.9 14 L13.1 14 L13.1 20.5 L10.9 20.5 Z";
    public const string SimulatorClosedPath = "M12 2 A10 10 0 1 0 12 22 A10 10 0 1 0 12 2 Z M12 4 A8 8 0 1 0 12 20 A8 8 0 1 0 12 4 Z M12 9.5 A2.5 2.5 0 1 0 12 14.5 A2.5 2.5 0 1 0 12 9.5 Z";
    public const string BilliardsOpenPath = "M12 2 A10 10 0 1 0 12 22 A10 10 0 1 0 12 2 Z M12 7.2 A4.8 4.8 0 1 0 12 16.8 A4.8 4.8 0 1 0 12 7.2 Z M12 8.85 A1.45 1.45 0 1 0 12 11.75 A1.45 1.45 0 1 0 12 8.85 Z M12 11.75 A1.6 1.6 0 1 0 12 14.95 A1.6 1.6 0 1 0 12 11.75 Z";
    public const string BilliardsClosedPath = "M12 2 A10 10 0 1 0 12 22 A10 10 0 1 0 12 2 Z M12 4.2 A7.8 7.8 0 1 0 12 19.8 A7.8 7.8 0 1 0 12 4.2 Z M12 8.5 A3.5 3.5 0 1 0 12 15.5 A3.5 3.5 0 1 0 12 8.5 Z";
    public const string CafeOpenPath = "M18.5 3 L6 3 C4.9 3 4 3.9 4 5 L4 10.7 C4 14.5 6.95 17.9 10.78 18 C14.74 18.1 18 14.9 18 11 L18 10 L18.5 10 C20.43 10 22 8.43 22 6.5 C22 4.57 20.43 3 18.5 3 Z M18.5 8 L18 8 L18 5 L18.5 5 C19.33 5 20 5.67 20 6.5 C20 7.33 19.33 8 18.5 8 Z M4 19 L20 19 L20 21 L4 21 Z";
    public const string CafeClosedPath = "M18.5 3 L6 3 C4.9 3 4 3.9 4 5 L4 10.7 C4 14.5 6.95 17.9 10.78 18 C14.74 18.1 18 14.9 18 11 L18 10 L18.5 10 C20.43 10 22 8.43 22 6.5 C22 4.57 20.43 3 18.5 3 Z M16 5 L16 10.8 C16 13.6 13.7 15.9 10.9 15.9 C8.1 15.9 6 13.6 6 10.8 L6 5 Z M18.5 8 L18 8 L18 5 L18.5 5 C19.33 5 20 5.67 20 6.5 C20 7.33 19.33 8 18.5 8 Z M5 19 L19 19 L19 20.6 L5 20.6 Z";
    public const string VipOpenPath = "M3 7 L6.5 10.5 L12 4 L17.5 10.5 L21 7 L19.2 17 L4.8 17 Z M4.8 18.5 L19.2 18.5 L19.2 20.5 L4.8 20.5 Z";
    public const string VipClosedPath = "M3 7 L6.5 10.5 L12 4 L17.5 10.5 L21 7 L19.2 17 L4.8 17 Z M6.5 15 L17.5 15 L18.3 11.4 L17.1 12.6 L12 6.8 L6.9 12.6 L5.7 11.4 Z M4.8 18.5 L19.2 18.5 L19.2 20.2 L4.8 20.2 Z";
    public const string ConsoleOtherOpenPath = "M12 3 A3 3 0 1 0 12 9 A3 3 0 1 0 12 3 Z M11 9 L13 9 L13 14 L11 14 Z M5 14 L19 14 C20.1 14 21 14.9 21 16 L21 19 C21 20.1 20.1 21 19 21 L5 21 C3.9 21 3 20.1 3 19 L3 16 C3 14.9 3.9 14 5 14 Z M16.5 15.5 A1 1 0 1 0 16.5 17.5 A1 1 0 1 0 16.5 15.5 Z M19 15.5 A1 1 0 1 0 19 17.5 A1 1 0 1 0 19 15.5 Z";
    public const string ConsoleOtherClosedPath = "M12 3 A3 3 0 1 0 12 9 A3 3 0 1 0 12 3 Z M12 4.5 A1.5 1.5 0 1 0 12 7.5 A1.5 1.5 0 1 0 12 4.5 Z M11.2 9 L12.8 9 L12.8 14 L11.2 14 Z M5 14 L19 14 C20.1 14 21 14.9 21 16 L21 19 C21 20.1 20.1 21 19 21 L5 21 C3.9 21 3 20.1 3 19 L3 16 C3 14.9 3.9 14 5 14 Z M5.5 16 L18.5 16 L18.5 19 L5.5 19 Z";
    public const string TableOpenPath = "M3 5 L21 5 C21.55 5 22 5.45 22 6 L22 8 C22 8.55 21.55 9 21 9 L3 9 C2.45 9 2 8.55 2 8 L2 6 C2 5.45 2.45 5 3 5 Z M5 9 L7 9 L7 20 L5 20 Z M17 9 L19 9 L19 20 L17 20 Z";
    public const string TableClosedPath = "M3 5 L21 5 C21.55 5 22 5.45 22 6 L22 8.5 C22 9.05 21.55 9.5 21 9.5 L3 9.5 C2.45 9.5 2 9.05 2 8.5 L2 6 C2 5.45 2.45 5 3 5 Z M4 6.5 L20 6.5 L20 8 L4 8 Z M5.2 9.5 L6.8 9.5 L6.8 20 L5.2 20 Z M17.2 9.5 L18.8 9.5 L18.8 20 L17.2 20 Z";

    /// <summary>
    /// Any value not listed falls to the generic table path, including an enum value cast from an
    /// undefined number.
    /// </summary>
    public static string OpenPathFor(TableIconKind kind) => kind switch
    {
        TableIconKind.PlayStation => PlayStationOpenPath,
        TableIconKind.Pc => PcOpenPath,
        TableIconKind.Simulator => SimulatorOpenPath,
        TableIconKind.Billiards => BilliardsOpenPath,
        TableIconKind.Cafe => CafeOpenPath,
        TableIconKind.Vip => VipOpenPath,
        TableIconKind.ConsoleOther => ConsoleOtherOpenPath,
        _ => TableOpenPath,
    };

    public static string ClosedPathFor(TableIconKind kind) => kind switch
    {
        TableIconKind.PlayStation => PlayStationClosedPath,
        TableIconKind.Pc => PcClosedPath,
        TableIconKind.Simulator => SimulatorClosedPath,
        TableIconKind.Billiards => BilliardsClosedPath,
        TableIconKind.Cafe => CafeClosedPath,
        TableIconKind.Vip => VipClosedPath,
        TableIconKind.ConsoleOther => ConsoleOtherClosedPath,
        _ => TableClosedPath,
    };

    /// <summary>
    /// Any variant other than Open yields the closed path.
    /// </summary>
    public static string PathFor(TableIconKind kind, TableIconVariant variant) =>
        variant == TableIconVariant.Open
            ? OpenPathFor(kind)
            : ClosedPathFor(kind);

    /// <summary>
    /// Goes through ResolveVariant, so this overload and the variant overload always choose the
    /// same path.
    /// </summary>
    public static string PathFor(TableIconKind kind, bool isOpen) =>
        PathFor(kind, ResolveVariant(isOpen));

    public static TableIconVariant ResolveVariant(bool isOpen) =>
        isOpen ? TableIconVariant.Open : TableIconVariant.Closed;

    /// <summary>
    /// Any variant other than Open yields "closed".
    /// </summary>
    public static string GetKey(this TableIconVariant variant) => variant == TableIconVariant.Open
        ? "open"
        : "closed";

    /// <summary>
    /// Blank, null and unknown text all give State. Example: " SABIT " is trimmed and lowercased to
    /// "sabit", which matches a fixed-mode spelling and gives Fixed.
    /// </summary>
    public static TableIconColorMode ParseMode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return TableIconColorMode.State;
        }

        var normalized = raw.Trim().ToLowerInvariant();
        return normalized == FixedModeKey || normalized == "sabit" || normalized == "constant"
            ? TableIconColorMode.Fixed
            : TableIconColorMode.State;
    }

    /// <summary>
    /// Round-trips with ParseMode: Fixed gives "fixed", which parses back to Fixed.
    /// </summary>
    public static string GetKey(this TableIconColorMode mode) =>
        mode == TableIconColorMode.Fixed ? FixedModeKey : DefaultModeKey;

    /// <summary>
    /// Returns true for a palette key, a palette hex, or any valid six-digit hex. Example: "a855f7"
    /// fails both lookups but passes TryNormalizeHex.
    /// </summary>
    public static bool ContainsColor(string? keyOrHex)
    {
        if (string.IsNullOrWhiteSpace(keyOrHex))
        {
            return false;
        }

        var trimmed = keyOrHex.Trim();
        return ByKey.ContainsKey(trimmed)
            || ByHex.ContainsKey(trimmed)
            || TryNormalizeHex(trimmed, out _);
    }

    /// <summary>
    /// Returns an option only for a valid hex that is not in the palette; its key and hex are both
    /// the normalized hex. Example: "ff0000" becomes "#FF0000", which is not in ByHex, so the label
    /// is "Özel (#FF0000)". Input "#10b981" normalizes to a palette hex and returns null.
    /// </summary>
    public static TableIconColorOption? CustomOptionFor(string? savedColor)
    {
        if (string.IsNullOrWhiteSpace(savedColor) || ByKey.ContainsKey(savedColor.Trim()))
        {
            return null;
        }

        if (!TryNormalizeHex(savedColor.Trim(), out var normalizedHex) || ByHex.ContainsKey(normalizedHex))
        {
            return null;
        }

        return new TableIconColorOption(normalizedHex, $"Özel ({normalizedHex})", normalizedHex);
    }

    /// <summary>
    /// These three wrappers differ only in the fallback key, which matches the role of the color.
    /// </summary>
    public static string NormalizeOpenColor(string? raw) =>
        NormalizeColor(raw, DefaultOpenColorKey);

    public static string NormalizeClosedColor(string? raw) =>
        NormalizeColor(raw, DefaultClosedColorKey);

    public static string NormalizeFixedColor(string? raw) =>
        NormalizeColor(raw, DefaultFixedColorKey);

    /// <summary>
    /// Produces the stored form: a palette key in its Palette casing, or an uppercase "#RRGGBB" for
    /// a custom color. Example: "EMERALD" gives "emerald", "10b981" gives "emerald", and "xyz"
    /// gives fallbackKey. The fallback is returned without any check.
    /// </summary>
    public static string NormalizeColor(string? raw, string fallbackKey)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return fallbackKey;
        }

        var trimmed = raw.Trim();
        if (ByKey.TryGetValue(trimmed, out var byKey))
        {
            return byKey.Key;
        }

        if (ByHex.TryGetValue(trimmed, out var byHex))
        {
            return byHex.Key;
        }

        // Handles input without '#', such as "10b981". A normalized hex that belongs to the
        // palette is still stored as its key.
        if (TryNormalizeHex(trimmed, out var hex))
        {
            return ByHex.TryGetValue(hex, out var option) ? option.Key : hex;
        }

        return fallbackKey;
    }

    /// <summary>
    /// Follows the same order as NormalizeColor but returns a hex. A palette color comes back as
    /// written in Palette, a custom color in uppercase, and unrecognised input as fallbackHex
    /// unchanged.
    /// </summary>
    public static string ResolveColorHex(string? colorKeyOrHex, string fallbackHex)
    {
        if (string.IsNullOrWhiteSpace(colorKeyOrHex))
        {
            return fallbackHex;
        }

        var trimmed = colorKeyOrHex.Trim();
        if (ByKey.TryGetValue(trimmed, out var byKey))
        {
            return byKey.Hex;
        }

        if (ByHex.TryGetValue(trimmed, out var byHex))
        {
            return byHex.Hex;
        }

        return TryNormalizeHex(trimmed, out var normalizedHex)
            ? normalizedHex
            : fallbackHex;
    }

    /// <summary>
    /// In Fixed mode isOpen is ignored and only fixedColor matters; in State mode only the open or
    /// the closed color is read.
    /// </summary>
    public static string ResolveColorHex(
        bool isOpen,
        TableIconColorMode mode,
        string? openColor,
        string? closedColor,
        string? fixedColor = null) =>
        mode == TableIconColorMode.Fixed
            ? ResolveColorHex(fixedColor, DefaultFixedColorHex)
            : isOpen
                ? ResolveColorHex(openColor, DefaultOpenColorHex)
                : ResolveColorHex(closedColor, DefaultClosedColorHex);

    /// <summary>
    /// The mode text goes through ParseMode, so unknown or blank mode text colors the icon by
    /// state.
    /// </summary>
    public static string ResolveColorHex(
        bool isOpen,
        string? modeKey,
        string? openColor,
        string? closedColor,
        string? fixedColor = null) =>
        ResolveColorHex(isOpen, ParseMode(modeKey), openColor, closedColor, fixedColor);

    /// <summary>
    /// Mirrors the hex overload branch for branch, so the key and hex that ResolveVisualState
    /// returns come from the same input.
    /// </summary>
    public static string ResolveColorKey(
        bool isOpen,
        TableIconColorMode mode,
        string? openColor,
        string? closedColor,
        string? fixedColor = null) =>
        mode == TableIconColorMode.Fixed
            ? NormalizeFixedColor(fixedColor)
            : isOpen
                ? NormalizeOpenColor(openColor)
                : NormalizeClosedColor(closedColor);

    /// <summary>
    /// The icon counts as open when either the local or the remote occupancy flag is set. The path,
    /// the color key and the color hex all follow from that one value.
    /// </summary>
    public static TableIconVisualState ResolveVisualState(
        TableIconKind kind,
        bool occupied,
        bool remoteOccupied,
        TableIconColorPreferences preferences)
    {
        var isOpen = occupied || remoteOccupied;
        var variant = ResolveVariant(isOpen);
        return new TableIconVisualState(
            kind,
            isOpen,
            variant,
            PathFor(kind, variant),
            ResolveColorKey(isOpen, preferences.Mode, preferences.OpenColor, preferences.ClosedColor, preferences.FixedColor),
            ResolveColorHex(isOpen, preferences.Mode, preferences.OpenColor, preferences.ClosedColor, preferences.FixedColor));
    }

    /// <summary>
    /// The input is resolved before parsing, so blank or unrecognised input becomes
    /// DefaultClosedColorHex and is parsed successfully. Example: "rose" resolves to "#EF4444",
    /// giving 239, 68, 68.
    /// </summary>
    public static bool TryParseRgb(string? colorKeyOrHex, out byte r, out byte g, out byte b)
    {
        var hex = ResolveColorHex(colorKeyOrHex, DefaultClosedColorHex);
        if (hex.Length == 7
            && hex[0] == '#'
            && byte.TryParse(hex.AsSpan(1, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out r)
            && byte.TryParse(hex.AsSpan(3, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out g)
            && byte.TryParse(hex.AsSpan(5, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out b))
        {
            return true;
        }

        // These are the components of DefaultClosedColorHex (#64748B), so a failed parse still
        // leaves a usable gray.
        r = 100;
        g = 116;
        b = 139;
        return false;
    }

    /// <summary>
    /// Strips at most one leading '#' and requires exactly six hex digits, then uppercases them.
    /// Three-digit shorthand such as "#abc" fails, and "##112233" fails because the remaining
    /// candidate is seven characters long.
    /// </summary>
    private static bool TryNormalizeHex(string input, out string normalizedHex)
    {
        var candidate = input.StartsWith('#') ? input[1..] : input;
        if (candidate.Length == 6 && candidate.All(Uri.IsHexDigit))
        {
            normalizedHex = "#" + candidate.ToUpperInvariant();
            return true;
        }

        normalizedHex = string.Empty;
        return false;
    }
}
