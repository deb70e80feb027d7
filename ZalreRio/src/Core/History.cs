using System.Collections.Generic;

namespace ZalreRio.Core;

/// <summary>
/// Minimal undo/redo as whole-project snapshots. Capped at 200 deep; any new edit clears the redo stack.
/// The owner records <c>Push(name, snapshot)</c> BEFORE mutating, then mutates.
/// </summary>
public sealed class History
{
    public const int Max = 200;

    /// <summary>
    /// Each entry holds a display name and the full project JSON from before that edit.
    /// </summary>
    readonly List<(string Name, string Json)> _undo = new();
    readonly List<(string Name, string Json)> _redo = new();

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? UndoName => _undo.Count > 0 ? _undo[^1].Name : null;
    public string? RedoName => _redo.Count > 0 ? _redo[^1].Name : null;

    /// <summary>
    /// Oldest first; the last entry is the next one undone.
    /// </summary>
    public IReadOnlyList<(string Name, string Json)> Entries => _undo;

    /// <summary>Record the state as it was BEFORE an edit, tagged with a display name.</summary>
    public void Push(string name, string beforeJson)
    {
        _undo.Add((name, beforeJson));
        // Past 200 entries the oldest is dropped, so the earliest edits can no longer be undone.
        if (_undo.Count > Max) _undo.RemoveAt(0);
        // A new edit discards any redo branch.
        _redo.Clear();
    }

    /// <summary>
    /// Returns the state to restore, or null with a null name when there is nothing to undo; the
    /// current state moves to the redo stack under the same name.
    /// </summary>
    public string? Undo(string currentJson, out string? name)
    {
        name = null;
        if (!CanUndo) return null;
        var (n, json) = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        _redo.Add((n, currentJson));
        name = n;
        return json;
    }

    /// <summary>
    /// Mirror of Undo: the current state goes back onto the undo stack without trimming to Max.
    /// </summary>
    public string? Redo(string currentJson, out string? name)
    {
        name = null;
        if (!CanRedo) return null;
        var (n, json) = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        _undo.Add((n, currentJson));
        name = n;
        return json;
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
    }
}
