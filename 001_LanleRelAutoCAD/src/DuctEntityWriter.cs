/*
 * Writes duct geometry into an AutoCAD database: straight runs, reducers and shape transitions,
 * flexible ducts held in anonymous blocks, multi-point routes with elbows, and connector sphere
 * markers. Most writers open their own transaction, open model space, make sure the standard
 * layers exist, append a styled outline, attach duct metadata and commit. Sizes arrive in
 * millimetres and are converted to drawing units for geometry, while the metadata keeps millimetre
 * sizes and lengths. The transition writers return the end point the outline builder actually
 * produced, so a caller can chain the next piece from it. SliceStraight reads that metadata back
 * to split an existing straight around a picked point.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

internal static partial class DuctEntityWriter
{
    /// <summary>
    /// Markers are recognised only by this layer name, compared case-insensitively, so
    /// HasConnectorMarkers and EraseConnectorMarkers treat any entity placed on it as a marker.
    /// </summary>
    private const string ConnectorLayerName = "WELRINEX_CONNECTOR";
    internal const string TextLayerName = "2DUCT_TEXT";
    internal const string ComponentLegendLayerName = "2DUCT_COMPONENT_LEGEND";
    internal const string CenterlineLayerName = "2DUCT_CENTERLINE";
    private const string CenterlineLinetypeName = "DASHDOTX2";
    private const string AnnotationTextStyleName = "WELRINEX_ANNOTATION";
    private const double CenterlineLinetypeScale = 200.0;
    private const double FlexibleRingReferenceHalfSpan = 15.2685345;
    private const double FlexibleRingReferenceOuterHalfThickness = 2.807225;
    private const double FlexibleRingReferenceShoulderHalfThickness = 1.81735;
    private const double FlexibleRingReferenceShoulderHalfSpan = 13.62323;
    private const double FlexibleRingSideBulge = 0.003067562;
    private const double FlexibleRingEndBulge = 0.385479;

    // Shared straight-duct geometry. Both shapes keep their longitudinal centerline on the picked
    // start-to-end segment. Rectangular ducts are centered by width and equal top/bottom offsets;
    // round ducts use a circular section with that same diameter plus the industry dash-dot spine.
    public static ObjectId[] WriteCircularStraight(Database database, DuctDimensions dimensions, Point3d start, Point3d end)
    {
        // The converted copy drives only the outline geometry; the metadata below is built from
        // the original millimetre dimensions.
        DuctDimensions drawing = DrawingUnitConverter.ToDrawing(database, dimensions);
        using var transaction = database.TransactionManager.StartTransaction();
        var modelSpace = OpenModelSpace(database, transaction);
        EnsureStandardLayers(database, transaction);
        // Both side offsets are half the diameter, so the plan outline is as wide as the duct is
        // round.
        using var polyline = CreateStraightOutline(start, end, drawing.Diameter / 2.0, drawing.Diameter / 2.0);
        ApplyDuctStyle(polyline);
        var id = modelSpace.AppendEntity(polyline);
        transaction.AddNewlyCreatedDBObject(polyline, true);
        // Only the round writer adds a centerline, which is why it returns two ids and the
        // rectangular writer returns one.
        var centerlineId = AppendCenterline(modelSpace, transaction, start, end);
        // The stored length is the run between the points, in millimetres in any drawing unit.
        Metadata.Attach(transaction, database, polyline, dimensions.ToLength(DrawingUnitConverter.DrawingToMillimeters(database, start.DistanceTo(end))), start, end);
        transaction.Commit();
        // The outline id comes first and the centerline id second.
        return [id, centerlineId];
    }

    public static ObjectId[] WriteRectangularStraight(Database database, DuctDimensions dimensions, Point3d start, Point3d end)
    {
        DuctDimensions drawing = DrawingUnitConverter.ToDrawing(database, dimensions);
        using var transaction = database.TransactionManager.StartTransaction();
        var modelSpace = OpenModelSpace(database, transaction);
        EnsureStandardLayers(database, transaction);
        using var polyline = CreateStraightOutline(start, end, drawing.Width / 2.0, drawing.Width / 2.0);
        ApplyDuctStyle(polyline);
        var id = modelSpace.AppendEntity(polyline);
        transaction.AddNewlyCreatedDBObject(polyline, true);
        Metadata.Attach(transaction, database, polyline, dimensions.ToLength(DrawingUnitConverter.DrawingToMillimeters(database, start.DistanceTo(end))), start, end);
        transaction.Commit();
        return [id];
    }

    public static Point3d WriteCircularReducer(
        Database database,
        double startDiameter,
        double endDiameter,
        Point3d start,
        Point3d end,
        DuctReducerType reducerType = DuctReducerType.Symmetric)
    {
        // The stored length is measured between the picked points, and the same length goes into
        // both end sections.
        var length = DrawingUnitConverter.DrawingToMillimeters(database, start.DistanceTo(end));
        var fromDimensions = DuctDimensions.Circular(startDiameter, length);
        var toDimensions = DuctDimensions.Circular(endDiameter, length);
        // Diameters arrive in millimetres; the outline helper is given drawing-unit radii.
        var drawingStartDiameter = DrawingUnitConverter.MillimetersToDrawing(database, startDiameter);
        var drawingEndDiameter = DrawingUnitConverter.MillimetersToDrawing(database, endDiameter);
        using var transaction = database.TransactionManager.StartTransaction();
        var modelSpace = OpenModelSpace(database, transaction);
        EnsureStandardLayers(database, transaction);
        // The outline is not declared with using, so the finally block disposes it even when
        // appending or attaching throws. The actual end it reports replaces the picked end for the
        // centerline, the metadata and the return value.
        var polyline = CreateReducerOutline(start, end, drawingStartDiameter / 2.0, drawingEndDiameter / 2.0, reducerType, out var actualEnd);
        try
        {
            ApplyDuctStyle(polyline);
            modelSpace.AppendEntity(polyline);
            transaction.AddNewlyCreatedDBObject(polyline, true);
            AppendCenterline(modelSpace, transaction, start, actualEnd);
            Metadata.Attach(transaction, database, polyline, "Transition", fromDimensions, toDimensions, start, actualEnd);
            transaction.Commit();
            // Callers continue the run from this point, not from the picked end.
            return actualEnd;
        }
        finally
        {
            polyline?.Dispose();
        }
    }

    public static Point3d WriteRectangularTransition(
        Database database,
        double startWidth,
        double startHeight,
        double endWidth,
        double endHeight,
        Point3d start,
        Point3d end,
        DuctReducerType reducerType = DuctReducerType.Symmetric)
    {
        // Only the widths shape the plan outline; the heights reach the metadata and decide
        // whether extra height lines are drawn.
        var length = DrawingUnitConverter.DrawingToMillimeters(database, start.DistanceTo(end));
        var fromDimensions = DuctDimensions.Rectangular(startWidth, startHeight, length);
        var toDimensions = DuctDimensions.Rectangular(endWidth, endHeight, length);
        var drawingStartWidth = DrawingUnitConverter.MillimetersToDrawing(database, startWidth);
        var drawingEndWidth = DrawingUnitConverter.MillimetersToDrawing(database, endWidth);
        using var transaction = database.TransactionManager.StartTransaction();
        var modelSpace = OpenModelSpace(database, transaction);
        EnsureStandardLayers(database, transaction);
        // The lateral direction is taken from the picked segment, before the outline may move the
        // end.
        var lateralDirection = LateralDirection(start, end);
        var polyline = CreateReducerOutline(start, end, drawingStartWidth / 2.0, drawingEndWidth / 2.0, reducerType, out var actualEnd);
        try
        {
            ApplyDuctStyle(polyline);
            modelSpace.AppendEntity(polyline);
            transaction.AddNewlyCreatedDBObject(polyline, true);
            // Heights are compared in millimetres with a 0.001 tolerance: 300 to 300.0005 draws no
            // extra lines, while 300 to 250 does.
            if (Math.Abs(startHeight - endHeight) > 0.001)
            {
                AppendRectangularHeightTransitionLines(
                    modelSpace,
                    transaction,
                    start,
                    actualEnd,
                    drawingStartWidth / 2.0,
                    drawingEndWidth / 2.0,
                    lateralDirection,
                    reducerType);
            }
            Metadata.Attach(transaction, database, polyline, "Transition", fromDimensions, toDimensions, start, actualEnd);
            transaction.Commit();
            return actualEnd;
        }
        finally
        {
            polyline?.Dispose();
        }
    }

    public static Point3d WriteShapeTransition(
        Database database,
        DuctDimensions fromDimensions,
        DuctDimensions toDimensions,
        Point3d start,
        Point3d end,
        DuctReducerType reducerType = DuctReducerType.Symmetric)
    {
        // Unlike the other transition writers, this length stays in drawing units, so the 1 mm
        // threshold is converted before the comparison.
        var length = start.DistanceTo(end);
        if (length <= DrawingUnitConverter.MillimetersToDrawing(database, 1.0))
        {
            // Nothing is drawn and the start point is returned, so a chained route continues from
            // where it stood.
            return start;
        }

        using var transaction = database.TransactionManager.StartTransaction();
        var modelSpace = OpenModelSpace(database, transaction);
        EnsureStandardLayers(database, transaction);
        var drawingFrom = DrawingUnitConverter.ToDrawing(database, fromDimensions);
        var drawingTo = DrawingUnitConverter.ToDrawing(database, toDimensions);
        // Round ends use the diameter and rectangular ends the width, so in a millimetre drawing a
        // 400 round to 500 x 300 rectangle tapers from a half width of 200 to 250.
        var fromHalfWidth = IsRound(drawingFrom.Shape) ? drawingFrom.Diameter / 2.0 : drawingFrom.Width / 2.0;
        var toHalfWidth = IsRound(drawingTo.Shape) ? drawingTo.Diameter / 2.0 : drawingTo.Width / 2.0;
        var lateralDirection = LateralDirection(start, end);
        var polyline = CreateReducerOutline(start, end, fromHalfWidth, toHalfWidth, reducerType, out var actualEnd);
        try
        {
            ApplyDuctStyle(polyline);
            modelSpace.AppendEntity(polyline);
            transaction.AddNewlyCreatedDBObject(polyline, true);
            AppendShapeTransitionFoldLines(modelSpace, transaction, drawingFrom, drawingTo, start, actualEnd, fromHalfWidth, toHalfWidth, lateralDirection);
            // A centerline is added when either end is round, which also covers round-to-rectangle
            // pieces.
            if (IsRound(fromDimensions.Shape) || IsRound(toDimensions.Shape))
            {
                AppendCenterline(modelSpace, transaction, start, actualEnd);
            }
            // The drawing-unit length is converted back to millimetres and applied to both end
            // sections.
            double storedLength = DrawingUnitConverter.DrawingToMillimeters(database, length);
            Metadata.Attach(transaction, database, polyline, "Transition", fromDimensions.ToLength(storedLength), toDimensions.ToLength(storedLength), start, actualEnd);
            transaction.Commit();
            return actualEnd;
        }
        finally
        {
            polyline?.Dispose();
        }
    }

    public static ObjectId[] WriteStraight(Database database, DuctDimensions dimensions, Point3d start, Point3d end)
    {
        // Circular and flexible shapes are dispatched explicitly; every other shape falls through
        // to the rectangular writer.
        if (dimensions.Shape == DuctShape.Circular)
        {
            return WriteCircularStraight(database, dimensions, start, end);
        }
        if (dimensions.Shape == DuctShape.Flexible)
        {
            // WriteFlexibleDuct reads only the diameter from these dimensions and recomputes the
            // length from its own path, so the length set here does not reach the metadata.
            return WriteFlexibleDuct(database, dimensions.ToLength(start.DistanceTo(end)), [start, end]);
        }

        return WriteRectangularStraight(database, dimensions, start, end);
    }

    /// <summary>
    /// Cuts a same-size transition piece of the given millimetre length into an existing straight,
    /// centered on the pick. The original entity is shortened to end where the transition starts,
    /// then the transition and a new straight covering the rest are appended, all in one
    /// transaction.
    /// </summary>
    public static ObjectId[] SliceStraight(
        Database database,
        ObjectId straightId,
        Point3d pickedPoint,
        double transitionLength)
    {
        // Any length of 1 or less is rejected, not only zero and negative values.
        if (transitionLength <= 1.0)
        {
            throw new InvalidOperationException("The standard transition length must be positive.");
        }

        var drawingTransition = DrawingUnitConverter.MillimetersToDrawing(database, transitionLength);
        var drawingMinimum = DrawingUnitConverter.MillimetersToDrawing(database, 1.0);
        using var transaction = database.TransactionManager.StartTransaction();
        // The entity must be a live polyline carrying straight, non-flexible metadata; it is
        // opened for write because it gets resized below.
        if (straightId.IsErased
            || transaction.GetObject(straightId, OpenMode.ForWrite, false) is not Entity duct
            || duct is not Polyline
            || !Metadata.TryRead(duct, out var metadata)
            || !string.Equals(metadata.ComponentKind, "Straight", StringComparison.OrdinalIgnoreCase)
            || metadata.Shape == DuctShape.Flexible)
        {
            throw new InvalidOperationException("Select a straight rectangular or circular welriNex duct.");
        }

        var routeVector = metadata.End - metadata.Start;
        // The run must hold the transition plus 1 mm on each side: in a millimetre drawing a 600
        // transition needs a run longer than 602.
        if (routeVector.Length <= drawingTransition + drawingMinimum * 2.0)
        {
            throw new InvalidOperationException("The duct is too short for the standard transition length.");
        }

        var direction = routeVector.GetNormal();
        // The pick is projected onto the duct axis, so a point beside the duct still maps to a
        // position along it.
        var station = (pickedPoint - metadata.Start).DotProduct(direction);
        var half = drawingTransition / 2.0;
        // For a 3000 run with a 600 transition, half is 300, so the station must lie strictly
        // between 301 and 2699.
        if (station <= half + drawingMinimum || station >= routeVector.Length - half - drawingMinimum)
        {
            throw new InvalidOperationException("Pick farther from the duct end so the transition fits on both sides.");
        }

        var transitionStart = metadata.Start + (direction * (station - half));
        var transitionEnd = metadata.Start + (direction * (station + half));
        // Both ends of the inserted piece share the original section, with the transition length
        // as the stored length.
        var sectionDimensions = metadata.ToDimensions(transitionLength);
        // Metadata sizes are in millimetres, so the half width is converted before building
        // outlines.
        var drawingHalfWidth = DrawingUnitConverter.MillimetersToDrawing(
            database,
            IsRound(metadata.Shape) ? metadata.Diameter / 2.0 : metadata.Width / 2.0);
        // The original entity becomes the front segment and keeps its ObjectId. A failure throws
        // before anything new is added, and the uncommitted transaction leaves the drawing
        // unchanged.
        if (!ResizeStraightDuct(duct, metadata, metadata.Start, transitionStart))
        {
            throw new InvalidOperationException("The selected duct could not be split.");
        }
        DuctSectionService.ClearRemainder(duct);

        var modelSpace = OpenModelSpace(database, transaction);
        EnsureStandardLayers(database, transaction);
        var created = new List<ObjectId>();

        // Equal half widths at both ends make the connector a constant-section piece; its reported
        // end replaces transitionEnd from here on.
        var connector = CreateReducerOutline(transitionStart, transitionEnd, drawingHalfWidth, drawingHalfWidth, DuctReducerType.Symmetric, out var connectorEnd);
        try
        {
            // The original service is carried over to each new piece.
            ApplyDuctStyle(connector, metadata.Service);
            var connectorId = modelSpace.AppendEntity(connector);
            transaction.AddNewlyCreatedDBObject(connector, true);
            created.Add(connectorId);
            if (metadata.Shape == DuctShape.Circular)
            {
                created.Add(AppendCenterline(modelSpace, transaction, transitionStart, connectorEnd));
            }

            Metadata.Attach(
                transaction,
                database,
                connector,
                metadata.Service,
                "Transition",
                sectionDimensions,
                sectionDimensions,
                transitionStart,
                connectorEnd);
        }
        finally
        {
            connector?.Dispose();
        }

        // The back segment starts at the connector's reported end, so the pieces meet even if that
        // end differs from the computed one.
        var backLength = connectorEnd.DistanceTo(metadata.End);
        using (var segment = CreateStraightOutline(connectorEnd, metadata.End, drawingHalfWidth, drawingHalfWidth))
        {
            ApplyDuctStyle(segment, metadata.Service);
            var segmentId = modelSpace.AppendEntity(segment);
            transaction.AddNewlyCreatedDBObject(segment, true);
            created.Add(segmentId);
            if (metadata.Shape == DuctShape.Circular)
            {
                created.Add(AppendCenterline(modelSpace, transaction, connectorEnd, metadata.End));
            }
            var backDimensions = metadata.ToDimensions(DrawingUnitConverter.DrawingToMillimeters(database, backLength));
            Metadata.Attach(transaction, database, segment, metadata.Service, "Straight", backDimensions, backDimensions, connectorEnd, metadata.End);
        }
        // The display refresh runs inside the still-open transaction, before the commit.
        DuctDisplayService.Refresh(database, false);
        transaction.Commit();
        // Holds the connector, the back segment and, for round ducts, a centerline after each; the
        // shortened original is not included.
        return created.ToArray();
    }

    /// <summary>
    /// Builds a path from the control points, stores it in a new anonymous block definition, fills
    /// the definition with ring outlines at computed stations and inserts a single reference to it.
    /// </summary>
    public static ObjectId[] WriteFlexibleDuct(Database database, DuctDimensions dimensions, IReadOnlyList<Point3d> controlPoints)
    {
        // Fewer than two points produce nothing, and neither does a path of 1 mm or less, both
        // before any transaction is opened.
        if (controlPoints.Count < 2)
        {
            return [];
        }
        var drawingDiameter = DrawingUnitConverter.MillimetersToDrawing(database, dimensions.Diameter);
        var path = BuildFlexiblePath(controlPoints, drawingDiameter, DrawingUnitConverter.MillimetersToDrawing(database, 50.0));
        var length = PathLength(path);
        if (length <= DrawingUnitConverter.MillimetersToDrawing(database, 1.0))
        {
            return [];
        }
        // The stored length is the built path length converted to millimetres, not the straight
        // distance between the control points.
        var backingDimensions = DuctDimensions.Flexible(dimensions.Diameter, DrawingUnitConverter.DrawingToMillimeters(database, length));
        using var transaction = database.TransactionManager.StartTransaction();
        var modelSpace = OpenModelSpace(database, transaction);
        EnsureStandardLayers(database, transaction);
        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForWrite);
        // A block named "*U" is anonymous, and AutoCAD gives it a unique numbered name when it is
        // added.
        var definition = new BlockTableRecord
        {
            Name = "*U",
            Origin = Point3d.Origin,
        };
        using var definitionHolder = definition;
        var definitionId = blockTable.Add(definition);
        transaction.AddNewlyCreatedDBObject(definition, true);
        FlexibleDimensionEditor.StorePath(transaction, definition, path);

        var stationSpacing = DrawingUnitConverter.MillimetersToDrawing(database, 35.0);
        foreach (var station in FlexibleRingStations(length, drawingDiameter, stationSpacing))
        {
            // A station whose point cannot be found, or whose ring has no vertices, is skipped
            // rather than aborting the duct.
            if (!TryPointAndTangentAtDistance(path, station, out var center, out var tangent))
            {
                continue;
            }
            using var ring = CreateFlexibleRing(center, tangent, drawingDiameter);
            if (ring.NumberOfVertices == 0)
            {
                continue;
            }
            // Layer 0 with ByBlock colour lets every ring take its displayed layer and colour from
            // the block reference.
            ring.Layer = "0";
            ring.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
            definition.AppendEntity(ring);
            transaction.AddNewlyCreatedDBObject(ring, true);
        }
        // With both the definition origin and the insertion point at the world origin, ring
        // coordinates inside the block equal model coordinates.
        var reference = new BlockReference(Point3d.Origin, definitionId);
        try
        {
            ApplyDuctStyle(reference);
            var id = modelSpace.AppendEntity(reference);
            transaction.AddNewlyCreatedDBObject(reference, true);
            // The service comes from DuctDefaults rather than the caller, and the recorded ends
            // are the first and last path points.
            Metadata.Attach(transaction, database, reference, DuctDefaults.Service, "Flexible", backingDimensions, backingDimensions, path[0], path[^1]);
            transaction.Commit();
            return [id];
        }
        finally
        {
            reference?.Dispose();
        }
    }

    public static int WriteRoutedDuct(Database database, DuctDimensions baseDimensions, IReadOnlyList<Point3d> routePoints)
    {
        if (routePoints.Count < 2)
        {
            return 0;
        }
        if (baseDimensions.Shape == DuctShape.Flexible)
        {
            return WriteFlexibleDuct(database, baseDimensions, routePoints).Length > 0 ? 1 : 0;
        }

        // trimStarts[i] is cut from the segment arriving at vertex i and trimEnds[i] from the
        // segment leaving it; both take the elbow's trim distance.
        var trimStarts = new double[routePoints.Count];
        var trimEnds = new double[routePoints.Count];
        var elbows = new List<ElbowGeometry>();
        // Only interior vertices can get elbows; where none can be built, the trims stay zero and
        // the straights meet at the corner.
        for (var i = 1; i < routePoints.Count - 1; i++)
        {
            if (TryCreateElbowGeometry(database, baseDimensions, routePoints[i - 1], routePoints[i], routePoints[i + 1], out var elbow))
            {
                trimStarts[i] = elbow.TrimDistance;
                trimEnds[i] = elbow.TrimDistance;
                elbows.Add(elbow);
            }
        }

        var created = 0;
        for (var i = 0; i < routePoints.Count - 1; i++)
        {
            var segmentStart = routePoints[i];
            var segmentEnd = routePoints[i + 1];
            var segmentVector = segmentEnd - segmentStart;
            // Repeated consecutive points give zero-length segments, which are skipped.
            if (segmentVector.Length == 0)
            {
                continue;
            }

            var direction = segmentVector.GetNormal();
            // For a 2000-long segment with an elbow trim of 300 at each end, the straight runs
            // from 300 to 1700.
            var start = segmentStart + direction * trimEnds[i];
            var end = segmentEnd - direction * trimStarts[i + 1];
            var length = start.DistanceTo(end);
            if (length <= 0.001)
            {
                continue;
            }

            // The length passed here is in drawing units, but the straight writers recompute the
            // stored length from the two points.
            WriteStraight(database, baseDimensions.ToLength(length), start, end);
            created++;
        }

        // Elbows are written after all straights, each in its own transaction, so a failure
        // partway leaves earlier pieces committed.
        foreach (var elbow in elbows)
        {
            WriteElbowFitting(database, baseDimensions, elbow);
            created++;
        }
        // The count includes every straight written and every elbow attempted.
        return created;
    }

    public static Metadata.DuctMetadata? ReadMetadata(Database database, ObjectId ductId)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        // Without readable metadata, null is returned and the read-only transaction is disposed
        // uncommitted.
        if (transaction.GetObject(ductId, OpenMode.ForRead) is not Entity entity
            || !Metadata.TryRead(entity, out var metadata))
        {
            return null;
        }

        transaction.Commit();
        return metadata;
    }

    public static int WriteConnectors(Database database, ObjectId ductId)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        if (transaction.GetObject(ductId, OpenMode.ForRead) is not Entity entity
            || !Metadata.TryRead(entity, out var metadata))
        {
            return 0;
        }
        var modelSpace = OpenModelSpace(database, transaction);
        EnsureStandardLayers(database, transaction);
        // The marker radius is 3% of the stored length with a floor of 50: a length of 3000 gives
        // 90, and 1000 gives 50.
        var radius = Math.Max(metadata.Length * 0.03, 50.0);
        AppendSphereMarker(modelSpace, transaction, metadata.Start, radius, ConnectorLayerName);
        AppendSphereMarker(modelSpace, transaction, metadata.End, radius, ConnectorLayerName);
        transaction.Commit();
        // One marker is placed at each end, so success always reports 2.
        return 2;
    }

    public static int WriteAllConnectors(Database database)
    {
        // The duct list is gathered before this transaction opens.
        var ducts = ListDucts(database);
        using var transaction = database.TransactionManager.StartTransaction();
        var modelSpace = OpenModelSpace(database, transaction);
        EnsureStandardLayers(database, transaction);
        foreach (var metadata in ducts)
        {
            var radius = Math.Max(metadata.Length * 0.03, 50.0);
            AppendSphereMarker(modelSpace, transaction, metadata.Start, radius, ConnectorLayerName);
            AppendSphereMarker(modelSpace, transaction, metadata.End, radius, ConnectorLayerName);
        }
        transaction.Commit();
        // Two markers per listed duct.
        return ducts.Count * 2;
    }

    /// <summary>
    /// Only model space is scanned, and the scan stops at the first entity found on the connector
    /// layer.
    /// </summary>
    public static bool HasConnectorMarkers(Database database)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        foreach (ObjectId id in modelSpace)
        {
            if (transaction.GetObject(id, OpenMode.ForRead, false) is Entity entity
                && string.Equals(entity.Layer, ConnectorLayerName, StringComparison.OrdinalIgnoreCase))
            {
                transaction.Commit();
                return true;
            }
        }
        transaction.Commit();
        return false;
    }

    /// <summary>
    /// A locked connector layer is unlocked for the erase and locked again before the commit, so
    /// its lock state is preserved.
    /// </summary>
    public static int EraseConnectorMarkers(Database database)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        LayerTableRecord? connectorLayer = null;
        var wasLocked = false;
        if (layerTable.Has(ConnectorLayerName))
        {
            connectorLayer = (LayerTableRecord)transaction.GetObject(layerTable[ConnectorLayerName], OpenMode.ForWrite);
            wasLocked = connectorLayer.IsLocked;
            if (wasLocked)
            {
                connectorLayer.IsLocked = false;
            }
        }
        var modelSpace = OpenModelSpace(database, transaction);
        var erased = 0;
        foreach (ObjectId id in modelSpace)
        {
            if (transaction.GetObject(id, OpenMode.ForRead, false) is Entity entity
                && string.Equals(entity.Layer, ConnectorLayerName, StringComparison.OrdinalIgnoreCase))
            {
                // Opening with forceOpenOnLockedLayer set lets the erase proceed on the layer even
                // while it is locked.
                transaction.GetObject(id, OpenMode.ForWrite, false, true).Erase();
                erased++;
            }
        }
        if (wasLocked && connectorLayer is not null)
        {
            connectorLayer.IsLocked = true;
        }
        transaction.Commit();
        return erased;
    }
}
