/*
 * Builds, in code, the row templates the editor view uses for its status list and its marker list.
 * Each template reads the current item through ordinary bindings. Marker commands come from the
 * view model through ViewModelBinding instead. A marker label's edits are not bound back to the
 * item; they go through a lost-focus handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace VideoCut.App.Views;

public partial class EditorView : UserControl
{
    private static readonly IBrush DoneBrush = new ImmutableSolidColorBrush(0xFF22C55E);
    private static readonly IBrush PendingBrush = new ImmutableSolidColorBrush(0xFF9A9AA5);

    /// <summary>
    /// Inside an item template the DataContext is the row item, so this walks up to the nearest
    /// ancestor UserControl and reads from its DataContext; "GoToMarkerCommand" becomes
    /// "DataContext.GoToMarkerCommand".
    /// </summary>
    private static Binding ViewModelBinding(string path) => new Binding("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
    };

    /// <summary>Status row: green dot when done, grey dash otherwise, then the wrapped description.</summary>
    private IDataTemplate CreateStatusItemTemplate() => new FuncDataTemplate<object>((item, scope) =>
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 1, 0, 1)
        };

        var done = new TextBlock { Text = "•", Foreground = DoneBrush };
        // Exactly one of the two glyphs is visible; "!Supported" negates the same flag.
        done.Bind(Visual.IsVisibleProperty, new Binding("Supported"));
        panel.Children.Add(done);

        var pending = new TextBlock { Text = "–", Foreground = PendingBrush };
        pending.Bind(Visual.IsVisibleProperty, new Binding("!Supported"));
        panel.Children.Add(pending);

        var text = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 250
        };
        text.Bind(TextBlock.TextProperty, new Binding("Description"));
        panel.Children.Add(text);

        return panel;
    });

    /// <summary>One proposed action of a review-first plan.</summary>
    private Control BuildAiAction() => CreateStatusItemTemplate().Build(null)!;

    /// <summary>Marker row: time button (seek), label box, delete button.</summary>
    private IDataTemplate CreateMarkerItemTemplate() => new FuncDataTemplate<object>((item, scope) =>
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        var seek = new Button
        {
            FontSize = 11,
            Padding = new Thickness(4, 2, 4, 2)
        };
        seek.Classes.Add("tool");
        seek.Bind(ContentControl.ContentProperty, new Binding("TimeText"));
        seek.Bind(Button.CommandProperty, ViewModelBinding("GoToMarkerCommand"));
        // An empty Binding yields the row's own item, so the command receives the marker that was
        // clicked.
        seek.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(seek);

        var label = new TextBox
        {
            FontSize = 12,
            Margin = new Thickness(4, 0, 4, 0)
        };
        Grid.SetColumn(label, 1);
        // OneWay keeps typing from writing into Label on every keystroke; the Id stored in Tag
        // goes with the box to the lost-focus handler.
        label.Bind(TextBox.TextProperty, new Binding("Label") { Mode = BindingMode.OneWay });
        label.Bind(Control.TagProperty, new Binding("Id"));
        // Registering for Direct and Bubble lets the handler see LostFocus raised on the TextBox
        // itself.
        label.AddHandler(LostFocusEvent, OnMarkerLabelLostFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        grid.Children.Add(label);

        var delete = new Button
        {
            Padding = new Thickness(4, 2, 4, 2)
        };
        Grid.SetColumn(delete, 2);
        delete.Classes.Add("tool");
        ToolTip.SetTip(delete, "Delete marker");
        delete.Bind(Button.CommandProperty, ViewModelBinding("DeleteMarkerCommand"));
        delete.Bind(Button.CommandParameterProperty, new Binding());
        var icon = new PathIcon { Width = 11, Height = 11 };
        // If the resource is missing, the icon is left without geometry and the button shows no
        // glyph.
        if (this.TryFindResource("IconDelete", out var trash))
            icon.Data = trash as Geometry;
        delete.Content = icon;
        grid.Children.Add(delete);

        return grid;
    });
}
