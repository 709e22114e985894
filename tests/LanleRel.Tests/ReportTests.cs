/*
 * Report commands are checked against one shared drawing that the ReportDrawing fixture builds
 * once for the class. The tests compare console output and the CSV or Excel files the commands
 * write with values worked out by hand. Because the flexible route's length depends on the curve
 * the plug-in draws, the fixture reads it back from the duct metadata and the tests format it with
 * the invariant culture. Some tests build their own drawing, and two call DuctSchedule.From and
 * DuctBoqReport.From directly on metadata made in the test. Each temporary file is deleted at the
 * end.
 */
using System.Globalization;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanleRel.AutoCAD;
using LanleRel.Core.Ducts;
using MiniExcelLibs;
using Xunit;
using static LanleRel.AutoCAD.Metadata;

namespace LanleRel.Tests;

/// <summary>One drawing for the report tests: two round straights, a rectangular straight, a reducer, a flexible route and a diffuser.</summary>
public sealed class ReportDrawing
{
    /// <summary>
    /// The Database property initializer runs before this body, so the drawing exists when the
    /// commands below run.
    /// </summary>
    public ReportDrawing()
    {
        // Only the components dialog is handled. It is shown non-modally so its buttons can be
        // clicked, and it returns the DialogResult that Insert set.
        HostSession.Dialogs = form =>
        {
            if (form is not ComponentsForm)
                return DialogResult.Cancel;
            form.Show();
            // The dialog opens on the category last used in the process; the drawing takes a diffuser.
            HostSession.All(form).OfType<Button>().First(button => button.Text == "Diffusers").PerformClick();
            HostSession.All(form).OfType<Button>().First(button => button.Text == "Insert").PerformClick();
            return form.DialogResult;
        };
        // Two DIA 200 straights of 1000 and 2000, a 400x200 straight of 1500, a 300>200 reducer of
        // 500, a flexible route through three points and one component at 6000,0.
        HostSession.Run(Database,
            "2DCIRCSTRAIGHT", "200", "1000", "0,0", "1000,0",
            "2DCIRCSTRAIGHT", "200", "2000", "0,1000", "1000,1000",
            "2DRECTSTRAIGHT", "400", "200", "1500", "0,3000", "1000,3000",
            "2DCIRCREDUCER", "300", "200", "500", "0,5000", "1000,5000",
            "2DROUTE", "F", "0,7000", "1000,7000", "2000,7500", "",
            "2DCOMPONENTS", "6000,0", "*Cancel*");
        // The last flexible duct found sets the length; the drawing holds only one.
        foreach (Entity entity in HostSession.Entities<Entity>(Database))
            if (Metadata.TryRead(entity, out DuctMetadata duct) && duct.Shape == DuctShape.Flexible)
                FlexibleLength = duct.Length;
    }

    public Database Database { get; } = new(true, true);

    /// <summary>The flexible route's length, as the plug-in measured its curve.</summary>
    public double FlexibleLength { get; }
}

[Collection("Host")]
public class ReportTests : IClassFixture<ReportDrawing>
{
    private readonly ReportDrawing drawing;

    public ReportTests(ReportDrawing drawing) => this.drawing = drawing;

    /// <summary>
    /// Formats the flexible length with a culture-independent decimal point: "0.##" for console
    /// lines, "0.###" for CSV cells.
    /// </summary>
    private string Flex(string format) => drawing.FlexibleLength.ToString(format, CultureInfo.InvariantCulture);

    private static string TempFile(string extension) => Path.Combine(Path.GetTempPath(), "lanlerel-report-" + Guid.NewGuid().ToString("N") + extension);

    [Fact]
    public void ListDuctsCountsAndLengthsByShape()
    {
        string output = HostSession.Run(drawing.Database, "2DLISTDUCTS");
        // Circular is 1000 + 2000 + 500 = 3500, the reducer counting as circular; adding the 1500
        // rectangular gives 5000 plus the flexible length.
        Assert.Contains($"2Duct ducts: 5, circular: 3 (3500), rectangular: 1 (1500), flexible: 1 ({Flex("0.##")}), total length: {(5000 + drawing.FlexibleLength).ToString("0.##", CultureInfo.InvariantCulture)}", output);
    }

    [Fact]
    public void DuctInfoDescribesThePickedDuct()
    {
        // The picks land on the rectangular straight, on the reducer and on the inserted
        // component, which has no duct metadata.
        string output = HostSession.Run(drawing.Database, "2DDUCTINFO", "500,3200", "2DDUCTINFO", "500,5100", "2DDUCTINFO", "6200,0");
        Assert.Contains("Straight rectangular: 400x200, length 1500", output);
        Assert.Contains("Transition circular: DIA 300>200, length 500", output);
        Assert.Contains("Selected entity has no welriNex metadata.", output);
    }

    [Fact]
    public void SelectDuctsSetsThePickFirstSetThatBoqXlsxExports()
    {
        var database = new Database(true, true);
        string path = TempFile(".xlsx");
        // Both 250 straights meet at 1000,0, and the rectangular one lies apart at y = 3000. The
        // pick 500,125 is on the first duct's edge (radius 125), and the empty answer ends the
        // selection. Only the two connected ducts are selected, and the BOQ export then covers
        // only them.
        string output = HostSession.Run(database,
            "2DCIRCSTRAIGHT", "250", "1000", "0,0", "1000,0",
            "2DCIRCSTRAIGHT", "250", "1000", "1000,0", "2000,0",
            "2DRECTSTRAIGHT", "400", "200", "1500", "0,3000", "1000,3000",
            "2DSELECTDUCTS", "500,125", "", "2DBOQXLSX", path);
        Assert.Contains("Selected 2 connected 2Duct duct/component(s).", output);
        Assert.Contains($"Exported selected elements BOQ Excel to {path}", output);
        var rows = MiniExcel.Query(path, useHeaderRow: true).Cast<IDictionary<string, object>>().ToList();
        // The two straights merge into one row of quantity 2, and the last row's 2 m is 2 × 1000
        // mm.
        var duct = Assert.Single(rows, row => row["Item"] is "Straight duct");
        Assert.Equal("%%c250", duct["Size"]);
        Assert.Equal(2d, Convert.ToDouble(duct["Quantity"]));
        Assert.Equal(2d, Convert.ToDouble(rows.Last()["Length_m"]));
        File.Delete(path);
    }

    [Fact]
    public void ScheduleGroupsByShapeAndSizeAndItsCsvHoldsTheSameRows()
    {
        string path = TempFile(".csv");
        string output = HostSession.Run(drawing.Database, "2DSCHEDULE", "2DSCHEDULECSV", path);
        string total = (5000 + drawing.FlexibleLength).ToString("0.##", CultureInfo.InvariantCulture);
        // The reducer is grouped under its 300 start size, so DIA 200 holds only the two
        // straights: 1000 + 2000 = 3000.
        Assert.Contains(string.Join(Environment.NewLine,
            "2Duct schedule:",
            "  Circular DIA 200: 2 segment(s), 3000 total length",
            "  Circular DIA 300: 1 segment(s), 500 total length",
            "  Rectangular 400x200: 1 segment(s), 1500 total length",
            $"  Flexible DIA 200: 1 segment(s), {Flex("0.##")} total length",
            $"  Total: 5 segment(s), {total} total length"), output.Replace("\r\n", Environment.NewLine));
        // The same groups as the console, with one more decimal for the flexible length and the
        // total.
        Assert.Equal(new[]
        {
            "Shape,Size,Count,TotalLength", "Circular,DIA 200,2,3000", "Circular,DIA 300,1,500", "Rectangular,400x200,1,1500",
            $"Flexible,DIA 200,1,{Flex("0.###")}", $"Total,,5,{(5000 + drawing.FlexibleLength).ToString("0.###", CultureInfo.InvariantCulture)}"
        }, File.ReadAllLines(path));
        File.Delete(path);
    }

    [Fact]
    public void BoqPrintsSectionsWithSubtotalsAndItsCsvHoldsTheSameRows()
    {
        string path = TempFile(".csv");
        string output = HostSession.Run(drawing.Database, "2DBOQ", "2DBOQCSV", path);
        // Area is circumference times length in square metres. For example, the DIA 200 straights
        // give π × 0.2 × 3 = 1.885, the 400x200 straight 2 × (0.4 + 0.2) × 1.5 = 1.8 (together
        // 3.685), and the reducer (π × 0.3 + π × 0.2) / 2 × 0.5 = 0.393.
        double flexMeters = drawing.FlexibleLength / 1000, flexArea = Math.PI * 200 * drawing.FlexibleLength / 1e6;
        string m(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
        Assert.Contains("    Supply | Straight duct | Circular %%c200: 2 item(s), 3 m, 1.885 m2", output);
        Assert.Contains("    Duct total: 3 item(s), 4.5 m, 3.685 m2", output);
        // The fitting lines show counts only, with no length or area.
        Assert.Contains("    Supply | Transition | Circular %%c300>%%c200: 1 item(s)\n    Fitting total: 1 item(s)", output.Replace("\r\n", "\n"));
        // The flexible section lists metres per row, but its total counts items only.
        Assert.Contains("    Flexible Duct total: 1 item(s)\n", output.Replace("\r\n", "\n"));
        Assert.Contains("    Supply | 4-way diffuser rectangular | Rectangular A 400x400: 1 item(s)", output);
        // Six items: three ducts, one fitting, one flexible duct and the diffuser. Fitting area
        // counts toward the duct area, but fitting length does not.
        Assert.Contains($"  Grand total: 6 item(s), {m(4.5 + flexMeters)} m duct, {m(3.685 + 0.393 + flexArea)} m2 duct", output);
        // Each section has a header row, its item rows, a total row and a blank separator; the
        // grand total comes last.
        Assert.Equal(new[]
        {
            "Service,ItemType,Item,Shape,Size,Quantity,Length_m,Area_m2",
            "DUCTS,,,,,,,", "Supply,Duct,Straight duct,Circular,%%c200,2,3,1.885", "Supply,Duct,Straight duct,Rectangular,400x200,1,1.5,1.8", ",Duct Total,,,,3,4.5,3.685", "",
            "FITTINGS,,,,,,,", "Supply,Fitting,Transition,Circular,%%c300>%%c200,1,0,0.393", ",Fitting Total,,,,1,0,0.393", "",
            "FLEXIBLE DUCTS,,,,,,,", $"Supply,Flexible Duct,Flexible duct,Flexible,%%c200,1,{m(flexMeters)},{m(flexArea)}", $",Flexible Duct Total,,,,1,{m(flexMeters)},{m(flexArea)}", "",
            "COMPONENTS,,,,,,,", "Supply,Component,4-way diffuser rectangular,Rectangular,A 400x400,1,0,0", ",Component Total,,,,1,0,0", "",
            $"Grand Total,,,,,6,{m(4.5 + flexMeters)},{m(3.685 + 0.393 + flexArea)}"
        }, File.ReadAllLines(path));
        File.Delete(path);
    }

    [Fact]
    public void ExportCsvWritesOneRowPerDuct()
    {
        string path = TempFile(".csv");
        // Only the five ducts are exported; the diffuser gets no row.
        string output = HostSession.Run(drawing.Database, "2DEXPORTCSV", path);
        Assert.Contains($"Exported 5 duct row(s) to {path}", output);
        string[] lines = File.ReadAllLines(path);
        // One header line plus five duct rows.
        Assert.Equal(6, lines.Length);
        // The end x of 1500 does not match the picked 1000,3000, so the second point sets only the
        // direction and the entered length places the end. Likewise the 2000 straight from 0,1000
        // ends at 2000,1000.
        Assert.Contains("Rectangular,0,400,200,1500,0,3000,0,1500,3000,0", lines);
        Assert.Contains("Circular,200,0,0,2000,0,1000,0,2000,1000,0", lines);
        File.Delete(path);
    }

    [Fact]
    public void BoqXlsxWritesTheWholeDrawingAndNothingForAnEmptyOne()
    {
        string path = TempFile(".xlsx"), unused = TempFile(".xlsx");
        string output = HostSession.Run(drawing.Database, "2DBOQXLSX", path);
        Assert.Contains($"Exported complete drawing BOQ Excel to {path}", output);
        var rows = MiniExcel.Query(path, useHeaderRow: true).Cast<IDictionary<string, object>>().ToList();
        // A total row and the blank separator read back with a null Service, so the six rows run:
        // DUCTS header, two Supply ducts, duct total, blank, FITTINGS header.
        Assert.Equal(new object?[] { "DUCTS", "Supply", "Supply", null, null, "FITTINGS" }, rows.Take(6).Select(row => row["Service"]));
        Assert.Equal("400x200", rows[2]["Size"]);
        // 2 × (0.4 + 0.2) × 1.5 = 1.8 m² for the rectangular straight.
        Assert.Equal(1.8, Convert.ToDouble(rows[2]["Area_m2"]));
        Assert.Equal("Grand Total", rows.Last()["Service"]);
        Assert.Equal(6d, Convert.ToDouble(rows.Last()["Quantity"]));
        File.Delete(path);

        // On an empty drawing the command only prints a message and creates no file.
        output = HostSession.Run(new Database(true, true), "2DBOQXLSX", unused);
        Assert.Contains("The drawing contains no welriNex BOQ elements. Nothing was exported.", output);
        Assert.False(File.Exists(unused));
    }

    /// <summary>
    /// A value of -1 stands for "not given", so the end sizes default to the start sizes. The duct
    /// runs from the origin along X for its length.
    /// </summary>
    private static DuctMetadata Duct(string kind, DuctShape shape, double diameter, double width, double height, double length,
        double endDiameter = -1, double endWidth = -1, double endHeight = -1) =>
        new("Supply", kind, shape, diameter, width, height, endDiameter < 0 ? diameter : endDiameter, endWidth < 0 ? width : endWidth,
            endHeight < 0 ? height : endHeight, length, Point3d.Origin, new Point3d(length, 0, 0));

    [Fact]
    public void ScheduleMergesSizesEqualToThreeDecimalsAndKeepsShapesApart()
    {
        // 200 and 200.0004 are equal to three decimals, so they merge into count 2 and length
        // 1500. 200.01 stays separate. The flexible duct of DIA 200 stays apart from circular. The
        // zero-length rectangular still counts. The total is 1000 + 500 + 300 + 700 + 0 = 2500
        // over 5 ducts.
        DuctSchedule schedule = DuctSchedule.From(new[]
        {
            Duct("Straight", DuctShape.Circular, 200, 0, 0, 1000),
            Duct("Straight", DuctShape.Circular, 200.0004, 0, 0, 500),
            Duct("Elbow", DuctShape.Circular, 200.01, 0, 0, 300),
            Duct("Flexible", DuctShape.Flexible, 200, 0, 0, 700),
            Duct("Straight", DuctShape.Rectangular, 0, 400, 200, 0),
        });
        // The rows are sorted as text, so their order is not part of the check.
        Assert.Equal(new[] { "Circular DIA 200 2 1500", "Circular DIA 200.01 1 300", "Flexible DIA 200 1 700", "Rectangular 400x200 1 0" },
            schedule.Rows.Select(row => $"{row.Shape} {row.SizeText} {row.Count} {row.TotalLength}").OrderBy(text => text));
        Assert.Equal((5, 2500d), (schedule.TotalCount, schedule.TotalLength));
    }

    [Fact]
    public void BoqSkipsOutletsMeasuresOnlyDuctsAndNamesMixedEnds()
    {
        // The branch outlet is left out. The 400 and 400.001 rectangular straights merge into 2
        // items, 2000 mm long, with area 2 × 0.6 × 2 = 2.4. The duct with an empty kind becomes a
        // "Duct element" fitting. The transition's area averages the 1200 mm perimeter and the π ×
        // 250 circumference over its 500 length.
        DuctBoqReport report = DuctBoqReport.From(new[]
        {
            Duct("BranchOutlet", DuctShape.Circular, 200, 0, 0, 400),
            Duct("Transition", DuctShape.Rectangular, 0, 400, 200, 500, endDiameter: 250, endWidth: 0, endHeight: 0),
            Duct("Straight", DuctShape.Rectangular, 0, 400, 200, 1000),
            Duct("Straight", DuctShape.Rectangular, 0, 400.001, 200, 1000),
            Duct("", DuctShape.Circular, 200, 0, 0, 100),
        }, new[]
        {
            new ComponentProperties("GRILLE", "Grille", "Grilles", "Supply", 300, 200, "Rectangular", false,
                IncludePlenumBox: true, IncludeDamper: true, MountingType: "Wall"),
            new ComponentProperties("LINEAR_GRILLE", "Linear grille", "Grilles", "Supply", 600, 100, "Rectangular", false, IncludeDamper: true),
        });
        // Only the Duct section carries length; fittings and components show 0.
        Assert.Equal(new[]
        {
            "Duct|Straight duct|400x200|2|2000|2.4",
            $"Fitting|Duct element|%%c200|1|0|{Math.PI * 200 * 100 / 1e6:0.###}",
            $"Fitting|Transition|400x200>%%c250|1|0|{(1200 + Math.PI * 250) / 2 * 500 / 1e6:0.###}",
            "Component|Grille with Plenum Box|300x200 (Damper, Wall mounting)|1|0|0",
            "Component|Linear grille|1R+D 600x100|1|0|0",
        }, report.RowsByItemType().SelectMany(section => section)
            .Select(row => $"{row.ItemType}|{row.ItemName}|{row.SizeText}|{row.Count}|{row.TotalLength}|{row.TotalAreaSquareMeters:0.###}"));
        // 2 + 1 + 1 + 1 + 1 = 6; the outlet is not counted.
        Assert.Equal(6, report.TotalCount);
    }
}
