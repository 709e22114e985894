// Stand-in for AutoCAD's TypedValue, ResultBuffer and DxfCode (resbuf chains): values tagged with DXF group codes.
using System.Collections;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public readonly partial struct TypedValue : IEquatable<TypedValue>
{
    public TypedValue(int typeCode) : this(typeCode, null) { }

    public TypedValue(int typeCode, object? value)
    {
        TypeCode = (short)typeCode;
        Value = value;
    }

    public short TypeCode { get; }
    public object? Value { get; }

    /// <summary>The value converted to the type its group code stores, as a value read back from a drawing.</summary>
    internal TypedValue Normalized()
    {
        Type? type = StoredType(TypeCode);
        if (type is null || Value is null || Value.GetType() == type || Value is not IConvertible)
            return this;
        try
        {
            return new TypedValue(TypeCode, Convert.ChangeType(Value, type, System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (System.Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
        {
            throw new Runtime.Exception(ErrorStatus.InvalidInput, $"Value {Value} does not fit group code {TypeCode}.");
        }
    }

    private static Type? StoredType(int code)
    {
        static bool In(int c, int from, int to) => c >= from && c <= to;
        if (In(code, 0, 9) || In(code, 100, 109) || In(code, 300, 309) || In(code, 410, 419) || In(code, 430, 439)
            || In(code, 470, 479) || code is 999 or -4 || In(code, 1000, 1003) || In(code, 1005, 1009)) return typeof(string);
        if (In(code, 40, 59) || In(code, 140, 149) || In(code, 460, 469) || In(code, 1040, 1042)) return typeof(double);
        if (In(code, 60, 79) || In(code, 170, 179) || In(code, 270, 289) || In(code, 370, 389) || In(code, 400, 409) || code == 1070) return typeof(short);
        if (In(code, 90, 99) || In(code, 420, 429) || In(code, 440, 459) || code == 1071) return typeof(int);
        if (In(code, 160, 169)) return typeof(long);
        if (In(code, 290, 299)) return typeof(bool);
        return null;
    }

    public bool Equals(TypedValue other) => TypeCode == other.TypeCode && Equals(Value, other.Value);
    public override bool Equals(object? obj) => obj is TypedValue v && Equals(v);
    public override int GetHashCode() => (TypeCode, Value).GetHashCode();
    public static bool operator ==(TypedValue a, TypedValue b) => a.Equals(b);
    public static bool operator !=(TypedValue a, TypedValue b) => !a.Equals(b);
    public override string ToString() => "(" + TypeCode + "," + Value + ")";
}

public sealed partial class ResultBuffer : DisposableWrapper, IEnumerable<TypedValue>
{
    private readonly List<TypedValue> values = [];

    public ResultBuffer() { }
    public ResultBuffer(params TypedValue[] values) => this.values.AddRange(values);

    public void Add(TypedValue value) => values.Add(value);
    public void Add(object value) => values.Add((TypedValue)value);
    public TypedValue[] AsArray() => values.ToArray();
    public IEnumerator<TypedValue> GetEnumerator() => values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => values.GetEnumerator();

    internal ResultBuffer Copy() => new(values.ToArray());
    internal ResultBuffer NormalizedCopy() => new(values.Select(v => v.Normalized()).ToArray());

    public override bool Equals(object? obj) => obj is ResultBuffer other && values.SequenceEqual(other.values);
    public override int GetHashCode() => values.Count;
}

public enum DxfCode
{
    Invalid = -9999,
    XDictionary = -6,
    PReactors = -5,
    Operator = -4,
    XDataStart = -3,
    HeaderId = -2,
    FirstEntityId = -2,
    End = -1,
    Start = 0,
    Text = 1,
    XRefPath = 1,
    AttributeTag = 2,
    ShapeName = 2,
    BlockName = 2,
    SymbolTableName = 2,
    MlineStyleName = 2,
    SymbolTableRecordName = 2,
    Description = 3,
    TextFontFile = 3,
    AttributePrompt = 3,
    LinetypeProse = 3,
    DimStyleName = 3,
    DimPostString = 3,
    CLShapeName = 4,
    DimensionAlternativePrefixSuffix = 4,
    TextBigFontFile = 4,
    SymbolTableRecordComments = 4,
    Handle = 5,
    DimensionBlock = 5,
    LinetypeName = 6,
    TextStyleName = 7,
    LayerName = 8,
    CLShapeText = 9,
    XCoordinate = 10,
    YCoordinate = 20,
    ZCoordinate = 30,
    Elevation = 38,
    Thickness = 39,
    Real = 40,
    TxtSize = 40,
    TxtStyleXScale = 41,
    ViewportHeight = 45,
    LinetypeScale = 48,
    Angle = 50,
    Visibility = 60,
    Color = 62,
    HasSubentities = 66,
    ViewportVisibility = 67,
    ViewportActive = 68,
    ViewportNumber = 69,
    Int16 = 70,
    Int32 = 90,
    ControlString = 102,
    DimVarHandle = 105,
    Subclass = 100,
    Int64 = 160,
    LineWeight = 370,
    PlotStyleNameType = 380,
    SoftPointerId = 330,
    HardPointerId = 340,
    SoftOwnershipId = 350,
    HardOwnershipId = 360,
    LayoutName = 410,
    Comment = 999,
    ExtendedDataAsciiString = 1000,
    ExtendedDataRegAppName = 1001,
    ExtendedDataControlString = 1002,
    ExtendedDataLayerName = 1003,
    ExtendedDataBinaryChunk = 1004,
    ExtendedDataHandle = 1005,
    ExtendedDataXCoordinate = 1010,
    ExtendedDataWorldXCoordinate = 1011,
    ExtendedDataWorldXDisp = 1012,
    ExtendedDataWorldXDir = 1013,
    ExtendedDataReal = 1040,
    ExtendedDataDist = 1041,
    ExtendedDataScale = 1042,
    ExtendedDataInteger16 = 1070,
    ExtendedDataInteger32 = 1071
}
