/*
 * Builds outbox rows for edge-side domain changes. Each public Enqueue* method shapes an anonymous
 * payload and passes it to Enqueue, which gives every call a fresh random key, or to
 * EnqueueWithKey, which takes a key from the caller. EnqueueWithKey serializes the payload, merges
 * in actor credential fields when there are any, and hands an OutboxEvent to db.AddChained. Most
 * payloads carry schemaVersion = 1, but the session-reopened payload comes from the caller
 * unchanged and the support-ticket payload has none.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

// Tek tran içinde DB yazma + Outbox satırı eklenir; ayrı tran YASAK.
// Çağıran aynı tranı paylaşır, o yüzden SaveChanges burada YAPILMAZ; çağıran bir kez
// atar (atomiklik). Aktör varsa zarfın payload'una eklenir.
public static class OutboxWriter
{
    /// <summary>
    /// The key is localUuid, eventType and a new Guid in "N" format (32 hex digits, no hyphens), so
    /// two calls for the same entity and event still get different keys, for example
    /// "abc:order.finalized:&lt;32 hex&gt;"; callers that need a repeatable key use EnqueueWithKey.
    /// </summary>
    public static void Enqueue(EdgeDbContext db, string localUuid, string eventType, object payload, StationContext? actor = null)
    {
        EnqueueWithKey(db, $"{localUuid}:{eventType}:{Guid.NewGuid():N}", eventType, payload, actor);
    }

    // Çağıranın verdiği idempotency anahtarıyla outbox satırı ekler.
    public static void EnqueueWithKey(EdgeDbContext db, string idempotencyKey, string eventType, object payload, StationContext? actor = null)
    {
        // The payload is turned into a JSON string here, so later changes to the source objects do
        // not reach the stored row; CreatedAt is the UTC enqueue time, not the time of the domain
        // change.
        db.AddChained(new OutboxEvent
        {
            EventType = eventType,
            IdempotencyKey = idempotencyKey,
            PayloadJson = SerializeWithActor(payload, actor),
            CreatedAt = DateTimeOffset.UtcNow
        });
    }

    // Aktörün credentialId'si varsa credentialId/credentialName payload'a eklenir.
    // Aktör yoksa gövde değişmeden serileştirilir.
    private static string SerializeWithActor(object payload, StationContext? actor)
    {
        // With no actor, or an actor without a CredentialId, the payload is serialized as-is.
        if (actor?.CredentialId is not { } id) return JsonSerializer.Serialize(payload);
        // A payload that does not serialize to a JSON object, such as an array or a primitive, has
        // no place for the extra fields, so it falls back to plain serialization and the actor is
        // dropped.
        if (JsonSerializer.SerializeToNode(payload) is not JsonObject node) return JsonSerializer.Serialize(payload);
        // Indexer assignment replaces any credentialId or credentialName the payload already had.
        node["credentialId"] = id;
        node["credentialName"] = actor.UserName;
        return node.ToJsonString();
    }

    // Tam payload. Toplam siparişin kendi toplamıdır.
    public static void EnqueueOrderFinalized(EdgeDbContext db, LocalOrder order, string sessionLocalUuid, string paymentMethod, StationContext? actor = null)
    {
        // total is taken from order.Total and is not checked against the item lines; each line's
        // totalPrice is computed here, for example quantity 3 × unitPrice 12.50 = 37.50, and
        // finalizedAt is the enqueue time.
        Enqueue(db, order.LocalUuid, "order.finalized", new
        {
            schemaVersion = 1,
            orderLocalUuid = order.LocalUuid,
            sessionLocalUuid,
            tableId = order.TableId,
            paymentMethod,
            total = order.Total,
            finalizedAt = DateTimeOffset.UtcNow,
            items = order.Items.Select(i => new { productId = i.ProductId, name = i.Name, quantity = i.Quantity, unitPrice = i.UnitPrice, totalPrice = i.Quantity * i.UnitPrice }).ToList()
        }, actor);
    }

    /// <summary>
    /// The caller chooses eventType, which carries the direction, because delta is sent without a
    /// sign; balanceBefore and balanceAfter go out unchanged.
    /// </summary>
    public static void EnqueueBalanceMovement(EdgeDbContext db, LocalBalanceMovement mv, string eventType, string? relatedSessionLocalUuid = null, string? relatedPaymentLocalUuid = null, StationContext? actor = null)
    {
        Enqueue(db, mv.LocalUuid, eventType, new
        {
            schemaVersion = 1,
            customerId = mv.CustomerId,
            localUuid = mv.LocalUuid,
            // Bulut İLKESİ: magnitude + yönlü tip — negatif değer YOK. Göndermeden önce Abs:
            // eski build'den kalan işaret-bozuk satırlar da muhafazakar tarafa katlanır.
            // Defter satırı (LocalBalanceMovement.Delta) DOKUNULMADAN kalır.
            delta = Math.Abs(mv.Delta),
            paymentMethod = mv.PaymentMethod,
            reason = mv.Reason,
            relatedSessionLocalUuid,
            relatedPaymentLocalUuid,
            balanceBefore = mv.BalanceBefore,
            balanceAfter = mv.BalanceAfter,
            createdAt = mv.CreatedAt
        }, actor);
    }

    // Puan kullanımı (customer.points.used) doğrulama kodu ve bind sürümüyle birlikte gider;
    // diğer tipler ortak zarfla gönderilir.
    public static void EnqueueLoyaltyMovement(EdgeDbContext db, LocalLoyaltyMovement mv, string eventType, string? relatedSessionLocalUuid = null, string? relatedOrderLocalUuid = null, string? relatedPaymentLocalUuid = null, string? verificationCode = null, int? bindVersion = null)
    {
        // This is an exact, case-sensitive string match; for any other event type verificationCode
        // and bindVersion are ignored.
        if (eventType == "customer.points.used")
        {
            // Apart from the last two fields, this payload is the same shape as the one in
            // EnqueueLoyaltyMovementCore. verificationCode and bindVersion are written even when
            // they are null. The actor is always null, so loyalty events never carry credential
            // fields.
            Enqueue(db, mv.LocalUuid, eventType, new
            {
                schemaVersion = 1,
                customerId = mv.CustomerId,
                localUuid = mv.LocalUuid,
                points = Math.Abs(mv.Delta),
                monetaryValue = mv.MonetaryValue,
                reason = mv.Reason,
                relatedSessionLocalUuid,
                relatedOrderLocalUuid,
                relatedPaymentLocalUuid,
                pointsBefore = mv.PointsBefore,
                pointsAfter = mv.PointsAfter,
                createdAt = mv.CreatedAt,
                verificationCode,
                bindVersion
            }, null);
            // Without this return, the core method would add a second outbox row for the same
            // movement.
            return;
        }
        EnqueueLoyaltyMovementCore(db, mv, eventType, relatedSessionLocalUuid, relatedOrderLocalUuid, relatedPaymentLocalUuid);
    }

    private static void EnqueueLoyaltyMovementCore(EdgeDbContext db, LocalLoyaltyMovement mv, string eventType, string? relatedSessionLocalUuid, string? relatedOrderLocalUuid, string? relatedPaymentLocalUuid)
    {
        Enqueue(db, mv.LocalUuid, eventType, new
        {
            schemaVersion = 1,
            customerId = mv.CustomerId,
            localUuid = mv.LocalUuid,
            // Bulut İLKESİ: magnitude + yönlü tip — negatif değer YOK. Göndermeden önce Abs:
            // eski build'den kalan işaret-bozuk satırlar muhafazakar tarafa katlanır.
            // Defter satırı (LocalLoyaltyMovement.Delta) DOKUNULMADAN kalır.
            points = Math.Abs(mv.Delta),
            monetaryValue = mv.MonetaryValue,
            reason = mv.Reason,
            relatedSessionLocalUuid,
            relatedOrderLocalUuid,
            relatedPaymentLocalUuid,
            pointsBefore = mv.PointsBefore,
            pointsAfter = mv.PointsAfter,
            createdAt = mv.CreatedAt
        }, null);
    }

    /// <summary>
    /// couponId is passed separately because the usage row only supplies the code; the outbox key
    /// is built from usage.LocalUuid.
    /// </summary>
    public static void EnqueueCouponUsage(EdgeDbContext db, LocalCouponUsage usage, long couponId, string? relatedSessionLocalUuid = null, string? relatedOrderLocalUuid = null)
    {
        Enqueue(db, usage.LocalUuid, "coupon.redeemed", new
        {
            schemaVersion = 1,
            couponId,
            couponCode = usage.CouponCode,
            localUuid = usage.LocalUuid,
            customerId = usage.CustomerId,
            relatedSessionLocalUuid,
            relatedOrderLocalUuid,
            totalDiscountAmount = usage.DiscountAmount,
            totalDiscountType = usage.DiscountType,
            basketTotal = usage.BasketTotal,
            createdAt = usage.CreatedAt
        }, null);
    }

    // İade zarfı: yeni localUuid ile, orijinal kullanımın localUuid'sine bağlanır.
    public static void EnqueueCouponRefund(EdgeDbContext db, LocalCouponUsage original, string reversalLocalUuid, long couponId, string? relatedSessionLocalUuid = null)
    {
        // The key is built from the reversal's own uuid, so the refund row never shares a key
        // prefix with the redemption it reverses. createdAt is the time of the refund, and unlike
        // the redemption payload it has no basketTotal.
        Enqueue(db, reversalLocalUuid, "coupon.refunded", new
        {
            schemaVersion = 1,
            couponId,
            couponCode = original.CouponCode,
            localUuid = reversalLocalUuid,
            relatedOriginalLocalUuid = original.LocalUuid,
            customerId = original.CustomerId,
            relatedSessionLocalUuid,
            totalDiscountAmount = original.DiscountAmount,
            totalDiscountType = original.DiscountType,
            createdAt = DateTimeOffset.UtcNow
        }, null);
    }

    /// <summary>
    /// name and discountType are optional and are written as null when they are not given.
    /// </summary>
    public static void EnqueuePromotionRedemption(EdgeDbContext db, LocalPromotionRedemption redemption, long promotionId, string? name = null, string? discountType = null, string? relatedSessionLocalUuid = null)
    {
        Enqueue(db, redemption.LocalUuid, "promotion.redeemed", new
        {
            schemaVersion = 1,
            promotionId,
            name,
            localUuid = redemption.LocalUuid,
            customerId = redemption.CustomerId,
            relatedSessionLocalUuid,
            discountAmount = redemption.DiscountAmount,
            discountType,
            basketTotal = redemption.BasketTotal,
            createdAt = redemption.CreatedAt
        }, null);
    }

    // key = {sessionLocalUuid}:session.reopened:{sequence} — aynı reopen için deterministik
    // idempotency anahtarı.
    public static void EnqueueSessionReopened(EdgeDbContext db, string sessionLocalUuid, long sequence, object payload)
    {
        // The same session and sequence always give the same key, for example "s1" and 3 give
        // "s1:session.reopened:3". The caller's payload is passed through with no actor and no
        // schemaVersion added.
        EnqueueWithKey(db, $"{sessionLocalUuid}:session.reopened:{sequence}",
            "session.reopened", payload);
    }

    /// <summary>
    /// balance and loyaltyPoints are copied from the snapshot at the moment of the call; customerId
    /// comes from customer.Id.
    /// </summary>
    public static void EnqueueCustomerDeleted(EdgeDbContext db, SnapshotCustomer customer, string reason)
    {
        Enqueue(db, customer.LocalUuid, "customer.deleted", new
        {
            schemaVersion = 1,
            customerId = customer.Id,
            localUuid = customer.LocalUuid,
            balance = customer.Balance,
            loyaltyPoints = customer.LoyaltyPoints,
            reason
        }, null);
    }

    // Edge'den bulut destek biletine zarf (key = {localUuid}:support.ticket_created).
    public static string SupportTicketKey(string localUuid) => localUuid + ":support.ticket_created";

    public static void EnqueueSupportTicket(EdgeDbContext db, LocalSupportTicket ticket, string edgeVersion,
        string deviceName, string? screen = null, StationContext? actor = null)
    {
        // The key has no random part, so enqueuing the same ticket again produces the same key.
        // clientVersion is derived from edgeVersion by SupportTicketCatalog.
        EnqueueWithKey(db, SupportTicketKey(ticket.LocalUuid), "support.ticket_created", new
        {
            localUuid = ticket.LocalUuid,
            category = ticket.Category,
            priority = ticket.Priority,
            subject = ticket.Subject,
            body = ticket.Body,
            edgeVersion,
            clientVersion = SupportTicketCatalog.ClientVersion(edgeVersion),
            screen,
            deviceName,
            createdAt = ticket.CreatedAt
        }, actor);
    }

    public static void EnqueueSessionPayment(EdgeDbContext db, LocalPayment payment, string sessionLocalUuid, string type, StationContext? actor = null)
    {
        // type is a caller-supplied label separate from payment.Method; the event type is always
        // "session.payment".
        Enqueue(db, payment.LocalUuid, "session.payment", new
        {
            schemaVersion = 1,
            sessionLocalUuid,
            localUuid = payment.LocalUuid,
            amount = payment.Amount,
            method = payment.Method,
            type,
            note = payment.Note,
            takenAt = payment.TakenAt
        }, actor);
    }
}
