/*
 * Defines the AutoCAD commands for duct and component labels, continuing a duct from one of its
 * ends, selecting a connected network, and printing or exporting duct reports. Every command reads
 * the active document and ends quietly when there is none. All of them except 2DANNOTATIONSETTINGS
 * first pass a license entitlement check. Label commands use a non-empty pre-selection, read
 * through SelectedLabelTargets, to limit their work; null stands for the whole drawing. Report
 * commands build their data from DuctEntityWriter.ListDucts or CreateBoqReport, then print it to
 * CadConsole or write it to a CSV path the user picks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using LanleRel.AutoCAD.Licensing;
using LanleRel.Core.Ducts;
using LanleRel.Licensing;
using ApplicationServices = Autodesk.AutoCAD.ApplicationServices;
using BlockReference = Autodesk.AutoCAD.DatabaseServices.BlockReference;
using Database = Autodesk.AutoCAD.DatabaseServices.Database;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using PromptEntityOptions = Autodesk.AutoCAD.EditorInput.PromptEntityOptions;
using PromptEntityResult = Autodesk.AutoCAD.EditorInput.PromptEntityResult;
using PromptFileNameResult = Autodesk.AutoCAD.EditorInput.PromptFileNameResult;
using PromptPointOptions = Autodesk.AutoCAD.EditorInput.PromptPointOptions;
using PromptPointResult = Autodesk.AutoCAD.EditorInput.PromptPointResult;
using PromptSaveFileOptions = Autodesk.AutoCAD.EditorInput.PromptSaveFileOptions;
using PromptSelectionOptions = Autodesk.AutoCAD.EditorInput.PromptSelectionOptions;
using PromptSelectionResult = Autodesk.AutoCAD.EditorInput.PromptSelectionResult;
using Runtime = Autodesk.AutoCAD.Runtime;
using SelectionFilter = Autodesk.AutoCAD.EditorInput.SelectionFilter;
using Transaction = Autodesk.AutoCAD.DatabaseServices.Transaction;
using TypedValue = Autodesk.AutoCAD.DatabaseServices.TypedValue;

namespace LanleRel.AutoCAD
{
    public sealed partial class Commands
    {
        /// <summary>
        /// UsePickSet keeps the objects selected before the command started, so
        /// SelectedLabelTargets can read them and limit the cleanup to those labels.
        /// </summary>
        [Runtime.CommandMethod("2DCLEANFLOWLABELS", Runtime.CommandFlags.UsePickSet)]
        public void ClearFlowLabels()
        {
            // When the entitlement check fails, the command ends before it reads or changes the
            // drawing.
            if (!LicenseRuntime.Require(LicenseEntitlement.UseAdvancedTools))
            {
                return;
            }

            ApplicationServices.Document? document = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active drawing there is no database or editor to work on, so the command
            // ends.
            if (document is null)
            {
                return;
            }

            // Null means nothing was pre-selected, so flow data is stripped from every label in
            // the drawing; otherwise only the selected labels are touched.
            ObjectId[]? targets = SelectedLabelTargets(document.Editor);
            int removed = targets is null
                ? FlowAnnotationService.RemoveFlowData(document.Database)
                : FlowAnnotationService.RemoveSelectedFlowData(document.Database, targets);
            document.Editor.UpdateScreen();
            CadConsole.WriteLine($"Removed flow data from {removed} label(s).");
        }

        /// <summary>
        /// Shared body for layer-specific label cleanup: layerName decides which labels are erased,
        /// and labelType is used only in the console message. It follows the same pre-selection
        /// rule as the public commands.
        /// </summary>
        private static void ClearLabelLayer(string layerName, string labelType)
        {
            if (!LicenseRuntime.Require(LicenseEntitlement.UseAdvancedTools))
            {
                return;
            }

            ApplicationServices.Document? document = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document is null)
            {
                return;
            }

            // A pre-selection narrows the erase to selected labels on layerName; selected objects
            // on other layers are left alone.
            ObjectId[]? targets = SelectedLabelTargets(document.Editor);
            int removed = targets is null
                ? DuctEntityWriter.EraseLabelsOnLayer(document.Database, layerName)
                : DuctEntityWriter.EraseSelectedLabelsOnLayer(document.Database, layerName, targets);
            document.Editor.UpdateScreen();
            CadConsole.WriteLine($"Removed {removed} {labelType} label(s).");
        }

        [Runtime.CommandMethod("2DCLEANALLLABELS", Runtime.CommandFlags.UsePickSet)]
        public void ClearAllLabels()
        {
            if (!LicenseRuntime.Require(LicenseEntitlement.UseAdvancedTools))
            {
                return;
            }

            ApplicationServices.Document? document = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document is null)
            {
                return;
            }

            // The pre-selection result goes through unchanged, so null makes CleanAllLabels clear
            // all three label layers in the whole drawing.
            int removed = CleanAllLabels(document.Database, SelectedLabelTargets(document.Editor));
            document.Editor.UpdateScreen();
            CadConsole.WriteLine($"Removed {removed} label(s).");
        }

        /// <summary>
        /// Sums erased labels over three layers: duct text, component annotations and flow
        /// annotations. For example, 4 duct labels, 2 component labels and no flow labels return 6.
        /// All three erase calls run inside one transaction on the database. If one of them throws,
        /// disposing the uncommitted transaction aborts it.
        /// </summary>
        internal static int CleanAllLabels(Database database, IEnumerable<ObjectId>? selected)
        {
            // Materialising once hands the same ids to all three erase calls, so a lazy sequence
            // is not enumerated three times; a null selection stays null.
            ObjectId[]? targets = selected?.ToArray();
            using Transaction transaction = database.TransactionManager.StartTransaction();
            int removed = targets is null
                ? DuctEntityWriter.EraseLabelsOnLayer(database, DuctEntityWriter.TextLayerName)
                  + DuctEntityWriter.EraseLabelsOnLayer(database, ComponentAnnotationWriter.LayerName)
                  + DuctEntityWriter.EraseLabelsOnLayer(database, FlowAnnotationService.LayerName)
                : DuctEntityWriter.EraseSelectedLabelsOnLayer(database, DuctEntityWriter.TextLayerName, targets)
                  + DuctEntityWriter.EraseSelectedLabelsOnLayer(database, ComponentAnnotationWriter.LayerName, targets)
                  + DuctEntityWriter.EraseSelectedLabelsOnLayer(database, FlowAnnotationService.LayerName, targets);
            // The commit runs only after all three layers succeed, so a partial cleanup is not
            // kept.
            transaction.Commit();
            return removed;
        }

        [Runtime.CommandMethod("2D_ShowConns")]
        public void ShowConnectorsAlias() => ShowConnectors();

        /// <summary>
        /// Continues a picked duct in a straight line from its nearest connection, with a typed
        /// length that defaults to the picked duct's own length.
        /// </summary>
        [Runtime.CommandMethod("2DCONTINUE")]
        public void ContinueDuct()
        {
            if (!LicenseRuntime.Require(LicenseEntitlement.DrawDucts))
            {
                return;
            }

            ApplicationServices.Document document = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document is null)
            {
                return;
            }

            PromptEntityOptions selection = new("\nSelect 2Duct duct to continue: ");
            PromptEntityResult existing = document.Editor.GetEntity(selection);
            // Escape or any non-OK pick cancels the command without drawing.
            if (existing.Status != PromptStatus.OK)
            {
                return;
            }

            // A null result means the entity carries no 2Duct metadata, so there is no size or
            // shape to copy.
            var metadata = DuctEntityWriter.ReadMetadata(document.Database, existing.ObjectId);
            if (metadata is null)
            {
                CadConsole.WriteLine("Selected entity has no 2Duct metadata.");
                return;
            }

            // The prompt's default is the existing duct's length, so pressing Enter repeats the
            // same length; null means the prompt was cancelled.
            double? length = PromptDistance(document.Editor, "Next length", metadata.Value.Length);
            if (length is null)
            {
                return;
            }

            // The picked point decides which connection is continued, so clicking near one end of
            // a duct extends from that end.
            Connection connection = GetNearestConnection(metadata.Value, existing.PickedPoint);
            Vector3d outward = connection.OutwardDirection;
            Point3d start = connection.Point;
            // The length is entered in millimetres and converted to drawing units before it
            // offsets the start point along the outward direction.
            Point3d endpoint = start + (outward * DrawingUnitConverter.MillimetersToDrawing(document.Database, length.Value));
            // The new duct copies the selected duct's size at the picked end, its shape and service,
            // with only its length replaced.
            DuctDimensions dimensions = EndpointDimensions(metadata.Value, start, length.Value);
            // Layer defaults are taken from the source duct's metadata before the write, so the
            // new duct is written with the same layer settings.
            ApplyMetadataLayerDefaults(document.Database, metadata.Value);
            DuctEntityWriter.WriteStraight(document.Database, dimensions, start, endpoint);
            CadConsole.WriteLine("Duct continued.");
        }

        [Runtime.CommandMethod("2D_Continue")]
        public void ContinueDuctAlias() => ContinueDuct();

        /// <summary>
        /// Like 2DCONTINUE, but the user picks the far endpoint, which sets both the length and the
        /// direction.
        /// </summary>
        [Runtime.CommandMethod("2DCONTINUETO")]
        public void ContinueDuctToPoint()
        {
            if (!LicenseRuntime.Require(LicenseEntitlement.DrawDucts))
            {
                return;
            }

            ApplicationServices.Document document = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document is null)
            {
                return;
            }

            PromptEntityOptions selection = new("\nSelect 2Duct duct endpoint to continue from: ");
            PromptEntityResult existing = document.Editor.GetEntity(selection);
            if (existing.Status != PromptStatus.OK)
            {
                return;
            }

            var metadata = DuctEntityWriter.ReadMetadata(document.Database, existing.ObjectId);
            if (metadata is null)
            {
                CadConsole.WriteLine("Selected entity has no 2Duct metadata.");
                return;
            }

            Connection connection = GetNearestConnection(metadata.Value, existing.PickedPoint);
            // With the connector as base point, AutoCAD draws a rubber-band line from the
            // connector while the endpoint is picked.
            var pointOptions = new PromptPointOptions("\nNext endpoint: ")
            {
                BasePoint = connection.Point,
                UseBasePoint = true
            };

            PromptPointResult endpoint = document.Editor.GetPoint(pointOptions);
            if (endpoint.Status != PromptStatus.OK)
            {
                return;
            }

            // The length is the straight-line distance between connector and picked point in
            // drawing units.
            double length = connection.Point.DistanceTo(endpoint.Value);
            // An exact-equality check, so only a point identical to the connector is rejected as a
            // zero-length duct.
            if (length == 0)
            {
                CadConsole.WriteLine("Next endpoint must be different from the selected connector.");
                return;
            }

            DuctDimensions dimensions = EndpointDimensions(metadata.Value, connection.Point, length);
            ApplyMetadataLayerDefaults(document.Database, metadata.Value);
            // The duct runs straight to the picked point, so its direction need not match the
            // connector's outward direction.
            DuctEntityWriter.WriteStraight(document.Database, dimensions, connection.Point, endpoint.Value);
            CadConsole.WriteLine("Duct continued to point.");
        }

        /// <summary>
        /// Returns the ids of a non-empty pre-selection, or null when there is none, the prompt
        /// failed, or the set is empty. It never returns an empty array, so callers can treat null
        /// alone as "act on the whole drawing".
        /// </summary>
        private static ObjectId[]? SelectedLabelTargets(Editor editor)
        {
            PromptSelectionResult preselect = editor.SelectImplied();
            return preselect.Status == PromptStatus.OK
                && preselect.Value is not null
                && preselect.Value.Count > 0
                ? preselect.Value.GetObjectIds()
                : null;
        }

        [Runtime.CommandMethod("2DLABELDUCT", Runtime.CommandFlags.UsePickSet)]
        public void LabelDuct()
        {
            if (!LicenseRuntime.Require(LicenseEntitlement.UseAdvancedTools))
            {
                return;
            }

            ApplicationServices.Document? document = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document is null)
            {
                return;
            }

            ObjectId[]? targets = SelectedLabelTargets(document.Editor);
            // With a pre-selection, the selected objects are labelled in one batch and the pick
            // prompt is skipped.
            if (targets is not null)
            {
                int labels = DuctEntityWriter.WriteLabels(document.Database, targets);
                CadConsole.WriteLine($"Created {labels} duct/fitting label(s).");
                return;
            }

            var selection = new PromptEntityOptions("\nSelect 2Duct duct to label: ");
            PromptEntityResult existing = document.Editor.GetEntity(selection);
            if (existing.Status != PromptStatus.OK)
            {
                return;
            }

            var metadata = DuctEntityWriter.ReadMetadata(document.Database, existing.ObjectId);
            if (metadata is null)
            {
                CadConsole.WriteLine("Selected entity has no 2Duct metadata.");
                return;
            }

            // A single picked duct or fitting is labelled even where CanLabel would reject it; the
            // batch path above leaves that choice to WriteLabels.
            DuctEntityWriter.WriteLabel(document.Database, existing.ObjectId, metadata.Value, allowFittings: true);
            CadConsole.WriteLine("Duct/fitting label created.");
        }

        /// <summary>
        /// Writes duct labels and component labels in the same run; a null target list makes both
        /// writers cover the whole drawing.
        /// </summary>
        [Runtime.CommandMethod("2DLABELALL", Runtime.CommandFlags.UsePickSet)]
        public void LabelAllDucts()
        {
            if (!LicenseRuntime.Require(LicenseEntitlement.UseAdvancedTools))
            {
                return;
            }

            ApplicationServices.Document? document = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document is null)
            {
                return;
            }

            ObjectId[]? targets = SelectedLabelTargets(document.Editor);
            int ductLabels = DuctEntityWriter.WriteLabels(document.Database, targets);
            int componentLabels = ComponentAnnotationWriter.WriteLabels(document.Database, targets);
            CadConsole.WriteLine($"Created {ductLabels} duct label(s) and {componentLabels} component label(s).");
        }

        /// <summary>
        /// Uses the component entitlement rather than the advanced-tools one, because it labels
        /// component blocks.
        /// </summary>
        [Runtime.CommandMethod("2DLABELCOMPONENT", Runtime.CommandFlags.UsePickSet)]
        public void LabelComponent()
        {
            if (!LicenseRuntime.Require(LicenseEntitlement.UseComponents))
            {
                return;
            }

            ApplicationServices.Document? document = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document is null)
            {
                return;
            }

            ObjectId[]? targets = SelectedLabelTargets(document.Editor);
            if (targets is not null)
            {
                int labels = ComponentAnnotationWriter.WriteLabels(document.Database, targets);
                CadConsole.WriteLine($"Created {labels} component label(s).");
                return;
            }

            var selection = new PromptEntityOptions("\nSelect 2Duct component to label: ");
            selection.SetRejectMessage("\nSelect a 2Duct component block.");
            // SetRejectMessage has to come before AddAllowedClass. Passing false also allows
            // classes derived from BlockReference, and any other entity type is refused at the
            // prompt.
            selection.AddAllowedClass(typeof(BlockReference), false);
            PromptEntityResult existing = document.Editor.GetEntity(selection);
            if (existing.Status != PromptStatus.OK)
            {
                return;
            }

            // A false result means the block reference is not a 2Duct component, so no label was
            // written.
            if (!ComponentAnnotationWriter.WriteLabel(document.Database, existing.ObjectId))
            {
                CadConsole.WriteLine("Selected block is not a 2Duct component.");
                return;
            }

            CadConsole.WriteLine("Component label created.");
        }

        /// <summary>
        /// Reads the annotation settings stored in the drawing, lets the user edit them in a modal
        /// form, saves them and restyles existing labels. It has no license check, so it runs under
        /// any entitlement.
        /// </summary>
        [Runtime.CommandMethod("2DANNOTATIONSETTINGS")]
        public void AnnotationSettings()
        {
            ApplicationServices.Document? document = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document is null)
            {
                return;
            }

            double textHeight = DrawingSettingsStore.ReadAnnotationTextHeight(document.Database);
            double flowHeight = DrawingSettingsStore.ReadFlowDataTextHeight(document.Database);
            double flowSpacing = DrawingSettingsStore.ReadFlowDataSpacingMillimeters(document.Database);
            string fontName = DrawingSettingsStore.ReadAnnotationFontName(document.Database);
            using var dialog = new AnnotationSettingsForm(
                textHeight,
                flowHeight,
                flowSpacing,
                DrawingSettingsStore.ReadFlowDataPlacement(document.Database),
                fontName);
            // Any result other than OK leaves the saved settings and the existing labels
            // unchanged.
            if (ApplicationServices.Application.ShowModalDialog(dialog) != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            // The dialog values are saved as entered; the text height is converted only when
            // applied to existing labels below.
            DrawingSettingsStore.SaveAnnotationStyle(
                document.Database,
                dialog.TextHeight,
                dialog.FlowDataTextHeight,
                dialog.FlowDataSpacingMillimeters,
                dialog.Placement,
                dialog.FontName);
            // Existing duct and component labels get the new height, converted from millimetres to
            // drawing units, and the new font; updated is how many changed.
            int updated = DuctEntityWriter.UpdateAnnotationStyle(
                document.Database,
                DrawingUnitConverter.MillimetersToDrawing(document.Database, dialog.TextHeight),
                dialog.FontName);
            // Flow labels are rebuilt only when the drawing has some, so the new flow height,
            // spacing and placement reach them.
            if (FlowAnnotationService.HasLabels(document.Database))
            {
                FlowAnnotationService.Refresh(document.Database);
            }

            CadConsole.WriteLine(
                $"Annotation style set to {dialog.FontName}, height {dialog.TextHeight:0.##}. Updated {updated} existing label(s).");
        }

        /// <summary>
        /// Two command names run the same method. AutoCAD clears the pick-first set for a command
        /// without UsePickSet, so under 2DLEGEND the legend normally covers every component.
        /// </summary>
        [Runtime.CommandMethod("2DLEGEND")]
        [Runtime.CommandMethod("2DCOMPONENTLEGEND", Runtime.CommandFlags.UsePickSet)]
        public void ComponentLegend()
        {
            if (!LicenseRuntime.Require(LicenseEntitlement.UseComponents))
            {
                return;
            }

            ApplicationServices.Document? document = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document is null)
            {
                return;
            }

            PromptSelectionResult preselect = document.Editor.SelectImplied();
            // A non-OK status or a null value leaves the selection null, which asks WriteLegend
            // for every component in the drawing.
            ObjectId[]? selected = preselect.Status == PromptStatus.OK
                ? preselect.Value?.GetObjectIds()
                : null;
            // An empty pre-selection is treated like none, so it does not produce an empty legend.
            if (selected is not null && selected.Length == 0)
            {
                selected = null;
            }

            PromptPointResult origin = document.Editor.GetPoint("\nComponent legend top-left point: ");
            if (origin.Status != PromptStatus.OK)
            {
                return;
            }

            int items = ComponentAnnotationWriter.WriteLegend(
                document.Database,
                origin.Value,
                selected);
            // Zero items gets one of two messages, depending on whether the search covered the
            // whole drawing or only the pre-selection.
            CadConsole.WriteLine(items == 0
                ? selected is null
                    ? "No 2Duct components found for the legend."
                    : "No 2Duct components found in the selection. No legend was created."
                : $"Component legend created with {items} ordered item(s).");
        }

        /// <summary>
        /// Redraw is set with UsePickSet, so the pick-first set changed below can be redrawn after
        /// the command.
        /// </summary>
        [Runtime.CommandMethod("2DSELECTDUCTS", Runtime.CommandFlags.UsePickSet | Runtime.CommandFlags.Redraw)]
        public void SelectDucts()
        {
            if (!LicenseRuntime.Require(LicenseEntitlement.UseAdvancedTools))
            {
                return;
            }

            ApplicationServices.Document? document = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document is null)
            {
                return;
            }

            PromptSelectionResult selected = document.Editor.SelectImplied();
            // Without a usable pre-selection, the user is prompted, and the filter admits only
            // entities that carry extended data.
            if (selected.Status != PromptStatus.OK || selected.Value is null || selected.Value.Count == 0)
            {
                // The <OR ... OR> pair makes the filter accept an entity that has extended data
                // under any one of the four listed application names, including the literal
                // CADVENT_MODERN.
                selected = document.Editor.GetSelection(
                    new PromptSelectionOptions
                    {
                        MessageForAdding = "\nSelect 2Duct ducts, fittings or connected terminals, then press Enter: ",
                        MessageForRemoval = "\nRemove elements from the selection: "
                    },
                    new SelectionFilter(new[]
                    {
                        new TypedValue((int)Autodesk.AutoCAD.DatabaseServices.DxfCode.Operator, "<OR"),
                        new TypedValue((int)Autodesk.AutoCAD.DatabaseServices.DxfCode.ExtendedDataRegAppName, Metadata.AppName),
                        new TypedValue((int)Autodesk.AutoCAD.DatabaseServices.DxfCode.ExtendedDataRegAppName, "CADVENT_MODERN"),
                        new TypedValue((int)Autodesk.AutoCAD.DatabaseServices.DxfCode.ExtendedDataRegAppName, ComponentMetadata.AppName),
                        new TypedValue((int)Autodesk.AutoCAD.DatabaseServices.DxfCode.ExtendedDataRegAppName, ComponentMetadata.LegacyAppName),
                        new TypedValue((int)Autodesk.AutoCAD.DatabaseServices.DxfCode.Operator, "OR>")
                    }));
            }

            // The interactive prompt can be cancelled, which leaves no selection to expand.
            if (selected.Status != PromptStatus.OK || selected.Value is null)
            {
                return;
            }

            try
            {
                // The chosen ducts, fittings or terminals are expanded through
                // ConnectedDuctNetwork. The result replaces the pick-first set, so a following
                // command can act on the whole network.
                ObjectId[] resolved = ConnectedDuctNetwork.ResolveSelection(
                    document.Database,
                    selected.Value.GetObjectIds());
                document.Editor.SetImpliedSelection(resolved);
                CadConsole.WriteLine(
                    resolved.Length == 0
                        ? "Select 2Duct ducts, fittings or connected terminals."
                        : $"Selected {resolved.Length} connected 2Duct duct/component(s).");
            }
            catch (System.Exception exception)
            {
                // A failure while resolving the network is reported on the console rather than
                // thrown out of the command.
                CadConsole.WriteLine($"Could not select the connected network: {exception.Message}");
            }
        }

        [Runtime.CommandMethod("2DLISTDUCTS")]
        public void ListDucts()
        {
            if (!LicenseRuntime.Require(LicenseEntitlement.UseAdvancedTools))
            {
                return;
            }

            ApplicationServices.Document? document = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document is null)
            {
                return;
            }

            // Counts and lengths per shape come from one summary pass; lengths are printed without
            // a unit, in the form the summary holds.
            DuctEntityWriter.DuctSummary summary = DuctEntityWriter.SummarizeDucts(document.Database);
            CadConsole.WriteLine(
                $"2Duct ducts: {summary.TotalCount}, circular: {summary.CircularCount} ({summary.CircularLength:0.##}), rectangular: {summary.RectangularCount} ({summary.RectangularLength:0.##}), flexible: {summary.FlexibleCount} ({summary.FlexibleLength:0.##}), total length: {summary.TotalLength:0.##}");
        }

        [Runtime.CommandMethod("2DEXPORTCSV")]
        public void ExportCsv()
        {
            if (!LicenseRuntime.Require(LicenseEntitlement.Export))
            {
                return;
            }

            ApplicationServices.Document? document = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document is null)
            {
                return;
            }

            // The suggested file is on the user's desktop, and the user can change it in the save
            // dialog.
            string defaultFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "2duct-ducts.csv");
            var saveOptions = new PromptSaveFileOptions("\nExport duct CSV")
            {
                DialogCaption = "Export 2Duct ducts",
                Filter = "CSV (*.csv)|*.csv",
                InitialFileName = defaultFileName
            };

            PromptFileNameResult fileName = document.Editor.GetFileNameForSave(saveOptions);
            if (fileName.Status != PromptStatus.OK)
            {
                return;
            }

            // The list is materialised once so the row count in the message matches exactly what
            // was written to the CSV.
            var metadata = DuctEntityWriter.ListDucts(document.Database).ToList();
            CsvExporter.Write(fileName.StringResult, metadata);
            CadConsole.WriteLine($"Exported {metadata.Count} duct row(s) to {fileName.StringResult}");
        }

        [Runtime.CommandMethod("2DSCHEDULE")]
        public void Schedule()
        {
            if (!LicenseRuntime.Require(LicenseEntitlement.GenerateBoq))
            {
                return;
            }

            ApplicationServices.Document? document = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document is null)
            {
                return;
            }

            // The schedule is built from every duct in the drawing; a pre-selection does not apply
            // here.
            DuctSchedule schedule = DuctSchedule.From(DuctEntityWriter.ListDucts(document.Database));
            // An empty drawing gets a single message instead of an empty table and totals.
            if (schedule.TotalCount == 0)
            {
                CadConsole.WriteLine("No 2Duct ducts found.");
                return;
            }

            CadConsole.WriteLine("2Duct schedule:");
            // Rows are ordered by shape and then by size text, so each shape's sizes are printed
            // together.
            foreach (DuctScheduleRow row in schedule.Rows
                .OrderBy(row => row.Shape)
                .ThenBy(row => row.SizeText))
            {
                CadConsole.WriteLine(
                    $"  {row.Shape} {row.SizeText}: {row.Count} segment(s), {row.TotalLength:0.##} total length");
            }

            CadConsole.WriteLine(
                $"  Total: {schedule.TotalCount} segment(s), {schedule.TotalLength:0.##} total length");
        }

        [Runtime.CommandMethod("2DSCHEDULECSV")]
        public void ScheduleCsv()
        {
            if (!LicenseRuntime.Require(LicenseEntitlement.Export))
            {
                return;
            }

            ApplicationServices.Document? document = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document is null)
            {
                return;
            }

            string defaultFileName = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "2duct-schedule.csv");
            var saveOptions = new PromptSaveFileOptions("\nExport duct schedule CSV")
            {
                DialogCaption = "Export 2Duct schedule",
                Filter = "CSV (*.csv)|*.csv",
                InitialFileName = defaultFileName
            };

            PromptFileNameResult fileName = document.Editor.GetFileNameForSave(saveOptions);
            if (fileName.Status != PromptStatus.OK)
            {
                return;
            }

            // Unlike 2DSCHEDULE, there is no empty check here, so a drawing without ducts still
            // writes a schedule file.
            DuctSchedule schedule = DuctSchedule.From(DuctEntityWriter.ListDucts(document.Database));
            CsvExporter.WriteSchedule(fileName.StringResult, schedule);
            CadConsole.WriteLine($"Exported duct schedule to {fileName.StringResult}");
        }

        [Runtime.CommandMethod("2DBOQ")]
        public void BoqReport()
        {
            if (!LicenseRuntime.Require(LicenseEntitlement.GenerateBoq))
            {
                return;
            }

            ApplicationServices.Document? document = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document is null)
            {
                return;
            }

            // The same report builder feeds 2DBOQCSV, so console and CSV output share one row set.
            DuctBoqReport report = CreateBoqReport(document.Database);
            if (report.TotalCount == 0)
            {
                CadConsole.WriteLine("No 2Duct elements found.");
                return;
            }

            CadConsole.WriteLine("2Duct BOQ report:");
            // Each section groups rows by item type, and its heading comes from
            // DuctBoqReport.SectionTitle for the section key.
            foreach (IGrouping<string, DuctBoqRow> section in report.RowsByItemType())
            {
                CadConsole.WriteLine($"  {DuctBoqReport.SectionTitle(section.Key)}:");

                foreach (DuctBoqRow row in section)
                {
                    // Only measured duct rows show length in metres and area in square metres;
                    // other items show just their count.
                    string measured = row.IsMeasuredDuct
                        ? $", {row.TotalLengthMeters:0.###} m, {row.TotalAreaSquareMeters:0.###} m2"
                        : string.Empty;
                    CadConsole.WriteLine(
                        $"    {row.Service} | {row.ItemName} | {row.Shape} {row.SizeText}: {row.Count} item(s){measured}");
                }

                // Every section total counts items. Length and area are added only for the section
                // whose key matches "Duct" ignoring case.
                string total = $"    {section.Key} total: {section.Sum(row => row.Count)} item(s)";
                if (string.Equals(section.Key, "Duct", StringComparison.OrdinalIgnoreCase))
                {
                    total += $", {section.Sum(row => row.TotalLengthMeters):0.###} m, {section.Sum(row => row.TotalAreaSquareMeters):0.###} m2";
                }

                CadConsole.WriteLine(total);
                CadConsole.WriteLine(string.Empty);
            }

            // TotalLength is divided by 1000 to print metres, so 12500 prints as 12.5 m, while
            // area is already in square metres.
            CadConsole.WriteLine(
                $"  Grand total: {report.TotalCount} item(s), {report.TotalLength / 1000:0.###} m duct, {report.TotalAreaSquareMeters:0.###} m2 duct");
        }

        [Runtime.CommandMethod("2DBOQCSV")]
        public void BoqCsv()
        {
            if (!LicenseRuntime.Require(LicenseEntitlement.Export))
            {
                return;
            }

            ApplicationServices.Document? document = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document is null)
            {
                return;
            }

            string defaultFileName = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "2duct-boq.csv");
            var saveOptions = new PromptSaveFileOptions("\nExport duct BOQ CSV")
            {
                DialogCaption = "Export 2Duct BOQ",
                Filter = "CSV (*.csv)|*.csv",
                InitialFileName = defaultFileName
            };

            PromptFileNameResult fileName = document.Editor.GetFileNameForSave(saveOptions);
            if (fileName.Status != PromptStatus.OK)
            {
                return;
            }

            // No empty check is made before writing, so the CSV is created even when the drawing
            // has no 2Duct elements.
            DuctBoqReport report = CreateBoqReport(document.Database);
            CsvExporter.WriteBoq(fileName.StringResult, report);
            CadConsole.WriteLine($"Exported complete BOQ to {fileName.StringResult}");
        }
    }
}
