// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Plane (AcGePlane): an unbounded plane by point and normal.
namespace Autodesk.AutoCAD.Geometry;

public partial class Plane
{
    public Plane() : this(Point3d.Origin, Vector3d.ZAxis) { }

    public Plane(Point3d origin, Vector3d normal)
    {
        PointOnPlane = origin;
        Normal = normal.GetNormal();
    }

    public Point3d PointOnPlane { get; private set; }
    public Vector3d Normal { get; private set; }

    public double DistanceTo(Point3d point) => Math.Abs(SignedDistanceTo(point));

    public double SignedDistanceTo(Point3d point) => (point - PointOnPlane).DotProduct(Normal);

    public Point3d GetClosestPointTo(Point3d point) => point - Normal * SignedDistanceTo(point);

    public void Set(Point3d origin, Vector3d normal)
    {
        PointOnPlane = origin;
        Normal = normal.GetNormal();
    }
}
