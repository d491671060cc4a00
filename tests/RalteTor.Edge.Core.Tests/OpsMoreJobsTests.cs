/*
 * Drives the activity log, the local assistant, receipt printing, station reprints and sales
 * reports over HTTP. It shares the OpsJobsTests host fixture and that fixture's settable clock.
 * The fixture's database outlives each test, so revenue checks read a baseline first and compare
 * differences rather than absolute totals. CounterSale creates and pays a one-item order with
 * tableId 0. Printer starts a loopback TCP listener that captures the bytes of one print job.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace RalteTor.Edge.Core.Tests;

/// Activity log, the local assistant, receipts, station reprint and the remaining reports through HTTP.
public sealed class OpsMoreJobsTests : IClassFixture<OpsJobsTests.Host>
{
    readonly OpsJobsTests.Host h;
    HttpClient Http => h.Http;
    public OpsMoreJobsTests(OpsJobsTests.Host host) => h = host;

    Task<JsonElement> Post(string path, object? body = null) => Http.PostAsJsonAsync("/api/local/" + path, body ?? new { }).Ok();
    Task<JsonElement> Get(string path) => Http.GetAsync("/api/local/" + path).Ok();
    /// <summary>
    /// Reads the named property as a decimal.
    /// </summary>
    static decimal D(JsonElement e, string p) => e.GetProperty(p).GetDecimal();

    async Task<JsonElement> CounterSale(string name, int quantity, decimal price)
    {
        var order = await Post("orders", new { tableId = 0, items = new[] { new { name, quantity, unitPrice = price } } });
        await Post($"orders/{order.Id()}/pay", new { method = "cash" });
        return order;
    }

    [Fact]
    public async Task Activity_log_lists_what_was_done()
    {
        var session = await Post("sessions", new { tableId = 3, tariffId = 1 });
        await Post($"sessions/{session.Id()}/cancel", new { reason = "yanlış masa" });
        var page = await Get("activity-logs?action=session.cancelled");
        // entityId is compared as text, so it matches the session id whether the log holds it as a
        // number or a string.
        var row = Assert.Single(page.GetProperty("items").EnumerateArray(), r => r.GetProperty("entityId").ToString() == session.Id().ToString());
        Assert.Contains("yanlış masa", row.Str("description"));
        // A search term that appears nowhere gives an empty page.
        Assert.Empty((await Get("activity-logs?search=hiçolmayan")).GetProperty("items").EnumerateArray());
    }

    [Fact]
    public async Task Assistant_summarises_and_answers_from_local_sales()
    {
        // The baseline is taken first because other tests using this fixture also record sales.
        var before = D((await Get("ai/summary")).GetProperty("insights").GetProperty("revenue"), "total");
        await CounterSale("Ayran", 7, 4m);
        var summary = await Get("ai/summary");
        // Seven at 4 each adds 28 to the revenue total.
        Assert.Equal(before + 28m, D(summary.GetProperty("insights").GetProperty("revenue"), "total"));
        Assert.Contains("Ayran (7)", summary.Str("text"));
        var top = await Post("ai/ask", new { question = "En çok satan ürünler hangileri?" });
        Assert.Contains("Ayran — 7 adet", top.Str("text"));
        var revenue = await Post("ai/ask", new { question = "Bugün ciro ne kadar?" });
        // The answer formats revenue with tr-TR grouping and two decimals, so 1234.5 appears as
        // 1.234,50.
        Assert.Contains((before + 28m).ToString("N2", new System.Globalization.CultureInfo("tr-TR")), revenue.Str("text"));
        // A whitespace-only question is refused.
        Assert.Equal(HttpStatusCode.BadRequest, await Http.PostAsJsonAsync("/api/local/ai/ask", new { question = " " }).Status());
    }

    static (TcpListener, Func<Task<string>>) Printer()
    {
        // Port 0 lets the OS pick a free port, which callers read back from LocalEndpoint.
        var printer = new TcpListener(IPAddress.Loopback, 0);
        printer.Start();
        return (printer, async () =>
        {
            // Accepts one connection, waiting at most 10 seconds, and reads until the app closes
            // it, so the returned text is the whole job.
            using var client = await printer.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
            using var bytes = new MemoryStream();
            await client.GetStream().CopyToAsync(bytes);
            return Encoding.UTF8.GetString(bytes.ToArray());
        });
    }

    /// <summary>
    /// Network printer settings pointing at a loopback port, with width 80 and escpos format.
    /// </summary>
    static object Setting(int port) => new { mode = "network", host = "127.0.0.1", port, width = 80, format = "escpos" };

    [Fact]
    public async Task Pre_bill_session_and_order_receipts_print_and_a_failed_station_ticket_reprints()
    {
        var (printer, job) = Printer();
        var port = ((IPEndPoint)printer.LocalEndpoint).Port;
        await Http.PutAsJsonAsync("/api/local/printer?role=receipt", Setting(port)).Ok();
        var session = await Post("sessions", new { tableId = 2, tariffId = 1 });
        async Task<string> Print(string path)
        {
            // The accept starts before the print request, so the app's connection is taken as soon
            // as it arrives.
            var sent = job();
            Assert.True((await Post(path)).GetProperty("printed").GetBoolean());
            return await sent;
        }
        Assert.Contains("M2", await Print($"sessions/{session.Id()}/prebill"));
        await Post($"sessions/{session.Id()}/close", new { paymentMethod = "cash" });
        Assert.Contains("M2", await Print($"sessions/{session.Id()}/receipt"));
        var order = await CounterSale("Simit", 1, 15m);
        Assert.Contains("Simit", await Print($"orders/{order.Id()}/receipt"));

        // Starting and then stopping a listener yields a port with nothing listening, so kitchen
        // printing to it fails.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var deadPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        await Http.PutAsJsonAsync("/api/local/printer?role=kitchen", Setting(deadPort)).Ok();
        // This item carries a product id; the test expects it to raise a kitchen station ticket
        // that then fails on the dead port.
        var ticketOrder = await Post("orders", new { tableId = 0, items = new[] { new { productId = 1L, name = "Tost", quantity = 1, unitPrice = 50m } } });
        JsonElement failure = default;
        // Polls up to 100 times at 100 ms (about 10 seconds) for the failure whose subject names
        // this order as #id.
        for (var i = 0; i < 100 && failure.ValueKind == JsonValueKind.Undefined; i++, await Task.Delay(100))
            failure = (await Get("printer/station-failures")).EnumerateArray().FirstOrDefault(f => f.Str("subject").Contains($"#{ticketOrder.Id()}"));
        Assert.NotEqual(JsonValueKind.Undefined, failure.ValueKind);

        await Http.PutAsJsonAsync("/api/local/printer?role=kitchen", Setting(port)).Ok();
        // With the kitchen role pointed back at the live listener, the reprint sends the failed
        // ticket there.
        Assert.Contains("Tost", await Print($"printer/station-failures/{failure.Id()}/reprint"));
        Assert.DoesNotContain((await Get("printer/station-failures")).EnumerateArray(), f => f.Id() == failure.Id());
        // A reprinted failure is removed, so a second reprint gets 404.
        Assert.Equal(HttpStatusCode.NotFound, await Http.PostAsync($"/api/local/printer/station-failures/{failure.Id()}/reprint", null).Status());
        printer.Stop();
    }

    [Fact]
    public async Task Period_product_table_hour_discount_and_quick_sale_reports_match_what_was_sold()
    {
        // Taken from the fixture clock's local date and used as both start and end of the
        // day-range reports.
        var day = h.Clock.GetLocalNow().ToString("yyyy-MM-dd");
        async Task<decimal[]> Totals() => new[]
        {
            D((await Get("reports/weekly")).GetProperty("totals"), "totalRevenue"),
            D((await Get("reports/monthly")).GetProperty("totals"), "totalRevenue"),
            (await Get("reports/hourly?days=1")).EnumerateArray().Sum(b => D(b, "revenue")),
            D((await Get($"reports/discounts?start={day}&end={day}")).GetProperty("totals"), "total"),
            D((await Get($"reports/discounts?start={day}&end={day}")).GetProperty("totals"), "manual"),
        };
        var before = await Totals();
        // The session is opened with the clock an hour back, and the clock is moved forward again
        // before closing, so the session covers an hour.
        h.Clock.Now = h.Clock.Now.AddMinutes(-60);
        var session = await Post("sessions", new { tableId = 4, tariffId = 1 });
        h.Clock.Now = h.Clock.Now.AddMinutes(60);
        var bill = await Post($"sessions/{session.Id()}/close",
            new { paymentMethod = "cash", discount = new { amount = 10m, reason = "dost", rolePermit = true } });
        Assert.Equal(10m, D(bill, "discountAmount"));
        var order = await CounterSale("Gazoz", 3, 6m);
        var after = await Totals();

        var billed = D(bill, "paidAmount");
        // Weekly and monthly grow by the session bill plus the 18 counter sale, hourly by the bill
        // alone, and both discount figures by the 10 given. With a bill of 40, the differences
        // would read 58, 58, 40, 10, 10.
        Assert.Equal(new[] { billed + 18m, billed + 18m, billed, 10m, 10m }, after.Zip(before, (a, b) => a - b));
        var table = Assert.Single((await Get("reports/top-tables?days=1")).EnumerateArray(), t => t.GetProperty("tableId").GetInt64() == 4);
        Assert.Equal(billed, D(table, "revenue"));
        var product = Assert.Single((await Get($"reports/products?start={day}&end={day}")).EnumerateArray(), p => p.Str("name") == "Gazoz");
        // Three at 6 each gives 18.
        Assert.Equal((3, 18m), (product.GetProperty("quantity").GetInt32(), D(product, "total")));
        Assert.Equal(18m, D((await Get("reports/recent-quick-sales?limit=5")).EnumerateArray().Single(q => q.Id() == order.Id()), "total"));
        Assert.Equal(JsonValueKind.Array, (await Get("reports/staff")).ValueKind);
    }
}
