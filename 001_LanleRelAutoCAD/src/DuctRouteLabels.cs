/*
 * Merges straight rectangular duct sections that meet end to end into routes, and keeps one label
 * per route. The constructor builds the shared groups map once, and only when flanges are shown;
 * Get, NormalizeTargets and Consolidate all read that map afterwards. Consolidate collects the
 * TEXT and MTEXT labels linked to any member of a route. It keeps one of them at the owner
 * section, relabels and re-links it, and erases the rest.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

internal sealed class DuctRouteLabels
{
    internal DuctRouteLabels(Database database, Transaction transaction, IEnumerable<ObjectId> candidates)
    {
        groups = [];
        flanged = DrawingSettingsStore.ReadDuctDisplaySettings(database).Flanges;
        if (!flanged)
            return;

        // Joints are matched on a 0.01 mm grid converted to drawing units. The same value sets the
        // minimum axis length and the step used when ranking owners.
        double tolerance = DrawingUnitConverter.MillimetersToDrawing(database, 0.01);
        Dictionary<ObjectId, Metadata.DuctMetadata> ducts = [];
        Dictionary<string, List<ObjectId>> endpoints = [];
        foreach (ObjectId id in candidates)
        {
            // Any entity with duct metadata registers its endpoints, so a fitting at a joint
            // counts toward the two-entity test below even though it is never grouped.
            if (id.IsErased || transaction.GetObject(id, OpenMode.ForRead) as Entity is not { } entity || !Metadata.TryRead(entity, out Metadata.DuctMetadata metadata))
                continue;

            foreach (Point3d point in new[] { metadata.Start, metadata.End })
            {
                string key = Key(point);
                if (!endpoints.TryGetValue(key, out List<ObjectId>? joined))
                    endpoints[key] = joined = [];
                joined.Add(id);
            }
            if (metadata.ComponentKind == "Straight" && metadata.Shape == DuctShape.Rectangular)
                ducts[id] = metadata;
        }

        HashSet<ObjectId> visited = [];
        foreach (KeyValuePair<ObjectId, Metadata.DuctMetadata> pair in ducts)
        {
            // A duct is marked visited when it is first reached, so each duct belongs to at most
            // one route.
            if (!visited.Add(pair.Key))
                continue;
            Vector3d axis = pair.Value.End - pair.Value.Start;
            if (axis.Length <= tolerance)
                continue;
            axis = axis.GetNormal();
            Stack<ObjectId> pending = [];
            List<ObjectId> members = [];
            pending.Push(pair.Key);

            while (pending.Count > 0)
            {
                ObjectId current = pending.Pop();
                members.Add(current);
                Metadata.DuctMetadata part = ducts[current];
                foreach (Point3d endpoint in new[] { part.Start, part.End })
                {
                    // Distinct stops a zero-length duct, whose two ends share a key, from being
                    // counted twice.
                    ObjectId[] joined = endpoints[Key(endpoint)].Distinct().ToArray();
                    // A route only continues through a joint shared by exactly two entities; a
                    // third part at the joint ends it there.
                    if (joined.Length != 2)
                        continue;
                    foreach (ObjectId candidate in joined)
                    {
                        if (visited.Contains(candidate) || !ducts.TryGetValue(candidate, out Metadata.DuctMetadata neighbour) || neighbour.Service != part.Service || Math.Abs(neighbour.Width - part.Width) > 0.001 || Math.Abs(neighbour.Height - part.Height) > 0.001)
                            continue;
                        Vector3d neighbourAxis = neighbour.End - neighbour.Start;
                        if (neighbourAxis.Length <= tolerance)
                            continue;
                        // Both vectors are unit length, so a cross product of length at most 1e-6
                        // means the ducts are parallel; because they share an endpoint, they also
                        // lie on one line.
                        if ((neighbourAxis.GetNormal().CrossProduct(axis) is Vector3d cross) && cross.Length <= 1e-6)
                        {
                            visited.Add(candidate);
                            pending.Push(candidate);
                        }
                    }
                }
            }

            if (members.Count < 2)
                continue;

            // Sorting the endpoints along the seed's axis gives the route's two ends, whatever
            // direction each section was drawn in.
            Point3d[] projected = members.SelectMany(id => new[] { ducts[id].Start, ducts[id].End }).OrderBy(point => (point - pair.Value.Start).DotProduct(axis)).ToArray();
            Point3d lower = projected.First();
            Point3d upper = projected.Last();
            Point3d center = lower + (upper - lower) * 0.5;
            // The owner is the section whose midpoint lies nearest the route centre, counted in
            // tolerance steps, with ties going to the lower handle. For example, sections 0–1000
            // and 1000–3000 give a centre of 1500 and midpoint distances of 1000 and 500, so the
            // second section owns the route.
            ObjectId owner = members.OrderBy(id => Math.Round(ducts[id].Midpoint.DistanceTo(center) / tolerance)).ThenBy(id => id.Handle.Value).First();
            Metadata.DuctMetadata route = ducts[owner] with { Start = lower, End = upper, Length = DrawingUnitConverter.DrawingToMillimeters(database, lower.DistanceTo(upper)) };
            // All members share this one Group instance, so Distinct and the label dictionary
            // treat them as a single route.
            Group group = new(owner, route, [.. members], [.. members.Select(id => ducts[id])], true);
            foreach (ObjectId id in members)
                groups[id] = group;
        }

        // Adding 0d turns a rounded -0 into +0, so both print the same. With a tolerance of 0.01,
        // the point (1000.004, 0, -0.003) gives "100000|0|0".
        string Key(Point3d point)
            => string.Join("|", new[] { Math.Round(point.X / tolerance) + 0d, Math.Round(point.Y / tolerance) + 0d, Math.Round(point.Z / tolerance) + 0d });
    }

    private readonly Dictionary<ObjectId, Group> groups;
    private readonly bool flanged;

    /// <summary>
    /// A duct outside any route gets a fresh one-member group. It is flagged as flanged only when
    /// flanges are shown and the duct is straight and rectangular.
    /// </summary>
    internal Group Get(ObjectId id, Metadata.DuctMetadata metadata)
        => groups.TryGetValue(id, out Group? group)
            ? group
            : new Group(id, metadata, [id], [metadata], flanged && metadata.ComponentKind == "Straight" && metadata.Shape == DuctShape.Rectangular);

    /// <summary>
    /// Replaces the handles of any route that has a listed member with the owner's handle alone.
    /// Removal comes first because the owner is itself a member.
    /// </summary>
    internal void NormalizeTargets(ISet<string> handles)
    {
        foreach (Group group in groups.Values.Distinct())
        {
            if (!group.Members.Any(id => handles.Contains(id.Handle.ToString())))
                continue;
            foreach (ObjectId id in group.Members)
                handles.Remove(id.Handle.ToString());
            handles.Add(group.Owner.Handle.ToString());
        }
    }

    internal void Consolidate(Database database, Transaction transaction, IEnumerable<ObjectId> candidates, ISet<string>? targets = null)
    {
        // The map is keyed by every member's handle, so labels linked to any section are collected
        // for the route.
        Dictionary<string, Group> ownerGroups = groups.ToDictionary(pair => pair.Key.Handle.ToString(), pair => pair.Value);
        Dictionary<Group, List<Entity>> attached = [];
        foreach (ObjectId id in candidates)
        {
            if (id.IsErased || id.ObjectClass.DxfName is not "TEXT" and not "MTEXT" || transaction.GetObject(id, OpenMode.ForRead) as Entity is not { } entity)
                continue;
            string? handle = AnnotationLabelRegistry.ReadHandle(entity, FlowAnnotationService.DuctAppName) ?? AnnotationLabelRegistry.ReadHandle(entity, AnnotationLabelRegistry.DuctAppName);
            if (handle is null || !ownerGroups.TryGetValue(handle, out Group? group))
                continue;
            if (!attached.TryGetValue(group, out List<Entity>? labels))
                attached[group] = labels = [];
            labels.Add(entity);
        }

        foreach (KeyValuePair<Group, List<Entity>> pair in attached)
        {
            if (targets is not null && !pair.Key.Members.Any(id => targets.Contains(id.Handle.ToString())))
                continue;
            // An MText label wins over DBText; among labels of the same kind, the one anchored
            // nearest the route midpoint is kept.
            Entity keep = pair.Value.OrderBy(entity => entity is MText ? 0 : 1).ThenBy(Distance).First();
            // Only DBText is rewritten to the route label.
            if (keep is DBText text && text.TextString != pair.Key.Metadata.Label)
            {
                // forceOpenOnLockedLayer lets the upgrade to write succeed even when the label is
                // on a locked layer.
                transaction.GetObject(keep.ObjectId, OpenMode.ForWrite, false, true);
                text.TextString = pair.Key.Metadata.Label;
                text.AdjustAlignment(database);
            }
            ObjectId owner = pair.Key.Owner;
            bool wrongOwner = (AnnotationLabelRegistry.ReadHandle(keep, FlowAnnotationService.DuctAppName) ?? AnnotationLabelRegistry.ReadHandle(keep, AnnotationLabelRegistry.DuctAppName)) != owner.Handle.ToString();
            bool nearCenter = AnchorPoint(keep).DistanceTo(pair.Key.Metadata.Midpoint) < DrawingUnitConverter.MillimetersToDrawing(database, 0.01);
            // A sole label already linked to the owner stays put unless it lies within 0.01 mm of
            // the route midpoint but off the owner's anchor. In every other case it is moved and
            // re-linked.
            if (pair.Value.Count <= 1 && !wrongOwner && (!nearCenter || AnchorPoint(keep).DistanceTo(pair.Key.Anchor) <= 1e-7))
                continue;

            transaction.GetObject(keep.ObjectId, OpenMode.ForWrite, false, true);
            keep.TransformBy(Matrix3d.Displacement(pair.Key.Anchor - AnchorPoint(keep)));
            // The label is re-linked only under the application names it already carries.
            foreach (string appName in new[] { AnnotationLabelRegistry.DuctAppName, FlowAnnotationService.DuctAppName })
                if (AnnotationLabelRegistry.ReadHandle(keep, appName) is not null)
                    AnnotationLabelRegistry.Attach(database, transaction, keep, owner, appName);
            foreach (Entity duplicate in pair.Value.Where(label => label != keep))
                ((Entity)transaction.GetObject(duplicate.ObjectId, OpenMode.ForWrite, false, true)).Erase();

            Point3d AnchorPoint(Entity entity)
                => entity switch
                {
                    MText mtext => FlowCombinedLabelWriter.DimensionCenter(mtext),
                    DBText label => AnnotationLabelRegistry.Anchor(label),
                    _ => pair.Key.Metadata.Midpoint,
                };

            double Distance(Entity entity)
            {
                return AnchorPoint(entity).DistanceTo(pair.Key.Metadata.Midpoint);
            }
        }
    }

    internal sealed record Group(ObjectId Owner, Metadata.DuctMetadata Metadata, ObjectId[] Members, Metadata.DuctMetadata[] Sections, bool Flanged)
    {
        /// <summary>
        /// Kept labels go to the owner section's midpoint, not to the route midpoint.
        /// </summary>
        internal Point3d Anchor => Sections[Array.IndexOf(Members, Owner)].Midpoint;
    }
}
