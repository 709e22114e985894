// Stand-in for AutoCAD's DBDictionary, Xrecord, Group and Layout (AcDbDictionary, AcDbXrecord, AcDbGroup,
// AcDbLayout): keyed object containers, data records and entity groups.
using System.Collections;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public partial class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
{
    private List<KeyValuePair<string, ObjectId>> entries = [];

    public bool Contains(string entryName) => !Find(entryName).IsNull;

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

    private ObjectId Find(string key) =>
        Live().FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)).Value;

    private IEnumerable<KeyValuePair<string, ObjectId>> Live() => entries.Where(e => e.Value.IsValid && !e.Value.IsErased);

    public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
        Live().Select(e => new DBDictionaryEntry(e.Key)).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public readonly partial struct DBDictionaryEntry
{
    internal DBDictionaryEntry(string key) => Key = key;

    public string Key { get; }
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
}

/// <summary>Nothing reads a group's members back, so they are not kept.</summary>
public partial class Group : DBObject
{
    /// <summary>
    /// Both arguments are dropped, whereas AutoCAD keeps them as the group's Description and
    /// Selectable.
    /// </summary>
    public Group(string groupDescription, bool isSelectable) { }

    public void Append(ObjectIdCollection ids)
    {
        AssertWriteEnabled();
        if (!IsResident) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
    }
}

public partial class Layout : DBObject
{
    public string LayoutName { get; set; } = string.Empty;
    public ObjectId BlockTableRecordId { get; set; }
    public int TabOrder { get; set; }}
