/*
 * Lists the shortcuts as rows built in code: the constructor loads the XAML, then turns each
 * Shortcuts entry into a two-column grid that it gives to the Keys control.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace VideoCut.App.Views;

/// <summary>
/// A quick list of the keyboard shortcuts and a few tips, opened with F1.
/// </summary>
public partial class HelpWindow : Window
{
    /// <summary>
    /// Array order is display order, and rows come only from this table, so changing a shortcut
    /// needs no XAML edit.
    /// </summary>
    public static readonly (string Key, string What)[] Shortcuts =
    {
        ("Space", "Play / pause"),
        ("S", "Split at the playhead"),
        ("Del", "Delete the selection"),
        ("Shift+Del", "Delete and close the gap"),
        ("Ctrl+D", "Duplicate"),
        ("T", "Add text"),
        ("M", "Add a marker"),
        ("← / →", "Previous / next frame"),
        ("Shift+← / Shift+→", "Back / forward 1 second"),
        ("Home / End", "Go to start / end"),
        ("Ctrl+Z / Ctrl+Shift+Z", "Undo / redo"),
        ("+ / −  or Ctrl+wheel", "Zoom the timeline"),
        ("Ctrl+S", "Save"),
        ("Ctrl+E", "Export"),
        ("Ctrl+Enter", "Run the AI request you typed"),
        ("F1", "This window"),
    };

    public HelpWindow()
    {
        // Must run first, since Keys is only set once the XAML has been loaded.
        InitializeComponent();
        Keys.ItemsSource = Shortcuts.Select(s =>
        {
            // Column 0 is fixed at 190 units so every key badge lines up, and the description
            // fills the rest.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("190,*"), Margin = new Thickness(0, 2) };
            row.Children.Add(new Border
            {
                Classes = { "key" },
                Child = new TextBlock { Text = s.Key, FontSize = 12 }
            });
            var text = new TextBlock { Text = s.What, FontSize = 12.5, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            return row;
        }).ToList();
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
