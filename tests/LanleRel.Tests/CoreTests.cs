/*
 * Unit tests of the core duct and airflow types, run without the drawing host, so they need no
 * Database and no host collection. They cover size validation of DuctDimensions, the run
 * DuctResizePlan collects from a seed duct and the fittings that stop or refuse it. They also
 * check LBranchLayout's port geometry, the totals the airflow solver carries towards the supply,
 * and air velocity from flow and section.
 */
using LanleRel.Core.Airflow;
using LanleRel.Core.Ducts;
using LanleRel.Core.Geometry;
using Xunit;

namespace LanleRel.Tests;

public class CoreTests
{
    /// <summary>
    /// Builds a node lying on the X axis from x0 to x1. The end size defaults to the start size and
    /// the service to Supply, so only a transition needs two sizes.
    /// </summary>
    private static DuctResizeNode Node(string id, string kind, double x0, double x1, DuctDimensions start, DuctDimensions? end = null, string service = "Supply") =>
        new(id, service, kind, new Point3(x0, 0, 0), new Point3(x1, 0, 0), start, end ?? start);

    [Fact]
    public void DuctDimensionsKeepShapeAndRejectNonPositiveSizes()
    {
        var rect = DuctDimensions.Rectangular(400, 200, 1000);
        Assert.Equal(400, rect.PrimarySize);
        Assert.Equal(DuctShape.Flexible, DuctDimensions.Flexible(160, 1).ToLength(250).Shape);
        Assert.Equal(250, DuctDimensions.Circular(160, 1).ToLength(250).Length);
        Assert.Throws<ArgumentOutOfRangeException>(() => DuctDimensions.Circular(0, 1000));
        Assert.Throws<ArgumentOutOfRangeException>(() => DuctDimensions.Rectangular(400, -1, 1000));
    }

    [Fact]
    public void ResizePlanWalksTheRunAndStopsAtTransitionsAndOtherSizes()
    {
        var size = DuctDimensions.Circular(200, 1000);
        var other = DuctDimensions.Circular(160, 1000);
        // From seed a the run passes the elbow b to the transition t, where the size changes to
        // 160. x is Exhaust and touches a at 0, and the neck n ends at 0 where a starts.
        var nodes = new[]
        {
            Node("a", "Straight", 0, 1000, size),
            Node("b", "Elbow", 1000, 2000, size),
            Node("t", "Transition", 2000, 2500, size, other),
            Node("c", "Straight", 2500, 3500, other),
            Node("x", "Straight", 0, -1000, size, service: "Exhaust"),
            Node("n", "Neck", -500, 0, size),
        };

        var changes = DuctResizePlan.Create(nodes, "a").ToDictionary(change => change.Id);

        // x is skipped for its other service and c is beyond the transition. Only t's start, which
        // matches a's size, changes, and only n's end, which touches a.
        Assert.Equal(new[] { "a", "b", "n", "t" }, changes.Keys.OrderBy(id => id).ToArray());
        Assert.True(changes["t"].ChangeStart);
        Assert.False(changes["t"].ChangeEnd);
        Assert.False(changes["n"].ChangeStart);
        Assert.True(changes["n"].ChangeEnd);
    }

    [Fact]
    public void ResizePlanRefusesFlexibleSeedsBranchOutletsAndOtherFittings()
    {
        var size = DuctDimensions.Circular(200, 1000);
        // A flexible duct cannot seed a resize.
        Assert.Throws<InvalidOperationException>(() => DuctResizePlan.Create(new[] { Node("f", "Straight", 0, 1, DuctDimensions.Flexible(200, 1)) }, "f"));
        // The run meets a branch outlet at 1000 and is refused; the message names the multi-outlet
        // branch.
        var outlet = Assert.Throws<InvalidOperationException>(() => DuctResizePlan.Create(new[] { Node("a", "Straight", 0, 1000, size), Node("o", "BranchOutlet", 1500, 1000, size) }, "a"));
        Assert.Contains("multi-outlet branch", outlet.Message);
        var fitting = Assert.Throws<InvalidOperationException>(() => DuctResizePlan.Create(new[] { Node("a", "Straight", 0, 1000, size), Node("r", "Reducer", 1000, 1200, size) }, "a"));
        Assert.Contains("Reducer", fitting.Message);
    }

    [Fact]
    public void LBranchLayoutPlacesTheSideOutletClearOfBothArcs()
    {
        var layout = new LBranchLayout(400, 300, 150);
        Assert.Equal(250, layout.OutletX, 6);
        Assert.Equal(new Point3(-50, 200, 0), layout.StraightPort);
        Assert.Equal(new Point3(250, 125, 0), layout.SidePort);
        Assert.Equal(new Point3(-200, 0, 0), layout.Vertices[0].Point);
        Assert.Equal(new Point3(200, 0, 0), layout.Vertices[layout.Vertices.Count - 1].Point);
        // Equal first and second arguments, or 50 as the third, are rejected by the constructor.
        Assert.Throws<ArgumentException>(() => new LBranchLayout(400, 400, 150));
        Assert.Throws<ArgumentException>(() => new LBranchLayout(400, 300, 50));
    }

    [Fact]
    public void AirflowSolverSumsTerminalsTowardsTheSupplyAndPropagatesUnknowns()
    {
        // A tree: fan to tee by main, tee to g1 by left and to g2 by right.
        var edges = new[] { new AirflowEdge("main", "fan", "tee"), new AirflowEdge("left", "tee", "g1"), new AirflowEdge("right", "tee", "g2") };
        var result = AirflowNetworkSolver.Solve(edges, new[] { new TerminalAirflow("g1", 300), new TerminalAirflow("g2", 200) });
        // main carries 300 + 200 = 500, the sum of both terminals below it.
        Assert.Equal(500, result.GetFlow("main"));
        Assert.Equal(300, result.GetFlow("left"));

        // An unknown terminal flow makes main unknown too, while left, fed only by g1, stays 300.
        var unknown = AirflowNetworkSolver.Solve(edges, new[] { new TerminalAirflow("g1", 300), new TerminalAirflow("g2", null) });
        Assert.Null(unknown.GetFlow("main"));
        Assert.Equal(300, unknown.GetFlow("left"));

        // The extra g1 to g2 edge closes a loop, and main comes out null.
        var loop = AirflowNetworkSolver.Solve(edges.Append(new AirflowEdge("loop", "g1", "g2")), new[] { new TerminalAirflow("g1", 300) });
        Assert.Null(loop.GetFlow("main"));
    }

    [Fact]
    public void AirVelocityFollowsAreaAndRejectsMissingFlow()
    {
        // 3600 m³/h through 1000 x 1000 mm, which is 1 m², gives 3600 / 3600 / 1 = 1 m/s.
        Assert.Equal(1.0, AirVelocityCalculator.CalculateRectangular(3600, 1000, 1000)!.Value, 9);
        // Ø200 is a 0.1 m radius, so the area is π · 0.01 m² and the speed is about 31.8 m/s.
        Assert.Equal(3600 / (3600 * Math.PI * 0.01), AirVelocityCalculator.CalculateCircular(3600, 200)!.Value, 9);
        Assert.Null(AirVelocityCalculator.CalculateCircular(null, 200));
        Assert.Null(AirVelocityCalculator.CalculateRectangular(-1, 100, 100));
        Assert.Null(AirVelocityCalculator.CalculateRectangular(100, 0, 100));
    }
}
