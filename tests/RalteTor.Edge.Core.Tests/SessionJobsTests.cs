/*
 * Drives sessions, orders, payments, receivables, checkout and table admin through the local HTTP
 * API of one app. Every test in the class shares that app, its database and its clock, so each
 * test opens sessions on a table no other test uses. Clock stands in for TimeProvider and the
 * tests advance it by assigning Now; the advance sticks for all later tests. Host seeds the
 * tariffs, tables, customer, product, coupons and approval policy that the tests name by id. The
 * helpers Ok, Post, Get, D, L, St, Open and Close wrap requests and read fields, so a failing call
 * stops the test with its status and body.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using RalteTor.Edge.Agent;
using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core.Tests;

/// The money loop through HTTP: sessions, orders, payments, receivables, checkout, tables.
public sealed class SessionJobsTests : IClassFixture<SessionJobsTests.Host>
{
    /// <summary>
    /// Only GetUtcNow is overridden; the base TimeProvider builds local time from it and the local
    /// time zone.
    /// </summary>
    public sealed class Clock : TimeProvider
    {
        /// <summary>
        /// Starts at real time; tests push it forward by assigning Now, and on the shared fixture
        /// each push adds to the earlier ones.
        /// </summary>
        public DateTimeOffset Now = DateTimeOffset.UtcNow;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    public sealed class Host : IDisposable
    {
        public readonly Clock Clock = new();
        public readonly CoreFactory Core = new();
        public readonly HttpClient Http;
        public Host()
        {
            var app = Core.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddSingleton<TimeProvider>(Clock)));
            Http = app.CreateClient();
            using var scope = app.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<EdgeDbContext>();
            // Tariff 1 bills 60 an hour and tariff 2 bills 120.
            db.Tariffs.AddRange(new SnapshotTariff { Id = 1, Name = "Std", HourlyRate = 60, IsActive = true, Type = "hourly" },
                new SnapshotTariff { Id = 2, Name = "VIP", HourlyRate = 120, IsActive = true, Type = "hourly" });
            db.TableCategories.Add(new SnapshotTableCategory { Id = 1, Name = "Salon" });
            for (var i = 1; i <= 30; i++)
                db.Tables.Add(new SnapshotTable { Id = i, Name = $"M{i}", IsActive = true, Status = "available", PublicId = $"t{i}", CategoryId = 1, CategoryName = "Salon" });
            db.Customers.Add(new SnapshotCustomer { Id = 1, Name = "Ayşe" });
            db.Products.Add(new SnapshotProduct { Id = 1, Name = "Tost", Price = 50, IsActive = true, PrepStation = "kitchen" });
            // ON is a fixed coupon worth 10 with no time window.
            db.Coupons.Add(new SnapshotCoupon { Id = 1, Code = "ON", Name = "On", Type = "fixed", Value = 10, IsActive = true });
            // An hour window that wraps past midnight and holds the present hour.
            var local = DateTime.Now;
            // For example, at 14:20 the window runs from 18:20 to 17:20 the next day, leaving out
            // only 17:20 to 18:20.
            db.Coupons.Add(new SnapshotCoupon { Id = 2, Code = "GECE", Name = "Gece", Type = "fixed", Value = 5, IsActive = true,
                ValidFromTime = local.AddHours(4).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                ValidToTime = local.AddHours(3).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) });
            db.Meta.Add(new EdgeMeta { Key = "policy.approval", Value = "{\"SessionReopen\":false}" });
            db.SaveChanges();
        }
        public void Dispose() => Core.Dispose();
    }

    readonly Host h;
    HttpClient Http => h.Http;
    public SessionJobsTests(Host host) => h = host;

    /// <summary>
    /// Reads the body before asserting so a failure shows status and body; Clone gives an element
    /// that no longer depends on the parsed document.
    /// </summary>
    async Task<JsonElement> Ok(Task<HttpResponseMessage> call)
    {
        using var r = await call;
        var body = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {body}");
        return JsonDocument.Parse(body).RootElement.Clone();
    }

    Task<JsonElement> Post(string path, object? body = null) => Ok(Http.PostAsJsonAsync("/api/local/" + path, body ?? new { }));
    Task<JsonElement> Get(string path) => Ok(Http.GetAsync("/api/local/" + path));

    static decimal D(JsonElement e, string p) => e.GetProperty(p).GetDecimal();
    static long L(JsonElement e, string p) => e.GetProperty(p).GetInt64();
    /// <summary>
    /// Status may arrive as a number or as a SessionState name; a name is parsed case-insensitively
    /// and cast, so asserts compare plain ints. In these tests 0 follows resume, 1 pause, 2 close
    /// and 3 cancel.
    /// </summary>
    static int St(JsonElement e) => e.GetProperty("status") is var s && s.ValueKind == JsonValueKind.Number
        ? s.GetInt32() : (int)Enum.Parse<RalteTor.Edge.Shared.SessionState>(s.GetString()!, true);

    /// <summary>
    /// When extra is given it replaces the whole body, so it must carry tableId itself; table is
    /// then not used.
    /// </summary>
    async Task<long> Open(long table, object? extra = null)
    {
        var s = await Post("sessions", extra ?? new { tableId = table, tariffId = 1, customerId = (long?)null, plannedMinutes = (int?)null });
        return L(s, "id");
    }

    /// <summary>
    /// The default close is a full cash payment with no customer and no discount.
    /// </summary>
    Task<JsonElement> Close(long id, object? body = null) =>
        Post($"sessions/{id}/close", body ?? new { paymentMethod = "cash", customerId = (long?)null, discount = (object?)null });

    [Fact]
    public async Task Open_with_prepaid_time_limit_then_close_cash_settles_the_bill()
    {
        // Opens with a 60-minute limit and 20 prepaid; the collect below adds 5 by card, so
        // paidAmount reaches 25.
        var s = await Post("sessions", new { tableId = 1, tariffId = 1, customerId = (long?)null, plannedMinutes = 60, prepaidAmount = 20m });
        Assert.Equal(60, s.GetProperty("plannedMinutes").GetInt32());
        Assert.Equal(20m, D(s, "paidAmount"));
        Assert.Equal(25m, D(await Post($"sessions/{L(s, "id")}/collect", new { amount = 5m, method = "card", idempotencyKey = "c1" }), "paidAmount"));
        // Thirty minutes at 60 an hour make a non-zero charge, settled by the cash close with
        // nothing left open.
        h.Clock.Now = h.Clock.Now.AddMinutes(30);
        var closed = await Close(L(s, "id"));
        Assert.Equal(2, St(closed));
        Assert.True(D(closed, "totalAmount") > 0);
        Assert.Equal(0m, D(closed, "remainingAmount"));
        // A closed session must free its table.
        Assert.Equal("available", (await Get("tables")).EnumerateArray().First(t => L(t, "id") == 1).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Pause_resume_move_swap_and_transfer_keep_sessions_on_their_tables()
    {
        var a = await Open(2);
        var b = await Open(3);
        Assert.Equal(1, St(await Post($"sessions/{a}/pause")));
        Assert.Equal(0, St(await Post($"sessions/{a}/resume")));
        // Table 2 is left for 4, so the swap below must expect its source on table 4.
        Assert.Equal(4, L(await Post($"sessions/{a}/move", new { tableId = 4 }), "tableId"));
        // The expected table ids guard the swap: session a sits on 4 and b on 3, and afterwards a
        // sits on 3.
        var swapped = await Post($"sessions/{a}/swap", new { targetId = b, expectedSourceTableId = 4, expectedTargetTableId = 3 });
        Assert.Equal(3, L(swapped, "tableId"));
        h.Clock.Now = h.Clock.Now.AddMinutes(20);
        // After 20 minutes, a's time moves into b; a ends closed, status 2.
        var target = await Post($"sessions/{a}/transfer-to", new { targetSessionId = b });
        Assert.True(D(target, "transferredAmount") > 0);
        Assert.Equal(2, St(await Get($"sessions/{a}/detail") is var d ? d.GetProperty("session") : default));
    }

    [Fact]
    public async Task Change_tariff_and_extend_time_update_the_running_session()
    {
        // 30 planned minutes; extending by 15 gives 35.
        var id = await Open(5, new { tableId = 5, tariffId = 1, customerId = (long?)null, plannedMinutes = 30 });
        h.Clock.Now = h.Clock.Now.AddMinutes(10);
        Assert.Equal(2, L(await Post($"sessions/{id}/change-tariff", new { tariffId = 2 }), "tariffId"));
        var extended = await Post($"sessions/{id}/time-limit", new { action = "extend", minutes = 15 });
        Assert.Equal(35, extended.GetProperty("plannedMinutes").GetInt32());
        // Null minutes and amount clear the limit, so plannedMinutes comes back null.
        var unlimited = await Post($"sessions/{id}/time-limit", new { minutes = (int?)null, amount = (decimal?)null });
        Assert.Equal(JsonValueKind.Null, unlimited.GetProperty("plannedMinutes").ValueKind);
        // Moves the start 15 minutes back through a PUT, which the Post helper cannot send.
        await Ok(Http.PutAsJsonAsync($"/api/local/sessions/{id}/start-time", new { startedAt = h.Clock.Now.AddMinutes(-15) }));
        var changes = (await Get($"sessions/{id}/changes")).GetProperty("items").EnumerateArray();
        // Changes are listed newest first, the reverse of the order they were made: tariff,
        // add_time, time_limit, start_time.
        Assert.Equal(new[] { "start_time", "time_limit", "add_time", "tariff" }, changes.Select(c => c.Str("kind")));
    }

    [Fact]
    public async Task Time_added_to_a_session_paused_by_hand_leaves_its_station_locked()
    {
        var agent = new EdgeAgentClient(Http);
        // Pairs an agent to table 25 so the session below has a station that receives commands.
        var paired = await agent.PairAsync(25);
        var id = await Open(25, new { tableId = 25, tariffId = 1, customerId = (long?)null, plannedMinutes = 30 });
        Assert.Equal(1, St(await Post($"sessions/{id}/pause")));
        // Drains the commands queued by the open and the pause, so the final poll sees only what
        // follows.
        await agent.PollAsync(paired.AgentId, paired.HmacSecret);
        Assert.Equal(1, St(await Post($"sessions/{id}/time-limit", new { action = "extend", minutes = 15 })));
        // Neither extending nor setting the limit may resume a session paused by hand; it stays at
        // status 1.
        Assert.Equal(1, St(await Post($"sessions/{id}/time-limit", new { action = "set", minutes = 60 })));
        // No command reaches the station, so it stays locked.
        Assert.Empty(await agent.PollAsync(paired.AgentId, paired.HmacSecret));
    }

    [Fact]
    public async Task Order_items_add_decrease_remove_and_the_bill_counts_them()
    {
        var id = await Open(6);
        // 3 × 10 = 30; dropping one tea gives 20, adding product 1 at 50 gives 70, and removing
        // the tea line leaves 50.
        var order = await Post("orders", new { tableId = 6, openedForSessionId = id, items = new[] { new { name = "Çay", quantity = 3, unitPrice = 10m } } });
        Assert.Equal(30m, D(order, "total"));
        var oid = L(order, "id");
        var item = L(order.GetProperty("items")[0], "id");
        Assert.Equal(20m, D(await Post($"orders/{oid}/items/{item}/decrease", new { quantity = 1 }), "total"));
        var added = await Post($"orders/{oid}/items", new { productId = 1, quantity = 1 });
        Assert.Equal(70m, D(added, "total"));
        Assert.Equal(50m, D(await Post($"orders/{oid}/items/{item}/remove"), "total"));
        // The session's openOrdersTotal must match the 50 left on its order.
        Assert.Equal(50m, D(await Get($"sessions/{id}/detail") is var d ? d.GetProperty("session") : default, "openOrdersTotal"));
        var closed = await Close(id);
        // At least 50, since the time charge comes on top of the orders.
        Assert.True(D(closed, "totalAmount") >= 50m);
    }

    [Fact]
    public async Task Counter_sale_without_session_is_paid_and_refunded()
    {
        var order = await Post("orders", new { tableId = 0, items = new[] { new { name = "Su", quantity = 2, unitPrice = 5m } } });
        var paid = await Post($"orders/{L(order, "id")}/pay", new { method = "card", customerId = (long?)null });
        Assert.Equal("paid", paid.GetProperty("status").GetString());
        using var late = await Http.PostAsJsonAsync($"/api/local/orders/{L(order, "id")}/items", new { productId = 1, quantity = 1 });
        Assert.False(late.IsSuccessStatusCode); // a settled order takes no new line
        // The first refund gives a reason and must succeed.
        await Post($"orders/{L(order, "id")}/refund", new { reason = "iade" });
        using var noReason = await Http.PostAsJsonAsync($"/api/local/orders/{L(paid, "id")}/refund", new { reason = "" });
        Assert.True(noReason.IsSuccessStatusCode); // already refunded: the repeat is a no-op
    }

    [Fact]
    public async Task Split_close_records_a_cash_and_a_card_leg()
    {
        var id = await Open(7);
        await Post("orders", new { tableId = 7, openedForSessionId = id, items = new[] { new { name = "Tost", quantity = 1, unitPrice = 100m } } });
        // A mixed close split into a 40 cash leg and a 60 card leg; both legs must appear among
        // the session's payments.
        var closed = await Close(id, new { paymentMethod = "mixed", customerId = (long?)null, discount = (object?)null, cashAmount = 40m, cardAmount = 60m });
        Assert.Equal(0m, D(closed, "remainingAmount"));
        var methods = (await Get($"sessions/{id}/detail")).GetProperty("payments").EnumerateArray().Select(p => p.GetProperty("method").GetString()).ToList();
        Assert.Contains("cash", methods);
        Assert.Contains("card", methods);
    }

    [Fact]
    public async Task Part_left_unpaid_becomes_a_receivable_and_is_collected_later()
    {
        var id = await Open(8);
        await Post("orders", new { tableId = 8, openedForSessionId = id, items = new[] { new { name = "Tost", quantity = 1, unitPrice = 100m } } });
        // Paying only 30 with customer 1 on the bill leaves the rest open as that customer's
        // receivable.
        var closed = await Close(id, new { paymentMethod = "cash", customerId = 1, discount = (object?)null, finalPayment = 30m });
        var open = D(closed, "remainingAmount");
        Assert.True(open > 0);
        var rows = await Get("receivables");
        Assert.Contains(rows.EnumerateArray(), r => L(r, "sessionId") == id && D(r, "remainingAmount") == open);
        Assert.Contains((await Get("receivables/by-customer")).EnumerateArray(), c => L(c, "customerId") == 1);
        // Collecting the full open amount brings the receivable to 0.
        var after = await Post($"receivables/{id}/collect", new { amount = open, paymentMethod = "cash", idempotencyKey = "k1" });
        Assert.Equal(0m, D(after, "remainingAmount"));
    }

    [Fact]
    public async Task Manual_receivable_is_created_collected_and_deleted()
    {
        var r = await Post("receivables", new { customerId = 1, amount = 50m, note = "Elden borç" });
        var rid = L(r, "receivableId");
        // 50 owed − 20 collected leaves 30.
        Assert.Equal(30m, D(await Post($"receivables/manual/{rid}/collect", new { amount = 20m, paymentMethod = "cash", idempotencyKey = "m1" }), "remainingAmount"));
        await Post($"receivables/manual/{rid}/delete");
        Assert.DoesNotContain((await Get("receivables")).EnumerateArray(), x => L(x, "receivableId") == rid);
    }

    [Fact]
    public async Task Cancel_and_refund_end_sessions_and_free_the_table()
    {
        var a = await Open(9);
        // Cancelling ends the session at status 3 and frees table 9, so a new session can open
        // there.
        Assert.Equal(3, St(await Post($"sessions/{a}/cancel", new { reason = "yanlış masa", pin = (string?)null })));
        var b = await Open(9);
        h.Clock.Now = h.Clock.Now.AddMinutes(15);
        await Close(b);
        // Refunding a closed session keeps it at status 2 but marks its history row isRefunded.
        Assert.Equal(2, St(await Post($"sessions/{b}/refund", new { reason = "şikayet" })));
        var history = (await Get("tables/9/history")).GetProperty("items");
        Assert.True(history.EnumerateArray().First(r => L(r, "sessionId") == b).GetProperty("isRefunded").GetBoolean());
        Assert.Equal("available", (await Get("tables")).EnumerateArray().First(t => L(t, "id") == 9).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Reopen_brings_a_closed_bill_back_to_the_table()
    {
        var id = await Open(15);
        await Close(id);
        var reopened = await Post($"sessions/{id}/reopen", new { reason = "yanlış kapatıldı" });
        // Reopening sets the session running again (status 0) and clears what it had paid.
        Assert.Equal(0, St(reopened));
        Assert.Equal(0m, D(reopened, "paidAmount"));
    }

    [Fact]
    public async Task Free_close_from_the_quick_dialog_treats_the_bill()
    {
        var id = await Open(18);
        h.Clock.Now = h.Clock.Now.AddMinutes(20);
        // The quick free close needs no payment method; it closes the bill and the history row
        // shows isFree with nothing paid.
        Assert.Equal(2, St(await Close(id, new { free = true, reason = "ikram" })));
        var row = (await Get("tables/18/history")).GetProperty("items")[0];
        Assert.True(row.GetProperty("isFree").GetBoolean());
        Assert.Equal(0m, D(row, "paidAmount"));
    }

    [Fact]
    public async Task Coupon_at_checkout_discounts_the_bill_and_catalog_lists_discounts()
    {
        // Both lower-case codes must match: on gives 10, and gece gives 5 because the seeded
        // window holds the present hour.
        Assert.True((await Get("coupons/usable")).GetProperty("usable").GetBoolean());
        var check = await Post("coupons/validate", new { code = "on", sessionAmount = 100m });
        Assert.Equal(10m, D(check, "discount"));
        Assert.Equal(5m, D(await Post("coupons/validate", new { code = "gece", sessionAmount = 100m }), "discount"));
        var id = await Open(10);
        await Post("orders", new { tableId = 10, openedForSessionId = id, items = new[] { new { name = "Tost", quantity = 1, unitPrice = 100m } } });
        // The coupon applied at close takes 10 off the bill.
        var closed = await Close(id, new { paymentMethod = "cash", customerId = (long?)null, discount = (object?)null, couponCode = "ON" });
        Assert.Equal(10m, D(closed, "discountAmount"));
        await Get("discount-catalog");
        await Get("checkout-visibility");
    }

    [Fact]
    public async Task Kitchen_marks_an_item_ready()
    {
        var id = await Open(11);
        await Post("orders", new { tableId = 11, openedForSessionId = id, items = new[] { new { productId = 1, quantity = 1 } } });
        // Product 1 is a kitchen item, so its order line appears in the kitchen queue under table
        // 11.
        var item = (await Get("kitchen")).EnumerateArray().First(k => L(k, "tableId") == 11);
        var ready = await Post($"kitchen/items/{L(item, "id")}/status", new { status = "ready" });
        Assert.Equal("ready", ready.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Tables_admin_creates_edits_removes_and_restores_a_table()
    {
        var created = await Post("tables", new { name = "Bahçe 1", categoryId = 1, tariffId = (long?)null, icon = "", type = "pc" });
        var id = L(created, "id");
        await Ok(Http.PutAsJsonAsync($"/api/local/tables/{id}", new { name = "Bahçe 2", categoryId = 1, tariffId = (long?)null, icon = "", type = "pc" }));
        Assert.Equal("Bahçe 2", (await Get("tables/manage")).EnumerateArray().First(t => L(t, "id") == id).GetProperty("name").GetString());
        // Table 30 is seeded but no session test uses it, so removing it disturbs no other test.
        await Post("tables/30/remove");
        Assert.DoesNotContain((await Get("tables")).EnumerateArray(), t => L(t, "id") == 30);
        await Post("tables/30/restore");
        Assert.Contains((await Get("tables")).EnumerateArray(), t => L(t, "id") == 30);
    }

    // ---- rules ----

    [Fact]
    public async Task A_table_with_an_open_session_cannot_be_opened_again()
    {
        await Open(12);
        // A second open on table 12, which already has a running session, must be refused.
        using var r = await Http.PostAsJsonAsync("/api/local/sessions", new { tableId = 12, tariffId = 1, customerId = (long?)null, plannedMinutes = (int?)null });
        Assert.False(r.IsSuccessStatusCode);
    }

    [Fact]
    public async Task A_receivable_cannot_be_overcollected_and_a_repeated_key_collects_once()
    {
        var id = await Open(13);
        await Post("orders", new { tableId = 13, openedForSessionId = id, items = new[] { new { name = "Tost", quantity = 1, unitPrice = 40m } } });
        // finalPayment 0 leaves the whole bill as customer 1's receivable.
        await Close(id, new { paymentMethod = "cash", customerId = 1, discount = (object?)null, finalPayment = 0m });
        // 1000 is more than the debt and must be refused rather than capped.
        using var over = await Http.PostAsJsonAsync($"/api/local/receivables/{id}/collect", new { amount = 1000m, method = "cash", idempotencyKey = "x" });
        Assert.False(over.IsSuccessStatusCode);
        var first = await Post($"receivables/{id}/collect", new { amount = 10m, method = "cash", idempotencyKey = "same" });
        // The repeated key must not collect again, so both replies show the same remaining amount.
        var again = await Post($"receivables/{id}/collect", new { amount = 10m, method = "cash", idempotencyKey = "same" });
        Assert.Equal(D(first, "remainingAmount"), D(again, "remainingAmount"));
    }

    [Fact]
    public async Task A_collection_retried_after_its_first_debt_was_paid_collects_the_rest()
    {
        // Customer 1 may already owe from earlier tests on this shared host, so the check is
        // against this baseline.
        var debtBefore = (await Get("receivables")).EnumerateArray().Where(r => L(r, "customerId") == 1).Sum(r => D(r, "remainingAmount"));
        var r1 = L(await Post("receivables", new { customerId = 1, amount = 50m }), "receivableId");
        await Post("receivables", new { customerId = 1, amount = 30m });
        // The first try paid one debt under its derived key, then stopped.
        await Post($"receivables/manual/{r1}/collect", new { amount = 50m, method = "cash", idempotencyKey = "all#manual-" + r1 });
        // The retry with base key all must end at the baseline: the 50 already paid under
        // all#manual-r1 is not charged again, and only the 30 is still to collect.
        var retry = await Post("receivables/customers/1/collect", new { amount = 80m, method = "cash", idempotencyKey = "all" });
        Assert.Equal(debtBefore, D(retry, "remainingDebt"));
    }

    [Fact]
    public async Task A_time_budget_buys_minutes_on_the_tariff_curve()
    {
        // A budget of 30 at 60 an hour buys 30 minutes; a quote for 60 gives 60 minutes costing
        // 60.
        var s = await Post("sessions", new { tableId = 16, tariffId = 1, customerId = (long?)null, plannedMinutes = (int?)null, timeBudgetAmount = 30m });
        Assert.Equal(30, s.GetProperty("plannedMinutes").GetInt32());
        var q = await Get($"sessions/{L(s, "id")}/quote-minutes?amount=60");
        Assert.Equal(60, q.GetProperty("minutes").GetInt32());
        Assert.Equal(60m, D(q, "chargeForMinutes"));
        // An amount of 0.1 is too small to buy any time and is refused with amount_below_minimum.
        using var low = await Http.PostAsJsonAsync("/api/local/sessions/quote-minutes", new { tableId = 16, tariffId = 1, amount = 0.1m });
        Assert.Contains("amount_below_minimum", await low.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Cutting_time_below_the_prepayment_needs_a_manager_pin()
    {
        var s = await Post("sessions", new { tableId = 17, tariffId = 1, customerId = (long?)null, plannedMinutes = 60, prepaidAmount = 60m });
        // Cutting a 60-minute session, prepaid 60, down to 30 would drop below what was paid, so
        // it needs a manager PIN and the limit stays 60.
        using var r = await Http.PostAsJsonAsync($"/api/local/sessions/{L(s, "id")}/time-limit", new { minutes = 30 });
        Assert.Contains("manager_pin_required", await r.Content.ReadAsStringAsync());
        Assert.Equal(60, (await Get($"sessions/{L(s, "id")}/detail")).GetProperty("session").GetProperty("plannedMinutes").GetInt32());
    }

    [Fact]
    public async Task Counter_sale_on_a_table_without_session_is_refused()
    {
        // Table 14 has no open session; a sale with no session must use tableId 0, so this one is
        // refused.
        using var r = await Http.PostAsJsonAsync("/api/local/orders", new { tableId = 14, items = new[] { new { name = "Su", quantity = 1, unitPrice = 5m } } });
        Assert.False(r.IsSuccessStatusCode);
    }
}
