// Stand-in for the RalteTor cloud server (the /api/edge/* back office), which is not part of this
// repo. It answers every call of HttpCloudClient (RalteTor.Edge.Sync) under the same paths, verbs and JSON shapes,
// from what it is sent and what it keeps in memory (StubStore). Pairing hands out an edge token that
// every later /api/edge call must carry as "Authorization: Bearer" (EdgeAuthHandler sends it); a
// missing, unknown, revoked or expired token gets 401. The licence it reports in the config pull is
// always inactive: this stand-in never grants a licence or subscription.
//
// Start:  dotnet run --project stubs/CloudStub -- --urls http://127.0.0.1:9480
// The edge reaches it only through the base URL given at pairing (e.g. http://127.0.0.1:9480).
//
// Admin routes, for a test or a person to pre-store data (no token needed):
//   POST /stub/{list}         append a JSON object (or an array of them) to a list: accounts
//                             {email,password,tenantId,tenantName,branchId}, pairing-codes
//                             {pairingCode,tenantId,branchId}, sessions (RemoteSessionDto + localUuid),
//                             commands {id,kind,payloadJson}, customers (CustomerDto + qrToken,
//                             pushEnabled, lastVisitAt), tickets (SupportCloudTicketDetail), signups
//                             (CustomerSignupItem), templates, release-notes, catalog
//                             {entityType,publicId,id,revision,...} (e.g. a conflicting answer),
//                             approval-codes {userId,approvalCode}
//   GET  /stub/{list}         what a list holds (events pushed, heartbeats, messages sent...)
//   POST /stub/config         merge keys into the config snapshot (tables, tariffs, products...)
//   POST /stub/tokens/expire  expire every issued edge token
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using RalteTor.Edge.CloudStub;
using static RalteTor.Edge.CloudStub.StubStore;

StubApp.Build(args).Run();

namespace RalteTor.Edge.CloudStub
{
    public static class StubApp
    {
        public static WebApplication Build(string[] args, StubStore? store = null)
        {
            var builder = WebApplication.CreateBuilder(args);
            var db = store ?? new StubStore();
            var app = builder.Build();
            var gate = new SemaphoreSlim(1, 1);

            // One request at a time, then the edge token check for every /api/edge route but pairing.
            app.Use(async (ctx, next) =>
            {
                await gate.WaitAsync();
                try
                {
                    var path = ctx.Request.Path.Value ?? "";
                    if (path.StartsWith("/api/edge/") && path is not ("/api/edge/pair" or "/api/edge/pair-with-account"))
                    {
                        var auth = ctx.Request.Headers.Authorization.ToString();
                        var token = auth.StartsWith("Bearer ") ? auth[7..] : "";
                        if (!db.Tokens.TryGetValue(token, out var t) || t.ExpiresAt <= DateTimeOffset.UtcNow)
                        {
                            await Results.Json(new { message = "Edge token missing, unknown or expired." }, statusCode: 401).ExecuteAsync(ctx);
                            return;
                        }
                        ctx.Items["device"] = db.Find("devices", "id", t.DeviceId);
                        ctx.Items["token"] = token;
                    }
                    await next();
                }
                finally { gate.Release(); }
            });

            MapAdmin(app, db);
            MapPairingAndSync(app, db);
            MapSessions(app, db);
            MapMutations(app, db);
            MapCustomers(app, db);
            MapSupport(app, db);
            return app;
        }

        static JsonObject Device(HttpContext ctx) => (JsonObject)ctx.Items["device"]!;
        static IResult Json(JsonNode? body, int status = 200) => Results.Json(body, statusCode: status);
        static IResult Error(int status, string code, string message, JsonObject? extra = null)
        {
            var body = extra ?? new JsonObject();
            body["code"] = code;
            body["errorCode"] = code;
            body["message"] = message;
            return Json(body, status);
        }

        /// <summary>A device behind the tenant's data-reset generation gets the 409 fence.</summary>
        static IResult? Fence(StubStore db, HttpContext ctx)
        {
            if ((L(Device(ctx)["generation"]) ?? 0) >= db.Generation) return null;
            var reset = db["resets"].LastOrDefault();
            return Json(new JsonObject
            {
                ["error"] = "stale_generation", ["resetId"] = S(reset?["resetId"]), ["resetGeneration"] = db.Generation,
                ["message"] = "Veri sıfırlaması bekliyor; önce sıfırlamayı tamamlayın.",
            }, 409);
        }

        /// <summary>Replays the first answer to an Idempotency-Key, or records this one.</summary>
        static IResult Once(StubStore db, HttpContext ctx, Func<(int Status, JsonNode? Body)> answer, int replayStatus = -1)
        {
            var key = ctx.Request.Headers["Idempotency-Key"].ToString();
            var slot = ctx.Request.Path + "|" + key;
            if (key.Length > 0 && db.Replays.TryGetValue(slot, out var first))
            {
                var again = first.Body?.DeepClone();
                if (again is JsonObject o && replayStatus == 200) { o["replayed"] = true; o["duplicate"] = true; }
                return Json(again, replayStatus == -1 ? first.Status : replayStatus);
            }
            var fresh = answer();
            if (key.Length > 0 && fresh.Status < 300) db.Replays[slot] = (fresh.Status, fresh.Body?.DeepClone());
            return Json(fresh.Body, fresh.Status);
        }

        /// <summary>Null when the approver's stored approval code matches, else the refusal.</summary>
        static IResult? CheckApproval(StubStore db, JsonNode? approval)
        {
            var approver = L(approval?["approverId"]) ?? 0;
            var key = "approval:" + approver;
            var tries = db.Failures.GetValueOrDefault(key);
            if (tries >= 5)
                return Error(423, "APPROVAL_LOCKED", "Onay kodu kilitlendi.", new JsonObject { ["retryAfterSeconds"] = 300 });
            var stored = db["approval-codes"].LastOrDefault(a => L(a["userId"]) == approver);
            if (stored is not null && S(stored["approvalCode"]) == S(approval?["approvalCode"])) { db.Failures.Remove(key); return null; }
            db.Failures[key] = ++tries;
            return Error(422, "APPROVAL_INVALID", "Onay kodu hatalı.", new JsonObject { ["remainingAttempts"] = 5 - tries });
        }

        static void MapAdmin(WebApplication app, StubStore db)
        {
            app.MapPost("/stub/config", (JsonObject body) =>
            {
                foreach (var (k, v) in body.ToList()) db.Config[k] = v?.DeepClone();
                return Results.Ok();
            });
            app.MapPost("/stub/tokens/expire", () =>
            {
                foreach (var k in db.Tokens.Keys.ToList()) db.Tokens[k] = (db.Tokens[k].DeviceId, DateTimeOffset.UtcNow.AddSeconds(-1));
                return Results.Ok();
            });
            app.MapPost("/stub/{list}", (string list, JsonNode body) =>
            {
                var items = body is JsonArray a ? a.OfType<JsonObject>().ToList() : [(JsonObject)body];
                foreach (var item in items) db[list].Add((JsonObject)item.DeepClone());
                return Results.Ok();
            });
            app.MapGet("/stub/{list}", (string list) => Json(Arr(db[list])));
        }

        static void MapPairingAndSync(WebApplication app, StubStore db)
        {
            JsonObject NewDevice(JsonObject owner, string name)
            {
                var device = new JsonObject
                {
                    ["id"] = db.NextId(), ["name"] = name, ["type"] = "edge", ["status"] = "active",
                    ["tenantId"] = L(owner["tenantId"]) ?? 1, ["branchId"] = L(owner["branchId"]) ?? 1, ["generation"] = db.Generation,
                };
                device["deviceNo"] = "EDGE-" + device["id"];
                db["devices"].Add(device);
                return device;
            }

            app.MapPost("/api/edge/pair", (JsonObject body) =>
            {
                var code = db["pairing-codes"].FirstOrDefault(c => S(c["pairingCode"]) == S(body["pairingCode"]) && !B(c["used"]));
                if (code is null) return Error(404, "not_found", "Eşleştirme kodu geçersiz.");
                code["used"] = true;
                var device = NewDevice(code, S(body["machineName"]) ?? "edge");
                return Json(new JsonObject
                {
                    ["edgeToken"] = db.IssueToken(L(device["id"])!.Value), ["hmacSecret"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                    ["tenantId"] = device["tenantId"]!.DeepClone(), ["branchId"] = device["branchId"]!.DeepClone(),
                });
            });

            app.MapPost("/api/edge/pair-with-account", (JsonObject body) =>
            {
                var account = db["accounts"].FirstOrDefault(a => string.Equals(S(a["email"]), S(body["email"]), StringComparison.OrdinalIgnoreCase));
                if (account is null || S(account["password"]) != S(body["password"]))
                    return Json(new JsonObject { ["message"] = "E-posta veya şifre hatalı." }, 401);
                var device = NewDevice(account, S(body["deviceName"]) ?? "edge");
                return Json(new JsonObject
                {
                    ["edgeToken"] = db.IssueToken(L(device["id"])!.Value), ["tenantId"] = device["tenantId"]!.DeepClone(),
                    ["tenantName"] = S(account["tenantName"]) ?? S(account["email"]), ["deviceId"] = device["id"]!.DeepClone(),
                    ["deviceName"] = device["name"]!.DeepClone(), ["branchId"] = device["branchId"]!.DeepClone(),
                });
            });

            app.MapPost("/api/edge/unpair", (HttpContext ctx) =>
            {
                Device(ctx)["status"] = "unpaired";
                db.Tokens.Remove((string)ctx.Items["token"]!);
                return Results.Ok();
            });

            app.MapPost("/api/edge/heartbeat", (HttpContext ctx, JsonObject body) =>
            {
                body["deviceId"] = Device(ctx)["id"]!.DeepClone();
                body["receivedAt"] = DateTimeOffset.UtcNow;
                db["heartbeats"].Add(body);
                return Json(new JsonObject { ["ok"] = true });
            });

            // The snapshot is built from what is stored; its ETag is a hash of its content.
            app.MapGet("/api/edge/config", (HttpContext ctx, string? etag) =>
            {
                var device = Device(ctx);
                var snapshot = new JsonObject
                {
                    ["tables"] = new JsonArray(), ["tariffs"] = new JsonArray(), ["products"] = new JsonArray(),
                    ["overrideCredentials"] = new JsonArray(), ["maxDiscountPercent"] = 0,
                };
                foreach (var (k, v) in db.Config) snapshot[k] = v?.DeepClone();
                snapshot["customers"] = Arr(db["customers"]);
                snapshot["devices"] = Arr(db["devices"].Where(d => L(d["tenantId"]) == L(device["tenantId"])));
                // Never a licence: the stand-in always reports an inactive tenant without access.
                snapshot["licenseStatus"] = new JsonObject
                {
                    ["tenantActive"] = false, ["accessValid"] = false, ["accessSource"] = "none", ["state"] = "inactive",
                    ["tablesUsed"] = 0, ["usersUsed"] = 0, ["featureKeys"] = new JsonArray(), ["featureLabels"] = new JsonArray(),
                };
                var tag = Hash(snapshot.ToJsonString())[..16];
                if (etag == tag) return Results.StatusCode(304);
                snapshot["eTag"] = tag;
                return Json(snapshot);
            });

            // A customer's wallet, points or profile and a staff member's name or PINs changed at the
            // till are kept, so later config pulls hand them back.
            void Apply(string type, JsonObject p)
            {
                var staffList = db.Config["overrideCredentials"] as JsonArray ?? [];
                if (type == "user.credential.updated" && staffList.OfType<JsonObject>().FirstOrDefault(c => L(c["id"]) == L(p["userId"])) is { } staff)
                {
                    foreach (var k in new[] { "name", "pinHash", "pinSalt", "approvalPinHash", "approvalPinSalt" }) if (p[k] is { } v) staff[k] = v.DeepClone();
                    if (B(p["approvalPinCleared"])) { staff["approvalPinHash"] = null; staff["approvalPinSalt"] = null; }
                }
                if (!type.StartsWith("customer.") || db.Find("customers", "id", L(p["customerId"] ?? p["localId"] ?? p["ReferenceId"]) ?? 0) is not { } customer) return;
                if (type.StartsWith("customer.balance.")) customer["balance"] = p["balanceAfter"]?.DeepClone();
                else if (type.StartsWith("customer.points.")) customer["loyaltyPoints"] = p["pointsAfter"]?.DeepClone();
                else if (type == "customer.bonus.used") customer["bonusMinutes"] = Math.Max(0, (L(customer["bonusMinutes"]) ?? 0) - (L(p["Minutes"]) ?? 0));
                else if (type == "customer.updated") foreach (var k in new[] { "name", "phone", "email", "birthDate", "notes" }) customer[k] = p[k]?.DeepClone();
            }

            // Each event is kept once per idempotency key; a repeat is acknowledged with the same id.
            app.MapPost("/api/edge/events", (HttpContext ctx, JsonArray events) =>
            {
                if (Fence(db, ctx) is { } fence) return fence;
                var results = new JsonArray();
                foreach (var e in events.OfType<JsonObject>())
                {
                    var key = S(e["idempotencyKey"]);
                    var known = db["events"].FirstOrDefault(x => S(x["idempotencyKey"]) == key);
                    if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(S(e["eventType"])))
                    {
                        results.Add(new JsonObject { ["idempotencyKey"] = key, ["accepted"] = false, ["error"] = "eventType and idempotencyKey are required" });
                        continue;
                    }
                    if (known is null)
                    {
                        known = (JsonObject)e.DeepClone();
                        known["cloudId"] = db.NextId();
                        known["deviceId"] = Device(ctx)["id"]!.DeepClone();
                        db["events"].Add(known);
                        // A support ticket opened at the till becomes a cloud ticket with its first message.
                        if (S(e["eventType"]) == "support.ticket_created" && JsonNode.Parse(S(e["payloadJson"]) ?? "{}") is JsonObject p)
                        {
                            var ticketId = L(known["cloudId"])!.Value;
                            known["ticketId"] = ticketId;
                            db["tickets"].Add(new JsonObject
                            {
                                ["id"] = ticketId, ["localUuid"] = S(p["localUuid"]), ["status"] = "open", ["category"] = S(p["category"]),
                                ["priority"] = S(p["priority"]), ["subject"] = S(p["subject"]), ["createdAt"] = DateTimeOffset.UtcNow,
                                ["messages"] = new JsonArray(new JsonObject
                                {
                                    ["id"] = db.NextId(), ["authorType"] = "tenant", ["persona"] = "Kasa", ["body"] = S(p["body"]),
                                    ["createdAt"] = DateTimeOffset.UtcNow, ["attachments"] = new JsonArray(),
                                }),
                            });
                        }
                        else if (JsonNode.Parse(S(e["payloadJson"]) ?? "{}") is JsonObject change) Apply(S(e["eventType"])!, change);
                    }
                    results.Add(new JsonObject { ["idempotencyKey"] = key, ["accepted"] = true, ["cloudId"] = known["cloudId"]!.DeepClone(), ["ticketId"] = known["ticketId"]?.DeepClone() });
                }
                return Json(results);
            });

            app.MapGet("/api/edge/commands", (long cursor) =>
                Json(Arr(db["commands"].Where(c => L(c["id"]) > cursor).OrderBy(c => L(c["id"])))));

            app.MapPost("/api/edge/panel-ticket", (JsonObject body) =>
            {
                var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                db["panel-tickets"].Add(new JsonObject { ["ticket"] = ticket, ["userId"] = L(body["userId"]) });
                return Json(new JsonObject { ["ticket"] = ticket });
            });

            app.MapGet("/api/edge/release-notes", () => Json(new JsonObject { ["notes"] = Arr(db["release-notes"]) }));

            // Data reset: started with an account's email and password, fenced until the device acks it.
            app.MapGet("/api/edge/data-reset/pending", (HttpContext ctx) =>
            {
                var deviceGeneration = L(Device(ctx)["generation"]) ?? 0;
                var reset = db["resets"].LastOrDefault(r => L(r["generation"]) > deviceGeneration);
                return Json(new JsonObject
                {
                    ["pending"] = reset is not null, ["resetId"] = S(reset?["resetId"]), ["generation"] = L(reset?["generation"]),
                    ["resetCustomerWallets"] = reset is null ? null : B(reset["resetCustomerWallets"]),
                    ["currentGeneration"] = db.Generation, ["deviceGeneration"] = deviceGeneration,
                });
            });
            app.MapPost("/api/edge/data-reset", (HttpContext ctx, JsonObject body) =>
            {
                var account = db["accounts"].FirstOrDefault(a => string.Equals(S(a["email"]), S(body["email"]), StringComparison.OrdinalIgnoreCase));
                if (account is null || S(account["password"]) != S(body["password"]))
                    return Json(new JsonObject { ["success"] = false, ["message"] = "E-posta veya şifre hatalı." }, 403);
                var running = db["resets"].LastOrDefault(r => S(r["state"]) == "pending");
                if (running is not null)
                    return Json(new JsonObject
                    {
                        ["success"] = true, ["resetId"] = S(running["resetId"]), ["generation"] = L(running["generation"]),
                        ["alreadyRunning"] = S(running["idempotencyKey"]) != S(body["idempotencyKey"]),
                    });
                db.Generation++;
                var reset = new JsonObject
                {
                    ["resetId"] = Guid.NewGuid().ToString("N"), ["generation"] = db.Generation, ["state"] = "pending",
                    ["resetCustomerWallets"] = B(body["resetCustomerWallets"]), ["idempotencyKey"] = S(body["idempotencyKey"]),
                };
                db["resets"].Add(reset);
                // Each till applies the reset when it pulls this command.
                db["commands"].Add(new JsonObject
                {
                    ["id"] = db.NextId(), ["kind"] = "data.reset",
                    ["payloadJson"] = new JsonObject { ["resetId"] = S(reset["resetId"]), ["generation"] = db.Generation }.ToJsonString(),
                });
                if (B(body["resetCustomerWallets"])) foreach (var c in db["customers"]) c["balance"] = 0;
                return Json(new JsonObject { ["success"] = true, ["resetId"] = S(reset["resetId"]), ["generation"] = db.Generation, ["alreadyRunning"] = false });
            });
            app.MapPost("/api/edge/data-reset/ack", (HttpContext ctx, JsonObject body) =>
            {
                var reset = db["resets"].FirstOrDefault(r => S(r["resetId"]) == S(body["resetId"]));
                if (reset is null) return Error(404, "not_found", "Sıfırlama bulunamadı.");
                reset["state"] = S(body["state"]);
                reset["result"] = body.DeepClone();
                if (S(body["state"]) == "applied") Device(ctx)["generation"] = L(reset["generation"]);
                return Results.Ok();
            });
        }

        static void MapSessions(WebApplication app, StubStore db)
        {
            JsonObject? Session(long id) => db["sessions"].FirstOrDefault(s => L(s["cloudSessionId"]) == id);
            bool IsOpen(JsonObject s) => (S(s["status"]) ?? "open") == "open";

            app.MapGet("/api/edge/sessions", () => Json(new JsonObject { ["sessions"] = Arr(db["sessions"].Where(IsOpen)) }));

            app.MapPost("/api/edge/sessions/{id:long}/adopt", (long id, JsonObject body) =>
            {
                var s = Session(id);
                if (s is null || !IsOpen(s)) return Error(404, "not_found", "Oturum bulunamadı.");
                var owner = S(s["localUuid"]);
                if (owner is not null && owner != S(body["localUuid"]))
                    return Json(new JsonObject { ["ok"] = false, ["error"] = "already_adopted", ["message"] = "Oturum başka bir kasada." }, 409);
                s["localUuid"] = S(body["localUuid"]);
                var session = (JsonObject)s.DeepClone();
                foreach (var (k, v) in new (string, JsonNode?)[]
                {
                    ("plannedMinutes", s["timeLimitMinutes"]?.DeepClone()), ("prepaidAmount", 0), ("transferredAmount", 0), ("discountAmount", 0),
                    ("paidAmount", 0), ("orders", new JsonArray()), ("payments", new JsonArray()),
                })
                    session[k] ??= v;
                session["startedAt"] ??= DateTimeOffset.UtcNow;
                return Json(new JsonObject { ["ok"] = true, ["session"] = session });
            });

            app.MapPost("/api/edge/sessions/{id:long}/cancel", (long id, JsonObject body) =>
            {
                var s = Session(id);
                if (s is null) return Results.NotFound();
                if (!IsOpen(s)) return Json(new JsonObject { ["alreadyClosed"] = true });
                if ((D(s["currentAmount"]) ?? 0) > 0)
                    return Error(422, "HAS_REVENUE", "Ücretli oturum iptal edilemez; kapatın.");
                s["status"] = "cancelled";
                s["cancelReason"] = S(body["reason"]);
                return Json(new JsonObject { ["alreadyClosed"] = false });
            });

            // Close: the quoted gross must still match the session's amount; the payment is billed from it.
            app.MapPost("/api/edge/sessions/{id:long}/close", (long id, JsonObject cmd) =>
            {
                var s = Session(id);
                if (s is null) return Results.NotFound();
                var requestId = S(cmd["closeRequestId"]);
                if (!IsOpen(s))
                    return S(s["closeRequestId"]) == requestId && s["payment"] is JsonNode paid
                        ? Json(new JsonObject { ["replayed"] = true, ["payment"] = paid.DeepClone() })
                        : Json(new JsonObject { ["alreadyClosed"] = true });
                if (L(cmd["tableId"]) != L(s["tableId"])) return Error(409, "TABLE_MISMATCH", "Oturum bu masada değil.");
                var gross = D(s["currentAmount"]) ?? 0;
                if (D(cmd["expectedGross"]) != gross)
                    return Error(409, "AMOUNT_CHANGED", "Tutar değişti.", new JsonObject { ["currentAmount"] = gross });
                var kind = S(cmd["closeKind"]) ?? "normal";
                // An approval code, when sent, must be the approver's; without one the edge vouches for the permission.
                if (S(cmd["approvalCode"]) is not null && CheckApproval(db, cmd) is { } refused) return refused;
                var discount = kind == "free" ? gross
                    : D(cmd["discountAmount"]) ?? Math.Round(gross * (D(cmd["discountPercent"]) ?? 0) / 100m, 2);
                var net = gross - Math.Min(discount, gross);
                var collected = (D(cmd["cashAmount"]) ?? 0) + (D(cmd["cardAmount"]) ?? 0);
                var payment = new JsonObject
                {
                    ["closeKind"] = kind, ["gross"] = gross, ["discount"] = gross - net, ["net"] = net,
                    ["collectedNow"] = collected > 0 ? collected : net,
                };
                s["status"] = "closed";
                s["closeRequestId"] = requestId;
                s["payment"] = payment.DeepClone();
                return Json(new JsonObject { ["alreadyClosed"] = false, ["replayed"] = false, ["payment"] = payment });
            });
        }

        static void MapMutations(WebApplication app, StubStore db)
        {
            // Catalog and tariff entities are kept per (entityType, publicId) with a revision.
            IResult Mutate(HttpContext ctx, string entityType, JsonObject body, Func<JsonObject, JsonObject>? shape = null) => Once(db, ctx, () =>
            {
                if (Fence(db, ctx) is not null)
                    return (409, new JsonObject { ["error"] = "stale_generation", ["resetGeneration"] = db.Generation, ["message"] = "Veri sıfırlaması bekliyor." });
                var publicId = S(body["publicId"]);
                var op = S(body["operationType"]);
                var entity = db["catalog"].FirstOrDefault(e => S(e["entityType"]) == entityType && S(e["publicId"]) == publicId);
                if (op == "create" && entity is not null)
                    return (409, new JsonObject { ["errorCode"] = "duplicate_public_id", ["message"] = "Bu kimlik zaten var." });
                if (op != "create" && entity is null)
                    return (404, new JsonObject { ["errorCode"] = "not_found", ["message"] = "Kayıt bulunamadı." });
                if (entity is not null && L(body["baseRevision"]) is { } baseRevision && baseRevision != L(entity["revision"]))
                    return (409, new JsonObject
                    {
                        ["errorCode"] = "revision_conflict", ["code"] = "revision_conflict", ["message"] = "Kayıt başka yerde değişti.",
                        ["currentRevision"] = L(entity["revision"]), ["current"] = (shape ?? (e => e))((JsonObject)entity.DeepClone()),
                    });
                if (entity is null)
                {
                    entity = new JsonObject { ["entityType"] = entityType, ["publicId"] = publicId, ["id"] = db.NextId(), ["revision"] = 0, ["isActive"] = true };
                    db["catalog"].Add(entity);
                }
                if (body["payload"] is JsonObject payload)
                    foreach (var (k, v) in payload) if (k is not ("id" or "revision" or "publicId")) entity[k] = v?.DeepClone();
                if (op is "activate" or "deactivate" or "archive") entity["isActive"] = op == "activate";
                entity["revision"] = (L(entity["revision"]) ?? 0) + 1;
                var accepted = (shape ?? (e => e))((JsonObject)entity.DeepClone());
                return (200, new JsonObject { [entityType] = accepted, ["revision"] = L(entity["revision"]), ["program"] = accepted.DeepClone() });
            });

            app.MapPost("/api/edge/tariffs/mutations", (HttpContext ctx, JsonObject body) => Mutate(ctx, "tariff", body));
            app.MapPost("/api/edge/catalog/mutations", (HttpContext ctx, JsonObject body) =>
            {
                if (body["approval"] is JsonObject approval && CheckApproval(db, approval) is { } refused) return refused;
                // Program settings always exist: the first update finds them at the revision it was based on.
                if (S(body["publicId"]) == "program" && !db["catalog"].Any(e => S(e["publicId"]) == "program" && S(e["entityType"]) == S(body["entityType"])))
                    db["catalog"].Add(new JsonObject { ["entityType"] = S(body["entityType"]), ["publicId"] = "program", ["id"] = db.NextId(), ["revision"] = L(body["baseRevision"]) ?? 0 });
                return Mutate(ctx, S(body["entityType"]) ?? "item", body);
            });

            app.MapPost("/api/edge/approval-code", (JsonObject body) =>
            {
                var userId = L(body["userId"]) ?? 0;
                var code = S(body["approvalCode"]) ?? "";
                if (string.IsNullOrWhiteSpace(S(body["password"])) || code.Length < 4 || code != S(body["approvalCodeConfirmation"]))
                    return Json(new JsonObject
                    {
                        ["message"] = "Onay kodu geçersiz.",
                        ["errors"] = new JsonObject { ["approvalCode"] = new JsonArray("En az 4 hane ve onayıyla aynı olmalı.") },
                    }, 422);
                var current = db["approval-codes"].LastOrDefault(a => L(a["userId"]) == userId);
                if (current is not null && S(current["approvalCode"]) != S(body["currentApprovalCode"]))
                    return Error(403, "forbidden", "Mevcut onay kodu hatalı.");
                var setAt = DateTimeOffset.UtcNow;
                db["approval-codes"].Add(new JsonObject { ["userId"] = userId, ["approvalCode"] = code, ["setAt"] = setAt });
                return Json(new JsonObject { ["setAt"] = setAt.ToString("O") });
            });

            app.MapPost("/api/edge/approval/business-password", (HttpContext ctx, JsonObject body) =>
            {
                var key = "business:" + Device(ctx)["id"];
                if (db.Failures.GetValueOrDefault(key) >= 5) return Error(429, "rate_limited", "Çok fazla deneme.");
                var ok = db["accounts"].Any(a => L(a["tenantId"]) == L(Device(ctx)["tenantId"]) && S(a["password"]) == S(body["password"]));
                if (ok) { db.Failures.Remove(key); return Results.Ok(); }
                db.Failures[key] = db.Failures.GetValueOrDefault(key) + 1;
                return Error(422, "invalid", "İşletme onay şifresi hatalı.");
            });

            app.MapPost("/api/edge/settings/loyalty-policy", (JsonObject body) =>
            {
                if (CheckApproval(db, body["approval"]) is { } refused) return refused;
                if (L(body["base_revision"]) != L(db.Loyalty["revision"]))
                    return Error(409, "revision_conflict", "Ayarlar başka yerde değişti.");
                var map = new Dictionary<string, string>
                {
                    ["loyalty_verification_required"] = "loyaltyVerificationRequired", ["visit_min_minutes"] = "visitMinMinutes", ["visit_min_amount"] = "visitMinAmount",
                };
                if (body["settings"] is JsonObject settings)
                    foreach (var (k, v) in settings) if (map.TryGetValue(k, out var name)) db.Loyalty[name] = v?.DeepClone();
                db.Loyalty["revision"] = (L(db.Loyalty["revision"]) ?? 0) + 1;
                db.Loyalty["loyaltyPolicyVersion"] = (L(db.Loyalty["loyaltyPolicyVersion"]) ?? 0) + 1;
                return Json(db.Loyalty.DeepClone());
            });
        }

        static void MapCustomers(WebApplication app, StubStore db)
        {
            app.MapPost("/api/edge/customers", (HttpContext ctx, JsonObject body) =>
            {
                if (Fence(db, ctx) is { } fence) return fence;
                if (string.IsNullOrWhiteSpace(S(body["name"])))
                    return Json(new JsonObject { ["message"] = "Ad gerekli.", ["errors"] = new JsonObject { ["name"] = new JsonArray("Ad gerekli.") } }, 422);
                var customer = new JsonObject
                {
                    ["id"] = db.NextId(), ["name"] = S(body["name"]), ["balance"] = 0, ["phone"] = S(body["phone"]),
                    ["birthDate"] = S(body["birthDate"]), ["notes"] = S(body["notes"]), ["email"] = S(body["email"]),
                };
                customer["portalCode"] = "C" + customer["id"];
                db["customers"].Add(customer);
                return Json(customer.DeepClone(), 201);
            });

            app.MapPost("/api/edge/customers/resolve", (JsonObject body) =>
            {
                var code = S(body["code"])?.Trim();
                var hits = db["customers"].Where(c => code is { Length: > 0 }
                    && (S(c["portalCode"]) == code || S(c["phone"]) == code || c["id"]?.ToJsonString() == code)).ToList();
                return hits.Count switch
                {
                    0 => Error(404, "not_found", "Müşteri bulunamadı."),
                    1 => Json(new JsonObject { ["customer"] = hits[0].DeepClone() }),
                    _ => Error(409, "ambiguous", "Birden çok müşteri eşleşti."),
                };
            });

            IResult Verified(JsonObject customer, JsonObject body, string method)
            {
                var session = S(body["session_local_uuid"]);
                db["verifications"].Add(new JsonObject
                {
                    ["customerId"] = L(customer["id"]), ["day"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd"), ["sessionUuid"] = session,
                });
                return Json(new JsonObject
                {
                    ["code"] = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(CultureInfo.InvariantCulture),
                    ["expiresAt"] = DateTimeOffset.UtcNow.AddHours(12).ToString("O"), ["customerId"] = L(customer["id"]),
                    ["customer"] = customer.DeepClone(), ["method"] = method, ["policyVersion"] = L(db.Loyalty["loyaltyPolicyVersion"]),
                    ["verifiedVisits"] = Arr(db["verifications"].Where(v => L(v["customerId"]) == L(customer["id"]))),
                });
            }
            app.MapPost("/api/edge/customers/verify", (JsonObject body) =>
            {
                var hash = Hash(S(body["qr_token"]) ?? "");
                var customer = db["customers"].FirstOrDefault(c => S(c["qrTokenHash"]) == hash || S(c["qrToken"]) == S(body["qr_token"]));
                return customer is null ? Error(404, "not_found", "QR kodu tanınmadı.") : Verified(customer, body, "qr");
            });
            app.MapPost("/api/edge/customers/verify-approval", (JsonObject body) =>
            {
                var customer = db.Find("customers", "id", L(body["customer_id"]) ?? 0);
                if (customer is null) return Error(404, "not_found", "Müşteri bulunamadı.");
                return CheckApproval(db, body["approval"]) ?? Verified(customer, body, "approval");
            });

            app.MapGet("/api/edge/customer-signups", () =>
            {
                var pending = db["signups"].Where(s => (S(s["status"]) ?? "pending") == "pending").ToList();
                return Json(new JsonObject
                {
                    ["unreadCount"] = pending.Count(s => !B(s["snoozed"])), ["pendingCount"] = pending.Count, ["items"] = Arr(pending),
                });
            });
            app.MapPost("/api/edge/customer-signups/{id:long}/{decision}", (long id, string decision) =>
            {
                var signup = db.Find("signups", "customerId", id);
                if (signup is null) return Error(404, "customer_not_found", "Kayıt bulunamadı.");
                if ((S(signup["status"]) ?? "pending") != "pending") return Error(422, "not_pending", "Kayıt zaten karara bağlandı.");
                if (decision == "snooze") signup["snoozed"] = true;
                else if (decision is "approve" or "reject") signup["status"] = decision == "approve" ? "approved" : "rejected";
                else return Error(404, "not_found", "Bilinmeyen karar.");
                var pending = db["signups"].Where(s => (S(s["status"]) ?? "pending") == "pending").ToList();
                return Json(new JsonObject { ["unreadCount"] = pending.Count(s => !B(s["snoozed"])), ["pendingCount"] = pending.Count });
            });

            // Messages go to the customer of a session the edge has synced (its localUuid).
            app.MapPost("/api/edge/customer-messages", (HttpContext ctx, JsonObject body) =>
            {
                if (Fence(db, ctx) is { } fence) return fence;
                return Once(db, ctx, () =>
                {
                    if (S(body["template"]) is null && S(body["body"]) is null)
                        return (422, new JsonObject { ["errors"] = new JsonObject { ["body"] = new JsonArray("Mesaj ya da şablon gerekli.") } });
                    var session = db["sessions"].FirstOrDefault(s => S(s["localUuid"]) == S(body["edge_local_uuid"]));
                    if (session is null) return (409, new JsonObject { ["code"] = "session_not_synced", ["message"] = "Oturum henüz bulutta değil." });
                    var customer = db.Find("customers", "id", L(session["customerId"]) ?? 0);
                    if (customer is null) return (422, new JsonObject { ["message"] = "Oturumda müşteri yok." });
                    var message = (JsonObject)body.DeepClone();
                    message["id"] = db.NextId();
                    message["customerId"] = L(customer["id"]);
                    db["messages"].Add(message);
                    return (201, new JsonObject
                    {
                        ["dispatch_uuid"] = Guid.NewGuid().ToString(), ["recipients_count"] = 1,
                        ["push_reachable_count"] = B(customer["pushEnabled"]) ? 1 : 0, ["message_ids"] = new JsonArray(L(message["id"])),
                    });
                }, replayStatus: 200);
            });

            List<JsonObject> Audience(string audience)
            {
                var now = DateTimeOffset.UtcNow;
                bool Active(JsonObject c) => DateTimeOffset.TryParse(S(c["lastVisitAt"]), out var at) && now - at <= TimeSpan.FromDays(30);
                return db["customers"].Where(c => audience switch
                {
                    "active_30" => Active(c),
                    "inactive_30" => !Active(c),
                    "birthday_today" => DateTimeOffset.TryParse(S(c["birthDate"]), out var b) && b.Month == now.Month && b.Day == now.Day,
                    _ => true,
                }).ToList();
            }
            bool ValidAudience(string? a) => a is "all" or "active_30" or "inactive_30" or "birthday_today";
            app.MapGet("/api/edge/customer-broadcasts/audience", (string? audience) =>
            {
                if (!ValidAudience(audience)) return Json(new JsonObject { ["errors"] = new JsonObject { ["audience"] = new JsonArray("Geçersiz kitle.") } }, 422);
                var people = Audience(audience!);
                return Json(new JsonObject { ["data"] = new JsonObject { ["count"] = people.Count, ["push_enabled"] = people.Any(c => B(c["pushEnabled"])) } });
            });
            app.MapPost("/api/edge/customer-broadcasts", (HttpContext ctx, JsonObject body) =>
            {
                if (Fence(db, ctx) is { } fence) return fence;
                return Once(db, ctx, () =>
                {
                    if (!ValidAudience(S(body["audience"])) || string.IsNullOrWhiteSpace(S(body["message"])))
                        return (422, new JsonObject { ["errors"] = new JsonObject { ["message"] = new JsonArray("Kitle ve mesaj gerekli.") } });
                    var broadcast = (JsonObject)body.DeepClone();
                    broadcast["id"] = db.NextId();
                    broadcast["recipient_count"] = Audience(S(body["audience"])!).Count;
                    broadcast["status"] = "sent";
                    db["broadcasts"].Add(broadcast);
                    return (201, new JsonObject { ["data"] = broadcast.DeepClone() });
                }, replayStatus: 200);
            });

            JsonObject Templates() => new() { ["data"] = Arr(db["templates"]) };
            app.MapGet("/api/edge/customer-message-templates", () => Json(Templates()));
            app.MapPut("/api/edge/customer-message-templates", (HttpContext ctx, JsonObject body) =>
            {
                if (Fence(db, ctx) is { } fence) return fence;
                foreach (var item in (body["templates"] as JsonArray ?? []).OfType<JsonObject>())
                {
                    var key = S(item["key"]);
                    var t = db["templates"].FirstOrDefault(x => S(x["key"]) == key);
                    if (t is null) db["templates"].Add(t = new JsonObject { ["key"] = key, ["label"] = key, ["default_title"] = "", ["default_body"] = "" });
                    t["title"] = S(item["title"]) ?? S(t["default_title"]);
                    t["body"] = S(item["body"]) ?? S(t["default_body"]);
                    t["customized"] = S(item["title"]) is not null || S(item["body"]) is not null;
                }
                return Json(Templates());
            });
        }

        static void MapSupport(WebApplication app, StubStore db)
        {
            JsonObject? Ticket(long id) => db.Find("tickets", "id", id);
            JsonArray Messages(JsonObject t) => t["messages"] as JsonArray ?? (JsonArray)(t["messages"] = new JsonArray());
            IEnumerable<JsonObject> Unread() => db["tickets"].SelectMany(t => Messages(t).OfType<JsonObject>()
                .Where(m => S(m["authorType"]) != "tenant" && !B(m["read"])).Select(m => new JsonObject
                {
                    ["messageId"] = L(m["id"]), ["ticketId"] = L(t["id"]), ["subject"] = S(t["subject"]), ["authorLabel"] = S(m["persona"]) ?? "Destek",
                    ["excerpt"] = new string((S(m["body"]) ?? "").Take(80).ToArray()), ["kind"] = "reply", ["createdAt"] = S(m["createdAt"]),
                }));
            JsonObject Attach(byte[] bytes, string format)
            {
                var id = db.NextId();
                db.Blobs[id] = bytes;
                bool png = format == "png" && bytes.Length >= 24;
                int BigEndianAt(int at) => (bytes[at] << 24) | (bytes[at + 1] << 16) | (bytes[at + 2] << 8) | bytes[at + 3];
                return new JsonObject
                {
                    ["id"] = id, ["format"] = format, ["width"] = png ? BigEndianAt(16) : 0, ["height"] = png ? BigEndianAt(20) : 0,
                    ["sizeBytes"] = bytes.Length, ["expired"] = false,
                };
            }
            static string? Format(byte[] b) =>
                b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47 ? "png"
                : b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF ? "jpeg" : null;

            app.MapGet("/api/edge/tickets", () => Json(Arr(db["tickets"].Select(t =>
            {
                var copy = (JsonObject)t.DeepClone();
                copy.Remove("messages");
                copy["localUuid"] ??= "";
                return copy;
            }))));
            app.MapGet("/api/edge/tickets/{id:long}", (long id) =>
                Ticket(id) is { } t ? Json(t.DeepClone()) : Error(404, "not_found", "Talep bulunamadı."));

            app.MapPost("/api/edge/tickets/{id:long}/reply", async (HttpContext ctx, long id) =>
            {
                var t = Ticket(id);
                string? text;
                var files = new List<(byte[] Bytes, string? Format)>();
                if (ctx.Request.HasFormContentType)
                {
                    var form = await ctx.Request.ReadFormAsync();
                    text = form["body"];
                    foreach (var f in form.Files)
                    {
                        using var ms = new MemoryStream();
                        await f.CopyToAsync(ms);
                        files.Add((ms.ToArray(), Format(ms.ToArray())));
                    }
                }
                else text = S((await ctx.Request.ReadFromJsonAsync<JsonObject>())?["body"]);
                return Once(db, ctx, () =>
                {
                    if (t is null) return (404, new JsonObject { ["message"] = "Talep bulunamadı." });
                    if (S(t["status"]) == "closed") return (422, new JsonObject { ["code"] = "ticket_closed", ["message"] = "Talep kapalı." });
                    if (string.IsNullOrWhiteSpace(text)) return (422, new JsonObject { ["errors"] = new JsonObject { ["body"] = new JsonArray("Mesaj gerekli.") } });
                    var bad = files.FindIndex(f => f.Format is null);
                    if (bad >= 0)
                        return (422, new JsonObject { ["errors"] = new JsonObject { [$"attachments.{bad}"] = new JsonArray("PNG ya da JPEG olmalı.") } });
                    var message = new JsonObject
                    {
                        ["id"] = db.NextId(), ["authorType"] = "tenant", ["persona"] = "Kasa", ["body"] = text, ["createdAt"] = DateTimeOffset.UtcNow,
                        ["attachments"] = new JsonArray(files.Select(f => (JsonNode)Attach(f.Bytes, f.Format!)).ToArray()),
                    };
                    Messages(t).Add(message);
                    t["lastReplyAt"] = DateTimeOffset.UtcNow;
                    return (201, new JsonObject { ["duplicate"] = false, ["message"] = message.DeepClone() });
                }, replayStatus: 200);
            });

            app.MapPost("/api/edge/tickets/{id:long}/attachments", async (HttpContext ctx, long id) =>
            {
                var t = Ticket(id);
                if (t is null) return Error(404, "not_found", "Talep bulunamadı.");
                var form = await ctx.Request.ReadFormAsync();
                var uuid = form["attachmentUuid"].ToString();
                var known = db["uploads"].FirstOrDefault(u => S(u["attachmentUuid"]) == uuid);
                if (known is not null)
                    return L(known["ticketId"]) == id
                        ? Json(new JsonObject { ["ok"] = true, ["duplicate"] = true, ["attachment"] = known["attachment"]!.DeepClone() })
                        : Error(409, "attachment_uuid_conflict", "Bu ek başka bir talepte.");
                var file = form.Files.GetFile("file");
                using var ms = new MemoryStream();
                if (file is not null) await file.CopyToAsync(ms);
                var format = Format(ms.ToArray());
                if (format is null)
                    return Json(new JsonObject { ["errors"] = new JsonObject { ["file"] = new JsonArray("PNG ya da JPEG olmalı.") } }, 422);
                var attachment = Attach(ms.ToArray(), format);
                db["uploads"].Add(new JsonObject { ["attachmentUuid"] = uuid, ["ticketId"] = id, ["attachment"] = attachment.DeepClone() });
                var last = Messages(t).OfType<JsonObject>().LastOrDefault(m => S(m["authorType"]) == "tenant");
                if (last is not null) ((last["attachments"] as JsonArray) ?? (JsonArray)(last["attachments"] = new JsonArray())).Add(attachment.DeepClone());
                return Json(new JsonObject { ["ok"] = true, ["duplicate"] = false, ["attachment"] = attachment });
            });

            IResult Blob(long id, long attachmentId)
            {
                var owned = Ticket(id) is { } t && Messages(t).OfType<JsonObject>()
                    .Any(m => (m["attachments"] as JsonArray ?? []).Any(a => L(a?["id"]) == attachmentId));
                if (!owned || !db.Blobs.TryGetValue(attachmentId, out var bytes)) return Error(404, "not_found", "Ek bulunamadı.");
                return Results.Bytes(bytes, Format(bytes) == "png" ? "image/png" : "image/jpeg");
            }
            app.MapGet("/api/edge/tickets/{id:long}/attachments/{attachmentId:long}", (long id, long attachmentId) => Blob(id, attachmentId));
            app.MapGet("/api/edge/tickets/{id:long}/attachments/{attachmentId:long}/thumbnail", (long id, long attachmentId) => Blob(id, attachmentId));

            app.MapGet("/api/edge/support/notifications", () =>
            {
                var items = Unread().ToList();
                return Json(new JsonObject { ["unreadCount"] = items.Count, ["items"] = new JsonArray(items.ToArray<JsonNode>()) });
            });
            app.MapPost("/api/edge/support/notifications/read", (JsonObject body) =>
            {
                if (Ticket(L(body["ticketId"]) ?? 0) is not { } t) return Error(404, "not_found", "Talep bulunamadı.");
                foreach (var m in Messages(t).OfType<JsonObject>()) m["read"] = true;
                return Json(new JsonObject { ["unreadCount"] = Unread().Count() });
            });

            app.MapPost("/api/edge/tickets/{id:long}/rating", (long id, JsonObject body) =>
            {
                var t = Ticket(id);
                if (t is null) return Error(404, "not_found", "Talep bulunamadı.");
                if (S(t["status"]) != "closed") return Error(422, "not_closed", "Talep kapanmadı.");
                if (t["rating"] is not null) return Error(409, "already_rated", "Talep zaten puanlandı.");
                var rating = L(body["rating"]) ?? 0;
                if (rating is < 1 or > 5) return Json(new JsonObject { ["errors"] = new JsonObject { ["rating"] = new JsonArray("1-5 arası olmalı.") } }, 422);
                t["rating"] = rating;
                t["ratingComment"] = S(body["comment"]);
                t["ratedAt"] = DateTimeOffset.UtcNow;
                t["canRate"] = false;
                return Json(new JsonObject { ["ok"] = true, ["rating"] = rating, ["ratingComment"] = S(body["comment"]), ["ratedAt"] = t["ratedAt"]!.DeepClone() });
            });
        }
    }
}
