extern alias cloudstub;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using cloudstub::RalteTor.Edge.CloudStub;
using RalteTor.Edge.Data;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.Core.Tests;

/// Cloud jobs through Core's HTTP API against the cloud stand-in (run in-process), one fresh host each.
public sealed class CloudJobsTests
{
    const string Email = "owner@cafe.test", Password = "pw";
    /// <summary>
    /// Base64 image data sent as a support attachment. The thumbnail request expects image/png
    /// back.
    /// </summary>
    const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

    /// <summary>
    /// Owns everything one test needs. StartAsync must run before App, Http or Stub are used, since
    /// they are assigned there.
    /// </summary>
    sealed class Host : IAsyncDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free loopback port, so tests running side by side do not
        /// clash. The bound address is read from Cloud.Urls after the app starts.
        /// </summary>
        public readonly WebApplication Cloud = StubApp.Build(["--urls", "http://127.0.0.1:0"]);
        /// <summary>
        /// A fresh CoreFactory per host, not a class fixture, so one test's state does not carry
        /// into another's.
        /// </summary>
        public readonly CoreFactory Core = new();
        public WebApplicationFactory<Program> App = null!;
        public HttpClient Http = null!, Stub = null!;
        /// <summary>
        /// The public half is handed to Core as Update:PublicKeyPem. The update test signs Package
        /// with the private half.
        /// </summary>
        public readonly RSA Key = RSA.Create(2048);
        /// <summary>
        /// Random package bytes. The manifest reports their SHA-256 and length on each request.
        /// </summary>
        public readonly byte[] Package = RandomNumberGenerator.GetBytes(512);
        /// <summary>
        /// The manifest route reads this field on every request, so assigning it between downloads
        /// changes the signature Core sees. It starts empty.
        /// </summary>
        public string Signature = "";

        public static async Task<Host> StartAsync()
        {
            var h = new Host();
            // The release manifest and package are served by the cloud stand-in too.
            h.Cloud.MapGet("/updates/manifest.json", (HttpContext ctx) => Results.Json(new
            {
                schema = "1", releases = new[] { new { version = "9.9.9", channel = "stable", url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/updates/package.zip",
                    sha256 = Convert.ToHexString(SHA256.HashData(h.Package)), signature = h.Signature, sizeBytes = h.Package.Length } },
            }));
            h.Cloud.MapGet("/updates/package.zip", () => Results.Bytes(h.Package));
            await h.Cloud.StartAsync();
            // The trailing slash lets the config values below be built by concatenation, for
            // example url + "updates/manifest.json".
            var url = h.Cloud.Urls.First() + "/";
            h.Stub = new HttpClient { BaseAddress = new Uri(url) };
            // Tenant name "Kafe Yıldız" is the value the branding check later reads back from Core
            // after a config pull.
            await h.Stub.PostAsJsonAsync("stub/accounts", new { email = Email, password = Password, tenantId = 7, tenantName = "Kafe Yıldız", branchId = 1 });
            // WithWebHostBuilder makes a derived factory whose settings override Core's
            // configuration. Requests and Db go through App, not through Core itself.
            h.App = h.Core.WithWebHostBuilder(b => b.UseSetting("Cloud:BaseUrl", url)
                .UseSetting("Update:ManifestUrl", url + "updates/manifest.json").UseSetting("Update:PublicKeyPem", h.Key.ExportSubjectPublicKeyInfoPem()));
            h.Http = h.App.CreateClient();
            return h;
        }

        /// <summary>
        /// The anonymous type's names are written in camelCase, so StationName goes out as an empty
        /// "stationName".
        /// </summary>
        public async Task Pair() =>
            Assert.True((await Http.PostAsJsonAsync("/api/local/cloud/pair", new { StationName = "", username = Email, password = Password, Name = "Kasa 1" }).Ok())
                .GetProperty("ok").GetBoolean());

        /// <summary>
        /// The scope comes from App's services, the configured app's, so reads see the same
        /// database Core's requests write.
        /// </summary>
        public async Task<T> Db<T>(Func<EdgeDbContext, Task<T>> read)
        {
            using var scope = App.Services.CreateScope();
            return await read(scope.ServiceProvider.GetRequiredService<EdgeDbContext>());
        }

        public async ValueTask DisposeAsync()
        {
            await App.DisposeAsync();
            await Core.DisposeAsync();
            await Cloud.DisposeAsync();
        }
    }

    /// <summary>
    /// Polls up to 60 times, 500 ms apart, for about 30 seconds in all. It then asserts one final
    /// call, so a timeout fails on that last check. done may run many times and must not change
    /// state.
    /// </summary>
    static async Task Until(Func<Task<bool>> done)
    {
        for (var i = 0; i < 60 && !await done(); i++) await Task.Delay(500);
        Assert.True(await done());
    }

    [Fact]
    public async Task Pair_pull_config_push_outbox_apply_command_unpair()
    {
        await using var h = await Host.StartAsync();
        // A wrong password still answers with a success status, but with ok set to false.
        var refused = await h.Http.PostAsJsonAsync("/api/local/cloud/pair", new { username = Email, password = "wrong" }).Ok();
        Assert.False(refused.GetProperty("ok").GetBoolean());
        await h.Pair();

        Assert.Contains("/auth/exchange#t=", (await h.Http.PostAsync("/api/local/panel/ticket", null).Ok()).Str("url"));
        await h.Stub.PostAsJsonAsync("stub/config", new { settings = new { revision = 1, businessDayStartHour = 6 } });
        await h.Http.PostAsync("/api/local/config/pull", null).Ok();
        Assert.Equal("Kafe Yıldız", (await h.Http.GetAsync("/api/local/branding/status").Ok()).Str("tenantName"));
        // The pulled business day reaches the reports' day cut-over that the UI reads from /diag.
        Assert.Equal(6, (await h.Http.GetAsync("/api/local/diag").Ok()).GetProperty("timeZone").GetProperty("businessDayStartHour").GetInt32());
        // The stand-in's licence always refuses, and the till shows it so.
        var license = (await h.Http.GetAsync("/api/local/license-status").Ok()).GetProperty("licenseStatus");
        Assert.False(license.GetProperty("accessValid").GetBoolean());

        // Enqueue only adds the outbox row to the context, so SaveChanges must follow in the same
        // scope. Its count is returned to fit Db's Func shape.
        await h.Db(async db => { OutboxWriter.Enqueue(db, "ev-1", "node.test", new { a = 1 }); return await db.SaveChangesAsync(); });
        await h.Http.PostAsync("/api/local/sync/now", null).Ok();
        Assert.True(await h.Db(db => db.Outbox.AnyAsync(o => o.EventType == "node.test" && o.SyncedAt != null)));
        Assert.Contains("node.test", await h.Stub.GetStringAsync("stub/events"));

        // The sync worker runs from the start and applies what the cloud queued.
        await h.Stub.PostAsJsonAsync("stub/commands", new { id = 1, kind = "config.refresh", payloadJson = "{}" });
        // No manual sync is made here, so the command only reaches the inbox through the
        // background worker. Until waits for it.
        await Until(() => h.Db(db => db.Inbox.AnyAsync(m => m.Kind == "config.refresh")));

        // Before unpairing, ev-2 is queued and left unsent. A plain unpair then answers
        // requiresForce, and only force = true unpairs, after which diag reports paired as false.
        var unpair = (bool force) => h.Http.PostAsJsonAsync("/api/local/cloud/unpair", new { force }).Ok();
        await h.Db(async db => { OutboxWriter.Enqueue(db, "ev-2", "node.test", new { a = 2 }); return await db.SaveChangesAsync(); });
        Assert.True((await unpair(false)).GetProperty("requiresForce").GetBoolean());
        Assert.True((await unpair(true)).GetProperty("ok").GetBoolean());
        Assert.False((await h.Http.GetAsync("/api/local/diag").Ok()).GetProperty("cloud").GetProperty("paired").GetBoolean());
    }

    [Fact]
    public async Task Status_and_diagnostics()
    {
        await using var h = await Host.StartAsync();
        // On a fresh, unpaired host nothing is queued, yet diag already reports mode "cloud" and
        // no pending migrations.
        Assert.Equal(0, (await h.Http.GetAsync("/api/local/status").Ok()).GetProperty("pendingOutbox").GetInt32());
        var diag = await h.Http.GetAsync("/api/local/diag").Ok();
        Assert.Equal("cloud", diag.GetProperty("cloud").Str("mode"));
        Assert.Equal(0, diag.GetProperty("schema").GetProperty("pendingMigrations").GetInt32());
        Assert.Equal(JsonValueKind.Array, (await h.Http.GetAsync("/api/local/diag/errors?take=5").Ok()).ValueKind);
    }

    [Fact]
    public async Task Staff_roles_login_settings_module_gate_data_reset_logout()
    {
        await using var h = await Host.StartAsync();
        await h.Pair();
        // Builds a credential the way the cloud would send it: a new salt each time, with the PIN
        // hashed by the same PinHasher Core checks against.
        object Cred(long id, string name, string role, string pin)
        {
            var salt = PinHasher.NewSaltB64();
            return new { id, name, role, roleSlug = role, canDiscount = true, pinSalt = salt, pinHash = PinHasher.HashB64(pin, salt) };
        }
        // Staff and the panel's module switches come with the config pull.
        await h.Stub.PostAsJsonAsync("stub/config", new
        {
            overrideCredentials = new[] { Cred(1, "Sahip", "admin", "1234"), Cred(2, "Ali", "cashier", "5678") },
            settings = new { revision = 1, modules = new { device_rental = false } },
        });
        await h.Http.PostAsync("/api/local/config/pull", null).Ok();
        // The config pull creates staff, but listing them still needs a login, so the request gets
        // 401.
        Assert.Equal(HttpStatusCode.Unauthorized, await h.Http.GetAsync("/api/local/staff").Status());

        // A PIN that matches no staff gets a success status with ok set to false. PIN 1234 belongs
        // to the admin created above.
        Assert.False((await h.Http.PostAsJsonAsync("/api/local/auth/login", new { pin = "0000" }).Ok()).GetProperty("ok").GetBoolean());
        var login = await h.Http.PostAsJsonAsync("/api/local/auth/login", new { pin = "1234" }).Ok();
        Assert.True(login.GetProperty("isAdmin").GetBoolean());
        h.Http.DefaultRequestHeaders.Add("X-Edge-Auth", login.Str("token"));

        Assert.Contains("Ali", (await h.Http.GetAsync("/api/local/staff").Ok()).ToString());
        // The rename is checked straight in the OverrideCredentials table, not through the API.
        await h.Http.PostAsJsonAsync("/api/local/staff/2", new { name = "Ali Veli" }).Ok();
        Assert.Equal("Ali Veli", await h.Db(db => db.OverrideCredentials.Where(c => c.Id == 2).Select(c => c.Name).SingleAsync()));
        await h.Http.PostAsJsonAsync("/api/local/roles/cashier/permissions", new { keys = new[] { "session.close" } }).Ok();
        Assert.Contains("session.close", (await h.Http.GetAsync("/api/local/roles").Ok()).ToString());

        // With device_rental off, the module's routes answer 403 with MODULE_DISABLED. The next
        // config, sent with revision 2, turns it on, and after a pull the same route succeeds.
        var rentals = await h.Http.GetAsync("/api/local/rentals/unpaid");
        Assert.Equal(HttpStatusCode.Forbidden, rentals.StatusCode);
        Assert.Contains("MODULE_DISABLED", await rentals.Content.ReadAsStringAsync());
        await h.Stub.PostAsJsonAsync("stub/config", new { settings = new { revision = 2, modules = new { device_rental = true } } });
        await h.Http.PostAsync("/api/local/config/pull", null).Ok();
        await h.Http.GetAsync("/api/local/rentals/unpaid").Ok();

        await h.Http.PostAsJsonAsync("/api/local/settings", new { changes = new { receipt_footer_message = "İyi oyunlar" } }).Ok();
        Assert.Contains("İyi oyunlar", (await h.Http.GetAsync("/api/local/settings").Ok()).ToString());

        // The pattern is set by giving the cashier's PIN 5678. Logging in with the pattern alone
        // then yields the cashier role.
        Assert.True((await h.Http.PostAsJsonAsync("/api/local/auth/pattern/set", new { pin = "5678", pattern = "1-2-3-6-9" }).Ok()).GetProperty("ok").GetBoolean());
        var byPattern = await h.Http.PostAsJsonAsync("/api/local/auth/pattern/login", new { pattern = "1-2-3-6-9" }).Ok();
        Assert.Equal("cashier", byPattern.Str("role"));

        var reset = (string password) => h.Http.PostAsJsonAsync("/api/local/data-reset",
            new { ownerEmail = Email, ownerPassword = password, managerPin = "1234", confirmationId = "r-1" }).Ok();
        Assert.False((await reset("wrong")).GetProperty("ok").GetBoolean());
        Assert.False(string.IsNullOrEmpty((await reset(Password)).Str("resetId")));
        // The sync worker pulls the reset command, clears the till's data and acknowledges it.
        await Until(async () => (await h.Stub.GetStringAsync("stub/resets")).Contains("\"applied\""));

        await h.Http.PostAsync("/api/local/auth/logout", null).Ok();
        Assert.Equal(HttpStatusCode.Unauthorized, await h.Http.GetAsync("/api/local/staff").Status());
    }

    [Fact]
    public async Task Support_ticket_reply_with_image_rating_and_notifications()
    {
        await using var h = await Host.StartAsync();
        await h.Pair();
        // The attachment limits come with the config pull. The reply below sends one png image,
        // within them.
        await h.Stub.PostAsJsonAsync("stub/config", new { supportAttachments = new { maxPerMessage = 3, maxPerTicket = 10, maxBytes = 1_000_000, maxLongEdge = 4096, formats = new[] { "png", "jpeg" } } });
        await h.Http.PostAsync("/api/local/config/pull", null).Ok();

        await h.Stub.PostAsJsonAsync("stub/tickets", new
        {
            id = 9001, localUuid = "", status = "closed", category = "bug", priority = "normal", subject = "Eski", canRate = true,
            messages = new[] { new { id = 9002, authorType = "support", persona = "Destek", body = "Çözüldü", createdAt = DateTimeOffset.UtcNow } },
        });
        await h.Http.PostAsJsonAsync("/api/local/support", new { Category = "bug", Priority = "normal", Subject = "Yazıcı basmıyor", Body = "Fiş çıkmıyor.", ClientRequestId = "t-1" }).Ok();
        await h.Http.PostAsync("/api/local/sync/now", null).Ok();
        var ticket = (await h.Http.GetAsync("/api/local/support").Ok()).GetProperty("items").EnumerateArray().Single(t => t.Str("subject") == "Yazıcı basmıyor");
        var id = ticket.GetProperty("cloudId").GetInt64();

        var image = new[] { new { DataBase64 = Png } };
        await h.Http.PostAsJsonAsync($"/api/local/support/{id}/reply", new { Body = "Ekran görüntüsü", ClientRequestId = "r-1", Attachments = image }).Ok();
        var messages = (await h.Http.GetAsync($"/api/local/support/{id}").Ok()).GetProperty("messages");
        // The reply's message is the last in the list, and its first attachment is the image just
        // sent.
        var attachment = messages[messages.GetArrayLength() - 1].GetProperty("attachments")[0].Id();
        var thumb = await h.Http.GetAsync($"/api/local/support/{id}/attachments/{attachment}/thumbnail");
        Assert.Equal("image/png", thumb.Content.Headers.ContentType?.MediaType);

        Assert.True((await h.Http.GetAsync("/api/local/support/notifications").Ok()).GetProperty("unreadCount").GetInt32() > 0);
        // The first rating of ticket 9001 is stored and echoed back as 5. A second rating of the
        // same ticket gets 409.
        Assert.Equal(5, (await h.Http.PostAsJsonAsync("/api/local/support/9001/rating", new { rating = 5, comment = "Teşekkürler" }).Ok()).GetProperty("rating").GetInt32());
        Assert.Equal(HttpStatusCode.Conflict, await h.Http.PostAsJsonAsync("/api/local/support/9001/rating", new { rating = 4 }).Status());
    }

    /// <summary>
    /// CallerFilePath supplies this source file's compile-time path. Two levels up from its folder
    /// is the repository root, so this only works where the source tree exists at run time.
    /// </summary>
    static string Repo([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));

    [Fact]
    public async Task Update_check_download_verify_and_hand_to_install_host()
    {
        await using var h = await Host.StartAsync();
        // These are default, machine-level locations, which is why the finally block deletes the
        // stage directory, journal state and log.
        var paths = UpdateStagePaths.Default;
        var journal = new UpdateInstallJournal();
        // PATH is process-wide. It is saved here and restored in finally, and the
        // stubs/PowerShellStub folder is put first so its powershell.exe is found ahead of the
        // real one.
        var path = Environment.GetEnvironmentVariable("PATH");
        // The powershell.exe stand-in takes the host program's place through PATH.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo(), "stubs", "PowerShellStub") + Path.PathSeparator + path);
        try
        {
            Assert.True((await h.Http.PostAsync("/api/local/update/check-now", null).Ok()).GetProperty("accepted").GetBoolean());
            // A package whose signature does not verify is not staged.
            h.Signature = Convert.ToBase64String(new byte[256]);
            // A base64 signature not made by Key over Package fails verification, so nothing is
            // staged.
            Assert.False((await h.Http.PostAsync("/api/local/update/download", null).Ok()).GetProperty("staged").GetBoolean());
            // A PKCS#1 v1.5 SHA-256 signature over the exact package bytes, which the next
            // manifest request hands to Core.
            h.Signature = Convert.ToBase64String(h.Key.SignData(h.Package, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            Assert.True((await h.Http.PostAsync("/api/local/update/download", null).Ok()).GetProperty("staged").GetBoolean());

            var status = await h.Http.GetAsync("/api/local/update/status").Ok();
            Assert.Equal("9.9.9", status.GetProperty("staged").Str("targetVersion"));
            // The whole status JSON is the failure message, so a refusal shows its reason.
            Assert.True(status.GetProperty("installNow").GetProperty("available").GetBoolean(), status.ToString());
            // 202 means the install is started in the background. The test then waits until the
            // log for 9.9.9 records a launch with -File, and checks that -AttemptMarker was passed
            // too.
            var install = await h.Http.PostAsJsonAsync("/api/local/update/install-now", new { initiator = "cashier", confirmOpenSessions = true });
            Assert.Equal(HttpStatusCode.Accepted, install.StatusCode);
            var log = journal.LogPathFor("9.9.9");
            await Until(() => Task.FromResult(File.Exists(log) && File.ReadAllText(log).Contains("-File")));
            Assert.Contains("-AttemptMarker", File.ReadAllText(log));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            // Staging and the journal write to default locations, so these are cleaned up whether
            // the test passed or not.
            if (Directory.Exists(paths.StageDirectory)) Directory.Delete(paths.StageDirectory, true);
            File.Delete(journal.StatePath);
            File.Delete(journal.LogPathFor("9.9.9"));
        }
    }
}
