// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Point3dCollection and IntegerCollection (AcGePoint3dArray/AcGeIntArray).
using System.Collections;

namespace Autodesk.AutoCAD.Geometry;

public partial class Point3dCollection : CollectionBase
{
    public Point3dCollection() { }

    public Point3d this[int index]
    {
        get => (Point3d)List[index]!;
        set => List[index] = value;
    }

    public int Add(Point3d value) => List.Add(value);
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

    public IntegerCollectionEnumerator GetEnumerator() => new(this);
    IEnumerator<int> IEnumerable<int>.GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
}

public sealed partial class IntegerCollectionEnumerator
{
    private readonly IntegerCollection collection;
    private int index = -1;

    internal IntegerCollectionEnumerator(IntegerCollection collection) => this.collection = collection;

    public int Current => collection[index];

    public bool MoveNext() => ++index < collection.Count;
}
