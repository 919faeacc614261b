/*
 * Shows transcript segments as a scrolling column of speaker headings and read-only text boxes.
 * Show rebuilds the column only when the segments or the empty message change, and starts a new
 * heading whenever the speaker callback returns a different label. Paint colours TextBlock
 * children with Secondary and each text box by the final flag stored in its Tag. Paint runs after
 * every rebuild and whenever Primary or Secondary is set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValtaFen.Core;

namespace ValtaFen.Windows;

// The live transcript: each speaker's segments under their label, following the newest.
internal sealed class TranscriptPane : ScrollViewer
{
    private readonly Ui ui;
    private readonly Func<string, string> speaker;
    private readonly StackPanel list = Ui.Column();
    private Segment[]? shown;
    private string shownEmpty = "";

    public TranscriptPane(Ui ui, Func<string, string> speaker)
    {
        this.ui = ui;
        this.speaker = speaker;
        list.Margin = new Thickness(12, 8, 12, 8);
        Content = list;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
    }

    public Brush Primary { get; set { field = value; Paint(); } } = Ui.Color("Text");
    public Brush Secondary { get; set { field = value; Paint(); } } = Ui.Color("Muted");

    public void Show(IEnumerable<Segment> segments, string empty)
    {
        Segment[] items = [.. segments];
        // Segments are compared item by item; the empty message matters only when there are no
        // segments, so a changed message alongside segments causes no rebuild.
        if (shown != null && items.SequenceEqual(shown) && (items.Length > 0 || empty == shownEmpty)) return;
        // Read before the rebuild, so a view at the bottom (within a pixel) keeps following the
        // newest text.
        var following = VerticalOffset >= ScrollableHeight - 1;
        shown = items;
        shownEmpty = empty;
        list.Children.Clear();
        if (items.Length == 0) list.Children.Add(ui.Text(empty, 13, true, false));
        string? previous = null;
        foreach (var segment in items)
        {
            var label = speaker(segment.Track);
            // Consecutive segments with the same label share one heading; only headings after the
            // first get a top gap.
            if (label != previous)
            {
                var title = ui.Text(label, 12, true, false);
                title.FontWeight = FontWeights.SemiBold;
                title.Margin = new Thickness(0, previous == null ? 0 : 8, 0, 2);
                list.Children.Add(title);
                previous = label;
            }
            // Partial segments are still being recognised: shown in italics and the secondary colour.
            list.Children.Add(new TextBox
            {
                Text = segment.CorrectedText ?? segment.Text,
                IsReadOnly = true,
                BorderThickness = Ui.Gap(0),
                Background = Brushes.Transparent,
                Padding = Ui.Gap(0),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                FontStyle = segment.Final ? FontStyles.Normal : FontStyles.Italic,
                Tag = segment.Final,
                Margin = Ui.Below(4)
            });
        }
        Paint();
        if (following) ScrollToEnd();
    }

    private void Paint()
    {
        foreach (var child in list.Children)
            if (child is TextBlock text) text.Foreground = Secondary;
            else if (child is TextBox box) box.Foreground = box.Tag is true ? Primary : Secondary;
    }
}
