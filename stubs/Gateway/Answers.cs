// Part of the ValtaFen gateway stand-in (see Program.cs): answers and notes. No AI model is reached;
// both describe what the request carried, in the Markdown that AnswerDocument reads.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ValtaFen.Core;

namespace ValtaFen.StandIn;

public static partial class Answers
{
    [GeneratedRegex(@"\S+\s*|\s+")]
    private static partial Regex Word();

    public static string Said(JsonElement segment) =>
        (segment.Str("correctedText") is { Length: > 0 } corrected ? corrected : segment.Str("text")).Trim();

    public static IEnumerable<string> Pieces(string markdown) =>
        Word().Matches(markdown).Select(match => match.Value).Chunk(3).Select(chunk => string.Concat(chunk));

    public static string Markdown(JsonElement context, string? heard)
    {
        var question = heard ?? context.Str("question").Trim();
        var action = context.Str("action");
        var transcript = context.List("transcript").Where(item => Said(item).Length > 0).ToArray();
        var mode = context.Item("modeContext");
        var profile = context.Item("profile");
        var turns = context.List("conversation");
        var images = context.List("images");
        var text = new StringBuilder();
        text.Append("## ").AppendLine(action switch
        {
            "practice" => "Practice interview",
            "screens" => "About the attached screen",
            _ => heard is not null ? "Suggested answer" : "Answer"
        }).AppendLine();
        text.AppendLine(question.Length > 0 ? $"{(heard is null ? "You asked" : "Heard")}: **{Flat(question, 300)}**"
            : transcript.Length > 0 ? $"The latest line heard: **{Flat(Said(transcript[^1]), 300)}**"
            : "No question was asked.").AppendLine();
        text.AppendLine("**What this reply was built from**");
        text.AppendLine($"- Action: `{Flat(action, 40)}`");
        if (mode.Str("name") is { Length: > 0 } name)
        {
            text.AppendLine($"- Mode: {Flat(name, 80)}, {mode.List("files").Length} file(s): {Flat(mode.Str("instructions"), 160)}");
        }
        if (profile.Str("role") is { Length: > 0 } role)
        {
            text.AppendLine($"- Profile: {Flat(role, 80)}, {Flat(profile.Str("experience"), 80)}");
        }
        if (transcript.Length > 0)
        {
            var span = (transcript.Max(item => item.Number("endMS")) - transcript.Min(item => item.Number("startMS"))) / 1000.0;
            var tracks = string.Join(", ", transcript.GroupBy(item => item.Str("track")).Select(group => $"{group.Count()} {Flat(group.Key, 20)}"));
            text.AppendLine(string.Create(CultureInfo.InvariantCulture, $"- Transcript: {transcript.Length} segment(s) ({tracks}) over {span:0.0} s"));
        }
        if (turns.Length > 0)
        {
            text.AppendLine($"- Earlier turns: {turns.Length}, the last by the {Flat(turns[^1].Str("role"), 20)}");
        }
        if (images.Length > 0)
        {
            text.AppendLine($"- Images: {images.Length}");
        }
        text.AppendLine($"- Output language: {(context.Str("outputLanguage") is { Length: > 0 } language ? Flat(language, 20) : "not set")}");
        text.AppendLine().Append("_The gateway stand-in reaches no AI model: this reply only lists what the request carried._");
        return text.ToString();
    }

    public static object Notes(JsonElement[] transcript, long revision, string language)
    {
        var ordered = transcript.OrderBy(item => item.Number("startMS")).ToArray();
        var runs = new List<List<JsonElement>>();
        foreach (var item in ordered)
        {
            if (runs.Count > 0 && runs[^1][0].Str("track") == item.Str("track"))
            {
                runs[^1].Add(item);
            }
            else
            {
                runs.Add([item]);
            }
        }
        object Cite(string text, IEnumerable<JsonElement> items) => new { text, sourceIDs = items.Select(item => item.Uuid("id")) };
        var words = ordered.Sum(item => Said(item).Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
        var minutes = (ordered.Max(item => item.Number("endMS")) - ordered.Min(item => item.Number("startMS"))) / 60000.0;
        return new
        {
            summary = string.Create(CultureInfo.InvariantCulture,
                $"{ordered.Length} transcript segment(s), {words} word(s) over {minutes:0.0} min in {runs.Count} turn(s) of speech; requested language: {(language.Length > 0 ? Flat(language, 20) : "not set")}."),
            points = runs.TakeLast(8).Select(run => Cite(
                $"{Flat(run[0].Str("track"), 20)}: {Flat(string.Join(' ', run.Select(Said)), 300)}", run)),
            actions = ordered.Where(item => Said(item).Contains('?')).TakeLast(5).Select(item =>
                Cite($"Follow up on \"{Flat(Said(item), 200)}\"", [item])),
            transcriptRevision = revision,
            promptVersion = "stand-in-1"
        };
    }

    private static string Flat(string text, int max) => Wire.Bound(Regex.Replace(text, @"\s+", " ").Trim(), max);
}
