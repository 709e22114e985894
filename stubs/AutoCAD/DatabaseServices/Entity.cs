// Stand-in for AutoCAD's Entity (AcDbEntity): common properties (layer, colour, linetype, lineweight,
// visibility), extents, transforms and grips. Transforms and grips go through registered overrules first.
using Autodesk.AutoCAD.Colors;
using Color = Autodesk.AutoCAD.Colors.Color;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public abstract partial class Entity : DBObject
{
    private string? layer;
    private string linetype = "ByLayer";
    private Color color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
    private LineWeight lineWeight = LineWeight.ByLayer;
    private double linetypeScale = 1.0;
    private bool visible = true;

    public string Layer
    {
        get => layer ?? "0";
        set
        {
            AssertWriteEnabled();
            Database? db = IsResident ? Database : HostApplicationServices.WorkingDatabase;
            LayerTableRecord? record = db?.FindLayer(value);
            if (db is not null && record is null)
                throw new Runtime.Exception(ErrorStatus.KeyNotFound, $"Layer {value} not found.");
            layer = record?.Name ?? value;
        }
    }

    public ObjectId LayerId
    {
        get => IsResident ? Database.LayerTable.Find(Layer) : HostApplicationServices.WorkingDatabase?.LayerTable.Find(Layer) ?? ObjectId.Null;
        set
        {
            AssertWriteEnabled();
            layer = value.Object is LayerTableRecord record ? record.Name : throw new Runtime.Exception(ErrorStatus.NotThatKindOfClass);
        }
    }

    public string Linetype
    {
        get => linetype;
        set
        {
            AssertWriteEnabled();
            Database? db = IsResident ? Database : HostApplicationServices.WorkingDatabase;
            if (db is not null && !db.LinetypeTable.HasRecord(value))
                throw new Runtime.Exception(ErrorStatus.UndefinedLineType, $"Linetype {value} not found.");
            linetype = value;
        }
    }

    public ObjectId LinetypeId
    {
        get => (IsResident ? Database : HostApplicationServices.WorkingDatabase)?.LinetypeTable.Find(linetype) ?? ObjectId.Null;
        set
        {
            AssertWriteEnabled();
            linetype = value.Object is LinetypeTableRecord record ? record.Name : throw new Runtime.Exception(ErrorStatus.NotThatKindOfClass);
        }
    }

    public Color Color { get => color; set { AssertWriteEnabled(); color = value; } }

    public short ColorIndex
    {
        get => color.ColorIndex;
        set
        {
            AssertWriteEnabled();
            color = value switch
            {
                256 => Color.FromColorIndex(ColorMethod.ByLayer, 256),
                0 => Color.FromColorIndex(ColorMethod.ByBlock, 0),
                _ => Color.FromColorIndex(ColorMethod.ByAci, value)
            };
        }
    }

    public LineWeight LineWeight { get => lineWeight; set { AssertWriteEnabled(); lineWeight = value; } }
    public double LinetypeScale { get => linetypeScale; set { AssertWriteEnabled(); linetypeScale = value; } }
    public bool Visible { get => visible; set { AssertWriteEnabled(); visible = value; } }

    public void SetDatabaseDefaults(Database database)
    {
        AssertWriteEnabled();
        if (database is null) return;
        layer = ((LayerTableRecord)database.Clayer.Object!).Name;
        linetype = database.Celtype.Object is LinetypeTableRecord lt ? lt.Name : "ByLayer";
        // Colour, lineweight and linetype scale are fixed values here, whereas AutoCAD takes them
        // from the database's current settings (CECOLOR, CELWEIGHT, CELTSCALE).
        color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        lineWeight = LineWeight.ByLayer;
        linetypeScale = 1.0;
    }

    /// <summary>Takes layer, linetype, colour, linetype scale, lineweight and visibility from another entity.</summary>
    public void SetPropertiesFrom(Entity entity)
    {
        AssertWriteEnabled();
        (layer, linetype, color, linetypeScale, lineWeight, visible) =
            (entity.layer, entity.linetype, entity.color, entity.linetypeScale, entity.lineWeight, entity.visible);
    }

    /// <summary>Checks the properties against the target drawing, as a database-resident entity must satisfy them.</summary>
    internal void OnAppending(Database database)
    {
        if (layer is not null && database.FindLayer(layer) is null)
            throw new Runtime.Exception(ErrorStatus.KeyNotFound, $"Layer {layer} not found.");
        layer = layer is null ? ((LayerTableRecord)database.Clayer.Object!).Name : database.FindLayer(layer)!.Name;
        if (!database.LinetypeTable.HasRecord(linetype))
            throw new Runtime.Exception(ErrorStatus.UndefinedLineType, $"Linetype {linetype} not found.");
    }

    internal bool OnLockedLayer() => IsResident && Database.FindLayer(Layer) is { IsLocked: true };

    // ---- extents ----

    public Extents3d GeometricExtents =>
        ComputeExtents() ?? throw new Runtime.Exception(ErrorStatus.InvalidExtents);

    /// <summary>The entity's box in world coordinates, or null when it has none.</summary>
    internal virtual Extents3d? ComputeExtents() => null;

    /// <summary>Distance in the XY plane from the point to the entity's geometry, used by the host to pick entities.</summary>
    public virtual double PickDistance(Point3d point)
    {
        if (ComputeExtents() is not { } box) return double.PositiveInfinity;
        double dx = Math.Max(Math.Max(box.MinPoint.X - point.X, 0), point.X - box.MaxPoint.X);
        double dy = Math.Max(Math.Max(box.MinPoint.Y - point.Y, 0), point.Y - box.MaxPoint.Y);
        return Math.Sqrt(dx * dx + dy * dy);
    }

    // ---- transforms ----

    public void TransformBy(Matrix3d transform)
    {
        AssertWriteEnabled();
        if (Overrule.First<TransformOverrule>(this) is { } overrule)
            overrule.TransformBy(this, transform);
        else
            SubTransformBy(transform);
    }

    public Entity GetTransformedCopy(Matrix3d transform)
    {
        // This goes straight to the entity's own transform, whereas AutoCAD first offers
        // GetTransformedCopy to a registered TransformOverrule.
        var copy = (Entity)Clone();
        copy.SubTransformBy(transform);
        return copy;
    }

    /// <summary>The entity's own transform, without overrules.</summary>
    internal virtual void SubTransformBy(Matrix3d transform) =>
        throw new Runtime.Exception(ErrorStatus.NotApplicable, $"{GetType().Name} cannot be transformed.");

    public void Explode(DBObjectCollection entitySet)
    {
        // Parts come straight from SubExplode, whereas AutoCAD first offers Explode to a
        // registered TransformOverrule.
        foreach (Entity part in SubExplode())
            entitySet.Add(part);
    }

    internal virtual IEnumerable<Entity> SubExplode() =>
        throw new Runtime.Exception(ErrorStatus.NotApplicable, $"{GetType().Name} cannot be exploded.");

    /// <summary>Copies the common properties onto a part made from this entity (explode).</summary>
    internal T Inherit<T>(T part) where T : Entity
    {
        part.layer = layer;
        part.linetype = linetype;
        part.color = color;
        part.lineWeight = lineWeight;
        part.linetypeScale = linetypeScale;
        return part;
    }

    // ---- grips and stretch points ----

    internal virtual Point3d[] DefaultGripPoints() => [];
    internal virtual void MoveDefaultGrip(int index, Vector3d offset) { }
    internal virtual Point3d[] DefaultStretchPoints() => DefaultGripPoints();
    internal virtual void MoveDefaultStretchPoint(int index, Vector3d offset) => MoveDefaultGrip(index, offset);

    public void GetGripPoints(Point3dCollection gripPoints, IntegerCollection snapModes, IntegerCollection geometryIds)
    {
        if (Overrule.First<GripOverrule>(this) is { } overrule)
            overrule.GetGripPoints(this, gripPoints, snapModes, geometryIds);
        else
            SubGetGripPoints(gripPoints);
    }

    public void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
    {
        if (Overrule.First<GripOverrule>(this) is { } overrule)
            overrule.GetGripPoints(this, grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
        else
            SubGetGripPoints(grips);
    }

    public void MoveGripPointsAt(IntegerCollection indices, Vector3d offset)
    {
        AssertWriteEnabled();
        if (Overrule.First<GripOverrule>(this) is { } overrule)
            overrule.MoveGripPointsAt(this, indices, offset);
        else
            SubMoveGripPointsAt(indices, offset);
    }

    public void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
    {
        AssertWriteEnabled();
        if (Overrule.First<GripOverrule>(this) is { } overrule)
            overrule.MoveGripPointsAt(this, grips, offset, bitFlags);
        else
            SubMoveGripPointsAt(grips, offset);
    }

    public void GetStretchPoints(Point3dCollection stretchPoints)
    {
        if (Overrule.First<GripOverrule>(this) is { } overrule)
            overrule.GetStretchPoints(this, stretchPoints);
        else
            SubGetStretchPoints(stretchPoints);
    }

    public void MoveStretchPointsAt(IntegerCollection indices, Vector3d offset)
    {
        AssertWriteEnabled();
        if (Overrule.First<GripOverrule>(this) is { } overrule)
            overrule.MoveStretchPointsAt(this, indices, offset);
        else
            SubMoveStretchPointsAt(indices, offset);
    }

    internal void SubGetGripPoints(Point3dCollection gripPoints)
    {
        foreach (Point3d point in DefaultGripPoints()) gripPoints.Add(point);
    }

    internal void SubGetGripPoints(GripDataCollection grips)
    {
        Point3d[] points = DefaultGripPoints();
        for (int i = 0; i < points.Length; i++) grips.Add(new IndexedGripData(i, points[i]));
    }

    internal void SubMoveGripPointsAt(IntegerCollection indices, Vector3d offset)
    {
        foreach (int index in indices.Distinct().ToArray()) MoveDefaultGrip(index, offset);
    }

    /// <summary>Grips made by the entity carry their index; other grips are matched by position.</summary>
    internal void SubMoveGripPointsAt(GripDataCollection grips, Vector3d offset)
    {
        Point3d[] points = DefaultGripPoints();
        var indices = new IntegerCollection();
        foreach (GripData grip in grips)
        {
            int index = grip is IndexedGripData indexed ? indexed.Index : Array.FindIndex(points, p => p.IsEqualTo(grip.GripPoint));
            if (index >= 0) indices.Add(index);
        }

        SubMoveGripPointsAt(indices, offset);
    }

    internal void SubGetStretchPoints(Point3dCollection stretchPoints)
    {
        foreach (Point3d point in DefaultStretchPoints()) stretchPoints.Add(point);
    }

    internal void SubMoveStretchPointsAt(IntegerCollection indices, Vector3d offset)
    {
        foreach (int index in indices.Distinct().ToArray()) MoveDefaultStretchPoint(index, offset);
    }

    // ---- shared geometry helpers ----

    internal static Extents3d? Box(IEnumerable<Point3d> points)
    {
        Extents3d? box = null;
        foreach (Point3d point in points)
        {
            if (box is { } value)
            {
                value.AddPoint(point);
                box = value;
            }
            else
            {
                box = new Extents3d(point, point);
            }
        }

        return box;
    }

    internal static Extents3d? Union(IEnumerable<Extents3d?> boxes) =>
        Box(boxes.Where(b => b.HasValue).SelectMany(b => new[] { b!.Value.MinPoint, b.Value.MaxPoint }));

    /// <summary>Scale the matrix applies to lengths in the XY plane.</summary>
    internal static double PlanarScale(Matrix3d m) => (m * Vector3d.XAxis).Length;

    /// <summary>Whether the matrix mirrors the XY plane (turns counter-clockwise into clockwise).</summary>
    internal static bool Mirrors(Matrix3d m)
    {
        Vector3d x = m * Vector3d.XAxis, y = m * Vector3d.YAxis;
        return x.X * y.Y - x.Y * y.X < 0;
    }
}

/// <summary>
/// Only the ByLayer value exists here, which is also -1 in AutoCAD. AutoCAD's enumeration also has
/// ByBlock, the default and the numbered weights.
/// </summary>
public enum LineWeight
{
    ByLayer = -1,
    LineWeightByLayer = -1
}
