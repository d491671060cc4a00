/*
 * Keeps tournaments, their participants and elimination brackets in the local EF Core database,
 * and queues a full snapshot of each tournament to the cloud outbox as it changes. Registration
 * assigns seeds and records entry cash, either against the open shift or as a shiftless cash
 * movement. GenerateBracketAsync builds every round up front, links each match to the one its
 * winner feeds, seats seeds and moves byes forward. RecordScoreAsync then completes matches,
 * eliminates losers and fills later slots, and the final sets prize amounts that PayPrizeAsync
 * pays out. Most mutating methods call EnqueueTournamentSnapshotAsync just before their last
 * SaveChangesAsync, so the snapshot is saved with the change.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Yerel turnuva ve eleme braketi yönetim servisi.
/// </summary>
public sealed class TournamentService
{
    /// <summary>
    /// Every query and change goes through this one context, so an entity loaded with FindAsync in
    /// one step is the same tracked instance that later steps change and save.
    /// </summary>
    private readonly EdgeDbContext _db;
    /// <summary>
    /// May be null; it is handed to the outbox writer and becomes the CredentialId of shiftless
    /// cash movements, which is then null as well.
    /// </summary>
    private readonly StationContext? _actor;

    /// <summary>
    /// Once a Meta row with this key exists, BackfillCloudSnapshotsOnceAsync returns 0 without
    /// doing anything.
    /// </summary>
    public const string CloudBackfillMetaKey = "tournaments.cloudBackfillV1";

    /// <summary>
    /// Used to record cash movements against an open shift; when none is injected, the constructor
    /// builds one over the same context and actor.
    /// </summary>
    private readonly ShiftService _shiftService;
    /// <summary>
    /// Optional; only AssignTableAsync uses it, and when it is null the request's AutoStartSession
    /// flag has no effect.
    /// </summary>
    private readonly SessionService? _sessions;

    public TournamentService(EdgeDbContext db, ShiftService? shiftService = null, StationContext? actor = null, SessionService? sessions = null)
    {
        _db = db;
        _actor = actor;
        _shiftService = shiftService ?? new ShiftService(_db, _actor);
        _sessions = sessions;
    }

    /// <summary>Tüm turnuvaları listeler.</summary>
    public async Task<IReadOnlyList<TournamentSummaryDto>> ListTournamentsAsync(CancellationToken ct = default)
    {
        // Newest first by Id; each tournament then costs three count queries, so N tournaments
        // take 1 + 3N round trips.
        var tournaments = await _db.Tournaments.OrderByDescending(t => t.Id).ToListAsync(ct);
        var result = new List<TournamentSummaryDto>();

        foreach (var t in tournaments)
        {
            var pCount = await _db.TournamentParticipants.CountAsync(p => p.TournamentId == t.Id, ct);
            var mTotal = await _db.TournamentMatches.CountAsync(m => m.TournamentId == t.Id, ct);
            // Only the status "completed" counts here; first-round byes carry the status "bye" and
            // are left out.
            var mCompleted = await _db.TournamentMatches.CountAsync(m => m.TournamentId == t.Id && m.Status == "completed", ct);

            result.Add(new TournamentSummaryDto(
                Id: t.Id,
                LocalUuid: t.LocalUuid,
                Name: t.Name,
                Game: t.Game,
                Format: t.Format,
                EntryFee: t.EntryFee,
                PrizePool: t.PrizePool,
                HouseCutPercent: t.HouseCutPercent,
                Status: t.Status,
                ParticipantCount: pCount,
                TotalMatches: mTotal,
                CompletedMatches: mCompleted,
                WinnerName: t.WinnerName,
                CreatedAt: t.CreatedAt,
                StartedAt: t.StartedAt,
                CompletedAt: t.CompletedAt
            ));
        }

        return result;
    }

    /// <summary>Turnuva detayları ve braket.</summary>
    public async Task<TournamentDetailDto?> GetTournamentDetailAsync(long id, CancellationToken ct = default)
    {
        // An unknown id gives null rather than an exception, which callers such as
        // GenerateBracketAsync rely on after they have loaded the tournament themselves.
        var t = await _db.Tournaments.FindAsync(new object[] { id }, ct);
        if (t == null) return null;

        // Participants with a Seed of zero or less sort after all seeded ones by using 999 as
        // their key, and Id breaks ties; the snapshot uses the same order.
        var participants = await _db.TournamentParticipants
            .Where(p => p.TournamentId == id)
            .OrderBy(p => p.Seed > 0 ? p.Seed : 999)
            .ThenBy(p => p.Id)
            .ToListAsync(ct);

        var matches = await _db.TournamentMatches
            .Where(m => m.TournamentId == id)
            .OrderBy(m => m.Round)
            .ThenBy(m => m.MatchIndex)
            .ToListAsync(ct);

        // The fees are summed from current participants rather than read from PrizePool; for
        // example, fees of 400 with a 10% cut give HouseEarnings 40, while the stored PrizePool
        // would be 360.
        var totalPrizePool = participants.Sum(p => p.PaidFee);
        var houseProfit = totalPrizePool * (t.HouseCutPercent / 100m);

        // PrizePaid is worked out from the "prize_paid" marker that PayPrizeAsync appends to
        // PaymentMethod.
        return new TournamentDetailDto(
            Id: t.Id,
            LocalUuid: t.LocalUuid,
            Name: t.Name,
            Game: t.Game,
            Format: t.Format,
            EntryFee: t.EntryFee,
            PrizePool: t.PrizePool,
            HouseCutPercent: t.HouseCutPercent,
            TotalFeesCollected: totalPrizePool,
            HouseEarnings: houseProfit,
            Status: t.Status,
            WinnerName: t.WinnerName,
            RunnerUpName: t.RunnerUpName,
            ThirdName: t.ThirdName,
            Notes: t.Notes,
            CreatedAt: t.CreatedAt,
            StartedAt: t.StartedAt,
            CompletedAt: t.CompletedAt,
            Participants: participants.Select(p => new TournamentParticipantDto(
                Id: p.Id,
                LocalUuid: p.LocalUuid,
                TournamentId: p.TournamentId,
                CustomerId: p.CustomerId,
                Name: p.Name,
                Phone: p.Phone,
                Seed: p.Seed,
                PaidFee: p.PaidFee,
                PaymentMethod: p.PaymentMethod,
                Eliminated: p.Eliminated,
                FinalRank: p.FinalRank,
                PrizeAmount: p.PrizeAmount,
                RegisteredAt: p.RegisteredAt,
                PrizePaid: p.PaymentMethod?.Contains("prize_paid") == true
            )).ToList(),
            Matches: matches.Select(m => new TournamentMatchDto(
                Id: m.Id,
                LocalUuid: m.LocalUuid,
                TournamentId: m.TournamentId,
                Round: m.Round,
                RoundName: m.RoundName,
                MatchIndex: m.MatchIndex,
                Participant1Id: m.Participant1Id,
                Participant1Name: m.Participant1Name,
                Participant2Id: m.Participant2Id,
                Participant2Name: m.Participant2Name,
                Score1: m.Score1,
                Score2: m.Score2,
                WinnerParticipantId: m.WinnerParticipantId,
                WinnerName: m.WinnerName,
                TableId: m.TableId,
                TableName: m.TableName,
                SessionId: m.SessionId,
                Status: m.Status,
                NextMatchId: m.NextMatchId,
                NextMatchSlot: m.NextMatchSlot,
                StartedAt: m.StartedAt,
                CompletedAt: m.CompletedAt
            )).ToList()
        );
    }

    /// <summary>Turnuva oluşturur veya kaydeder (kayıt açık hale getirir).</summary>
    public async Task<TournamentSummaryDto> CreateTournamentAsync(CreateTournamentRequest req, CancellationToken ct = default)
    {
        // Only the name is required, and a whitespace-only name is rejected before anything is
        // tracked.
        if (string.IsNullOrWhiteSpace(req.Name))
            throw new ArgumentException("Turnuva adı boş olamaz.");

        // Blank Game and Format get defaults, a negative fee becomes 0 and the house cut is
        // clamped to 0–100; Format is stored and normalised for the cloud, but bracket generation
        // does not read it.
        var t = new LocalTournament
        {
            Name = req.Name.Trim(),
            Game = string.IsNullOrWhiteSpace(req.Game) ? "EA FC 25" : req.Game.Trim(),
            Format = string.IsNullOrWhiteSpace(req.Format) ? "SingleElimination" : req.Format.Trim(),
            EntryFee = Math.Max(0, req.EntryFee),
            HouseCutPercent = Math.Clamp(req.HouseCutPercent, 0, 100),
            Status = "registration",
            Notes = req.Notes,
            CreatedAt = DateTimeOffset.UtcNow
        };

        // The new tournament has no database Id yet, so the snapshot queued next skips its
        // participant and match queries and carries empty lists.
        _db.Tournaments.Add(t);
        await EnqueueTournamentSnapshotAsync(t, ct);
        // The save assigns Id, which the returned summary then reads.
        await _db.SaveChangesAsync(ct);

        return new TournamentSummaryDto(
            Id: t.Id,
            LocalUuid: t.LocalUuid,
            Name: t.Name,
            Game: t.Game,
            Format: t.Format,
            EntryFee: t.EntryFee,
            PrizePool: 0,
            HouseCutPercent: t.HouseCutPercent,
            Status: t.Status,
            ParticipantCount: 0,
            TotalMatches: 0,
            CompletedMatches: 0,
            WinnerName: null,
            CreatedAt: t.CreatedAt,
            StartedAt: null,
            CompletedAt: null
        );
    }

    /// <summary>Katılımcı ekler.</summary>
    public async Task<TournamentParticipantDto> RegisterParticipantAsync(long tournamentId, RegisterParticipantRequest req, CancellationToken ct = default)
    {
        // Throws rather than returning null, unlike GetTournamentDetailAsync.
        var t = await _db.Tournaments.FindAsync(new object[] { tournamentId }, ct)
            ?? throw new InvalidOperationException("Turnuva bulunamadı.");

        // Once a bracket is generated or the tournament is cancelled, no one can join.
        if (t.Status != "registration")
            throw new InvalidOperationException("Turnuva kayıt aşamasında değil.");

        if (string.IsNullOrWhiteSpace(req.Name))
            throw new ArgumentException("Katılımcı adı boş olamaz.");

        // Bakiye ile ödeme desteklenmez; yalnızca nakit veya ücretsiz kayıt kabul edilir.
        if (req.PaymentMethod is "wallet" or "balance")
            throw new InvalidOperationException("Turnuvada bakiye ile ödeme bu sürümde desteklenmiyor.");
        // The comparison is exact and case-sensitive, and a null method also fails here.
        if (req.PaymentMethod is not ("cash" or "free"))
            throw new InvalidOperationException("Geçersiz ödeme yöntemi (nakit veya ücretsiz).");

        // Free entries always pay 0; cash uses the request's PaidFee if given, else the
        // tournament's EntryFee, so EntryFee 50 with PaidFee null gives 50 and with PaidFee 30
        // gives 30.
        var fee = req.PaymentMethod == "free" ? 0 : (req.PaidFee ?? t.EntryFee);
        if (fee < 0) fee = 0;

        // Nakit kasaya girdiği için açık vardiyaya nakit hareketi olarak işlenir.
        // Seed, mevcut en yüksek seed + 1 olarak eklemeden önce hesaplanır.
        var highestSeed = await _db.TournamentParticipants.Where(p => p.TournamentId == tournamentId).MaxAsync(p => (int?)p.Seed, ct) ?? 0;
        // A cash entry with a fee of 0 writes no cash movement and does not look up a shift.
        var collectsCash = fee > 0 && req.PaymentMethod == "cash";
        // Any shift with no ClosedAt counts as open; with no ordering, FirstOrDefault picks
        // whichever row the database returns first.
        var openShift = collectsCash
            ? await _db.Shifts.FirstOrDefaultAsync(s => s.ClosedAt == null, ct)
            : null;

        // The seed is the highest existing seed before this one is added, plus 1, so the first
        // registrant is seed 1.
        var participant = new LocalTournamentParticipant
        {
            TournamentId = tournamentId,
            CustomerId = req.CustomerId,
            Name = req.Name.Trim(),
            Phone = req.Phone?.Trim(),
            Seed = highestSeed + 1,
            PaidFee = fee,
            PaymentMethod = req.PaymentMethod,
            RegisteredAt = DateTimeOffset.UtcNow
        };

        // In the shiftless and non-cash branches below, this row is saved in the same
        // SaveChangesAsync as the cash movement or on its own.
        _db.TournamentParticipants.Add(participant);

        if (collectsCash)
        {
            var note = $"Turnuva katılım: {t.Name} — {participant.Name}";
            if (openShift is not null)
            {
                // The fee goes into the open shift as an "in" movement through ShiftService.
                await _shiftService.CashMovementAsync(openShift.Id, fee, "in", note, ct);
            }
            else
            {
                // Açık vardiya yoksa vardiyasız nakit hareketi olarak kaydedilir.
                var cashAt = DateTimeOffset.UtcNow;
                // With no open shift, the movement is written directly with a null ShiftId, and
                // its outbox entry is keyed by the movement's LocalUuid with a null shiftUuid in
                // the payload.
                var cashMovement = new LocalCashMovement
                {
                    ShiftId = null,
                    Amount = fee,
                    Type = "in",
                    Note = note,
                    CreatedAt = cashAt,
                    CredentialId = _actor?.CredentialId
                };
                _db.CashMovements.Add(cashMovement);
                OutboxWriter.Enqueue(_db, cashMovement.LocalUuid, "shift.cash_movement",
                    new { shiftUuid = (long?)null, amount = fee, type = "in", note, at = cashAt }, _actor);
                // The participant, the movement and its outbox entry are saved together here.
                await _db.SaveChangesAsync(ct);
            }
        }
        else
        {
            // Free or zero-fee entries are saved here so the fee query below sees the new row.
            await _db.SaveChangesAsync(ct);
        }

        // Turnuva toplam ödül havuzunu güncelle
        var paidFees = await _db.TournamentParticipants.Where(p => p.TournamentId == tournamentId).Select(p => p.PaidFee).ToListAsync(ct);
        // The pool is recomputed from the database each time rather than incremented, so it stays
        // equal to the sum of stored fees.
        var totalPool = paidFees.Sum();
        // The stored pool is what remains after the house cut: fees 50 + 50 + 0 with a 20% cut
        // give 100 × 0.8 = 80.
        t.PrizePool = totalPool * (1m - (t.HouseCutPercent / 100m));

        // The tournament now has an Id, so this snapshot lists the new participant with its seed.
        await EnqueueTournamentSnapshotAsync(t, ct);
        await _db.SaveChangesAsync(ct);

        // Built after the saves, so Id is the database-assigned value.
        return new TournamentParticipantDto(
            Id: participant.Id,
            LocalUuid: participant.LocalUuid,
            TournamentId: participant.TournamentId,
            CustomerId: participant.CustomerId,
            Name: participant.Name,
            Phone: participant.Phone,
            Seed: participant.Seed,
            PaidFee: participant.PaidFee,
            PaymentMethod: participant.PaymentMethod,
            Eliminated: participant.Eliminated,
            FinalRank: participant.FinalRank,
            PrizeAmount: participant.PrizeAmount,
            RegisteredAt: participant.RegisteredAt,
            PrizePaid: participant.PaymentMethod?.Contains("prize_paid") == true
        );
    }

    /// <summary>Katılımcıyı siler (yalnızca kayıt aşamasındaysa).</summary>
    public async Task<bool> RemoveParticipantAsync(long participantId, CancellationToken ct = default)
    {
        // A missing participant gives false, but a missing or already started tournament throws.
        var p = await _db.TournamentParticipants.FindAsync(new object[] { participantId }, ct);
        if (p == null) return false;

        var t = await _db.Tournaments.FindAsync(new object[] { p.TournamentId }, ct);
        // A missing tournament throws the same message as a started one.
        if (t == null || t.Status != "registration")
            throw new InvalidOperationException("Turnuva başladıktan sonra katılımcı çıkarılamaz.");

        // Nakit ödenmiş katılım ücreti iade edilir; yalnızca "tournament_entry" türünde ve
        // tam olarak "Turnuva Girişi: {turnuva} ({katılımcı})" notlu eski bir kayıt varsa
        // iade yapılmaz.
        var legacyEntryNote = $"Turnuva Girişi: {t.Name} ({p.Name})";
        // A refund happens only for a cash entry with a positive fee, and only when no
        // "tournament_entry" movement exists whose note exactly matches the note built from the
        // current tournament and participant names.
        var refundsCash = p.PaidFee > 0
            && p.PaymentMethod == "cash"
            && !await _db.CashMovements.AnyAsync(
                c => c.Type == "tournament_entry" && c.Note == legacyEntryNote, ct);

        // The shift is looked up only when money is going back out.
        var openShift = refundsCash
            ? await _db.Shifts.FirstOrDefaultAsync(s => s.ClosedAt == null, ct)
            : null;

        // Until the save the row is still in the database, but the reseed query below skips it
        // because its own Seed is not greater than itself.
        _db.TournamentParticipants.Remove(p);
        // Later seeds move up one, so seeds stay 1..n and n + 1 is free for the next registrant.
        foreach (var later in await _db.TournamentParticipants.Where(x => x.TournamentId == p.TournamentId && x.Seed > p.Seed).ToListAsync(ct))
            later.Seed--;

        // The refund mirrors the cash handling at registration but with type "out" and the stored
        // PaidFee.
        if (refundsCash)
        {
            var note = $"Turnuva iade: {t.Name} — {p.Name}";
            if (openShift is not null)
            {
                await _shiftService.CashMovementAsync(openShift.Id, p.PaidFee, "out", note, ct);
            }
            else
            {
                var refundAt = DateTimeOffset.UtcNow;
                // Shiftless refund: null ShiftId, the actor's credential, and an outbox entry
                // keyed by this movement's LocalUuid.
                var refundMovement = new LocalCashMovement
                {
                    ShiftId = null,
                    Amount = p.PaidFee,
                    Type = "out",
                    Note = note,
                    CreatedAt = refundAt,
                    CredentialId = _actor?.CredentialId
                };
                _db.CashMovements.Add(refundMovement);
                OutboxWriter.Enqueue(_db, refundMovement.LocalUuid, "shift.cash_movement",
                    new { shiftUuid = (long?)null, amount = p.PaidFee, type = "out", note, at = refundAt }, _actor);
                // Removal, reseeding, refund movement and outbox entry are saved together.
                await _db.SaveChangesAsync(ct);
            }
        }
        else
        {
            // Non-refund removals and the reseeding are saved before the fees are read again.
            await _db.SaveChangesAsync(ct);
        }

        // Ödül havuzunu tekrar hesapla
        var fees = await _db.TournamentParticipants.Where(x => x.TournamentId == t.Id).Select(x => x.PaidFee).ToListAsync(ct);
        // Removing the last participant leaves an empty list, whose sum is 0, so the pool becomes
        // 0.
        var totalPool = fees.Sum();
        // Uses the same formula as registration, so the pool is always fees × (1 − cut / 100).
        t.PrizePool = totalPool * (1m - (t.HouseCutPercent / 100m));

        await EnqueueTournamentSnapshotAsync(t, ct);
        await _db.SaveChangesAsync(ct);
        // The tournament's new pool and snapshot are saved before true is returned.
        return true;
    }

    /// <summary>Eleme odaklı turnuva ödülünü öder (elden nakit ödeme).</summary>
    public async Task<TournamentParticipantDto> PayPrizeAsync(long participantId, CancellationToken ct = default)
    {
        // A missing participant throws KeyNotFoundException, while a missing tournament throws
        // InvalidOperationException.
        var p = await _db.TournamentParticipants.FindAsync(new object[] { participantId }, ct)
            ?? throw new KeyNotFoundException("Katılımcı bulunamadı.");
        var t = await _db.Tournaments.FindAsync(new object[] { p.TournamentId }, ct)
            ?? throw new InvalidOperationException("Turnuva bulunamadı.");

        // Prize amounts are set only when the final is scored, so other participants, and both
        // finalists of an unfinished tournament, are refused here.
        if (p.PrizeAmount is null or <= 0)
            throw new InvalidOperationException("Katılımcının hak kazandığı bir ödül bulunmuyor.");

        // The marker check stops a second payout and carries the code "prize_already_paid" for the
        // caller.
        if (p.PaymentMethod.Contains("prize_paid"))
            throw new PrizePaymentRefusedException("Bu ödül zaten ödendi.", "prize_already_paid");

        // Unlike registration, the shift is always looked up, because a payout always moves cash.
        var openShift = await _db.Shifts.FirstOrDefaultAsync(s => s.ClosedAt == null, ct);

        // The marker is appended to the stored method, so "cash" becomes "cash:prize_paid" and an
        // empty value becomes "prize_paid".
        p.PaymentMethod = string.IsNullOrEmpty(p.PaymentMethod) ? "prize_paid" : $"{p.PaymentMethod}:prize_paid";
        // Queued before the cash movement so both end up in the same unit of work on the context.
        await EnqueueTournamentSnapshotAsync(t, ct);

        var note = $"Turnuva ödülü: {t.Name} — {p.Name}";
        // With an open shift, the payout is an "out" movement of PrizeAmount through ShiftService.
        if (openShift != null)
        {
            await _shiftService.CashMovementAsync(openShift.Id, p.PrizeAmount!.Value, "out", note, ct);
        }
        else
        {
            // Açık vardiya yoksa ödeme vardiyasız "out" nakit hareketi olarak kaydedilir.
            var paidAt = DateTimeOffset.UtcNow;
            // Shiftless payout, written directly with the actor's credential.
            var cashMovement = new LocalCashMovement
            {
                ShiftId = null,
                Amount = p.PrizeAmount!.Value,
                Type = "out",
                Note = note,
                CreatedAt = paidAt,
                CredentialId = _actor?.CredentialId
            };
            _db.CashMovements.Add(cashMovement);
            OutboxWriter.Enqueue(_db, cashMovement.LocalUuid, "shift.cash_movement",
                new { shiftUuid = (long?)null, amount = p.PrizeAmount!.Value, type = "out", note, at = paidAt }, _actor);
            // Saves the paid marker, the snapshot, the movement and its outbox entry together.
            await _db.SaveChangesAsync(ct);
        }

        // PrizePaid is set to true directly because the marker was just appended.
        return new TournamentParticipantDto(
            Id: p.Id,
            LocalUuid: p.LocalUuid,
            TournamentId: p.TournamentId,
            CustomerId: p.CustomerId,
            Name: p.Name,
            Phone: p.Phone,
            Seed: p.Seed,
            PaidFee: p.PaidFee,
            PaymentMethod: p.PaymentMethod,
            Eliminated: p.Eliminated,
            FinalRank: p.FinalRank,
            PrizeAmount: p.PrizeAmount,
            RegisteredAt: p.RegisteredAt,
            PrizePaid: true
        );
    }

    /// <summary>Turnuvayı iptal eder.</summary>
    public async Task<TournamentSummaryDto> CancelTournamentAsync(long tournamentId, CancellationToken ct = default)
    {
        // Throws KeyNotFoundException for an unknown id, unlike most lookups in this class.
        var t = await _db.Tournaments.FindAsync(new object[] { tournamentId }, ct)
            ?? throw new KeyNotFoundException("Turnuva bulunamadı.");

        // Registration, in-progress and already-cancelled tournaments can all be cancelled.
        if (t.Status == "completed")
            throw new InvalidOperationException("Tamamlanmış turnuva iptal edilemez.");

        // Cancelling twice does not change anything the second time and queues no second snapshot,
        // but it still returns the summary.
        if (t.Status != "cancelled")
        {
            // Open join requests for this tournament are rejected in the same save as the status
            // change.
            t.Status = "cancelled";
            await CustomerInboxService.RejectPendingTournamentJoinsAsync(
                _db, t.LocalUuid, "Turnuva iptal edildi.", DateTimeOffset.UtcNow, _actor, ct).ConfigureAwait(false);
            await EnqueueTournamentSnapshotAsync(t, ct);
            await _db.SaveChangesAsync(ct);
        }

        // Reuses the list query, which loads every tournament to build this one summary; Single
        // succeeds because the tournament was found above.
        var list = await ListTournamentsAsync(ct);
        return list.Single(x => x.Id == tournamentId);
    }

    /// <summary>Seed sırasına göre eleme braketi oluşturur.</summary>
    public async Task<TournamentDetailDto> GenerateBracketAsync(long tournamentId, CancellationToken ct = default)
    {
        // Status is not read here, and Format is not either; the bracket is built the same way for
        // any tournament.
        var t = await _db.Tournaments.FindAsync(new object[] { tournamentId }, ct)
            ?? throw new InvalidOperationException("Turnuva bulunamadı.");

        // Position in this seed-ordered list, not the Seed value, decides where a participant is
        // seated.
        var participants = await _db.TournamentParticipants
            .Where(p => p.TournamentId == tournamentId)
            .OrderBy(p => p.Seed)
            .ToListAsync(ct);

        // A bracket needs at least one real match, so fewer than two participants is refused.
        if (participants.Count < 2)
            throw new InvalidOperationException("Braket oluşturmak için en az 2 katılımcı gereklidir.");

        // Any earlier matches, scored or not, are deleted and saved first, so a second call
        // rebuilds the bracket from scratch.
        var existingMatches = await _db.TournamentMatches.Where(m => m.TournamentId == tournamentId).ToListAsync(ct);
        if (existingMatches.Count > 0)
        {
            _db.TournamentMatches.RemoveRange(existingMatches);
            await _db.SaveChangesAsync(ct);
        }

        // Kota/Bracket Size
        var count = participants.Count;
        // The smallest power of two that fits everyone, at least 2: 5 participants give 8, 9 give
        // 16, 2 give 2.
        var bracketSize = 2;
        while (bracketSize < count) bracketSize *= 2;

        // The number of rounds is log2 of the size, for example 8 → 3.
        var totalRounds = (int)Math.Log2(bracketSize);

        // Round ve Match oluşturma
        var roundMatches = new Dictionary<int, List<LocalTournamentMatch>>();

        // All rounds are created now, with later rounds empty and "pending" until winners arrive.
        for (var r = 1; r <= totalRounds; r++)
        {
            roundMatches[r] = new List<LocalTournamentMatch>();
            // Each round halves the match count: a bracket of 8 has 4, 2 and 1 matches.
            var matchesInRound = bracketSize / (int)Math.Pow(2, r);
            // The round name decides later whether the tournament finishes, because
            // RecordScoreAsync ends it only on a "Final".
            var roundName = GetRoundName(r, totalRounds);

            for (var m = 1; m <= matchesInRound; m++)
            {
                var match = new LocalTournamentMatch
                {
                    TournamentId = tournamentId,
                    Round = r,
                    RoundName = roundName,
                    MatchIndex = m,
                    Status = "pending"
                };
                _db.TournamentMatches.Add(match);
                roundMatches[r].Add(match);
            }
        }

        // Saving here gives every match an Id, which the linking below needs for NextMatchId.
        await _db.SaveChangesAsync(ct);

        // Maçları birbirine bağlama (NextMatchId atama)
        for (var r = 1; r < totalRounds; r++)
        {
            // Match i feeds match i / 2 of the next round; the last round has no next match and
            // keeps NextMatchId null.
            var currentRoundMatches = roundMatches[r];
            var nextRoundMatches = roundMatches[r + 1];

            for (var i = 0; i < currentRoundMatches.Count; i++)
            {
                var curr = currentRoundMatches[i];
                var next = nextRoundMatches[i / 2];

                curr.NextMatchId = next.Id;
                // Even positions fill slot 1 and odd ones slot 2, so matches 0 and 1 meet in
                // next-round match 0, and 2 and 3 in match 1.
                curr.NextMatchSlot = (i % 2 == 0) ? 1 : 2;
            }
        }

        // İlk tur maçlarını katılımcılarla doldurma (Bracket Slot dağılımı)
        var firstRoundMatches = roundMatches[1];
        // For a size of 8 this gives 1,8,4,5,2,7,3,6, so first-round pairs are (1,8), (4,5), (2,7)
        // and (3,6).
        var bracketPositions = GenerateBracketSlots(bracketSize);

        for (var i = 0; i < firstRoundMatches.Count; i++)
        {
            var match = firstRoundMatches[i];
            // Match i takes the seeds at positions 2i and 2i + 1 of the slot list.
            var p1Seed = bracketPositions[i * 2];
            var p2Seed = bracketPositions[i * 2 + 1];

            // Seats are matched by position in the seed-ordered list, so gaps in Seed values
            // still place every participant.
            var p1 = p1Seed <= count ? participants[p1Seed - 1] : null;
            // A seed number above the participant count is an empty seat; with 5 participants,
            // seeds 6–8 are empty, so seeds 1, 2 and 3 get byes and only 4 v 5 is playable.
            var p2 = p2Seed <= count ? participants[p2Seed - 1] : null;

            match.Participant1Id = p1?.Id;
            match.Participant1Name = p1?.Name;
            match.Participant2Id = p2?.Id;
            match.Participant2Name = p2?.Name;

            // No first-round match is left fully empty: each pair of seeds adds up to bracketSize
            // + 1, so one of them is at most bracketSize / 2, which is within the count.
            if (p1 != null && p2 != null)
            {
                match.Status = "ready";
            }
            else if (p1 != null && p2 == null)
            {
                // A bye is won at once and pushed forward now; its status stays "bye", so score
                // entry and the completed-match count both ignore it.
                match.Status = "bye";
                match.WinnerParticipantId = p1.Id;
                match.WinnerName = p1.Name;
                match.CompletedAt = DateTimeOffset.UtcNow;
                // Byes can fill a next-round match on their own; in the 5-player example, the byes
                // for seeds 2 and 3 make their round-two match "ready".
                AdvanceWinner(match, p1.Id, p1.Name, roundMatches);
            }
            else if (p2 != null && p1 == null)
            {
                match.Status = "bye";
                match.WinnerParticipantId = p2.Id;
                match.WinnerName = p2.Name;
                match.CompletedAt = DateTimeOffset.UtcNow;
                AdvanceWinner(match, p2.Id, p2.Name, roundMatches);
            }
        }

        // Generating the bracket is what moves the tournament out of registration, which closes
        // joining and removal.
        t.Status = "in_progress";
        t.StartedAt = DateTimeOffset.UtcNow;
        // Pending join requests are rejected with the start time and saved with the bracket.
        await CustomerInboxService.RejectPendingTournamentJoinsAsync(
            _db, t.LocalUuid, "Turnuva kaydı kapandı.", t.StartedAt, _actor, ct).ConfigureAwait(false);
        await EnqueueTournamentSnapshotAsync(t, ct);
        await _db.SaveChangesAsync(ct);

        // The detail is reloaded from the database after the save; the tournament exists, so the
        // result is not null.
        return (await GetTournamentDetailAsync(tournamentId, ct))!;
    }

    /// <summary>
    /// Works only on the in-memory matches from GenerateBracketAsync, searching every round for the
    /// tracked match whose Id equals NextMatchId, and it does not save; the caller's
    /// SaveChangesAsync persists the change. A match with no next match returns at once.
    /// </summary>
    private static void AdvanceWinner(LocalTournamentMatch match, long winnerId, string winnerName, Dictionary<int, List<LocalTournamentMatch>> roundMatches)
    {
        if (match.NextMatchId is not long nextId) return;

        foreach (var row in roundMatches.Values)
        {
            var nextMatch = row.FirstOrDefault(m => m.Id == nextId);
            if (nextMatch != null)
            {
                if (match.NextMatchSlot == 1)
                {
                    nextMatch.Participant1Id = winnerId;
                    nextMatch.Participant1Name = winnerName;
                }
                else
                {
                    nextMatch.Participant2Id = winnerId;
                    nextMatch.Participant2Name = winnerName;
                }

                // A next match becomes "ready" only when both slots are filled; otherwise it stays
                // "pending".
                if (nextMatch.Participant1Id != null && nextMatch.Participant2Id != null)
                {
                    nextMatch.Status = "ready";
                }
                break;
            }
        }
    }

    /// <summary>Maça masa atar.</summary>
    public async Task<TournamentMatchDto> AssignTableAsync(long matchId, AssignMatchTableRequest req, CancellationToken ct = default)
    {
        // Every lookup here throws InvalidOperationException when the row is missing.
        var match = await _db.TournamentMatches.FindAsync(new object[] { matchId }, ct)
            ?? throw new InvalidOperationException("Maç bulunamadı.");

        var t = await _db.Tournaments.FindAsync(new object[] { match.TournamentId }, ct)
            ?? throw new InvalidOperationException("Turnuva bulunamadı.");

        var table = await _db.Tables.FindAsync(new object[] { req.TableId }, ct)
            ?? throw new InvalidOperationException("Masa bulunamadı.");

        // autoStartSession opens the table's session under its default tariff.
        if (req.AutoStartSession && _sessions is not null)
            match.SessionId = (await _sessions.OpenAsync(table.Id, 0, null, null, ct)).Id;

        // The table is recorded whether or not a session was opened.
        match.TableId = table.Id;
        match.TableName = table.Name;

        // Only "ready" or "pending" matches start here and get StartedAt; a match already in
        // progress just changes table, and completed or bye matches keep their status.
        if (match.Status == "ready" || match.Status == "pending")
        {
            match.Status = "in_progress";
            match.StartedAt = DateTimeOffset.UtcNow;
        }

        // The cloud snapshot carries the table name, so a new table needs a new revision.
        await EnqueueTournamentSnapshotAsync(t, ct);
        await _db.SaveChangesAsync(ct);

        // Positional arguments follow the same order as the named ones in
        // GetTournamentDetailAsync.
        return new TournamentMatchDto(
            match.Id, match.LocalUuid, match.TournamentId, match.Round, match.RoundName, match.MatchIndex,
            match.Participant1Id, match.Participant1Name, match.Participant2Id, match.Participant2Name,
            match.Score1, match.Score2, match.WinnerParticipantId, match.WinnerName,
            match.TableId, match.TableName, match.SessionId, match.Status, match.NextMatchId, match.NextMatchSlot,
            match.StartedAt, match.CompletedAt
        );
    }

    /// <summary>Maç skorunu girer ve bir sonraki tura atar.</summary>
    public async Task<TournamentMatchDto> RecordScoreAsync(long matchId, RecordMatchScoreRequest req, CancellationToken ct = default)
    {
        // Scores can be entered only once per match, and only for matches with two seated players.
        var match = await _db.TournamentMatches.FindAsync(new object[] { matchId }, ct)
            ?? throw new InvalidOperationException("Maç bulunamadı.");

        var t = await _db.Tournaments.FindAsync(new object[] { match.TournamentId }, ct)
            ?? throw new InvalidOperationException("Turnuva bulunamadı.");

        // Byes carry the status "bye", not "completed", so they pass this check and are stopped by
        // the next one.
        if (match.Status == "completed")
            throw new InvalidOperationException("Bu maçın skoru zaten girildi.");

        // A bye or a match still waiting for a winner has an empty slot and is refused here.
        if (match.Participant1Id == null || match.Participant2Id == null)
            throw new InvalidOperationException("Maçta her iki katılımcı da hazır olmadan skor girilemez.");

        // A draw cannot decide a knockout match, so it is refused before any field changes.
        if (req.Score1 == req.Score2)
            throw new InvalidOperationException("Eleme maçlarında beraberlik olamaz. Uzatma veya penaltı skorunu belirleyiniz.");

        // Score1 is participant 1's score and Score2 is participant 2's; the higher one decides
        // the winner below.
        match.Score1 = req.Score1;
        match.Score2 = req.Score2;
        match.Status = "completed";
        match.CompletedAt = DateTimeOffset.UtcNow;

        // For example, 3–1 makes participant 1 the winner and participant 2 the loser.
        var winnerId = req.Score1 > req.Score2 ? match.Participant1Id.Value : match.Participant2Id.Value;
        var winnerName = req.Score1 > req.Score2 ? match.Participant1Name! : match.Participant2Name!;

        var loserId = req.Score1 > req.Score2 ? match.Participant2Id.Value : match.Participant1Id.Value;
        var loserName = req.Score1 > req.Score2 ? match.Participant2Name! : match.Participant1Name!;

        match.WinnerParticipantId = winnerId;
        match.WinnerName = winnerName;

        // Kaybedenin turnuvadan elenmesi
        var loser = await _db.TournamentParticipants.FindAsync(new object[] { loserId }, ct);
        // The loser is only flagged, and nothing happens if the participant row is gone.
        if (loser != null)
        {
            loser.Eliminated = true;
        }

        // Kazananı Bir Sonraki Tura Atama
        if (match.NextMatchId is long nextMatchId)
        {
            // Comes from the same tracked context, so the slot change is saved with this match.
            var nextMatch = await _db.TournamentMatches.FindAsync(new object[] { nextMatchId }, ct);
            if (nextMatch != null)
            {
                if (match.NextMatchSlot == 1)
                {
                    nextMatch.Participant1Id = winnerId;
                    nextMatch.Participant1Name = winnerName;
                }
                else
                {
                    nextMatch.Participant2Id = winnerId;
                    nextMatch.Participant2Name = winnerName;
                }

                // Sonraki maçın hazır olduğunu kontrol et (bye vs.)
                if (nextMatch.Participant1Id != null && nextMatch.Participant2Id != null)
                {
                    // The next match is marked "ready" only once both of its feeders are done.
                    nextMatch.Status = "ready";
                }
            }
        }
        else
        {
            // Bu Final maçı ise turnuvayı bitir
            if (match.RoundName == "Final")
            {
                // The last round is the only one named "Final" and the only one with no
                // NextMatchId, so the two tests agree for generated brackets.
                t.Status = "completed";
                t.CompletedAt = DateTimeOffset.UtcNow;
                t.WinnerParticipantId = winnerId;
                t.WinnerName = winnerName;
                t.RunnerUpParticipantId = loserId;
                t.RunnerUpName = loserName;

                var winnerP = await _db.TournamentParticipants.FindAsync(new object[] { winnerId }, ct);
                if (winnerP != null)
                {
                    winnerP.FinalRank = 1;
                    // The stored pool is split 70/30 and rounded to two decimals, so a pool of 360
                    // gives 252 and 108; ThirdName is not set here.
                    winnerP.PrizeAmount = Math.Round(t.PrizePool * 0.70m, 2); // 1.lik: %70
                }

                if (loser != null)
                {
                    loser.FinalRank = 2;
                    loser.PrizeAmount = Math.Round(t.PrizePool * 0.30m, 2); // 2.lik: %30
                }
            }
        }

        // The snapshot shows the score, the elimination and any completion in one revision.
        await EnqueueTournamentSnapshotAsync(t, ct);
        await _db.SaveChangesAsync(ct);

        return new TournamentMatchDto(
            match.Id, match.LocalUuid, match.TournamentId, match.Round, match.RoundName, match.MatchIndex,
            match.Participant1Id, match.Participant1Name, match.Participant2Id, match.Participant2Name,
            match.Score1, match.Score2, match.WinnerParticipantId, match.WinnerName,
            match.TableId, match.TableName, match.SessionId, match.Status, match.NextMatchId, match.NextMatchSlot,
            match.StartedAt, match.CompletedAt
        );
    }

    /// <summary>
    /// Builds the whole tournament state, bumps CloudRevision and queues it under a key unique to
    /// that revision, but it does not save; the caller's SaveChangesAsync persists both the
    /// revision and the outbox row. A tournament without an Id gives empty participant and match
    /// lists.
    /// </summary>
    public async Task EnqueueTournamentSnapshotAsync(LocalTournament t, CancellationToken ct = default)
    {
        // Uses the same participant order as the detail view.
        var participants = t.Id > 0
            ? await _db.TournamentParticipants.Where(p => p.TournamentId == t.Id)
                .OrderBy(p => p.Seed > 0 ? p.Seed : 999).ThenBy(p => p.Id).ToListAsync(ct)
            : new List<LocalTournamentParticipant>();
        var matches = t.Id > 0
            ? await _db.TournamentMatches.Where(m => m.TournamentId == t.Id)
                .OrderBy(m => m.Round).ThenBy(m => m.MatchIndex).ToListAsync(ct)
            : new List<LocalTournamentMatch>();
        // Local Ids are swapped for participant LocalUuids, and a match slot whose Id has no
        // participant here becomes null.
        var participantUuidById = participants.ToDictionary(p => p.Id, p => p.LocalUuid);
        // The revision goes up before the payload is built, so the payload and the key carry the
        // same number.
        t.CloudRevision++;
        var snapshot = new
        {
            localUuid = t.LocalUuid,
            cloudRevision = t.CloudRevision,
            name = t.Name,
            game = t.Game,
            format = NormalizeCloudFormat(t.Format),
            entryFee = t.EntryFee,
            prizePool = t.PrizePool,
            status = t.Status,
            notes = t.Notes,
            createdAt = t.CreatedAt,
            startedAt = t.StartedAt,
            completedAt = t.CompletedAt,
            winnerName = t.WinnerName,
            runnerUpName = t.RunnerUpName,
            thirdName = t.ThirdName,
            participants = participants.Select(p => new
            {
                localUuid = p.LocalUuid,
                customerId = p.CustomerId is > 0 ? p.CustomerId : null,
                name = p.Name,
                seed = p.Seed,
                eliminated = p.Eliminated,
                finalRank = p.FinalRank
            }).ToList(),
            matches = matches.Select(m => new
            {
                localUuid = m.LocalUuid,
                round = m.Round,
                roundName = m.RoundName,
                matchIndex = m.MatchIndex,
                participant1Uuid = m.Participant1Id is long participant1Id && participantUuidById.TryGetValue(participant1Id, out var participant1Uuid) ? participant1Uuid : null,
                participant2Uuid = m.Participant2Id is long participant2Id && participantUuidById.TryGetValue(participant2Id, out var participant2Uuid) ? participant2Uuid : null,
                score1 = m.Score1,
                score2 = m.Score2,
                winnerParticipantUuid = m.WinnerParticipantId is long winnerParticipantId && participantUuidById.TryGetValue(winnerParticipantId, out var winnerUuid) ? winnerUuid : null,
                status = m.Status,
                tableName = m.TableName
            }).ToList()
        };
        // Each revision gets its own key, for example "tournament:{uuid}:upserted:3", so
        // successive snapshots do not overwrite one another.
        OutboxWriter.EnqueueWithKey(_db, $"tournament:{t.LocalUuid}:upserted:{t.CloudRevision}", "tournament.upserted", snapshot, _actor);
    }

    /// <summary>
    /// Uses this instance's context and actor.
    /// </summary>
    public Task<int> BackfillCloudSnapshotsOnceAsync(DateTimeOffset now, CancellationToken ct = default)
        => BackfillCloudSnapshotsOnceAsync(_db, _actor, now, ct);

    /// <summary>
    /// For callers without an instance; it runs without an actor.
    /// </summary>
    public static async Task<int> BackfillCloudSnapshotsOnceAsync(EdgeDbContext db, DateTimeOffset now, CancellationToken ct = default)
        => await BackfillCloudSnapshotsOnceAsync(db, null, now, ct).ConfigureAwait(false);

    private static async Task<int> BackfillCloudSnapshotsOnceAsync(EdgeDbContext db, StationContext? actor, DateTimeOffset now, CancellationToken ct)
    {
        // Runs only once per database: the Meta row written at the end blocks every later call.
        if (await db.Meta.AnyAsync(m => m.Key == CloudBackfillMetaKey, ct).ConfigureAwait(false))
            return 0;
        // Completed tournaments count as recent when finished within 30 days of now, using
        // CreatedAt if CompletedAt is missing; 10 days back is included and 45 is not.
        var cutoff = now.AddDays(-30);
        var tournaments = await db.Tournaments.OrderBy(t => t.Id).ToListAsync(ct).ConfigureAwait(false);
        // Built on the same context, so the snapshots it queues are saved by this method's
        // SaveChangesAsync.
        var service = new TournamentService(db, actor: actor);
        var count = 0;
        foreach (var tournament in tournaments)
        {
            // Cancelled tournaments, and any other status, are never backfilled.
            var include = tournament.Status is "registration" or "in_progress" ||
                (tournament.Status == "completed" && (tournament.CompletedAt ?? tournament.CreatedAt) >= cutoff);
            if (!include) continue;
            await service.EnqueueTournamentSnapshotAsync(tournament, ct).ConfigureAwait(false);
            count++;
        }
        // The "O" round-trip format stores when the backfill ran.
        db.Meta.Add(new EdgeMeta { Key = CloudBackfillMetaKey, Value = now.ToString("O") });
        // All queued snapshots and the marker are saved in one call, so either all are stored or
        // none are.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        // Returns how many snapshots were queued, 0 when the marker already existed.
        return count;
    }

    /// <summary>
    /// Whitespace is trimmed first, so "  " and null both become "single_elimination"; unknown
    /// names pass through trimmed.
    /// </summary>
    private static string NormalizeCloudFormat(string? format) => format?.Trim() switch
    {
        "SingleElimination" or "single_elimination" or "" or null => "single_elimination",
        "DoubleElimination" or "double_elimination" => "double_elimination",
        "RoundRobin" or "round_robin" => "round_robin",
        var value => value
    };

    private static string GetRoundName(int round, int totalRounds)
    {
        // The name depends on distance from the last round: with 4 rounds, rounds 1–4 are "Son
        // 16", "Çeyrek Final", "Yarı Final" and "Final".
        var diff = totalRounds - round;
        return diff switch
        {
            0 => "Final",
            1 => "Yarı Final",
            2 => "Çeyrek Final",
            3 => "Son 16",
            4 => "Son 32",
            _ => $"{round}. Tur"
        };
    }

    /// <summary>
    /// Each pass doubles the list, pairing every seed s with sum − s; sizes are always powers of
    /// two from GenerateBracketAsync, so the result has exactly size entries, with seeds 1 and 2 in
    /// opposite halves.
    /// </summary>
    private static List<int> GenerateBracketSlots(int size)
    {
        var slots = new List<int> { 1, 2 };
        while (slots.Count < size)
        {
            var next = new List<int>();
            // The pairing total for the doubled list: from [1,2] it is 5, giving [1,4,2,3], and
            // then 9, giving [1,8,4,5,2,7,3,6].
            var sum = slots.Count * 2 + 1;
            foreach (var s in slots)
            {
                next.Add(s);
                next.Add(sum - s);
            }
            slots = next;
        }
        return slots;
    }
}
