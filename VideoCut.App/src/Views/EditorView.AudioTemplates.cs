/*
 * Builds the editor's item templates in code and handles the Save button. Each static template
 * ignores its item and builds a new control tree whose string-path bindings resolve against the
 * item the control is given as DataContext. Word toggles show a word, mark filler words with a
 * style class and track selection. Name and title templates show a single text. Voice model rows
 * show a label and language, plus either a Ready marker or a download button that calls the list's
 * command for that row.
 */
using System;
using System.Linq;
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
using CommunityToolkit.Mvvm.Input;
using VideoCut.App.ViewModels;
using VideoCut.Core.Rendering;

namespace VideoCut.App.Views;

public partial class EditorView : UserControl
{
    /// <summary>
    /// Yields null when DataContext is missing or of another type, so handlers must check it before
    /// use.
    /// </summary>
    private EditorViewModel? ViewModel => DataContext as EditorViewModel;

    /// <summary>
    /// The template objects are shared by every EditorView instance, but each call to the factory
    /// builds fresh controls.
    /// </summary>
    private static readonly FuncDataTemplate<object> WordToggleTemplate = new((_, _) => BuildWordToggle());
    private static readonly FuncDataTemplate<object> TrimmedNameTemplate = new((_, _) => BuildTrimmedName());
    /// <summary>
    /// Uses the same builder as TrimmedNameTemplate, so both render identically.
    /// </summary>
    private static readonly FuncDataTemplate<object> TrimmedNameSelectionTemplate = new((_, _) => BuildTrimmedName());
    private static readonly FuncDataTemplate<object> TitleTemplate = new((_, _) => BuildTitle());
    private static readonly FuncDataTemplate<object> VoiceModelRowTemplate = new((_, _) => BuildVoiceModelRow());

    private static Control BuildWordToggle()
    {
        var toggle = new ToggleButton();
        toggle.Classes.Add("word");
        // Adds the "filler" class only while IsFiller is true, so styles can target word toggles
        // that are fillers.
        toggle.BindClass("filler", new Binding("IsFiller"), null);
        toggle.Bind(ContentControl.ContentProperty, new Binding("Text"));
        // IsChecked binds two-way by default, so clicking the toggle writes back to IsSelected.
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        return toggle;
    }

    private static Control BuildTrimmedName()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        // Long names are cut at a character boundary and end in an ellipsis when the row is too
        // narrow.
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
        // The star column gives the label text all spare width. The Auto column holds both the
        // Ready text and the download button in one cell, and their visibility bindings decide
        // which appears.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("Label"));
        name.FontSize = 12;
        info.Children.Add(name);
        var detail = new TextBlock();
        detail.Bind(TextBlock.TextProperty, new Binding("Voice.LanguageName"));
        detail.Classes.Add("muted");
        detail.FontSize = 10.5;
        info.Children.Add(detail);
        grid.Children.Add(info);

        var ready = new TextBlock();
        Grid.SetColumn(ready, 1);
        ready.Text = "Ready";
        ready.Foreground = new ImmutableSolidColorBrush(0xFF22C55E);
        ready.FontSize = 12;
        ready.VerticalAlignment = VerticalAlignment.Center;
        ready.Bind(Visual.IsVisibleProperty, new Binding("Installed"));
        grid.Children.Add(ready);

        var download = new Button();
        Grid.SetColumn(download, 1);
        download.Classes.Add("tool");
        // Size fills the placeholder, so "120 MB" shows as "Download 120 MB".
        download.Bind(ContentControl.ContentProperty, new Binding("Size") { StringFormat = "Download {0}" });
        download.Bind(Visual.IsVisibleProperty, new Binding("CanDownload"));
        // The row's DataContext is the voice item, so the command is looked up on the DataContext
        // of the nearest ancestor ItemsControl.
        download.Bind(Button.CommandProperty, new Binding("DataContext.DownloadVoiceCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // A path-less binding passes the row's item itself as the command parameter.
        download.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(download);

        return grid;
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not { } vm)
            return;
        vm.Save();
        // Status is set only after Save returns, so an exception from Save leaves it unchanged.
        vm.Status = "Saved.";
    }
}
