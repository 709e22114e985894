/*
 * Lets users resize a duct run from a double-click dialog, a command-line prompt or ribbon fields.
 * Every path ends in Apply, which calls DuctDimensionEditor.Resize, refreshes flow labels if any
 * exist, and updates the ribbon. Selection changes are mirrored into the ribbon: the event only
 * records the document, and the ribbon is updated later on Application.Idle. A double-click saves
 * the picked entity in static fields, sets DBLCLKEDIT to 0, and on Idle sends either
 * 2DEDITCOMPONENT or 2DDUCTDIMENSIONSDIALOG. Ribbon edits wait in Pending until 2DAPPLYDUCTSIZE
 * runs them as a command. All state is static and shared by every open document.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

/// <summary>Edit canonical duct metadata and, when requested, keep its connected run continuous.</summary>
public sealed class DuctDimensionCommands
{
    /// <summary>
    /// Ribbon resize requests waiting for 2DAPPLYDUCTSIZE. Each entry keeps its document so a
    /// request can be dropped if another drawing has become active. While the queue is not empty,
    /// SyncSelection leaves the ribbon alone.
    /// </summary>
    private static readonly Queue<(Document Document, ObjectId Id, DuctDimensions Size)> Pending = new();
    /// <summary>
    /// Entity whose size the ribbon currently shows. SyncSelection compares both the id and the
    /// label, so a resized duct with a new label still refreshes. Setting it to Null forces the
    /// next sync to redraw.
    /// </summary>
    private static ObjectId displayedId = ObjectId.Null;
    private static string displayedSize = string.Empty;
    /// <summary>
    /// Pending double-click handoff. A non-null doubleClickId blocks further double-clicks until
    /// the dialog command or CancelDoubleClick clears it.
    /// </summary>
    private static Document? doubleClickDocument;
    private static ObjectId doubleClickId = ObjectId.Null;
    private static bool doubleClickIsComponent;
    /// <summary>
    /// DBLCLKEDIT value saved before it was overridden. Null means there is nothing to restore, so
    /// restoring more than once is harmless.
    /// </summary>
    private static object? nativeDoubleClickSetting;
    /// <summary>
    /// Most recent document whose selection changed. Later events overwrite earlier ones, so each
    /// Idle pass syncs at most one document.
    /// </summary>
    private static Document? pendingSelectionDocument;
    /// <summary>
    /// Documents that already have the selection handler, so no document is subscribed twice.
    /// </summary>
    private static readonly HashSet<Document> SelectionDocuments = new();

    /// <summary>Watch selection in every active, MDI and future document.</summary>
    internal static void InitializeSelectionSync()
    {
        // Hooking creation before the loop means drawings opened later are also covered;
        // AttachSelectionDocument ignores any duplicates.
        Application.DocumentManager.DocumentCreated += OnSelectionDocumentCreated;
        foreach (Document document in Application.DocumentManager)
            AttachSelectionDocument(document);
    }

    /// <summary>Detach all selection-document handlers on plug-in unload.</summary>
    internal static void TerminateSelectionSync()
    {
        Application.DocumentManager.DocumentCreated -= OnSelectionDocumentCreated;
        // A selection sync may still be waiting on Idle, so that handler is removed as well.
        Application.Idle -= DispatchSelectionSync;
        foreach (Document document in SelectionDocuments)
            document.ImpliedSelectionChanged -= OnImpliedSelectionChanged;
        SelectionDocuments.Clear();
        pendingSelectionDocument = null;
    }

    private static void OnSelectionDocumentCreated(object? sender,
        DocumentCollectionEventArgs args) => AttachSelectionDocument(args.Document);

    private static void AttachSelectionDocument(Document document)
    {
        // HashSet.Add returns false for a document that is already tracked, so the handler is
        // attached only once per document.
        if (!SelectionDocuments.Add(document))
            return;
        document.ImpliedSelectionChanged += OnImpliedSelectionChanged;
    }

    private static void OnImpliedSelectionChanged(object? sender, EventArgs args)
    {
        // Command-created objects can change selection before the new drawing is
        // fully available. Read it from Idle, never from this event handler.
        if (sender is not Document document)
            return;
        pendingSelectionDocument = document;
        // Removing the handler before adding it leaves at most one Idle subscription, however many
        // selection events arrive before Idle.
        Application.Idle -= DispatchSelectionSync;
        Application.Idle += DispatchSelectionSync;
    }

    private static void DispatchSelectionSync(object? sender, EventArgs args)
    {
        // Unsubscribing first makes the handler run once for each scheduled request.
        Application.Idle -= DispatchSelectionSync;
        Document? document = pendingSelectionDocument;
        pendingSelectionDocument = null;
        // If the user has switched drawings since the event, the sync is skipped.
        if (document is null ||
            !ReferenceEquals(document, Application.DocumentManager.MdiActiveDocument))
            return;
        SyncSelection(document);
    }

    /// <summary>Route a welriNex run or component to its edit dialog.</summary>
    internal static void OnDoubleClick(object? sender, EventArgs args)
    {
        Document? document = Application.DocumentManager.MdiActiveDocument;
        // Ignored while a command is running or while an earlier double-click has not yet been
        // consumed.
        if (document is null || !string.IsNullOrEmpty(document.CommandInProgress) ||
            !doubleClickId.IsNull)
            return;
        try
        {
            // The pick set is tried first and the last-selected object is the fallback. Either
            // way, exactly one object must be selected.
            PromptSelectionResult selection = document.Editor.SelectImplied();
            if (selection.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK ||
                selection.Value?.Count != 1)
                selection = document.Editor.SelectLast();
            if (selection.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK ||
                selection.Value?.Count != 1)
                return;
            ObjectId id = selection.Value.GetObjectIds()[0];
            using (OpenCloseTransaction transaction =
                document.Database.TransactionManager.StartOpenCloseTransaction())
            {
                if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity)
                    return;
                // A duct only counts if CanEdit accepts its kind. When an entity has both duct and
                // component metadata, the component route wins.
                bool isDuct = Metadata.TryRead(entity, out Metadata.DuctMetadata duct) && CanEdit(duct);
                bool isComponent = ComponentMetadata.TryRead(entity, out _);
                if (!isDuct && !isComponent)
                    return;
                doubleClickIsComponent = isComponent;
            }
            doubleClickDocument = document;
            doubleClickId = id;
            // The current value is saved and DBLCLKEDIT is set to 0, so AutoCAD's own double-click
            // editing does not also open for this click.
            nativeDoubleClickSetting = Application.GetSystemVariable("DBLCLKEDIT");
            Application.SetSystemVariable("DBLCLKEDIT", 0);
            // A component keeps its selection for the component command. A duct's selection is
            // cleared, because the dialog command reads doubleClickId instead.
            if (doubleClickIsComponent)
                document.Editor.SetImpliedSelection(new[] { id });
            else
                document.Editor.SetImpliedSelection(Array.Empty<ObjectId>());
            // The command is sent from Idle, not from inside the double-click event.
            Application.Idle += DispatchDoubleClick;
        }
        catch (System.Exception)
        {
            // Any failure clears the stored handoff and restores DBLCLKEDIT.
            CancelDoubleClick();
        }
    }

    private static void DispatchDoubleClick(object? sender, EventArgs args)
    {
        Application.Idle -= DispatchDoubleClick;
        try
        {
            // DBLCLKEDIT is restored before anything else, whether the command is sent or
            // cancelled.
            RestoreNativeDoubleClick();
            Document? document = Application.DocumentManager.MdiActiveDocument;
            if (document is null || !ReferenceEquals(document, doubleClickDocument) ||
                !string.IsNullOrEmpty(document.CommandInProgress))
            {
                CancelDoubleClick();
                return;
            }
            // The trailing newline submits the command. The handoff fields are left set for that
            // command to consume.
            document.SendStringToExecute(
                doubleClickIsComponent ? "2DEDITCOMPONENT\n" : "2DDUCTDIMENSIONSDIALOG\n",
                true, false, false);
        }
        catch (System.Exception)
        {
            CancelDoubleClick();
        }
    }

    internal static void CancelDoubleClick()
    {
        // Resets every piece of double-click state, including a dispatch that is still waiting on
        // Idle.
        Application.Idle -= DispatchDoubleClick;
        doubleClickDocument = null;
        doubleClickId = ObjectId.Null;
        doubleClickIsComponent = false;
        RestoreNativeDoubleClick();
    }

    private static void RestoreNativeDoubleClick()
    {
        if (nativeDoubleClickSetting is null)
            return;
        Application.SetSystemVariable("DBLCLKEDIT", nativeDoubleClickSetting);
        nativeDoubleClickSetting = null;
    }

    [CommandMethod("2DDUCTDIMENSIONSDIALOG")]
    /// <summary>Open the dimensions dialog for the duct selected by double-click.</summary>
    public void EditDoubleClickedDuct()
    {
        Document? document = Application.DocumentManager.MdiActiveDocument;
        // The handoff is copied and then cleared before any check, so a rejected request still
        // releases the double-click guard.
        Document? sourceDocument = doubleClickDocument;
        ObjectId id = doubleClickId;
        doubleClickDocument = null;
        doubleClickId = ObjectId.Null;
        // The request is dropped if the active drawing differs from the clicked one, the entity is
        // gone, or the license check fails.
        if (document is null || !ReferenceEquals(document, sourceDocument) ||
            id.IsNull || !id.IsValid || id.IsErased ||
            !Licensing.LicenseRuntime.Require(LanleRel.Licensing.LicenseEntitlement.DrawDucts))
            return;
        Metadata.DuctMetadata? metadata = DuctEntityWriter.ReadMetadata(document.Database, id);
        if (!metadata.HasValue || !CanEdit(metadata.Value))
            return;
        ShowDimensionsEditor(document, id, metadata.Value);
    }

    [CommandMethod("2DRESIZEDUCT", CommandFlags.UsePickSet)]
    /// <summary>Resize the selected run from the ribbon Edit panel.</summary>
    public void ResizeFromEditPanel()
    {
        Document? document = Application.DocumentManager.MdiActiveDocument;
        if (document is null || !Licensing.LicenseRuntime.Require(LanleRel.Licensing.LicenseEntitlement.DrawDucts))
            return;
        // A single editable duct in the pick set is used directly. Otherwise the user picks one
        // entity.
        if (!TrySelected(document, out ObjectId id, out Metadata.DuctMetadata metadata))
        {
            // If the Edit panel had no valid pre-selection, ask for a model
            // entity instead of restoring stale Last findings.
            PromptEntityOptions options = new PromptEntityOptions(
                "\nSelect a welriNex duct or elbow to resize: ");
            PromptEntityResult selected = document.Editor.GetEntity(options);
            if (selected.Status != PromptStatus.OK)
                return;
            id = selected.ObjectId;
            Metadata.DuctMetadata? selectedMetadata =
                DuctEntityWriter.ReadMetadata(document.Database, id);
            if (!selectedMetadata.HasValue || !CanEdit(selectedMetadata.Value))
            {
                document.Editor.WriteMessage("\nSelect a welriNex duct, flexible duct or elbow.");
                return;
            }
            metadata = selectedMetadata.Value;
        }
        ShowDimensionsEditor(document, id, metadata);
    }

    private static void ShowDimensionsEditor(Document document, ObjectId id,
        Metadata.DuctMetadata metadata)
    {
        // The airflow calculated for this entity is passed to the form, and may be null.
        double? calculatedFlow = DuctAirflowCalculator.Calculate(document.Database).GetFlow(id);
        using DuctDimensionsForm form = new DuctDimensionsForm(metadata, calculatedFlow);
        // OK applies the new size. Cancel reselects the entity so it stays highlighted.
        if (Application.ShowModalDialog(form) == System.Windows.Forms.DialogResult.OK)
            Apply(document, id, form.Dimensions);
        else
            document.Editor.SetImpliedSelection(new[] { id });
    }

    /// <summary>
    /// Returns true only when the pick set holds exactly one entity with duct metadata and CanEdit
    /// accepts it. Entities without duct metadata are ignored. For example, a duct plus two lines
    /// gives true, two ducts give false, and one component-kind duct gives false.
    /// </summary>
    internal static bool TrySelected(Document document, out ObjectId id,
        out Metadata.DuctMetadata metadata)
    {
        id = ObjectId.Null;
        // The out values are meaningless whenever the method returns false.
        metadata = default!;
        PromptSelectionResult selection = document.Editor.SelectImplied();
        if (selection.Status != PromptStatus.OK || selection.Value is null)
            return false;
        using (OpenCloseTransaction transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (ObjectId candidateId in selection.Value.GetObjectIds())
            {
                if (transaction.GetObject(candidateId, OpenMode.ForRead) is Entity entity &&
                    Metadata.TryRead(entity, out Metadata.DuctMetadata candidate))
                {
                    if (!id.IsNull)
                        return false; // one duct at a time
                    if (!CanEdit(candidate))
                        return false;
                    id = candidateId;
                    metadata = candidate;
                }
            }
        }
        return !id.IsNull;
    }

    private static void SyncSelection(Document document)
    {
        // Skipped during a command or while a ribbon edit is queued, so the ribbon is not
        // overwritten before the queued size is applied.
        if (!string.IsNullOrEmpty(document.CommandInProgress) || Pending.Count > 0)
            return;
        try
        {
            if (TrySelected(document, out ObjectId id, out Metadata.DuctMetadata metadata))
            {
                // Same entity and same label means the ribbon is already correct.
                if (displayedId == id && displayedSize == metadata.Label)
                    return;
                displayedId = id;
                displayedSize = metadata.Label;
                DuctRibbon.ShowSelectedDimensions(metadata);
            }
            else if (!displayedId.IsNull)
            {
                // The default view is restored only if a duct was being shown.
                displayedId = ObjectId.Null;
                displayedSize = string.Empty;
                DuctRibbon.ShowDefaultDimensions();
            }
        }
        catch (System.Exception)
        {
            // Resetting displayedId makes the next successful sync redraw the ribbon.
            displayedId = ObjectId.Null;
        }
    }

    /// <summary>Queue a ribbon-field edit for execution outside the pressed-button callback.</summary>
    internal static bool QueueRibbonEdit(string field, double value)
    {
        Document? document = Application.DocumentManager.MdiActiveDocument;
        // False means no single editable duct is selected, so the caller's edit does nothing.
        if (document is null || !string.IsNullOrEmpty(document.CommandInProgress) ||
            !TrySelected(document, out ObjectId id, out Metadata.DuctMetadata metadata))
            return false;
        // A field that does not fit the shape, such as Height on a round duct, returns true
        // without queuing anything.
        if ((metadata.Shape == DuctShape.Rectangular && field == "Diameter") ||
            (metadata.Shape != DuctShape.Rectangular && field != "Diameter"))
            return true;
        // For a 400×300 rectangular duct, field "Height" with value 250 gives Rectangular(400,
        // 250). A round or flexible duct uses the value as its diameter.
        DuctDimensions size = metadata.Shape != DuctShape.Rectangular ? RoundSize(metadata.Shape, value) :
            DuctDimensions.Rectangular(field == "Width" ? value : metadata.Width,
                field == "Height" ? value : metadata.Height);
        Pending.Enqueue((document, id, size));
        // Each queued request sends one command, so each command run dequeues exactly one request.
        document.SendStringToExecute("2DAPPLYDUCTSIZE\n", true, false, false);
        return true;
    }

    [CommandMethod("2DAPPLYDUCTSIZE", CommandFlags.UsePickSet)]
    /// <summary>Apply the queued ribbon dimension.</summary>
    public void ApplyRibbonSize()
    {
        if (Pending.Count == 0)
            return;
        var request = Pending.Dequeue();
        Document? document = Application.DocumentManager.MdiActiveDocument;
        // A stale request, from another document or for an erased entity, is dequeued and dropped.
        if (!ReferenceEquals(document, request.Document) || request.Id.IsErased || !request.Id.IsValid)
            return;
        Apply(document, request.Id, request.Size);
        // After a ribbon resize, drawing resumes through the ribbon.
        DuctRibbon.StartDrawAfterDimensionEdit();
    }

    [CommandMethod("2DEDITDUCT", CommandFlags.UsePickSet)]
    /// <summary>Change the canonical size of a selected duct or elbow, then keep its connected run continuous.</summary>
    public void EditDimensions()
    {
        Document? document = Application.DocumentManager.MdiActiveDocument;
        if (document is null || !Licensing.LicenseRuntime.Require(LanleRel.Licensing.LicenseEntitlement.DrawDucts))
            return;

        // Same selection fallback as ResizeFromEditPanel, but the size is read from prompts
        // instead of a dialog.
        if (!TrySelected(document, out ObjectId id, out Metadata.DuctMetadata metadata))
        {
            PromptEntityOptions options = new PromptEntityOptions(
                "\nSelect a welriNex duct or elbow to resize its connected run: ");
            PromptEntityResult selected = document.Editor.GetEntity(options);
            if (selected.Status != PromptStatus.OK)
                return;

            id = selected.ObjectId;
            Metadata.DuctMetadata? selectedMetadata =
                DuctEntityWriter.ReadMetadata(document.Database, id);
            if (!selectedMetadata.HasValue || !CanEdit(selectedMetadata.Value))
            {
                document.Editor.WriteMessage("\nSelect a welriNex duct, flexible duct or elbow.");
                return;
            }
            metadata = selectedMetadata.Value;
        }

        double? widthOrDiameter = ReadDimension(document.Editor,
            metadata.Shape == DuctShape.Rectangular ? "Width" : "Diameter",
            metadata.Shape == DuctShape.Rectangular ? metadata.Width : metadata.Diameter);
        if (widthOrDiameter is null)
            return;

        // Non-rectangular ducts skip the height prompt. The value 1 is only a placeholder, because
        // RoundSize takes only the diameter.
        double? height = metadata.Shape == DuctShape.Rectangular
            ? ReadDimension(document.Editor, "Height", metadata.Height)
            : 1;
        if (height is null)
            return;

        DuctDimensions size = metadata.Shape == DuctShape.Rectangular
            ? DuctDimensions.Rectangular(widthOrDiameter.Value, height.Value)
            : RoundSize(metadata.Shape, widthOrDiameter.Value);
        Apply(document, id, size);
    }

    /// <summary>Components are handled by their move/rotate commands.</summary>
    private static bool CanEdit(Metadata.DuctMetadata metadata) =>
        metadata.Shape == DuctShape.Flexible
            ? metadata.ComponentKind == "Flexible"
            : metadata.ComponentKind == "Straight" || metadata.ComponentKind == "Elbow";

    /// <summary>
    /// Keeps flexible ducts flexible and makes every other non-rectangular shape circular.
    /// </summary>
    private static DuctDimensions RoundSize(DuctShape shape, double diameter) =>
        shape == DuctShape.Flexible
            ? DuctDimensions.Flexible(diameter)
            : DuctDimensions.Circular(diameter);

    private static double? ReadDimension(Editor editor, string name, double current)
    {
        // The prompt works in input units: the current size is converted for display, the reply is
        // converted back, and zero or negative values are refused by the prompt.
        PromptDoubleOptions options = new PromptDoubleOptions(
            "\n" + name + " (" + DrawingUnitConverter.InputSymbol + "): ") {
                DefaultValue = DrawingUnitConverter.ToInput(current),
                UseDefaultValue = true,
                AllowNegative = false,
                AllowZero = false
            };
        PromptDoubleResult result = editor.GetDouble(options);
        // Any status other than OK returns null, which the caller treats as cancel.
        return result.Status == PromptStatus.OK
            ? DrawingUnitConverter.FromInput(result.Value)
            : null;
    }

    private static void Apply(Document document, ObjectId id, DuctDimensions size)
    {
        // The license is checked again here because the queued ribbon path reaches Apply without
        // any other check.
        if (!Licensing.LicenseRuntime.Require(LanleRel.Licensing.LicenseEntitlement.DrawDucts))
            return;
        try
        {
            // Resize returns the number of contours it redrew, which is reported to the user.
            int updatedContours = DuctDimensionEditor.Resize(document.Database, id, size);
            if (FlowAnnotationService.HasLabels(document.Database))
                FlowAnnotationService.Refresh(document.Database);
            document.Editor.UpdateScreen();
            document.Editor.SetImpliedSelection(new[] { id });
            document.Editor.WriteMessage(
                $"\nUpdated {updatedContours} duct/fitting contour(s). The other side of each transition is unchanged.");
        }
        catch (System.Exception exception)
        {
            document.Editor.WriteMessage("\nCould not resize the duct run: " + exception.Message);
        }
        finally
        {
            // Runs even after a failure: the cache is cleared and the ribbon is refilled from
            // whatever metadata the entity now holds.
            displayedId = ObjectId.Null;
            Metadata.DuctMetadata? selected =
                DuctEntityWriter.ReadMetadata(document.Database, id);
            if (selected.HasValue)
                DuctRibbon.ShowSelectedDimensions(selected.Value);
        }
    }
}
