/*
 * HTTP handlers for table sessions, orders, payments, receivables and table status, each
 * forwarding route and body values to SessionService or SessionHistoryService and returning 200
 * with the result on success. Handlers that take HttpContext apply section scope.
 * TableSectionGuard either returns a set of covered table ids, where null means no restriction, or
 * answers whether one table or session is covered. An uncovered target ends in SectionForbidden
 * before any service call. Manager approval travels down as a PIN from the body together with a
 * flag from ctx.ManagerOverrideFor or ctx.HasAuthority, so the service makes the decision. Get is
 * the only handler that queries the database directly, adding orders and payments to the session
 * view.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Core.Api.Filters;
using static RalteTor.Edge.Core.Api.Filters.EndpointFilters;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core.Api.Features.Sessions;

/// <summary>Oturum yaşam döngüsü, sipariş, ödeme ve masa işlemleri.</summary>
public static partial class SessionFeature
{
    /// <summary>Açık oturumları listeler; bölüm kapsamı varsa yalnız kapsanan masalar döner.</summary>
    public static async Task<IResult> Active(HttpContext ctx, SessionService sessions,
        TableSectionGuard sections, CancellationToken ct)
    {
        // The full active list is loaded first and filtered in memory afterwards, so scope
        // filtering costs no extra query.
        var active = await sessions.ListActiveAsync(ct);
        var covered = await sections.CoveredTableIdsAsync(SectionScope(ctx), ct);
        // A null covered set means the caller has no section scope, and every active session is
        // returned. Otherwise only sessions whose TableId is in the set are kept; for example,
        // covered {3, 5} keeps the sessions on tables 3 and 5 and drops the rest.
        IReadOnlyList<SessionView> result = covered is null ? active : active.Where(s => covered.Contains(s.TableId)).ToList();
        return Results.Ok(result);
    }

    /// <summary>Oturum özeti ve siparişleri.</summary>
    public static async Task<IResult> Get(long id, SessionService sessions, EdgeDbContext db, CancellationToken ct)
    {
        // The session summary is loaded through the service before the direct queries; the orders
        // and payments below are read for the same id.
        var session = await sessions.GetAsync(id, ct);
        // These reads are no-tracking because the rows are only projected into the response.
        // Ordering by Id gives a stable order, with items included in one query.
        var orders = await db.Orders.AsNoTracking().Include(o => o.Items)
            .Where(o => o.SessionId == id)
            .OrderBy(o => o.Id)
            .ToListAsync(ct);
        var payments = await db.Payments.AsNoTracking()
            .Where(p => p.SessionId == id)
            .OrderBy(p => p.Id)
            .ToListAsync(ct);
        // Entities are reshaped into anonymous objects so that only these fields are serialized.
        // Items are also sorted by Id.
        var shapedOrders = orders.Select(o => new
        {
            id = o.Id,
            status = o.Status,
            total = o.Total,
            discountAmount = o.DiscountAmount,
            createdAt = o.CreatedAt,
            transferredFromTable = o.TransferredFromTable,
            addedByName = o.AddedByName,
            items = o.Items.OrderBy(i => i.Id).Select(i => new
            {
                id = i.Id,
                productId = i.ProductId,
                name = i.Name,
                quantity = i.Quantity,
                unitPrice = i.UnitPrice,
                lineTotal = i.Quantity * i.UnitPrice,
            }),
        });
        var shapedPayments = payments.Select(p => new
        {
            id = p.Id,
            amount = p.Amount,
            discountAmount = p.DiscountAmount,
            method = p.Method,
            type = p.Type,
            note = p.Note,
            takenAt = p.TakenAt,
        });
        // The response nests the service's session view with the two shaped lists under fixed
        // property names.
        return Results.Ok(new
        {
            session,
            orders = shapedOrders,
            payments = shapedPayments,
        });
    }

    /// <summary>Oturumun detaylı zaman çizelgesi.</summary>
    public static async Task<IResult> Timeline(long id, SessionHistoryService history, CancellationToken ct)
    {
        var items = await history.TimelineAsync(id, ct);
        // The count is taken from the returned list, so it always equals the number of items in
        // the body.
        return Results.Ok(new { sessionId = id, count = items.Count, items });
    }

    /// <summary>Oturum üzerindeki değişiklik defteri.</summary>
    public static async Task<IResult> Changes(long id, SessionHistoryService history, CancellationToken ct)
    {
        var items = await history.ChangesAsync(id, ct);
        return Results.Ok(new SessionChangesPage(id, items));
    }

    /// <summary>Bir masanın birleşik geçmiş sayfası.</summary>
    public static async Task<IResult> TableHistory(long tableId, int? limit, string? before,
        SessionHistoryService history, CancellationToken ct)
    {
        // Limit and the before cursor pass through unchanged; any default or clamping happens in
        // the history service.
        var page = await history.TableHistoryAsync(tableId, limit, before, ct);
        return Results.Ok(page);
    }

    /// <summary>Masayı ücretlendirmeye açar (zorunlu açılış yetki ister).</summary>
    public static async Task<IResult> Open(HttpContext ctx, OpenSessionRequest req, SessionService sessions,
        TableSectionGuard sections, CancellationToken ct)
    {
        // The section check runs first, so a caller outside the table's section gets
        // SectionForbidden even when a force open is asked for.
        if (!await sections.CoversTableAsync(SectionScope(ctx), req.TableId, ct)) return SectionForbidden();
        // Forcing an open needs the "session.open_blocked" authority; a plain open does not check
        // it. Without the authority a forced request returns a bare 403.
        if (req.Force && !ctx.HasAuthority("session.open_blocked")) return Results.StatusCode(StatusCodes.Status403Forbidden);
        // Openings from this endpoint seat a matching reservation by default (seatReservation).
        var view = await sessions.OpenAsync(req.TableId, req.TariffId, req.CustomerId, req.PlannedMinutes, ct,
            req.PrepaidAmount, req.PrepaidMethod, req.PlayerCount, req.Force,
            timeBudgetAmount: req.TimeBudgetAmount);
        return Results.Ok(view);
    }

    /// <summary>Açılış için tutar/süre teklifini oturum başlatmadan hesaplar.</summary>
    public static async Task<IResult> QuoteOpening(QuoteOpeningRequest req, SessionService sessions,
        CancellationToken ct)
    {
        // Only the quote is returned; no session is opened.
        var quote = await sessions.QuoteOpeningAsync(req.TariffId, req.Amount, req.Minutes, ct);
        return Results.Ok(quote);
    }

    /// <summary>Hareketli bütçeyi çalışan oturum tarifesiyle ölçer.</summary>
    public static async Task<IResult> QuoteSession(long id, decimal? amount, int? minutes,
        SessionService sessions, CancellationToken ct)
    {
        // Amount and minutes come from the query string here and from the body in
        // QuoteSessionBody; both call the same service method.
        var quote = await sessions.QuoteSessionAsync(id, amount, minutes, ct);
        return Results.Ok(quote);
    }

    /// <summary>Hareketli bütçeyi çalışan oturum tarifesiyle ölçer (gövdeden).</summary>
    public static async Task<IResult> QuoteSessionBody(long id, QuoteSessionRequest req, SessionService sessions,
        CancellationToken ct)
    {
        var quote = await sessions.QuoteSessionAsync(id, req.Amount, req.Minutes, ct);
        return Results.Ok(quote);
    }

    /// <summary>Tüm aktif oturumları duraklatır (bölüm kapsamıyla).</summary>
    public static async Task<IResult> PauseAll(HttpContext ctx, SessionService sessions,
        TableSectionGuard sections, CancellationToken ct)
    {
        // The covered-table set is passed as is, null included. Active treats null as no
        // restriction.
        var result = await sessions.PauseAllAsync(ct, await sections.CoveredTableIdsAsync(SectionScope(ctx), ct));
        return Results.Ok(result);
    }

    /// <summary>Tüm oturumları devam ettirir (bölüm kapsamıyla).</summary>
    public static async Task<IResult> ResumeAll(HttpContext ctx, SessionService sessions,
        TableSectionGuard sections, CancellationToken ct)
    {
        // Uses the same scope handling as PauseAll.
        var result = await sessions.ResumeAllAsync(ct, await sections.CoveredTableIdsAsync(SectionScope(ctx), ct));
        return Results.Ok(result);
    }

    /// <summary>Oturum için ödeme alır.</summary>
    public static async Task<IResult> CollectPayment(long id, CollectPaymentRequest req, SessionService sessions,
        CancellationToken ct)
    {
        // The idempotency key is passed last, after the cancellation token, in the order the
        // service signature expects.
        var view = await sessions.CollectPaymentAsync(id, req.Amount, req.Method, req.Type, req.Note, req.CustomerId, ct, req.IdempotencyKey);
        return Results.Ok(view);
    }

    /// <summary>Müşteri borçlarını listeler.</summary>
    public static async Task<IResult> ListReceivables(string? q, long? customerId, SessionService sessions,
        CancellationToken ct)
    {
        var rows = await sessions.ListReceivablesAsync(q, customerId, ct);
        return Results.Ok(rows);
    }

    /// <summary>Borçları müşteri bazında gruplayarak listeler.</summary>
    public static async Task<IResult> ListReceivablesByCustomer(string? q, bool? includeSettled, SessionService sessions,
        CancellationToken ct)
    {
        // Settled receivables are left out unless includeSettled is given as true.
        var rows = await sessions.ListReceivablesByCustomerAsync(q, includeSettled ?? false, ct);
        return Results.Ok(rows);
    }

    /// <summary>Kalan borçtan tahsilat yapar.</summary>
    public static async Task<IResult> CollectReceivable(long id, CollectReceivableRequest req, SessionService sessions,
        CancellationToken ct)
    {
        var view = await sessions.CollectReceivableAsync(id, req.Amount, req.Method, req.Note, req.IdempotencyKey, ct);
        return Results.Ok(view);
    }

    /// <summary>Bir müşterinin borçlarından topluca tahsilat yapar.</summary>
    public static async Task<IResult> CollectCustomerReceivables(long id, CollectReceivableRequest req,
        SessionService sessions, CancellationToken ct)
    {
        // The path id here is the customer id, not a receivable id; the amount is given to the
        // service to apply across that customer's receivables.
        var result = await sessions.CollectCustomerReceivablesAsync(id, req.Amount, req.Method, req.Note, req.IdempotencyKey, ct);
        return Results.Ok(result);
    }

    /// <summary>Masadan bağımsız (oturumsuz) manuel borç kaydı açar.</summary>
    public static async Task<IResult> CreateReceivable(HttpContext ctx, CreateReceivableRequest req,
        SessionService sessions, CancellationToken ct)
    {
        // The manager PIN from the body and the "wallet.adjust" override flag from the context
        // both go to the service, which decides whether the manual receivable may be created.
        var view = await sessions.CreateReceivableAsync(req.CustomerId, req.Amount, req.Note, req.ManagerPin, ct,
            ctx.ManagerOverrideFor("wallet.adjust"));
        return Results.Ok(view);
    }

    /// <summary>Manuel (oturumsuz) borçtan tahsilat yapar.</summary>
    public static async Task<IResult> CollectManualReceivable(long id, CollectReceivableRequest req,
        SessionService sessions, CancellationToken ct)
    {
        var view = await sessions.CollectManualReceivableAsync(id, req.Amount, req.Method, req.Note, req.IdempotencyKey, ct);
        return Results.Ok(view);
    }

    /// <summary>Manuel borç kaydını siler.</summary>
    public static async Task<IResult> DeleteCreditReceivable(long id, SessionService sessions, CancellationToken ct)
    {
        // The credit route and the debit route below make the same DeleteManualReceivableAsync
        // call with the same id.
        var view = await sessions.DeleteManualReceivableAsync(id, ct);
        return Results.Ok(view);
    }

    /// <summary>Manuel borç kaydını siler.</summary>
    public static async Task<IResult> DeleteDebitReceivable(long id, SessionService sessions, CancellationToken ct)
    {
        var view = await sessions.DeleteManualReceivableAsync(id, ct);
        return Results.Ok(view);
    }

    /// <summary>Müşterinin borçlarını topluca temizler.</summary>
    public static async Task<IResult> ClearReceivables(long id, ClearReceivablesRequest? req,
        SessionService sessions, CancellationToken ct)
    {
        // The body is optional; without one the reason reaches the service as null.
        var result = await sessions.ClearCustomerReceivablesAsync(id, req?.Reason, ct);
        return Results.Ok(result);
    }

    /// <summary>Oturumun kalan borcunu tahsil etmeden kapatır.</summary>
    public static async Task<IResult> ClearReceivable(long id, ClearReceivablesRequest? req,
        SessionService sessions, CancellationToken ct)
    {
        // Takes the same optional body as ClearReceivables, but works on one session's receivable
        // rather than all of a customer's.
        var view = await sessions.WaiveSessionReceivableAsync(id, req?.Reason, ct);
        return Results.Ok(view);
    }

    /// <summary>Oturumu hedef oturuma taşır.</summary>
    public static async Task<IResult> TransferInto(HttpContext ctx, long id, TransferIntoRequest req,
        SessionService sessions, TableSectionGuard sections, CancellationToken ct)
    {
        // Section scope is checked against the target session given in the body.
        if (!await sections.CoversSessionAsync(SectionScope(ctx), req.TargetId, ct)) return SectionForbidden();
        // Both the body PIN and the context override for ApprovalAction.SessionTransfer go to the
        // service.
        var session = await sessions.TransferIntoAsync(id, req.TargetId, ct, req.ManagerPin,
            ctx.ManagerOverrideFor(ApprovalAction.SessionTransfer));
        return Results.Ok(session);
    }

    /// <summary>Süreyi tutara (varsa) veya dakikaya göre uzatır.</summary>
    public static async Task<IResult> AddTime(long id, AddTimeRequest req, SessionService sessions, CancellationToken ct)
    {
        // The pattern "is > 0" is false for a null or non-positive amount, so only a positive
        // amount is turned into minutes through the session's tariff. Amount 0 with Minutes 30
        // extends by 30 minutes, and a null Amount uses Minutes as given.
        var minutes = req.Amount is > 0
            ? await sessions.MinutesForAmountAsync(id, req.Amount.Value, ct)
            : req.Minutes;
        var session = await sessions.AddTimeAsync(id, minutes, ct);
        return Results.Ok(session);
    }

    /// <summary>Masa hizmet/bakım durumunu değiştirir.</summary>
    public static async Task<IResult> SetTableStatus(HttpContext ctx, long id, TableStatusRequest req,
        SessionService sessions, CancellationToken ct)
    {
        // Holding the "device.manage" authority is passed as a flag next to the PIN and reason;
        // the service decides what each one allows.
        var result = await sessions.SetTableServiceStatusAsync(id, req.Status, req.ManagerPin, req.Reason, ct,
            ctx.HasAuthority("device.manage"));
        return Results.Ok(result);
    }
}
