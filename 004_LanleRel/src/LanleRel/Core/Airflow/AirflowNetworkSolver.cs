/*
 * Gives each edge of a duct network the summed terminal demand lying beyond it, seen from one
 * root. Solve drops self-loops and splits the rest into connected components through a shared
 * adjacency map. It solves a component only when it is a tree with terminals and exactly one
 * chosen root. SumFromRoot walks that tree recursively and writes per-edge totals into the shared
 * result map, and all other edges stay null.
 */
namespace LanleRel.Core.Airflow;

public sealed record AirflowEdge(string Id, string StartNode, string EndNode);

public sealed record TerminalAirflow(string Node, double? CubicMetersPerHour);

public sealed class AirflowNetworkResult
{
    /// <summary>
    /// Has an entry, possibly null, for each edge id passed to Solve that is not a self-loop.
    /// </summary>
    private readonly IReadOnlyDictionary<string, double?> edgeFlows;

    internal AirflowNetworkResult(IReadOnlyDictionary<string, double?> edgeFlows)
    {
        this.edgeFlows = edgeFlows;
    }

    /// <summary>
    /// Null means either an unknown id or an edge whose flow could not be found.
    /// </summary>
    public double? GetFlow(string edgeId) =>
        edgeFlows.TryGetValue(edgeId, out var value) ? value : null;
}

public static class AirflowNetworkSolver
{
    public static AirflowNetworkResult Solve(
        IEnumerable<AirflowEdge> edges,
        IEnumerable<TerminalAirflow> terminals)
    {
        // A self-loop would add an edge without a node and spoil the tree count, so it gets no
        // entry at all.
        var edgeList = edges.Where(edge => edge.StartNode != edge.EndNode).ToList();
        var terminalList = terminals.ToList();
        // Duplicate edge ids make ToDictionary throw.
        var results = edgeList.ToDictionary(
            edge => edge.Id,
            _ => (double?)null,
            StringComparer.Ordinal);

        var adjacency = new Dictionary<string, List<AirflowEdge>>(StringComparer.Ordinal);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        foreach (var edge in edgeList)
        {
            Add(adjacency, edge.StartNode, edge);
            Add(adjacency, edge.EndNode, edge);
        }

        foreach (var start in adjacency.Keys.ToList())
        {
            if (visited.Contains(start))
            {
                continue;
            }

            var nodes = CollectComponent(start, adjacency);
            visited.UnionWith(nodes);
            var componentEdges = edgeList
                .Where(edge => nodes.Contains(edge.StartNode) && nodes.Contains(edge.EndNode))
                .ToList();
            var componentTerminals = terminalList
                .Where(terminal => nodes.Contains(terminal.Node))
                .ToList();

            // A connected component is a tree exactly when it has one edge fewer than nodes;
            // cycles or parallel edges raise the count, and such components, like those without
            // terminals, stay null.
            if (componentTerminals.Count == 0 || componentEdges.Count != nodes.Count - 1)
            {
                continue;
            }

            var terminalNodes = new HashSet<string>(
                componentTerminals.Select(terminal => terminal.Node),
                StringComparer.Ordinal);

            // Candidate roots are leaves that carry no terminal.
            var roots = nodes
                .Where(node => adjacency[node].Count == 1 && !terminalNodes.Contains(node))
                .ToList();
            // Several candidates are narrowed by direction: leaves A (edge A→B) and C (edge B→C)
            // leave only A, whose sole edge starts there.
            if (roots.Count != 1)
            {
                var outgoingRoots = roots
                    .Where(node => adjacency[node].All(edge => edge.StartNode == node))
                    .ToList();
                if (outgoingRoots.Count != 1)
                {
                    continue;
                }

                roots = outgoingRoots;
            }

            // Terminals on one node add up, and any unknown value among them makes that node's
            // demand unknown.
            var demands = componentTerminals
                .GroupBy(terminal => terminal.Node, StringComparer.Ordinal)
                .ToDictionary(
                    group => group.Key,
                    group => group.Any(item => item.CubicMetersPerHour is null)
                        ? (double?)null
                        : group.Sum(item => item.CubicMetersPerHour!.Value),
                    StringComparer.Ordinal);

            SumFromRoot(roots[0], null, adjacency, demands, results);
        }

        return new AirflowNetworkResult(results);
    }

    private static double? SumFromRoot(
        string node,
        string? parent,
        IReadOnlyDictionary<string, List<AirflowEdge>> adjacency,
        IReadOnlyDictionary<string, double?> demands,
        IDictionary<string, double?> results)
    {
        // Nodes without terminals add nothing of their own.
        double? total = demands.TryGetValue(node, out var demand) ? demand : 0d;
        foreach (var edge in adjacency[node])
        {
            // The walk follows each edge either way, moving away from the root.
            var next = edge.StartNode == node ? edge.EndNode : edge.StartNode;
            if (next == parent)
            {
                continue;
            }

            // Root R–B with terminals T1 = 100 and T2 = 50 hanging off B gives edge R–B a flow of
            // 150.
            var flow = SumFromRoot(next, node, adjacency, demands, results);
            results[edge.Id] = flow;
            // An unknown child makes this subtree unknown, so nulls climb toward the root while
            // sibling branches keep their numbers.
            total = total is null || flow is null ? null : total.Value + flow.Value;
        }

        return total;
    }

    private static HashSet<string> CollectComponent(
        string start,
        IReadOnlyDictionary<string, List<AirflowEdge>> adjacency)
    {
        // Iterative depth-first search over edges in both directions; the set also marks what has
        // been seen.
        var nodes = new HashSet<string>(StringComparer.Ordinal) { start };
        var pending = new Stack<string>();
        pending.Push(start);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            foreach (var edge in adjacency[node])
            {
                var next = edge.StartNode == node ? edge.EndNode : edge.StartNode;
                if (nodes.Add(next))
                {
                    pending.Push(next);
                }
            }
        }

        return nodes;
    }

    private static void Add(
        IDictionary<string, List<AirflowEdge>> adjacency,
        string node,
        AirflowEdge edge)
    {
        // Lists are created on first use, so only nodes touched by some edge become keys.
        if (!adjacency.TryGetValue(node, out var edges))
        {
            edges = [];
            adjacency[node] = edges;
        }

        edges.Add(edge);
    }
}
