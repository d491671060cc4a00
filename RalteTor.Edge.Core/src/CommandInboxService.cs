/*
 * Pulls the commands the cloud has queued for this edge node, starting from a stored cursor, and
 * applies them one at a time in ascending id order. PullAndApplyAsync reads the cursor from the
 * Meta table and fetches a batch. It runs ApplyAsync for each command, then saves the advanced
 * cursor in one SaveChangesAsync, together with the Inbox rows and everything the handlers left
 * pending. ApplyAsync dispatches by Kind to the config, sync, update, console, customer,
 * data-reset, stock-snapshot and session handlers, and logs non-shutdown failures instead of
 * rethrowing them. The session handlers parse the JSON payload, act through SessionService or
 * OrderService, and enqueue an Outbox acknowledgement keyed by the command id. All handlers share
 * the one EdgeDbContext.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Core.Consoles;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

/// <summary>
/// Çekme yoklaması — cloud'un kuyruğa aldığı komutları imleçten itibaren çekip sırayla uygular,
/// her komutu <c>Inbox</c>'a yazar ve imleci ilerletir.
/// </summary>
public sealed partial class CommandInboxService
{
    /// <summary>
    /// Meta key whose value is the id of the last applied command, stored as a decimal string. A
    /// missing row or an unparsable value makes the next pull start from 0.
    /// </summary>
    public const string CursorKey = "commands.cursor";

    /// <summary>
    /// Shared by every handler. Changes the handlers make stay pending until PullAndApplyAsync
    /// saves, except where the stock snapshot handler saves early.
    /// </summary>
    private readonly EdgeDbContext _db;
    private readonly ICloudClient _cloud;
    private readonly ConfigSyncService _config;
    private readonly SyncService _sync;
    private readonly UpdateDownloadService _updates;
    private readonly LocalDataResetService _dataReset;
    private readonly ILogger<CommandInboxService> _logger;

    /// <summary>Cloud'dan gelen konsol komutlarını uygulayan işleyici; bağlı değilse konsol komutları atlanır.</summary>
    private readonly ConsoleCloudCommands? _consoles;
    /// <summary>
    /// When null, session reversal and panel session commands are acked as "unsupported" instead of
    /// being applied.
    /// </summary>
    private readonly SessionService? _sessions;
    /// <summary>
    /// When present, it adopts the cloud requester's name and user id before a session command
    /// runs, and only after the target session has been found.
    /// </summary>
    private readonly StationContext? _station;
    /// <summary>
    /// Raised only after an update.stage command reports that an update was staged.
    /// </summary>
    private readonly UpdateCheckSignal? _updateSignal;
    private readonly CustomerInboxService? _customerInbox;
    /// <summary>
    /// When null, session.order_in_panel throws inside the panel handler and is acked as
    /// "rejected".
    /// </summary>
    private readonly OrderService? _orders;

    /// <summary>
    /// The first seven dependencies are required. The rest default to null, so the service can be
    /// built where console, session, station, update-signal, customer or order modules are absent.
    /// Each handler checks its own dependency before use.
    /// </summary>
    public CommandInboxService(EdgeDbContext db, ICloudClient cloud, ConfigSyncService config, SyncService sync,
        UpdateDownloadService updates, LocalDataResetService dataReset, ILogger<CommandInboxService> logger,
        ConsoleCloudCommands? consoles = null, SessionService? sessions = null, StationContext? station = null,
        UpdateCheckSignal? updateSignal = null, CustomerInboxService? customerInbox = null, OrderService? orders = null)
    {
        _db = db;
        _cloud = cloud;
        _config = config;
        _sync = sync;
        _updates = updates;
        _dataReset = dataReset;
        _logger = logger;
        _consoles = consoles;
        _sessions = sessions;
        _station = station;
        _updateSignal = updateSignal;
        _customerInbox = customerInbox;
        _orders = orders;
    }

    /// <summary>Cloud'un düğüme yolladığı yerel veri temizleme komutu.</summary>
    public const string DataResetKind = "data.reset";

    /// <summary>Cloud'un kuyruğa aldığı oturum iadesi komutu.</summary>
    public const string SessionRefundKind = "session.refund";

    /// <summary>Cloud'un kuyruğa aldığı oturum iptali komutu.</summary>
    public const string SessionCancelKind = "session.cancel";

    /// <summary>
    /// Cloud panelden açık hesabı kapatma isteği; kapanış toplamları <see cref="PanelClosure"/> olarak taşınır.
    /// </summary>
    public const string SessionClosedInPanelKind = "session.closed_in_panel";

    /// <summary>Cloud panelden açık hesabı duraklatma isteği.</summary>
    public const string SessionPausedInPanelKind = "session.paused_in_panel";

    /// <summary>Cloud panelden duraklatılmış hesabı devam ettirme isteği.</summary>
    public const string SessionResumedInPanelKind = "session.resumed_in_panel";

    /// <summary>Cloud panelden kaydedilen tek bir hesap ödemesi.</summary>
    public const string SessionPaymentInPanelKind = "session.payment_in_panel";

    /// <summary>Cloud panelden hesabın süre sınırını değiştirme isteği.</summary>
    public const string SessionTimeLimitInPanelKind = "session.time_limit_in_panel";

    /// <summary>Cloud panelden hesabın tarifesini değiştirme isteği.</summary>
    public const string SessionTariffInPanelKind = "session.tariff_in_panel";

    /// <summary>
    /// Cloud panelden açık hesaba sipariş ekleme isteği —
    /// <c>{ sessionUuid, items[]{ productId?, name?, quantity, unitPrice? }, sendToKitchen }</c>.
    /// </summary>
    public const string SessionOrderInPanelKind = "session.order_in_panel";

    /// <summary>Cloud'un bu düğümden güncel stok durumunu istediği komut.</summary>
    public const string StockSnapshotKind = "stock.snapshot";

    /// <summary>
    /// Result codes written into Outbox acknowledgements. AckApplied and AckAlready are sent with
    /// success true. AckNotFound and AckNotOpen are sent with success false.
    /// </summary>
    public const string AckApplied = "applied";
    public const string AckAlready = "already";
    public const string AckNotFound = "not_found";

    /// <summary>Hesap kasada artık açık değilken gelen komut için cloud'a "uygulandı" denmez.</summary>
    public const string AckNotOpen = "not_open";

    /// <summary>
    /// Returns the number of commands pulled, not the number that succeeded. For example, with a
    /// stored cursor of "42" and a pulled batch with ids 45, 43 and 44, it applies 43, 44 and 45,
    /// saves "45" and returns 3.
    /// </summary>
    public async Task<int> PullAndApplyAsync(CancellationToken ct = default)
    {
        var cursorRow = await _db.Meta.FindAsync([CursorKey], ct);
        // TryParse on a null value fails, so a first run with no Meta row starts from 0.
        var cursor = long.TryParse(cursorRow?.Value, out var c) ? c : 0;

        IReadOnlyList<EdgeCommandDto> commands;
        try
        {
            commands = await _cloud.PullCommandsAsync(cursor, ct);
        }
        catch (Exception ex) when (!ShutdownCancellation.IsShutdown(ex, ct))
        {
            // Any non-shutdown pull failure returns 0 and leaves the cursor untouched, so the same
            // commands are requested again on the next call.
            _logger.LogDebug("Command pull failed (offline / older cloud?): {Error}", ex.Message);
            return 0;
        }

        // An empty batch saves nothing, so the cursor row is not created until the first command
        // arrives.
        if (commands.Count == 0)
        {
            return 0;
        }

        // Ascending order leaves the cursor at the highest id. ApplyAsync swallows non-shutdown
        // failures, so the cursor also moves past commands that failed, and those are not pulled
        // again. A shutdown cancellation escapes the loop before the save, so the whole batch is
        // pulled again later.
        foreach (var command in commands.OrderBy(c => c.Id))
        {
            await ApplyAsync(command, ct);
            cursor = command.Id;
        }

        // Inserts the cursor row on the first successful batch and updates it on later ones.
        if (cursorRow is null)
        {
            _db.Meta.Add(new EdgeMeta { Key = CursorKey, Value = cursor.ToString() });
        }
        else
        {
            cursorRow.Value = cursor.ToString();
        }

        // One save persists the Inbox rows, the handlers' pending changes, the Outbox
        // acknowledgements and the new cursor together.
        await _db.SaveChangesAsync(ct);
        return commands.Count;
    }

    /// <summary>Müşteri odaklı cloud komutunu müşteri inbox servisine teslim eder — yalnız servis bağlıysa;
    /// bağlı değilse uyarı yazılıp komut atlanır.</summary>
    private async Task ApplyCustomerInboxAsync(EdgeCommandDto command, CancellationToken ct)
    {
        // Without the customer inbox service, the command is only logged. No Outbox
        // acknowledgement is written for it.
        if (_customerInbox is null)
        {
            _logger.LogWarning(
                "Cloud müşteri komutu {Kind} (#{Id}) işlenemedi: CustomerInboxService bağlı değil.",
                command.Kind, command.Id);
            return;
        }

        await _customerInbox.HandleCommandAsync(command, ct);
        _logger.LogInformation("Cloud müşteri komutu işlendi: {Kind} (#{Id}).", command.Kind, command.Id);
    }

    /// <summary>
    /// Records the command in Inbox before dispatch, so unknown and failing kinds are recorded too.
    /// AppliedAt is therefore the arrival time, not proof of success.
    /// </summary>
    private async Task ApplyAsync(EdgeCommandDto command, CancellationToken ct)
    {
        _db.Inbox.Add(new InboxMessage
        {
            Kind = command.Kind,
            PayloadJson = command.PayloadJson,
            AppliedAt = DateTimeOffset.UtcNow,
        });

        // Every non-shutdown exception from a handler is logged below, so one bad command cannot
        // stop the rest of the batch.
        try
        {
            switch (command.Kind)
            {
                case "config.refresh":
                    // "Hemen çek" — çekme yoklamasını beklemeden cloud'dan yenile.
                    await _config.PullAsync(ct);
                    _logger.LogInformation("Cloud komutu uygulandı: config.refresh (#{Id}).", command.Id);
                    break;

                case "sync.flush":
                    await _sync.FlushAsync(ct);
                    _logger.LogInformation("Cloud komutu uygulandı: sync.flush (#{Id}).", command.Id);
                    break;

                // Only logs. Nothing else changes beyond the Inbox row.
                case "node.ping":
                    _logger.LogInformation("Cloud komutu alındı: node.ping (#{Id}).", command.Id);
                    break;

                // staged.Staged is checked below before the install check is signalled.
                // Staged.Reason is only logged.
                case "update.stage":
                    // "Güncellemeyi ara ve hazırla" — indir ve kuruluma hazırla.
                    var staged = await _updates.DownloadAndStageAsync(ct);
                    _logger.LogInformation(
                        "Cloud komutu update.stage (#{Id}): {Reason} (staged={Staged}).",
                        command.Id, staged.Reason, staged.Staged);
                    // Hazırlanan güncelleme için kurulum denetimini hemen tetikle.
                    if (staged.Staged && _updateSignal is not null)
                    {
                        _updateSignal.RequestNow();
                    }
                    break;

                // The console handlers return an outcome string, which ApplyConsoleAsync logs.
                case "console.wake":
                    await ApplyConsoleAsync(command, h => h.WakeAsync(command.PayloadJson, command.Id, ct));
                    break;

                case "console.scan":
                    await ApplyConsoleAsync(command, h => h.ScanAsync(ct));
                    break;

                case "console.bind-table":
                    await ApplyConsoleAsync(command, h => h.BindTableAsync(command.PayloadJson, ct));
                    break;

                // All five customer kinds go to the same service, which receives the whole
                // command.
                case "customer.order":
                case "customer.waiter":
                case "customer.table_open":
                case "customer.tournament_join":
                case "customer.join":
                    await ApplyCustomerInboxAsync(command, ct);
                    break;

                case DataResetKind:
                    await ApplyDataResetAsync(command, ct);
                    break;

                case StockSnapshotKind:
                    await ApplyStockSnapshotAsync(command, ct);
                    break;

                // One handler serves both kinds and branches on Kind to choose between refund and
                // cancel.
                case SessionRefundKind:
                case SessionCancelKind:
                    await ApplySessionReversalAsync(command, ct);
                    break;

                // All seven panel kinds share a single parser and a single acknowledgement path.
                // The actual action is chosen by Kind inside the handler.
                case SessionResumedInPanelKind:
                case SessionPaymentInPanelKind:
                case SessionClosedInPanelKind:
                case SessionPausedInPanelKind:
                case SessionTariffInPanelKind:
                case SessionTimeLimitInPanelKind:
                case SessionOrderInPanelKind:
                    await ApplyPanelSessionCommandAsync(command, ct);
                    break;

                // Unknown kinds still get an Inbox row, but no acknowledgement is written.
                default:
                    _logger.LogWarning(
                        "Bilinmeyen cloud komutu atlandı: {Kind} (#{Id}).",
                        command.Kind, command.Id);
                    break;
            }
        }
        catch (Exception ex) when (!ShutdownCancellation.IsShutdown(ex, ct))
        {
            // This path writes no acknowledgement of its own. The command still counts as
            // consumed, because the cursor moves past it.
            _logger.LogWarning(
                "Cloud komutu {Kind} (#{Id}) uygulanamadı: {Error}",
                command.Kind, command.Id, ex.Message);
        }
    }

    /// <summary>
    /// Stok takibi yapılan ürünlerin güncel stoklarını tek bir Outbox olayı olarak yazar; aynı komut için
    /// olay zaten yazılmışsa tekrar yazmaz.
    /// </summary>
    private async Task ApplyStockSnapshotAsync(EdgeCommandDto command, CancellationToken ct)
    {
        // Flushes what is already pending, including this command's Inbox row and earlier
        // commands' changes, so the transaction below covers only the snapshot work.
        await _db.SaveChangesAsync(ct);

        // Keyed by command id, so a command that is delivered again, for example after an unsaved
        // cursor, produces at most one snapshot event.
        var idempotencyKey = "stock-snapshot:" + command.Id;
        // The duplicate check and the insert run in one transaction. Returning without a commit
        // disposes it, which rolls back nothing because nothing was written.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        if (await _db.Outbox.AnyAsync(o => o.IdempotencyKey == idempotencyKey, ct))
        {
            _logger.LogInformation("Cloud komutu stock.snapshot (#{Id}) zaten yazılmış, atlandı.", command.Id);
            return;
        }

        // The highest existing Outbox Seq, or 0 when the Outbox is empty. It is read before the
        // new event is enqueued. For example, with rows up to Seq 120, the payload carries
        // outboxSeq 120.
        var currentSeq = await _db.Outbox.AsNoTracking().MaxAsync(o => (long?)o.Seq, ct) ?? 0;
        // Only stock-tracked products, ordered by Id, so every item in the list has TrackStock
        // true.
        var products = await _db.Products.AsNoTracking()
            .Where(p => p.TracksStock)
            .OrderBy(p => p.Id)
            .Select(p => new StockSnapshotItem(p.Id, p.Stock, p.TracksStock))
            .ToListAsync(ct);

        // The timestamp is formatted with invariant culture and a fixed millisecond UTC pattern,
        // so the text does not depend on the machine's locale.
        OutboxWriter.EnqueueWithKey(_db, idempotencyKey, StockSnapshotKind, new
        {
            commandId = command.Id,
            atOriginal = DateTimeOffset.UtcNow.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
            outboxSeq = currentSeq,
            products,
        });

        // The save must happen before the commit so the event is inside the transaction. It also
        // persists anything added to the context since the first save.
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        _logger.LogInformation(
            "Cloud komutu uygulandı: stock.snapshot (#{Id}) → {Count} ürün, OutboxSeq {Seq}.",
            command.Id, products.Count, currentSeq);
    }

    /// <summary>
    /// `data.reset` komutunu uygular. Cloud <c>{ resetId, generation }</c> gövdesiyle yollar; gövde bozuk/eksikse
    /// komut atlanır.
    /// </summary>
    private async Task ApplyDataResetAsync(EdgeCommandDto command, CancellationToken ct)
    {
        // A null payload covers empty text, invalid JSON and a missing or mistyped resetId or
        // generation.
        var payload = ReadDataResetPayload(command.PayloadJson);
        if (payload is null)
        {
            _logger.LogWarning(
                "Cloud komutu data.reset (#{Id}) atlandı: gövde okunamadı.", command.Id);
            return;
        }

        var (resetId, generation) = payload.Value;
        // The cloud client is passed to the reset service, which applies the reset and sends its
        // own acknowledgement. This handler enqueues no Outbox acknowledgement.
        var outcome = await _dataReset.ApplyAndAckAsync(resetId, generation, _cloud, ct);
        _logger.LogInformation(
            "Cloud komutu uygulandı: data.reset (#{Id}) → {State} (kuşak {Generation}).",
            command.Id, outcome.AckState, generation);
    }

    /// <summary>
    /// Panelin açık hesap için verdiği kapatma/duraklatma/devam/ödeme/süre/tarife/sipariş kararını
    /// <see cref="SessionService"/> üzerinden uygular ve gerçek sonucu (uygulandı / zaten böyleydi /
    /// bulunamadı / açık değil / reddedildi) Ack olarak cloud'a bildirir.
    /// </summary>
    private async Task ApplyPanelSessionCommandAsync(EdgeCommandDto command, CancellationToken ct)
    {
        // The payload is checked before the session engine, so a broken body is reported as
        // "invalid_payload" even on a node without SessionService.
        var payload = ReadPanelSessionPayload(command.PayloadJson);
        if (payload is null)
        {
            _logger.LogWarning(
                "Cloud komutu {Kind} (#{Id}) atlandı: gövde okunamadı.", command.Kind, command.Id);
            await AckCommandAsync(command, false, "invalid_payload",
                "Komut gövdesi okunamadı (oturum kimliği yok).", ct);
            return;
        }

        if (_sessions is null)
        {
            _logger.LogWarning(
                "Cloud komutu {Kind} (#{Id}) atlandı: oturum motoru bu bağlamda bağlı değil.",
                command.Kind, command.Id);
            await AckCommandAsync(command, false, "unsupported", "Bu düğümde oturum motoru bağlı değil.", ct);
            return;
        }

        var body = payload.Value;
        // The lookup matches LocalUuid against the trimmed uuid from the payload, using the
        // database's string comparison.
        var session = await _db.Sessions.FirstOrDefaultAsync(row => row.LocalUuid == body.SessionUuid, ct);
        if (session is null)
        {
            _logger.LogInformation(
                "Cloud komutu {Kind} (#{Id}) yok sayıldı: {Uuid} bu kasada bilinmiyor.",
                command.Kind, command.Id, body.SessionUuid);
            await AckCommandAsync(command, false, AckNotFound, "Hesap bu kasada bulunamadı.", ct);
            return;
        }

        // Yönetici kimliği yalnız komut hedef hesabı bulduğunda benimsenir.
        _station?.AdoptCloud(body.RequestedByName, body.RequestedByUserId);

        // Hata durumunda bu komutun kaydedilmemiş değişiklikleri geri alınabilsin diye mevcut izleme durumu saklanır.
        var before = _db.ChangeTracker.Entries()
            .ToDictionary(entry => entry.Entity, entry => entry.State, ReferenceEqualityComparer.Instance);
        // The snapshot taken just above keys entities by reference, so a rollback can tell which
        // entries this command added or changed.
        PanelCommandResult result;
        try
        {
            // A tariff command without a numeric tariffId, or a payment command without a valid
            // payment, matches no guarded arm. It falls through to the throwing default and is
            // acked "rejected" with that message.
            result = command.Kind switch
            {
                SessionClosedInPanelKind => await _sessions.CloseFromPanelAsync(session.Id, body.Closure, ct),
                SessionPausedInPanelKind => await _sessions.PauseFromPanelAsync(session.Id, body.At, ct),
                SessionResumedInPanelKind => await _sessions.ResumeFromPanelAsync(session.Id, body.At, body.IncludePaused, ct),
                SessionTimeLimitInPanelKind => await _sessions.ChangeTimeLimitFromPanelAsync(session.Id, body.Action ?? string.Empty, body.Minutes, ct),
                SessionTariffInPanelKind when body.TariffId is { } to => await _sessions.ChangeTariffFromPanelAsync(session.Id, to, ct),
                SessionOrderInPanelKind => await AddPanelOrderAsync(session, body.Items, body.SendToKitchen, ct),
                SessionPaymentInPanelKind when body.Payment is { } panelPaymentToCollect =>
                    await _sessions.CollectFromPanelAsync(session.Id, panelPaymentToCollect, ct),
                _ => throw new InvalidOperationException("Komut gövdesi eksik (tutar, yöntem, tarife ya da ürün okunamadı)."),
            };
        }
        catch (Exception ex) when (!ShutdownCancellation.IsShutdown(ex, ct))
        {
            // Unsaved changes are discarded before the acknowledgement is enqueued. If the order
            // were reversed, the new Outbox entry would be untracked in the snapshot and would be
            // detached with the rest.
            _logger.LogWarning(
                "Cloud komutu {Kind} (#{Id}) uygulanamadı: {Error}",
                command.Kind, command.Id, ex.Message);
            await DiscardUnsavedChangesAsync(before, ct);
            await AckCommandAsync(command, false, "rejected", ex.Message, ct);
            return;
        }

        _logger.LogInformation(
            "Cloud komutu {Kind} (#{Id}) → hesap #{SessionId}: {Result}.",
            command.Kind, command.Id, session.Id, result);

        // Ordinal comparison against the constants, because the switch above also matched Kind
        // exactly.
        var pauseOrResume = string.Equals(command.Kind, SessionPausedInPanelKind, StringComparison.Ordinal)
            || string.Equals(command.Kind, SessionResumedInPanelKind, StringComparison.Ordinal);
        // Duraklatma/devam dışındaki komutlar, hesap kasada açık değilse "not_open" olarak bildirilir.
        if (result == PanelCommandResult.NotOpen && !pauseOrResume)
        {
            // The message includes the local session status, so the cloud sees why the command was
            // not applied.
            await AckCommandAsync(command, false, AckNotOpen,
                $"Hesap kasada açık değildi ({session.Status}).", ct);
            return;
        }

        // Applied maps to "applied". Any other result maps to "already" with success true,
        // including NotOpen for pause and resume. So pausing a session that is not open is
        // reported as already done.
        await AckCommandAsync(command, true, result == PanelCommandResult.Applied ? AckApplied : AckAlready, null, ct);
    }

    /// <summary>
    /// Başarısız bir komutun <c>DbContext</c> içinde bıraktığı kaydedilmemiş değişiklikleri geri alır: komuttan
    /// önce izlenmeyen kayıtlar ayrılır, önceden değişmemiş olup sonradan değişen kayıtlar veritabanından yeniden
    /// yüklenir.
    /// </summary>
    private async Task DiscardUnsavedChangesAsync(
        Dictionary<object, EntityState> trackedBefore, CancellationToken ct)
    {
        // Copied to a list first because changing entry states while enumerating would alter the
        // tracker.
        var trackedNow = _db.ChangeTracker.Entries().ToList();
        foreach (var entry in trackedNow)
        {
            // Entities first tracked by the failed command, including rows it added, are detached
            // so they are never inserted.
            if (!trackedBefore.TryGetValue(entry.Entity, out var previousState))
            {
                entry.State = EntityState.Detached;
            }
            else if (previousState == EntityState.Unchanged && entry.State != EntityState.Unchanged)
            {
                // Only entities that were Unchanged before the command are reloaded. An entity
                // that was already Added or Modified by an earlier command keeps its current
                // values, including anything the failed command changed on it.
                await entry.ReloadAsync(ct);
            }
        }
    }

    /// <summary>Panelin yazdığı siparişi açık hesabın masasına ekler; hesap açık değilse
    /// <see cref="PanelCommandResult.NotOpen"/> döner.</summary>
    private async Task<PanelCommandResult> AddPanelOrderAsync(
        LocalSession session, IReadOnlyList<OrderItemInput> items, bool? sendToKitchen, CancellationToken ct)
    {
        // Both this check and the empty-items check throw. The panel handler catches the exception
        // and acks the command as "rejected".
        if (_orders is null)
        {
            throw new InvalidOperationException("Bu düğümde sipariş motoru bağlı değil.");
        }

        if (items.Count == 0)
        {
            throw new InvalidOperationException("Eklenecek ürün yok.");
        }

        // Only Active and Paused count as open. Any other status returns NotOpen, which the caller
        // acks as "not_open".
        if (session.Status is not (SessionState.Active or SessionState.Paused))
        {
            return PanelCommandResult.NotOpen;
        }

        // The last argument is true only when sendToKitchen is explicitly false. Null and true
        // both pass false.
        await _orders.CreateAsync(session.TableId, session.Id, items, ct, null, sendToKitchen == false);
        return PanelCommandResult.Applied;
    }

    /// <summary>Cloud panel komutunun gövdesini okur; gövde okunamazsa ya da oturum kimliği yoksa <c>null</c>.</summary>
    private static PanelSessionPayload? ReadPanelSessionPayload(string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return null;
        }

        try
        {
            // Malformed JSON raises JsonException, which is caught below and turned into null.
            using var document = JsonDocument.Parse(payloadJson);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // sessionUuid wins over edgeLocalUuid. An empty-string sessionUuid is not null, so it
            // does not fall back; it fails the whitespace check instead.
            var uuid = ReadString(root, "sessionUuid") ?? ReadString(root, "edgeLocalUuid");
            if (string.IsNullOrWhiteSpace(uuid))
            {
                return null;
            }

            var endedAt = ReadMoment(root, "endedAt");

            // Keeps only entries that are objects, have a canonical payment method and a positive
            // amount. Others are dropped silently. For example, amounts 50, 0 and -5 keep only the
            // 50 entry, if its method is canonical.
            var collections = new List<PanelCollection>();
            if (root.TryGetProperty("collections", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    var method = item.ValueKind == JsonValueKind.Object ? ReadString(item, "method") : null;
                    var amount = item.ValueKind == JsonValueKind.Object ? ReadDecimal(item, "amount") : 0m;
                    if (!string.IsNullOrWhiteSpace(method)
                        && PaymentMethods.IsCanonical(method)
                        && amount > 0m)
                    {
                        collections.Add(new PanelCollection(method, amount));
                    }
                }
            }

            // Accepted only as a JSON number that fits in Int64. A numeric string is ignored.
            var userId = root.TryGetProperty("requestedByUserId", out var idEl) && idEl.ValueKind == JsonValueKind.Number && idEl.TryGetInt64(out var id)
                ? id : (long?)null;

            // Built for every panel kind, not just close. Missing or non-numeric amounts become 0,
            // and only a literal true sets IsFree.
            var closure = new PanelClosure(
                EndedAt: endedAt,
                SessionAmount: ReadDecimal(root, "sessionAmount"),
                OrderAmount: ReadDecimal(root, "orderAmount"),
                TransferredAmount: ReadDecimal(root, "transferredAmount"),
                DiscountAmount: ReadDecimal(root, "discountAmount"),
                TotalAmount: ReadDecimal(root, "totalAmount"),
                PaidAmount: ReadDecimal(root, "paidAmount"),
                PaymentMethod: ReadString(root, "paymentMethod"),
                IsFree: root.TryGetProperty("isFree", out var free) && free.ValueKind == JsonValueKind.True,
                FreeReason: ReadString(root, "freeReason"),
                ClosedByName: ReadString(root, "closedByName"),
                Collections: collections);
            // A payment needs a numeric paymentId, a canonical method and an amount above 0.
            // Otherwise Payment is null, and a payment command then falls to the throwing default
            // arm. Type defaults to "partial".
            var paymentMethod = ReadString(root, "method");
            var paymentAmount = ReadDecimal(root, "amount");
            var paymentId = root.TryGetProperty("paymentId", out var paymentIdElement) && paymentIdElement.ValueKind == JsonValueKind.Number && paymentIdElement.TryGetInt64(out var parsedPaymentId)
                ? parsedPaymentId : (long?)null;
            PanelPayment? payment = paymentId is { } paymentIdValue
                                      && !string.IsNullOrWhiteSpace(paymentMethod)
                                      && PaymentMethods.IsCanonical(paymentMethod)
                                      && paymentAmount > 0m
                ? new PanelPayment(paymentIdValue, paymentAmount, paymentMethod!,
                    ReadString(root, "type") ?? "partial", ReadString(root, "note"), ReadMoment(root, "paidAt"))
                : null;

            // The requester name falls back to closedByName. Minutes and TariffId are set only
            // when the numbers fit Int32 and Int64 respectively.
            return new PanelSessionPayload(
                SessionUuid: uuid.Trim(),
                RequestedByUserId: userId,
                RequestedByName: ReadString(root, "requestedByName") ?? ReadString(root, "closedByName"),
                At: ReadMoment(root, "at"),
                IncludePaused: root.TryGetProperty("includePaused", out var include) && include.ValueKind == JsonValueKind.True,
                Closure: closure,
                Payment: payment,
                Action: ReadString(root, "action"),
                Minutes: root.TryGetProperty("minutes", out var m) && m.ValueKind == JsonValueKind.Number && m.TryGetInt32(out var min) ? min : null,
                TariffId: root.TryGetProperty("tariffId", out var tId) && tId.ValueKind == JsonValueKind.Number && tId.TryGetInt64(out var tariff) ? tariff : null,
                Items: ReadOrderItems(root),
                // Alan yoksa ya da boolean değilse null kalır.
                SendToKitchen: root.TryGetProperty("sendToKitchen", out var kitchen)
                               && kitchen.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? kitchen.GetBoolean() : null);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only enqueues into the context. The row is persisted by the caller's later save, so the Task
    /// is already complete. The same "cmdack:" key is used for the Outbox entry and inside its
    /// payload.
    /// </summary>
    private Task AckCommandAsync(EdgeCommandDto command, bool succeeded, string resultCode, string? message,
        CancellationToken ct)
    {
        // A cancelled token throws here, before anything is enqueued.
        ct.ThrowIfCancellationRequested();
        OutboxWriter.EnqueueWithKey(_db, $"cmdack:{command.Id}", "console.command_completed", new
        {
            kind = 1,
            idempotencyKey = $"cmdack:{command.Id}",
            commandId = command.Id,
            commandKind = command.Kind,
            status = succeeded ? "succeeded" : "failed",
            resultCode,
            message,
            attemptNo = 1,
            at = DateTimeOffset.UtcNow.ToString("O"),
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Applies a refund or cancel made in the cloud panel to the matching session of this till;
    /// the outcome is acked to the cloud either way.
    /// </summary>
    private async Task ApplySessionReversalAsync(EdgeCommandDto command, CancellationToken ct)
    {
        // An unreadable payload is reported first as "invalid_payload". A missing session engine
        // gives "unsupported" only for a readable payload.
        var payload = ReadSessionReversalPayload(command.PayloadJson);
        if (payload is null || _sessions is null)
        {
            await AckCommandAsync(command, false, payload is null ? "invalid_payload" : "unsupported",
                payload is null ? "Komut gövdesi okunamadı (oturum kimliği yok)." : "Bu düğümde oturum motoru bağlı değil.", ct);
            return;
        }
        var session = await _db.Sessions.FirstOrDefaultAsync(row => row.LocalUuid == payload.SessionUuid, ct);
        if (session is null)
        {
            await AckCommandAsync(command, false, AckNotFound, "Hesap bu kasada bulunamadı.", ct);
            return;
        }
        _station?.AdoptCloud(payload.RequestedByName, payload.RequestedByUserId);
        // A missing or whitespace reason is replaced by a fixed panel label.
        var reason = string.IsNullOrWhiteSpace(payload.Reason) ? "Bulut panelinden" : payload.Reason!;
        // Refund passes cross-day approval derived from the requester's permissions, while cancel
        // does not. Only InvalidOperationException becomes "rejected". Other exceptions reach
        // ApplyAsync's catch without an acknowledgement, and unlike the panel path, this handler
        // does not discard unsaved changes.
        try
        {
            // The panel user was authorised in the cloud; the role permit stands for that.
            if (command.Kind == SessionRefundKind)
                await _sessions.RefundAsync(session.Id, reason, null, ct, rolePermit: true,
                    crossDayApprovedByCaller: payload.GrantsCrossDayApproval("session.refund"));
            else
                await _sessions.CancelAsync(session.Id, reason, null!, ct, rolePermit: true);
        }
        catch (InvalidOperationException ex)
        {
            await AckCommandAsync(command, false, "rejected", ex.Message, ct);
            return;
        }
        // Success is acked only after the refund or cancel call returns without throwing.
        await AckCommandAsync(command, true, AckApplied, null, ct);
    }

    /// <summary>Cloud iade/iptal komutunun gövdesini okur; gövde okunamazsa ya da oturum kimliği yoksa <c>null</c>.</summary>
    private static SessionReversalPayload? ReadSessionReversalPayload(string? payloadJson)
    {
        // Follows the same rules as the panel parser: null for empty text, invalid JSON, a
        // non-object root or a missing session id.
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var root = document.RootElement;
            var uuid = ReadText(root, "sessionUuid") ?? ReadText(root, "edgeLocalUuid");
            if (string.IsNullOrWhiteSpace(uuid))
            {
                return null;
            }

            // Amount is kept only as a JSON number convertible to decimal. Otherwise it is null,
            // not 0.
            var amount = root.TryGetProperty("amount", out var amountEl) && amountEl.ValueKind == JsonValueKind.Number && amountEl.TryGetDecimal(out var parsedAmount)
                ? parsedAmount : (decimal?)null;
            var userId = root.TryGetProperty("requestedByUserId", out var idEl) && idEl.ValueKind == JsonValueKind.Number && idEl.TryGetInt64(out var id)
                ? id : (long?)null;

            // The permissions list may be null when the field is missing or is not an array.
            return new SessionReversalPayload(
                uuid.Trim(), amount, ReadText(root, "reason"),
                userId, ReadText(root, "requestedByName"),
                ReadStringArray(root, "requestedByPermissions"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>`data.reset` gövdesini okur — <c>resetId</c> (boş olmayan dize) ve <c>generation</c> (tamsayı) zorunlu.</summary>
    private static (string ResetId, long Generation)? ReadDataResetPayload(string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var root = document.RootElement;
            // resetId must be a JSON string. A number in that field makes the whole payload null.
            if (!root.TryGetProperty("resetId", out var resetIdEl) || resetIdEl.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            var resetId = resetIdEl.GetString();
            if (string.IsNullOrWhiteSpace(resetId))
            {
                return null;
            }

            // generation must be a JSON number that fits in Int64. Fractions and strings are
            // rejected.
            if (!root.TryGetProperty("generation", out var generationEl)
                || generationEl.ValueKind != JsonValueKind.Number
                || !generationEl.TryGetInt64(out var generation))
            {
                return null;
            }

            return (resetId, generation);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Konsol komutunu konsol işleyicisine verir; işleyici bağlı değilse komut atlanır.</summary>
    private async Task ApplyConsoleAsync(EdgeCommandDto command, Func<ConsoleCloudCommands, Task<string>> apply)
    {
        // Without the console module, the command is only logged and no acknowledgement is
        // written.
        if (_consoles is null)
        {
            _logger.LogWarning(
                "Cloud komutu {Kind} (#{Id}) atlandı: konsol modülü bu düğümde bağlı değil.",
                command.Kind, command.Id);
            return;
        }

        // The returned outcome string is used only for the log line.
        var outcome = await apply(_consoles);
        _logger.LogInformation(
            "Cloud komutu uygulandı: {Kind} (#{Id}) → {Outcome}.",
            command.Kind, command.Id, outcome);
    }

    /// <summary>JSON dize alanını okur; eksik/dize olmayan değer <c>null</c>.</summary>
    internal static string? ReadString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    /// <summary>JSON sayı alanını <c>decimal</c> olarak okur; eksik/sayı olmayan değer <c>0</c> sayılır.</summary>
    internal static decimal ReadDecimal(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetDecimal(out var v) ? v : 0m;

    /// <summary>Sipariş satırlarını okur. <c>productId</c> varsa ad ve fiyat yok sayılır; yoksa <c>name</c> ve
    /// <c>unitPrice</c> birlikte gerekir. Adedi pozitif olmayan satırlar atlanır.</summary>
    internal static IReadOnlyList<OrderItemInput> ReadOrderItems(JsonElement root)
    {
        // Returns an empty list, never null, when items is missing or not an array. The panel
        // order path then throws "no items".
        var list = new List<OrderItemInput>();
        if (!root.TryGetProperty("items", out var arr) || arr.ValueKind != JsonValueKind.Array)
        {
            return list;
        }

        foreach (var item in arr.EnumerateArray())
        {
            // Non-object array elements are skipped instead of failing the whole parse.
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var productId = item.TryGetProperty("productId", out var pidEl) && pidEl.ValueKind == JsonValueKind.Number && pidEl.TryGetInt64(out var pid) ? pid : (long?)null;
            // A quantity that is missing, non-numeric or not an integer becomes 0, so the line is
            // dropped below.
            var quantity = item.TryGetProperty("quantity", out var qtyEl) && qtyEl.ValueKind == JsonValueKind.Number && qtyEl.TryGetInt32(out var qty) ? qty : 0;
            var unitPrice = item.TryGetProperty("unitPrice", out var priceEl) && priceEl.ValueKind == JsonValueKind.Number && priceEl.TryGetDecimal(out var price) ? price : (decimal?)null;
            var name = ReadString(item, "name");

            // A line survives only with a positive quantity and either a productId, or both a name
            // and a unitPrice. For example, {name:"Tea", quantity:1} without unitPrice is dropped.
            if (quantity > 0 && (productId is not null || (!string.IsNullOrWhiteSpace(name) && unitPrice is not null)))
            {
                // With a productId, name and price are cleared. For example, {productId:7,
                // name:"x", quantity:2, unitPrice:5} becomes (7, null, 2, null).
                list.Add(new OrderItemInput(productId, productId is null ? name : null, quantity, productId is null ? unitPrice : null));
            }
        }

        return list;
    }

    /// <summary>Tarih alanını okur; saat dilimi yoksa UTC sayılır, okunamayan değer <c>null</c>.</summary>
    internal static DateTimeOffset? ReadMoment(JsonElement root, string name) =>
        DateTimeOffset.TryParse(ReadString(root, name), System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.AssumeUniversal, out var moment) ? moment : null;

    /// <summary>JSON dize alanını okur; eksik/dize olmayan değer <c>null</c>.</summary>
    internal static string? ReadText(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    /// <summary>JSON dizisinin boş olmayan dize elemanlarını listeye okur — eksik/dizi olmayan alan <c>null</c>.</summary>
    internal static IReadOnlyList<string>? ReadStringArray(JsonElement root, string name)
    {
        // Null, not an empty list, signals that the field is missing or is not an array. An array
        // of only blank strings yields an empty list.
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        // Non-string elements and blank strings are filtered out, and the others are kept in their
        // original order.
        return el.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!)
            .ToList();
    }

    /// <summary>
    /// One entry of the stock snapshot event, serialised inside the Outbox payload.
    /// </summary>
    private sealed record StockSnapshotItem(long ProductId, decimal Stock, bool TrackStock);

    /// <summary>
    /// The parsed refund or cancel body. SessionUuid is already trimmed, and the other fields are
    /// null when missing or mistyped.
    /// </summary>
    private sealed record SessionReversalPayload(
        string SessionUuid, decimal? Amount, string? Reason,
        long? RequestedByUserId, string? RequestedByName,
        IReadOnlyList<string>? RequestedByPermissions)
    {
        /// <summary>
        /// True when any entry equals the given permission (ignoring case), is exactly "*", or
        /// equals "admin" (ignoring case). A null or empty list yields false.
        /// </summary>
        public bool GrantsCrossDayApproval(string permission) =>
            RequestedByPermissions is { Count: > 0 } permissions
            && permissions.Any(entry =>
                string.Equals(entry, permission, StringComparison.OrdinalIgnoreCase)
                || string.Equals(entry, "*", StringComparison.Ordinal)
                || string.Equals(entry, "admin", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The parsed panel body shared by all seven panel kinds. Each kind reads only the fields it
    /// needs, and Closure and Items are always non-null.
    /// </summary>
    private readonly record struct PanelSessionPayload(
        string SessionUuid, long? RequestedByUserId, string? RequestedByName,
        DateTimeOffset? At, bool IncludePaused,
        PanelClosure Closure, PanelPayment? Payment, string? Action,
        int? Minutes, long? TariffId, IReadOnlyList<OrderItemInput> Items,
        bool? SendToKitchen);
}
