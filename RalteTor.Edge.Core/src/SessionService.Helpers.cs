/*
 * Holds the SessionService members that build views and price time. ViewAsync turns a tracked
 * LocalSession into the SessionView that the commands here return after saving. A TimeCurve prices
 * any total duration, built either for a running session (SessionCurveAsync) or for one about to
 * open (OpeningCurveAsync). MinutesForBudget, EnsureTotalMinutes and Quote use it to turn money
 * into minutes and minutes into an end time and price. Commands change the session, queue outbox
 * events, agent commands and log entries, then call SaveChangesAsync once at the end. The
 * receivable readers merge per-session views with manual receivables.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// The session service's shared readers and small helpers: the session view, the time curve
/// behind time limits and budgets, resume, customer binding and the receivable lists.
/// </summary>
public sealed partial class SessionService
{
    /// <summary>The full view of a session: time amount up to now (or its end), orders, payments and periods.</summary>
    private async Task<SessionView> ViewAsync(LocalSession s, CancellationToken ct)
    {
        // The wall-clock now drives elapsed and remaining seconds. Amounts use upTo, so a closed
        // session is priced only up to its EndedAt.
        var now = _clock.GetUtcNow();
        var upTo = s.EndedAt ?? now;
        // Open and paused sessions have their total recomputed live. Any other status shows the
        // stored TotalAmount.
        var isOpen = s.Status is SessionState.Open or SessionState.Paused;
        var table = await db.Tables.FindAsync(new object[] { s.TableId }, ct);
        var tariff = await db.Tariffs.FindAsync(new object[] { s.TariffId }, ct);
        // Sitting sources cover the session up to upTo, including the minutes of the period still
        // running.
        var sources = await BuildSittingSourcesAsync(s, upTo, RunningMinutes(s, upTo), ct);
        var periods = sources.Select(x => x.Period).ToList();
        // With no periods, both the time amount and the minimum charge are 0, and the pricing
        // calls are skipped.
        var timeAmount = periods.Count == 0 ? 0m : TariffPricing.CalculateSitting(periods);
        var openOrders = await db.Orders.Where(o => o.SessionId == s.Id && o.Status == "open").Select(o => o.Total).ToListAsync(ct);
        var openOrdersTotal = openOrders.Sum();
        // For example, time 100 + open orders 40.255 + transferred 10 = 150.255, which rounds to
        // 150.26 because midpoints round away from zero.
        var total = isOpen ? Math.Round(timeAmount + openOrdersTotal + s.TransferredAmount, 2, MidpointRounding.AwayFromZero) : s.TotalAmount;
        // The remainder is floored at 0. With a total of 150.26, a discount of 20 and 140 paid,
        // the result is −9.74, shown as 0.
        var remaining = Math.Max(0m, Math.Round(total - s.DiscountAmount - s.PaidAmount, 2, MidpointRounding.AwayFromZero));
        var customer = s.CustomerId is long cid ? await db.Customers.FindAsync(new object[] { cid }, ct) : null;
        var closedMinutes = await ClosedMinutesAsync(s.Id, ct);
        // The last interval with no End is the pause in progress. It is used only to fill PausedAt
        // while the status is Paused.
        var openPause = SessionMath.ReadIntervals(s.PausedIntervalsJson).LastOrDefault(i => i.End is null);
        // A paused session counts as auto-paused only when AutoPauseEndsAt is set. Its remaining
        // seconds never drop below 0.
        var autoPaused = s.Status == SessionState.Paused && s.AutoPauseEndsAt is not null;
        return new SessionView(
            s.Id, s.LocalUuid, s.TableId, table?.Name ?? $"#{s.TableId}", s.TariffId, s.Status, s.StartedAt,
            s.PlannedMinutes, (int)SessionMath.ActiveElapsed(s, now).TotalSeconds, SessionMath.RemainingSeconds(s, now),
            timeAmount, customer?.Name ?? string.Empty,
            PrepaidAmount: s.PrepaidAmount, TransferredAmount: s.TransferredAmount, TransferredFrom: s.TransferredFrom,
            OpenOrdersTotal: openOrdersTotal, PaidAmount: s.PaidAmount, RemainingAmount: remaining,
            PlayerCount: s.PlayerCount, TotalAmount: total, DiscountAmount: s.DiscountAmount, CustomerId: s.CustomerId,
            Periods: await PeriodsViewAsync(s, upTo, timeAmount, ct), ArrivedAt: s.ArrivedAt,
            MinCharge: periods.Count == 0 ? 0m : TariffPricing.SittingMinCharge(periods), TariffName: tariff?.Name,
            Transfers: await TransfersViewAsync(s.Id, ct), IsAutoPaused: autoPaused, AutoPauseEndsAt: s.AutoPauseEndsAt,
            AutoPauseRemainingSeconds: autoPaused ? Math.Max(0, (int)(s.AutoPauseEndsAt!.Value - now).TotalSeconds) : null,
            TotalPlannedMinutes: s.PlannedMinutes + closedMinutes, CustomerProof: s.CustomerProof,
            CustomerBenefitVerified: HasValidCustomerBenefitProof(s, now),
            CustomerBenefitBlockReason: s.CustomerId is null ? null : DescribeCustomerBenefitBlock(s, s.CustomerId, now),
            PausedAt: s.Status == SessionState.Paused ? openPause?.Start : null, OpeningFee: BilledOpeningFee(sources));
    }

    /// <summary>A benefit (loyalty discount, points) needs a QR or approval proof whose code has not expired.</summary>
    public static bool HasValidCustomerBenefitProof(LocalSession s, DateTimeOffset now) =>
        s.CustomerId is not null && s.CustomerProof is { } proof && CustomerProofKinds.GrantsBenefit(proof)
        && !string.IsNullOrWhiteSpace(s.CustomerVerificationCode)
        && (s.CustomerVerificationExpiresAt is not { } expires || expires > now);

    /// <summary>
    /// Sums BilledMinutes of the ended tariff periods in memory and gives 0 when there are none.
    /// The running period is left out.
    /// </summary>
    private async Task<int> ClosedMinutesAsync(long sessionId, CancellationToken ct) =>
        (await db.SessionTariffPeriods.Where(p => p.SessionId == sessionId && p.EndedAt != null)
            .Select(p => p.BilledMinutes).ToListAsync(ct)).Sum();

    /// <summary>
    /// Adding time is the same operation as ExtendAsync.
    /// </summary>
    public Task<SessionView> AddTimeAsync(long id, int minutes, CancellationToken ct) => ExtendAsync(id, minutes, ct);

    /// <summary>Resumes a paused session; with includePaused the pause just ended is billed as played time.</summary>
    public async Task<SessionView> ResumeAsync(long id, CancellationToken ct, bool includePaused = false)
    {
        // RequireAsync supplies the session being resumed; the method only acts on a Paused one.
        var s = await RequireAsync(id, ct);
        // A session that is not paused is returned unchanged, so repeating a resume does no harm.
        if (s.Status != SessionState.Paused) return await ViewAsync(s, ct);
        var now = _clock.GetUtcNow();
        var intervals = SessionMath.ReadIntervals(s.PausedIntervalsJson);
        // Only the last interval still open is changed; earlier, closed pauses stay as they are.
        var open = intervals.FindLastIndex(i => i.End is null);
        if (open >= 0)
        {
            // Removing the interval makes the pause count as played time. Closing it at now keeps
            // it out of the bill. For a pause from 14:00 resumed at 14:20, the flag adds 20 billed
            // minutes.
            if (includePaused) intervals.RemoveAt(open);
            else intervals[open] = intervals[open] with { End = now };
        }
        s.PausedIntervalsJson = SessionMath.WriteIntervals(intervals);
        s.Status = SessionState.Open;
        // Clearing AutoPauseEndsAt stops ViewAsync from reporting an auto-pause once the session
        // is open again.
        s.AutoPauseEndsAt = null;
        // The resume is queued for sync with its moment and whether the pause was billed.
        Enqueue(s.LocalUuid, "session.resumed", new { at = now, includePaused });
        var remaining = SessionMath.RemainingSeconds(s, now);
        // The station's unlock gets the remaining seconds. When there is no time limit (null) or
        // the limit has passed, it gets 0.
        await AgentService.EnqueueForStationAsync(db, s.TableId, "unlock", new { seconds = Math.Max(0, remaining ?? 0) }, ct);
        var label = await TableLabelAsync(s.TableId, ct);
        await LogAsync("session.resumed", $"Masa {label} oturumu devam ettirildi (#{s.Id})"
            + (includePaused ? " — duraklatılan süre ücretlendirildi" : string.Empty), ct, entityId: s.Id);
        // Intervals, status, outbox event, agent command and log entry are all saved in this one
        // call.
        await db.SaveChangesAsync(ct);
        return await ViewAsync(s, ct);
    }

    /// <summary>The panel resumed the session; the pause ends at the panel's moment (or is billed with includePaused).</summary>
    public async Task<PanelCommandResult> ResumeFromPanelAsync(long id, DateTimeOffset? resumedAt, bool includePaused, CancellationToken ct)
    {
        // RequireAsync supplies the session the panel resumed before its status is checked.
        var s = await RequireAsync(id, ct);
        // A session already open is reported as Already, and nothing is written.
        if (s.Status == SessionState.Open) return PanelCommandResult.Already;
        // Only a Paused session can be resumed; any other status, such as a closed session, is
        // NotOpen.
        if (s.Status != SessionState.Paused) return PanelCommandResult.NotOpen;
        // PanelMoment turns the panel's reported time into the moment used as the pause's end.
        var at = PanelMoment(s, resumedAt);
        var intervals = SessionMath.ReadIntervals(s.PausedIntervalsJson);
        // As in ResumeAsync, only the last interval still open is ended or removed.
        var open = intervals.FindLastIndex(i => i.End is null);
        if (open >= 0)
        {
            if (includePaused) intervals.RemoveAt(open);
            else intervals[open] = intervals[open] with { End = at < intervals[open].Start ? intervals[open].Start : at };
        }
        s.PausedIntervalsJson = SessionMath.WriteIntervals(intervals);
        s.Status = SessionState.Open;
        s.AutoPauseEndsAt = null;
        // Remaining seconds for the unlock use the current clock, not the panel's moment.
        await AgentService.EnqueueForStationAsync(db, s.TableId, "unlock", new { seconds = Math.Max(0, SessionMath.RemainingSeconds(s, _clock.GetUtcNow()) ?? 0) }, ct);
        var label = await TableLabelAsync(s.TableId, ct);
        await LogAsync("session.resumed", $"Masa {label} oturumu panelden devam ettirildi (#{s.Id})", ct, entityId: s.Id);
        // All of the changes are written in this one save before Applied is returned.
        await db.SaveChangesAsync(ct);
        return PanelCommandResult.Applied;
    }

    /// <summary>After the tariff switch, bills the whole sitting from arrival under the new tariff.</summary>
    private async Task<SessionView> RepriceFromArrivalAsync(LocalSession s, string tariffName, long fromTariffId, CancellationToken ct)
    {
        // Every tariff period of the session is loaded, both ended and running, because all of
        // them are replaced.
        var rows = await db.SessionTariffPeriods.Where(p => p.SessionId == s.Id).ToListAsync(ct);
        // Closed minutes are summed before those rows are removed below.
        var closedMinutes = rows.Where(p => p.EndedAt != null).Sum(p => p.BilledMinutes);
        // ViewAsync shows the total limit as PlannedMinutes plus closed minutes. After removal
        // there are no closed minutes, so they are folded into PlannedMinutes to keep the total.
        // For example, 60 planned plus 90 closed becomes 150.
        if (s.PlannedMinutes is { } planned) s.PlannedMinutes = planned + closedMinutes;
        // The old periods are removed so the new tariff prices the whole sitting from one start.
        db.SessionTariffPeriods.RemoveRange(rows);
        // The session restarts at arrival when that is known, otherwise at its current start.
        s.StartedAt = s.ArrivedAt ?? s.StartedAt;
        // One period under the new tariff now runs from that start.
        OpenPeriod(s, tariffName, s.StartedAt);
        Enqueue(s.LocalUuid, "session.tariff_changed", new
        {
            fromTariffId,
            toTariffId = s.TariffId,
            toTariffName = tariffName,
            fromArrival = true,
            changedAt = _clock.GetUtcNow(),
            playerCount = s.PlayerCount,
        });
        // The table label is looked up for the activity log entry that follows.
        var label = await TableLabelAsync(s.TableId, ct);
        await LogAsync("session.tariff_changed", $"Masa {label} (#{s.Id}) tarifesi girişten itibaren \"{tariffName}\" olarak değiştirildi", ct, entityId: s.Id);
        // Deleted periods, the new period, the moved start, the outbox event and the log entry are
        // saved together.
        await db.SaveChangesAsync(ct);
        return await ViewAsync(s, ct);
    }

    // ---- Time curve: price of a total duration, for time limits and budgets ----

    private async Task<TimeCurve> SessionCurveAsync(LocalSession s, CancellationToken ct)
    {
        // One now is used for every part of the curve, so the price, the end time and the consumed
        // minutes all agree.
        var now = _clock.GetUtcNow();
        // Minutes played in the period still running, up to now.
        var running = RunningMinutes(s, now);
        // The sitting sources are built up to now, including the running period's minutes.
        var sources = await BuildSittingSourcesAsync(s, now, running, ct);
        // The running period's source ends at now, so comparing EndedAt with now leaves only the
        // closed periods.
        var closed = sources.Where(x => x.EndedAt != now).Select(x => x.Period).ToList();
        // The minutes billed by ended periods, which the new period's price is added on top of.
        var closedMinutes = await ClosedMinutesAsync(s.Id, ct);
        // The session's current tariff and its schedules price every minute beyond the closed
        // periods.
        var (tariff, schedules) = await ResolvePricingAsync(s, ct);
        // The curve's starting point is consumed = closed minutes + running minutes.
        var consumed = closedMinutes + running;
        // The new period starts at StartedAt, captured once so every call to Price uses the same
        // start.
        var anchor = s.StartedAt;
        // The price of a total duration is the closed periods plus one period from StartedAt
        // covering what is left. For 150 total with 90 closed, that period is 60 minutes.
        decimal Price(int total)
        {
            // Without a tariff every total costs 0, and the curve instead reports the problem as
            // its unsupported reason.
            if (tariff is null) return 0m;
            // A total below the closed minutes is clamped, so the new period never gets fewer than
            // 0 minutes.
            var minutes = Math.Max(0, total - closedMinutes);
            var periods = new List<TariffPricing.SittingPeriod>(closed)
            {
                new(tariff, schedules, minutes, Tenant(anchor), Tenant(anchor.AddMinutes(minutes)), PausesWithin(s, anchor, now)),
            };
            // The closed periods and the new one are priced together as one sitting.
            return TariffPricing.CalculateSitting(periods);
        }
        // A total maps to now + (total − consumed). With 75 consumed and a total of 120, the
        // session ends in 45 minutes. The current total is PlannedMinutes + closed minutes when a
        // limit exists, and null when there is none.
        return new TimeCurve(Price, total => now.AddMinutes(total - consumed), consumed, closedMinutes,
            s.PlannedMinutes is { } planned ? planned + closedMinutes : null, true,
            await EffectiveHourlyRateAsync(s, ct), tariff is null ? 0m : TariffPricing.SittingMinCharge([new(tariff, schedules, 0, Tenant(now), Tenant(now))]),
            tariff is null ? "Tarife bulunamadı." : null);
    }

    /// <summary>
    /// Prices a session not yet opened, starting at now, with no consumed or closed minutes.
    /// </summary>
    private async Task<TimeCurve> OpeningCurveAsync(long tariffId, DateTimeOffset now, CancellationToken ct)
    {
        // An unknown tariff id throws here, so no quote is made without one.
        var row = await db.Tariffs.FindAsync(new object[] { tariffId }, ct)
            ?? throw new InvalidOperationException("Tarife bulunamadı — config senkronunu kontrol edin.");
        // Schedules are read in Id order before being handed to the contract.
        var rows = await db.TariffSchedules.Where(x => x.TariffId == tariffId).OrderBy(x => x.Id).ToListAsync(ct);
        // The venue's settings on highest minimum charge and on minimum charge per tariff period
        // go into the contract.
        var contract = SessionPricingContract.FromRows(row, rows, now,
            await SettingsService.HighestMinChargeAsync(db, ct), await SettingsService.MinChargePerTariffPeriodAsync(db, ct));
        // The contract turns the stored tariff and schedule rows into the pricing types that
        // TariffPricing uses.
        var (tariff, schedules) = contract.Materialize();
        // The price of m minutes is one period from now to now + m.
        decimal Price(int minutes) => TariffPricing.CalculateSitting(
            [new TariffPricing.SittingPeriod(tariff, schedules, minutes, Tenant(now), Tenant(now.AddMinutes(minutes)))]);
        // The hourly rate shown is the one in effect at now under the tariff's schedules.
        var rate = TariffPricing.Effective(schedules, tariff.Id, tariff.HourlyRate, Tenant(now), tariff.SlotRule);
        // EndsAt is now + m, because nothing has been consumed yet.
        return new TimeCurve(Price, m => now.AddMinutes(m), 0, 0, null, true, rate,
            TariffPricing.SittingMinCharge([new(tariff, schedules, 0, Tenant(now), Tenant(now))]), null);
    }

    /// <summary>The longest total duration the budget pays for; throws when the budget is below the shortest one.</summary>
    private static int MinutesForBudget(TimeCurve curve, decimal budget, bool opening = false)
    {
        // A curve that cannot price amounts, such as one without a tariff, refuses the budget with
        // its own reason.
        if (curve.AmountUnsupportedReason is { } reason) throw new InvalidOperationException(reason);
        // An opening search starts at 1 minute; a running session's search starts at its consumed
        // minutes, and never below 1.
        var from = opening ? 1 : Math.Max(1, curve.ConsumedMinutes);
        // The search covers from through from + MaxSpanMinutes. If even the price at from is more
        // than the budget, it throws with that price. For example, if the price at from is 50 and
        // the budget is 30, it throws with 50.
        return TimeBudget.MaxAffordableMinutes(curve.Price, budget, from, from + TimeBudget.MaxSpanMinutes, curve.Monotone)
            ?? throw new TimeBudgetTooLowException(
                $"Tutar en az {TimeLimitRules.Money(curve.Price(from))} olmalı.", curve.Price(from));
    }

    /// <summary>
    /// Checks a typed total before it is quoted.
    /// </summary>
    private static void EnsureTotalMinutes(TimeCurve curve, int totalMinutes)
    {
        // A total of 0 or less is refused.
        if (totalMinutes <= 0)
            throw new InvalidOperationException("Toplam süre en az 1 dakika olmalı.");
        // The total can't be cut below the minutes already played.
        if (totalMinutes < curve.ConsumedMinutes)
            throw new InvalidOperationException($"Toplam süre kullanılan {curve.ConsumedMinutes} dakikanın altına indirilemez.");
    }

    /// <summary>
    /// A blank key gives null, and any other is trimmed and prefixed with time-limit:, so "abc"
    /// becomes "time-limit:abc".
    /// </summary>
    private static string? TimeLimitPaymentKey(string? idempotencyKey) =>
        string.IsNullOrWhiteSpace(idempotencyKey) ? null : "time-limit:" + idempotencyKey.Trim();

    /// <summary>What the session has taken in advance for its time.</summary>
    private async Task<decimal> TimePrepaidAsync(long sessionId, CancellationToken ct) =>
        Math.Round((await db.Payments.Where(p => p.SessionId == sessionId && p.Type == "advance")
            .Select(p => p.Amount).ToListAsync(ct)).Sum(), 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Builds the quote shown to the till for a given total duration.
    /// </summary>
    private TimeLimitQuote Quote(TimeCurve curve, int minutes, decimal prepaid, decimal? amount)
    {
        // The end time comes from the curve. The clock text is in tenant time as HH:mm.
        var endsAt = curve.EndsAt(minutes);
        return new TimeLimitQuote(minutes, endsAt, Tenant(endsAt).ToString("HH:mm"), curve.Price(minutes),
            curve.ConsumedMinutes, curve.CurrentTotalMinutes, prepaid, curve.HourlyRate, curve.MinCharge,
            curve.AmountUnsupportedReason is null, curve.AmountUnsupportedReason ?? string.Empty, amount);
    }

    /// <summary>
    /// Quotes a new session from a tariff, before it is opened.
    /// </summary>
    public async Task<TimeLimitQuote> QuoteOpeningAsync(long tariffId, decimal? amount, int? minutes, CancellationToken ct)
    {
        // The curve starts at the current time with nothing consumed.
        var curve = await OpeningCurveAsync(tariffId, _clock.GetUtcNow(), ct);
        // An amount takes priority over minutes. Minutes must be above 0, and with neither an
        // exception is thrown. Unlike a running session, typed minutes are not checked by
        // EnsureTotalMinutes here.
        var total = amount is { } budget ? MinutesForBudget(curve, budget, true)
            : minutes is > 0 ? minutes.Value : throw new InvalidOperationException("Dakika ya da tutar gerekli.");
        // A session that is not yet open has taken no prepayment, so 0 is passed.
        return Quote(curve, total, 0m, amount);
    }

    /// <summary>
    /// Quotes an existing session's time limit, either for a budget or for a typed total.
    /// </summary>
    public async Task<TimeLimitQuote> QuoteSessionAsync(long id, decimal? amount, int? minutes, CancellationToken ct)
    {
        // RequireAsync supplies the session being quoted.
        var s = await RequireAsync(id, ct);
        // The curve carries the session's consumed and closed minutes, so quotes start from what
        // has been played.
        var curve = await SessionCurveAsync(s, ct);
        // The total is chosen by the branches below, which are checked in order.
        int total;
        // An amount is turned into the longest total it pays for, starting from the consumed
        // minutes.
        if (amount is { } budget) total = MinutesForBudget(curve, budget);
        else if (minutes is { } typed) { EnsureTotalMinutes(curve, typed); total = typed; }
        else total = curve.CurrentTotalMinutes ?? curve.ConsumedMinutes;
        // The quote also shows what the session has already paid in advance.
        return Quote(curve, total, await TimePrepaidAsync(s.Id, ct), amount);
    }

    /// <summary>Minutes an extra amount adds on top of the session's current total.</summary>
    public async Task<int> MinutesForAmountAsync(long id, decimal amount, CancellationToken ct)
    {
        // RequireAsync supplies the session whose current total is the starting point.
        var s = await RequireAsync(id, ct);
        // The curve prices any total, so an amount can be turned into minutes.
        var curve = await SessionCurveAsync(s, ct);
        // The starting point is the current limit, or the minutes played when there is no limit.
        var current = curve.CurrentTotalMinutes ?? curve.ConsumedMinutes;
        // The budget is the price of the current total plus the extra amount, and the current
        // total is then subtracted. If 60 minutes cost 100 and 150 buys 105 minutes, 50 adds 45.
        return MinutesForBudget(curve, curve.Price(current) + amount) - current;
    }

    /// <summary>A note when a booking on this table starts before the session's time runs out.</summary>
    private async Task<string?> UpcomingReservationNoteAsync(long tableId, int? remainingSeconds, CancellationToken ct)
    {
        // The current time is used both to pick future bookings and to work out when the session's
        // time ends.
        var now = _clock.GetUtcNow();
        // Only booked or confirmed reservations count. The future filter and the earliest pick run
        // in memory.
        var next = (await db.Reservations.Where(r => r.TableId == tableId && (r.Status == "booked" || r.Status == "confirmed"))
                .ToListAsync(ct))
            .Where(r => r.ReservedAt > now).OrderBy(r => r.ReservedAt).FirstOrDefault();
        // With no upcoming booking there is nothing to note.
        if (next is null) return null;
        // No note when the time ends at or before the booking. A null remaining (no limit) always
        // gives the note. With 3600 s left at 18:00 and a booking at 18:30, the end at 19:00
        // overlaps the booking.
        if (remainingSeconds is { } left && now.AddSeconds(left) <= next.ReservedAt) return null;
        // The booking time in the note is in tenant time.
        return $"Masada {Tenant(next.ReservedAt):HH:mm} rezervasyonu var ({next.CustomerName}) — süre rezervasyona taşıyor.";
    }

    // ---- Customer binding ----

    public async Task<SessionView> AttachCustomerAsync(long id, long? customerId, CancellationToken ct)
    {
        // RequireAsync supplies the session the customer is attached to.
        var s = await RequireAsync(id, ct);
        // Only an open or paused session can have a customer attached.
        if (s.Status is not (SessionState.Open or SessionState.Paused))
            throw new InvalidOperationException("Yalnız açık hesaba müşteri bağlanabilir.");
        // Binding the customer it already has, including null to null, changes and saves nothing.
        if (s.CustomerId == customerId) return await ViewAsync(s, ct);
        // A null customerId detaches the customer. An id with no stored customer throws
        // KeyNotFoundException.
        var customer = customerId is long cid
            ? await db.Customers.FindAsync(new object[] { cid }, ct) ?? throw new KeyNotFoundException($"customer {cid} not found")
            : null;
        // RecordCustomerBindAsync applies the new customer to the session.
        await RecordCustomerBindAsync(s, customerId, customer, ct);
        // The new customer binding is written here.
        await db.SaveChangesAsync(ct);
        // The returned view reflects the new customer.
        return await ViewAsync(s, ct);
    }

    /// <summary>Binds a customer with a verified proof (QR or approval code), refusing a stale bind.</summary>
    public async Task<SessionView> ApplyCustomerVerificationAsync(long sessionId, long customerId, string proof,
        string? verificationCode, DateTimeOffset? expiresAt, int bindVersion, string? verifiedVisitsJson,
        long? expectedCustomerId, int expectedBindVersion, CancellationToken ct, object? cloudCustomer = null)
    {
        // RequireAsync supplies the session being checked.
        var s = await RequireAsync(sessionId, ct);
        // The bind is optimistic. Both the customer and the bind version must still be what the
        // caller read, or CustomerBindChangedException stops a verification that raced another
        // change.
        if (s.CustomerId != expectedCustomerId || s.CustomerBindVersion != expectedBindVersion)
            throw new CustomerBindChangedException();
        // The customer row is loaded only to pass to RecordCustomerBindAsync.
        var customer = await db.Customers.FindAsync(new object[] { customerId }, ct);
        // The customer is rebound only when it differs; when it is the same, only the proof fields
        // below are updated.
        if (s.CustomerId != customerId)
            await RecordCustomerBindAsync(s, customerId, customer, ct);
        // These proof fields are what HasValidCustomerBenefitProof checks.
        s.CustomerProof = proof;
        s.CustomerVerificationCode = verificationCode;
        s.CustomerVerificationExpiresAt = expiresAt;
        s.CustomerVerifiedVisitDaysJson = verifiedVisitsJson;
        // The bind version never goes down. A stored 4 with an incoming 3 stays 4.
        s.CustomerBindVersion = Math.Max(s.CustomerBindVersion, bindVersion);
        // The proof fields and any rebind are written in this one call.
        await db.SaveChangesAsync(ct);
        // The returned view carries the updated proof state.
        return await ViewAsync(s, ct);
    }

    // ---- Receivables ----

    public async Task<IReadOnlyList<ReceivableView>> SearchReceivablesAsync(
    string? query,
    long? customerId,
    CancellationToken ct)
    {
        // Loads every closed, customer-bound, unrefunded, non-free session. The sorting, customer
        // filter and text match below all run in memory.
        var sessions = await db.Sessions
            .Where(session =>
                session.Status == SessionState.Closed &&
                session.CustomerId != null &&
                session.RefundedAt == null &&
                session.IsFree == false)
            .ToListAsync(ct);

        // The newest end time comes first.
        sessions = sessions.OrderByDescending(session => session.EndedAt).ToList();

        // The trimmed query is used for text matching; a null or blank query matches every row.
        var normalized = query?.Trim();
        // Rows collects matching session and manual receivables before the final sort.
        var rows = new List<ReceivableView>();

        // Each candidate session is checked in turn.
        foreach (var session in sessions)
        {
            // With a customer id given, other customers' sessions are skipped before their view is
            // built.
            if (customerId.HasValue && session.CustomerId != customerId)
                continue;

            // A view is built for each remaining session, one awaited call at a time.
            var row = await ReceivableViewAsync(session, ct);
            // Sessions with nothing left to collect are left out.
            if (row.RemainingAmount <= 0)
                continue;

            // A blank query keeps every row. Otherwise the customer or table name must contain it,
            // compared case-insensitively in the current culture.
            if (string.IsNullOrWhiteSpace(normalized) ||
                row.CustomerName.Contains(normalized, StringComparison.CurrentCultureIgnoreCase) ||
                row.TableName.Contains(normalized, StringComparison.CurrentCultureIgnoreCase))
                rows.Add(row);
        }

        // Manual receivables get the customer filter inside that call and are matched on customer
        // name or note, not table name.
        var manualRows = await ManualReceivableViewsAsync(customerId, ct);
        // Each manual receivable is checked in turn.
        foreach (var row in manualRows)
        {
            // Manual receivables with nothing left are skipped, the same as session ones.
            if (row.RemainingAmount <= 0)
                continue;
            // A null note is treated as empty so it never matches a non-blank query.
            if (string.IsNullOrWhiteSpace(normalized) ||
                row.CustomerName.Contains(normalized, StringComparison.CurrentCultureIgnoreCase) ||
                (row.Note ?? string.Empty).Contains(normalized, StringComparison.CurrentCultureIgnoreCase))
                rows.Add(row);
        }

        // The result list is filled from the sorted rows below.
        var result = new List<ReceivableView>();
        // Session and manual rows are sorted together, newest ClosedAt first.
        result.AddRange(rows.OrderByDescending(row => row.ClosedAt));
        // The merged and sorted rows are returned.
        return result;
    }


    /// <summary>
    /// Same search; both filters default to none.
    /// </summary>
    public Task<IReadOnlyList<ReceivableView>> ListReceivablesAsync(string? q = null, long? customerId = null, CancellationToken ct = default) =>
        SearchReceivablesAsync(q, customerId, ct);

    /// <summary>
    /// Hands the search to GetOpenReceivableCustomersAsync, which groups it by customer.
    /// </summary>
    public Task<IReadOnlyList<ReceivableCustomerView>> ListReceivablesByCustomerAsync(string? q, bool includeSettled, CancellationToken ct) =>
        GetOpenReceivableCustomersAsync(q, includeSettled, ct);

    /// <summary>
    /// Gets the customer's tally, adding an empty one the first time a customer appears.
    /// </summary>
    private static CustomerDebtTally GetTally(Dictionary<long, CustomerDebtTally> tallies, long customerId)
    {
        // The empty tally is stored before it is returned, so later calls update the same object.
        if (!tallies.TryGetValue(customerId, out var tally))
            tallies[customerId] = tally = new CustomerDebtTally();
        // Returns the tally already in the dictionary or the one just added.
        return tally;
    }

    /// <summary>Collects part or all of a closed session's unpaid remainder.</summary>
    public async Task<ReceivableView> CollectReceivableAsync(long sessionId, decimal amount, string method, string? note,
        string? idempotencyKey, CancellationToken ct)
    {
        // A non-blank idempotency key is required. It is trimmed before being stored or matched.
        var key = string.IsNullOrWhiteSpace(idempotencyKey)
            ? throw new InvalidOperationException("Tahsilat işlem anahtarı gerekli.") : idempotencyKey.Trim();
        // RequireAsync supplies the closed session being collected from.
        var s = await RequireAsync(sessionId, ct);
        // Only a closed session bound to a customer can have its receivable collected.
        if (s.Status != SessionState.Closed || s.CustomerId is null)
            throw new InvalidOperationException("Yalnız müşteriye bağlı kapanmış hesabın borcu tahsil edilebilir.");
        // A payment with this key means the request was already applied, so the current view is
        // returned without a new payment. This check runs before method and amount validation.
        if (await db.Payments.AnyAsync(p => p.IdempotencyKey == key, ct))
            return await ReceivableViewAsync(s, ct);
        // Method is trimmed and lower-cased, so " Cash " is accepted as cash.
        var normalizedMethod = method?.Trim().ToLowerInvariant();
        // Only cash, card or balance is accepted.
        if (normalizedMethod is not ("cash" or "card" or "balance"))
            throw new InvalidOperationException("Ödeme yöntemi nakit, kart veya bakiye olmalı.");
        // 10.005 rounds to 10.01, and 0.004 rounds to 0.00.
        amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        // The minimum is checked after rounding, so 0.004 is refused.
        if (amount < 0.01m)
            throw new InvalidOperationException("Tutar en az ₺0,01 olmalı.");
        // The view before payment gives the remaining amount and the names used in the log.
        var before = await ReceivableViewAsync(s, ct);
        // A payment above the remaining amount is refused. For example, 80 against 75 left is
        // refused.
        if (amount > before.RemainingAmount)
            throw new InvalidOperationException($"Tahsilat kalan ₺{before.RemainingAmount:N2} tutarını aşamaz.");
        // The payment is recorded as a partial payment tied to the session and its customer, and
        // it keeps the key for later replays.
        var payment = new LocalPayment
        {
            SessionId = s.Id, CustomerId = s.CustomerId, Amount = amount, Method = normalizedMethod, Type = "partial",
            Note = string.IsNullOrWhiteSpace(note) ? "Alacak tahsilatı" : note.Trim(), TakenAt = _clock.GetUtcNow(),
            IdempotencyKey = key,
        };
        // The new payment is added to the context, to be written in the save below.
        db.Payments.Add(payment);
        // The session's paid amount is raised and rounded, which lowers the next receivable view's
        // remainder.
        s.PaidAmount = Math.Round(s.PaidAmount + amount, 2, MidpointRounding.AwayFromZero);
        // The payment is queued for sync as a partial payment of this session.
        OutboxWriter.EnqueueSessionPayment(db, payment, s.LocalUuid, "partial", actor);
        // PaymentRouter settles the payment by method for this customer and session.
        await PaymentRouter.SettleAsync(db, payment, normalizedMethod, s.CustomerId, s.Id, null, ct, actor);
        // The log entry names the customer and table and records the amount collected.
        await LogAsync("receivable.collected", $"{before.CustomerName} — Masa {before.TableName} hesabından (#{s.Id}) ₺{amount:N2} tahsil edildi",
            ct, amount, null, s.CustomerId, "customer");
        // The payment, paid amount, outbox entry and log entry are saved in one call.
        await db.SaveChangesAsync(ct);
        // The returned view is rebuilt after saving, so it shows the lower remainder.
        return await ReceivableViewAsync(s, ct);
    }
}
