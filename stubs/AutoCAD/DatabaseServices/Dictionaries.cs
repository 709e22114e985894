// Stand-in for AutoCAD's DBDictionary, Xrecord, Group and Layout (AcDbDictionary, AcDbXrecord, AcDbGroup,
// AcDbLayout): keyed object containers, data records and entity groups.
using System.Collections;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public partial class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
{
    private List<KeyValuePair<string, ObjectId>> entries = [];

    public int Count => Live().Count();

    public bool Contains(string entryName) => !Find(entryName).IsNull;
    public bool Contains(ObjectId id) => Live().Any(e => e.Value == id);

    public ObjectId GetAt(string entryName) =>
        Find(entryName) is { IsNull: false } id ? id : throw new Runtime.Exception(ErrorStatus.KeyNotFound, $"{entryName} not found.");

    /// <summary>Adds the object under the key; an object already under that key is erased and replaced.</summary>
    public ObjectId SetAt(string searchKey, DBObject newValue)
    {
        AssertWriteEnabled();
        if (!IsResident) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
        return Put(searchKey, newValue);
    }

    internal ObjectId Put(string key, DBObject value)
    {
        if (string.IsNullOrEmpty(key)) throw new Runtime.Exception(ErrorStatus.InvalidKey);
        ObjectId old = Find(key);
        if (old == value.ObjectId && !old.IsNull) return old;
        if (!old.IsNull)
        {
            Database.TransactionManager.TopTransaction?.OpenForWrite(old.Object!);
            old.Object!.Erase();
            Remove(key);
        }

        ObjectId id = value.IsResident ? value.ObjectId : Database.AddObject(value, ObjectId);
        value.OwnerId = ObjectId;
        entries.Add(new KeyValuePair<string, ObjectId>(key, id));
        if (value is Group group) group.SetName(key);
        return id;
    }

    public ObjectId Remove(string key)
    {
        AssertWriteEnabled();
        int index = entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        if (index < 0) throw new Runtime.Exception(ErrorStatus.KeyNotFound, $"{key} not found.");
        ObjectId id = entries[index].Value;
        entries.RemoveAt(index);
        return id;
    }

    public void Remove(ObjectId id)
    {
        AssertWriteEnabled();
        entries.RemoveAll(e => e.Value == id);
    }

    public string NameAt(ObjectId id) => entries.First(e => e.Value == id).Key;

    private ObjectId Find(string key) =>
        Live().FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)).Value;

    private IEnumerable<KeyValuePair<string, ObjectId>> Live() => entries.Where(e => e.Value.IsValid && !e.Value.IsErased);

    public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
        Live().Select(e => new DBDictionaryEntry(e.Key, e.Value)).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public readonly partial struct DBDictionaryEntry
{
    public DBDictionaryEntry(string key, ObjectId value)
    {
        Key = key;
        Value = value;
    }

    public string Key { get; }
    public ObjectId Value { get; }
    public ObjectId m_value => Value;
}

public partial class Xrecord : DBObject
{
    private ResultBuffer? data;

    /// <summary>Values come back converted to the types their group codes store.</summary>
    public ResultBuffer? Data
    {
        get => data?.Copy();
        set { AssertWriteEnabled(); data = value?.NormalizedCopy(); }
    }

    public bool XlateReferences { get; set; } = true;
}

public partial class Group : DBObject
{
    private List<ObjectId> members = [];
    private string name;
    private bool selectable;
    private string description;

    public Group() : this(string.Empty, true) { }

    public Group(string groupDescription, bool isSelectable)
    {
        description = groupDescription;
        selectable = isSelectable;
        name = string.Empty;
    }

    public string Name => name;
    internal void SetName(string value) => name = value;
    public string Description { get => description; set { AssertWriteEnabled(); description = value; } }
    public bool Selectable { get => selectable; set { AssertWriteEnabled(); selectable = value; } }
    public bool IsAnonymous => name.StartsWith("*", StringComparison.Ordinal);
    public int NumEntities => members.Count(id => id.IsValid && !id.IsErased);

    public void Append(ObjectId id)
    {
        AssertWriteEnabled();
        if (!IsResident) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
        if (!members.Contains(id)) members.Add(id);
    }

    public void Append(ObjectIdCollection ids)
    {
        foreach (ObjectId id in ids) Append(id);
    }

    public void Remove(ObjectId id)
    {
        AssertWriteEnabled();
        members.Remove(id);
    }

    public bool Has(Entity entity) => members.Contains(entity.ObjectId);

    public ObjectId[] GetAllEntityIds() => members.Where(id => id.IsValid && !id.IsErased).ToArray();
}

public partial class Layout : DBObject
{
    public string LayoutName { get; set; } = string.Empty;
    public ObjectId BlockTableRecordId { get; set; }
    public int TabOrder { get; set; }
    public bool ModelType => string.Equals(LayoutName, "Model", StringComparison.OrdinalIgnoreCase);
}
