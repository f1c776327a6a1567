using VideoCut.Core.Model;
using VideoCut.Core.Storage;

namespace VideoCut.Core.Editing;

/// <summary>Snapshot-based undo/redo: mutations push the serialized state of the project BEFORE the change.</summary>
public sealed class UndoStack
{
    private readonly int _limit;
    private readonly LinkedList<(string Label, string Snapshot)> _undo = new();
    private readonly Stack<(string Label, string Snapshot)> _redo = new();

    public UndoStack(int limit = 200) => _limit = limit;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? UndoLabel => _undo.Last?.Value.Label;
    public string? RedoLabel => _redo.Count > 0 ? _redo.Peek().Label : null;

    /// Call BEFORE mutating. Clears redo history.
    public void Push(Project before, string label)
    {
        _undo.AddLast((label, ProjectSerializer.Serialize(before)));
        // Beyond the limit the oldest snapshot is dropped.
        if (_undo.Count > _limit) _undo.RemoveFirst();
        _redo.Clear();
    }

    /// Returns the previous project state as a new object; the caller swaps it into its reference.
    public Project? Undo(Project current)
    {
        if (_undo.Last == null) return null;
        var (label, snap) = _undo.Last.Value;
        _undo.RemoveLast();
        // The current state goes to redo under the same label, so redo restores exactly this
        // state.
        _redo.Push((label, ProjectSerializer.Serialize(current)));
        // The returned project is a fresh object graph; references to old tracks or clips no
        // longer belong to it.
        return ProjectSerializer.Deserialize(snap);
    }

    public Project? Redo(Project current)
    {
        if (_redo.Count == 0) return null;
        var (label, snap) = _redo.Pop();
        // Redo mirrors undo, saving the current state so it can be undone again.
        _undo.AddLast((label, ProjectSerializer.Serialize(current)));
        return ProjectSerializer.Deserialize(snap);
    }

    public void Clear() { _undo.Clear(); _redo.Clear(); }
}
