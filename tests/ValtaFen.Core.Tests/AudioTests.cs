/*
 * Exercises audio parts of ValtaFen.Core with synthetic input: Pcm turning float samples at other
 * rates into 16-bit frames, EchoDetector and MicrophoneGate judging 20 ms window levels, and
 * AutomaticSchedule deciding when an automatic answer may be claimed. Square builds 24 kHz
 * little-endian PCM with one chosen level per window, and Samples reads frames back as shorts for
 * exact comparison.
 */
using System.Buffers.Binary;

namespace ValtaFen.Core.Tests;

public class AudioTests
{
    private static short[] Samples(byte[] frame)
    {
        // An odd trailing byte is dropped by the integer division.
        var samples = new short[frame.Length / 2];
        for (var index = 0; index < samples.Length; index++)
        {
            samples[index] = BinaryPrimitives.ReadInt16LittleEndian(frame.AsSpan(index * 2));
        }
        return samples;
    }

    // 24 kHz PCM holding one ±level square wave per 20 ms window.
    private static byte[] Square(params double[] levels)
    {
        // 960 bytes is 480 samples, 20 ms at 24 kHz, so index / 480 picks the window's level and
        // index % 2 flips the sign each sample; a level of 0.1 gives samples of +3277 and -3277.
        var pcm = new byte[levels.Length * 960];
        for (var index = 0; index < pcm.Length / 2; index++)
        {
            var value = (short)Math.Round(levels[index / 480] * 32767 * (index % 2 == 0 ? 1 : -1));
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(index * 2), value);
        }
        return pcm;
    }

    [Fact]
    public void PcmAveragesFortyEightKilohertzIntoClampedFrames()
    {
        var pcm = new Pcm(48_000);
        List<byte[]> frames = [];
        for (var index = 0; index < 9600; index++)
        {
            // The first 4800 inputs alternate 0.5 and 0.25, averaging to 0.375, which scales to
            // 12288; the rest pair NaN with 3.0 and must give short.MaxValue. 9600 inputs at 48
            // kHz are 200 ms, expected as two 4800-byte frames of 2400 samples each.
            pcm.Add(index < 4800 ? (index % 2 == 0 ? 0.5 : 0.25) : (index % 2 == 0 ? double.NaN : 3.0), frames.Add);
        }
        Assert.Equal(2, frames.Count);
        Assert.All(frames, frame => Assert.Equal(4800, frame.Length));
        Assert.All(Samples(frames[0]), sample => Assert.Equal(12288, sample));
        Assert.All(Samples(frames[1]), sample => Assert.Equal(short.MaxValue, sample));
    }

    [Fact]
    public void PcmKeepsTheLevelWhenRaisingTheRate()
    {
        // 1600 inputs at 16 kHz must fill exactly one frame, and -0.75 scaled by 32768 is -24576,
        // so every raised-rate sample must keep the constant level.
        const int rate = 16_000;
        var pcm = new Pcm(rate);
        List<byte[]> frames = [];
        for (var index = 0; index < rate / 10; index++)
        {
            pcm.Add(-0.75, frames.Add);
        }
        Assert.Single(frames);
        Assert.All(Samples(frames[0]), sample => Assert.Equal(-24576, sample));
    }

    [Theory]
    [InlineData(7_999)]
    [InlineData(384_001)]
    public void PcmRefusesUnsupportedRates(int rate)
    {
        // Rates one below 8000 and one above 384000 must throw UserError from the constructor.
        Assert.Throws<UserError>(() => new Pcm(rate));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void EchoIsMicrophoneLevelsFollowingSystemLevels(bool related)
    {
        // The fixed seed makes the levels repeatable. In the related case the microphone repeats
        // the system level three windows (60 ms) later at 30% strength; otherwise both sides are
        // independent random levels.
        var random = new Random(7);
        var system = Enumerable.Range(0, 60).Select(_ => 0.02 + random.NextDouble() * 0.5).ToArray();
        var microphone = Enumerable.Range(0, 60)
            .Select(index => related ? (index < 3 ? 0.01 : system[index - 3] * 0.3) : 0.02 + random.NextDouble() * 0.5).ToArray();
        var echo = new EchoDetector();
        // Twelve packets of five 20 ms windows cover all 60 levels, stamped every 0.1 s, so IsEcho
        // is asked at 1.2 s, the end of the last packet.
        for (var packet = 0; packet < 12; packet++)
        {
            echo.Observe("system", Square(system[(packet * 5)..(packet * 5 + 5)]), packet * 0.1);
            echo.Observe("microphone", Square(microphone[(packet * 5)..(packet * 5 + 5)]), packet * 0.1);
        }
        Assert.Equal(related, echo.IsEcho(1.2));
    }

    private static readonly byte[] Quiet = Square(0.005, 0.005, 0.005, 0.005, 0.005);
    private static byte[] Voice() => Square(0.1, 0.1, 0.1, 0.1, 0.1);

    [Fact]
    public void MicrophoneGateReleasesPreRollWithVoiceAndHoldsOn()
    {
        var gate = new MicrophoneGate();
        byte[][] quiet = [[.. Quiet], [.. Quiet], [.. Quiet], [.. Quiet], [.. Quiet]];
        Assert.Empty(gate.Take(quiet[0], 0));
        Assert.Empty(gate.Take(quiet[1], 0.15));
        Assert.Empty(gate.Take(quiet[2], 0.25));
        var voice = Voice();
        // Voice at 0.4 s must release the quiet packets from 0.15 s and 0.25 s before itself, but
        // not the one from 0 s.
        Assert.Equal([quiet[1], quiet[2], voice], gate.Take(voice, 0.4));
        Assert.Equal([voice], gate.Take(voice, 0.5));
        // Quiet at 0.9 s, 0.4 s after the last voice, still passes; quiet at 1.3 s, 0.8 s after,
        // is held and then released as pre-roll by the voice at 1.4 s.
        Assert.Equal([quiet[3]], gate.Take(quiet[3], 0.9));
        Assert.Empty(gate.Take(quiet[4], 1.3));
        var again = Voice();
        Assert.Equal([quiet[4], again], gate.Take(again, 1.4));
    }

    [Fact]
    public void MicrophoneGateSuppressesEcho()
    {
        var gate = new MicrophoneGate();
        // Voice flagged as echo passes nothing, and the quiet packet 0.2 s later is not released
        // either, so echo must not start the hold.
        Assert.Empty(gate.Take(Voice(), 0, echo: true));
        Assert.Empty(gate.Take(Quiet, 0.2));
    }

    /// <summary>
    /// Reusing an id with a higher revision stands for the same question updated.
    /// </summary>
    private static Segment Question(int revision = 1, Guid? id = null) =>
        new(id ?? Guid.NewGuid(), "system", 0, 1000, revision, "question?", true, 0, 0, null!);

    [Theory]
    [InlineData(1.0, false)]
    [InlineData(2.0, true)]
    [InlineData(21.0, false)]
    public void ClaimWaitsForQuietAfterRecentActivity(double quiet, bool expected)
    {
        // The third argument lies quiet seconds before the second: 1 s is expected to be refused,
        // 2 s accepted and 21 s refused again.
        Assert.Equal(expected, new AutomaticSchedule().Claim(Question(), 100, 100 - quiet));
    }

    [Fact]
    public void ClaimSpacesPassesAndTakesEachRevisionOnce()
    {
        var schedule = new AutomaticSchedule();
        var first = Question();
        var second = Question();
        // Trace: first is claimed at 100; second at 110 is refused, so passes must be more than 10
        // s apart; first at 115 is refused, its revision already taken; second at 115 passes;
        // revision 2 of first at 130 passes.
        Assert.True(schedule.Claim(first, 100, 98));
        Assert.False(schedule.Claim(second, 110, 108));
        Assert.False(schedule.Claim(first, 115, 113));
        Assert.True(schedule.Claim(second, 115, 113));
        Assert.True(schedule.Claim(Question(2, first.ID), 130, 128));
    }

    [Fact]
    public void ClaimStopsAtTheMaximum()
    {
        var schedule = new AutomaticSchedule();
        for (var index = 0; index < AutomaticSchedule.MaximumChecks; index++)
        {
            Assert.True(schedule.Claim(Question(), index * 20, index * 20 - 2));
        }
        // After MaximumChecks claims spaced 20 s apart, one more at 1000 s is refused although it
        // is well spaced.
        Assert.False(schedule.Claim(Question(), 1000, 998));
    }
}
