/*
 * Builds small modal windows and wraps the platform's file pickers, clipboard and launcher, all
 * resolved through Owner: the active desktop window, or else the main window. Owner throws when
 * neither exists. ShowAsync and PromptAsync build a window from DialogWindow, fill it and show it
 * modally over Owner, so their result is whatever the clicked button passes to Close. The pickers
 * turn a remembered folder into a start location through FolderAsync and hand back local file
 * paths only.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using VideoCut.Core.Media;

namespace VideoCut.App.Services;

/// <summary>
/// Message boxes, file pickers, the clipboard and the browser, each owned by the window the user is working in.
/// </summary>
public static class Dialogs
{
    public static readonly FilePickerFileType ImageFiles = new("Pictures")
    {
        Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp"],
    };

    private static readonly FilePickerFileType MediaFiles = new("Video, audio and pictures")
    {
        Patterns = [.. MediaProbe.SupportedExtensions.Select(e => "*" + e)],
    };

    /// <summary>
    /// Null when the app is not running with a classic desktop lifetime; Owner then finds no window
    /// and throws.
    /// </summary>
    private static IClassicDesktopStyleApplicationLifetime? Desktop =>
        Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

    // The window the user is working in (the studio when it asks), else the main window.
    private static Window Owner =>
        Desktop?.Windows.FirstOrDefault(w => w.IsActive) ?? Desktop?.MainWindow
        ?? throw new InvalidOperationException("The main window is not open.");

    public static async Task AlertAsync(string title, string message) =>
        await ShowAsync(title, message, "OK", null, false);

    /// <summary>True when the user clicked <paramref name="ok"/>; a danger action shows it in red.</summary>
    public static async Task<bool> ConfirmAsync(string title, string message, string ok, bool danger) =>
        await ShowAsync(title, message, ok, "Cancel", danger);

    /// <summary>
    /// The task completes with the value given to Close: true from the OK button, false from
    /// Cancel, and false (the default for bool) when the window is closed some other way.
    /// </summary>
    private static Task<bool> ShowAsync(string title, string message, string ok, string? cancel, bool danger)
    {
        var window = DialogWindow(title, 440);
        // IsDefault lets Return click this button; IsCancel on the cancel button lets Escape click
        // that one.
        var okButton = new Button { Content = ok, IsDefault = true };
        okButton.Classes.Add(danger ? "danger" : "primary");
        okButton.Click += (_, _) => window.Close(true);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        if (cancel != null)
        {
            var cancelButton = new Button { Content = cancel, IsCancel = true };
            cancelButton.Click += (_, _) => window.Close(false);
            buttons.Children.Add(cancelButton);
        }
        // The cancel button is added first, so OK ends up rightmost in the right-aligned row.
        buttons.Children.Add(okButton);
        // Keyboard focus moves into the dialog, so Return and Escape reach it and not the window behind.
        window.Opened += (_, _) => okButton.Focus();
        window.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 16,
            Children = { new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, buttons },
        };
        // A dialog asked for while no window is open throws here, through Owner, before anything
        // is shown.
        return window.ShowDialog<bool>(Owner);
    }

    /// <summary>Asks for one line of text, starting from <paramref name="text"/>; null when cancelled.</summary>
    public static async Task<string?> PromptAsync(string title, string text)
    {
        var box = new TextBox { Text = text };
        var window = DialogWindow(title, 400);
        var ok = new Button { Content = "OK", IsDefault = true };
        ok.Classes.Add("primary");
        // Returns the box text as typed, untrimmed and possibly empty; callers trim and check it
        // themselves.
        ok.Click += (_, _) => window.Close(box.Text);
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        cancel.Click += (_, _) => window.Close(null);
        window.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 16,
            Children =
            {
                box,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, ok } },
            },
        };
        // Everything is selected, so typing replaces the starting text and Return accepts it
        // unchanged.
        window.Opened += (_, _) => { box.Focus(); box.SelectAll(); };
        return await window.ShowDialog<string?>(Owner);
    }

    /// <summary>
    /// The width is fixed and only the height follows the content, so long messages wrap rather
    /// than widen the window.
    /// </summary>
    private static Window DialogWindow(string title, double width) => new()
    {
        Title = title,
        Width = width,
        SizeToContent = SizeToContent.Height,
        CanResize = false,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
    };

    /// <summary>
    /// Null when dir is null or no longer exists, which leaves the start folder to the platform.
    /// </summary>
    private static async Task<IStorageFolder?> FolderAsync(string? dir) =>
        dir != null && Directory.Exists(dir) ? await Owner.StorageProvider.TryGetFolderFromPathAsync(dir) : null;

    public static Task<IReadOnlyList<string>> PickMediaAsync(string? dir) =>
        PickFilesAsync("Import media", MediaFiles, true, dir);

    public static async Task<IReadOnlyList<string>> PickFilesAsync(string title, FilePickerFileType type, bool multi, string? dir)
    {
        var files = await Owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = multi,
            FileTypeFilter = [type],
            SuggestedStartLocation = await FolderAsync(dir),
        });
        // Items without a local path are dropped, so the list can be shorter than the selection; a
        // cancelled picker gives an empty list.
        return files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
    }

    public static async Task<string?> PickSaveFileAsync(string title, string suggestedName, string? dir, string typeName, string ext)
    {
        var file = await Owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = ext,
            FileTypeChoices = [new FilePickerFileType(typeName) { Patterns = ["*." + ext] }],
            SuggestedStartLocation = await FolderAsync(dir),
        });
        return file?.TryGetLocalPath();
    }

    public static Task<string?> PickSaveVideoAsync(string suggestedName, string? dir) =>
        PickSaveFileAsync("Export video", suggestedName, dir, "MP4 video", "mp4");

    public static async Task<string?> PickFolderAsync(string title, string? dir)
    {
        var folders = await Owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            SuggestedStartLocation = await FolderAsync(dir),
        });
        // Only the first chosen folder is used; a cancelled picker yields null.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    public static async Task CopyToClipboardAsync(string text)
    {
        // With no clipboard on the window the text is not copied and no error is raised.
        if (Owner.Clipboard is { } clipboard) await clipboard.SetTextAsync(text);
    }

    /// <summary>Opens the folder that holds <paramref name="path"/> in the system's file manager.</summary>
    public static void RevealInFileManager(string path)
    {
        // A folder path is opened as is; a file path opens its parent, so "/videos/a.mp4" opens
        // "/videos".
        var folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
        if (folder != null) Owner.Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(folder));
    }

    public static void OpenUrl(string url) => Owner.Launcher.LaunchUriAsync(new Uri(url));
}
