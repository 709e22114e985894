// Stand-in for AutoCAD's Transaction, OpenCloseTransaction and TransactionManager (AcDbTransactionManager):
// objects opened for write are snapshotted so an abort, or a dispose without commit, restores them and
// removes objects added meanwhile.
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public partial class TransactionManager : RXObject
{
    private readonly List<Transaction> stack = [];

    internal TransactionManager() { }

    public Transaction? TopTransaction => stack.Count == 0 ? null : stack[stack.Count - 1];

    public virtual Transaction StartTransaction()
    {
        var transaction = new Transaction(this);
        stack.Add(transaction);
        return transaction;
    }

    public virtual OpenCloseTransaction StartOpenCloseTransaction() => new(this);

    /// <summary>
    /// Does nothing in this stub, unlike AutoCAD, which queues the graphics of changed entities for
    /// the next display flush.
    /// </summary>
    public void QueueForGraphicsFlush() { }

    internal void Ended(Transaction transaction) => stack.Remove(transaction);
}

public partial class Transaction : DisposableWrapper
{
    private readonly Dictionary<DBObject, DBObject> snapshots = new(ReferenceEqualityComparer.Instance);
    private readonly List<DBObject> order = [];
    private readonly List<DBObject> added = [];
    private readonly List<DBObject> writeOpened = [];

    internal Transaction(TransactionManager manager) => TransactionManager = manager;

    public TransactionManager TransactionManager { get; }
    internal bool IsActive { get; private set; } = true;

    public virtual DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
    public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);

    public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
    {
        if (!IsActive) throw new Runtime.Exception(ErrorStatus.NoActiveTransactions);
        DBObject obj = id.Object ?? throw new Runtime.Exception(ErrorStatus.NullObjectId);
        if (!obj.IsResident) throw new Runtime.Exception(ErrorStatus.WasErased);
        if (obj.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
        if (mode == OpenMode.ForWrite)
        {
            if (!forceOpenOnLockedLayer && obj is Entity entity && entity.OnLockedLayer())
                throw new Runtime.Exception(ErrorStatus.OnLockedLayer);
            OpenForWrite(obj);
        }

        if (obj.OpenedBy is not { IsActive: true }) obj.OpenedBy = this;
        return obj;
    }

    public virtual void AddNewlyCreatedDBObject(DBObject obj, bool add)
    {
        if (!add) return;
        if (!obj.IsResident) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
        Added(obj);
        obj.OpenedBy = this;
    }

    internal void Added(DBObject obj)
    {
        if (added.Contains(obj)) return;
        added.Add(obj);
        obj.WriteOpens++;
        writeOpened.Add(obj);
    }

    internal void OpenForWrite(DBObject obj)
    {
        if (!added.Contains(obj) && !snapshots.ContainsKey(obj))
        {
            snapshots[obj] = obj.Snapshot();
            order.Add(obj);
        }

        obj.WriteOpens++;
        writeOpened.Add(obj);
    }

    public virtual void Commit() => End(true);

    protected override void Dispose(bool disposing)
    {
        if (IsActive) End(false);
    }

    private void End(bool commit)
    {
        if (!IsActive) return;
        if (!commit)
        {
            for (int i = order.Count - 1; i >= 0; i--)
                order[i].Restore(snapshots[order[i]]);
            foreach (DBObject obj in added)
                if (obj.IsResident) obj.Detach();
        }

        foreach (DBObject obj in writeOpened)
            obj.WriteOpens = Math.Max(0, obj.WriteOpens - 1);
        IsActive = false;
        TransactionManager.Ended(this);
        // A committed nested transaction hands its undo record to the enclosing one.
        if (commit && this is not OpenCloseTransaction && TransactionManager.TopTransaction is { } parent)
        {
            foreach (DBObject obj in order)
                if (!parent.added.Contains(obj) && !parent.snapshots.ContainsKey(obj))
                {
                    parent.snapshots[obj] = snapshots[obj];
                    parent.order.Add(obj);
                }

            foreach (DBObject obj in added)
                if (!parent.added.Contains(obj)) parent.added.Add(obj);
        }
    }
}

/// <summary>Opens objects directly rather than through the transaction stack; it is not the top transaction.</summary>
public partial class OpenCloseTransaction : Transaction
{
    internal OpenCloseTransaction(TransactionManager manager) : base(manager) { }
}

internal sealed class ReferenceEqualityComparer : IEqualityComparer<object>
{
    internal static readonly ReferenceEqualityComparer Instance = new();
    public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
    public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
}
