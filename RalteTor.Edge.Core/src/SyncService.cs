using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

public sealed class SyncService
{
    private EdgeDbContext _db;
    private ICloudClient _cloud;
    private TariffSyncOptions _tariffOptions;
    private const int BatchSize = 100;
    private readonly CloudAuthMonitor _authMonitor;

    public SyncService(
        EdgeDbContext db,
        ICloudClient cloud,
        TariffSyncOptions? tariffOptions = null,
        CloudAuthMonitor? authMonitor = null)
    {
        _db = db;
        _cloud = cloud;
        _tariffOptions = tariffOptions;
        // Without an injected monitor, this instance keeps its own auth state, which other
        // services cannot see.
        _authMonitor = authMonitor ?? new CloudAuthMonitor();
    }

    public CloudAuthMonitor AuthMonitor => _authMonitor;

    public bool IsAuthInvalid => _authMonitor.IsAuthInvalid;
    public string? AuthWarningMessage => _authMonitor.CurrentWarning;

    public async Task<SyncResult> FlushAsync(CancellationToken ct = default)
    {
        var pending = await _db.Outbox
            .Where(o => o.SyncedAt == null && o.SkippedAt == null)
            .OrderBy(o => o.Id)
            .Take(BatchSize)
            .ToListAsync(ct);

        // An empty queue returns before any sync log is created, so idle flushes leave no history.
        if (pending.Count == 0) return new SyncResult(0, 0, 0, null, false, false);

        // One timestamp is shared by the whole batch. SyncedAt and SkippedAt are equal for every
        // row settled in this flush.
        var now = DateTimeOffset.UtcNow;
        var log = new SyncLog
        {
            Direction = SyncDirection.Push,
            StartedAt = now
        };
        // The log is only added here. Each exit path below stamps its counts and saves it together
        // with the outbox changes.
        _db.SyncLogs.Add(log);

        // Every event in the batch is sent with the branch id stored in the
        // local meta table (1 when no cloud branch is known yet).
        var branchId = await GetBranchIdAsync(ct);

        var wire = pending.Select(o => new EdgeEventDto(
            o.EventType,
            o.IdempotencyKey,
            o.CreatedAt,
            branchId,
            o.PayloadJson,
            o.Seq)).ToList();

        IReadOnlyList<EventIngestResult> results;
        try
        {
            results = await _cloud.PushEventsAsync(wire, ct);
            // Only a successful full-batch push clears the auth warning. A push that succeeds in
            // the one-by-one fallback does not.
            _authMonitor.MarkValid();
        }
        catch (StaleGenerationException stale)
        {
            // The cloud no longer knows the generation this device was paired
            // against; the batch is recorded as failed and the caller is told
            // that a reset is required.
            foreach (var item in pending)
            {
                item.LastError =
                    "bekleyen veri sıfırlaması: " + stale.Message;
            }
            log.FailCount = pending.Count;
            log.FinishedAt = DateTimeOffset.UtcNow;
            await _db.SaveChangesAsync(ct);
            return new SyncResult(pending.Count, 0, pending.Count, log.Id, ResetPending: true, AuthInvalid: false);
        }
        catch (Exception ex) when (IsAuthError(ex))
        {
            // 401/403: the cloud session is no longer valid. The monitor raises
            // the re-pair warning and the batch stays pending.
            _authMonitor.MarkInvalid(now);
            foreach (var item in pending)
            {
                item.LastError =
                    "Bulut oturumu geçersiz — kasayı yeniden eşleştirin.";
            }
            log.FailCount = pending.Count;
            log.FinishedAt = DateTimeOffset.UtcNow;
            await _db.SaveChangesAsync(ct);
            return new SyncResult(pending.Count, 0, pending.Count, log.Id, ResetPending: false, AuthInvalid: true);
        }
        catch (Exception ex) when (pending.Count > 1)
        {
            // The whole batch failed: retry the events one by one so a single
            // bad event cannot hold back the rest of the queue.
            var fallbackResults = new List<EventIngestResult>();
            bool anySuccess = false;

            foreach (var singleItem in pending)
            {
                var singleBatch = new List<EdgeEventDto>
                {
                    new(
                        singleItem.EventType,
                        singleItem.IdempotencyKey,
                        singleItem.CreatedAt,
                        branchId,
                        singleItem.PayloadJson,
                        singleItem.Seq)
                };

                try
                {
                    var singleResults = await _cloud.PushEventsAsync(singleBatch, ct);
                    if (singleResults.Count > 0)
                    {
                        fallbackResults.AddRange(singleResults);
                        
                        // If at least one event in the batch was accepted,
                        // mark batch success so we don't fail the entire sync.
                        if (singleResults.Any(r => r.Accepted))
                        {
                            anySuccess = true;
                        }
                    }
                    else
                    {
                        fallbackResults.Add(new EventIngestResult(
                            singleItem.IdempotencyKey,
                            false,
                            null,
                            "empty response",
                            null));
                    }
                }
                catch (Exception singleEx)
                {
                    singleItem.LastError = singleEx.Message;
                    fallbackResults.Add(new EventIngestResult(
                        singleItem.IdempotencyKey,
                        false,
                        null,
                        singleEx.Message,
                        null));
                }
            }

            // If no single event was accepted, every row gets the batch error, not its own single
            // error, and a 4xx batch error counts as an attempt that can park the row. If at least
            // one was accepted, each row's own result goes through the normal loop, so rejected
            // rows gain an attempt there.
            if (anySuccess)
            {
                results = fallbackResults;
            }
            else
            {
                bool batchPermanentHttp = ex is System.Net.Http.HttpRequestException batchHre
                    && batchHre.StatusCode is >= System.Net.HttpStatusCode.BadRequest
                                           and < System.Net.HttpStatusCode.InternalServerError;
                foreach (var item in pending)
                {
                    item.LastError = ex.Message;
                    if (batchPermanentHttp)
                    {
                        item.Attempts++;
                        if (IsPermanentRejection(item.LastError) || item.Attempts >= MaxCloudRejections)
                        {
                            item.SkippedAt = now;
                            item.SkipReason = $"bulut istemci hatası ({item.Attempts} deneme): {item.LastError}";
                        }
                    }
                }
                log.FailCount = pending.Count;
                log.FinishedAt = DateTimeOffset.UtcNow;
                await _db.SaveChangesAsync(ct);
                return new SyncResult(pending.Count, 0, pending.Count, log.Id, ResetPending: false, AuthInvalid: false);
            }
        }
        catch (Exception ex)
        {
            // 4xx = the cloud understood the request and refused the rows —
            // the same content will be refused again by the same admission
            // logic, so such a rejection counts as an attempt and is PARKED
            // (SkippedAt) once it is permanent or the retry budget is used up
            // (SYN-BLK-B). Transient failures (network, 5xx) are NEVER parked:
            // the operator sees it in the status tile and the next cycle retries.
            bool permanentHttp = ex is System.Net.Http.HttpRequestException hre
                && hre.StatusCode is >= System.Net.HttpStatusCode.BadRequest
                                  and < System.Net.HttpStatusCode.InternalServerError;

            foreach (var item in pending)
            {
                item.LastError = ex.Message;
                if (permanentHttp)
                {
                    item.Attempts++;
                    // The permanence test reads the exception message. A 4xx whose text contains
                    // "unsupported" or "invalid event" is parked on its first attempt, and any
                    // other 4xx is parked at the 25th.
                    if (IsPermanentRejection(item.LastError) || item.Attempts >= MaxCloudRejections)
                    {
                        item.SkippedAt = now;
                        item.SkipReason = $"bulut istemci hatası ({item.Attempts} deneme): {item.LastError}";
                    }
                }
            }
            log.FailCount = pending.Count;
            log.FinishedAt = DateTimeOffset.UtcNow;
            await _db.SaveChangesAsync(ct);
            return new SyncResult(pending.Count, 0, pending.Count, log.Id, false, false);
        }

        // ToDictionary throws if the cloud returns the same idempotency key twice. A key with no
        // result at all falls into the rejection branch below.
        var byKey = results.ToDictionary(r => r.IdempotencyKey);
        int ok = 0, failed = 0;
        // A snapshot customer accepted by the cloud is re-keyed to its cloud
        // id, but the re-key is deferred until after the batch commits —
        // RekeyAsync manages its own transaction, and we can't nest one
        // inside this loop's implicit one (opening a second SQLite
        // transaction while the first still holds the write lock deadlocks).
        var pendingRekeys = new List<(long oldId, long cloudId)>();

        foreach (var o in pending)
        {
            if (byKey.TryGetValue(o.IdempotencyKey, out var r) && r.Accepted)
            {
                // A support ticket only counts as synced once the cloud
                // returned a ticket number for it.
                if (o.EventType == "support.ticket_created")
                {
                    // A null or non-positive ticket number counts as failed without raising
                    // Attempts or parking the row. The row stays pending and is resent on every
                    // flush.
                    if (r.TicketId is not (> 0))
                    {
                        o.LastError = "bulut talebi açmadı: talep numarası dönmedi";
                        failed++;
                        continue;
                    }
                }

                o.SyncedAt = now;
                await ApplyMappingAsync(o.IdempotencyKey, r.CloudId, pendingRekeys, ct);
                ok++;
            }
            else
            {
                o.Attempts++;
                o.LastError = r?.Error ?? "no ingest result for key";
                // A rejection that looks permanent is parked no matter how many attempts it has.
                // Only the others wait for the MaxCloudRejections budget.
                if (IsPermanentRejection(o.LastError))
                {
                    // Cloud proved this exact event can never land (e.g. a
                    // feature that firm does not run) — park it once instead
                    // of burning a retry on it forever.
                    o.SkippedAt = now;
                    o.SkipReason = "cloud rejected (unsupported): " + o.LastError;
                }
                else if (o.Attempts >= MaxCloudRejections)
                {
                    o.SkippedAt = now;
                    o.SkipReason = $"retry bütçesi doldu ({o.Attempts} deneme): {o.LastError}";
                }
                failed++;
            }
        }

        log.OkCount = ok;
        log.FailCount = failed;
        log.FinishedAt = DateTimeOffset.UtcNow;
        // Outbox, mapping and log changes are committed first. Only then do the deferred customer
        // re-keys run, each with its own transaction. If a re-key fails after this save, the
        // events stay marked synced.
        await _db.SaveChangesAsync(ct);

        var rekeyService = new CustomerRekeyService(_db);
        foreach (var rekey in pendingRekeys)
            await rekeyService.RekeyAsync(rekey.oldId, rekey.cloudId, ct);

        return new SyncResult(pending.Count, ok, failed, log.Id, false, false);
    }

    /// <summary>
    /// Only 401 and 403 from HttpRequestException count as auth errors. Any other status follows
    /// the normal failure paths.
    /// </summary>
    private static bool IsAuthError(Exception ex) =>
        ex is System.Net.Http.HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden };

    /// <summary>
    /// An outbox item is parked (skipped) after this many cloud rejections,
    /// so an endless retry loop turns into a visible, dismissable entry.
    /// </summary>
    private const int MaxCloudRejections = 25;

    /// <summary>
    /// Substrings of a cloud rejection that prove the same event can NEVER
    /// get in — safe to park and let the queue move on.
    /// </summary>
    private static bool IsPermanentRejection(string? error) =>
        error != null
        && (error.Contains("unsupported", StringComparison.OrdinalIgnoreCase)
            || error.Contains("invalid event", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Re-hashes the LOCAL outbox log and finds the first row whose content
    /// was changed in place (hash chain break is detection-only — the ledger
    /// is a ledger, it is never auto-repaired).
    /// </summary>
    public async Task<ChainVerifyResult> VerifyChainAsync(CancellationToken ct = default)
    {
        // Rows with a Seq of zero or below are outside the chain and are never verified.
        // ThenBy(Id) keeps the order of rows that share a seq stable.
        var rows = await _db.Outbox
            .Where(o => o.Seq > 0)
            .OrderBy(o => o.Seq)
            .ThenBy(o => o.Id)
            .Select(o => new { o.Seq, o.IdempotencyKey, o.EventType, o.PayloadJson, o.ChainHash })
            .ToListAsync(ct);

        // Each link is recomputed with the same OutboxChain.ComputeHash the
        // writer used and compared with the stored value; a content edit
        // changes the recomputed hash, so the chain breaks at that row.
        var parents = new List<string?> { null };
        var current = new List<string?>();
        long? currentSeq = null;
        var sameSeqRows = 0;

        foreach (var row in rows)
        {
            if (row.Seq == currentSeq)
            {
                // This only counts the extra rows after the first one in each group. The total is
                // reported but never fails the check.
                sameSeqRows++;
            }
            else
            {
                if (currentSeq is long previousSeq)
                {
                    // Sequence numbers must rise by exactly one between groups. Seqs 3 followed by
                    // 5 fail here with 4 expected, before any hash is compared.
                    if (row.Seq != previousSeq + 1)
                    {
                        return new ChainVerifyResult(
                            false,
                            rows.Count,
                            row.Seq,
                            $"sekans boşluğu: {previousSeq + 1} bekleniyordu, {row.Seq} bulundu (satır silinmiş olabilir)",
                            sameSeqRows);
                    }
                    // The parent set moves forward only when the sequence number changes. Rows
                    // that share a seq all check against the same previous group, not against each
                    // other.
                    parents = current;
                }
                current = new List<string?>();
                currentSeq = row.Seq;
            }

            var matched = parents.Any(parent =>
                string.Equals(
                    OutboxChain.ComputeHash(
                        parent, row.Seq, row.IdempotencyKey, row.EventType, row.PayloadJson),
                    row.ChainHash,
                    StringComparison.OrdinalIgnoreCase));

            if (!matched)
            {
                return new ChainVerifyResult(
                    false,
                    rows.Count,
                    row.Seq,
                    $"zincir kırık: seq {row.Seq} içeriği değiştirilmiş",
                    sameSeqRows);
            }
            current.Add(row.ChainHash);
        }

        return new ChainVerifyResult(
            true, rows.Count, null, null, sameSeqRows);
    }

    /// <summary>
    /// SYN-BLK-B — groups parked outbox rows by event type and skip
    /// category, largest groups first (at most 20 groups).
    /// </summary>
    public async Task<IReadOnlyList<OutboxSkippedGroupDto>> SkippedSummaryAsync(
        CancellationToken ct = default)
    {
        // Dismissed rows have SyncedAt set, so this filter leaves them out. Only rows that are
        // parked and still undismissed are grouped.
        var rows = await _db.Outbox
            .Where(o => o.SkippedAt != null && o.SyncedAt == null)
            .Select(o => new { o.EventType, o.SkipReason, o.SkippedAt })
            .ToListAsync(ct);

        return rows
            .GroupBy(row => (row.EventType, Category: OutboxSkipCategory.From(row.SkipReason)))
            .Select(group => new OutboxSkippedGroupDto(
                group.Key.EventType,
                group.Key.Category,
                group.Count(),
                group.Min(row => row.SkippedAt!.Value),
                group.Max(row => row.SkippedAt!.Value)))
            .OrderByDescending(group => group.Count)
            .ThenBy(group => group.EventType, StringComparer.Ordinal)
            .Take(20)
            .ToList();
    }

    /// <summary>
    /// Groups parked outbox rows by event type and a shortened form of their
    /// error, largest groups first (at most 20 groups).
    /// </summary>
    public async Task<IReadOnlyList<OutboxSkippedDetailDto>> SkippedDetailsAsync(
        CancellationToken ct = default)
    {
        var rows = await _db.Outbox
            .Where(o => o.SkippedAt != null && o.SyncedAt == null)
            .Select(o => new { o.EventType, o.LastError, o.SkipReason, o.SkippedAt })
            .ToListAsync(ct);

        // Grouping by the shortened error can split one summary category into several detail
        // groups.
        return rows
            .GroupBy(row => (
                row.EventType,
                Category: OutboxSkipCategory.Shorten(row.LastError, row.SkipReason)))
            .Select(group => new OutboxSkippedDetailDto(
                group.Key.EventType,
                group.Key.Category,
                group.Count(),
                group.Min(row => row.SkippedAt!.Value),
                group.Max(row => row.SkippedAt!.Value)))
            .OrderByDescending(group => group.Count)
            .ThenBy(group => group.EventType, StringComparer.Ordinal)
            .Take(20)
            .ToList();
    }

    private async Task<long> GetBranchIdAsync(CancellationToken ct)
    {
        var meta = await _db.Meta.FindAsync(new object?[] { "cloud.branchId" }, ct);
        // A missing value, a non-numeric value, zero or a negative number all fall back to branch
        // 1.
        return long.TryParse(meta?.Value, out var id) && id > 0 ? id : 1;
    }

    private async Task ApplyMappingAsync(
        string idempotencyKey, long? cloudId, List<(long oldId, long cloudId)> pendingRekeys, CancellationToken ct)
    {
        // The local uuid is the part of the idempotency key before the first colon. For example,
        // "abc:created" gives "abc", and a key without a colon is used whole.
        var localUuid = idempotencyKey.Split(':', 2)[0];
        var customer = await _db.Customers
            .FirstOrDefaultAsync(c => c.LocalUuid == localUuid, ct);
        // Tables are searched in this fixed order and the first match wins. A uuid present in two
        // tables only updates the earlier one. Customers only collect a re-key and get no sync
        // status.
        if (customer != null)
        {
            // A customer created offline carries a negative local id; once the
            // cloud assigns a real id, the local id is re-keyed to it.
            // Deferred to the caller: see pendingRekeys above.
            if (customer.Id < 0 && cloudId is > 0)
            {
                pendingRekeys.Add((customer.Id, cloudId.Value));
            }
            return;
        }

        var session = await _db.Sessions.FirstOrDefaultAsync(s => s.LocalUuid == localUuid, ct);
        if (session != null)
        {
            session.SyncStatus = SyncStatus.Synced;
            // An existing cloud id is never overwritten. A null cloudId leaves a null cloud id as
            // it is.
            session.CloudId ??= cloudId;
            return;
        }
        var order = await _db.Orders.FirstOrDefaultAsync(o => o.LocalUuid == localUuid, ct);
        if (order != null)
        {
            order.SyncStatus = SyncStatus.Synced;
            order.CloudId ??= cloudId;
            return;
        }
        var payment = await _db.Payments.FirstOrDefaultAsync(p => p.LocalUuid == localUuid, ct);
        if (payment != null)
        {
            payment.SyncStatus = SyncStatus.Synced;
            return;
        }
        var shift = await _db.Shifts.FirstOrDefaultAsync(s => s.LocalUuid == localUuid, ct);
        if (shift != null)
        {
            shift.SyncStatus = SyncStatus.Synced;
            return;
        }
        var rental = await _db.Rentals.FirstOrDefaultAsync(r => r.LocalUuid == localUuid, ct);
        if (rental != null)
        {
            rental.SyncStatus = SyncStatus.Synced;
            rental.CloudId ??= cloudId;
            return;
        }
        var reservation = await _db.Reservations.FirstOrDefaultAsync(r => r.LocalUuid == localUuid, ct);
        if (reservation != null)
        {
            reservation.SyncStatus = SyncStatus.Synced;
            reservation.CloudId ??= cloudId;
            return;
        }
        var service = await _db.DeviceServices.FirstOrDefaultAsync(s => s.LocalUuid == localUuid, ct);
        if (service != null)
        {
            service.SyncStatus = SyncStatus.Synced;
            service.CloudId ??= cloudId;
            return;
        }
        var exchange = await _db.GameExchanges.FirstOrDefaultAsync(e => e.LocalUuid == localUuid, ct);
        if (exchange != null)
        {
            exchange.SyncStatus = SyncStatus.Synced;
            exchange.CloudId ??= cloudId;
            return;
        }
        var ticket = await _db.SupportTickets.FirstOrDefaultAsync(t => t.LocalUuid == localUuid, ct);
        if (ticket != null)
        {
            ticket.SyncStatus = SyncStatus.Synced;
            ticket.CloudId ??= cloudId;
            return;
        }
        var stockMovement = await _db.StockMovements.FirstOrDefaultAsync(m => m.LocalUuid == localUuid, ct);
        if (stockMovement != null)
        {
            stockMovement.SyncStatus = SyncStatus.Synced;
            return;
        }
        var cashMovement = await _db.CashMovements.FirstOrDefaultAsync(m => m.LocalUuid == localUuid, ct);
        if (cashMovement != null)
        {
            cashMovement.SyncStatus = SyncStatus.Synced;
            return;
        }
        var balanceMovement = await _db.BalanceMovements.FirstOrDefaultAsync(m => m.LocalUuid == localUuid, ct);
        if (balanceMovement != null)
            balanceMovement.SyncStatus = SyncStatus.Synced;
    }

    public async Task<object> StatusAsync(CancellationToken ct = default)
    {
        // Pending and skipped rows do not overlap, and dismissed rows are in neither count because
        // they carry SyncedAt.
        var pending = await _db.Outbox.CountAsync(o => o.SyncedAt == null && o.SkippedAt == null, ct);
        // Parked rows are counted separately so they do not silently vanish
        // from the pending figure shown to the operator.
        var skipped = await _db.Outbox.CountAsync(o => o.SkippedAt != null && o.SyncedAt == null, ct);
        // The highest log id is treated as the last sync. The lastSyncAt value comes from that log
        // whether its flush succeeded or failed.
        var lastLog = await _db.SyncLogs.OrderByDescending(l => l.Id).FirstOrDefaultAsync(ct);

        var tariffPending = await _db.TariffMutations
            .CountAsync(m => m.State == TariffMutationState.Pending, ct);
        var tariffSyncing = await _db.TariffMutations
            .CountAsync(m => m.State == TariffMutationState.Syncing, ct);
        var tariffConflictOps = await _db.TariffMutations
            .CountAsync(m => m.State == TariffMutationState.Conflict, ct);
        var tariffFailed = await _db.TariffMutations
            .CountAsync(m => m.State == TariffMutationState.Failed, ct);

        // A null options object falls back to the defaults. The warning sums mutation counts,
        // while tariffConflicts counts distinct tariffs.
        var warnThreshold = (_tariffOptions ?? TariffSyncOptions.Default).WarnThreshold;

        // Distinct tariffs affected by a conflict: tariffs with a mutation in
        // the conflict state plus tariffs with an unreviewed conflict record.
        var conflictOpPublicIds = await _db.TariffMutations
            .Where(m => m.State == TariffMutationState.Conflict)
            .Select(m => m.TariffPublicId)
            .Distinct()
            .ToListAsync(ct);
        var unreviewedConflictIds = await _db.TariffSyncConflicts
            .Where(c => c.State == TariffConflictState.Unreviewed)
            .Select(c => c.TariffPublicId)
            .Distinct()
            .ToListAsync(ct);
        // Public ids are matched case-insensitively, so "T1" and "t1" count as one tariff.
        var tariffConflicts = conflictOpPublicIds.Union(unreviewedConflictIds, StringComparer.OrdinalIgnoreCase).Count();

        return new
        {
            pending,
            skipped,
            skippedGroups = await SkippedSummaryAsync(ct),
            lastSyncAt = lastLog?.FinishedAt,
            lastSyncId = lastLog?.Id,
            tariffPending,
            tariffSyncing,
            tariffConflicts,
            tariffFailed,
            tariffWarning = (tariffPending + tariffSyncing + tariffConflictOps + tariffFailed) > warnThreshold,
            authInvalid = _authMonitor.IsAuthInvalid,
            authWarning = _authMonitor.CurrentWarning
        };
    }

    /// <summary>
    /// The take argument is passed straight to the query, so a value of zero returns an empty list.
    /// </summary>
    public async Task<IReadOnlyList<SyncLog>> RecentLogsAsync(int take, CancellationToken ct = default)
        => await _db.SyncLogs.OrderByDescending(l => l.Id).Take(take).ToListAsync(ct);

    /// <summary>
    /// Manually dismisses parked ("Skipped") outbox rows so they leave the
    /// queue and the diagnostics for good — the operator decides a parked
    /// event no longer needs to reach the cloud.
    /// <paramref name="ids"/> empty = dismiss every parked row.
    /// </summary>
    public async Task<int> DismissSkippedAsync(
        IReadOnlyCollection<long> ids, CancellationToken ct = default)
    {
        var query = _db.Outbox.Where(o => o.SkippedAt != null && o.SyncedAt == null);
        // An empty id list means every parked row. Ids that are not currently parked, whether
        // already synced or never skipped, are ignored, and the return value counts only the rows
        // actually changed.
        if (ids is { Count: > 0 })
            query = query.Where(o => ids.Contains(o.Id));
        var rows = await query.ToListAsync(ct);
        var now = DateTimeOffset.UtcNow;
        foreach (var row in rows)
        {
            // SyncedAt set WITHOUT a cloud receipt: the row leaves the pending
            // queue and the diagnostics, but is recognizably DISMISSED — the
            // hash chain keeps its anchor, and nothing claims the cloud
            // acknowledged it.
            row.SyncedAt = now;
            row.SkipReason = DismissedSkipReason;
        }
        await _db.SaveChangesAsync(ct);
        return rows.Count;
    }

    /// <summary>
    /// Skip reason written on rows the operator dismissed, so they can be
    /// told apart from rows the cloud actually acknowledged.
    /// </summary>
    public const string DismissedSkipReason = "dismissed";

    /// <summary>
    /// This puts parked rows back into the pending queue. It uses the same id rules as
    /// DismissSkippedAsync.
    /// </summary>
    public async Task<int> RequeueSkippedAsync(
        IReadOnlyCollection<long> ids, CancellationToken ct = default)
    {
        var query = _db.Outbox.Where(o => o.SkippedAt != null && o.SyncedAt == null);
        if (ids is { Count: > 0 })
            query = query.Where(o => ids.Contains(o.Id));
        var rows = await query.ToListAsync(ct);
        foreach (var row in rows)
        {
            row.SkippedAt = null;
            row.SkipReason = null;
            // Resetting Attempts gives the row the full 25-rejection budget again. LastError is
            // kept so the previous failure stays visible until the next push.
            row.Attempts = 0;
        }
        await _db.SaveChangesAsync(ct);
        return rows.Count;
    }
}
