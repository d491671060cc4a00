/*
 * Runs the core against a live in-process StubApp cloud over HTTP to test customer-facing cloud
 * jobs: signup approval, inbox table and order requests, message templates with broadcasts, and
 * loyalty points earned and redeemed. PairedHost starts the stub, seeds an account, a customer and
 * a config snapshot through its stub/ endpoints, then points the core's Cloud:BaseUrl at it,
 * pairs, pulls config and logs in with the admin PIN. Each test then speaks through Post, Get and
 * Db and seeds cloud-side data by posting to the stub directly. Every test builds and disposes its
 * own PairedHost, so each one starts with a fresh stub and a fresh core root.
 */
extern alias cloudstub;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using cloudstub::RalteTor.Edge.CloudStub;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core.Tests;

/// Core paired with the in-process cloud stand-in, its catalog and an admin logged in by PIN.
sealed class PairedHost : IAsyncDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free port; the real URL is read from Cloud.Urls once StartAsync
    /// has run.
    /// </summary>
    public readonly WebApplication Cloud = StubApp.Build(["--urls", "http://127.0.0.1:0"]);
    public readonly CoreFactory Core = new();
    /// <summary>
    /// These are set only in StartAsync; DisposeAsync expects App to have been set.
    /// </summary>
    public WebApplicationFactory<Program> App = null!;
    public HttpClient Http = null!, Stub = null!;

    public static async Task<PairedHost> StartAsync()
    {
        var h = new PairedHost();
        await h.Cloud.StartAsync();
        // The trailing slash makes relative paths such as "stub/accounts" resolve under the base
        // address instead of replacing its last segment.
        var url = h.Cloud.Urls.First() + "/";
        h.Stub = new HttpClient { BaseAddress = new Uri(url) };
        await h.Stub.PostAsJsonAsync("stub/accounts", new { email = "o@cafe.test", password = "pw", tenantId = 7, tenantName = "Kafe", branchId = 1 });
        await h.Stub.PostAsJsonAsync("stub/customers", new { id = 41, name = "Ece", balance = 0, pushEnabled = true });
        // The salt and hash are made here and sent in the config, so once the core pulls them the
        // PIN "1234" verifies at login.
        var salt = PinHasher.NewSaltB64();
        await h.Stub.PostAsJsonAsync("stub/config", new
        {
            overrideCredentials = new[] { new { id = 1, name = "Sahip", role = "admin", roleSlug = "admin", canDiscount = true, pinSalt = salt, pinHash = PinHasher.HashB64("1234", salt) } },
            tables = new[] { new { id = 1, name = "M1", status = "available", publicId = "t1" }, new { id = 2, name = "M2", status = "available", publicId = "t2" } },
            tariffs = new[] { new { id = 1, name = "Std", hourlyRate = 60m, publicId = "tr1" } },
            products = new[] { new { id = 5, name = "Tost", price = 50m, publicId = "p5" } },
        });
        // Order matters: the stub must be running and seeded before the derived factory's host
        // starts on the first CreateClient and pairs against this URL.
        h.App = h.Core.WithWebHostBuilder(b => b.UseSetting("Cloud:BaseUrl", url));
        h.Http = h.App.CreateClient();
        Assert.True((await h.Http.PostAsJsonAsync("/api/local/cloud/pair", new { username = "o@cafe.test", password = "pw", Name = "Kasa 1" }).Ok()).GetProperty("ok").GetBoolean());
        // The pull copies the snapshot into the local database; the login on the next line depends
        // on it, since the admin credential arrives only in this config.
        await h.Http.PostAsync("/api/local/config/pull", null).Ok();
        // Setting the token as a default header makes every later request through Http carry the
        // admin session.
        h.Http.DefaultRequestHeaders.Add("X-Edge-Auth", (await h.Http.PostAsJsonAsync("/api/local/auth/login", new { pin = "1234" }).Ok()).Str("token"));
        return h;
    }

    /// <summary>
    /// Paths are relative to /api/local/, and a null body is sent as an empty JSON object.
    /// </summary>
    public Task<JsonElement> Post(string path, object? body = null) => Http.PostAsJsonAsync("/api/local/" + path, body ?? new { }).Ok();
    public Task<JsonElement> Get(string path) => Http.GetAsync("/api/local/" + path).Ok();

    /// <summary>
    /// Each call opens its own DI scope, so every lambda gets a fresh EdgeDbContext that is
    /// disposed with the scope.
    /// </summary>
    public async Task<T> Db<T>(Func<EdgeDbContext, Task<T>> use)
    {
        using var scope = App.Services.CreateScope();
        return await use(scope.ServiceProvider.GetRequiredService<EdgeDbContext>());
    }

    public static async Task Until(Func<Task<bool>> done)
    {
        // Polls up to 60 times 500 ms apart, about 30 seconds, then asserts one last check, so
        // done must be safe to call repeatedly.
        for (var i = 0; i < 60 && !await done(); i++) await Task.Delay(500);
        Assert.True(await done());
    }

    public async ValueTask DisposeAsync()
    {
        // The derived app is disposed before the base factory it was built from, then the stub.
        await App.DisposeAsync();
        await Core.DisposeAsync();
        await Cloud.DisposeAsync();
    }
}

public sealed class CustomerCloudJobsTests
{
    [Fact]
    public async Task Signup_is_listed_approved_and_another_rejected()
    {
        await using var h = await PairedHost.StartAsync();
        // Two pending signups are seeded on the stub; the core lists them by asking the cloud.
        await h.Stub.PostAsJsonAsync("stub/signups", new[] { new { customerId = 51, name = "Can", phoneMasked = "0555***" }, new { customerId = 52, name = "Efe", phoneMasked = "0532***" } });
        var list = await h.Get("customer-signups");
        Assert.Equal(2, list.GetProperty("pendingCount").GetInt32());
        // The approve response carries a refreshed view, so pendingCount falls from 2 to 1 without
        // another request.
        var approved = await h.Post("customer-signups/51/approve");
        Assert.True(approved.GetProperty("ok").GetBoolean(), approved.ToString());
        Assert.Contains("Can", approved.Str("message"));
        Assert.Equal(1, approved.GetProperty("view").GetProperty("pendingCount").GetInt32());
        Assert.True((await h.Post("customer-signups/52/reject")).GetProperty("ok").GetBoolean());
        // Once rejected, the same signup can no longer be approved.
        Assert.False((await h.Post("customer-signups/52/approve")).GetProperty("ok").GetBoolean());
        // The rejection reached the stub's own record.
        Assert.Contains("\"rejected\"", await h.Stub.GetStringAsync("stub/signups"));
    }

    [Fact]
    public async Task Inbox_table_request_is_opened_then_an_order_is_approved_and_done()
    {
        await using var h = await PairedHost.StartAsync();
        // Commands queued on the stub reach the core's inbox asynchronously, so the test waits for
        // them with Until.
        await h.Stub.PostAsJsonAsync("stub/commands", new { id = 1, kind = "customer.table_open", payloadJson = JsonSerializer.Serialize(new
        {
            table_request_id = 301, table_public_id = "t1", table_name = "M1", customer_id = 41, customer_name = "Ece", mode = "ask",
        }) });
        JsonElement item = default;
        await PairedHost.Until(async () => (item = (await h.Get("customer-inbox")).GetProperty("items").EnumerateArray()
            .FirstOrDefault(x => x.Str("kind") == "table_open")).ValueKind == JsonValueKind.Object);
        // Opening the request with tariff 1 starts a session; its sessionUuid is what the later
        // order payload points at.
        var opened = await h.Post($"customer-inbox/{item.Id()}/open", new { tariffId = 1 });
        Assert.Equal("opened", opened.Str("resolution"));

        var uuid = opened.Str("sessionUuid");
        // The order payload is serialized with JsonSerializerOptions.Web (camelCase names), while
        // the table_open payload above spells its snake_case names by hand.
        await h.Stub.PostAsJsonAsync("stub/commands", new { id = 2, kind = "customer.order", payloadJson = JsonSerializer.Serialize(new
        {
            customerOrderId = 302, sessionUuid = uuid, tableName = "M1", customerName = "Ece", note = "",
            items = new[] { new { cloudProductId = 5, name = "Tost", quantity = 2, unitPrice = 50m } },
        }, JsonSerializerOptions.Web) });
        await PairedHost.Until(async () => (item = (await h.Get("customer-inbox")).GetProperty("items").EnumerateArray()
            .FirstOrDefault(x => x.Str("kind") == "order")).ValueKind == JsonValueKind.Object);
        // Approve moves the order to preparing and done moves it to served, on the same inbox
        // item.
        Assert.Equal("preparing", (await h.Post($"customer-inbox/{item.Id()}/approve")).Str("resolution"));
        Assert.Equal("served", (await h.Post($"customer-inbox/{item.Id()}/done")).Str("resolution"));
        var session = await h.Db(db => db.Sessions.SingleAsync(s => s.LocalUuid == uuid));
        Assert.Equal(41, session.CustomerId);
        // The session carries customer 41 from the table request, and the order adds 2 × 50 = 100
        // to its open orders.
        Assert.Equal(100m, (await h.Get($"sessions/{session.Id}/detail")).GetProperty("session").GetProperty("openOrdersTotal").GetDecimal());
    }

    [Fact]
    public async Task Templates_saved_then_a_message_a_table_broadcast_and_an_app_broadcast_go_out()
    {
        await using var h = await PairedHost.StartAsync();
        // The template is defined on the stub; the PUT below stores a local title and body for the
        // same key.
        await h.Stub.PostAsJsonAsync("stub/templates", new { key = "thank_you", label = "Hoş geldin", default_title = "Merhaba", default_body = "Hoş geldiniz" });
        var saved = await h.Http.PutAsJsonAsync("/api/local/customer-message-templates", new { templates = new[] { new { key = "thank_you", title = "Selam", body = "İyi oyunlar" } } }).Ok();
        Assert.True(saved.GetProperty("ok").GetBoolean(), saved.ToString());
        Assert.Contains("İyi oyunlar", (await h.Get("customer-message-templates")).ToString());

        var session = await h.Post("sessions", new { tableId = 1, tariffId = 1, customerId = 41 });
        // The stub records a closed cloud session under this localUuid with customer 41, which is
        // the one recipient counted below.
        await h.Stub.PostAsJsonAsync("stub/sessions", new { cloudSessionId = 900, localUuid = session.Str("localUuid"), customerId = 41, tableId = 1, status = "closed" });
        var sent = await h.Post("customer-messages", new { session_id = session.Id(), template_key = "thank_you" });
        Assert.Equal(1, sent.GetProperty("recipients_count").GetInt32());
        var all = await h.Post("customer-messages/broadcast", new { template_key = "thank_you", idempotency_key = "b-1" });
        Assert.Equal(1, all.GetProperty("tables_sent").GetInt32());
        // The stub holds two messages: the single session message and the one table broadcast.
        Assert.Equal(2, JsonDocument.Parse(await h.Stub.GetStringAsync("stub/messages")).RootElement.GetArrayLength());

        // Only stub customer 41 exists and it has push enabled, so the inactive_30 audience counts
        // 1.
        var reach = await h.Get("app-broadcasts/audience?audience=inactive_30");
        Assert.True(reach.GetProperty("push_enabled").GetBoolean(), reach.ToString());
        Assert.Equal(1, reach.GetProperty("count").GetInt32());
        var app = await h.Post("app-broadcasts", new { audience = "all", title = "Turnuva", message = "Cumartesi FIFA", idempotency_key = "a-1" });
        Assert.True(app.GetProperty("ok").GetBoolean(), app.ToString());
        Assert.Equal(1, app.GetProperty("recipients_count").GetInt32());
    }

    [Fact]
    public async Task Points_are_earned_at_close_redeemed_at_checkout_and_listed()
    {
        await using var h = await PairedHost.StartAsync();
        // Points policy is written straight to Meta: 1 point per currency unit, 0.5 per point, at
        // least 10 points to redeem.
        await h.Db(db => { db.Meta.Add(new EdgeMeta { Key = "policy.loyalty", Value = """{"pointsPerCurrency":1,"pointValue":0.5,"minPointsToRedeem":10,"isActive":true}""" }); return db.SaveChangesAsync(); });
        var first = await h.Post("sessions", new { tableId = 1, tariffId = 1, customerId = 41 });
        await h.Post("orders", new { tableId = 1, openedForSessionId = first.Id(), items = new[] { new { productId = 5, name = "Tost", quantity = 2, unitPrice = 50m } } });
        var closed = await h.Post($"sessions/{first.Id()}/close", new { paymentMethod = "cash", customerId = 41 });
        // Orders come to 2 × 50 = 100 and the time charge adds more, so only a lower bound is
        // checked.
        Assert.True(closed.GetProperty("pointsEarned").GetInt32() >= 100, closed.ToString());

        var second = await h.Post("sessions", new { tableId = 2, tariffId = 1, customerId = 41 });
        await h.Post("orders", new { tableId = 2, openedForSessionId = second.Id(), items = new[] { new { productId = 5, name = "Tost", quantity = 1, unitPrice = 50m } } });
        // 40 points × 0.5 = 20, the same amount taken off at checkout below.
        var quote = await h.Post("loyalty/redeem-value", new { points = 40, customerId = 41 });
        Assert.Equal(20m, quote.GetProperty("value").GetDecimal());
        var paid = await h.Post($"sessions/{second.Id()}/close", new { paymentMethod = "cash", customerId = 41, pointsToRedeem = 40 });
        Assert.Equal(20m, paid.GetProperty("discountAmount").GetDecimal());

        var history = await h.Get("customers/41/points/history");
        // The first close earns, the second redeems and earns; both lists are sorted first, so
        // their order is not checked.
        Assert.Equal(new[] { "earn", "redeem", "earn" }.Order(), history.GetProperty("movements").EnumerateArray().Select(m => m.Str("reason")).Order());
    }
}
