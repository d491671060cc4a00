/*
 * Runs the local order lifecycle against EdgeDbContext: opening an order, adding, decreasing and
 * removing lines, paying, and refunding quick sales. Line changes validate the order's status and
 * billable session, adjust stock through StockService, recompute Total from quantity times unit
 * price, and queue ledger events through OutboxWriter plus an activity entry. Each public mutator
 * saves the context and then returns a fresh OrderView built by ViewAsync. Line removals and
 * refunds first pass an authorization step that accepts either the caller's role permission or a
 * verified manager PIN. Station tickets are dispatched only after a save.
 */
using Microsoft.EntityFrameworkCore;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core;

/// <summary>
/// Local order + payment flow.
/// </summary>
public sealed class OrderService
{
    /// <summary>
    /// Shared unit of work: every method stages its entities and outbox rows here, and the public
    /// methods commit them with SaveChangesAsync.
    /// </summary>
    private readonly EdgeDbContext _db;
    /// <summary>
    /// Used for manager PIN verification, self-approval rules and approver labels, and passed to
    /// DiscountPolicy when paying.
    /// </summary>
    private readonly OverrideService _overrides;
    /// <summary>
    /// Optional; when null, LogAsync does nothing and no activity entries are written.
    /// </summary>
    private readonly ActivityLogService? _activity;
    // Kimin tezgahta olduğu (adisyonu açan / ödemeyi alan).
    private readonly StationContext? _actor;

    // Mutfak/bar ticket dağıtımı (create/add_item'in sonu) — null = yok, no-op.
    private readonly StationTicketService? _stationTickets;

    /// <summary>
    /// Only the context and the override service are required; each optional dependency left null
    /// turns its feature off instead of failing.
    /// </summary>
    public OrderService(EdgeDbContext db, OverrideService ov,
        ActivityLogService? activity = null, StationContext? actor = null,
        StationTicketService? stationTickets = null)
    {
        _db = db;
        _overrides = ov;
        _activity = activity;
        _actor = actor;
        _stationTickets = stationTickets;
    }

    /// <summary>
    /// Forwards to the activity log with the category "order"; the null-coalescing fallback returns
    /// a completed task, so callers can always await it.
    /// </summary>
    private Task LogAsync(string action, string description, CancellationToken ct,
        decimal? amount = null, long? entityId = null, string? via = null) =>
        _activity?.LogAsync(action, description, amount, via, "order", entityId,
            ct) ?? Task.CompletedTask;

    /// <summary>
    /// Falls back to "#" plus the id when the table row is missing, e.g. table 7 not found gives
    /// "#7".
    /// </summary>
    private async Task<string> TableLabelAsync(long tableId, CancellationToken ct) =>
        (await _db.Tables.FindAsync(new object[] { tableId }, ct))?.Name ?? $"#{tableId}";

    /// "2 x Karışık Tabak, 1 x Su" — aktivite açıklamaları için.
    private static string DescribeItems(IReadOnlyCollection<LocalOrderItem> items) =>
        OrderLineSummary.Describe(items.Select(i => new OrderLineSummaryItem(i.Name, i.Quantity)), "boş adisyon");

    /// Masa siparişi (tableId ≠ 0) açık bir oturuma bağlı olmalı: kapanmış
    /// oturuma ya da başka masanın oturumuna kalem yazılamaz.
    /// sessionId yoksa yalnız tableId==0 — hızlı (masasız) satış — kabul edilir.
    private async Task AssertBillableTargetAsync(long tableId, long? sessionId, CancellationToken ct)
    {
        // Without a session only the quick-sale target passes: tableId 0 returns, while tableId 5
        // with no session throws.
        if (sessionId is not long sid)
        {
            if (tableId != 0) {
                throw new InvalidOperationException(
                    "Masa siparişi için açık oturum gerekli — masayı açıp tekrar deneyin.");
            }
            return;
        }
        // A session id that no longer exists is rejected rather than treated as a quick sale.
        var session = await _db.Sessions.FindAsync(new object[] { sid }, ct)
            ?? throw new InvalidOperationException(
                "Oturum bulunamadı — masa yenilenmiş olabilir, siparişi tekrar girin.");
        // Open and Pending sessions both accept lines; any other status rejects, with the
        // session's own table named in the message.
        if (session.Status is not (SessionState.Open or SessionState.Pending))
        {
            var closedLabel = await TableLabelAsync(session.TableId, ct);
            throw new InvalidOperationException(
                $"Masa {closedLabel} oturumu artık açık değil — kapanmış hesaba kalem eklenemez.");
        }
        // Checked after the status, so a closed session reports as closed even when the table also
        // differs; e.g. session on table 3 with tableId 4 throws.
        if (session.TableId != tableId)
        {
            var staleLabel = await TableLabelAsync(session.TableId, ct);
            throw new InvalidOperationException(
                $"Oturum bu masaya ait değil (oturum masası: {staleLabel}) — masayı yenileyip tekrar deneyin.");
        }
    }

    public async Task<OrderView> CreateAsync(long tableId, long? sessionId,
        IReadOnlyList<OrderItemInput> items, CancellationToken ct,
        string? source = null, bool skipKitchen = false)
    {
        // Validation runs before anything is staged, so a rejected target leaves the context
        // untouched.
        await AssertBillableTargetAsync(tableId, sessionId, ct);
        // skipKitchen: mutfak/bar dağıtımı yapılmaz, kalemler de mutfağa
        // yönlendirilmez.
        var routeToKitchen = !skipKitchen && await RoutesToKitchenAsync(source, ct);
        // AddedByName is the trimmed actor name, or null when there is no actor or the name is
        // blank.
        var order = new LocalOrder
        {
            TableId = tableId,
            SessionId = sessionId,
            Status = "open",
            CreatedAt = DateTimeOffset.UtcNow,
            AddedByName = string.IsNullOrWhiteSpace(_actor?.UserName) ? null : _actor!.UserName.Trim(),
        };

        // Lines resolve in input order; an invalid line throws before the order is added to the
        // context. An empty list yields an order with Total 0.
        foreach (var input in items)
        {
            order.Items.Add(await ResolveItemAsync(input, routeToKitchen, ct));
        }

        order.Total = order.Items.Sum(i => i.Quantity * i.UnitPrice);
        _db.Orders.Add(order);
        // Stock is deducted for every new line at creation time, including lines that skip the
        // kitchen.
        await StockService.DeductForOrderItemsAsync(_db, order.Items, ct, _actor);
        // ledger: order.created carries the key figures of the new order.
        OutboxWriter.Enqueue(_db, order.LocalUuid, "order.created", new
        {
            order.TableId,
            order.SessionId,
            order.Total,
            ItemCount = order.Items.Count,
        }, _actor);
        // Only orders tied to a session get the table snapshot; quick sales return early inside
        // the helper.
        await EnqueueTableOrderSnapshotAsync(order, ct);

        await _db.SaveChangesAsync(ct);   // assigns order.Id
        var tabLabel = await TableLabelAsync(tableId, ct);
        await LogAsync("order.added", $"Masa {tabLabel} adisyonu açıldı (#{order.Id}) — {DescribeItems(order.Items)} eklendi",
           ct, amount: order.Total, entityId: order.Id);
        // Second save persists the activity entry, which needed order.Id from the first save to
        // build its description.
        await _db.SaveChangesAsync(ct);

        // Station tickets — order.Id kaydedildikten sonra dağıtılır.
        if (!skipKitchen)
        {
            // Dispatch runs after both saves, so the order and its lines already have database
            // ids.
            await DispatchStationTicketsAsync(order, order.Items, ct);
        }

        // Re-reads from the database so the view reflects the saved state.
        return await ViewAsync(order.Id, ct);
    }

    public async Task<OrderView> AddItemAsync(long orderId, OrderItemInput input,
        CancellationToken ct, string? source = null)
    {
        // Items are loaded so the total can be recomputed over every line, not just the new one.
        var order = await _db.Orders.Include(o => o.Items).FirstOrDefaultAsync(o => o.Id == orderId, ct)
            ?? throw new KeyNotFoundException($"order {orderId} not found");

        // Unlike CreateAsync, this path takes no skipKitchen flag. The order must still be open and
        // its session billable before adding.
        if (order.Status != "open")
            throw new InvalidOperationException("Yalnızca açık adisyona kalem eklenebilir.");
        await AssertBillableTargetAsync(order.TableId, order.SessionId, ct);
        // Routing is decided per call from this request's source, so lines on one order can differ
        // in KitchenStatus.
        var newItem = await ResolveItemAsync(input, await RoutesToKitchenAsync(source, ct), ct);
        order.Items.Add(newItem);
        // E.g. an existing total of 100 plus a new 3 × 15 line gives 145.
        order.Total = order.Items.Sum(i => i.Quantity * i.UnitPrice);
        // Only the new line is deducted; earlier lines were deducted when they were added.
        await StockService.DeductForOrderItemsAsync(_db, new[] { newItem }, ct, _actor);
        OutboxWriter.Enqueue(_db, order.LocalUuid, "order.updated", new
        {
            order.Total,
            ItemCount = order.Items.Count,
        }, _actor);
        await EnqueueTableOrderSnapshotAsync(order, ct);

        var label = await TableLabelAsync(order.TableId, ct);
        // The logged amount is the new line's value only, not the order total.
        await LogAsync("order.added", $"Masa {label} adisyonuna (#{order.Id}) {OrderLineSummary.Line(newItem.Name, newItem.Quantity)} eklendi",
            ct, amount: newItem.Quantity * newItem.UnitPrice, entityId: order.Id);

        // Saved before dispatch so the new line has its id; dispatch here runs whenever the ticket
        // service is present.
        await _db.SaveChangesAsync(ct);
        await DispatchStationTicketsAsync(order, new[] { newItem }, ct);

        return await ViewAsync(order.Id, ct);
    }

    /// create/add_item'in sonu kalemleri StationTicketService'e dağıtır.
    /// SaveChanges'ten sonra çağrılır; null servis = no-op.
    private Task DispatchStationTicketsAsync(LocalOrder order,
        IReadOnlyCollection<LocalOrderItem> items, CancellationToken ct) =>
        _stationTickets?.DispatchOrderItemsAsync(order, items,
            string.IsNullOrWhiteSpace(_actor?.UserName) ? null : _actor!.UserName.Trim(), ct)
        ?? Task.CompletedTask;

    /// Removes a line from an OPEN order.
    ///
    /// Line removal touches billed order data, so it needs the order.remove
    /// capability — either the requesting role holds it (<paramref name="rolePermit"/>,
    /// e.g. owner/admin/manager) or a manager PIN confirms it (the PIN resolves the
    /// approving user via the override service; the approver must hold order.remove
    /// themselves).
    public async Task<OrderView> RemoveItemAsync(long orderId, long itemId, CancellationToken ct,
        bool rolePermit, string? managerPin = null)
    {
        // Missing order, closed order and missing line are all reported before authorization is
        // attempted.
        var order = await _db.Orders.Include(o => o.Items).FirstOrDefaultAsync(o => o.Id == orderId, ct)
            ?? throw new KeyNotFoundException($"order {orderId} not found");
        if (order.Status != "open")
            throw new InvalidOperationException("Yalnızca açık adisyondan kalem silinebilir.");

        var item = order.Items.FirstOrDefault(i => i.Id == itemId)
            ?? throw new KeyNotFoundException($"order item {itemId} not found");

        // A null approver means the role permission was used; RemoveLineAsync then logs without an
        // approver suffix or "password" marker.
        var approver = await AuthorizeLineRemovalAsync(rolePermit, managerPin, ct);
        await RemoveLineAsync(order, item, approver, ct);

        await _db.SaveChangesAsync(ct);
        return await ViewAsync(order.Id, ct);
    }

    // Authorizes a line removal (order.remove). The operator's own PIN never
    // self-approves, and the approver must hold order.remove themselves.
    private async Task<OverrideResult?> AuthorizeLineRemovalAsync(
        bool rolePermit, string? managerPin, CancellationToken ct)
    {
        // Role permission short-circuits: no PIN is read even when one is supplied.
        if (rolePermit) return null;
        // Throws the dedicated PIN-required exception so callers can tell a missing PIN apart from
        // other failures.
        if (string.IsNullOrWhiteSpace(managerPin))
            throw new ManagerPinRequiredException(
                "Adisyondan ürün silmek için yönetici PIN'i gerekli.");
        // The verified result passes through RejectSelfApproval before its permission is checked.
        var approver = _overrides.RejectSelfApproval(
            await _overrides.VerifyAsync(managerPin, ct, true));
        // A null, failed or under-privileged approver throws the same exception type as a missing
        // PIN.
        if (approver is null || !approver.Ok || !approver.CanElevate("order.remove"))
            throw new ManagerPinRequiredException(
                "Yönetici onayı geçersiz ya da onaylayanın ürün silme yetkisi yok.");
        return approver;
    }

    // Approver suffix for an audit description ("— yönetici onayı: X").
    private async Task<string> ApprovalSuffixAsync(OverrideResult? approver, CancellationToken ct)
    {
        // No suffix for role-permitted removals, or for an approver that has neither a user id nor
        // business-password approval.
        if (approver is null || (approver.UserId is null && !approver.ViaBusinessPassword))
            return string.Empty;
        var label = await _overrides.ApproverLabelAsync(approver, ct);
        return $" — yönetici onayı: {label}";
    }

    // Removes one whole line: recredits stock, writes the audit entry (with
    // approver suffix), drops the line, recomputes the total and enqueues
    // ledger + mirror snapshot.
    private async Task RemoveLineAsync(LocalOrder order, LocalOrderItem item,
        OverrideResult? approver, CancellationToken ct)
    {
        var itemId = item.Id;
        // Only lines still pending or preparing get a cancellation event; lines that are already
        // done or skipped are not touched on the kitchen side.
        if (item.KitchenStatus is "pending" or "preparing")
        {
            // The key is derived from the item id, giving one cancellation event per removed line.
            OutboxWriter.Enqueue(_db, $"kitem-{item.Id}-cancelled", "kitchen.item_status",
                new
                {
                    ItemId = item.Id,
                    item.OrderId,
                    OrderUuid = KitchenService.CloudOrderUuid(order),
                    Status = "cancelled",
                    Reason = "item_removed",
                }, _actor);
        }
        // The whole line quantity goes back to stock.
        await StockService.ReturnForOrderItemsAsync(_db, new[] { item }, ct, _actor);
        // The audit entry is written before the line is removed, while its name, quantity and
        // price are still readable.
        var label = await TableLabelAsync(order.TableId, ct);
        var suffix = await ApprovalSuffixAsync(approver, ct);
        await LogAsync("order.item_removed", $"Masa {label} adisyonundan (#{order.Id}) {OrderLineSummary.Line(item.Name, item.Quantity)} silindi{suffix}",
            ct, amount: item.Quantity * item.UnitPrice, entityId: order.Id,
            via: approver is null ? null : "password");

        // Removing from the navigation collection keeps the recomputed Total right; removing from
        // the DbSet deletes the row on save.
        order.Items.Remove(item);
        _db.OrderItems.Remove(item);
        // E.g. total 145 with the removed 3 × 15 line gives 100.
        order.Total = order.Items.Sum(i => i.Quantity * i.UnitPrice);
        // RemovedItemId uses the id captured before removal.
        OutboxWriter.Enqueue(_db, order.LocalUuid, "order.updated", new
        {
            order.Total,
            ItemCount = order.Items.Count,
            RemovedItemId = itemId,
        }, _actor);
        await EnqueueTableOrderSnapshotAsync(order, ct);
    }

    /// <summary>
    /// Called by every line change so a table order's mirror is refreshed after each edit.
    /// </summary>
    private async Task EnqueueTableOrderSnapshotAsync(LocalOrder order, CancellationToken ct)
    {
        // Quick sales have no session and get no snapshot; a missing session row is skipped
        // silently too.
        if (order.SessionId is not long sessionId) return;
        var session = await _db.Sessions.FindAsync(new object[] { sessionId }, ct);
        if (session is null) return;
        OutboxWriter.EnqueueOrderFinalized(
            _db,
            order,
            session.LocalUuid,
            "cash",
            _actor);
    }

    /// Removes some quantity (by) from a line — by >= the line's quantity removes
    /// the whole line (same path as RemoveLineAsync), by < quantity merely reduces it.
    /// Authorization shares RemoveLineAsync's exact model (order.remove).
    public async Task<OrderView> DecreaseItemAsync(long orderId, long itemId, int by,
        CancellationToken ct, bool rolePermit, string? managerPin = null)
    {
        // Rejected before any database read, so zero and negative amounts never reach the order.
        if (by < 1) throw new InvalidOperationException("Çıkarılacak adet en az 1 olmalı.");

        var order = await _db.Orders.Include(o => o.Items).FirstOrDefaultAsync(o => o.Id == orderId, ct)
            ?? throw new KeyNotFoundException($"order {orderId} not found");
        if (order.Status != "open")
            throw new InvalidOperationException("Yalnızca açık adisyondan kalem silinebilir.");

        var item = order.Items.FirstOrDefault(i => i.Id == itemId)
            ?? throw new KeyNotFoundException($"order item {itemId} not found");

        // Authorization runs once for both branches, before any stock or quantity change.
        var approver = await AuthorizeLineRemovalAsync(rolePermit, managerPin, ct);

        // E.g. a line of 5 with by 5 or by 7 is removed entirely; by 2 leaves 3.
        if (by >= item.Quantity)
        {
            // Tüm miktarı çıkar — RemoveLineAsync'e yönlenir (activity log with
            // approver suffix, mirror snapshot, kitchen item cancel).
            await RemoveLineAsync(order, item, approver, ct);
        }
        else
        {
            var previousQty = item.Quantity;
            // Stok: yalnız çıkarılan (by) adet kadar stok geri verilir.
            var returned = new LocalOrderItem { ProductId = item.ProductId, Name = item.Name, Quantity = by, UnitPrice = item.UnitPrice };
            // A detached line of by units is built only to tell StockService how much to return;
            // it is never added to the context.
            await StockService.ReturnForOrderItemsAsync(_db, new[] { returned }, ct, _actor);
            // Because this branch only runs when by is below the quantity, the remaining quantity
            // is always at least 1.
            item.Quantity = previousQty - by;
            // E.g. a 5 × 20 line cut by 2 lowers the total by 40.
            order.Total = order.Items.Sum(i => i.Quantity * i.UnitPrice);
            OutboxWriter.Enqueue(_db, order.LocalUuid, "order.updated", new
            {
                order.Total,
                ItemCount = order.Items.Count,
            }, _actor);
            await EnqueueTableOrderSnapshotAsync(order, ct);

            var label = await TableLabelAsync(order.TableId, ct);
            var suffix = await ApprovalSuffixAsync(approver, ct);
            // The log shows before and after quantities, e.g. "5 → 3", and the amount is by × unit
            // price.
            await LogAsync("order.item_decreased", $"Masa {label} adisyonundan (#{order.Id}) {OrderLineSummary.Line(item.Name, by)} çıkarıldı ({previousQty} → {item.Quantity}){suffix}",
                ct, amount: by * item.UnitPrice, entityId: order.Id,
                via: approver is null ? null : "password");
        }

        // One save commits whichever branch ran, together with its outbox rows and activity entry.
        await _db.SaveChangesAsync(ct);
        return await ViewAsync(order.Id, ct);
    }

    // Pay flow: idempotent, applies the discount, records the payment and
    // enqueues the ledger events for the order.
    public async Task<OrderView> PayAsync(long orderId, string method, long? customerId,
        DiscountInput? discount, CancellationToken ct)
    {
        var order = await _db.Orders.Include(o => o.Items).FirstOrDefaultAsync(o => o.Id == orderId, ct)
            ?? throw new KeyNotFoundException($"order {orderId} not found");

        // Idempotent: a second pay of an already-paid order is a no-op.
        if (order.Status != "open") return await ViewAsync(order.Id, ct);

        var now = DateTimeOffset.UtcNow;
        var gross = order.Total;
        // Returns the discount amount and who authorized it, computed from the stored total.
        var (discAmt, discAuth) = await DiscountPolicy.ApplyAsync(
            _overrides, _db, gross, discount, ct);
        // Status becomes paid before the outbox rows are queued, so a later call returns early
        // even if settlement throws after the save.
        order.Status = "paid";
        order.DiscountAmount = discAmt;
        order.DiscountAuthorizedBy = discAuth;
        order.DiscountReason = discount?.Reason;

        // After the discount, only the rest is due.
        var netDue = gross - discAmt;
        // E.g. gross 100 with a discount of 20 queues a discount event and leaves 80 due.
        if (discAmt > 0)
        {
            OutboxWriter.Enqueue(_db, "discount-" + order.LocalUuid, "discount.applied",
                new { scope = "order", gross, amount = discAmt, percent = DiscountMath.EffectivePercent(gross, discAmt), authorizedBy = discAuth, reason = discount?.Reason }, _actor);
        }
        // When the discount covers the whole total, no payment row is created and no settlement
        // runs, yet the order is still marked paid and finalized.
        if (netDue > 0)
        {
            // The payment stores the net amount and, alongside it, the discount.
            var payment = new LocalPayment
            {
                OrderId = order.Id,
                SessionId = order.SessionId,
                CustomerId = customerId,
                Amount = netDue,
                DiscountAmount = discAmt,
                Method = method,
                TakenAt = now,
            };
            _db.Payments.Add(payment);
            // The key is the payment's LocalUuid, so each payment row gets its own ledger event.
            OutboxWriter.Enqueue(_db, payment.LocalUuid, "payment.received", new
            {
                OrderId = order.Id,
                Amount = netDue,
                DiscountAmount = discAmt,
                Method = method,
            }, _actor);

            // The payment's side effects per method are settled by PaymentRouter.
            await PaymentRouter.SettleAsync(_db, payment, method, customerId,
                order.SessionId, order.Id, ct, _actor);

            // Masasız veresiye satışı müşteriye açık alacak olarak yazılır.
            if (order.SessionId is null && method == "credit" && customerId is long debtorCustomer)
                OpenQuickSaleReceivable(order, debtorCustomer, netDue, now);
        }

        // Finalize event: carries the session's LocalUuid for table orders
        // (null for quick sales).
        string? sessionLocalUuid = null;
        // Projects only LocalUuid; the value stays null if the session row is missing.
        if (order.SessionId is long sid)
        {
            sessionLocalUuid = await _db.Sessions
                .Where(s => s.Id == sid)
                .Select(s => s.LocalUuid)
                .FirstOrDefaultAsync(ct);
        }
        // Carries the actual payment method, unlike the line-edit snapshots.
        OutboxWriter.EnqueueOrderFinalized(
            _db,
            order,
            sessionLocalUuid,
            method,
            _actor);

        // Hızlı (masasız) satışta mutfak durumları yeniden yayınlanır.
        if (order.SessionId is null)
        {
            // Runs only for quick sales.
            KitchenService.ReplayStatusesForMirroredOrder(_db, order, _actor);
        }

        // Quick sales and table payments use different activity actions and descriptions.
        var action = order.SessionId is null ? "sale.quick" : "payment.paid";
        var desc = order.SessionId is null
            ? $"Hızlı satış (#{order.Id}) — ₺{netDue:N2} tahsil edildi ({method})"
            : $"Masa {await TableLabelAsync(order.TableId, ct)} adisyonu (#{order.Id}) ödendi — ₺{netDue:N2} ({method})";
        // The logged amount is the net amount collected after the discount.
        await LogAsync(action, desc, ct, amount: netDue, entityId: order.Id);
        await _db.SaveChangesAsync(ct);
        return await ViewAsync(order.Id, ct);
    }

    /// <summary>
    /// Loads ids first, then builds each view with a separate query.
    /// </summary>
    public async Task<IReadOnlyList<OrderView>> ListOpenAsync(CancellationToken ct)
    {
        var ids = await _db.Orders.Where(o => o.Status == "open").Select(o => o.Id).ToListAsync(ct);
        var views = new List<OrderView>(ids.Count);
        foreach (var id in ids) views.Add(await ViewAsync(id, ct));   // re-read: fresh state
        return views;
    }

    /// <summary>
    /// Checks existence first because ViewAsync uses FirstAsync, which throws when the order is
    /// missing.
    /// </summary>
    public async Task<OrderView?> GetAsync(long orderId, CancellationToken ct) =>
        await _db.Orders.AnyAsync(o => o.Id == orderId, ct)
            ? await ViewAsync(orderId, ct) : null;

    /// <summary>
    /// Any source that is not a cashier source routes to the kitchen; cashier orders follow the
    /// stored setting.
    /// </summary>
    private async Task<bool> RoutesToKitchenAsync(string? source, CancellationToken ct)
    {
        if (!OrderSources.IsCashier(source)) return true;
        return await SettingsService.KitchenRouteCashierOrdersAsync(_db, ct);
    }

    // A ProductId line looks the snapshot product up; it takes the request's
    // UnitPrice when given, otherwise the product's price. KitchenStatus records
    // the routing decision up front: "pending" when the order routes to the
    // kitchen and the product's prep station is kitchen or bar, otherwise
    // "skipped". Manual lines (no ProductId) are always "skipped".
    private async Task<LocalOrderItem> ResolveItemAsync(OrderItemInput input, bool routeToKitchen, CancellationToken ct)
    {
        // Quantity and price are validated for both product and manual lines before any lookup.
        var qty = input.Quantity;
        if (qty < 1)
            throw new InvalidOperationException("Adet en az 1 olmalı.");
        if (input.UnitPrice < 0m)
            throw new InvalidOperationException("Birim fiyat negatif olamaz.");

        // A product id that does not resolve throws instead of falling back to a manual line.
        if (input.ProductId is long pid)
        {
            var product = await _db.Products.FindAsync(new object[] { pid }, ct)
                ?? throw new InvalidOperationException($"Ürün {pid} bulunamadı");
            // An explicit price, zero included, overrides the product price; only a null price
            // falls back.
            var price = input.UnitPrice ?? product.Price;
            return new LocalOrderItem
            {
                ProductId = pid,
                Name = input.Name ?? product.Name,
                Quantity = qty,
                UnitPrice = price,
                KitchenStatus = routeToKitchen && product.PrepStation is "kitchen" or "bar"
                    ? "pending"
                    : "skipped",
            };
        }

        // Manual names are trimmed, blank becomes "Manuel ürün", and long ones are cut to 255
        // characters.
        var name = (input.Name ?? string.Empty).Trim();
        if (name.Length == 0) name = "Manuel ürün";
        if (name.Length > 255) name = name[..255];

        // Manual prices default to 0 and round to two decimals away from zero, e.g. 12.345 becomes
        // 12.35.
        return new LocalOrderItem
        {
            ProductId = null,
            Name = name,
            Quantity = qty,
            UnitPrice = decimal.Round(input.UnitPrice ?? 0m, 2, MidpointRounding.AwayFromZero),
            KitchenStatus = "skipped",
        };
    }

    /// Idempotent refund of a paid quick sale (no table session). Table-attached
    /// orders are refunded from the session's screen instead.
    public async Task<OrderView> RefundAsync(long orderId, string? reason, string? managerPin,
        CancellationToken ct, bool rolePermit = false)
    {
        // Items are loaded because stock is returned for every line on refund.
        var order = await _db.Orders.Include(o => o.Items).FirstOrDefaultAsync(o => o.Id == orderId, ct)
            ?? throw new KeyNotFoundException($"order {orderId} not found");

        // Checked before every other rule, so repeating a refund returns the view instead of
        // throwing.
        if (order.RefundedAt is not null) return await ViewAsync(order.Id, ct);

        if (order.SessionId is not null)
            throw new InvalidOperationException(
                "Masaya bağlı adisyon buradan geri alınamaz — hesabı Son Hesaplar ekranından iade edin.");

        // Open orders and orders in any other non-paid status are rejected.
        if (order.Status != "paid")
            throw new InvalidOperationException("Yalnız ödenmiş tezgâh satışı geri alınabilir.");
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException("Geri alma gerekçesi zorunlu.");

        // Veresiye satışı açık alacak olarak duruyor; buradan geri alınmaz.
        var payments = await _db.Payments.Where(p => p.OrderId == order.Id).ToListAsync(ct);
        // Loads all payments once; any credit payment blocks the whole refund.
        if (payments.Any(p => p.Method == "credit"))
        {
            throw new InvalidOperationException(
                "Veresiye ile yapılmış satış buradan geri alınamaz — borç Alacaklar ekranında duruyor, oradan yönetin.");
        }

        // A supplied PIN is verified even when the role already permits, and an invalid PIN throws
        // in both cases.
        OverrideResult? approver = null;
        if (!string.IsNullOrEmpty(managerPin))
        {
            approver = await _overrides.VerifyAsync(managerPin, ct, true);
            if (!approver.Ok)
                throw new InvalidOperationException("Yönetici onayı geçersiz.");
            // The self-approval rule is applied only when the role does not already permit the
            // refund.
            approver = _overrides.WithoutSelfApproval(approver, !rolePermit);
        }
        // Without the role permission, an approver holding session.refund is required.
        if (!rolePermit && (approver is null || !approver.Ok || !approver.CanElevate("session.refund")))
            throw new InvalidOperationException(
                "Geri alma için iade yetkisi veya iade yetkili yönetici PIN'i gerekli.");

        var now = DateTimeOffset.UtcNow;
        // Cash movements are tied to the open shift, or to none when no shift is open; the log
        // then notes it.
        var shift = await CurrentShiftAsync(ct);
        var shiftId = shift?.Id;
        var note = reason.Trim();

        decimal refunded = 0m;
        // Zero and negative payment rows are skipped.
        foreach (var p in payments.Where(p => p.Amount > 0))
        {
            switch (p.Method)
            {
                // Cash, card and transfer each book an outgoing cash movement for the payment
                // amount.
                case "cash":
                case "card":
                case "transfer":
                    _db.CashMovements.Add(new LocalCashMovement
                    {
                        ShiftId = shiftId,
                        Amount = p.Amount,
                        Type = "out",
                        PaymentMethod = p.Method,
                        Note = $"refund order {order.LocalUuid}",
                        CreatedAt = now,
                        CredentialId = _actor?.CredentialId,
                    });
                    refunded += p.Amount;
                    break;
                // A balance payment without a customer id matches no case and is neither booked
                // nor counted.
                case "balance" when p.CustomerId is long customerId:
                    // Bakiyeyle ödenen kısım müşteri bakiyesine geri yazılır; kasa hareketi yok.
                    var customer = await _db.Customers.FindAsync(new object[] { customerId }, ct);
                    // A missing customer skips the credit-back, and the amount is left out of the
                    // refunded total.
                    if (customer is not null)
                    {
                        // Before and after balances are recorded, e.g. 50 plus a refunded 30 gives
                        // 80.
                        var customerBalanceBefore = customer.Balance;
                        customer.Balance += p.Amount;
                        var refundMovement = new LocalBalanceMovement
                        {
                            CustomerId = customerId,
                            Delta = p.Amount,
                            Reason = "refund",
                            BalanceBefore = customerBalanceBefore,
                            BalanceAfter = customer.Balance,
                            AuthBy = approver?.UserId,
                            PaymentMethod = "balance",
                            OrderId = order.Id,
                            PaymentId = p.Id,
                            CreatedAt = now,
                        };
                        _db.BalanceMovements.Add(refundMovement);
                        OutboxWriter.EnqueueBalanceMovement(
                            _db, refundMovement, "customer.balance.refunded",
                            null, p.LocalUuid, _actor);
                        // Counts only amounts actually put back, so the logged sum can be lower
                        // than the order total.
                        refunded += p.Amount;
                    }
                    break;
            }
        }

        // Return the stock only once the refund actually happens.
        await StockService.ReturnForOrderItemsAsync(_db, order.Items, ct, _actor);

        // Setting RefundedAt is what makes later calls return early.
        order.RefundedAt = now;
        order.RefundReason = note;

        // Total is the net sale, e.g. 100 minus a discount of 20 gives 80; the method is the first
        // payment's, or "cash" when there are no payments.
        OutboxWriter.EnqueueWithKey(_db,
            order.LocalUuid + ":order.refunded",
            "order.refunded",
            new
            {
                Version = 1,
                OrderLocalUuid = order.LocalUuid,
                Reason = note,
                RefundedAt = now,
                Total = order.Total - order.DiscountAmount,
                PaymentMethod = payments.FirstOrDefault()?.Method ?? "cash",
                CustomerId = payments.FirstOrDefault(p => p.Method == "balance")?.CustomerId,
            },
            _actor);

        // Logs the amount actually refunded, which can differ from the outbox Total.
        await LogAsync("sale.quick_refunded",
            $"Hızlı satış (#{order.Id}) geri alındı — ₺{refunded:N2} — gerekçe: {note}"
            + (shiftId is null ? " [vardiya dışı — açık vardiya yoktu]" : ""),
            ct, amount: refunded, entityId: order.Id);

        // One save commits cash and balance movements, stock, order fields, outbox rows and the
        // log entry together.
        await _db.SaveChangesAsync(ct);
        return await ViewAsync(order.Id, ct);
    }

    /// Opens a receivable for a credit quick sale and enqueues its ledger event.
    private void OpenQuickSaleReceivable(LocalOrder order, long customerId,
        decimal amount, DateTimeOffset now)
    {
        // Called only from PayAsync, for a credit payment on a quick sale with a customer; the
        // amount is the net due.
        var rec = new LocalReceivable
        {
            CustomerId = customerId,
            Amount = amount,
            Note = $"Hızlı satış #{order.Id}",
            CreatedAt = now,
            CredentialId = _actor?.CredentialId,
            CreatedBy = _actor?.UserName,
        };
        _db.Receivables.Add(rec);
        // Keyed on the receivable's LocalUuid, so each receivable yields one created event.
        OutboxWriter.EnqueueWithKey(_db,
            rec.LocalUuid + ":receivable.created",
            "receivable.created",
            new
            {
                Version = 1,
                ReceivableLocalUuid = rec.LocalUuid,
                CustomerId = customerId,
                Amount = amount,
                Note = rec.Note,
                CreatedAt = rec.CreatedAt,
                OrderLocalUuid = order.LocalUuid,
            },
            _actor);
    }

    /// <summary>
    /// Any shift without ClosedAt counts as current; returns null when none is open.
    /// </summary>
    private async Task<LocalShift?> CurrentShiftAsync(CancellationToken ct) =>
        await _db.Shifts.FirstOrDefaultAsync(s => s.ClosedAt == null, ct);

    private async Task<OrderView> ViewAsync(long orderId, CancellationToken ct)
    {
        // Throws when the order does not exist; callers check or have just loaded it.
        var order = await _db.Orders.Include(o => o.Items)
            .FirstAsync(o => o.Id == orderId, ct);
        var items = order.Items
            .Select(i => new OrderItemView(
                i.Id, i.ProductId, i.Name, i.Quantity, i.UnitPrice,
                i.Quantity * i.UnitPrice, i.KitchenStatus, i.KitchenReadyAt))
            .ToList();
        // Total is the stored value, not recomputed here; each line total is quantity times unit
        // price.
        return new OrderView(order.Id, order.LocalUuid, order.TableId, order.SessionId,
            order.Total, order.Status, items, order.TransferredFromTable,
            order.AddedByName, order.CreatedAt);
    }
}
