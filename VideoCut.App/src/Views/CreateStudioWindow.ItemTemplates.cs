/*
 * Builds, in code, the two row templates that the studio window's lists use: a media row and a
 * plain text row. Each template's factory calls its builder, so every realized item gets fresh
 * controls. The media row binds a preview, a label and a source from the item. Its two buttons
 * reach the window's view model through WindowCommand and pass the row's own item as the command
 * parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using VideoCut.App.ViewModels;

namespace VideoCut.App.Views;

public partial class CreateStudioWindow : Window
{
    /// <summary>
    /// The brush is immutable, so one static instance can be shared by every thumbnail built.
    /// </summary>
    private static readonly IBrush ThumbnailBackground = new ImmutableSolidColorBrush(0xFF0B0B0Du);

    /// <summary>Row with thumbnail, title, subtitle and insert/remove actions.</summary>
    internal static readonly FuncDataTemplate<object> MediaItemTemplate =
        new((_, _) => BuildMediaItem());

    /// <summary>Plain text row.</summary>
    internal static readonly FuncDataTemplate<object> TextItemTemplate =
        new((_, _) => BuildTextItem());

    /// <summary>
    /// Row controls get the item as DataContext, so commands are looked up on the nearest ancestor
    /// Window's DataContext instead. The logical tree is searched, because a card's menu opens in a
    /// popup whose visual tree has no Window above it.
    /// </summary>
    private static Binding WindowCommand(string command) =>
        new($"DataContext.{command}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window),
                Tree = TreeType.Logical
            }
        };

    private static Control BuildMediaItem()
    {
        // The columns are a 64 px thumbnail, an 8 px gap left empty, the text taking the remaining
        // width, and buttons sized to their content.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("64,8,*,Auto"),
            Margin = new Thickness(0, 0, 0, 6)
        };

        // UniformToFill, together with the border's ClipToBounds, crops the preview to fill the 64
        // by 40 box instead of letterboxing it.
        var image = new Image { Stretch = Stretch.UniformToFill };
        image[!Image.SourceProperty] = new Binding("Preview");

        var thumbnail = new Border
        {
            Width = 64,
            Height = 40,
            Background = ThumbnailBackground,
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Child = image
        };
        // No column is set, so the thumbnail sits in column 0.
        grid.Children.Add(thumbnail);

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Column 2 skips the gap column.
        Grid.SetColumn(texts, 2);

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12
        };
        title[!TextBlock.TextProperty] = new Binding("Label");
        texts.Children.Add(title);

        // The star column limits the width, so a long source is cut with an ellipsis rather than
        // widening the row.
        var subtitle = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        subtitle.Classes.Add("muted");
        subtitle[!TextBlock.TextProperty] = new Binding("Source");
        texts.Children.Add(subtitle);
        grid.Children.Add(texts);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actions, 3);

        var insertName = new Button { Content = "Insert tag" };
        insertName.Classes.Add("tool");
        insertName[!Button.CommandProperty] = WindowCommand(nameof(StudioViewModel.InsertTagCommand));
        // An empty Binding passes the row's item itself, so the command knows which entry to act
        // on.
        insertName[!Button.CommandParameterProperty] = new Binding();
        actions.Children.Add(insertName);

        var remove = new Button { Content = "Remove" };
        remove.Classes.Add("tool");
        remove[!Button.CommandProperty] = WindowCommand(nameof(StudioViewModel.RemoveRefCommand));
        remove[!Button.CommandParameterProperty] = new Binding();
        actions.Children.Add(remove);
        grid.Children.Add(actions);

        return grid;
    }

    private static Control BuildTextItem()
    {
        var text = new TextBlock();
        // This reads the same Label path as the media row's title.
        text[!TextBlock.TextProperty] = new Binding("Label");
        return text;
    }
}
