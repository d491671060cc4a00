using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// Marks what the What's New window showed as seen: a shown note by its version (a manifest
/// fallback note through markManifestSeen, any other through markSeen), and the running version
/// when the window closes.
/// </summary>
internal sealed class WhatsNewSeenMarker(string runningVersion, Action<string>? markSeen, Action<string>? markManifestSeen)
{
    public void NoteRendered(ReleaseNoteDto? note)
    {
        if (note == null || string.IsNullOrWhiteSpace(note.Version)) return;
        if (ReleaseNotesResolver.IsManifestFallback(note)) markManifestSeen?.Invoke(note.Version);
        else markSeen?.Invoke(note.Version);
    }

    public void MarkRunningVersionSeen()
    {
        if (!string.IsNullOrWhiteSpace(runningVersion)) markSeen?.Invoke(runningVersion);
    }
}
