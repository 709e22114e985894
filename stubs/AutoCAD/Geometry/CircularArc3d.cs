// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Entity3d/Curve3d/CircularArc3d (AcGeCircArc3d): a real circular arc.
namespace Autodesk.AutoCAD.Geometry;

public abstract partial class Entity3d : IDisposable
{
    public bool IsDisposed { get; private set; }

    public void Dispose()
    {
        IsDisposed = true;
        GC.SuppressFinalize(this);
    }
}

public abstract partial class Curve3d : Entity3d
{
    public abstract Point3d StartPoint { get; }
    public abstract Point3d EndPoint { get; }
}

/// <summary>
/// Arc about <see cref="Center"/> in the plane normal to <see cref="Normal"/>; angles are measured
/// counter-clockwise about the normal from <see cref="ReferenceVector"/>.
/// </summary>
public partial class CircularArc3d : Curve3d
{
    public CircularArc3d(Point3d center, Vector3d normal, Vector3d referenceVector, double radius, double startAngle, double endAngle)
    {
        Center = center;
        Normal = normal.GetNormal();
        // The reference vector is projected into the arc's plane.
        ReferenceVector = (referenceVector - Normal * referenceVector.DotProduct(Normal)).GetNormal();
        Radius = radius;
        StartAngle = startAngle;
        EndAngle = endAngle;
    }

    public CircularArc3d(Point3d center, Vector3d normal, double radius)
        : this(center, normal, normal.GetPerpendicularVector(), radius, 0, 2 * Math.PI) { }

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
        ReferenceVector = (startPoint - Center).GetNormal();
        StartAngle = 0;
        EndAngle = AngleOf(endPoint);
    }

    public Point3d Center { get; }
    public Vector3d Normal { get; }
    public Vector3d ReferenceVector { get; }
    public double Radius { get; }
    public double StartAngle { get; }
    public double EndAngle { get; }

    public override Point3d StartPoint => PointAt(StartAngle);
    public override Point3d EndPoint => PointAt(EndAngle);

    private Point3d PointAt(double angle) =>
        Center + (ReferenceVector * Math.Cos(angle) + Normal.CrossProduct(ReferenceVector) * Math.Sin(angle)) * Radius;

    private double AngleOf(Point3d point) => ReferenceVector.GetAngleTo(point - Center, Normal);
}
