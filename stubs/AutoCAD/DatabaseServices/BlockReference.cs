// Stand-in for AutoCAD's BlockReference (AcDbBlockReference): an insert of a block definition; extents, pick
// distance and explode come from the definition's entities placed by the block transform.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public partial class BlockReference : Entity
{
    private Point3d position;
    private ObjectId blockTableRecord;
    private double rotation;
    private Scale3d scaleFactors = new(1);

    public BlockReference(Point3d position, ObjectId blockTableRecord)
    {
        this.position = position;
        this.blockTableRecord = blockTableRecord;
    }

    public Point3d Position { get => position; set { AssertWriteEnabled(); position = value; } }
    public double Rotation { get => rotation; set { AssertWriteEnabled(); rotation = value; } }
    public Scale3d ScaleFactors { get => scaleFactors; set { AssertWriteEnabled(); scaleFactors = value; } }
    public ObjectId BlockTableRecord { get => blockTableRecord; set { AssertWriteEnabled(); blockTableRecord = value; } }
    public string Name => Definition?.Name ?? string.Empty;

    private BlockTableRecord? Definition => blockTableRecord.Object as BlockTableRecord;

    /// <summary>Block coordinates to world: move the base point to the origin, scale, rotate, move to the position.</summary>
    public Matrix3d BlockTransform
    {
        get
        {
            Point3d origin = Definition?.Origin ?? Point3d.Origin;
            return Matrix3d.Displacement(position - Point3d.Origin)
                * Matrix3d.Rotation(rotation, Vector3d.ZAxis, Point3d.Origin)
                * scaleFactors.GetMatrix()
                * Matrix3d.Displacement(Point3d.Origin - origin);
        }
    }

    private bool UniformScale => Math.Abs(Math.Abs(scaleFactors.X) - Math.Abs(scaleFactors.Y)) < 1e-9 * Math.Max(1, Math.Abs(scaleFactors.X));

    private IEnumerable<Entity> Contents => Definition?.Entities ?? [];

    internal override Extents3d? ComputeExtents()
    {
        Matrix3d transform = BlockTransform;
        return Union(Contents.Select(entity =>
        {
            if (UniformScale) return entity.GetTransformedCopy(transform).ComputeExtents();
            if (entity.ComputeExtents() is not { } box) return null;
            box.TransformBy(transform);
            return box;
        }));
    }

    public override double PickDistance(Point3d point)
    {
        if (!UniformScale || Math.Abs(scaleFactors.X) < 1e-12) return base.PickDistance(point);
        Point3d local = point.TransformBy(BlockTransform.Inverse());
        return Contents.Select(e => e.PickDistance(local)).DefaultIfEmpty(double.PositiveInfinity).Min() * Math.Abs(scaleFactors.X);
    }

    internal override IEnumerable<Entity> SubExplode()
    {
        Matrix3d transform = BlockTransform;
        return Contents.Select(e => e.GetTransformedCopy(transform)).ToList();
    }

    /// <summary>
    /// Only turning about the world Z axis is kept: the transformed X direction is read in XY and
    /// no normal is changed. A transform that tilts the insert out of the XY plane therefore loses
    /// that tilt here, while AutoCAD's BlockReference turns its Normal with the transform.
    /// </summary>
    internal override void SubTransformBy(Matrix3d transform)
    {
        Vector3d x = new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0).TransformBy(transform);
        double scale = PlanarScale(transform);
        bool mirrors = Mirrors(transform);
        if (mirrors) x = -x;
        position = position.TransformBy(transform);
        rotation = Math.Atan2(x.Y, x.X);
        if (rotation < 0) rotation += 2 * Math.PI;
        scaleFactors = new Scale3d((mirrors ? -1 : 1) * scaleFactors.X * scale, scaleFactors.Y * scale, scaleFactors.Z * scale);
    }

    internal override Point3d[] DefaultGripPoints() => [position];
    internal override void MoveDefaultGrip(int index, Vector3d offset) => position += offset;
}
