// Stand-in for AutoCAD's TypedValue, ResultBuffer and DxfCode (resbuf chains): values tagged with DXF group codes.
using System.Collections;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public readonly partial struct TypedValue : IEquatable<TypedValue>
{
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
    public override string ToString() => "(" + TypeCode + "," + Value + ")";
}

public sealed partial class ResultBuffer : DisposableWrapper, IEnumerable<TypedValue>
{
    private readonly List<TypedValue> values = [];

    public ResultBuffer(params TypedValue[] values) => this.values.AddRange(values);

    public TypedValue[] AsArray() => values.ToArray();
    public IEnumerator<TypedValue> GetEnumerator() => values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => values.GetEnumerator();

    internal ResultBuffer Copy() => new(values.ToArray());
    internal ResultBuffer NormalizedCopy() => new(values.Select(v => v.Normalized()).ToArray());

    public override bool Equals(object? obj) => obj is ResultBuffer other && values.SequenceEqual(other.values);
    public override int GetHashCode() => values.Count;
}

/// <summary>
/// Only these group codes are named in this stub, while AutoCAD's DxfCode names many more; other
/// codes can still be given to TypedValue as plain integers.
/// </summary>
public enum DxfCode
{
    Operator = -4,
    Start = 0,
    LayerName = 8,
    LayoutName = 410,
    ExtendedDataAsciiString = 1000,
    ExtendedDataRegAppName = 1001,
    ExtendedDataReal = 1040
}
