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
        JsonElement Cloud(string list) => JsonDocument.Parse(list).RootElement.EnumerateArray().FirstOrDefault(e => e.Str("publicId") == pub);
        await PairedHost.Until(async () => Cloud(await h.Stub.GetStringAsync("stub/catalog")) is { ValueKind: JsonValueKind.Object } e && e.GetProperty("revision").GetInt32() == 1);

        // Another till renames it in the cloud first.
        var other = await h.Stub.PostAsJsonAsync("api/edge/pair-with-account", new { email = "o@cafe.test", password = "pw", deviceName = "Kasa 2" }).Ok();
        using var rename = new HttpRequestMessage(HttpMethod.Post, "api/edge/catalog/mutations")
        {
            Content = JsonContent.Create(new { entityType = "productCategory", publicId = pub, operationType = "update", baseRevision = 1, payload = new { name = "Cips" } }),
        };
        rename.Headers.Authorization = new AuthenticationHeaderValue("Bearer", other.Str("edgeToken"));
        (await h.Stub.SendAsync(rename)).EnsureSuccessStatusCode();

        // The accepted push gives the row its cloud id (a positive one, once the local row is rekeyed).
        long id = 0;
        await PairedHost.Until(async () => (id = (await h.Get("product-categories/manage")).EnumerateArray().Single(c => c.Str("publicId") == pub).Id()) > 0);
        await h.Http.PutAsJsonAsync($"/api/local/product-categories/{id}", new ProductCategoryDraft("Kuruyemiş")).Ok();
        long conflict = 0;
        await PairedHost.Until(async () => (await h.Get("product-categories/manage")).EnumerateArray().Single(c => c.Id() == id)
            .TryGetProperty("openConflictId", out var x) && x.ValueKind == JsonValueKind.Number && (conflict = x.GetInt64()) > 0);
        Assert.Contains("Cips", (await h.Get($"catalog-conflicts/{conflict}")).ToString());

        await h.Post($"catalog-conflicts/{conflict}/resolve-keep-local");
        await PairedHost.Until(async () => Cloud(await h.Stub.GetStringAsync("stub/catalog")).Str("name") == "Kuruyemiş");
        Assert.Empty((await h.Get("catalog-conflicts")).EnumerateArray());
    }
}
