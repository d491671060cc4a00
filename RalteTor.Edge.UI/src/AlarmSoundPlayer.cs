/*
 * Plays alarm tones from AlarmToneSynth, keeping the WAV bytes in a static dictionary keyed by
 * sound id and volume. One player is tracked at a time, and a new sound stops the previous one.
 */
using System.IO;
using System.Media;
using RalteTor.Edge.Shared;

namespace RalteTor.Edge.UI;

/// <summary>
/// Alarm sesi (ses kimligi + siddet) sentezlenip WAV olarak calinir;
/// sonuc ses/siddet cifti basina tek kez onbellege alinir.
/// </summary>
internal static class AlarmSoundPlayer
{
    private static readonly Dictionary<(string SoundId, int Volume), byte[]> Cache = [];
    private static SoundPlayer? _current;

    public static void Play(string? soundId, int volume)
    {
        if (soundId is null)
            return;

        var key = (soundId, volume);
        if (!Cache.TryGetValue(key, out var wav))
        {
            var synthesized = AlarmToneSynth.Wav(soundId, volume);
            // A null synthesis result is not cached, so the same pair is synthesized again on the
            // next call.
            if (synthesized is null)
                return;
            Cache[key] = wav = synthesized;
        }

        try
        {
            // Play is asynchronous, so the previous player is stopped explicitly. Any failure is
            // logged and not rethrown.
            _current?.Stop();
            var player = new SoundPlayer(new MemoryStream(wav, false));
            player.Play();
            _current = player;
        }
        catch (Exception ex)
        {
            UiLog.Error("AlarmSound", ex);
        }
    }
}
