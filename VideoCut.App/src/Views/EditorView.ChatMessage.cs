/*
 * Builds, in code, the visual tree for one chat message, and every binding in it reads from
 * whatever DataContext the returned control receives. A single Panel holds two bubbles, shown by
 * IsUser and IsAssistant. The assistant bubble stacks agent steps, a busy indicator, the answer
 * text, a footer and an optional plan section. The plan section lists actions and offers Discard
 * and Apply buttons. Those buttons reach commands on an ancestor UserControl's DataContext and
 * pass the message itself as the command parameter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using VideoCut.App.ViewModels;

namespace VideoCut.App.Views;

public partial class EditorView : UserControl
{
    /// <summary>
    /// Each call returns a new, unshared tree, so the method can serve as a per-item template body.
    /// </summary>
    private Control BuildChatMessage()
    {
        // A Panel places its children in the same space rather than stacking them, so the layout
        // relies on the IsUser and IsAssistant bindings to decide which bubble appears.
        var root = new Panel { Margin = new Thickness(0, 0, 0, 8) };

        var userBubble = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF3B2A6B),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(9, 7),
            HorizontalAlignment = HorizontalAlignment.Right,
            MaxWidth = 280,
        };
        userBubble.Bind(IsVisibleProperty, new Binding("IsUser"));
        var userText = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5 };
        userText.Bind(TextBlock.TextProperty, new Binding("Text"));
        userBubble.Child = userText;
        root.Children.Add(userBubble);

        var assistantBubble = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF1C1C21),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(9, 7),
        };
        assistantBubble.Bind(IsVisibleProperty, new Binding("IsAssistant"));
        root.Children.Add(assistantBubble);

        var body = new StackPanel { Spacing = 6 };
        assistantBubble.Child = body;

        // Each step gets a fresh control from BuildAgentStep, and that control's DataContext is
        // its AgentStepItem.
        var steps = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<AgentStepItem>((_, _) => BuildAgentStep()),
        };
        steps.Bind(ItemsControl.ItemsSourceProperty, new Binding("Steps"));
        steps.Bind(IsVisibleProperty, new Binding("IsAgentRun"));
        body.Children.Add(steps);

        var progress = new ProgressBar { IsIndeterminate = true };
        progress.Bind(IsVisibleProperty, new Binding("IsRunning"));
        body.Children.Add(progress);

        var answer = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5 };
        answer.Bind(TextBlock.TextProperty, new Binding("Text"));
        // Text is bound twice: once for its value and once through IsNotNullOrEmpty, so the block
        // takes no space while Text is null or empty.
        answer.Bind(IsVisibleProperty, new Binding("Text") { Converter = StringConverters.IsNotNullOrEmpty });
        body.Children.Add(answer);

        var detail = new TextBlock { FontSize = 10.5, TextWrapping = TextWrapping.Wrap };
        detail.Classes.Add("muted");
        detail.Bind(TextBlock.TextProperty, new Binding("Footer"));
        detail.Bind(IsVisibleProperty, new Binding("Footer") { Converter = StringConverters.IsNotNullOrEmpty });
        body.Children.Add(detail);

        var actionsPanel = new StackPanel { Spacing = 4 };
        // The action list, the buttons and the summary all live in this panel, so all three are
        // hidden unless HasPlan is true.
        actionsPanel.Bind(IsVisibleProperty, new Binding("HasPlan"));
        body.Children.Add(actionsPanel);

        var actions = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<AiActionItem>((_, _) => BuildAiAction()),
        };
        actions.Bind(ItemsControl.ItemsSourceProperty, new Binding("Actions"));
        actionsPanel.Children.Add(actions);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // The buttons only show while CanApply is set. The summary below stays in place to
        // show the outcome.
        buttons.Bind(IsVisibleProperty, new Binding("CanApply"));
        actionsPanel.Children.Add(buttons);

        var discard = new Button { Content = "Discard" };
        // The button's own DataContext is the message, so the command is found by walking up to
        // the nearest UserControl and reading its DataContext.Copilot.
        discard.Bind(Button.CommandProperty, new Binding("DataContext.Copilot.DiscardPlanCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        // A Binding with no path yields the DataContext itself, so the command receives this
        // message as its parameter.
        discard.Bind(Button.CommandParameterProperty, new Binding());
        buttons.Children.Add(discard);

        var apply = new Button { Content = "Apply" };
        apply.Classes.Add("primary");
        apply.Bind(Button.CommandProperty, new Binding("DataContext.Copilot.ApplyPlanCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        });
        apply.Bind(Button.CommandParameterProperty, new Binding());
        buttons.Children.Add(apply);

        var summary = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFFA7F3D0),
            TextWrapping = TextWrapping.Wrap,
        };
        // PlanState sits outside the buttons panel, so CanApply does not hide it; only HasPlan on
        // the enclosing panel does.
        summary.Bind(TextBlock.TextProperty, new Binding("PlanState"));
        actionsPanel.Children.Add(summary);

        return root;
    }
}
