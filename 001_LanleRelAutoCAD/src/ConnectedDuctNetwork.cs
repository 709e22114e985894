/*
 * Builds an undirected connectivity graph over the duct elements and block components of one
 * drawing, then walks it to decide which objects belong with one or more seeds. Each entry point
 * opens its own transaction and collects candidates from DuctQuery. It scales their coordinates
 * into the search units and fills one adjacency dictionary through a fixed series of connect
 * passes. It then runs breadth-first searches over that dictionary. ResolveDownstream and
 * ResolveForDeletion share ResolveDownstreamCore, which keeps the seed's upstream side out of the
 * result; Resolve returns the whole connected set, and ResolveSelection unions the downstream sets
 * of filtered seeds.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

internal static class ConnectedDuctNetwork
{
    /// <summary>
    /// Shared distance limit in the normalized search units, used for port coincidence, inlet
    /// matching, trunk face matching and as the lower bound of a side-face hit.
    /// </summary>
    private const double ConnectionTolerance = 2.0;

    /// <summary>
    /// Same traversal as ResolveForDeletion, except that when the seed is a flexible duct,
    /// connected components are traversed as part of its assembly instead of being blocked.
    /// </summary>
    public static ObjectId[] ResolveDownstream(Database database, ObjectId seedId)
    {
        return ResolveDownstreamCore(database, seedId, preserveFlexibleTerminal: false);
    }

    /// <summary>
    /// Seeds that are null, invalid, erased, from another database, not entities or of an
    /// unaccepted kind are dropped silently. Each remaining root is resolved separately and the
    /// sets are unioned. An exception from any root's resolution propagates, and the partial union
    /// is discarded.
    /// </summary>
    public static ObjectId[] ResolveSelection(Database database, IEnumerable<ObjectId> seedIds)
    {
        List<ObjectId> roots = [];
        // This transaction only classifies the seeds and is committed before any resolution,
        // because each ResolveDownstream call starts its own transaction and rebuilds the whole
        // graph.
        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in seedIds.Distinct())
            {
                if (id.IsNull || !id.IsValid || id.IsErased || id.Database != database)
                {
                    continue;
                }

                if (transaction.GetObject(id, OpenMode.ForRead, false) is not Entity entity)
                {
                    continue;
                }

                // Mirrors the acceptance test in ResolveDownstreamCore, so a root collected here
                // does not hit that method's "Select a 2Duct..." exception.
                if ((Metadata.TryRead(entity, out Metadata.DuctMetadata metadata) && CanDeleteFrom(metadata.ComponentKind))
                    || (ComponentMetadata.TryRead(entity, out ComponentProperties properties)
                        && ComponentLibrary.IsAirflowTerminal(properties)))
                {
                    roots.Add(id);
                }
            }

            transaction.Commit();
        }

        HashSet<ObjectId> result = [];
        foreach (ObjectId root in roots)
        {
            // A root already reached from an earlier root is not resolved again, which saves a
            // full graph rebuild per duplicate.
            if (!result.Contains(root))
            {
                result.UnionWith(ResolveDownstream(database, root));
            }
        }

        return result.ToArray();
    }

    public static ObjectId[] ResolveForDeletion(Database database, ObjectId seedId)
    {
        return ResolveDownstreamCore(database, seedId, preserveFlexibleTerminal: true);
    }

    /// <summary>
    /// Resolves what goes with the seed. The seed's assembly is returned if it contains a flexible
    /// duct. A lone terminal returns just itself. Otherwise the method returns everything reachable
    /// from the seed without entering the part of the network behind its inlet (its Start point).
    /// It throws when the seed is unacceptable or when the upstream side loops back to the
    /// downstream side.
    /// </summary>
    private static ObjectId[] ResolveDownstreamCore(
        Database database,
        ObjectId seedId,
        bool preserveFlexibleTerminal)
    {
        using Transaction transaction = database.TransactionManager.StartTransaction();
        if (transaction.GetObject(seedId, OpenMode.ForRead, false) is not Entity seed)
        {
            throw new InvalidOperationException("Select a 2Duct duct, fitting or connected terminal.");
        }

        bool hasSeedMetadata = Metadata.TryRead(seed, out Metadata.DuctMetadata seedMetadata);
        bool isSeedTerminal = ComponentMetadata.TryRead(seed, out ComponentProperties? seedTerminal)
            && ComponentLibrary.IsAirflowTerminal(seedTerminal);
        if ((!hasSeedMetadata || !CanDeleteFrom(seedMetadata.ComponentKind)) && !isSeedTerminal)
        {
            throw new InvalidOperationException("Select a 2Duct duct, fitting or connected terminal.");
        }

        // When the seed has no duct metadata, the check above guarantees that it is an airflow
        // terminal, so seedTerminal is set here. Only elements and components of this service
        // enter the graph.
        string service = hasSeedMetadata ? seedMetadata.Service : seedTerminal.Service;
        // The search compares extents, ports and centrelines in metres; the
        // drawing coordinates themselves are not changed.
        double scale = 1.0 / DrawingUnitConverter.Scale(database);
        Point3d Normalize(Point3d point)
        {
            // Scales the position vector about the origin, so every distance between points scales
            // by the same factor.
            return Point3d.Origin + ((point - Point3d.Origin) * scale);
        }

        // Normalized extents, or null when the entity reports none; null extents then fail every
        // Contains and Intersects test.
        Extents3d? Bounds(Entity entity)
        {
            Extents3d? value = TryExtents(entity);
            return value.HasValue
                ? new Extents3d(Normalize(value.Value.MinPoint), Normalize(value.Value.MaxPoint))
                : null;
        }

        List<Element> elements = [];
        List<Component> components = [];
        foreach (ObjectId id in DuctQuery.Candidates(database, transaction))
        {
            if (id.IsErased
                || transaction.GetObject(id, OpenMode.ForRead, false) is not Entity entity)
            {
                continue;
            }

            // An entity that carries duct metadata for another service is not skipped here; it
            // falls through to the component test below.
            if (Metadata.TryRead(entity, out Metadata.DuctMetadata metadata)
                && string.Equals(service, metadata.Service, StringComparison.OrdinalIgnoreCase))
            {
                // The copy replaces only Start, End and Length; every other metadata field is kept
                // as read.
                elements.Add(new Element(
                    id,
                    metadata with
                    {
                        Start = Normalize(metadata.Start),
                        End = Normalize(metadata.End),
                        Length = metadata.Length * scale
                    },
                    Bounds(entity)));
                continue;
            }

            if (entity is BlockReference block && ComponentMetadata.TryRead(entity, out ComponentProperties properties)
                && string.Equals(service, properties.Service, StringComparison.OrdinalIgnoreCase))
            {
                // The terminal's connection point is read in block coordinates, moved to world
                // coordinates by the block transform and then normalized. Null means the component
                // is joined by extents in ConnectComponents.
                Point3d? sourceConnection = DuctAirflowCalculator.ReadTerminalConnection(
                    transaction,
                    block,
                    properties);
                Point3d? worldConnection = sourceConnection.HasValue
                    ? Normalize(sourceConnection.Value.TransformBy(block.BlockTransform))
                    : null;
                components.Add(new Component(
                    id,
                    properties,
                    Normalize(block.Position),
                    Bounds(entity),
                    worldConnection));
            }
        }

        // Every element and component gets a key up front, because Connect and the traversals
        // index the dictionary directly.
        Dictionary<ObjectId, HashSet<ObjectId>> adjacency = elements.Select(item => item.Id)
            .Concat(components.Select(item => item.Id))
            .ToDictionary(id => id, _ => new HashSet<ObjectId>());
        ConnectCoincidentPorts(elements, adjacency);
        ConnectBranchCarriers(elements, adjacency);
        ConnectFittingsToStraightFaces(elements, adjacency);
        ConnectComponents(elements, components, adjacency);
        // Runs last and also reports, per straight, which branches attach at its start face; these
        // are used as upstream candidates below.
        Dictionary<ObjectId, HashSet<ObjectId>> branchInterfaces = ConnectFittingInterfaces(
            transaction,
            elements,
            adjacency,
            scale);

        HashSet<ObjectId> carriers = elements
            .Where(item => IsCarrier(item.Metadata.ComponentKind))
            .Select(item => item.Id)
            .ToHashSet();
        // Assembly members are flexible ducts, elements of kind exactly "Branch" with no
        // BranchOutlet neighbour, and airflow terminals.
        HashSet<ObjectId> assemblyIds = elements
            .Where(item => item.Metadata.ComponentKind == "Flexible"
                || (item.Metadata.ComponentKind == "Branch"
                    && !adjacency[item.Id].Any(carriers.Contains)))
            .Select(item => item.Id)
            .Concat(components
                .Where(item => ComponentLibrary.IsAirflowTerminal(item.Properties))
                .Select(item => item.Id))
            .ToHashSet();

        // Breadth-first search that never enters a blocked id. Blocked starts are dropped, and the
        // unblocked starts are included in the result.
        HashSet<ObjectId> TraverseExcluding(IEnumerable<ObjectId> starts, HashSet<ObjectId> blocked)
        {
            HashSet<ObjectId> visited = new(starts.Where(id => !blocked.Contains(id)));
            Queue<ObjectId> pending = new(visited);
            while (pending.Count > 0)
            {
                foreach (ObjectId next in adjacency[pending.Dequeue()])
                {
                    if (!blocked.Contains(next) && visited.Add(next))
                    {
                        pending.Enqueue(next);
                    }
                }
            }

            return visited;
        }

        if (assemblyIds.Contains(seedId))
        {
            // Blocking every non-assembly node keeps the search inside the chain of flexible
            // ducts, detached branches and terminals around the seed.
            HashSet<ObjectId> protectedAssemblyIds = adjacency.Keys
                .Where(id => !assemblyIds.Contains(id))
                .ToHashSet();
            if (preserveFlexibleTerminal
                && hasSeedMetadata
                && seedMetadata.ComponentKind == "Flexible")
            {
                // When deleting from a flexible duct, connected components stay.
                protectedAssemblyIds.UnionWith(components.Select(item => item.Id));
            }
            HashSet<ObjectId> assembly = TraverseExcluding(new[] { seedId }, protectedAssemblyIds);
            bool assemblyHasFlexible = elements.Any(item =>
                assembly.Contains(item.Id)
                && item.Metadata.ComponentKind == "Flexible");
            // An assembly without a flexible duct falls through to the ordinary inlet-based
            // resolution.
            if (assemblyHasFlexible)
            {
                transaction.Commit();
                return assembly.ToArray();
            }
        }

        // Only a terminal outside any flexible assembly reaches this point without duct metadata;
        // it is returned alone.
        if (!hasSeedMetadata)
        {
            transaction.Commit();
            return new[] { seedId };
        }

        // The seed's Start is treated as its upstream end. It is normalized here because
        // seedMetadata was read raw, while the list entries are already scaled.
        Point3d inlet = Normalize(seedMetadata.Start);

        // A neighbour counts as upstream if one of its ports lies on the inlet, or if it is a
        // straight whose side face the inlet touches. Enumeration is deferred until the set below
        // is built.
        IEnumerable<ObjectId> portStarts = elements
            .Where(item => item.Id != seedId
                && (item.Metadata.Start.DistanceTo(inlet) <= ConnectionTolerance
                    || item.Metadata.End.DistanceTo(inlet) <= ConnectionTolerance
                    || (IsStraight(item.Metadata.ComponentKind)
                        && IsOnDuctFace(item.Metadata, inlet, ClosestPoint(item.Metadata.Start, item.Metadata.End, inlet)))))
            .Select(item => item.Id);

        IEnumerable<ObjectId> headStarts = branchInterfaces.TryGetValue(seedId, out HashSet<ObjectId>? startFaceBranches)
            ? startFaceBranches
            : [];
        // Components whose extents, widened by the tolerance, contain the inlet.
        IEnumerable<ObjectId> componentStarts = components.Where(item => Contains(item.Extents, inlet, ConnectionTolerance))
            .Select(item => item.Id);
        // Only direct neighbours of the seed can be upstream; a candidate that merely lies near
        // the inlet without an edge is ignored.
        HashSet<ObjectId> upstream = portStarts.Concat(headStarts).Concat(componentStarts)
            .Where(id => adjacency[seedId].Contains(id))
            .ToHashSet();
        // Everything reachable from the upstream side without passing through the seed. If
        // upstream is empty, this set is empty and the result becomes the seed's whole connected
        // component.
        HashSet<ObjectId> protectedIds = TraverseExcluding(upstream, new HashSet<ObjectId>(new[] { seedId }));
        // A downstream neighbour that is also reachable from upstream means the network closes a
        // loop around the seed, so no downstream set can be separated.
        if (adjacency[seedId].Any(id => !upstream.Contains(id) && protectedIds.Contains(id)))
        {
            throw new InvalidOperationException(
                "This network has an ambiguous or looped connection. Delete the required elements manually.");
        }

        // Example: chain A–S–B with A at S's inlet gives upstream {A} and protects A and
        // everything behind it, so the result is S, B and whatever lies beyond B.
        HashSet<ObjectId> connected = TraverseExcluding(new[] { seedId }, protectedIds);
        transaction.Commit();
        return connected.ToArray();
    }

    /// <summary>
    /// Seed kinds accepted for resolution, compared case-insensitively: Straight, Branch, LBranch,
    /// BranchOutlet, Flexible, Elbow and Transition.
    /// </summary>
    private static bool CanDeleteFrom(string kind)
    {
        return IsStraight(kind)
            || IsBranch(kind)
            || IsCarrier(kind)
            || string.Equals(kind, "Flexible", StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "Elbow", StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "Transition", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Joins straights whose end face sits on a straight edge of a branch polyline. A match needs
    /// both corners of the face to lie within tolerance of the same scaled segment. Matches at a
    /// straight's start face are also returned, keyed by straight id. Branch entities that are not
    /// polylines are skipped.
    /// </summary>
    private static Dictionary<ObjectId, HashSet<ObjectId>> ConnectFittingInterfaces(
        Transaction transaction,
        IReadOnlyList<Element> elements,
        IDictionary<ObjectId, HashSet<ObjectId>> adjacency,
        double coordinateScale)
    {
        Dictionary<ObjectId, HashSet<ObjectId>> headConnections = [];
        foreach (Element branch in elements.Where(item => IsBranch(item.Metadata.ComponentKind)))
        {
            if (transaction.GetObject(branch.Id, OpenMode.ForRead, false) is not Polyline polyline)
            {
                continue;
            }

            List<(Point3d Start, Point3d End)> straightSegments = [];
            // An open polyline has one segment fewer than its vertices; a closed one wraps its
            // last segment back to vertex 0 through the modulo. Arc segments, with a non-zero
            // bulge, are left out.
            for (int index = 0; index < polyline.NumberOfVertices - (polyline.Closed ? 0 : 1); index++)
            {
                if (Math.Abs(polyline.GetBulgeAt(index)) <= 0.000001)
                {
                    Point3d start = polyline.GetPoint3dAt(index);
                    Point3d end = polyline.GetPoint3dAt((index + 1) % polyline.NumberOfVertices);
                    // The network is searched in metres, so the straight
                    // segments are converted with the drawing scale.
                    straightSegments.Add((
                        Point3d.Origin + ((start - Point3d.Origin) * coordinateScale),
                        Point3d.Origin + ((end - Point3d.Origin) * coordinateScale)));
                }
            }

            foreach (Element straight in elements.Where(item => IsStraight(item.Metadata.ComponentKind)))
            {
                Vector3d axis = straight.Metadata.End - straight.Metadata.Start;
                // Degenerate straights have no direction to build a face from.
                if (axis.Length <= 0.000001)
                {
                    continue;
                }

                // A perpendicular in the XY plane; the Z component of the axis is ignored.
                Vector3d normal = new Vector3d(-axis.Y, axis.X, 0.0).GetNormal();
                double faceOffset = (straight.Metadata.Shape == DuctShape.Rectangular
                    ? straight.Metadata.Width
                    : straight.Metadata.Diameter) / 2.0;
                foreach (bool atStart in new[] { true, false })
                {
                    Point3d face = atStart ? straight.Metadata.Start : straight.Metadata.End;
                    // Only faces lying inside the branch's widened extents are tested against its
                    // segments.
                    if (!Contains(branch.Extents, face, ConnectionTolerance))
                    {
                        continue;
                    }

                    // Example: a straight from (0,0) to (10,0) of width 1 has the normal (0,1), so
                    // its end face gives left (10,0.5) and right (10,-0.5).
                    Point3d left = face + (normal * faceOffset);
                    Point3d right = face - (normal * faceOffset);
                    bool matchesTrunk = straightSegments.Any(segment =>
                        ClosestPoint(segment.Start, segment.End, left).DistanceTo(left) <= ConnectionTolerance
                        && ClosestPoint(segment.Start, segment.End, right).DistanceTo(right) <= ConnectionTolerance);
                    if (!matchesTrunk)
                    {
                        continue;
                    }

                    Connect(adjacency, straight.Id, branch.Id);
                    if (atStart)
                    {
                        if (!headConnections.TryGetValue(straight.Id, out HashSet<ObjectId>? connected))
                        {
                            headConnections[straight.Id] = connected = [];
                        }

                        connected.Add(branch.Id);
                    }
                }
            }
        }

        return headConnections;
    }

    /// <summary>
    /// Returns every object connected to any known seed, across all services at collection time.
    /// The fitting-interface pass is not run here. Seeds outside the graph are ignored, and an
    /// empty array is returned when none are known.
    /// </summary>
    public static ObjectId[] Resolve(Database database, IReadOnlyCollection<ObjectId> seedIds)
    {
        using Transaction transaction = database.TransactionManager.StartTransaction();
        // Connectivity is calculated in metres; only the search coordinates
        // are normalized, the drawing itself is not changed.
        double coordinateScale = 1.0 / DrawingUnitConverter.Scale(database);
        Point3d Normalize(Point3d point)
        {
            return Point3d.Origin + ((point - Point3d.Origin) * coordinateScale);
        }

        Extents3d? NormalizeExtents(Entity entity)
        {
            Extents3d? extents = TryExtents(entity);
            return extents.HasValue
                ? new Extents3d(Normalize(extents.Value.MinPoint), Normalize(extents.Value.MaxPoint))
                : null;
        }

        List<Element> elements = [];
        List<Component> components = [];
        foreach (ObjectId id in DuctQuery.Candidates(database, transaction))
        {
            if (id.IsErased || transaction.GetObject(id, OpenMode.ForRead, false) is not Entity entity)
            {
                continue;
            }

            if (Metadata.TryRead(entity, out Metadata.DuctMetadata metadata))
            {
                elements.Add(new Element(
                    id,
                    metadata with
                    {
                        Start = Normalize(metadata.Start),
                        End = Normalize(metadata.End),
                        Length = metadata.Length * coordinateScale
                    },
                    NormalizeExtents(entity)));
                continue;
            }

            if (entity is BlockReference block
                && ComponentMetadata.TryRead(entity, out ComponentProperties properties))
            {
                Point3d? sourceConnection = DuctAirflowCalculator.ReadTerminalConnection(
                    transaction,
                    block,
                    properties);
                Point3d? worldConnection = sourceConnection.HasValue
                    ? Normalize(sourceConnection.Value.TransformBy(block.BlockTransform))
                    : null;
                components.Add(new Component(
                    id,
                    properties,
                    Normalize(block.Position),
                    NormalizeExtents(entity),
                    worldConnection));
            }
        }

        HashSet<ObjectId> known = elements.Select(item => item.Id)
            .Concat(components.Select(item => item.Id))
            .ToHashSet();
        // Duplicates and unknown ids are removed so the search starts only from graph keys.
        ObjectId[] requested = seedIds.Where(known.Contains).Distinct().ToArray();
        if (requested.Length == 0)
        {
            transaction.Commit();
            return Array.Empty<ObjectId>();
        }

        Dictionary<ObjectId, HashSet<ObjectId>> adjacency = known
            .ToDictionary(id => id, _ => new HashSet<ObjectId>());
        ConnectCoincidentPorts(elements, adjacency);
        ConnectBranchCarriers(elements, adjacency);
        ConnectFittingsToStraightFaces(elements, adjacency);
        ConnectComponents(elements, components, adjacency);
        // Plain breadth-first flood with no blocked nodes; the seeds themselves are part of the
        // result.
        HashSet<ObjectId> discovered = new(requested);
        Queue<ObjectId> queue = new(requested);
        while (queue.Count > 0)
        {
            ObjectId current = queue.Dequeue();
            foreach (ObjectId neighbour in adjacency[current])
            {
                if (discovered.Add(neighbour))
                {
                    queue.Enqueue(neighbour);
                }
            }
        }

        transaction.Commit();
        return discovered.ToArray();
    }

    /// <summary>
    /// Links element ports that lie within tolerance of each other, using a grid of 4.0-unit cells
    /// (see Bucket). Each port is compared only with ports already placed in the 3×3 cells around
    /// its own, so each pair is tested once. Example: (3.9, 0) falls in cell (0,0) and (4.5, 0) in
    /// cell (1,0); the cells are adjacent and the distance 0.6 ≤ 2, so the two are connected.
    /// </summary>
    private static void ConnectCoincidentPorts(
        IReadOnlyList<Element> elements,
        IDictionary<ObjectId, HashSet<ObjectId>> adjacency)
    {
        Dictionary<(long X, long Y), List<(ObjectId Id, Point3d Point)>> buckets = [];
        void AddPort(ObjectId id, Point3d point)
        {
            (long x, long y) = Bucket(point);
            // Because the cell size is at least the tolerance, any port within tolerance lies in
            // one of these nine cells.
            for (long row = x - 1; row <= x + 1; row++)
            {
                for (long column = y - 1; column <= y + 1; column++)
                {
                    if (!buckets.TryGetValue((row, column), out List<(ObjectId Id, Point3d Point)>? nearby))
                    {
                        continue;
                    }

                    foreach ((ObjectId nearId, Point3d nearPoint) in nearby)
                    {
                        // Start and End of the same element are never linked to each other.
                        if (nearId != id && nearPoint.DistanceTo(point) <= ConnectionTolerance)
                        {
                            Connect(adjacency, id, nearId);
                        }
                    }
                }
            }

            if (!buckets.TryGetValue((x, y), out List<(ObjectId Id, Point3d Point)>? ports))
            {
                buckets[(x, y)] = ports = [];
            }

            ports.Add((id, point));
        }

        foreach (Element element in elements)
        {
            AddPort(element.Id, element.Metadata.Start);
            AddPort(element.Id, element.Metadata.End);
        }
    }

    /// <summary>
    /// Each BranchOutlet is attached to one branch: among branches whose extents, widened by 4.0,
    /// contain the outlet's End, the branch whose Start is nearest that End. On ties, OrderBy keeps
    /// the earlier element.
    /// </summary>
    private static void ConnectBranchCarriers(
        IReadOnlyList<Element> elements,
        IDictionary<ObjectId, HashSet<ObjectId>> adjacency)
    {
        Element[] branches = elements.Where(item => IsBranch(item.Metadata.ComponentKind)).ToArray();
        foreach (Element carrier in elements.Where(item => IsCarrier(item.Metadata.ComponentKind)))
        {
            Element? parent = branches
                .Where(branch => Contains(branch.Extents, carrier.Metadata.End, 4.0))
                .OrderBy(branch => branch.Metadata.Start.DistanceTo(carrier.Metadata.End))
                .FirstOrDefault();
            if (parent is not null)
            {
                Connect(adjacency, parent.Id, carrier.Id);
            }
        }
    }

    /// <summary>
    /// Every non-straight element's two ports are attached to the nearest straight whose side face
    /// they touch, per IsOnDuctFace. Ports within tolerance of a straight's centreline are not
    /// matched here.
    /// </summary>
    private static void ConnectFittingsToStraightFaces(
        IReadOnlyList<Element> elements,
        IDictionary<ObjectId, HashSet<ObjectId>> adjacency)
    {
        Element[] straights = elements.Where(item => IsStraight(item.Metadata.ComponentKind)).ToArray();
        foreach (Element fitting in elements.Where(item => !IsStraight(item.Metadata.ComponentKind)))
        {
            Point3d[] ports = new[] { fitting.Metadata.Start, fitting.Metadata.End };
            foreach (Point3d port in ports)
            {
                var match = straights
                    .Select(straight => new
                    {
                        Straight = straight,
                        Projection = ClosestPoint(straight.Metadata.Start, straight.Metadata.End, port)
                    })
                    .Where(item => IsOnDuctFace(item.Straight.Metadata, port, item.Projection))
                    .OrderBy(item => item.Projection.DistanceTo(port))
                    .FirstOrDefault();
                if (match is not null)
                {
                    Connect(adjacency, fitting.Id, match.Straight.Id);
                }
            }
        }
    }

    /// <summary>
    /// Links components to ducts of the same service. A component with a wall connection point is
    /// decided only by IsWallConnectionOnDuct. Otherwise its widened extents must overlap the
    /// duct's extents. In addition, either a duct end must fall inside the component's extents, or
    /// a straight must pass under it.
    /// </summary>
    private static void ConnectComponents(
        IReadOnlyList<Element> elements,
        IReadOnlyList<Component> components,
        IDictionary<ObjectId, HashSet<ObjectId>> adjacency)
    {
        foreach (Component component in components)
        {
            foreach (Element duct in elements.Where(item => string.Equals(item.Metadata.Service, component.Properties.Service, StringComparison.OrdinalIgnoreCase)))
            {
                if (component.WallConnection is Point3d wallConnection)
                {
                    if (DuctAirflowCalculator.IsWallConnectionOnDuct(duct.Metadata, wallConnection))
                    {
                        Connect(adjacency, component.Id, duct.Id);
                    }

                    // The extents test is skipped entirely once a wall connection point exists,
                    // even when the point is not on this duct.
                    continue;
                }

                if (!Intersects(component.Extents, duct.Extents, 6.0))
                {
                    continue;
                }

                if (Contains(component.Extents, duct.Metadata.Start, 6.0)
                    || Contains(component.Extents, duct.Metadata.End, 6.0)
                    || IsStraightThroughComponent(duct.Metadata, component))
                {
                    Connect(adjacency, component.Id, duct.Id);
                }
            }
        }
    }

    /// <summary>
    /// A straight passes through the component when the point on its centreline nearest the
    /// insertion point lies inside the component's extents widened by 6.0.
    /// </summary>
    private static bool IsStraightThroughComponent(Metadata.DuctMetadata metadata, Component component)
    {
        if (!IsStraight(metadata.ComponentKind))
        {
            return false;
        }

        Point3d projection = ClosestPoint(metadata.Start, metadata.End, component.Position);
        return Contains(component.Extents, projection, 6.0);
    }

    /// <summary>
    /// True when the port lies beside the straight rather than on its axis: farther than the
    /// tolerance from the centreline point, and no farther than half the width or diameter plus
    /// 6.0. Example: width 1 gives accepted distances greater than 2 and up to 6.5.
    /// </summary>
    private static bool IsOnDuctFace(Metadata.DuctMetadata straight, Point3d port, Point3d projection)
    {
        double parameter = Parameter(straight.Start, straight.End, projection);
        // The small slack admits projections that sit exactly at an end of the straight despite
        // rounding.
        if (parameter < -0.0001 || parameter > 1.0001)
        {
            return false;
        }

        double halfWidth = straight.Shape == DuctShape.Rectangular
            ? straight.Width / 2.0
            : straight.Diameter / 2.0;
        double distance = projection.DistanceTo(port);
        return distance > ConnectionTolerance && distance <= halfWidth + 6.0;
    }

    /// <summary>
    /// Nearest point on the segment, with the parameter clamped to [0,1]; a segment with a squared
    /// length of 0.0001 or less returns start. Example: (0,0)–(10,0) and point (12,3) give 1.2,
    /// clamped to 1, so the result is (10,0).
    /// </summary>
    private static Point3d ClosestPoint(Point3d start, Point3d end, Point3d point)
    {
        Vector3d axis = end - start;
        double lengthSquared = axis.DotProduct(axis);
        if (lengthSquared <= 0.0001)
        {
            return start;
        }

        double parameter = Math.Max(0.0, Math.Min(1.0, (point - start).DotProduct(axis) / lengthSquared));
        return start + (axis * parameter);
    }

    /// <summary>
    /// Unclamped position along start→end, where 0 is start and 1 is end; a degenerate segment
    /// yields 0.
    /// </summary>
    private static double Parameter(Point3d start, Point3d end, Point3d point)
    {
        Vector3d axis = end - start;
        double lengthSquared = axis.DotProduct(axis);
        return lengthSquared <= 0.0001 ? 0.0 : (point - start).DotProduct(axis) / lengthSquared;
    }

    /// <summary>
    /// Floor keeps negative coordinates in the lower cell, so -0.5 maps to cell -1, not 0.
    /// </summary>
    private static (long X, long Y) Bucket(Point3d point)
    {
        const double size = 4.0;
        return ((long)Math.Floor(point.X / size), (long)Math.Floor(point.Y / size));
    }

    /// <summary>
    /// Adds an undirected edge and ignores self-links. Both ids must already be dictionary keys, or
    /// the indexer throws.
    /// </summary>
    private static void Connect(
        IDictionary<ObjectId, HashSet<ObjectId>> adjacency,
        ObjectId first,
        ObjectId second)
    {
        if (first == second)
        {
            return;
        }

        adjacency[first].Add(second);
        adjacency[second].Add(first);
    }

    private static bool IsStraight(string kind)
    {
        return string.Equals(kind, "Straight", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsBranch(string kind)
    {
        return string.Equals(kind, "Branch", StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "LBranch", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsCarrier(string kind)
    {
        return string.Equals(kind, "BranchOutlet", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any exception from GeometricExtents is turned into null, so the entity is kept without
    /// extents instead of aborting the search.
    /// </summary>
    private static Extents3d? TryExtents(Entity entity)
    {
        try
        {
            return entity.GeometricExtents;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// XY-only test, with Z ignored. The tolerance widens the box on every side.
    /// </summary>
    private static bool Contains(Extents3d? extents, Point3d point, double tolerance)
    {
        return extents.HasValue
            && point.X >= extents.Value.MinPoint.X - tolerance
            && point.X <= extents.Value.MaxPoint.X + tolerance
            && point.Y >= extents.Value.MinPoint.Y - tolerance
            && point.Y <= extents.Value.MaxPoint.Y + tolerance;
    }

    /// <summary>
    /// XY overlap of two boxes, each widened by the tolerance; false if either box is missing.
    /// </summary>
    private static bool Intersects(Extents3d? first, Extents3d? second, double tolerance)
    {
        return first.HasValue
            && second.HasValue
            && first.Value.MinPoint.X <= second.Value.MaxPoint.X + tolerance
            && first.Value.MaxPoint.X >= second.Value.MinPoint.X - tolerance
            && first.Value.MinPoint.Y <= second.Value.MaxPoint.Y + tolerance
            && first.Value.MaxPoint.Y >= second.Value.MinPoint.Y - tolerance;
    }

    /// <summary>
    /// Start, End and Length are held in search units; Extents is null when the entity reported
    /// none.
    /// </summary>
    private sealed record Element(ObjectId Id, Metadata.DuctMetadata Metadata, Extents3d? Extents);
    /// <summary>
    /// Position and WallConnection are in search units; WallConnection is null when the terminal
    /// gave no connection point.
    /// </summary>
    private sealed record Component(ObjectId Id, ComponentProperties Properties, Point3d Position, Extents3d? Extents, Point3d? WallConnection);
}
