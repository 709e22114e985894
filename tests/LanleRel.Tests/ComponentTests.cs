/*
 * Tests that drive the component commands end to end. Most tests build a drawing in memory with
 * DrawingWith, which places a component through ComponentLibrary.TryInsert. Each test then sets
 * the static HostSession.Dialogs hook to a callback that works the command's form as a user would,
 * and runs a command script through HostSession.Run. The checks cover the printed output, plus the
 * block reference and its metadata read back through Read. The last test checks the fallback to
 * the built-in components when the symbol drawing cannot be read.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanleRel.AutoCAD;
using Xunit;
using static LanleRel.Tests.HostSession;

namespace LanleRel.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, which matters here because every test
/// overwrites the static HostSession.Dialogs hook before running its script.
/// </summary>
[Collection("Host")]
public class ComponentTests
{
    /// <summary>
    /// A 600 x 600 rectangular supply diffuser with a plenum box, placed by several tests. The copy
    /// test derives a variant without the box using a with expression.
    /// </summary>
    private static readonly ComponentProperties Diffuser = new("WELRINEX_COMP_4WAY_DIFFUSER_RECT", "4-way diffuser rectangular", "Diffusers", "Supply", 600, 600, "Rectangular", false, IncludePlenumBox: true);

    /// <summary>
    /// Finds the first Button among the controls All returns whose Text matches exactly and clicks
    /// it. First throws when no such button exists, so a renamed button fails the test rather than
    /// being skipped.
    /// </summary>
    private static void Click(Form form, string text) => All(form).OfType<Button>().First(button => button.Text == text).PerformClick();

    /// <summary>A drawing holding one component, inserted by the library as the commands do.</summary>
    private static (Database Database, ObjectId Id) DrawingWith(ComponentProperties properties, Point3d at)
    {
        // The (true, true) constructor gives a default drawing with no document attached, so no
        // editor window is needed.
        var database = new Database(true, true);
        // The library's message is the assertion text, so a refused insert reports its reason.
        Assert.True(ComponentLibrary.TryInsert(database, properties, at, 0, out ObjectId id, out string message), message);
        return (database, id);
    }

    /// <summary>
    /// Opens the reference in its own short transaction, requires component metadata on it and
    /// passes both to the selector. The callers copy out values such as sizes, names and positions,
    /// because the transaction ends when Read returns.
    /// </summary>
    private static T Read<T>(Database database, ObjectId id, Func<BlockReference, ComponentProperties, T> read)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        var reference = (BlockReference)transaction.GetObject(id, OpenMode.ForRead);
        Assert.True(ComponentMetadata.TryRead(reference, out ComponentProperties? properties));
        // The null-forgiving operator is sound here because the assertion above fails before a
        // null could reach the selector.
        return read(reference, properties!);
    }

    [Fact]
    public void ComponentsDialogInsertsTheChosenBuiltInAtTheTypedPointAndRotation()
    {
        var database = new Database(true, true);
        string[] listed = [];
        int previewPixels = 0;
        // The dialog hook replaces the modal display: it shows the form so its controls exist,
        // drives them, and returns the form's DialogResult as if the user had closed it.
        HostSession.Dialogs = form =>
        {
            form.Show();
            // The category button narrows the list to grilles; the two entries it leaves are
            // checked after the run.
            Click(form, "Grilles");
            var list = All(form).OfType<ListBox>().Single();
            listed = list.Items.Cast<ComponentDefinition>().Select(item => item.DisplayName).ToArray();
            list.SelectedIndex = 0;
            // The boxes are taken in form order as width, height and airflow, which is how the
            // stored properties come out: 1200, 250 and 300.
            TextBox[] boxes = All(form).OfType<TextBox>().ToArray();
            boxes[0].Text = "1200";
            boxes[1].Text = "250";
            boxes[2].Text = "300";
            All(form).OfType<ComponentInsertionPointSelector>().Single().SelectedAnchor = ComponentInsertionAnchor.Top;
            // The preview panel is located by its runtime type name rather than by a typed query.
            Control preview = All(form).Single(control => control.GetType().Name == "ComponentPreviewPanel");
            using var bitmap = new Bitmap(preview.Width, preview.Height);
            preview.DrawToBitmap(bitmap, new Rectangle(0, 0, preview.Width, preview.Height));
            // Counts the pixels drawn in exactly magenta, the default component colour, and the
            // test later requires more than 1000 of them.
            for (int x = 0; x < bitmap.Width; x++)
                for (int y = 0; y < bitmap.Height; y++)
                    previewPixels += bitmap.GetPixel(x, y).ToArgb() == Color.Magenta.ToArgb() ? 1 : 0;
            Click(form, "Insert");
            return form.DialogResult;
        };
        // The script answers the insertion prompt with the LeftRotate keyword, then the point. The
        // command prompts again after inserting, and *Cancel* ends it there.
        string output = HostSession.Run(database, "2DCOMPONENTS", "LeftRotate", "1000,500", "*Cancel*");

        Assert.Contains("Component insertion point (Top) or [RightRotate/LeftRotate]", output);
        Assert.Contains("Inserted component Linear grill.", output);
        Assert.Equal(new[] { "Linear grill", "Return/Exhaust grille" }, listed);
        Assert.True(previewPixels > 1000, $"preview drew {previewPixels} pixels of the component colour");
        BlockReference reference = HostSession.Entities<BlockReference>(database).Single();
        // LeftRotate gives a counter-clockwise quarter turn, π/2.
        Assert.Equal(Math.PI / 2, reference.Rotation, 9);
        Assert.Equal("2DUCT_SUPPLY", reference.Layer);
        Assert.True(ComponentMetadata.TryRead(reference, out ComponentProperties? properties));
        Assert.Equal(("WELRINEX_COMP_LINEAR_GRILLE", "Supply", 1200.0, 250.0, (double?)300), (properties!.BlockName, properties.Service, properties.Width, properties.Height, properties.AirflowCubicMetersPerHour));
        // The block is the sketch turned a quarter left, its body's top edge (arrows left out) at the picked point.
        ComponentSketch sketch = ComponentSketch.Create(properties);
        // A quarter turn left maps local (x, y) to (−y, x). The body's top edge point (0, 125)
        // therefore sits 125 to the left of the insertion point, which is why the block is placed
        // at 1000 + 125 for that edge to fall on the picked 1000,500.
        Assert.Equal(new Point3d(1000 + 250 / 2, 500, 0), reference.Position);
        Assert.True(sketch.Bounds.MaxY > 250 / 2);
        (double x, double y, ComponentSketchBounds drawn) = (reference.Position.X, reference.Position.Y, sketch.Bounds);
        Extents3d extents = reference.GeometricExtents;
        // By the same mapping, world minimum X comes from local MaxY, minimum Y from MinX, maximum
        // X from MinY and maximum Y from MaxX. Values are rounded to 6 places to absorb rounding
        // from the rotation.
        Assert.Equal(new[] { x - drawn.MaxY, y + drawn.MinX, x - drawn.MinY, y + drawn.MaxX },
            new[] { extents.MinPoint.X, extents.MinPoint.Y, extents.MaxPoint.X, extents.MaxPoint.Y }.Select(value => Math.Round(value, 6)));
    }

    [Fact]
    public void EditComponentOpensOnThePickedComponentAndWritesTheChangesBack()
    {
        (Database database, ObjectId id) = DrawingWith(Diffuser, new Point3d(1000, 2000, 0));
        string[] shown = [];
        HostSession.Dialogs = form =>
        {
            form.Show();
            TextBox[] boxes = All(form).OfType<TextBox>().ToArray();
            // Captures what the form shows before editing, to prove it opened on the picked
            // component's own size and plenum setting.
            shown = [form.Text, boxes[0].Text, boxes[1].Text, All(form).OfType<CheckBox>().Single(box => box.Text == "Include plenum box").Checked.ToString()];
            boxes[0].Text = "500";
            boxes[1].Text = "400";
            Click(form, "Update");
            return form.DialogResult;
        };
        // The pick 1300,2000 is 300 right of the insertion point, half the diffuser's 600 width.
        string output = HostSession.Run(database, "2DEDITCOMPONENT", "1300,2000");

        Assert.Contains("Updated component 4-way diffuser rectangular.", output);
        Assert.Equal(new[] { "Edit Component", "600", "600", "True" }, shown);
        // The edit changes the existing reference in place: the drawing still holds exactly one
        // block, with the same ObjectId.
        Assert.Equal(id, HostSession.Entities<BlockReference>(database).Single().ObjectId);
        Assert.Equal((500.0, 400.0, true, new Point3d(1000, 2000, 0)), Read(database, id, (reference, properties) => (properties.Width, properties.Height, properties.IncludePlenumBox, reference.Position)));
        // The block name carries the new size, so the component was redrawn at 500 x 400, not just
        // re-labelled.
        Assert.Contains("_500_400_", Read(database, id, (reference, _) => reference.Name));
    }

    [Fact]
    public void EditingAWallDamperWithoutChangesKeepsItsMounting()
    {
        (Database database, ObjectId id) = DrawingWith(new ComponentProperties("WELRINEX_COMP_MD", "MD damper", "Dampers", "Supply", 400, 400, "Rectangular", false, MountingType: "Wall"), new Point3d(1000, 2000, 0));
        HostSession.Dialogs = form =>
        {
            form.Show();
            Click(form, "Update");
            return form.DialogResult;
        };
        // The pick is 200 below the insertion point, half the damper's 400 height. The form is
        // confirmed untouched, so only the stored mounting can be lost.
        string output = HostSession.Run(database, "2DEDITCOMPONENT", "1000,1800");

        Assert.Contains("Updated component MD damper.", output);
        Assert.Equal("Wall", Read(database, id, (_, properties) => properties.MountingType));
    }

    [Fact]
    public void DoubleClickOnAComponentOpensItsEditor()
    {
        (Database database, _) = DrawingWith(Diffuser, new Point3d(1000, 2000, 0));
        string? opened = null;
        HostSession.Dialogs = form =>
        {
            opened = form.Text;
            // Cancel is returned without showing the form, so nothing changes; only the caption
            // seen is recorded.
            return DialogResult.Cancel;
        };
        string output = HostSession.Run(database, "DBLCLICK 1300,2000");

        Assert.Equal("Edit Component", opened);
        // No selection prompt appears, so the double-clicked object was handed straight to the
        // editor.
        Assert.DoesNotContain("Select welriNex component:", output);
    }

    [Fact]
    public void ComponentColourSettingIsKeptInTheDrawingAndRedrawsTheComponents()
    {
        (Database database, ObjectId id) = DrawingWith(Diffuser, new Point3d(0, 0, 0));
        Color chosen = Color.Empty;
        // The colour button opens the colour picker (its own modal loop); a timer there clicks a swatch, then OK.
        using var picker = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
        picker.Tick += (_, _) =>
        {
            // The timer ticks every 50 ms; until a form captioned "Color" is open it does nothing.
            Form? colours = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "Color");
            if (colours is null)
                return;
            // The timer is disabled before clicking, so a later tick cannot act on the picker
            // again while the click runs.
            picker.Enabled = false;
            // Swatches are located by runtime type name and the 21st is used. Its colour is read
            // through a property found by reflection, then its protected OnClick is invoked so the
            // picker selects it as if clicked.
            Control swatch = All(colours).Where(control => control.GetType().Name == "SmallColorControl").ElementAt(20);
            chosen = (Color)swatch.GetType().GetProperty("InternalColor", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(swatch);
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(swatch, [EventArgs.Empty]);
            Click(colours, "OK");
        };
        HostSession.Dialogs = form =>
        {
            form.Show();
            // The colour button shows the default magenta by its hex value.
            Click(form, "#FF00FF");
            Click(form, "Ok");
            return form.DialogResult;
        };
        string output = HostSession.Run(database, "2DCOMPONENTSETTINGS");

        // Drops the alpha byte so the value compares with the 24-bit RGB the settings store.
        int rgb = chosen.ToArgb() & 0xFFFFFF;
        // The chosen swatch must differ from the default, otherwise the later checks could pass
        // with no change made.
        Assert.NotEqual(ComponentStyle.DefaultColorRgb, rgb);
        Assert.Contains($"Global component color updated to #{rgb:X6}.", output);
        Assert.Equal(rgb, DrawingSettingsStore.ReadComponentColorRgb(database));
        // The reference's block name now holds the token for the new colour, showing the existing
        // component was redrawn.
        Assert.Contains(ComponentStyle.BlockToken(rgb), Read(database, id, (reference, _) => reference.Name));
    }

    [Fact]
    public void CopiedComponentSnapsOntoTheDuctUnlessDuctsAreCopiedWithIt()
    {
        (Database database, _) = DrawingWith(Diffuser with { IncludePlenumBox = false }, new Point3d(1000, 2000, 0));
        // The first copy selects only the diffuser and moves it from 1000,2000 to 2000,40, 40 off
        // the Ø200 duct along y = 0. The second copy also selects the duct at 1500,100 and moves
        // everything by (1500, 40).
        HostSession.Run(database, "2DSETCIRC", "200", "", "2DROUTE", "C", "0,0", "3000,0", "",
            "COPY", "1300,2000", "", "1000,2000", "2000,40",
            "COPY", "1300,2000", "1500,100", "", "1000,2000", "2500,2040");

        // Alone, the copy lands on the duct axis; with the duct in the selection, it keeps the displacement.
        Assert.Equal(new[] { new Point3d(1000, 2000, 0), new Point3d(2000, 0, 0), new Point3d(2500, 2040, 0) },
            HostSession.Entities<BlockReference>(database).Select(reference => reference.Position));
    }

    [Fact]
    public void RouteFromAComponentStartsWithANeckOnItsPlenumThatFitsTheConnection()
    {
        (Database database, _) = DrawingWith(Diffuser, new Point3d(1000, 2000, 0));
        // The Ø700 route from the diffuser is refused and cancelled; the Ø200 route from the same
        // point then runs up to 1000,3500.
        string output = HostSession.Run(database, "2DSETCIRC", "700", "", "2DROUTE", "C", "1000,2000", "*Cancel*",
            "2DSETCIRC", "200", "", "2DROUTE", "1000,2000", "1000,3500", "");

        // The 600 mm diffuser's plenum box reaches 25 mm beyond it: its connection takes up to Ø650.
        Assert.Contains("Cannot connect duct Ø700: the component connection accepts a maximum diameter of Ø650.", output);
        Assert.Contains("Circular duct will start from the component neck.", output);
        // 2325 is 2000 + 600 / 2 + 25 of plenum, where the neck meets the box. Each duct is
        // reduced to its start when that lies below 2400 and otherwise to its end, giving the
        // neck's box end and the straight's far end at the picked 3500.
        Assert.Equal(new[] { (new Point3d(1000, 2325, 0), 200.0), (new Point3d(1000, 3500, 0), 200.0) },
            Ducts(database).OrderBy(duct => duct.Start.Y).Select(duct => (duct.Start.Y < 2400 ? duct.Start : duct.End, duct.Diameter)));
    }

    [Fact]
    public void FlexibleRouteEndsPickedTooNearTheirNeckLeaveNoNeck()
    {
        (Database database, _) = DrawingWith(Diffuser, new Point3d(3000, 0, 0));
        // A Ø200 straight runs from 0,0 to 1000,0 and the diffuser sits at 3000,0. In flexible
        // mode, 1100,0 is picked near the duct end and 3000,450 near the diffuser, and both are
        // refused; the picks that follow land on the connections.
        string output = HostSession.Run(database, "2DCIRCSTRAIGHT 200 1000 0,0 1000,0",
            "2DROUTE", "2000,1000", "F", "1100,0", "1000,0", "3000,450", "3000,0", "");

        Assert.Contains("Pick a flex point farther from the connection neck.", output);
        Assert.Contains("Pick a flex point farther from the component neck.", output);
        // Only the straight and one flexible duct exist, so neither connection got a neck piece.
        Assert.Equal(new[] { "Straight", "Flexible" }, Ducts(database).Select(duct => duct.ComponentKind));
    }

    [Fact]
    public void SketchesGiveTheBodyAndConnectionsTheirConsumersRead()
    {
        // A damper body is the duct size across and size / 2.66 along; its code text lies outside the body.
        ComponentSketch damper = ComponentSketch.Create(new ComponentProperties("WELRINEX_COMP_MD", "MD damper", "Dampers", "Supply", 400, 400, "Rectangular", false));
        ComponentSketchEntity body = damper.Entities.First(entity => entity.Kind == ComponentSketchKind.Rectangle && entity.Style == ComponentSketchStyle.Primary);
        // Worked number: 400 / 2.66 ≈ 150.376 along the axis and 400 across. The X1 + X2 and Y1 +
        // Y2 sums of zero show the body is centred on the insertion point.
        Assert.Equal((Math.Round(400 / 2.66, 9), 400.0, 0.0, 0.0), (Math.Round(body.X2 - body.X1, 9), body.Y2 - body.Y1, body.X1 + body.X2, body.Y1 + body.Y2));
        Assert.Equal(new ComponentSketchBounds(body.X1, body.Y1, body.X2, body.Y2), damper.PhysicalBounds);
        Assert.Contains(damper.Entities, entity => entity.Kind == ComponentSketchKind.Text && entity.Text == "MD");
        // The overall bounds reach past the body because they include the "MD" text.
        Assert.True(damper.Bounds.MaxY > damper.PhysicalBounds.MaxY);

        // A circular component takes its larger side; a plenum box adds 25 mm all round outside the body.
        ComponentSketch round = ComponentSketch.Create(new ComponentProperties("WELRINEX_COMP_4WAY_DIFFUSER_ROUND", "4-way diffuser round", "Diffusers", "Supply", 300, 500, "Circular", false, IncludePlenumBox: true));
        Assert.Equal(new ComponentSketchBounds(-250, -250, 250, 250), round.PhysicalBounds);
        Assert.Equal(new ComponentSketchBounds(-275, -275, 275, 275), round.Bounds);

        // A wall grille's neck (its duct connection) is read back from the block by the airflow calculator.
        var grille = new ComponentProperties("WELRINEX_COMP_LINEAR_GRILLE", "Linear grill", "Grilles", "Supply", 1000, 225, "Rectangular", true, MountingType: "Wall");
        (Database database, ObjectId id) = DrawingWith(grille, new Point3d(0, 0, 0));
        using var transaction = database.TransactionManager.StartTransaction();
        var reference = (BlockReference)transaction.GetObject(id, OpenMode.ForRead);
        // The expected neck point lies 7.5 plus the grille neck length below the insertion point.
        Assert.Equal(new Point3d(0, -7.5 - FittingDefaults.GrilleNeckLength, 0), DuctAirflowCalculator.ReadWallConnection(transaction, reference, 1000));
    }

    [Fact]
    public void AnUnreadableSymbolDrawingLeavesTheBuiltInComponents()
    {
        string path = ComponentLibrary.DefaultLibraryPath;
        // A junk file is written only when none exists, so an existing library file is never
        // overwritten. made and madeFolder record exactly what the finally block must remove.
        bool made = !File.Exists(path);
        bool madeFolder = !Directory.Exists(Path.GetDirectoryName(path));
        if (made)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "not a drawing");
        }
        try
        {
            IReadOnlyList<ComponentDefinition> components = ComponentLibrary.ListComponents(out string message);

            // The message still reports the 23 built-ins before the read failure, and every listed
            // component is a built-in.
            Assert.StartsWith("Loaded 23 built-in component(s). Could not read component DWG: ", message);
            Assert.Equal(23, components.Count);
            Assert.All(components, component => Assert.True(ComponentLibrary.IsBuiltIn(component.BlockName)));
        }
        finally
        {
            if (made)
                File.Delete(path);
            if (madeFolder)
                Directory.Delete(Path.GetDirectoryName(path)!);
        }
    }
}
