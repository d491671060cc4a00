namespace RalteTor.Edge.Shared;

/// <summary>
/// Randevu durumu değerleri ve bunlara ait kurallar.
/// </summary>
public static class ReservationStatus
{
    /// <summary>
    /// These values are compared ordinally, so stored statuses must use exactly this lowercase
    /// spelling.
    /// </summary>
    public const string Booked = "booked";
    public const string Confirmed = "confirmed";
    public const string Seated = "seated";
    public const string Completed = "completed";
    public const string Cancelled = "cancelled";
    public const string NoShow = "no_show";

    /// <summary>
    /// Masanın ŞU AN tutulu olduğu durumlar — <c>booked</c> + <c>confirmed</c>.
    /// </summary>
    public static bool HoldsTable(string status) =>
        status == Booked || status == Confirmed;

    /// <summary>
    /// Bekleyen randevu durumları — <c>booked</c> + <c>confirmed</c>.
    /// </summary>
    public static bool IsPending(string status) =>
        status == Booked || status == Confirmed;

    /// <summary>
    /// Bitmiş randevu durumları — <c>completed</c>, <c>cancelled</c>, <c>no_show</c>.
    /// </summary>
    public static bool IsTerminal(string status) =>
        status == Completed || status == Cancelled || status == NoShow;

    // Bilinen tüm durumlar.
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Booked,
        Confirmed,
        Seated,
        Completed,
        Cancelled,
        NoShow,
    };
}
