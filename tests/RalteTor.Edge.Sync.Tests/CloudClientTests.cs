/*
 * Runs HttpCloudClient against StubApp hosted in-process, so pairing, config pull, event push,
 * commands, catalog mutations and remote session close all go over real HTTP. The admin client
 * seeds the app through routes under stub/. The cloud client sends through EdgeAuthHandler, which
 * reads the token from the shared EdgeTokenStore. xUnit makes a new instance per test, so each
 * test starts its own app with one seeded account and has no token until it pairs.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using RalteTor.Edge.CloudStub;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Sync.Tests;

/// <summary>
/// The real HttpCloudClient, joined with EdgeAuthHandler and EdgeTokenStore, against the cloud
/// stand-in started in-process on a free loopback port.
/// </summary>
public sealed class CloudClientTests : IAsyncLifetime
{
    private WebApplication _stub = null!;
    private string _base = "";
    private HttpClient _admin = null!;
    /// <summary>
    /// The store is shared with EdgeAuthHandler, so SetCache after pairing authenticates every
    /// later call made through _cloud.
    /// </summary>
    private readonly EdgeTokenStore _tokens = new();
    private HttpCloudClient _cloud = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port; the real address is known only after StartAsync,
        // so Urls.First() is read afterwards.
        _stub = StubApp.Build(["--urls", "http://127.0.0.1:0"]);
        await _stub.StartAsync();
        _base = _stub.Urls.First();
        // The trailing slash makes relative paths such as stub/accounts append to the base rather
        // than replace its last segment.
        _admin = new HttpClient { BaseAddress = new Uri(_base + "/") };
        await _admin.PostAsJsonAsync("stub/accounts", new { email = "owner@cafe.test", password = "s3cret", tenantId = 7, tenantName = "Cafe", branchId = 3 });
        var http = new HttpClient(new EdgeAuthHandler(_tokens) { InnerHandler = new HttpClientHandler() }) { BaseAddress = new Uri(_base + "/") };
        _cloud = new HttpCloudClient(http);
    }

    public async Task DisposeAsync() => await _stub.DisposeAsync();

    private async Task PairAsync()
    {
        var pair = await _cloud.PairWithAccountAsync(_base, "owner@cafe.test", "s3cret", "Kasa 1");
        Assert.True(pair.Ok);
        _tokens.SetCache(pair.EdgeToken!);
    }

    [Fact]
    public async Task Pairing_then_config_pull_and_event_push()
    {
        var pair = await _cloud.PairWithAccountAsync(_base, "owner@cafe.test", "s3cret", "Kasa 1");
        Assert.Equal((true, 7L, "Cafe", "Kasa 1", 3L), (pair.Ok, pair.TenantId, pair.TenantName, pair.DeviceName, pair.BranchId));
        _tokens.SetCache(pair.EdgeToken!);

        await _admin.PostAsJsonAsync("stub/config", new { maxDiscountPercent = 25 });
        // A null ETag asks for the full config, and sending back the returned ETag yields
        // NotModified.
        var pulled = await _cloud.PullConfigAsync(null);
        Assert.Equal(25m, pulled.Snapshot.MaxDiscountPercent);
        Assert.False(pulled.Snapshot.LicenseStatus!.AccessValid);
        Assert.True((await _cloud.PullConfigAsync(pulled.Snapshot.ETag)).NotModified);

        var sale = new EdgeEventDto("order.paid", "evt-1", DateTimeOffset.UtcNow, 3, "{\"total\":40}");
        var first = await _cloud.PushEventsAsync([sale]);
        // Resending evt-1 returns the same CloudId, and an empty idempotency key is refused. The
        // app records only one event.
        var again = await _cloud.PushEventsAsync([sale, sale with { IdempotencyKey = "" }]);
        Assert.True(first[0].Accepted);
        Assert.Equal(first[0].CloudId, again[0].CloudId);
        Assert.False(again[1].Accepted);
        Assert.Single(await _admin.GetFromJsonAsync<List<object>>("stub/events") ?? []);
    }

    [Fact]
    public async Task Missing_or_expired_token_is_refused()
    {
        // Before pairing, and again after the tokens are expired, PullCommandsAsync throws
        // HttpRequestException with status 401 rather than returning a result.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => _cloud.PullCommandsAsync(0));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

        await PairAsync();
        await _admin.PostAsJsonAsync("stub/commands", new { id = 5, kind = "refresh", payloadJson = "{}" });
        Assert.Equal("refresh", Assert.Single(await _cloud.PullCommandsAsync(0)).Kind);

        await _admin.PostAsync("stub/tokens/expire", null);
        refused = await Assert.ThrowsAsync<HttpRequestException>(() => _cloud.PullCommandsAsync(5));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public async Task Offline_and_refusals_become_results()
    {
        // Nothing answers on loopback port 1 here, and pairing turns that into status 0 with error
        // "offline". A wrong password comes back as 401 with the server's message.
        var offline = await _cloud.PairWithAccountAsync("http://127.0.0.1:1", "owner@cafe.test", "s3cret", "Kasa 1");
        Assert.Equal((false, 0, "offline"), (offline.Ok, offline.StatusCode, offline.Error));
        var wrong = await _cloud.PairWithAccountAsync(_base, "owner@cafe.test", "nope", "Kasa 1");
        Assert.Equal((false, 401, "E-posta veya şifre hatalı."), (wrong.Ok, wrong.StatusCode, wrong.Error));

        await PairAsync();
        // The catalog holds revision 4 for p-1, so an update based on revision 3 comes back as
        // Conflict with 409 revision_conflict.
        await _admin.PostAsJsonAsync("stub/catalog", new { entityType = "product", publicId = "p-1", id = 90, revision = 4 });
        var stale = await _cloud.MutateCatalogAsync(new CatalogMutationRequestDto("op-1", "product", "update", "p-1", 90, 3, "{\"name\":\"Çay\"}"));
        Assert.Equal((CatalogMutationOutcome.Conflict, 409, "revision_conflict"), (stale.Outcome, stale.StatusCode, stale.ErrorCode));
    }

    [Fact]
    public async Task Remote_close_bills_the_session_once()
    {
        await PairAsync();
        await _admin.PostAsJsonAsync("stub/sessions", new { cloudSessionId = 12, tableId = 4, customerName = "Ali", durationMinutes = 60, currentAmount = 120m, isPaused = false });
        Assert.Equal(12, Assert.Single(await _cloud.GetActiveSessionsAsync()).CloudSessionId);

        // Every call reuses the id close-1 and a 10 percent discount.
        RemoteCloseCommand Close(decimal gross) => new("close-1", 4, "discount", 1, gross, null, DiscountPercent: 10);
        // A gross of 100 disagrees with the session's current 120, so the close is refused with
        // 409 AMOUNT_CHANGED.
        var changed = await _cloud.CloseSessionAsync(12, Close(100m));
        Assert.Equal((false, 409, "AMOUNT_CHANGED"), (changed.Ok, changed.StatusCode, changed.Code));

        // With the matching 120 the close succeeds, and 10 percent off gives 108. Repeating it
        // returns Replayed, and the session is no longer active.
        var closed = await _cloud.CloseSessionAsync(12, Close(120m));
        Assert.Equal((true, "discount", 120m, 108m, false), (closed.Ok, closed.CloseKind, closed.Gross, closed.Net, closed.Replayed));
        Assert.True((await _cloud.CloseSessionAsync(12, Close(120m))).Replayed);
        Assert.Empty(await _cloud.GetActiveSessionsAsync());
    }
}
