// Stand-in for AutoCAD's DBObject (AcDbObject): database membership, handle, owner, open state, erase,
// xdata per registered application and the extension dictionary.
using System.Reflection;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public abstract partial class DBObject : RXObject
{
    private Database? database;
    private long handle;
    private bool erased;
    private ObjectId ownerId;
    private ObjectId extensionDictionary;
    private List<TypedValue> xdata = [];
    [NonSnapshot] internal int WriteOpens;
    [NonSnapshot] internal Transaction? OpenedBy;

    public Database Database => database!;
    public ObjectId ObjectId => database is null ? ObjectId.Null : new ObjectId(this);
    public Handle Handle => new(handle);
    public ObjectId OwnerId { get => ownerId; internal set => ownerId = value; }
    public bool IsErased => erased;
    public bool IsWriteEnabled => database is null || WriteOpens > 0;
    public ObjectId ExtensionDictionary => extensionDictionary;

    internal bool IsResident => database is not null;

    internal void AttachTo(Database db, long newHandle)
    {
        database = db;
        handle = newHandle;
    }

    internal void Detach() => database = null;

    /// <summary>Throws as AutoCAD does when a database-resident object is changed without being open for write.</summary>
    protected internal void AssertWriteEnabled()
    {
        if (!IsWriteEnabled)
            throw new Runtime.Exception(ErrorStatus.NotOpenForWrite);
    }

    public void UpgradeOpen()
    {
        // Returns without doing anything when the object is not in a database or is already open
        // for write, whereas AutoCAD's UpgradeOpen fails with WasOpenForWrite on an object already
        // open for write.
        if (database is null || WriteOpens > 0) return;
        Transaction transaction = OpenedBy is { IsActive: true } ? OpenedBy : database.TransactionManager.TopTransaction
            ?? throw new Runtime.Exception(ErrorStatus.NoActiveTransactions);
        transaction.OpenForWrite(this);
    }

    public void Erase() => Erase(true);

    public void Erase(bool erasing)
    {
        AssertWriteEnabled();
        if (database is null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
        erased = erasing;
    }

    // ---- xdata: grouped by the 1001 application name ----

    public ResultBuffer? XData
    {
        get => xdata.Count == 0 ? null : new ResultBuffer(xdata.ToArray());
        set
        {
            AssertWriteEnabled();
            if (value is null) return;
            TypedValue[] incoming = value.NormalizedCopy().AsArray();
            if (incoming.Length == 0) return;
            if (incoming[0].TypeCode != (int)DxfCode.ExtendedDataRegAppName)
                throw new Runtime.Exception(ErrorStatus.BadDxfSequence, "Xdata must start with a 1001 application name.");
            foreach (var group in Groups(incoming))
            {
                string app = (string)group[0].Value!;
                if (database is not null) CheckRegApp(database, app);
                List<TypedValue> kept = [];
                foreach (var existing in Groups(xdata))
                    if (!string.Equals((string)existing[0].Value!, app, StringComparison.OrdinalIgnoreCase))
                        kept.AddRange(existing);
                // An application name alone removes that application's xdata.
                if (group.Count > 1) kept.AddRange(group);
                xdata = kept;
            }
        }
    }

    public ResultBuffer? GetXDataForApplication(string applicationName)
    {
        foreach (var group in Groups(xdata))
            if (string.Equals((string)group[0].Value!, applicationName, StringComparison.OrdinalIgnoreCase))
                return new ResultBuffer(group.ToArray());
        return null;
    }

    internal bool HasXDataFor(string applicationName) => Groups(xdata).Any(group =>
        string.Equals((string)group[0].Value!, applicationName, StringComparison.OrdinalIgnoreCase));

    internal void CheckXDataApps(Database db)
    {
        foreach (var group in Groups(xdata))
            CheckRegApp(db, (string)group[0].Value!);
    }

    private static void CheckRegApp(Database db, string app)
    {
        if (!db.RegAppTable.HasRecord(app))
            throw new Runtime.Exception(ErrorStatus.RegappIdNotFound, $"Application {app} is not registered.");
    }

    private static IEnumerable<List<TypedValue>> Groups(IEnumerable<TypedValue> values)
    {
        List<TypedValue>? current = null;
        foreach (TypedValue value in values)
        {
            if (value.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
            {
                if (current is not null) yield return current;
                current = [value];
            }
            else
            {
                current?.Add(value);
            }
        }

        if (current is not null) yield return current;
    }

    // ---- extension dictionary ----

    public void CreateExtensionDictionary()
    {
        if (!extensionDictionary.IsNull) return;
        AssertWriteEnabled();
        if (database is null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
        var dictionary = new DBDictionary();
        database.AddObject(dictionary, ObjectId);
        database.TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(dictionary, true);
        extensionDictionary = dictionary.ObjectId;
    }

    // ---- copies ----

    /// <summary>A non-database-resident copy carrying the same properties, xdata and geometry.</summary>
    public virtual object Clone()
    {
        var copy = (DBObject)StateCopy.Copy(this);
        copy.database = null;
        copy.handle = 0;
        copy.erased = false;
        copy.ownerId = ObjectId.Null;
        copy.extensionDictionary = ObjectId.Null;
        copy.WriteOpens = 0;
        copy.OpenedBy = null;
        return copy;
    }

    /// <summary>Takes over all data (geometry, properties, xdata) of an object of the same class; identity stays.</summary>
    public void CopyFrom(DBObject other)
    {
        AssertWriteEnabled();
        if (other.GetType() != GetType()) throw new Runtime.Exception(ErrorStatus.NotThatKindOfClass);
        var data = (DBObject)StateCopy.Copy(other);
        (data.database, data.handle, data.erased, data.ownerId, data.extensionDictionary) = (database, handle, erased, ownerId, extensionDictionary);
        StateCopy.Assign(this, data);
        if (database is not null) CheckXDataApps(database);
    }

    internal DBObject Snapshot() => (DBObject)StateCopy.Copy(this);

    internal void Restore(DBObject snapshot) => StateCopy.Assign(this, StateCopy.Copy(snapshot));
}

[AttributeUsage(AttributeTargets.Field)]
internal sealed class NonSnapshotAttribute : Attribute { }

/// <summary>Field-by-field copies of objects, duplicating owned lists and dictionaries so copies do not share them.</summary>
internal static class StateCopy
{
    private static readonly MethodInfo CloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!;

    internal static object Copy(object source)
    {
        object copy = CloneMethod.Invoke(source, null)!;
        foreach (FieldInfo field in Fields(source.GetType()))
        {
            object? value = field.GetValue(source);
            if (value is System.Collections.IList or System.Collections.IDictionary && value.GetType().IsGenericType)
            {
                object? comparer = value.GetType().GetProperty("Comparer")?.GetValue(value);
                field.SetValue(copy, comparer is null
                    ? Activator.CreateInstance(value.GetType(), value)
                    : Activator.CreateInstance(value.GetType(), value, comparer));
            }
            else if (value is ResultBuffer buffer)
                field.SetValue(copy, buffer.Copy());
        }

        return copy;
    }

    internal static void Assign(object target, object source)
    {
        foreach (FieldInfo field in Fields(target.GetType()))
            if (field.GetCustomAttribute<NonSnapshotAttribute>() is null)
                field.SetValue(target, field.GetValue(source));
    }

    private static IEnumerable<FieldInfo> Fields(Type? type)
    {
        for (; type is not null && type != typeof(object); type = type.BaseType)
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                yield return field;
    }
}
