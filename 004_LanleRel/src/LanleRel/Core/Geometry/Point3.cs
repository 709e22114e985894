/*
 * An immutable 3D point with value equality; Offset returns a shifted copy.
 */
namespace LanleRel.Core.Geometry;

public readonly record struct Point3(double X, double Y, double Z)
{
    public static Point3 Origin => new(0, 0, 0);
    public Point3 Offset(double dx, double dy, double dz) => new(X + dx, Y + dy, Z + dz);
}
