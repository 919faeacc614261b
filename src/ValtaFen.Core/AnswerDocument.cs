/*
 * Turns answer text into ordered blocks: fenced code, headings, bullets, numbered items and
 * paragraphs. Plain strips inline links, code spans, bold and italics, keeping their inner text.
 * CopyText joins the blocks with blank lines, adds bullet and number prefixes, and leaves code
 * unstyled.
 */
using System.Text.RegularExpressions;

namespace ValtaFen.Core;

// One platform-independent answer block.
public sealed record AnswerBlock(AnswerKind Kind, string Text, string? Number = null);

// Parses the subset of Markdown used in answers and strips inline styling.
public static partial class AnswerDocument {
	/// <summary>
	/// Every alternative captures "text": a link keeps its label, and code or emphasis keeps its
	/// content. Underscore and single-star emphasis count only away from word characters, so
	/// "snake_case_name" is kept; no match spans lines.
	/// </summary>
	[GeneratedRegex("\\[(?<text>[^\\]\\r\\n]+)\\]\\([^()\\r\\n]+\\)|\\x60(?<text>[^\\x60\\r\\n]+)\\x60|\\*\\*(?<text>[^*\\r\\n]+)\\*\\*|(?<!\\w)_(?<text>[^_\\r\\n]+)_(?!\\w)|(?<!\\w)\\*(?<text>[^*\\r\\n]+)\\*(?!\\w)")]
	private static partial Regex InlineStyle();

	// Return renderer-equivalent plain text.
	public static string Plain(string value) => InlineStyle().Replace(value, "${text}");

	// Return semantic plain text for clipboard use.
	public static string CopyText(string value) => string.Join("\n\n", Blocks(value).Select(static block => block.Kind switch {
		AnswerKind.Code => block.Text,
		AnswerKind.Bullet => "• " + Plain(block.Text),
		AnswerKind.Numbered => block.Number + ". " + Plain(block.Text),
		_ => Plain(block.Text)
	}));

	// Return the same ordered blocks rendered by all native clients.
	public static IReadOnlyList<AnswerBlock> Blocks(string value) {
		List<AnswerBlock> result = [];
		List<string> prose = [];
		// Consecutive prose lines join with spaces into one paragraph.
		void Flush() {
			if (prose.Count == 0) return;
			result.Add(new(AnswerKind.Paragraph, string.Join(' ', prose)));
			prose.Clear();
		}
		List<string> code = [];
		bool fence = false;
		// Lines are trimmed for classification, but code lines keep their raw indentation.
		foreach (string raw in value.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n')) {
			string line = raw.Trim();
			// A fence line toggles code mode; closing it emits the code block, and any text after
			// the backticks is dropped.
			if (line.StartsWith("```", StringComparison.Ordinal)) {
				Flush();
				if (fence) { result.Add(new(AnswerKind.Code, string.Join('\n', code))); code.Clear(); }
				fence = !fence;
				continue;
			}
			if (fence) { code.Add(raw); continue; }
			if (line.Length == 0) { Flush(); continue; }
			int heading = line.TakeWhile(c => c == '#').Count();
			AnswerBlock? block = null;
			// One to six '#' followed by a space; "#tag" stays prose.
			if (heading is > 0 and <= 6 && line.Length > heading && line[heading] == ' ')
				block = new(AnswerKind.Heading, line[heading..].Trim());
			else if (line.Length is > 4 and <= 84 && line.StartsWith("**")
				&& line.EndsWith("**")
				&& !line[2..^2].Contains("**", StringComparison.Ordinal))
				block = new(AnswerKind.Heading, line[2..^2]);
			else if (line.Length > 2 && line[0] is '*' or '-' or '–' or '•' && line[1] == ' ')
				block = new(AnswerKind.Bullet, line[2..]);
			else {
				int digits = line.TakeWhile(char.IsDigit).Count();
				// One to three digits, then '.' or ')', then a space; "12) x" gives Number "12"
				// and text "x", while "2024. x" stays prose.
				if (digits is > 0 and <= 3 && line.Length > digits + 1 && line[digits] is ')' or '.'
					&& line[digits + 1] == ' ')
					block = new(AnswerKind.Numbered, line[(digits + 2)..], line[..digits]);
			}
			if (block == null) prose.Add(line);
			else {
				Flush();
				result.Add(block);
			}
		}
		Flush();
		// An unclosed fence still emits its collected lines.
		if (fence && code.Count > 0) result.Add(new(AnswerKind.Code, string.Join('\n', code)));
		return result;
	}
}
