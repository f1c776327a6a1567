/*
 * Builds in code, not markup, the visual row a chat reply uses for one agent step, and takes every
 * shown value from bindings to the row's data context. A grid sets a fixed narrow status column
 * beside a text column. The flags IsNote, IsRunning, IsOk and IsFailed only switch parts on and
 * off, while Title, Detail and Result supply the text. No state is kept, so each call returns a
 * new, independent tree that reads its data from wherever it is placed.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace VideoCut.App.Views;

public partial class EditorView : UserControl
{
    /// <summary>One agent step in a chat reply: a status dot, the tool, its arguments and its result.</summary>
    private Control BuildAgentStep() => AgentStepRow.Build();

    private static class AgentStepRow
    {
        /// <summary>
        /// None of the bindings names a source, so they resolve against the DataContext that the
        /// returned grid inherits from where the caller puts it.
        /// </summary>
        public static Control Build()
        {
            var grid = new Grid();
            // The first column is 16 pixels wide to hold the 7-pixel dot. The star column gives
            // the text all the remaining width, so where the title and result wrap depends on the
            // width of the row.
            grid.ColumnDefinitions = new ColumnDefinitions()
            {
                new ColumnDefinition(new GridLength(16, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            };
            grid.Margin = new Thickness(0, 1, 0, 1);

            // A Panel draws its children on top of one another, so the three dots share one spot,
            // and the row shows whichever of them their flags make visible.
            var statusPanel = new Panel();
            // Top alignment keeps the dot beside the first line when the title wraps.
            statusPanel.VerticalAlignment = VerticalAlignment.Top;
            statusPanel.Margin = new Thickness(0, 5, 0, 0);
            // Dots are only drawn for tool steps; notes show no status.
            statusPanel.Bind(Visual.IsVisibleProperty, new Binding("IsNote") { Converter = BoolConverters.Not });
            grid.Children.Add(statusPanel);

            var pendingDot = new Ellipse();
            pendingDot.Width = 7;
            pendingDot.Height = 7;
            pendingDot.Fill = Brush.Parse("#FFFBBF24");
            pendingDot.Bind(Visual.IsVisibleProperty, new Binding("IsRunning"));
            statusPanel.Children.Add(pendingDot);

            var successDot = new Ellipse();
            successDot.Width = 7;
            successDot.Height = 7;
            successDot.Fill = Brush.Parse("#FF22C55E");
            successDot.Bind(Visual.IsVisibleProperty, new Binding("IsOk"));
            statusPanel.Children.Add(successDot);

            var errorDot = new Ellipse();
            errorDot.Width = 7;
            errorDot.Height = 7;
            errorDot.Fill = Brush.Parse("#FFF87171");
            errorDot.Bind(Visual.IsVisibleProperty, new Binding("IsFailed"));
            statusPanel.Children.Add(errorDot);

            var textPanel = new StackPanel();
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);

            var titleText = new TextBlock();
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.FontSize = 11.5;
            titleText.TextWrapping = TextWrapping.Wrap;
            titleText.FontWeight = FontWeight.SemiBold;
            titleText.Bind(Visual.IsVisibleProperty, new Binding("IsNote") { Converter = BoolConverters.Not });
            textPanel.Children.Add(titleText);

            var noteText = new TextBlock();
            noteText.Bind(TextBlock.TextProperty, new Binding("Title"));
            noteText.FontSize = 11.5;
            noteText.TextWrapping = TextWrapping.Wrap;
            noteText.FontStyle = FontStyle.Italic;
            noteText.Classes.Add("muted");
            // Binds the same text as titleText. Exactly one of the two is visible, chosen by
            // IsNote.
            noteText.Bind(Visual.IsVisibleProperty, new Binding("IsNote"));
            textPanel.Children.Add(noteText);

            var captionText = new TextBlock();
            captionText.Bind(TextBlock.TextProperty, new Binding("Detail"));
            captionText.FontSize = 10.5;
            captionText.Classes.Add("muted");
            // Detail stays on a single line cut off with an ellipsis, unlike the other texts,
            // which wrap. Its visibility binding hides it when Detail is null or empty, so it
            // takes no space then.
            captionText.TextTrimming = TextTrimming.CharacterEllipsis;
            captionText.Bind(Visual.IsVisibleProperty, new Binding("Detail") { Converter = StringConverters.IsNotNullOrEmpty });
            textPanel.Children.Add(captionText);

            // Result appears in green only while IsOk is true. If only IsRunning is true, neither
            // Result line is shown, so a pending step shows just its title and caption.
            var successText = new TextBlock();
            successText.Bind(TextBlock.TextProperty, new Binding("Result"));
            successText.FontSize = 10.5;
            successText.TextWrapping = TextWrapping.Wrap;
            successText.Foreground = Brush.Parse("#FFA7F3D0");
            successText.Bind(Visual.IsVisibleProperty, new Binding("IsOk"));
            textPanel.Children.Add(successText);

            var errorText = new TextBlock();
            errorText.Bind(TextBlock.TextProperty, new Binding("Result"));
            errorText.FontSize = 10.5;
            errorText.TextWrapping = TextWrapping.Wrap;
            errorText.Foreground = Brush.Parse("#FFFCA5A5");
            // Uses the same flag as the red dot; both also rely on Result.
            errorText.Bind(Visual.IsVisibleProperty, new Binding("IsFailed"));
            textPanel.Children.Add(errorText);

            // The grid is returned unattached, and the caller adds it to its parent.
            return grid;
        }
    }
}
