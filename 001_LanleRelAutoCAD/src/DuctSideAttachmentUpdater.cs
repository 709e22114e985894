/*
 * After a duct segment is moved or resized, this re-places the attachments that sat on the old
 * duct so they follow the new one. It moves wall-mounted terminals of the same service together
 * with their labels. It also moves straight, constant-diameter circular branch necks whose far end
 * meets a flexible component. A point on the old wall keeps its fraction along the axis and its
 * side, and lands on the new axis at a half-width interpolated between the start and end sizes.
 * The caller's moved set is read and extended, so anything already in it is left alone. Entities
 * are upgraded to write inside the given transaction.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

internal static class DuctSideAttachmentUpdater
{
    internal static void Update(
        Transaction transaction,
        Database database,
        IReadOnlyList<Entity> entities,
        Metadata.DuctMetadata old,
        Point3d newStart,
        Point3d newEnd,
        DuctDimensions startSize,
        DuctDimensions endSize,
        ISet<ObjectId> moved)
    {
        // The scale converts stored millimetre sizes to drawing units and also serves as the
        // matching tolerance.
        var scale = DrawingUnitConverter.Scale(database);
        var tolerance = scale;
        var oldVector = old.End - old.Start;
        // A zero-length old duct has no axis to map along; returning here also avoids dividing by
        // zero.
        if (oldVector.Length <= tolerance) return;
        var length = oldVector.Length;
        var axis = oldVector / length;
        // The normal is the axis rotated 90 degrees in the XY plane; the sign of a point's
        // projection on it tells which wall the point is on.
        var normal = new Vector3d(-axis.Y, axis.X, 0);
        var oldHalfWidth = (old.Shape == DuctShape.Rectangular ? old.Width : old.Diameter) * scale / 2;
        double HalfWidth(DuctDimensions size) =>
            (size.Shape == DuctShape.Rectangular ? size.Width : size.Diameter) * scale / 2;
        // Example: old duct from (0,0) to (1000,0), 200 wide, scale 1. Point (250,100) has along
        // 250 and side 100, so it lies on the wall, and the parameter is 0.25. The new centre is
        // 25% along the new axis, and the shift lands the point on the same-side wall at the
        // interpolated half-width. The method returns false when the point is off the wall or the
        // shift is negligible.
        bool MapPoint(Point3d point, out Vector3d shift, out Point3d center, out double halfWidth)
        {
            shift = new Vector3d();
            center = Point3d.Origin;
            halfWidth = 0;
            var relative = point - old.Start;
            var along = relative.DotProduct(axis);
            var side = relative.DotProduct(normal);
            if (along < -tolerance || along > length + tolerance || Math.Abs(Math.Abs(side) - oldHalfWidth) > tolerance * 3)
                return false;
            // The parameter is clamped so points up to one tolerance past either end map onto that
            // end.
            var parameter = Math.Max(0, Math.Min(1, along / length));
            center = newStart + (newEnd - newStart) * parameter;
            halfWidth = HalfWidth(startSize) + (HalfWidth(endSize) - HalfWidth(startSize)) * parameter;
            shift = center + normal * (side < 0 ? -halfWidth : halfWidth) - point;
            return shift.Length > tolerance * 0.0001;
        }
        // These are the start and end points of every live flexible block of the same service. A
        // neck is moved only if its end touches one of them.
        var flexibleEnds = entities.OfType<BlockReference>()
            .Where(entity => !entity.IsErased)
            .Select(entity => Metadata.TryRead(entity, out var data) &&
                data.ComponentKind == "Flexible" &&
                string.Equals(data.Service, old.Service, StringComparison.OrdinalIgnoreCase)
                    ? new[] { data.Start, data.End } : Array.Empty<Point3d>())
            .SelectMany(points => points)
            .ToArray();

        foreach (var entity in entities)
        {
            if (entity.IsErased || moved.Contains(entity.ObjectId)) continue;

            if (entity is BlockReference terminal &&
                ComponentMetadata.TryRead(terminal, out var terminalData) &&
                ComponentLibrary.IsWallMountedTerminal(terminalData) &&
                string.Equals(terminalData.Service, old.Service, StringComparison.OrdinalIgnoreCase) &&
                DuctAirflowCalculator.ReadWallConnection(transaction, terminal, terminalData.Width) is { } localConnection)
            {
                var connection = localConnection.TransformBy(terminal.BlockTransform);
                var terminalAxis = terminal.Position - connection;
                Vector3d shift;
                // A terminal at either duct end must face along the axis, with a cross product
                // near zero relative to its length. It then moves exactly as that end moved.
                if (connection.DistanceTo(old.Start) <= tolerance || connection.DistanceTo(old.End) <= tolerance)
                {
                    var side = terminalAxis.CrossProduct(axis);
                    if (side.Length > terminalAxis.Length * 0.001) continue;
                    shift = connection.DistanceTo(old.Start) <= tolerance
                        ? newStart - old.Start
                        : newEnd - old.End;
                    if (shift.Length <= tolerance * 0.0001) continue;
                }
                else
                {
                    // A terminal on a side wall must face across the duct, parallel to the normal,
                    // and is shifted by MapPoint.
                    var side = terminalAxis.CrossProduct(normal);
                    if (side.Length > terminalAxis.Length * 0.001 ||
                        !MapPoint(connection, out shift, out _, out _)) continue;
                }
                terminal.UpgradeOpen();
                terminal.TransformBy(Matrix3d.Displacement(shift));
                moved.Add(terminal.ObjectId);
                MoveLabels(entities, terminal.ObjectId, shift);
                continue;
            }

            if (entity is not Polyline neck ||
                !Metadata.TryRead(neck, out var data) ||
                data.ComponentKind != "Branch" ||
                data.Shape != DuctShape.Circular ||
                !string.Equals(data.Service, old.Service, StringComparison.OrdinalIgnoreCase) ||
                Math.Abs(data.Diameter - data.EndDiameter) >= 0.001) continue;
            var local = data.End - data.Start;
            if (local.Length <= tolerance) continue;
            // The neck must run perpendicular to the duct, and it must be all straight segments
            // with 4 or 5 vertices.
            var localSide = local.CrossProduct(normal).Length;
            if (localSide > local.Length * 0.001) continue;
            if (neck.NumberOfVertices != 4 && neck.NumberOfVertices != 5) continue;
            var allLines = Enumerable.Range(0, neck.NumberOfVertices)
                .All(index => Math.Abs(neck.GetBulgeAt(index)) < 0.000001);
            if (!allLines) continue;
            var oldEndDirection = (data.End - data.Start).GetNormal();
            var flexibleEndsConnectedHere = flexibleEnds.Any(point => point.DistanceTo(data.End) <= tolerance);
            if (!flexibleEndsConnectedHere ||
                !MapPoint(data.Start, out var neckShift, out var connectionCenter, out var connectionHalfWidth))
                continue;
            var newConnection = data.Start + neckShift;
            var remainingGap = data.End - newConnection;
            // If the new wall reaches or passes the neck's end along its original direction, there
            // is no neck left and the update throws.
            if (remainingGap.DotProduct(oldEndDirection) <= tolerance)
            {
                throw new InvalidOperationException(
                    "The resized duct leaves no room for a connected flexible neck. " +
                    "Use a smaller size or move the flexible connection first.");
            }
            neck.UpgradeOpen();
            // Only vertices 0 and 3 are shifted by the wall offset; the other vertices and the
            // neck end stay where they are.
            foreach (var index in new[] { 0, 3 })
            {
                var point = neck.GetPoint3dAt(index) + neckShift;
                neck.SetPointAt(index, new Point2d(point.X, point.Y));
            }
            // The fifth vertex sits off the new connection centre towards the neck, by the smaller
            // of 20% of the duct half-width and 35% of the neck radius. Example: half-width 100
            // and diameter 160 give min(20, 28) = 20.
            if (neck.NumberOfVertices == 5)
            {
                var along = (data.Start - old.Start).DotProduct(axis);
                var acrossDuct = data.Start - (old.Start + axis * along);
                var bulgeDirection = acrossDuct.GetNormal();
                var bulgePoint = connectionCenter + bulgeDirection *
                    Math.Min(connectionHalfWidth * 0.2, data.Diameter * scale / 2 * 0.35);
                neck.SetPointAt(4, new Point2d(bulgePoint.X, bulgePoint.Y));
            }
            // The metadata is rewritten with the new start and a length equal to the remaining
            // distance, converted back to millimetres.
            var newSize = DuctDimensions.Circular(data.Diameter, DrawingUnitConverter.DrawingToMillimeters(database, newConnection.DistanceTo(data.End)));
            Metadata.Attach(transaction, database, neck, data.Service, data.ComponentKind,
                newSize, newSize, newConnection, data.End);
            moved.Add(neck.ObjectId);
        }
    }

    /// <summary>
    /// Moves text and MText whose stored handle, under either registry app name, equals the
    /// component's handle by the same displacement.
    /// </summary>
    private static void MoveLabels(
        IEnumerable<Entity> entities, ObjectId componentId, Vector3d shift)
    {
        var handle = componentId.Handle.ToString();
        foreach (var entity in entities.Where(entity =>
            !entity.IsErased && entity is DBText or MText))
        {
            if (AnnotationLabelRegistry.ReadHandle(entity, AnnotationLabelRegistry.ComponentAppName)
                    != handle &&
                AnnotationLabelRegistry.ReadHandle(entity, FlowAnnotationService.ComponentAppName)
                    != handle)
                continue;
            entity.UpgradeOpen();
            entity.TransformBy(Matrix3d.Displacement(shift));
        }
    }
}
