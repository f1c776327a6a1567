/*
 * Builds, in code, two kinds of card control that are styled the same and both use the shared
 * brushes below. Each card's child controls bind by property name to whatever data context the
 * card receives; nothing here sets that context. The selectable block card shows a checkbox, a
 * time label, an editable prompt, an explanation and a status line. The scene card shows a
 * numbered header with a duration spinner, narration text, an editable visual description, an
 * image toggle and a status line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace VideoCut.App.Views;

public partial class CreateStudioWindow : Window
{
    /// <summary>
    /// These static brushes are shared by every card built, so a change here restyles all cards;
    /// each colour is ARGB with full alpha.
    /// </summary>
    private static readonly IBrush CardBackground = new SolidColorBrush(Color.FromUInt32(0xFF141417));
    private static readonly IBrush StatusForeground = new SolidColorBrush(Color.FromUInt32(0xFFA7F3D0));

    private static Control BuildSelectableBlockCard()
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };

        // The indexer form binds IsChecked to "Selected"; MinHeight 0 lets the checkbox fit the
        // compact header row.
        header.Children.Add(new CheckBox
        {
            [!CheckBox.IsCheckedProperty] = new Binding("Selected"),
            MinHeight = 0,
            Padding = new Thickness(4, 0, 4, 0)
        });

        var title = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("TimeText"),
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold
        };
        // Column 1 is the star column, so the title fills whatever width the Auto checkbox column
        // leaves.
        Grid.SetColumn(title, 1);
        header.Children.Add(title);

        var content = new StackPanel { Spacing = 4 };
        content.Children.Add(header);
        // Unlike the labels, this TextBox is editable, and its binding carries typed changes back
        // to "Prompt".
        content.Children.Add(new TextBox
        {
            [!TextBox.TextProperty] = new Binding("Prompt"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        });
        // The "muted" class changes appearance only if a style with that class selector applies.
        content.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Why"),
            Classes = { "muted" },
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("State"),
            FontSize = 11,
            Foreground = StatusForeground,
            TextWrapping = TextWrapping.Wrap
        });

        return new Border
        {
            Background = CardBackground,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 6),
            Child = content
        };
    }

    private static Control BuildSceneCard()
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };

        header.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Number") { StringFormat = "Scene {0}" },
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        });

        // Minimum and Maximum limit the value to 4 through 15, and FormatString "0s" shows 7 as
        // "7s".
        var duration = new NumericUpDown
        {
            [!NumericUpDown.ValueProperty] = new Binding("Seconds"),
            Minimum = 4,
            Maximum = 15,
            Increment = 1,
            FormatString = "0s",
            Width = 96
        };
        Grid.SetColumn(duration, 1);
        header.Children.Add(duration);

        var content = new StackPanel { Spacing = 4 };
        content.Children.Add(header);
        // Narration is shown read-only in italics, while the visual text below stays editable.
        content.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Narration"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            FontStyle = FontStyle.Italic
        });
        content.Children.Add(new TextBox
        {
            [!TextBox.TextProperty] = new Binding("Visual"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        });
        content.Children.Add(new CheckBox
        {
            [!CheckBox.IsCheckedProperty] = new Binding("UseImage"),
            Content = "Use an AI picture",
            FontSize = 11
        });
        content.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("State"),
            FontSize = 11,
            Foreground = StatusForeground,
            TextWrapping = TextWrapping.Wrap
        });

        // This border matches the block card's, and its bottom margin of 6 spaces out stacked
        // cards.
        return new Border
        {
            Background = CardBackground,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 6),
            Child = content
        };
    }
}
