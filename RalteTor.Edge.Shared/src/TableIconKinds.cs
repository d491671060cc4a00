using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Decides what a table looks like in the current table sheet.
/// </summary>
/// <remarks>
/// <para>
/// Identity resolves from the <b>table's own name</b> first, then its <b>category's name</b>,
/// then its <b>declared type</b> — whichever yields a meaningful kind. The declared type
/// is a fallback, never the verdict.
/// </para>
/// <para>
/// A table named for nothing — a bare "M1" in a building someone forgot to name —
/// takes the <b>building's majority kind</b> within the plan (see <see cref="CategoryMajority"/>).
/// </para>
/// </remarks>
public static class TableIconKinds
{
    /// <summary>Resolves the <b>effective</b> kind for one table: name, then category, then type.</summary>
    public static TableIconKind Resolve(
        string? type, string? categoryName, string? tableName) =>
        Explicit(type, categoryName, tableName) ?? TableIconKind.Table;

    /// <summary>
    /// Like <see cref="Resolve"/> but distinguishes "we know" from "we don't".
    /// Used when computing category <i>majorities</i> — a sea of generic "Masa"
    /// rows shouldn't vote for <see cref="TableIconKind.Table"/> at the category
    /// level just because everyone else's name fell back to it.
    /// </summary>
    public static TableIconKind? Explicit(
        string? type, string? categoryName, string? tableName)
    {
        // The table's own name wins over its category, so "VIP 1" in a PC room is Vip.
        var kind = FromWords(tableName);
        if (kind is not null) return kind;

        kind = FromWords(categoryName);
        if (kind is not null) return kind;

        // The type is consulted only when neither name places the table, which keeps it a
        // fallback.
        return FromType(type);
    }

    /// <summary>The declared type's kind, or <see langword="null"/> when it declares nothing beyond "table".</summary>
    private static TableIconKind? FromType(string? type)
    {
        // A declared type the installation defines drives the icon itself.
        var declared = TableTypes.Find(type);
        // A type the installation defines returns its hint as it stands. The word rules below
        // never see such a type, so its hint cannot be overridden by its wording.
        if (declared is not null)
        {
            return declared.IconHint;
        }

        // An undefined type is read like a name. A type naming no kind gives null, so Resolve
        // falls back to Table and category majorities get no vote from it.
        return FromWords(type);
    }

    /// <summary>
    /// The majority kind of each category's named tables — what a generic "M1" in that
    /// building is too.
    /// </summary>
    /// <remarks>
    /// A category is recorded only when at least two of its tables agree on the leading
    /// kind and no other kind ties with it.
    /// </remarks>
    public static IReadOnlyDictionary<string, TableIconKind> CategoryMajority(
        IEnumerable<(string? Type, string? Category, string? Name)> tables)
    {
        var byCategory = new Dictionary<string, TableIconKind>(
            StringComparer.Ordinal);

        // Grouping uses the folded category, so "PS Salonu" and " ps salonu " share one majority.
        // ResolveInFloor looks up with the same Fold, which keeps the keys aligned.
        foreach (var group in tables.GroupBy(t => Fold(t.Category), StringComparer.Ordinal))
        {
            // Tables with no category, or only whitespace, fold to "" and are skipped. An unnamed
            // building therefore never gets a majority.
            if (group.Key.Length == 0)
            {
                continue;
            }

            // Tables the words can't place vote nothing.
            var votes = group
                .Select(t => Explicit(t.Type, t.Category, t.Name))
                .Where(kind => kind is not null)
                .Select(kind => kind!.Value)
                .GroupBy(kind => kind)
                .Select(g => (Kind: g.Key, Count: g.Count()))
                .OrderByDescending(x => x.Count)
                .ToList();

            // Fewer than two votes for the leader, or a tie, isn't a majority — such a
            // building gets no entry rather than an arbitrary pick.
            if (votes.Count == 0 || votes[0].Count < 2)
            {
                continue;
            }

            // After the descending sort, only the runner-up can tie the leader. Counts of 3 and 3
            // give no entry, while 3 and 2 record the leader.
            if (votes.Count > 1 && votes[1].Count == votes[0].Count)
            {
                continue;
            }

            // The key is the folded category, never the raw name.
            byCategory[group.Key] = votes[0].Kind;
        }

        return byCategory;
    }

    /// <summary>
    /// <see cref="Resolve"/>, except a name that says nothing takes the kind of the
    /// building it stands in.
    /// </summary>
    public static TableIconKind ResolveInFloor(
        string? type,
        string? categoryName,
        string? tableName,
        IReadOnlyDictionary<string, TableIconKind> categoryMajority) =>
        Explicit(type, categoryName, tableName)
            ?? (categoryMajority.TryGetValue(Fold(categoryName), out var majority)
                ? majority
                : TableIconKind.Table);

    private static TableIconKind? FromWords(string? text)
    {
        var words = Words(text);
        // A name with no letters or digits, such as "--", places nothing, so the lookup moves on
        // to the category.
        if (words.Count == 0)
        {
            return null;
        }

        // Checked in order: the first kind whose words appear wins, VIP first.
        if (words.Contains("vip"))
        {
            return TableIconKind.Vip;
        }

        // The order of these checks decides the outcome when several kinds appear: "VIP PS5" is
        // Vip, "Bilardo Cafe" is Billiards, and "Sim PC" is Simulator.
        if (words.Any(w => w.StartsWith("bilard", StringComparison.Ordinal)
                        || w.StartsWith("billiard", StringComparison.Ordinal)
                        || w.StartsWith("snooker", StringComparison.Ordinal)))
        {
            return TableIconKind.Billiards;
        }

        if (words.Any(w => w == "sim" || w.StartsWith("simul", StringComparison.Ordinal)
                        || w.StartsWith("direksiyon", StringComparison.Ordinal)))
        {
            return TableIconKind.Simulator;
        }

        if (words.Any(w => w.StartsWith("cafe", StringComparison.Ordinal)
                        || w.StartsWith("kafe", StringComparison.Ordinal)
                        || w == "kahve"))
        {
            return TableIconKind.Cafe;
        }

        if (words.Any(w => w is "pc" or "bilgisayar" or "computer" or "masaustu" or "desktop"))
        {
            return TableIconKind.Pc;
        }

        if (words.Any(w => w is "ps" or "ps3" or "ps4" or "ps5" or "playstation"))
        {
            return TableIconKind.PlayStation;
        }

        if (words.Any(w => w is "xbox" or "nintendo" or "konsol" or "console"))
        {
            return TableIconKind.ConsoleOther;
        }

        return null;
    }

    /// <summary>
    /// The kind — and, for a console, the exact model — one curated web-site icon was
    /// drawn for. <see langword="null"/> for unknown icons.
    /// </summary>
    public static (TableIconKind Kind, string? Model)? FromWebIcon(string? icon) =>
        icon?.Trim().ToLowerInvariant() switch
        {
            "ps5render" or "ps5poster" or "ps5pad" => (TableIconKind.PlayStation, "ps5"),
            "ps4render" or "ps4poster" or "ps4pad" => (TableIconKind.PlayStation, "ps4"),
            "ps3render" or "ps3poster" or "ps3pad" => (TableIconKind.PlayStation, "ps3"),
            "ps5"                                  => (TableIconKind.PlayStation, null),
            "arcade" or "xbox" or "controller" or "joystick" or "tv"
                                                   => (TableIconKind.ConsoleOther, null),
            "pc"                                   => (TableIconKind.Pc, null),
            "simulator" or "flightsim" or "racing" or "vr" or "wheel"
                                                   => (TableIconKind.Simulator, null),
            "billiards" or "pooltable"             => (TableIconKind.Billiards, null),
            "vip"                                  => (TableIconKind.Vip, null),
            "padrepair" or "repair" or "disc" or "download" or "headset"
                                                   => (TableIconKind.Table, null),
            "softdrink" or "coffee" or "burger" or "meal" or "soup" or "beer" or "sandwich"
            or "icecream" or "water" or "pizza" or "snack" or "donut" or "candy" or "dessert"
                                                   => (TableIconKind.Cafe, null),
            _                                      => null
        };

    /// <summary>
    /// The console model a name names — <c>"ps4"</c>, <c>"ps5"</c> — or
    /// <see langword="null"/>.
    /// </summary>
    /// <remarks>
    /// In the table's own name, a model counts only when a number follows it
    /// (<c>PS4-1</c>, <c>PS5 #2</c>). In the category name and the declared type, a
    /// whole-word model word counts anywhere (a <c>PS4</c> building). A bare trailing
    /// number without a console word stays unread — <c>M4</c> is a table, not a PS4.
    /// </remarks>
    public static string? ConsoleModel(
        string? type, string? categoryName, string? tableName) =>
        NumberedModel(tableName) ?? ModelWord(categoryName) ?? ModelWord(type);

    /// <summary>
    /// Only the console word with a numeral after it counts here: "ps4-1" gives "ps4", "ps4 gta"
    /// gives null, and "m4" never matches because the lookbehind needs "ps" to start a run.
    /// </summary>
    private static string? NumberedModel(string? text) =>
        // A numeral right after the console word closes the name: "PS4-1", "PS5 #2" —
        // but not "PS4 GTA", whose following letter is still the name.
        Regex.Match(Fold(text), @"(?<![a-z0-9])(ps[345])[^a-z0-9]+[0-9]") is { Success: true } m
            ? m.Groups[1].Value
            : null;

    /// <summary>
    /// Matches the model as a whole word, so "ps4" or "PS5 salonu" counts, while "ps45" and "aps4"
    /// do not.
    /// </summary>
    private static string? ModelWord(string? text) =>
        Regex.Match(Fold(text), @"(?<![a-z0-9])(ps[345])(?![a-z0-9])") is { Success: true } m
            ? m.Groups[1].Value
            : null;

    /// <summary>
    /// The name's words and runs, for whole-word and run matching: letter runs and
    /// digit runs separately, plus each letter run joined to a digit run right after it
    /// ("M4" → <c>m4</c>; "PS 5" → <c>ps5</c>).
    /// </summary>
    private static HashSet<string> Words(string? text)
    {
        var folded = Fold(text);
        var runs = new List<(string Text, bool IsDigit)>();
        var current = new StringBuilder();
        bool? currentIsDigit = null;

        void Flush()
        {
            if (current.Length > 0)
            {
                // currentIsDigit is always set whenever current holds characters, because each
                // append is preceded by assigning it.
                runs.Add((current.ToString(), currentIsDigit!.Value));
            }

            current.Clear();
            currentIsDigit = null;
        }

        foreach (var c in folded)
        {
            var isLetter = char.IsLetter(c);
            var isDigit = char.IsDigit(c);
            if (!isLetter && !isDigit)
            {
                Flush();
                continue;
            }

            // A letter run and a digit run are split where one turns into the other, so "ps5"
            // yields "ps", "5" and the joined "ps5". That way both the whole-word checks and the
            // prefix checks in FromWords can hit.
            if (currentIsDigit is { } wasDigit && wasDigit != isDigit)
            {
                Flush();
            }

            currentIsDigit = isDigit;
            current.Append(c);
        }

        Flush();

        var set = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < runs.Count; i++)
        {
            set.Add(runs[i].Text);

            // A letter run followed by a digit run is also stored joined ("M" + "4" → m4).
            if (!runs[i].IsDigit && i + 1 < runs.Count && runs[i + 1].IsDigit)
            {
                // Only a letter run directly followed by a digit run is joined, so "PS 5" and
                // "PS-5" also yield "ps5". A digit run followed by letters is never joined.
                set.Add(runs[i].Text + runs[i + 1].Text);
            }
        }

        return set;
    }

    private static string Fold(string? value)
    {
        // Null, empty and whitespace-only input all fold to "". Words then returns an empty set,
        // and FromWords returns null.
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var builder = new StringBuilder(value.Length);
        var trimmed = value.Trim();
        for (var i = 0; i < trimmed.Length; i++)
        {
            var c = trimmed[i];
            // Turkish letters map to plain ASCII before matching, so "BİLGİSAYAR", "Bilgisayar"
            // and "bilgisayar" all fold to "bilgisayar". Both 'I' and 'ı' become 'i', which
            // differs from invariant lowercasing of 'I' only in intent, not in result.
            builder.Append(c switch
            {
                'I' or 'Î' or 'î' or 'İ' or 'ı' => 'i',
                'Ş' or 'ş' => 's',
                'Ğ' or 'ğ' => 'g',
                'Û' or 'Ü' or 'û' or 'ü' => 'u',
                'Ö' or 'ö' => 'o',
                'Ç' or 'ç' => 'c',
                'Â' or 'â' => 'a',
                _ => char.ToLowerInvariant(c),
            });
        }

        return builder.ToString();
    }
}
