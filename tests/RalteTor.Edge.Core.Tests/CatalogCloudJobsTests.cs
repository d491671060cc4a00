/*
 * Tests that a paired edge host settles catalog and tariff edits against a cloud stub. Each test
 * starts its own PairedHost and creates a row locally. It then waits with PairedHost.Until until
 * the sync loop has pushed that row, giving it a positive id or cloud revision 1. Next, a second
 * paired device posts a rival update straight to the stub with baseRevision 1, so the local edit
 * that follows is based on a stale revision and opens a conflict. Resolving that conflict with
 * keep-local must carry the local value to the stub, which the tests confirm by reading
 * stub/catalog. The last two tests check that a tariff's plan survives its first sync and that a
 * coupon pulled from config discounts a checkout.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core.Tests;

public sealed class CatalogCloudJobsTests
{
    [Fact]
    public async Task Edit_pushed_against_a_newer_cloud_revision_opens_a_conflict_that_keep_local_settles()
    {
        await using var h = await PairedHost.StartAsync();
        var cat = await h.Post("product-categories", new ProductCategoryDraft("Atıştırmalık"));
        var pub = cat.Str("publicId");
        // Picks this row out of the stub's catalog array by publicId. While the row has not
        // arrived, FirstOrDefault yields a default JsonElement whose ValueKind is Undefined, so
        // callers check the kind before reading properties.
        JsonElement Cloud(string list) => JsonDocument.Parse(list).RootElement.EnumerateArray().FirstOrDefault(e => e.Str("publicId") == pub);
        // Waits until the first push has landed at revision 1, so the rival update below, based on
        // revision 1, is current and the stub accepts it.
        await PairedHost.Until(async () => Cloud(await h.Stub.GetStringAsync("stub/catalog")) is { ValueKind: JsonValueKind.Object } e && e.GetProperty("revision").GetInt32() == 1);

        // Another till renames it in the cloud first.
        var other = await h.Stub.PostAsJsonAsync("api/edge/pair-with-account", new { email = "o@cafe.test", password = "pw", deviceName = "Kasa 2" }).Ok();
        // Sent with the second device's bearer token, so the cloud revision moves past the one
        // this till last saw.
        using var rename = new HttpRequestMessage(HttpMethod.Post, "api/edge/catalog/mutations")
        {
            Content = JsonContent.Create(new { entityType = "productCategory", publicId = pub, operationType = "update", baseRevision = 1, payload = new { name = "Cips" } }),
        };
        rename.Headers.Authorization = new AuthenticationHeaderValue("Bearer", other.Str("edgeToken"));
        (await h.Stub.SendAsync(rename)).EnsureSuccessStatusCode();

        // The accepted push gives the row its cloud id (a positive one, once the local row is rekeyed).
        long id = 0;
        // The assignment inside the lambda keeps the id from the latest poll; polling stops once
        // the row has a positive id.
        await PairedHost.Until(async () => (id = (await h.Get("product-categories/manage")).EnumerateArray().Single(c => c.Str("publicId") == pub).Id()) > 0);
        // This edit still rests on revision 1 while the cloud is now ahead, so the push comes back
        // as a conflict instead of being applied.
        await h.Http.PutAsJsonAsync($"/api/local/product-categories/{id}", new ProductCategoryDraft("Kuruyemiş")).Ok();
        long conflict = 0;
        // openConflictId may be missing or null before the refused push is recorded; only a number
        // ends the wait, and that number is kept for the lookups below.
        await PairedHost.Until(async () => (await h.Get("product-categories/manage")).EnumerateArray().Single(c => c.Id() == id)
            .TryGetProperty("openConflictId", out var x) && x.ValueKind == JsonValueKind.Number && (conflict = x.GetInt64()) > 0);
        // The conflict detail must carry the cloud-side name, showing that the rival value was
        // stored with it.
        Assert.Contains("Cips", (await h.Get($"catalog-conflicts/{conflict}")).ToString());

        // Keep-local must both push the local name to the cloud and leave no open conflicts
        // behind.
        await h.Post($"catalog-conflicts/{conflict}/resolve-keep-local");
        await PairedHost.Until(async () => Cloud(await h.Stub.GetStringAsync("stub/catalog")).Str("name") == "Kuruyemiş");
        Assert.Empty((await h.Get("catalog-conflicts")).EnumerateArray());
    }

    [Fact]
    public async Task Keep_local_on_a_product_scalar_conflict_carries_the_queued_recipe_edit_to_the_cloud()
    {
        await using var h = await PairedHost.StartAsync();
        var cat = (await h.Post("product-categories", new ProductCategoryDraft("İçecek"))).Str("publicId");
        // Products wait for their category to reach the cloud, one sync pass each.
        await PairedHost.Until(async () => (await h.Get("product-categories/manage")).EnumerateArray().Single(c => c.Str("publicId") == cat).Id() > 0);
        // Süt is flagged as an ingredient so it can stand as the recipe component added further
        // down.
        var milk = (await h.Post("products", new ProductDraft("Süt", cat, 10m, IsIngredient: true))).Str("publicId");
        var pub = (await h.Post("products", new ProductDraft("Latte", cat, 50m))).Str("publicId");
        JsonElement Cloud(string list) => JsonDocument.Parse(list).RootElement.EnumerateArray().FirstOrDefault(e => e.Str("publicId") == pub);
        long id = 0;
        await PairedHost.Until(async () => (id = (await h.Get("products/manage")).EnumerateArray().Single(p => p.Str("publicId") == pub).Id()) > 0);

        // Another till renames it in the cloud first.
        var other = await h.Stub.PostAsJsonAsync("api/edge/pair-with-account", new { email = "o@cafe.test", password = "pw", deviceName = "Kasa 2" }).Ok();
        // Renames only; the price stays as it was in the cloud, yet the local price edit below is
        // still listed among the conflicting fields.
        using var rename = new HttpRequestMessage(HttpMethod.Post, "api/edge/catalog/mutations")
        {
            Content = JsonContent.Create(new { entityType = "product", publicId = pub, operationType = "update", baseRevision = 1, payload = new { name = "Latte Büyük" } }),
        };
        rename.Headers.Authorization = new AuthenticationHeaderValue("Bearer", other.Str("edgeToken"));
        (await h.Stub.SendAsync(rename)).EnsureSuccessStatusCode();

        // This till edits the price and sets a recipe, both on the old revision.
        await h.Http.PutAsJsonAsync($"/api/local/products/{id}", new ProductDraft("Latte", cat, 60m)).Ok();
        // Recipe line of 0.2 of the ingredient, posted after the price edit and also based on the
        // stale revision.
        await h.Post($"products/{id}/recipe", new { lines = new[] { new { componentPublicId = milk, quantity = 0.2m } } });
        long conflict = 0;
        await PairedHost.Until(async () => (await h.Get("products/manage")).EnumerateArray().Single(p => p.Id() == id)
            .TryGetProperty("openConflictId", out var x) && x.ValueKind == JsonValueKind.Number && (conflict = x.GetInt64()) > 0);
        // The conflict lists only scalars; the recipe edit is queued behind it.
        Assert.Equal("""["name","price"]""", (await h.Get($"catalog-conflicts/{conflict}")).GetProperty("summary").Str("conflictingFields"));

        await h.Post($"catalog-conflicts/{conflict}/resolve-keep-local");
        // The cloud row gains recipe lines only once keep-local has let the queued recipe edit
        // through; the first line must name the ingredient.
        await PairedHost.Until(async () => Cloud(await h.Stub.GetStringAsync("stub/catalog")).TryGetProperty("lines", out var l) && l[0].Str("componentPublicId") == milk);
    }

    [Fact]
    public async Task Tariff_edit_refused_by_a_newer_cloud_revision_reaches_the_cloud_after_keep_local()
    {
        await using var h = await PairedHost.StartAsync();
        var pub = (await h.Post("tariffs", new TariffDraft("Gündüz", HourlyRate: 50m))).Str("publicId");
        JsonElement Cloud(string list) => JsonDocument.Parse(list).RootElement.EnumerateArray().FirstOrDefault(e => e.Str("publicId") == pub);
        long id = 0;
        await PairedHost.Until(async () => (id = (await h.Get("tariffs/manage")).EnumerateArray().Single(t => t.Str("publicId") == pub).Id()) > 0);

        // Another till renames it in the cloud first.
        var other = await h.Stub.PostAsJsonAsync("api/edge/pair-with-account", new { email = "o@cafe.test", password = "pw", deviceName = "Kasa 2" }).Ok();
        // Tariffs use their own mutations endpoint, and the body carries an operationId rather
        // than an entityType.
        using var rename = new HttpRequestMessage(HttpMethod.Post, "api/edge/tariffs/mutations")
        {
            Content = JsonContent.Create(new { operationId = "o2", operationType = "update", publicId = pub, baseRevision = 1, payload = new { name = "Sabah" } }),
        };
        rename.Headers.Authorization = new AuthenticationHeaderValue("Bearer", other.Str("edgeToken"));
        (await h.Stub.SendAsync(rename)).EnsureSuccessStatusCode();

        // The local rename rests on revision 1 and is refused by the cloud, which now holds a
        // newer revision.
        await h.Http.PutAsJsonAsync($"/api/local/tariffs/{id}", new TariffDraft("Öğle", HourlyRate: 50m)).Ok();
        JsonElement conflict = default;
        // Tariff conflicts have their own list; since each test starts its own host, the first
        // entry is this tariff's conflict.
        await PairedHost.Until(async () => (conflict = (await h.Get("tariff-conflicts")).EnumerateArray().FirstOrDefault()).ValueKind == JsonValueKind.Object);
        await h.Post($"tariff-conflicts/{conflict.Id()}/resolve-keep-local");
        // Tariffs appear in the same stub/catalog listing, so the shared Cloud lookup finds them
        // by publicId.
        await PairedHost.Until(async () => Cloud(await h.Stub.GetStringAsync("stub/catalog")).Str("name") == "Öğle");
    }

    [Fact]
    public async Task Tariff_saved_with_its_plan_keeps_the_plan_after_its_first_sync()
    {
        await using var h = await PairedHost.StartAsync();
        // A Friday-evening plan (DayOfWeek 5, 18:00 to 22:59) priced at 90, above the 60 hourly
        // base rate.
        var pub = (await h.Post("tariffs", new TariffDraft("Akşam", HourlyRate: 60m,
            Schedules: [new TariffScheduleDraft("18:00:00", "22:59:00", 90m, DayOfWeek: 5)]))).Str("publicId");
        JsonElement t = default;
        // Waits for the first sync, shown by a positive id, and keeps the row; its plan must still
        // hold the 90 price afterwards.
        await PairedHost.Until(async () => (t = (await h.Get("tariffs/manage")).EnumerateArray().Single(x => x.Str("publicId") == pub)).Id() > 0);
        Assert.Equal(90m, t.GetProperty("schedules").EnumerateArray().Single().GetProperty("price").GetDecimal());
    }

    [Fact]
    public async Task Coupon_from_the_pulled_config_validates_and_discounts_the_checkout()
    {
        await using var h = await PairedHost.StartAsync();
        // Puts one fixed 15 coupon into the stub's config; the host only sees it after the pull on
        // the next line.
        await h.Stub.PostAsJsonAsync("stub/config", new { coupons = new[] { new { id = 9, code = "YAZ15", name = "Yaz", type = "fixed", value = 15m, isActive = true } } });
        await h.Post("config/pull");
        // The lower-case code must still match YAZ15 and yield the full fixed 15 on a 100 amount.
        Assert.Equal(15m, (await h.Post("coupons/validate", new { code = "yaz15", sessionAmount = 100m })).GetProperty("discount").GetDecimal());
        var id = (await h.Post("sessions", new { tableId = 1, tariffId = 1 })).Id();
        await h.Post("orders", new { tableId = 1, openedForSessionId = id, items = new[] { new { productId = 5, quantity = 2 } } });
        // The same coupon applied at close must show up as a 15 discountAmount on the closed
        // session.
        var closed = await h.Post($"sessions/{id}/close", new { paymentMethod = "cash", couponCode = "YAZ15" });
        Assert.Equal(15m, closed.GetProperty("discountAmount").GetDecimal());
    }
}
