/*
 * Builds a discount report for a date range, optionally for one customer, from closed, paid,
 * unrefunded sessions. RangeAsync loads the sessions and filters them by business day. It matches
 * each session to its latest "session.closed" outbox payload and splits the session's non-free
 * discount into named types via Breakdown. It then sums the results overall and per customer. A
 * payload that is missing, malformed or inconsistent with the session's stored amounts puts the
 * whole non-free amount under unknown.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using System.Text.Json;
using System.Threading;

namespace RalteTor.Edge.Core;

public sealed class DiscountReportService
{
    private readonly EdgeDbContext _db;
    /// <summary>
    /// When null, business days use cutover hour 0 and the local time zone.
    /// </summary>
    private readonly ReportOptions? _options;

    public DiscountReportService(EdgeDbContext db, ReportOptions? options = null)
    {
        _db = db;
        _options = options;
    }

    public async Task<DiscountReport> RangeAsync(DateTime start, DateTime end, long? customerId, CancellationToken ct)
    {
        // Both ends are truncated to dates, so the range covers whole days inclusively, and a
        // session on the end day is counted.
        start = start.Date;
        end = end.Date;
        if (end < start)
        {
            throw new ArgumentException("Bitiş tarihi başlangıç tarihinden önce olamaz.", nameof(end));
        }

        // Database-side filtering runs first; the business-day check runs in memory because
        // BusinessDay.Of is plain C#. Sessions whose discount is entirely free are dropped here.
        var sessions = (await _db.Sessions.AsNoTracking()
            .Where(session => session.Status == SessionState.Closed && !session.IsFree && session.RefundedAt == null
                              && session.EndedAt != null
                              && (customerId == null || session.CustomerId == customerId))
            .ToListAsync(ct))
            .Where(session =>
            {
                var day = BusinessDay.Of(session.EndedAt!.Value,
                    _options?.DayCutoverHour ?? 0, _options?.Zone ?? TimeZoneInfo.Local);
                return day >= start && day <= end && session.DiscountAmount > session.FreeAmount;
            })
            .ToList();
        // Payloads are keyed by the idempotency key up to its first colon and looked up by session
        // LocalUuid. Ordering by Id descending makes First() in each group the entry with the
        // highest Id.
        var payloads = (await _db.Outbox.AsNoTracking()
            .Where(item => item.EventType == "session.closed")
            .Select(item => new { item.Id, item.IdempotencyKey, item.PayloadJson })
            .ToListAsync(ct))
            .OrderByDescending(item => item.Id)
            .GroupBy(item => item.IdempotencyKey.Split(':')[0])
            .ToDictionary(group => group.Key, group => group.First().PayloadJson);
        // All customers are loaded, only to resolve names.
        var customers = await _db.Customers.AsNoTracking().ToDictionaryAsync(customer => customer.Id, ct);
        var rows = sessions.Select(session => new
            {
                session.CustomerId,
                Totals = Breakdown(session, payloads.GetValueOrDefault(session.LocalUuid))
            })
            .ToList();
        // The grand total is summed before grouping. Customers are ordered by total descending,
        // then by name.
        return new DiscountReport(start, end, Sum(rows.Select(row => row.Totals)), rows
                .GroupBy(row => row.CustomerId)
                .Select(group =>
                {
                    var id = group.Key;
                    // Sessions without a customer share one group. A customer id with no record
                    // gets a placeholder name built from the id.
                    var name = group.Key is { } value
                        ? customers.TryGetValue(value, out var customer) ? customer.Name : $"Müşteri #{value}"
                        : "Müşterisiz hesaplar";
                    return new DiscountReportCustomer(id, name, Sum(group.Select(row => row.Totals)));
                })
                .OrderByDescending(row => row.Totals.Total)
                .ThenBy(row => row.CustomerName)
                .ToList());
    }

    private static DiscountReportTotals Breakdown(LocalSession session, string? payload)
    {
        // Clamped at zero, so it is never negative.
        var nonFree = Math.Max(0m, session.DiscountAmount - session.FreeAmount);
        if (payload is null)
        {
            return Unknown(nonFree);
        }

        try
        {
            // A parse failure is caught below and counted as unknown.
            using var document = JsonDocument.Parse(payload);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("DiscountBreakdown", out var items)
                || items.ValueKind != JsonValueKind.Array)
            {
                return Unknown(nonFree);
            }

            var values = new Dictionary<string, decimal>();
            foreach (var item in items.EnumerateArray())
            {
                // A single bad entry rejects the whole payload: not an object, a missing or
                // non-string Type, a non-numeric Amount, or a negative amount.
                if (item.ValueKind != JsonValueKind.Object
                    || !item.TryGetProperty("Type", out var rawType)
                    || rawType.ValueKind != JsonValueKind.String
                    || !item.TryGetProperty("Amount", out var rawAmount)
                    || rawAmount.ValueKind != JsonValueKind.Number
                    || !rawAmount.TryGetDecimal(out var amount)
                    || amount < 0)
                {
                    return Unknown(nonFree);
                }

                var type = rawType.GetString() ?? string.Empty;
                // Repeated types accumulate, e.g. two "coupon" entries of 3 and 4 give coupon 7.
                values[type] = values.GetValueOrDefault(type) + amount;
            }

            // Entries must add up exactly to the session discount, and the "free" entries to
            // FreeAmount. Otherwise the breakdown is not used.
            if (values.Values.Sum() != session.DiscountAmount
                || values.GetValueOrDefault("free") != session.FreeAmount)
            {
                return Unknown(nonFree);
            }

            var loyalty = values.GetValueOrDefault("loyalty");
            var campaign = values.GetValueOrDefault("campaign");
            var coupon = values.GetValueOrDefault("coupon");
            var promotion = values.GetValueOrDefault("promotion");
            // Entries typed "manual" are reported in the Manual column.
            var backOffice = values.GetValueOrDefault("manual");
            // Unknown is the remainder after the named types. Entry types not listed here end up
            // in it. Example: discount 50 and free 10 give nonFree 40. With loyalty 15, coupon 5
            // and an unrecognised type worth 20, unknown is 40 - 15 - 5 = 20.
            return new DiscountReportTotals(1, loyalty, campaign, coupon, promotion, backOffice,
                nonFree - loyalty - campaign - coupon - promotion - backOffice);
        }
        catch (JsonException)
        {
            return Unknown(nonFree);
        }
    }

    /// <summary>
    /// Each session counts as one account.
    /// </summary>
    private static DiscountReportTotals Unknown(decimal amount) =>
        new(1, 0m, 0m, 0m, 0m, 0m, amount);

    private static DiscountReportTotals Sum(IEnumerable<DiscountReportTotals> source)
    {
        // Materialised once because the rows are enumerated seven times below.
        var rows = source.ToList();
        return new DiscountReportTotals(rows.Sum(row => row.Accounts), rows.Sum(row => row.Loyalty),
            rows.Sum(row => row.Campaign), rows.Sum(row => row.Coupon), rows.Sum(row => row.Promotion),
            rows.Sum(row => row.Manual), rows.Sum(row => row.Unknown));
    }
}
