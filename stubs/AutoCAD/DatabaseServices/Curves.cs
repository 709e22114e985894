// Stand-in for AutoCAD's Curve, Line, Polyline (lightweight, with bulge arcs), Arc and Circle: real planar
// geometry for extents, transforms, grips and pick distance.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>A straight piece (bulge 0) or an arc piece of a curve, from A to B; bulge = tan(sweep / 4), positive counter-clockwise.</summary>
internal readonly struct CurveSegment
{
    internal CurveSegment(Point3d a, Point3d b, double bulge = 0)
    {
        A = a;
        B = b;
        Bulge = bulge;
    }

    internal Point3d A { get; }
    internal Point3d B { get; }
    internal double Bulge { get; }
    internal bool IsArc => Math.Abs(Bulge) > 1e-12 && A.DistanceTo(B) > 1e-12;
    internal double Sweep => 4 * Math.Atan(Bulge);
    internal double Radius => A.DistanceTo(B) / (2 * Math.Abs(Math.Sin(Sweep / 2)));

    internal Point3d Center
    {
        get
        {
            Vector3d chord = B - A;
            Vector3d left = new Vector3d(-chord.Y, chord.X, 0).GetNormal();
            return A + chord / 2 + left * (chord.Length / 2 / Math.Tan(Sweep / 2));
        }
    }

    internal double Length => IsArc ? Radius * Math.Abs(Sweep) : A.DistanceTo(B);

    private double StartAngle => Math.Atan2(A.Y - Center.Y, A.X - Center.X);

    private Point3d PointAtAngle(double angle) => new(Center.X + Radius * Math.Cos(angle), Center.Y + Radius * Math.Sin(angle), A.Z);

    /// <summary>Whether the direction angle lies within the arc's sweep.</summary>
    private bool Covers(double angle)
    {
        double from = Sweep >= 0 ? StartAngle : StartAngle + Sweep;
        double delta = (angle - from) % (2 * Math.PI);
        if (delta < 0) delta += 2 * Math.PI;
        return delta <= Math.Abs(Sweep) + 1e-12;
    }

    internal IEnumerable<Point3d> ExtentPoints()
    {
        yield return A;
        yield return B;
        if (!IsArc) yield break;
        for (int quadrant = 0; quadrant < 4; quadrant++)
        {
            double angle = quadrant * Math.PI / 2;
            if (Covers(angle)) yield return PointAtAngle(angle);
        }
    }

    internal double DistanceXY(Point3d p)
    {
        var q = new Point3d(p.X, p.Y, A.Z);
        if (IsArc)
        {
            Point3d c = Center;
            if (Covers(Math.Atan2(q.Y - c.Y, q.X - c.X))) return Math.Abs(q.DistanceTo(c) - Radius);
            return Math.Min(q.DistanceTo(A), q.DistanceTo(new Point3d(B.X, B.Y, A.Z)));
        }

        return Curve.SegmentDistanceXY(A, B, p);
    }
}

public abstract partial class Curve : Entity
{
    public virtual Point3d StartPoint { get => Segments().First().A; set => throw new Runtime.Exception(ErrorStatus.NotApplicable); }
    public virtual Point3d EndPoint { get => Segments().Last().B; set => throw new Runtime.Exception(ErrorStatus.NotApplicable); }
    public virtual bool Closed { get => false; set => throw new Runtime.Exception(ErrorStatus.NotApplicable); }

    /// <summary>The curve as straight and arc pieces in world coordinates.</summary>
    internal abstract IEnumerable<CurveSegment> Segments();

    internal override Extents3d? ComputeExtents() => Box(Segments().SelectMany(s => s.ExtentPoints()));

    public override double PickDistance(Point3d point)
    {
        double best = double.PositiveInfinity;
        foreach (CurveSegment segment in Segments()) best = Math.Min(best, segment.DistanceXY(point));
        return best;
    }

    internal static double SegmentDistanceXY(Point3d a, Point3d b, Point3d p)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y, lengthSquared = dx * dx + dy * dy;
        double t = lengthSquared == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared));
        double ex = a.X + t * dx - p.X, ey = a.Y + t * dy - p.Y;
        return Math.Sqrt(ex * ex + ey * ey);
    }
}

public partial class Line : Curve
{
    private Point3d start, end;

    public Line(Point3d pointer1, Point3d pointer2)
    {
        start = pointer1;
        end = pointer2;
    }

    public override Point3d StartPoint { get => start; set { AssertWriteEnabled(); start = value; } }
    public override Point3d EndPoint { get => end; set { AssertWriteEnabled(); end = value; } }
    public double Length => start.DistanceTo(end);

    internal override IEnumerable<CurveSegment> Segments() => [new CurveSegment(start, end)];

    internal override void SubTransformBy(Matrix3d transform)
    {
        start = start.TransformBy(transform);
        end = end.TransformBy(transform);
    }

    internal override Point3d[] DefaultGripPoints() => [start, start + (end - start) / 2, end];
    internal override Point3d[] DefaultStretchPoints() => [start, end];

    internal override void MoveDefaultGrip(int index, Vector3d offset)
    {
        if (index is 0 or 1) start += offset;
        if (index is 1 or 2) end += offset;
    }

    internal override void MoveDefaultStretchPoint(int index, Vector3d offset) => MoveDefaultGrip(index == 0 ? 0 : 2, offset);
}

public partial class Polyline : Curve
{
    private List<(Point2d Point, double Bulge, double StartWidth, double EndWidth)> vertices = [];
    private bool closed;
    private double elevation, constantWidth;

    public Polyline() { }
    public Polyline(int vertices) => this.vertices.Capacity = vertices;

    public int NumberOfVertices => vertices.Count;
    public override bool Closed { get => closed; set { AssertWriteEnabled(); closed = value; } }
    public double Elevation { get => elevation; set { AssertWriteEnabled(); elevation = value; } }

    public double ConstantWidth
    {
        get => constantWidth;
        set
        {
            AssertWriteEnabled();
            constantWidth = value;
            for (int i = 0; i < vertices.Count; i++) vertices[i] = (vertices[i].Point, vertices[i].Bulge, value, value);
        }
    }

    public double Length => Segments().Sum(s => s.Length);

    public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
    {
        AssertWriteEnabled();
        if (index < 0 || index > vertices.Count) throw new Runtime.Exception(ErrorStatus.InvalidIndex);
        vertices.Insert(index, (pt, bulge, startWidth, endWidth));
    }

    public void RemoveVertexAt(int index)
    {
        AssertWriteEnabled();
        CheckIndex(index);
        vertices.RemoveAt(index);
    }

    public Point2d GetPoint2dAt(int index)
    {
        CheckIndex(index);
        return vertices[index].Point;
    }

    public Point3d GetPoint3dAt(int index) => To3d(GetPoint2dAt(index));

    public void SetPointAt(int index, Point2d pt)
    {
        AssertWriteEnabled();
        CheckIndex(index);
        vertices[index] = (pt, vertices[index].Bulge, vertices[index].StartWidth, vertices[index].EndWidth);
    }

    public double GetBulgeAt(int index)
    {
        CheckIndex(index);
        return vertices[index].Bulge;
    }

    public void SetBulgeAt(int index, double bulge)
    {
        AssertWriteEnabled();
        CheckIndex(index);
        vertices[index] = (vertices[index].Point, bulge, vertices[index].StartWidth, vertices[index].EndWidth);
    }

    public double GetStartWidthAt(int index)
    {
        CheckIndex(index);
        return vertices[index].StartWidth;
    }

    public double GetEndWidthAt(int index)
    {
        CheckIndex(index);
        return vertices[index].EndWidth;
    }

    /// <summary>The arc piece that starts at the vertex.</summary>
    public CircularArc3d GetArcSegmentAt(int index)
    {
        CurveSegment segment = SegmentAt(index);
        if (!segment.IsArc) throw new Runtime.Exception(ErrorStatus.NotApplicable, "The segment is not an arc.");
        Point3d center = segment.Center;
        Vector3d axis = segment.Sweep >= 0 ? Vector3d.ZAxis : -Vector3d.ZAxis;
        return new CircularArc3d(center, axis, segment.Radius);
    }

    public override Point3d StartPoint => vertices.Count == 0 ? To3d(Point2d.Origin) : GetPoint3dAt(0);
    public override Point3d EndPoint => vertices.Count == 0 ? To3d(Point2d.Origin) : closed ? StartPoint : GetPoint3dAt(vertices.Count - 1);

    private Point3d To3d(Point2d p) => new(p.X, p.Y, elevation);

    private void CheckIndex(int index)
    {
        if (index < 0 || index >= vertices.Count) throw new Runtime.Exception(ErrorStatus.InvalidIndex);
    }

    private CurveSegment SegmentAt(int index)
    {
        CheckIndex(index);
        int next = (index + 1) % vertices.Count;
        if (next == 0 && !closed) throw new Runtime.Exception(ErrorStatus.InvalidIndex);
        return new CurveSegment(GetPoint3dAt(index), GetPoint3dAt(next), vertices[index].Bulge);
    }

    internal override IEnumerable<CurveSegment> Segments()
    {
        if (vertices.Count == 1) yield return new CurveSegment(GetPoint3dAt(0), GetPoint3dAt(0));
        int count = closed ? vertices.Count : vertices.Count - 1;
        for (int i = 0; i < count; i++) yield return SegmentAt(i);
    }

    internal override Extents3d? ComputeExtents() => vertices.Count == 0 ? null : base.ComputeExtents();

    /// <summary>
    /// Each vertex keeps only the X and Y of its transformed point, and the first vertex's
    /// transformed Z becomes the elevation. No normal is kept, so a transform out of the XY plane
    /// loses its tilt here, unlike AutoCAD's Polyline, whose Normal follows the transform.
    /// </summary>
    internal override void SubTransformBy(Matrix3d transform)
    {
        bool mirrors = Mirrors(transform);
        double scale = PlanarScale(transform);
        Point3d first = To3d(Point2d.Origin);
        for (int i = 0; i < vertices.Count; i++)
        {
            var (point, bulge, startWidth, endWidth) = vertices[i];
            Point3d moved = To3d(point).TransformBy(transform);
            if (i == 0) first = moved;
            vertices[i] = (new Point2d(moved.X, moved.Y), mirrors ? -bulge : bulge, startWidth * scale, endWidth * scale);
        }

        elevation = vertices.Count == 0 ? To3d(Point2d.Origin).TransformBy(transform).Z : first.Z;
        constantWidth *= scale;
    }

    internal override Point3d[] DefaultGripPoints() => Enumerable.Range(0, vertices.Count).Select(GetPoint3dAt).ToArray();

    internal override void MoveDefaultGrip(int index, Vector3d offset)
    {
        if (index < 0 || index >= vertices.Count) return;
        Point2d p = vertices[index].Point;
        vertices[index] = (new Point2d(p.X + offset.X, p.Y + offset.Y), vertices[index].Bulge, vertices[index].StartWidth, vertices[index].EndWidth);
    }
}

public partial class Arc : Curve
{
    private Point3d center;
    private double radius, startAngle, endAngle;

    public Arc(Point3d center, double radius, double startAngle, double endAngle)
    {
        this.center = center;
        this.radius = radius;
        this.startAngle = Normalize(startAngle);
        this.endAngle = Normalize(endAngle);
    }

    public double Radius { get => radius; set { AssertWriteEnabled(); radius = value; } }
    public double TotalAngle => Normalize(endAngle - startAngle) is var t && t == 0 ? 2 * Math.PI : t;
    public override Point3d StartPoint => PointAt(startAngle);
    public override Point3d EndPoint => PointAt(endAngle);

    private Point3d PointAt(double angle) => new(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle), center.Z);

    private static double Normalize(double angle)
    {
        angle %= 2 * Math.PI;
        return angle < 0 ? angle + 2 * Math.PI : angle;
    }

    internal override IEnumerable<CurveSegment> Segments()
    {
        // Split in two so each piece sweeps less than a full turn.
        double half = TotalAngle / 2;
        Point3d mid = PointAt(startAngle + half);
        double bulge = Math.Tan(half / 4);
        yield return new CurveSegment(StartPoint, mid, bulge);
        yield return new CurveSegment(mid, EndPoint, bulge);
    }

    /// <summary>
    /// The angles are measured in XY and no normal is changed, so an arc that the transform tilts
    /// out of the XY plane keeps a plane parallel to XY here. AutoCAD's Arc turns its Normal with
    /// the transform.
    /// </summary>
    internal override void SubTransformBy(Matrix3d transform)
    {
        Point3d start = StartPoint.TransformBy(transform), end = EndPoint.TransformBy(transform);
        center = center.TransformBy(transform);
        radius *= PlanarScale(transform);
        if (Mirrors(transform)) (start, end) = (end, start);
        startAngle = Normalize(Math.Atan2(start.Y - center.Y, start.X - center.X));
        endAngle = Normalize(Math.Atan2(end.Y - center.Y, end.X - center.X));
    }

    internal override Point3d[] DefaultGripPoints() => [StartPoint, PointAt(startAngle + TotalAngle / 2), EndPoint, center];
    internal override Point3d[] DefaultStretchPoints() => [StartPoint, EndPoint];

    internal override void MoveDefaultGrip(int index, Vector3d offset)
    {
        if (index == 3)
        {
            center += offset;
            return;
        }

        Point3d[] points = DefaultGripPoints();
        if (index is < 0 or > 2) return;
        points[index] += offset;
        var arc = new CircularArc3d(points[0], points[1], points[2]);
        center = arc.Center;
        radius = arc.Radius;
        bool counterClockwise = arc.Normal.Z >= 0;
        Point3d from = counterClockwise ? points[0] : points[2], to = counterClockwise ? points[2] : points[0];
        startAngle = Normalize(Math.Atan2(from.Y - center.Y, from.X - center.X));
        endAngle = Normalize(Math.Atan2(to.Y - center.Y, to.X - center.X));
    }

    internal override void MoveDefaultStretchPoint(int index, Vector3d offset) => MoveDefaultGrip(index == 0 ? 0 : 2, offset);
}

public partial class Circle : Curve
{
    private Point3d center;
    private Vector3d normal = Vector3d.ZAxis;
    private double radius;

    public Circle(Point3d center, Vector3d normal, double radius)
    {
        this.center = center;
        this.normal = normal;
        this.radius = radius;
    }

    public override bool Closed => true;
    public override Point3d StartPoint => center + normal.GetPerpendicularVector().GetNormal() * radius;
    public override Point3d EndPoint => StartPoint;

    internal override IEnumerable<CurveSegment> Segments()
    {
        Point3d a = center + Vector3d.XAxis * radius, b = center - Vector3d.XAxis * radius;
        yield return new CurveSegment(a, b, 1);
        yield return new CurveSegment(b, a, 1);
    }

    /// <summary>A circle in any plane: along each axis it reaches radius * sqrt(1 - n^2).</summary>
    internal override Extents3d? ComputeExtents()
    {
        Vector3d n = normal.GetNormal();
        var reach = new Vector3d(radius * Math.Sqrt(Math.Max(0, 1 - n.X * n.X)),
            radius * Math.Sqrt(Math.Max(0, 1 - n.Y * n.Y)), radius * Math.Sqrt(Math.Max(0, 1 - n.Z * n.Z)));
        return new Extents3d(center - reach, center + reach);
    }

    internal override void SubTransformBy(Matrix3d transform)
    {
        center = center.TransformBy(transform);
        radius *= PlanarScale(transform);
        normal = normal.TransformBy(transform).GetNormal();
    }

    /// <summary>
    /// The quadrant grips are offset along world X and Y whatever the normal is, so on a circle
    /// that is not parallel to the XY plane they lie off the curve. AutoCAD puts a circle's
    /// quadrant grips on the circle, in its own plane.
    /// </summary>
    internal override Point3d[] DefaultGripPoints() =>
        [center, center + Vector3d.XAxis * radius, center + Vector3d.YAxis * radius, center - Vector3d.XAxis * radius, center - Vector3d.YAxis * radius];

    internal override Point3d[] DefaultStretchPoints() => [center];

    internal override void MoveDefaultGrip(int index, Vector3d offset)
    {
        if (index == 0) center += offset;
        else if (index is >= 1 and <= 4) radius = (DefaultGripPoints()[index] + offset).DistanceTo(center);
    }
}
