/*
 * Holds report settings and the records a daily report is built from. ReportOptions carries a day
 * cutover hour and a time zone looked up by identifier. MethodCollection derives a payment
 * method's net amount and its display text from gross, refunds and change given.
 */
namespace RalteTor.Edge.Core;

public sealed record ReportOptions(int DayCutoverHour = 0)
{
    public int DayCutoverHour { get; set; } = DayCutoverHour;

    public TimeZoneInfo Zone { get; private set; } = TimeZoneInfo.Local;

    public string? TimeZoneId { get; private set; }

    /// <summary>
    /// Trims the id before lookup. Blank, unknown or invalid ids return false and leave Zone and
    /// TimeZoneId unchanged, so the local zone stays in effect.
    /// </summary>
    public bool TrySetTimeZone(string? ianaId)
    {
        if (string.IsNullOrWhiteSpace(ianaId))
        {
            return false;
        }

        try
        {
            Zone = TimeZoneInfo.FindSystemTimeZoneById(ianaId.Trim());
            TimeZoneId = ianaId.Trim();
            return true;
        }
        catch (TimeZoneNotFoundException)
        {
            return false;
        }
        catch (InvalidTimeZoneException)
        {
            return false;
        }
    }

    public bool SetTimeZone(string? timeZoneId) => TrySetTimeZone(timeZoneId);

    /// <summary>
    /// Compares adjustment rules, not ids, so a zone with another name but identical rules counts
    /// as the same.
    /// </summary>
    public bool MachineZoneDiffers => !Zone.HasSameRules(TimeZoneInfo.Local);
}

public sealed record ReportLine(string Left, string Right);

public sealed record CollectedBreakdown(
    decimal FromTodaySessions,
    decimal FromEarlier,
    decimal Refunds,
    decimal ChangeGiven,
    decimal Total);

public sealed record MethodCollection(
    string Method, decimal Gross, int Count, decimal Refunds, decimal ChangeGiven)
{
    /// <summary>
    /// Example: gross 100, refunds 10 and change 5 give a net of 85.
    /// </summary>
    public decimal Net => Gross - Refunds - ChangeGiven;

    /// <summary>
    /// Only the exact lowercase "credit" method counts as uncollected, and its note replaces any
    /// refund or change note.
    /// </summary>
    public bool IsCollected => Method != "credit";

    public string? Note
    {
        get
        {
            if (!IsCollected)
            {
                return "tahsil edilmedi · alacak";
            }

            var takebacks = new List<string>();
            if (Refunds != 0m) takebacks.Add($"iade -{Refunds:N2} ₺");
            if (ChangeGiven != 0m) takebacks.Add($"para üstü -{ChangeGiven:N2} ₺");
            // Returns null when both refunds and change are zero, so Text drops the trailing note
            // segment.
            return takebacks.Count > 0 ? string.Join(" · ", takebacks) : null;
        }
    }

    public string Text
    {
        get
        {
            var note = Note;
            return note is null
                ? $"{Net:N2} ₺ · {Count} işlem"
                : $"{Net:N2} ₺ · {Count} işlem · {note}";
        }
    }
}

public sealed record RevenueLineItem(string Label, decimal Amount, int Count, string? Note = null);
