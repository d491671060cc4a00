/*
 * Closes the selected table's session from the till, or opens the table if it is free. A table
 * with a remote cloud session is closed through the remote path. An occupied local session is
 * re-read from the local API and checked for long-open approval, and the cashier settles it in a
 * checkout dialog whose callbacks are bound to the session id. The dialog's result is posted to
 * the close endpoint, with one retry carrying a new token if the server asks for approval. Status
 * and feed messages follow, then tables reload and the same table is reselected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    // Closes (checks out) the selected table's session. Remote sessions are
    // closed through the cloud path; a free table is opened instead.
    async Task CheckoutSelectedAsync()
    {
        // Move mode is cancelled before anything else, even when the method then returns because
        // nothing is selected or the selected id is no longer in _tables.
        CancelMoveMode();
        if (_selectedTableId is not long id) return;
        var it = _tables.FirstOrDefault(t => t.Id == id);
        if (it is null) return;

        try
        {
            // The snapshot is fetched for every branch but only read for the customer list in the
            // local path; a failure here lands in the catch below.
            var snapshot = await FetchSnapshotAsync();
            // A table carrying RemoteCloudSessionId is closed remotely even if Occupied and
            // SessionId are also set.
            if (it.RemoteCloudSessionId is long remoteSessionId)
            {
                // Both closing branches need an open shift; when EnsureShiftOpenAsync returns
                // false the method ends without reloading tables.
                if (!await EnsureShiftOpenAsync()) return;
                await CloseRemoteSessionAsync(it, remoteSessionId, it.RemoteCloseSnapshot);
            }
            else if (it.Occupied && it.SessionId is long sid)
            {
                if (!await EnsureShiftOpenAsync()) return;

                // All local orders are fetched and filtered here by session id; a null body
                // becomes an empty list, so the order sum is zero.
                var allOrders = await Http.GetFromJsonAsync<List<OrderRow>>("/api/local/orders", Json) ?? new List<OrderRow>();
                var orders = allOrders.Where(o => o.SessionId == sid).ToList();
                // billedAt is captured once, before any prompt, and feeds both the breakdown and
                // every close attempt, so a retry keeps the same bill time.
                var billedAt = DateTimeOffset.UtcNow;
                if (!await ConfirmCloseWithPreparingQrOrdersAsync(sid, it.Name)) return;

                // The table list is re-read so amounts come from the server's current session;
                // when that session is missing or has another id, the cached values on it are used
                // instead.
                var tables = await Http.GetFromJsonAsync<List<TableRow>>("/api/local/tables", Json);
                var live = (tables ?? new List<TableRow>()).FirstOrDefault(t => t.Id == id)?.Session;
                bool liveMatches = live is not null && live.Id == sid;

                var timeAmount = liveMatches ? live!.LiveAmount : it.LiveAmount;
                var transferred = liveMatches ? live!.TransferredAmount : it.TransferredAmount;
                var paidSoFar = liveMatches ? live!.PaidAmount : it.PaidSoFar;
                // For example, time 120, orders 45.50 and 30, and transferred 10 give 205.50;
                // paidSoFar is not subtracted here but passed to the dialog separately.
                var total = timeAmount + orders.Sum(o => o.Total) + transferred;

                string? approvalToken = null;
                // Arrival time is preferred over start time for the long-open check; with no time
                // at all the check is skipped.
                var startedAt = liveMatches
                    ? (live!.ArrivedAt ?? live.StartedAt ?? it.StartedAt)
                    : it.StartedAt;
                if (startedAt is DateTimeOffset started && LongOpenSessionGuard.IsLongOpen(started, DateTimeOffset.UtcNow))
                {
                    var warning = LongOpenSessionGuard.FormatWarningBody(it.Name, it.Id,
                        LongOpenSessionGuard.CalendarElapsed(started, DateTimeOffset.UtcNow), total);
                    // Approval is asked before the dialog opens; refusal ends the method, and the
                    // token is carried into the close payload.
                    var pinNeeded = await LongOpenApproverPinNeededAsync();
                    var (approved, token) = await PromptLongOpenApprovalAsync(warning, "Bu hesap çok uzun süredir açık", it, pinNeeded);
                    if (!approved) return;
                    approvalToken = token;
                }

                // customers is a deferred query, enumerated again later to find the customer name
                // for the points note.
                var customers = (snapshot?.Customers ?? new List<SnapCustomer>())
                    .Select(c => new CustomerOption(c.Id, c.Name, c.Balance, c.LoyaltyPoints));
                var lines = orders
                    .SelectMany(o => (o.Items ?? new List<OrderItemRow>())
                        .Select(li => new CheckoutLine(o.Id, li.Id, li.Name, li.Quantity, li.LineTotal, o.TransferredFromTable)))
                    .ToList();
                // ToDictionary throws on a repeated (OrderId, ItemId) pair; the remove callback
                // gets the matching label, or null when the pair is unknown.
                var lineLabels = lines.ToDictionary(l => (l.OrderId, l.ItemId), l => OrderLineSummary.Line(l.Name, l.Quantity));

                // The dialog gets no coupon validator unless coupons are usable.
                Func<string, decimal, Task<(bool, decimal, string)>>? couponValidator = null;
                if (_couponsUsable)
                    couponValidator = ValidateCouponAsync;

                var customerId = liveMatches ? live!.CustomerId : it.CustomerId;

                var dialog = new CheckoutDialog(
                    it.Name,
                    total,
                    customers,
                    couponValidator,
                    RedeemValueAsync,
                    lines,
                    (orderId, itemId) => RemoveCheckoutLineAsync(sid, orderId, itemId,
                        lineLabels.TryGetValue((orderId, itemId), out var label) ? label : null),
                    (offerCustomerId, amount) => FetchDiscountOffersAsync(sid, offerCustomerId, amount),
                    true,
                    paidSoFar,
                    BuildSessionBreakdown(it, liveMatches ? live : null, _selLive?.Id == sid ? _selLive : null, orders, null, billedAt))
                {
                    Owner = this,
                    FreeClosePinNeeded = ApprovalPromptsContext.Asks(ApprovalPromptSite.FreeClose, Can("session.free")),
                    StationToken = _stationToken,
                    PreselectCustomerId = customerId,
                    SessionId = sid,
                    BoundCustomerId = customerId,
                    SessionLoyaltyValidator = (points, loyaltyCustomerId) => ValidateSessionLoyaltyAsync(sid, points, loyaltyCustomerId),
                    BillPrinter = () => PrintBillAsync(sid),
                };
                // Visibility settings are applied before the dialog is shown.
                dialog.ApplyVisibility(await FetchCheckoutVisibilityAsync());

                // Loyalty settings are optional; the dialog works without them.
                try
                {
                    var loyalty = await Http.GetFromJsonAsync<LoyaltyProgramDto>("/api/local/loyalty/program", Json);
                    if (loyalty is not null)
                        dialog.ConfigureLoyalty(loyalty.IsActive, loyalty.PointValue, loyalty.MinPointsToRedeem);
                }
                catch { }

                // A cancelled dialog or one without a Result ends here, running the split-bill
                // handler first if partial collection was requested; tables are not reloaded on
                // this path.
                if (dialog.ShowDialog() != true || dialog.Result is not { } result)
                {
                    if (dialog.RequestPartialCollect)
                        OnSplitBill(this, new RoutedEventArgs());
                    return;
                }

                // A discount object is sent only when an amount, a percent or a manager PIN is
                // present; the reason falls back to a fixed label and auto is always false.
                object? discount = result.DiscountAmount.HasValue || result.DiscountPercent.HasValue || result.ManagerPin != null
                    ? new
                    {
                        amount = result.DiscountAmount,
                        percent = result.DiscountPercent,
                        reason = result.DiscountReason ?? "kasiyer",
                        auto = false,
                        managerPin = result.ManagerPin,
                    }
                    : null;

                // Orders are read again because lines may have been removed in the dialog;
                // orderTotal drives the free-close fallback and the feed breakdown, while total
                // keeps the pre-dialog figure.
                var ordersAtClose = await Http.GetFromJsonAsync<List<OrderRow>>("/api/local/orders", Json);
                var orderTotal = (ordersAtClose ?? new List<OrderRow>()).Where(o => o.SessionId == sid).Sum(o => o.Total);

                // A local function lets the retry rebuild the same payload with a different
                // long-open token.
                object ClosePayload(string? longOpenApprovalToken) => new
                {
                    paymentMethod = result.PaymentMethod,
                    customerId = result.CustomerId,
                    discount,
                    discountLines = result.DiscountBreakdown,
                    couponCode = result.CouponCode,
                    pointsToRedeem = result.PointsToRedeem,
                    useBonus = result.UseBonus,
                    finalPayment = result.FinalPayment,
                    billedAt,
                    freeClose = result.FreeClose,
                    freeReason = result.FreeReason,
                    freeManagerPin = result.FreeManagerPin,
                    cashAmount = result.CashAmount,
                    cardAmount = result.CardAmount,
                    applyVisitDiscount = result.ApplyVisitDiscount,
                    applyCampaign = result.ApplyCampaign,
                    longOpenApprovalToken,
                };

                var resp = await Http.PostAsJsonAsync($"/api/local/sessions/{sid}/close", ClosePayload(approvalToken));
                // Any failure other than a long-open or manager-approval error is reported and
                // ends the method.
                if (!resp.IsSuccessStatusCode)
                {
                    var err = await SafeReadAsync<ErrorDto>(resp);
                    if (err?.Code != "long_open_approval_required" && err?.RequiresManagerApproval != true)
                    {
                        var reason = !string.IsNullOrWhiteSpace(err?.Error) ? err!.Error : "yetki/iskonto reddedildi";
                        StatusError("Hesap kapatılamadı: " + reason);
                        return;
                    }

                    // The server can demand approval even when none was asked locally; this prompt
                    // always passes true for the PIN flag, and only one retry is made.
                    var approvalTable = ResolveTableForLongOpenError(err, it);
                    var (retryApproved, retryToken) = await PromptLongOpenApprovalAsync(
                        err?.Error ?? "Bu hesap çok uzun süredir açık", err?.Title, approvalTable, true);
                    if (!retryApproved) return;

                    resp = await Http.PostAsJsonAsync($"/api/local/sessions/{sid}/close", ClosePayload(retryToken));
                    if (!resp.IsSuccessStatusCode)
                    {
                        StatusError("Hesap kapatılamadı: " + await ServerErrorAsync(resp, "yetki/iskonto reddedildi"));
                        return;
                    }
                }

                // An unreadable body leaves closed null, so remaining is 0 and the messages fall
                // back to local figures.
                var closed = await SafeReadAsync<ClosedSessionView>(resp);
                var remaining = closed?.RemainingAmount ?? 0m;
                // The receipt prints after a successful close when the till prints receipts
                // automatically, and its note is appended to the status text below.
                var receiptNote = await AutoPrintReceiptAsync(sid);

                if (result.FreeClose)
                {
                    // The waived amount prefers the server's positive TotalAmount, otherwise time
                    // plus the post-dialog orderTotal plus transferred.
                    var waived = closed is not null && closed.TotalAmount > 0m
                        ? closed.TotalAmount
                        : timeAmount + orderTotal + transferred;
                    var (statusText, feedText) = CheckoutMath.FormatFreeCloseMessages(it.Name, waived, paidSoFar, receiptNote);
                    Status(statusText);
                    Feed(feedText, "money", "session.closed");
                }
                else
                {
                    // The points note appears only when the server reports positive points; the
                    // name comes from the chosen customer, then the table's customer text, then a
                    // fixed word.
                    var pointsNote = closed?.PointsEarned is int earned && earned > 0
                        ? $" · {customers.FirstOrDefault(c => c.Id == result.CustomerId)?.Name ?? it.CustomerText ?? "Müşteri"}: +{earned} puan (toplam {closed!.PointsBalanceAfter.GetValueOrDefault()})"
                        : "";
                    // The refund is computed from the discounted server total and paidSoFar; for
                    // example total 200, discount 20 and paid 250 pass 180 and 250.
                    var refund = closed is not null && closed.TotalAmount > 0m
                        ? CheckoutMath.OverpaymentRefund(closed.TotalAmount - closed.DiscountAmount, paidSoFar)
                        : 0m;
                    // An outstanding credit amount wins over a refund; the summary shows at most
                    // one of them.
                    var summary = remaining > 0m
                        ? $"{it.Name}: hesap alındı — ₺{remaining:N2} veresiye kaldı."
                        : refund > 0m
                            ? $"{it.Name}: hesap kapatıldı — peşin fazlası ₺{refund:N2} müşteriye iade edin."
                            : it.Name + ": hesap alındı.";
                    Status(summary + receiptNote + pointsNote);

                    if (closed is not null && closed.TotalAmount > 0m)
                    {
                        // The time part is what remains after orders and transfers; for example
                        // total 250, orders 75.50 and transferred 10 give 164.50, clamped at zero
                        // if it would go negative.
                        var timePart = Math.Max(0m, closed.TotalAmount - orderTotal - closed.TransferredAmount);
                        var net = Math.Max(0m, closed.TotalAmount - closed.DiscountAmount);
                        var breakdown = $"Süre ₺{timePart:N2} + Sipariş ₺{orderTotal:N2}";
                        if (closed.TransferredAmount > 0m)
                            breakdown += $" + Aktarma ₺{closed.TransferredAmount:N2}";
                        if (closed.DiscountAmount > 0m)
                            breakdown += $" − İskonto ₺{closed.DiscountAmount:N2}";
                        var tail = remaining > 0m
                            ? $" · Veresiye ₺{remaining:N2}"
                            : refund > 0m ? $" · Peşin fazlası iade ₺{refund:N2}" : "";
                        Feed($"{it.Name}: Oturum kapatıldı [ {breakdown} = ₺{net:N2} · {PayLabel(result.PaymentMethod)}{tail} ]",
                            "money", "session.closed");
                    }
                    else
                    {
                        // Without a positive server total the feed line uses the pre-dialog total,
                        // which may include lines removed in the dialog.
                        Feed($"{it.Name}: Oturum kapatıldı [ Toplam: ₺{total:N2} · {PayLabel(result.PaymentMethod)} ]",
                            "money", "session.closed");
                    }
                }
            }
            else
            {
                // A free table is opened quickly unless it is occupied remotely, in which case the
                // full open flow runs; either way tables are not reloaded here.
                if (!it.RemoteOccupied)
                    await QuickOpenAsync(it);
                else
                    await OpenTableAsync(it, false, false);
                return;
            }

            // Tables reload and the same id is reselected; if it has disappeared, selection is
            // left unchanged.
            await LoadTablesAsync();
            var refreshed = _tables.FirstOrDefault(t => t.Id == id);
            if (refreshed is not null)
                await SelectAsync(refreshed);
        }
        catch (Exception ex)
        {
            // Any exception, including HTTP errors from the calls above, marks the connection as
            // down; the first stack-trace line is added to show where it failed.
            SetConn(false);
            UiLog.WriteErrorSnapshot(ex);
            var where = ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim();
            StatusError($"İşlem tamamlanamadı: {ex.GetType().Name}: {ex.Message} @ {where}");
        }
    }
}
