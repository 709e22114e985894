/*
 * Splits long straight rectangular ducts into sections of a set maximum length, and merges earlier
 * sections back together when that length has changed. Divide first calls Recombine, then cuts
 * each qualifying closed four-vertex polyline along its route axis. The original entity becomes
 * the first section and clones are appended for the rest. Every section gets extended data under
 * one registered application, holding its kind, the section length and the handle of the run it
 * came from. Text labels bound to a split or erased duct are moved to a surviving section.
 * PrepareLengthChange re-tags flanged routes with the old length so that a later Recombine merges
 * them.
 */
namespace LanleRel.AutoCAD;

using System.Linq;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanleRel.Core.Ducts;

/// <summary>Divides straight rectangular ducts into fixed-length sections and recombines them.</summary>
internal static class DuctSectionService
{
    /// <summary>
    /// Extended data under this name, as written by Mark, holds the application name, then
    /// "Section" or "Remainder", then the section length and then the run handle.
    /// </summary>
    private const string SectionApp = "2DUCT_SECTION";
    /// <summary>Sections shorter than this length are marked as remainders.</summary>
    internal const double MinimumRemainderMillimeters = 100;
    /// <summary>
    /// Index 1 is the first value after the application name. An entity with no data under this
    /// application gives null, so the result is false.
    /// </summary>
    internal static bool IsRemainder(Entity entity)
    {
        using var data = entity.GetXDataForApplication(SectionApp);
        return data?.AsArray().Skip(1).FirstOrDefault().Value as string == "Remainder"; }
    /// <summary>
    /// A buffer holding only the application name replaces, and so drops, this application's values
    /// on the entity. Entities without such data are left untouched.
    /// </summary>
    internal static void ClearRemainder(Entity entity)
    { using var data = entity.GetXDataForApplication(SectionApp); if (data == null) return; using var clear = new ResultBuffer(new TypedValue(1001, SectionApp)); entity.XData = clear; }
    /// <summary>
    /// Returns true if Recombine merged anything or if any duct was split. When candidates is
    /// given, it is both the input set and the output set, since new section ids are appended to
    /// it.
    /// </summary>
    internal static bool Divide(Database database, Transaction transaction, BlockTableRecord space, double maximumLength, double tolerance, List<ObjectId> candidates = null)
    {
        bool recombined = Recombine(database, transaction, maximumLength, tolerance, candidates);
        // Only ducts whose route is longer than maximumLength plus tolerance are kept. Erased ids
        // become null and are dropped by the pattern check.
        var routes = (candidates ?? DuctQuery.Candidates(database, transaction).ToList())
            .Select(id => id.IsErased ? null : transaction.GetObject(id, OpenMode.ForRead) as Polyline).Cast<Polyline>()
            .Where(source => source is { Closed: true, NumberOfVertices: 4 } && Metadata.TryRead(source, out var route) && route.Shape == DuctShape.Rectangular && route.ComponentKind == DuctComponentKind.Straight.ToString() && route.Start.DistanceTo(route.End) > maximumLength + tolerance).ToArray();
        if (routes.Length == 0) return recombined;
        // The application must be registered in the table before extended data can be written
        // under its name.
        var regApps = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForRead);
        if (!regApps.Has(SectionApp)) { regApps.UpgradeOpen(); using var regApp = new RegAppTableRecord { Name = SectionApp }; regApps.Add(regApp); transaction.AddNewlyCreatedDBObject(regApp, true); }
        // Text and multiline text labels are indexed by the handle of the duct they point to.
        // Labels from both annotation applications are included, and handle case is ignored.
        var labelsByRoute = new Dictionary<string, List<Entity>>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var labelId in DuctQuery.Candidates(database, transaction, true)) {
            if (labelId.IsErased || labelId.ObjectClass.DxfName != "TEXT" && labelId.ObjectClass.DxfName != "MTEXT") continue;
            if (transaction.GetObject(labelId, OpenMode.ForRead) is not Entity label) continue;
            var handle = AnnotationLabelRegistry.ReadHandle(label, AnnotationLabelRegistry.DuctAppName) ?? AnnotationLabelRegistry.ReadHandle(label, FlowAnnotationService.DuctAppName);
            if (handle == null) continue;
            if (!labelsByRoute.TryGetValue(handle, out var labels)) labelsByRoute[handle] = labels = [];
            labels.Add(label);
        }
        bool changed = false;
        double remainderLimit = DrawingUnitConverter.MillimetersToDrawing(database, MinimumRemainderMillimeters);
        foreach (var source in routes) {
            Metadata.TryRead(source, out var metadata); var a = source.GetPoint3dAt(0); var b = source.GetPoint3dAt(1); var c = source.GetPoint3dAt(2); var d = source.GetPoint3dAt(3);
            // The route ends must sit at the midpoints of edges a–d and b–c, and no segment may
            // bulge. Otherwise the a–b edge cannot be treated as the straight route side, and the
            // duct is skipped.
            if (metadata.Start.DistanceTo(a + (d - a) * .5) > tolerance || metadata.End.DistanceTo(b + (c - b) * .5) > tolerance || Enumerable.Range(0, 4).Any(index => System.Math.Abs(source.GetBulgeAt(index)) > 1e-6)) continue;
            var delta = metadata.End - metadata.Start; double total = delta.Length;
            // This caps the number of sections so that a tiny maximum length cannot create an
            // unbounded number of entities.
            if (total / maximumLength > 100000) throw new System.InvalidOperationException("The duct requires too many sections. Increase the duct length in Settings.");
            // For example, total 2500, maximum 1000 and tolerance 0.5 give ceil(2499.5/1000) = 3
            // sections: 0–1000, 1000–2000 and 2000–2500. With a total of 2000.3 the result is
            // ceil(1999.8/1000) = 2, so the small leftover is absorbed by the last section.
            int count = (int)System.Math.Ceiling((total - tolerance) / maximumLength); changed = true;
            labelsByRoute.TryGetValue(source.ObjectId.Handle.ToString(), out var attachedLabels);
            var createdSections = new List<(ObjectId Id, Point3d Midpoint)>();
            // The loop runs from the last index down. Every clone is therefore copied from the
            // source before index 0 rewrites the source itself.
            for (int index = count - 1; index >= 0; index--) {
                // start and finish are fractions of the route. The last section always ends at 1,
                // so rounding never leaves a gap at the far end.
                double start = index * maximumLength / total, finish = index == count - 1 ? 1 : (index + 1) * maximumLength / total;
                using var clone = index == 0 ? null : (Polyline)source.Clone(); var section = clone ?? source;
                // This upgrades the source to write mode, including on a locked layer, so it can
                // be reshaped into the first section.
                if (index == 0) transaction.GetObject(source.ObjectId, OpenMode.ForWrite, false, true);
                // Vertices are interpolated along the two long edges, a→b and d→c, and Z is
                // dropped for the polyline.
                section.SetPointAt(0, XY(a + (b - a) * start)); section.SetPointAt(1, XY(a + (b - a) * finish));
                section.SetPointAt(2, XY(d + (c - d) * finish)); section.SetPointAt(3, XY(d + (c - d) * start));
                var sectionStart = metadata.Start + delta * start; var sectionEnd = metadata.Start + delta * finish;
                // The section length is converted to millimeters before it goes into the duct
                // dimensions.
                var dimensions = metadata.ToDimensions(DrawingUnitConverter.DrawingToMillimeters(database, sectionStart.DistanceTo(sectionEnd)));
                Metadata.Attach(transaction, database, section, metadata.Service, DuctComponentKind.Straight.ToString(), dimensions, dimensions, sectionStart, sectionEnd);
                ClearRemainder(section);
                // Only the last section can be a remainder, and only when it is shorter than the
                // limit minus tolerance. Every section records the source handle as its run.
                Mark(section, maximumLength, source.ObjectId.Handle.ToString(), index == count - 1 && sectionStart.DistanceTo(sectionEnd) < remainderLimit - tolerance);
                // Only clones are appended to the space, because the source is already in the
                // database. New ids are added to candidates for the caller.
                if (index > 0) { if (!space.IsWriteEnabled) space.UpgradeOpen(); space.AppendEntity(section); transaction.AddNewlyCreatedDBObject(section, true); candidates?.Add(section.ObjectId); }
                // Section midpoints are kept so that labels can be rebound after the split.
                createdSections.Add((section.ObjectId, sectionStart + (sectionEnd - sectionStart) * .5));
            }
            if (attachedLabels != null) {
                foreach (var label in attachedLabels) {
                    // Each label moves to the section whose midpoint is nearest the original route
                    // midpoint. It is re-attached only under the applications it was already bound
                    // with.
                    var nearestSectionId = createdSections.OrderBy(section => section.Midpoint.DistanceTo(metadata.Midpoint)).First().Id;
                    transaction.GetObject(label.ObjectId, OpenMode.ForWrite, false, true);
                    foreach (var application in new[] { AnnotationLabelRegistry.DuctAppName, FlowAnnotationService.DuctAppName })
                        if (AnnotationLabelRegistry.ReadHandle(label, application) != null) AnnotationLabelRegistry.Attach(database, transaction, label, nearestSectionId, application);
                }
            }
        } return changed;
    }
    /// <summary>
    /// Writing this buffer replaces any earlier values this entity had under the application.
    /// </summary>
    private static void Mark(Entity entity, double length, string run, bool remainder)
    { using var data = new ResultBuffer(new TypedValue(1001, SectionApp), new TypedValue(1000, remainder ? "Remainder" : "Section"), new TypedValue(1040, length), new TypedValue(1000, run)); entity.XData = data; }
    /// <summary>
    /// Collects sections whose recorded length differs from length by more than tolerance and
    /// groups them by run handle. It then chains each group from start to end, merges every chain
    /// into its first member, erases the others and rebinds labels to the survivor.
    /// </summary>
    private static bool Recombine(Database database, Transaction transaction, double length, double tolerance, List<ObjectId> candidates)
    {
        var runs = new Dictionary<string, List<(Polyline Entity, Metadata.DuctMetadata Route)>>();
        foreach (var id in candidates ?? DuctQuery.Candidates(database, transaction).ToList()) {
            if (id.IsErased || transaction.GetObject(id, OpenMode.ForRead) is not Polyline entity || !entity.Closed || entity.NumberOfVertices != 4 || !Metadata.TryRead(entity, out var route) || route.ComponentKind != DuctComponentKind.Straight.ToString() || route.Shape != DuctShape.Rectangular || route.Start.DistanceTo(route.End) <= tolerance) continue;
            using var data = entity.GetXDataForApplication(SectionApp);
            var values = data?.AsArray();
            // Sections already tagged with the current length are skipped, so splitting at an
            // unchanged length does not undo itself.
            if (values == null || values.Length < 4 || values[2].Value is not double sectionLength || System.Math.Abs(sectionLength - length) <= tolerance || values[3].Value is not string run) continue;
            if (route.Start.DistanceTo(entity.GetPoint3dAt(0) + (entity.GetPoint3dAt(3) - entity.GetPoint3dAt(0)) * .5) > tolerance || route.End.DistanceTo(entity.GetPoint3dAt(1) + (entity.GetPoint3dAt(2) - entity.GetPoint3dAt(1)) * .5) > tolerance || Enumerable.Range(0, 4).Any(i => System.Math.Abs(entity.GetBulgeAt(i)) > 1e-6)) continue;
            if (!runs.TryGetValue(run, out var owned)) runs[run] = owned = []; owned.Add((entity, route));
        }
        var owners = new Dictionary<string, ObjectId>(System.StringComparer.OrdinalIgnoreCase); bool changed = false;
        foreach (var owned in runs.Values)
        {
            var pending = new List<(Polyline Entity, Metadata.DuctMetadata Route)>(owned);
            while (pending.Count > 0)
            {
                // A chain head is a member whose start no other member ends at. If none exists, as
                // in a closed loop, the remaining members of this run are left as they are.
                var first = pending.FirstOrDefault(item => !pending.Any(other => other.Entity != item.Entity && other.Route.End.DistanceTo(item.Route.Start) <= tolerance));
                if (first.Entity == null) break;
                var chain = new List<(Polyline Entity, Metadata.DuctMetadata Route)> { first }; pending.Remove(first);
                while (true)
                {
                    var last = chain.Last();
                    // The next link must start at the chain's end and match the head in service,
                    // size, layer, color, linetype, linetype scale and direction. The chain stops
                    // on zero or several matches, so ambiguous joins are never merged.
                    var next = pending.Where(item => item.Route.Start.DistanceTo(last.Route.End) <= tolerance && item.Route.Service == first.Route.Service && System.Math.Abs(item.Route.Width - first.Route.Width) < .001 && System.Math.Abs(item.Route.Height - first.Route.Height) < .001 && item.Entity.LayerId == first.Entity.LayerId && item.Entity.Color.Equals(first.Entity.Color) && item.Entity.LinetypeId == first.Entity.LinetypeId && item.Entity.LinetypeScale == first.Entity.LinetypeScale && (((item.Route.End - item.Route.Start).GetNormal()).IsEqualTo((first.Route.End - first.Route.Start).GetNormal(), new Tolerance(1e-6, 1e-6)))).ToArray();
                    if (next.Length != 1) break;
                    chain.Add(next[0]); pending.Remove(next[0]);
                }
                first.Entity.UpgradeOpen(); var tail = chain.Last();
                // The head keeps its near-end vertices 0 and 3 and takes the tail's far-end
                // vertices 1 and 2.
                first.Entity.SetPointAt(1, XY(tail.Entity.GetPoint3dAt(1))); first.Entity.SetPointAt(2, XY(tail.Entity.GetPoint3dAt(2)));
                var runLength = first.Route.Start.DistanceTo(tail.Route.End);
                var dimensions = first.Route.ToDimensions(DrawingUnitConverter.DrawingToMillimeters(database, runLength));
                Metadata.Attach(transaction, database, first.Entity, first.Route.Service, DuctComponentKind.Straight.ToString(), dimensions, dimensions, first.Route.Start, tail.Route.End);
                // The merged duct becomes its own run and carries the new length. A single-member
                // chain is also re-tagged this way and counts as a change.
                Mark(first.Entity, length, first.Entity.ObjectId.Handle.ToString(), runLength < DrawingUnitConverter.MillimetersToDrawing(database, MinimumRemainderMillimeters) - tolerance);
                // Each erased handle maps to the surviving head, so labels that pointed at erased
                // sections can be found below.
                foreach (var removed in chain.Skip(1)) { owners[removed.Entity.Handle.ToString()] = first.Entity.ObjectId; removed.Entity.UpgradeOpen(); removed.Entity.Erase(); }
                changed = true;
            }
        }
        if (owners.Count > 0)
            foreach (var id in DuctQuery.Candidates(database, transaction, true)) {
                if (id.IsErased || id.ObjectClass.DxfName != "TEXT" && id.ObjectClass.DxfName != "MTEXT" || transaction.GetObject(id, OpenMode.ForRead) is not Entity label) continue;
                foreach (var application in new[] { AnnotationLabelRegistry.DuctAppName, FlowAnnotationService.DuctAppName }) {
                    var handle = AnnotationLabelRegistry.ReadHandle(label, application);
                    if (handle != null && owners.TryGetValue(handle, out var owner)) { transaction.GetObject(id, OpenMode.ForWrite, false, true); AnnotationLabelRegistry.Attach(database, transaction, label, owner, application); }
                }
            }
        return changed;
    }
    /// <summary>
    /// Runs in its own transaction and commits it. oldMillimeters is the section length that was in
    /// force before the change.
    /// </summary>
    internal static void PrepareLengthChange(Database database, double oldMillimeters)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        var regApps = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForRead);
        if (!regApps.Has(SectionApp)) { regApps.UpgradeOpen(); using var regApp = new RegAppTableRecord { Name = SectionApp }; regApps.Add(regApp); transaction.AddNewlyCreatedDBObject(regApp, true); }
        var ids = DuctQuery.Candidates(database, transaction).ToArray();
        var labels = new DuctRouteLabels(database, transaction, ids);
        // The tolerance here is fixed at 0.01 mm, converted to drawing units.
        var corrected = new HashSet<ObjectId>(); double length = DrawingUnitConverter.MillimetersToDrawing(database, oldMillimeters), tolerance = DrawingUnitConverter.MillimetersToDrawing(database, .01);
        foreach (var id in ids)
        {
            if (id.IsErased || transaction.GetObject(id, OpenMode.ForRead) is not Entity entity || !Metadata.TryRead(entity, out var metadata)) continue;
            // The corrected set makes sure each route owner is processed once, even though every
            // member id leads back to the same route.
            var route = labels.Get(id, metadata); if (!route.Flanged || route.Members.Length < 2 || !corrected.Add(route.Owner)) continue;
            var axis = (route.Metadata.End - route.Metadata.Start).GetNormal();
            // Members are ordered by projecting each section start onto the route axis.
            var members = route.Members.Zip(route.Sections, (member, section) => (Id: member, Section: section)).OrderBy(item => (item.Section.Start - route.Metadata.Start).DotProduct(axis)).ToArray();
            // Routes that do not look like a split at the old length are left untouched. Every
            // member but the last must match it within tolerance, and the last must not exceed it.
            if (members.Take(members.Length - 1).Any(item => System.Math.Abs(item.Section.Start.DistanceTo(item.Section.End) - length) > tolerance)) continue;
            var last = members.Last(); if (last.Section.Start.DistanceTo(last.Section.End) > length + tolerance) continue;
            // Each member is re-tagged with the old length and the first member's handle as its
            // run. Recombine, which runs under the new length, then sees one run whose length
            // differs and merges it.
            foreach (var member in members) { var changing = (Entity)transaction.GetObject(member.Id, OpenMode.ForWrite); Mark(changing, length, members[0].Id.Handle.ToString(), member.Section.Start.DistanceTo(member.Section.End) < DrawingUnitConverter.MillimetersToDrawing(database, MinimumRemainderMillimeters) - tolerance); }
        } transaction.Commit();
    }
    /// <summary>
    /// Polyline vertices are 2D, so Z is discarded.
    /// </summary>
    private static Point2d XY(Point3d point) => new(point.X, point.Y);
}
