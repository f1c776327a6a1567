using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RectangleF = VideoCut.Core.ProjectRectangle;
using CommunityToolkit.Mvvm.Input;
using VideoCut.App.Chat;
using VideoCut.App.CapCut;
using VideoCut.App.ViewModels;
using VideoCut.Core.Rendering;
using VideoCut.Core.Services;
using VideoCut.Core.Models;
using VideoCut.Core.Voice;

namespace VideoCut.App.Views;

public partial class EditorView : UserControl
{
    /// <summary>
    /// Null when the DataContext is not an EditorViewModel, so handlers check it before use.
    /// </summary>
    private EditorViewModel? ViewModel => DataContext as EditorViewModel;
    private AppViewModel? AppViewModel => AppViewModel.Current;

    /// <summary>
    /// The template is static, but each call to the lambda builds a new control, so item views
    /// never share a control.
    /// </summary>
    private static readonly FuncDataTemplate<object> WordToggleTemplate = new((_, _) => BuildWordToggle());
    private static readonly FuncDataTemplate<object> TrimmedNameTemplate = new((_, _) => BuildTrimmedName());
    private static readonly FuncDataTemplate<object> TrimmedNameSelectionTemplate = new((_, _) => BuildTrimmedName());
    private static readonly FuncDataTemplate<object> TitleTemplate = new((_, _) => BuildTitle());
    private static readonly FuncDataTemplate<object> VoiceModelRowTemplate = new((_, _) => BuildVoiceModelRow());

    private static Control BuildWordToggle()
    {
        var toggle = new ToggleButton();
        toggle.Classes.Add("word");
        // The "filler" class is on the toggle only while IsFiller is true, so styles can mark
        // filler words.
        toggle.BindClass("filler", new Binding("IsFiller"), null);
        toggle.Bind(ContentControl.ContentProperty, new Binding("Text"));
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        return toggle;
    }

    private static Control BuildTrimmedName()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        return text;
    }

    private static Control BuildTitle()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Title"));
        return text;
    }

    private static Control BuildVoiceModelRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        name.FontSize = 12;
        info.Children.Add(name);
        var detail = new TextBlock();
        detail.Bind(TextBlock.TextProperty, new Binding("Model.Description"));
        detail.Classes.Add("muted");
        detail.FontSize = 10.5;
        info.Children.Add(detail);
        grid.Children.Add(info);

        // The "Ready" label and the download button share column 1; their visibility bindings
        // decide which one shows.
        var ready = new TextBlock();
        Grid.SetColumn(ready, 1);
        ready.Text = "Ready";
        ready.Foreground = new ImmutableSolidColorBrush(0xFF22C55E);
        ready.FontSize = 12;
        ready.VerticalAlignment = VerticalAlignment.Center;
        ready.Bind(Visual.IsVisibleProperty, new Binding("IsInstalled"));
        grid.Children.Add(ready);

        var download = new Button();
        Grid.SetColumn(download, 1);
        download.Classes.Add("tool");
        // SizeText fills the placeholder, so "120 MB" shows as "Download 120 MB".
        download.Bind(ContentControl.ContentProperty, new Binding("SizeText") { StringFormat = "Download {0}" });
        download.Bind(Visual.IsVisibleProperty, new Binding("CanDownload"));
        // The row's DataContext is the model item, so the command is looked up on the nearest
        // ItemsControl ancestor's DataContext instead.
        download.Bind(Button.CommandProperty, new Binding("DataContext.DownloadVoiceModelCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // A Binding with no path passes the row's own item, so the command knows which model to
        // download.
        download.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(download);

        return grid;
    }

    private void WindowChat_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not EditorViewModel vm)
            return;

        var graph = vm.WindowChat.Graph;
        var instruction = ReadTextBox(WindowChatInstructionTextBox);
        WindowChatSidebar.IsVisible = true;
        // The context summary is shown first, so even an empty instruction opens the sidebar with
        // context. Stale commands are cleared.
        WindowChatReplyBox.Text = WindowChatPlanner.ContextSummary(graph);
        WindowChatCommandsBox.Text = "";

        // A blank instruction stops here without planning, saving or refreshing.
        if (string.IsNullOrWhiteSpace(instruction))
        {
            vm.SetStatus("Ready");
            return;
        }

        var ok = WindowChatPlanner.TryPlan(graph, instruction, out var plan, out var error);
        // Reply and command summary are shown before the result check, so a failed plan still
        // shows its explanation.
        WindowChatReplyBox.Text = plan.Reply;
        WindowChatCommandsBox.Text = plan.CommandSummary;
        if (!ok)
        {
            vm.SetStatus(error);
            return;
        }

        // The graph is handed back to the view model only after a successful plan. It is then
        // written to the text boxes and saved, and the timeline rows are refreshed last.
        vm.ReplaceWindowChatGraph(graph);
        ApplyWindowChatPlanToTextBoxes(plan);
        vm.SaveCommand.Execute(null);
        RefreshFlatTimelineRows(vm, ViewModel?.Asset);
        var subtitleCount = plan.SubtitleOperations.Count(operation => operation.Kind == WindowChatSubtitleOperationKind.Upsert);
        var deletedCount = plan.SubtitleOperations.Count(operation => operation.Kind == WindowChatSubtitleOperationKind.Delete);
        var effectCount = plan.EffectOperations.Count(operation => operation.Kind == WindowChatEffectOperationKind.Upsert);
        var deletedEffectCount = plan.EffectOperations.Count(operation => operation.Kind == WindowChatEffectOperationKind.Delete);
        var voiceCount = plan.VoiceOperations.Count(operation => operation.Kind == WindowChatVoiceOperationKind.Upsert);
        var deletedVoiceCount = plan.VoiceOperations.Count(operation => operation.Kind == WindowChatVoiceOperationKind.Delete);
        // Status priority runs voice delete, effect delete, subtitle delete, voice insert, effect
        // insert, subtitle insert. A plan with two subtitle inserts and one effect delete reports
        // the effect deletion. Only the first matching operation's text is previewed. With none of
        // these, the count is the total of all five operation lists.
        vm.SetStatus(deletedVoiceCount > 0
            ? $"Window chat deleted voice operation: {InstructionPreview(plan.VoiceOperations.First(operation => operation.Kind == WindowChatVoiceOperationKind.Delete).Text)}."
            : deletedEffectCount > 0
                ? $"Window chat deleted effect: {InstructionPreview(plan.EffectOperations.First(operation => operation.Kind == WindowChatEffectOperationKind.Delete).Text)}."
                : deletedCount > 0
                    ? $"Window chat deleted subtitle: {InstructionPreview(plan.SubtitleOperations.First(operation => operation.Kind == WindowChatSubtitleOperationKind.Delete).Text)}."
                    : voiceCount > 0
                        ? $"Window chat inserted voice: {InstructionPreview(plan.VoiceOperations.First(operation => operation.Kind == WindowChatVoiceOperationKind.Upsert).Text)}."
                        : effectCount > 0
                            ? $"Window chat applied effect: {InstructionPreview(plan.EffectOperations.First(operation => operation.Kind == WindowChatEffectOperationKind.Upsert).Text)}."
                            : subtitleCount > 0
                                ? $"Window chat inserted subtitle: {InstructionPreview(plan.SubtitleOperations.First(operation => operation.Kind == WindowChatSubtitleOperationKind.Upsert).Text)}."
                                : $"Window chat planned {plan.Actions.Count + plan.LyricOperations.Count + plan.EffectOperations.Count + plan.VoiceOperations.Count + plan.SubtitleOperations.Count} operations.");
    }

    private async void CopyWindowChatCommands_Click(object? sender, RoutedEventArgs e)
    {
        var text = WindowChatCommandsBox.Text;
        // Nothing is copied when the box is blank or no clipboard is available.
        if (!string.IsNullOrWhiteSpace(text) && TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(text);
    }

    /// <summary>
    /// The caller cannot observe an exception escaping an async void handler, so any failure
    /// becomes a status message.
    /// </summary>
    private async void GenerateCurrentLyricSubtitles_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            await GenerateCurrentLyricSubtitlesAsync();
        }
        catch (Exception ex)
        {
            AppViewModel?.SetStatus($"Current Lyric subtitle failed: {ex.Message}");
        }
    }

    private void WindowChatUndo_Click(object? sender, RoutedEventArgs e) => UndoWindowChat_Click(sender, e);

    private void SaveWindowChat_Click(object? sender, RoutedEventArgs e)
    {
        ViewModel?.SaveCommand.Execute(null);
        AppViewModel?.SetStatus("Saved.");
    }

    private void WindowChatRedo_Click(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } vm)
            return;
        // Redo restores the snapshot and refreshes the rows before saving. Chat edits run in the
        // other order: they save first and refresh last.
        vm.RedoWindowChatSnapshot();
        WindowChatSidebar.IsVisible = true;
        RefreshFlatTimelineRows(vm, vm.Asset);
        vm.SaveCommand.Execute(null);
        vm.SetStatus("Redo applied.");
    }
}
