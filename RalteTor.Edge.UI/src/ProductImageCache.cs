using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RalteTor.Edge.UI;

/// <summary>
/// Stock product photos for POS tiles and product cards. A photo is picked from the
/// product's name first and then from its category. It is loaded once per key from
/// the Assets/Products images and then kept in a cache. A key whose image cannot be
/// loaded falls back to the default photo.
/// </summary>
public static class ProductImageCache
{
    /// <summary>
    /// Lower-casing uses Turkish rules, so "I" becomes dotless "ı" and "İ" becomes "i". The Turkish
    /// keys below then match names typed in capitals.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Keys compare ignoring case, so "Toast" and "toast" share one entry. Null results are cached
    /// too, so a missing image is not tried again.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The stock photo for a product, or <c>null</c> when even the default photo is
    /// missing.
    /// </summary>
    public static ImageSource? Get(string? productName, string? categoryName = null) =>
        GetByKey(ResolveKey(productName, categoryName));

    /// <summary>
    /// The photo for an asset key. An empty key means the default photo. A key whose
    /// image fails to load gets the default photo, or <c>null</c> when that is missing
    /// too. Every result is cached per key.
    /// </summary>
    public static ImageSource? GetByKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
            key = "default";

        // The whole load runs under the lock. Without it, two threads could decode the same key at
        // once and write the cache at the same time.
        lock (Cache)
        {
            if (Cache.TryGetValue(key, out var cached))
                return cached;

            try
            {
                var uri = new Uri(
                    $"pack://application:,,,/RalteTor.Edge.UI;component/Assets/Products/{key}.png",
                    UriKind.Absolute);

                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = uri;
                bmp.CacheOption = BitmapCacheOption.OnLoad; // decode once, release the stream
                bmp.EndInit();
                // Freezing makes the bitmap usable from threads other than the one that loaded it.
                bmp.Freeze();

                Cache[key] = bmp;
                return bmp;
            }
            catch
            {
                // The fallback call re-enters GetByKey on the same thread. The lock is re-entrant,
                // so this does not deadlock. Because "default" never recurses, the chain stops
                // after one step.
                if (key != "default")
                {
                    var fallback = GetByKey("default");
                    // The failed key stores the default photo, so later calls skip the failing
                    // load.
                    Cache[key] = fallback;
                    return fallback;
                }

                Cache[key] = null;
                return null;
            }
        }
    }

    /// <summary>
    /// The checks run in order and the first match wins. For example "sucuklu hamburger" gives
    /// "toast", because "sucuklu" is tested before "burger". Moving a line changes which photo a
    /// product gets.
    /// </summary>
    public static string ResolveKey(string? name, string? category = null)
    {
        var n = (name ?? "").Trim().ToLower(Tr);
        var c = (category ?? "").Trim().ToLower(Tr);

        // --- Food ---

        // Toast family
        if (ContainsAny(n, "tost", "sucuklu", "kaşarlı", "kasarli", "bazlama", "ayvalık", "ayvalik"))
            return "toast";
        if (ContainsAny(n, "hamburger", "burger", "cheeseburger"))
            return "burger";
        if (ContainsAny(n, "patates", "pommes", "fries"))
            return "fries";
        if (ContainsAny(n, "pizza"))
            return "pizza";
        if (ContainsAny(n, "sandviç", "sandvic", "baget"))
            return "sandwich";
        if (ContainsAny(n, "sosis", "hotdog", "hot dog"))
            return "hotdog";
        if (ContainsAny(n, "nugget", "çıtır tavuk", "citir tavuk", "şinitzel", "snitzel"))
            return "nugget";
        if (ContainsAny(n, "noodle", "makarna", "spagetti", "indomie"))
            return "noodle";

        // Soft drinks & carbonated
        if (ContainsAny(n, "pepsi"))
            return "pepsi";
        // "kolata" is excluded so that "çikolata"/"cikolata" (chocolate) do not match "kola".
        if (ContainsAny(n, "kola", "cola", "coca") && !n.Contains("kolata"))
            return "cola";
        if (ContainsAny(n, "fanta", "yedigün", "yedigun", "portakal gazoz", "mirinda"))
            return "fanta";
        if (ContainsAny(n, "sprite", "gazoz", "fruko", "çamlıca", "camlica", "niğde", "nigde", "uludağ gazoz"))
            return "sprite";
        if (ContainsAny(n, "maden", "soda", "beypazarı", "beypazari", "kızılay", "kizilay", "kınık", "kinik", "sarıkız", "sarikiz"))
            return "mineral_water";
        // "su" matches any name containing those two letters. That is why this check comes after
        // the specific drinks, and why "suyu" (juice) is excluded here.
        if (ContainsAny(n, "su", "erikli", "hayat", "pınar", "damla", "sırma") && !n.Contains("soda") && !n.Contains("maden") && !n.Contains("suyu"))
            return "water";

        // Energy drinks, ayran, iced tea and juice
        if (ContainsAny(n, "enerji", "energy", "red bull", "redbull", "monster", "burn"))
            return "energy_drink";
        if (ContainsAny(n, "ayran"))
            return "ayran";
        if (ContainsAny(n, "soğuk çay", "soguk cay", "ice tea", "icetea", "fuse tea", "fusetea", "lipton", "didi"))
            return "ice_tea";
        if (ContainsAny(n, "meyve suyu", "cappy", "dimes", "şeftali", "vişne", "visne", "portakal suyu", "elma suyu"))
            return "juice";

        // Hot drinks
        if (ContainsAny(n, "çay", "demleme", "oralet", "ıhlamur", "ihlamur", "kuşburnu", "kusburnu", "yeşil çay", "adaçayı"))
            return "tea";
        if (ContainsAny(n, "kahve", "coffee", "nescafe", "espresso", "latte", "cappuccino", "filtre", "mocha", "americano", "türk kahvesi"))
            return "coffee";

        // Snacks & confectionery
        if (ContainsAny(n, "cips", "doritos", "ruffles", "lays", "çerezza", "cerezza", "pringles", "patos"))
            return "chips";
        if (ContainsAny(n, "çikolata", "cikolata", "gofret", "bisküvi", "biskuvi", "snickers", "twix", "kitkat", "albeni", "browni", "eti", "ülker"))
            return "chocolate";
        if (ContainsAny(n, "kuruyemiş", "kuruyemis", "çerez", "cerez", "fıstık", "fistik", "fındık", "findik", "çekirdek", "cekirdek", "badem", "kaju"))
            return "nuts";
        if (ContainsAny(n, "tatlı", "tatli", "pasta", "kek", "donut", "muffin", "dondurma", "waffle", "kurabiye", "sufle"))
            return "dessert";

        // --- Category Fallbacks ---
        // The name matched nothing, so the category decides.
        if (!string.IsNullOrWhiteSpace(c))
        {
            // In the category fallback, hot-drink categories get the "tea" photo even when the
            // category says "kahve".
            if (ContainsAny(c, "sıcak içecek", "sicak icecek", "kahve", "çay", "cay"))
                return "tea";
            if (ContainsAny(c, "soğuk içecek", "soguk icecek", "meşrubat", "mesrubat", "gazlı", "gazli", "içecek", "icecek"))
                return "category_drink";
            if (ContainsAny(c, "yiyecek", "yemek", "fast food", "fastfood", "mutfak"))
                return "category_food";
            if (ContainsAny(c, "tost"))
                return "category_food";

            if (ContainsAny(c, "atıştırmalık", "atistirmalik", "abur cubur", "çerez", "büfe", "bufe"))
                return "category_snack";
            if (ContainsAny(c, "tatlı", "tatli", "pasta"))
                return "dessert";
            if (ContainsAny(c, "hizmet", "servis", "oyun", "ekipman"))
                return "category_service";
        }

        // This is also the result when both name and category are empty.
        return "default";
    }

    /// <summary>
    /// Inputs are already lower-cased with Turkish rules. The comparison here ignores case only in
    /// ordinal terms, so the targets must be written in lower case.
    /// </summary>
    private static bool ContainsAny(string source, params string[] targets)
    {
        foreach (var t in targets)
            if (source.Contains(t, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
