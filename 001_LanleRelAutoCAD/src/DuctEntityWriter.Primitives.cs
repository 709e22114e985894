/*
 * Helpers that write duct geometry and support objects into the model space of an AutoCAD drawing.
 * They ensure that layers and the centerline linetype exist, build straight duct solids, outlines
 * and centerlines, draw transition and branch lines, and move existing centerlines and meshes
 * after an edit. Every new entity is appended to model space and then registered with the same
 * transaction through AddNewlyCreatedDBObject. Several methods look up the database's top
 * transaction themselves, so callers must already have one open; UpdateMatchingCenterline and
 * UpdateCircularStraightMesh do nothing when there is none. Layer and linetype names such as
 * CenterlineLayerName are class constants shared by every method here.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

internal static partial class DuctEntityWriter
{
    /// <summary>
    /// Builds a pipe-separated key from service, kind, shape, every size and both endpoints, with
    /// each number rounded to three decimals. Two metadata records whose sizes and points differ by
    /// less than about 0.0005 therefore produce the same key; for example, diameters 199.9996 and
    /// 200.0004 both give 200.
    /// </summary>
    private static string MetadataKey(Metadata.DuctMetadata metadata)
    {
        return string.Join("|",
            metadata.Service,
            metadata.ComponentKind,
            metadata.Shape,
            Round(metadata.Diameter),
            Round(metadata.Width),
            Round(metadata.Height),
            Round(metadata.EndDiameter),
            Round(metadata.EndWidth),
            Round(metadata.EndHeight),
            Round(metadata.Start.X),
            Round(metadata.Start.Y),
            Round(metadata.Start.Z),
            Round(metadata.End.X),
            Round(metadata.End.Y),
            Round(metadata.End.Z));
    }

    /// <summary>
    /// Math.Round with two arguments uses midpoint-to-even rounding, so exact midpoints go to the
    /// even third decimal rather than always away from zero.
    /// </summary>
    private static double Round(double value)
    {
        // Adding zero turns a rounded negative zero into zero, so both give the same text.
        return Math.Round(value, 3) + 0d;
    }

    /// <summary>
    /// Flexible ducts count as round here, so they share the diameter-based width and the round
    /// side of shape transitions.
    /// </summary>
    private static bool IsRound(DuctShape shape)
    {
        return shape is DuctShape.Circular or DuctShape.Flexible;
    }

    /// <summary>
    /// The block table is only read, but model space is opened for write so callers can append
    /// entities to it straight away.
    /// </summary>
    private static BlockTableRecord OpenModelSpace(Database database, Transaction transaction)
    {
        BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);

        return (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
    }

    /// <summary>
    /// Unlike the overload that takes a colour index, this one leaves an existing layer's colour
    /// alone and only forces it visible; a new layer gets default properties apart from its name
    /// and visibility.
    /// </summary>
    private static void EnsureLayer(Database database, Transaction transaction, string name)
    {
        LayerTable layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);

        if (layerTable.Has(name))
        {
            MakeLayerVisible((LayerTableRecord)transaction.GetObject(layerTable[name], OpenMode.ForWrite));
            return;
        }

        // The table was opened for read, and adding a record needs it open for write.
        layerTable.UpgradeOpen();

        using LayerTableRecord layer = new() { Name = name };
        MakeLayerVisible(layer);
        layerTable.Add(layer);
        // Registering the record with the transaction makes it commit or roll back together with
        // the rest of the drawing changes.
        transaction.AddNewlyCreatedDBObject(layer, true);
    }

    /// <summary>
    /// Styles with the default service, as used for the transition and fold lines.
    /// </summary>
    private static void ApplyDuctStyle(Entity entity)
    {
        ApplyDuctStyle(entity, DuctDefaults.Service);
    }

    /// <summary>
    /// Colour index 256 with ByLayer and a ByLayer line weight make the entity's appearance follow
    /// the service layer chosen from the service name.
    /// </summary>
    private static void ApplyDuctStyle(Entity entity, string service)
    {
        entity.Layer = DuctLayerStyle.LayerName(service);
        entity.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256);
        entity.LineWeight = LineWeight.ByLayer;
    }

    /// <summary>
    /// Order matters: the centerline layer must exist before EnsureCenterlineLinetype, which only
    /// assigns the linetype to a layer already present. EnsureLayer also forces that layer visible,
    /// so the stored centerline display setting is applied last, where it can override that.
    /// </summary>
    private static void EnsureStandardLayers(Database database, Transaction transaction)
    {
        DrawingSettingsStore.EnsureDuctLayerTableRecords(database, transaction);
        EnsureLayer(database, transaction, ConnectorLayerName, 1);
        EnsureLayer(database, transaction, TextLayerName, 7);
        EnsureLayer(database, transaction, CenterlineLayerName, 7);
        EnsureCenterlineLinetype(database, transaction);
        DuctDisplayService.ApplyCenterlineVisibility(database, transaction, DrawingSettingsStore.ReadDuctDisplaySettings(database).CircularCenterline);
    }

    /// <summary>
    /// On every call an existing layer gets its ACI colour reset and is made visible, so a user's
    /// changes to colour or visibility on these layers are undone.
    /// </summary>
    private static void EnsureLayer(Database database, Transaction transaction, string name, short colorIndex)
    {
        LayerTable layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (layerTable.Has(name))
        {
            LayerTableRecord layer = (LayerTableRecord)transaction.GetObject(layerTable[name], OpenMode.ForWrite);
            layer.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex);
            MakeLayerVisible(layer);
            return;
        }

        layerTable.UpgradeOpen();
        using LayerTableRecord newLayer = new()
        {
            Name = name,
            Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex),
        };
        MakeLayerVisible(newLayer);
        layerTable.Add(newLayer);
        transaction.AddNewlyCreatedDBObject(newLayer, true);
    }

    /// <summary>
    /// Turns the layer on, thaws it, unlocks it, unhides it and makes it plottable. Callers run
    /// this on existing layers as well as new ones.
    /// </summary>
    private static void MakeLayerVisible(LayerTableRecord layer)
    {
        layer.IsOff = false;
        layer.IsFrozen = false;
        layer.IsLocked = false;
        layer.IsHidden = false;
        layer.IsPlottable = true;
    }

    /// <summary>
    /// Tries the three linetype files in the order listed and stops at the first load that
    /// succeeds. A file that fails to load is skipped silently, so when none supplies the linetype
    /// the method ends with no error and the layer's linetype is left unchanged.
    /// </summary>
    private static void EnsureCenterlineLinetype(Database database, Transaction transaction)
    {
        LinetypeTable linetypeTable = (LinetypeTable)transaction.GetObject(database.LinetypeTableId, OpenMode.ForRead);
        if (!linetypeTable.Has(CenterlineLinetypeName))
        {
            foreach (string fileName in new[] { "acad.lin", "acadiso.lin", "Ralnebex.lin" })
            {
                try
                {
                    database.LoadLineTypeFile(CenterlineLinetypeName, fileName);
                    break;
                }
                catch
                {
                    // Keep searching until a linetype file provides it.
                }
            }
        }

        // Checked again because every load attempt may have failed; without this check the layer
        // would be pointed at a missing linetype.
        if (!linetypeTable.Has(CenterlineLinetypeName))
        {
            return;
        }

        LayerTable layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (layerTable.Has(CenterlineLayerName))
        {
            LayerTableRecord layer = (LayerTableRecord)transaction.GetObject(layerTable[CenterlineLayerName], OpenMode.ForWrite);
            layer.LinetypeObjectId = linetypeTable[CenterlineLinetypeName];
        }
    }

    /// <summary>
    /// CreateFrustum builds the cylinder centred on the origin with its height along Z. A quarter
    /// turn about Y lays that height along X, and TransformFromLocalXAxis then aims X along the
    /// duct axis and moves the origin to the midpoint. The solid's length comes from
    /// dimensions.Length, not from the distance between start and end.
    /// </summary>
    private static Solid3d CreateCircularStraightSolid(DuctDimensions dimensions, Point3d start, Point3d end)
    {
        Vector3d axis = (end - start).GetNormal();
        Point3d center = start + axis * (dimensions.Length / 2);
        double radius = dimensions.Diameter / 2;
        Solid3d solid = new();
        solid.CreateFrustum(dimensions.Length, radius, radius, radius);
        CleanSolidDisplay(solid);
        solid.TransformBy(Matrix3d.Rotation(Math.PI / 2, Vector3d.YAxis, Point3d.Origin));
        solid.TransformBy(TransformFromLocalXAxis(axis, center));
        return solid;
    }

    /// <summary>
    /// CreateBox is centred on the origin with length on X, width on Y and height on Z, so no
    /// pre-rotation is needed. After the transform, the width lies on the frame's horizontal side
    /// axis and the height on its up axis.
    /// </summary>
    private static Solid3d CreateRectangularStraightSolid(DuctDimensions dimensions, Point3d start, Point3d end)
    {
        Vector3d axis = (end - start).GetNormal();
        Point3d center = start + axis * (dimensions.Length / 2);
        Solid3d solid = new();
        solid.CreateBox(dimensions.Length, dimensions.Width, dimensions.Height);
        CleanSolidDisplay(solid);
        solid.TransformBy(TransformFromLocalXAxis(axis, center));
        return solid;
    }

    /// <summary>
    /// Builds a frame whose X is the direction, centred at center. Z is used as up unless the
    /// direction lies within about 11.5 degrees of vertical (a dot product above 0.98), where the
    /// cross product would be unstable, so Y is used instead. Example: a direction along X gives
    /// planeY = Z×X = Y and up = X×Y = Z, so the result is a pure move to center.
    /// </summary>
    private static Matrix3d TransformFromLocalXAxis(Vector3d direction, Point3d center)
    {
        Vector3d up = Vector3d.ZAxis;
        if (Math.Abs(direction.DotProduct(up)) > 0.98)
        {
            up = Vector3d.YAxis;
        }

        Vector3d planeY = up.CrossProduct(direction).GetNormal();
        // Recomputing up from direction and planeY makes the three axes exactly perpendicular,
        // even when the first up was not.
        up = direction.CrossProduct(planeY).GetNormal();
        return Matrix3d.AlignCoordinateSystem(
            Point3d.Origin,
            Vector3d.XAxis,
            Vector3d.YAxis,
            Vector3d.ZAxis,
            center,
            direction,
            planeY,
            up);
    }

    /// <summary>
    /// Looks for a Line on the centerline layer whose ends match the old segment within 0.001, in
    /// either orientation, and moves only the first match found. A line drawn End to Start keeps
    /// that orientation: its start point becomes newEnd.
    /// </summary>
    private static void UpdateMatchingCenterline(Database database, Point3d oldStart, Point3d oldEnd, Point3d newStart, Point3d newEnd)
    {
        Transaction? transaction = database?.TransactionManager.TopTransaction;
        if (database == null || transaction == null)
        {
            return;
        }

        BlockTable blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId id in (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead))
        {
            // Testing the object's class from its id first avoids opening every model-space entity
            // just to discover that it is not a line.
            if (!id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Line))))
            {
                continue;
            }

            if (transaction.GetObject(id, OpenMode.ForRead, false) is not Line candidate)
            {
                continue;
            }

            // The layer name is compared without regard to case.
            if (!string.Equals(candidate.Layer, CenterlineLayerName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            bool sameDirection = SamePoint(candidate.StartPoint, oldStart) && SamePoint(candidate.EndPoint, oldEnd);
            bool sameReversed = SamePoint(candidate.StartPoint, oldEnd) && SamePoint(candidate.EndPoint, oldStart);
            if (!sameDirection && !sameReversed)
            {
                continue;
            }

            candidate.UpgradeOpen();
            candidate.StartPoint = sameDirection ? newStart : newEnd;
            candidate.EndPoint = sameDirection ? newEnd : newStart;
            ApplyCenterlineLinetype(candidate);
            return;
        }
    }

    /// <summary>
    /// The tolerance is the straight-line distance in drawing units, not a separate check on each
    /// coordinate.
    /// </summary>
    internal static bool SamePoint(Point3d first, Point3d second)
    {
        return first.DistanceTo(second) <= 0.001;
    }

    /// <summary>
    /// Rewrites the first 32 vertices of a polyface mesh as two rings of 16 around the axis. Ring 0
    /// lies at start and ring 1 at the axis length, and the frame's origin is start, not the
    /// midpoint. Example: vertex 20 is ring 1, column 4, at angle π/2, so it lands on (length, 0,
    /// radius) in the local frame, on the up side. The result is true only when exactly 32 vertices
    /// were placed; with fewer it is false, although the vertices already visited have been moved.
    /// </summary>
    private static bool UpdateCircularStraightMesh(PolyFaceMesh mesh, DuctDimensions dimensions, Point3d start, Point3d end)
    {
        Transaction? transaction = mesh.Database?.TransactionManager.TopTransaction;
        if (transaction == null)
        {
            return false;
        }

        Vector3d axis = end - start;
        if (axis.Length <= 0.001)
        {
            return false;
        }

        Matrix3d transform = TransformFromLocalXAxis(axis.GetNormal(), start);
        double radius = dimensions.Diameter / 2;
        int index = 0;
        foreach (ObjectId vertexId in mesh)
        {
            if (index >= 32)
            {
                break;
            }

            // Ids that do not open as face vertices are skipped without advancing the index, so
            // only real vertices use up the 32 slots.
            if (transaction.GetObject(vertexId, OpenMode.ForWrite, false) is not PolyFaceMeshVertex vertex)
            {
                continue;
            }

            int ring = index / 16;
            int column = index % 16;
            double angle = 2 * Math.PI * column / 16;
            double localX = ring == 0 ? 0 : axis.Length;
            vertex.Position = new Point3d(localX, Math.Cos(angle) * radius, Math.Sin(angle) * radius).TransformBy(transform);
            index++;
        }

        return index == 32;
    }

    /// <summary>
    /// The sphere is centred on the point with a diameter of size and is placed on the given layer,
    /// with colour and line weight left at their defaults.
    /// </summary>
    private static void AppendSphereMarker(BlockTableRecord modelSpace, Transaction transaction, Point3d point, double size, string layerName)
    {
        using Solid3d solid = new();
        solid.CreateSphere(size / 2);
        solid.TransformBy(Matrix3d.Displacement(point - Point3d.Origin));
        solid.Layer = layerName;
        modelSpace.AppendEntity(solid);
        transaction.AddNewlyCreatedDBObject(solid, true);
    }

    private static ObjectId AppendCenterline(BlockTableRecord modelSpace, Transaction transaction, Point3d start, Point3d end)
    {
        using Line line = new(start, end)
        {
            Layer = CenterlineLayerName,
            Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256),
        };
        // The line is not yet in a database here, so ApplyCenterlineLinetype checks the working
        // database for the linetype.
        ApplyCenterlineLinetype(line);
        ObjectId lineId = modelSpace.AppendEntity(line);
        transaction.AddNewlyCreatedDBObject(line, true);
        return lineId;
    }

    /// <summary>
    /// Skips spans of 1 mm or less. The outlet length is min(45% of span, max(0.75 × outlet
    /// diameter, 50 mm)). With a one-to-one millimetre conversion, a 400 span and a 200 primary
    /// size give max(150, 50) = 150, then min(180, 150) = 150, so the carrier runs the last 150
    /// units up to end along the PlanNormal direction.
    /// </summary>
    private static void AppendBranchOutletCarrier(
        BlockTableRecord modelSpace,
        Transaction transaction,
        Database database,
        string service,
        DuctDimensions dimensions,
        Point3d start,
        Point3d end,
        Vector3d outletAxis)
    {
        Vector3d span = end - start;
        if (span.Length <= DrawingUnitConverter.MillimetersToDrawing(database, 1))
        {
            return;
        }

        Vector3d direction = PlanNormal(outletAxis, span);
        double outletDiameter = DrawingUnitConverter.MillimetersToDrawing(database, dimensions.PrimarySize);
        double outletLength = Math.Min(
            span.Length * 0.45,
            Math.Max(outletDiameter * 0.75, DrawingUnitConverter.MillimetersToDrawing(database, 50)));
        Point3d trunkEnd = end - direction * outletLength;

        using Line line = new(trunkEnd, end)
        {
            Layer = CenterlineLayerName,
            Visible = false,
        };
        ObjectId lineId = modelSpace.AppendEntity(line);
        transaction.AddNewlyCreatedDBObject(line, true);
        AttachBranchOutletMetadata(transaction, database, lineId, service, dimensions.ToLength(DrawingUnitConverter.DrawingToMillimeters(database, outletLength)), trunkEnd, end);
    }

    private static void AttachBranchOutletMetadata(
        Transaction transaction,
        Database database,
        ObjectId entityId,
        string service,
        DuctDimensions dimensions,
        Point3d start,
        Point3d end)
    {
        // Metadata is attached only when the id opens as an entity; the same dimensions serve as
        // both the start and end size.
        if (transaction.GetObject(entityId, OpenMode.ForWrite, false) is Entity entity)
        {
            Metadata.Attach(
                transaction,
                database,
                entity,
                service,
                "BranchOutlet",
                dimensions,
                dimensions,
                start,
                end);
        }
    }

    /// <summary>
    /// For rectangular to round, two lines run from the start corners to the end centre, and two
    /// half-lines across the round end's width. For round to rectangular the pattern is mirrored.
    /// Any other pair of shapes draws nothing.
    /// </summary>
    private static void AppendShapeTransitionFoldLines(
        BlockTableRecord modelSpace,
        Transaction transaction,
        DuctDimensions fromDimensions,
        DuctDimensions toDimensions,
        Point3d start,
        Point3d end,
        double startHalfWidth,
        double endHalfWidth,
        Vector3d lateral)
    {
        if (fromDimensions.Shape == DuctShape.Rectangular && IsRound(toDimensions.Shape))
        {
            AppendDuctLine(modelSpace, transaction, start + lateral * startHalfWidth, end);
            AppendDuctLine(modelSpace, transaction, start - lateral * startHalfWidth, end);
            AppendDuctLine(modelSpace, transaction, end, end + lateral * endHalfWidth);
            AppendDuctLine(modelSpace, transaction, end, end - lateral * endHalfWidth);
            return;
        }

        if (IsRound(fromDimensions.Shape) && toDimensions.Shape == DuctShape.Rectangular)
        {
            AppendDuctLine(modelSpace, transaction, start, end + lateral * endHalfWidth);
            AppendDuctLine(modelSpace, transaction, start, end - lateral * endHalfWidth);
            AppendDuctLine(modelSpace, transaction, start + lateral * startHalfWidth, start);
            AppendDuctLine(modelSpace, transaction, start - lateral * startHalfWidth, start);
        }
    }

    /// <summary>
    /// Draws the diagonals across a rectangular transition. AsymmetricRight drops the
    /// startLeft-to-endRight diagonal and AsymmetricLeft drops the other one; any other reducer
    /// type gets both, forming an X.
    /// </summary>
    private static void AppendRectangularHeightTransitionLines(
        BlockTableRecord modelSpace,
        Transaction transaction,
        Point3d start,
        Point3d end,
        double startHalfWidth,
        double endHalfWidth,
        Vector3d lateral,
        DuctReducerType reducerType)
    {
        Point3d startRight = start + lateral * startHalfWidth;
        Point3d startLeft = start - lateral * startHalfWidth;
        Point3d endRight = end + lateral * endHalfWidth;
        Point3d endLeft = end - lateral * endHalfWidth;
        if (reducerType != DuctReducerType.AsymmetricRight)
        {
            AppendDuctLine(modelSpace, transaction, startLeft, endRight);
        }

        if (reducerType != DuctReducerType.AsymmetricLeft)
        {
            AppendDuctLine(modelSpace, transaction, startRight, endLeft);
        }
    }

    /// <summary>
    /// Fold and transition lines always take the default service style, whatever the surrounding
    /// duct's service is.
    /// </summary>
    private static void AppendDuctLine(BlockTableRecord modelSpace, Transaction transaction, Point3d start, Point3d end)
    {
        using Line line = new(start, end);
        ApplyDuctStyle(line);
        modelSpace.AppendEntity(line);
        transaction.AddNewlyCreatedDBObject(line, true);
    }

    private static ObjectId AppendYBranchCenterline(
        BlockTableRecord modelSpace,
        Transaction transaction,
        Point3d start,
        Point3d end,
        Vector3d bowDirection)
    {
        using Polyline polyline = new()
        {
            Layer = CenterlineLayerName,
            Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256),
        };
        Vector3d controlBias = PlanNormal(bowDirection, Vector3d.XAxis);
        // The control point is the chord midpoint pushed one full chord length along the bias
        // direction, and BulgeToward derives the first vertex's bulge from it. The second vertex's
        // zero bulge ends the open polyline.
        Point3d control = start + (end - start) * 0.5 + controlBias * start.DistanceTo(end);
        AddVertex(polyline, 0, start, BulgeToward(start, end, control, 0.41421356237));
        AddVertex(polyline, 1, end, 0);
        ApplyCenterlineLinetype(polyline);
        ObjectId centerlineId = modelSpace.AppendEntity(polyline);
        transaction.AddNewlyCreatedDBObject(polyline, true);
        return centerlineId;
    }

    private static ObjectId[] AppendStraightDuct(
        BlockTableRecord modelSpace,
        Transaction transaction,
        Database database,
        Metadata.DuctMetadata source,
        DuctDimensions dimensions,
        Point3d start,
        Point3d end)
    {
        // Ducts 1 mm long or shorter are not drawn, and the empty array tells the caller nothing
        // was added.
        if (start.DistanceTo(end) <= DrawingUnitConverter.MillimetersToDrawing(database, 1))
        {
            return [];
        }

        // The half width is the diameter for round and flexible shapes and the width for rectangular
        // ones, converted from millimetres to drawing units.
        double halfWidth = DrawingUnitConverter.MillimetersToDrawing(
            database,
            IsRound(dimensions.Shape) ? dimensions.Diameter : dimensions.Width) / 2;

        // The stored length is in millimetres in any drawing unit.
        DuctDimensions stored = dimensions.ToLength(DrawingUnitConverter.DrawingToMillimeters(database, dimensions.Length));
        using Polyline outline = CreateStraightOutline(start, end, halfWidth, halfWidth);
        ApplyDuctStyle(outline, source.Service);
        ObjectId outlineId = modelSpace.AppendEntity(outline);
        transaction.AddNewlyCreatedDBObject(outline, true);
        Metadata.Attach(
            transaction,
            database,
            outline,
            source.Service,
            "Straight",
            stored,
            stored,
            start,
            end);

        // Only circular ducts get a centerline; flexible ducts, though treated as round for width,
        // return just the outline.
        if (dimensions.Shape == DuctShape.Circular)
        {
            // The centerline id follows the outline id, so callers can rely on index 0 being the
            // outline.
            ObjectId centerlineId = AppendCenterline(
                modelSpace,
                transaction,
                start,
                end);
            return [outlineId, centerlineId];
        }

        return [outlineId];
    }

    /// <summary>
    /// Draws the elbow's centreline arc from Start to End about Center on the centreline layer, as
    /// one Arc (the kind the resize editor finds and scales with its elbow).
    /// </summary>
    private static ObjectId AppendCenterlineArc(BlockTableRecord modelSpace, Transaction transaction, ElbowGeometry elbow, int segments)
    {
        // GetAngleTo with Z as the reference axis gives angles from 0 to 2π measured
        // counter-clockwise from X, so the arc always lies in the XY plane of its centre. Example:
        // a clockwise bend from π/2 to 0 is drawn as the arc from 0 to π/2, a quarter circle
        // rather than three quarters.
        double from = Vector3d.XAxis.GetAngleTo(elbow.Start - elbow.Center, Vector3d.ZAxis);
        double to = Vector3d.XAxis.GetAngleTo(elbow.End - elbow.Center, Vector3d.ZAxis);
        // An arc runs counter-clockwise from its start angle, so a clockwise bend is drawn End to Start.
        bool counterClockwise = elbow.SignedAngle * elbow.BendNormal.Z >= 0;
        using Arc arc = new(elbow.Center, elbow.Center.DistanceTo(elbow.Start), counterClockwise ? from : to, counterClockwise ? to : from)
        {
            Layer = CenterlineLayerName,
            Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256),
        };
        ApplyCenterlineLinetype(arc);
        ObjectId arcId = modelSpace.AppendEntity(arc);
        transaction.AddNewlyCreatedDBObject(arc, true);
        return arcId;
    }

    /// <summary>
    /// Gives an entity the dash-dot centreline linetype at the centreline scale. The entity is
    /// usually not yet in the drawing, so the linetype is looked up in the working database; when
    /// no linetype file supplied it, the entity keeps its linetype and only takes the scale.
    /// </summary>
    private static void ApplyCenterlineLinetype(Entity entity)
    {
        Database? database = entity.Database ?? HostApplicationServices.WorkingDatabase;
        Transaction? transaction = database?.TransactionManager.TopTransaction;
        if (transaction != null
            && ((LinetypeTable)transaction.GetObject(database!.LinetypeTableId, OpenMode.ForRead)).Has(CenterlineLinetypeName))
        {
            entity.Linetype = CenterlineLinetypeName;
        }

        // The scale is set even when the linetype was not found, so a linetype loaded later shows
        // at the centreline scale.
        entity.LinetypeScale = CenterlineLinetypeScale;
    }

    /// <summary>
    /// Keeps no construction history on a modelled solid, so only its final shape is shown.
    /// </summary>
    private static void CleanSolidDisplay(Solid3d solid)
    {
        solid.RecordHistory = false;
        solid.ShowHistory = false;
    }
}
