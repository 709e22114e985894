/*
 * Edits duct polylines in place: it stretches straight ducts, slides transitions sideways, and
 * moves one end of a transition. Each public method first checks the neighbouring ducts of the
 * same service, which it opens through one transaction. It collects the planned changes and
 * returns with a console message, without committing, when a neighbour blocks the edit. Otherwise
 * it rewrites the vertices, re-attaches metadata with a recomputed length, moves the matching
 * centerlines and labels, and commits. Entities with no ObjectId or database change directly, with
 * no neighbour checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanleRel.Core.Ducts;
using DuctMetadata = LanleRel.AutoCAD.Metadata.DuctMetadata;

namespace LanleRel.AutoCAD;

/// <summary>In-place editing for selected straight ducts and transitions.</summary>
internal static class DuctStretchEditor
{
    /// <summary>
    /// Drawing-unit distance used both for point matching and for ignoring tiny or degenerate
    /// vectors.
    /// </summary>
    const double Tolerance = .01;

    /// <summary>Stretches a straight duct unless doing so would disconnect a neighbour.</summary>
    public static void ResizeStraight(Polyline entity, DuctMetadata source, Point3d start, Point3d end)
    {
        // An entity not yet in a database has no neighbours to disconnect, so its geometry and
        // metadata change without a transaction.
        if (entity.ObjectId.IsNull || entity.Database == null) { SetStraight(entity, source, start, end); return; }
        Transaction transaction = entity.Database.TransactionManager.StartTransaction();
        try
        {
            List<Entity> entities = ReadEntities(entity.Database, transaction);
            foreach (Entity item in entities)
            {
                if (item.ObjectId == entity.ObjectId || !Metadata.TryRead(item, out DuctMetadata candidate) || !SameService(source.Service, candidate.Service)) continue;
                // An end that moves less than Tolerance does not count as moved, so a neighbour
                // touching it does not block the stretch.
                bool startMoved = !Same(source.Start, start), endMoved = !Same(source.End, end);
                if ((startMoved && Touches(candidate, source.Start)) || (endMoved && Touches(candidate, source.End)))
                {
                    CadConsole.WriteLine("This end is connected. Move the transition grip, or extend the free end."); return;
                }
            }
            SetStraight(entity, source, start, end);
            // Centerlines and labels are found by the old points and midpoint still held in
            // source, then moved to the new ones.
            UpdateAnnotations(entities, source, start, end);
            transaction.Commit();
        }
        finally { transaction?.Dispose(); }
    }

    /// <summary>Translates a transition and shortens or lengthens its adjacent straights.</summary>
    public static void MoveTransition(Polyline entity, DuctMetadata source, Vector3d offset)
    {
        // Vertices 0 and 3 form the start-side edge, and the normal is perpendicular to it in the
        // XY plane. For example, p0 (0,100) and p3 (0,0) give the normal (-1,0), and an offset of
        // (30,20) projects to a displacement of (30,0).
        Vector3d axis = entity.GetPoint3dAt(0) - entity.GetPoint3dAt(3);
        // A collapsed edge gives no direction to slide along.
        if (axis.Length <= Tolerance) return;
        Vector3d normal = new Vector3d(-axis.Y, axis.X, 0).GetNormal();
        Vector3d displacement = normal * offset.DotProduct(normal);
        if (displacement.Length <= Tolerance) return;
        if (entity.ObjectId.IsNull || entity.Database == null) { TranslateTransition(entity, source, displacement); return; }
        Transaction transaction = entity.Database.TransactionManager.StartTransaction();
        try
        {
            List<Entity> entities = ReadEntities(entity.Database, transaction);
            var changes = new List<(Polyline Straight, DuctMetadata Metadata, Point3d Start, Point3d End)>();
            foreach (Entity item in entities)
            {
                if (item.ObjectId == entity.ObjectId || !Metadata.TryRead(item, out DuctMetadata meta) || !SameService(source.Service, meta.Service)) continue;
                // A neighbour can meet either transition end with either of its own ends.
                bool atStart = Same(meta.Start, source.Start) || Same(meta.Start, source.End);
                bool atEnd = Same(meta.End, source.Start) || Same(meta.End, source.End);
                if (!atStart && !atEnd) continue;
                // Only four-vertex, non-flexible straights can be shortened or lengthened; any
                // other attached component cancels the whole move.
                if (item is not Polyline straight || straight.NumberOfVertices != 4 || meta.ComponentKind != "Straight" ||
                    meta.Shape == DuctShape.Flexible)
                {
                    CadConsole.WriteLine("The transition can only slide between straight ducts."); return;
                }
                // Only the straight's end that touches the transition follows it, so the straight
                // changes length while its far end stays fixed.
                Point3d start = atStart ? meta.Start + displacement : meta.Start;
                Point3d end = atEnd ? meta.End + displacement : meta.End;
                Vector3d lengthAxis = meta.End - meta.Start;
                // Rejects a straight under 1 unit long, a result of 1 unit or less measured along
                // the original direction, and a displacement not parallel to the straight. For
                // example, a straight from (0,0) to (100,0) with displacement (30,0) becomes 130
                // long with a zero cross product, so it is accepted.
                if (lengthAxis.Length <= 1 || (end - start).DotProduct(lengthAxis.GetNormal()) <= 1 ||
                    lengthAxis.GetNormal().CrossProduct(displacement).Length > Tolerance)
                {
                    CadConsole.WriteLine("Not enough straight duct length for this transition movement."); return;
                }
                // Changes are only recorded here, so a rejection by a later neighbour leaves every
                // straight untouched.
                changes.Add((straight, meta, start, end));
            }
            foreach (var change in changes)
            {
                // ReadEntities opened everything for read, so each straight is made writable
                // before its vertices change.
                change.Straight.UpgradeOpen();
                SetStraight(change.Straight, change.Metadata, change.Start, change.End);
                UpdateAnnotations(entities, change.Metadata, change.Start, change.End);
            }
            // The transition's fold lines (unlabelled lines on its layer that meet its corners)
            // slide with it, matched before its corners move.
            Point3d[] corners = [.. Enumerable.Range(0, 4).Select(entity.GetPoint3dAt)];
            foreach (Line line in entities.OfType<Line>().Where(line => !line.IsErased && line.LayerId == entity.LayerId && !Metadata.TryRead(line, out _)
                && corners.Any(corner => Same(line.StartPoint, corner) || Same(line.EndPoint, corner))))
            {
                line.UpgradeOpen();
                line.TransformBy(Matrix3d.Displacement(displacement));
            }
            TranslateTransition(entity, source, displacement);
            // The annotations move from the transition's old endpoints to its displaced ones.
            UpdateAnnotations(entities, source, source.Start + displacement, source.End + displacement);
            transaction.Commit();
        }
        finally { transaction?.Dispose(); }
    }

    /// <summary>Moves one transition end and stretches the straight duct attached to it.</summary>
    public static void ResizeTransitionEnd(Polyline entity, DuctMetadata source, bool moveStart, Vector3d offset)
    {
        Vector3d axis = entity.GetPoint3dAt(0) - entity.GetPoint3dAt(3);
        if (axis.Length <= Tolerance) return;
        Vector3d normal = new Vector3d(-axis.Y, axis.X, 0).GetNormal();
        // Orient the normal from Start toward End so a positive offset always points downstream;
        // the length check below relies on this sign to measure the transition's own length.
        if (normal.DotProduct(source.End - source.Start) < 0) normal = -normal;
        // With the normal pointing downstream, the projected offset is signed along the duct.
        Vector3d displacement = normal * offset.DotProduct(normal);
        if (displacement.Length <= Tolerance) return;
        Point3d transitionStart = moveStart ? source.Start + displacement : source.Start;
        Point3d transitionEnd = moveStart ? source.End : source.End + displacement;
        // For example, Start (0,0), End (100,0) and moveStart with displacement (30,0) leave a
        // length of 70. A displacement of (120,0) would give -20 and is rejected.
        if ((transitionEnd - transitionStart).DotProduct(normal) <= 1) return; // Reject an impossible inner end.
        if (entity.ObjectId.IsNull || entity.Database == null)
        {
            SetTransitionEnd(entity, source, moveStart, displacement); return;
        }
        Transaction transaction = entity.Database.TransactionManager.StartTransaction();
        try
        {
            List<Entity> entities = ReadEntities(entity.Database, transaction);
            // Straights are matched against the transition end that moves, and their touching end
            // goes to newEnd.
            Point3d oldEnd = moveStart ? source.Start : source.End, newEnd = oldEnd + displacement;
            var straightChanges = new List<(Polyline Straight, DuctMetadata Metadata, Point3d Start, Point3d End)>();
            foreach (Entity item in entities)
            {
                if (item.ObjectId == entity.ObjectId || !Metadata.TryRead(item, out DuctMetadata meta) || !SameService(source.Service, meta.Service)) continue;
                bool atStart = Same(meta.Start, oldEnd), atEnd = Same(meta.End, oldEnd);
                if (!atStart && !atEnd) continue;
                if (item is not Polyline straight || straight.NumberOfVertices != 4 || meta.ComponentKind != "Straight" ||
                    meta.Shape == DuctShape.Flexible)
                {
                    CadConsole.WriteLine("A transition end can only be adjusted next to a straight duct."); return;
                }
                // The straight's touching end takes the new position and its other end stays, so
                // the straight stretches or shrinks.
                Point3d start = atStart ? newEnd : meta.Start, end = atEnd ? newEnd : meta.End;
                Vector3d lengthAxis = meta.End - meta.Start;
                // The displacement must run along the straight's axis; a sideways move would bend
                // it.
                if (lengthAxis.Length <= 1 || (end - start).DotProduct(lengthAxis.GetNormal()) <= 1 ||
                    displacement.CrossProduct(lengthAxis.GetNormal()).Length > Tolerance)
                {
                    CadConsole.WriteLine("Not enough straight duct length to adjust the transition."); return;
                }
                straightChanges.Add((straight, meta, start, end));
            }
            foreach (var change in straightChanges)
            {
                change.Straight.UpgradeOpen();
                SetStraight(change.Straight, change.Metadata, change.Start, change.End);
                UpdateAnnotations(entities, change.Metadata, change.Start, change.End);
            }
            // Fold lines are found from the transition's current corners, so
            // MoveTransitionFoldLines must run before SetTransitionEnd shifts those corners.
            entity.UpgradeOpen();
            // Translate the outer fold line with the moved end, preserving a step transition's direction change.
            MoveTransitionFoldLines(entities, entity, moveStart, displacement);
            SetTransitionEnd(entity, source, moveStart, displacement);
            UpdateAnnotations(entities, source, transitionStart, transitionEnd);
            transaction.Commit();
        }
        finally { transaction?.Dispose(); }
    }

    /// <summary>
    /// Vertices 0 and 3 shift by the start offset, and vertices 1 and 2 by the end offset. Moving
    /// only the end by (30,0) therefore widens the polyline's far side by 30. Z is dropped because
    /// Polyline vertices are 2D.
    /// </summary>
    static void SetStraight(Polyline entity, DuctMetadata source, Point3d start, Point3d end)
    {
        Vector3d startOffset = start - source.Start, endOffset = end - source.End;
        for (int index = 0; index < 4; index++)
        {
            Point3d point = entity.GetPoint3dAt(index);
            Point3d target = point + (index == 0 || index == 3 ? startOffset : endOffset);
            entity.SetPointAt(index, new Point2d(target.X, target.Y));
        }
        Attach(entity, source, start, end);
    }

    /// <summary>
    /// Both the vertices and the recorded endpoints shift by the same offset, so the stored length
    /// stays the same.
    /// </summary>
    static void TranslateTransition(Polyline entity, DuctMetadata source, Vector3d offset)
    {
        entity.TransformBy(Matrix3d.Displacement(offset));
        Attach(entity, source, source.Start + offset, source.End + offset);
    }

    /// <summary>
    /// Moves only the start-side vertices 0 and 3 or the end-side vertices 1 and 2, then records
    /// the matching new endpoint.
    /// </summary>
    static void SetTransitionEnd(Polyline entity, DuctMetadata source, bool moveStart, Vector3d displacement)
    {
        foreach (int index in moveStart ? [0, 3] : new[] { 1, 2 })
        {
            Point3d point = entity.GetPoint3dAt(index) + displacement;
            entity.SetPointAt(index, new Point2d(point.X, point.Y));
        }
        Attach(entity, source, moveStart ? source.Start + displacement : source.Start,
            moveStart ? source.End : source.End + displacement);
    }

    /// <summary>Keeps a step transition's original outer fold line attached beside the retained end.</summary>
    static void MoveTransitionFoldLines(IEnumerable<Entity> entities, Polyline transition, bool moveStart, Vector3d displacement)
    {
        // The corners are read before the transition itself moves, because that is where the fold
        // lines still meet it.
        Point3d[] oldPoints = moveStart
            ? [transition.GetPoint3dAt(0), transition.GetPoint3dAt(3)]
            : [transition.GetPoint3dAt(1), transition.GetPoint3dAt(2)];
        foreach (Line line in entities.OfType<Line>())
        {
            // Lines that are erased, lie on another layer, or carry duct metadata are not fold
            // lines.
            if (line.IsErased || line.LayerId != transition.LayerId || Metadata.TryRead(line, out _)) continue;
            bool atStart = oldPoints.Any(point => Same(line.StartPoint, point));
            bool atEnd = oldPoints.Any(point => Same(line.EndPoint, point));
            if (!atStart && !atEnd) continue;
            line.UpgradeOpen();
            // Each endpoint moves only if it sat on a moved corner, so a line's far endpoint stays
            // put.
            if (atStart) line.StartPoint += displacement;
            if (atEnd) line.EndPoint += displacement;
        }
    }

    /// <summary>
    /// Recomputes the length from the new endpoints and rewrites the metadata. Any shape other than
    /// rectangular is normalised with the circular end diameter.
    /// </summary>
    static void Attach(Entity entity, DuctMetadata source, Point3d start, Point3d end)
    {
        // The stored length is in millimetres in any drawing unit.
        double length = DrawingUnitConverter.DrawingToMillimeters(entity.Database ?? HostApplicationServices.WorkingDatabase, start.DistanceTo(end));
        DuctDimensions normalized = source.Shape == DuctShape.Rectangular
            ? DuctDimensions.Rectangular(source.EndWidth, source.EndHeight, length)
            : DuctDimensions.Circular(source.EndDiameter, length);
        Metadata.Attach(entity, source.Service, source.ComponentKind, source.ToDimensions(length), normalized, start, end);
    }

    static List<Entity> ReadEntities(Database database, Transaction transaction)
    {
        List<Entity> entities = new();
        foreach (ObjectId id in DuctQuery.Candidates(database, transaction, true))
        {
            // Erased ids and objects that are not entities are skipped; every entity is opened for
            // read only.
            if (id.IsErased || transaction.GetObject(id, OpenMode.ForRead) is not Entity entity) continue;
            entities.Add(entity);
        }
        return entities;
    }

    /// <summary>
    /// A centerline on the centerline layer is matched to the old endpoints in either direction and
    /// keeps that direction. A label on the text layer at the old midpoint is shifted by the change
    /// in midpoint. For example, moving from (0,0)-(100,0) to (0,0)-(130,0) shifts the label by
    /// (15,0).
    /// </summary>
    static void UpdateAnnotations(IEnumerable<Entity> entities, DuctMetadata source, Point3d start, Point3d end)
    {
        foreach (Entity entity in entities)
        {
            if (entity is Line line && line.Layer == DuctEntityWriter.CenterlineLayerName)
            {
                bool forward = Same(line.StartPoint, source.Start) && Same(line.EndPoint, source.End);
                bool reverse = Same(line.StartPoint, source.End) && Same(line.EndPoint, source.Start);
                if (!forward && !reverse) continue;
                line.UpgradeOpen();
                line.StartPoint = forward ? start : end; line.EndPoint = forward ? end : start;
            }
            else if (entity is DBText text && text.Layer == DuctEntityWriter.TextLayerName &&
                     (Same(text.Position, source.Midpoint) || Same(text.AlignmentPoint, source.Midpoint)))
            {
                text.UpgradeOpen(); text.TransformBy(Matrix3d.Displacement(start + (end - start) / 2 - source.Midpoint));
            }
        }
    }

    /// <summary>
    /// Points within 0.01 drawing units count as the same point.
    /// </summary>
    static bool Same(Point3d a, Point3d b) => a.DistanceTo(b) <= Tolerance;
    /// <summary>
    /// True when either endpoint of the duct lies on the point, meaning the duct is connected
    /// there.
    /// </summary>
    static bool Touches(DuctMetadata metadata, Point3d point) => Same(metadata.Start, point) || Same(metadata.End, point);

    /// <summary>Compares service names independent of the user's accidental capitalisation.</summary>
    static bool SameService(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
