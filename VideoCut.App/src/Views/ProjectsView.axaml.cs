/*
 * Routes clicks and double-taps on project cards to commands on the view model. Each handler reads
 * the card from the sender's Tag and runs the matching command, doing nothing if either the card
 * or the view model is missing.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using VideoCut.App.ViewModels;

namespace VideoCut.App.Views;

public partial class ProjectsView : UserControl
{
    public ProjectsView() => InitializeComponent();

    /// <summary>
    /// DataContext is read anew on each call, so a replaced context takes effect at once; it yields
    /// null for any other type.
    /// </summary>
    private ProjectsViewModel? Vm => DataContext as ProjectsViewModel;

    // Every card button stashes its card in Tag; the code-behind just forwards it to the VM commands.
    private static ProjectCardViewModel? Card(object? sender) => (sender as Control)?.Tag as ProjectCardViewModel;

    /// <summary>
    /// Double-tapping a card opens it just as its Open button does, through the same command.
    /// </summary>
    private void OnCardDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (Card(sender) is { } card)
            Vm?.OpenCommand.Execute(card);
    }

    private void OnOpenClick(object? sender, RoutedEventArgs e)
    {
        if (Card(sender) is { } card)
            Vm?.OpenCommand.Execute(card);
    }

    private void OnRenameClick(object? sender, RoutedEventArgs e)
    {
        if (Card(sender) is { } card)
            Vm?.RenameCommand.Execute(card);
    }

    private void OnDuplicateClick(object? sender, RoutedEventArgs e)
    {
        if (Card(sender) is { } card)
            Vm?.DuplicateCommand.Execute(card);
    }

    private void OnDeleteClick(object? sender, RoutedEventArgs e)
    {
        if (Card(sender) is { } card)
            Vm?.DeleteCommand.Execute(card);
    }
}
