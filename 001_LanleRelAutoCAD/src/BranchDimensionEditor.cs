/*
 * Resizes the outlet end of a branch fitting drawn as a polyline, using duct metadata that records
 * the fitting's start, end, shape and sizes. A plain neck contour is reshaped in place. A Tee
 * contour is rebuilt, and before that the straight ducts touching it are stretched or shortened,
 * along with their centrelines and labels, so that they still meet its moved tips. Each contour is
 * checked against its metadata first, and a mismatch throws before the contour itself is changed.
 * Metadata is then attached again with the new size.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanleRel.Core.Ducts;
using A = Autodesk.AutoCAD.Geometry;

namespace LanleRel.AutoCAD;

static class BranchDimensionEditor
{
    public static void ResizeOutlet(Transaction transaction, Database database, Entity entity, Metadata.DuctMetadata metadata, DuctDimensions size)
    {
        // A start and end closer than 0.001 would give no usable axis direction for the
        // normalisation below.
        if (entity is not Polyline outline || metadata.Start.DistanceTo(metadata.End) <= .001)
            throw new InvalidOperationException("This branch contour cannot be resized safely; nothing was changed.");
        int vertices = outline.NumberOfVertices;
        A.Vector3d axis = (metadata.End - metadata.Start).GetNormal();
        // The new half-width comes from the rectangular width or the round diameter, converted to
        // drawing units by the database scale.
        double scale = DrawingUnitConverter.Scale(database), newHalfWidth = (size.Shape == DuctShape.Rectangular ? size.Width : size.Diameter) * scale / 2;
        // A four or five vertex contour is a neck: it must have straight segments only, and the
        // midpoint of vertices 1 and 2 must sit on the recorded end point.
        if (vertices == 4 || vertices == 5)
        {
            if (Enumerable.Range(0, vertices).Any(i => Math.Abs(outline.GetBulgeAt(i)) > .001) || Mid(outline.GetPoint3dAt(1), outline.GetPoint3dAt(2)).DistanceTo(metadata.End) > .001)
                throw new InvalidOperationException("The neck contour no longer matches its connection data.");
            A.Vector3d width = outline.GetPoint3dAt(1) - outline.GetPoint3dAt(2);
            if (width.Length <= .001) throw new InvalidOperationException("The neck outlet has zero width; nothing was changed.");
            A.Vector3d normal = width.GetNormal();
            if (Math.Abs(normal.DotProduct(axis)) > .001) throw new InvalidOperationException("The neck outlet is not perpendicular to its axis.");
            // The offset is how far vertex 0 lies along the outlet normal from the start point, so
            // it shows whether the neck is straight or flared.
            double currentHalfWidth = outline.GetPoint3dAt(1).DistanceTo(outline.GetPoint3dAt(2)) / 2, offset = (outline.GetPoint3dAt(0) - metadata.Start).DotProduct(normal), flareOffset;
            // A straight neck (vertex 0 at the current half-width) stays straight, and a flared
            // one keeps a flare of at least 1.25 times the new half-width. For example, current
            // half 100, offset 150 and new half 140 give max(175, 150) = 175.
            flareOffset = Math.Abs(offset - currentHalfWidth) <= .001 ? newHalfWidth : Math.Max(newHalfWidth * 1.25, offset);
            outline.UpgradeOpen();
            // Only vertices 0 to 3 are rewritten, so a fifth vertex keeps its old position.
            Set(outline, 0, metadata.Start + normal * flareOffset); Set(outline, 1, metadata.End + normal * newHalfWidth);
            Set(outline, 2, metadata.End - normal * newHalfWidth); Set(outline, 3, metadata.Start - normal * newHalfWidth);
        }
        else
        {
            // A closed eight or nine vertex contour whose vertices 4 and 5 straddle the end point
            // is treated as a Tee.
            if (outline.Closed && (vertices == 8 || vertices == 9))
            {
                if (Mid(outline.GetPoint3dAt(4), outline.GetPoint3dAt(5)).DistanceTo(metadata.End) <= .001)
                {
                    double trunkHalfWidth = (metadata.Shape == DuctShape.Rectangular ? metadata.Width : metadata.Diameter) * scale / 2;
                    // Vertices 0 and 1 are pushed one trunk half-width along the branch axis to
                    // give the two trunk tips.
                    Point3d oldDownstream = outline.GetPoint3dAt(0) + axis * trunkHalfWidth, oldPressure = outline.GetPoint3dAt(1) + axis * trunkHalfWidth;
                    A.Vector3d pressure = oldPressure - oldDownstream;
                    if (pressure.Length <= .001) throw new InvalidOperationException("The Tee inlet has zero length; nothing was changed.");
                    A.Vector3d trunkAxis = pressure.GetNormal();
                    if (Math.Abs(trunkAxis.DotProduct(axis)) > .001) throw new InvalidOperationException("The Tee axes are not perpendicular; nothing was changed.");
                    Point3d oldUpstream = metadata.Start - axis * trunkHalfWidth;
                    // The old branch half-width is taken from the recorded end width, or from the
                    // end diameter when no width is recorded.
                    double oldBranchHalfWidth = (metadata.EndWidth > 0 ? metadata.EndWidth : metadata.EndDiameter) * scale / 2;
                        if (oldBranchHalfWidth <= .001) throw new InvalidOperationException("Invalid existing Tee outlet size.");
                    // Both tips are scaled away from the upstream point by new/old branch
                    // half-width. With old 100 and new 150, each tip moves to 1.5 times its
                    // distance from that point.
                    Point3d branchTip = oldUpstream + (oldDownstream - oldUpstream) * (newHalfWidth / oldBranchHalfWidth);
                    Point3d pressureTip = oldUpstream + (oldPressure - oldUpstream) * (newHalfWidth / oldBranchHalfWidth);
                    // Neighbours and centrelines move before the contour is rebuilt, so a rejected
                    // neighbour throws while the contour is still unchanged.
                    MoveStraightConnection(transaction, database, outline.OwnerId, outline.ObjectId, metadata.Service, oldDownstream, branchTip);
                    MoveStraightConnection(transaction, database, outline.OwnerId, outline.ObjectId, metadata.Service, oldPressure, pressureTip);
                    MoveCenterline(transaction, outline.OwnerId, oldDownstream, oldPressure, branchTip, pressureTip);
                    oldDownstream = branchTip; oldPressure = pressureTip;
                    using var rebuilt = metadata.Shape == DuctShape.Rectangular
                        ? DuctEntityWriter.CreateRectangularTBranchOutline(oldDownstream, oldPressure, metadata.Start - axis * trunkHalfWidth, metadata.Start, metadata.End, trunkHalfWidth, newHalfWidth, axis, trunkAxis)
                        : DuctEntityWriter.CreateTBranchOutline(oldDownstream, oldPressure, metadata.Start - axis * trunkHalfWidth, metadata.Start, metadata.End, trunkHalfWidth, newHalfWidth, axis, trunkAxis);
                    outline.UpgradeOpen();
                    // Bulges are cleared before any vertex is moved or removed, and the rebuilt
                    // bulges are copied only once every vertex is placed.
                    for (int i = 0; i < outline.NumberOfVertices; i++) outline.SetBulgeAt(i, 0);
                    while (outline.NumberOfVertices > rebuilt.NumberOfVertices) outline.RemoveVertexAt(outline.NumberOfVertices - 1);
                    for (int i = 0; i < rebuilt.NumberOfVertices; i++)
                    {
                        if (i < outline.NumberOfVertices) outline.SetPointAt(i, rebuilt.GetPoint2dAt(i));
                        else outline.AddVertexAt(i, rebuilt.GetPoint2dAt(i), 0, 0, 0);
                    }
                    for (int i = 0; i < rebuilt.NumberOfVertices; i++) outline.SetBulgeAt(i, rebuilt.GetBulgeAt(i));
                }
                else throw new InvalidOperationException("This multi-outlet branch needs a dedicated resize operation; nothing was changed.");
            }
            else throw new InvalidOperationException("This multi-outlet branch needs a dedicated resize operation; nothing was changed.");
        }
        // A neck records the new size for both dimension sets, but a Tee keeps its existing trunk
        // dimensions and records the new size only as the second set.
        Metadata.Attach(transaction, database, outline, metadata.Service, metadata.ComponentKind,
            vertices is 4 or 5 ? size.ToLength(metadata.Length) : metadata.ToDimensions(metadata.Length), size.ToLength(metadata.Length),
            metadata.Start, metadata.End);
    }

    /// <summary>
    /// Finds each duct of the same service that ends at the old tip and slides that end to the new
    /// tip. This is allowed only for a four-vertex "Straight" duct, and only when the move runs
    /// along its axis and leaves it a positive length in its original direction.
    /// </summary>
    static void MoveStraightConnection(Transaction transaction, Database database, ObjectId ownerId, ObjectId fittingId,
        string service, Point3d oldPoint, Point3d newPoint)
    {
        // A move below the 0.001 tolerance leaves every neighbour untouched.
        if (oldPoint.DistanceTo(newPoint) <= .001) return;
        _ = (BlockTableRecord)transaction.GetObject(ownerId, OpenMode.ForRead);
        foreach (ObjectId id in DuctQuery.Candidates(database, transaction, true))
        {
            if (id == fittingId || transaction.GetObject(id, OpenMode.ForRead) is not Entity entity || !Metadata.TryRead(entity, out var duct) || duct.Service != service) continue;
            bool atStart = duct.Start.DistanceTo(oldPoint) <= .001, atEnd = duct.End.DistanceTo(oldPoint) <= .001;
            if (!atStart && !atEnd) continue;
            if (duct.ComponentKind != "Straight" || entity is not Polyline neighbour || neighbour.NumberOfVertices != 4)
                throw new InvalidOperationException("The fitting needs an adjacent straight duct to adjust its length; nothing was changed.");
            var axis = duct.End - duct.Start;
            if (axis.Length <= .001) throw new InvalidOperationException("The adjacent duct has zero length.");
            var movement = newPoint - oldPoint; var newStart = atStart ? newPoint : duct.Start; var newEnd = atEnd ? newPoint : duct.End;
            if (movement.CrossProduct(axis.GetNormal()).Length > .001 || (newEnd - newStart).DotProduct(axis.GetNormal()) <= .001)
                throw new InvalidOperationException("There is not enough straight duct for the resized fitting; nothing was changed.");
            neighbour.UpgradeOpen();
            // Vertices 0 and 3 form the start edge of a straight duct, and vertices 1 and 2 form
            // its end edge.
            foreach (int vertex in atStart ? new[] { 0, 3 } : new[] { 1, 2 })
                Set(neighbour, vertex, neighbour.GetPoint3dAt(vertex) + movement);
            // The length is converted back to millimetres before the dimensions are rebuilt.
            var dimensions = duct.ToDimensions(DrawingUnitConverter.DrawingToMillimeters(database, newStart.DistanceTo(newEnd)));
            Metadata.Attach(transaction, database, neighbour, duct.Service, duct.ComponentKind, dimensions, dimensions, newStart, newEnd);
            MoveCenterline(transaction, ownerId, duct.Start, duct.End, newStart, newEnd);
            foreach (ObjectId textId in DuctQuery.Candidates(database, transaction, true))
            {
                if (transaction.GetObject(textId, OpenMode.ForRead) is not DBText text || text.Layer != DuctEntityWriter.TextLayerName || text.TextString != duct.Label) continue;
                // A label is moved only when its position or alignment point lies on the old
                // midpoint, and it is shifted by the change in midpoint.
                if (text.Position.DistanceTo(duct.Midpoint) > .001 && text.AlignmentPoint.DistanceTo(duct.Midpoint) > .001) continue;
                text.UpgradeOpen(); text.TransformBy(Matrix3d.Displacement(Mid(newStart, newEnd) - duct.Midpoint));
            }
        }
    }

    /// <summary>
    /// Updates centreline segments on the centreline layer that join the two points, in either
    /// direction, and keeps each line's direction.
    /// </summary>
    static void MoveCenterline(Transaction transaction, ObjectId ownerId, Point3d start, Point3d end, Point3d newStart, Point3d newEnd)
    {
        var database = ((BlockTableRecord)transaction.GetObject(ownerId, OpenMode.ForRead)).Database;
        foreach (ObjectId id in DuctQuery.Candidates(database, transaction, true))
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is not Line line || line.Layer != DuctEntityWriter.CenterlineLayerName) continue;
            bool reversed = line.StartPoint.DistanceTo(end) <= .001 && line.EndPoint.DistanceTo(start) <= .001;
            if (!reversed && (line.StartPoint.DistanceTo(start) > .001 || line.EndPoint.DistanceTo(end) > .001)) continue;
            line.UpgradeOpen(); line.StartPoint = reversed ? newEnd : newStart; line.EndPoint = reversed ? newStart : newEnd;
        }
    }
    static A.Point3d Mid(A.Point3d a, A.Point3d b) { return a + (b - a) * .5; }
    /// <summary>
    /// Only X and Y are kept, because polyline vertices are two-dimensional.
    /// </summary>
    static void Set(Polyline outline, int index, A.Point3d point) { outline.SetPointAt(index, new A.Point2d(point.X, point.Y)); }
}
