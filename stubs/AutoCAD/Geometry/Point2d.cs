// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Point2d and Vector2d (AcGePoint2d/AcGeVector2d): real 2D math.
namespace Autodesk.AutoCAD.Geometry;

public readonly partial struct Point2d : IEquatable<Point2d>
{
    public Point2d(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }
    public double Y { get; }

    public static Point2d Origin => new(0, 0);

    public double DistanceTo(Point2d point) => (this - point).Length;
    public Vector2d GetVectorTo(Point2d point) => point - this;
    public bool IsEqualTo(Point2d point) => IsEqualTo(point, Tolerance.Global);
    public bool IsEqualTo(Point2d point, Tolerance tolerance) => DistanceTo(point) <= tolerance.EqualPoint;

    public Point3d Convert3d() => new(X, Y, 0);

    public static Point2d operator +(Point2d p, Vector2d v) => new(p.X + v.X, p.Y + v.Y);
    public static Point2d operator -(Point2d p, Vector2d v) => new(p.X - v.X, p.Y - v.Y);
    public static Vector2d operator -(Point2d a, Point2d b) => new(a.X - b.X, a.Y - b.Y);
    public static bool operator ==(Point2d a, Point2d b) => a.Equals(b);
    public static bool operator !=(Point2d a, Point2d b) => !a.Equals(b);

    public bool Equals(Point2d other) => X == other.X && Y == other.Y;
    public override bool Equals(object? obj) => obj is Point2d p && Equals(p);
    public override int GetHashCode() => (X, Y).GetHashCode();
    public override string ToString() => Geo.Format(X, Y);
}

public readonly partial struct Vector2d : IEquatable<Vector2d>
{
    public Vector2d(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }
    public double Y { get; }

    public static Vector2d XAxis => new(1, 0);
    public static Vector2d YAxis => new(0, 1);

    public double Length => Math.Sqrt(X * X + Y * Y);

    /// <summary>Angle from the X axis, in [0, 2pi).</summary>
    public double Angle
    {
        get
        {
            double angle = Math.Atan2(Y, X);
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }
    }

    public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
    public Vector2d GetNormal() => Length == 0 ? this : this / Length;
    public bool IsZeroLength() => Length <= Tolerance.Global.EqualVector;

    public static Vector2d operator +(Vector2d a, Vector2d b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2d operator -(Vector2d a, Vector2d b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2d operator -(Vector2d a) => new(-a.X, -a.Y);
    public static Vector2d operator *(Vector2d a, double s) => new(a.X * s, a.Y * s);
    public static Vector2d operator *(double s, Vector2d a) => a * s;
    public static Vector2d operator /(Vector2d a, double s) => new(a.X / s, a.Y / s);
    public static bool operator ==(Vector2d a, Vector2d b) => a.Equals(b);
    public static bool operator !=(Vector2d a, Vector2d b) => !a.Equals(b);

    public bool Equals(Vector2d other) => X == other.X && Y == other.Y;
    public override bool Equals(object? obj) => obj is Vector2d v && Equals(v);
    public override int GetHashCode() => (X, Y).GetHashCode();
    public override string ToString() => Geo.Format(X, Y);
}
