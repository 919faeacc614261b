/*
 * Resamples floating-point samples to 24000 Hz by averaging the input over each output span, then
 * packs the results as 16-bit little-endian PCM into 4800-byte frames handed to a callback.
 */
namespace ValtaFen.Core;

public sealed class Pcm
{
    private readonly double interval;
    private double remaining;
    private double total;
    private int offset;
    private readonly byte[] frame = new byte[4800];
    public Pcm(int rate)
    {
        if (rate < 8000 || rate > 384000) throw new UserError("The device audio sample rate is unsupported.");
        // Input samples per output sample: at 48000 Hz this is 2, so each output averages two
        // inputs; at 16000 Hz each input feeds 1.5 outputs.
        interval = rate / 24000.0;
        remaining = interval;
    }
    public void Add(double sample, Action<byte[]> emit)
    {
        if (!double.IsFinite(sample)) sample = 0;
        var input = 1.0;
        while (input + 1e-9 >= remaining)
        {
            total += sample * remaining;
            input -= remaining;
            var output = (short)Math.Clamp(Math.Round(total / interval * 32768), -32768, 32767);
            System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(frame.AsSpan(offset), output);
            offset += 2;
            // The frame array is reused, so each emitted frame is a copy.
            if (offset == frame.Length) { emit((byte[])frame.Clone()); offset = 0; }
            total = 0;
            remaining = interval;
        }
        if (input > 0) { total += sample * input; remaining -= input; }
    }
}
