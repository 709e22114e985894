using MiniExcelLibs;

namespace LanleRel.AutoCAD;

/// <summary>
/// Writes the BOQ as an .xlsx workbook with the same rows and columns as the BOQ CSV.
/// </summary>
internal static class ExcelExporter
{
    public static void WriteBoq(string path, DuctBoqReport report)
    {
        var rows = new List<Dictionary<string, object?>>();
        foreach (var section in report.RowsByItemType())
        {
            rows.Add(Row(DuctBoqReport.SectionTitle(section.Key), null, null, null, null, null, null, null));
            foreach (var row in section)
            {
                rows.Add(Row(row.Service, row.ItemType, row.ItemName, row.Shape.ToString(), row.SizeText,
                    row.Count, Round(row.TotalLengthMeters), Round(row.TotalAreaSquareMeters)));
            }

            // As in the CSV, the section total puts its label under ItemType and is followed by an
            // empty row.
            rows.Add(Row(null, section.Key + " Total", null, null, null,
                section.Sum(row => row.Count),
                Round(section.Sum(row => row.TotalLengthMeters)),
                Round(section.Sum(row => row.TotalAreaSquareMeters))));
            rows.Add(Row(null, null, null, null, null, null, null, null));
        }

        // report.TotalLength is in drawing units, read as millimetres, so it is divided by 1000.
        rows.Add(Row("Grand Total", null, null, null, null, report.TotalCount,
            Round(report.TotalLength / 1000d), Round(report.TotalAreaSquareMeters)));
        // The save prompt has already confirmed replacing an existing file.
        MiniExcel.SaveAs(path, rows, sheetName: "BOQ", overwriteFile: true);
    }

    private static Dictionary<string, object?> Row(
        string? service,
        string? itemType,
        string? item,
        string? shape,
        string? size,
        int? quantity,
        double? lengthMeters,
        double? areaSquareMeters) => new()
        {
            ["Service"] = service,
            ["ItemType"] = itemType,
            ["Item"] = item,
            ["Shape"] = shape,
            ["Size"] = size,
            ["Quantity"] = quantity,
            ["Length_m"] = lengthMeters,
            ["Area_m2"] = areaSquareMeters
        };

    /// <summary>
    /// Three decimals, as the CSV writes them.
    /// </summary>
    private static double Round(double value) => Math.Round(value, 3);
}
