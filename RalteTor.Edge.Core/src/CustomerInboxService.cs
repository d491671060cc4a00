/*
 * Turns customer requests that arrive from the cloud as EdgeCommandDto commands into
 * CustomerInboxItem rows, then lets the cashier approve, complete or reject them. The request
 * kinds are orders, waiter calls, table opening, tournament joins and joining a session. Each
 * incoming command is deduplicated by Kind plus CloudRequestId (for customer.join, by the command
 * Id) and is either stored as "pending" or resolved on the spot. Resolutions that the cloud must
 * learn about are queued through OutboxWriter on the same EdgeDbContext before SaveChangesAsync,
 * under an idempotency key built from the request id. The cashier actions and the automatic
 * table-open and join paths run under one static SemaphoreSlim, reload the row and return its
 * current state when it was already handled the same way. ListAsync builds the cashier screen:
 * live pending rows plus recent automatic openings, deliveries and joins.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Masa QR'ından gelen müşteri isteklerinin (sipariş, garson) kasada onaya
/// düşmesi. Bulut komutu burada <see cref="CustomerInboxItem"/> olur; kasa
/// dokununca sipariş oluşturulur / bulut inbox'u kapatılır.
/// </summary>
public sealed class CustomerInboxService
{
    /// <summary>
    /// Used as the reject reason sent to the cloud when a table-open or tournament-join request has
    /// expired, and also as the exception message for an expired tournament join.
    /// </summary>
    private const string ExpiredRejectReason = "İstek süresi doldu.";
    /// <summary>
    /// Exception text only; the cloud receives ExpiredRejectReason instead.
    /// </summary>
    private const string ExpiredOpenErrorMessage = "Bu masa açma isteğinin süresi doldu.";

    /// <summary>
    /// Static, so it is shared by every CustomerInboxService instance in the process and at most
    /// one guarded operation runs at a time. It is not reentrant: a method holding it must not call
    /// another method that waits on it, or it will block forever.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private readonly EdgeDbContext _db;
    private readonly OrderService _orders;
    private readonly SessionService _sessions;
    private readonly ILogger<CustomerInboxService> _logger;
    /// <summary>
    /// Optional station context; it supplies the cashier name through HandledByName and is passed
    /// to OutboxWriter and to the tournament and shift services.
    /// </summary>
    private readonly StationContext? _actor;
    /// <summary>
    /// Optional; activity entries are written only when it is injected.
    /// </summary>
    private readonly ActivityLogService? _activity;
    /// <summary>
    /// Optional; without it ApproveOrderAsync still succeeds but dispatches no station tickets.
    /// </summary>
    private readonly StationTicketService? _stationTickets;
    /// <summary>
    /// Source of "now" for the instance methods.
    /// </summary>
    private readonly System.TimeProvider _clock;
    private readonly TournamentService _tournaments;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching for every payload
    /// read by DeserializePayload.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    public CustomerInboxService(
        EdgeDbContext db,
        OrderService orders,
        SessionService sessions,
        ILogger<CustomerInboxService> logger,
        StationContext? actor = null,
        ActivityLogService? activity = null,
        System.TimeProvider? clock = null,
        TournamentService? tournaments = null,
        StationTicketService? stationTickets = null)
    {
        _db = db;
        _orders = orders;
        _sessions = sessions;
        _logger = logger;
        _actor = actor;
        _activity = activity;
        _stationTickets = stationTickets;
        // Falls back to the real system clock when none is injected.
        _clock = clock ?? System.TimeProvider.System;
        // When no TournamentService is injected, one is built on the same context and actor, with
        // its own ShiftService. Registrations in ApproveTournamentJoinAsync therefore run on the
        // same context as the transaction opened there.
        _tournaments = tournaments ?? new TournamentService(_db, new ShiftService(_db, _actor), _actor);
    }

    /// <summary>
    /// Cashier name recorded on outbox messages and DTOs. It is null when there is no actor or its
    /// UserName is blank, so a whitespace-only name is never sent.
    /// </summary>
    private string? HandledByName =>
        string.IsNullOrWhiteSpace(_actor?.UserName) ? null : _actor.UserName.Trim();

    /// <summary>Bulut komutunu gelen kutusu kaydına çevirir.</summary>
    public async Task<CustomerInboxItem?> HandleCommandAsync(EdgeCommandDto command, CancellationToken ct = default)
    {
        // Dispatches on the exact, case-sensitive kind string; any other kind returns null and
        // creates no row. Each handler returns an existing row for a repeated command or the newly
        // stored one, and returns null for an invalid payload.
        return command.Kind switch
        {
            "customer.order" => await HandleOrderCommandAsync(command, ct),
            "customer.waiter" => await HandleWaiterCommandAsync(command, ct),
            "customer.table_open" => await HandleTableOpenCommandAsync(command, ct),
            "customer.tournament_join" => await HandleTournamentJoinCommandAsync(command, ct),
            "customer.join" => await HandleCustomerJoinCommandAsync(command, ct),
            _ => null,
        };
    }

    /// <summary>Gelen kutusu listesi (kasa ekranı + ikonu).</summary>
    public async Task<CustomerInboxListResponse> ListAsync(CancellationToken ct = default)
    {
        // One timestamp is used for every expiry check and cutoff in this call, so all rows are
        // judged against the same instant.
        var now = _clock.GetUtcNow();

        // Onay bekleyenleri oku; süresi dolanları kapat.
        var pending = await _db.CustomerInboxItems
            .Where(x => x.Status == "pending")
            .ToListAsync(ct);

        // Only table_open and tournament_join rows carry an expiry. Expired ones are closed here
        // as done/expired, without an outbox message, and left out of the pending list. A payload
        // with no ExpiresAt, or one that cannot be read, never expires.
        var expiredCount = 0;
        var activePending = new List<CustomerInboxItem>(pending.Count);
        foreach (var row in pending)
        {
            if (row.Kind == "table_open"
                && IsExpired(DeserializePayload<CustomerTableOpenCommandPayload>(row.PayloadJson)?.ExpiresAt, now))
            {
                row.Status = "done";
                row.Resolution = "expired";
                row.ResolvedAt = now;
                expiredCount++;
                continue;
            }

            if (row.Kind == "tournament_join")
            {
                var joinPayload = DeserializePayload<CustomerTournamentJoinCommandPayload>(row.PayloadJson);
                if (IsExpired(joinPayload?.ExpiresAt, now))
                {
                    row.Status = "done";
                    row.Resolution = "expired";
                    row.ResolvedAt = now;
                    expiredCount++;
                    continue;
                }
            }

            activePending.Add(row);
        }

        // The tracked rows changed above are saved only if at least one expired, so a plain
        // listing does not write.
        if (expiredCount > 0)
            await _db.SaveChangesAsync(ct);

        // Oldest first; Id breaks ties between rows created at the same instant.
        var sorted = activePending.OrderBy(x => x.CreatedAt).ThenBy(x => x.Id).ToList();

        var items = new List<CustomerInboxItemDto>(sorted.Count);
        // Each row is expanded with its session, table, payload lines and warnings.
        foreach (var row in sorted)
            items.Add(await BuildItemDtoAsync(row, ct));

        // Son 2 saatte otomatik açılan masa QR'ları — kasa çanı uyarısı.
        var autoOpenCutoff = now.AddHours(-2);
        // Loads every auto-opened table_open row. The two-hour window is applied in memory below,
        // using ResolvedAt or, when that is missing, CreatedAt.
        var autoOpenedRows = await _db.CustomerInboxItems
            .AsNoTracking()
            .Where(x => x.Kind == "table_open"
                && x.Status == "done"
                && x.Resolution == "auto_opened")
            .ToListAsync(ct);

        // Keeps the newest ten within the last two hours. Example: with now at 14:00 the cutoff is
        // 12:00, so a row resolved at 11:59 is dropped and one at 12:00 is kept.
        var recentAutoOpens = autoOpenedRows
            .Where(x => (x.ResolvedAt ?? x.CreatedAt) >= autoOpenCutoff)
            .OrderByDescending(x => x.ResolvedAt ?? x.CreatedAt)
            .Take(10)
            .Select(x => new CustomerInboxAutoOpenNoticeDto(
                x.Id,
                x.CloudRequestId,
                x.TableName,
                x.CustomerName,
                x.SessionUuid,
                x.ResolvedAt ?? x.CreatedAt))
            .ToList();

        // Son 12 saatte teslim edilen siparişler ve tamamlanan garson çağrıları.
        var deliveredOrders = await _db.CustomerInboxItems
            .AsNoTracking()
            .Where(x => x.Kind == "order"
                && x.Status == "done"
                && x.Resolution == "served")
            .ToListAsync(ct);
        // Waiter calls finished by CompleteAsync have Resolution "done". Calls stored as
        // "session_closed" are not shown.
        var deliveredWaiterRows = await _db.CustomerInboxItems
            .AsNoTracking()
            .Where(x => x.Kind == "waiter"
                && x.Status == "done"
                && x.Resolution == "done")
            .ToListAsync(ct);

        // Rows with no ResolvedAt are treated as DateTimeOffset.MinValue and so always fall
        // outside the 12-hour window.
        var deliveredCutoff = now.AddHours(-12);
        var deliveredScoped = deliveredOrders
            .Where(x => (x.ResolvedAt ?? DateTimeOffset.MinValue) >= deliveredCutoff)
            .ToList();
        var deliveredWaiter = deliveredWaiterRows
            .Where(x => (x.ResolvedAt ?? DateTimeOffset.MinValue) >= deliveredCutoff)
            .ToList();

        // Each kind is capped at its newest 50 before merging, so the merged list holds at most
        // 100 rows.
        var recentOrders = deliveredScoped
            .Where(x => x.Kind == "order")
            .OrderByDescending(x => x.ResolvedAt)
            .ThenByDescending(x => x.Id)
            .Take(50)
            .ToList();
        var recentWaiter = deliveredWaiter
            .OrderByDescending(x => x.ResolvedAt)
            .ThenByDescending(x => x.Id)
            .Take(50)
            .ToList();
        // Merged newest first; Id breaks ties.
        var recentDelivered = recentOrders
            .Concat(recentWaiter)
            .OrderByDescending(x => x.ResolvedAt)
            .ThenByDescending(x => x.Id)
            .ToList();

        // Only order rows are looked up, because only served-order outbox messages are searched
        // for the cashier name.
        var handledByMap = await LoadServedHandledByMapAsync(recentOrders, ct);
        var deliveredItems = new List<CustomerInboxItemDto>(recentDelivered.Count);
        foreach (var row in recentDelivered)
        {
            string? deliveredHandledBy = null;
            // Waiter rows keep a null handler name. Order rows absent from the map also stay null,
            // since TryGetValue sets the out value to null on a miss.
            if (row.Kind == "order")
                handledByMap.TryGetValue(row.CloudRequestId, out deliveredHandledBy);
            deliveredItems.Add(await BuildItemDtoAsync(row, ct, deliveredHandledBy));
        }

        // Son müşteri hesaba katılımları.
        var recentJoinRows = await _db.CustomerInboxItems
            .AsNoTracking()
            .Where(x => x.Kind == "customer_join")
            .ToListAsync(ct);
        // Uses the same two-hour cutoff and notice shape as automatic openings. customer_join rows
        // are only ever created as done, so no status filter is applied.
        var recentCustomerJoins = recentJoinRows
            .Where(x => (x.ResolvedAt ?? x.CreatedAt) >= autoOpenCutoff)
            .OrderByDescending(x => x.ResolvedAt ?? x.CreatedAt)
            .Take(10)
            .Select(x => new CustomerInboxAutoOpenNoticeDto(
                x.Id,
                x.CloudRequestId,
                x.TableName,
                x.CustomerName,
                x.SessionUuid,
                x.ResolvedAt ?? x.CreatedAt))
            .ToList();

        // Setting read by key; a missing Meta row passes null to WaiterCallLabels.FromCloud.
        var waiterCallLabel = await _db.Meta.FindAsync(new object[] { "settings.qrWaiterCallLabel" }, ct);

        // The count is the number of live pending rows after expired ones were removed.
        return new CustomerInboxListResponse(
            items.Count,
            items,
            recentAutoOpens,
            deliveredItems,
            recentCustomerJoins,
            WaiterCallLabels.CloudValue(WaiterCallLabels.FromCloud(waiterCallLabel?.Value)));
    }

    /// <summary>Onay: siparişi hazırlanıyor olarak işaretle ve buluta bildir.</summary>
    public async Task<CustomerInboxItemDto> ApproveOrderAsync(long id, CancellationToken ct = default)
    {
        // Serializes with the other guarded operations, so approval and completion of the same row
        // cannot interleave.
        await Gate.WaitAsync(ct);
        try
        {
            var item = await _db.CustomerInboxItems.FindAsync(new object[] { id }, ct)
                ?? throw new KeyNotFoundException("Gelen kutusu kaydı bulunamadı.");

            // FindAsync can return an instance already tracked by this context. Reloading reads
            // the current database values, so a status set elsewhere is seen before the checks
            // below.
            await _db.Entry(item).ReloadAsync(ct);

            if (item.Kind != "order")
                throw new InvalidOperationException("Yalnız müşteri siparişi onaylanabilir.");
            if (item.Status == "done")
                throw new InvalidOperationException("Bu sipariş zaten sonuçlandırılmış.");

            // Approving twice returns the current state without a second outbox message or station
            // dispatch.
            if (item.Resolution == "preparing")
                return await BuildItemDtoAsync(item, ct);

            var payload = DeserializePayload<CustomerOrderCommandPayload>(item.PayloadJson)
                ?? throw new InvalidOperationException("Sipariş verisi okunamadı.");

            // Both calls act as checks here and throw if the session is missing or no longer
            // Open/Settled, or if any line has a bad quantity or an unmatched product. An order
            // that completion would refuse on these grounds therefore cannot be approved. The
            // built inputs are not written.
            var session = await RequireOpenSessionAsync(item.SessionUuid, payload.CloudSessionId, ct);
            var orderInputs = await ValidateAndBuildOrderInputsAsync(payload, ct);

            // Sadece "hazırlanıyor" işaretle — asıl sipariş yazımı tamamlamada gerçekleşir.
            item.Resolution = "preparing";
            // Status stays "pending", so the row remains listed and can still be completed or
            // rejected; only Resolution changes. The outbox key ends in ":preparing", which keeps
            // it separate from the later ":served" or ":rejected" key for the same order.
            EnqueueOrderResolved(item.CloudRequestId, "preparing", null, HandledByName);
            await _db.SaveChangesAsync(ct);

            // Tickets are dispatched only after the save succeeds.
            if (_stationTickets != null)
                await _stationTickets.DispatchQrOrderAsync(item, payload, session, ct);

            return await BuildItemDtoAsync(item, ct);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>İstek yerine getirildi: siparişse oturuma sipariş yaz, garsonsa sadece kapat.</summary>
    public async Task<CustomerInboxItemDto> CompleteAsync(long id, CancellationToken ct = default)
    {
        await Gate.WaitAsync(ct);
        try
        {
            var item = await _db.CustomerInboxItems.FindAsync(new object[] { id }, ct)
                ?? throw new KeyNotFoundException("Gelen kutusu kaydı bulunamadı.");

            await _db.Entry(item).ReloadAsync(ct);

            // Completing again returns the row unchanged when it is already served or done. A row
            // that was rejected, expired or closed with its session throws instead.
            if (item.Status == "done")
            {
                if (item.Resolution is "served" or "done")
                    return await BuildItemDtoAsync(item, ct);
                throw new InvalidOperationException("Bu kayıt zaten kapatılmış veya reddedilmiş.");
            }

            var now = _clock.GetUtcNow();

            // A waiter call has nothing to write locally. It is closed at once and reported
            // through a waiter_resolved message, which carries no status.
            if (item.Kind == "waiter")
            {
                item.Status = "done";
                item.Resolution = "done";
                item.ResolvedAt = now;
                EnqueueWaiterResolved(item.CloudRequestId, HandledByName);
                await _db.SaveChangesAsync(ct);
                return await BuildItemDtoAsync(item, ct);
            }

            // table_open, tournament_join and customer_join rows cannot be completed here.
            if (item.Kind != "order")
                throw new InvalidOperationException("Bu kayıt türü 'Tamam / Hazır' ile kapatılamaz.");

            var payload = DeserializePayload<CustomerOrderCommandPayload>(item.PayloadJson)
                ?? throw new InvalidOperationException("Sipariş verisi okunamadı.");

            // The session and product checks are repeated, because the session may have closed or
            // the catalog changed since approval. A pending order can also be completed without
            // having been approved first.
            var session = await RequireOpenSessionAsync(item.SessionUuid, payload.CloudSessionId, ct);
            var orderInputs = await ValidateAndBuildOrderInputsAsync(payload, ct);
            // Captured once, so the outbox message and the returned DTO show the same name.
            var cashierName = HandledByName;

            // A transaction is opened only on a relational provider and only when none is already
            // active. Otherwise tx stays null and any outer transaction governs.
            var tx = _db.Database.IsRelational() && _db.Database.CurrentTransaction == null
                ? await _db.Database.BeginTransactionAsync(ct)
                : null;

            try
            {
                OrderView created;
                // The order is created with "MASA QR" pushed as the actor for the duration of the
                // call. With an injected StationContext the injected OrderService is used.
                // Otherwise a new StationContext and an OrderService built on the same context
                // carry that actor.
                if (_actor != null)
                {
                    using (_actor.PushActor("MASA QR"))
                        created = await _orders.CreateAsync(session.TableId, session.Id, orderInputs, ct, "qr", true);
                }
                else
                {
                    var systemActor = new StationContext();
                    using (systemActor.PushActor("MASA QR"))
                    {
                        // Built on the same _db, so its writes run inside the transaction opened
                        // above.
                        var qrOrders = new OrderService(_db, new OverrideService(_db, null, null, null), _activity, systemActor, null);
                        created = await qrOrders.CreateAsync(session.TableId, session.Id, orderInputs, ct, "qr", true);
                    }
                }

                // The row change, the outbox message and the order are saved and then committed
                // together. When a transaction was opened and CreateAsync or the save throws,
                // disposal rolls it back and the row stays pending in the database.
                item.Status = "done";
                item.Resolution = "served";
                item.ResolvedAt = now;
                // Fills the session link only when the row had none, for example when the session
                // was found through CloudSessionId.
                item.SessionUuid ??= session.LocalUuid;
                // The created order's LocalUuid goes to the cloud with status "served".
                EnqueueOrderResolved(item.CloudRequestId, "served", null, cashierName, created.LocalUuid);
                await _db.SaveChangesAsync(ct);
                if (tx != null)
                    await tx.CommitAsync(ct);

                return await BuildItemDtoAsync(item, ct, cashierName);
            }
            finally
            {
                // Disposal without a prior commit rolls the transaction back.
                if (tx != null)
                    await tx.DisposeAsync();
            }
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Müşteriden gelen masa açma isteğini onayla — kasa oturumu açar.</summary>
    public async Task<CustomerInboxItemDto> OpenTableAsync(
        long id,
        CustomerInboxOpenRequest request,
        CancellationToken ct = default)
    {
        await Gate.WaitAsync(ct);
        try
        {
            var item = await _db.CustomerInboxItems.FindAsync(new object[] { id }, ct)
                ?? throw new KeyNotFoundException("Gelen kutusu kaydı bulunamadı.");

            await _db.Entry(item).ReloadAsync(ct);

            if (item.Kind != "table_open")
                throw new InvalidOperationException("Yalnız masa açma isteği bu işlemle açılabilir.");

            // A request already opened, by the cashier or automatically, returns its current
            // state. An expired one throws the expiry message, and any other final state throws.
            if (item.Status == "done")
            {
                if (item.Resolution is "opened" or "auto_opened")
                    return await BuildItemDtoAsync(item, ct);
                if (item.Resolution == "expired")
                    throw new InvalidOperationException(ExpiredOpenErrorMessage);
                throw new InvalidOperationException("Bu masa açma isteği zaten sonuçlandırılmış.");
            }

            var payload = DeserializePayload<CustomerTableOpenCommandPayload>(item.PayloadJson);
            var now = _clock.GetUtcNow();
            // An expired request is closed and reported as rejected, and that change is saved
            // before the exception. A later call therefore lands in the "expired" branch above
            // instead of repeating this work.
            if (IsExpired(payload?.ExpiresAt, now))
            {
                item.Status = "done";
                item.Resolution = "expired";
                item.ResolvedAt = now;
                EnqueueTableOpenResolved(item.CloudRequestId, "rejected", null, ExpiredRejectReason, HandledByName);
                await _db.SaveChangesAsync(ct);
                throw new InvalidOperationException(ExpiredOpenErrorMessage);
            }

            // The row's own TablePublicId wins; the payload value is used only when the row has
            // none.
            var tablePublicId = item.TablePublicId ?? payload?.TablePublicId;
            // Falls back to an active table with the same trimmed name when the public id finds
            // nothing.
            var table = await ResolveTableAsync(tablePublicId, item.TableName, ct)
                ?? throw new InvalidOperationException("Masa kasada bulunamadı — katalog senkronunu kontrol edin.");
            // A table found by public id may be inactive, so this check is needed even after a
            // match.
            if (!table.IsActive)
                throw new InvalidOperationException("Bu masa aktif değil.");

            SnapshotTariff? tariff;
            // An explicit tariff must exist and be active; a missing or inactive one is not
            // replaced by the default and ends in the exception below. A TariffId of null or 0
            // means the table default is used.
            if (request?.TariffId is > 0)
            {
                tariff = await _db.Tariffs.FirstOrDefaultAsync(t => t.Id == request.TariffId.Value && t.IsActive, ct);
            }
            else
            {
                tariff = await ResolveDefaultTariffAsync(table, ct);
            }

            if (tariff is null)
                throw new InvalidOperationException("Masa için geçerli bir tarife seçilmedi veya varsayılan tarife tanımlı değil.");

            // A cloud customer id is kept only when that customer exists locally; otherwise the
            // session opens without a customer.
            var customerId = await ResolveLocalCustomerIdAsync(payload?.CustomerId, ct);
            // Minutes from the request win; otherwise the tariff decides.
            var plannedMinutes = ResolveTableOpenPlannedMinutes(tariff, request?.PlannedMinutes);
            // Null gives 1, 0 gives 1 and 12 gives 8; values from 1 to 8 pass through unchanged.
            var playerCount = Math.Clamp(request?.PlayerCount ?? 1, 1, 8);

            var opened = await _sessions.OpenAsync(
                table.Id,
                tariff.Id,
                customerId,
                plannedMinutes,
                ct,
                0m,
                "cash",
                playerCount,
                false,
                null,
                null,
                true);

            // ResolvedAt is read after the session is opened, not at the start of the call.
            var openedAt = _clock.GetUtcNow();
            item.Status = "done";
            item.Resolution = "opened";
            // The new session's LocalUuid is stored on the row and sent to the cloud with status
            // "opened".
            item.SessionUuid = opened.LocalUuid;
            item.TableName = table.Name;
            item.ResolvedAt = openedAt;
            EnqueueTableOpenResolved(item.CloudRequestId, "opened", opened.LocalUuid, null, HandledByName);
            await _db.SaveChangesAsync(ct);

            return await BuildItemDtoAsync(item, ct);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Müşteriden gelen turnuva kayıt isteğini onayla — katılımcı oluştur.</summary>
    public async Task<CustomerInboxItemDto> ApproveTournamentJoinAsync(
        long id,
        string paymentMethod,
        CancellationToken ct = default)
    {
        await Gate.WaitAsync(ct);
        try
        {
            var item = await _db.CustomerInboxItems.FindAsync(new object[] { id }, ct)
                ?? throw new KeyNotFoundException("Gelen kutusu kaydı bulunamadı.");

            await _db.Entry(item).ReloadAsync(ct);

            if (item.Kind != "tournament_join")
                throw new InvalidOperationException("Yalnız turnuva katılım isteği bu işlemle onaylanabilir.");

            // An approved request returns its current state. An expired one throws the expiry
            // reason, and a rejected or other final state throws.
            if (item.Status == "done")
            {
                if (item.Resolution == "approved")
                    return await BuildItemDtoAsync(item, ct);
                if (item.Resolution == "expired")
                    throw new InvalidOperationException(ExpiredRejectReason);
                throw new InvalidOperationException("Bu turnuva katılım isteği zaten sonuçlandırılmış.");
            }

            // Trimmed and lowercased, so " Cash " becomes "cash". Null or any value other than
            // cash or free is refused before the payload is read or the row changed.
            var normalizedMethod = paymentMethod?.Trim().ToLowerInvariant();
            if (normalizedMethod is not ("cash" or "free"))
                throw new InvalidOperationException("Geçersiz ödeme yöntemi (nakit veya ücretsiz).");

            var payload = DeserializePayload<CustomerTournamentJoinCommandPayload>(item.PayloadJson)
                ?? throw new InvalidOperationException("Turnuva katılım isteği verisi okunamadı.");

            var now = _clock.GetUtcNow();
            // Handled like table opening: the row is saved as expired and a rejection is queued
            // before the throw.
            if (IsExpired(payload.ExpiresAt, now))
            {
                item.Status = "done";
                item.Resolution = "expired";
                item.ResolvedAt = now;
                EnqueueTournamentJoinResolved(item.CloudRequestId, "rejected", ExpiredRejectReason, null, HandledByName);
                await _db.SaveChangesAsync(ct);
                throw new InvalidOperationException(ExpiredRejectReason);
            }

            // The payload's tournament uuid wins. The fallback is the row's TablePublicId, where
            // HandleTournamentJoinCommandAsync stores the tournament uuid.
            var tournamentUuid = TrimOrNull(payload.TournamentLocalUuid) ?? item.TablePublicId;
            LocalTournament? tournament = null;
            if (!string.IsNullOrWhiteSpace(tournamentUuid))
            {
                tournament = await _db.Tournaments.FirstOrDefaultAsync(
                    t => t.LocalUuid == tournamentUuid, ct);
            }

            // A missing or closed tournament is rejected and saved before the throw, so the cloud
            // is told and the row leaves the pending list.
            if (tournament is null)
            {
                RejectTournamentJoinRow(_db, item, "Turnuva bulunamadı.", now, HandledByName, _actor);
                await _db.SaveChangesAsync(ct);
                throw new InvalidOperationException("Turnuva bulunamadı.");
            }

            if (!string.Equals(tournament.Status, "registration", StringComparison.Ordinal))
            {
                RejectTournamentJoinRow(_db, item, "Turnuva kaydı kapandı.", now, HandledByName, _actor);
                await _db.SaveChangesAsync(ct);
                throw new InvalidOperationException("Turnuva kaydı kapandı.");
            }

            // A positive local EntryFee wins over the payload's fee. Example: a local fee of 0 and
            // a payload fee of 50 give 50. Local 0 with payload 0 give 0, and then only "free" is
            // accepted. This check throws without closing the row.
            var entryFee = tournament.EntryFee > 0m ? tournament.EntryFee : payload.EntryFee;
            if (entryFee <= 0m && normalizedMethod != "free")
                throw new InvalidOperationException("Ücretsiz turnuvada yalnız ücretsiz kayıt seçilebilir.");

            // A customer already registered in this tournament is approved again with the existing
            // participant's LocalUuid, with no new registration and no new charge.
            if (payload.CustomerId is > 0)
            {
                var existing = await _db.TournamentParticipants.FirstOrDefaultAsync(
                    p => p.TournamentId == tournament.Id && p.CustomerId == payload.CustomerId.Value, ct);
                if (existing is not null)
                {
                    // Aynı müşteri zaten katılmışsa yeniden ücret tahsil etmeden onay ver.
                    item.Status = "done";
                    item.Resolution = "approved";
                    item.TableName = tournament.Name;
                    item.ResolvedAt = now;
                    EnqueueTournamentJoinResolved(
                        item.CloudRequestId, "approved", null, existing.LocalUuid, HandledByName);
                    await _db.SaveChangesAsync(ct);
                    return await BuildItemDtoAsync(item, ct, HandledByName);
                }
            }

            // Follows the same transaction rule as CompleteAsync, so registration, row update and
            // outbox message commit or roll back together.
            var tx = _db.Database.IsRelational() && _db.Database.CurrentTransaction == null
                ? await _db.Database.BeginTransactionAsync(ct)
                : null;

            try
            {
                // The name falls back from the payload to the row's CustomerName and then to the
                // literal "Oyuncu".
                var playerName = TrimOrNull(payload.CustomerName) ?? item.CustomerName ?? "Oyuncu";
                var participant = await _tournaments.RegisterParticipantAsync(
                    tournament.Id,
                    new RegisterParticipantRequest(
                        playerName,
                        null,
                        payload.CustomerId,
                        normalizedMethod,
                        null),
                    ct);

                // TableName is overwritten with the tournament's name, which this row type shows
                // in that column.
                item.Status = "done";
                item.Resolution = "approved";
                item.TableName = tournament.Name;
                item.ResolvedAt = now;
                EnqueueTournamentJoinResolved(
                    item.CloudRequestId, "approved", null, participant.LocalUuid, HandledByName);
                await _db.SaveChangesAsync(ct);

                if (tx != null)
                    await tx.CommitAsync(ct);

                return await BuildItemDtoAsync(item, ct, HandledByName);
            }
            finally
            {
                if (tx != null)
                    await tx.DisposeAsync();
            }
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Rejects a pending order, table-open or tournament-join request and tells the cloud. A reason
    /// is required except for tournament joins, which default to a fixed text. The reason is
    /// checked before the row's state, so an empty reason throws even when the row is already
    /// rejected. An already rejected row is returned unchanged; any other final state throws.
    /// Waiter calls and other kinds fall to the default case and throw.
    /// </summary>
    public async Task<CustomerInboxItemDto> RejectAsync(long id, string? reason, CancellationToken ct = default)
    {
        await Gate.WaitAsync(ct);
        try
        {
            var item = await _db.CustomerInboxItems.FindAsync(new object[] { id }, ct)
                ?? throw new KeyNotFoundException("Gelen kutusu kaydı bulunamadı.");

            await _db.Entry(item).ReloadAsync(ct);

            string normalizedReason;
            if (item.Kind == "tournament_join")
            {
                normalizedReason = string.IsNullOrWhiteSpace(reason) ? "Kafe isteği reddetti." : reason.Trim();
            }
            else
            {
                if (string.IsNullOrWhiteSpace(reason))
                    throw new InvalidOperationException("Red nedeni zorunludur.");
                normalizedReason = reason.Trim();
            }

            if (item.Status == "done")
            {
                if (item.Resolution == "rejected")
                    return await BuildItemDtoAsync(item, ct);
                throw new InvalidOperationException("Bu kayıt zaten tamamlanmış — reddedilemez.");
            }

            var now = _clock.GetUtcNow();
            item.Status = "done";
            item.Resolution = "rejected";
            item.ResolvedAt = now;

            // Each kind queues its own message type and key, and each carries the trimmed reason.
            switch (item.Kind)
            {
                case "order":
                    EnqueueOrderResolved(item.CloudRequestId, "rejected", normalizedReason, HandledByName);
                    break;
                case "table_open":
                    EnqueueTableOpenResolved(
                        item.CloudRequestId, "rejected", null, normalizedReason, HandledByName);
                    break;
                case "tournament_join":
                    EnqueueTournamentJoinResolved(
                        item.CloudRequestId, "rejected", normalizedReason, null, HandledByName);
                    break;
                default:
                    throw new InvalidOperationException("Bu kayıt türü reddedilemez.");
            }

            await _db.SaveChangesAsync(ct);
            return await BuildItemDtoAsync(item, ct);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Hesap kapatıldığında bekleyen inbox kayıtlarını kapat.</summary>
    public static async Task<int> CloseForSessionAsync(
        EdgeDbContext db,
        string sessionUuid,
        DateTimeOffset closedAt,
        CancellationToken ct = default)
    {
        // A blank uuid matches nothing and returns 0 without a query.
        if (string.IsNullOrWhiteSpace(sessionUuid))
            return 0;

        var pending = await db.CustomerInboxItems
            .Where(x => x.SessionUuid == sessionUuid && x.Status == "pending")
            .ToListAsync(ct);

        // Rows are only changed in the given context; the caller must save. No outbox message is
        // queued here, so the cloud receives no per-request resolution from this path.
        foreach (var row in pending)
        {
            row.Status = "done";
            row.Resolution = "session_closed";
            row.ResolvedAt = closedAt;
        }

        // Returns how many pending rows were closed, 0 when none.
        return pending.Count;
    }

    /// <summary>Turnuvaya ait bekleyen katılım isteklerini reddet.</summary>
    public async Task<int> RejectPendingTournamentJoinsAsync(
        string tournamentLocalUuid,
        string reason,
        CancellationToken ct = default)
    {
        // Runs the static overload under the Gate with this service's clock and actor, and saves
        // only when at least one row changed.
        await Gate.WaitAsync(ct);
        try
        {
            var count = await RejectPendingTournamentJoinsAsync(
                _db,
                tournamentLocalUuid,
                reason,
                _clock.GetUtcNow(),
                _actor,
                ct);

            if (count > 0)
                await _db.SaveChangesAsync(ct);
            return count;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Static overload usable without a service instance. It changes rows and queues messages on
    /// the given context but does not save. Without resolvedAt it uses the system UTC time rather
    /// than an injected clock.
    /// </summary>
    public static async Task<int> RejectPendingTournamentJoinsAsync(
        EdgeDbContext db,
        string tournamentLocalUuid,
        string reason,
        DateTimeOffset? resolvedAt = null,
        StationContext? actor = null,
        CancellationToken ct = default)
    {
        // A blank uuid returns 0 before any query.
        var trimmedUuid = TrimOrNull(tournamentLocalUuid);
        if (trimmedUuid is null)
            return 0;

        var trimmedReason = string.IsNullOrWhiteSpace(reason)
            ? "Kafe isteği reddetti."
            : reason.Trim();
        var effectiveNow = resolvedAt ?? DateTimeOffset.UtcNow;
        var handledByName = TrimOrNull(actor?.UserName);

        // Every pending tournament join is loaded and then matched in memory. The tournament uuid
        // sits in the JSON payload, with TablePublicId as the fallback.
        var pending = await db.CustomerInboxItems
            .Where(x => x.Kind == "tournament_join"
                && x.Status == "pending")
            .ToListAsync(ct);

        var updated = 0;
        foreach (var row in pending)
        {
            var payload = DeserializePayload<CustomerTournamentJoinCommandPayload>(row.PayloadJson);
            var rowTournamentUuid = TrimOrNull(payload?.TournamentLocalUuid) ?? TrimOrNull(row.TablePublicId);
            // Ordinal, case-sensitive comparison of the trimmed values.
            if (!string.Equals(rowTournamentUuid, trimmedUuid, StringComparison.Ordinal))
                continue;

            RejectTournamentJoinRow(db, row, trimmedReason, effectiveNow, handledByName, actor);
            updated++;
        }

        return updated;
    }

    /// <summary>
    /// An invalid body (unreadable JSON or a CustomerOrderId that is not positive) is logged and
    /// yields null with no row. A repeated command returns the stored row unchanged. When the
    /// session is missing or not Open/Settled, the order is stored already rejected and a rejection
    /// is queued for the cloud. Otherwise it is stored as pending for the cashier.
    /// </summary>
    private async Task<CustomerInboxItem?> HandleOrderCommandAsync(EdgeCommandDto command, CancellationToken ct)
    {
        var payload = DeserializePayload<CustomerOrderCommandPayload>(command.PayloadJson);
        if (payload is null || payload.CustomerOrderId <= 0)
        {
            _logger.LogWarning("customer.order komutu geçersiz gövdeyle geldi (#{CommandId}).", command.Id);
            return null;
        }

        // Fast duplicate check. InsertIdempotentAsync re-reads by the same pair when its save
        // fails.
        var existing = await _db.CustomerInboxItems.FirstOrDefaultAsync(
            x => x.Kind == "order" && x.CloudRequestId == payload.CustomerOrderId, ct);
        if (existing is not null)
            return existing;

        var now = _clock.GetUtcNow();
        var session = await FindSessionAsync(payload.SessionUuid, payload.CloudSessionId, ct);
        // The local table name wins over the payload's, with "Masa" as the last fallback.
        var tableName = await ResolveTableDisplayNameAsync(session?.TableId, payload.TableName, ct);

        if (session is null || session.Status is not (SessionState.Open or SessionState.Settled))
        {
            var row = new CustomerInboxItem
            {
                Kind = "order",
                CloudRequestId = payload.CustomerOrderId,
                SessionUuid = session?.LocalUuid ?? payload.SessionUuid,
                TableName = tableName,
                CustomerName = TrimOrNull(payload.CustomerName),
                PayloadJson = command.PayloadJson,
                Status = "done",
                Resolution = "rejected",
                CreatedAt = now,
                ResolvedAt = now,
            };
            // The rejection is queued on _db before InsertIdempotentAsync calls SaveChangesAsync.
            EnqueueOrderResolved(payload.CustomerOrderId, "rejected",
                "Hesap kapalı veya kasada bulunamadı.", HandledByName);
            return await InsertIdempotentAsync(row, ct);
        }

        var pendingRow = new CustomerInboxItem
        {
            Kind = "order",
            CloudRequestId = payload.CustomerOrderId,
            SessionUuid = session.LocalUuid,
            TableName = tableName,
            CustomerName = TrimOrNull(payload.CustomerName),
            PayloadJson = command.PayloadJson,
            Status = "pending",
            CreatedAt = now,
        };
        return await InsertIdempotentAsync(pendingRow, ct);
    }

    /// <summary>
    /// Follows the same flow as orders. The difference is that a request for a missing or closed
    /// session is stored as "session_closed" and reported with a waiter_resolved message, which has
    /// no status or reason.
    /// </summary>
    private async Task<CustomerInboxItem?> HandleWaiterCommandAsync(EdgeCommandDto command, CancellationToken ct)
    {
        var payload = DeserializePayload<CustomerWaiterCommandPayload>(command.PayloadJson);
        if (payload is null || payload.WaiterRequestId <= 0)
        {
            _logger.LogWarning("customer.waiter komutu geçersiz gövdeyle geldi (#{CommandId}).", command.Id);
            return null;
        }

        var existing = await _db.CustomerInboxItems.FirstOrDefaultAsync(
            x => x.Kind == "waiter" && x.CloudRequestId == payload.WaiterRequestId, ct);
        if (existing is not null)
            return existing;

        var now = _clock.GetUtcNow();
        var session = await FindSessionAsync(payload.SessionUuid, payload.CloudSessionId, ct);
        var tableName = await ResolveTableDisplayNameAsync(session?.TableId, payload.TableName, ct);

        if (session is null || session.Status is not (SessionState.Open or SessionState.Settled))
        {
            var row = new CustomerInboxItem
            {
                Kind = "waiter",
                CloudRequestId = payload.WaiterRequestId,
                SessionUuid = session?.LocalUuid ?? payload.SessionUuid,
                TableName = tableName,
                CustomerName = TrimOrNull(payload.CustomerName),
                PayloadJson = command.PayloadJson,
                Status = "done",
                Resolution = "session_closed",
                CreatedAt = now,
                ResolvedAt = now,
            };
            EnqueueWaiterResolved(payload.WaiterRequestId, HandledByName);
            return await InsertIdempotentAsync(row, ct);
        }

        var pendingRow = new CustomerInboxItem
        {
            Kind = "waiter",
            CloudRequestId = payload.WaiterRequestId,
            SessionUuid = session.LocalUuid,
            TableName = tableName,
            CustomerName = TrimOrNull(payload.CustomerName),
            PayloadJson = command.PayloadJson,
            Status = "pending",
            CreatedAt = now,
        };
        return await InsertIdempotentAsync(pendingRow, ct);
    }

    private async Task<CustomerInboxItem?> HandleTableOpenCommandAsync(EdgeCommandDto command, CancellationToken ct)
    {
        var payload = DeserializePayload<CustomerTableOpenCommandPayload>(command.PayloadJson);
        if (payload is null || payload.TableRequestId <= 0)
        {
            _logger.LogWarning("customer.table_open komutu geçersiz gövdeyle geldi (#{CommandId}).", command.Id);
            return null;
        }

        var existing = await _db.CustomerInboxItems.FirstOrDefaultAsync(
            x => x.Kind == "table_open" && x.CloudRequestId == payload.TableRequestId, ct);
        if (existing is not null)
            return existing;

        // "auto" in any case and with surrounding spaces selects automatic opening. Anything else,
        // including a missing Mode, goes to cashier approval.
        var isAuto = string.Equals(
            payload.Mode?.Trim(),
            "auto",
            StringComparison.OrdinalIgnoreCase);

        // The approval path runs without the Gate. It only records the request as expired,
        // rejected or pending and never opens a session.
        if (!isAuto)
        {
            var now = _clock.GetUtcNow();
            var table = await ResolveTableAsync(payload.TablePublicId, payload.TableName, ct);
            // The display name is the local table name, then the trimmed payload name, then
            // "Masa".
            var displayName = table?.Name ?? TrimOrNull(payload.TableName) ?? "Masa";

            if (IsExpired(payload.ExpiresAt, now))
            {
                return await ExpireTableOpenCommandAsync(
                    payload,
                    command.PayloadJson,
                    table?.PublicId ?? TrimOrNull(payload.TablePublicId),
                    displayName,
                    now,
                    ct);
            }

            // A missing or inactive table is rejected at once instead of being queued for the
            // cashier.
            if (table is not { IsActive: true })
            {
                var rejectedRow = new CustomerInboxItem
                {
                    Kind = "table_open",
                    CloudRequestId = payload.TableRequestId,
                    TablePublicId = TrimOrNull(payload.TablePublicId),
                    TableName = displayName,
                    CustomerName = TrimOrNull(payload.CustomerName),
                    PayloadJson = command.PayloadJson,
                    Status = "done",
                    Resolution = "rejected",
                    CreatedAt = now,
                    ResolvedAt = now,
                };
                EnqueueTableOpenResolved(
                    payload.TableRequestId,
                    "rejected",
                    null,
                    "Masa kasada bulunamadı veya aktif değil.",
                    HandledByName);
                return await InsertIdempotentAsync(rejectedRow, ct);
            }

            // The local PublicId is preferred, so the lookup in OpenTableAsync matches the table
            // directly.
            var pendingRow = new CustomerInboxItem
            {
                Kind = "table_open",
                CloudRequestId = payload.TableRequestId,
                TablePublicId = table.PublicId ?? TrimOrNull(payload.TablePublicId),
                TableName = displayName,
                CustomerName = TrimOrNull(payload.CustomerName),
                PayloadJson = command.PayloadJson,
                Status = "pending",
                CreatedAt = now,
            };
            return await InsertIdempotentAsync(pendingRow, ct);
        }

        // Automatic opening creates a session, so it runs under the Gate. The duplicate check is
        // repeated inside because another call may have stored this request while this one waited.
        await Gate.WaitAsync(ct);
        try
        {
            // Kilidi beklerken aynı istek işlenmiş olabilir.
            existing = await _db.CustomerInboxItems.FirstOrDefaultAsync(
                x => x.Kind == "table_open" && x.CloudRequestId == payload.TableRequestId, ct);
            if (existing is not null)
                return existing;

            var now = _clock.GetUtcNow();
            var table = await ResolveTableAsync(payload.TablePublicId, payload.TableName, ct);
            // Reloads the table so IsActive reflects the database and not an older tracked copy.
            if (table is not null)
                await _db.Entry(table).ReloadAsync(ct);
            var tableName = table?.Name ?? TrimOrNull(payload.TableName) ?? "Masa";

            if (IsExpired(payload.ExpiresAt, now))
            {
                return await ExpireTableOpenCommandAsync(
                    payload,
                    command.PayloadJson,
                    table?.PublicId ?? TrimOrNull(payload.TablePublicId),
                    tableName,
                    now,
                    ct);
            }

            if (table is not { IsActive: true })
            {
                return await RejectAutoTableOpenAsync(payload, command.PayloadJson, tableName,
                    "Masa kasada bulunamadı veya aktif değil.", now, ct);
            }

            // SessionService evaluates whether the table can be opened. A non-null message from
            // TableAvailabilityGate becomes the rejection reason sent to the cloud.
            var availability = await _sessions.EvaluateOpenAsync(table.Id, false, ct);
            var blockMessage = TableAvailabilityGate.QrOpenBlockMessage(availability);
            if (blockMessage is not null)
            {
                return await RejectAutoTableOpenAsync(payload, command.PayloadJson, tableName, blockMessage, now, ct);
            }

            var defaultTariff = await ResolveDefaultTariffAsync(table, ct);
            if (defaultTariff is null)
            {
                return await RejectAutoTableOpenAsync(payload, command.PayloadJson, tableName,
                    "Masanın varsayılan tarifesi tanımlı değil.", now, ct);
            }

            var customerId = await ResolveLocalCustomerIdAsync(payload.CustomerId, ct);
            // Without a cashier request, only the tariff decides the minutes.
            var plannedMinutes = ResolveTableOpenPlannedMinutes(defaultTariff);

            // An InvalidOperationException from OpenAsync becomes a stored rejection carrying the
            // exception message; other exceptions propagate.
            SessionView opened;
            try
            {
                opened = await _sessions.OpenAsync(
                    table.Id,
                    defaultTariff.Id,
                    customerId,
                    plannedMinutes,
                    ct,
                    0m,
                    "cash",
                    1,
                    false,
                    null,
                    null,
                    false);
            }
            catch (InvalidOperationException ex)
            {
                return await RejectAutoTableOpenAsync(payload, command.PayloadJson, tableName, ex.Message, now, ct);
            }

            // Stored already done as "auto_opened", which ListAsync shows as a recent automatic
            // opening.
            var autoOpenedRow = new CustomerInboxItem
            {
                Kind = "table_open",
                CloudRequestId = payload.TableRequestId,
                SessionUuid = opened.LocalUuid,
                TablePublicId = table.PublicId ?? TrimOrNull(payload.TablePublicId),
                TableName = table.Name,
                CustomerName = TrimOrNull(payload.CustomerName),
                PayloadJson = command.PayloadJson,
                Status = "done",
                Resolution = "auto_opened",
                CreatedAt = now,
                ResolvedAt = now,
            };
            EnqueueTableOpenResolved(
                payload.TableRequestId,
                "opened",
                opened.LocalUuid,
                null,
                HandledByName);
            if (_activity is not null)
            {
                await _activity.LogAsync(
                    "customer_inbox.auto_table_opened",
                    $"Masa {table.Name} müşteri QR isteğiyle otomatik açıldı ({payload.CustomerName ?? "Müşteri"}).",
                    null,
                    "qr",
                    "session",
                    opened.Id,
                    ct);
            }
            return await InsertIdempotentAsync(autoOpenedRow, ct);
        }
        finally
        {
            Gate.Release();
        }
    }

    private async Task<CustomerInboxItem?> HandleCustomerJoinCommandAsync(EdgeCommandDto command, CancellationToken ct)
    {
        var payload = DeserializePayload<CustomerJoinCommandPayload>(command.PayloadJson);
        // Needs a positive CustomerId and a non-blank session uuid; otherwise the command is
        // logged and ignored.
        if (payload is null || payload.CustomerId <= 0 || string.IsNullOrWhiteSpace(payload.SessionLocalUuid))
        {
            _logger.LogWarning("customer.join komutu geçersiz gövdeyle geldi (#{CommandId}).", command.Id);
            return null;
        }

        await Gate.WaitAsync(ct);
        try
        {
            // Deduplicated by the command's own Id, which is stored in CloudRequestId.
            var existing = await _db.CustomerInboxItems.FirstOrDefaultAsync(
                x => x.Kind == "customer_join" && x.CloudRequestId == command.Id, ct);
            if (existing is not null)
                return existing;

            var sessionUuid = payload.SessionLocalUuid.Trim();
            var session = await _db.Sessions.FirstOrDefaultAsync(s => s.LocalUuid == sessionUuid, ct);
            // A missing or closed session, or one that already has a customer, is ignored with an
            // information log and no row. The command then leaves no trace in the inbox.
            if (session is null || session.Status is not (SessionState.Open or SessionState.Settled))
            {
                _logger.LogInformation("customer.join (#{CommandId}) yok sayıldı: hesap açık değil.", command.Id);
                return null;
            }

            if (session.CustomerId is not null)
            {
                _logger.LogInformation("customer.join (#{CommandId}) yok sayıldı: hesapta zaten müşteri var.", command.Id);
                return null;
            }

            var customerName = TrimOrNull(payload.CustomerName);
            // A customer unknown locally is first written as a snapshot with the given name (or
            // "Müşteri") and zero values. It is saved before the session is linked to it.
            var customerExists = await _db.Customers.AnyAsync(c => c.Id == payload.CustomerId, ct);
            if (!customerExists)
            {
                await ConfigSyncService.UpsertSnapshotCustomerAsync(
                    _db,
                    new CustomerDto(payload.CustomerId, customerName ?? "Müşteri", 0m, 0, 0, null, null, null, null, null, null, null),
                    _clock.GetUtcNow(),
                    null,
                    null,
                    ct);
                await _db.SaveChangesAsync(ct);
            }

            await _sessions.AttachCustomerAsync(session.Id, payload.CustomerId, ct);

            var now = _clock.GetUtcNow();
            var tableName = await ResolveTableDisplayNameAsync(session.TableId, null, ct);
            var displayCustomer = customerName ?? "Müşteri";

            if (_activity is not null)
            {
                await _activity.LogAsync(
                    "customer_inbox.customer_joined",
                    $"{displayCustomer} masa QR'ı ile {tableName} hesabına bağlandı.",
                    null,
                    "qr",
                    "session",
                    session.Id,
                    ct);
            }

            // Recorded as done immediately, and ListAsync shows it for two hours as a recent join.
            // No outbox message is queued for a join.
            var row = new CustomerInboxItem
            {
                Kind = "customer_join",
                CloudRequestId = command.Id,
                SessionUuid = session.LocalUuid,
                TableName = tableName,
                CustomerName = customerName,
                PayloadJson = command.PayloadJson,
                Status = "done",
                Resolution = "done",
                CreatedAt = now,
                ResolvedAt = now,
            };
            return await InsertIdempotentAsync(row, ct);
        }
        finally
        {
            Gate.Release();
        }
    }

    private async Task<CustomerInboxItem?> HandleTournamentJoinCommandAsync(EdgeCommandDto command, CancellationToken ct)
    {
        var payload = DeserializePayload<CustomerTournamentJoinCommandPayload>(command.PayloadJson);
        // Requires a positive TournamentRequestId and a non-blank tournament uuid.
        if (payload is null || payload.TournamentRequestId <= 0 || string.IsNullOrWhiteSpace(payload.TournamentLocalUuid))
        {
            _logger.LogWarning("customer.tournament_join komutu geçersiz gövdeyle geldi (#{CommandId}).", command.Id);
            return null;
        }

        var existing = await _db.CustomerInboxItems.FirstOrDefaultAsync(
            x => x.Kind == "tournament_join"
                 && x.CloudRequestId == payload.TournamentRequestId, ct);
        if (existing is not null)
            return existing;

        var now = _clock.GetUtcNow();
        // The check above guarantees a non-blank value.
        var tournamentUuid = payload.TournamentLocalUuid!.Trim();
        var tournament = await _db.Tournaments.FirstOrDefaultAsync(
            t => t.LocalUuid == tournamentUuid, ct);
        var tournamentName = tournament?.Name
            ?? TrimOrNull(payload.TournamentName)
            ?? "Turnuva";
        var customerName = TrimOrNull(payload.CustomerName);

        // The checks run in a fixed order: unknown tournament, closed registration, already
        // registered customer, then expiry. An already registered customer is therefore approved
        // even when the request has expired.
        if (tournament is null)
        {
            return await ResolveTournamentJoinImmediateAsync(
                payload.TournamentRequestId,
                tournamentUuid,
                tournamentName,
                customerName,
                command.PayloadJson,
                localResolution: "rejected",
                cloudStatus: "rejected",
                rejectReason: "Turnuva bulunamadı.",
                participantLocalUuid: null,
                now: now,
                ct: ct);
        }

        if (!string.Equals(tournament.Status, "registration", StringComparison.Ordinal))
        {
            return await ResolveTournamentJoinImmediateAsync(
                payload.TournamentRequestId,
                tournament.LocalUuid,
                tournamentName,
                customerName,
                command.PayloadJson,
                localResolution: "rejected",
                cloudStatus: "rejected",
                rejectReason: "Turnuva kaydı kapandı.",
                participantLocalUuid: null,
                now: now,
                ct: ct);
        }

        if (payload.CustomerId is > 0)
        {
            var existingParticipant = await _db.TournamentParticipants.FirstOrDefaultAsync(
                p => p.TournamentId == tournament.Id && p.CustomerId == payload.CustomerId.Value, ct);
            if (existingParticipant is not null)
            {
                return await ResolveTournamentJoinImmediateAsync(
                    payload.TournamentRequestId,
                    tournament.LocalUuid,
                    tournamentName,
                    customerName,
                    command.PayloadJson,
                    localResolution: "approved",
                    cloudStatus: "approved",
                    rejectReason: null,
                    participantLocalUuid: existingParticipant.LocalUuid,
                    now: now,
                    ct: ct);
            }
        }

        if (IsExpired(payload.ExpiresAt, now))
        {
            return await ResolveTournamentJoinImmediateAsync(
                payload.TournamentRequestId,
                tournament.LocalUuid,
                tournamentName,
                customerName,
                command.PayloadJson,
                localResolution: "rejected",
                cloudStatus: "rejected",
                rejectReason: ExpiredRejectReason,
                participantLocalUuid: null,
                now: now,
                ct: ct);
        }

        // The tournament uuid is stored in TablePublicId. ApproveTournamentJoinAsync,
        // BuildItemDtoAsync and RejectPendingTournamentJoinsAsync read it back from there when the
        // payload lacks it.
        var pendingRow = new CustomerInboxItem
        {
            Kind = "tournament_join",
            CloudRequestId = payload.TournamentRequestId,
            TablePublicId = tournament.LocalUuid,
            TableName = tournamentName,
            CustomerName = customerName,
            PayloadJson = command.PayloadJson,
            Status = "pending",
            CreatedAt = now,
        };
        return await InsertIdempotentAsync(pendingRow, ct);
    }

    /// <summary>
    /// Stores a tournament join that is already resolved. The local resolution goes on the row, and
    /// the cloud status, reason and participant uuid go in the outbox message. The message is
    /// queued before the insert's save.
    /// </summary>
    private async Task<CustomerInboxItem> ResolveTournamentJoinImmediateAsync(
        long tournamentRequestId,
        string? tournamentUuid,
        string tournamentName,
        string? customerName,
        string payloadJson,
        string localResolution,
        string cloudStatus,
        string? rejectReason,
        string? participantLocalUuid,
        DateTimeOffset now,
        CancellationToken ct)
    {
        var row = new CustomerInboxItem
        {
            Kind = "tournament_join",
            CloudRequestId = tournamentRequestId,
            TablePublicId = tournamentUuid,
            TableName = tournamentName,
            CustomerName = customerName,
            PayloadJson = payloadJson,
            Status = "done",
            Resolution = localResolution,
            CreatedAt = now,
            ResolvedAt = now,
        };
        EnqueueTournamentJoinResolved(
            tournamentRequestId,
            cloudStatus,
            rejectReason,
            participantLocalUuid,
            HandledByName);
        return await InsertIdempotentAsync(row, ct);
    }

    /// <summary>
    /// Stores a table-open request that arrived after its expiry as done/expired. It is reported to
    /// the cloud as "rejected" with ExpiredRejectReason.
    /// </summary>
    private async Task<CustomerInboxItem> ExpireTableOpenCommandAsync(
        CustomerTableOpenCommandPayload payload,
        string payloadJson,
        string? tablePublicId,
        string tableName,
        DateTimeOffset now,
        CancellationToken ct)
    {
        var row = new CustomerInboxItem
        {
            Kind = "table_open",
            CloudRequestId = payload.TableRequestId,
            TablePublicId = tablePublicId,
            TableName = tableName,
            CustomerName = TrimOrNull(payload.CustomerName),
            PayloadJson = payloadJson,
            Status = "done",
            Resolution = "expired",
            CreatedAt = now,
            ResolvedAt = now,
        };
        EnqueueTableOpenResolved(
            payload.TableRequestId,
            "rejected",
            null,
            ExpiredRejectReason,
            HandledByName);
        return await InsertIdempotentAsync(row, ct);
    }

    /// <summary>
    /// Stores a failed automatic opening as done/rejected with the given reason, which is also sent
    /// to the cloud. Unlike the approval path, it keeps the payload's public id even when the table
    /// was found.
    /// </summary>
    private async Task<CustomerInboxItem> RejectAutoTableOpenAsync(
        CustomerTableOpenCommandPayload payload,
        string payloadJson,
        string tableName,
        string reason,
        DateTimeOffset now,
        CancellationToken ct)
    {
        var rejectedRow = new CustomerInboxItem
        {
            Kind = "table_open",
            CloudRequestId = payload.TableRequestId,
            TablePublicId = TrimOrNull(payload.TablePublicId),
            TableName = tableName,
            CustomerName = TrimOrNull(payload.CustomerName),
            PayloadJson = payloadJson,
            Status = "done",
            Resolution = "rejected",
            CreatedAt = now,
            ResolvedAt = now,
        };
        EnqueueTableOpenResolved(payload.TableRequestId, "rejected", null, reason, HandledByName);
        return await InsertIdempotentAsync(rejectedRow, ct);
    }

    /// <summary>
    /// Adds the row and saves. If the save throws DbUpdateException, the row is detached so a later
    /// save does not try it again. A row with the same Kind and CloudRequestId is then looked up
    /// and returned in place of the new one; if none exists, the original exception is rethrown.
    /// </summary>
    private async Task<CustomerInboxItem> InsertIdempotentAsync(CustomerInboxItem row, CancellationToken ct)
    {
        _db.CustomerInboxItems.Add(row);
        try
        {
            await _db.SaveChangesAsync(ct);
            return row;
        }
        catch (DbUpdateException)
        {
            _db.Entry(row).State = EntityState.Detached;
            var existing = await _db.CustomerInboxItems.FirstOrDefaultAsync(
                x => x.Kind == row.Kind && x.CloudRequestId == row.CloudRequestId, ct);
            if (existing is not null)
                return existing;
            throw;
        }
    }

    /// <summary>
    /// The session uuid wins. When it is blank or matches nothing, a positive cloud session id is
    /// tried; otherwise null is returned.
    /// </summary>
    private async Task<LocalSession?> FindSessionAsync(
        string? sessionUuid,
        long? cloudSessionId,
        CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(sessionUuid))
        {
            var bySessionUuid = await _db.Sessions.FirstOrDefaultAsync(s => s.LocalUuid == sessionUuid.Trim(), ct);
            if (bySessionUuid is not null)
                return bySessionUuid;
        }

        if (cloudSessionId is > 0)
        {
            return await _db.Sessions.FirstOrDefaultAsync(s => s.CloudId == cloudSessionId.Value, ct);
        }

        return null;
    }

    /// <summary>
    /// Throws when no session is found or its status is neither Open nor Settled; a settled session
    /// still accepts actions.
    /// </summary>
    private async Task<LocalSession> RequireOpenSessionAsync(
        string? sessionUuid,
        long? cloudSessionId,
        CancellationToken ct)
    {
        var session = await FindSessionAsync(sessionUuid, cloudSessionId, ct)
            ?? throw new InvalidOperationException("Oturum kasada bulunamadı.");

        if (session.Status is not (SessionState.Open or SessionState.Settled))
            throw new InvalidOperationException("Oturum artık açık değil — işlem yapılamaz.");

        return session;
    }

    /// <summary>
    /// Turns payload lines into OrderItemInput rows. A missing or empty list throws, and a quantity
    /// below 1 throws at once. Lines whose product is unknown, inactive or an ingredient are
    /// gathered and reported in one exception, so nothing is returned unless every line maps.
    /// </summary>
    private async Task<IReadOnlyList<OrderItemInput>> ValidateAndBuildOrderInputsAsync(
        CustomerOrderCommandPayload payload,
        CancellationToken ct)
    {
        if (payload.Items is null || payload.Items.Count == 0)
            throw new InvalidOperationException("Siparişte ürün satırı yok.");

        var result = new List<OrderItemInput>(payload.Items.Count);
        var unmapped = new List<string>();

        foreach (var line in payload.Items)
        {
            if (line.Quantity < 1)
                throw new InvalidOperationException(
                    $"Geçersiz ürün adedi: {line.Name ?? $"#{line.CloudProductId}"}.");

            // A non-positive CloudProductId skips the query and counts as unmapped. The cloud
            // product id is used directly as the local product key.
            SnapshotProduct? product = line.CloudProductId > 0
                ? await _db.Products.FirstOrDefaultAsync(p => p.Id == line.CloudProductId, ct)
                : null;

            if (product is null || !product.IsActive || product.IsIngredient)
            {
                // Example entries: a line named "Tea" with id 5 gives "Tea (#5)", and an unnamed
                // line with id 9 gives "#9".
                unmapped.Add(string.IsNullOrWhiteSpace(line.Name) ? $"#{line.CloudProductId}" : $"{line.Name} (#{line.CloudProductId})");
                continue;
            }

            // The customer's line name wins over the catalog name, and the price comes from the
            // payload line, not the catalog.
            var displayName = string.IsNullOrWhiteSpace(line.Name) ? product.Name : line.Name.Trim();
            result.Add(new OrderItemInput(product.Id, displayName, line.Quantity, line.UnitPrice));
        }

        if (unmapped.Count > 0)
        {
            throw new InvalidOperationException(
                "Siparişte kasada eşleşmeyen veya pasif ürün var: "
                + string.Join(", ", unmapped)
                + ". Katalogu senkronize edin veya siparişi reddedin.");
        }

        return result;
    }

    /// <summary>
    /// The public id lookup ignores IsActive but requires a positive Id. The name fallback requires
    /// an active table whose name equals the trimmed value. Returns null when neither matches.
    /// </summary>
    private async Task<SnapshotTable?> ResolveTableAsync(
        string? tablePublicId,
        string? fallbackName,
        CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(tablePublicId))
        {
            var byPublicId = await _db.Tables.FirstOrDefaultAsync(
                t => t.PublicId == tablePublicId.Trim() && t.Id > 0, ct);
            if (byPublicId is not null)
                return byPublicId;
        }

        if (!string.IsNullOrWhiteSpace(fallbackName))
        {
            var trimmed = fallbackName.Trim();
            return await _db.Tables.FirstOrDefaultAsync(
                t => t.Id > 0 && t.IsActive && t.Name == trimmed, ct);
        }

        return null;
    }

    /// <summary>
    /// Tries the table's own default tariff id, its default tariff id, its default tariff public id
    /// and then its category's default, in that order. Each candidate must be active; a missing or
    /// inactive one moves on to the next, and null is returned when none fits.
    /// </summary>
    private async Task<SnapshotTariff?> ResolveDefaultTariffAsync(SnapshotTable table, CancellationToken ct)
    {
        if (table.OwnDefaultTariffId is > 0)
        {
            var own = await _db.Tariffs.FirstOrDefaultAsync(
                t => t.Id == table.OwnDefaultTariffId.Value && t.IsActive, ct);
            if (own is not null)
                return own;
        }

        if (table.DefaultTariffId is > 0)
        {
            var byLocal = await _db.Tariffs.FirstOrDefaultAsync(
                t => t.Id == table.DefaultTariffId.Value && t.IsActive, ct);
            if (byLocal is not null)
                return byLocal;
        }

        if (!string.IsNullOrWhiteSpace(table.DefaultTariffPublicId))
        {
            var byPublicId = await _db.Tariffs.FirstOrDefaultAsync(
                t => t.PublicId == table.DefaultTariffPublicId && t.IsActive, ct);
            if (byPublicId is not null)
                return byPublicId;
        }

        if (table.CategoryId is not null)
        {
            var category = await _db.TableCategories.FindAsync(
                new object[] { table.CategoryId.Value }, ct);
            if (category?.DefaultTariffId is > 0)
            {
                var fromCategory = await _db.Tariffs.FirstOrDefaultAsync(
                    t => t.Id == category.DefaultTariffId.Value && t.IsActive, ct);
                if (fromCategory is not null)
                    return fromCategory;
            }
        }

        return null;
    }

    /// <summary>
    /// Explicit minutes win. Otherwise a tariff whose Type is not "hourly" (in any case) returns
    /// its DurationMinutes, and an hourly tariff returns null. Example: a request of 90 gives 90,
    /// Type "Hourly" with no request gives null, and another type with DurationMinutes 60 gives 60.
    /// </summary>
    private static int? ResolveTableOpenPlannedMinutes(SnapshotTariff tariff, int? requestedMinutes = null)
    {
        if (requestedMinutes.HasValue)
            return requestedMinutes;

        if (!string.Equals(tariff.Type, "hourly", StringComparison.OrdinalIgnoreCase))
            return tariff.DurationMinutes;

        return null;
    }

    /// <summary>
    /// Returns the id only when it is positive and present locally, else null.
    /// </summary>
    private async Task<long?> ResolveLocalCustomerIdAsync(long? cloudCustomerId, CancellationToken ct)
    {
        if (cloudCustomerId is not > 0)
            return null;

        var exists = await _db.Customers.AnyAsync(c => c.Id == cloudCustomerId.Value, ct);
        return exists ? cloudCustomerId.Value : null;
    }

    /// <summary>
    /// Falls back to the trimmed payload name and then "Masa" when no positive table id is given or
    /// the table's name is missing or blank.
    /// </summary>
    private async Task<string> ResolveTableDisplayNameAsync(long? tableId, string? payloadTableName, CancellationToken ct)
    {
        if (tableId is > 0)
        {
            var name = await _db.Tables
                .Where(t => t.Id == tableId.Value)
                .Select(t => t.Name)
                .FirstOrDefaultAsync(ct);
            if (!string.IsNullOrWhiteSpace(name))
                return name;
        }

        return TrimOrNull(payloadTableName) ?? "Masa";
    }

    /// <summary>
    /// Builds the cashier-facing DTO. All reads here are untracked, so tracked rows are not
    /// disturbed.
    /// </summary>
    private async Task<CustomerInboxItemDto> BuildItemDtoAsync(
        CustomerInboxItem item,
        CancellationToken ct,
        string? handledByName = null)
    {
        var session = !string.IsNullOrWhiteSpace(item.SessionUuid)
            ? await _db.Sessions.AsNoTracking().FirstOrDefaultAsync(s => s.LocalUuid == item.SessionUuid, ct)
            : null;

        // When there is a session, the table comes from it.
        var table = session is not null
            ? await _db.Tables.AsNoTracking().FirstOrDefaultAsync(t => t.Id == session.TableId, ct)
            : null;

        // Without a session, the table is found through TablePublicId, except for tournament
        // joins, where that column holds a tournament uuid.
        if (session is null && item.Kind != "tournament_join" && !string.IsNullOrWhiteSpace(item.TablePublicId))
        {
            table = await _db.Tables.AsNoTracking().FirstOrDefaultAsync(
                t => t.PublicId == item.TablePublicId && t.Id > 0, ct);
        }

        var orderLines = new List<CustomerInboxOrderLineDto>();
        string? waiterType = null;
        string? openMode = null;
        DateTimeOffset? expiresAt = null;
        string? note = null;
        string? unavailableMessage = null;
        decimal totalAmount = 0m;

        if (item.Kind == "order")
        {
            var payload = DeserializePayload<CustomerOrderCommandPayload>(item.PayloadJson);
            note = TrimOrNull(payload?.Note);
            var unmatched = new List<string>();

            if (payload?.Items is not null)
            {
                foreach (var line in payload.Items)
                {
                    var product = line.CloudProductId > 0
                        ? await _db.Products.AsNoTracking()
                            .FirstOrDefaultAsync(p => p.Id == line.CloudProductId, ct)
                        : null;
                    var mapped = product is not null && product.IsActive && !product.IsIngredient;
                    var lineName = !string.IsNullOrWhiteSpace(line.Name)
                        ? line.Name.Trim()
                        : product?.Name ?? $"Ürün #{line.CloudProductId}";

                    if (!mapped)
                        unmatched.Add(lineName);

                    orderLines.Add(new CustomerInboxOrderLineDto(
                        line.CloudProductId,
                        mapped ? product!.Id : null,
                        lineName,
                        line.Quantity,
                        line.UnitPrice,
                        TrimOrNull(line.Note),
                        mapped));

                    // The total uses payload prices and includes unmatched lines. Example: 2 × 15
                    // and 1 × 20 give 50.
                    totalAmount += line.Quantity * line.UnitPrice;
                }
            }

            // Warnings are shown only while pending, and unmatched products take precedence over a
            // closed session.
            if (item.Status == "pending")
            {
                if (unmatched.Count > 0)
                    unavailableMessage = "Kasada eşleşmeyen ürün: " + string.Join(", ", unmatched);
                else if (session is null || session.Status is not (SessionState.Open or SessionState.Settled))
                    unavailableMessage = "Oturum kapalı görünüyor.";
            }
        }
        else if (item.Kind == "waiter")
        {
            var payload = DeserializePayload<CustomerWaiterCommandPayload>(item.PayloadJson);
            var requestType = payload?.Type?.Trim();
            // "check" in any case is reported as "check"; every other or missing type is reported
            // as "waiter".
            waiterType = string.Equals(requestType, "check", StringComparison.OrdinalIgnoreCase)
                ? "check"
                : "waiter";
        }
        else if (item.Kind == "table_open")
        {
            var payload = DeserializePayload<CustomerTableOpenCommandPayload>(item.PayloadJson);
            openMode = string.Equals(payload?.Mode?.Trim(), "auto", StringComparison.OrdinalIgnoreCase)
                ? "auto"
                : "approval";
            expiresAt = payload?.ExpiresAt;

            // Only pending requests warn about a missing or inactive table.
            if (item.Status == "pending" && table is not { IsActive: true })
                unavailableMessage = "Masa kasada bulunamadı veya pasif.";
        }
        else if (item.Kind == "tournament_join")
        {
            var payload = DeserializePayload<CustomerTournamentJoinCommandPayload>(item.PayloadJson);
            var tournamentUuid = TrimOrNull(payload?.TournamentLocalUuid)
                                 ?? item.TablePublicId;
            LocalTournament? tournament = null;
            if (!string.IsNullOrWhiteSpace(tournamentUuid))
            {
                tournament = await _db.Tournaments.AsNoTracking()
                    .FirstOrDefaultAsync(t => t.LocalUuid == tournamentUuid, ct);
            }

            // The tournament's own fee is used whenever the tournament is found, even when it is
            // 0. Otherwise the payload fee is used, with a negative value raised to 0.
            totalAmount = tournament?.EntryFee ?? Math.Max(0m, payload?.EntryFee ?? 0m);
            expiresAt = payload?.ExpiresAt;

            if (item.Status == "pending")
            {
                if (tournament is null)
                    unavailableMessage = "Turnuva bulunamadı.";
                else if (!string.Equals(tournament.Status, "registration", StringComparison.Ordinal))
                    unavailableMessage = "Turnuva kaydı kapandı.";
            }
        }

        // Display state. Non-order rows show Resolution, or Status when Resolution is null. Orders
        // show "preparing" once approved, "received" while otherwise pending, and the Resolution
        // (or "done") once closed. Example: a pending, unapproved order shows "received", and a
        // served one shows "served".
        var resolution = item.Kind != "order"
            ? item.Resolution ?? item.Status
            : item.Resolution == "preparing"
                ? "preparing"
                : item.Status != "done"
                    ? "received"
                    : item.Resolution ?? "done";

        return new CustomerInboxItemDto(
            item.Id,
            item.Kind,
            item.CloudRequestId,
            item.SessionUuid,
            session?.Id,
            item.TablePublicId,
            table?.Id,
            table?.Name ?? item.TableName,
            item.CustomerName,
            item.Status,
            item.Resolution,
            resolution,
            waiterType,
            openMode,
            note,
            totalAmount,
            orderLines,
            unavailableMessage,
            item.CreatedAt,
            item.ResolvedAt,
            TrimOrNull(handledByName),
            expiresAt);
    }

    /// <summary>Teslim edilmiş siparişlerde çözümü kim yaptı — outbox kayıtlarından.</summary>
    private async Task<Dictionary<long, string>> LoadServedHandledByMapAsync(
        IReadOnlyList<CustomerInboxItem> deliveredRows,
        CancellationToken ct)
    {
        var map = new Dictionary<long, string>();
        if (deliveredRows.Count == 0)
            return map;

        // Each key maps back to its order id and uses the same format as EnqueueOrderResolved with
        // status "served". Example: CloudRequestId 42 gives
        // "customer-order:42:customer.order_resolved:served".
        var customerOrderIds = new Dictionary<string, long>(deliveredRows.Count, StringComparer.Ordinal);
        foreach (var row in deliveredRows)
        {
            var key = $"customer-order:{row.CloudRequestId}:customer.order_resolved:served";
            customerOrderIds[key] = row.CloudRequestId;
        }

        var keys = customerOrderIds.Keys.ToList();
        // Only IdempotencyKey and PayloadJson are read; Contains over the key list becomes an IN
        // filter.
        var rows = await _db.Outbox
            .AsNoTracking()
            .Where(o => keys.Contains(o.IdempotencyKey))
            .Select(o => new { o.IdempotencyKey, o.PayloadJson })
            .ToListAsync(ct);

        foreach (var row in rows)
        {
            if (!customerOrderIds.TryGetValue(row.IdempotencyKey, out var customerOrderId))
                continue;
            if (string.IsNullOrWhiteSpace(row.PayloadJson))
                continue;

            // A malformed payload is skipped, leaving that order without a name.
            try
            {
                using var doc = JsonDocument.Parse(row.PayloadJson);
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    continue;

                // handledByName wins; credentialName is used only when the former is missing,
                // blank or not a string.
                string? name = null;
                if (doc.RootElement.TryGetProperty("handledByName", out var handledEl)
                    && handledEl.ValueKind == JsonValueKind.String)
                {
                    name = TrimOrNull(handledEl.GetString());
                }

                if (name is null
                    && doc.RootElement.TryGetProperty("credentialName", out var credentialEl)
                    && credentialEl.ValueKind == JsonValueKind.String)
                {
                    name = TrimOrNull(credentialEl.GetString());
                }

                if (name is not null)
                    map[customerOrderId] = name;
            }
            catch (JsonException)
            {
            }
        }

        return map;
    }

    /// <summary>
    /// The key includes the status, so the "preparing", "served" and "rejected" messages for one
    /// order are separate entries, while a repeat with the same status reuses its key.
    /// </summary>
    private void EnqueueOrderResolved(
        long customerOrderId,
        string status,
        string? rejectReason,
        string? handledByName,
        string? orderLocalUuid = null)
    {
        OutboxWriter.EnqueueWithKey(
            _db,
            $"customer-order:{customerOrderId}:customer.order_resolved:{status}",
            "customer.order_resolved",
            new
            {
                customerOrderId,
                status,
                rejectReason,
                handledByName,
                orderLocalUuid,
            },
            _actor);
    }

    /// <summary>
    /// The key has no status part, so each waiter request has exactly one key.
    /// </summary>
    private void EnqueueWaiterResolved(long waiterRequestId, string? handledByName)
    {
        OutboxWriter.EnqueueWithKey(
            _db,
            $"customer-waiter:{waiterRequestId}:customer.waiter_resolved",
            "customer.waiter_resolved",
            new { waiterRequestId, handledByName },
            _actor);
    }

    /// <summary>
    /// As with orders, the status is part of the key.
    /// </summary>
    private void EnqueueTableOpenResolved(
        long tableRequestId,
        string status,
        string? sessionUuid,
        string? rejectReason,
        string? handledByName)
    {
        OutboxWriter.EnqueueWithKey(
            _db,
            $"customer-table-open:{tableRequestId}:customer.table_open_resolved:{status}",
            "customer.table_open_resolved",
            new { tableRequestId, status, sessionUuid, rejectReason, handledByName },
            _actor);
    }

    /// <summary>
    /// Shared by the instance approval path and the static bulk rejection. It changes the row and
    /// queues the message but does not save.
    /// </summary>
    private static void RejectTournamentJoinRow(
        EdgeDbContext db,
        CustomerInboxItem item,
        string reason,
        DateTimeOffset resolvedAt,
        string? handledByName,
        StationContext? actor)
    {
        item.Status = "done";
        item.Resolution = "rejected";
        item.ResolvedAt = resolvedAt;
        EnqueueTournamentJoinResolved(
            db,
            item.CloudRequestId,
            "rejected",
            reason,
            null,
            handledByName,
            actor);
    }

    /// <summary>
    /// Instance overload that supplies this service's context and actor.
    /// </summary>
    private void EnqueueTournamentJoinResolved(
        long tournamentRequestId,
        string status,
        string? rejectReason,
        string? participantLocalUuid,
        string? handledByName)
    {
        EnqueueTournamentJoinResolved(
            _db,
            tournamentRequestId,
            status,
            rejectReason,
            participantLocalUuid,
            handledByName,
            _actor);
    }

    /// <summary>
    /// The key ends in "resolved:{status}", so approval and rejection of one request get separate
    /// keys.
    /// </summary>
    private static void EnqueueTournamentJoinResolved(
        EdgeDbContext db,
        long tournamentRequestId,
        string status,
        string? rejectReason,
        string? participantLocalUuid,
        string? handledByName,
        StationContext? actor = null)
    {
        OutboxWriter.EnqueueWithKey(
            db,
            $"customer-tournament-join:{tournamentRequestId}:resolved:{status}",
            "customer.tournament_join_resolved",
            new
            {
                tournamentRequestId,
                status,
                rejectReason,
                participantLocalUuid,
                handledByName,
            },
            actor);
    }

    /// <summary>
    /// Lets other code in the assembly read an order payload with the same JSON settings and
    /// null-on-failure behavior.
    /// </summary>
    internal static CustomerOrderCommandPayload? ReadOrderPayload(string json)
        => DeserializePayload<CustomerOrderCommandPayload>(json);

    /// <summary>
    /// Null, blank or malformed JSON gives null instead of an exception, and a JSON literal null
    /// also gives null.
    /// </summary>
    private static T? DeserializePayload<T>(string? json) where T : class
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            return JsonSerializer.Deserialize<T>(json, WebJson);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A missing expiry never expires, and an expiry equal to now counts as expired. Example:
    /// expiry 10:00 with now 10:00 gives true.
    /// </summary>
    private static bool IsExpired(DateTimeOffset? expiresAt, DateTimeOffset now)
        => expiresAt is { } expiry && expiry <= now;

    /// <summary>
    /// Null or whitespace becomes null; any other value is trimmed.
    /// </summary>
    private static string? TrimOrNull(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
