// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Tolerance (AcGeTol): point and vector equality tolerances.
namespace Autodesk.AutoCAD.Geometry;

public partial struct Tolerance
{
    public Tolerance(double equalVector, double equalPoint)
    {
        EqualVector = equalVector;
        EqualPoint = equalPoint;
    }

    public double EqualVector { get; }
    public double EqualPoint { get; }

    public static Tolerance Global { get; set; } = new(1e-10, 1e-10);

    public override string ToString() => $"({EqualVector},{EqualPoint})";
}
