// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Entity3d/CircularArc3d (AcGeCircArc3d): a circle's centre,
// normal and radius.
namespace Autodesk.AutoCAD.Geometry;

public abstract partial class Entity3d : IDisposable
{
    public void Dispose() { }
}

/// <summary>Arc about <see cref="Center"/> in the plane normal to <see cref="Normal"/>.</summary>
public partial class CircularArc3d : Entity3d
{
    public CircularArc3d(Point3d center, Vector3d normal, double radius)
    {
        Center = center;
        Normal = normal.GetNormal();
        Radius = radius;
    }

    /// <summary>The arc from <paramref name="startPoint"/> through <paramref name="point"/> to <paramref name="endPoint"/>.</summary>
    public CircularArc3d(Point3d startPoint, Point3d point, Point3d endPoint)
    {
        Vector3d a = startPoint - point, b = endPoint - point;
        Vector3d axb = a.CrossProduct(b);
        if (axb.IsZeroLength()) throw new ArgumentException("The three points are collinear.");
        // Circumcentre of the triangle.
        Center = point + (b * a.LengthSqrd - a * b.LengthSqrd).CrossProduct(axb) / (2 * axb.LengthSqrd);
        Radius = Center.DistanceTo(startPoint);
        // Normal chosen so that start -> point -> end runs counter-clockwise.
        Normal = (endPoint - point).CrossProduct(startPoint - point).GetNormal();
    }

    public Point3d Center { get; }
    public Vector3d Normal { get; }
    public double Radius { get; }
}
