/*
 * Manages duct labels and other annotation text in a drawing: it erases generated markers or label
 * text, writes one or all duct labels, restyles annotation text, makes sure the annotation layers
 * and text style exist, lists duct metadata and resizes straight ducts. Labelling reads settings
 * first, then opens a transaction, ensures the layers and style, and consolidates route groups
 * through DuctRouteLabels. It then looks up an existing label in an AnnotationLabelRegistry index,
 * and either re-places that label or creates, attaches, appends and places a new DBText before
 * committing. Apart from ResizeStraightDuct, which works on an entity the caller passes in, every
 * public operation opens and commits its own transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using static LanleRel.AutoCAD.Metadata;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

internal static partial class DuctEntityWriter
{
    /// <summary>
    /// Returns how many model-space entities were erased. Entities on the connector, text,
    /// component-legend or flow-annotation layer are all removed, whatever kind of entity they are.
    /// </summary>
    public static int EraseGeneratedMarkers(Database database)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        var modelSpace = OpenModelSpace(database, transaction);
        var erased = 0;

        foreach (var objectId in modelSpace)
        {
            if (transaction.GetObject(objectId, OpenMode.ForRead) is not Entity entity)
            {
                continue;
            }

            // The layer test matches constant names exactly and is case-sensitive, unlike
            // EraseLabelLayer. The fourth GetObject argument forces the open on locked layers, so
            // markers on a locked layer are still erased.
            if (entity.Layer is not (ConnectorLayerName or TextLayerName or ComponentLegendLayerName or FlowAnnotationService.LayerName) ||
                transaction.GetObject(objectId, OpenMode.ForWrite, false, true) is not Entity writableEntity)
            {
                continue;
            }

            writableEntity.Erase();
            erased++;
        }

        // Without Commit, disposing the transaction aborts it and every erase is rolled back.
        transaction.Commit();
        return erased;
    }

    /// <summary>
    /// Erases every TEXT or MTEXT on the layer, compared without regard to case, whatever duct it
    /// belongs to.
    /// </summary>
    internal static int EraseLabelsOnLayer(Database database, string layerName)
    {
        return EraseLabelLayer(database, layerName, null);
    }

    internal static int EraseSelectedLabelsOnLayer(Database database, string layerName, IEnumerable<ObjectId> selected)
    {
        return EraseLabelLayer(database, layerName, selected);
    }

    /// <summary>
    /// A null selected leaves scope null, and that null is what Matches receives in the erase-all
    /// path. Returns the number of text entities erased.
    /// </summary>
    private static int EraseLabelLayer(Database database, string layerName, IEnumerable<ObjectId>? selected)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        var scope = selected is null ? null : LabelSelectionScope.Handles(database, transaction, selected);
        var erased = 0;
        foreach (var objectId in DuctQuery.Candidates(database, transaction, annotations: true))
        {
            // The DXF class name is read from the id without opening the object, so non-text
            // candidates are dropped before any GetObject. Erased ids are skipped before they are
            // opened.
            if (objectId.IsErased || objectId.ObjectClass.DxfName is not ("TEXT" or "MTEXT"))
            {
                continue;
            }

            if (transaction.GetObject(objectId, OpenMode.ForRead) is not Entity entity ||
                !string.Equals(entity.Layer, layerName, StringComparison.OrdinalIgnoreCase) ||
                !LabelSelectionScope.Matches(entity, scope) ||
                transaction.GetObject(objectId, OpenMode.ForWrite, false, true) is not Entity writableEntity)
            {
                continue;
            }

            writableEntity.Erase();
            erased++;
        }

        transaction.Commit();
        return erased;
    }

    /// <summary>
    /// Returns true only when a new text entity is created. It returns false when CanLabel refuses
    /// the duct (unless allowFittings is set) or when an existing label was found and re-placed.
    /// </summary>
    public static bool WriteLabel(Database database, ObjectId ductId, DuctMetadata metadata, bool allowFittings = false)
    {
        if (!allowFittings && !CanLabel(metadata))
        {
            return false;
        }

        // Settings are read before the transaction starts, and the stored height is converted from
        // millimetres to drawing units.
        var textHeight = DrawingUnitConverter.MillimetersToDrawing(database, DrawingSettingsStore.ReadAnnotationTextHeight(database));
        var fontName = DrawingSettingsStore.ReadAnnotationFontName(database);
        using var transaction = database.TransactionManager.StartTransaction();
        var modelSpace = OpenModelSpace(database, transaction);
        var textStyleId = EnsureAnnotationSupport(database, transaction, fontName);
        var candidates = DuctQuery.Candidates(database, transaction, annotations: true).ToArray();
        var routeLabels = new DuctRouteLabels(database, transaction, candidates);
        // Consolidation targets only this duct's handle. The route group's Owner and Metadata then
        // replace the arguments, so the label belongs to the group owner, which may not be the
        // duct passed in.
        routeLabels.Consolidate(database, transaction, candidates, new HashSet<string> { ductId.Handle.ToString() });
        var routeGroup = routeLabels.Get(ductId, metadata);
        ductId = routeGroup.Owner;
        metadata = routeGroup.Metadata;
        // Search radius is the larger of twice the converted primary size and six text heights.
        // With a converted size of 400 and a height of 2.5, that is max(800, 15) = 800.
        var existing = new AnnotationLabelRegistry.Index(database, transaction).Find(
            ductId, AnnotationLabelRegistry.DuctAppName, FlowAnnotationService.DuctAppName, metadata.Label,
            metadata.Midpoint, Math.Max(DrawingUnitConverter.MillimetersToDrawing(database, metadata.PrimarySize) * 2d, textHeight * 6d),
            TextLayerName);
        var components = DuctLabelPlacement.ReadComponents(database, transaction);
        if (!existing.IsNull)
        {
            AnnotationLabelRegistry.EnsureAboveSource(transaction, modelSpace, existing, ductId);
            DuctLabelPlacement.PlaceRoute(transaction, existing, ductId, components, routeGroup);
            transaction.Commit();
            return false;
        }
        // The text starts at the route anchor with a readable rotation. It is attached to the
        // registry, then appended, because text.ObjectId, used by PlaceRoute and
        // EnsureAboveSource, only exists once the text is in the database. AdjustAlignment then
        // positions the centred text.
        using var text = CreateAnnotationText(metadata.Label, routeGroup.Anchor, textHeight, LabelRotation(metadata), textStyleId: textStyleId);
        AnnotationLabelRegistry.Attach(database, transaction, text, ductId, AnnotationLabelRegistry.DuctAppName);
        modelSpace.AppendEntity(text);
        transaction.AddNewlyCreatedDBObject(text, true);
        text.AdjustAlignment(database);
        DuctLabelPlacement.PlaceRoute(transaction, text.ObjectId, ductId, components, routeGroup);
        AnnotationLabelRegistry.EnsureAboveSource(transaction, modelSpace, text.ObjectId, ductId);
        transaction.Commit();
        return true;
    }

    public static int WriteAllLabels(Database database)
    {
        return WriteLabels(database, null);
    }

    /// <summary>
    /// A null selection labels the whole drawing through the filters below. A selection labels only
    /// the selected route owners and skips those filters. Returns the number of labels created;
    /// re-placed labels are not counted.
    /// </summary>
    internal static int WriteLabels(Database database, IEnumerable<ObjectId>? selected)
    {
        // ListDucts runs and commits its own transaction before this one starts, giving the full
        // duct list for the neighbour test.
        var allDucts = ListDucts(database);
        var modelScale = DrawingUnitConverter.Scale(database);
        var textHeight = DrawingUnitConverter.MillimetersToDrawing(
            database, DrawingSettingsStore.ReadAnnotationTextHeight(database));
        var fontName = DrawingSettingsStore.ReadAnnotationFontName(database);
        using var transaction = database.TransactionManager.StartTransaction();
        var modelSpace = OpenModelSpace(database, transaction);
        var textStyleId = EnsureAnnotationSupport(database, transaction, fontName);
        var candidates = DuctQuery.Candidates(database, transaction, annotations: true).ToArray();
        var routeLabels = new DuctRouteLabels(database, transaction, candidates);
        // Handles of live, non-null selected ids. If the selection holds only null or erased ids,
        // this is an empty set, so no duct passes the target check and the count is 0.
        var targets = selected?.Where(id => !id.IsNull && !id.IsErased).Select(id => id.Handle.ToString()).ToHashSet();
        routeLabels.Consolidate(database, transaction, candidates, targets);
        if (targets is not null) routeLabels.NormalizeTargets(targets);
        // One index serves the whole loop, and each new label is registered in it.
        var registry = new AnnotationLabelRegistry.Index(database, transaction);
        var components = DuctLabelPlacement.ReadComponents(database, transaction);
        var count = 0;
        // The loop uses candidates without annotations. Erased ids, non-entities, entities without
        // metadata and branch-outlet carriers are skipped.
        foreach (var objectId in DuctQuery.Candidates(database, transaction, annotations: false))
        {
            if (objectId.IsErased ||
                transaction.GetObject(objectId, OpenMode.ForRead) is not Entity entity ||
                !Metadata.TryRead(entity, out var metadata) ||
                IsBranchOutletCarrier(metadata))
            {
                continue;
            }

            var group = routeLabels.Get(objectId, metadata);
            // Only the group owner is labelled, so this loop gives each route at most one label.
            if (group.Owner != objectId)
            {
                continue;
            }

            // The target test uses the owner's own handle.
            if (targets is not null && !targets.Contains(objectId.Handle.ToString()))
            {
                continue;
            }

            metadata = group.Metadata;
            // The kind, fit and short-intermediate filters apply only in whole-drawing mode. The
            // fit test receives the drawing-unit height divided by the model scale.
            if (targets is null && (!CanLabel(metadata) || !LabelFitsLength(metadata, textHeight / modelScale) ||
                                    ShouldSuppressShortIntermediateLabel(metadata, allDucts, modelScale)))
            {
                continue;
            }

            // Same radius rule as in WriteLabel.
            var existing = registry.Find(objectId, AnnotationLabelRegistry.DuctAppName, FlowAnnotationService.DuctAppName, metadata.Label,
                metadata.Midpoint, Math.Max(DrawingUnitConverter.MillimetersToDrawing(database, metadata.PrimarySize) * 2d, textHeight * 6d),
                TextLayerName);
            if (!existing.IsNull)
            {
                AnnotationLabelRegistry.EnsureAboveSource(transaction, modelSpace, existing, objectId);
                DuctLabelPlacement.PlaceRoute(transaction, existing, objectId, components, group);
                continue;
            }

            using var text = CreateAnnotationText(metadata.Label, group.Anchor, textHeight, LabelRotation(metadata), textStyleId: textStyleId);
            AnnotationLabelRegistry.Attach(database, transaction, text, objectId, AnnotationLabelRegistry.DuctAppName);
            modelSpace.AppendEntity(text);
            transaction.AddNewlyCreatedDBObject(text, true);
            text.AdjustAlignment(database);
            DuctLabelPlacement.PlaceRoute(transaction, text.ObjectId, objectId, components, group);
            AnnotationLabelRegistry.EnsureAboveSource(transaction, modelSpace, text.ObjectId, objectId);
            registry.Register(text.ObjectId, objectId, AnnotationLabelRegistry.DuctAppName);
            count++;
        }

        transaction.Commit();
        return count;
    }

    /// <summary>
    /// Keeps the currently stored font.
    /// </summary>
    public static int UpdateAnnotationTextHeight(Database database, double textHeight)
    {
        return UpdateAnnotationStyle(database, textHeight, DrawingSettingsStore.ReadAnnotationFontName(database));
    }

    /// <summary>
    /// Returns how many texts were restyled. A height of zero or less returns 0 without opening a
    /// transaction.
    /// </summary>
    public static int UpdateAnnotationStyle(Database database, double textHeight, string fontName)
    {
        if (textHeight <= 0d)
        {
            return 0;
        }

        using var transaction = database.TransactionManager.StartTransaction();
        var textStyleId = EnsureAnnotationSupport(database, transaction, fontName);
        var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        // Locked annotation layers are unlocked for the edit and collected so they can be locked
        // again before commit. The flow-annotation layer is in this list, but its entities are not
        // in the layer filter below.
        var changedLockedLayers = new List<LayerTableRecord>();
        foreach (var layerName in new[] { TextLayerName, ComponentAnnotationWriter.LayerName, ComponentLegendLayerName, FlowAnnotationService.LayerName })
        {
            if (!layerTable.Has(layerName))
            {
                continue;
            }

            var layer = (LayerTableRecord)transaction.GetObject(layerTable[layerName], OpenMode.ForWrite);
            if (!layer.IsLocked)
            {
                continue;
            }

            layer.IsLocked = false;
            changedLockedLayers.Add(layer);
        }

        var modelSpace = OpenModelSpace(database, transaction);
        var count = 0;

        foreach (var objectId in modelSpace)
        {
            if (transaction.GetObject(objectId, OpenMode.ForRead) is not Entity entity ||
                !(string.Equals(entity.Layer, TextLayerName, StringComparison.OrdinalIgnoreCase) ||
                  string.Equals(entity.Layer, ComponentAnnotationWriter.LayerName, StringComparison.OrdinalIgnoreCase) ||
                  string.Equals(entity.Layer, ComponentLegendLayerName, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            if (entity is DBText)
            {
                // Forced open on locked layers; the height and style change, then the alignment is
                // recomputed.
                var text = (DBText)transaction.GetObject(objectId, OpenMode.ForWrite, false, true);
                text.Height = textHeight; text.TextStyleId = textStyleId; text.AdjustAlignment(database); count++;
            }
            else if (entity is MText && AnnotationLabelRegistry.ReadHandle(entity, FlowAnnotationService.DuctAppName) is null && AnnotationLabelRegistry.ReadHandle(entity, FlowAnnotationService.ComponentAppName) is null)
            {
                var text = (MText)transaction.GetObject(objectId, OpenMode.ForWrite, false, true);
                text.TextHeight = textHeight; text.TextStyleId = textStyleId; count++;
            }
        }

        // The lock is restored in the same transaction, so each layer ends up locked as before.
        foreach (var layer in changedLockedLayers)
        {
            layer.IsLocked = true;
        }

        transaction.Commit();
        return count;
    }

    /// <summary>
    /// Makes the text and legend layers usable and returns the annotation text style id. A null
    /// font falls back to the stored setting.
    /// </summary>
    internal static ObjectId EnsureAnnotationSupport(Database database, Transaction transaction, string? fontName = null)
    {
        EnsureAnnotationLayer(database, transaction, TextLayerName);
        EnsureAnnotationLayer(database, transaction, ComponentLegendLayerName);
        return EnsureAnnotationTextStyle(database, transaction, fontName ?? DrawingSettingsStore.ReadAnnotationFontName(database));
    }

    /// <summary>
    /// A missing layer is created with colour index 7. An existing layer is upgraded to write only
    /// when it is off, frozen, locked, hidden or not plottable, and is then made visible.
    /// </summary>
    internal static void EnsureAnnotationLayer(Database database, Transaction transaction, string layerName)
    {
        var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (!layerTable.Has(layerName))
        {
            EnsureLayer(database, transaction, layerName, 7);
            return;
        }
        var layer = (LayerTableRecord)transaction.GetObject(layerTable[layerName], OpenMode.ForRead);
        if (!layer.IsOff && !layer.IsFrozen && !layer.IsLocked && !layer.IsHidden && layer.IsPlottable)
        {
            return;
        }

        layer.UpgradeOpen();
        MakeLayerVisible(layer);
    }

    /// <summary>
    /// Returns a DBText that is not yet in the database. It is centred on both axes, with
    /// AlignmentPoint equal to position, and coloured by layer (index 256). Callers append it and
    /// then call AdjustAlignment. A null style id leaves TextStyleId unassigned here.
    /// </summary>
    internal static DBText CreateAnnotationText(string textValue, Point3d position, double height,
        double rotation = 0d, string? layer = null, ObjectId textStyleId = default)
    {
        var text = new DBText
        {
            Position = position,
            Height = height,
            TextString = textValue,
            Layer = layer ?? TextLayerName,
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256),
            HorizontalMode = TextHorizontalMode.TextCenter,
            VerticalMode = TextVerticalMode.TextVerticalMid,
            AlignmentPoint = position,
            Rotation = rotation
        };
        if (!textStyleId.IsNull) text.TextStyleId = textStyleId;
        return text;
    }

    /// <summary>
    /// A blank font name becomes Arial. An existing style is reused unchanged when its typeface
    /// matches ignoring case and it is neither bold nor italic; otherwise it is rewritten, or
    /// created with TextSize 0 so each text keeps its own height. If assigning the font throws,
    /// Arial is used.
    /// </summary>
    private static ObjectId EnsureAnnotationTextStyle(Database database, Transaction transaction, string fontName)
    {
        var typeface = string.IsNullOrWhiteSpace(fontName) ? "Arial" : fontName.Trim();
        var table = (TextStyleTable)transaction.GetObject(database.TextStyleTableId, OpenMode.ForRead);
        TextStyleTableRecord record;
        if (table.Has(AnnotationTextStyleName))
        {
            record = (TextStyleTableRecord)transaction.GetObject(table[AnnotationTextStyleName], OpenMode.ForRead);
            if (string.Equals(record.Font.TypeFace, typeface, StringComparison.OrdinalIgnoreCase) &&
                !record.Font.Bold && !record.Font.Italic)
            {
                return record.ObjectId;
            }

            record.UpgradeOpen();
        }
        else
        {
            table.UpgradeOpen();
            record = new TextStyleTableRecord { Name = AnnotationTextStyleName, TextSize = 0d };
            table.Add(record);
            transaction.AddNewlyCreatedDBObject(record, true);
        }

        try { record.Font = new Autodesk.AutoCAD.GraphicsInterface.FontDescriptor(typeface, false, false, 0, 0); }
        catch { record.Font = new Autodesk.AutoCAD.GraphicsInterface.FontDescriptor("Arial", false, false, 0, 0); }
        return record.ObjectId;
    }

    /// <summary>
    /// Only the Straight and Flexible kinds, ignoring case.
    /// </summary>
    public static bool CanLabel(DuctMetadata metadata)
    {
        return string.Equals(metadata.ComponentKind, "Straight", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(metadata.ComponentKind, "Flexible", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Passes the stored height as is, with no unit conversion.
    /// </summary>
    private static bool LabelFitsLength(Database database, DuctMetadata metadata)
    {
        return LabelFitsLength(metadata, DrawingSettingsStore.ReadAnnotationTextHeight(database));
    }

    private static bool LabelFitsLength(DuctMetadata metadata, double height)
    {
        // The width estimate is 0.62 text heights per character, with "%%c" counted as one
        // character. The label must fit within 88% of the duct length. For example, "400x300" at
        // height 2.5 gives 7 × 2.5 × 0.62 = 10.85, so it needs a length of at least about 12.33.
        // The height and the stored length are both in millimetres.
        var estimatedWidth = Math.Max(metadata.Label.Replace("%%c", "D").Length, 1) * height * 0.62d;
        return estimatedWidth <= metadata.Length * 0.88d;
    }

    /// <summary>
    /// Suppresses a short duct whose two ends each meet a same-size neighbour. With scale 1 and
    /// primary size 400, the limit is max(460, 120) = 460, so a length of 300 is short. With size
    /// 80, the limit is 120.
    /// </summary>
    private static bool ShouldSuppressShortIntermediateLabel(
        DuctMetadata metadata,
        IReadOnlyList<DuctMetadata> allDucts,
        double modelScale)
    {
        var shortLimit = modelScale * Math.Max(metadata.PrimarySize * 1.15d, 120d);
        if (metadata.Length * modelScale > shortLimit)
        {
            return false;
        }

        var metadataKey = MetadataKey(metadata);
        return HasSameSizeNeighbourAt(metadata, metadata.Start, allDucts, metadataKey) &&
               HasSameSizeNeighbourAt(metadata, metadata.End, allDucts, metadataKey);
    }

    /// <summary>
    /// Candidates sharing this duct's MetadataKey are skipped, which excludes the duct itself. A
    /// neighbour must touch the point with its start or end and match size at that point.
    /// </summary>
    private static bool HasSameSizeNeighbourAt(
        DuctMetadata metadata,
        Point3d point,
        IReadOnlyList<DuctMetadata> allDucts,
        string metadataKey)
    {
        foreach (var candidate in allDucts)
        {
            if (MetadataKey(candidate) == metadataKey || !EndpointTouches(candidate, point))
            {
                continue;
            }

            if (SameEndpointSize(metadata, point, candidate, point))
            {
                return true;
            }
        }

        return false;
    }

    private static bool EndpointTouches(DuctMetadata metadata, Point3d point)
    {
        return SamePoint(metadata.Start, point) || SamePoint(metadata.End, point);
    }

    private static bool SameEndpointSize(
        DuctMetadata first,
        Point3d firstPoint,
        DuctMetadata second,
        Point3d secondPoint)
    {
        // Service and shape must be equal. Rectangular ducts compare width and height, and round
        // ducts compare diameter, each within 0.001.
        if (first.Service != second.Service || first.Shape != second.Shape)
        {
            return false;
        }

        if (!IsRound(first.Shape))
        {
            return Math.Abs(EndpointWidth(first, firstPoint) - EndpointWidth(second, secondPoint)) < 0.001 &&
                   Math.Abs(EndpointHeight(first, firstPoint) - EndpointHeight(second, secondPoint)) < 0.001;
        }

        return Math.Abs(EndpointDiameter(first, firstPoint) - EndpointDiameter(second, secondPoint)) < 0.001;
    }

    /// <summary>
    /// End values are used only when the point is the end; any other point gets the start values.
    /// The same rule holds for the width and height helpers below.
    /// </summary>
    private static double EndpointDiameter(DuctMetadata metadata, Point3d point)
    {
        return SamePoint(metadata.End, point) ? metadata.EndDiameter : metadata.Diameter;
    }

    private static double EndpointWidth(DuctMetadata metadata, Point3d point)
    {
        return SamePoint(metadata.End, point) ? metadata.EndWidth : metadata.Width;
    }

    private static double EndpointHeight(DuctMetadata metadata, Point3d point)
    {
        return SamePoint(metadata.End, point) ? metadata.EndHeight : metadata.Height;
    }

    /// <summary>
    /// An axis of 0.001 or shorter gives rotation 0.
    /// </summary>
    private static double LabelRotation(DuctMetadata metadata)
    {
        var axis = metadata.End - metadata.Start;
        if (axis.Length <= 0.001)
        {
            return 0d;
        }

        return ReadableTextRotation(Math.Atan2(axis.Y, axis.X));
    }

    /// <summary>
    /// Folds the angle into (-π/2, π/2] so text never reads upside down. For example, 3π/4 becomes
    /// -π/4, and -π/2 becomes π/2.
    /// </summary>
    internal static double ReadableTextRotation(double angle)
    {
        while (angle > Math.PI / 2d)
        {
            angle -= Math.PI;
        }

        while (angle <= -Math.PI / 2d)
        {
            angle += Math.PI;
        }

        return angle;
    }

    /// <summary>
    /// Adds the deduplicated list from ListDucts to the summary, so a metadata key is counted once.
    /// </summary>
    public static DuctSummary SummarizeDucts(Database database)
    {
        var summary = new DuctSummary();
        foreach (var metadata in ListDucts(database))
        {
            summary.Add(metadata);
        }

        return summary;
    }

    /// <summary>
    /// Deduplicates by MetadataKey, keeping the first entity seen, and skips branch-outlet
    /// carriers. The result of OpenModelSpace is not used.
    /// </summary>
    public static IReadOnlyList<DuctMetadata> ListDucts(Database database)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        OpenModelSpace(database, transaction);
        var ducts = new List<DuctMetadata>();
        var seen = new HashSet<string>();
        foreach (var objectId in DuctQuery.Candidates(database, transaction))
        {
            if (transaction.GetObject(objectId, OpenMode.ForRead) is not Entity entity ||
                !Metadata.TryRead(entity, out var metadata) ||
                IsBranchOutletCarrier(metadata) ||
                !seen.Add(MetadataKey(metadata)))
            {
                continue;
            }

            ducts.Add(metadata);
        }

        transaction.Commit();
        return ducts;
    }

    /// <summary>
    /// Unlike ListDucts there is no deduplication, so several ids may share a metadata key.
    /// </summary>
    public static ObjectId[] ListDuctObjectIds(Database database)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        OpenModelSpace(database, transaction);
        var ducts = new List<ObjectId>();
        foreach (var objectId in DuctQuery.Candidates(database, transaction))
        {
            if (transaction.GetObject(objectId, OpenMode.ForRead) is not Entity entity ||
                !Metadata.TryRead(entity, out var metadata) ||
                IsBranchOutletCarrier(metadata))
            {
                continue;
            }

            ducts.Add(objectId);
        }

        transaction.Commit();
        return ducts.ToArray();
    }

    private static bool IsBranchOutletCarrier(DuctMetadata metadata)
    {
        return string.Equals(metadata.ComponentKind, "BranchOutlet", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false for anything other than a Straight duct, or for a new length of 1 mm or less
    /// in drawing units. Otherwise the dimensions are rebuilt from the new length in millimetres,
    /// and the outline is redrawn with half the diameter or width.
    /// </summary>
    public static bool ResizeStraightDuct(Entity entity, DuctMetadata metadata, Point3d newStart, Point3d newEnd)
    {
        if (!string.Equals(metadata.ComponentKind, "Straight", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var length = newStart.DistanceTo(newEnd);
        // Falls back to the working database when the entity has no database.
        var database = entity.Database ?? HostApplicationServices.WorkingDatabase;
        if (length <= DrawingUnitConverter.MillimetersToDrawing(database, 1d))
        {
            return false;
        }

        var storedDimensions = metadata.ToDimensions(DrawingUnitConverter.DrawingToMillimeters(database, length));
        var drawingDimensions = DrawingUnitConverter.ToDrawing(database, storedDimensions);
        var outerHalf = IsRound(drawingDimensions.Shape)
            ? drawingDimensions.Diameter / 2d
            : drawingDimensions.Width / 2d;

        using var replacement = CreateStraightOutline(newStart, newEnd, outerHalf, outerHalf);
        // CopyFrom takes the replacement outline's geometry. Layer, colour and lineweight are then
        // reset to the service layer, and the metadata is reattached with the same dimensions at
        // both ends.
        entity.CopyFrom(replacement);
        entity.Layer = DuctLayerStyle.LayerName(metadata.Service);
        entity.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        entity.LineWeight = LineWeight.ByLayer;
        Metadata.Attach(
            entity,
            metadata.Service,
            "Straight",
            storedDimensions,
            storedDimensions,
            newStart,
            newEnd);
        // metadata still holds the old endpoints, so the matching centerline is found by its old
        // position and moved to the new one.
        if (storedDimensions.Shape == DuctShape.Circular)
        {
            UpdateMatchingCenterline(entity.Database, metadata.Start, metadata.End, newStart, newEnd);
        }

        return true;
    }
}
