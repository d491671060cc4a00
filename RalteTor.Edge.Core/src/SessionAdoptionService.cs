using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;
using RalteTor.Edge.Sync;

namespace RalteTor.Edge.Core;

/// <summary>Panelden başlatılmış bir hesabı devralma sonucu.</summary>
public sealed record AdoptionOutcome(
    bool Ok,
    long? SessionId = null,
    string? Error = null,
    string? Message = null,
    int StatusCode = 200);

/// <summary>
/// Panelden başlatılmış hesabı bu kasanın yerel hesabına dönüştürür — "Devral" (hesap AYNI kalır).
/// Sıra kritik: önce buluta devralma bildirilir; kabul gelmeden yerelde hiçbir şey yazılmaz.
/// Bu sınıf cloud↔yerel KİMLİK BAĞINI (<c>LocalSessions.CloudId</c>) + donmuş fiyatlama anlık görüntüsünü kurar.
/// </summary>
public sealed class SessionAdoptionService(
    EdgeDbContext db,
    ICloudClient cloud,
    ConfigSyncService config,
    RemoteSessionStore remoteSessions,
    Microsoft.Extensions.Logging.ILogger<SessionAdoptionService>? logger = null,
    SessionService? pricing = null)//fiyat tutarlılık kapısı; null = test/araç (kapı atlanır)
{
    /// <summary>
    /// Returns 409 for another till's session, a busy table or a price gap, 503 when the cloud gave
    /// no status, and 500 when the local write fails.
    /// </summary>
    public async Task<AdoptionOutcome> AdoptAsync(long cloudSessionId, CancellationToken ct = default)
    {
        // İdempotent: zaten yerel açık hesaba karşılık geliyorsa tekrar devralma/tekrar insert YOK —
        // mevcut yerel hesap başarıyla döner (çift tıklama).
        var existing = await db.Sessions.FirstOrDefaultAsync(
            s => s.CloudId == cloudSessionId && (s.Status == SessionState.Active || s.Status == SessionState.Paused), ct);
        if (existing is not null)
            return new AdoptionOutcome(true, existing.Id);

        // Snapshot from the last remote-session refresh; it may be stale here, so PriceGapAsync
        // refreshes before pricing.
        var remote = remoteSessions.ByCloudId(cloudSessionId);

        // Başka kasanın hesabı / masası kasada meşgul — devralma ÖNCESİ net mesajla reddedilir.
        var ownerTill = remote?.OwnerTillName;
        if (ownerTill is not null)
            return new AdoptionOutcome(false, Error: "other_till", Message: RemoteSessionDto.OtherTillMessage(ownerTill), StatusCode: 409);

        // When the remote entry or its table is unknown, this check is skipped and the cloud call
        // decides.
        if (remote?.TableId is { } candidateTable && await HasOpenLocalSessionAsync(candidateTable, ct))
            return new AdoptionOutcome(false, Error: "table_busy",
                Message: "Bu masada kasada zaten açık bir hesap var — önce çakışmayı çözün.", StatusCode: 409);

        // PRICING TUTARLILIĞI: devralınan hesabın PANELDEKİ tutarı ile kasanın yeniden fiyatladığı tutar
        // AYNI olmalı; değilse devralma YOK (panelden kapatma kalır).
        var priceGap = await PriceGapAsync(cloudSessionId, ct);
        if (priceGap is not null)
        {
            logger?.LogWarning("Devralma reddedildi: cloud #{CloudId} bulutta {Cloud} TL, kasada {Edge} TL fiyatlanıyor.",
                cloudSessionId, priceGap.Value.CloudAmount, priceGap.Value.EdgeAmount);
            return new AdoptionOutcome(false, Error: "price_mismatch",
                Message: $"Kasa bu hesabı panelden farklı fiyatlıyor (panel ₺{priceGap.Value.CloudAmount:N2}, kasa ₺{priceGap.Value.EdgeAmount:N2}). Hesap devralınmadı — panelden kapatın.",
                StatusCode: 409);
        }

        // The UUID is derived only from the cloud id, so a retried adoption sends the cloud the
        // same key.
        var localUuid = LocalUuidFor(cloudSessionId);
        var adopt = await cloud.AdoptSessionAsync(cloudSessionId, localUuid, ct);
        if (!adopt.Ok || adopt.Session is null)
            return new AdoptionOutcome(false, Error: adopt.Error, Message: adopt.Message,
                StatusCode: adopt.StatusCode == 0 ? StatusCodes.Status503ServiceUnavailable : adopt.StatusCode);

        var dto = adopt.Session;
        // Checked again after cloud acceptance because the cloud has already committed; the local
        // write is not stopped, and the table may end up with two open sessions.
        var wasProvisionallyLocked = await HasOpenLocalSessionAsync(dto.TableId, ct);
        if (wasProvisionallyLocked)//yalnız bilgi — yazım yine devam eder
            logger?.LogWarning("Devralınan {CloudId} için masa {TableId} kasada dolu; hesap yine de yerel yazılıyor.",
                cloudSessionId, dto.TableId);

        // Yerel TEK transaction'da yazılır: satır + sipariş/ödeme + masa durumu + istasyon komutu.
        LocalSession session;
        try
        {
            // The cloud has already accepted the adoption, so a failure here leaves the session
            // adopted in the cloud but absent locally until a retry succeeds.
            session = await MaterializeAsync(dto, localUuid, ct);
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Devralma yerelde yazılamadı: cloud #{CloudId} (masa {TableId}).", cloudSessionId, dto.TableId);
            return new AdoptionOutcome(false, Error: "materialize_failed",
                Message: "Hesap kasaya yazılamadı — tekrar deneyin.", StatusCode: StatusCodes.Status500InternalServerError);
        }

        // Refreshing before Forget keeps the refreshed list from bringing the adopted session back
        // as remote.
        await config.RefreshRemoteSessionsAsync(ct);//görünür masa hemen taze
        remoteSessions.Forget(cloudSessionId);
        logger?.LogInformation("Bulut hesabı devralındı: cloud #{CloudId} -> yerel #{LocalId} (masa {TableId}).",
            cloudSessionId, session.Id, dto.TableId);
        return new AdoptionOutcome(true, session.Id);
    }

    /// <summary>
    /// Cloud'un bildirdiği tutar ile kasanın aynı tarifeden hesapladığı tutarı karşılaştırır;
    /// fark toleransı aşarsa (bulut, kasa) tutarlarını döner, aksi halde <c>null</c>.
    /// </summary>
    private async Task<(decimal CloudAmount, decimal EdgeAmount)?> PriceGapAsync(long cloudSessionId, CancellationToken ct)
    {
        // Without a pricing service the consistency check is skipped and adoption proceeds.
        if (pricing is null) return null;//test/araç bağlamı
        await config.RefreshRemoteSessionsAsync(ct);
        var r = remoteSessions.ByCloudId(cloudSessionId);
        // Only an active session with both an amount and a quote time is compared; paused sessions
        // or missing data let adoption continue.
        if (r?.SessionAmount is not { } cloudAmount || r.QuotedAt is not { } quotedAt || r.IsPaused)
            return null;//tutar YOK / duraklatılmış — karşılaştırılmaz
        var previewStart = r.StartedAt ?? quotedAt;
        // A missing tariff becomes id 0; FreezeAsync then finds no tariff and leaves the snapshot
        // null.
        var snapshot = await FreezeAsync(r.TariffId ?? 0, previewStart, ct);
        var preview = new LocalSession
        {
            LocalUuid = LocalUuidFor(cloudSessionId),
            TableId = r.TableId,
            TariffId = r.TariffId ?? 0,
            StartedAt = previewStart,
            ArrivedAt = previewStart,
            PlayerCount = r.PlayerCount ?? 1,
            Status = SessionState.Active,
            PricingSnapshotJson = snapshot,
        };
        // The preview is never added to the context; it only feeds the quote at the cloud's quote
        // time, so both amounts cover the same interval.
        var edgeAmount = await pricing.QuoteTimeAmountAsync(preview, quotedAt, ct);
        // Example: cloud 120.00 and till 120.01 differ by exactly 0.01, so adoption goes ahead;
        // 120.02 is rejected.
        return Math.Abs(edgeAmount - cloudAmount) > PriceTolerance ? (cloudAmount, edgeAmount) : null;
    }

    // Masada kasada açık (aktif/duraklatılmış) yerel hesap var mı?
    private Task<bool> HasOpenLocalSessionAsync(long tableId, CancellationToken ct)
        => db.Sessions.AnyAsync(s => s.TableId == tableId
            && (s.Status == SessionState.Active || s.Status == SessionState.Paused), ct);

    /// <summary>Cloud id'den türetilen, cihazdan bağımsız yerel UUID (tekrar devralmada aynı anahtar).</summary>
    internal static string LocalUuidFor(long cloudSessionId) => $"cloudadopt{cloudSessionId}";

    private async Task<LocalSession> MaterializeAsync(AdoptedSessionDto dto, string localUuid, CancellationToken ct)
    {
        // Tarife yoksa 0 (fiyatlama anlık görüntüsü boş kalır).
        var tariffId = dto.TariffId ?? 0;
        var session = new LocalSession
        {
            LocalUuid = localUuid,
            CloudId = dto.CloudSessionId,
            TableId = dto.TableId,
            TariffId = tariffId,
            CustomerId = dto.CustomerId,
            StartedAt = dto.StartedAt,
            ArrivedAt = dto.ArrivedAt ?? dto.StartedAt,//geliş vakti yoksa başlangıç vakti
            PlannedMinutes = dto.PlannedMinutes,
            PlayerCount = Math.Max(1, dto.PlayerCount ?? 1),
            // Cloud MUHASEBESİ aynen korunur — paketleme/ödeme alanlarına DOKUNULMAZ.
            PrepaidAmount = dto.PrepaidAmount,
            TransferredAmount = dto.TransferredAmount,
            TransferredFrom = dto.TransferredFrom,
            DiscountAmount = dto.DiscountAmount,
            PaidAmount = dto.PaidAmount,
            Status = SessionState.Active,
            SyncStatus = SyncStatus.Synced,
        };
        // The cloud's minimum-charge flag from the session opening wins over the current local
        // setting, so a later setting change does not reprice the session.
        session.PricingSnapshotJson = await FreezeAsync(tariffId, dto.StartedAt, ct, dto.HighestMinCharge);

        var tx = await db.Database.BeginTransactionAsync(ct);
        try
        {
            db.Sessions.Add(session);
            // Saved first so that session.Id is assigned for the orders and payments that
            // reference it.
            await db.SaveChangesAsync(ct);//yerel kimlik — alt satırlar bunu referans alır

            foreach (var o in dto.Orders)
                db.Orders.Add(new LocalOrder
                {
                    LocalUuid = o.LocalUuid,
                    CloudId = o.CloudOrderId,
                    SessionId = session.Id,
                    TableId = dto.TableId,
                    Total = o.Total,
                    Status = "open",
                    CreatedAt = dto.StartedAt,
                    SyncStatus = SyncStatus.Synced,
                    Items = o.Items.Select(item => new LocalOrderItem
                    {
                        ProductId = item.ProductId,
                        // Cloud ürünü artık erişilmez/arşivli olabilir; geçerli ad yoksa yerel etiket yazılır.
                        Name = string.IsNullOrWhiteSpace(item.Name) ? "Ürün" : item.Name,
                        Quantity = item.Quantity,
                        UnitPrice = item.UnitPrice,
                    }).ToList(),
                });

            foreach (var p in dto.Payments)
                db.Payments.Add(new LocalPayment
                {
                    SessionId = session.Id,
                    CustomerId = dto.CustomerId,
                    Amount = p.Amount,
                    Method = p.Method,
                    Type = p.Type,
                    TakenAt = p.PaidAt ?? dto.StartedAt,
                    Note = "Devralma öncesi panelden tahsil edildi",//kaynağı kasa tarihçesinde görünsün
                    SyncStatus = SyncStatus.Synced,//cloud'un kendi kaydı
                });

            // Masa kasada varsa dolu işaretlenir.
            var table = await db.Tables.FindAsync(new object?[] { dto.TableId }, ct);
            // Tables not known locally are skipped silently; the session is still written.
            if (table is not null) table.Status = "occupied";

            // İstasyona kilit açma komutu kuyruğa alınır.
            await AgentService.EnqueueForStationAsync(db, dto.TableId, "unlock", new CommandPayload<string>("session.adopted"), ct);

            await db.SaveChangesAsync(ct);
            // Nothing is committed until the station command is queued; an exception disposes the
            // transaction uncommitted, which rolls back the session too.
            await tx.CommitAsync(ct);
            return session;
        }
        finally
        {
            await tx.DisposeAsync();
        }
    }

    /// <summary>Tarife planı + zaman dilimleri + minimum ücret ayarlarıyla başlangıç anına göre
    /// donmuş fiyatlama anlık görüntüsünü üretir; tarife yoksa <c>null</c>.</summary>
    private async Task<string?> FreezeAsync(long tariffId, DateTimeOffset startedAt, CancellationToken ct, bool? openingHighestMinCharge = null)
    {
        var tariff = await db.Tariffs.FindAsync(new object?[] { tariffId }, ct);
        if (tariff is null) return null;
        var schedules = await db.TariffSchedules.Where(x => x.TariffId == tariffId).OrderBy(x => x.Id).ToListAsync(ct);
        var highestMinCharge = openingHighestMinCharge ?? await SettingsService.HighestMinChargeAsync(db, ct);
        var perPeriodMinCharge = await SettingsService.MinChargePerTariffPeriodAsync(db, ct);
        return SessionPricingContract.FromRows(tariff, schedules, startedAt, highestMinCharge, perPeriodMinCharge).ToJson();
    }

    /// <summary>
    /// The gap must exceed 0.01, so a difference of exactly one kuruş is accepted.
    /// </summary>
    private const decimal PriceTolerance = 0.01m;//kuruş seviyesi
}
