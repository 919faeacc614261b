/*
 * Shared helpers for reading JSON events, cutting strings without splitting surrogate pairs,
 * choosing the final transcript segment to answer, and the serializer options Speech uses for
 * outgoing messages.
 */
namespace ValtaFen.Core;

public static class Wire
{
    /// <summary>
    /// Returns an empty string for a non-object, a missing key or a non-string value.
    /// </summary>
    public static string Text(this System.Text.Json.JsonElement value, string key) =>
        value.ValueKind == System.Text.Json.JsonValueKind.Object &&
        value.TryGetProperty(key, out var item) &&
        item.ValueKind == System.Text.Json.JsonValueKind.String
            ? item.GetString() ?? ""
            : "";

    public static string Bound(string value, int max)
    {
        if (value.Length <= max) return value;
        // If the last kept char is a high surrogate it is dropped, so max 5 may return 4 chars;
        // max must be at least 1 when value is longer.
        var end = char.IsHighSurrogate(value[max - 1]) ? max - 1 : max;
        return value[..end];
    }

    public static string Tail(string value, int max)
    {
        if (value.Length <= max) return value;
        var start = value.Length - max;
        // With length 10 and max 4, start is 6; a low surrogate there moves it to 7, returning 3
        // chars.
        return value[(char.IsLowSurrogate(value[start]) ? start + 1 : start)..];
    }

    /// <summary>
    /// When any non-blank system segment exists, only system segments qualify. A request takes the
    /// latest qualifying segment; otherwise only the latest overall counts, and it is rejected if a
    /// microphone segment ends at or after it.
    /// </summary>
    public static Segment? Candidate(IReadOnlyList<Segment> final, bool requested)
    {
        var hasSystem = final.Any(s => s.Track == "system" && !string.IsNullOrWhiteSpace(s.Text));
        var ordered = final.OrderByDescending(s => s.EndMS).ThenByDescending(s => s.StartMS);
        bool accepted(Segment segment) =>
            !(hasSystem && segment.Track != "system") &&
            !string.IsNullOrWhiteSpace(segment.CorrectedText ?? segment.Text);
        if (requested) return ordered.FirstOrDefault(accepted);
        var last = ordered.FirstOrDefault();
        if (last == null || !accepted(last) || (hasSystem && final.Any(s => s.Track == "microphone" && s.EndMS >= last.EndMS))) return null;
        return last;
    }

    /// <summary>
    /// Web defaults plus omitted nulls and a nesting limit of 32.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            MaxDepth = 32,
        };
}
