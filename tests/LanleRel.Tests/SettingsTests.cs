/*
 * Checks that duct defaults, the service, general settings (unit, flange sections, section
 * length), fitting settings, duct layers and the palette are stored per drawing and used by the
 * next commands. Several tests work in another drawing in between, so a value kept for the whole
 * process instead of per drawing would fail them. Each dialog is answered by a handler that sets
 * the controls and returns OK; General does this for the general settings form and returns Cancel
 * for any other form. The unit tests enter sizes in centimetres, inches or metres and check that
 * metadata stays in millimetres while geometry uses the drawing's unit.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanleRel.AutoCAD;
using Xunit;
using static LanleRel.Tests.HostSession;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LanleRel.Tests;

[Collection("Host")]
public class SettingsTests
{
    [Fact]
    public void DuctDefaultsAreKeptInTheDrawingForItsNextDucts()
    {
        var database = new Database(true, true);
        // An empty answer takes the default the prompt offers.
        HostSession.Run(database, "2DSETCIRC", "250", "", "2DSETRECT", "500", "300", "1500", "2DSETSERVICE", "Return");
        // Another drawing with defaults of its own; the first drawing's are then read back from it.
        HostSession.Run(new Database(true, true), "2DSETCIRC", "400", "800");
        // Empty sizes and lengths make both straights use the drawing's stored defaults; the
        // prompt shows the stored 250.
        string output = HostSession.Run(database, "2DCIRCSTRAIGHT", "", "", "0,0", "10,0", "2DRECTSTRAIGHT", "", "", "", "0,1000", "10,1000");

        Assert.Contains("Diameter (mm) <250>", output);
        List<Metadata.DuctMetadata> ducts = Ducts(database);
        Assert.Equal(("Circular", 250.0, 1500.0, "Return"), (ducts[0].Shape.ToString(), ducts[0].Diameter, ducts[0].Length, ducts[0].Service));
        Assert.Equal((500.0, 300.0), (ducts[1].Width, ducts[1].Height));
        // Service Return puts every outline on 2DUCT_RETURN.
        Assert.All(HostSession.Entities<Polyline>(database), duct => Assert.Equal("2DUCT_RETURN", duct.Layer));
    }

    [Fact]
    public void SetCircStartsFromTheActiveDrawingsOwnDefaults()
    {
        var drawingB = new Database(true, true);
        HostSession.Run(drawingB, "2DSETRECT", "800", "400", "2000", "2DSETSERVICE", "Extract");
        HostSession.Run(new Database(true, true), "2DSETRECT", "500", "300", "1000", "2DSETSERVICE", "Return");
        // The 2DSETCIRC in drawing B must not reset B's rectangular defaults, and the other
        // drawing's values must not leak into B.
        HostSession.Run(drawingB, "2DSETCIRC", "350", "", "2DRECTSTRAIGHT", "", "", "", "0,0", "10,0");

        Metadata.DuctMetadata duct = Assert.Single(Ducts(drawingB));
        // Drawing B's 800x400, 2000 and Extract survive both the other drawing's settings and B's
        // own 2DSETCIRC.
        Assert.Equal((800.0, 400.0, 2000.0, "Extract"), (duct.Width, duct.Height, duct.Length, duct.Service));
    }

    [Fact]
    public void SetServiceMovesThePickedDuctsConnectedNetworkToTheServiceLayer()
    {
        var database = new Database(true, true);
        // The second straight takes empty answers and starts where the first ends at 1000,0, so
        // the two are connected. The point 500,100 lies on the first duct's edge, radius 100.
        string output = HostSession.Run(database, "2DCIRCSTRAIGHT", "200", "1000", "0,0", "10,0", "2DCIRCSTRAIGHT", "", "", "1000,0", "2000,0",
            "500,100", "2DSETSERVICE", "extract");

        // Both connected elements move; the service was entered in lower case but is stored as
        // "Extract".
        Assert.Contains("Updated 2 connected welriNex element(s) to 2DUCT_EXTRACT.", output);
        Assert.All(HostSession.Entities<Polyline>(database), duct => Assert.Equal("2DUCT_EXTRACT", duct.Layer));
        Assert.All(Ducts(database), duct => Assert.Equal("Extract", duct.Service));
    }

    [Fact]
    public void GeneralSettingsDivideDuctsIntoFlangedSectionsAndAreReadBackNextSession()
    {
        var database = new Database(true, true);
        HostSession.Dialogs = form => General(form, flanges: true, length: 500);
        // A 2000 straight with 500 sections becomes four 500 pieces.
        HostSession.Run(database, "2DRECTSTRAIGHT", "400", "200", "2000", "0,0", "10,0", "2DSETTINGS");
        double[] divided = Ducts(database).Select(duct => duct.Length).ToArray();

        (bool Flanges, decimal Length) shown = default;
        HostSession.Dialogs = form =>
        {
            // Captured when the dialog reopens, so it shows the flange and length values stored by
            // the first run.
            shown = (All(form).OfType<CheckBox>().Single(box => box.AccessibleName == "Flange").Checked, All(form).OfType<NumericUpDown>().Single().Value);
            return General(form, flanges: true, length: 1000);
        };
        HostSession.Run(database, "2DSETTINGS");

        Assert.Equal(new[] { 500.0, 500.0, 500.0, 500.0 }, divided);
        Assert.Equal((true, 500m), shown);
        // A new section length rejoins the sections cut at the old one before dividing again.
        Assert.Equal(new[] { 1000.0, 1000.0 }, Ducts(database).Select(duct => duct.Length).OrderBy(length => length));
    }

    [Fact]
    public void FittingSettingsSetTheNextElbowsBendRadius()
    {
        var database = new Database(true, true);
        HostSession.Dialogs = form =>
        {
            if (form is not FittingSettingsForm)
                return DialogResult.Cancel;
            // Per the message and the radius checked below, index 3 of the circular list is ratio
            // 1.5.
            All(form).OfType<ComboBox>().Single(box => box.Parent.Controls[0].Text == "Circular bend ratio").SelectedIndex = 3;
            return DialogResult.OK;
        };
        string output = HostSession.Run(database, "2DFITTINGSETTINGS", "2DCIRCELBOW", "200", "0,-2000", "0,0", "2000,0");

        Assert.Contains("Fitting settings updated: rectangular 1.0, circular 1.5", output);
        // Radius 300 = 1.5 × diameter 200.
        Assert.Equal(300, HostSession.Entities<Arc>(database).Single().Radius, 6);
        Assert.Equal(1.5, DrawingSettingsStore.ReadFittingSettings(database).CircularElbowRatio);
    }

    [Fact]
    public void DuctLayersDialogAddsALayerThatBecomesTheCurrentService()
    {
        var database = new Database(true, true);
        HostSession.Dialogs = form =>
        {
            if (form is not DuctLayerManagerForm)
                return DialogResult.Cancel;
            form.Show();
            List<Control> controls = All(form).ToList();
            controls.OfType<Button>().Single(button => button.Text == "Add").PerformClick();
            // The new row's name box is the only text box inside a TableLayoutPanel; the numeric
            // box sets the layer's colour index.
            controls.OfType<TextBox>().Single(box => box.Parent is TableLayoutPanel).Text = "Kitchen";
            controls.OfType<NumericUpDown>().Single().Value = 3;
            controls.OfType<Button>().Single(button => button.Text == "Ok").PerformClick();
            return form.DialogResult;
        };
        Assert.Contains("Duct layers updated.", HostSession.Run(database, "2DDUCTLAYERS"));
        // The two empty answers to 2DSETSERVICE keep what the dialog left. The new layer becomes
        // the current service, so the straight lands on 2DUCT_KITCHEN.
        string output = HostSession.Run(database, "2DCIRCSTRAIGHT", "200", "1000", "0,0", "10,0", "2DSETSERVICE", "", "");

        Assert.Contains("Duct layers: Supply, Return, Extract, Fresh, Existing, Kitchen", output);
        Assert.Equal("2DUCT_KITCHEN", HostSession.Entities<Polyline>(database).Single().Layer);
        using var transaction = database.TransactionManager.StartTransaction();
        var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        // Colour index 3 comes from the numeric box set in the dialog.
        Assert.Equal(3, ((LayerTableRecord)transaction.GetObject(layers["2DUCT_KITCHEN"], OpenMode.ForRead)).Color.ColorIndex);
    }

    [Fact]
    public void PaletteDrawButtonSavesItsFieldsAndRunsTheRouteCommand()
    {
        var database = new Database(true, true);
        bool clicked = false;
        // Idle fires many times, so the flag makes the fields get set and Draw get clicked only
        // once. The fields are keyed by each row's label text.
        EventHandler click = (_, _) =>
        {
            // The palette is a window of its own; its button is clicked once it is open.
            Form? palette = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().Name == "PaletteSet" && form.Visible);
            if (palette is null || clicked)
                return;
            clicked = true;
            Dictionary<string, Control> fields = All(palette).OfType<TableLayoutPanel>().ToDictionary(panel => panel.Controls[0].Text, panel => panel.Controls[1]);
            fields["Circular diameter"].Text = "250";
            ((ComboBox)fields["Shape"]).SelectedItem = "Circular";
            ((ComboBox)fields["Duct Layer"]).SelectedItem = "Return";
            All(palette).OfType<Button>().Single(button => button.Text == "Draw").PerformClick();
        };
        // The handler is removed in finally so no later test's idle events run it.
        AcApplication.Idle += click;
        string output;
        try
        {
            // After Draw starts 2DROUTE, the route takes 0,0 and 2000,0 and the empty answers end
            // it.
            output = HostSession.Run(database, "2DPANEL", "0,0", "2000,0", "", "");
        }
        finally
        {
            AcApplication.Idle -= click;
        }

        Assert.Contains("Command: 2DROUTE", output);
        Metadata.DuctMetadata duct = Ducts(database).Single();
        Assert.Equal(("Circular", 250.0, 2000.0, "Return"), (duct.Shape.ToString(), duct.Diameter, duct.Length, duct.Service));

        // Shown again in another drawing, the palette holds that drawing's settings.
        HostSession.Run(new Database(true, true), "2DSETCIRC 400 1500", "2DSETSERVICE Extract", "2DPANEL");
        // A single palette form exists, so showing the palette again reuses it with the active
        // drawing's settings.
        Form palette = Application.OpenForms.Cast<Form>().Single(form => form.GetType().Name == "PaletteSet");
        Dictionary<string, Control> fields = All(palette).OfType<TableLayoutPanel>().ToDictionary(panel => panel.Controls[0].Text, panel => panel.Controls[1]);
        Assert.Equal(("400", "1500", "Extract"), (fields["Circular diameter"].Text, fields["Preview length"].Text, fields["Duct Layer"].Text));
    }

    [Fact]
    public void PromptsUseTheWorkingUnitWhileGeometryKeepsTheDrawingsFirstUnit()
    {
        var database = new Database(true, true);
        var units = new Queue<string>(new[] { "cm", "in" });
        // The first settings dialog gets cm, the second in.
        HostSession.Dialogs = form => form is GeneralSettingsForm ? General(form, unit: units.Dequeue()) : DialogResult.Cancel;
        // Centimetres first: the drawing's geometry unit; then inches for prompts and display.
        string output = HostSession.Run(database, "2DSETTINGS", "2DSETTINGS", "2DCIRCSTRAIGHT", "10", "100", "0,0", "1,0");

        Assert.Contains("units: Inches (in).", output);
        Assert.Contains("Diameter (in) <", output);
        Metadata.DuctMetadata duct = Ducts(database).Single();
        Assert.Equal((254.0, 2540.0), (Math.Round(duct.Diameter, 6), Math.Round(duct.Length, 6)));
        Line centerline = HostSession.Entities<Line>(database).Single();
        Assert.Equal(254.0, centerline.Length, 6);
        Assert.Equal(2 * (254.0 + 25.4), HostSession.Entities<Polyline>(database).Single().Length, 6);
        // The metre scale turns 250 mm into 0.25.
        Assert.Equal(0.25, DrawingUnitConverter.Scale(DrawingUnit.Meters) * 250, 12);
    }

    [Fact]
    public void RouteLengthsAreStoredInMillimetresInACentimetreDrawing()
    {
        var database = new Database(true, true);
        HostSession.Dialogs = form => General(form, unit: "cm");
        // Diameter 25 cm is 250 mm. Each 300 cm leg loses 250 mm to the elbow: 3000 - 250 = 2750.
        // The elbow's 392.7 is π / 2 × 250, a centreline radius of 250 mm. The total is 2750 +
        // 392.7 + 2750 = 5892.7.
        string output = HostSession.Run(database, "2DSETTINGS", "2DCIRCROUTE", "25", "0,0", "300,0", "300,300", "", "2DLISTDUCTS");

        Assert.Equal(new[] { 2750.0, 392.7, 2750.0 }, Ducts(database).Select(duct => Math.Round(duct.Length, 2)));
        Assert.Contains("circular: 3 (5892.7)", output);
    }

    [Fact]
    public void SlicesBranchesAndGripStretchesStoreMillimetresInACentimetreDrawing()
    {
        var database = new Database(true, true);
        HostSession.Dialogs = form => General(form, unit: "cm");
        // Every size and length is entered in cm, yet the schedule totals are in millimetres: for
        // example, the 300 cm rectangular straight totals 3000.
        string output = HostSession.Run(database, "2DSETTINGS",
            "2DCIRCSTRAIGHT", "25", "200", "0,0", "1,0", "2DSLICE", "120,12.5", "120,0",
            "2DRECTSTRAIGHT", "60", "30", "300", "0,300", "1,300", "2DSETRECT", "30", "20", "100", "2DBRANCH", "150,330", "150,450", "",
            "2DCIRCSTRAIGHT", "25", "200", "0,-300", "1,-300", "2DENABLEGRIPS", "GRIPEDIT", "100,-287.5", "200,-300", "300,-300", "2DSCHEDULE");

        // 1050 + 300 + 650 from the slice and 3000 from the stretch; 1215 + 570 + 1215 from the tee.
        Assert.Contains("Circular DIA 250: 4 segment(s), 5000 total length", output);
        Assert.Contains("Rectangular 600x300: 3 segment(s), 3000 total length", output);
    }

    [Fact]
    public void LabelAllLeavesTheSameDuctsUnlabelledInACentimetreDrawingAsInMillimetres()
    {
        var database = new Database(true, true);
        HostSession.Dialogs = form => General(form, flanges: true, length: 1000, unit: "cm");
        string output = HostSession.Run(database, "2DSETTINGS",
            "2DCIRCSTRAIGHT", "25", "15", "0,-300", "1,-300", "2DCIRCSTRAIGHT", "25", "300", "100,-300", "101,-300",
            "2DCIRCSTRAIGHT", "25", "100", "0,0", "1,0", "2DCIRCSTRAIGHT", "25", "25", "100,0", "100,1", "2DCIRCSTRAIGHT", "25", "100", "100,25", "101,25",
            "2DRECTSTRAIGHT", "60", "30", "200", "0,800", "1,800", "2DSETTINGS", "2DLABELALL");

        // The 15 cm duct is too short for its label, the 25 cm middle piece is suppressed, and the two flange sections share one label.
        Assert.Contains("Created 4 duct label(s)", output);
        // The 60 x 30 cm duct is labelled in millimetres as 600x300, placed at the given point in
        // drawing units.
        Assert.Contains(HostSession.Entities<DBText>(database), text => text.TextString == "600x300" && text.Position.DistanceTo(new Point3d(33.2, 796, 0)) < 1e-6);
    }

    [Fact]
    public void ElbowRadiusFollowsTheDiameterInAMetreDrawing()
    {
        var database = new Database(true, true);
        HostSession.Dialogs = form => General(form, unit: "m");
        HostSession.Run(database, "2DSETTINGS", "2DCIRCELBOW", "0.3", "0,0", "2,0", "2,2");

        // A 0.3 m diameter gives a 0.3 m radius, one diameter.
        Assert.Equal(0.3, HostSession.Entities<Arc>(database).Single().Radius, 6);
    }

    [Fact]
    public void ContinueRunsTheEnteredLengthInTheDrawingsUnit()
    {
        var database = new Database(true, true);
        HostSession.Dialogs = form => General(form, unit: "cm");
        HostSession.Run(database, "2DSETTINGS", "2DCIRCSTRAIGHT", "25", "150", "0,0", "1,0", "2DCONTINUE", "100,12", "100");

        // 100 cm continues the 150 cm duct to x = 250 cm; the entered length is kept in millimetres, as the straight's is.
        Metadata.DuctMetadata next = Ducts(database)[1];
        // The new duct starts at the old end, 150 cm, and runs 100 cm to 250 cm. Its length is
        // stored as 1000 mm.
        Assert.Equal((150.0, 250.0, 1000.0), (next.Start.X, Math.Round(next.End.X, 6), Math.Round(next.Length, 6)));
    }

    /// <summary>
    /// Cancel for any other form lets this serve as the whole dialog handler. The unit is chosen by
    /// the item text containing "(unit)".
    /// </summary>
    private static DialogResult General(Form form, bool flanges = false, decimal length = 1200, string unit = "mm")
    {
        if (form is not GeneralSettingsForm)
            return DialogResult.Cancel;
        List<Control> controls = All(form).ToList();
        ComboBox units = controls.OfType<ComboBox>().Single();
        units.SelectedIndex = units.Items.Cast<object>().ToList().FindIndex(item => item.ToString()!.Contains($"({unit})"));
        controls.OfType<CheckBox>().Single(box => box.AccessibleName == "Flange").Checked = flanges;
        controls.OfType<NumericUpDown>().Single().Value = length;
        return DialogResult.OK;
    }
}
