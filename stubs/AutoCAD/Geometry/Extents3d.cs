// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Extents3d (AcDbExtents): an axis-aligned box.
namespace Autodesk.AutoCAD.Geometry;

public partial struct Extents3d : IEquatable<Extents3d>
{
    public Extents3d(Point3d min, Point3d max)
    {
        MinPoint = min;
        MaxPoint = max;
    }

    public Point3d MinPoint { get; private set; }
    public Point3d MaxPoint { get; private set; }

    public void AddPoint(Point3d point)
    {
        MinPoint = new Point3d(Math.Min(MinPoint.X, point.X), Math.Min(MinPoint.Y, point.Y), Math.Min(MinPoint.Z, point.Z));
        MaxPoint = new Point3d(Math.Max(MaxPoint.X, point.X), Math.Max(MaxPoint.Y, point.Y), Math.Max(MaxPoint.Z, point.Z));
    }

    public void AddExtents(Extents3d extents)
    {
        AddPoint(extents.MinPoint);
        AddPoint(extents.MaxPoint);
    }

    /// <summary>Replaces the box by the box of its eight transformed corners.</summary>
    public void TransformBy(Matrix3d matrix)
    {
        Point3d min = MinPoint, max = MaxPoint;
        Point3d first = matrix * min;
        MinPoint = MaxPoint = first;
        foreach (double x in new[] { min.X, max.X })
            foreach (double y in new[] { min.Y, max.Y })
                foreach (double z in new[] { min.Z, max.Z })
                    AddPoint(matrix * new Point3d(x, y, z));
    }

    public bool Equals(Extents3d other) => MinPoint == other.MinPoint && MaxPoint == other.MaxPoint;
    public override bool Equals(object? obj) => obj is Extents3d e && Equals(e);
    public override int GetHashCode() => (MinPoint, MaxPoint).GetHashCode();
    public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
}
