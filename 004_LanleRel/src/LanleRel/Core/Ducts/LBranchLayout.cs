/*
 * Builds the plan outline of an L-shaped branch where an inlet splits into a straight outlet and a
 * side outlet. The constructor checks the three widths, and every other dimension and port
 * position is recomputed from them on each access. The outline is a vertex list whose bulge values
 * mark the two chamfered corners, tan(π/8) ≈ 0.414 each, one negated.
 */
using LanleRel.Core.Geometry;

namespace LanleRel.Core.Ducts;

public sealed class LBranchLayout
{
    public double InletWidth { get; }

    public double StraightWidth { get; }

    public double SideWidth { get; }

    public double RemainingWidth => InletWidth - StraightWidth;

    public double InnerRadius => RemainingWidth / 2.0;

    public double OuterRadius => SideWidth;

    public double Depth => InnerRadius + SideWidth;

    public double OutletX => Math.Max(
        InletWidth / 2.0 + InnerRadius,
        (InletWidth / 2.0) - RemainingWidth + OuterRadius);

    public Point3 StraightPort => new(-RemainingWidth / 2.0, Depth, 0);

    public Point3 SidePort => new(OutletX, InnerRadius + (SideWidth / 2.0), 0);

    public IReadOnlyList<LBranchVertex> Vertices { get; }

    public LBranchLayout(double inletWidth, double straightWidth, double sideWidth)
    {
        // Widths must be positive and finite, the straight outlet narrower than the inlet, and the
        // side outlet at least the width left over.
        if (!Positive(inletWidth) || !Positive(straightWidth) || !Positive(sideWidth)
            || straightWidth >= inletWidth || sideWidth < inletWidth - straightWidth)
        {
            throw new ArgumentException(
                "The straight outlet must be smaller than the inlet, and the side outlet must be at least the remaining width.");
        }

        InletWidth = inletWidth;
        StraightWidth = straightWidth;
        SideWidth = sideWidth;

        var halfInletWidth = inletWidth / 2.0;
        // Inlet 400, straight 250, side 200 gives remaining 150, inner radius 75, depth 275,
        // divideX 50 and OutletX = max(275, 250) = 275.
        var divideX = halfInletWidth - RemainingWidth;
        var chamferBulge = Math.Tan((Math.PI / 2.0 - Math.PI / 4.0) / 2.0);
        List<LBranchVertex> vertices =
        [
            new(new Point3(-halfInletWidth, 0, 0), 0),
            new(new Point3(-halfInletWidth, Depth, 0), 0),
            new(new Point3(divideX, Depth, 0), 0),
            new(new Point3(divideX, InnerRadius, 0), -chamferBulge),
            new(new Point3(divideX + OuterRadius, Depth, 0), 0)
        ];

        // The 1e-8 margin keeps rounding from adding a vertex that duplicates its neighbour; with
        // the example, 275 > 250 adds (275, 275).
        if (OutletX > divideX + OuterRadius + 1e-8)
        {
            vertices.Add(new LBranchVertex(new Point3(OutletX, Depth, 0), 0));
        }

        vertices.Add(new LBranchVertex(new Point3(OutletX, InnerRadius, 0), 0));
        // With the example, OutletX equals 275, so the corner vertex itself takes the chamfer
        // bulge instead of a new point.
        if (OutletX > halfInletWidth + InnerRadius + 1e-8)
        {
            vertices.Add(new LBranchVertex(new Point3(halfInletWidth + InnerRadius, InnerRadius, 0), chamferBulge));
        }
        else
        {
            vertices[vertices.Count - 1] = vertices[vertices.Count - 1] with
            {
                Bulge = chamferBulge
            };
        }

        vertices.Add(new LBranchVertex(new Point3(halfInletWidth, 0, 0), 0));
        Vertices = vertices;
    }

    private static bool Positive(double value) =>
        value > 0 && !double.IsInfinity(value) && !double.IsNaN(value);
}
