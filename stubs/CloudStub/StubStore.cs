// Stand-in for the RalteTor cloud server, which is not part of this repo: its in-memory store.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace RalteTor.Edge.CloudStub;

/// <summary>
/// Everything the stand-in keeps, in memory. Records are JSON objects in named lists
/// ("accounts", "sessions", "tickets", ...), so a test can pre-store any of them through /stub/{list}.
/// Requests are served one at a time (see StubApp), so nothing here locks.
/// </summary>
public sealed class StubStore
{
    private long _nextId = 1000;
    public Dictionary<string, List<JsonObject>> Lists { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Edge token → paired device id and expiry.</summary>
    public Dictionary<string, (long DeviceId, DateTimeOffset ExpiresAt)> Tokens { get; } = new();
    /// <summary>Idempotency-Key (with route) → the status and body first answered.</summary>
    public Dictionary<string, (int Status, JsonNode? Body)> Replays { get; } = new();
    public Dictionary<long, byte[]> Blobs { get; } = new();
    /// <summary>Failed approval/password tries per approver or device.</summary>
    public Dictionary<string, int> Failures { get; } = new();
    /// <summary>Config keys stored by a test (tables, tariffs, products, settings...).</summary>
    public JsonObject Config { get; } = new();
    public JsonObject Loyalty { get; } = new()
    {
        ["loyaltyVerificationRequired"] = false, ["visitMinMinutes"] = 0, ["visitMinAmount"] = 0m,
        ["loyaltyPolicyVersion"] = 1, ["revision"] = 1,
    };
    /// <summary>Data-reset generation of the tenant; a device behind it is fenced.</summary>
    public long Generation { get; set; } = 1;
    public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromDays(30);

    public List<JsonObject> this[string name] =>
        Lists.TryGetValue(name, out var list) ? list : Lists[name] = new List<JsonObject>();

    public long NextId() => ++_nextId;

    public JsonObject? Find(string list, string key, long id) => this[list].FirstOrDefault(o => L(o[key]) == id);

    public string IssueToken(long deviceId)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        Tokens[token] = (deviceId, DateTimeOffset.UtcNow + TokenLifetime);
        return token;
    }

    public static string? S(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    public static decimal? D(JsonNode? n) =>
        n is JsonValue && decimal.TryParse(n.ToJsonString().Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    public static long? L(JsonNode? n) => D(n) is { } d ? (long)d : null;
    public static bool B(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    public static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    public static JsonArray Arr(IEnumerable<JsonNode> items) => new(items.Select(i => i.DeepClone()).ToArray());
}
