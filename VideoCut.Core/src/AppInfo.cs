using System.Collections.Generic;

namespace VideoCut.Core;

/// <summary>
/// Identity constants.
/// </summary>
public static class AppInfo
{
    public const string Name = "QuataRel Video Cut";
    public const string Publisher = "QuataRel";
    public const string SupportEmail = "support@videocut.example";

    /// <summary>Folder under %AppData% that holds projects, settings and packs.</summary>
    public const string FolderName = "VideoCut";

    /// <summary>
    /// The data folder up to v0.13, kept so an update does not orphan the projects in it.
    /// </summary>
    public const string OldFolderName = "OpenCutAI";

    /// <summary>
    /// The agent string is built from FolderName, so renaming the data folder also changes what
    /// servers see.
    /// </summary>
    public const string UserAgent = $"{FolderName}-Desktop/0.16";

    /// <summary>
    /// Fixed places Homebrew puts binaries. A GUI app launched from Finder inherits
    /// launchd's bare PATH, so a <c>which ffmpeg</c> child that relies on $PATH alone
    /// would miss these on every Mac.
    /// </summary>
    public static IEnumerable<string> HomebrewDirs =>
        System.OperatingSystem.IsMacOS()
            ? new[] { "/opt/homebrew/bin", "/usr/local/bin", "/opt/local/bin" }
            : [];

    /// <summary>
    /// The value of a <c>VIDEOCUT_*</c> environment variable, falling back to the pre-rename
    /// <c>OPENCUT_*</c> one.
    /// </summary>
    public static string? Env(string name) =>
        System.Environment.GetEnvironmentVariable("VIDEOCUT_" + name)
            is { Length: > 0 } value ? value
        : System.Environment.GetEnvironmentVariable("OPENCUT_" + name) is { Length: > 0 } alias ? alias
        : null;

    // The two data directories. Roaming holds project files worth carrying between machines;
    // LocalAppData holds machine-specific state and must never sync to another PC.
    public static string RoamingDir => DataDir(Base(System.Environment.SpecialFolder.ApplicationData));
    public static string LocalDir => DataDir(Base(System.Environment.SpecialFolder.LocalApplicationData));

    // Create so the root exists; when it cannot be created (a locked-down profile) the path
    // comes back empty.
    private static string Base(System.Environment.SpecialFolder folder) =>
        System.Environment.GetFolderPath(folder, System.Environment.SpecialFolderOption.Create);

    /// <summary>
    /// Gate guards Dirs; a plain Dictionary is not safe for concurrent readers and writers.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<string, string> Dirs = new();

    /// <summary>
    /// The data directory under <paramref name="baseDir"/>, renamed from <see cref="OldFolderName"/>
    /// the first time it is asked for. Cached per base directory: data is read and written all over
    /// the process, and every call after the first must return the same path or the caches would
    /// end up split between two folders.
    /// </summary>
    public static string DataDir(string baseDir)
    {
        // The lock spans the lookup, the move and the cache write, so two threads cannot both try
        // to move the old folder.
        lock (Gate)
        {
            if (Dirs.TryGetValue(baseDir, out string? known)) return known;

            string current = System.IO.Path.Combine(baseDir, FolderName);
            string old = System.IO.Path.Combine(baseDir, OldFolderName);
            // The move only happens when the new folder is absent; if both exist, the old one is
            // left untouched and the new one wins.
            if (!System.IO.Directory.Exists(current) && System.IO.Directory.Exists(old))
            {
                // Best effort: if the move fails, a read-only volume for one, carry on with the old path.
                try { System.IO.Directory.Move(old, current); } catch { current = old; }
            }
            // The fallback path is cached too, so a failed move is not retried for the rest of the
            // process.
            return Dirs[baseDir] = current;
        }
    }

    /// <summary>
    /// Best effort: a path into the pre-rename data tree, mapped to the same place under the new
    /// one. Project files carry absolute media paths, so a move that left them behind would leave
    /// every one of them pointing at files that no longer exist.
    /// </summary>
    public static string Relocate(string path)
    {
        // A cheap substring test skips the folder lookups for most paths; null and empty come back
        // unchanged.
        if (string.IsNullOrEmpty(path) || path.IndexOf(OldFolderName, System.StringComparison.OrdinalIgnoreCase) < 0)
            return path;
        foreach (System.Environment.SpecialFolder folder in new[]
                 {
                     System.Environment.SpecialFolder.ApplicationData,
                     System.Environment.SpecialFolder.LocalApplicationData,
                 })
        {
            string baseDir = Base(folder);
            // The two-argument overload returns the very same instance when nothing matched, so
            // ReferenceEquals tells a mapped path apart. An empty base folder is skipped.
            if (baseDir.Length > 0 && Relocate(path, baseDir) is var moved && !ReferenceEquals(moved, path))
                return moved;
        }
        return path;
    }

    public static string Relocate(string path, string baseDir)
    {
        // The trailing separator stops a sibling such as "OpenCutAIx" from matching. Example:
        // "<base>\OpenCutAI\projects\a\clip.mp4" becomes "<base>\VideoCut\projects\a\clip.mp4".
        string oldDir = System.IO.Path.Combine(baseDir, OldFolderName) + System.IO.Path.DirectorySeparatorChar;
        if (!path.StartsWith(oldDir, System.StringComparison.OrdinalIgnoreCase)) return path;
        // This may perform the folder move itself if nothing has asked for the data folder yet.
        string newDir = DataDir(baseDir);
        if (string.Equals(System.IO.Path.GetFileName(newDir), OldFolderName, System.StringComparison.OrdinalIgnoreCase))
            return path;          // the fallback above: nothing was moved, so nothing to point at
        return System.IO.Path.Combine(newDir, path[oldDir.Length..]);
    }
}
