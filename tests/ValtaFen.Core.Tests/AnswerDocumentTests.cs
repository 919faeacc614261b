/*
 * Pins down how AnswerDocument splits answer text into heading, paragraph, bullet, numbered and
 * code blocks, which near-miss lines stay prose, and how CopyText and Plain strip inline styling.
 * Each test passes literal Markdown and compares the whole result with one expected value, so a
 * change to any block rule shows as a mismatch.
 */
namespace ValtaFen.Core.Tests;

public class AnswerDocumentTests
{
    [Fact]
    public void BlocksFollowTheAnswerMarkdownSubset()
    {
        // The CRLF joins check line-ending handling: the fenced code comes back as "  var x =
        // 1;\n" with a bare newline, keeping its indentation and the blank line before the closing
        // fence, while the indented "  continues here." joins the previous prose line with one
        // space.
        var text = string.Join("\r\n",
            "# Title",
            "Some prose",
            "  continues here.",
            "**Key points**",
            "- first",
            "* second",
            "• third",
            "1. one",
            "12) twelve",
            "",
            "Closing prose",
            "```cs",
            "  var x = 1;",
            "",
            "```",
            "### Last",
            "```",
            "  unterminated");

        // Numbered items keep their marker digits in the third field, "1" from "1." and "12" from
        // "12)". The blank line before "Closing prose" yields no block, and the fence left open at
        // the end still yields a code block.
        AnswerBlock[] expected =
        [
            new(AnswerKind.Heading, "Title"),
            new(AnswerKind.Paragraph, "Some prose continues here."),
            new(AnswerKind.Heading, "Key points"),
            new(AnswerKind.Bullet, "first"),
            new(AnswerKind.Bullet, "second"),
            new(AnswerKind.Bullet, "third"),
            new(AnswerKind.Numbered, "one", "1"),
            new(AnswerKind.Numbered, "twelve", "12"),
            new(AnswerKind.Paragraph, "Closing prose"),
            new(AnswerKind.Code, "  var x = 1;\n"),
            new(AnswerKind.Heading, "Last"),
            new(AnswerKind.Code, "  unterminated"),
        ];
        Assert.Equal(expected, AnswerDocument.Blocks(text));
    }

    /// <summary>
    /// Each line almost matches a marker: no space after #, seven hashes, bold that does not cover
    /// the whole line, an overlong bold line, a dash with no space, four digits before the dot, and
    /// a decimal number. Each must come back as one unchanged paragraph.
    /// </summary>
    [Theory]
    [InlineData("#no space")]
    [InlineData("####### seven")]
    [InlineData("**bold** and **more**")]
    [InlineData("**A whole emphasised sentence that runs on far too long to be taken as a heading line.**")]
    [InlineData("-dash")]
    [InlineData("1234. year")]
    [InlineData("3.5 percent")]
    public void LinesOutsideTheSubsetStayProse(string line)
    {
        Assert.Equal([new AnswerBlock(AnswerKind.Paragraph, line)], AnswerDocument.Blocks(line));
    }

    [Fact]
    public void EmptyUnterminatedFenceAddsNoBlock()
    {
        // A fence opened on the last line with nothing after it gives no empty code block.
        Assert.Equal([new AnswerBlock(AnswerKind.Paragraph, "text")], AnswerDocument.Blocks("text\n```"));
    }

    [Fact]
    public void CopyTextMarksListsAndKeepsCodeVerbatim()
    {
        // Blocks are separated by a blank line, bullets become "•", numbered items keep "3.", and
        // link targets, bold and backticks are dropped from prose, yet "**raw**" inside the fence
        // is kept as written.
        var text = "## Plan\n- use **bold**\n3. [docs](https://example.com) step\n```\n**raw**\n```\nend `x`";
        Assert.Equal("Plan\n\n• use bold\n\n3. docs step\n\n**raw**\n\nend x", AnswerDocument.CopyText(text));
    }

    /// <summary>
    /// The last two cases keep underscores and asterisks that touch a word on one side only, so
    /// my_var_ and a*b* are not read as emphasis.
    /// </summary>
    [Theory]
    [InlineData("see [docs](https://example.com/a)", "see docs")]
    [InlineData("run `dotnet test` now", "run dotnet test now")]
    [InlineData("a **strong** word", "a strong word")]
    [InlineData("an _emphasis_ word", "an emphasis word")]
    [InlineData("an *italic* word", "an italic word")]
    [InlineData("my_var_ = 1", "my_var_ = 1")]
    [InlineData("regex a*b*", "regex a*b*")]
    public void PlainStripsInlineStyleOnly(string value, string expected)
    {
        Assert.Equal(expected, AnswerDocument.Plain(value));
    }
}
