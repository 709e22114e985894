// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Point2d (AcGePoint2d): a 2D point.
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

    public bool Equals(Point2d other) => X == other.X && Y == other.Y;
    public override bool Equals(object? obj) => obj is Point2d p && Equals(p);
    public override int GetHashCode() => (X, Y).GetHashCode();
    public override string ToString() => Geo.Format(X, Y);
}
