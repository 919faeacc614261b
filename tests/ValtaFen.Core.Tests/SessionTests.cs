namespace ValtaFen.Core.Tests;

public class SessionTests
{
    private static Segment At(long start, long end, string text, string? corrected = null, bool final = true) =>
        new(Guid.NewGuid(), "system", start, end, 1, text, final, 0, 0, corrected!);

    private static (Session Session, Segment Final, Segment Draft) Transcript()
    {
        var final = At(0, 1000, "said");
        var draft = At(1000, 2000, "saying", final: false);
        return (new Session { Revision = 4, Segments = [final, draft] }, final, draft);
    }

    private static Notes NotesCiting(string source, int revision = 4, string? point = null) =>
        new("Summary", [new("Point", [point ?? source])], [new("Action", source.Length == 0 ? [] : [source])], revision, "v1");

    [Fact]
    public void ApplyNotesKeepsNotesCitingTheFinalTranscript()
    {
        var (session, final, _) = Transcript();
        var notes = NotesCiting(final.ID.ToString());
        session.ApplyNotes(notes, 4);
        Assert.Same(notes, session.Notes);
    }

    [Theory]
    [InlineData(5, 5, "final")]
    [InlineData(4, 3, "final")]
    [InlineData(4, 4, "draft")]
    [InlineData(4, 4, "not-a-guid")]
    [InlineData(4, 4, "")]
    public void ApplyNotesRefusesOtherRevisionsAndUnknownSources(int requested, int transcriptRevision, string source)
    {
        var (session, final, draft) = Transcript();
        var id = source switch
        {
            "final" => final.ID.ToString(),
            "draft" => draft.ID.ToString(),
            _ => source
        };
        Assert.Throws<UserError>(() => session.ApplyNotes(NotesCiting(id, transcriptRevision, final.ID.ToString()), requested));
        Assert.Null(session.Notes);
    }

    [Fact]
    public void SubtitlesNumberFinalSegmentsByStartInSubRipForm()
    {
        var session = new Session
        {
            Segments =
            [
                At(3_723_004, 90_000_000, "late"),
                At(500, 1_500, "raw", "fixed"),
                At(0, 400, "draft", final: false),
                At(-5, 61_000, "intro"),
            ]
        };
        Assert.Equal("1\n00:00:00,000 --> 00:01:01,000\nintro\n\n"
            + "2\n00:00:00,500 --> 00:00:01,500\nfixed\n\n"
            + "3\n01:02:03,004 --> 24:00:00,000\nlate\n", session.Subtitles());
    }

    [Fact]
    public void FinalWithinCountsBackFromTheLastFinalSegment()
    {
        Assert.Empty(new Session().FinalWithin(4000));
        var session = new Session
        {
            Segments = [At(0, 9000, "c"), At(0, 1000, "a"), At(0, 20_000, "draft", final: false), At(0, 5000, "b")]
        };
        Assert.Equal(["b", "c"], session.FinalWithin(4000).Select(item => item.Text));
    }

    [Fact]
    public void InterruptedAnswerBoundsItsContextTurns()
    {
        var answer = new InterruptedAnswer(new string('q', 4000) + "!", "A" + new string('b', 8000), []);
        Assert.Equal([new Turn("user", new string('q', 4000)), new Turn("assistant", new string('b', 8000))], answer.ContextTurns());
    }
}
