/*
 * Flags microphone audio that follows system playback by tracking per-interval loudness for both
 * tracks. Observe turns 16-bit little-endian PCM into one RMS level per fixed block, keyed by a
 * time index, and trims old entries. IsEcho compares the recent microphone levels with system
 * levels at several time shifts. Both dictionaries and the newest index are shared state, so
 * Observe must run before IsEcho can answer true.
 */
using System.Buffers.Binary;

namespace ValtaFen.Core;

/// <summary>Detects system playback returning through the microphone.</summary>
public sealed class EchoDetector
{
    public const double Step = 0.02;
    private readonly Dictionary<int, double> system = [];
    private readonly Dictionary<int, double> microphone = [];
    private int newest = int.MinValue;

    public void Observe(string track, byte[] pcm, double time)
    {
        var levels = track == "system" ? system : microphone;
        var samples = pcm.Length / 2;
        const int size = 480;
        // Times map to index round(time / 0.02); for example, time 1.0 with 960 samples fills
        // indexes 50 and 51.
        var instant = (int)Math.Round(time / Step);
        for (var position = 0; position < samples; position += size, instant++)
        {
            levels[instant] = Rms(pcm, position, Math.Min(samples, position + size));
            newest = Math.Max(newest, instant);
        }
        Trim(system);
        Trim(microphone);
    }

    private void Trim(Dictionary<int, double> levels)
    {
        if (levels.Count <= 200) return;
        // Trimming starts only above 200 entries, and then keeps the last 150 indexes counted back
        // from the newest index across both tracks.
        foreach (var key in levels.Keys.Where(key => key < newest - 150).ToArray()) levels.Remove(key);
    }

    public bool IsEcho(double time)
    {
        // The window ends one index before the given time and covers 50 indexes, of which at least
        // 37 (50*3/4 in integer math) must have microphone levels.
        var latest = (int)Math.Round(time / Step) - 1;
        const int count = 50;
        var windows = Enumerable.Range(latest - count + 1, count).Where(microphone.ContainsKey)
            .Select(i => (InstantIndex: i, Level: microphone[i])).ToArray();
        if (windows.Length < count * 3 / 4) return false;

        // If the system track stayed at or below 0.01 over a wider span around the window (65
        // indexes back, 14 ahead), there is nothing to echo.
        if (Enumerable.Range(latest - count - 15, count + 30).Where(system.ContainsKey).Select(i => system[i]).DefaultIfEmpty(0).Max() <= 0.01)
            return false;
        var best = -1.0;
        // A pair uses the microphone at index i and the system at i - lag, so a positive lag means
        // the microphone trails playback by up to 15 indexes.
        for (var lag = -5; lag <= 15; lag++)
        {
            var pairs = windows.Where(item => system.ContainsKey(item.InstantIndex - lag))
                .Select(item => (X: LogLevel(system[item.InstantIndex - lag]), Y: LogLevel(item.Level))).ToArray();
            if (pairs.Length >= count * 3 / 4) best = Math.Max(best, Correlation(pairs));
        }
        return best >= 0.8;
    }

    private static double Correlation((double X, double Y)[] pairs)
    {
        var averageX = pairs.Average(p => p.X);
        var averageY = pairs.Average(p => p.Y);
        var products = 0.0;
        var xx = 0.0;
        var yy = 0.0;
        foreach (var (x, y) in pairs)
        {
            products += (x - averageX) * (y - averageY);
            xx += (x - averageX) * (x - averageX);
            yy += (y - averageY) * (y - averageY);
        }
        // Returns 0 when either side is nearly constant, which avoids dividing by zero.
        return xx < 1e-9 || yy < 1e-9 ? 0 : products / Math.Sqrt(xx * yy);
    }

    /// <summary>
    /// Start and end count samples, not bytes; each sample is scaled to the range -1 to 1.
    /// </summary>
    public static double Rms(byte[] pcm, int start, int end)
    {
        if (end <= start) return 0;
        var total = 0.0;
        for (var index = start; index < end; index++)
        {
            var sample = BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(index * 2, 2)) / 32768.0;
            total += sample * sample;
        }
        return Math.Sqrt(total / (end - start));
    }

    /// <summary>
    /// The small offset keeps silence (level 0) from becoming negative infinity.
    /// </summary>
    internal static double LogLevel(double level) => Math.Log10(level + 0.0003);
}
