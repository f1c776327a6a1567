/*
 * Code-behind for the editor screen. It wires item templates into the lists, keeps the horizontal
 * scrollbar and the timeline's own scroll position in step, and routes window-wide keyboard
 * shortcuts to view-model commands. It also handles dragging and dropping media and opens the
 * studio, export and help windows. Two fields carry state between events: the press point links a
 * pointer press to the later move that starts a drag, and a flag blocks scroll feedback while the
 * bar is updated from code. The studio window is kept as one instance, tied to whichever studio
 * view model the current DataContext exposes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using VideoCut.App;
using VideoCut.App.Controls;
using VideoCut.App.ViewModels;

namespace VideoCut.App.Views;

public partial class EditorView : UserControl {
    /// <summary>
    /// Set on a left-button press over a media row. Cleared once a drag starts or when a move
    /// arrives without a press or with the button released.
    /// </summary>
    private Point? _mediaPressPoint;
    /// <summary>
    /// True only while SyncScrollBar writes into TimelineScroll, so a Scroll event raised during
    /// that write is not fed back into Timeline.ScrollX.
    /// </summary>
    private bool _syncingScroll;

    public EditorView() {
        InitializeComponent();
        // Lists whose rows are built in code (the item builders of the other parts of this class).
        MediaList.ItemTemplate = new FuncDataTemplate<MediaItemViewModel>((_, _) => BuildMediaItem());
        MarkerList.ItemTemplate = CreateMarkerItemTemplate();
        WordList.ItemsPanel = new FuncTemplate<Panel?>(BuildItemsPanel);
        WordList.ItemTemplate = WordToggleTemplate;
        VoiceRows.ItemTemplate = VoiceModelRowTemplate;
        WhisperModelPicker.ItemTemplate = TitleTemplate;
        // Both match pickers use the trimmed-name templates, for the dropdown rows and for the
        // closed selection box.
        foreach (var picker in new[] { MatchOriginalPicker, MatchCorrectedPicker }) {
            picker.ItemTemplate = TrimmedNameTemplate;
            picker.SelectionBoxItemTemplate = TrimmedNameSelectionTemplate;
        }
        QuickGroupList.ItemTemplate = new FuncDataTemplate<QuickGroup>((_, _) => BuildQuickActionGroup());
        ChatList.ItemTemplate = new FuncDataTemplate<ChatItem>((_, _) => BuildChatMessage());
        ClipIdeaList.ItemTemplate = new FuncDataTemplate<ClipIdeaItem>((_, _) => ItemTemplates.BuildClipIdeaCard());
        TitleList.ItemTemplate = new FuncDataTemplate<string>((_, _) => ItemTemplates.BuildTitleLine());
        // Two-way link: timeline scroll changes refresh the bar's range and position, and moving
        // the bar sets Timeline.ScrollX.
        Timeline.ScrollChanged += SyncScrollBar;
        TimelineScroll.Scroll += (_, _) => {
            if (_syncingScroll) {
                return;
            }

            Timeline.ScrollX = TimelineScroll.Value;
        };

        MediaPanel.AddHandler(DragDrop.DropEvent, OnMediaPanelDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Tunnel routing sees Ctrl/Cmd+Enter before the input box treats Enter itself. The key is
        // marked handled only when a view model exists to send the command.
        CopilotInput.AddHandler(KeyDownEvent, (_, e) => {
            if (e.Key == Key.Enter && (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))) {
                if (Vm is { } vm) {
                    vm.Copilot.SendCommand.Execute(null);
                    e.Handled = true;
                }
            }
        }, RoutingStrategies.Tunnel);
        // Only drags carrying files are offered a copy effect. Anything else gets None, so a drop
        // is not accepted.
        MediaPanel.AddHandler(DragDrop.DragOverEvent, (_, e) => {
            e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private EditorViewModel? Vm => DataContext as EditorViewModel;

    private StudioViewModel? _studio;
    private CreateStudioWindow? _studioWindow;

    public CreateStudioWindow? StudioWindow => _studioWindow;

    /// <summary>
    /// Moves the ShowStudioRequested subscription from the old studio view model to the new one. A
    /// replaced DataContext then stops opening windows, and the handler is never attached twice.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e) {
        base.OnDataContextChanged(e);
        if (_studio is not null) {
            _studio.ShowStudioRequested -= ShowStudio;
        }

        _studio = Vm?.Studio;
        if (_studio is not null) {
            _studio.ShowStudioRequested += ShowStudio;
        }
    }

    private void ShowStudio() {
        if (_studio is null) {
            return;
        }

        // A repeat request restores a minimized studio window and activates it instead of creating
        // a second one.
        if (_studioWindow is { } existing) {
            if (existing.WindowState == WindowState.Minimized) {
                existing.WindowState = WindowState.Normal;
            }

            existing.Activate();
            return;
        }

        _studioWindow = new CreateStudioWindow { DataContext = _studio };
        // Clearing the field on close lets the next request build a fresh window.
        _studioWindow.Closed += (_, _) => _studioWindow = null;
        if (TopLevel.GetTopLevel(this) is Window owner) {
            _studioWindow.Show(owner);
        } else {
            _studioWindow.Show();
        }
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnAttachedToVisualTree(e);
        // Tunnel routing lets this handler see keys before a focused child control consumes them.
        // It sits on the window, so shortcuts still arrive when focus has gone nowhere (a button
        // that disabled itself while its job ran).
        (e.Root as InputElement)?.AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        // Taking focus and syncing once gives the scrollbar its range before any scroll event has
        // fired.
        Focus();
        SyncScrollBar();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnDetachedFromVisualTree(e);
        (e.Root as InputElement)?.RemoveHandler(KeyDownEvent, OnKeyDown);
        // The studio window closes with the editor; its Closed handler then clears the field.
        _studioWindow?.Close();
    }

    private void SyncScrollBar() {
        _syncingScroll = true;
        var view = Timeline.ViewportWidth;
        TimelineScroll.ViewportSize = view;
        // Example: content 3000 wide, viewport 800, so Maximum is 2200. Content narrower than the
        // viewport clamps Maximum to 0.
        TimelineScroll.Maximum = Math.Max(0, Timeline.ContentWidth - view);
        TimelineScroll.Value = Timeline.ScrollX;
        _syncingScroll = false;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e) {
        if (Vm is not { } vm) {
            return;
        }

        // Ignore single-key editing shortcuts while typing in any text or numeric field.
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        var typing = focused is TextBox or NumericUpDown
                     || ((focused as Visual)?.FindAncestorOfType<NumericUpDown>()) is not null;

        // Save, export and F1 are tested before the typing check, so they work even while a text
        // field has focus.
        if (ctrl && e.Key == Key.S) { vm.Save(); vm.Status = "Saved"; e.Handled = true; return; }
        if (ctrl && e.Key == Key.E) { OnExportClick(null, new RoutedEventArgs()); e.Handled = true; return; }
        if (e.Key == Key.F1) { OnHelpClick(null, new RoutedEventArgs()); e.Handled = true; return; }

        if (typing) {
            return;
        }

        // Cases are tried in order, so Ctrl+Shift+Z reaches Redo before the plain Ctrl+Z case.
        // Ctrl+S never gets here, leaving case S as plain S only.
        switch (e.Key) {
        case Key.Space: vm.PlayPauseCommand.Execute(null); break;
        case Key.Delete or Key.Back:
            if (shift) vm.RippleDeleteCommand.Execute(null); else vm.DeleteCommand.Execute(null);
            break;
        case Key.S: vm.SplitCommand.Execute(null); break;
        case Key.M: vm.AddMarkerCommand.Execute(null); break;
        case Key.D when ctrl: vm.DuplicateCommand.Execute(null); break;
        case Key.T: vm.AddTextCommand.Execute(null); break;
        case Key.Z when ctrl && shift: vm.RedoCommand.Execute(null); break;
        case Key.Z when ctrl: vm.UndoCommand.Execute(null); break;
        case Key.Y when ctrl: vm.RedoCommand.Execute(null); break;
        case Key.I when ctrl: vm.ImportCommand.Execute(null); break;
        case Key.OemPlus or Key.Add: vm.ZoomInCommand.Execute(null); break;
        case Key.OemMinus or Key.Subtract: vm.ZoomOutCommand.Execute(null); break;
        // One frame per press is 1/Fps seconds, about 0.033 s at 30 fps; with Shift the step is
        // one whole second.
        case Key.Left: vm.Seek(vm.Playhead - (shift ? 1 : 1.0 / vm.Project.Fps)); break;
        case Key.Right: vm.Seek(vm.Playhead + (shift ? 1 : 1.0 / vm.Project.Fps)); break;
        case Key.Home: vm.GoToStartCommand.Execute(null); break;
        case Key.End: vm.GoToEndCommand.Execute(null); break;
        case Key.Escape: vm.Select(null); break;
        // Unlisted keys return without setting Handled, so they still reach the focused control.
        default: return;
        }

        e.Handled = true;
    }

    // ----- media library -----

    // The clicked item rides along in Tag.
    private static MediaItemViewModel? Item(object? sender) =>
        (sender as Control)?.Tag as MediaItemViewModel;

    private void OnMediaPointerPressed(object? sender, PointerPressedEventArgs e) {
        // Only the left button records a drag origin.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) {
            _mediaPressPoint = e.GetPosition(this);
        }
    }

    private async void OnMediaPointerMoved(object? sender, PointerEventArgs e) {
        if (_mediaPressPoint is not { } start || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) {
            _mediaPressPoint = null;
            return;
        }

        var pt = e.GetPosition(this);
        // Movement is measured as the X distance plus the Y distance: 3 right and 2 down sums to
        // 5, so no drag; 4 and 2 sums to 6, so the drag starts.
        if (Math.Abs(pt.X - start.X) + Math.Abs(pt.Y - start.Y) < 6 || Item(sender) is not { } item) {
            return;
        }

        // Cleared before the drag so further moves during DoDragDrop cannot start another one.
        _mediaPressPoint = null;
        var data = new DataObject();
        // The payload is just the asset Id as text, stored under TimelineControl.MediaDragFormat.
        data.Set(TimelineControl.MediaDragFormat, item.Asset.Id.ToString());
        await DragDrop.DoDragDrop(e, data, DragDropEffects.Copy);
    }

    private void OnMediaDoubleTapped(object? sender, TappedEventArgs e) {
        if (Item(sender) is { } item) {
            Vm?.AddToTimeline(item.Asset);
        }
    }

    private void OnMediaAddClick(object? sender, RoutedEventArgs e) {
        if (Item(sender) is { } item) {
            Vm?.AddToTimeline(item.Asset);
        }
    }

    private void OnMediaRemoveClick(object? sender, RoutedEventArgs e) {
        if (Item(sender) is { } item) {
            Vm?.RemoveMediaCommand.Execute(item);
        }
    }

    private async void OnMediaPanelDrop(object? sender, DragEventArgs e) {
        // Files without a local path are skipped. Nothing is imported when none remain or no view
        // model is set.
        var paths = e.Data.GetFiles()?.Select(f => f.TryGetLocalPath()).Where(p => p != null).Select(p => p!).ToList();
        if (paths is { Count: > 0 } && Vm is { } vm) {
            await vm.ImportFilesAsync(paths);
        }
    }

    private void OnGoToAudioTab(object? sender, RoutedEventArgs e) {
        SideTabs.SelectedIndex = 2; // Audio rail entry
        OpenTool("audio.transcript");
    }

    // Expand a tool, then bring its header into view (translated against the tool panel).
    public void OpenTool(string key) {
        // An unknown key finds no section and does nothing.
        var section = AudioTools.GetLogicalDescendants().OfType<FoldSection>().FirstOrDefault(f => f.Key == key);
        if (section is null) {
            return;
        }

        section.IsExpanded = true;
        // Posted at Background priority so the position is read after the expanded section has
        // been laid out. The header lands 4 px below the top, clamped at 0.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => {
            if (section.TranslatePoint(new Avalonia.Point(0, 0), AudioTools) is { } pt) {
                AudioToolsScroll.Offset = new Avalonia.Vector(0, Math.Max(0, pt.Y - 4));
            }
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void OnExpandAllTools(object? sender, RoutedEventArgs e) => SetAllTools(true);
    private void OnCollapseAllTools(object? sender, RoutedEventArgs e) => SetAllTools(false);

    private void SetAllTools(bool open) {
        foreach (var section in AudioTools.GetLogicalDescendants().OfType<FoldSection>()) {
            section.IsExpanded = open;
        }

        // Collapsing everything scrolls back to the top; expanding keeps the current offset.
        if (!open) {
            AudioToolsScroll.Offset = default;
        }
    }

    private void OnStartWithAi(object? sender, RoutedEventArgs e) {
        SideTabs.SelectedIndex = 3; // Copilot rail entry
    }

    private void OnTextPreset(object? sender, RoutedEventArgs e) {
        if ((sender as Control)?.Tag is string role) {
            Vm?.AddTextPreset(role);
        }
    }

    private void OnResetTransform(object? sender, RoutedEventArgs e) =>
        Vm?.SelectedClip?.ResetTransform();

    private void OnResetLook(object? sender, RoutedEventArgs e) =>
        Vm?.SelectedClip?.ResetLook();

    private void OnAddKeyframe(object? sender, RoutedEventArgs e) {
        // The Tag holds seconds as invariant-culture text, so "0.5" parses to 0.5 in any locale. A
        // non-numeric tag is ignored.
        if ((sender as Control)?.Tag is string tag && double.TryParse(tag,
            System.Globalization.CultureInfo.InvariantCulture, out var seconds)) {
            Vm?.SelectedClip?.AddKeyframe(seconds);
        }
    }

    private void OnClearKeyframes(object? sender, RoutedEventArgs e) => Vm?.SelectedClip?.ClearKeyframes();

    // Commit an in-place marker label when the field loses focus.
    private void OnMarkerLabelLostFocus(object? sender, RoutedEventArgs e) {
        // The Tag holds the marker's Guid. Blank text or an unchanged trimmed label skips
        // RenameMarker, so losing focus without an edit changes nothing.
        if (sender is TextBox { Tag: Guid id } box && Vm is { } vm) {
            var m = vm.Project.Markers.FirstOrDefault(m => m.Id == id);
            if (m != null && !string.IsNullOrWhiteSpace(box.Text) && box.Text.Trim() != m.Label) {
                vm.RenameMarker(id, box.Text.Trim());
            }
        }
    }

    private async void OnExportClick(object? sender, RoutedEventArgs e) {
        // Also reached from Ctrl+E with a null sender, so it depends only on the view model and
        // the owner window.
        if (Vm is not { } vm || TopLevel.GetTopLevel(this) is not Window owner) {
            return;
        }

        // Playback pauses and the project saves before the modal export dialog opens over the
        // owner.
        vm.Pause();
        vm.Save();
        var window = new ExportWindow { DataContext = new ExportViewModel(vm) };
        await window.ShowDialog(owner);
    }

    private async void OnHelpClick(object? sender, RoutedEventArgs e) {
        if (TopLevel.GetTopLevel(this) is not Window owner) {
            return;
        }

        // F1 and the help button open the same modal window over the owner; without an owner
        // window nothing opens.
        await new HelpWindow().ShowDialog(owner);
    }
}
