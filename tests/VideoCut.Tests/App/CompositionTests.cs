/*
 * Checks the app's page flow through MainWindowViewModel. It starts on ProjectsViewModel, a new
 * project swaps CurrentPage to an EditorViewModel, and closing the window or going back stores the
 * project through services.Store.
 */
using Avalonia.Headless.XUnit;
using VideoCut.App.Services;
using VideoCut.App.ViewModels;

namespace VideoCut.Tests.App;

public class CompositionTests
{
    [AvaloniaFact]
    public void StartShowsProjectsAndOpensTheEditor()
    {
        using var services = AppServices.Create();
        var main = new MainWindowViewModel(services);
        var projects = Assert.IsType<ProjectsViewModel>(main.CurrentPage);

        projects.NewProjectCommand.Execute(null);

        var editor = Assert.IsType<EditorViewModel>(main.CurrentPage);
        // A new project starts with exactly one video track and one audio track.
        Assert.Equal(["Video 1", "Audio 1"], editor.Project.Tracks.Select(t => t.Name));
        Assert.Contains(editor.ProjectName, main.Title);
        editor.AddTextCommand.Execute(null);
        // OnClosing saves the project, because reloading it from the store shows the text clip
        // that was just added.
        main.OnClosing();
        Assert.Single(services.Store.Load(editor.Project.Id).AllClips());
    }

    [AvaloniaFact]
    public async Task BackSavesWithAThumbnailAndShowsTheUpdatedCard()
    {
        using var services = AppServices.Create();
        var main = new MainWindowViewModel(services);
        ((ProjectsViewModel)main.CurrentPage).NewProjectCommand.Execute(null);
        var editor = (EditorViewModel)main.CurrentPage;
        editor.AddTextCommand.Execute(null);
        editor.ProjectName = "With a title";

        await editor.BackCommand.ExecuteAsync(null);

        var projects = Assert.IsType<ProjectsViewModel>(main.CurrentPage);
        var card = projects.Projects.Single(c => c.Id == editor.Project.Id);
        Assert.Equal("With a title", card.Name);
        // Going back saves a thumbnail along with the new name, and both appear on the card.
        Assert.True(card.HasThumbnail);
    }
}
