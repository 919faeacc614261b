/*
 * Renders answer text as a read-only, selectable rich text box. Set splits the text into blocks
 * through AnswerDocument.Blocks and turns each block into a WPF paragraph through Render, which
 * passes bullets and numbered items to Item and code to Code. The last text shown is cached, so an
 * identical update does nothing. The scroll position is read before the rebuild, so streaming
 * output can keep following the end.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ValtaFen.Core;

namespace ValtaFen.Windows;

// Read-only, selectable rendering of an answer's blocks.
internal sealed class AnswerView : RichTextBox
{
    private static readonly FontFamily mono = new("Cascadia Mono, Consolas, Courier New");
    /// <summary>
    /// Frozen so that one static brush can be shared by every view; alpha 0x26 gives a faint grey
    /// behind code blocks.
    /// </summary>
    private static readonly Brush shade = Freeze(new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x26, 0x80, 0x80, 0x80)));
    private string? shown;

    public AnswerView()
    {
        IsReadOnly = true;
        IsUndoEnabled = false;
        Background = Brushes.Transparent;
        BorderThickness = Ui.Gap(0);
        Padding = Ui.Gap(0);
        FontSize = 14;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        Document = new FlowDocument { PagePadding = Ui.Gap(0), TextAlignment = TextAlignment.Left };
        SetResourceReference(ForegroundProperty, "Text");
    }

    // While streaming, a view scrolled to its end keeps following the new text.
    public void Set(string text, bool streaming = false)
    {
        if (text == shown) return;
        // Read before the blocks are cleared, because the rebuild changes the extent; the 1-pixel
        // slack still counts a view that stops just short of the end as following.
        var following = VerticalOffset + ViewportHeight >= ExtentHeight - 1;
        shown = text;
        Document.Blocks.Clear();
        foreach (var block in AnswerDocument.Blocks(text)) Document.Blocks.Add(Render(block));
        if (streaming && following) ScrollToEnd();
    }

    private static Block Render(AnswerBlock block) => block.Kind switch
    {
        AnswerKind.Heading => new Paragraph(new Run(AnswerDocument.Plain(block.Text)))
        {
            FontWeight = FontWeights.SemiBold,
            FontSize = 16,
            Margin = new Thickness(0, 4, 0, 6)
        },
        AnswerKind.Bullet => Item("•", block.Text),
        AnswerKind.Numbered => Item(block.Number + ".", block.Text),
        AnswerKind.Code => Code(block.Text),
        _ => new Paragraph(new Run(AnswerDocument.Plain(block.Text))) { Margin = Ui.Below(8) }
    };

    private static Paragraph Item(string marker, string text) =>
        new(new Run(marker + " " + AnswerDocument.Plain(text))) { Margin = new Thickness(18, 0, 0, 4), TextIndent = -18 };

    private static Paragraph Code(string text)
    {
        var code = new Paragraph
        {
            FontFamily = mono,
            FontSize = 12.5,
            Background = shade,
            Padding = new Thickness(10, 8, 10, 8),
            Margin = Ui.Below(8),
            FlowDirection = FlowDirection.LeftToRight,
            TextAlignment = TextAlignment.Left
        };
        // Each newline becomes a LineBreak inside one paragraph rather than a new paragraph, so
        // the whole block keeps a single shaded background; "a\nb" gives Run a, LineBreak, Run b.
        var lines = text.Split('\n');
        for (int index = 0; index < lines.Length; index++)
        {
            if (index > 0) code.Inlines.Add(new LineBreak());
            code.Inlines.Add(new Run(lines[index]));
        }
        return code;
    }

    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}
