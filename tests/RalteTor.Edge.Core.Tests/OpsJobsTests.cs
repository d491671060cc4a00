/*
 * One Host fixture serves every test in the class, so sessions, orders, shifts and tournaments
 * pile up across tests. For this reason the report test reads totals as deltas against an earlier
 * read, and each test uses its own tables. Host replaces TimeProvider with a settable clock, so
 * tests move time by assigning Clock.Now. It also seeds a tariff, four tables and a kitchen
 * product straight into EdgeDbContext before any request. Post and Get prefix /api/local/. The
 * staff-filter test starts its own PairedHost to pull PIN credentials, and the printer test
 * listens on a loopback TcpListener that stands in as a network printer.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core.Tests;

/// Shifts, cash, expenses, reports, printing, alarm sound and tournaments through HTTP.
public sealed class OpsJobsTests : IClassFixture<OpsJobsTests.Host>
{
    /// <summary>
    /// Created once for the whole class by xUnit; Dispose tears down the factory and with it the
    /// app and its database.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public readonly SessionJobsTests.Clock Clock = new();
        public readonly CoreFactory Core = new();
        public readonly HttpClient Http;
        public Host()
        {
            // The client and the seeding scope both come from the derived factory, so both see the
            // Clock registration made here.
            var app = Core.WithWebHostBuilder(b => b
                .ConfigureTestServices(s => s.AddSingleton<TimeProvider>(Clock)));
            Http = app.CreateClient();
            using var scope = app.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<EdgeDbContext>();
            // Tariff 1 bills 60 an hour, so a session left open for 60 minutes on it should cost
            // about 60.
            db.Tariffs.Add(new SnapshotTariff { Id = 1, Name = "Std", HourlyRate = 60, IsActive = true, Type = "hourly" });
            for (var i = 1; i <= 4; i++)
                db.Tables.Add(new SnapshotTable { Id = i, Name = $"M{i}", IsActive = true, Status = "available", PublicId = $"t{i}" });
            // PrepStation kitchen is what makes an order of this product print a kitchen ticket in
            // the printer test.
            db.Products.Add(new SnapshotProduct { Id = 1, Name = "Tost", Price = 50, IsActive = true, PrepStation = "kitchen" });
            db.SaveChanges();
        }
        public void Dispose() => Core.Dispose();
    }

    readonly Host h;
    HttpClient Http => h.Http;
    public OpsJobsTests(Host host) => h = host;

    /// <summary>
    /// A missing body is sent as an empty JSON object, never as no content.
    /// </summary>
    Task<JsonElement> Post(string path, object? body = null) => Http.PostAsJsonAsync("/api/local/" + path, body ?? new { }).Ok();
    Task<JsonElement> Get(string path) => Http.GetAsync("/api/local/" + path).Ok();
    static decimal D(JsonElement e, string p) => e.GetProperty(p).GetDecimal();

    [Fact]
    public async Task Shift_opens_moves_cash_pays_an_expense_hands_over_and_closes()
    {
        // Opening float 100 starts the drawer arithmetic checked below.
        var shift = await Post("shifts", new { cashier = "Ali", openingFloat = 100m });
        var key = Guid.NewGuid().ToString("N");
        await Post($"shifts/{shift.Id()}/cash", new { amount = 50m, type = "in", reason = "manuel", idempotencyKey = key });
        // The same idempotencyKey is sent twice, so the 50 cash-in must count only once.
        await Post($"shifts/{shift.Id()}/cash", new { amount = 50m, type = "in", reason = "manuel", idempotencyKey = key });
        var expense = await Post("expenses", new { category = "Genel", title = "Çay", amount = 20m, incurredAt = (DateTimeOffset?)null,
            idempotencyKey = Guid.NewGuid().ToString("N"), paidFromDrawer = true });
        Assert.Contains((await Get("expenses")).EnumerateArray(), e => e.Id() == expense.Id());
        // Expected cash 130 = 100 float + 50 cash in, counted once + 0 − 20 tea expense paid from
        // the drawer; a double-counted cash-in would give 180.
        Assert.Equal(130m, D(await Get("shifts/current"), "expectedCash"));

        // Handover closes the first shift at a counted 130 and opens the next one for the incoming
        // cashier with a 130 float.
        var next = await Post($"shifts/{shift.Id()}/handover", new { countedCash = 130m, incomingName = "Veli", openingFloat = 130m });
        Assert.Equal("Veli", next.Str("openedBy"));
        var closed = await Post($"shifts/{next.Id()}/close", new { countedCash = 125m });
        // Counting 125 against the expected 130 gives a variance of 125 − 130 = −5.
        Assert.Equal(-5m, D(closed, "variance"));
        Assert.Equal(130m, D(await Get($"shifts/{shift.Id()}"), "countedCash"));
        Assert.Equal(2, (await Get($"shifts/{shift.Id()}/movements")).GetArrayLength());
        // After deletion the expense must vanish from the list.
        await Http.DeleteAsync($"/api/local/expenses/{expense.Id()}");
        Assert.DoesNotContain((await Get("expenses")).EnumerateArray(), e => e.Id() == expense.Id());
    }

    [Fact]
    public async Task Day_report_totals_match_a_closed_session_and_a_counter_sale()
    {
        // Day string taken from the fake clock so the range queries cover the day the sessions
        // were stamped with.
        var day = h.Clock.GetLocalNow().ToString("yyyy-MM-dd");
        // Baseline read, needed because earlier tests may already have closed sessions on this
        // shared host.
        var before = await Get("reports/summary");
        var session = await Post("sessions", new { tableId = 1, tariffId = 1 });
        h.Clock.Now = h.Clock.Now.AddMinutes(60);
        var bill = await Post($"sessions/{session.Id()}/close", new { paymentMethod = "cash" });
        // tableId 0 is a counter sale with no session: 2 × 5 = 10, paid by card on the next line.
        var order = await Post("orders", new { tableId = 0, items = new[] { new { name = "Su", quantity = 2, unitPrice = 5m } } });
        await Post($"orders/{order.Id()}/pay", new { method = "card" });

        // Expected new revenue is the session bill plus the 10 counter sale.
        var sold = D(bill, "totalAmount") + 10m;
        var summary = await Get("reports/summary");
        Assert.Equal(1, summary.GetProperty("closedSessions").GetInt32() - before.GetProperty("closedSessions").GetInt32());
        Assert.Equal(sold, D(summary, "revenue") - D(before, "revenue"));
        var range = await Get($"reports/range?start={day}&end={day}");
        Assert.Equal(D(summary, "billedRevenue"), D(range.GetProperty("totals"), "totalRevenue"));
        Assert.Contains((await Get($"reports/sessions?start={day}&end={day}")).EnumerateArray(), r => r.Id() == session.Id());
        Assert.Contains((await Get($"reports/quick-sales?start={day}&end={day}")).EnumerateArray(), r => r.Id() == order.Id());
        Assert.Contains((await Get("reports/recent-closed?limit=5")).EnumerateArray(), r => r.Id() == session.Id());
        // An unknown kind value must be refused with 400 rather than ignored.
        Assert.Equal(HttpStatusCode.BadRequest, await Http.GetAsync($"/api/local/reports/range?start={day}&kind=nope").Status());
    }

    [Fact]
    public async Task Table_report_counts_the_time_a_transfer_carried_from_that_table()
    {
        var day = h.Clock.GetLocalNow().ToString("yyyy-MM-dd");
        var source = await Post("sessions", new { tableId = 3, tariffId = 1 });
        var target = await Post("sessions", new { tableId = 4, tariffId = 1 });
        // Both sessions run an hour before source hands its time over to target.
        h.Clock.Now = h.Clock.Now.AddMinutes(60);
        await Post($"sessions/{source.Id()}/transfer-to", new { targetSessionId = target.Id() });
        await Post($"sessions/{target.Id()}/close", new { paymentMethod = "cash" });
        // Filters on table 3 even though the paid close happened on table 4; the carried time must
        // still count toward table 3.
        var range = await Get($"reports/range?start={day}&end={day}&tableId=3");
        Assert.True(D(range.GetProperty("totals"), "totalRevenue") > 0m);
    }

    [Fact]
    public async Task Staff_filter_finds_a_session_under_the_cashier_who_opened_it_and_the_one_who_closed_it()
    {
        // Uses its own paired host because staff PINs reach the edge only through a config pull.
        await using var p = await PairedHost.StartAsync();
        // Builds a credential row whose hash PinHasher makes from the PIN and a fresh salt, so a
        // login with that PIN can succeed.
        object Cred(long id, string name, string pin)
        {
            var salt = PinHasher.NewSaltB64();
            return new { id, name, role = "admin", roleSlug = "admin", canDiscount = true, pinSalt = salt, pinHash = PinHasher.HashB64(pin, salt) };
        }
        await p.Stub.PostAsJsonAsync("stub/config", new { overrideCredentials = new[] { Cred(1, "Sahip", "1234"), Cred(2, "Ali", "5678") } });
        await p.Post("config/pull");
        var ali = p.App.CreateClient();
        // Logs in with Ali's PIN and sends the returned token in X-Edge-Auth on every later
        // request of this client.
        ali.DefaultRequestHeaders.Add("X-Edge-Auth", (await ali.PostAsJsonAsync("/api/local/auth/login", new { pin = "5678" }).Ok()).Str("token"));
        var session = await p.Post("sessions", new { tableId = 1, tariffId = 1 });
        // Opened through the host's default client but closed by Ali, so filtering by either staff
        // id must find the session.
        await ali.PostAsJsonAsync($"/api/local/sessions/{session.Id()}/close", new { paymentMethod = "cash" }).Ok();
        var day = DateTime.Now.ToString("yyyy-MM-dd");
        foreach (var staff in new[] { 1, 2 })
            Assert.Contains((await p.Get($"reports/sessions?start={day}&end={day}&staffId={staff}")).EnumerateArray(), r => r.Id() == session.Id());
    }

    [Fact]
    public async Task Printer_settings_send_the_test_receipt_and_a_kitchen_ticket_to_a_network_printer()
    {
        // Port 0 lets the OS pick a free port, read back on the next line and handed to the
        // printer setting.
        var printer = new TcpListener(IPAddress.Loopback, 0);
        printer.Start();
        var port = ((IPEndPoint)printer.LocalEndpoint).Port;
        // Accepts one connection and reads until the sender closes it, so the result is the whole
        // print job.
        async Task<byte[]> Job()
        {
            using var client = await printer.AcceptTcpClientAsync();
            using var bytes = new MemoryStream();
            await client.GetStream().CopyToAsync(bytes);
            return bytes.ToArray();
        }
        // The accept is started before the test print is requested so the connection has a
        // listener waiting.
        var job = Job();
        var setting = new { mode = "network", host = "127.0.0.1", port, width = 80, format = "escpos" };
        Assert.Equal(port, (await Http.PutAsJsonAsync("/api/local/printer?role=receipt", setting).Ok()).GetProperty("port").GetInt32());
        Assert.Equal(port, (await Get("printer?role=receipt")).GetProperty("port").GetInt32());
        var test = await Post("printer/test?role=receipt", setting);
        Assert.True(test.GetProperty("printed").GetBoolean());
        var sent = await job.WaitAsync(TimeSpan.FromSeconds(10));
        // The job must begin with byte 0x1B, the ESC that starts ESC/POS commands, since the
        // format is escpos.
        Assert.Equal(0x1B, sent[0]);

        job = Job();
        await Http.PutAsJsonAsync("/api/local/printer?role=kitchen", setting).Ok();
        // Product 1 is a kitchen item, so this counter order must send a ticket naming Tost to the
        // kitchen printer.
        await Post("orders", new { tableId = 0, items = new[] { new { productId = 1L, name = "Tost", quantity = 2, unitPrice = 50m } } });
        Assert.Contains("Tost", Encoding.UTF8.GetString(await job.WaitAsync(TimeSpan.FromSeconds(10))));
        printer.Stop();
        // An unknown printer role must be refused with 400.
        Assert.Equal((int)HttpStatusCode.BadRequest, (int)await Http.PutAsJsonAsync("/api/local/printer?role=nope", setting).Status());
    }

    [Fact]
    public async Task Alarm_sound_is_saved_and_a_bad_volume_is_refused()
    {
        var saved = await Http.PutAsJsonAsync("/api/local/alarm-sound", new { expirySound = "bell", warningSound = "siren", volume = 70, repeat = true }).Ok();
        Assert.Equal("bell", saved.Str("expirySound"));
        var read = await Get("alarm-sound");
        Assert.Equal(70, read.GetProperty("volume").GetInt32());
        Assert.Equal("siren", read.Str("warningSound"));
        // A volume of 5 is refused with 422, and the next read shows the stored volume is still
        // 70.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, await Http.PutAsJsonAsync("/api/local/alarm-sound", new { volume = 5 }).Status());
        Assert.Equal(70, (await Get("alarm-sound")).GetProperty("volume").GetInt32());
    }

    [Fact]
    public async Task Tournament_registers_brackets_plays_and_pays_the_prize()
    {
        // Entry fee 100 with a 20 percent house cut.
        var t = await Post("tournaments", new { name = "FIFA", game = "FC", format = "single_elimination", entryFee = 100m, houseCutPercent = 20m });
        foreach (var name in new[] { "A", "B" })
            await Post($"tournaments/{t.Id()}/participants", new { name });
        // With two players the bracket has one match, read as the first entry on the next line.
        await Post($"tournaments/{t.Id()}/generate-bracket");
        var match = (await Get($"tournaments/{t.Id()}")).GetProperty("matches")[0];
        await Post($"tournaments/matches/{match.Id()}/assign-table", new { tableId = 2 });
        // 3–1 makes A the winner; a second score on the finished match is refused.
        await Post($"tournaments/matches/{match.Id()}/score", new { score1 = 3, score2 = 1 });
        Assert.Equal(HttpStatusCode.BadRequest, await Http.PostAsJsonAsync($"/api/local/tournaments/matches/{match.Id()}/score", new { score1 = 1, score2 = 3 }).Status());
        var detail = await Get($"tournaments/{t.Id()}");
        Assert.Equal("A", detail.Str("winnerName"));
        var winner = detail.GetProperty("participants").EnumerateArray().Single(p => p.Str("name") == "A");
        Assert.True((await Post($"tournaments/participants/{winner.Id()}/pay-prize")).GetProperty("prizePaid").GetBoolean());
        // A second payout of the same prize must be refused.
        Assert.Equal(HttpStatusCode.BadRequest, await Http.PostAsync($"/api/local/tournaments/participants/{winner.Id()}/pay-prize", null).Status());
        Assert.Contains((await Get("tournaments")).EnumerateArray(), x => x.Id() == t.Id());
    }

    [Fact]
    public async Task Tournament_player_joining_after_a_removal_gets_a_free_seed_and_a_bracket_place()
    {
        var t = await Post("tournaments", new { name = "Kupa", game = "FC", format = "single_elimination", entryFee = 50m });
        var removed = await Post($"tournaments/{t.Id()}/participants", new { name = "A" });
        foreach (var name in new[] { "B", "C" })
            await Post($"tournaments/{t.Id()}/participants", new { name });
        // A is removed after B and C joined, freeing the seed A held before D joins.
        await Http.DeleteAsync($"/api/local/tournaments/participants/{removed.Id()}");
        await Post($"tournaments/{t.Id()}/participants", new { name = "D" });
        var seeds = (await Get($"tournaments/{t.Id()}")).GetProperty("participants").EnumerateArray().Select(p => p.GetProperty("seed").GetInt32());
        // Three players must hold three different seeds, so D may not take a seed already held by
        // B or C.
        Assert.Equal(3, seeds.Distinct().Count());
        var matches = (await Post($"tournaments/{t.Id()}/generate-bracket")).GetProperty("matches").EnumerateArray();
        var seated = matches.SelectMany(m => new[] { m.Str("participant1Name"), m.Str("participant2Name") });
        // Each remaining player must be placed in some match of the generated bracket.
        Assert.All(new[] { "B", "C", "D" }, name => Assert.Contains(name, seated));
    }
}
