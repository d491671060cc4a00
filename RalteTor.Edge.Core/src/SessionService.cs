/*
 * Opens table sessions and switches their tariff, and holds the approval gates used when a session
 * is reversed, closed for free or closed after a long open. OpenAsync works in two phases. Under a
 * lease from the swap gate it checks availability, resolves the tariff, stores a pricing snapshot
 * and saves the session. After releasing the lease it seats any matching reservation, records a
 * prepaid advance, writes logs and runs console automation. ChangeTariffAsync either reprices the
 * whole stay from arrival, or closes the running period and opens a new one on the target tariff.
 * All steps share the one EdgeDbContext and read the time from the injected clock.
 */
using RalteTor.Edge.Agent.Protocol;
using RalteTor.Edge.Core.Consoles;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace RalteTor.Edge.Core;

/// <summary>
/// Table-session lifecycle: opening, tariff changes and the shared approval gates.
/// </summary>
public sealed partial class SessionService(
    EdgeDbContext db,
    OverrideService ov,
    CouponService coupons,
    LoyaltyService loyalty,
    PromotionService promotions,
    ActivityLogService? activity = null,
    TimeProvider? clock = null,
    ReportOptions? reportOptions = null,
    ConsoleAutomationHook? consoleAutomation = null,
    SessionSwapGate? swapGate = null,
    StationContext? actor = null,
    VisitDiscountService? visitDiscounts = null,
    CustomerCampaignService? campaigns = null,
    ILogger<SessionService>? logger = null)
{
    /// <summary>
    /// Every "now" in this class comes from this provider, so an injected TimeProvider controls all
    /// timing; without one it falls back to the system clock.
    /// </summary>
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    /// <summary>
    /// Without an injected gate, every instance shares SessionSwapGate.Shared, so opens made
    /// through different service instances are serialized by the same gate.
    /// </summary>
    private readonly SessionSwapGate swapGate = swapGate ?? SessionSwapGate.Shared;

    /// <summary>
    /// Used by FindSeatableReservationAsync: a booking at 19:00 can be seated from 18:30.
    /// </summary>
    private const int EarlyArrivalGraceMinutes = 30;
    private const string ReopenLinkPrefix = "reopen:";
    private const string AllocationKeySeparator = "#";
    private const int DefaultStartToleranceMinutes = 30;

    /// <summary>
    /// With no report options the cut-over hour is 0, that is midnight.
    /// </summary>
    private int CutoverHour => reportOptions?.DayCutoverHour ?? 0;
    /// <summary>The tenant wall clock the cut-over is measured on: the configured zone, else <c>TimeZoneInfo.Local</c>.</summary>
    private TimeZoneInfo Zone => reportOptions?.Zone ?? TimeZoneInfo.Local;

    /// <summary>The tenant's own wall time for a UTC instant.</summary>
    private DateTime Tenant(DateTimeOffset moment) => TimeZoneInfo.ConvertTime(moment, Zone).DateTime;

    /// <summary>
    /// A PIN is optional. When one is given it must verify, even if the role already permits, or
    /// the call throws. The PIN counts only if it can elevate the named permission. Authority is
    /// "permission" whenever the role permits, even if a valid PIN was also sent. Example: role
    /// false and a PIN with that elevation gives "password". Role false and no PIN throws
    /// deniedMessage.
    /// </summary>
    private async Task<(OverrideResult? Auth, bool ViaPin, string Authority)> AuthorizeReversalAsync(
        bool rolePermit, string? managerPin, string permission, string deniedMessage, CancellationToken ct)
    {
        OverrideResult? auth = null;
        if (!string.IsNullOrEmpty(managerPin))
        {
            auth = await ov.VerifyAsync(managerPin, ct, true);
            if (!auth.Ok) throw new InvalidOperationException("Yönetici onayı geçersiz.");
            // Self-approval is stripped only when the role does not already permit, because then
            // the PIN is the sole authority.
            auth = ov.WithoutSelfApproval(auth, !rolePermit);
        }
        var viaPin = auth is { Ok: true } && auth.CanElevate(permission);
        if (!rolePermit && !viaPin) throw new InvalidOperationException(deniedMessage);
        return (auth, viaPin, rolePermit ? "permission" : "password");
    }

    // The shared role-or-PIN gate for a free close.
    private async Task<(OverrideResult? Auth, string Authority)> AuthorizeFreeCloseAsync(
        bool rolePermit, string? freeManagerPin, CancellationToken ct)
    {
        OverrideResult? auth = null;
        // Unlike the reversal gate, a whitespace-only PIN counts as absent here, because the check
        // is IsNullOrWhiteSpace rather than IsNullOrEmpty.
        if (!string.IsNullOrWhiteSpace(freeManagerPin))
        {
            auth = await ov.VerifyAsync(freeManagerPin, ct, true);
            if (!auth.Ok) throw new InvalidOperationException("Yönetici onayı geçersiz.");
            auth = ov.WithoutSelfApproval(auth, !rolePermit);
        }
        var viaPin = auth is { Ok: true } && auth.CanElevate("session.free");
        if (rolePermit) return (auth, "permission");
        if (viaPin) return (auth, "password");
        // The denial message depends on whether a PIN was supplied. With no PIN the caller is
        // asked for one. A verified PIN without session.free elevation gets the second message.
        throw new InvalidOperationException(auth == null
            ? "Ücretsiz kapatma yetkiniz yok — yönetici PIN'i ile onaylatın."
            : "Ücretsiz kapatma için yönetici (admin) veya ikram yetkili bir PIN gerekli.");
    }

    /// <summary>
    /// Returns null when the approval policy waives the action. Otherwise, without a PIN, it throws
    /// a LongOpenSessionException carrying the amounts the client needs for the challenge. With a
    /// PIN it returns the verified override.
    /// </summary>
    private async Task<OverrideResult?> RequireLongOpenApprovalAsync(LocalSession s, DateTimeOffset now, string? managerPin, bool actorHoldsPermission, CancellationToken ct)
    {
        var waived = await ApprovalPolicyStore.WaivesAsync(db, ApprovalAction.LongOpenClose, actorHoldsPermission, managerPin, ct);
        if (waived) return null;

        if (string.IsNullOrWhiteSpace(managerPin))
        {
            // Signal, never a money write: the endpoint turns this into a PIN challenge and the client re-sends with the manager PIN.
            var timeAmount = await ComputeAmountAsync(s, now, ct);
            // Only open orders are summed. Gross is time + open orders + transferred amount,
            // rounded to 2 decimals away from zero; for example 100.00 + 20.125 + 0 gives 120.13.
            var openOrderTotals = await db.Orders.Where(o => o.SessionId == s.Id && o.Status == "open").Select(o => o.Total).ToListAsync(ct);
            var openOrdersTotal = openOrderTotals.Sum();
            var gross = Math.Round(timeAmount + openOrdersTotal + s.TransferredAmount, 2, MidpointRounding.AwayFromZero);
            // Missing row => null, and the client keeps its own fallback.
            var closingTable = await db.Tables.FindAsync(new object[] { s.TableId }, ct);
            throw new LongOpenSessionException(s.Id, s.TableId, closingTable?.Name, SessionMath.CalendarElapsed(s, now), gross);
        }
        var auth = await ov.VerifyAsync(managerPin, ct, true);
        if (!auth.Ok) throw new InvalidOperationException("Yönetici onayı geçersiz.");
        // Here self-approval is rejected outright whatever the caller's role, unlike the two gates
        // above, which relax it when the role permits.
        ov.RejectSelfApproval(auth);
        // Either discount rights or session.free elevation is enough.
        if (!auth.CanDiscount && !auth.CanElevate("session.free"))
            throw new InvalidOperationException("Uzun açık hesap işlemi için yönetici (admin/iskonto) PIN'i gerekli.");
        return auth;
    }

    /// <summary>
    /// Finds the shift of the first sale cash movement, by lowest Id, whose note matches "payment "
    /// plus one of this session's payment UUIDs. A session with no payments returns null without
    /// querying cash movements.
    /// </summary>
    private async Task<long?> OriginShiftIdAsync(long sessionId, CancellationToken ct)
    {
        var paymentNotes = await db.Payments.Where(p => p.SessionId == sessionId).Select(p => "payment " + p.LocalUuid).ToListAsync(ct);
        if (paymentNotes.Count == 0) return null;
        return await db.CashMovements.Where(m => m.Type == "sale" && m.Note != null && paymentNotes.Contains(m.Note)).OrderBy(m => m.Id).Select(m => m.ShiftId).FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// When no activity service is injected, logging becomes an already completed task and writes
    /// nothing.
    /// </summary>
    private Task LogAsync(string action, string description, CancellationToken ct, decimal? amount = null, string? via = null, long? entityId = null, string entityType = "session") =>
        activity?.LogAsync(action, description, amount, via, entityType, entityId, ct) ?? Task.CompletedTask;

    // A system action is logged under a system StationContext, never the injected request scope.
    private Task LogSystemAsync(string action, string description, CancellationToken ct, long? entityId = null)
    {
        // A fresh StationContext set to the system identity, plus a new ActivityLogService over
        // the same db, attributes the entry to the system rather than to the request's actor.
        var system = new StationContext();
        system.AdoptSystem();
        return new ActivityLogService(db, system).LogAsync(action, description, null, null, "session", entityId, ct);
    }

    // The operator log names the table that changed state.
    private async Task<string> TableLabelAsync(long tableId, CancellationToken ct)
    {
        var t = await db.Tables.FindAsync(new object[] { tableId }, ct);
        // A missing table row falls back to its id, for example "#42".
        return t?.Name ?? $"#{tableId}";
    }

    // Seat on a reservation: a booking seats from its start minus the early-arrival grace until its end. Earliest ReservedAt wins when several apply.
    private async Task<LocalReservation?> FindSeatableReservationAsync(long tableId, DateTimeOffset now, CancellationToken ct)
    {
        // Booked and confirmed rows for the table are loaded first; the time window is then
        // applied in memory. With ReservedAt 19:00 and 90 minutes, the window runs from 18:30 to
        // 20:30, both ends inclusive.
        var candidates = await db.Reservations.Where(r => r.TableId == tableId && (r.Status == "booked" || r.Status == "confirmed")).ToListAsync(ct);
        return candidates
            .Where(r => now >= r.ReservedAt.AddMinutes(-EarlyArrivalGraceMinutes) && now <= r.ReservedAt.AddMinutes(r.DurationMinutes))
            .OrderBy(r => r.ReservedAt).FirstOrDefault();
    }

    private Task<bool> HasOpenSessionOnTableAsync(long tableId, CancellationToken ct) =>
        db.Sessions.AnyAsync(x => x.TableId == tableId && (x.Status == SessionState.Open || x.Status == SessionState.Paused), ct);

    private async Task<(TableAvailabilityBlock Block, LocalReservation? Reservation)> EvaluateOpenAvailabilityAsync(
        long tableId, DateTimeOffset now, bool force, long? reservationId, bool seatReservation, CancellationToken ct)
    {
        var hasOpenSession = await HasOpenSessionOnTableAsync(tableId, ct);
        // A negative table id skips the table lookup, so the gate receives a null row.
        var tableRow = tableId < 0 ? null : await db.Tables.FindAsync(new object[] { tableId }, ct);
        LocalReservation? reservation = null;
        // A reservation is searched for only when seating is requested, the table has no open or
        // paused session, the id is non-negative, and the table row is missing or active.
        if (seatReservation && !hasOpenSession && tableId >= 0 && (tableRow == null || tableRow.IsActive))
        {
            // An explicit reservationId is loaded directly, without the time window or status
            // filter that the automatic search applies.
            reservation = reservationId is long requestedId
                ? await db.Reservations.FindAsync(new object[] { requestedId }, ct)
                : await FindSeatableReservationAsync(tableId, now, ct);
        }
        var block = TableAvailabilityGate.Evaluate(tableId, tableRow, hasOpenSession, force, reservation != null);
        return (block, reservation);
    }

    /// <summary>
    /// A read-only preview: force is off, no explicit reservation is passed and nothing is saved.
    /// </summary>
    public async Task<TableAvailabilityBlock> EvaluateOpenAsync(long tableId, bool seatReservation, CancellationToken ct)
    {
        var evaluation = await EvaluateOpenAvailabilityAsync(tableId, _clock.GetUtcNow(), false, null, seatReservation, ct);
        return evaluation.Block;
    }

    public async Task<SessionView> OpenAsync(long tableId, long tariffId, long? customerId, int? plannedMinutes, CancellationToken ct,
        decimal prepaidAmount = 0m, string prepaidMethod = "cash", int playerCount = 1, bool force = false, long? reservationId = null,
        decimal? timeBudgetAmount = null, bool seatReservation = true)
    {
        // Player count is clamped to 1..8, so 0 becomes 1 and 12 becomes 8.
        playerCount = Math.Clamp(playerCount, 1, 8);
        // The lease covers the availability check through the first save, so two concurrent opens
        // cannot both see the table as free.
        using var openLease = await swapGate.EnterAsync(ct);
        var now = _clock.GetUtcNow();
        var (block, seatableReservation) = await EvaluateOpenAvailabilityAsync(tableId, now, force, reservationId, seatReservation, ct);
        var blockMessage = TableAvailabilityGate.OpenBlockMessage(block);
        if (blockMessage != null) throw new InvalidOperationException(blockMessage);

        // A tariff id of 0 means "use the table's default"; a missing table or a missing default
        // throws.
        if (tariffId == 0)
        {
            var table = await db.Tables.FindAsync(new object[] { tableId }, ct)
                ?? throw new InvalidOperationException($"Masa {tableId} bulunamadı.");
            tariffId = table.DefaultTariffId
                ?? throw new InvalidOperationException("Tarife seçilmedi ve masanın varsayılan tarifesi yok.");
        }
        var tariffRow = await db.Tariffs.FindAsync(new object[] { tariffId }, ct)
            ?? throw new InvalidOperationException("Tarife bulunamadı — config senkronunu kontrol edin.");
        if (!tariffRow.IsActive)
            throw new InvalidOperationException("'" + tariffRow.Name + "' tarifesi pasif — yeni oturum için seçilemez.");

        // A money budget overrides any plannedMinutes passed in, converting the amount to minutes
        // on the tariff's opening curve.
        if (timeBudgetAmount is decimal budget)
        {
            var curve = await OpeningCurveAsync(tariffId, now, ct);
            plannedMinutes = MinutesForBudget(curve, budget, true);
        }

        // A negative prepaid amount becomes 0, and the rest is rounded to 2 decimals, so 10.005
        // becomes 10.01.
        var prepaid = Math.Round(Math.Max(0m, prepaidAmount), 2, MidpointRounding.AwayFromZero);
        var session = new LocalSession
        {
            TableId = tableId,
            TariffId = tariffId,
            CustomerId = customerId,
            PlannedMinutes = plannedMinutes,
            PlayerCount = playerCount,
            PrepaidAmount = prepaid,
            StartedAt = now,
            ArrivedAt = now,
            Status = SessionState.Open,
        };
        // This check throws before the session is added to the context, so nothing is persisted.
        if (prepaid > 0m && prepaidMethod == "balance" && customerId == null)
            throw new InvalidOperationException("Bakiye ile peşin ödeme için müşteri gerekli.");

        // Schedules are ordered by Id and combined with the tariff row and the minimum-charge
        // settings into a snapshot as of now, stored on the session as JSON.
        var frozenSchedules = await db.TariffSchedules.Where(x => x.TariffId == tariffId).OrderBy(x => x.Id).ToListAsync(ct);
        var highestMinCharge = await SettingsService.HighestMinChargeAsync(db, ct);
        var minChargePerPeriod = await SettingsService.MinChargePerTariffPeriodAsync(db, ct);
        var frozenContract = SessionPricingContract.FromRows(tariffRow, frozenSchedules, now, highestMinCharge, minChargePerPeriod);
        session.PricingSnapshotJson = frozenContract.ToJson();
        // A customer supplied at open is bound with manual proof at bind version 1.
        if (session.CustomerId != null)
        {
            session.CustomerProof = "manual";
            session.CustomerBindVersion = 1;
        }
        db.Sessions.Add(session);
        await SetTableStatusAsync(tableId, "occupied", ct);
        // The unlock duration is plannedMinutes × 60 seconds; with no planned minutes it sends 0.
        await AgentService.EnqueueForStationAsync(db, tableId, "unlock", new { seconds = plannedMinutes.GetValueOrDefault() * 60 }, ct);
        Enqueue(session.LocalUuid, "session.started", new
        {
            tableId = session.TableId,
            tariffId = session.TariffId,
            customerId = session.CustomerId,
            plannedMinutes = session.PlannedMinutes,
            playerCount = session.PlayerCount,
            startedAt = now,
            openingFee = TariffPricing.EffectiveOpeningFee(tariffRow, frozenSchedules, Tenant(now)),
            tariffRevision = frozenContract.TariffRevision,
        });
        // session.Id is read only after this save, by the reservation link, the payment, the logs
        // and the automation hook.
        await db.SaveChangesAsync(ct);
        // The lease is released here, so the remaining steps run outside the gate.
        openLease.Dispose();

        // A reservation that has meanwhile reached a terminal status is left untouched.
        if (seatableReservation != null && !ReservationStatus.IsTerminal(seatableReservation.Status))
        {
            seatableReservation.Status = "seated";
            seatableReservation.SessionId = session.Id;
            // The reservation's customer fills the session only when no customer was given at
            // open.
            if (session.CustomerId == null && seatableReservation.CustomerId is long reservationCustomerId)
            {
                session.CustomerId = reservationCustomerId;
                session.CustomerProof = "manual";
                session.CustomerBindVersion = 1;
            }
            Enqueue(seatableReservation.LocalUuid, "reservation.seated", new { tableId, tariffId, sessionId = session.Id, status = "seated" });
            await db.SaveChangesAsync(ct);
        }

        // The advance is recorded as a payment and as the session's PaidAmount, then settled by
        // method; it is persisted by the save that follows the log.
        if (prepaid > 0m)
        {
            var payment = new LocalPayment
            {
                SessionId = session.Id,
                CustomerId = customerId,
                Amount = prepaid,
                Method = prepaidMethod,
                Type = "advance",
                TakenAt = now,
            };
            db.Payments.Add(payment);
            session.PaidAmount = prepaid;
            OutboxWriter.EnqueueSessionPayment(db, payment, session.LocalUuid, "advance", actor);
            await PaymentRouter.SettleAsync(db, payment, prepaidMethod, customerId, session.Id, null, ct, actor);
        }

        var openedLabel = await TableLabelAsync(tableId, ct);
        await LogAsync("session.started", $"Masa {openedLabel} oturumu açıldı (#{session.Id})", ct, prepaid > 0m ? prepaid : null, entityId: session.Id);
        await db.SaveChangesAsync(ct);
        await LogPricingDiagnosticAsync(session);

        // Automation runs after everything is saved. A non-null note is logged and returned in the
        // view's ConsoleNote.
        string? consoleNote = null;
        if (consoleAutomation != null)
        {
            var outcome = await consoleAutomation.OnSessionStartedAsync(session.Id, tableId, ct);
            consoleNote = ConsoleAutomationMessage(outcome?.Code);
            if (consoleNote != null)
            {
                var consoleLabel = await TableLabelAsync(tableId, ct);
                await LogAsync("console.automation_skipped", $"Masa {consoleLabel} (#{session.Id}) konsol otomasyonu çalışmadı: {consoleNote}", ct, entityId: session.Id);
                await db.SaveChangesAsync(ct);
            }
        }

        var view = await ViewAsync(session, ct);
        return view with { ConsoleNote = consoleNote };
    }

    /// <summary>
    /// Only an Open session can change tariff; a Paused one must be resumed first. The target
    /// tariff must exist and be active.
    /// </summary>
    public async Task<SessionView> ChangeTariffAsync(long id, long tariffId, CancellationToken ct, bool applyFromArrival = false)
    {
        var s = await RequireAsync(id, ct);
        if (s.Status != SessionState.Open)
            throw new InvalidOperationException("Tarife değiştirmek için oturum aktif olmalı (önce devam ettirin).");
        var target = await db.Tariffs.FindAsync(new object[] { tariffId }, ct)
            ?? throw new InvalidOperationException("Tarife bulunamadı.");
        if (!target.IsActive)
            throw new InvalidOperationException("'" + target.Name + "' tarifesi pasif — geçiş için seçilemez.");

        var fromTariffId = s.TariffId;
        // Repricing from arrival runs even when the target equals the current tariff, and skips
        // the period bookkeeping below.
        if (applyFromArrival)
        {
            await FreezePricingAsync(s, tariffId, _clock.GetUtcNow(), ct);
            s.TariffId = tariffId;
            return await RepriceFromArrivalAsync(s, target.Name, fromTariffId, ct);
        }
        // On the period path, choosing the same tariff changes nothing and just returns the
        // current view.
        if (fromTariffId == tariffId) return await ViewAsync(s, ct);

        var now = _clock.GetUtcNow();
        // The running period is closed while TariffId still holds the old tariff, so its amount
        // and name reflect the tariff being left.
        var closedPeriod = await CloseRunningPeriodAsync(s, now, ct);
        s.TariffId = tariffId;
        // The clock restarts at now and carries the minutes already billed in the closed period.
        RestartClock(s, now, closedPeriod.BilledMinutes);
        await FreezePricingAsync(s, tariffId, now, ct);
        OpenPeriod(s, target.Name, now);
        // The segment fields repeat the closed period's minutes and amount under a second pair of
        // names.
        Enqueue(s.LocalUuid, "session.tariff_changed", new
        {
            fromTariffId,
            toTariffId = tariffId,
            closedAmount = closedPeriod.VariableAmount,
            closedMinutes = closedPeriod.BilledMinutes,
            changedAt = now,
            fromTariffName = closedPeriod.TariffName,
            toTariffName = target.Name,
            segmentMinutes = closedPeriod.BilledMinutes,
            segmentAmount = closedPeriod.VariableAmount,
            playerCount = s.PlayerCount,
        });
        var label = await TableLabelAsync(s.TableId, ct);
        await LogAsync("session.tariff_changed", $"Masa {label} (#{s.Id}) tarifesi \"{closedPeriod.TariffName}\" → \"{target.Name}\" değiştirildi", ct, closedPeriod.VariableAmount, entityId: s.Id);
        await db.SaveChangesAsync(ct);
        return await ViewAsync(s, ct);
    }
}
