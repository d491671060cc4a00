/*
 * Computes a customer's loyalty discount from the number of distinct business days they visited in
 * the current calendar month. The public entry points resolve today's business day from the
 * configured cutover hour and time zone. They then collect qualifying days from the customer's
 * closed, non-free, unrefunded sessions, adding hub-verified days from JSON when the loyalty
 * verification setting is on. The visit number for the current session is derived from those days
 * and used to look up a percentage in the tier table. All queries go through the one EdgeDbContext
 * passed in. GetProgramAsync separately returns the program, its tiers and a revision number
 * stored in the meta table.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>Visit-based loyalty discount: counts distinct visit days in the current calendar month from
/// settled sessions and maps the visit number to a discount tier.</summary>
public sealed class VisitDiscountService
{
    /// <summary>
    /// Shared result for every path that grants no discount: the applies flag is false and every
    /// number is zero.
    /// </summary>
    private static readonly VisitDiscountOffer NoOffer = new(false, 0, 0m, 0m, 0m, 0, 0m);

    private readonly EdgeDbContext db;
    private readonly ReportOptions? options;

    public VisitDiscountService(EdgeDbContext db, ReportOptions? options = null)
    {
        this.db = db;
        this.options = options;
    }

    /// <summary>
    /// With no options the cutover hour is 0 and the machine's local time zone is used.
    /// </summary>
    private int CutoverHour => options?.DayCutoverHour ?? 0;

    private TimeZoneInfo Zone => options?.Zone ?? TimeZoneInfo.Local;

    /// <summary>
    /// Distinct visit days in the current calendar month from settled sessions. When loyalty
    /// verification is required, the hub-verified monthly history is merged in as well.
    /// </summary>
    public async Task<IReadOnlyCollection<DateOnly>> VisitDaysThisMonthAsync(
        long customerId,
        DateTimeOffset now,
        CancellationToken ct = default,
        string? verifiedVisitDaysJson = null)
    {
        var cutover = CutoverHour;
        var zone = Zone;
        return await VisitDaysInMonthAsync(customerId, BusinessDay.Of(now, cutover, zone), cutover, zone, ct, verifiedVisitDaysJson);
    }

    private async Task<IReadOnlyCollection<DateOnly>> VisitDaysInMonthAsync(
        long customerId,
        DateTime today,
        int cutoverHour,
        TimeZoneInfo zone,
        CancellationToken ct,
        string? verifiedVisitDaysJson)
    {
        // The month is the half-open range from the first of today's month up to, but not
        // including, the first of the next month. Its Unspecified kind matches the business-day
        // values it is compared against.
        var monthStart = new DateTime(today.Year, today.Month, 1, 0, 0, 0, DateTimeKind.Unspecified);
        var monthEnd = monthStart.AddMonths(1);
        // A set, so several sessions on one day, or a day found both locally and in the verified
        // history, count as a single visit.
        var visitDays = new HashSet<DateOnly>();

        // When loyalty verification is required, hub-verified visit days are merged in.
        var verificationRequired = await SettingsService.LoyaltyVerificationRequiredAsync(db, ct);
        if (verificationRequired)
        {
            await MergeVerifiedVisitsAsync(visitDays, verifiedVisitDaysJson, today.Year, today.Month, ct);
        }

        var minMinutes = await SettingsService.VisitMinMinutesAsync(db, ct);
        var minAmount = await SettingsService.VisitMinAmountAsync(db, ct);

        // Loads all of the customer's qualifying closed sessions regardless of date. The month
        // filter is applied in memory, because the business day depends on the cutover hour and
        // time zone.
        var settled = await db.Sessions.AsNoTracking()
            .Where(s => s.CustomerId == customerId && s.Status == RalteTor.Edge.Shared.SessionState.Closed &&
                        s.EndedAt != null && !s.IsFree && s.RefundedAt == null)
            .ToListAsync(ct);

        var monthSettled = new List<(LocalSession Session, DateOnly Day)>();
        foreach (var session in settled)
        {
            // Maps the end time with the same cutover and zone used for today, so both sides of
            // the month comparison follow one convention.
            var business = BusinessDay.Of(session.EndedAt!.Value, cutoverHour, zone);
            if (business < monthStart || business >= monthEnd)
            {
                continue;
            }

            // With verification on, only sessions whose proof counts for a visit are included.
            if (verificationRequired && !CountsForVisitProof(session.CustomerProof))
            {
                continue;
            }

            // Sessions paid below the configured minimum amount do not count as visits.
            if (session.PaidAmount < minAmount)
            {
                continue;
            }

            monthSettled.Add((session, DateOnly.FromDateTime(business)));
        }

        foreach (var (session, day) in monthSettled)
        {
            // A minimum of zero or less turns the duration check off. The int cast truncates
            // elapsed minutes, so 29.9 minutes fails a 30-minute minimum.
            if (minMinutes > 0 &&
                (int)SessionMath.OccupiedElapsed(session, session.EndedAt!.Value).TotalMinutes < minMinutes)
            {
                continue;
            }

            visitDays.Add(day);
        }

        // Days are returned in ascending order.
        return visitDays.OrderBy(d => d).ToList();
    }

    /// <summary>1-based visit number for the session being served (history + this one).</summary>
    public async Task<int> VisitNumberForCurrentSessionAsync(
        long customerId,
        DateTimeOffset now,
        CancellationToken ct = default,
        string? verifiedVisitDaysJson = null)
    {
        var cutover = CutoverHour;
        var zone = Zone;
        var tradingToday = BusinessDay.Of(now, cutover, zone);
        var today = DateOnly.FromDateTime(tradingToday);
        var visitDays = await VisitDaysInMonthAsync(customerId, tradingToday, cutover, zone, ct, verifiedVisitDaysJson);
        // If today is already in the set, the current session is that visit. Otherwise it is the
        // next one. With visits on the 3rd and 7th, today being the 7th gives 2 and today being
        // the 9th gives 3. An empty history gives 1.
        return visitDays.Contains(today) ? visitDays.Count : visitDays.Count + 1;
    }

    public async Task<decimal> DiscountPercentForVisitAsync(int visitNumber, bool holdLastTier, CancellationToken ct = default)
    {
        // With holdLastTier, the highest tier at or below the visit number applies. For tiers 1, 3
        // and 5, visit 4 gets tier 3's percent and visit 7 keeps tier 5's. Without it only an
        // exact match applies, so visit 4 gets 0.
        var tier = holdLastTier
            ? await db.VisitDiscountTiers
                .Where(t => t.VisitNumber <= visitNumber)
                .OrderByDescending(t => t.VisitNumber)
                .FirstOrDefaultAsync(ct)
            : await db.VisitDiscountTiers.Where(t => t.VisitNumber == visitNumber).FirstOrDefaultAsync(ct);

        // No matching tier means a zero percent.
        return tier?.DiscountPercent ?? 0m;
    }

    public async Task<VisitDiscountOffer> ComputeForSessionAsync(
        long sessionId,
        decimal baseAmount,
        DateTimeOffset now,
        CancellationToken ct = default)
    {
        // An unknown session id, or a session with no customer, both end in NoOffer.
        var session = await db.Sessions.FindAsync(new object?[] { sessionId }, ct);
        var customerId = session?.CustomerId;
        if (customerId == null)
        {
            return NoOffer;
        }

        // When loyalty verification is required, only a valid customer benefit proof may earn the
        // discount. With the switch off the legacy qualification stays in force.
        var verificationRequired = await SettingsService.LoyaltyVerificationRequiredAsync(db, ct);
        // The proof is checked against the given time.
        if (verificationRequired && !SessionService.HasValidCustomerBenefitProof(session, now))
        {
            return NoOffer;
        }

        // The session is non-null here, because a null session gives a null customer id above. Its
        // stored verified-days JSON feeds the history merge.
        return await ComputeForCustomerAsync(customerId.Value, baseAmount, now, ct, session!.CustomerVerifiedVisitDaysJson);
    }

    /// <summary>
    /// Offer for a customer in the current state, without requiring a local session. Returns no-offer
    /// when the program is missing or inactive.
    /// </summary>
    public async Task<VisitDiscountOffer> ComputeForCustomerAsync(
        long customerId,
        decimal baseAmount,
        DateTimeOffset now,
        CancellationToken ct = default,
        string? verifiedVisitDaysJson = null)
    {
        // Only the first program row is consulted.
        var program = await db.VisitDiscountPrograms.FirstOrDefaultAsync(ct);
        if (program == null || !program.IsActive)
        {
            return NoOffer;
        }

        var visitNumber = await VisitNumberForCurrentSessionAsync(customerId, now, ct, verifiedVisitDaysJson);
        var percent = await DiscountPercentForVisitAsync(visitNumber, program.HoldLastTier, ct);
        // The next-visit percent previews the following visit under the same hold rule.
        var nextVisitNumber = visitNumber + 1;
        var nextPercent = await DiscountPercentForVisitAsync(nextVisitNumber, program.HoldLastTier, ct);
        // The discount rounds to two decimals with midpoints away from zero. A base of 19.99 at 15
        // percent gives 2.9985, which becomes 3.00, and 0.125 becomes 0.13.
        var amount = Math.Round(baseAmount * percent / 100m, 2, MidpointRounding.AwayFromZero);
        return new VisitDiscountOffer(true, visitNumber, percent, baseAmount, amount, nextVisitNumber, nextPercent);
    }

    public async Task<VisitDiscountProgramDto> GetProgramAsync(CancellationToken ct = default)
    {
        var program = await db.VisitDiscountPrograms.AsNoTracking().FirstOrDefaultAsync(ct);
        if (program == null)
        {
            // With no program row this returns null, so callers must handle a null result.
            return null!;
        }

        var tiers = await db.VisitDiscountTiers.AsNoTracking()
            .OrderBy(t => t.VisitNumber)
            .Select(t => new VisitDiscountTierDto(t.Id, t.VisitNumber, t.DiscountPercent))
            .ToListAsync(ct);

        var revision = await db.Meta.FindAsync(new object?[] { "policy.visitDiscount.revision" }, ct);
        var revisionValue = revision?.Value;
        // A missing or non-integer revision is reported as 0.
        var parsed = int.TryParse(revisionValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? number
            : 0;
        return new VisitDiscountProgramDto(program.IsActive, program.HoldLastTier, tiers, parsed);
    }

    private static bool CountsForVisitProof(string? proof)
    {
        // A proof counts if its kind grants a benefit or if it is the literal "legacy".
        return CustomerProofKinds.GrantsBenefit(proof) || proof == "legacy";
    }

    private async Task<List<(long? CustomerId, DateTimeOffset? EndedAt)>> ReadSessionClosedEventsAsync(
        string keyPrefix,
        CancellationToken ct)
    {
        // Matches session.closed outbox events whose idempotency key starts with the prefix.
        // Payloads are parsed in memory afterwards.
        var rows = await db.Outbox.AsNoTracking()
            .Where(o => o.EventType == "session.closed" && o.IdempotencyKey.StartsWith(keyPrefix))
            .Select(o => o.PayloadJson)
            .ToListAsync(ct);

        var result = new List<(long? CustomerId, DateTimeOffset? EndedAt)>(rows.Count);
        foreach (var payload in rows)
        {
            // Blank payloads are skipped without producing an entry.
            if (string.IsNullOrWhiteSpace(payload))
            {
                continue;
            }

            try
            {
                using var document = JsonDocument.Parse(payload);
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // The id is null when the property is missing, is not a number, or does not fit
                // Int64, such as 1.5.
                long? customerId = root.TryGetProperty("customerId", out var cidEl) &&
                                   cidEl.ValueKind == JsonValueKind.Number &&
                                   cidEl.TryGetInt64(out var cid)
                    ? cid
                    : null;

                // Parsed with invariant culture and RoundtripKind. A missing or unparsable value
                // gives null.
                DateTimeOffset? endedAt = root.TryGetProperty("endedAt", out var endedEl) &&
                                          endedEl.ValueKind == JsonValueKind.String &&
                                          DateTimeOffset.TryParse(endedEl.GetString(), CultureInfo.InvariantCulture,
                                              DateTimeStyles.RoundtripKind, out var parsedEnded)
                    ? parsedEnded
                    : null;

                // Entries are kept even when one or both fields are null.
                result.Add((customerId, endedAt));
            }
            catch (JsonException)
            {
                // Malformed outbox rows are ignored.
            }
        }

        return result;
    }

    /// <summary>
    /// Merges the hub-verified visit history into the month set, skipping visits whose local
    /// session was refunded or is not closed.
    /// </summary>
    private async Task MergeVerifiedVisitsAsync(HashSet<DateOnly> target, string? verifiedVisitsJson, int year, int month,
        CancellationToken ct)
    {
        // Empty or malformed JSON merges nothing, and the local sessions still count on their own.
        if (string.IsNullOrWhiteSpace(verifiedVisitsJson))
        {
            return;
        }

        List<VerifiedVisitDto>? visits;
        try
        {
            visits = JsonSerializer.Deserialize<List<VerifiedVisitDto>>(verifiedVisitsJson);
        }
        catch (JsonException)
        {
            return;
        }

        if (visits == null || visits.Count == 0)
        {
            return;
        }

        var sessionUuids = visits.Select(visit => visit.SessionUuid).ToList();
        // Hub-verified visits whose local session is refunded or not closed are disqualified.
        var localSessions = await db.Sessions.AsNoTracking()
            .Where(s => sessionUuids.Contains(s.LocalUuid))
            .Select(s => new { s.LocalUuid, s.RefundedAt, s.Status })
            .ToListAsync(ct);
        // Only a matching local session that is refunded or not closed disqualifies a verified
        // visit. Visits with no local session at all are kept.
        var disqualified = localSessions
            .Where(s => s.RefundedAt.HasValue || s.Status != RalteTor.Edge.Shared.SessionState.Closed)
            .Select(s => s.LocalUuid)
            .ToHashSet(StringComparer.Ordinal);

        foreach (var visit in visits.Where(visit => !disqualified.Contains(visit.SessionUuid)))
        {
            // The day must be exactly yyyy-MM-dd and fall in the requested year and month. Other
            // days are skipped without error.
            if (DateOnly.TryParseExact(visit.Day, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var day) &&
                day.Year == year && day.Month == month)
            {
                target.Add(day);
            }
        }
    }
}
