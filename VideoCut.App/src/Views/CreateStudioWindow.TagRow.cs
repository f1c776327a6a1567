/*
 * Builds in code the row layout for a tag item: a two-column grid with the item's Label and Source
 * text on the left and two buttons on the right. The text blocks bind to the row's data context.
 * Each button binds its command by name through WindowCommand and gets the row's own data item as
 * its parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace VideoCut.App.Views;

public partial class CreateStudioWindow : Window
{
    private static Control BuildTagRow() => CreateTagRow();

    private static Grid CreateTagRow()
    {
        // The star column takes all leftover width and the Auto column sizes to the buttons, so
        // long text gets squeezed instead of the buttons.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            },
            Margin = new Thickness(0, 2, 0, 2)
        };

        var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12
        };
        title.Bind(TextBlock.TextProperty, new Binding("Label"));
        textPanel.Children.Add(title);

        // Character ellipsis cuts an overlong Source value to fit the star column.
        var subtitle = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        subtitle.Classes.Add("muted");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Source"));
        textPanel.Children.Add(subtitle);

        grid.Children.Add(textPanel);

        var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal };
        // This puts the panel in the Auto column; without it, the panel would sit in column 0 on
        // top of the text.
        Grid.SetColumn(buttonPanel, 1);
        buttonPanel.Children.Add(CreateToolButton("Insert tag", "InsertTagCommand"));
        buttonPanel.Children.Add(CreateToolButton("Remove", "RemoveRefCommand"));
        grid.Children.Add(buttonPanel);

        return grid;
    }

    private static Button CreateToolButton(string content, string commandName)
    {
        var button = new Button { Content = content };
        button.Classes.Add("tool");
        button.Bind(Button.CommandProperty, WindowCommand(commandName));
        // An empty binding passes the whole data context, meaning this row's item, as the command
        // parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }
}
