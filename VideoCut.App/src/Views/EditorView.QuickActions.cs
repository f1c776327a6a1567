/*
 * Builds the editor's quick-action controls. Each group becomes a stack holding a title and an
 * ItemsControl, and each of that control's items is a card built from the QuickActionCard resource
 * template. The templates and panel for each card's two inner lists are attached in code after the
 * card is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using VideoCut.App.ViewModels;

namespace VideoCut.App.Views;

public partial class EditorView : UserControl
{
    /// <summary>
    /// A quick-action card from the QuickActionCard template, with its steps as bullet lines and
    /// its tools as chips.
    /// </summary>
    private Control BuildQuickActionItem()
    {
        // Each call builds a new card with no data, so its bindings resolve against whatever data
        // context the card later receives.
        var card = ((IDataTemplate)Resources["QuickActionCard"]!).Build(null)!;
        var lists = card.GetLogicalDescendants().OfType<ItemsControl>().ToList();
        // First throws if the built card has no ItemsControl named StepLines, and the same holds
        // for ToolChips below.
        var steps = lists.First(l => l.Name == "StepLines");
        steps.ItemTemplate = new FuncDataTemplate<string>((_, _) => ItemTemplates.BuildBulletLine());
        var tools = lists.First(l => l.Name == "ToolChips");
        tools.ItemsPanel = new FuncTemplate<Panel?>(ItemTemplates.BuildItemsPanel);
        tools.ItemTemplate = new FuncDataTemplate<string>((_, _) => ItemTemplates.BuildToolChip());
        return card;
    }

    private Control BuildQuickActionGroup()
    {
        var panel = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 6, 0, 0)
        };

        var title = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFA78BFA))
        };
        // The title and the item list bind by path to Name and Items on the data context.
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        panel.Children.Add(title);

        var items = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<QuickActionItem>((_, _) => BuildQuickActionItem())
        };
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        panel.Children.Add(items);

        return panel;
    }
}
