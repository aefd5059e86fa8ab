/*
 * Builds a short start or stop chime in memory as a 16-bit mono PCM WAV and plays it through
 * winmm's PlaySound on a background task. Play turns a theme key into an index in ThemeKeys and
 * uses that index to pick the entry in Themes. Synthesize renders each note of the theme with an
 * attack ramp and an exponential decay, then normalizes the result to a fixed peak. WriteWavHeader
 * fills the 44-byte header that comes before the samples. Exceptions from synthesis or playback
 * are caught and logged as warnings.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace PelsaTo.App.Services;

// 録画開始/停止の効果音。システムのビープではなく、耳障りでないイージー系のプリセット10種から
// 選ぶ短いメロディ。WAV をメモリ上で合成して winmm に渡すので、音声ファイルの同梱は不要。
public sealed class RecSoundService
{
    /// <summary>
    /// The index of a key here selects the entry at the same position in Themes, so the two arrays
    /// must stay in the same order.
    /// </summary>
    public static readonly string[] ThemeKeys = { "Blip", "Pop", "Beep", "Ding", "Knock", "Coin", "Tick", "Chirp", "Bloop", "Snap" };

    private const int SampleRate = 44100;
    private readonly LoggingService _log;

    public RecSoundService(LoggingService log) { _log = log; }

    // themeKey: ThemeKeys のいずれか。start=true で開始音、false で停止音（下行）。
    public void Play(string themeKey, bool start, int volumePercent)
    {
        if (string.IsNullOrWhiteSpace(themeKey) || themeKey == "None" || volumePercent <= 0) return;
        var idx = Array.IndexOf(ThemeKeys, themeKey);
        // Keys not in ThemeKeys play nothing, just like blank keys, "None" or a volume of zero or
        // less.
        if (idx < 0) return;
        // Volumes above 100 are capped, so 150 plays as 1.0.
        var vol = Math.Clamp(volumePercent, 0, 100) / 100.0;
        byte[] wav;
        try { wav = Synthesize(idx, start == false, vol); }
        catch (Exception ex) { _log.Warn("Rec sound synth failed: " + ex.Message); return; }
        // PlaySound with SND_SYNC blocks until the sound ends, so it runs on a pool thread and the
        // task is discarded, letting Play return at once.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try { PlaySound(wav, IntPtr.Zero, SND_SYNC | SND_MEMORY | SND_NODEFAULT); }
            catch (Exception ex) { _log.Warn("Rec sound play failed: " + ex.Message); }
        });
    }

    // UI表示用の名前（en=true で英語、それ以外は日本語）
    public static string DisplayName(string key, bool en) => key switch
    {
        "Blip" => en ? "Blip" : "ブリップ",
        "Pop" => en ? "Pop" : "ポップ",
        "Beep" => en ? "Beep" : "ビープ",
        "Ding" => en ? "Ding" : "ディン",
        "Knock" => en ? "Knock" : "ノック",
        "Coin" => en ? "Coin" : "コイン",
        "Tick" => en ? "Tick" : "ティック",
        "Chirp" => en ? "Chirp" : "チャープ",
        "Bloop" => en ? "Bloop" : "ブループ",
        "Snap" => en ? "Snap" : "スナップ",
        _ => key,
    };

    // ---- シンセ ----
    // falling=true なら途中の音程を逆順にして下がる（停止音用）。演奏を終えた音は
    // 指数減衰で消える（アタックは少しだけ）。
    private readonly record struct Theme(double Base, int[] Ups, int Wave, double H2, double H3, int StepMs, int AttackMs, int DecayMs);

    private static byte[] Synthesize(int idx, bool falling, double vol)
    {
        var T = Themes[idx];
        var ups = falling ? T.Ups.Reverse().ToArray() : T.Ups;
        // Milliseconds become sample counts of at least 1; Blip's 80 ms step is 80*44100/1000 =
        // 3528 samples.
        int step = Math.Max(1, T.StepMs * SampleRate / 1000);
        int decay = Math.Max(1, T.DecayMs * SampleRate / 1000);
        int attack = Math.Max(1, T.AttackMs * SampleRate / 1000);
        int noteLen = step + decay;
        // Each note starts one step after the previous one and lasts step + decay samples, and
        // SampleRate/25 (1764 samples) of tail is added; for Blip that is 3528 + 8379 + 1764 =
        // 13671.
        int total = (ups.Length - 1) * step + noteLen + SampleRate / 25;
        var buf = new double[total];
        // With tau at a third of DecayMs, the envelope has fallen to about e^-3 (roughly 5%) one
        // DecayMs after the attack ends.
        double tau = T.DecayMs / 1000.0 / 3.0;
        for (int n = 0; n < ups.Length; n++)
        {
            // Ups are semitone offsets, so 12 doubles the frequency and Blip's second note is
            // 1318.5 Hz.
            double f = T.Base * Math.Pow(2.0, ups[n] / 12.0);
            int start = n * step;
            for (int i = 0; i < noteLen && start + i < total; i++)
            {
                double t = i / (double)SampleRate;
                // The envelope ramps linearly from 0 to 1 over the attack, then decays
                // exponentially from the end of the attack, so it is continuous at 1.
                double env = i < attack ? i / (double)attack : Math.Exp(-(t - attack / (double)SampleRate) / tau);
                double w = 2 * Math.PI * f * t;
                // The second and third harmonics use the same waveform, weighted by H2 and H3.
                double v = Wave(T.Wave, w) + T.H2 * Wave(T.Wave, 2 * w) + T.H3 * Wave(T.Wave, 3 * w);
                buf[start + i] += env * v;
            }
        }
        // Peak starts slightly above zero so an all-silent buffer cannot cause a division by zero.
        double peak = 1e-9;
        for (int i = 0; i < total; i++) { var a = Math.Abs(buf[i]); if (a > peak) peak = a; }
        // Scales the loudest sample to 0.34 of full scale times vol; the clamp below only catches
        // rounding.
        double gain = 0.34 * vol / peak;
        var wav = new byte[44 + total * 2];
        WriteWavHeader(wav, total);
        for (int i = 0; i < total; i++)
        {
            double s = buf[i] * gain;
            if (s > 1) s = 1; else if (s < -1) s = -1;
            // Each sample is written little-endian, low byte first, after the 44-byte header.
            short p = (short)(s * short.MaxValue);
            wav[44 + i * 2] = (byte)(p & 0xFF);
            wav[44 + i * 2 + 1] = (byte)((p >> 8) & 0xFF);
        }
        return wav;
    }

    /// <summary>
    /// Kind 1 is a triangle wave: asin(sin) spans ±π/2, and 2/π scales it to ±1; any other kind
    /// gives a sine.
    /// </summary>
    private static double Wave(int kind, double phase) => kind switch
    {
        1 => 0.6366197723675814 * Math.Asin(Math.Sin(phase)),
        _ => Math.Sin(phase),
    };

    /// <summary>
    /// Writes a PCM header with format tag 1, one channel, 44100 Hz, block align 2 and 16 bits; the
    /// RIFF size is 36 plus the data bytes.
    /// </summary>
    private static void WriteWavHeader(byte[] b, int sampleCount)
    {
        void Str(int o, string s) { for (int i = 0; i < s.Length; i++) b[o + i] = (byte)s[i]; }
        void I32(int o, int v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); b[o + 2] = (byte)(v >> 16); b[o + 3] = (byte)(v >> 24); }
        void I16(int o, short v) { b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); }
        int dataSize = sampleCount * 2;
        int byteRate = SampleRate * 1 * 16 / 8;
        Str(0, "RIFF"); I32(4, 36 + dataSize);
        Str(8, "WAVE"); Str(12, "fmt "); I32(16, 16);
        I16(20, 1); I16(22, 1); I32(24, SampleRate); I32(28, byteRate); I16(32, 2); I16(34, 16);
        Str(36, "data"); I32(40, dataSize);
    }

    // ---- Win32 ----
    [DllImport("winmm.dll", SetLastError = true)]
    private static extern bool PlaySound(byte[] data, IntPtr hMod, int flags);
    private const int SND_SYNC = 0x0000;
    /// <summary>
    /// SND_MEMORY makes PlaySound treat the byte array as a complete WAV image, and SND_NODEFAULT
    /// keeps it from playing the system default sound if that image can't be played.
    /// </summary>
    private const int SND_MEMORY = 0x0004;
    private const int SND_NODEFAULT = 0x0002;

    // --- 10 themes ---
    // Wave 0=sine 1=triangle.
    private static readonly Theme[] Themes = {
        new Theme(659.25, new[]{0, 12},    0, 0.00, 0.00, 80,  2, 110), // Blip
        new Theme(440.00, new[]{0, 7},     0, 0.00, 0.00, 95,  4, 130), // Pop
        new Theme(880.00, new[]{0, 5},     1, 0.00, 0.00, 80,  2, 90),  // Beep
        new Theme(987.77, new[]{0, 4, 7},  0, 0.30, 0.10, 110, 3, 200), // Ding
        new Theme(196.00, new[]{0, 3},     1, 0.00, 0.00, 75,  2, 100), // Knock
        new Theme(987.77, new[]{0, 7, 12}, 0, 0.10, 0.00, 60,  2, 80),  // Coin
        new Theme(1318.50,new[]{0, 5},     0, 0.00, 0.00, 55,  1, 60),  // Tick
        new Theme(1046.50,new[]{0, 12},    0, 0.05, 0.00, 90,  3, 120), // Chirp
        new Theme(329.63, new[]{0, 7},     0, 0.00, 0.00, 110, 6, 150), // Bloop
        new Theme(1500.0, new[]{0, 7},     1, 0.00, 0.00, 55,  1, 70),  // Snap
    };
}
