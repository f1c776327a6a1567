/*
 * Sets the create-studio window's list templates, then lets image files dropped anywhere on it be
 * added as reference images through the view model; OnDrop filters dropped files by extension
 * before handing their local paths over.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using VideoCut.App.ViewModels;
using Avalonia.Platform.Storage;

namespace VideoCut.App.Views;

/// <summary>Create-studio window: left list of tool modes + right dynamic form.</summary>
public partial class CreateStudioWindow : Window
{
    public CreateStudioWindow()
    {
        // Runs first so the named lists below are loaded before they are used.
        InitializeComponent();

        // The item builders of the other parts of this class are the lists' templates.
        RefImageList.ItemTemplate = MediaItemTemplate;
        InputImageList.ItemTemplate = MediaItemTemplate;
        // Video and audio references share one tag-row layout.
        RefVideoList.ItemTemplate = new FuncDataTemplate<RefItem>((_, _) => BuildTagRow());
        RefAudioList.ItemTemplate = new FuncDataTemplate<RefItem>((_, _) => BuildTagRow());
        SpeechVoiceList.ItemTemplate = TextItemTemplate;
        BrollList.ItemTemplate = new FuncDataTemplate<BrollItem>((_, _) => BuildSelectableBlockCard());
        SceneList.ItemTemplate = new FuncDataTemplate<SceneItem>((_, _) => BuildSceneCard());
        GalleryList.ItemsPanel = new FuncTemplate<Panel?>(BuildGalleryPanel);
        GalleryList.ItemTemplate = new FuncDataTemplate<CreationItem>((_, _) => CreationCard.Build());

        // Whole-window drag-drop: accept image files dropped anywhere, append as reference images.
        DragDrop.SetAllowDrop(this, true);
        // Direct plus Bubble catches drops on the window itself and drops bubbling up from child
        // controls.
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        // Drops are ignored unless the DataContext is a StudioViewModel.
        if (DataContext is not StudioViewModel vm) return;
        var files = e.Data.GetFiles();
        if (files is null) return;
        // Files without a local path are skipped; each pattern loses its leading asterisks and
        // matches as a case-insensitive suffix, so "*.png" accepts "Photo.PNG".
        var paths = files
            .Select(f => f.TryGetLocalPath())
            .Where(p => p is not null
                     && Services.Dialogs.ImageFiles.Patterns.Any(pat =>
                            p!.EndsWith(pat.TrimStart('*'), StringComparison.OrdinalIgnoreCase)))
            .Select(p => p!).ToList();
        // No call is made when no file passes the filter.
        if (paths.Count > 0) await vm.AddReferenceImagesAsync(paths);
    }
}
