// Stand-in for AutoCAD's Autodesk.AutoCAD.ApplicationServices.Document, DocumentLock and
// DocumentCollection: drawings opened by the host, with the command and selection events it raises.
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices;

public sealed partial class Document
{
    internal Document(Database database, string name)
    {
        Database = database;
        Name = name;
        Editor = new Editor(this);
    }

    public Database Database { get; }
    public Editor Editor { get; }
    public string Name { get; }

    /// <summary>Global name of the running command, empty at the Command: prompt.</summary>
    public string CommandInProgress { get; private set; } = string.Empty;

    public event CommandEventHandler? CommandWillStart;
    public event CommandEventHandler? CommandEnded;
    public event CommandEventHandler? CommandCancelled;
    public event CommandEventHandler? CommandFailed;
    public event EventHandler? ImpliedSelectionChanged;

    public DocumentLock LockDocument() => new();

    /// <summary>Queues the text as command-line input, read before any further input line.</summary>
    public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
    {
        string[] lines = command.Replace("\u0003", string.Empty).Replace("\r", string.Empty).Split('\n');
        // A trailing newline ends the last line; text without one is taken as a line too.
        int count = lines.Length > 1 && lines[lines.Length - 1].Length == 0 ? lines.Length - 1 : lines.Length;
        for (int i = 0; i < count; i++)
            CommandLine.Pending.Enqueue(lines[i]);
    }

    internal void OnCommandWillStart(string globalName)
    {
        CommandInProgress = globalName;
        Application.SetSystemVariable("CMDNAMES", globalName);
        CommandWillStart?.Invoke(this, new CommandEventArgs(globalName));
    }

    /// <summary>Ends the running command: Ended, Cancelled (a prompt was cancelled) or Failed (it threw).</summary>
    internal void OnCommandStopped(string globalName, bool cancelled, bool failed)
    {
        CommandInProgress = string.Empty;
        Application.SetSystemVariable("CMDNAMES", string.Empty);
        var args = new CommandEventArgs(globalName);
        (failed ? CommandFailed : cancelled ? CommandCancelled : CommandEnded)?.Invoke(this, args);
    }

    internal void OnImpliedSelectionChanged() => ImpliedSelectionChanged?.Invoke(this, EventArgs.Empty);
}

public sealed partial class DocumentLock : IDisposable
{
    internal DocumentLock() { }
    public void Dispose() { }
}

public delegate void CommandEventHandler(object sender, CommandEventArgs e);

public sealed partial class CommandEventArgs : EventArgs
{
    internal CommandEventArgs(string globalCommandName) => GlobalCommandName = globalCommandName;
    public string GlobalCommandName { get; }
}

public sealed partial class DocumentCollection : IEnumerable
{
    private readonly List<Document> documents = new();

    public Document? MdiActiveDocument { get; private set; }

    public event DocumentCollectionEventHandler? DocumentCreated;
    public event DocumentCollectionEventHandler? DocumentToBeDestroyed;

    public IEnumerator GetEnumerator() => documents.ToList().GetEnumerator();

    /// <summary>Opens a drawing on the database and makes it the active document.</summary>
    internal Document Open(Database database, string name)
    {
        var document = new Document(database, name);
        documents.Add(document);
        MdiActiveDocument = document;
        HostApplicationServices.WorkingDatabase = database;
        DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(document));
        return document;
    }

    internal void Close(Document document)
    {
        DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(document));
        documents.Remove(document);
        if (ReferenceEquals(MdiActiveDocument, document))
            MdiActiveDocument = documents.LastOrDefault();
        HostApplicationServices.WorkingDatabase = MdiActiveDocument?.Database;
    }
}

public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

public sealed partial class DocumentCollectionEventArgs : EventArgs
{
    internal DocumentCollectionEventArgs(Document document) => Document = document;
    public Document Document { get; }
}
