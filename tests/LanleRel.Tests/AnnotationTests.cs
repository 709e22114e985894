/*
 * Drives the plug-in's labelling commands through HostSession on a new Database and checks the
 * text they leave: duct and route size labels, component labels, the legend, flow labels that add
 * up terminal airflows, adopted hand-placed text, annotation settings and the cleanup commands.
 * Dialogs are answered by setting HostSession.Dialogs, with Diffusers for the components dialog
 * and Field to set private form fields. Results are read back mostly through Texts, as "layer
 * text" strings in the order HostSession.Entities gives them.
 */
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanleRel.AutoCAD;
using Xunit;

namespace LanleRel.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another, which matters because each test
/// replaces the static HostSession.Dialogs.
/// </summary>
[Collection("Host")]
public class AnnotationTests
{
    [Fact]
    public void LabelDuctTwiceKeepsOneLabelAndCleanDuctLabelsRemovesIt()
    {
        var db = new Database(true, true);
        // Both picks at (500,100) lie 100 from the ⌀200 duct and 900 from the ⌀160 one. The repeat
        // must not add a label, and the one label sits at the duct's midpoint (500,0).
        HostSession.Run(db, "2DCIRCSTRAIGHT 200 1000 0,0 1000,0", "2DCIRCSTRAIGHT 160 1000 0,1000 1000,1000", "2DLABELDUCT 500,100", "2DLABELDUCT 500,100");

        DBText label = Assert.Single(HostSession.Entities<DBText>(db));
        Assert.Equal(("2DUCT_TEXT", "%%c200", new Point3d(500, 0, 0)), (label.Layer, label.TextString, label.AlignmentPoint));
        // With the first duct selected beforehand, only its label goes.
        Assert.Contains("Removed 1 duct label(s).", HostSession.Run(db, "2DLABELDUCT 500,1080", "500,100", "2DCLEANDUCTLABELS"));
        Assert.Equal(new[] { "2DUCT_TEXT %%c160" }, Texts(db));
    }

    [Fact]
    public void LabelAllGivesARouteOneLabelOnItsOwnerSection()
    {
        var db = new Database(true, true);
        // Straight runs are grouped into routes when flanges are shown.
        DrawingSettingsStore.SaveDuctDisplaySettings(db, new DuctDisplaySettings(true, 1200, true));
        string output = HostSession.Run(db, "2DRECTSTRAIGHT 400 200 1000 0,0 1000,0", "2DRECTSTRAIGHT 400 200 1000 1000,0 2000,0",
            "2DCIRCSTRAIGHT 200 1000 0,1000 1000,1000", "2DLABELALL", "2DLABELALL");

        // The two 400x200 straights join at (1000,0) into one route, so 2 labels means one for the
        // route, at its first section's midpoint (500,0), and one for the ⌀200 duct. The second
        // run finds nothing to add.
        Assert.Contains("Created 2 duct label(s) and 0 component label(s).", output);
        Assert.Contains("Created 0 duct label(s) and 0 component label(s).", output);
        Assert.Equal(new[] { "400x200 (500,0,0)", "%%c200 (500,1000,0)" },
            HostSession.Entities<DBText>(db).Select(text => $"{text.TextString} {text.AlignmentPoint}"));
    }

    [Fact]
    public void SizeLabelOnTheMidpointFollowsTheDuctWhenABranchSplitsIt()
    {
        var db = new Database(true, true);
        string output = HostSession.Run(db, "2DRECTSTRAIGHT 600 300 4000 0,0 1,0", "2DLABELDUCT 1000,300", "2DBRANCH 2000,300 2000,2000", "", "2DLABELALL");

        // The label at (2000,0) moves off the tee onto a piece; 2DLABELALL labels the two other ducts only.
        Assert.Contains("Created 2 duct label(s) and 0 component label(s).", output);
        // Ordinal order compares characters, so "(737.5,0,0)" sorts after "(3262.5,0,0)". The two
        // main pieces' labels sit 1262.5 either side of the tee at x = 2000.
        Assert.Equal(new[] { "(2000,1375,0)", "(3262.5,0,0)", "(737.5,0,0)" },
            HostSession.Entities<DBText>(db).Select(text => text.AlignmentPoint.ToString()).OrderBy(point => point, StringComparer.Ordinal));
    }

    [Fact]
    public void LabelComponentTwiceKeepsOneLabel()
    {
        var db = new Database(true, true);
        // The label pick at (0,200) finds the diffuser placed at (0,0), and repeating it must
        // leave the single "A %%c400" label.
        Diffusers("300");
        string output = HostSession.Run(db, "2DCOMPONENTS 0,0", "*Cancel*", "2DLABELCOMPONENT 0,200", "2DLABELCOMPONENT 0,200");

        Assert.Contains("Component label created.", output);
        Assert.Equal(new[] { "2DUCT_COMPONENT_TEXT A %%c400" }, Texts(db));
    }

    [Fact]
    public void LegendCountsTheSameComponentOnceWhateverItsAirflow()
    {
        var db = new Database(true, true);
        Diffusers("300", "200", "");
        string output = HostSession.Run(db, "2DCOMPONENTS 0,0", "*Cancel*", "2DCOMPONENTS 1000,0", "*Cancel*", "2DCOMPONENTS 2000,0", "*Cancel*", "2DLEGEND 0,-1000");

        // Three copies of one diffuser with airflows 300, 200 and none give a single legend row
        // with quantity 3.
        Assert.Contains("Component legend created with 1 ordered item(s).", output);
        Assert.Equal(new[] { "COMPONENT LEGEND", "SYMBOL", "COMPONENT", "TYPE / SIZE", "QTY", "4-way diffuser round (Supply)", "A %%c400", "3" },
            HostSession.Entities<MText>(db).Where(text => text.Layer == "2DUCT_COMPONENT_LEGEND").Select(text => text.Contents));
    }

    [Fact]
    public void FlowLabelsSumTerminalAirflowsAndFollowNetworkChanges()
    {
        var db = new Database(true, true);
        // The main before the tee carries 300 + 200 = 500 m³/h. Through 0.6 × 0.3 = 0.18 m² that
        // is 500 / 3600 / 0.18 ≈ 0.77 m/s, and 300 and 200 m³/h give 0.46 and 0.31 m/s.
        Diffusers("300", "200");
        // A 600x300 main with a tee branch up at x = 2000; diffusers at the main's end and the branch's end.
        HostSession.Run(db, "2DRECTSTRAIGHT 600 300 4000 0,0 1,0", "2DBRANCH 2000,300 2000,2000", "",
            "2DCOMPONENTS 4000,0", "*Cancel*", "2DCOMPONENTS 2000,2000", "*Cancel*", "2DLABELALL", "2DLABELFLOWDATA", "2DLABELFLOWDATA");
        // The size labels of 2DLABELALL are taken over by the flow labels: one label per duct and terminal.
        Assert.Equal(new[]
        {
            @"2DUCT_TEXT 600x300\P{\H0.5x;500 m³/h   0.77 m/s}", @"2DUCT_TEXT 600x300\P{\H0.5x;300 m³/h   0.46 m/s}",
            @"2DUCT_TEXT 600x300\P{\H0.5x;200 m³/h   0.31 m/s}", @"2DUCT_COMPONENT_TEXT A %%c400\P{\H0.5x;300 m³/h}",
            @"2DUCT_COMPONENT_TEXT A %%c400\P{\H0.5x;200 m³/h}",
        }, Texts(db));

        // A copy of the 300 m³/h diffuser onto the main after the tee: the runtime updates the labels in place.
        HostSession.Run(db, "COPY 4000,200", "", "4000,0", "3000,0");
        // With the copy at (3000,0), the main before the tee carries 300 + 300 + 200 = 800 m³/h,
        // 800 / 3600 / 0.18 ≈ 1.23 m/s, and the next label reads 600 m³/h, ≈ 0.93 m/s.
        Assert.Equal(new[] { @"2DUCT_TEXT 600x300\P{\H0.5x;800 m³/h   1.23 m/s}", @"2DUCT_TEXT 600x300\P{\H0.5x;600 m³/h   0.93 m/s}" },
            Texts(db).Take(2));
        // Still five texts, so the copy added no label of its own.
        Assert.Equal(5, Texts(db).Length);
    }

    [Fact]
    public void TerminalWithoutAirflowLeavesItsUpstreamDuctsWithoutFlow()
    {
        var db = new Database(true, true);
        Diffusers("300", "");
        // Three straights meeting at (1000,0): the 250 feeds the 200 to (2000,0) and the 160 to (1000,1000).
        HostSession.Run(db, "2DCIRCSTRAIGHT 250 1000 0,0 1000,0", "2DCIRCSTRAIGHT 200 1000 1000,0 2000,0", "2DCIRCSTRAIGHT 160 1000 1000,0 1000,1000",
            "2DCOMPONENTS 2000,0", "*Cancel*", "2DCOMPONENTS 1000,1000", "*Cancel*", "2DLABELFLOWDATA");

        // The terminal without airflow leaves the ⌀160 to it and the ⌀250 feeding both without a
        // total. The ⌀200 gets 300 / 3600 / (π × 0.1²) ≈ 2.65 m/s.
        Assert.Equal(new[]
        {
            "2DUCT_TEXT %%c250", @"2DUCT_TEXT %%c200\P{\H0.5x;300 m³/h   2.65 m/s}", "2DUCT_TEXT %%c160",
            @"2DUCT_COMPONENT_TEXT A %%c400\P{\H0.5x;300 m³/h}", "2DUCT_COMPONENT_TEXT A %%c400",
        }, Texts(db));
    }

    [Fact]
    public void HandPlacedSizeTextIsAdoptedAndItsFlowLabelStaysWhereItWas()
    {
        var db = new Database(true, true);
        HostSession.Run(db, "2DCIRCSTRAIGHT 200 1000 0,0 1000,0");
        // Size text typed by hand below the duct, left-justified as plain TEXT is.
        using (Transaction transaction = db.TransactionManager.StartTransaction())
        {
            var text = new DBText { TextString = "%%c200", Position = new Point3d(450, -80, 0), Height = 50, Layer = "2DUCT_TEXT" };
            ((BlockTableRecord)transaction.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(text);
            transaction.AddNewlyCreatedDBObject(text, true);
            transaction.Commit();
        }
        HostSession.Run(db, "2DLABELDUCT 500,100");
        // 2DLABELDUCT adopts the hand-made text instead of adding one, and leaves its Position
        // unchanged.
        Assert.Equal(new Point3d(450, -80, 0), Assert.Single(HostSession.Entities<DBText>(db)).Position);

        Diffusers("300");
        HostSession.Run(db, "2DCOMPONENTS 1000,0", "*Cancel*", "2DLABELFLOWDATA");
        MText label = HostSession.Entities<MText>(db).Single(text => text.Layer == "2DUCT_TEXT");
        Assert.Equal(new Point3d(450, -80, 0), FlowCombinedLabelWriter.DimensionCenter(label));
    }

    [Fact]
    public void AnnotationSettingsRestyleLabelsAndStayInTheDrawing()
    {
        var db = new Database(true, true);
        // Only the annotation settings dialog is answered, with height 120 and side placement; any
        // other form is cancelled.
        HostSession.Dialogs = form =>
        {
            if (form is not AnnotationSettingsForm) return DialogResult.Cancel;
            Field<NumericUpDown>(form, "textHeightBox").Value = 120;
            Field<ComboBox>(form, "placementBox").SelectedItem = FlowLabelPlacement.Side;
            return DialogResult.OK;
        };
        string output = HostSession.Run(db, "2DCIRCSTRAIGHT 200 1000 0,0 1000,0", "2DLABELDUCT 500,100", "2DANNOTATIONSETTINGS",
            "2DCIRCSTRAIGHT 200 1000 0,2000 1000,2000", "2DLABELDUCT 500,2100");

        Assert.Contains("Annotation style set to Arial, height 120. Updated 1 existing label(s).", output);
        // The label made before 2DANNOTATIONSETTINGS is restyled to 120, and the one made after it
        // also gets 120.
        Assert.Equal(new[] { 120.0, 120.0 }, HostSession.Entities<DBText>(db).Select(text => text.Height));
        Assert.Equal((120.0, FlowLabelPlacement.Side), (DrawingSettingsStore.ReadAnnotationTextHeight(db), DrawingSettingsStore.ReadFlowDataPlacement(db)));
    }

    [Fact]
    public void CleanersRemoveOnlyTheirKindOfLabel()
    {
        var db = new Database(true, true);
        Diffusers("300");
        string output = HostSession.Run(db, "2DCIRCSTRAIGHT 200 1000 0,0 1000,0", "2DCOMPONENTS 1000,0", "*Cancel*", "2DLABELFLOWDATA", "2DCLEANFLOWLABELS");
        // Only the flow line is stripped; the plain size labels of the duct and the diffuser stay.
        Assert.Contains("Removed flow data from 2 label(s).", output);
        Assert.Equal(new[] { "2DUCT_TEXT %%c200", "2DUCT_COMPONENT_TEXT A %%c400" }, Texts(db));

        output = HostSession.Run(db, "2DLEGEND 0,-1000", "2DCLEANCOMPONENTLABELS", "2DCLEANDUCTLABELS", "2DLABELALL", "2DCLEANALLLABELS");
        // After the legend, each cleaner removes one label of its kind. 2DLABELALL then adds two
        // labels, which 2DCLEANALLLABELS removes.
        Assert.Contains("Removed 1 component label(s).", output);
        Assert.Contains("Removed 1 duct label(s).", output);
        Assert.Contains("Removed 2 label(s).", output);
        // Only the legend is left.
        Assert.All(Texts(db), text => Assert.StartsWith("2DUCT_COMPONENT_LEGEND ", text));
    }

    /// <summary>Answers each 2DCOMPONENTS dialog with the built-in round 4-way diffuser and the next airflow.</summary>
    private static void Diffusers(params string[] airflows)
    {
        // Each ComponentsForm takes the next airflow from the queue, where "" leaves the box
        // empty. A dialog beyond the given airflows makes Dequeue throw.
        var next = new Queue<string>(airflows);
        HostSession.Dialogs = form =>
        {
            if (form is not ComponentsForm) return DialogResult.Cancel;
            form.Show();
            var list = Field<ListBox>(form, "componentList");
            list.SelectedItem = list.Items.Cast<ComponentDefinition>().First(item => item.DisplayName == "4-way diffuser round");
            Field<TextBox>(form, "airflowValueBox").Text = next.Dequeue();
            form.AcceptButton.PerformClick();
            return form.DialogResult;
        };
    }

    /// <summary>
    /// A field name that is not found gives null from GetField, and the call then throws on
    /// GetValue.
    /// </summary>
    private static T Field<T>(Form form, string name) =>
        (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);

    /// <summary>
    /// DBText and MText become layer plus text, and any other entity is dropped.
    /// </summary>
    private static string[] Texts(Database db) => HostSession.Entities<Entity>(db)
        .Select(entity => entity switch { DBText text => $"{text.Layer} {text.TextString}", MText text => $"{text.Layer} {text.Contents}", _ => null })
        .OfType<string>().ToArray();
}
