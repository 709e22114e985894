/*
 * Writes duct data to UTF-8 CSV files in three layouts: a per-duct list of size and endpoints, a
 * size schedule ending in a total row, and a bill of quantities split into item-type sections with
 * subtotals and a grand total. Each method builds the whole text in memory and then writes it in
 * one call, replacing any existing file at the path. Every number goes through one shared
 * formatter, so all three layouts round values the same way.
 */
using System.Globalization;
using System.Text;
using static LanleRel.AutoCAD.Metadata;

namespace LanleRel.AutoCAD;

internal static class CsvExporter
{
    public static void Write(string path, IReadOnlyList<DuctMetadata> ducts)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Shape,Diameter,Width,Height,Length,StartX,StartY,StartZ,EndX,EndY,EndZ");
        foreach (var duct in ducts)
        {
            builder.Append(duct.Shape).Append(',');
            Append(builder, duct.Diameter).Append(',');
            Append(builder, duct.Width).Append(',');
            Append(builder, duct.Height).Append(',');
            Append(builder, duct.Length).Append(',');
            Append(builder, duct.Start.X).Append(',');
            Append(builder, duct.Start.Y).Append(',');
            Append(builder, duct.Start.Z).Append(',');
            Append(builder, duct.End.X).Append(',');
            Append(builder, duct.End.Y).Append(',');
            Append(builder, duct.End.Z).AppendLine();
        }

        File.WriteAllText(path, builder.ToString(), Encoding.UTF8);
    }

    public static void WriteSchedule(string path, DuctSchedule schedule)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Shape,Size,Count,TotalLength");
        // Sorting by shape and then size text keeps the output order the same whatever order the
        // schedule holds its rows in.
        foreach (var row in schedule.Rows.OrderBy(row => row.Shape).ThenBy(row => row.SizeText))
        {
            builder.Append(row.Shape).Append(',');
            builder.Append(Escape(row.SizeText)).Append(',');
            builder.Append(row.Count).Append(',');
            Append(builder, row.TotalLength).AppendLine();
        }

        // The two commas leave the Size column empty, so the count and length land under their own
        // headers.
        builder.Append("Total,,").Append(schedule.TotalCount).Append(',');
        Append(builder, schedule.TotalLength).AppendLine();
        File.WriteAllText(path, builder.ToString(), Encoding.UTF8);
    }

    public static void WriteBoq(string path, DuctBoqReport report)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Service,ItemType,Item,Shape,Size,Quantity,Length_m,Area_m2");
        foreach (var section in report.RowsByItemType())
        {
            // The seven commas pad the section title row out to the header's eight columns.
            builder.Append(DuctBoqReport.SectionTitle(section.Key)).AppendLine(",,,,,,,");
            foreach (var row in section)
            {
                builder.Append(row.Service).Append(',');
                builder.Append(row.ItemType).Append(',');
                builder.Append(Escape(row.ItemName)).Append(',');
                builder.Append(row.Shape).Append(',');
                builder.Append(Escape(row.SizeText)).Append(',');
                builder.Append(row.Count).Append(',');
                Append(builder, row.TotalLengthMeters).Append(',');
                Append(builder, row.TotalAreaSquareMeters).AppendLine();
            }

            // The leading comma leaves Service blank, so the subtotal label sits in ItemType; the
            // four commas then skip Item, Shape and Size to reach Quantity.
            builder.Append(',').Append(section.Key).Append(" Total,,,,");
            builder.Append(section.Sum(row => row.Count)).Append(',');
            Append(builder, section.Sum(row => row.TotalLengthMeters)).Append(',');
            Append(builder, section.Sum(row => row.TotalAreaSquareMeters)).AppendLine();
            // A blank line separates each section from the next one.
            builder.AppendLine();
        }

        // The five commas carry the label in Service across to the Quantity column.
        builder.Append("Grand Total,,,,,");
        builder.Append(report.TotalCount).Append(',');
        // report.TotalLength is in millimetres, as the ducts store it in any drawing unit, so
        // dividing by 1000 gives metres like the per-section TotalLengthMeters sums.
        Append(builder, report.TotalLength / 1000d).Append(',');
        Append(builder, report.TotalAreaSquareMeters).AppendLine();
        File.WriteAllText(path, builder.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// A value holding a comma or quote is wrapped in quotes with inner quotes doubled, so 12"x8"
    /// becomes "12""x8""".
    /// </summary>
    private static string Escape(string value)
        => value.Contains(",") || value.Contains("\"")
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;

    /// <summary>
    /// "0.###" keeps at most three decimals and drops trailing zeros, so 1234.5678 becomes 1234.568
    /// and 2.0 becomes 2. The invariant culture always uses a dot as the decimal mark, so no
    /// decimal comma can split a field.
    /// </summary>
    private static StringBuilder Append(StringBuilder builder, double value)
        => builder.Append(value.ToString("0.###", CultureInfo.InvariantCulture));
}
