using System.Runtime.InteropServices;

namespace PelsaTo.App.Services
{
    /// <summary>
    /// Plays short synthesized chimes (via the WinMM PlaySound API on a background task, so it never
    /// blocks the UI) when the user mutes (descending) or unmutes (ascending) notifications. Ten themes
    /// differ in pitch, note count, waveform and harmonics. Each cue is rendered to an in-memory WAV
    /// every time it is played.
    /// </summary>
    public sealed class MuteSoundService
    {
        private const int SampleRate = 44100;
        private readonly LoggingService _log;

        public static readonly string[] ThemeKeys =
            { "Soft", "Marimba", "Bell", "Chime", "Bubble", "Glass", "Wood", "Hum", "Pluck", "Breath" };

        /// <summary>One synthesis preset: base frequency, semitone offsets of the notes, waveform,
        /// 2nd/3rd harmonic weights and note timing. <see cref="Themes"/> holds one row per theme key.</summary>
        private readonly record struct Theme(double Base, int[] Ups, int Wave, double H2, double H3,
                                             int StepMs, int AttackMs, int DecayMs);
        /// <summary>
        /// Row order must match ThemeKeys, because Play looks a row up by the key's index there.
        /// </summary>
        private static readonly Theme[] Themes = {
            // Soft: pure sine, A4 → E5.
            new(440.0, new[] { 0, 7 }, 0, 0.0, 0.0, 150, 12, 260),
            // Marimba: C5 → E5 → G5 with a faint 2nd harmonic and a short ring.
            new(523.25, new[] { 0, 4, 7 }, 0, 0.25, 0.0, 95, 3, 150),
            // Bell: D5 → D6 octave with 2nd and 3rd harmonics, sharp attacks and a long ~320 ms tail.
            new(587.33, new[] { 0, 12 }, 0, 0.40, 0.12, 140, 3, 320),
            // Chime: E5 → A5 → C#6 with a light 2nd harmonic.
            new(659.25, new[] { 0, 5, 9 }, 0, 0.10, 0.0, 110, 4, 220),
            // Bubble: pure sine, G4 → G5 octave.
            new(392.0, new[] { 0, 12 }, 0, 0.0, 0.0, 120, 6, 160),
            // Glass: A5 → E6, bright with a trace of 2nd harmonic.
            new(880.0, new[] { 0, 7 }, 0, 0.06, 0.0, 150, 4, 240),
            // Wood: triangle E4 → G4, quick and dry.
            new(330.0, new[] { 0, 3 }, 1, 0.0, 0.0, 85, 2, 120),
            // Hum: D4 → F#4 with a slow attack and a warm 2nd harmonic.
            new(293.66, new[] { 0, 4 }, 0, 0.15, 0.0, 180, 35, 260),
            // Pluck: B4 → F#5 → B5, fast steps and a short ring.
            new(493.88, new[] { 0, 7, 12 }, 0, 0.20, 0.05, 75, 2, 110),
            // Breath: triangle A#4 → C5 with a slow, soft attack.
            new(466.16, new[] { 0, 2 }, 1, 0.0, 0.0, 160, 30, 220),
        };

        public MuteSoundService(LoggingService log) => _log = log;

        /// <summary>Play the cue for muting (<paramref name="muted"/> = true) or unmuting.</summary>
        public void Play(string themeKey, bool muted, int volumePercent)
        {
            // "None" and a zero or negative volume mean silence.
            if (string.IsNullOrWhiteSpace(themeKey) || themeKey == "None" || volumePercent <= 0) return;
            var idx = Array.IndexOf(ThemeKeys, themeKey);
            if (idx < 0) return;
            // Clamped, so 150 becomes 1.0.
            var vol = Math.Clamp(volumePercent, 0, 100) / 100.0;
            byte[] wav;
            try
            {
                // Synthesis runs on the caller's thread; only playback moves to the background
                // task.
                wav = Synthesize(idx, muted, vol);   // pure function of its args — safe off the UI thread
            }
            catch (Exception ex)
            {
                _log.Warn("Mute sound synth failed: " + ex.Message);
                return;
            }
            // Fire-and-forget. SND_SYNC blocks the pool thread for the cue's length. SND_MEMORY
            // makes PlaySound read the byte array as a complete WAV image.
            _ = Task.Run(() =>
            {
                try { _ = PlaySound(wav, IntPtr.Zero, SND_SYNC | SND_MEMORY | SND_NODEFAULT); }
                catch (Exception ex) { _log.Warn("Mute sound play failed: " + ex.Message); }
            });
        }

        /// <summary>Localized display name for a theme key (keys themselves stay locale-neutral & persistent).</summary>
        public static string DisplayName(string key, bool en) => key switch
        {
            "Soft"    => en ? "Soft"    : "やわらか",
            "Marimba" => en ? "Marimba" : "マリンバ",
            "Bell"    => en ? "Bell"    : "ベル",
            "Chime"   => en ? "Chime"   : "チャイム",
            "Bubble"  => en ? "Bubble"  : "バブル",
            "Glass"   => en ? "Glass"   : "グラス",
            "Wood"    => en ? "Wood"    : "ウッド",
            "Hum"     => en ? "Hum"     : "ハム",
            "Pluck"   => en ? "Pluck"   : "プラック",
            "Breath"  => en ? "Breath"  : "ブレス",
            _         => key
        };

        /// <summary>
        /// Synthesize a theme cue (notes descending when <paramref name="muted"/>; volume pre-scaled)
        /// into a 16-bit mono PCM WAV. Each note starts <c>StepMs</c> after the previous one, with a
        /// linear attack and an exponential ring-out; the fundamental and its partials share one
        /// envelope, and the mix is peak-normalized before conversion.
        /// </summary>
        private static byte[] Synthesize(int idx, bool muted, double vol)
        {
            var th = Themes[idx];
            // Unmute = the theme's ascending ladder; mute = the same notes descending.
            var ups = th.Ups;
            // ToArray gives a separate descending copy, so the shared theme row keeps its
            // ascending order.
            var notes = muted ? ups.Reverse().ToArray() : ups;
            // Soft: 150 ms → 6615 samples, 260 ms ring → 11466, 12 ms attack → 529 (integer
            // division drops .2).
            var step = Math.Max(1, th.StepMs * SampleRate / 1000);
            var ring = Math.Max(1, th.DecayMs * SampleRate / 1000);
            var attack = Math.Max(1, th.AttackMs * SampleRate / 1000);
            // Each note lasts its step plus its ring, so consecutive notes overlap by the ring
            // length.
            var noteLen = step + ring;
            // 2205 samples is 50 ms. Soft totals 6615 + 18081 + 2205 = 26901 samples, about 0.61
            // s.
            var total = (notes.Length - 1) * step + noteLen + 2205 /* silent tail */;
            var f = new double[total];
            // At DecayMs after the attack the exponent is −3, and e^−3 ≈ 0.05.
            var decayTau = th.DecayMs / 1000.0 / 3.0;   // ring fades to ~5% after DecayMs
            for (var i = 0; i < notes.Length; i++)
            {
                var freq = th.Base * Math.Pow(2.0, notes[i] / 12.0);
                var start = i * step;
                for (var n = 0; n < noteLen && start + n < total; n++)
                {
                    var tt = n / (double)SampleRate;
                    var env = n < attack
                        ? n / (double)attack
                        : Math.Exp(-(tt - attack / (double)SampleRate) / decayTau);
                    // Phase restarts at zero at each note's start.
                    var w = 2 * Math.PI * freq * tt;   // shared phase for fundamental + partials
                    // Timbre: Wave 1 = triangle fundamental, H2/H3 = 2nd/3rd harmonic weights.
                    var v = Wave(th.Wave, w)
                          + th.H2 * Wave(th.Wave, 2 * w)
                          + th.H3 * Wave(th.Wave, 3 * w);
                    f[start + n] += env * v;
                }
            }
            // A tiny floor keeps an all-silent buffer from dividing by zero.
            var peak = 1e-9;
            for (var i = 0; i < total; i++) { var a = Math.Abs(f[i]); if (a > peak) peak = a; }
            var gain = 0.34 * vol / peak;   // peak lands at 0.34 × volume
            // 44-byte header followed by 2 bytes per mono sample.
            var wav = new byte[44 + total * 2];
            WriteWavHeader(wav, total);
            for (var i = 0; i < total; i++)
            {
                var s = f[i] * gain;
                if (s > 1) s = 1; else if (s < -1) s = -1;
                // Scaling by 32767 maps −1.0 to −32767, not −32768.
                var v = (short)(s * short.MaxValue);
                // Little-endian: low byte first, as WAV requires.
                wav[44 + i * 2] = (byte)(v & 0xFF);
                wav[44 + i * 2 + 1] = (byte)((v >> 8) & 0xFF);
            }
            return wav;
        }

        /// <summary>Waveform by kind: 0 = sine, 1 = triangle (softer body, used by Wood and Breath).</summary>
        private static double Wave(int kind, double phase) => kind switch
        {
            1 => (2.0 / Math.PI) * Math.Asin(Math.Sin(phase)),
            _ => Math.Sin(phase),
        };

        private static void WriteWavHeader(byte[] b, int sampleCount)
        {
            void Str(int o, string s) { for (var i = 0; i < s.Length; i++) b[o + i] = (byte)s[i]; }
            void I32(int o, int v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); b[o + 2] = (byte)(v >> 16); b[o + 3] = (byte)(v >> 24); }
            void I16(int o, short v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); }
            var dataSize = sampleCount * 2;
            var byteRate = SampleRate * 2;
            // The RIFF size excludes the first 8 bytes: 36 header bytes after them plus the data.
            Str(0, "RIFF"); I32(4, 36 + dataSize); Str(8, "WAVE");
            // fmt chunk of 16 bytes, format 1 (integer PCM), 1 channel.
            Str(12, "fmt "); I32(16, 16); I16(20, 1); I16(22, 1);
            // Block align 2 bytes, 16 bits per sample.
            I32(24, SampleRate); I32(28, byteRate); I16(32, 2); I16(34, 16);
            Str(36, "data"); I32(40, dataSize);
        }

        #region P/Invoke
        private const int SND_SYNC = 0x0000;
        private const int SND_MEMORY = 0x0004;
        private const int SND_NODEFAULT = 0x0002;
        [DllImport("winmm.dll", SetLastError = true)]
        private static extern bool PlaySound(byte[] data, IntPtr hMod, int flags);
        #endregion
    }
}
