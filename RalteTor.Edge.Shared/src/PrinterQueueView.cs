using System.Text.Json.Serialization;

namespace RalteTor.Edge.Shared;

/// <summary>
/// An installed Windows print queue, kept as plain strings and flags.
/// </summary>
public sealed record PrinterQueueView(
    string Name,
    string Driver,
    string Port,
    bool IsDefault,
    bool Suggested,
    bool Offline,
    bool Error,
    bool PaperOut,
    string StatusText,
    bool Virtual = false,
    bool Paused = false)
{
    /// <summary>Usable right now: not offline, out of paper, in error or paused.</summary>
    [JsonIgnore]
    public bool Ready => !Offline && !PaperOut && !Error && !Paused;
}
