// Stand-in for AutoCAD's TransformOverrule, GripOverrule, GripData and GripDataCollection:
// base calls pass to the next applicable overrule, then to the entity's own behaviour.
using System.Collections;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public abstract partial class TransformOverrule : Overrule
{
    public virtual void TransformBy(Entity entity, Matrix3d transform)
    {
        if (Next(entity, this) is { } next) next.TransformBy(entity, transform);
        else entity.SubTransformBy(transform);
    }
}

public abstract partial class GripOverrule : Overrule
{
    public virtual void GetGripPoints(Entity entity, Point3dCollection gripPoints, IntegerCollection snapModes, IntegerCollection geometryIds)
    {
        if (Next(entity, this) is { } next) next.GetGripPoints(entity, gripPoints, snapModes, geometryIds);
        else entity.SubGetGripPoints(gripPoints);
    }

    public virtual void GetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
    {
        // With no further overrule, this stub passes only the grip collection to the entity and
        // drops the view unit size, grip size, view direction and flags, which AutoCAD hands on to
        // the entity's own grip method.
        if (Next(entity, this) is { } next) next.GetGripPoints(entity, grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
        else entity.SubGetGripPoints(grips);
    }

    public virtual void MoveGripPointsAt(Entity entity, IntegerCollection indices, Vector3d offset)
    {
        if (Next(entity, this) is { } next) next.MoveGripPointsAt(entity, indices, offset);
        else entity.SubMoveGripPointsAt(indices, offset);
    }

    public virtual void MoveGripPointsAt(Entity entity, GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
    {
        // The move flags are dropped before the entity's own method is called here, whereas
        // AutoCAD passes them on to the entity.
        if (Next(entity, this) is { } next) next.MoveGripPointsAt(entity, grips, offset, bitFlags);
        else entity.SubMoveGripPointsAt(grips, offset);
    }

    public virtual void GetStretchPoints(Entity entity, Point3dCollection stretchPoints)
    {
        if (Next(entity, this) is { } next) next.GetStretchPoints(entity, stretchPoints);
        else entity.SubGetStretchPoints(stretchPoints);
    }

    public virtual void MoveStretchPointsAt(Entity entity, IntegerCollection indices, Vector3d offset)
    {
        if (Next(entity, this) is { } next) next.MoveStretchPointsAt(entity, indices, offset);
        else entity.SubMoveStretchPointsAt(indices, offset);
    }
}

public partial class GripData : DisposableWrapper
{
    public enum ReturnValue
    {
        Ok = 0,
        GripHotToWarm = 1
    }

    [Flags]
    public enum Context
    {
    }

    public Point3d GripPoint { get; set; }

    /// <summary>Called by the host when the grip is clicked; the default starts the normal drag.</summary>
    public virtual ReturnValue OnHotGrip(ObjectId entityId, Context contextFlags) => ReturnValue.Ok;
}

/// <summary>Grip the entity itself makes: it keeps the index of its default grip point.</summary>
internal sealed class IndexedGripData : GripData
{
    internal IndexedGripData(int index, Point3d point)
    {
        Index = index;
        GripPoint = point;
    }

    internal int Index { get; }
}

public partial class GripDataCollection : IList<GripData>
{
    private readonly List<GripData> items = [];

    public int Count => items.Count;
    public bool IsReadOnly => false;
    public GripData this[int index] { get => items[index]; set => items[index] = value; }
    public void Add(GripData item) => items.Add(item);
    public void Insert(int index, GripData item) => items.Insert(index, item);
    public bool Remove(GripData item) => items.Remove(item);
    public void RemoveAt(int index) => items.RemoveAt(index);
    public bool Contains(GripData item) => items.Contains(item);
    public int IndexOf(GripData item) => items.IndexOf(item);
    public void Clear() => items.Clear();
    public void CopyTo(GripData[] array, int index) => items.CopyTo(array, index);
    public IEnumerator<GripData> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
}

[Flags]
public enum GetGripPointsFlags
{
    GripPointsOnly = 1
}

[Flags]
public enum MoveGripPointsFlags
{
    Polar = 1
}
