// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Matrix3d (AcGeMatrix3d): a 4x4 affine matrix applied to
// column vectors (p' = M * p), with real math.
namespace Autodesk.AutoCAD.Geometry;

public readonly partial struct Matrix3d : IEquatable<Matrix3d>
{
    // Row-major; null (a default(Matrix3d)) reads as the identity.
    private readonly double[]? elements;

    public Matrix3d(double[] data)
    {
        if (data.Length != 16) throw new ArgumentException("A Matrix3d takes 16 values.", nameof(data));
        elements = (double[])data.Clone();
    }

    private static readonly double[] IdentityElements = [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1];

    private double[] E => elements ?? IdentityElements;

    public static Matrix3d Displacement(Vector3d vector) =>
        new([1, 0, 0, vector.X, 0, 1, 0, vector.Y, 0, 0, 1, vector.Z, 0, 0, 0, 1]);

    public static Matrix3d Scaling(double scaleAll, Point3d center) =>
        Displacement(center.GetAsVector())
        * new Matrix3d([scaleAll, 0, 0, 0, 0, scaleAll, 0, 0, 0, 0, scaleAll, 0, 0, 0, 0, 1])
        * Displacement(-center.GetAsVector());

    /// <summary>Right-handed rotation by <paramref name="angle"/> radians about the axis through <paramref name="center"/>.</summary>
    public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
    {
        Vector3d u = axis.GetNormal();
        double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
        var rotation = new Matrix3d(
        [
            t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
            t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
            t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0,
            0, 0, 0, 1,
        ]);
        return Displacement(center.GetAsVector()) * rotation * Displacement(-center.GetAsVector());
    }

    /// <summary>Maps the "from" coordinate system onto the "to" coordinate system.</summary>
    public static Matrix3d AlignCoordinateSystem(
        Point3d fromOrigin, Vector3d fromXAxis, Vector3d fromYAxis, Vector3d fromZAxis,
        Point3d toOrigin, Vector3d toXAxis, Vector3d toYAxis, Vector3d toZAxis) =>
        FromAxes(toOrigin, toXAxis, toYAxis, toZAxis) * FromAxes(fromOrigin, fromXAxis, fromYAxis, fromZAxis).Inverse();

    private static Matrix3d FromAxes(Point3d origin, Vector3d x, Vector3d y, Vector3d z) =>
        new([x.X, y.X, z.X, origin.X, x.Y, y.Y, z.Y, origin.Y, x.Z, y.Z, z.Z, origin.Z, 0, 0, 0, 1]);

    /// <summary>Gauss-Jordan inverse with partial pivoting; a singular matrix throws.</summary>
    public Matrix3d Inverse()
    {
        double[] a = (double[])E.Clone();
        double[] inv = (double[])IdentityElements.Clone();
        for (int col = 0; col < 4; col++)
        {
            int pivot = col;
            for (int r = col + 1; r < 4; r++)
                if (Math.Abs(a[r * 4 + col]) > Math.Abs(a[pivot * 4 + col])) pivot = r;
            if (Math.Abs(a[pivot * 4 + col]) < 1e-300) throw new InvalidOperationException("The matrix is singular.");
            if (pivot != col)
            {
                for (int c = 0; c < 4; c++)
                {
                    (a[col * 4 + c], a[pivot * 4 + c]) = (a[pivot * 4 + c], a[col * 4 + c]);
                    (inv[col * 4 + c], inv[pivot * 4 + c]) = (inv[pivot * 4 + c], inv[col * 4 + c]);
                }
            }

            double d = a[col * 4 + col];
            for (int c = 0; c < 4; c++)
            {
                a[col * 4 + c] /= d;
                inv[col * 4 + c] /= d;
            }

            for (int r = 0; r < 4; r++)
            {
                if (r == col) continue;
                double f = a[r * 4 + col];
                if (f == 0) continue;
                for (int c = 0; c < 4; c++)
                {
                    a[r * 4 + c] -= f * a[col * 4 + c];
                    inv[r * 4 + c] -= f * inv[col * 4 + c];
                }
            }
        }

        return new Matrix3d(inv);
    }

    public static Matrix3d operator *(Matrix3d a, Matrix3d b)
    {
        var result = new double[16];
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                result[r * 4 + c] = a.E[r * 4] * b.E[c] + a.E[r * 4 + 1] * b.E[4 + c] + a.E[r * 4 + 2] * b.E[8 + c] + a.E[r * 4 + 3] * b.E[12 + c];
        return new Matrix3d(result);
    }

    public static Point3d operator *(Matrix3d m, Point3d p)
    {
        double[] e = m.E;
        double w = e[12] * p.X + e[13] * p.Y + e[14] * p.Z + e[15];
        return new Point3d(
            (e[0] * p.X + e[1] * p.Y + e[2] * p.Z + e[3]) / w,
            (e[4] * p.X + e[5] * p.Y + e[6] * p.Z + e[7]) / w,
            (e[8] * p.X + e[9] * p.Y + e[10] * p.Z + e[11]) / w);
    }

    public static Vector3d operator *(Matrix3d m, Vector3d v)
    {
        double[] e = m.E;
        return new Vector3d(
            e[0] * v.X + e[1] * v.Y + e[2] * v.Z,
            e[4] * v.X + e[5] * v.Y + e[6] * v.Z,
            e[8] * v.X + e[9] * v.Y + e[10] * v.Z);
    }

    public bool Equals(Matrix3d other) => E.SequenceEqual(other.E);
    public override bool Equals(object? obj) => obj is Matrix3d m && Equals(m);
    public override int GetHashCode() => E.Aggregate(17, (h, v) => h * 31 + v.GetHashCode());

    public override string ToString()
    {
        double[] e = E;
        return "(" + string.Join(",", Enumerable.Range(0, 4).Select(r => Geo.Format(e[r * 4], e[r * 4 + 1], e[r * 4 + 2], e[r * 4 + 3]))) + ")";
    }
}
