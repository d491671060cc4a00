/*
 * Synthesizes short alarm sounds as in-memory WAV files. A sound id selects a list of tones and
 * rests, and each tone is rendered into 16-bit samples at a fixed rate with a short fade in and
 * out. Encode then wraps all samples in a mono PCM header. An unknown id yields null instead of a
 * file.
 */
using System.Text;

namespace RalteTor.Edge.Shared;

public static class AlarmToneSynth
{
   public const int SampleRate = 22050;
   private const double RampSeconds = 0.005;

   public static byte[]? Wav(string soundId, int volume)
   {
      var pattern = Pattern(soundId);
      if (pattern.Count == 0) return null;
      // Volume is clamped to the policy range, scaled to 0..1, squared so low settings get quieter
      // faster, and capped at 0.85 of full scale. A volume of 50, if inside the range, gives 0.25
      // × 0.85 = 0.2125, and peaks stay inside short.
      double amplitude = Math.Pow(Math.Clamp(volume, AlarmSoundPolicy.MinVolume, AlarmSoundPolicy.MaxVolume) / 100.0, 2) * 0.85;
      var samples = new List<short>();
      foreach (var tone in pattern)
      {
         // A 220 ms tone gives 22050 × 220 / 1000 = 4851 samples, with integer division
         // truncating.
         int length = SampleRate * tone.Milliseconds / 1000;
         // 22050 × 0.005 = 110.25 truncates to 110 samples. Max keeps it at least 1 so the
         // envelope never divides by zero.
         int ramp = Math.Max(1, (int)(SampleRate * RampSeconds));
         for (int i = 0; i < length; i++)
         {
            if (tone.Frequency <= 0) { samples.Add(0); continue; }
            double time = (double)i / SampleRate;
            // The envelope ramps linearly from 0 over the first and last ramp samples to avoid
            // clicks. Time restarts at zero for each tone because i does.
            double envelope = Math.Min(1, Math.Min((double)i / ramp, (double)(length - 1 - i) / ramp));
            double wave;
            if (tone.Decay)
            {
               // Decaying tones also fade exponentially from their own start and add a quieter
               // second harmonic.
               envelope *= Math.Exp(-5 * time);
               wave = 0.75 * Math.Sin(2 * Math.PI * tone.Frequency * time)
                         + 0.25 * Math.Sin(2 * Math.PI * tone.Frequency * 2 * time);
            }
            else
               wave = Math.Sin(2 * Math.PI * tone.Frequency * time);
            samples.Add((short)Math.Round(wave * envelope * amplitude * 32767));
         }
      }
      return Encode(samples);
   }

   private static IReadOnlyList<Tone> Pattern(string soundId) => soundId switch
   {
      "two-tone" => [new Tone(880, 220), new Tone(660, 320)],
      "bell" => [new Tone(1047, 520, Decay: true), new Tone(0, 60), new Tone(1047, 520, Decay: true)],
      "triple-beep" => [
         new Tone(1000, 120), new Tone(0, 80),
         new Tone(1000, 120), new Tone(0, 80),
         new Tone(1000, 120)],
      "rising" => [new Tone(523, 150), new Tone(659, 150), new Tone(784, 280)],
      "siren" => [
         new Tone(950, 180), new Tone(750, 180), new Tone(950, 180),
         new Tone(750, 180), new Tone(950, 180), new Tone(750, 180)],
      "chime" => [new Tone(880, 180, Decay: true), new Tone(0, 60), new Tone(1175, 180, Decay: true)],
      _ => Array.Empty<Tone>()
   };

   private readonly record struct Tone(double Frequency, int Milliseconds, bool Decay = false);

   private static byte[] Encode(IReadOnlyList<short> samples)
   {
      int dataBytes = samples.Count * 2;
      // The header is 44 bytes, and 36 is that size minus the 8-byte RIFF id and size.
      // BinaryWriter writes little-endian. Byte rate and block align assume one channel of 2-byte
      // samples.
      using var stream = new MemoryStream(44 + dataBytes);
      using var writer = new BinaryWriter(stream);
      writer.Write(Encoding.ASCII.GetBytes("RIFF"));
      writer.Write(36 + dataBytes);
      writer.Write(Encoding.ASCII.GetBytes("WAVE"));
      writer.Write(Encoding.ASCII.GetBytes("fmt "));
      writer.Write(16);
      writer.Write((short)1);
      writer.Write((short)1);
      writer.Write(SampleRate);
      writer.Write(SampleRate * 2);
      writer.Write((short)2);
      writer.Write((short)16);
      writer.Write(Encoding.ASCII.GetBytes("data"));
      writer.Write(dataBytes);
      foreach (var sample in samples) writer.Write(sample);
      writer.Flush();
      return stream.ToArray();
   }
}
