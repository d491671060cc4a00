using System.Globalization;

namespace RalteTor.Edge.Shared;

/// <summary>
/// Aylık ziyaret sırası ve ona bağlı indirim yüzdesi metni.
/// </summary>
public static class VisitLadderText
{
    /// <summary>
    /// "Bu ay N. ziyaret" metnini; bu ziyarette indirim varsa onu, yoksa varsa
    /// sonraki ziyaretin indirimini ekleyerek döner.
    /// </summary>
    public static string Format(int visitNumber, decimal discountPercent, decimal nextDiscountPercent)
    {
        var text = $"Bu ay {visitNumber}. ziyaret";
        // The current visit's discount takes priority. The next visit's discount is shown only
        // when this visit has none, and zero or negative values show nothing.
        if (discountPercent > 0m)
            return text + " · bu ziyaret indirimi %" + Percent(discountPercent);
        if (nextDiscountPercent > 0m)
            return text + " · sonraki ziyaret indirimi %" + Percent(nextDiscountPercent);
        return text;
    }

    /// <summary>
    /// The "0.##" format gives at most two decimals and no trailing zeros, so 10.50 shows as "10,5"
    /// in Turkish culture. The decimal separator follows the current culture.
    /// </summary>
    private static string Percent(decimal value) => value.ToString("0.##", CultureInfo.CurrentCulture);
}
