// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Vector3d (AcGeVector3d): real vector math.
namespace Autodesk.AutoCAD.Geometry;

public readonly partial struct Vector3d : IEquatable<Vector3d>
{
    public Vector3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);

    public double Length => Math.Sqrt(LengthSqrd);
    public double LengthSqrd => X * X + Y * Y + Z * Z;

    public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;

    public Vector3d CrossProduct(Vector3d v) =>
        new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

    public Vector3d GetNormal() => GetNormal(Tolerance.Global);

    public Vector3d GetNormal(Tolerance tolerance)
    {
        double length = Length;
        return length <= tolerance.EqualVector ? this : this / length;
    }

    public bool IsZeroLength() => IsZeroLength(Tolerance.Global);
    public bool IsZeroLength(Tolerance tolerance) => Length <= tolerance.EqualVector;

    public bool IsEqualTo(Vector3d v, Tolerance tolerance) => (this - v).Length <= tolerance.EqualVector;

    /// <summary>Unsigned angle in [0, pi].</summary>
    public double GetAngleTo(Vector3d v) =>
        Math.Atan2(CrossProduct(v).Length, DotProduct(v));

    /// <summary>Angle in [0, 2pi) measured counter-clockwise about <paramref name="referenceVector"/>.</summary>
    public double GetAngleTo(Vector3d v, Vector3d referenceVector)
    {
        double angle = GetAngleTo(v);
        return CrossProduct(v).DotProduct(referenceVector) < 0 ? 2 * Math.PI - angle : angle;
    }

    /// <summary>A perpendicular vector, chosen by the arbitrary-axis rule.</summary>
    public Vector3d GetPerpendicularVector() =>
        Math.Abs(X) < 1.0 / 64 && Math.Abs(Y) < 1.0 / 64 ? YAxis.CrossProduct(this) : ZAxis.CrossProduct(this);

    public Vector3d TransformBy(Matrix3d matrix) => matrix * this;

    public Vector3d RotateBy(double angle, Vector3d axis) => TransformBy(Matrix3d.Rotation(angle, axis, Point3d.Origin));

    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3d operator *(Vector3d a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3d operator /(Vector3d a, double s) => new(a.X / s, a.Y / s, a.Z / s);

    public bool Equals(Vector3d other) => X == other.X && Y == other.Y && Z == other.Z;
    public override bool Equals(object? obj) => obj is Vector3d v && Equals(v);
    public override int GetHashCode() => (X, Y, Z).GetHashCode();
    public override string ToString() => Geo.Format(X, Y, Z);
}
