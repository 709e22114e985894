/*
 * Registers the plug-in's AutoCAD commands for BOQ Excel export, the drawing, component and
 * fitting settings dialogs, component insertion and editing, duct layer choice, and prompts for
 * default duct dimensions. Settings live in the drawing database through DrawingSettingsStore.
 * Several commands first load them into the shared DuctDefaults so that prompts show the drawing's
 * values, and after saving they sync the ribbon. Component editing can start from a component
 * queued by a ribbon click, from the pick-first selection, or from an explicit prompt. The ribbon
 * path passes through two static queue fields: QueueSelectedComponentForEdit fills them and
 * TryTakeQueuedComponent empties them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using LanleRel.Core.Ducts;
using LanleRel.Licensing;
using LanleRel.AutoCAD.Licensing;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LanleRel.AutoCAD;

public sealed partial class Commands
{
    /// <summary>
    /// Exports a BOQ workbook. It covers the pick-first selection when one exists and the whole
    /// drawing otherwise. UsePickSet lets the command see a selection made before it started.
    /// </summary>
    [CommandMethod("2DBOQXLSX", CommandFlags.UsePickSet)]
    public void BoqXlsx()
    {
        // The licence gate runs before anything touches the document, so an unlicensed user gets
        // no prompts.
        if (!LicenseRuntime.Require(LicenseEntitlement.Export)) return;
        Document? document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        PromptSelectionResult selection = document.Editor.SelectImplied();
        // Any status other than OK, or a missing selection set, gives null, and null falls back to
        // the whole-drawing export.
        ObjectId[]? selectedIds = selection.Status == PromptStatus.OK ? selection.Value?.GetObjectIds() : null;
        // The property pattern is true only for a non-null array with at least one id, so an empty
        // array also means the whole drawing.
        bool exportSelectedElements = selectedIds is { Length: > 0 };
        DuctBoqReport report = exportSelectedElements
            ? CreateSelectedBoqReport(document.Database, selectedIds!)
            : CreateBoqReport(document.Database);
        // A zero total means neither list produced any item. The command stops before asking for a
        // file name, so no empty workbook is written.
        if (report.TotalCount == 0)
        {
            CadConsole.WriteLine(exportSelectedElements
                ? "The selection contains no welriNex BOQ elements. Nothing was exported."
                : "The drawing contains no welriNex BOQ elements. Nothing was exported.");
            return;
        }

        // The suggested file sits in the user's desktop folder; the user can change it in the save
        // dialog.
        string suggestedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "welrinex-boq.xlsx");
        var options = new PromptSaveFileOptions("\nExport duct BOQ Excel")
        {
            DialogCaption = "Export welriNex BOQ Excel",
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            InitialFileName = suggestedPath
        };
        PromptFileNameResult result = document.Editor.GetFileNameForSave(options);
        // Cancelling the save dialog ends the command without writing anything.
        if (result.Status != PromptStatus.OK) return;

        // ExcelExporter, part of this plug-in, writes the workbook. This command only collects the requested
        // drawing scope and passes its regular in-memory BOQ report to ExcelExporter.WriteBoq.
        ExcelExporter.WriteBoq(result.StringResult, report);
        // The message names the scope that was exported, using the same flag that chose the
        // report.
        CadConsole.WriteLine($"Exported {(exportSelectedElements ? "selected elements" : "complete drawing")} BOQ Excel to {result.StringResult}");
    }

    /// <summary>
    /// Builds the BOQ report from only the given ids. Each object is opened read-only, sorted into
    /// the duct list and the component list, and the two lists are handed to the same
    /// DuctBoqReport.From used for whole drawings.
    /// </summary>
    private static DuctBoqReport CreateSelectedBoqReport(Database database, IEnumerable<ObjectId> ids)
    {
        var ducts = new List<Metadata.DuctMetadata>();
        var components = new List<ComponentProperties>();
        using Autodesk.AutoCAD.DatabaseServices.OpenCloseTransaction transaction = database.TransactionManager.StartOpenCloseTransaction();
        // Distinct stops an id that appears twice in the input from being counted twice in the
        // BOQ.
        foreach (ObjectId id in ids.Distinct())
        {
            // Invalid or erased ids are skipped here rather than passed to GetObject.
            if (!id.IsValid || id.IsErased)
            {
                continue;
            }

            // Non-entity objects become null through the cast and are skipped below.
            Entity? entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
            if (entity is null)
            {
                continue;
            }

            // Keep welriNex ducts and welriNex-owned components in separate BOQ lists so the normal
            // DuctBoqReport.From calculations can be reused.
            if (Metadata.TryRead(entity, out Metadata.DuctMetadata metadata))
            {
                ducts.Add(metadata);
            }

            // This check is independent of the duct check, so an entity carrying both kinds of
            // metadata is added to both lists.
            if (ComponentMetadata.TryRead(entity, out ComponentProperties component))
            {
                components.Add(component);
            }
        }

        return DuctBoqReport.From(ducts, components);
    }

    /// <summary>
    /// The whole-drawing report gathers every duct and every component through the list helpers,
    /// then computes totals the same way as the selection path.
    /// </summary>
    private static DuctBoqReport CreateBoqReport(Database database)
    {
        var ducts = DuctEntityWriter.ListDucts(database);
        var components = ComponentMetadata.List(database);
        return DuctBoqReport.From(ducts, components);
    }


    /// <summary>
    /// Opens the component colour dialog, seeded with the colour stored in the drawing. Only OK
    /// saves the new colour and redraws the components.
    /// </summary>
    [CommandMethod("2DCOMPONENTSETTINGS")]
    public void ComponentSettings()
    {
        Document? document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        using var form = new ComponentSettingsForm(DrawingSettingsStore.ReadComponentColorRgb(document.Database));
        if (Application.ShowModalDialog(form) != DialogResult.OK) return;
        ApplyComponentColorSetting(document.Database, form.ComponentColorRgb);
        // X6 prints the RGB value as six hex digits; for example, 16711680 prints as FF0000.
        CadConsole.WriteLine($"Global component color updated to #{form.ComponentColorRgb:X6}.");
    }

    /// <summary>
    /// Shows the unit and duct display dialog. On OK it prepares flange fittings if the duct length
    /// changed, saves both settings, rebuilds duct geometry, and refreshes flow labels when needed.
    /// </summary>
    [CommandMethod("2DSETTINGS")]
    public void GeneralSettings()
    {
        Document? document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;

        DrawingUnit currentUnit = DrawingSettingsStore.ReadDrawingUnit(document.Database);
        DuctDisplaySettings currentDisplaySettings = DrawingSettingsStore.ReadDuctDisplaySettings(document.Database);
        using var form = new GeneralSettingsForm(currentUnit, currentDisplaySettings);
        if (Application.ShowModalDialog(form) != DialogResult.OK) return;

        // Restore or remove fixed fittings for every duct while the old duct length is still
        // in effect, then save the requested drawing settings and rebuild geometry/labels.
        if (currentDisplaySettings.Flanges
            && form.DisplaySettings.Flanges
            && Math.Abs(currentDisplaySettings.DuctLengthMillimeters - form.DisplaySettings.DuctLengthMillimeters) > 0.01)
        {
            // This runs only when flanges are on both before and after the change and the length
            // moved by more than 0.01. For example, 1200 to 1500 triggers it, but 1200 to 1200.005
            // does not. The old length is passed because the saved settings still hold it.
            DuctSectionService.PrepareLengthChange(document.Database, currentDisplaySettings.DuctLengthMillimeters);
        }

        // Both settings are saved before the display refresh, which runs after them.
        DrawingSettingsStore.SaveDrawingUnit(document.Database, form.SelectedUnit);
        DrawingSettingsStore.SaveDuctDisplaySettings(document.Database, form.DisplaySettings);
        bool changedDucts = DuctDisplayService.Refresh(document.Database, true);
        // Flow labels are rebuilt only when the refresh reported changed ducts and the drawing
        // already has labels.
        if (changedDucts && FlowAnnotationService.HasLabels(document.Database)) FlowAnnotationService.Refresh(document.Database);
        document.Editor.UpdateScreen();
        // The ribbon is rebuilt after the settings are saved.
        DuctRibbon.Refresh();
        CadConsole.WriteLine("welriNex drawing and dimension units: " + DrawingUnitConverter.DisplayName(form.SelectedUnit) + ".");
    }

    /// <summary>
    /// Edits the fitting settings: elbow ratios for both duct shapes and the two neck lengths.
    /// </summary>
    [CommandMethod("2DFITTINGSETTINGS")]
    public void FittingSettings()
    {
        Document? document=Application.DocumentManager.MdiActiveDocument; if(document==null)return;
        using var form=new FittingSettingsForm(DrawingSettingsStore.ReadFittingSettings(document.Database));
        if(Application.ShowModalDialog(form)!=DialogResult.OK)return;
        // The form gives neck lengths in centimetres, and multiplying by 10 stores millimetres;
        // for example, 15 cm becomes 150.
        var settings=new FittingSettings(form.RectangularElbowRatio,form.CircularElbowRatio,form.NeckLengthCentimeters*10,form.GrilleNeckLengthCentimeters*10);
        DrawingSettingsStore.SaveFittingSettings(document.Database,settings);
        // The message echoes the centimetre values from the form, not the stored millimetre
        // values.
        CadConsole.WriteLine($"Fitting settings updated: rectangular {settings.RectangularElbowRatio:0.0}, " +
            $"circular {settings.CircularElbowRatio:0.0}, neck {form.NeckLengthCentimeters:0.0} cm, " +
            $"grille neck {form.GrilleNeckLengthCentimeters:0.0} cm.");
    }

    /// <summary>
    /// Inserts library components, one after another, until the user cancels the drag. If the
    /// pick-first set already holds a component, it opens the editor for that component instead.
    /// </summary>
    [CommandMethod("2DCOMPONENTS", CommandFlags.UsePickSet)]
    public void Components()
    {
        if (!LicenseRuntime.Require(LicenseEntitlement.UseComponents)) return;
        Document? document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        // Drawing settings are loaded into the shared defaults before the library is listed and
        // the forms are shown.
        DrawingSettingsStore.LoadIntoDefaults(document.Database);
        // When the list is empty, status holds the text to print. It is shown only when no
        // pick-first component redirected the command to editing.
        IReadOnlyList<ComponentDefinition> definitions = ComponentLibrary.ListComponents(out string status);
        // The component check comes before the empty-library check, so editing a selected
        // component still works when no definitions are found.
        if (TryGetImpliedComponent(document, out ObjectId implicitComponentId, out ComponentProperties implicitComponent))
        {
            ShowComponentEditor(document, definitions, implicitComponentId, implicitComponent);
            return;
        }
        if (definitions.Count == 0) { CadConsole.WriteLine(status); return; }
        using var form = new ComponentsForm(definitions, null, DrawingSettingsStore.ReadComponentColorRgb(document.Database));
        if (Application.ShowModalDialog(form) != DialogResult.OK || form.SelectedProperties is null) return;
        // One preview block reference is created and reused by every drag pass below.
        if (!ComponentLibrary.TryCreatePreview(document.Database, form.SelectedProperties, out BlockReference? preview, out string message))
        { CadConsole.WriteLine(message); return; }

        // The using disposes the preview on every return out of the loop. The loop has no other
        // exit.
        using (preview)
        for (;;)
        {
            // Bounds are taken from the chosen properties on each pass and handed to the jig with
            // the anchor chosen in the form.
            ComponentSketchBounds moveableBounds = ComponentSketch.Create(form.SelectedProperties).PhysicalBounds;
            ComponentInsertResult dragResult = ComponentInsertJig.Drag(
                document.Editor,
                document.Database,
                preview,
                form.SelectedInsertionAnchor,
                moveableBounds,
                form.SelectedProperties);
            // A cancelled or otherwise non-OK drag is the normal way out of the insertion loop.
            if (dragResult.Status != PromptStatus.OK) return;
            // Dampers take their mounting type from the drag result, wall or ceiling. The with
            // expression makes a modified copy and leaves the form's properties as they were.
            // Other components are inserted unchanged.
            ComponentProperties insertedProperties = ComponentLibrary.IsDamper(form.SelectedProperties)
                ? form.SelectedProperties with { MountingType = dragResult.WallMountedDamper ? ComponentLibrary.WallMountingType : ComponentLibrary.CeilingMountingType }
                : form.SelectedProperties;
            // A failed insert prints its status and ends the command. A successful one prints its
            // status and starts another drag.
            if (!ComponentLibrary.TryInsert(document.Database, insertedProperties, dragResult.Point, dragResult.Rotation, out _, out string insertStatus))
            {
                CadConsole.WriteLine(insertStatus);
                return;
            }
            CadConsole.WriteLine(insertStatus);
        }
    }

    /// <summary>
    /// Edits one component, found from three sources in order: the batch queued by a ribbon click,
    /// the pick-first selection, and an explicit entity prompt.
    /// </summary>
    [CommandMethod("2DEDITCOMPONENT", CommandFlags.UsePickSet)]
    public void EditComponent()
    {
        if (!LicenseRuntime.Require(LicenseEntitlement.UseComponents)) return;
        Document? document = Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }

        // A retained grip/double-click selection can pass this implied pickfirst group before the
        // ribbon item is deferred. Prefer the batch captured at button-click time.
        if (TryTakeQueuedComponent(document, out ObjectId queuedId, out ComponentProperties queuedProperties))
        {
            // The library status text is not used when editing, only the definitions.
            IReadOnlyList<ComponentDefinition> definitions = ComponentLibrary.ListComponents(out _);
            ShowComponentEditor(document, definitions, queuedId, queuedProperties);
            return;
        }

        if (TryGetImpliedComponent(document, out ObjectId componentId, out ComponentProperties existingProperties))
        {
            IReadOnlyList<ComponentDefinition> definitions = ComponentLibrary.ListComponents(out _);
            ShowComponentEditor(document, definitions, componentId, existingProperties);
            return;
        }
        // The prompt accepts only block references. The false argument also lets derived classes
        // through.
        var promptOptions = new PromptEntityOptions("\nSelect welriNex component: ");
        promptOptions.SetRejectMessage("\nSelect a welriNex component block.");
        promptOptions.AddAllowedClass(typeof(BlockReference), false);
        PromptEntityResult selected = document.Editor.GetEntity(promptOptions);
        if (selected.Status != PromptStatus.OK)
        {
            return;
        }

        using var transaction = document.Database.TransactionManager.StartTransaction();
        var block = transaction.GetObject(selected.ObjectId, OpenMode.ForRead, false) as Entity;
        // Any block reference passes the prompt filter, so the component metadata is checked
        // before the editor opens.
        if (block is null || !ComponentMetadata.TryRead(block, out ComponentProperties existing))
        {
            CadConsole.WriteLine("Selected block is not a welriNex component.");
            return;
        }

        // Committing ends the read transaction before the modal dialog and the update run.
        transaction.Commit();
        IReadOnlyList<ComponentDefinition> explicitDefinitions = ComponentLibrary.ListComponents(out _);
        ShowComponentEditor(document, explicitDefinitions, selected.ObjectId, existing);
    }

    /// <summary>
    /// Called from the ribbon click. It records the first component in the current selection so
    /// that 2DEDITCOMPONENT can pick it up later.
    /// </summary>
    internal static void QueueSelectedComponentForEdit()
    {
        // The queue is cleared first, so a click with no component selected never leaves an older
        // entry behind.
        queuedComponentDocument = null;
        queuedComponentId = ObjectId.Null;
        Document? document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;

        // Ribbon commands cannot run while AutoCAD owns the command line, and new selection prompts
        // cannot be started from their Invoke callback. Capture the current selected/implied block
        // now, then process it from the registered 2DEDITCOMPONENT command shortly after the click.
        PromptSelectionResult selection = document.Editor.SelectImplied();
        if (selection.Status != PromptStatus.OK || selection.Value is null) return;
        using Autodesk.AutoCAD.DatabaseServices.OpenCloseTransaction transaction = document.Database.TransactionManager.StartOpenCloseTransaction();
        // The first id that carries component metadata is queued, and the scan stops there. Any
        // later components in the selection are ignored.
        foreach (ObjectId id in selection.Value.GetObjectIds())
        {
            Entity? entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
            if (entity is not null && ComponentMetadata.TryRead(entity, out _))
            {
                queuedComponentDocument = document;
                queuedComponentId = id;
                return;
            }
        }
    }

    /// <summary>
    /// Takes the queued component and clears the queue, whatever the outcome, so each queued entry
    /// is used at most once.
    /// </summary>
    private static bool TryTakeQueuedComponent(Document document, out ObjectId componentId, out ComponentProperties properties)
    {
        componentId = queuedComponentId;
        Document? queuedDocument = queuedComponentDocument;
        queuedComponentDocument = null;
        queuedComponentId = ObjectId.Null;
        properties = null!;
        // The entry is rejected when it was queued for another document, or when its id is null,
        // invalid or erased.
        if (queuedDocument != document || componentId.IsNull || !componentId.IsValid || componentId.IsErased)
        {
            return false;
        }

        using Autodesk.AutoCAD.DatabaseServices.OpenCloseTransaction transaction = document.Database.TransactionManager.StartOpenCloseTransaction();
        // properties is filled only when the object is an entity with readable metadata. Otherwise
        // the method returns false and properties stays null.
        return transaction.GetObject(componentId, OpenMode.ForRead, false) is Autodesk.AutoCAD.DatabaseServices.Entity block
            && ComponentMetadata.TryRead(block, out properties);
    }

    /// <summary>
    /// Finds the first component in the pick-first selection and returns its id and properties.
    /// </summary>
    private static bool TryGetImpliedComponent(Document doc, out ObjectId componentId, out ComponentProperties properties)
    {
        componentId = ObjectId.Null;
        properties = null!;
        // SelectImplied gets the AutoCAD pick-first selection without starting the command loop again.
        PromptSelectionResult selection = doc.Editor.SelectImplied();
        if (selection.Status != PromptStatus.OK || selection.Value is null) return false;

        using Transaction transaction = doc.Database.TransactionManager.StartTransaction();
        foreach (ObjectId id in selection.Value.GetObjectIds())
        {
            var block = transaction.GetObject(id, OpenMode.ForRead, false) as Autodesk.AutoCAD.DatabaseServices.Entity;
            // The first entity with component metadata wins. The selection order decides which one
            // it is.
            if (block is not null && ComponentMetadata.TryRead(block, out properties))
            {
                componentId = id;
                transaction.Commit();
                // The pick-first set is emptied once a component is taken, so later SelectImplied
                // calls do not return the same selection.
                doc.Editor.SetImpliedSelection(Array.Empty<ObjectId>());
                return true;
            }
        }
        // When no component is found, the selection is left as it was.
        transaction.Commit();
        return false;
    }

    /// <summary>
    /// Shows the component dialog for an existing component and writes the result back to the
    /// drawing.
    /// </summary>
    private static void ShowComponentEditor(Document doc, IReadOnlyList<ComponentDefinition> definitions, ObjectId componentId, ComponentProperties existingProperties)
    {
        using var form = new ComponentsForm(definitions, existingProperties, DrawingSettingsStore.ReadComponentColorRgb(doc.Database));
        if (Application.ShowModalDialog(form) != DialogResult.OK || form.SelectedProperties is null) return;
        // The dialog has no mounting choice for dampers, so a damper edited into a damper keeps the
        // mounting its insert gave it.
        ComponentProperties updated = ComponentLibrary.IsDamper(existingProperties) && ComponentLibrary.IsDamper(form.SelectedProperties)
            ? form.SelectedProperties with { MountingType = existingProperties.MountingType }
            : form.SelectedProperties;
        // The boolean result is ignored; the message is printed for both success and failure.
        ComponentLibrary.TryUpdate(doc.Database, componentId, updated, out string message);
        // Flow labels are refreshed only in drawings that already contain them.
        if (FlowAnnotationService.HasLabels(doc.Database)) FlowAnnotationService.Refresh(doc.Database);
        CadConsole.WriteLine(message);
    }

    /// <summary>
    /// The colour is saved first, and then every component in the drawing is refreshed.
    /// </summary>
    private static void ApplyComponentColorSetting(Database database, int componentColorRgb)
    {
        DrawingSettingsStore.SaveComponentColorRgb(database, componentColorRgb);
        ComponentAnnotationWriter.RefreshAllComponents(database);
    }

    /// <summary>
    /// Prints the stored description of a picked duct, or a notice when the entity has no duct
    /// metadata.
    /// </summary>
    [CommandMethod("2DDUCTINFO")]
    public void DuctInfo()
    {
        if (!LicenseRuntime.Require(LicenseEntitlement.DrawDucts)) return;
        Document? document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        var promptOptions =new PromptEntityOptions("\nSelect welriNex duct: ");
        PromptEntityResult selected = document.Editor.GetEntity(promptOptions);
        if (selected.Status != PromptStatus.OK) return;
        // A null result means the entity carries no duct metadata.
        Metadata.DuctMetadata? metadata = DuctEntityWriter.ReadMetadata(document.Database,selected.ObjectId);
        CadConsole.WriteLine(metadata is { } value? value.Description: "Selected entity has no welriNex metadata.");
    }

    /// <summary>
    /// Prompts for the default circular diameter and straight length, then saves them to the
    /// drawing.
    /// </summary>
    [CommandMethod("2DSETCIRC")]
    public void SetCircularDefaults()
    {
        Document? document=Application.DocumentManager.MdiActiveDocument;if(document==null)return;
        DrawingSettingsStore.LoadIntoDefaults(document.Database);
        double? diameter=PromptDistance(document.Editor,"Default circular diameter",DuctDefaults.CircularDiameter);if(diameter==null)return;
        // Both defaults are assigned only after both prompts succeed, so cancelling the second
        // prompt leaves them as they were.
        double? length=PromptDistance(document.Editor,"Default straight length",DuctDefaults.Length);if(length==null)return;DuctDefaults.CircularDiameter=diameter.Value;DuctDefaults.Length=length.Value;
        DrawingSettingsStore.SaveDefaults(document.Database);
        DuctRibbon.SyncFromDefaults();
        CadConsole.WriteLine($"Circular defaults set: DIA {diameter.Value:0.##}, length {length.Value:0.##}");
    }

    /// <summary>
    /// Sets the default duct layer. If the pick-first selection holds plug-in elements, those
    /// elements are moved to the chosen layer as well.
    /// </summary>
    [CommandMethod("2DSETSERVICE", CommandFlags.UsePickSet)]
    public void SetService()
    {
        Document? document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;

        // Loading first makes the prompt's default show the drawing's current service.
        DrawingSettingsStore.LoadIntoDefaults(document.Database);
        IReadOnlyList<DuctLayerDefinition> layers = DrawingSettingsStore.ReadDuctLayers(document.Database);
        CadConsole.WriteLine("Duct layers: " + string.Join(", ", layers.Select(layer => layer.Name)));
        var options = new PromptStringOptions($"\nDuct layer <{DuctDefaults.Service}>: ") { AllowSpaces = true };
        PromptResult result = document.Editor.GetString(options);
        // Pressing Enter with no input returns None, which keeps the current layer.
        if (result.Status == PromptStatus.None) return;
        if (result.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(result.StringResult)) return;

        // The typed name is normalized and then matched without regard to case. The stored name
        // comes from the definition, so typing "supply" against a layer named "Supply" stores
        // "Supply".
        string service = DuctLayerStyle.NormalizeName(result.StringResult);
        DuctLayerDefinition? layer = layers.FirstOrDefault(layer =>
            string.Equals(layer.Name, service, StringComparison.OrdinalIgnoreCase));
        if (layer is null) { CadConsole.WriteLine("Duct layer not found. Use 2DDUCTLAYERS to add it first."); return; }
        DuctDefaults.Service = layer.Name;
        DuctDefaults.ServiceColorIndex = DuctLayerStyle.PreviewColorIndex(layer);
        DrawingSettingsStore.SaveDefaults(document.Database);

        // The new default is saved before the selection is updated. If the update fails, the
        // default stays changed.
        if (!SelectionServiceUpdater.TryApplyToImpliedSelection(document, layer.Name, out int updated, out string status))
        {
            CadConsole.WriteLine(status);
            return;
        }
        document.Editor.UpdateScreen();
        // A count of zero means only the default changed and no selected element was moved.
        CadConsole.WriteLine(updated > 0
            ? $"Updated {updated} connected welriNex element(s) to {DuctLayerStyle.LayerName(layer.Name)}."
            : $"Duct layer set to {layer.Name}. New ducts will use layer {DuctLayerStyle.LayerName(layer.Name)}.");
    }

    /// <summary>
    /// Opens the duct layer manager. On OK it saves the layer list and makes the selected layer the
    /// default.
    /// </summary>
    [CommandMethod("2DDUCTLAYERS")]
    public void EditDuctLayers()
    {
        Document? document = Application.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        DrawingSettingsStore.LoadIntoDefaults(document.Database);
        using var form = new DuctLayerManagerForm(DrawingSettingsStore.ReadDuctLayers(document.Database), DuctDefaults.Service);
        if (Application.ShowModalDialog(form) != DialogResult.OK) return;
        // When saving fails, the error is shown on the console and in a message box, and the
        // defaults are left as they were.
        try { DrawingSettingsStore.SaveDuctLayers(document.Database, form.LayerDefinitions); }
        catch (System.Exception exception)
        {
            string message = "welriNex could not save the layer changes. " + exception.Message;
            CadConsole.WriteLine(message);
            MessageBox.Show(message, "Duct Layers", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        DuctDefaults.Service = form.SelectedLayerName;
        // If the selected name is missing from the definitions, a temporary definition is built
        // from its colour index so that the preview colour can still be worked out.
        DuctDefaults.ServiceColorIndex = DuctLayerStyle.PreviewColorIndex(
            form.LayerDefinitions.FirstOrDefault(definition => string.Equals(definition.Name, form.SelectedLayerName, StringComparison.OrdinalIgnoreCase))
            ?? new DuctLayerDefinition(form.SelectedLayerName, DuctLayerStyle.ColorIndex(form.SelectedLayerName, form.LayerDefinitions)));
        DrawingSettingsStore.SaveDefaults(document.Database);
        DuctRibbon.Refresh();
        // Regen redraws the drawing after the layer changes.
        document.Editor.Regen();
        Application.UpdateScreen();
        CadConsole.WriteLine("Duct layers updated.");
    }

    /// <summary>
    /// Prompts for the default rectangular width, height and straight length. The defaults are
    /// assigned only after all three prompts succeed.
    /// </summary>
    [CommandMethod("2DSETRECT")]
    public void SetRectangularDefaults()
    {
        Document? document=Application.DocumentManager.MdiActiveDocument;if(document==null)return;
        DrawingSettingsStore.LoadIntoDefaults(document.Database);
        double? width=PromptDistance(document.Editor,"Default rectangular width",DuctDefaults.RectangularWidth);if(width==null)return;
        double? height=PromptDistance(document.Editor,"Default rectangular height",DuctDefaults.RectangularHeight);if(height==null)return;
        double? length=PromptDistance(document.Editor,"Default straight length",DuctDefaults.Length);if(length==null)return;
        DuctDefaults.RectangularWidth=width.Value;DuctDefaults.RectangularHeight=height.Value;DuctDefaults.Length=length.Value;
        DrawingSettingsStore.SaveDefaults(document.Database);
        DuctRibbon.SyncFromDefaults();
        CadConsole.WriteLine($"Rectangular defaults set: {width.Value:0.##}x{height.Value:0.##}, length {length.Value:0.##}");
    }

    /// <summary>
    /// Prompts for a positive distance. The stored default is shown in the current input unit, and
    /// the answer is converted back to drawing units. The method returns null on cancel or any
    /// other non-OK status.
    /// </summary>
    private static double? PromptDistance(Editor editor,string label,double defaultValue)
    {
        double defaultInput=DrawingUnitConverter.ToInput(defaultValue);
        // The default is shown with up to four decimal places, and pressing Enter accepts it.
        var options=new PromptDoubleOptions($"\n{label} ({DrawingUnitConverter.InputSymbol}) <{defaultInput:0.####}>: ")
        {AllowNegative=false,AllowZero=false,DefaultValue=defaultInput,UseDefaultValue=true};
        PromptDoubleResult result=editor.GetDouble(options);
        return result.Status==PromptStatus.OK?DrawingUnitConverter.FromInput(result.Value):null;
    }

    /// <summary>
    /// Asks for the size of the current shape. Circular and flexible ducts take a diameter, and
    /// every other shape takes a width and height. It returns false on cancel and saves nothing
    /// then.
    /// </summary>
    private static bool PromptQuickDimensions(Editor editor, Autodesk.AutoCAD.DatabaseServices.Database database, DuctShape shape)
    {
        // Flexible ducts use the circular diameter default, the same as circular ducts.
        if (shape is DuctShape.Circular or DuctShape.Flexible)
        {
            double? diameter = PromptDistance(editor, "Diameter", DuctDefaults.CircularDiameter);
            if (diameter is null) return false;
            DuctDefaults.CircularDiameter = diameter.Value;
            DrawingSettingsStore.SaveDefaults(database);
            DuctRibbon.SyncFromDefaults();
            CadConsole.WriteLine($"{ShapeName(shape)} diameter set to {diameter.Value:0.##}.");
            return true;
        }

        double? width = PromptDistance(editor, "Width", DuctDefaults.RectangularWidth);
        if (width is null) return false;
        double? height = PromptDistance(editor, "Height", DuctDefaults.RectangularHeight);
        // Width and height are assigned only after both prompts succeed.
        if (height is null) return false;
        DuctDefaults.RectangularWidth = width.Value;
        DuctDefaults.RectangularHeight = height.Value;
        DrawingSettingsStore.SaveDefaults(database);
        DuctRibbon.SyncFromDefaults();
        CadConsole.WriteLine($"Rectangular size set to {width.Value:0.##}x{height.Value:0.##}.");
        return true;
    }

    /// <summary>
    /// Maps the keywords C, R and F to a duct shape. The chosen shape is saved and synced to the
    /// ribbon. Any other keyword returns false without saving.
    /// </summary>
    private static bool TrySetShapeShortcut(Autodesk.AutoCAD.DatabaseServices.Database database, string keyword, out DuctShape shape)
    {
        // The out value is set to the current shape first, so it has a value on the false path
        // too.
        shape = DuctDefaults.Shape;
        switch (keyword)
        {
            case "C":
                shape = DuctShape.Circular;
                break;
            case "R":
                shape = DuctShape.Rectangular;
                break;
            case "F":
                shape = DuctShape.Flexible;
                break;
            default:
                return false;
        }

        DuctDefaults.Shape = shape;
        DrawingSettingsStore.SaveDefaults(database);
        DuctRibbon.SyncFromDefaults();
        CadConsole.WriteLine($"Duct shape set to {ShapeName(shape)}.");
        return true;
    }

    /// <summary>
    /// Maps the keywords R, L and S to a reducer type, which is saved and synced to the ribbon. The
    /// match is exact, and any other keyword returns false without saving.
    /// </summary>
    private static bool TrySetReducerShortcut(Autodesk.AutoCAD.DatabaseServices.Database database, string keyword)
    {
        DuctReducerType? type = keyword switch
        {
            "R" => DuctReducerType.AsymmetricRight,
            "L" => DuctReducerType.AsymmetricLeft,
            "S" => DuctReducerType.Symmetric,
            _ => null
        };

        if (type is null) return false;
        DuctDefaults.ReducerType = type.Value;
        DrawingSettingsStore.SaveDefaults(database);
        DuctRibbon.SyncFromDefaults();
        CadConsole.WriteLine($"Transition type set to {ReducerTypeName(type.Value)}.");
        return true;
    }
}
