/*
 * Keeps 2Duct drawings up to date while the add-in is loaded. Initialize hooks document creation
 * and destruction and attaches every open document. Attaching subscribes the command and selection
 * events, then runs a legacy group cleanup and a display refresh under a document lock. When a
 * command listed in TopologyCommands ends, the display and any flow labels are refreshed.
 * ComponentCopyMagnet is begun at each command start and ended when COPY or MOVE ends, is
 * cancelled or fails; Terminate unhooks every document still tracked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LanleRel.AutoCAD;

internal static class FlowAnnotationRuntime
{
    /// <summary>
    /// Documents whose events are hooked; Attach uses it to avoid subscribing twice, and Terminate
    /// uses it to unhook.
    /// </summary>
    private static readonly HashSet<Document> Attached = new();
    /// <summary>
    /// Re-entry guard, set while OnCommandEnded refreshes, so a command-ended event raised during
    /// that work is ignored.
    /// </summary>
    private static bool refreshing;

    public static void Initialize()
    {
        ComponentCopyMagnet.Register();
        Application.DocumentManager.DocumentCreated += OnDocumentCreated;
        Application.DocumentManager.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
        foreach (Document document in Application.DocumentManager)
        {
            Attach(document);
        }
    }

    public static void Terminate()
    {
        Application.DocumentManager.DocumentCreated -= OnDocumentCreated;
        Application.DocumentManager.DocumentToBeDestroyed -= OnDocumentToBeDestroyed;
        foreach (Document document in Attached.ToList())
        {
            document.CommandEnded -= OnCommandEnded;
            document.CommandWillStart -= OnCommandWillStart;
            document.CommandCancelled -= OnCommandStopped;
            document.CommandFailed -= OnCommandStopped;
            document.Editor.SelectionAdded -= ComponentCopyMagnet.OnSelectionAdded;
        }

        ComponentCopyMagnet.Unregister();
        Attached.Clear();
    }

    private static void OnDocumentCreated(object sender, DocumentCollectionEventArgs e)
    {
        Attach(e.Document);
    }

    /// <summary>A closed drawing is forgotten, so Terminate does not unhook its destroyed editor.</summary>
    private static void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
    {
        Attached.Remove(e.Document);
    }

    private static void Attach(Document document)
    {
        if (!Attached.Add(document))
        {
            return;
        }

        document.CommandEnded += OnCommandEnded;
        document.CommandWillStart += OnCommandWillStart;
        document.CommandCancelled += OnCommandStopped;
        document.CommandFailed += OnCommandStopped;
        document.Editor.SelectionAdded += ComponentCopyMagnet.OnSelectionAdded;
        // Startup work runs under a document lock, and any exception is swallowed, so a failure
        // leaves the handlers hooked and does not reach the caller.
        try
        {
            using DocumentLock _ = document.LockDocument();
            FlowCombinedLabelWriter.CleanupLegacyGroups(document.Database);
            DuctDisplayService.Refresh(document.Database, true);
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// Commands, matched without regard to case, after which the display and flow labels may need
    /// refreshing.
    /// </summary>
    private static readonly HashSet<string> TopologyCommands = new(
        new[]
        {
            "2DROUTE", "2DCOMPONENTS", "2DEDITCOMPONENT", "2DRESIZEDUCT",
            "2DEDITDUCT", "2DAPPLYDUCTSIZE", "2DDUCTDIMENSIONSDIALOG", "2DSLICE", "2DYPSILON", "2DLBRANCH",
            "2DBRANCH", "2DDELETEDOWNSTREAM",
            "ERASE", "MOVE", "STRETCH", "GRIP_STRETCH",
            "UNDO", "REDO", "U", "OOPS", "COPY", "PASTECLIP", "PASTEORIG",
            "ARRAY", "MIRROR", "ROTATE", "SCALE", "2DADJUSTTRANSITION", "2DDUCTLAYERS", "CHPROP", "CHANGE", "MATCHPROP",
            "2DDUCTLAYER",
        },
        StringComparer.OrdinalIgnoreCase);

    private static void OnCommandWillStart(object sender, CommandEventArgs e)
    {
        if (sender is Document document)
        {
            ComponentCopyMagnet.Begin(document, e.GlobalCommandName);
        }
    }

    private static void OnCommandStopped(object sender, CommandEventArgs e)
    {
        // Names are compared case-sensitively here, unlike in TopologyCommands.
        if (sender is Document document &&
            (e.GlobalCommandName == "COPY" || e.GlobalCommandName == "MOVE"))
        {
            ComponentCopyMagnet.End(document);
        }
    }

    private static void OnCommandEnded(object sender, CommandEventArgs e)
    {
        // Ending the magnet first makes a completed COPY or MOVE close it just as a cancelled or
        // failed one does.
        OnCommandStopped(sender, e);
        if (refreshing || sender is not Document document
            || !TopologyCommands.Contains(e.GlobalCommandName))
        {
            return;
        }

        try
        {
            refreshing = true;
            // The screen is redrawn only when the display refresh reports a change or flow labels
            // exist and were refreshed; any exception is swallowed and the guard is always reset.
            bool displayChanged = DuctDisplayService.Refresh(document.Database, false);
            bool hasFlowLabels = FlowAnnotationService.HasLabels(document.Database);
            if (hasFlowLabels)
            {
                FlowAnnotationService.Refresh(document.Database);
            }

            if (displayChanged || hasFlowLabels)
            {
                document.Editor.UpdateScreen();
            }
        }
        catch (System.Exception)
        {
        }
        finally
        {
            refreshing = false;
        }
    }
}
