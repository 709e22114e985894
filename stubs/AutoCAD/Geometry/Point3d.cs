// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Point3d (AcGePoint3d): real point math.
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry;

public readonly partial struct Point3d : IEquatable<Point3d>
{
    public Point3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public static Point3d Origin => new(0, 0, 0);

    public double DistanceTo(Point3d point) => (this - point).Length;

    public Vector3d GetAsVector() => new(X, Y, Z);

    public bool IsEqualTo(Point3d point) => IsEqualTo(point, Tolerance.Global);
    public bool IsEqualTo(Point3d point, Tolerance tolerance) => DistanceTo(point) <= tolerance.EqualPoint;

    public Point3d TransformBy(Matrix3d matrix) => matrix * this;

    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
    public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);

    public bool Equals(Point3d other) => X == other.X && Y == other.Y && Z == other.Z;
    public override bool Equals(object? obj) => obj is Point3d p && Equals(p);
    public override int GetHashCode() => (X, Y, Z).GetHashCode();
    public override string ToString() => Geo.Format(X, Y, Z);
}

/// <summary>Shared text form "(x,y,z)" of the geometry stand-ins.</summary>
internal static class Geo
{
    internal static string Format(params double[] values) =>
        "(" + string.Join(",", values.Select(v => v.ToString(CultureInfo.CurrentCulture))) + ")";
}
