/*
 * Slides duct labels along their route so they stop overlapping component blocks. ReadComponents
 * collects the extents of block references that carry component metadata. For flanged routes,
 * PlaceRoute adds a box around the flange at each section end. AvoidRoute projects the label and
 * every obstacle into the route's axis/normal frame, scores candidate positions by overlap area
 * and moves the label along the axis to the best one. Everything runs inside the caller's
 * transaction, and the label is opened for write only when it actually moves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace LanleRel.AutoCAD;

internal static class DuctLabelPlacement
{
    internal static List<Extents3d> ReadComponents(Database database, Transaction transaction, IEnumerable<ObjectId>? candidates = null)
    {
        var components = new List<Extents3d>();
        foreach (var id in candidates ?? DuctQuery.Candidates(database, transaction, false))
        {
            // Only block references (DXF name INSERT) can be components, and erased ids are
            // skipped before they are opened.
            if (id.IsErased || id.ObjectClass.DxfName != "INSERT")
                continue;
            if (transaction.GetObject(id, OpenMode.ForRead) is not BlockReference block || !ComponentMetadata.TryRead(block, out _))
                continue;
            // GeometricExtents can throw for a block without usable geometry, and such a block is
            // then left out as an obstacle.
            try { components.Add(block.GeometricExtents); }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
        }
        return components;
    }

    internal static void AvoidComponents(Transaction transaction, ObjectId labelId, ObjectId sourceId, IReadOnlyList<Extents3d> components) =>
        AvoidRoute(transaction, labelId, sourceId, components);

    internal static void PlaceRoute(Transaction transaction, ObjectId labelId, ObjectId sourceId,
        IReadOnlyList<Extents3d> components, DuctRouteLabels.Group route)
    {
        // Without flanges, only the component boxes are avoided, along the route's own metadata.
        if (!route.Flanged)
        {
            AvoidRoute(transaction, labelId, sourceId, components, route.Metadata);
            return;
        }

        var obstacles = new List<Extents3d>(components);
        foreach (var section in route.Sections)
        {
            var direction = section.End - section.Start;
            if (direction.Length < 1e-6) continue;
            var axis = direction.GetNormal();
            var normal = new Vector3d(-axis.Y, axis.X, 0);
            var database = sourceId.Database;
            var flangeDepth = DrawingUnitConverter.MillimetersToDrawing(database,
                DuctDisplaySettings.FlangeSize(section.Width, section.Height));
            // The half width includes the flange depth, so the box covers the flange standing out
            // past the duct sides; for example, a 400 mm section with 30 mm flanges gives 230 mm
            // each side before conversion to drawing units.
            var halfWidth = DrawingUnitConverter.MillimetersToDrawing(database, section.Width / 2) + flangeDepth;
            foreach (var end in new[] { section.Start, section.End })
            {
                var corners = new[]
                {
                    end + axis * flangeDepth + normal * halfWidth,
                    end + axis * flangeDepth - normal * halfWidth,
                    end - axis * flangeDepth + normal * halfWidth,
                    end - axis * flangeDepth - normal * halfWidth
                };
                // The box is the axis-aligned bound of a rotated rectangle that is two flange
                // depths long along the duct.
                obstacles.Add(new(new(corners.Min(p => p.X), corners.Min(p => p.Y), end.Z),
                    new(corners.Max(p => p.X), corners.Max(p => p.Y), end.Z)));
            }
        }

        // Section midpoints are passed on as preferred resting places for the label.
        AvoidRoute(transaction, labelId, sourceId, obstacles, route.Metadata,
            route.Sections.Select(section => section.Midpoint).ToArray());
    }

    internal static void AvoidRoute(Transaction transaction, ObjectId labelId, ObjectId sourceId,
        IReadOnlyList<Extents3d> components, Metadata.DuctMetadata? route = null, IReadOnlyList<Point3d>? sectionCenters = null)
    {
        if (components.Count == 0 || labelId.IsNull || labelId.IsErased || transaction.GetObject(sourceId, OpenMode.ForRead) is not Entity source
            || !Metadata.TryRead(source, out var metadata)) return;
        // A supplied route overrides the source entity's own start and end points.
        metadata = route ?? metadata;

        var vector = metadata.End - metadata.Start;
        var length = vector.Length;
        if (length < 1e-6) return;
        var axis = vector / length;
        var normal = new Vector3d(-axis.Y, axis.X, 0);

        var label = (Entity)transaction.GetObject(labelId, OpenMode.ForRead);
        Extents3d extents;
        try
        {
            extents = label.GeometricExtents;
            // This is a cheap exit when the label's plan box touches no obstacle at all.
            if (!components.Any(item => item.MaxPoint.X > extents.MinPoint.X && item.MinPoint.X < extents.MaxPoint.X
                && item.MaxPoint.Y > extents.MinPoint.Y && item.MinPoint.Y < extents.MaxPoint.Y)) return;
            if (label is MText mtext && FlowCombinedLabelWriter.DimensionBounds(mtext) is { } bounds) extents = bounds;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return; }

        // Single-line text is measured from its alignment point (its position when left-justified);
        // other labels from the centre of their extents.
        var origin = label is DBText text ? AnnotationLabelRegistry.Anchor(text) : extents.MinPoint + (extents.MaxPoint - extents.MinPoint) / 2;
        // In the footprint, Start and End run along the route and Min and Max run across it, all
        // relative to the label origin.
        var footprint = Project(extents, origin, axis, normal);
        var position = (origin - metadata.Start).DotProduct(axis);
        var offset = (origin - metadata.Start).DotProduct(normal);
        // Only obstacles that overlap the label's cross-route band and lie at least partly between
        // the route's start and end are kept.
        var obstacles = components.Select(item => Project(item, metadata.Start, axis, normal))
            .Where(item => item.Max > offset + footprint.Min && item.Min < offset + footprint.Max && item.End > 0 && item.Start < length).ToArray();
        if (obstacles.Length == 0) return;

        // The penalty is the summed overlap area with the obstacles, in the route frame, of the
        // label placed at this distance; for example, 2 units of overlap along and 3 across add 6.
        double Penalty(double point) => obstacles.Sum(item => Math.Max(0,
            Math.Min(point + footprint.End, item.End) - Math.Max(point + footprint.Start, item.Start)) *
            Math.Max(0, Math.Min(offset + footprint.Max, item.Max) - Math.Max(offset + footprint.Min, item.Min)));
        var current = Penalty(position);
        if (current <= 1e-6) return;

        // The limits keep the whole footprint between start and end; for example, a footprint from
        // -5 to 5 on a route of length 100 gives 5 to 95.
        var minimum = Math.Max(0, -footprint.Start);
        var maximum = Math.Min(length, length - footprint.End);
        if (minimum > maximum) return;
        // The clearance past each obstacle is 15% of the label's cross-route size, and never zero.
        var step = Math.Max(1e-6, (footprint.Max - footprint.Min) * 0.15);
        var candidates = new List<double> { minimum, maximum, Math.Max(minimum, Math.Min(maximum, position)) };
        var centers = sectionCenters?.Select(point => (point - metadata.Start).DotProduct(axis))
            .Where(point => point >= minimum && point <= maximum).ToArray() ?? [];
        candidates.AddRange(centers);
        foreach (var item in obstacles)
        {
            // Each obstacle adds one spot just before it and one just after it, both clamped to
            // the allowed range.
            candidates.Add(Math.Max(minimum, Math.Min(maximum, item.Start - footprint.End - step)));
            candidates.Add(Math.Max(minimum, Math.Min(maximum, item.End - footprint.Start + step)));
        }
        // The lowest penalty wins, ties go to section centres, and after that to the smallest
        // move.
        var selected = candidates.OrderBy(Penalty).ThenBy(point => centers.Contains(point) ? 0 : 1)
            .ThenBy(point => Math.Abs(point - position)).First();
        // The label moves only when the overlap strictly drops and the position really changes.
        if (Penalty(selected) >= current - 1e-6 || Math.Abs(selected - position) < 1e-6) return;
        label.UpgradeOpen();
        // The shift runs purely along the axis, so the label keeps its offset from the duct.
        label.TransformBy(Matrix3d.Displacement(axis * (selected - position)));
    }

    private static (double Start, double End, double Min, double Max) Project(Extents3d bounds, Point3d origin, Vector3d axis, Vector3d normal)
    {
        // The two extra corners take the origin's Z, so only their plan position affects the
        // projection.
        var points = new[] { bounds.MinPoint, bounds.MaxPoint,
            new Point3d(bounds.MinPoint.X, bounds.MaxPoint.Y, origin.Z),
            new Point3d(bounds.MaxPoint.X, bounds.MinPoint.Y, origin.Z) };
        var starts = points.Select(point => (point - origin).DotProduct(axis)).ToArray();
        var offsets = points.Select(point => (point - origin).DotProduct(normal)).ToArray();
        return (starts.Min(), starts.Max(), offsets.Min(), offsets.Max());
    }
}
