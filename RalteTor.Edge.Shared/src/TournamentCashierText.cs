/*
 * Builds the Turkish text a cashier sees when paying a tournament prize in cash from the shift
 * drawer. It covers the confirmation prompt, failure messages chosen by server error code, and a
 * drawer-summary line for legacy entry fees.
 */
using System.Globalization;

namespace RalteTor.Edge.Shared;

// Cashier prize-payout copy.
public static class TournamentCashierText
{
    /// <summary>
    /// Amounts are formatted in tr-TR whatever the machine's culture, so N2 renders 1234.5 as
    /// 1.234,50.
    /// </summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    public const string PrizeConfirmTitle = "Ödül ödemesi";
    public const string PrizeAlreadyPaid = "Bu ödül zaten ödendi.";
    public const string PrizeShiftRequired = "Turnuva ödülü vardiya kasasından nakit ödenir. Önce vardiya açın.";
    public const string PrizePayFailed = "Ödül ödemesi yapılamadı. Ödül daha önce ödenmiş olabilir; listeyi yenileyip kontrol edin.";
    public const string PrizePayOutcomeUnknown = "Bağlantı hatası nedeniyle ödemenin tamamlanıp tamamlanmadığı bilinmiyor. Tekrar denemeden önce kasa hareketini kontrol edin.";

    /// <summary>
    /// The amount is inserted as given, so the caller formats it.
    /// </summary>
    public static string PrizeConfirm(string playerName, string prizeAmountDisplay)
        => $"{playerName} adlı oyuncuya {prizeAmountDisplay} turnuva ödülünü kasadan nakit olarak ödemek istediğinize emin misiniz? Bu tutar kasadan düşülecek.";

    /// <summary>
    /// Any code other than the two listed falls back to the generic message, which warns that the
    /// prize may already be paid.
    /// </summary>
    public static string PrizePayFailure(string errorCode)
        => errorCode switch
        {
            "prize_already_paid" => PrizeAlreadyPaid,
            "shift_required" => PrizeShiftRequired,
            _ => PrizePayFailed,
        };

    // Old-data note for tournament entries that don't count toward the expected drawer.
    public static string? LegacyEntriesLine(decimal legacyTournamentEntries)
        => legacyTournamentEntries > 0
            ? "Turnuva girişleri (eski kayıt, beklenen kasaya girmez): ₺" + legacyTournamentEntries.ToString("N2", Turkish)
            : null;
}
