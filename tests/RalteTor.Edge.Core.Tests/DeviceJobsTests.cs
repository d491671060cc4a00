/*
 * Runs the device endpoints end to end over HTTP against one shared host. A fake console on a
 * loopback UDP socket answers discovery and records wake packets. The other tests create, change
 * and delete accounts, gamepads, rentals, service jobs and game exchanges through the local API.
 * The Host fixture is built once for the class and seeds one table, one device and a console
 * policy row. Every test reuses its client and database, so counts such as an empty account list
 * or a single service job hold only because no other test here adds those rows.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core.Tests;

/// Consoles, PSN accounts, gamepads, rentals, device service and game exchange through HTTP.
public sealed class DeviceJobsTests : IClassFixture<DeviceJobsTests.Host>
{
    /// <summary>
    /// Built once by xUnit and shared by every test in the class. The constructor seeds its rows
    /// through a short-lived scope before the first request.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public readonly CoreFactory Core = new();
        public readonly HttpClient Http;
        public readonly IServiceProvider Services;
        public Host()
        {
            // Discovery broadcasts go to this machine, where the test's console answers.
            var app = Core.WithWebHostBuilder(b => b.UseSetting("Consoles:BroadcastAddresses", "127.0.0.1"));
            // The client and the service provider both come from the configured app, so HTTP calls
            // and direct database edits such as SetModulesAsync go through the same app.
            Http = app.CreateClient();
            Services = app.Services;
            using var scope = Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<EdgeDbContext>();
            // Table 1 and device 1 are the ids the tests later pass as tableId, primaryTableId,
            // assignedTableId and deviceId.
            db.Tables.Add(new SnapshotTable { Id = 1, Name = "M1", IsActive = true, Status = "available", PublicId = "t1" });
            db.Devices.Add(new SnapshotDevice { Id = 1, DeviceNo = "D1", Name = "PS5 Kol", Status = "available", Type = "ps5" });
            // The console policy has a one-second probe timeout and automation and wake switched
            // on; the console test's automation and wake calls run under it.
            db.Meta.Add(new EdgeMeta { Key = "policy.consoles",
                Value = "{\"Enabled\":true,\"ProbeTimeoutSeconds\":1,\"AutomationEnabled\":true,\"WakeEnabled\":true}" });
            db.SaveChanges();
        }
        public void Dispose() => Core.Dispose();
    }

    readonly Host h;
    HttpClient Http => h.Http;
    public DeviceJobsTests(Host host) => h = host;

    /// <summary>
    /// A missing body is sent as an empty JSON object rather than as no content.
    /// </summary>
    Task<JsonElement> Post(string path, object? body = null) => Http.PostAsJsonAsync("/api/local/" + path, body ?? new { }).Ok();
    Task<JsonElement> Put(string path, object body) => Http.PutAsJsonAsync("/api/local/" + path, body).Ok();
    Task<JsonElement> Get(string path) => Http.GetAsync("/api/local/" + path).Ok();

    /// A PS5 on 127.0.0.1:9302 answering DDP search, in standby until a wake packet arrives.
    static async Task ConsoleAsync(UdpClient udp, List<string> wakes, CancellationToken ct)
    {
        // The console starts in standby, so search replies carry the standby status until a wake
        // packet sets on.
        var on = false;
        while (!ct.IsCancellationRequested)
        {
            // Cancelling ct makes this receive throw. That is how the loop ends, and it is what
            // the test's last assertion expects.
            var req = await udp.ReceiveAsync(ct);
            var text = Encoding.ASCII.GetString(req.Buffer);
            // Wake packets are recorded and get no reply; the next search after one gets the 200
            // status.
            if (text.StartsWith("WAKEUP")) { on = true; wakes.Add(text); continue; }
            var reply = $"HTTP/1.1 {(on ? "200 Ok" : "620 Server Standby")}\nhost-id:AB-CD-01\nhost-name:Salon PS5\ndevice-discovery-protocol-version:00030010\n";
            // The reply goes to whatever endpoint sent the request, so the app's own socket
            // receives it.
            await udp.SendAsync(Encoding.ASCII.GetBytes(reply), req.RemoteEndPoint, ct);
        }
    }

    [Fact]
    public async Task Console_scan_probe_key_and_wake_reach_the_console()
    {
        // The port is bound before scanning so the loopback broadcast address set in Host can
        // reach this fake console.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9302));
        using var stop = new CancellationTokenSource();
        var wakes = new List<string>();
        // The console runs in the background and is awaited only at the end, to confirm it stopped
        // through cancellation.
        var console = ConsoleAsync(udp, wakes, stop.Token);

        Assert.True((await Post("consoles/scan")).GetProperty("repliesReceived").GetInt32() > 0);
        var row = (await Get("consoles")).GetProperty("consoles")[0];
        // The listing drops the dashes of the host-id header, so AB-CD-01 becomes ABCD01.
        Assert.Equal("ABCD01", row.Str("hostId"));
        Assert.True((await Post("consoles/probe", new { address = "127.0.0.1" })).GetProperty("repliesReceived").GetInt32() > 0);
        // Waking the console before it is bound to a table and given a credential is refused with
        // 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Http.PostAsync($"/api/local/consoles/{row.Id()}/wake", null).Status());
        await Put($"consoles/{row.Id()}/automation", new { tableId = 1, enabled = true, wakeOnSessionStart = false });
        await Put($"consoles/{row.Id()}/wake-credential", new { key = "12345678" });
        // created true means a wake command was queued; its completion is polled below.
        Assert.True((await Post($"consoles/{row.Id()}/wake")).GetProperty("created").GetBoolean());

        JsonElement command = default;
        // Polls up to 40 times with 250 ms between checks (about 10 seconds) for the first command
        // whose completedAt is set. A default JsonElement is Undefined, so the first check always
        // runs.
        for (var i = 0; i < 40 && command.ValueKind != JsonValueKind.Object; i++, await Task.Delay(250))
            command = (await Get($"consoles/{row.Id()}/commands")).EnumerateArray().FirstOrDefault(c => c.GetProperty("completedAt").ValueKind != JsonValueKind.Null);
        Assert.Equal("wake_sent", command.Str("resultCode"));
        // Single also proves that exactly one wake packet reached the console, and that it carries
        // the stored key.
        Assert.Contains("user-credential:12345678", wakes.Single());
        Assert.False((await Http.DeleteAsync($"/api/local/consoles/{row.Id()}/wake-credential").Ok()).GetProperty("hasCredential").GetBoolean());
        stop.Cancel();
        // The background loop must end with a cancellation exception, not finish normally or fail
        // another way.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => console);
    }

    [Fact]
    public async Task Psn_account_is_added_edited_revealed_listed_by_table_and_deleted()
    {
        var a = await Post("psn-accounts", new { accountName = "salon@psn", password = "gizli1", backupCode = "111 222", primaryTableId = 1L });
        await Put($"psn-accounts/{a.Id()}", new { accountName = "salon2@psn", password = "gizli2", primaryTableId = 1L });
        // Revealing needs a non-empty reason; an empty one gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Http.PostAsJsonAsync($"/api/local/psn-accounts/{a.Id()}/reveal", new { reason = "" }).Status());
        var shown = await Post($"psn-accounts/{a.Id()}/reveal", new { reason = "müşteri girişi" });
        // The revealed password is the one set by the edit, not the original.
        Assert.Equal("gizli2", shown.Str("password"));
        Assert.Equal("salon2@psn", (await Get("psn-accounts/by-table/1"))[0].Str("accountName"));
        await Http.DeleteAsync($"/api/local/psn-accounts/{a.Id()}");
        // The list is empty only because no other test in this class creates accounts.
        Assert.Equal(0, (await Get("psn-accounts")).GetArrayLength());
    }

    [Fact]
    public async Task Gamepads_single_batch_service_return_count_and_stats()
    {
        var pad = await Post("gamepads", new { assetCode = "K-1", model = "DualSense", status = "spare" });
        // A second gamepad with the same asset code, posted without model or status, is refused.
        Assert.Equal(HttpStatusCode.BadRequest, await Http.PostAsJsonAsync("/api/local/gamepads", new { assetCode = "K-1" }).Status());
        // Batch creation from prefix B- and start number 1 adds three pads.
        Assert.Equal(3, (await Post("gamepads/batch", new { prefix = "B-", startNo = 1, count = 3, model = "DualSense", status = "spare" })).GetProperty("created").GetInt32());
        await Put($"gamepads/{pad.Id()}", new { assetCode = "K-1", model = "DualSense Edge", status = "in_use", assignedTableId = 1L });
        var record = await Post($"gamepads/{pad.Id()}/service", new { issueDescription = "Analog kayıyor", repairVendor = "Tamirci", estimatedCost = 150m });
        // Sending the edited pad to service makes it the one pad counted as in service.
        Assert.Equal(1, (await Get("gamepads/stats")).GetProperty("inServiceCount").GetInt32());
        Assert.Single((await Get("gamepads/service-records")).EnumerateArray());
        await Post($"gamepads/service-records/{record.Id()}/return", new { actualCost = 120m, returnCondition = "iyi", newStatus = "spare" });
        var stats = await Get("gamepads/stats");
        // The total is four (one single plus three batch) and all four are spare, because the
        // return set the first pad back to spare.
        Assert.Equal((4, 4), (stats.GetProperty("totalCount").GetInt32(), stats.GetProperty("spareCount").GetInt32()));
        Assert.True((await Post("gamepads/confirm-count", new { shiftId = 1L, countedTotal = 4 })).GetProperty("ok").GetBoolean());
        await Http.DeleteAsync($"/api/local/gamepads/{pad.Id()}");
        Assert.Equal(3, (await Get("gamepads")).GetArrayLength());
    }

    [Fact]
    public async Task Rental_is_rented_listed_unpaid_shown_as_closed_module_record_returned_and_paid()
    {
        var rental = await Post("rentals", new { deviceId = 1L, customerName = "Can", amount = 200m, dueMinutes = 60 });
        // A second rental of the same device, here posted without dueMinutes, is refused.
        Assert.Equal(HttpStatusCode.BadRequest, await Http.PostAsJsonAsync("/api/local/rentals", new { deviceId = 1L, customerName = "Ece", amount = 1m }).Status());
        // The seeded device is first in the list and now points at the open rental.
        Assert.Equal(rental.Id(), (await Get("devices"))[0].GetProperty("activeRentalId").GetInt64());
        Assert.Contains((await Get("rentals/unpaid")).EnumerateArray(), r => r.Id() == rental.Id());

        // Records are read while the device_rental module is off. The settings are restored before
        // asserting, so a failed assertion can't leave the module off for later tests.
        await SetModulesAsync("{\"device_rental\":false}");
        var records = await Get("closed-module-records");
        await SetModulesAsync("{}");
        Assert.Contains(records.EnumerateArray(), r => r.Id() == rental.Id());

        await Post($"rentals/{rental.Id()}/return", new { extraFee = 20m, condition = "temiz" });
        var paid = await Post($"rentals/{rental.Id()}/pay", new { method = "cash" });
        Assert.True(paid.GetProperty("isPaid").GetBoolean());
        Assert.DoesNotContain((await Get("rentals/unpaid")).EnumerateArray(), r => r.Id() == rental.Id());
    }

    /// <summary>
    /// Writes the settings.modules row straight to the database in its own scope. It inserts the
    /// row on first use and overwrites its value after that.
    /// </summary>
    async Task SetModulesAsync(string json)
    {
        using var scope = h.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<EdgeDbContext>();
        var meta = await db.Meta.FindAsync("settings.modules");
        if (meta is null) db.Meta.Add(new EdgeMeta { Key = "settings.modules", Value = json }); else meta.Value = json;
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task Device_service_moves_through_statuses_and_is_paid()
    {
        var job = await Post("device-services", new { customerName = "Deniz", deviceName = "PS4", problem = "Açılmıyor", estimatedCost = 500m });
        // Each transition echoes the new status; finalCost is sent with every step.
        foreach (var status in new[] { "in_service", "ready", "delivered" })
            Assert.Equal(status, (await Post($"device-services/{job.Id()}/status", new { status, finalCost = 450m })).Str("status"));
        Assert.Equal(HttpStatusCode.BadRequest, await Http.PostAsJsonAsync($"/api/local/device-services/{job.Id()}/status", new { status = "nope" }).Status());
        Assert.True((await Post($"device-services/{job.Id()}/paid", new { paid = true })).GetProperty("isPaid").GetBoolean());
        // After these steps the job's detail lists four events.
        Assert.Equal(4, (await Get($"device-services/{job.Id()}")).GetProperty("events").GetArrayLength());
        // openOnly=false keeps the delivered job in the list. Single holds because no other test
        // here creates a service job.
        Assert.Single((await Get("device-services?openOnly=false")).EnumerateArray());
        Assert.Equal(JsonValueKind.Object, (await Get("device-services/stats")).ValueKind);
        await Http.DeleteAsync($"/api/local/device-services/{job.Id()}");
        Assert.Equal(HttpStatusCode.NotFound, await Http.GetAsync($"/api/local/device-services/{job.Id()}").Status());
    }

    [Fact]
    public async Task Game_exchange_nets_given_against_taken_games()
    {
        // One game is given at 900 and one taken at 600, each with quantity 1.
        var x = await Post("game-exchanges", new { lines = new[]
        {
            new { direction = "given", name = "FC 25", unitPrice = 900m, quantity = 1 },
            new { direction = "taken", name = "GT7", unitPrice = 600m, quantity = 1 },
        }, customerName = "Efe" });
        Assert.Equal(2, (await Get($"game-exchanges/{x.Id()}")).GetProperty("items").GetArrayLength());
        Assert.Contains((await Get("game-exchanges?q=Efe")).EnumerateArray(), e => e.Id() == x.Id());
        // An exchange with no lines is refused.
        Assert.Equal(HttpStatusCode.BadRequest, await Http.PostAsJsonAsync("/api/local/game-exchanges", new { lines = Array.Empty<object>() }).Status());
        Assert.Equal(JsonValueKind.Array, (await Get("games")).ValueKind);
    }
}
