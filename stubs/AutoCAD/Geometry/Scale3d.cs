// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Scale3d (AcGeScale3d): per-axis scale factors.
namespace Autodesk.AutoCAD.Geometry;

public readonly partial struct Scale3d : IEquatable<Scale3d>
{
    public Scale3d(double factor) : this(factor, factor, factor) { }

    public Scale3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public Matrix3d GetMatrix() => new([X, 0, 0, 0, 0, Y, 0, 0, 0, 0, Z, 0, 0, 0, 0, 1]);

    public bool Equals(Scale3d other) => X == other.X && Y == other.Y && Z == other.Z;
    public override bool Equals(object? obj) => obj is Scale3d s && Equals(s);
    public override int GetHashCode() => (X, Y, Z).GetHashCode();
    public override string ToString() => Geo.Format(X, Y, Z);
}
