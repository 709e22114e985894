// Stand-in for AutoCAD's Autodesk.AutoCAD.Runtime base types (DisposableWrapper, RXObject, RXClass,
// Exception, ErrorStatus): managed wrappers, runtime class descriptions with DXF names, and the error type.
using System.Collections.Concurrent;

namespace Autodesk.AutoCAD.Runtime;

public abstract partial class DisposableWrapper : IDisposable
{
    /// <summary>
    /// (no comment)
    /// </summary>
    public bool IsDisposed { get; private set; }

    public void Dispose()
    {
        if (IsDisposed) return;
        IsDisposed = true;
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) { }
}

public abstract partial class RXObject : DisposableWrapper
{
    public static RXClass GetClass(Type type) => RXClass.GetClass(type);

    public virtual RXClass GetRXClass() => RXClass.GetClass(GetType());
}

/// <summary>Runtime class of a managed type; its parent chain follows the .NET base types.</summary>
public sealed partial class RXClass : RXObject
{
    private static readonly ConcurrentDictionary<Type, RXClass> Classes = new();
    private static readonly Dictionary<string, string> DxfNames = new()
    {
        ["Line"] = "LINE", ["Polyline"] = "LWPOLYLINE", ["Arc"] = "ARC", ["Circle"] = "CIRCLE",
        ["DBText"] = "TEXT", ["MText"] = "MTEXT", ["BlockReference"] = "INSERT", ["MLeader"] = "MULTILEADER",
        ["Solid3d"] = "3DSOLID", ["PolyFaceMesh"] = "POLYLINE", ["Hatch"] = "HATCH", ["Xrecord"] = "XRECORD",
        ["DBDictionary"] = "DICTIONARY", ["Group"] = "GROUP", ["BlockTableRecord"] = "BLOCK_RECORD",
        ["LayerTableRecord"] = "LAYER", ["LinetypeTableRecord"] = "LTYPE", ["TextStyleTableRecord"] = "STYLE",
        ["RegAppTableRecord"] = "APPID", ["DimStyleTableRecord"] = "DIMSTYLE",
        ["Layout"] = "LAYOUT"
    };

    private RXClass(Type type)
    {
        Type = type;
        Name = "AcDb" + type.Name;
        DxfName = DxfNames.TryGetValue(type.Name, out string? dxf) ? dxf : string.Empty;
    }

    internal Type Type { get; }
    public string Name { get; }
    public string DxfName { get; }

    public static new RXClass GetClass(Type type) => Classes.GetOrAdd(type, t => new RXClass(t));

    public bool IsDerivedFrom(RXClass other) => other.Type.IsAssignableFrom(Type);

    public override string ToString() => Name;
}

public partial class Exception : System.Exception
{
    /// <summary>
    /// The message here is the bare member name, such as InvalidInput, whereas AutoCAD's own
    /// exception reports it with an e prefix, such as eInvalidInput.
    /// </summary>
    public Exception(ErrorStatus errorStatus) : base(errorStatus.ToString()) { }
    public Exception(ErrorStatus errorStatus, string message) : base(message) { }
}

/// <summary>
/// Members here number from zero in the order listed, unlike AutoCAD's ErrorStatus, which has fixed
/// values with OK as zero.
/// </summary>
public enum ErrorStatus
{
    NotImplementedYet,
    NotApplicable,
    InvalidInput,
    KeyNotFound,
    DuplicateRecordName,
    NullObjectId,
    WasErased,
    NotOpenForWrite,
    NotInDatabase,
    AlreadyInDb,
    OnLockedLayer,
    InvalidExtents,
    NoActiveTransactions,
    InvalidIndex,
    RegappIdNotFound,
    NotThatKindOfClass,
    BadDxfSequence,
    FilerError,
    UndefinedLineType,
    InvalidKey
}
