// Stand-in for AutoCAD's Solid3d, Hatch and PolyFaceMesh entities. No modelling kernel: a solid keeps the
// corner points of the primitives it was made from (moved with it), a hatch keeps its boundary boxes, a mesh
// keeps its vertices; extents come from those points.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public partial class Solid3d : Entity
{
    private List<Point3d> hull = [];
    private bool recordHistory = true, showHistory;

    public bool RecordHistory { get => recordHistory; set { AssertWriteEnabled(); recordHistory = value; } }
    public bool ShowHistory { get => showHistory; set { AssertWriteEnabled(); showHistory = value; } }

    /// <summary>Box centred on the origin.</summary>
    public void CreateBox(double xLen, double yLen, double zLen) => SetBox(xLen / 2, yLen / 2, zLen / 2);

    /// <summary>Frustum along Z centred on the origin; its bounding box stands for it.</summary>
    public void CreateFrustum(double height, double xRadius, double yRadius, double topXRadius) =>
        SetBox(Math.Max(xRadius, topXRadius), Math.Max(yRadius, topXRadius * yRadius / Math.Max(xRadius, 1e-12)), height / 2);

    public void CreateSphere(double radius) => SetBox(radius, radius, radius);

    private void SetBox(double x, double y, double z)
    {
        AssertWriteEnabled();
        if (x <= 0 || y <= 0 || z <= 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Solid dimensions must be positive.");
        hull = [];
        foreach (double dx in new[] { -x, x })
            foreach (double dy in new[] { -y, y })
                foreach (double dz in new[] { -z, z })
                    hull.Add(new Point3d(dx, dy, dz));
    }

    /// <summary>A union takes in the other solid's points; subtract and intersect keep this solid's points.</summary>
    public void BooleanOperation(BooleanOperationType operation, Solid3d solid)
    {
        AssertWriteEnabled();
        // The argument solid keeps its points in this stub, whereas AutoCAD leaves it empty after
        // a boolean operation.
        if (operation == BooleanOperationType.BoolUnite) hull.AddRange(solid.hull);
    }

    internal override Extents3d? ComputeExtents() => Box(hull);

    internal override void SubTransformBy(Matrix3d transform) => hull = hull.Select(p => p.TransformBy(transform)).ToList();

    internal override Point3d[] DefaultGripPoints() => Box(hull) is { } box ? [box.MinPoint + (box.MaxPoint - box.MinPoint) / 2] : [];

    internal override void MoveDefaultGrip(int index, Vector3d offset) => SubTransformBy(Matrix3d.Displacement(offset));
}

public enum BooleanOperationType
{
    BoolUnite = 0,
    BoolSubtract = 2
}

public partial class Hatch : Entity
{
    private List<Point3d> boundary = [];
    private bool associative;
    private int numberOfLoops;

    public bool Associative { get => associative; set { AssertWriteEnabled(); associative = value; } }

    /// <summary>
    /// This stub only checks write access and does not store the pattern type or name, whereas
    /// AutoCAD records them as the hatch's pattern.
    /// </summary>
    public void SetHatchPattern(HatchPatternType patType, string name) => AssertWriteEnabled();

    /// <summary>Takes the boundary from the extents of the given entities.</summary>
    public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjIds)
    {
        AssertWriteEnabled();
        foreach (ObjectId id in dbObjIds)
        {
            if (id.Object is not Entity entity) throw new Runtime.Exception(ErrorStatus.NotThatKindOfClass);
            if (entity.ComputeExtents() is { } box)
                boundary.AddRange([box.MinPoint, new Point3d(box.MaxPoint.X, box.MinPoint.Y, box.MinPoint.Z), box.MaxPoint, new Point3d(box.MinPoint.X, box.MaxPoint.Y, box.MinPoint.Z)]);
        }

        numberOfLoops++;
    }

    public void EvaluateHatch(bool underEstimateNumLines)
    {
        // This stub generates no hatch lines and only requires that at least one loop was
        // appended, whereas AutoCAD computes the pattern lines here.
        if (numberOfLoops == 0) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The hatch has no boundary.");
    }

    internal override Extents3d? ComputeExtents() => Box(boundary);

    internal override void SubTransformBy(Matrix3d transform) => boundary = boundary.Select(p => p.TransformBy(transform)).ToList();
}

public enum HatchPatternType
{
    PreDefined = 1
}

[Flags]
public enum HatchLoopTypes
{
    Outermost = 16
}

/// <summary>A polyface mesh: its vertices and face records are sub-objects it owns.</summary>
public partial class PolyFaceMesh : Entity, IEnumerable<ObjectId>
{
    private List<ObjectId> subEntities = [];

    public ObjectId AppendFaceRecord(FaceRecord face) => AppendSub(face);

    private ObjectId AppendSub(Entity sub)
    {
        AssertWriteEnabled();
        if (!IsResident) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
        ObjectId id = Database.AddObject(sub, ObjectId);
        subEntities.Add(id);
        return id;
    }

    private IEnumerable<PolyFaceMeshVertex> Vertices => subEntities.Select(id => id.Object).OfType<PolyFaceMeshVertex>();

    internal override Extents3d? ComputeExtents() => Box(Vertices.Select(v => v.Position));

    internal override void SubTransformBy(Matrix3d transform)
    {
        foreach (PolyFaceMeshVertex vertex in Vertices) vertex.SubTransformBy(transform);
    }

    public IEnumerator<ObjectId> GetEnumerator() => subEntities.Where(id => id.IsValid && !id.IsErased).ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class PolyFaceMeshVertex : Entity
{
    private Point3d position;

    public Point3d Position { get => position; set { AssertWriteEnabled(); position = value; } }

    internal override void SubTransformBy(Matrix3d transform) => position = position.TransformBy(transform);
}

public partial class FaceRecord : Entity
{
    /// <summary>
    /// The four vertex indices are ignored in this stub, whereas AutoCAD's face record stores them.
    /// </summary>
    public FaceRecord(short vertex0, short vertex1, short vertex2, short vertex3) { }

    internal override void SubTransformBy(Matrix3d transform) { }
}
