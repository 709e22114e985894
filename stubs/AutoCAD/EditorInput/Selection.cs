// Stand-in for AutoCAD's Autodesk.AutoCAD.EditorInput selection types (SelectionSet, SelectionFilter,
// SelectionAdded): a selection is a list of object ids; a filter is evaluated against each entity.
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput;

public sealed partial class SelectionSet
{
    private readonly ObjectId[] ids;

    private SelectionSet(ObjectId[] ids) => this.ids = ids;

    public int Count => ids.Length;

    internal static SelectionSet FromObjectIds(ObjectId[] ids) => new(ids.ToArray());

    public ObjectId[] GetObjectIds() => ids.ToArray();
}

public delegate void SelectionAddedEventHandler(object sender, SelectionAddedEventArgs e);

public sealed partial class SelectionAddedEventArgs : EventArgs
{
    internal SelectionAddedEventArgs(SelectionSet addedObjects) => AddedObjects = addedObjects;
    public SelectionSet AddedObjects { get; }
}

/// <summary>
/// DXF-group filter: 0 (DXF name), 8 (layer), 410 (layout), 1001 (xdata application present), with the
/// "&lt;OR"/"OR&gt;", "&lt;AND"/"AND&gt;", "&lt;NOT"/"NOT&gt;" operators (-4); the outer list is an AND.
/// </summary>
public sealed partial class SelectionFilter
{
    private readonly TypedValue[] values;

    public SelectionFilter(TypedValue[] value) => values = value;

    internal bool Matches(Entity entity, string layout)
    {
        int index = 0;
        return Group(ref index).All(test => test(entity, layout));
    }

    private List<Func<Entity, string, bool>> Group(ref int index)
    {
        var tests = new List<Func<Entity, string, bool>>();
        while (index < values.Length)
        {
            TypedValue value = values[index++];
            if (value.TypeCode != (int)DxfCode.Operator)
            {
                tests.Add((entity, layout) => Test(value, entity, layout));
                continue;
            }
            string op = Convert.ToString(value.Value).Trim().ToUpperInvariant();
            if (!op.StartsWith("<"))
                return tests;
            var inner = Group(ref index);
            // AutoCAD filters also accept the <XOR operator; here it falls to the throw for
            // unknown operators.
            tests.Add(op switch
            {
                "<OR" => (entity, layout) => inner.Any(test => test(entity, layout)),
                "<AND" => (entity, layout) => inner.All(test => test(entity, layout)),
                "<NOT" => (entity, layout) => !inner.All(test => test(entity, layout)),
                _ => throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Unknown filter operator " + op),
            });
        }
        return tests;
    }

    private static bool Test(TypedValue value, Entity entity, string layout)
    {
        string pattern = Convert.ToString(value.Value) ?? string.Empty;
        switch (value.TypeCode)
        {
            case (int)DxfCode.Start: return WildcardMatch(entity.GetRXClass().DxfName, pattern);
            case (int)DxfCode.LayerName: return WildcardMatch(entity.Layer, pattern);
            case (int)DxfCode.LayoutName: return WildcardMatch(layout, pattern);
            case (int)DxfCode.ExtendedDataRegAppName:
                using (ResultBuffer? xdata = entity.GetXDataForApplication(pattern))
                    return xdata is not null;
            default: throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Filter group code " + value.TypeCode + " is not evaluated");
        }
    }

    /// <summary>AutoCAD wildcards: comma-separated patterns with *, ?, #, @ and a leading ~ for "not".</summary>
    internal static bool WildcardMatch(string text, string patterns) => patterns.Split(',').Any(pattern =>
    {
        bool negate = pattern.StartsWith("~");
        // Regex.Escape makes [ ], ` and . literal here, whereas AutoCAD wildcards read [...] as a
        // set of characters, ` as an escape and . as any non-alphanumeric character.
        string body = Regex.Escape(negate ? pattern.Substring(1) : pattern)
            .Replace(@"\*", ".*").Replace(@"\?", ".").Replace(@"\#", "[0-9]").Replace("@", "[A-Za-z]");
        return Regex.IsMatch(text, "^" + body + "$", RegexOptions.IgnoreCase) != negate;
    });
}
