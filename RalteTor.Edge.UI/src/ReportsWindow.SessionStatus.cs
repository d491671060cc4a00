using System.Globalization;

namespace RalteTor.Edge.UI;

/// <summary>The Turkish culture, the last-month range and the session status and void-button texts of the reports.</summary>
public partial class ReportsWindow
{
    private static readonly CultureInfo TrCulture = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>The whole previous calendar month, first to last day.</summary>
    private static (DateTime, DateTime) LastMonthRange(DateTime today)
    {
        var firstOfThisMonth = new DateTime(today.Year, today.Month, 1);
        return (firstOfThisMonth.AddMonths(-1), firstOfThisMonth.AddDays(-1));
    }

    /// <summary>One status per row, in the order cancelled, refunded, free, transferred.</summary>
    private static SessionStatusKind ResolveSessionStatus(bool cancelled, bool free, bool refunded, bool transferred) =>
        cancelled ? SessionStatusKind.Cancelled
        : refunded ? SessionStatusKind.Refunded
        : free ? SessionStatusKind.Free
        : transferred ? SessionStatusKind.Transferred
        : SessionStatusKind.Normal;

    private static string VoidButtonText(SessionStatusKind status) => status switch
    {
        SessionStatusKind.Refunded => "İade edildi",
        SessionStatusKind.Cancelled => "İptal edildi",
        _ => "İade",
    };

    private static string VoidButtonTooltip(SessionStatusKind status) => status switch
    {
        SessionStatusKind.Refunded => "Bu hesap iade edildi.",
        SessionStatusKind.Cancelled => "Bu hesap iptal edildi.",
        _ => "Hesabı iade et",
    };
}
