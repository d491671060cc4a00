using System.Text.Json;

namespace RalteTor.Edge.Shared;

public static class TillModules
{
    /// <summary>The key under which the module switches are stored.</summary>
    public const string MetaKey = "settings.modules";

    /// <summary>The friendly copy shown when a section is switched off.</summary>
    public const string SwitchedOffNotice = "Bu bölüm işletme ayarlarından kapatıldı";

    /// <summary>The cloud <c>modules</c> JSON key — the stable lowercase spellings.</summary>
    public static string CloudKey(TillModule module) => module switch
    {
        TillModule.Reservations => "reservations",
        TillModule.Customers => "customers",
        TillModule.DeviceRental => "device_rental",
        TillModule.DeviceService => "device_service",
        TillModule.GameExchange => "game_exchange",
        TillModule.Shifts => "shifts",
        TillModule.Promotions => "promotions",
        TillModule.PcStations => "pc_stations",
        _ => throw new ArgumentOutOfRangeException(nameof(module), module, null),
    };

    /// <summary>The Turkish labels, shared by <see cref="DisabledMessage"/>.</summary>
    public static string Label(TillModule module) => module switch
    {
        TillModule.Reservations => "Rezervasyon",
        TillModule.Customers => "Müşteriler",
        TillModule.DeviceRental => "Cihaz Kiralama",
        TillModule.DeviceService => "Teknik Servis",
        TillModule.GameExchange => "Oyun Takas",
        TillModule.Shifts => "Vardiyalar",
        TillModule.Promotions => "Kampanyalar",
        TillModule.PcStations => "PC İstasyonları",
        _ => throw new ArgumentOutOfRangeException(nameof(module), module, null),
    };

    /// <summary>'{Label} bölümü işletme ayarlarında kapalı.'</summary>
    public static string DisabledMessage(TillModule module) =>
        $"{Label(module)} bölümü işletme ayarlarında kapalı.";

    /// <summary>The inverse of <see cref="CloudKey"/> — a cloud key to its enum member,
    /// or <c>null</c> for an unknown key.</summary>
    public static TillModule? FromCloudKey(string cloudKey) =>
        All.Cast<TillModule?>().FirstOrDefault(
            module => string.Equals(CloudKey(module!.Value), cloudKey, StringComparison.Ordinal));

    /// <summary>Reads a cloud response that may be a module denial: <c>403</c> whose
    /// body <c>code</c> is <c>MODULE_DISABLED</c> and whose <c>module</c> names a known
    /// <see cref="CloudKey"/> token — any other status/code/token is not a module denial.</summary>
    public static bool TryReadDisabled(int statusCode, string? body, out TillModule module)
    {
        // A placeholder only; callers should read it only when the method returns true.
        module = TillModule.Reservations;
        // Only a 403 with a non-blank body can be a module denial; every other status returns
        // false without parsing.
        if (statusCode != 403 || string.IsNullOrWhiteSpace(body))
            return false;
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("code", out var code) &&
                code.ValueKind == JsonValueKind.String &&
                string.Equals(code.GetString(), "MODULE_DISABLED", StringComparison.Ordinal) &&
                root.TryGetProperty("module", out var named) &&
                named.ValueKind == JsonValueKind.String &&
                FromCloudKey(named.GetString() ?? string.Empty) is { } resolved)
            {
                module = resolved;
                return true;
            }
        }
        catch (JsonException)
        {
            // Any non-JSON 403 body is simply not the module denial.
        }
        return false;
    }

    /// <summary>
    /// Holds every enum member, so both FromCloudKey and the watch signature cover a newly added
    /// module without any list to update.
    /// </summary>
    public static IReadOnlyList<TillModule> All { get; } = Enum.GetValues<TillModule>().Distinct().ToArray();
}

/// <summary>Tracks the adopted module switches so a poll reacts only when the
/// effective switches themselves changed.</summary>
public sealed class ModuleSignatureWatch
{
    /// <summary>
    /// Null until Adopt runs, so before that any non-null signature counts as changed.
    /// </summary>
    private string? _adopted;

    /// <summary>Sets the baseline to compare against.</summary>
    public void Adopt(IReadOnlyDictionary<string, bool> loaded) => _adopted = Normalize(ModuleSwitches.From(loaded));

    /// <summary>True only when the stored signature names an effective-switch set
    /// distinct from the adopted baseline; unknown keys and reordered objects
    /// compare EFFECTIVELY (only the known modules' on/off values matter).</summary>
    public bool Changed(string? signature) =>
        signature is not null && !string.Equals(Normalize(ModuleSwitches.FromStored(signature)), _adopted, StringComparison.Ordinal);

    /// <summary>
    /// Builds a fixed-order "key=True/False" list over the known modules only, e.g.
    /// "reservations=True,customers=False,…", so key order and unknown keys make no difference.
    /// </summary>
    private static string Normalize(ModuleSwitches switches) =>
        string.Join(",", TillModules.All.Select(module => $"{TillModules.CloudKey(module)}={switches.IsOn(module)}"));
}

/// <summary>The till's module switches: DEFAULT-ON — a key is on unless a source
/// explicitly sets <c>false</c>; non-boolean values are ignored, and an empty map
/// means all are on.</summary>
public sealed class ModuleSwitches
{
    private readonly IReadOnlyDictionary<string, bool> _switches;

    /// <summary>
    /// Every public factory hands in a dictionary it owns, so the wrapped map is never shared with
    /// a caller.
    /// </summary>
    private ModuleSwitches(IReadOnlyDictionary<string, bool> switches) => _switches = switches;

    /// <summary>The case-ordinal map this switch set wraps.</summary>
    public IReadOnlyDictionary<string, bool> Values => _switches;

    /// <summary>A switch set where every module is on ("hepsi açık").</summary>
    public static ModuleSwitches AllOn { get; } = new(new Dictionary<string, bool>(StringComparer.Ordinal));

    /// <summary>True unless the map explicitly carries <c>false</c> for the key.</summary>
    public bool IsOn(TillModule module) =>
        !_switches.TryGetValue(TillModules.CloudKey(module), out var value) || value;

    /// <summary>Wraps a case-ordinal map — <see cref="AllOn"/> on a null/empty map;
    /// copies, so the caller's map can keep changing.</summary>
    public static ModuleSwitches From(IReadOnlyDictionary<string, bool>? switches) =>
        switches is { Count: > 0 }
            ? new ModuleSwitches(new Dictionary<string, bool>(switches, StringComparer.Ordinal))
            : AllOn;

    /// <summary>Maps a cloud <c>modules</c> element (<c>{"reservations":true,…}</c>) —
    /// booleans only. A non-object element, or one with no boolean member, is the
    /// default-on set. Later duplicate keys win, like JSON object parsing.</summary>
    public static ModuleSwitches FromCloud(JsonElement element)
    {
        // A JSON array, string or null here means all modules are on, never all off.
        if (element.ValueKind != JsonValueKind.Object)
            return AllOn;
        return From(element.EnumerateObject()
            .Where(property => property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
            .GroupBy(property => property.Name, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last().Value.ValueKind == JsonValueKind.True, StringComparer.Ordinal));
    }

    /// <summary>Parses a stored signature (<see cref="ToStored"/>'s own shape) —
    /// default-on whenever it is not a usable object.</summary>
    public static ModuleSwitches FromStored(string? json)
    {
        // A blank stored value means all on, matching the default for the map.
        if (string.IsNullOrWhiteSpace(json))
            return AllOn;
        try
        {
            using var document = JsonDocument.Parse(json);
            return FromCloud(document.RootElement);
        }
        catch (JsonException)
        {
            // A corrupt signature falls back to all on instead of throwing during a poll.
            return AllOn;
        }
    }

    /// <summary>The stored signature — the WHOLE map exactly as held (unknown keys
    /// included).</summary>
    public string ToStored() => System.Text.Json.JsonSerializer.Serialize(_switches);
}
