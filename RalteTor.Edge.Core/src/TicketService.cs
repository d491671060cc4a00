/*
 * Creates prepaid time-package tickets, sells them with a recorded payment, redeems them by
 * opening a table session for the ticket's minutes, and marks them expired. Each change updates
 * the ticket row and queues an event through OutboxWriter.Enqueue, and one SaveChangesAsync stores
 * both together. Status goes from available to sold to used, and only used or expired tickets are
 * refused by expiry. Every per-ticket operation finds its ticket by exact barcode through
 * RequireAsync.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core;

/// <summary>Zaman paketi / ön-ödemeli tickets — yerel üretim, satış, SÜRE BAŞLATMA.</summary>
public sealed class TicketService
{
    private readonly EdgeDbContext _db;
    private readonly SessionService _sessions;

    public TicketService(EdgeDbContext db, SessionService sessions)
    {
        _db = db;
        _sessions = sessions;
    }

    public async Task<IReadOnlyList<TicketView>> GenerateAsync(GenerateTicketsRequest req, CancellationToken ct)
    {
        // Out-of-range counts are pulled into 1..100, so 0 yields one ticket and 250 yields 100.
        var count = Math.Clamp(req.Count, 1, 100);
        var now = DateTimeOffset.UtcNow;
        // Rounds half away from zero to cents, so 12.345 is stored as 12.35.
        var price = decimal.Round(req.SoldPrice, 2, MidpointRounding.AwayFromZero);
        var created = new List<LocalTicket>(count);

        for (var i = 0; i < count; i++)
        {
            // Only on_create (with DaysAfterSale) and until_date fix an expiry here; any other
            // rule leaves ExpiresAt null, and SellAsync may set it later.
            var ticket = new LocalTicket
            {
                Barcode = await UniqueBarcodeAsync(ct),
                Minutes = req.Minutes,
                ValidityRule = req.ValidityRule,
                DaysAfterSale = req.DaysAfterSale,
                PromotionNote = req.PromotionNote,
                SoldPrice = price,
                Status = "available",
                CreatedAt = now,
                ExpiresAt = req.ValidityRule switch
                {
                    "on_create" when req.DaysAfterSale is { } d => now.AddDays(d),
                    "until_date" => req.UntilDate,
                    _ => null,
                },
            };
            _db.Tickets.Add(ticket);
            OutboxWriter.Enqueue(_db, ticket.LocalUuid, "ticket.generated", new
            {
                barcode = ticket.Barcode,
                minutes = ticket.Minutes,
                validityRule = ticket.ValidityRule,
                soldPrice = ticket.SoldPrice,
                expiresAt = ticket.ExpiresAt,
            });
            created.Add(ticket);
        }

        // One save covers every ticket and its outbox entry, so nothing from this batch is written
        // until the loop finishes.
        await _db.SaveChangesAsync(ct);
        return created.Select(Map).ToList();
    }

    public async Task<IReadOnlyList<TicketView>> ListAsync(string? status, CancellationToken ct)
    {
        // Every ticket row is loaded first; the status filter and newest-first ordering then run
        // in memory.
        IEnumerable<LocalTicket> query = await _db.Tickets.ToListAsync(ct);
        if (!string.IsNullOrEmpty(status)) query = query.Where(x => x.Status == status);
        return query.OrderByDescending(x => x.CreatedAt).Select(Map).ToList();
    }

    public async Task<TicketView> FindByBarcodeAsync(string barcode, CancellationToken ct)
        => Map(await RequireAsync(barcode, ct));

    /// <summary>
    /// Counter sale: money was taken → status becomes
    /// <c>sold</c>, <c>ExpiresAt</c> is computed for <c>on_sale</c> / <c>days_after_sale</c> rules.
    /// </summary>
    public async Task<TicketView> SellAsync(string barcode, string paymentMethod, CancellationToken ct)
    {
        var t = await RequireAsync(barcode, ct);
        if (t.Status != "available")
            throw new InvalidOperationException("Bilet satışa uygun değil.");

        var now = DateTimeOffset.UtcNow;
        t.Status = "sold";
        t.SoldAt = now;
        // Expiry counts from the sale moment, replacing any earlier value; with DaysAfterSale 30 a
        // ticket sold now expires 30 days from now. With no DaysAfterSale, ExpiresAt stays
        // unchanged.
        if ((t.ValidityRule == "on_sale" || t.ValidityRule == "days_after_sale")
            && t.DaysAfterSale is { } days)
        {
            t.ExpiresAt = now.AddDays(days);
        }

        var payment = new LocalPayment
        {
            Amount = t.SoldPrice, DiscountAmount = 0, Method = paymentMethod, TakenAt = now,
        };
        _db.Payments.Add(payment);
        // The payment is settled while still unsaved, so the settlement and the ticket change are
        // written by the single save below.
        await PaymentRouter.SettleAsync(_db, payment, paymentMethod, null, null, null, ct);

        OutboxWriter.Enqueue(_db, t.LocalUuid, "ticket.sold", new
        {
            barcode = t.Barcode,
            soldAt = now,
            paymentMethod,
            expiresAt = t.ExpiresAt,
        });

        await _db.SaveChangesAsync(ct);
        return Map(t);
    }

    /// <summary>
    /// Satılmış paket → masa oturumu paket dakikasıyla açılır (<see cref="SessionService.OpenAsync" />),
    /// bilet kullanıldı olarak işaretlenir.
    /// </summary>
    public async Task<SessionView> RedeemAsync(string barcode, long tableId, long tariffId, CancellationToken ct)
    {
        var t = await RequireAsync(barcode, ct);
        // A null ExpiresAt never expires; an expiry equal to the current instant already counts as
        // expired.
        if (t.Status != "sold" || (t.ExpiresAt is { } e && e <= DateTimeOffset.UtcNow))
            throw new InvalidOperationException("Bilet geçerli değil (satılmamış veya süresi dolmuş).");

        // Non-relational providers, such as the in-memory one, get no transaction, so tx stays
        // null and the steps below run without one.
        var useTx = _db.Database.IsRelational();
        await using var tx = useTx ? await _db.Database.BeginTransactionAsync(ct) : null;
        // The session opens before the ticket is touched, so if opening throws, the ticket remains
        // sold and can be tried again.
        var view = await _sessions.OpenAsync(
            tableId,
            tariffId,
            null,
            t.Minutes,
            ct,
            0m,
            "cash",
            1,
            false,
            null,
            null,
            true);

        t.Status = "used";
        t.UsedAt = DateTimeOffset.UtcNow;
        t.UsedSessionId = view.Id;

        OutboxWriter.Enqueue(_db, t.LocalUuid, "ticket.redeemed", new
        {
            barcode = t.Barcode,
            usedAt = t.UsedAt,
            sessionId = view.Id,
            tableId,
        });

        // If saving throws, the commit is skipped and disposing tx at the end of the method rolls
        // the transaction back.
        await _db.SaveChangesAsync(ct);
        if (tx is not null) await tx.CommitAsync(ct);
        return view;
    }

    public async Task<TicketView> ExpireAsync(string barcode, CancellationToken ct)
    {
        var t = await RequireAsync(barcode, ct);
        // Available and sold tickets may both be expired by hand; anything else, including used,
        // is refused.
        if (t.Status is "used" or "expired")
            throw new InvalidOperationException("Kullanılmış/süresi dolmuş bilet tekrar işaretlenemez.");
        t.Status = "expired";

        OutboxWriter.Enqueue(_db, t.LocalUuid, "ticket.expired", new { barcode = t.Barcode });

        await _db.SaveChangesAsync(ct);
        return Map(t);
    }

    private async Task<LocalTicket> RequireAsync(string barcode, CancellationToken ct)
        => await _db.Tickets.FirstOrDefaultAsync(x => x.Barcode == barcode, ct)
           ?? throw new KeyNotFoundException($"ticket {barcode} not found");

    /// <summary>12 hex karakter (~48 bit); çakışmada en fazla 3 deneme.</summary>
    private async Task<string> UniqueBarcodeAsync(CancellationToken ct)
    {
        // Each candidate is checked against saved tickets; after three collisions the fourth code
        // is returned without a lookup.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // The "N" format gives 32 hex digits with no dashes; the first twelve are kept and
            // upper-cased.
            var code = Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
            var exists = await _db.Tickets.AnyAsync(x => x.Barcode == code, ct);
            if (!exists) return code;
        }
        return Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
    }

    private static TicketView Map(LocalTicket t) => new(
        t.Id, t.Barcode, t.Minutes, t.ValidityRule, t.SoldPrice, t.PromotionNote, t.Status,
        t.SoldAt, t.ExpiresAt, t.UsedAt, t.UsedSessionId, t.CreatedAt);

}
