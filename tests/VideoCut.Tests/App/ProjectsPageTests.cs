/*
 * Tests the projects page view model against a real ProjectStore in a fresh temporary folder.
 * Projects the page opens are collected in _opened through its open callback, and the Prompt and
 * Confirm delegates stand in for dialogs, so rename and delete are answered in code. Order,
 * search, the empty state, the commands' effects on the store and the skipping of unreadable
 * projects are all checked through the page's Projects list or the store itself.
 */
using Avalonia.Headless.XUnit;
using VideoCut.App.ViewModels;
using VideoCut.Core.Model;
using VideoCut.Core.Storage;

namespace VideoCut.Tests.App;

public class ProjectsPageTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts with its own empty store.
    /// </summary>
    private readonly ProjectStore _store = new(Directory.CreateTempSubdirectory().FullName);
    private readonly List<Project> _opened = [];

    /// <summary>
    /// The page opens a project by calling _opened.Add with it.
    /// </summary>
    private ProjectsViewModel Page() => new(_store, _opened.Add);

    [AvaloniaFact]
    public void ListsNewestFirstWithTheEmptyStateWhenThereAreNone()
    {
        var page = Page();
        Assert.True(page.IsEmpty);

        _store.Create("Older");
        // Gives the two projects different timestamps, so the newest-first order is certain.
        Thread.Sleep(20);
        _store.Create("Newer");
        // The page does not see projects created after it was built until Refresh.
        page.Refresh();

        Assert.False(page.IsEmpty);
        Assert.Equal(["Newer", "Older"], page.Projects.Select(c => c.Name));
        // New projects default to 1920×1080, and each card's subtitle shows that size.
        Assert.All(page.Projects, c => Assert.Contains("1920×1080", c.Subtitle));
    }

    [AvaloniaFact]
    public void SearchFiltersByNameAndAMissKeepsTheList()
    {
        _store.Create("Holiday in Rome");
        _store.Create("Birthday");
        var page = Page();

        // Matching ignores case: "rome" finds "Holiday in Rome".
        page.SearchText = "rome";
        Assert.Equal("Holiday in Rome", Assert.Single(page.Projects).Name);

        page.SearchText = "nothing like it";
        Assert.Empty(page.Projects);
        // A search miss empties the list but does not show the empty state, which stands for a
        // store with no projects.
        Assert.False(page.IsEmpty);
    }

    [AvaloniaFact]
    public async Task NewAndOpenHandTheProjectToTheEditor()
    {
        var page = Page();
        // New saves a project to the store and opens it straight away.
        page.NewProjectCommand.Execute(null);
        var created = Assert.Single(_opened);
        Assert.Contains(_store.List(), s => s.Id == created.Id);

        page.Refresh();
        // Opening the card passes on a project with the same id as the one just created.
        await page.OpenCommand.ExecuteAsync(page.Projects.Single());
        Assert.Equal(created.Id, _opened[1].Id);
    }

    [AvaloniaFact]
    public async Task RenameAsksForTheNameAndDuplicateAddsACopy()
    {
        _store.Create("Draft");
        var page = Page();
        // The prompt receives the current name and answers with it plus " final".
        page.Prompt = (_, current) => Task.FromResult<string?>(current + " final");

        await page.RenameCommand.ExecuteAsync(page.Projects.Single());
        Assert.Equal("Draft final", page.Projects.Single().Name);

        page.DuplicateCommand.Execute(page.Projects.Single());
        // Duplicate keeps the original and adds a copy with " (copy)" on its name.
        Assert.Equal(["Draft final", "Draft final (copy)"], page.Projects.Select(c => c.Name).Order());
    }

    [AvaloniaFact]
    public async Task DeleteHappensOnlyWhenConfirmed()
    {
        _store.Create("Keep me");
        var page = Page();
        // Refusing the confirmation leaves the project in the store.
        page.Confirm = (_, _) => Task.FromResult(false);

        await page.DeleteCommand.ExecuteAsync(page.Projects.Single());
        Assert.Single(_store.List());

        page.Confirm = (_, _) => Task.FromResult(true);
        await page.DeleteCommand.ExecuteAsync(page.Projects.Single());
        Assert.Empty(_store.List());
        Assert.True(page.IsEmpty);
    }

    [AvaloniaFact]
    public void CorruptProjectFolderIsLeftOut()
    {
        _store.Create("Fine");
        // A project folder whose project.json is not valid JSON is skipped, and the other projects
        // still load.
        Directory.CreateDirectory(Path.Combine(_store.Root, "broken"));
        File.WriteAllText(Path.Combine(_store.Root, "broken", "project.json"), "not json");

        Assert.Equal("Fine", Assert.Single(Page().Projects).Name);
    }
}
