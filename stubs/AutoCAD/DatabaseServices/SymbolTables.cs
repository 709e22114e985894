// Stand-in for AutoCAD's symbol tables and records (AcDbSymbolTable and its block, layer, linetype, text style,
// registered-application and dimension style kinds): named records kept in insertion order, names without case.
using System.Collections;
using Autodesk.AutoCAD.Colors;
using Color = Autodesk.AutoCAD.Colors.Color;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public abstract partial class SymbolTable : DBObject, IEnumerable<ObjectId>
{
    private List<ObjectId> records = [];
    private int anonymousCount;

    public bool Has(string key) => !Find(key).IsNull;

    public ObjectId this[string key] => Find(key) is { IsNull: false } id ? id : throw new Runtime.Exception(ErrorStatus.KeyNotFound, $"{key} not found.");

    public ObjectId Add(SymbolTableRecord value)
    {
        AssertWriteEnabled();
        return Put(value);
    }

    internal ObjectId Put(SymbolTableRecord value)
    {
        string name = value.Name;
        if (value is BlockTableRecord && name.StartsWith("*U", StringComparison.OrdinalIgnoreCase) && name.Length == 2)
        {
            do name = "*U" + ++anonymousCount; while (HasRecord(name));
            value.SetName(name);
        }

        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(['<', '>', '/', '\\', '"', ':', ';', '?', ',', '=', '`', '|']) >= 0)
            throw new Runtime.Exception(ErrorStatus.InvalidInput, $"Invalid symbol name '{name}'.");
        if (HasRecord(name))
            throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, $"{name} already exists.");
        ObjectId id = Database.AddObject(value, ObjectId);
        records.Add(id);
        return id;
    }

    internal ObjectId Find(string key) =>
        records.FirstOrDefault(id => !id.IsErased && string.Equals(((SymbolTableRecord)id.Object!).Name, key, StringComparison.OrdinalIgnoreCase));

    internal bool HasRecord(string key) => !Find(key).IsNull;

    public IEnumerator<ObjectId> GetEnumerator() => records.Where(id => id.IsValid && !id.IsErased).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract partial class SymbolTableRecord : DBObject
{
    private string name = string.Empty;

    public string Name
    {
        get => name;
        set { AssertWriteEnabled(); name = value; }
    }

    internal void SetName(string value) => name = value;

    public bool IsDependent => name.Contains('|');
}

public sealed partial class BlockTable : SymbolTable { }
public sealed partial class LayerTable : SymbolTable { }
public sealed partial class LinetypeTable : SymbolTable { }
public sealed partial class TextStyleTable : SymbolTable { }
public sealed partial class RegAppTable : SymbolTable { }
public sealed partial class DimStyleTable : SymbolTable { }

public partial class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
{
    public const string ModelSpace = "*Model_Space";
    public const string PaperSpace = "*Paper_Space";

    private List<ObjectId> entities = [];
    private Point3d origin;
    private ObjectId drawOrderTable;

    public Point3d Origin { get => origin; set { AssertWriteEnabled(); origin = value; } }
    public bool IsLayout => string.Equals(Name, ModelSpace, StringComparison.OrdinalIgnoreCase)
        || Name.StartsWith(PaperSpace, StringComparison.OrdinalIgnoreCase);
    public bool IsAnonymous => Name.StartsWith("*", StringComparison.Ordinal) && !IsLayout;
    /// <summary>
    /// This is always false in this stub, whereas AutoCAD gives true for a block that is an
    /// attached external reference.
    /// </summary>
    public bool IsFromExternalReference => false;

    public ObjectId AppendEntity(Entity entity)
    {
        AssertWriteEnabled();
        if (!IsResident) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
        entity.OnAppending(Database);
        ObjectId id = Database.AddObject(entity, ObjectId);
        entities.Add(id);
        return id;
    }

    public ObjectId DrawOrderTableId
    {
        get
        {
            if (!drawOrderTable.IsValid)
                drawOrderTable = Database.AddObject(new DrawOrderTable(ObjectId), ObjectId);
            return drawOrderTable;
        }
    }

    internal IEnumerable<Entity> Entities => entities.Where(id => id.IsValid && !id.IsErased).Select(id => (Entity)id.Object!);

    public IEnumerator<ObjectId> GetEnumerator() => entities.Where(id => id.IsValid && !id.IsErased).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Draw order of a block's entities: the block's own order unless entities were moved.</summary>
public sealed partial class DrawOrderTable : DBObject
{
    private readonly ObjectId blockId;
    private List<ObjectId> order = [];

    internal DrawOrderTable(ObjectId blockId) => this.blockId = blockId;

    private List<ObjectId> Current()
    {
        var block = (BlockTableRecord)blockId.Object!;
        var all = block.ToList();
        order.RemoveAll(id => !all.Contains(id));
        order.AddRange(all.Where(id => !order.Contains(id)));
        return order;
    }

    public bool FirstEntityIsDrawnBeforeSecond(ObjectId first, ObjectId second)
    {
        var current = Current();
        return current.IndexOf(first) < current.IndexOf(second);
    }

    public void MoveAbove(ObjectIdCollection ids, ObjectId target)
    {
        AssertWriteEnabled();
        var current = Current();
        current.RemoveAll(ids.Contains);
        int index = current.IndexOf(target);
        if (index < 0) throw new Runtime.Exception(ErrorStatus.InvalidInput);
        current.InsertRange(index + 1, ids);
    }
}

public sealed partial class LayerTableRecord : SymbolTableRecord
{
    private Color color = Color.FromColorIndex(ColorMethod.ByAci, 7);
    private ObjectId linetype;
    private bool isOff, isFrozen, isLocked, isHidden;
    private bool isPlottable = true;
    private string description = string.Empty;

    public Color Color { get => color; set { AssertWriteEnabled(); color = value; } }
    public ObjectId LinetypeObjectId { get => linetype; set { AssertWriteEnabled(); linetype = value; } }
    public bool IsOff { get => isOff; set { AssertWriteEnabled(); isOff = value; } }
    public bool IsFrozen { get => isFrozen; set { AssertWriteEnabled(); isFrozen = value; } }
    public bool IsLocked { get => isLocked; set { AssertWriteEnabled(); isLocked = value; } }
    public bool IsHidden { get => isHidden; set { AssertWriteEnabled(); isHidden = value; } }
    public bool IsPlottable { get => isPlottable; set { AssertWriteEnabled(); isPlottable = value; } }
    public string Description { get => description; set { AssertWriteEnabled(); description = value; } }
}

public sealed partial class LinetypeTableRecord : SymbolTableRecord
{
    private string asciiDescription = string.Empty;

    public string AsciiDescription { get => asciiDescription; set { AssertWriteEnabled(); asciiDescription = value; } }
}

public sealed partial class TextStyleTableRecord : SymbolTableRecord
{
    private string fileName = string.Empty;
    private double textSize;
    private GraphicsInterface.FontDescriptor font;

    public string FileName { get => fileName; set { AssertWriteEnabled(); fileName = value; } }
    public double TextSize { get => textSize; set { AssertWriteEnabled(); textSize = value; } }
    public GraphicsInterface.FontDescriptor Font { get => font; set { AssertWriteEnabled(); font = value; } }
}

public sealed partial class RegAppTableRecord : SymbolTableRecord { }

public sealed partial class DimStyleTableRecord : SymbolTableRecord { }

/// <summary>A view: its centre and size in drawing units.</summary>
public sealed partial class ViewTableRecord : SymbolTableRecord
{
    /// <summary>
    /// These setters skip the write-enabled check that the other records here use and that AutoCAD
    /// applies, so a view opened for read can still be changed.
    /// </summary>
    public Point2d CenterPoint { get; set; }
    public double Height { get; set; }
    public double Width { get; set; }
}
