// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Point3dCollection and IntegerCollection (AcGePoint3dArray/AcGeIntArray).
using System.Collections;

namespace Autodesk.AutoCAD.Geometry;

public partial class Point3dCollection : CollectionBase
{
    public Point3dCollection() { }

    public Point3dCollection(Point3d[] points)
    {
        foreach (Point3d point in points) Add(point);
    }

    public Point3d this[int index]
    {
        get => (Point3d)List[index]!;
        set => List[index] = value;
    }

    public int Add(Point3d value) => List.Add(value);
    public void Insert(int index, Point3d value) => List.Insert(index, value);
    public void Remove(Point3d value) => List.Remove(value);
    public bool Contains(Point3d value) => List.Contains(value);
    public int IndexOf(Point3d value) => List.IndexOf(value);

    public void CopyTo(Point3d[] array, int index) => List.CopyTo(array, index);
}

public partial class IntegerCollection : IEnumerable<int>
{
    private readonly List<int> items = [];

    public IntegerCollection() { }

    public IntegerCollection(int[] values) => items.AddRange(values);

    public int Count => items.Count;

    public int this[int index]
    {
        get => items[index];
        set => items[index] = value;
    }

    public int Add(int value)
    {
        items.Add(value);
        return items.Count - 1;
    }

    public void Clear() => items.Clear();
    public bool Contains(int value) => items.Contains(value);
    public int IndexOf(int value) => items.IndexOf(value);
    public void Insert(int index, int value) => items.Insert(index, value);
    public void Remove(int value) => items.Remove(value);
    public void RemoveAt(int index) => items.RemoveAt(index);
    public void CopyTo(int[] array, int index) => items.CopyTo(array, index);

    public IntegerCollectionEnumerator GetEnumerator() => new(this);
    IEnumerator<int> IEnumerable<int>.GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
}

public sealed partial class IntegerCollectionEnumerator : IEnumerator<int>
{
    private readonly IntegerCollection collection;
    private int index = -1;

    public IntegerCollectionEnumerator(IntegerCollection collection) => this.collection = collection;

    public int Current => collection[index];
    object IEnumerator.Current => Current;

    public bool MoveNext() => ++index < collection.Count;
    public void Reset() => index = -1;
    public void Dispose() { }
}
