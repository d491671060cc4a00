/*
 * Exception for a denied report request, holding one fixed error code and three ready-made
 * messages for venue-wide, section and counter (quick sale) report refusals.
 */
namespace RalteTor.Edge.Core;

public sealed class ReportScopeDeniedException : Exception
{
    public const string Code = "REPORT_SCOPE";
    public const string VenueWideMessage = "Bu rapora yetkiniz yok. Yalnızca yetkili olduğunuz bölümlerin raporunu görebilirsiniz.";
    public const string SectionMessage = "Bu bölümün raporuna yetkiniz yok.";
    public const string CounterMessage = "Hızlı satış (tezgâh) raporu yalnızca tüm bölümleri görebilen rollere açıktır.";

    /// <summary>
    /// Any message string is accepted and becomes Exception.Message; Code does not change with it.
    /// </summary>
    public ReportScopeDeniedException(string message) : base(message) { }
}
