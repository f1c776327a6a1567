/*
 * Builds in code the row that shows one project media entry: a thumbnail or music icon, the name,
 * an info line, a missing-file warning and a context menu. All text and visibility come from
 * bindings on the data context. The row and both menu items also bind their Tag to that same
 * context object, so each raiser of an event carries its entry. Two static helpers supply a
 * name-only item and a wrapping items panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace VideoCut.App.Views;

public partial class EditorView
{
    private Control BuildMediaItem()
    {
        // An empty-path Binding gives Tag the whole data context object rather than one of its
        // properties, the same object the row below holds.
        var addItem = new MenuItem
        {
            Header = "Add to timeline at playhead",
            [!Control.TagProperty] = new Binding(),
        };
        addItem.Click += OnMediaAddClick;

        var removeItem = new MenuItem
        {
            Header = "Remove from project",
            [!Control.TagProperty] = new Binding(),
        };
        removeItem.Click += OnMediaRemoveClick;

        // The transparent background makes the empty parts of the row hit-testable, so pointer
        // presses, moves and double taps anywhere in the row reach the handlers attached below.
        var item = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(72, GridUnitType.Pixel),
                new ColumnDefinition(1, GridUnitType.Star),
            },
            Background = Brushes.Transparent,
            [!Control.TagProperty] = new Binding(),
            ContextMenu = new ContextMenu
            {
                Items = { addItem, removeItem },
            },
            Children =
            {
                new Border
                {
                    // The 64-pixel thumbnail sits left in the 72-pixel first column, which leaves
                    // an 8-pixel gap before the text column.
                    Width = 64,
                    Height = 38,
                    CornerRadius = new CornerRadius(4, 4, 4, 4),
                    Background = new ImmutableSolidColorBrush(0xFF0A0A0C),
                    ClipToBounds = true,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = new Grid
                    {
                        Children =
                        {
                            new Image
                            {
                                // The image binds to HasThumbnail and the icon to its negation, so
                                // for a boolean value only one of the two is visible.
                                [!Image.SourceProperty] = new Binding("Thumbnail"),
                                Stretch = Stretch.UniformToFill,
                                [!Visual.IsVisibleProperty] = new Binding("HasThumbnail"),
                            },
                            new PathIcon
                            {
                                Data = this.FindResource("IconMusic") as Geometry,
                                Width = 18,
                                Height = 18,
                                Foreground = new ImmutableSolidColorBrush(0xFF4ADE80),
                                [!Visual.IsVisibleProperty] = new Binding("!HasThumbnail"),
                            }
                        }
                    }
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            // The star column limits the width, so long names are cut with an
                            // ellipsis instead of widening the row.
                            [!TextBlock.TextProperty] = new Binding("Name"),
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            FontSize = 12.5,
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Info"),
                            Classes = { "muted" },
                            FontSize = 11,
                        },
                        new TextBlock
                        {
                            Text = "File is missing",
                            Foreground = new ImmutableSolidColorBrush(0xFFF87171),
                            FontSize = 11,
                            [!Visual.IsVisibleProperty] = new Binding("IsMissing"),
                        }
                    }
                }
            },
        };
        item.PointerPressed += OnMediaPointerPressed;
        item.PointerMoved += OnMediaPointerMoved;
        item.DoubleTapped += OnMediaDoubleTapped;
        return item;
    }

    /// <summary>
    /// Because the method is static it uses no instance resources, and it returns only a bound
    /// name.
    /// </summary>
    private static Control BuildNameItem()
    {
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name"),
        };
    }

    /// <summary>
    /// WrapPanel places items left to right and starts a new row when the width runs out.
    /// </summary>
    private static Panel BuildItemsPanel()
    {
        return new WrapPanel();
    }
}
