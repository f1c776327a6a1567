/*
 * Exercises the project store and the timeline edit operations: a project with a media clip and a
 * text clip is saved and reloaded, a split is undone and redone through UndoStack, a very short
 * piece is trimmed, a ripple delete closes a gap, and Snap is checked both near an edge and away
 * from one.
 */
using VideoCut.Core.Editing;
using VideoCut.Core.Model;
using VideoCut.Core.Storage;

namespace VideoCut.Tests.Core;

public class StorageAndEditingTests
{
    [Fact]
    public async Task SavedProjectLoadsWithItsClips()
    {
        // A fresh temporary folder, so the store starts empty and Load can only find what this
        // test saved.
        var store = new ProjectStore(Directory.CreateTempSubdirectory().FullName);
        var p = store.Create("Holiday");
        var asset = await TestMedia.ProbeAsync(TestMedia.Video());
        p.Media.Add(asset);
        var clip = TimelineOps.AddMediaClip(p, asset, 1);
        TimelineOps.AddTextClip(p, 0, "Hello");
        store.Save(p);

        var loaded = store.Load(p.Id);
        Assert.Equal("Holiday", loaded.Name);
        // Looking the clip up by its id in the loaded project shows that clip ids survive a save
        // and load.
        Assert.Equal(clip.Start, loaded.FindClip(clip.Id)!.Value.Clip.Start);
        // The media clip and the text clip.
        Assert.Equal(2, loaded.AllClips().Count());
        Assert.Equal(asset.Path, loaded.Media.Single().Path);
    }

    [Fact]
    public void SplitIsUndoneAndRedone()
    {
        var p = new Project();
        var text = TimelineOps.AddTextClip(p, 0, "Title", 4);
        var undo = new UndoStack();

        // Push comes before the edit, so the stack holds the project as it was before the split,
        // and Undo returns that state.
        undo.Push(p, "Split");
        var right = TimelineOps.SplitClip(p, text.Id, 1.5);
        Assert.NotNull(right);
        // The left piece keeps the original id and is cut to 1.5 of the 4 seconds; the right piece
        // holds the other 2.5.
        Assert.Equal(1.5, p.FindClip(text.Id)!.Value.Clip.Duration, 6);

        // Undo returns a project rather than changing p, so the test goes on with the returned
        // object.
        var before = undo.Undo(p)!;
        Assert.Single(before.AllClips());
        Assert.Equal(4, before.AllClips().Single().Clip.Duration, 6);
        var after = undo.Redo(before)!;
        Assert.Equal(2, after.AllClips().Count());
        // Redo used up the only undone step, so nothing is left to redo.
        Assert.False(undo.CanRedo);
    }

    [Fact]
    public void APieceShorterThanAFrameIsTrimmedOnlyOutwards()
    {
        var p = new Project();
        var text = TimelineOps.AddTextClip(p, 0, "Title", 4);
        // Splitting at 3.98 leaves a right piece of 0.02 seconds, from 3.98 to 4.0.
        var right = TimelineOps.SplitClip(p, text.Id, 3.98)!;

        // Both trims would make the piece shorter still, and the assertion below shows neither one
        // changed it.
        TimelineOps.TrimStart(p, right.Id, 3.99);
        TimelineOps.TrimEnd(p, right.Id, 3.99);
        Assert.Equal((3.98, 4.0), (Math.Round(right.Start, 6), Math.Round(right.End, 6)));
        // Lengthening the end outwards from 4 to 5 is accepted.
        TimelineOps.TrimEnd(p, right.Id, 5);
        Assert.Equal(5, right.End, 6);
    }

    [Fact]
    public void RippleDeleteClosesTheGap()
    {
        var p = new Project();
        var a = TimelineOps.AddTextClip(p, 0, "A", 2);
        var b = TimelineOps.AddTextClip(p, 2, "B", 2);
        // Clip a covered 0 to 2, so rippling moves b back by 2, from 2 to 0.
        TimelineOps.DeleteClips(p, [a.Id], ripple: true);
        Assert.Equal(0, p.FindClip(b.Id)!.Value.Clip.Start, 6);
    }

    [Fact]
    public void SnapPullsToANearbyClipEdge()
    {
        var p = new Project();
        TimelineOps.AddTextClip(p, 0, "A", 2);
        // 2.08 lies within 0.1 of a's end at 2 and is pulled to it; at 3 no edge is within 0.1, so
        // the value is left as it is.
        Assert.Equal(2, TimelineOps.Snap(p, 2.08, 0.1), 6);
        Assert.Equal(3, TimelineOps.Snap(p, 3, 0.1), 6);
    }
}
