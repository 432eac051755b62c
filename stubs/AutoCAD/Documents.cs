// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.ApplicationServices): open drawings, the active
// one and its lock.
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices;

public sealed class DocumentCollection
{
    private Document? _active;
    public event EventHandler<DocumentCollectionEventArgs>? DocumentActivated;
    public Document? MdiActiveDocument
    {
        get => _active;
        set
        {
            _active = value;
            if (value is not null) DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
        }
    }
    /// <summary>
    /// Opens a new, unsaved drawing by name and makes it the active one.
    /// </summary>
    public Document Add(string name) => MdiActiveDocument = new Document(name);
}

public sealed class DocumentCollectionEventArgs(Document document) : EventArgs
{
    public Document Document { get; } = document;
}

public sealed class Document
{
    internal Document(string name) => Name = name;
    public string Name { get; }
    public Database Database { get; } = new();
    public Editor Editor { get; } = new();
    // One host thread writes here, so the lock has nothing to exclude.
    public DocumentLock LockDocument() => new();
    /// <summary>
    /// Only echoes the command as the command line shows it; AutoCAD's own commands, undo among
    /// them, are not rebuilt.
    /// </summary>
    public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        => Console.WriteLine("命令: " + command);
}

public sealed class DocumentLock : IDisposable
{
    public void Dispose() { }
}
