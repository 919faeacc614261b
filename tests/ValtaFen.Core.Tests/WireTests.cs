namespace ValtaFen.Core.Tests;

public class WireTests
{
    [Theory]
    [InlineData("abcd", 3, "abc")]
    [InlineData("ab\U0001F600c", 3, "ab")]
    [InlineData("abc", 3, "abc")]
    public void BoundKeepsTheStartWithoutSplittingAPair(string value, int max, string expected)
    {
        Assert.Equal(expected, Wire.Bound(value, max));
    }

    [Theory]
    [InlineData("abcd", 3, "bcd")]
    [InlineData("a\U0001F600bc", 3, "bc")]
    [InlineData("abc", 3, "abc")]
    public void TailKeepsTheEndWithoutSplittingAPair(string value, int max, string expected)
    {
        Assert.Equal(expected, Wire.Tail(value, max));
    }

    private static Segment Spoken(string track, long start, long end, string text = "question?", string? corrected = null) =>
        new(Guid.NewGuid(), track, start, end, 1, text, true, 0, 0, corrected!);

    [Fact]
    public void RequestedPassPrefersTheSystemTrack()
    {
        var system = Spoken("system", 0, 2000);
        Assert.Same(system, Wire.Candidate([system, Spoken("microphone", 2500, 3000), Spoken("system", 3000, 3500, " ")], true));
    }

    [Fact]
    public void RequestedPassUsesTheMicrophoneWithoutSystemSpeech()
    {
        var corrected = Spoken("microphone", 1000, 2000, " ", "fixed question");
        Assert.Same(corrected, Wire.Candidate([Spoken("microphone", 0, 1000), corrected, Spoken("microphone", 2000, 3000, "")], true));
    }

    [Fact]
    public void AutomaticPassTakesTheLatestSystemSegment()
    {
        var system = Spoken("system", 1000, 3000);
        Assert.Same(system, Wire.Candidate([Spoken("microphone", 0, 2000), system], false));
    }

    [Theory]
    [InlineData(3500)]
    [InlineData(3000)]
    public void AutomaticPassRefusesWhenTheMicrophoneSpokeLast(long microphoneEnd)
    {
        Assert.Null(Wire.Candidate([Spoken("system", 2500, 3000), Spoken("microphone", 0, microphoneEnd)], false));
    }
}
