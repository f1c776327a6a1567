/*
 * Builds the gallery's wrap panel, giving every item a fixed 254-unit width.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using VideoCut.App.ViewModels;
using VideoCut.Core;
using VideoCut.Core.Model;

namespace VideoCut.App.Views;

public partial class CreateStudioWindow : Window
{
    private static WrapPanel BuildGalleryPanel()
    {
        var root = new WrapPanel();
        // Template priority ranks below a local value, so setting ItemWidth directly on the panel
        // later overrides this 254 default.
        root.SetValue(WrapPanel.ItemWidthProperty, 254d, BindingPriority.Template);
        return root;
    }
}
