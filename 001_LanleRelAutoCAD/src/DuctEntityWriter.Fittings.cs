/*
 * Writes duct fittings into the model space of an AutoCAD database: elbow markers and outlines, Y,
 * T and L branches, branch connectors and necks, and it also erases entities. Each method that
 * draws opens its own transaction, opens model space, ensures the standard layers, builds
 * polylines and lines in drawing units, appends them, attaches duct metadata and commits. Sizes
 * arrive in millimetres and pass through DrawingUnitConverter before they become geometry, and
 * lengths go back to millimetres before they are stored in metadata. Branch connectors try a
 * cross-shape neck first, then the circular or rectangular branch helpers, and fall back to a
 * square marker.
 */
using LanleRel.Core.Ducts;
using LanleRel.Core.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace LanleRel.AutoCAD;

internal static partial class DuctEntityWriter
{
    /// <summary>
    /// Draws a symbolic elbow rather than a sized outline: a sphere marker at the corner, two short
    /// legs toward the neighbouring points and a text label. All of them go on the layer of the
    /// default service, whatever service the duct uses.
    /// </summary>
    public static void WriteElbowMarker(
        Database database,
        DuctDimensions dimensions,
        Point3d previous,
        Point3d corner,
        Point3d next)
    {
        using Transaction transaction = database.TransactionManager.StartTransaction();
        BlockTableRecord modelSpace = OpenModelSpace(database, transaction);
        EnsureStandardLayers(database, transaction);

        // The marker scales with the duct but never drops below 75 mm, so small ducts still get a
        // visible marker; a 400 duct gives 140 mm, converted to drawing units.
        double markerLength = DrawingUnitConverter.MillimetersToDrawing(database, Math.Max(dimensions.PrimarySize * 0.35, 75.0));
        string layerName = DuctLayerStyle.LayerName(DuctDefaults.Service);
        AppendSphereMarker(modelSpace, transaction, corner, markerLength, layerName);

        using Line previousLeg = new(corner, MoveToward(corner, previous, markerLength));
        // Each leg is markerLength long. If previous or next coincides with the corner, MoveToward
        // returns the corner itself, so that leg has zero length.
        previousLeg.Layer = layerName;
        modelSpace.AppendEntity(previousLeg);
        transaction.AddNewlyCreatedDBObject(previousLeg, true);

        using Line nextLeg = new(corner, MoveToward(corner, next, markerLength));
        nextLeg.Layer = layerName;
        modelSpace.AppendEntity(nextLeg);
        transaction.AddNewlyCreatedDBObject(nextLeg, true);

        using DBText label = new()
        {
            Position = corner + Vector3d.ZAxis * (markerLength * 0.65),
            Height = DrawingUnitConverter.MillimetersToDrawing(database, Math.Max(dimensions.PrimarySize * 0.18, 60.0)),
            TextString = dimensions.Shape == DuctShape.Circular ? "CIRC ELBOW" : "RECT ELBOW",
            Layer = layerName
        };
        // The label sits above the corner along Z, at 0.65 of the marker length; a 140 mm marker
        // puts it 91 mm up. Its height is never below 60 mm, so a 400 duct gives 72 mm. The text
        // depends only on whether the shape is circular.
        modelSpace.AppendEntity(label);
        transaction.AddNewlyCreatedDBObject(label, true);

        // Until this commit the appended entities are only pending in the transaction.
        transaction.Commit();
    }

    /// <summary>
    /// Draws an elbow outline from precomputed geometry and returns the ids it created. The outline
    /// width comes from the diameter for circular ducts and from the width otherwise. Metadata
    /// records both ends with the same dimensions, because the size does not change through the
    /// bend; only the length, the arc length, is set.
    /// </summary>
    public static ObjectId[] WriteElbowFitting(
        Database database,
        DuctDimensions dimensions,
        ElbowGeometry elbow)
    {
        using Transaction transaction = database.TransactionManager.StartTransaction();
        BlockTableRecord modelSpace = OpenModelSpace(database, transaction);
        EnsureStandardLayers(database, transaction);
        var objectIds = new List<ObjectId>();
        // The arc length, in millimetres.
        DuctDimensions stored = dimensions.ToLength(DrawingUnitConverter.DrawingToMillimeters(database, elbow.ArcLength));

        // Only circular elbows get a centerline arc, so they return two ids and rectangular elbows
        // return one.
        if (dimensions.Shape == DuctShape.Circular)
        {
            using Polyline outline = CreateElbowOutline(DrawingUnitConverter.MillimetersToDrawing(database, dimensions.Diameter), elbow);
            ApplyDuctStyle(outline);
            objectIds.Add(modelSpace.AppendEntity(outline));
            transaction.AddNewlyCreatedDBObject(outline, true);
            // The arc id is added after the outline id. Callers that erase or track the result see
            // the outline first.
            objectIds.Add(AppendCenterlineArc(modelSpace, transaction, elbow, 5));
            // Metadata is attached to the outline only, not to the centerline arc.
            Metadata.Attach(transaction, database, outline, "Elbow", stored, stored, elbow.Start, elbow.End);
        }
        else
        {
            using Polyline outline = CreateElbowOutline(DrawingUnitConverter.MillimetersToDrawing(database, dimensions.Width), elbow);
            ApplyDuctStyle(outline);
            objectIds.Add(modelSpace.AppendEntity(outline));
            transaction.AddNewlyCreatedDBObject(outline, true);
            Metadata.Attach(transaction, database, outline, "Elbow", stored, stored, elbow.Start, elbow.End);
        }

        transaction.Commit();
        return objectIds.ToArray();
    }

    /// <summary>
    /// Convenience overload that builds the elbow geometry from three points. When
    /// TryCreateElbowGeometry fails, nothing is drawn and false is returned. The ids from the inner
    /// call are discarded.
    /// </summary>
    public static bool WriteElbowFitting(
        Database database,
        DuctDimensions dimensions,
        Point3d previous,
        Point3d corner,
        Point3d next)
    {
        if (!TryCreateElbowGeometry(database, dimensions, previous, corner, next, out ElbowGeometry elbow))
        {
            return false;
        }

        WriteElbowFitting(database, dimensions, elbow);
        return true;
    }


    /// <summary>
    /// Builds the Y branch in a local frame with its origin at the inlet and sizes in millimetres.
    /// The body is then scaled and moved into place, and the outlet points go through World so they
    /// match it.
    /// </summary>
    public static void WriteYBranchFitting(
        Database database,
        Metadata.DuctMetadata parent,
        Point3d inletPoint,
        Vector3d inletDirection,
        DuctDimensions firstOutlet,
        DuctDimensions secondOutlet)
    {
        using Transaction transaction = database.TransactionManager.StartTransaction();
        BlockTableRecord modelSpace = OpenModelSpace(database, transaction);
        EnsureStandardLayers(database, transaction);

        // The forward direction comes from the inlet direction through PlanNormal. The parent's
        // axis, itself passed through PlanNormal with the X axis, is the second argument.
        Vector3d forward = PlanNormal(inletDirection, PlanNormal(parent.End - parent.Start, Vector3d.XAxis));
        double unitScale = DrawingUnitConverter.Scale(database);
        // The normal is forward turned 90° anticlockwise about Z, so the first outlet lies to the
        // left of travel and the second to the right, along secondNormal.
        Vector3d normal = forward.RotateBy(Math.PI / 2.0, Vector3d.ZAxis).GetNormal();
        Vector3d secondNormal = -normal;
        // Maps a layout point into the drawing by scaling its offset from the origin and adding it
        // to the inlet. With a scale of 0.001, a point 500 from the origin lands 0.5 drawing units
        // from the inlet.
        Point3d World(Point3d point) =>
            inletPoint + (point - Point3d.Origin) * unitScale;

        // Circular ducts use the diameter wherever the layout asks for a width or a height, so
        // round outlets are treated as square.
        double parentHalf = (parent.Shape == DuctShape.Circular ? parent.Diameter : parent.Width) / 2;
        double firstWidth = firstOutlet.Shape == DuctShape.Circular ? firstOutlet.Diameter : firstOutlet.Width;
        double secondWidth = secondOutlet.Shape == DuctShape.Circular ? secondOutlet.Diameter : secondOutlet.Width;
        var layout = CreateRectangularYBranchLayout(
            Point3d.Origin, forward, parentHalf, normal, firstWidth,
            firstOutlet.Shape == DuctShape.Circular ? firstWidth : firstOutlet.Height,
            secondWidth,
            secondOutlet.Shape == DuctShape.Circular ? secondWidth : secondOutlet.Height);
        Point3d outletCenter = World(layout.OutletCenter);
        Point3d firstOutletPoint = World(layout.FirstOutletPoint);
        Point3d secondOutletPoint = World(layout.SecondOutletPoint);

        using Polyline body = CreateRectangularYBranchOutline(
            Point3d.Origin, forward, parentHalf,
            normal, firstWidth / 2.0, layout.FirstOutletPoint,
            secondWidth / 2.0, layout.SecondOutletPoint,
            layout.InnerFilletRadius);
        // Scaling about the origin has to come before the displacement. In the reverse order the
        // inlet offset would be scaled as well.
        body.TransformBy(Matrix3d.Scaling(unitScale, Point3d.Origin));
        body.TransformBy(Matrix3d.Displacement(inletPoint - Point3d.Origin));
        ApplyDuctStyle(body, parent.Service);
        modelSpace.AppendEntity(body);
        transaction.AddNewlyCreatedDBObject(body, true);

        // The carriers take the outlet dimensions with their length set to the straight distance
        // from the inlet to each outlet point.
        AppendBranchOutletCarrier(modelSpace, transaction, database, parent.Service, firstOutlet.ToLength(inletPoint.DistanceTo(firstOutletPoint)), inletPoint, firstOutletPoint, normal);
        AppendBranchOutletCarrier(modelSpace, transaction, database, parent.Service, secondOutlet.ToLength(inletPoint.DistanceTo(secondOutletPoint)), inletPoint, secondOutletPoint, secondNormal);
        // Only the first outlet goes into the metadata. The inlet length is the
        // inlet-to-outlet-centre distance converted to millimetres.
        Metadata.Attach(transaction, database, body, parent.Service, "Branch",
            parent.ToDimensions(DrawingUnitConverter.DrawingToMillimeters(database, inletPoint.DistanceTo(outletCenter))), firstOutlet.ToLength(DrawingUnitConverter.DrawingToMillimeters(database, inletPoint.DistanceTo(firstOutletPoint))),
            inletPoint, firstOutletPoint);

        transaction.Commit();
    }


    /// <summary>
    /// Draws a circular tee as one closed outline: a stem as wide as the parent runs forward from
    /// the inlet, then a cross arm reaches out to both sides. Outlet carriers and centerlines are
    /// added for the arm and the stem. Any parent that is not circular throws before any
    /// transaction starts.
    /// </summary>
    public static void WriteCircularTBranchFitting(Database database, Metadata.DuctMetadata parent, Point3d inletPoint, Vector3d inletDirection)
    {
        if (parent.Shape != DuctShape.Circular)
        {
            throw new InvalidOperationException("T Branch requires a circular duct.");
        }

        // The diameter is floored at 1 mm, so a zero diameter still yields geometry. The arm's
        // half-thickness equals the stem radius.
        double parentDiameter = Math.Max(parent.Diameter, 1.0);
        double parentDrawingDiameter = DrawingUnitConverter.MillimetersToDrawing(database, parentDiameter);
        double outletRadius = parentDrawingDiameter / 2.0;
        // The parent-axis argument here is built with the Y axis, unlike the Y branch, which uses
        // the X axis.
        Vector3d forward = PlanNormal(inletDirection, PlanNormal(parent.End - parent.Start, Vector3d.YAxis));
        Vector3d side = forward.RotateBy(Math.PI / 2.0, Vector3d.ZAxis).GetNormal();
        Point3d World(double sideOffset, double forwardOffset) => inletPoint + side * sideOffset + forward * forwardOffset;

        // The junction sits at least 1.25 diameters or 100 mm ahead, and each arm reaches at least
        // 1.5 diameters or 150 mm to the side. For a 200 mm duct that gives a junction 250 mm
        // ahead and outlets 300 mm either side.
        double junctionDistance = Math.Max(parentDrawingDiameter * 1.25, DrawingUnitConverter.MillimetersToDrawing(database, 100.0));
        double crossArmHalf = Math.Max(parentDrawingDiameter * 1.5, DrawingUnitConverter.MillimetersToDrawing(database, 150.0));
        Point3d outletBase = inletPoint + forward * junctionDistance;
        Point3d firstOutlet = outletBase + side * crossArmHalf;
        Point3d secondOutlet = outletBase - side * crossArmHalf;

        using Transaction transaction = database.TransactionManager.StartTransaction();
        BlockTableRecord modelSpace = OpenModelSpace(database, transaction);
        EnsureStandardLayers(database, transaction);

        using Polyline body = new() { Closed = true, Elevation = inletPoint.Z };
        // The vertices go from the stem base, up its right side, out to the right arm end, across
        // the far edge to the left arm end and back down the left side of the stem.
        Point3d[] bodyPoints =
        [
            World(-outletRadius, 0), World(outletRadius, 0),
            World(outletRadius, junctionDistance - outletRadius), World(crossArmHalf, junctionDistance - outletRadius),
            World(crossArmHalf, junctionDistance + outletRadius), World(-crossArmHalf, junctionDistance + outletRadius),
            World(-crossArmHalf, junctionDistance - outletRadius), World(-outletRadius, junctionDistance - outletRadius)
        ];
        for (int index = 0; index < bodyPoints.Length; index++)
        {
            // Only X and Y go into each vertex; the polyline's Elevation supplies the inlet's Z.
            body.AddVertexAt(index, new Point2d(bodyPoints[index].X, bodyPoints[index].Y), 0, 0, 0);
        }
        ApplyDuctStyle(body, parent.Service);
        modelSpace.AppendEntity(body);
        transaction.AddNewlyCreatedDBObject(body, true);

        // Both outlets keep the parent diameter, and their length is the arm half-length in
        // millimetres.
        DuctDimensions outlet = DuctDimensions.Circular(parentDiameter, DrawingUnitConverter.DrawingToMillimeters(database, crossArmHalf));
        AppendBranchOutletCarrier(modelSpace, transaction, database, parent.Service, outlet, inletPoint, firstOutlet, side);
        AppendBranchOutletCarrier(modelSpace, transaction, database, parent.Service, outlet, inletPoint, secondOutlet, -side);
        // One centerline runs up the stem and one spans the arm from the second outlet to the
        // first.
        AppendCenterline(modelSpace, transaction, inletPoint, outletBase);
        AppendCenterline(modelSpace, transaction, secondOutlet, firstOutlet);
        // Metadata records the stem up to the junction as the inlet and the first outlet as the
        // outlet.
        Metadata.Attach(transaction, database, body, parent.Service, "Branch", DuctDimensions.Circular(parentDiameter, DrawingUnitConverter.DrawingToMillimeters(database, junctionDistance)), outlet, inletPoint, firstOutlet);

        transaction.Commit();
    }

    /// <summary>
    /// Draws a rectangular L branch from LBranchLayout vertices. In those vertices X runs across
    /// the duct toward the side outlet and Y runs forward. The flag left mirrors the layout to the
    /// other side, and any parent that is not rectangular throws.
    /// </summary>
    public static void WriteLBranchFitting(Database database, Metadata.DuctMetadata parent, Point3d inlet, Vector3d direction, double straightWidth, double sideWidth, bool left)
    {
        if (parent.Shape is not DuctShape.Rectangular)
        {
            throw new InvalidOperationException("L Branch requires a rectangular duct.");
        }
        double unitScale = DrawingUnitConverter.Scale(database);
        var layout = new LBranchLayout(parent.Width, straightWidth, sideWidth);
        Vector3d forward = PlanNormal(direction, Vector3d.YAxis);
        // Side is forward turned +90° for a left branch and -90° for a right branch.
        Vector3d side = forward.RotateBy(left ? Math.PI / 2 : -Math.PI / 2, Vector3d.ZAxis);
        Point3d World(LanleRel.Core.Geometry.Point3 point) => inlet + side * (point.X * unitScale) + forward * (point.Y * unitScale);

        using Transaction transaction = database.TransactionManager.StartTransaction();
        BlockTableRecord modelSpace = OpenModelSpace(database, transaction);
        EnsureStandardLayers(database, transaction);
        using Polyline body = new Polyline { Closed = true, Elevation = inlet.Z };
        for (int i = 0; i < layout.Vertices.Count; i++)
        {
            var vertex = layout.Vertices[i];
            Point3d p = World(vertex.Point);
            // Mirroring a polyline reverses the sense of its arcs, so the bulge sign is negated
            // for left branches.
            body.AddVertexAt(i, new Point2d(p.X, p.Y), vertex.Bulge * (left ? -1 : 1), 0, 0);
        }
        ApplyDuctStyle(body, parent.Service);
        modelSpace.AppendEntity(body);
        transaction.AddNewlyCreatedDBObject(body, true);

        // The layout depth is in millimetres, as stored.
        double depth = layout.Depth;
        // Both outlets keep the parent height and the layout depth; only their widths differ.
        var straightDimensions = DuctDimensions.Rectangular(straightWidth, parent.Height, depth);
        var sideDimensions = DuctDimensions.Rectangular(sideWidth, parent.Height, depth);
        Point3d straightPort = World(layout.StraightPort);
        Point3d sidePort = World(layout.SidePort);
        // Metadata pairs the parent, cut to the layout depth, with the straight outlet. The side
        // outlet is recorded only through its carrier.
        Metadata.Attach(transaction, database, body, parent.Service, "LBranch", parent.ToDimensions(depth), straightDimensions, inlet, straightPort);
        AppendBranchOutletCarrier(modelSpace, transaction, database, parent.Service, straightDimensions, inlet, straightPort, forward);
        AppendBranchOutletCarrier(modelSpace, transaction, database, parent.Service, sideDimensions, inlet, sidePort, side);
        // The centerline sits across the duct at half the parent width minus the layout's
        // remaining width, and runs forward from the inlet for the inner radius. A 600 parent with
        // 200 remaining puts it 100 toward the side.
        double centerlineOffset = parent.Width / 2.0 - layout.RemainingWidth;
        using Line center = new Line(World(new LanleRel.Core.Geometry.Point3(centerlineOffset, 0, 0)), World(new LanleRel.Core.Geometry.Point3(centerlineOffset, layout.InnerRadius, 0)));
        ApplyDuctStyle(center, parent.Service);
        modelSpace.AppendEntity(center);
        transaction.AddNewlyCreatedDBObject(center, true);

        // The display refresh runs inside the still-open transaction, before the commit.
        DuctDisplayService.Refresh(database, false);
        transaction.Commit();
    }


    /// <summary>
    /// Shorthand connector with no parent id. It uses the default dimensions sized to the parent's
    /// primary size, floored at 1, aims one unit along +Y and uses the default branch type.
    /// </summary>
    public static Point3d WriteBranchConnector(
        Database database,
        Metadata.DuctMetadata parent,
        Point3d branchPoint)
    {
        return WriteBranchConnector(
            database,
            ObjectId.Null,
            parent,
            DuctDefaults.CurrentDimensions(Math.Max(parent.PrimarySize, 1.0)),
            branchPoint,
            branchPoint + Vector3d.YAxis,
            DuctDefaults.BranchType);
    }

    /// <summary>
    /// At a parent end, within 1 mm, it draws a standalone neck that extends the duct outward.
    /// Elsewhere it places a saddle branch perpendicular to the parent, on the side of
    /// branchDirectionPoint.
    /// </summary>
    public static Point3d WriteFlexibleStartNeck(
        Database database,
        ObjectId parentObjectId,
        Metadata.DuctMetadata parent,
        double diameter,
        Point3d branchPoint,
        Point3d branchDirectionPoint)
    {
        double branchDiameter = Math.Max(diameter, 1.0);
        double tolerance = DrawingUnitConverter.MillimetersToDrawing(database, 1.0);
        bool atStart = branchPoint.DistanceTo(parent.Start) <= tolerance;
        bool atEnd = branchPoint.DistanceTo(parent.End) <= tolerance;
        if (atStart || atEnd)
        {
            // At the start only, the direction points from End to Start, out past the start. At
            // the end, or at both ends of a zero-length parent, it points from Start to End.
            Vector3d flexDirection = atStart && !atEnd ? parent.Start - parent.End : parent.End - parent.Start;
            flexDirection = PlanNormal(flexDirection, branchDirectionPoint - branchPoint);
            return WriteFlexibleComponentNeck(
                database,
                parent.Service,
                branchDiameter,
                branchPoint,
                branchPoint + flexDirection);
        }

        Vector3d direction = PlanNormal(parent.End - parent.Start, Vector3d.XAxis);
        // The left perpendicular of the parent axis is flipped when the requested direction lies
        // on the other side.
        Vector3d normal = PlanNormal(new Vector3d(-direction.Y, direction.X, 0.0), Vector3d.YAxis);
        if ((branchDirectionPoint - branchPoint).DotProduct(normal) < 0.0)
        {
            normal = -normal;
        }

        // The outlet is placed at the larger of the branch diameter and the parent's primary size,
        // so a 150 branch on a 400 duct ends 400 mm out.
        double outletOffset = Math.Max(branchDiameter, Math.Max(parent.PrimarySize, 1.0));
        Point3d outletPoint = branchPoint + normal * DrawingUnitConverter.MillimetersToDrawing(database, outletOffset);
        // The branch is circular, with its length equal to its diameter.
        return WriteBranchConnector(
            database,
            parentObjectId,
            parent,
            DuctDimensions.Circular(branchDiameter, branchDiameter),
            branchPoint,
            outletPoint,
            DuctBranchType.Saddle);
    }

    /// <summary>
    /// Draws an open neck of the default neck length from the surface point toward the direction
    /// point and returns the outlet end for the next connection.
    /// </summary>
    public static Point3d WriteFlexibleComponentNeck(
        Database database,
        string service,
        double diameter,
        Point3d surfacePoint,
        Point3d flexDirectionPoint)
    {
        double branchDiameter = Math.Max(diameter, 1.0);
        Vector3d branchAxis = PlanNormal(flexDirectionPoint - surfacePoint, Vector3d.XAxis);
        double radius = DrawingUnitConverter.MillimetersToDrawing(database, branchDiameter) / 2.0;
        double neckLengthDrawing = DrawingUnitConverter.MillimetersToDrawing(database, FittingDefaults.NeckLength);
        Point3d outletPoint = surfacePoint + branchAxis * neckLengthDrawing;

        using Transaction transaction = database.TransactionManager.StartTransaction();
        BlockTableRecord modelSpace = OpenModelSpace(database, transaction);
        EnsureStandardLayers(database, transaction);
        using Polyline outline = CreateOpenNeckOutline(surfacePoint, outletPoint, radius);
        ApplyDuctStyle(outline, service);
        modelSpace.AppendEntity(outline);
        transaction.AddNewlyCreatedDBObject(outline, true);
        // The stored length is measured back from the drawn points and converted to millimetres.
        DuctDimensions neckDimensions = DuctDimensions.Circular(branchDiameter, DrawingUnitConverter.DrawingToMillimeters(database, surfacePoint.DistanceTo(outletPoint)));
        Metadata.Attach(transaction, database, outline, service, "Branch", neckDimensions, neckDimensions, surfacePoint, outletPoint);
        transaction.Commit();
        return outletPoint;
    }

    /// <summary>
    /// Tries a cross-shape neck first; it commits its own transaction and returns early. Otherwise
    /// the branch shape is forced to match the parent, and circular and rectangular pairs go to
    /// their helpers. Any other pair gets a marker.
    /// </summary>
    public static Point3d WriteBranchConnector(
        Database database,
        ObjectId parentObjectId,
        Metadata.DuctMetadata parent,
        DuctDimensions branchDimensions,
        Point3d branchPoint,
        Point3d branchDirectionPoint,
        DuctBranchType branchType)
    {
        if (TryWriteSimpleCrossShapeNeck(
                database,
                parent,
                branchDimensions,
                branchPoint,
                branchDirectionPoint,
                out Point3d neckOutletPoint))
        {
            return neckOutletPoint;
        }

        // A flexible parent gets flexible branch dimensions, which match neither test below, so it
        // always ends at the marker.
        branchDimensions = MatchParentShape(parent, branchDimensions);

        using Transaction transaction = database.TransactionManager.StartTransaction();
        BlockTableRecord modelSpace = OpenModelSpace(database, transaction);
        EnsureStandardLayers(database, transaction);

        if (parent.Shape == DuctShape.Circular && branchDimensions.Shape == DuctShape.Circular)
        {
            Point3d fittingPoint = AppendCircularBranchFitting(modelSpace, transaction, parentObjectId, parent, branchDimensions, branchPoint, branchDirectionPoint, branchType);
            transaction.Commit();
            return fittingPoint;
        }

        if (parent.Shape == DuctShape.Rectangular && branchDimensions.Shape == DuctShape.Rectangular)
        {
            Point3d fittingPoint = AppendRectangularBranchFitting(modelSpace, transaction, parentObjectId, parent, branchDimensions, branchPoint, branchDirectionPoint, branchType);
            transaction.Commit();
            return fittingPoint;
        }

        // The square marker is at least 40 mm across, so a 400 duct gives 72 mm. It is centred on
        // the branch point along X, ignoring the parent's direction.
        double markerSize = DrawingUnitConverter.MillimetersToDrawing(database, Math.Max(parent.PrimarySize * 0.18, 40.0));
        using Polyline marker = CreateStraightOutline(
            branchPoint - Vector3d.XAxis * (markerSize / 2.0),
            branchPoint + Vector3d.XAxis * (markerSize / 2.0),
            markerSize / 2.0,
            markerSize / 2.0);
        ApplyDuctStyle(marker);
        modelSpace.AppendEntity(marker);
        transaction.AddNewlyCreatedDBObject(marker, true);
        DuctDimensions markerDimensions = parent.ToDimensions(DrawingUnitConverter.DrawingToMillimeters(database, markerSize));
        // Both ends of the marker's metadata are the branch point, and that same point is returned
        // unchanged.
        Metadata.Attach(transaction, database, marker, "Branch", markerDimensions, markerDimensions, branchPoint, branchPoint);
        transaction.Commit();
        return branchPoint;
    }

    /// <summary>
    /// When the shapes differ, the requested size is dropped and replaced by the default size for
    /// the parent's shape. Only the length is kept, floored at 1 mm.
    /// </summary>
    private static DuctDimensions MatchParentShape(Metadata.DuctMetadata parent, DuctDimensions branchDimensions)
    {
        if (parent.Shape == branchDimensions.Shape)
        {
            return branchDimensions;
        }

        double length = Math.Max(branchDimensions.Length, 1.0);
        return parent.Shape switch
        {
            DuctShape.Circular => DuctDimensions.Circular(DuctDefaults.CircularDiameter, length),
            DuctShape.Flexible => DuctDimensions.Flexible(DuctDefaults.CircularDiameter, length),
            _ => DuctDimensions.Rectangular(DuctDefaults.RectangularWidth, DuctDefaults.RectangularHeight, length)
        };
    }

    /// <summary>
    /// Handles the pairs of a rectangular parent with a round branch and a round parent with a
    /// rectangular branch. It draws a straight open neck outward from the parent and sets
    /// outletPoint to its far end.
    /// </summary>
    private static bool TryWriteSimpleCrossShapeNeck(
        Database database,
        Metadata.DuctMetadata parent,
        DuctDimensions branchDimensions,
        Point3d branchPoint,
        Point3d branchDirectionPoint,
        out Point3d outletPoint)
    {
        // outletPoint is assigned before any early return, so callers always get the branch point
        // on false.
        outletPoint = branchPoint;
        if (!IsCrossShapeNeck(parent.Shape, branchDimensions.Shape))
        {
            return false;
        }

        Vector3d parentDirection = PlanNormal(parent.End - parent.Start, Vector3d.XAxis);
        Vector3d normal = PlanNormal(branchDirectionPoint - branchPoint, new Vector3d(-parentDirection.Y, parentDirection.X, 0.0));
        // A requested direction within about 20° of the parent axis (cosine above 0.94) is
        // replaced by the parent's perpendicular, so the neck never runs along the duct.
        if (Math.Abs(parentDirection.DotProduct(normal)) > 0.94)
        {
            normal = PlanNormal(new Vector3d(-parentDirection.Y, parentDirection.X, 0.0), Vector3d.YAxis);
        }
        if ((branchDirectionPoint - branchPoint).DotProduct(normal) < 0.0)
        {
            normal = -normal;
        }

        // Round branches use half the diameter, and rectangular branches use half the width.
        double branchRadius = IsRound(branchDimensions.Shape)
            ? DrawingUnitConverter.MillimetersToDrawing(database, branchDimensions.Diameter) / 2.0
            : DrawingUnitConverter.MillimetersToDrawing(database, branchDimensions.Width) / 2.0;
        double parentReference = DrawingUnitConverter.MillimetersToDrawing(database, parent.Shape == DuctShape.Rectangular ? parent.Width / 2.0 : parent.Diameter / 2.0);
        // For a rectangular parent the neck starts at its face, half the width out. For a round
        // parent it starts at the branch point and the outlet adds the radius. Either way the
        // outlet ends one neck length beyond the surface: a 400 round parent puts it at 200 mm
        // plus the neck length.
        Point3d saddleInner = parent.Shape == DuctShape.Rectangular
            ? branchPoint + normal * parentReference
            : branchPoint;
        double neckLength = DrawingUnitConverter.MillimetersToDrawing(database, FittingDefaults.NeckLength);
        double outletOffset = parent.Shape == DuctShape.Rectangular ? neckLength : parentReference + neckLength;
        outletPoint = saddleInner + normal * outletOffset;

        using Transaction transaction = database.TransactionManager.StartTransaction();
        BlockTableRecord modelSpace = OpenModelSpace(database, transaction);
        EnsureStandardLayers(database, transaction);
        using Polyline outline = CreateOpenNeckOutline(saddleInner, outletPoint, branchRadius);
        ApplyDuctStyle(outline, parent.Service);
        modelSpace.AppendEntity(outline);
        transaction.AddNewlyCreatedDBObject(outline, true);
        // The neck keeps the branch size, with its length set to the drawn neck in millimetres.
        DuctDimensions neckDimensions = branchDimensions.ToLength(DrawingUnitConverter.DrawingToMillimeters(database, saddleInner.DistanceTo(outletPoint)));
        Metadata.Attach(transaction, database, outline, parent.Service, "Branch", neckDimensions, neckDimensions, saddleInner, outletPoint);
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Returns true only for rectangular-to-round or round-to-rectangular pairs. Same-shape pairs
    /// fall through to the other paths.
    /// </summary>
    private static bool IsCrossShapeNeck(DuctShape parentShape, DuctShape branchShape) =>
        (parentShape == DuctShape.Rectangular && IsRound(branchShape)) ||
        (IsRound(parentShape) && branchShape == DuctShape.Rectangular);


    /// <summary>
    /// Erases the given entities in one transaction. Null and already erased ids are skipped, and
    /// objects that are not entities are opened but left alone.
    /// </summary>
    public static void EraseObjects(Database database, IEnumerable<ObjectId> objectIds)
    {
        using Transaction transaction = database.TransactionManager.StartTransaction();
        foreach (ObjectId objectId in objectIds)
        {
            if (objectId.IsNull || objectId.IsErased)
            {
                continue;
            }

            if (transaction.GetObject(objectId, OpenMode.ForWrite, false) is Entity entity)
            {
                entity.Erase();
            }
        }

        transaction.Commit();
    }

    /// <summary>
    /// The point the given distance from <paramref name="from"/> toward <paramref name="toward"/>;
    /// coincident points give <paramref name="from"/> back.
    /// </summary>
    private static Point3d MoveToward(Point3d from, Point3d toward, double distance)
    {
        Vector3d direction = toward - from;
        // The 0.001 threshold is an absolute length in drawing units.
        return direction.Length <= 0.001 ? from : from + direction.GetNormal() * distance;
    }
}
