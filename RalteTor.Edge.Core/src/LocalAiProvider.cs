/*
 * Turns the ready metrics of an AiInsights report into Turkish chat text, without computing
 * anything itself. Summarise builds a multi-line summary from revenue, occupancy, top products,
 * low stock, two anomaly counts and the rule-based tips from Suggestions. Answer passes the
 * question through DetectIntent, which runs Normalise and then matches keywords in a fixed order.
 * It returns one focused answer, or the full summary when no keyword matches. Money, quantity and
 * rate values are formatted with Turkish culture.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace RalteTor.Edge.Core;

/// <summary>
/// Offline, cloud-bağımsız sağlayıcı. Türkçe anahtar kelime
/// tabanlı niyet algılama + <see cref="AiInsights"/>'in hazır metriklerini
/// doğal cümleye çevirir. Yorumlama yapmaz, mevcut yerel raporu okur.
/// </summary>
public sealed class LocalAiProvider
{
    /// <summary>
    /// With tr-TR the decimal separator is a comma and the group separator a dot, so Money(1234.5m)
    /// gives "1.234,50".
    /// </summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    public string Name => "local";

    public string Summarise(AiInsights insights)
    {
        var r = insights.Revenue;
        var o = insights.Occupancy;

        // Lines are joined with "\n" at the end, so adding an empty string here produces a blank
        // line.
        var lines = new List<string> { "📊 **Özet**" };

        lines.Add($"Ciro: {Money(r.Total)} {r.Currency} (oturum {Money(r.Sessions)} + sipariş {Money(r.Orders)}) · {insights.Sessions.Count} oturum.");
        lines.Add($"Doluluk: {o.TablesOccupied}/{o.TablesTotal} masa (%{Rate(o.Rate)}).");

        if (insights.TopProducts.Count > 0)
        {
            // At most three products are listed, in the order the report supplies them.
            string top = string.Join(", ", insights.TopProducts.Take(3).Select(p => $"{p.Name} ({p.Quantity})"));
            lines.Add($"En çok satan: {top}.");
        }

        if (insights.LowStock.Count > 0)
        {
            string low = string.Join(", ", insights.LowStock.Take(5).Select(p => p.Name));
            lines.Add($"⚠️ Düşük stok: {low}.");
        }

        // Şüpheli (personel) işlemler — "iptal" diye sormadan özet/öneri'ye de yansır.
        var anomalies = new List<string>();
        // Only cancelled bills and removed products are counted in the summary; discounts, tariff
        // changes, start-time edits and transfers show up only in SuspiciousAnswer.
        if (insights.SuspiciousActivity.CancelledBills.Count > 0) anomalies.Add($"{insights.SuspiciousActivity.CancelledBills.Count} hesap iptali");
        if (insights.SuspiciousActivity.RemovedProducts.Count > 0) anomalies.Add($"{insights.SuspiciousActivity.RemovedProducts.Count} ürün çıkarma");
        if (anomalies.Count > 0)
            lines.Add($"🔍 İncelenecek: {string.Join(", ", anomalies)}. Detay için \"şüpheli hareketler\" diye sorun.");

        var tips = Suggestions(o.Rate, insights.LowStock, r.Total);
        if (tips.Count > 0)
        {
            // The blank line separates the suggestions block, which is added only when at least
            // one tip applies.
            lines.Add("");
            lines.Add("💡 **Öneriler**");
            lines.AddRange(tips.Select(t => "- " + t));
        }

        return string.Join("\n", lines);
    }

    public string Answer(string question, AiInsights insights)
    {
        var kind = DetectIntent(question);
        // The default arm also covers AiIntent.Unknown, so an unrecognised question still gets the
        // full summary behind an apology line.
        return kind switch
        {
            AiIntent.Revenue => RevenueAnswer(insights),
            AiIntent.Occupancy => OccupancyAnswer(insights),
            AiIntent.Products => ProductsAnswer(insights),
            AiIntent.Stock => StockAnswer(insights),
            AiIntent.Period => PeriodAnswer(insights),
            AiIntent.Suspicious => SuspiciousAnswer(insights),
            _ => "Bu soruyu tam anlayamadım. İşte güncel özet:\n\n" + Summarise(insights),
        };
    }

    public AiIntent DetectIntent(string question)
    {
        // Normalising first lets the ASCII keyword lists below match Turkish input; "Şüpheli"
        // becomes "supheli".
        string q = Normalise(question);

        // Sıra önemli: daha spesifik niyetler önce.
        (AiIntent intent, string[] keywords)[] rules =
        {
            (AiIntent.Suspicious, new[] { "supheli", "cikarilan", "cikardi", "iptal", "personel", "kim cikardi", "hile", "guvenlik", "inceleme", "aktarilan", "degistirilen" }),
            (AiIntent.Revenue, new[] { "ciro", "kazanc", "gelir", "hasilat", "para", "kac tl", "satis tutar" }),
            (AiIntent.Stock, new[] { "stok", "bitti", "tukendi", "azal", "tedarik", "kalan urun" }),
            (AiIntent.Products, new[] { "urun", "satan", "populer", "cok satilan", "en iyi" }),
            (AiIntent.Occupancy, new[] { "doluluk", "masa", "bos", "dolu", "kapasite" }),
            (AiIntent.Period, new[] { "gun", "tarih", "hafta", "donem", "ne zaman" }),
        };

        // The first rule with any matching substring wins. For example, "bugünkü ciro" normalises
        // to "bugunku ciro" and matches Revenue ("ciro") before Period, even though "gun" is also
        // inside "bugunku".
        foreach (var (intent, keywords) in rules)
        {
            if (keywords.Any(kw => q.Contains(kw, StringComparison.Ordinal)))
                return intent;
        }

        return AiIntent.Unknown;
    }

    private static string RevenueAnswer(AiInsights insights)
    {
        var r = insights.Revenue;
        return $"💰 Toplam ciro **{Money(r.Total)} {r.Currency}**.\n- Oturumlar: {Money(r.Sessions)} {r.Currency}\n- Siparişler: {Money(r.Orders)} {r.Currency}";
    }

    private static string OccupancyAnswer(AiInsights insights)
    {
        var o = insights.Occupancy;
        // Rate is treated as a percentage: 70 or more is "yoğun", 30 up to 70 is "orta", and below
        // 30 is "düşük". So 45 gives "orta".
        string comment = o.Rate >= 70 ? "yoğun" : o.Rate >= 30 ? "orta" : "düşük";
        return $"🪑 Şu an **{o.TablesOccupied}/{o.TablesTotal}** masa dolu (%{Rate(o.Rate)}) — doluluk {comment}.";
    }

    private static string ProductsAnswer(AiInsights insights)
    {
        if (insights.TopProducts.Count == 0) return "Bu dönemde henüz ürün satışı görünmüyor.";
        // Numbering starts at 1 because of i + 1. Invariant culture keeps the index and quantity
        // free of Turkish group separators.
        var lines = insights.TopProducts.Take(5).Select((p, i) => string.Format(CultureInfo.InvariantCulture, "{0}. {1} — {2} adet", i + 1, p.Name, p.Quantity));
        return "🥤 **En çok satan ürünler:**\n" + string.Join("\n", lines);
    }

    private static string StockAnswer(AiInsights insights)
    {
        if (insights.LowStock.Count == 0) return "✅ Düşük stoklu ürün yok, stok durumu iyi.";
        // At most ten items are listed. Quantity drops trailing zeros, so 2.50 prints as "2,5" and
        // 3.00 as "3".
        var lines = insights.LowStock.Take(10).Select(p => $"- {p.Name}: {Quantity(p.Stock)} (min {Quantity(p.MinStock)})");
        return "⚠️ **Düşük/kritik stok:**\n" + string.Join("\n", lines) + "\n\nBu ürünleri en kısa sürede tedarik etmenizi öneririm.";
    }

    private static string PeriodAnswer(AiInsights insights)
    {
        var p = insights.Period;
        // The period bounds are printed with invariant culture, independent of the Turkish
        // formatting used elsewhere.
        return string.Format(CultureInfo.InvariantCulture, "📅 Bu özet **{0}** ile **{1}** arasını kapsıyor ({2} gün).", p.From, p.To, p.Days);
    }

    private static string SuspiciousAnswer(AiInsights insights)
    {
        var s = insights.SuspiciousActivity;

        (IReadOnlyList<AiActivityItem> items, string title)[] sections =
        {
            (s.CancelledBills, "❌ **İptal Edilen Hesaplar** (ciroya yansımaz)"),
            (s.Discounts, "🏷️ **Uygulanan İskontolar**"),
            (s.RemovedProducts, "🛑 **Çıkarılan Ürünler** (hesap kapanmadan önce çıkarılmış olabilir)"),
            (s.TariffChanged, "⏱️ **Değiştirilen Tarife / Süre**"),
            (s.StartTimeEdits, "🕓 **Başlangıç Saati Düzenlemeleri**"),
            (s.Transferred, "🔄 **Aktarılan Masalar**"),
        };

        var lines = new List<string> { "🔍 **Personel Hareket İncelemesi**" };
        bool any = false;
        // Sections keep the fixed order above, empty ones are skipped, and each shows at most ten
        // items. The flag records whether any section printed.
        foreach (var (items, title) in sections)
        {
            if (items.Count == 0) continue;
            any = true;
            lines.Add("");
            lines.Add(title);
            lines.AddRange(items.Take(10).Select(item => $"- {item.At} · **{item.By}** — {item.What}"));
        }

        // When all six lists are empty, a single reassurance sentence replaces the heading-only
        // report.
        if (!any)
            return "✅ İncelenecek şüpheli bir personel hareketi görünmüyor (hesap iptali, iskonto, ürün çıkarma, tarife/süre değişimi, masa aktarımı).";

        lines.Add("");
        lines.Add("_Not: Bunlar normal işlemler de olabilir; sadece dikkatinize sunulur._");
        return string.Join("\n", lines);
    }

    /// <summary>Doluluka/stoka/cirooa göre kural tabanlı kısa öneriler.</summary>
    public static List<string> Suggestions(double rate, IReadOnlyList<AiStockLine> lowStock, decimal revenue)
    {
        var tips = new List<string>();
        // Rates from 30 up to 85 produce no occupancy tip. The stock and revenue tips are
        // independent of it, so up to three tips can appear.
        if (rate < 30) tips.Add("Doluluk düşük — bu saatlere özel kampanya/happy-hour düşünün.");
        else if (rate >= 85) tips.Add("Doluluk çok yüksek — yoğun saatlerde fiyat artışı veya rezervasyon önceliği değerlendirin.");
        if (lowStock.Count > 0) tips.Add($"{lowStock.Count} ürün kritik stokta — tedarik planlayın.");
        // A zero or negative revenue both trigger this tip.
        if (revenue <= 0) tips.Add("Bugün henüz ciro yok — açılış/duyuru yapmayı unutmayın.");
        return tips;
    }

    private static string Money(decimal value) => value.ToString("N2", Turkish);

    private static string Quantity(decimal value) => value.ToString("0.##", Turkish);

    /// <summary>
    /// One decimal at most, so 66.67 prints as "66,7" and 50.0 as "50".
    /// </summary>
    private static string Rate(double value) => value.ToString("0.#", Turkish);

    public static string Normalise(string text)
    {
        // Türkçe karakterleri ve büyük/küçük harfi düzleştir.
        string lower = (text ?? string.Empty).ToLowerInvariant();
        var sb = new StringBuilder(lower.Length);
        foreach (char c in lower)
        {
            switch (c)
            {
                // The combining dot above is dropped, so an "i" followed by it compares as a plain
                // "i".
                case '\u0307': break;
                case 'ç': sb.Append('c'); break;
                case 'ğ': sb.Append('g'); break;
                // Dotless ı is folded to i, so keywords match both forms of the letter.
                case 'ı': sb.Append('i'); break;
                case 'ö': sb.Append('o'); break;
                case 'ş': sb.Append('s'); break;
                case 'ü': sb.Append('u'); break;
                // This handles a capital dotted İ that is still present after lowercasing.
                case 'İ': sb.Append('i'); break;
                default: sb.Append(c); break;
            }
        }

        return sb.ToString();
    }
}
