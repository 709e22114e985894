/*
 * Computes an airflow value for each duct object in an AutoCAD drawing by building a node-and-edge
 * network from duct metadata and solving it against terminal airflows. Calculate gathers duct
 * elements and airflow terminal block references in one read transaction, scaling all coordinates
 * by the inverse of the drawing unit scale. It then either returns the result stored for that
 * database, or runs CalculateService once per service name. CalculateService snaps points into
 * shared nodes, splits straight ducts where fittings and terminals attach, and adds extra edges
 * through branch fittings. It then maps solved edge flows back to each duct object.
 */
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanleRel.Core.Airflow;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

internal static class DuctAirflowCalculator
{
    /// <summary>
    /// Distance in normalized units within which two points count as the same node; the checks
    /// multiply it by 2 or 3 for looser containment tests.
    /// </summary>
    private const double ConnectionTolerance = 2.0;
    /// <summary>
    /// Keyed weakly by Database, so the stored inputs and result live only as long as the database
    /// object does.
    /// </summary>
    private static readonly ConditionalWeakTable<Database, CalculationCache> Cache = new();

    public static DuctAirflowResult Calculate(Database database)
        => CalculateFromCandidates(database, null);

    /// <summary>
    /// When candidates is null, the ids come from DuctQuery; every collected duct element ends up
    /// in the result, with null unless the solver gives all of its pieces a flow.
    /// </summary>
    internal static DuctAirflowResult CalculateFromCandidates(
        Database database,
        IEnumerable<ObjectId>? candidates)
    {
        var result = new Dictionary<ObjectId, double?>();
        using Transaction transaction = database.TransactionManager.StartTransaction();
        try
        {
            var elements = new List<Element>();
            var components = new List<Component>();
            var connectionCache = new Dictionary<ObjectId, Point3d?>();
            // Every stored point and length is multiplied by this factor, so the tolerances used
            // later apply in normalized units rather than drawing units.
            double scale = 1 / DrawingUnitConverter.Scale(database);
            Point3d Normalize(Point3d point)
                => Point3d.Origin + (point - Point3d.Origin) * scale;
            Extents3d? NormalizeBounds(Entity entity)
            {
                Extents3d? extents = TryExtents(entity);
                return extents is null
                    ? null
                    : new Extents3d(Normalize(extents.Value.MinPoint), Normalize(extents.Value.MaxPoint));
            }
            foreach (ObjectId id in candidates ?? DuctQuery.Candidates(database, transaction, false))
            {
                // Text entities are never ducts or terminals, and erased ids are skipped before
                // they are opened.
                if (id.ObjectClass.DxfName == "TEXT"
                    || id.ObjectClass.DxfName == "MTEXT"
                    || id.IsErased
                    || transaction.GetObject(id, OpenMode.ForRead, false) is not Entity entity)
                    continue;

                if (Metadata.TryRead(entity, out Metadata.DuctMetadata metadata))
                {
                    Point3d? interfaceA = null;
                    Point3d? interfaceB = null;
                    // Only closed branch polylines with 8 or 9 vertices get interfaces; other
                    // branches still become elements but have no inlet or outlet.
                    if (metadata.ComponentKind == "Branch"
                        && entity is Polyline branch
                        && branch.Closed
                        && (branch.NumberOfVertices == 8 || branch.NumberOfVertices == 9))
                    {
                        // Midpoint of the edge between vertices 4 and 5, still in drawing units.
                        var insertion = branch.GetPoint3dAt(4)
                            + (branch.GetPoint3dAt(5) - branch.GetPoint3dAt(4)) / 2;
                        // The tolerance is divided by scale because insertion and metadata.End are
                        // not yet normalized; with scale 0.5 the allowed distance is 4 drawing
                        // units.
                        if (insertion.DistanceTo(metadata.End) <= ConnectionTolerance / scale)
                        {
                            // Inlet is the midpoint of the closing edge, from vertex 0 to the last
                            // vertex (index 7 for 8 vertices, 8 for 9), and outlet is the midpoint
                            // of edge 1 to 2.
                            interfaceA = Normalize(branch.GetPoint3dAt(0)
                                + (branch.GetPoint3dAt(branch.NumberOfVertices - 1)
                                    - branch.GetPoint3dAt(0)) / 2);
                            interfaceB = Normalize(branch.GetPoint3dAt(1)
                                + (branch.GetPoint3dAt(2) - branch.GetPoint3dAt(1)) / 2);
                        }
                    }

                    elements.Add(new Element(
                        id,
                        metadata with
                        {
                            Start = Normalize(metadata.Start),
                            End = Normalize(metadata.End),
                            Length = metadata.Length * scale
                        },
                        NormalizeBounds(entity),
                        interfaceA,
                        interfaceB));
                    // Seeds every duct element with null so it appears in the result even if the
                    // network leaves it without a flow.
                    result[id] = null;
                    continue;
                }

                if (entity is BlockReference reference
                    && ComponentMetadata.TryRead(entity, out ComponentProperties component)
                    && ComponentLibrary.IsAirflowTerminal(component))
                {
                    Point3d? wallConnection = null;
                    if (ComponentLibrary.IsWallMountedTerminal(component)
                        || ComponentLibrary.IsRoundJetNozzle(component))
                    {
                        // The connection point is read from the block definition once per
                        // BlockTableRecord, and a null result is cached too, so references of the
                        // same block reuse it.
                        if (!connectionCache.TryGetValue(reference.BlockTableRecord, out Point3d? localConnection))
                        {
                            localConnection = ReadTerminalConnection(transaction, reference, component);
                            connectionCache[reference.BlockTableRecord] = localConnection;
                        }
                        if (localConnection is not null)
                            wallConnection = Normalize(localConnection.Value.TransformBy(reference.BlockTransform));
                    }

                    components.Add(new Component(
                        component,
                        Normalize(reference.Position),
                        NormalizeBounds(entity),
                        wallConnection));
                }
            }

            // Elements and Components are records, so SequenceEqual compares their values in
            // order; any moved, added or reordered object forces a full recalculation.
            CalculationCache cache = Cache.GetOrCreateValue(database);
            if (cache.Result is not null
                && elements.SequenceEqual(cache.Elements)
                && components.SequenceEqual(cache.Components))
            {
                // The read-only transaction is committed before the early return, as on the normal
                // path.
                transaction.Commit();
                return cache.Result;
            }

            // Service names are matched case-insensitively; terminals whose service matches no
            // duct group are never attached to a network.
            foreach (var serviceGroup in elements.GroupBy(
                element => element.Metadata.Service,
                StringComparer.OrdinalIgnoreCase))
            {
                CalculateService(
                    serviceGroup.ToList(),
                    components.Where(component =>
                        string.Equals(component.Properties.Service, serviceGroup.Key,
                            StringComparison.OrdinalIgnoreCase)).ToList(),
                    result);
            }
            transaction.Commit();
            var final = new DuctAirflowResult(result);
            // The inputs are stored together with the result so the next call can detect an
            // unchanged drawing.
            cache.Elements = elements;
            cache.Components = components;
            cache.Result = final;
            return final;
        }
        finally
        {
            transaction?.Dispose();
        }
    }

    /// <summary>
    /// Builds one network per service and writes the flows into the shared dictionary. Points are
    /// collected first and turned into node ids afterwards, so every straight can be split at every
    /// attachment found earlier.
    /// </summary>
    private static void CalculateService(
        IReadOnlyList<Element> elements,
        IReadOnlyList<Component> components,
        IDictionary<ObjectId, double?> flows)
    {
        var registry = new NodeRegistry(ConnectionTolerance);
        var branches = elements.Where(element => IsBranch(element.Metadata.ComponentKind)).ToList();
        // BranchOutlet carriers start with no points and get them only if a nearby branch fitting
        // is found; every other element gets its Start and End.
        var elementPoints = elements.ToDictionary(
            element => element.Id,
            element => IsCarrier(element.Metadata.ComponentKind)
                ? new List<Point3d>()
                : new List<Point3d> { element.Metadata.Start, element.Metadata.End });

        foreach (Element carrier in elements.Where(element => IsCarrier(element.Metadata.ComponentKind)))
        {
            // Picks the branch whose extents, widened by twice the tolerance, contain the carrier
            // end, preferring the branch whose start is nearest that end.
            Element? fitting = branches
                .Where(candidate => Contains(candidate.Extents, carrier.Metadata.End, ConnectionTolerance * 2))
                .OrderBy(candidate => candidate.Metadata.Start.DistanceTo(carrier.Metadata.End))
                .FirstOrDefault();
            if (fitting is null)
                continue;
            // A carrier ending at the fitting's own end gets no points, so it produces no edge and
            // keeps a null flow.
            if (fitting.Metadata.End.DistanceTo(carrier.Metadata.End) <= ConnectionTolerance)
                continue;
            // The carrier then spans from the fitting start to its own end.
            elementPoints[carrier.Id].Add(fitting.Metadata.Start);
            elementPoints[carrier.Id].Add(carrier.Metadata.End);
        }

        var knownNodePoints = elementPoints.Values
            .SelectMany(points => points)
            .ToList();
        var logicalEdges = new List<(Point3d A, Point3d B)>();
        var straights = elements.Where(element =>
            string.Equals(element.Metadata.ComponentKind, "Straight", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Branches with both interfaces are modelled as inlet, throat (their midpoint) and outlet,
        // with a further edge from the throat to the branch start.
        foreach (Element branch in branches.Where(item =>
            item.InletInterface.HasValue && item.OutletInterface.HasValue))
        {
            Point3d inlet = branch.InletInterface!.Value;
            Point3d outlet = branch.OutletInterface!.Value;
            Point3d throat = inlet + (outlet - inlet) / 2;
            knownNodePoints.Add(throat);
            // When both interfaces lie within tolerance of the same straight's axis, only the
            // throat is added, so that straight is split there instead of getting inlet and outlet
            // edges.
            bool sitsOnStraight = straights.Any(item =>
                ClosestPoint(item.Metadata.Start, item.Metadata.End, inlet).DistanceTo(inlet)
                    <= ConnectionTolerance
                && ClosestPoint(item.Metadata.Start, item.Metadata.End, outlet).DistanceTo(outlet)
                    <= ConnectionTolerance);
            if (!sitsOnStraight)
            {
                knownNodePoints.Add(inlet);
                knownNodePoints.Add(outlet);
                logicalEdges.Add((inlet, throat));
                logicalEdges.Add((throat, outlet));
            }
            logicalEdges.Add((throat, branch.Metadata.Start));
        }

        // Ports of non-straight elements without interfaces are joined to a straight whose face
        // they sit on, through an edge to their projection on its axis.
        foreach (Point3d port in elements
            .Where(element => !string.Equals(element.Metadata.ComponentKind, "Straight",
                StringComparison.OrdinalIgnoreCase))
            .Where(element => !element.InletInterface.HasValue)
            .SelectMany(element => elementPoints[element.Id])
            .ToList())
        {
            // Of all straights whose face holds the port, the one with the nearest axis projection
            // wins.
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
                if (match.Projection.DistanceTo(port) <= ConnectionTolerance)
                    continue;
                // The projection becomes a node, so the straight is split there in the edge loop
                // below.
                knownNodePoints.Add(match.Projection);
                logicalEdges.Add((port, match.Projection));
            }
        }

        var terminalAttachments = new List<(Component Component, Point3d Port)>();
        foreach (Component component in components)
        {
            // Every attachment point found is added as a node before edges are built, so it also
            // splits the straight it lies on.
            Point3d? port = FindTerminalAttachment(component, elements, knownNodePoints);
            if (port is null)
                continue;
            knownNodePoints.Add(port.Value);
            terminalAttachments.Add((component, port.Value));
        }

        var edges = new List<AirflowEdge>();
        var edgePieces = new Dictionary<string, ObjectId>(StringComparer.Ordinal);
        foreach (Element element in elements)
        {
            // Carriers that did not reach two points are skipped here and keep their seeded null
            // flow.
            if (IsCarrier(element.Metadata.ComponentKind) && elementPoints[element.Id].Count < 2)
                continue;
            List<Point3d> points = elementPoints[element.Id];
            // Straights gain every known node lying strictly inside their span and within
            // tolerance of the axis.
            if (string.Equals(element.Metadata.ComponentKind, "Straight", StringComparison.OrdinalIgnoreCase))
                points.AddRange(knownNodePoints.Where(point =>
                    IsInteriorPoint(element.Metadata.Start, element.Metadata.End, point)));
            // Points closer than the tolerance collapse into one; the rest are sorted by position
            // along Start to End. A straight with nodes at parameters 0, 0.4 and 1 yields pieces
            // handle:0 and handle:1.
            var ordered = points.Distinct(new PointComparer(ConnectionTolerance))
                .OrderBy(point => Parameter(element.Metadata.Start, element.Metadata.End, point))
                .ToList();
            for (int index = 0; index + 1 < ordered.Count; index++)
            {
                string from = registry.Get(ordered[index]);
                string to = registry.Get(ordered[index + 1]);
                // Pieces whose ends snap to the same node would be zero-length edges and are
                // dropped.
                if (from == to)
                    continue;
                string id = $"{element.Id.Handle}:{index}";
                edges.Add(new AirflowEdge(id, from, to));
                // Records which duct object each piece belongs to, so the flows can be mapped
                // back.
                edgePieces[id] = element.Id;
            }
        }
        // Logical edges carry flow in the network but have no entry in edgePieces, so their flows
        // are not reported.
        for (int index = 0; index < logicalEdges.Count; index++)
        {
            (Point3d first, Point3d second) = logicalEdges[index];
            string from = registry.Get(first);
            string to = registry.Get(second);
            if (from != to)
                edges.Add(new AirflowEdge($"logical:{index}", from, to));
        }

        var terminals = terminalAttachments
            .Select(item => new TerminalAirflow(
                registry.Get(item.Port),
                item.Component.Properties.AirflowCubicMetersPerHour))
            .ToList();
        AirflowNetworkResult solved = AirflowNetworkSolver.Solve(edges, terminals);
        // A duct split into pieces reports the largest piece flow, such as 500 for pieces at 300
        // and 500; one null piece makes the whole duct null.
        foreach (var piece in edgePieces.GroupBy(pair => pair.Value))
        {
            IEnumerable<double?> values = piece.Select(pair => solved.GetFlow(pair.Key));
            flows[piece.Key] = values.Count() > 0 && values.All(value => value is not null)
                ? values.Max(value => value!.Value)
                : null;
        }
    }

    /// <summary>
    /// Chooses the node where a terminal joins the network, trying the rules below in order.
    /// Wall-mounted terminals and round nozzles with a known neck use only the neck rule.
    /// </summary>
    private static Point3d? FindTerminalAttachment(
        Component component,
        IReadOnlyList<Element> elements,
        IReadOnlyList<Point3d> ports)
    {
        if (ComponentLibrary.IsWallMountedTerminal(component.Properties)
            || ComponentLibrary.IsRoundJetNozzle(component.Properties))
        {
            // The neck must meet exactly one distinct straight projection; none or several leaves
            // the terminal unattached, with no further fallback.
            if (component.WallConnection is { } neck)
            {
                Point3d[] candidates = elements
                    .Where(element => element.Metadata.ComponentKind == "Straight")
                    .Select(element => new
                    {
                        Metadata = element.Metadata,
                        Projection = ClosestPoint(element.Metadata.Start, element.Metadata.End, neck)
                    })
                    .Where(item => IsWallConnectionOnDuct(item.Metadata, neck))
                    .Select(item => item.Projection)
                    .Distinct(new PointComparer(ConnectionTolerance))
                    .ToArray();
                return candidates.Length == 1 ? candidates[0] : null;
            }

            // Without a neck point, the terminal position is projected onto the nearest straight
            // whose face it sits on.
            Point3d? exactPort = elements
                .Where(element => string.Equals(element.Metadata.ComponentKind, "Straight", StringComparison.OrdinalIgnoreCase))
                .Select(element => new
                {
                    Element = element,
                    Projection = ClosestPoint(
                        element.Metadata.Start,
                        element.Metadata.End,
                        component.Position)
                })
                .Where(item => IsOnDuctFace(item.Element.Metadata, component.Position, item.Projection))
                .OrderBy(item => item.Projection.DistanceTo(component.Position))
                .Select(item => (Point3d?)item.Projection)
                .FirstOrDefault();
            if (exactPort is not null)
                return exactPort;
        }

        // Otherwise it uses the known node nearest the terminal position inside its extents
        // widened by three tolerances; Contains returns false when the extents are null.
        List<Point3d> nearby = ports
            .Where(point => Contains(component.Extents, point, ConnectionTolerance * 3))
            .ToList();
        if (nearby.Count > 0)
            return nearby.OrderBy(point => point.DistanceTo(component.Position)).First();

        // As a last resort it uses the nearest axis projection of any straight that falls inside
        // those widened extents.
        List<Point3d> wallPorts = elements
            .Where(element => string.Equals(element.Metadata.ComponentKind, "Straight", StringComparison.OrdinalIgnoreCase))
            .Select(element => ClosestPoint(element.Metadata.Start, element.Metadata.End, component.Position))
            .Where(point => Contains(component.Extents, point, ConnectionTolerance * 3))
            .OrderBy(point => point.DistanceTo(component.Position))
            .ToList();
        return wallPorts.Count > 0 ? wallPorts[0] : null;
    }

    /// <summary>
    /// Accepts a neck within tolerance of either end of a straight, or one whose distance from the
    /// axis is within three tolerances of the half width or half diameter. With diameter 200 and a
    /// neck 104 from the axis, the difference 4 is within 6, so it passes.
    /// </summary>
    internal static bool IsWallConnectionOnDuct(Metadata.DuctMetadata duct, Point3d neck)
    {
        if (!string.Equals(duct.ComponentKind, "Straight", StringComparison.OrdinalIgnoreCase))
            return false;
        double parameter = Parameter(duct.Start, duct.End, neck);
        // Necks beyond either end of the span are rejected, with a small slack for rounding.
        if (parameter < -0.0001 || parameter > 1.0001)
            return false;
        Point3d onAxis = ClosestPoint(duct.Start, duct.End, neck);
        double radius = (duct.Shape switch
        {
            DuctShape.Rectangular => duct.Width,
            _ => duct.Diameter
        }) / 2;
        return neck.DistanceTo(duct.Start) <= ConnectionTolerance
            || neck.DistanceTo(duct.End) <= ConnectionTolerance
            || Math.Abs(onAxis.DistanceTo(neck) - radius) <= ConnectionTolerance * 3;
    }

    /// <summary>
    /// Projects onto the segment with the parameter clamped to 0..1: from (0,0) to (10,0), the
    /// point (15,3) gives 1.5, clamped to (10,0). A near-zero-length axis returns start.
    /// </summary>
    private static Point3d ClosestPoint(Point3d start, Point3d end, Point3d point)
    {
        Vector3d axis = end - start;
        double denominator = axis.DotProduct(axis);
        if (denominator <= 0.0001)
            return start;
        double parameter = Math.Max(0, Math.Min(1,
            (point - start).DotProduct(axis) / denominator));
        return start + axis * parameter;
    }

    /// <summary>
    /// Endpoints are excluded because straights already hold their own Start and End points.
    /// </summary>
    private static bool IsInteriorPoint(Point3d start, Point3d end, Point3d point)
    {
        Point3d projection = ClosestPoint(start, end, point);
        double parameter = Parameter(start, end, projection);
        return projection.DistanceTo(point) <= ConnectionTolerance
            && parameter > 0.0001
            && parameter < 0.9999;
    }

    /// <summary>
    /// True when the port lies off the axis by more than the tolerance but no further than the half
    /// size plus three tolerances; for width 400 that allows offsets above 2 up to 206.
    /// </summary>
    private static bool IsOnDuctFace(
        Metadata.DuctMetadata straight,
        Point3d port,
        Point3d projection)
    {
        double parameter = Parameter(straight.Start, straight.End, projection);
        if (parameter < -0.0001 || parameter > 1.0001)
            return false;
        double radius = straight.Shape == DuctShape.Rectangular
            ? straight.Width / 2
            : straight.Diameter / 2;
        double offset = projection.DistanceTo(port);
        return offset > ConnectionTolerance && offset <= radius + ConnectionTolerance * 3;
    }

    /// <summary>
    /// Unclamped position along the axis, 0 at start and 1 at end; degenerate axes give 0.
    /// </summary>
    private static double Parameter(Point3d start, Point3d end, Point3d point)
    {
        Vector3d axis = end - start;
        double denominator = axis.DotProduct(axis);
        return denominator <= 0.0001
            ? 0
            : (point - start).DotProduct(axis) / denominator;
    }

    /// <summary>
    /// Being records, these compare by value, which the cache check in CalculateFromCandidates
    /// depends on.
    /// </summary>
    private sealed record Element(
        ObjectId Id,
        Metadata.DuctMetadata Metadata,
        Extents3d? Extents,
        Point3d? InletInterface,
        Point3d? OutletInterface);

    private sealed record Component(
        ComponentProperties Properties,
        Point3d Position,
        Extents3d? Extents,
        Point3d? WallConnection);

    /// <summary>
    /// Holds the inputs and result of the last full calculation for one database.
    /// </summary>
    private sealed class CalculationCache
    {
        public IReadOnlyList<Element> Elements { get; set; } = Array.Empty<Element>();
        public IReadOnlyList<Component> Components { get; set; } = Array.Empty<Component>();
        public DuctAirflowResult? Result { get; set; }
    }

    /// <summary>
    /// Maps points to node ids, scanning in insertion order so a point gets the first registered
    /// node within tolerance. Ids run N0, N1 and so on, and restart for each service.
    /// </summary>
    private sealed class NodeRegistry
    {
        private readonly double tolerance;
        private readonly List<(Point3d Point, string Id)> nodes = new();

        public NodeRegistry(double tolerance)
        {
            this.tolerance = tolerance;
        }

        public string Get(Point3d point)
        {
            var existing = nodes.FirstOrDefault(node => node.Point.DistanceTo(point) <= tolerance);
            // A default tuple has a null Id, which marks that no node matched.
            if (existing.Id is not null)
                return existing.Id;

            string id = $"N{nodes.Count}";
            nodes.Add((point, id));
            return id;
        }
    }

    private sealed class PointComparer : IEqualityComparer<Point3d>
    {
        private readonly double tolerance;

        public PointComparer(double tolerance)
        {
            this.tolerance = tolerance;
        }

        public bool Equals(Point3d left, Point3d right)
            => left.DistanceTo(right) <= tolerance;

        /// <summary>
        /// The constant hash puts every point in one bucket, so Distinct compares each pair with
        /// the tolerance-based Equals.
        /// </summary>
        public int GetHashCode(Point3d point) => 0;
    }

    private static bool IsBranch(string kind)
        => string.Equals(kind, "Branch", StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "LBranch", StringComparison.OrdinalIgnoreCase);

    private static bool IsCarrier(string kind)
        => string.Equals(kind, "BranchOutlet", StringComparison.OrdinalIgnoreCase);

    private static Extents3d? TryExtents(Entity entity)
    {
        // GeometricExtents can throw for entities without valid geometry; those get null extents
        // and never satisfy Contains.
        try { return entity.GeometricExtents; }
        catch { return null; }
    }

    private static bool Contains(Extents3d? extents, Point3d point, double tolerance)
        => extents is Extents3d box
            && point.X >= box.MinPoint.X - tolerance
            && point.X <= box.MaxPoint.X + tolerance
            && point.Y >= box.MinPoint.Y - tolerance
            && point.Y <= box.MaxPoint.Y + tolerance;

    /// <summary>
    /// Returns a block-local connection point: the block origin for round nozzles, the neck from
    /// the block geometry for wall-mounted terminals, otherwise null.
    /// </summary>
    internal static Point3d? ReadTerminalConnection(
        Transaction transaction,
        BlockReference reference,
        ComponentProperties properties)
    {
        if (ComponentLibrary.IsRoundJetNozzle(properties))
            return Point3d.Origin;
        if (!ComponentLibrary.IsWallMountedTerminal(properties))
            return null;

        return ReadWallConnection(transaction, reference, properties.Width);
    }

    internal static Point3d? ReadWallConnection(
        Transaction transaction,
        BlockReference reference,
        double width)
    {
        // Collects the lower endpoints of vertical ByLayer lines in the block definition that sit
        // at plus or minus half the width and reach below Y -7.5.
        Point3d[] candidates = ((BlockTableRecord)transaction.GetObject(
                reference.BlockTableRecord,
                OpenMode.ForRead))
            .Cast<ObjectId>()
            .Select(id => transaction.GetObject(id, OpenMode.ForRead))
            .OfType<Line>()
            .Where(line => line.ColorIndex == 256)
            .Where(line => Math.Abs(line.StartPoint.X - line.EndPoint.X) < 0.001)
            .Where(line => Math.Abs(Math.Abs(line.StartPoint.X) - width / 2) < 0.01)
            .Where(line => Math.Min(line.StartPoint.Y, line.EndPoint.Y) < -7.5)
            .Select(line => line.StartPoint.Y < line.EndPoint.Y
                ? line.StartPoint
                : line.EndPoint)
            .ToArray();

        // Exactly two such lines are required; for width 300 with lower ends at (-150,-20) and
        // (150,-18) the result is (0,-20,0).
        return candidates.Length == 2
            ? new Point3d((candidates[0].X + candidates[1].X) / 2,
                Math.Min(candidates[0].Y, candidates[1].Y), 0)
            : null;
    }
}
