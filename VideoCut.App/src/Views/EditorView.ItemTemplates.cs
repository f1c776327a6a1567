/*
 * Builds in code the per-item controls for the editor view's lists: bullet lines of text,
 * tool-name chips, clip-idea cards and title lines with a Copy button, plus a wrap panel for
 * laying items out. Each builder returns a new control tree on every call. Bindings with no path
 * read the item itself. Button commands are instead read from the DataContext of the enclosing
 * ItemsControl through AncestorCommand, so these controls only act when placed in an ItemsControl
 * whose DataContext has the named commands.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using VideoCut.App.ViewModels;

namespace VideoCut.App.Views;

public partial class EditorView : UserControl
{
    private static class ItemTemplates
    {
        /// <summary>
        /// Inside an ItemsControl each generated control's DataContext is the item, so commands are
        /// looked up on the nearest ItemsControl ancestor's DataContext by the path "DataContext."
        /// plus name; a misspelled name is not caught at compile time.
        /// </summary>
        private static Binding AncestorCommand(string name) => new Binding("DataContext." + name)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };

        public static Control BuildBulletLine()
        {
            // The fixed 14-pixel first column holds the bullet, and the star column takes the
            // remaining width so wrapped text stays indented beside the bullet.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("14,*"),
                Margin = new Thickness(0, 1, 0, 1)
            };

            grid.Children.Add(new TextBlock
            {
                Text = "•",
                Foreground = new ImmutableSolidColorBrush(0xFFA78BFA),
                FontSize = 11.5
            });

            var text = new TextBlock
            {
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(text, 1);
            // A Binding with no path binds the text to the item itself.
            text.Bind(TextBlock.TextProperty, new Binding());
            grid.Children.Add(text);

            return grid;
        }

        /// <summary>
        /// A new WrapPanel each call lets items flow along a line and wrap onto the next when width
        /// runs out.
        /// </summary>
        public static Panel BuildItemsPanel() => new WrapPanel();

        public static Control BuildToolChip()
        {
            var border = new Border();
            // The "chip" class gives style selectors a hook for this border, since no look is set
            // here.
            border.Classes.Add("chip");

            var text = new TextBlock();
            // With no path, the converter receives the whole item and its result becomes the
            // chip's text.
            text.Bind(TextBlock.TextProperty, new Binding { Converter = ToolNameConverter.Instance });
            border.Child = text;

            return border;
        }

        public static Control BuildClipIdeaCard()
        {
            var border = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFF141417),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8),
                Margin = new Thickness(0, 0, 0, 6)
            };

            var stack = new StackPanel { Spacing = 3 };
            border.Child = stack;

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            // Items are clip ideas: Idea (with Title and Reason) and TimeText.
            title.Bind(TextBlock.TextProperty, new Binding("Idea.Title"));
            stack.Children.Add(title);

            var message = new TextBlock { FontSize = 11 };
            message.Bind(TextBlock.TextProperty, new Binding("TimeText"));
            // The "muted" class marks the time line for styling apart from the title and reason.
            message.Classes.Add("muted");
            stack.Children.Add(message);

            var detail = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            };
            detail.Bind(TextBlock.TextProperty, new Binding("Idea.Reason"));
            stack.Children.Add(detail);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            stack.Children.Add(actions);

            var preview = new Button { Content = "Preview" };
            preview.Classes.Add("tool");
            preview.Bind(Button.CommandProperty, AncestorCommand("PreviewClipCommand"));
            // The command parameter is the idea itself, so the command knows which one was
            // clicked.
            preview.Bind(Button.CommandParameterProperty, new Binding());
            actions.Children.Add(preview);

            var vertical = new Button { Content = "Make vertical short" };
            vertical.Classes.Add("tool");
            // Follows the Preview button's pattern: the command comes from the list's DataContext
            // and the parameter is this idea.
            vertical.Bind(Button.CommandProperty, AncestorCommand("MakeShortCommand"));
            vertical.Bind(Button.CommandParameterProperty, new Binding());
            actions.Children.Add(vertical);

            return border;
        }

        public static Control BuildTitleLine()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 2, 0, 2)
            };

            // SelectableTextBlock lets the user select part of the title by hand, while the Copy
            // button passes the whole item to CopyTitleCommand.
            var text = new SelectableTextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            text.Bind(TextBlock.TextProperty, new Binding());
            grid.Children.Add(text);

            var copy = new Button { Content = "Copy" };
            // The Auto column sizes to the button, keeping it at the right edge while the text
            // wraps in the star column.
            Grid.SetColumn(copy, 1);
            copy.Classes.Add("tool");
            copy.Bind(Button.CommandProperty, AncestorCommand("CopyTitleCommand"));
            copy.Bind(Button.CommandParameterProperty, new Binding());
            grid.Children.Add(copy);

            return grid;
        }
    }
}
