using System.Globalization;

namespace RalteTor.Edge.Shared;

/// <summary>
/// The at-a-glance session facts row: live player count, effective starting time and applicable tariff,
/// shown next to the parked orders and the Hesap/Tarife action buttons.
/// </summary>
public static class SessionFactRows
{
    /// <summary>
    /// Turkish culture drives the month abbreviation in the earlier-day start format.
    /// </summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Permission for changing the tariff; the client gate is hiding, not access control.
    /// </summary>
    public const string TariffPermission = "session.transfer";

    /// <summary>
    /// Permission for editing the starting time. As with <see cref="TariffPermission"/>, the client gate is hiding, not access control.
    /// </summary>
    public const string StartPermission = "session.edit_start";

    /// <summary>
    /// Minimum height of one 44 px fact row.
    /// </summary>
    public const double RowHeight = 44d;

    /// <summary>Vertical gap between fact rows.</summary>
    public const double RowGap = 4d;

    /// <summary>
    /// Orders height, measured as if stacked, at or above which the facts stay stacked above the orders.
    /// </summary>
    public const double OrdersRoomTarget = 144d;

    /// <summary>
    /// Minimum orders height the side-by-side layout must reach; below it the tight layout is used. See <see cref="Decide"/>.
    /// </summary>
    public const double OrdersRoomFloor = 96d;

    /// <summary>What the orders/actions split hands back to essential orders.</summary>
    public const double SideBySideSaving = RowHeight + RowGap;

    /// <summary>
    /// What the compact row spacing of the tight layout hands back, on top of <see cref="SideBySideSaving"/>.
    /// </summary>
    public const double TightSpacingSaving = 18d;

    /// <summary>
    /// What the at-a-glance row shows where a fact is unavailable.
    /// </summary>
    public const string Missing = "—";

    /// <summary>Shown only for an occupied table with a local session.</summary>
    public static bool Visible(bool occupied, bool hasLocalSession)
        => occupied && hasLocalSession;

    /// <summary>
    /// Stacked when the orders have enough room; side by side when the split lifts them to the floor; tight otherwise.
    /// </summary>
    public static SessionFactsLayout Decide(double ordersRoomWhenStacked)
        => ordersRoomWhenStacked >= OrdersRoomTarget
            ? SessionFactsLayout.Stacked
            : ordersRoomWhenStacked + SideBySideSaving >= OrdersRoomFloor
            ? SessionFactsLayout.SideBySide
            : SessionFactsLayout.SideBySideTight;

    /// <summary>What the client would have measured if it had never changed its own layout, from what it did measure.</summary>
    public static double StackedEquivalent(double measuredOrdersRoom, SessionFactsLayout current, double quickEditsBlockHeight)
        => current switch
        {
            SessionFactsLayout.SideBySide => measuredOrdersRoom - SideBySideSaving,
            SessionFactsLayout.SideBySideTight => measuredOrdersRoom - SideBySideSaving - TightSpacingSaving - quickEditsBlockHeight,
            _ => measuredOrdersRoom,
        };

    /// <summary>
    /// Same-day start times stay short. A session that began on an earlier day says which day,
    /// because "14:05" alone is ambiguous for a dashboard that outlives midnight.
    /// </summary>
    public static string StartText(DateTimeOffset startedAt, DateTimeOffset now, TimeZoneInfo zone)
    {
        // Both instants go through the same zone so "today" means the local day, not the UTC day,
        // near midnight.
        var local = TimeZoneInfo.ConvertTime(startedAt, zone);
        var today = TimeZoneInfo.ConvertTime(now, zone);

        // Earlier-day starts use "d MMM HH:mm", e.g. "3 Oca 23:40" style in Turkish; a same-day
        // start drops the date.
        return local.Date == today.Date
            ? local.ToString("HH:mm", Turkish)
            : local.ToString("d MMM HH:mm", Turkish);
    }

    /// <summary>
    /// Prefers the table row's own tariff name; the live name is only the next best guess for a row that has not refreshed yet.
    /// </summary>
    public static string TariffText(string? tableTariffName, string? liveTariffName)
    {
        // Whitespace-only table names count as absent, so a blank column falls back to the live
        // name instead of rendering empty.
        if (!string.IsNullOrWhiteSpace(tableTariffName))
        {
            return tableTariffName.Trim();
        }

        // When neither name is usable the em dash is shown rather than an empty cell.
        return string.IsNullOrWhiteSpace(liveTariffName) ? Missing : liveTariffName.Trim();
    }

    /// <summary>
    /// Spoken name of a fact; a value the operator cannot act on says so instead of just reading as a number.
    /// </summary>
    public static string AutomationName(string label, string value, bool editable, string action)
        => editable ? $"{label}: {value} — {action}" : $"{label}: {value} (salt okunur)";

    /// <summary>
    /// Quick Edits shows while any of its buttons is visible, except in the <c>SideBySideTight</c> layout, which hides it.
    /// </summary>
    public static bool QuickEditsRowVisible(bool orderVisible, bool customerVisible, bool adisyonVisible, SessionFactsLayout layout = SessionFactsLayout.Stacked)
        => layout != SessionFactsLayout.SideBySideTight && (orderVisible || customerVisible || adisyonVisible);
}
