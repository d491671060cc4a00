/*
 * Formats tariff values for display in tr-TR culture; TariffListFilter also searches these same
 * labels, so changing one changes which queries match.
 */
using System;
using System.Globalization;

namespace RalteTor.Edge.Shared;

public static class TariffFormats
{
    internal static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// N2 in tr-TR uses dot grouping and a comma decimal, e.g. 1234.5 becomes "1.234,50 ₺".
    /// </summary>
    public static string Money(decimal value) => value.ToString("N2", Tr) + " ₺";

    public static string TypeLabel(string type) => type switch
    {
        "hourly" => "Saatlik",
        "package" => "Paket",
        "daily" => "Günlük",
        _ => "Bilinmiyor",
    };

    /// <summary>
    /// HourlyRate is shown for every type; only "hourly" gets the "/sa" suffix.
    /// </summary>
    public static string RateText(TariffManageView tariff) =>
        Money(tariff.HourlyRate) + (tariff.Type == "hourly" ? "/sa" : string.Empty);

    public static string StateLabel(TariffManageView tariff) =>
        tariff.Archived ? "Arşivli" : tariff.IsActive ? "Aktif" : "Pasif";

    public static string ListSubtitle(TariffManageView tariff) =>
        $"{TypeLabel(tariff.Type)} · {RateText(tariff)}";
}
