/*
 * Exercises the core hosted by CoreFactory over real HTTP: startup on an empty database, the local
 * API gates, agent pairing with command delivery, and the checks on signed agent envelopes. Every
 * test in the class shares one CoreFactory through IClassFixture, so they share one temp root, one
 * SQLite file and one host. LocalApiGates deletes the credential it adds, in a finally block, so
 * the other tests still run without a login. The agent tests pair different station ids (7 and 8),
 * so their pairings and command queues stay apart.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using RalteTor.Edge.Agent;
using RalteTor.Edge.Agent.Protocol;
using RalteTor.Edge.Data;

namespace RalteTor.Edge.Core.Tests;

public sealed class CoreStartTests(CoreFactory core) : IClassFixture<CoreFactory>
{
    [Fact]
    public async Task StartsOnEmptyDatabaseAndAnswersHealth()
    {
        var health = await core.CreateClient().GetFromJsonAsync<JsonElement>("/health");
        Assert.True(health.GetProperty("ok").GetBoolean());
        Assert.False(string.IsNullOrEmpty(health.GetProperty("version").GetString()));
        // The database file appears under the factory's own temp root, which shows that startup
        // creates it on a fresh root.
        Assert.True(File.Exists(Path.Combine(core.Root, "Data", "raltetor.db")));
    }

    [Fact]
    public async Task LocalApiGates()
    {
        var http = core.CreateClient();
        // A route LocalPermissions does not know is refused, mapped or not.
        var unknown = await http.GetAsync("/api/local/no-such-route");
        // The body code separates this refusal from the remote-address refusal below, which is
        // only checked by status.
        Assert.Equal(HttpStatusCode.Forbidden, unknown.StatusCode);
        Assert.Contains("PERMISSION_POLICY_MISSING", await unknown.Content.ReadAsStringAsync());

        var remote = new HttpRequestMessage(HttpMethod.Get, "/api/local/status");
        // CoreFactory's startup filter turns this header into the connection's RemoteIpAddress, so
        // a non-loopback caller is refused even on a known route.
        remote.Headers.Add("X-Test-Remote", "192.168.1.20");
        Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(remote)).StatusCode);

        // Login is asked only once a credential exists.
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/api/local/roles")).StatusCode);
        using (var scope = core.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<EdgeDbContext>();
            var salt = Shared.PinHasher.NewSaltB64();
            // The hash is built with the same PinHasher the core uses at login, so "4321" must
            // verify against it.
            db.OverrideCredentials.Add(new SnapshotOverrideCredential { Id = 1, Name = "Ayşe", Role = "admin", PinHash = Shared.PinHasher.HashB64("4321", salt), PinSalt = salt });
            await db.SaveChangesAsync();
        }
        try
        {
            // With a credential stored, the same request without a token now gets 401 instead of
            // 200.
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/local/roles")).StatusCode);
            // A PIN login's token opens the gate on the next requests (one session store per process).
            var login = await (await http.PostAsJsonAsync("/api/local/auth/login", new { pin = "4321" })).Content.ReadFromJsonAsync<JsonElement>();
            var withToken = new HttpRequestMessage(HttpMethod.Get, "/api/local/roles");
            withToken.Headers.Add("X-Edge-Auth", login.GetProperty("token").GetString());
            Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(withToken)).StatusCode);
        }
        finally
        {
            // Cleanup runs even if an assertion fails, because the other tests in this class share
            // the database and expect no credentials.
            using var scope = core.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<EdgeDbContext>();
            db.OverrideCredentials.RemoveRange(db.OverrideCredentials);
            await db.SaveChangesAsync();
        }
    }

    [Fact]
    public async Task AgentPairsReportsStateAndReceivesTillCommandOnce()
    {
        var http = core.CreateClient();
        var agent = new EdgeAgentClient(http);
        // Pairing for station 7 returns the agent id and HMAC secret that sign every later
        // heartbeat and poll.
        var paired = await agent.PairAsync(7);
        Assert.True(await agent.HeartbeatAsync(paired.AgentId, paired.HmacSecret, 7, "idle"));

        var terminals = await http.GetFromJsonAsync<JsonElement>("/api/local/terminals");
        var row = terminals.EnumerateArray().Single(t => t.GetProperty("stationId").GetInt64() == 7);
        Assert.Equal("Paired", row.GetProperty("status").GetString());
        Assert.Equal(paired.AgentId, row.GetProperty("agentId").GetString());

        // Empty, then exactly one "unlock", then empty again: a queued command is handed out on
        // one poll only.
        Assert.Empty(await agent.PollAsync(paired.AgentId, paired.HmacSecret));
        var queued = await http.PostAsJsonAsync("/api/local/terminals/7/commands", new { kind = "unlock" });
        Assert.Equal(HttpStatusCode.OK, queued.StatusCode);
        var first = await agent.PollAsync(paired.AgentId, paired.HmacSecret);
        Assert.Equal("unlock", Assert.Single(first).Kind);
        Assert.Empty(await agent.PollAsync(paired.AgentId, paired.HmacSecret));

        // Opening and closing a session on the station's table unlocks, then locks, its PC.
        using (var scope = core.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<EdgeDbContext>();
            db.Tariffs.Add(new SnapshotTariff { Id = 1, Name = "Std", HourlyRate = 60, IsActive = true, Type = "hourly" });
            // Table id 7 matches the paired station id, which is how the session below reaches
            // this agent's PC.
            db.Tables.Add(new SnapshotTable { Id = 7, Name = "PC 7", IsActive = true, Status = "available", PublicId = "t7" });
            await db.SaveChangesAsync();
        }
        var open = await http.PostAsJsonAsync("/api/local/sessions", new { tableId = 7, tariffId = 1 });
        var id = (await open.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt64();
        Assert.Equal("unlock", Assert.Single(await agent.PollAsync(paired.AgentId, paired.HmacSecret)).Kind);
        Assert.True((await http.PostAsJsonAsync($"/api/local/sessions/{id}/close", new { paymentMethod = "cash" })).IsSuccessStatusCode);
        Assert.Equal("lock", Assert.Single(await agent.PollAsync(paired.AgentId, paired.HmacSecret)).Kind);
    }

    [Fact]
    public async Task AgentSignatureNonceAndClockAreChecked()
    {
        var http = core.CreateClient();
        var paired = await new EdgeAgentClient(http).PairAsync(8);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Env signs ts, nonce and an empty payload with the paired secret unless sig is given,
        // which lets a test send a forged signature.
        SignedEnvelope Env(long ts, string nonce, string? sig = null) =>
            new(paired.AgentId, ts, nonce, "", sig ?? HmacSigner.Sign(paired.HmacSecret, ts, nonce, ""));
        async Task<HttpStatusCode> Poll(SignedEnvelope env) => (await http.PostAsJsonAsync("/api/agent/poll", env)).StatusCode;

        var once = Env(now, "n-1");
        Assert.Equal(HttpStatusCode.OK, await Poll(once));
        // The same envelope sent again reuses nonce n-1 and is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, await Poll(once));
        Assert.Equal(HttpStatusCode.Unauthorized, await Poll(Env(now, "n-2", HmacSigner.Sign("wrong-secret", now, "n-2", ""))));
        // A timestamp 600 seconds old is refused; the test shows only that ten minutes is outside
        // the allowed skew.
        Assert.Equal(HttpStatusCode.Unauthorized, await Poll(Env(now - 600, "n-3")));
    }
}
