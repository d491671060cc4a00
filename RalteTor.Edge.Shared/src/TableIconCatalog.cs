/*
 * Lists the icon keys a table can use, each with a Turkish display label, and answers whether a
 * given key is one of them. A lookup set built from the list trims the queried key and ignores
 * case, so membership does not depend on how the key was typed or stored.
 */
namespace RalteTor.Edge.Shared;

public sealed record TableIconOption(string Key, string Label);

public static class TableIconCatalog
{
    /// <summary>
    /// Keys are lowercase identifiers. Display order is the order of this list.
    /// </summary>
    public static readonly IReadOnlyList<TableIconOption> All =
    [
        new("ps5render", "PS5 Konsol (HD)"),
        new("ps4render", "PS4 Konsol (HD)"),
        new("ps3render", "PS3 Konsol (HD)"),
        new("ps5poster", "PS5 (Görsel)"),
        new("ps4poster", "PS4 (Görsel)"),
        new("ps3poster", "PS3 (Görsel)"),
        new("ps5", "PlayStation"),
        new("ps5pad", "PS5 Kol"),
        new("ps4pad", "PS4 Kol"),
        new("ps3pad", "PS3 Kol"),
        new("xbox", "Xbox"),
        new("controller", "Konsol"),
        new("pc", "PC"),
        new("vr", "VR"),
        new("tv", "TV"),
        new("racing", "Yarış"),
        new("simulator", "Simülatör"),
        new("wheel", "Direksiyon"),
        new("flightsim", "Uçuş Sim."),
        new("arcade", "Arcade"),
        new("foosball", "Langırt"),
        new("airhockey", "Hava Hokeyi"),
        new("boardgame", "Masa Oyunu"),
        new("joystick", "Joystick"),
        new("billiards", "Bilardo Topu"),
        new("pooltable", "Bilardo Masası"),
        new("darts", "Dart"),
        new("trophy", "Turnuva"),
        new("vip", "VIP"),
        new("music", "Müzik"),
        new("disc", "Oyun CD"),
        new("download", "Oyun Yükleme"),
        new("headset", "Aksesuar"),
        new("padrepair", "Kol Tamiri"),
        new("repair", "Teknik Servis"),
        new("coffee", "Kahve"),
        new("softdrink", "İçecek"),
        new("water", "Su"),
        new("pizza", "Pizza"),
        new("burger", "Burger"),
        new("sandwich", "Sandviç"),
        new("meal", "Yemek"),
        new("soup", "Çorba"),
        new("snack", "Atıştırmalık"),
        new("icecream", "Dondurma"),
        new("dessert", "Tatlı"),
        new("donut", "Donut"),
        new("candy", "Şeker"),
        new("beer", "Bira"),
    ];

    /// <summary>
    /// Built once from All. Keys that differ only in case collapse into one entry instead of
    /// throwing.
    /// </summary>
    private static readonly HashSet<string> Keys = All.Select(option => option.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null returns false. Surrounding spaces and letter case are ignored, so " PS5 " matches
    /// "ps5".
    /// </summary>
    public static bool Contains(string? key) => key is not null && Keys.Contains(key.Trim());
}
