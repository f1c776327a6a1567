/*
 * Saves each project as JSON in its own folder under Root and reads it back through
 * ProjectSerializer. Each folder is named by the project id in "N" format, which is 32 hex digits
 * with no hyphens. List scans those folders to build summaries sorted newest first. Save, Create,
 * Rename and Duplicate all write through Save, so each of them stamps ModifiedAt. Load re-points
 * any media paths left in the pre-rename data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VideoCut.Core.Model;

namespace VideoCut.Core.Storage;

public sealed record ProjectSummary(Guid Id, string Name, DateTime ModifiedAt, double Duration, int Width, int Height, string? ThumbnailPath);

/// <summary>
/// Persists projects under %AppData%\&lt;FolderName&gt;\projects\{id}\.
/// Each project owns one directory holding project.json, thumbnail.jpg and generated media.
/// </summary>
public sealed class ProjectStore
{
    public string Root { get; }

    public ProjectStore(string? root = null)
    {
        // A null root falls back to the roaming data folder. The constructor creates the folder so
        // that List's directory enumeration does not throw on a first run.
        Root = root ?? DefaultRoot();
        Directory.CreateDirectory(Root);
    }

    public static string DefaultRoot() => Path.Combine(AppInfo.RoamingDir, "projects");

    public string ProjectDir(Guid id) => Path.Combine(Root, id.ToString("N"));
    public string ThumbnailPath(Guid id) => Path.Combine(ProjectDir(id), "thumbnail.jpg");

    /// <summary>Folder for generated assets; created on demand.</summary>
    public string GeneratedDir(Guid id)
    {
        string dir = Path.Combine(ProjectDir(id), "generated");
        Directory.CreateDirectory(dir);
        return dir;
    }

    private string FilePath(Guid id) => Path.Combine(ProjectDir(id), "project.json");

    public IReadOnlyList<ProjectSummary> List()
    {
        var result = new List<ProjectSummary>();
        foreach (string dir in Directory.EnumerateDirectories(Root))
        {
            string file = Path.Combine(dir, "project.json");
            // Folders without a project.json are skipped, and so are stray files such as a
            // leftover project.json.tmp.
            if (!File.Exists(file)) continue;
            try
            {
                var project = ProjectSerializer.Deserialize(File.ReadAllText(file));
                // The thumbnail path is built from the Id stored in the file, not from the name of
                // the folder being scanned.
                string thumb = ThumbnailPath(project.Id);
                result.Add(new ProjectSummary(project.Id, project.Name, project.ModifiedAt,
                    project.Duration, project.Width, project.Height,
                    File.Exists(thumb) ? thumb : null));
            }
            catch
            {
                // Skip corrupt files so one bad project cannot break the whole list.
            }
        }
        return result.OrderByDescending(s => s.ModifiedAt).ToList();
    }

    public Project Create(string name, int width = 1920, int height = 1080, double fps = 30)
    {
        var project = new Project { Name = name, Width = width, Height = height, Fps = fps };
        project.Tracks.Add(new Track { Kind = TrackKind.Video, Name = "Video 1" });
        project.Tracks.Add(new Track { Kind = TrackKind.Audio, Name = "Audio 1" });
        // The project is saved at once, so it shows up in List straight away.
        Save(project);
        return project;
    }

    public Project Load(Guid id)
    {
        // If the project file is missing, the IO exception from File.ReadAllText passes to the
        // caller.
        Project project = ProjectSerializer.Deserialize(File.ReadAllText(FilePath(id)));
        // Projects carry absolute paths; if saved before the 0.14 rename, re-point the ones inside
        // the old folder at the new one rather than leaving every media reference dangling.
        foreach (MediaAsset asset in project.Media)
            asset.Path = AppInfo.Relocate(asset.Path);
        return project;
    }

    public void Save(Project p)
    {
        p.ModifiedAt = DateTime.UtcNow;
        Directory.CreateDirectory(ProjectDir(p.Id));
        string file = FilePath(p.Id);
        // The JSON goes to a .tmp file first and then replaces project.json in one move. A failure
        // during the write leaves the previous project.json in place.
        string tmp = file + ".tmp";
        File.WriteAllText(tmp, ProjectSerializer.Serialize(p));
        File.Move(tmp, file, overwrite: true);
    }

    public void Delete(Guid id)
    {
        string dir = ProjectDir(id);
        // The recursive delete also removes the thumbnail and the generated folder; an id with no
        // folder is a no-op.
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
    }

    public Project Duplicate(Guid id)
    {
        Project project = Load(id);
        // A new Id gives the copy its own folder. Media paths stay as loaded, so both projects
        // refer to the same media files, and only the thumbnail is copied.
        project.Id = Guid.NewGuid();
        project.Name += " (copy)";
        project.CreatedAt = DateTime.UtcNow;
        Save(project);
        string thumb = ThumbnailPath(id);
        if (File.Exists(thumb)) File.Copy(thumb, ThumbnailPath(project.Id), overwrite: true);
        return project;
    }

    public void Rename(Guid id, string name)
    {
        // The rename starts from the saved file, so only the name and ModifiedAt differ from what
        // was on disk.
        Project p = Load(id);
        p.Name = name;
        Save(p);
    }
}
