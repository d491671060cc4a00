/*
 * Tests local customer jobs while the cloud cannot be reached: customer edit and delete under the
 * approval policy, wallet top-ups, loyalty points, inbox rejection, reservations and the waiting
 * list. All tests share one CoreFactory and so one database; each test instance builds its own
 * derived factory and client on it. Rows seeded with fixed ids or written to Meta stay for the
 * other tests in the class, so each test creates its own customers through the API. Seed writes
 * rows directly through a scoped EdgeDbContext, and NewCustomer creates customers through the API.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core.Tests;

public sealed class CustomerJobsTests : IClassFixture<CoreFactory>
{
    // The cloud is unreachable here, so customers are created on the offline path.
    readonly WebApplicationFactory<Program> core;
    readonly HttpClient http;

    public CustomerJobsTests(CoreFactory factory)
    {
        // Port 9 on loopback gives cloud calls an address that does not answer.
        core = factory.WithWebHostBuilder(b => b.UseSetting("Cloud:BaseUrl", "http://127.0.0.1:9/"));
        http = core.CreateClient();
    }

    /// <summary>
    /// Rows are added by the caller's action and saved once, bypassing the API and its checks.
    /// </summary>
    async Task Seed(Action<EdgeDbContext> add)
    {
        using var scope = core.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<EdgeDbContext>();
        add(db);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Every customer gets the same phone; only the new id is returned.
    /// </summary>
    async Task<long> NewCustomer(string name) =>
        (await http.PostAsJsonAsync("/api/local/customers", new { name, phone = "05551112233" }).Ok()).Id();

    [Fact]
    public async Task Customer_add_edit_find_delete()
    {
        var id = await NewCustomer("Ayşe");
        await http.PutAsJsonAsync($"/api/local/customers/{id}", new { name = "Ayşe Yıldız", phone = "05551112233", notes = "VIP" }).Ok();
        // The ASCII query "yildiz" finds the edited name spelled with "ı".
        var found = await http.GetAsync("/api/local/customers?q=yildiz").Ok();
        Assert.Equal(id, Assert.Single(found.EnumerateArray()).Id());
        Assert.Empty((await http.GetAsync($"/api/local/customers/{id}/sessions").Ok()).EnumerateArray());

        // A customer the cloud has not seen yet is only force-deleted; the approval policy asks for a
        // manager PIN by default, and with prompts off the permitted operator deletes alone.
        var delete = (bool force) => http.SendAsync(new HttpRequestMessage(HttpMethod.Delete, $"/api/local/customers/{id}") { Content = JsonContent.Create(new { reason = "test", force }) });
        // A plain delete of a customer the cloud has not seen is refused; the reply text contains
        // "senkron".
        Assert.Contains("senkron", await (await delete(false)).Content.ReadAsStringAsync());
        // Even forced, the delete is refused while the default policy asks for a manager PIN.
        Assert.Equal(HttpStatusCode.BadRequest, await delete(true).Status());
        // The policy is stored through ApprovalPolicyStore.Serialize so the core reads it in its
        // own format.
        await Seed(db => db.Meta.Add(new EdgeMeta { Key = "policy.approval", Value = ApprovalPolicyStore.Serialize(new ApprovalPolicyDto(ApprovalPromptsEnabled: false)) }));
        // The till reads the same policy before it asks for a PIN.
        Assert.False((await http.GetAsync("/api/local/approval-policy").Ok()).GetProperty("approvalPromptsEnabled").GetBoolean());
        // With prompts off, the forced delete now succeeds and the search finds nothing.
        await delete(true).Ok();
        Assert.Empty((await http.GetAsync("/api/local/customers?q=yildiz").Ok()).EnumerateArray());
    }

    [Fact]
    public async Task Wallet_topup_adjust_balance_and_ledger()
    {
        var id = await NewCustomer("Mehmet");
        // The same idempotency key is posted twice; putting the id in it keeps keys apart for each
        // customer in the shared database.
        var topup = new { amount = 100m, method = "cash", idempotencyKey = "k-" + id };
        await http.PostAsJsonAsync($"/api/local/customers/{id}/topup", topup).Ok();
        await http.PostAsJsonAsync($"/api/local/customers/{id}/topup", topup).Ok();
        await http.PostAsJsonAsync($"/api/local/customers/{id}/adjust", new { delta = -30m, reason = "adjustment" }).Ok();
        var balance = await http.GetAsync($"/api/local/customers/{id}/balance").Ok();
        // The repeated top-up counts once: 100 − 30 = 70, from two movements.
        Assert.Equal(70m, balance.GetProperty("balance").GetDecimal());
        Assert.Equal(2, balance.GetProperty("movements").GetArrayLength());
        var ledger = await http.GetAsync($"/api/local/customers/{id}/ledger").Ok();
        // A positive balance leaves no open debt, and receivables reports the same 70.
        Assert.Equal(0m, ledger.GetProperty("openDebt").GetDecimal());
        Assert.Equal(70m, (await http.GetAsync($"/api/local/customers/{id}/receivables").Ok()).GetProperty("balance").GetDecimal());
        // An unknown payment method is rejected.
        Assert.Equal(HttpStatusCode.BadRequest, await http.PostAsJsonAsync($"/api/local/customers/{id}/topup", new { amount = 5m, method = "gold" }).Status());
    }

    [Fact]
    public async Task Loyalty_program_points_and_redeem_quote()
    {
        await Seed(db => db.Meta.Add(new EdgeMeta { Key = "policy.loyalty",
            Value = """{"pointsPerCurrency":1,"pointValue":0.5,"minPointsToRedeem":10,"isActive":true}""" }));
        Assert.Equal(0.5m, (await http.GetAsync("/api/local/loyalty/program").Ok()).GetProperty("pointValue").GetDecimal());
        var visits = await http.GetAsync("/api/local/visit-discount/program").Ok();
        // With no visit-discount policy stored, the program reads inactive with no tiers.
        Assert.False(visits.GetProperty("isActive").GetBoolean());
        Assert.Empty(visits.GetProperty("tiers").EnumerateArray());
        var id = await NewCustomer("Zeynep");
        await http.PostAsJsonAsync($"/api/local/customers/{id}/points", new { points = 30, reason = "açılış" }).Ok();
        var history = await http.GetAsync($"/api/local/customers/{id}/points/history").Ok();
        Assert.Equal(30, history.GetProperty("points").GetInt32());
        Assert.Single(history.GetProperty("movements").EnumerateArray());
        // 50 points are asked but only 30 held, so 30 are usable, worth 30 × 0.5 = 15.
        var quote = await http.PostAsJsonAsync("/api/local/loyalty/redeem-value", new { points = 50, customerId = id }).Ok();
        Assert.Equal(30, quote.GetProperty("usablePoints").GetInt32());
        Assert.Equal(15m, quote.GetProperty("value").GetDecimal());
        // Taking 31 from 30 points would go below zero, which is refused.
        Assert.Equal(HttpStatusCode.BadRequest, await http.PostAsJsonAsync($"/api/local/customers/{id}/points", new { points = -31, reason = "düzeltme" }).Status());
    }

    [Fact]
    public async Task Inbox_order_is_listed_and_rejected_with_a_reason()
    {
        // The inbox item is seeded directly as pending with id 77.
        await Seed(db => db.CustomerInboxItems.Add(new CustomerInboxItem { Id = 77, Kind = "order", CloudRequestId = 5, Status = "pending",
            PayloadJson = "{}", TableName = "M1", CustomerName = "Ece", CreatedAt = DateTimeOffset.UtcNow }));
        Assert.Contains((await http.GetAsync("/api/local/customer-inbox").Ok()).GetProperty("items").EnumerateArray(), x => x.Id() == 77);
        // A whitespace-only reason counts as no reason.
        Assert.Equal(HttpStatusCode.BadRequest, await http.PostAsJsonAsync("/api/local/customer-inbox/77/reject", new { reason = " " }).Status());
        var done = await http.PostAsJsonAsync("/api/local/customer-inbox/77/reject", new { reason = "stok yok" }).Ok();
        Assert.Equal("rejected", done.Str("resolution"));
        // A rejected item cannot be marked done.
        Assert.Equal(HttpStatusCode.BadRequest, await http.PostAsJsonAsync("/api/local/customer-inbox/77/done", new { }).Status());
    }

    [Fact]
    public async Task Reservation_book_edit_cancel_and_waiting_list()
    {
        await Seed(db => db.Tables.Add(new SnapshotTable { Id = 901, Name = "R1", Status = "available", IsActive = true, Icon = "", Type = "table", PublicId = "t-901" }));
        var at = DateTimeOffset.UtcNow.AddDays(1);
        // book is an anonymous object; "with" copies it with one property changed for the later
        // calls.
        var book = new { tableId = 901, customerName = "Can", phone = "0555", reservedAt = at, partySize = 4, note = "cam kenarı", durationMinutes = 60 };
        var id = (await http.PostAsJsonAsync("/api/local/reservations", book).Ok()).Id();
        Assert.Equal(6, (await http.PutAsJsonAsync($"/api/local/reservations/{id}", book with { partySize = 6 }).Ok()).GetProperty("partySize").GetInt32());
        Assert.Contains((await http.GetAsync("/api/local/reservations?upcoming=true").Ok()).EnumerateArray(), r => r.Id() == id);
        Assert.Equal("cancelled", (await http.PostAsJsonAsync($"/api/local/reservations/{id}/cancel", new { }).Ok()).Str("status"));
        // Seating needs a tariff id, so one is created through the API first.
        var tariff = (await http.PostAsJsonAsync("/api/local/tariffs", new TariffDraft("Rez", HourlyRate: 60m)).Ok()).Id();
        // This booking is ten minutes away instead of a day, and is seated on the same table at
        // once.
        var soon = (await http.PostAsJsonAsync("/api/local/reservations", book with { reservedAt = DateTimeOffset.UtcNow.AddMinutes(10) }).Ok()).Id();
        var seated = await http.PostAsJsonAsync($"/api/local/reservations/{soon}/seat", new { tariffId = tariff, plannedMinutes = 60 }).Ok();
        Assert.Equal(901, seated.GetProperty("tableId").GetInt64());

        // Each waiting-list action leaves its own status; the no-show route uses a hyphen where
        // its status uses an underscore.
        foreach (var (verb, status) in new[] { ("seat", "seated"), ("cancel", "cancelled"), ("no-show", "no_show") })
        {
            var w = (await http.PostAsJsonAsync("/api/local/waiting", new { customerName = "Sıra " + verb, partySize = 2 }).Ok()).Id();
            Assert.Contains((await http.GetAsync("/api/local/waiting?waiting=true").Ok()).EnumerateArray(), x => x.Id() == w);
            Assert.Equal(status, (await http.PutAsync($"/api/local/waiting/{w}/{verb}", null).Ok()).Str("status"));
        }
    }
}
