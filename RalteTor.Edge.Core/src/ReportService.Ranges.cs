using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using System.Globalization;
using System.Linq.Expressions;

namespace RalteTor.Edge.Core;

/// <summary>
/// The Reports &amp; Analytics read model, entirely local: every aggregate here is a query over
/// the SQLite ledger. No internet is needed to read a report.
/// </summary>
public sealed partial class ReportService
{
    /// <summary>Trading week (Mon–Sun) containing <paramref name="reference"/>.</summary>
    public async Task<RangeReport> WeeklyAsync(DateTime reference, CancellationToken ct)
    {
        var monday = StartOfWeek(TradingDayOf(reference));
        return await BuildRangeAsync(monday, monday.AddDays(6), day => DayNames[(int)day.DayOfWeek], ct);
    }

    /// <summary>Trading month containing <paramref name="reference"/>: first day → last day.</summary>
    public async Task<RangeReport> MonthlyAsync(DateTime reference, CancellationToken ct)
    {
        var today = TradingDayOf(reference);
        // The month is taken from the trading day, not the calendar date, so an early-morning
        // reference before cutover on the 1st falls in the previous month.
        var first = new DateTime(today.Year, today.Month, 1);
        return await BuildRangeAsync(first, first.AddMonths(1).AddDays(-1), day => day.Day.ToString(CultureInfo.CurrentCulture), ct);
    }

    /// <summary>An arbitrary date range chosen by the operator, inclusive of both ends.</summary>
    public async Task<RangeReport> RangeAsync(DateTime start, DateTime end, CancellationToken ct)
    {
        var from = TradingDayOf(start);
        var to = TradingDayOf(end);
        // Reversed ends are swapped rather than rejected, so picking the later date first still
        // yields a report.
        if (to < from) (from, to) = (to, from);
        return await BuildRangeAsync(from, to, day => day.ToString("dd.MM", CultureInfo.CurrentCulture), ct);
    }

    /// <summary>
    /// Builds a validated, all-optional report filter from the operator's typed inputs. Blank
    /// inputs are simply absent.
    /// </summary>
    public ReportFilter CreateFilter(
        DateTime? start = null,
        DateTime? end = null,
        string? startTime = null,
        string? endTime = null,
        IEnumerable<string>? zones = null,
        long? tableId = null,
        long? productId = null,
        string? kind = null,
        bool counter = false,
        long? staffCredentialId = null)
    {
        var normalizedKind = ReportKinds.Normalize(kind);
        var parsedStartTime = ParseClockTime(startTime, "Başlangıç saati");
        var parsedEndTime = ParseClockTime(endTime, "Bitiş saati");
        var normalizedZones = ReportFilter.NormalizeZones(zones);

        // A date or a time on either side counts as a bound; with none at all the filter carries
        // no time window.
        var hasStartBound = start is not null || parsedStartTime is not null;
        var hasEndBound = end is not null || parsedEndTime is not null;
        if (!hasStartBound && !hasEndBound)
        {
            return new ReportFilter(
                From: null,
                To: null,
                Zones: normalizedZones,
                TableId: tableId,
                ProductId: productId,
                Kind: normalizedKind,
                Counter: counter,
                ScopeCategoryIds: null,
                StaffCredentialId: staffCredentialId);
        }

        // Both dates without clock times select whole trading days: each day runs from the cutover
        // hour to the next day's cutover hour, so a session after midnight but before cutover
        // belongs to the previous day's report.
        if (start is not null && end is not null && parsedStartTime is null && parsedEndTime is null)
        {
            var rangeStartDay = TradingDayOf(start.Value).Date;
            var rangeEndDay = TradingDayOf(end.Value).Date;
            if (rangeEndDay < rangeStartDay)
                throw new InvalidOperationException("Bitiş tarihi başlangıçtan önce olamaz.");

            var fullDayStartUtc = ToZoneInstant(rangeStartDay.AddHours(_cutoverHour));
            var fullDayEndUtc = ToZoneInstant(rangeEndDay.AddDays(1).AddHours(_cutoverHour));
            return new ReportFilter(
                From: fullDayStartUtc,
                To: fullDayEndUtc.AddTicks(-1),
                Zones: normalizedZones,
                TableId: tableId,
                ProductId: productId,
                Kind: normalizedKind,
                Counter: counter,
                ScopeCategoryIds: null,
                StaffCredentialId: staffCredentialId);
        }

        // When only times are typed, the current business day fills in the missing date, computed
        // with the same cutover and zone as the ledger.
        var nowDay = BusinessDay.Of(_clock.GetUtcNow(), _cutoverHour, _zone);
        // The start day falls back to the end date before today, so a filter with only an end date
        // and a start time stays on that end date.
        var startDay = start is { } startDate
            ? TradingDayOf(startDate).Date
            : end is { } referenceDate
                ? TradingDayOf(referenceDate).Date
                : nowDay;
        // With no start time, the day opens at the cutover hour, matching the whole-day boundary
        // above.
        var startTimeValue = parsedStartTime
            ?? new TimeOnly(_cutoverHour, 0);
        var startUtc = ToZoneInstant(startDay.Add(startTimeValue.ToTimeSpan()));

        DateTimeOffset? endUtc = null;
        if (hasEndBound)
        {
            var endDay = end is { } endDate
                ? TradingDayOf(endDate).Date
                : nowDay;
            // A typed end time includes its whole minute: 23:15 becomes 23:15:59.9999999. Without
            // a time the end runs to the next day's cutover, less one tick.
            endUtc = parsedEndTime is { } endTimeValue
                ? ToZoneInstant(endDay.Add(endTimeValue.ToTimeSpan())).AddMinutes(1).AddTicks(-1)
                : ToZoneInstant(endDay.AddDays(1).AddHours(_cutoverHour)).AddTicks(-1);
            if (endUtc.Value < startUtc)
                throw new InvalidOperationException("Bitiş zamanı başlangıçtan önce olamaz.");
        }

        // An open-ended filter whose start lies in the future could match nothing yet, so it is
        // rejected with the same message as an inverted range.
        if (endUtc is null && _clock.GetUtcNow() < startUtc)
            throw new InvalidOperationException("Bitiş zamanı başlangıçtan önce olamaz.");

        return new ReportFilter(
            From: startUtc,
            To: endUtc,
            Zones: normalizedZones,
            TableId: tableId,
            ProductId: productId,
            Kind: normalizedKind,
            Counter: counter,
            ScopeCategoryIds: null,
            StaffCredentialId: staffCredentialId);
    }

    /// <summary>
    /// Enforces the reporting section scope on <paramref name="filter"/>:
    /// - an unrestricted scope (<c>CategoryIds=null</c>) passes the filter through unchanged.
    /// - the counter (quick sale) report is open only to the unrestricted scope.
    /// - a filter that targets outside scope (a specific table, or a zone name not belonging to an
    ///   allowed section) is denied rather than silently widened.
    /// - otherwise the allowed category ids are attached to the filter.
    /// </summary>
    public async Task<ReportFilter> ApplyScopeAsync(ReportFilter filter, ReportScope scope, CancellationToken ct)
    {
        if (scope.CategoryIds is not { } allowedCategoryIds)
        {
            return filter;
        }

        if (filter.Counter)
        {
            throw new ReportScopeDeniedException(ReportScopeDeniedException.CounterMessage);
        }

        // Tables are loaded once and reused for both the table check and the zone-name check
        // below.
        var tables = await _db.Tables.AsNoTracking().ToListAsync(ct);
        if (filter.TableId is { } selectedTableId)
        {
            var table = tables.FirstOrDefault(t => t.Id == selectedTableId);
            // An unknown table id is denied in the same way as a table outside scope, so the
            // response does not reveal which ids exist.
            if (table is null || !scope.Allows(table.CategoryId))
            {
                throw new ReportScopeDeniedException(ReportScopeDeniedException.SectionMessage);
            }
        }

        if (filter.EffectiveZones is { } selectedZones)
        {
            var allowedCategoryNames = await _db.TableCategories.AsNoTracking()
                .Where(c => allowedCategoryIds.Contains(c.Id))
                .Select(c => c.Name)
                .ToListAsync(ct);

            // Allowed zone names include category names and each allowed table's category name and
            // zone, trimmed and compared without regard to case; blank names are dropped so they
            // never match.
            var allowedNames = new HashSet<string>(
                allowedCategoryNames
                    .Concat(tables.Where(t => scope.Allows(t.CategoryId)).SelectMany(t => new[] { t.CategoryName, t.Zone }))
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Select(name => name.Trim()),
                StringComparer.OrdinalIgnoreCase);

            // One disallowed zone denies the whole filter instead of narrowing it to the allowed
            // zones.
            if (selectedZones.Any(zone => !allowedNames.Contains(zone)))
            {
                throw new ReportScopeDeniedException(ReportScopeDeniedException.SectionMessage);
            }
        }

        // The scoped category ids are attached only after every check passes, so an unrestricted
        // scope returns the filter unchanged.
        return filter with { ScopeCategoryIds = allowedCategoryIds };
    }

    /// <summary>Revenue, session count, hours and a per-day/per-hour breakdown for a filtered range.</summary>
    public async Task<RangeReport> RangeAsync(ReportFilter? filter, CancellationToken ct)
    {
        // A null filter means every session: no window, no location, kind "all", counter off.
        filter ??= new ReportFilter(null, null, null, null, null, "all", false, null, null);
        var kind = ReportKinds.Normalize(filter.Kind);
        var window = ResolveWindow(filter);
        // A date-only selection (whole days, no location, staff, product or kind dimension)
        // is served from the plain per-day range.
        var needsSessionDimension = filter.HasLocationFilter || filter.HasStaffFilter
            || filter.ProductId is not null || kind != "all";
        // The per-day range is used only when the window covers whole business days and no
        // session-level dimension is asked for; any partial day or extra dimension goes to the
        // filtered path.
        if (window.FullBusinessDaysOnly && !needsSessionDimension)
        {
            return await BuildRangeAsync(window.StartDay, window.EndDay, day => day.ToString("dd.MM", CultureInfo.CurrentCulture), ct);
        }

        return await BuildFilteredRangeAsync(filter, window, kind, ct);
    }

    /// <summary>Activity by hour of day across the most recent <paramref name="days"/> business days.</summary>
    public async Task<List<HourBucket>> HourlyAsync(int days, CancellationToken ct)
    {
        var (sessions, _) = await LoadLedgerAsync(ct);
        // Sessions are grouped by business day, so the window counts business days, not calendar
        // days.
        var windowSessions = sessions.Where(s => s.Day >= WindowStart(days)).ToList();
        return Enumerable.Range(0, 24)
            .Select(hour =>
            {
                // Each of the 24 hours always gets a bucket, with zero count and zero revenue when
                // no session started in it.
                var inHour = windowSessions.Where(s => s.StartHour == hour).ToList();
                return new HourBucket(hour, $"{hour:00}:00", inHour.Count, inHour.Sum(s => s.TotalAmount));
            })
            .ToList();
    }

    /// <summary>Most-used tables by occupancy over the most recent <paramref name="days"/> business days.</summary>
    public async Task<List<TableUsage>> TopTablesAsync(int days, CancellationToken ct)
    {
        var (sessions, _) = await LoadLedgerAsync(ct);
        var tables = await _db.Tables.ToListAsync(ct);
        // Tables missing from this map still rank, shown under a generated "Masa" label with their
        // id.
        var names = tables.ToDictionary(t => t.Id, t => t.Name);

        return sessions
            .Where(s => s.Day >= WindowStart(days))
            .GroupBy(s => s.TableId)
            .Select(g => new TableUsage(
                g.Key,
                names.GetValueOrDefault(g.Key, $"Masa {g.Key}"),
                g.Count(),
                g.Sum(s => s.Minutes),
                g.Sum(s => s.TotalAmount)))
            // Revenue ranks the usage; the name breaks ties so equal revenue keeps a stable order.
            .OrderByDescending(t => t.Revenue)
            .ThenBy(t => t.Name, StringComparer.CurrentCulture)
            .Take(10)
            .ToList();
    }

    /// <summary>
    /// Per-session rows (newest first) for the trading days between <paramref name="start"/> and
    /// <paramref name="end"/>, inclusive of both ends.
    /// </summary>
    public Task<List<SessionRow>> SessionsAsync(DateTime start, DateTime end, CancellationToken ct)
        => SessionsAsync(CreateFilter(start, end), ct);
}
