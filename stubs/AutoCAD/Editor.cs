// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.EditorInput): the command line, the current
// view and the pickfirst selection of one drawing.
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput;

public sealed class Editor
{
    private ViewTableRecord _view = new() { Width = 420, Height = 297 };
    private ObjectId[] _implied = [];
    public void WriteMessage(string message) => Console.Write(message);
    public ViewTableRecord GetCurrentView() => _view.Copy();
    public void SetCurrentView(ViewTableRecord view) => _view = view.Copy();
    public PromptSelectionResult SelectImplied() => _implied.Length == 0
        ? new(PromptStatus.Error, null)
        : new(PromptStatus.OK, new SelectionSet(_implied));
    /// <summary>
    /// Sets the pickfirst set, as the user's picking does.
    /// </summary>
    public void SetImpliedSelection(ObjectId[] ids) => _implied = ids;
}

public enum PromptStatus { Error, OK }

public sealed class PromptSelectionResult(PromptStatus status, SelectionSet? value)
{
    public PromptStatus Status { get; } = status;
    public SelectionSet Value { get; } = value!;
}

public sealed class SelectionSet(ObjectId[] ids)
{
    public int Count => ids.Length;
    public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
}
