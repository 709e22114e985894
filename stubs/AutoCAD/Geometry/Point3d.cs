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

    public Point3d(double[] xyz) : this(xyz[0], xyz[1], xyz.Length > 2 ? xyz[2] : 0) { }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public static Point3d Origin => new(0, 0, 0);

    public double this[int index] => index switch { 0 => X, 1 => Y, 2 => Z, _ => throw new ArgumentOutOfRangeException(nameof(index)) };

    public double DistanceTo(Point3d point) => (this - point).Length;

    public Vector3d GetVectorTo(Point3d point) => point - this;

    public Vector3d GetAsVector() => new(X, Y, Z);

    public bool IsEqualTo(Point3d point) => IsEqualTo(point, Tolerance.Global);
    public bool IsEqualTo(Point3d point, Tolerance tolerance) => DistanceTo(point) <= tolerance.EqualPoint;

    public Point3d Add(Vector3d v) => this + v;
    public Point3d Subtract(Vector3d v) => this - v;
    public Point3d MultiplyBy(double value) => new(X * value, Y * value, Z * value);
    public Point3d DivideBy(double value) => new(X / value, Y / value, Z / value);

    public Point3d TransformBy(Matrix3d matrix) => matrix * this;

    public Point3d RotateBy(double angle, Vector3d axis, Point3d center) => TransformBy(Matrix3d.Rotation(angle, axis, center));

    public Point3d ScaleBy(double factor, Point3d center) => TransformBy(Matrix3d.Scaling(factor, center));

    public Point2d Convert2d() => new(X, Y);

    public double[] ToArray() => [X, Y, Z];

    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator *(Point3d p, double s) => p.MultiplyBy(s);
    public static Point3d operator *(double s, Point3d p) => p.MultiplyBy(s);
    public static Point3d operator /(Point3d p, double s) => p.DivideBy(s);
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
