// Stand-in for AutoCAD's ObjectId, Handle, ObjectIdCollection and DBObjectCollection (AcDbObjectId, AcDbHandle):
// an id refers to its in-memory object; handles are the database's running numbers.
using System.Collections;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public readonly partial struct ObjectId : IEquatable<ObjectId>, IComparable<ObjectId>
{
    internal ObjectId(DBObject obj) => Object = obj;

    internal DBObject? Object { get; }

    public static ObjectId Null => default;
    public bool IsNull => Object is null;
    /// <summary>Also true for an object whose creation was undone by an aborted transaction.</summary>
    public bool IsErased => Object is { IsErased: true } || Object is { IsResident: false, Handle.Value: > 0 };
    public bool IsValid => Object?.Database is not null;
    public Handle Handle => Object?.Handle ?? default;
    public Database? Database => Object?.Database;
    public RXClass ObjectClass => Object?.GetRXClass() ?? RXClass.GetClass(typeof(DBObject));
    /// <summary>
    /// OldIdPtr gives the handle value here, so CompareTo and ToString order and print ids by
    /// handle, whereas in AutoCAD it is the address of the native object id.
    /// </summary>
    public long OldIdPtr => Object?.Handle.Value ?? 0;

    public bool Equals(ObjectId other) => ReferenceEquals(Object, other.Object);
    public override bool Equals(object? obj) => obj is ObjectId id && Equals(id);
    public override int GetHashCode() => Object is null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Object);
    public int CompareTo(ObjectId other) => OldIdPtr.CompareTo(other.OldIdPtr);
    public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
    public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
    public override string ToString() => "(" + OldIdPtr + ")";
}

public readonly partial struct Handle : IEquatable<Handle>
{
    public Handle(long value) => Value = value;

    public long Value { get; }

    public bool Equals(Handle other) => Value == other.Value;
    public override bool Equals(object? obj) => obj is Handle h && Equals(h);
    public override int GetHashCode() => Value.GetHashCode();
    /// <summary>Handles print as upper-case hexadecimal, as in a drawing file.</summary>
    public override string ToString() => Value.ToString("X");
}

public partial class ObjectIdCollection : IList<ObjectId>, IList
{
    private readonly List<ObjectId> items = [];

    public ObjectIdCollection() { }
    public ObjectIdCollection(ObjectId[] ids) => items.AddRange(ids);

    public int Count => items.Count;
    public bool IsReadOnly => false;
    public ObjectId this[int index] { get => items[index]; set => items[index] = value; }
    public int Add(ObjectId id) { items.Add(id); return items.Count - 1; }
    void ICollection<ObjectId>.Add(ObjectId id) => items.Add(id);
    public void Insert(int index, ObjectId id) => items.Insert(index, id);
    public bool Remove(ObjectId id) => items.Remove(id);
    public void RemoveAt(int index) => items.RemoveAt(index);
    public bool Contains(ObjectId id) => items.Contains(id);
    public int IndexOf(ObjectId id) => items.IndexOf(id);
    public void Clear() => items.Clear();
    public void CopyTo(ObjectId[] array, int index) => items.CopyTo(array, index);
    public IEnumerator<ObjectId> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

    object? IList.this[int index] { get => items[index]; set => items[index] = (ObjectId)value!; }
    bool IList.IsFixedSize => false;
    bool ICollection.IsSynchronized => false;
    object ICollection.SyncRoot => items;
    int IList.Add(object? value) => Add((ObjectId)value!);
    bool IList.Contains(object? value) => value is ObjectId id && Contains(id);
    int IList.IndexOf(object? value) => value is ObjectId id ? IndexOf(id) : -1;
    void IList.Insert(int index, object? value) => Insert(index, (ObjectId)value!);
    void IList.Remove(object? value) { if (value is ObjectId id) Remove(id); }
    void ICollection.CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
}

public partial class DBObjectCollection : DisposableWrapper, IList<DBObject>, IList
{
    private readonly List<DBObject> items = [];

    public int Count => items.Count;
    public bool IsReadOnly => false;
    public DBObject this[int index] { get => items[index]; set => items[index] = value; }
    public int Add(DBObject value) { items.Add(value); return items.Count - 1; }
    void ICollection<DBObject>.Add(DBObject value) => items.Add(value);
    public void Insert(int index, DBObject value) => items.Insert(index, value);
    public bool Remove(DBObject value) => items.Remove(value);
    public void RemoveAt(int index) => items.RemoveAt(index);
    public bool Contains(DBObject value) => items.Contains(value);
    public int IndexOf(DBObject value) => items.IndexOf(value);
    public void Clear() => items.Clear();
    public void CopyTo(DBObject[] array, int index) => items.CopyTo(array, index);
    public IEnumerator<DBObject> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

    object? IList.this[int index] { get => items[index]; set => items[index] = (DBObject)value!; }
    bool IList.IsFixedSize => false;
    bool ICollection.IsSynchronized => false;
    object ICollection.SyncRoot => items;
    int IList.Add(object? value) => Add((DBObject)value!);
    bool IList.Contains(object? value) => value is DBObject o && Contains(o);
    int IList.IndexOf(object? value) => value is DBObject o ? IndexOf(o) : -1;
    void IList.Insert(int index, object? value) => Insert(index, (DBObject)value!);
    void IList.Remove(object? value) { if (value is DBObject o) Remove(o); }
    void ICollection.CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
}
