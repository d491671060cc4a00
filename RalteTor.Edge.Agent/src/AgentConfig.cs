/*
 * Holds the agent's settings and reads or writes them as indented JSON in agent.config.json next
 * to the executable. Load falls back to defaults when the file is absent or deserializes to null,
 * and IsPaired reports whether the pairing credentials are present.
 */
using System.IO;
using System.Text.Json;

namespace RalteTor.Edge.Agent;

public sealed class AgentConfig
{
    private static readonly JsonSerializerOptions Json =
        new() { WriteIndented = true };

    /// Edge base URL. Local default; can be changed by editing agent.config.json.
    public string EdgeUrl { get; set; } = "http://127.0.0.1:9477";

    public string? AgentId { get; set; }
    public string? HmacSecret { get; set; }

    /// Which oturum station this agent drives.
    public long StationId { get; set; } = 1;

    private static string Path =>
        System.IO.Path.Combine(AppContext.BaseDirectory, "agent.config.json");

    public static AgentConfig Load() =>
        File.Exists(Path)
            ? JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(Path)) ?? new()
            : new();

    public void Save() => File.WriteAllText(Path, JsonSerializer.Serialize(this, Json));

    /// <summary>
    /// Both values must be non-blank, so a whitespace-only id or secret counts as unpaired and
    /// triggers pairing again.
    /// </summary>
    public bool IsPaired => !string.IsNullOrWhiteSpace(AgentId)
                            && !string.IsNullOrWhiteSpace(HmacSecret);
}
