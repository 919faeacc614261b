/*
 * Decides which microphone chunks to pass on. Quiet chunks are held for up to 0.3 seconds and
 * released with the next loud non-echo chunk. Chunks keep flowing for 0.7 seconds after the last
 * such chunk.
 */
namespace ValtaFen.Core;

/// <summary>Keeps a little speech before the trigger and stops a loudspeaker feedback loop.</summary>
public sealed class MicrophoneGate
{
    private readonly List<(byte[] Pcm, double Time)> preroll = [];
    private double? lastVoice;

    public List<byte[]> Take(byte[] pcm, double time, bool echo = false)
    {
        preroll.RemoveAll(item => time - item.Time > 0.3);
        // A loud chunk that is flagged as echo does not count as voice, so it only passes during
        // the tail or goes to the buffer.
        if (EchoDetector.Rms(pcm, 0, pcm.Length / 2) > 0.015 && !echo)
        {
            lastVoice = time;
            var audio = preroll.Select(item => item.Pcm).Append(pcm).ToList();
            preroll.Clear();
            return audio;
        }
        // Example: voice at 1.0 means a quiet chunk at 1.5 passes, while one at 1.8 is buffered.
        if (lastVoice is { } recent && time - recent <= 0.7) return [pcm];
        preroll.Add((pcm, time));
        return [];
    }
}
