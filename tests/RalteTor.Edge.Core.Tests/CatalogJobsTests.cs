/*
 * Integration tests that drive Core's local catalog API over HTTP: tariffs and their weekly plans,
 * sync conflicts, categories, products with recipes, stock, promotions and customer campaigns. The
 * CatalogApi extensions wrap each call. Ok asserts a success status and returns the parsed JSON
 * root, Status returns only the code for expected failures, and Id and Str read fields. Tests
 * chain calls, feeding ids and publicIds from earlier responses into later URLs and bodies.
 * Conflict tests skip the sync engine: Seed inserts conflict rows straight into the database, and
 * the tests then resolve them through the API.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core.Tests;

/// Calls shared by the catalog and customer job tests: a response must succeed and its JSON body is returned.
static class CatalogApi
{
    /// <summary>
    /// The body is read before the assert so that a failure message shows both the code and the
    /// server's text, for example "400 {...}". Clone detaches the returned element from the
    /// JsonDocument, so callers can keep it after this method returns.
    /// </summary>
    public static async Task<JsonElement> Ok(this Task<HttpResponseMessage> call)
    {
        using var r = await call;
        var body = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {body}");
        return JsonDocument.Parse(body).RootElement.Clone();
    }

    /// <summary>
    /// Used where a call is expected to fail. It skips Ok's success assert and only disposes the
    /// response and hands back its code.
    /// </summary>
    public static async Task<HttpStatusCode> Status(this Task<HttpResponseMessage> call)
    {
        using var r = await call;
        return r.StatusCode;
    }

    public static long Id(this JsonElement e) => e.GetProperty("id").GetInt64();
    public static string Str(this JsonElement e, string name) => e.GetProperty(name).ToString();
}

/// <summary>
/// IClassFixture gives every test in this class one shared CoreFactory and therefore one shared
/// server state. Tests therefore create their own rows and find them by id or name, never assuming
/// an empty catalog. The seeded conflict ids 501 and 601 must stay distinct from anything else
/// these tests insert.
/// </summary>
public sealed class CatalogJobsTests(CoreFactory core) : IClassFixture<CoreFactory>
{
    readonly HttpClient http = core.CreateClient();

    [Fact]
    public async Task Tariff_week_plan_edit_switch_duplicate_archive_and_rates()
    {
        // The tariff is created with a base rate of 100. The schedules PUT then replaces its plan
        // with one slot on day 5, from 18:00 to 22:59, priced at 150.
        var id = (await http.PostAsJsonAsync("/api/local/tariffs", new TariffDraft("Standart", HourlyRate: 100m)).Ok()).Id();
        var t = await http.PutAsJsonAsync($"/api/local/tariffs/{id}/schedules",
            new { schedules = new[] { new TariffScheduleDraft("18:00:00", "22:59:00", 150m, DayOfWeek: 5) } }).Ok();
        Assert.Single(t.GetProperty("schedules").EnumerateArray());
        t = await http.PutAsJsonAsync($"/api/local/tariffs/{id}", new TariffDraft("Standart+", HourlyRate: 120m)).Ok();
        Assert.Equal("Standart+", t.Str("name"));
        Assert.Single(t.GetProperty("schedules").EnumerateArray());
        Assert.Equal("false", (await http.PostAsync($"/api/local/tariffs/{id}/deactivate", null).Ok()).Str("isActive").ToLower());
        Assert.Equal("true", (await http.PostAsync($"/api/local/tariffs/{id}/activate", null).Ok()).Str("isActive").ToLower());

        var rate = (await http.GetAsync("/api/local/tariff-rates").Ok()).EnumerateArray().Single(r => r.Id() == id);
        var friday = rate.GetProperty("week").EnumerateArray().Single(d => d.GetProperty("dayOfWeek").GetInt32() == 5);
        var cell = friday.GetProperty("cells")[19];
        Assert.Equal(150m, cell.GetProperty("price").GetDecimal());
        Assert.True(cell.GetProperty("isSurcharge").GetBoolean() && cell.GetProperty("fromSchedule").GetBoolean());

        // The duplicate gets a new id and carries the source's one schedule slot with it.
        var copy = await http.PostAsJsonAsync($"/api/local/tariffs/{id}/duplicate", new { name = "Kopya" }).Ok();
        Assert.NotEqual(id, copy.Id());
        Assert.Single(copy.GetProperty("schedules").EnumerateArray());
        // Once archived, the tariff rejects edits with 400. The manage list is then checked for
        // the copy, which stays editable.
        Assert.True((await http.PostAsync($"/api/local/tariffs/{id}/archive", null).Ok()).GetProperty("archived").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, await http.PutAsJsonAsync($"/api/local/tariffs/{id}", new TariffDraft("X", HourlyRate: 1m)).Status());
        var manage = await http.GetAsync("/api/local/tariffs/manage").Ok();
        Assert.Contains(manage.EnumerateArray(), m => m.Id() == copy.Id());
    }

    /// <summary>
    /// Seed opens its own DI scope, so the DbContext it uses is separate from the ones the server's
    /// requests use. The rows are saved before the scope is disposed.
    /// </summary>
    async Task Seed(Action<EdgeDbContext> add)
    {
        using var scope = core.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<EdgeDbContext>();
        add(db);
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task Tariff_conflict_resolved_as_copy_once()
    {
        // The seeded conflict links to this tariff by both its publicId and its id. Its remote
        // snapshot names the tariff "Bulut" with rate 90, against the local "Yerel" with rate 70.
        var t = await http.PostAsJsonAsync("/api/local/tariffs", new TariffDraft("Yerel", HourlyRate: 70m)).Ok();
        // What the sync engine stores when the cloud answers a push with a newer revision.
        await Seed(db => db.TariffSyncConflicts.Add(new TariffSyncConflict { Id = 501, TariffPublicId = t.Str("publicId"), LocalTariffId = t.Id(),
            RemoteRevision = 3, LocalSnapshotJson = "{}", RelatedOperationIdsJson = "[]", ConflictingFieldsJson = """["name","hourlyRate"]""",
            DetectedSource = "push", RemoteSnapshotJson = """{"tariff":{"name":"Bulut","hourlyRate":90},"schedules":[]}""", DetectedAt = DateTimeOffset.UtcNow }));
        // This must match the Id given to the seeded row above.
        const long cid = 501;
        // While the conflict is open, the manage list reports this tariff's syncState as
        // "conflict".
        Assert.Equal("conflict", (await http.GetAsync("/api/local/tariffs/manage").Ok()).EnumerateArray().Single(x => x.Id() == t.Id()).Str("syncState"));
        await http.GetAsync($"/api/local/tariff-conflicts/{cid}").Ok();
        // After resolving as a copy, the manage list holds both the remote snapshot's name and the
        // local name with the " (kopya)" suffix. A second resolution of the same conflict is then
        // refused with 400.
        await http.PostAsync($"/api/local/tariff-conflicts/{cid}/resolve-as-copy", null).Ok();
        var names = (await http.GetAsync("/api/local/tariffs/manage").Ok()).EnumerateArray().Select(x => x.Str("name")).ToList();
        Assert.Contains("Bulut", names);
        Assert.Contains("Yerel (kopya)", names);
        Assert.Equal(HttpStatusCode.BadRequest, await http.PostAsync($"/api/local/tariff-conflicts/{cid}/resolve-keep-local", null).Status());
    }

    [Fact]
    public async Task Emptying_a_plan_needs_the_clear_flag()
    {
        // The tariff starts with one night slot from 00:00 to 05:59, so that emptying its plan is
        // a real change.
        var id = (await http.PostAsJsonAsync("/api/local/tariffs", new TariffDraft("Gece", HourlyRate: 80m,
            Schedules: [new TariffScheduleDraft("00:00:00", "05:59:00", 60m)])).Ok()).Id();
        var url = $"/api/local/tariffs/{id}/schedules";
        // An empty list alone is rejected. Only the explicit clear flag lets the plan be wiped, as
        // the request on the next line shows.
        Assert.Equal(HttpStatusCode.BadRequest, await http.PutAsJsonAsync(url, new { schedules = Array.Empty<object>() }).Status());
        var t = await http.PutAsJsonAsync(url, new { schedules = Array.Empty<object>(), clear = true }).Ok();
        Assert.Empty(t.GetProperty("schedules").EnumerateArray());
    }

    [Fact]
    public async Task Category_and_product_with_recipe_edit_and_switch()
    {
        // Products refer to their category by its publicId, not by its numeric id.
        var cat = await http.PostAsJsonAsync("/api/local/product-categories", new ProductCategoryDraft("İçecek")).Ok();
        var catPub = cat.Str("publicId");
        // Milk is marked as an ingredient that tracks stock, which makes it usable as a recipe
        // component for the latte.
        var milk = await http.PostAsJsonAsync("/api/local/products", new ProductDraft("Süt", catPub, 10m, IsIngredient: true, TracksStock: true)).Ok();
        var latte = (await http.PostAsJsonAsync("/api/local/products", new ProductDraft("Latte", catPub, 50m)).Ok()).Id();
        var p = await http.PostAsJsonAsync($"/api/local/products/{latte}/recipe",
            new { Lines = new[] { new { ComponentPublicId = milk.Str("publicId"), Quantity = 0.2m } } }).Ok();
        Assert.Single(p.GetProperty("recipe").EnumerateArray());
        // The edit changes name and price, and the response shows the new price of 60.
        p = await http.PutAsJsonAsync($"/api/local/products/{latte}", new ProductDraft("Latte XL", catPub, 60m)).Ok();
        Assert.Equal(60m, p.GetProperty("price").GetDecimal());
        Assert.False((await http.PostAsync($"/api/local/products/{latte}/deactivate", null).Ok()).GetProperty("isActive").GetBoolean());
        Assert.True((await http.PostAsync($"/api/local/products/{latte}/activate", null).Ok()).GetProperty("isActive").GetBoolean());
        // Only a success status is checked here, not what the retry does.
        await http.PostAsync($"/api/local/products/{latte}/retry-sync", null).Ok();
        Assert.Contains((await http.GetAsync("/api/local/products/manage").Ok()).EnumerateArray(), x => x.Str("name") == "Latte XL");

        // The category is renamed and then deactivated. Its manage list still includes the
        // inactive row, found by id.
        var c = await http.PutAsJsonAsync($"/api/local/product-categories/{cat.Id()}", new ProductCategoryDraft("Sıcak İçecek")).Ok();
        Assert.Equal("Sıcak İçecek", c.Str("name"));
        Assert.False((await http.PostAsync($"/api/local/product-categories/{cat.Id()}/deactivate", null).Ok()).GetProperty("isActive").GetBoolean());
        await http.PostAsync($"/api/local/product-categories/{cat.Id()}/retry-sync", null).Ok();
        Assert.Contains((await http.GetAsync("/api/local/product-categories/manage").Ok()).EnumerateArray(), x => x.Id() == cat.Id());
    }

    [Fact]
    public async Task Category_conflict_takes_the_cloud_version()
    {
        var cat = await http.PostAsJsonAsync("/api/local/product-categories", new ProductCategoryDraft("Atıştırmalık")).Ok();
        // The remote snapshot holds the category under the "productCategory" key with the name
        // "Cips". The manage row then exposes this conflict's id as openConflictId.
        await Seed(db => db.CatalogSyncConflicts.Add(new CatalogSyncConflict { Id = 601, EntityType = "productCategory", EntityPublicId = cat.Str("publicId"),
            LocalEntityId = cat.Id(), RemoteRevision = 4, LocalSnapshotJson = "{}", RelatedOperationIdsJson = "[]", ConflictingFieldsJson = """["name"]""",
            DetectedSource = "push", RemoteSnapshotJson = """{"productCategory":{"name":"Cips"}}""", DetectedAt = DateTimeOffset.UtcNow }));
        Assert.Equal(601, (await http.GetAsync($"/api/local/product-categories/manage").Ok()).EnumerateArray().Single(c => c.Id() == cat.Id()).GetProperty("openConflictId").GetInt64());
        await http.GetAsync("/api/local/catalog-conflicts/601").Ok();
        // Accepting the remote version replaces the local name "Atıştırmalık" with the snapshot's
        // "Cips".
        await http.PostAsync("/api/local/catalog-conflicts/601/resolve-accept-remote", null).Ok();
        Assert.Equal("Cips", (await http.GetAsync($"/api/local/product-categories/manage").Ok()).EnumerateArray().Single(c => c.Id() == cat.Id()).Str("name"));
    }

    /// <summary>
    /// Creates a category and returns its publicId, which is what ProductDraft takes.
    /// </summary>
    async Task<string> Category(string name) =>
        (await http.PostAsJsonAsync("/api/local/product-categories", new ProductCategoryDraft(name)).Ok()).Str("publicId");

    [Fact]
    public async Task A_product_cannot_be_its_own_recipe_component()
    {
        // A recipe line that names the product's own publicId is rejected with 400.
        var p = await http.PostAsJsonAsync("/api/local/products", new ProductDraft("Döngü", await Category("Tatlı"), 5m)).Ok();
        Assert.Equal(HttpStatusCode.BadRequest, await http.PostAsJsonAsync($"/api/local/products/{p.Id()}/recipe",
            new { lines = new[] { new { componentPublicId = p.Str("publicId"), quantity = 1m } } }).Status());
    }

    [Fact]
    public async Task Stock_entry_adjust_and_movements()
    {
        // The product must track stock for the entry and adjust calls to apply to it.
        var id = (await http.PostAsJsonAsync("/api/local/products", new ProductDraft("Kola", await Category("Soğuk"), 30m, TracksStock: true)).Ok()).Id();
        await http.PostAsJsonAsync("/api/local/stock/entry", new StockEntryRequest(id, 10m, 12m)).Ok();
        // The stock reads 7 right after an entry of 10 or more, so the adjust sets the counted
        // level rather than adding 7. The entry and the adjust each leave one movement, which is
        // the count of two checked below.
        var row = await http.PostAsJsonAsync("/api/local/stock/adjust", new StockAdjustRequest(id, 7m, "sayım")).Ok();
        Assert.Equal(7m, row.GetProperty("stock").GetDecimal());
        Assert.Contains((await http.GetAsync("/api/local/stock").Ok()).EnumerateArray(),
            s => s.GetProperty("productId").GetInt64() == id && s.GetProperty("stock").GetDecimal() == 7m);
        Assert.Equal(2, (await http.GetAsync($"/api/local/stock/movements?productId={id}").Ok()).GetArrayLength());
    }

    [Fact]
    public async Task Promotion_and_campaign_create_edit_switch()
    {
        // The promotion's value is edited from 10 to 15. After deactivation it still shows in the
        // manage list.
        var promo = (await http.PostAsJsonAsync("/api/local/promotions", new PromotionDraft("Hafta içi", Value: 10m)).Ok()).Id();
        Assert.Equal(15m, (await http.PutAsJsonAsync($"/api/local/promotions/{promo}", new PromotionDraft("Hafta içi", Value: 15m)).Ok()).GetProperty("value").GetDecimal());
        Assert.False((await http.PostAsync($"/api/local/promotions/{promo}/deactivate", null).Ok()).GetProperty("isActive").GetBoolean());
        await http.PostAsync($"/api/local/promotions/{promo}/retry-sync", null).Ok();
        Assert.Contains((await http.GetAsync("/api/local/promotions/manage").Ok()).EnumerateArray(), x => x.Id() == promo);

        // The `with` expression copies this draft and changes only DiscountPercent for the PUT, so
        // the name and the 22:00–23:59 window stay the same.
        var draft = new CustomerCampaignDraft("Gece", DiscountPercent: 10m, StartTime: "22:00", EndTime: "23:59");
        var camp = (await http.PostAsJsonAsync("/api/local/customer-campaigns", draft).Ok()).Id();
        Assert.Equal(20m, (await http.PutAsJsonAsync($"/api/local/customer-campaigns/{camp}", draft with { DiscountPercent = 20m }).Ok())
            .GetProperty("discountPercent").GetDecimal());
        Assert.False((await http.PostAsync($"/api/local/customer-campaigns/{camp}/deactivate", null).Ok()).GetProperty("isActive").GetBoolean());
        Assert.True((await http.PostAsync($"/api/local/customer-campaigns/{camp}/activate", null).Ok()).GetProperty("isActive").GetBoolean());
        Assert.Contains((await http.GetAsync("/api/local/customer-campaigns/manage").Ok()).EnumerateArray(), x => x.Id() == camp);
    }
}
