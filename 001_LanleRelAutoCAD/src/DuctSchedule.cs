/*
 * Groups duct metadata into schedule rows by shape and size. From passes each duct to Add, which
 * finds or creates the row for its key and adds the length.
 */
using static LanleRel.AutoCAD.Metadata;

namespace LanleRel.AutoCAD;

internal sealed class DuctSchedule
{
    private readonly Dictionary<string, DuctScheduleRow> _rows = new();

    public IReadOnlyCollection<DuctScheduleRow> Rows => _rows.Values;

    public int TotalCount => _rows.Values.Sum(row => row.Count);

    public double TotalLength => _rows.Values.Sum(row => row.TotalLength);

    public static DuctSchedule From(IEnumerable<DuctMetadata> ducts)
    {
        DuctSchedule schedule = new();
        foreach (DuctMetadata duct in ducts)
        {
            schedule.Add(duct);
        }

        return schedule;
    }

    private void Add(DuctMetadata duct)
    {
        string key = GetKey(duct);
        if (!_rows.TryGetValue(key, out DuctScheduleRow? row))
        {
            // The row keeps the first duct's dimensions; later ducts with the same key only add to
            // its count and length.
            row = new DuctScheduleRow(duct.Shape, duct.Diameter, duct.Width, duct.Height);
            _rows.Add(key, row);
        }

        row.Add(duct.Length);
    }

    private static string GetKey(DuctMetadata duct)
    {
        if (duct.Shape is Core.Ducts.DuctShape.Circular or Core.Ducts.DuctShape.Flexible)
        {
            return $"{duct.Shape}|{duct.Diameter:0.###}";
        }

        // Other shapes share the R prefix, so they group only by width and height; 200.0004 and
        // 200 both format as 200 and share a key.
        return $"R|{duct.Width:0.###}|{duct.Height:0.###}";
    }
}
