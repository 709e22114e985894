/*
 * Resizes a selected rigid duct or elbow, together with the run that DuctResizePlan links to it,
 * inside one transaction that is committed only at the end. Resize reads every candidate entity
 * and builds resize nodes from those that carry duct metadata. The plan it gets back says which
 * components change and at which end. New corner points for each outline are computed into
 * Prepared records before anything is opened for write, and adjacent straights are shifted so they
 * stay joined to resized elbows. Side attachments, branch and neck outlets, outlines, metadata,
 * centerlines, transition fold lines and labels are then rewritten. Any exception thrown before
 * Commit leaves the transaction uncommitted, so its edits are discarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

internal static class DuctDimensionEditor
{
    /// <summary>
    /// Shared threshold for point coincidence, zero bulges, near-zero denominators and the minimum
    /// reported length.
    /// </summary>
    const double Tolerance = 1e-3;
    /// <summary>
    /// Returns how many components the plan changed, or 0 when the stored size already equals the
    /// requested one.
    /// </summary>
    public static int Resize(Database database, ObjectId selectedId, DuctDimensions size)
    {
        // Flexible ducts go to a separate editor that takes only a diameter.
        if (size.Shape == DuctShape.Flexible)
            return FlexibleDimensionEditor.Resize(database, selectedId, size.Diameter);
        // NaN or infinite values are rejected before any transaction is opened.
        if (size.Shape == DuctShape.Flexible || !Finite(size.Width) || !Finite(size.Height) ||
            !Finite(size.Diameter))
            throw new InvalidOperationException("Enter a finite, positive rigid duct dimension.");
        using var transaction = database.TransactionManager.StartTransaction();
        var selected = transaction.GetObject(selectedId, OpenMode.ForRead) as Entity;
        // Only a Straight or an Elbow with readable metadata can start a resize.
        if (selected is null || !Metadata.TryRead(selected, out var selectedMeta) ||
            (selectedMeta.ComponentKind != "Straight" && selectedMeta.ComponentKind != "Elbow"))
            throw new InvalidOperationException("Select a 2Duct duct or elbow.");
        if (selectedMeta.Shape != size.Shape)
            throw new InvalidOperationException("The duct shape cannot be changed by dimension editing.");
        if (DuctResizePlan.SameSize(selectedMeta.ToDimensions(), size)) return 0;
        // The owning space is kept so that new transition fold lines can be appended to it later.
        var space = (BlockTableRecord)transaction.GetObject(selected.OwnerId, OpenMode.ForRead);
        var entities = new List<Entity>();
        var ducts = new Dictionary<string, (Entity Entity, Metadata.DuctMetadata Metadata)>();
        var nodes = new List<DuctResizeNode>();
        // entities keeps every candidate, including entities without metadata, so that
        // centerlines, labels and fold lines can be matched later; ducts and nodes hold only
        // metadata carriers, keyed by handle string.
        foreach (var id in DuctQuery.Candidates(database, transaction, true))
        {
            if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity) continue;
            entities.Add(entity);
            if (!Metadata.TryRead(entity, out var metadata)) continue;
            var key = id.Handle.ToString();
            ducts.Add(key, (entity, metadata));
            nodes.Add(new DuctResizeNode(key, metadata.Service, metadata.ComponentKind,
                Point(metadata.Start), Point(metadata.End), metadata.ToDimensions(), EndSize(metadata)));
        }
        // Every change Id is looked up in ducts below, so the plan must return handle strings
        // taken from the nodes.
        var changes = DuctResizePlan.Create(nodes, selectedId.Handle.ToString());
        var unitScale = DrawingUnitConverter.Scale(database);
        // Branch and Neck components skip geometric preparation and are resized by
        // BranchDimensionEditor below; all Prepare checks run before any entity is written.
        var prepared = changes.Where(change => ducts[change.Id].Metadata.ComponentKind != "Branch" && ducts[change.Id].Metadata.ComponentKind != "Neck")
            .Select(change => Prepare(ducts[change.Id].Entity, ducts[change.Id].Metadata, change, size, unitScale)).ToArray();
        // Must run after every item is prepared, because it moves corner points of straights that
        // neighbour resized elbows.
        AdjustBendConnections(prepared, ducts.Values.Select(value => value.Metadata));
        var sideAttachments = new HashSet<ObjectId>();
        // Side attachments use the straight ends after the bend adjustment, and each call shares
        // one set of handled attachments.
        foreach (var item in prepared.Where(item => item.Metadata.ComponentKind == "Straight"))
            DuctSideAttachmentUpdater.Update(transaction, database, entities, item.Metadata, item.Start,
                item.End, item.StartSize, item.EndSize, sideAttachments);
        foreach (var change in changes.Where(change => ducts[change.Id].Metadata.ComponentKind == "Branch" || ducts[change.Id].Metadata.ComponentKind == "Neck"))
            BranchDimensionEditor.ResizeOutlet(transaction, database, ducts[change.Id].Entity,
                ducts[change.Id].Metadata, size);
        foreach (var item in prepared)
        {
            // Outlines were opened for read; they are upgraded only after every check has passed.
            item.Outline.UpgradeOpen();
            // Only X and Y of each new corner are written, because polyline vertices are 2D.
            for (var i = 0; i < 4; i++)
                item.Outline.SetPointAt(i, new Autodesk.AutoCAD.Geometry.Point2d(
                    item.Points[i].X, item.Points[i].Y));
            var m = item.Metadata;
            // Metadata is rewritten with the new sizes and port centres; item.Metadata still holds
            // the old values, which the later matching steps depend on.
            Metadata.Attach(transaction, database, item.Outline, m.Service, m.ComponentKind,
                item.StartSize.ToLength(item.Length), item.EndSize.ToLength(item.Length), item.Start, item.End);
            UpdateCenterlines(entities, item);
            if (m.ComponentKind == "Transition") UpdateTransitionLines(transaction, space, entities, item);
            if (m.ComponentKind == "Straight") UpdateLabels(entities, item);
        }
        DuctDisplayService.Refresh(database);
        transaction.Commit();
        return changes.Count;
    }
    /// <summary>
    /// Computes new corners without modifying the entity; corners 0 and 3 flank the start port,
    /// corners 1 and 2 flank the end port.
    /// </summary>
    static Prepared Prepare(Entity entity, Metadata.DuctMetadata metadata, DuctResizeChange change, DuctDimensions size, double unitScale)
    {
        if (entity is not Polyline outline || outline.NumberOfVertices != 4 || !outline.Closed)
            throw new InvalidOperationException("This run contains an unsupported duct contour; nothing was changed.");
        var old = Enumerable.Range(0, 4).Select(outline.GetPoint3dAt).ToArray();
        // Only the ends the plan flags take the new size; the other end keeps its stored size, so
        // a transition can change one end only.
        var start = change.ChangeStart ? size : metadata.ToDimensions();
        var end = change.ChangeEnd ? size : EndSize(metadata);
        // The outline's port midpoints must still coincide with the stored port centres, or the
        // stored data cannot be trusted for rebuilding.
        if (Mid(old[0], old[3]).DistanceTo(metadata.Start) > Tolerance ||
            Mid(old[1], old[2]).DistanceTo(metadata.End) > Tolerance)
            throw new InvalidOperationException("A moved or stretched contour no longer matches its 2Duct data; nothing was changed.");
        var next = (Point3d[])old.Clone();
        var startAcross = (old[0] - old[3]).GetNormal();
        var endAcross = (old[1] - old[2]).GetNormal();
        if (metadata.ComponentKind == "Elbow")
        {
            // The centre of the arc on segment 0 is taken as the bend centre.
            using var arc = outline.GetArcSegmentAt(0);
            var portRadius = arc.Center.DistanceTo(metadata.Start);
            var startNormal = (metadata.Start - arc.Center).GetNormal();
            var endNormal = (metadata.End - arc.Center).GetNormal();
            var denominator = 1.0 + startNormal.DotProduct(endNormal);
            if (denominator <= Tolerance) throw new InvalidOperationException("This bend angle cannot be resized safely.");
            // The intersection of the tangent lines at both ports is C + r(n1+n2)/(1+n1·n2); for a
            // 90° bend it is C + r(n1+n2). A denominator near zero means near-parallel tangents
            // with no usable intersection.
            var tangentCorner = arc.Center + ((startNormal + endNormal) * (portRadius / denominator));
            var factor = HalfWidth(start) / HalfWidth(metadata.ToDimensions());
            // Uniform scaling about the tangent corner keeps both port directions and the arc
            // bulges, while the ports slide along their tangents. For example, going from 400 to
            // 600 wide gives a factor of 1.5.
            for (var i = 0; i < old.Length; i++) next[i] = tangentCorner + (old[i] - tangentCorner) * factor;
            return new Prepared(outline, metadata, old, next, start, end);
        }
        // Any non-elbow contour must be four straight segments.
        if (Enumerable.Range(0, 4).Any(i => Math.Abs(outline.GetBulgeAt(i)) > Tolerance))
            throw new InvalidOperationException("An unexpected curved duct contour cannot be resized.");
        // Port centres stay fixed and the corners are rebuilt at plus or minus the new half width
        // along the old across direction, in drawing units. For example, a width of 400 with a
        // scale of 1 puts each corner 200 from the centre.
        next[0] = metadata.Start + startAcross * ModelHalfWidth(start, unitScale);
        next[3] = metadata.Start - startAcross * ModelHalfWidth(start, unitScale);
        next[1] = metadata.End + endAcross * ModelHalfWidth(end, unitScale);
        next[2] = metadata.End - endAcross * ModelHalfWidth(end, unitScale);
        return new Prepared(outline, metadata, old, next, start, end);
    }
    /// <summary>
    /// For each moved elbow port, every same-service duct touching the old port must be a straight
    /// in this change set, and the move must lie along its axis. Its two corners at that end then
    /// shift by the same vector.
    /// </summary>
    static void AdjustBendConnections(Prepared[] items, IEnumerable<Metadata.DuctMetadata> allDucts)
    {
        void MovePort(Prepared bend, Point3d oldPort, Point3d newPort)
        {
            if (oldPort.DistanceTo(newPort) <= Tolerance) return;
            foreach (var other in allDucts)
            {
                // Skips the elbow itself and ducts of any other service.
                if (other.Equals(bend.Metadata) || other.Service != bend.Metadata.Service) continue;
                if (other.Start.DistanceTo(oldPort) > Tolerance && other.End.DistanceTo(oldPort) > Tolerance) continue;
                var connected = items.FirstOrDefault(item => item.Metadata.Equals(other));
                if (connected is null || other.ComponentKind != "Straight")
                    throw new InvalidOperationException("A resized bend needs an adjacent straight duct. A connected fitting cannot be moved automatically; nothing was changed.");
                var move = newPort - oldPort;
                var axis = (other.End - other.Start).GetNormal();
                // A non-zero cross product means the port would move sideways off the straight's
                // axis.
                if (move.CrossProduct(axis).Length > Tolerance)
                    throw new InvalidOperationException("The connected duct is not tangent to the bend; nothing was changed.");
                // The start end owns corners 0 and 3 and the end end owns corners 1 and 2; moving
                // them also moves the derived Start or End.
                var pair = other.Start.DistanceTo(oldPort) <= Tolerance ? new[] { 0, 3 } : new[] { 1, 2 };
                foreach (var index in pair) connected.Points[index] += move;
            }
        }
        foreach (var elbow in items.Where(item => item.Metadata.ComponentKind == "Elbow"))
        {
            MovePort(elbow, elbow.Metadata.Start, elbow.Start);
            MovePort(elbow, elbow.Metadata.End, elbow.End);
        }
        foreach (var straight in items.Where(item => item.Metadata.ComponentKind == "Straight"))
        {
            var axis = (straight.Metadata.End - straight.Metadata.Start).GetNormal();
            // Checks that each straight still runs forward along its original axis. For example, a
            // 100-unit straight whose two ends each move 60 inward projects to -20 and is
            // rejected.
            if ((straight.End - straight.Start).DotProduct(axis) <= Tolerance)
                throw new InvalidOperationException("There is not enough straight duct between the bends for this size; nothing was changed.");
        }
    }
    /// <summary>
    /// Centerline lines matching the old port centres in either direction move to the new ports.
    /// Elbow arcs are scaled by the width ratio about the old start, then translated to the new
    /// start.
    /// </summary>
    static void UpdateCenterlines(IEnumerable<Entity> entities, Prepared item)
    {
        foreach (var entity in entities)
        {
            if (entity.IsErased || entity.Layer != DuctEntityWriter.CenterlineLayerName) continue;
            if (entity is Line line && Matches(line, item.Metadata.Start, item.Metadata.End))
            {
                line.UpgradeOpen();
                line.StartPoint = item.Start; line.EndPoint = item.End; continue;
            }
            if (entity is Arc arc && item.Metadata.ComponentKind == "Elbow" &&
                ((arc.StartPoint.DistanceTo(item.Metadata.Start) <= Tolerance && arc.EndPoint.DistanceTo(item.Metadata.End) <= Tolerance) ||
                 (arc.EndPoint.DistanceTo(item.Metadata.Start) <= Tolerance && arc.StartPoint.DistanceTo(item.Metadata.End) <= Tolerance)))
            {
                var factor = HalfWidth(item.StartSize) / HalfWidth(item.Metadata.ToDimensions());
                arc.UpgradeOpen();
                arc.TransformBy(Matrix3d.Scaling(factor, item.Metadata.Start));
                arc.TransformBy(Matrix3d.Displacement(item.Start - item.Metadata.Start));
            }
        }
    }
    static void UpdateTransitionLines(Transaction transaction, BlockTableRecord space,
        IEnumerable<Entity> entities, Prepared item)
    {
        var metadata = item.Metadata;
        var oldStart = metadata.ToDimensions();
        var oldEnd = EndSize(metadata);
        // Fold lines expected from the old geometry are found and erased, and lines for the new
        // geometry are added with the outline's properties.
        var oldLines = FoldLines(item.OldPoints, oldStart, oldEnd, metadata.Start, metadata.End);
        foreach (var line in entities.OfType<Line>())
        {
            if (line.IsErased || line.LayerId != item.Outline.LayerId) continue;
            // Lines that carry duct metadata are duct components themselves and are never erased
            // here.
            if (Metadata.TryRead(line, out _)) continue;
            if (!oldLines.Any(pair => Matches(line, pair.A, pair.B))) continue;
            line.UpgradeOpen();
            line.Erase();
        }
        foreach (var (a, b) in FoldLines(item.Points, item.StartSize, item.EndSize, metadata.Start, metadata.End))
        {
            using var replacement = new Line(a, b);
            replacement.SetPropertiesFrom(item.Outline);
            space.UpgradeOpen();
            space.AppendEntity(replacement);
            transaction.AddNewlyCreatedDBObject(replacement, true);
        }
    }
    /// <summary>
    /// A rectangular-to-round change gives four lines meeting at the round end's centre. A
    /// rectangular change in height gives up to two diagonals. Any other case gives none.
    /// </summary>
    static List<(Point3d A, Point3d B)> FoldLines(Point3d[] p, DuctDimensions start, DuctDimensions end, Point3d startCenter, Point3d endCenter)
    {
        var lines = new List<(Point3d A, Point3d B)>();
        if (start.Shape != end.Shape)
        {
            if (start.Shape == DuctShape.Rectangular)
            {
                lines.Add((p[0], endCenter)); lines.Add((p[3], endCenter));
                lines.Add((endCenter, p[1])); lines.Add((endCenter, p[2]));
            }
            else
            {
                lines.Add((startCenter, p[1])); lines.Add((startCenter, p[2]));
                lines.Add((p[0], startCenter)); lines.Add((p[3], startCenter));
            }
        }
        else if (start.Shape == DuctShape.Rectangular && Math.Abs(start.Height - end.Height) > Tolerance)
        {
            var axis = (p[0] - p[3]).GetNormal();
            var shift = (endCenter - startCenter).DotProduct(axis);
            var expand = (start.Width - end.Width) / 2;
            // The across axis points from corner 3 to corner 0. For example, widths 600 and 400
            // give an expand of 100, and a shift of 100 lines up the corner-0 side, so its p0–p2
            // diagonal is left out.
            var topFlush = Math.Abs(expand) > Tolerance && Math.Abs(shift - expand) <= Tolerance;
            var bottomFlush = Math.Abs(expand) > Tolerance && Math.Abs(shift + expand) <= Tolerance;
            if (!bottomFlush) lines.Add((p[3], p[1]));
            if (!topFlush) lines.Add((p[0], p[2]));
        }
        return lines;
    }
    /// <summary>
    /// Labels on the text layer that still show the stored label at the old midpoint get the new
    /// start size, such as 600x400 or %%c250, and move with the midpoint.
    /// </summary>
    static void UpdateLabels(IEnumerable<Entity> entities, Prepared item)
    {
        var newSize = item.StartSize;
        var text = newSize.Shape == DuctShape.Rectangular ? $"{newSize.Width:0.##}x{newSize.Height:0.##}" : $"%%c{newSize.Diameter:0.##}";
        foreach (var label in entities.OfType<DBText>())
        {
            if (label.Layer != DuctEntityWriter.TextLayerName || label.TextString != item.Metadata.Label) continue;
            if (label.Position.DistanceTo(item.Metadata.Midpoint) > Tolerance && label.AlignmentPoint.DistanceTo(item.Metadata.Midpoint) > Tolerance) continue;
            label.UpgradeOpen();
            label.TextString = text;
            label.TransformBy(Matrix3d.Displacement(Mid(item.Start, item.End) - item.Metadata.Midpoint));
        }
    }
    /// <summary>
    /// OldPoints and Metadata hold the pre-change state; Points is modified in place by
    /// AdjustBendConnections before it is written.
    /// </summary>
    sealed record Prepared(Polyline Outline, Metadata.DuctMetadata Metadata, Point3d[] OldPoints,
        Point3d[] Points, DuctDimensions StartSize, DuctDimensions EndSize)
    {
        /// <summary>
        /// Port centres are derived from corners, so any corner shift is reflected here.
        /// </summary>
        public Point3d Start => Mid(Points[0], Points[3]);
        public Point3d End => Mid(Points[1], Points[2]);
        /// <summary>
        /// The elbow's arc length scales with the width factor. A straight uses its port distance, in mm.
        /// The length is floored at Tolerance so it is never zero.
        /// </summary>
        public double Length => Math.Max(Tolerance, Metadata.ComponentKind == "Elbow"
            ? Metadata.Length * HalfWidth(StartSize) / HalfWidth(Metadata.ToDimensions()) : DrawingUnitConverter.DrawingToMillimeters(Outline.Database, Start.DistanceTo(End)));
    }
    /// <summary>
    /// Both end width and end height must be positive for a rectangular end; otherwise the end
    /// diameter is used.
    /// </summary>
    static DuctDimensions EndSize(Metadata.DuctMetadata m) => m.EndWidth > 0 && m.EndHeight > 0
        ? DuctDimensions.Rectangular(m.EndWidth, m.EndHeight)
        : DuctDimensions.Circular(m.EndDiameter);
    /// <summary>
    /// Returns half the width in dimension units; ModelHalfWidth converts it to drawing units.
    /// </summary>
    static double HalfWidth(DuctDimensions size) => (size.Shape == DuctShape.Rectangular ? size.Width : size.Diameter) / 2;
    static double ModelHalfWidth(DuctDimensions size, double unitScale) => HalfWidth(size) * unitScale;
    static LanleRel.Core.Geometry.Point3 Point(Autodesk.AutoCAD.Geometry.Point3d p) => new(p.X, p.Y, p.Z);
    static Point3d Mid(Point3d a, Point3d b) => a + (b - a) * .5;
    static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    /// <summary>
    /// Matches the line in either direction within Tolerance.
    /// </summary>
    static bool Matches(Line line, Point3d a, Point3d b) =>
        (line.StartPoint.DistanceTo(a) <= Tolerance && line.EndPoint.DistanceTo(b) <= Tolerance) ||
        (line.EndPoint.DistanceTo(a) <= Tolerance && line.StartPoint.DistanceTo(b) <= Tolerance);
}
