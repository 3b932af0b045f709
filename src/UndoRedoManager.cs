/*
 * Keeps whole-text snapshots on two stacks. Push records a state and clears redo; Undo and Redo
 * move the caller's current text onto the opposite stack and return the popped one, or return
 * current unchanged when empty.
 */
using System.Collections.Generic;

namespace OpenClawJsonViewer;

public class UndoRedoManager
{
    private readonly Stack<string> _undoStack = new();
    private readonly Stack<string> _redoStack = new();

    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;

    public void Push(string state)
    {
        _undoStack.Push(state);
        _redoStack.Clear();
    }

    public string Undo(string current)
    {
        if (!CanUndo)
            return current;

        _redoStack.Push(current);
        return _undoStack.Pop();
    }

    public string Redo(string current)
    {
        if (!CanRedo)
            return current;

        _undoStack.Push(current);
        return _redoStack.Pop();
    }
}
