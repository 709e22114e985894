/*
 * Tests that drive the plug-in's duct-editing commands through the host command line and then
 * check the resulting drawing. Each test builds an empty in-memory drawing and passes
 * HostSession.Run the commands and prompt answers as a user would type them. An empty string ends
 * a prompt, and a string with spaces is split where the spaces act as Enter. Afterwards the test
 * reads back model-space entities and their duct metadata through the HostSession helpers. The
 * tests share the host's single application state, so the Host collection runs them one at a time.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanleRel.AutoCAD;
using Xunit;
using static LanleRel.Tests.HostSession;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LanleRel.Tests;

/// <summary>Editing drawn ducts: resize, dimensions dialog, slice, delete downstream, connectors, grips.</summary>
[Collection("Host")]
public class EditingTests
{
    // A round duct of 200 from 0,0 to 1000,0 (its outline edge at y = 100, the centreline on y = 0).
    private static readonly string[] RoundStraight = ["2DCIRCSTRAIGHT", "200", "1000", "0,0", "1000,0"];

    [Fact]
    public void EditDuctResizesTheRunThroughItsElbowWithLabelAndCentrelines()
    {
        // A default drawing with no document attached, so each test starts from an empty model
        // space.
        var db = new Database(true, true);
        // 500,100 lies on the outline edge of the first straight, so the same point picks it for
        // both labelling and resizing.
        string output = HostSession.Run(db, "2DCIRCROUTE", "200", "0,0", "2000,0", "2000,2000", "",
            "2DLABELDUCT", "500,100", "", "2DEDITDUCT", "500,100", "300");

        // Two straights and one elbow make three contours, so the resize runs through the whole
        // route rather than just the picked piece.
        Assert.Contains("Updated 3 duct/fitting contour(s).", output);
        // The elbow grows about its tangent corner; the straights slide their joined ends along their axes.
        Assert.Equal(new[] { "Straight 300 (0,0,0)-(1700,0,0)", "Elbow 300 (1700,0,0)-(2000,300,0)", "Straight 300 (2000,300,0)-(2000,2000,0)" },
            Ducts(db).Select(duct => $"{duct.ComponentKind} {duct.Diameter} {duct.Start}-{duct.End}"));
        // Each centreline is refitted to its own piece's new ends. None is left at the old 200
        // geometry.
        Assert.Equal(new[] { "(0,0,0)-(1700,0,0)", "(1700,0,0)-(2000,300,0)", "(2000,300,0)-(2000,2000,0)" },
            HostSession.Entities<Curve>(db).Where(curve => curve.Layer == "2DUCT_CENTERLINE").Select(curve => $"{curve.StartPoint}-{curve.EndPoint}"));
        DBText label = Assert.Single(HostSession.Entities<DBText>(db));
        // %%c is the host's diameter-symbol code. 850 is the midpoint of the shortened first
        // straight, (0 + 1700) / 2.
        Assert.Equal(("%%c300", new Point3d(850, 0, 0)), (label.TextString, label.AlignmentPoint));
    }

    [Fact]
    public void EditDuctRefusesRunsItCannotResizeAndLeavesThemUnchanged()
    {
        var db = new Database(true, true);
        // The wye is placed near the far end of the first straight, and the second straight stands
        // on its outlet. Picking that straight's edge (1250 + 100, 800) then reaches a run that
        // contains the wye.
        string output = HostSession.Run(db, [.. RoundStraight, "2DYPSILON", "990,100", "2DCIRCSTRAIGHT", "200", "1000", "1250,300", "1250,1300",
            "2DEDITDUCT", "1350,800", "300", "2DEDITDUCT", "500,0",
            // Two bends 80 apart leave no straight between them at a larger size.
            "2DCIRCROUTE", "250", "0,5000", "2000,5000", "2000,5500", "3000,5500", "", "2DEDITDUCT", "500,5125", "400"]);

        Assert.Contains("Could not resize the duct run: This run connects to a multi-outlet branch. Resize that fitting and its connection manually.", output);
        Assert.Contains("\nSelect a welriNex duct, flexible duct or elbow.", output);
        Assert.Contains("Could not resize the duct run: There is not enough straight duct between the bends for this size; nothing was changed.", output);
        Assert.DoesNotContain("Updated", output);
        // Every straight keeps its drawn size: 200 for the ones below y = 5000 and 250 for the
        // route. This shows that both refusals left the geometry untouched.
        Assert.All(Ducts(db).Where(duct => duct.ComponentKind == "Straight"), duct => Assert.Equal(duct.Start.Y < 5000 ? 200 : 250, duct.Diameter));
    }

    [Fact]
    public void DimensionsDialogOpensOnDoubleClickAndItsOkAppliesTheSize()
    {
        var db = new Database(true, true);
        var shown = new List<string>();
        // Records the type name of every dialog shown, and cancels any dialog that is not the
        // dimensions form.
        HostSession.Dialogs = form =>
        {
            shown.Add(form.GetType().Name);
            if (form is not DuctDimensionsForm)
                return DialogResult.Cancel;
            // The first numeric box of the form is taken to be the size field. Setting it to 300
            // is what the OK then applies.
            All(form).OfType<NumericUpDown>().First().Value = 300;
            // The second dialog (2DRESIZEDUCT) is cancelled and leaves the size alone.
            return shown.Count(name => name == nameof(DuctDimensionsForm)) == 1 ? DialogResult.OK : DialogResult.Cancel;
        };
        // The double-click opens the dialog once. The rerun has no new double-click behind it.
        // 2DRESIZEDUCT picks at y = 150, which is the edge of the already-resized 300 duct.
        string output = HostSession.Run(db, [.. RoundStraight, "DBLCLICK 500,100", "2DDUCTDIMENSIONSDIALOG", "2DRESIZEDUCT", "500,150"]);

        // A rerun of 2DDUCTDIMENSIONSDIALOG without a new double-click opens nothing.
        Assert.Equal(2, shown.Count(name => name == nameof(DuctDimensionsForm)));
        // Carriage returns are dropped so the match does not depend on line endings. The update
        // directly follows the dialog command, so the OK applied the size.
        Assert.Contains("Command: 2DDUCTDIMENSIONSDIALOG\nUpdated 1 duct/fitting contour(s).", output.Replace("\r", ""));
        Assert.Equal(300, Assert.Single(Ducts(db)).Diameter);
        // The outline's first vertex sits at half the new size above the axis: 300 / 2 = 150.
        Assert.Equal(new Point3d(0, 150, 0), Assert.Single(HostSession.Entities<Polyline>(db)).GetPoint3dAt(0));
    }

    [Fact]
    public void RibbonFieldEditQueuesApplyDuctSizeForTheEditedSideOnly()
    {
        var db = new Database(true, true);
        bool queued = false;
        // Runs on each host idle. The queued flag makes sure only one ribbon edit is queued,
        // however many idles follow.
        void EditWidth(object? sender, EventArgs e)
        {
            // The ribbon's Width box is edited while the duct is selected (picked at the command prompt).
            if (!queued && AcApplication.DocumentManager.MdiActiveDocument.Editor.SelectImplied().Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                queued = DuctDimensionCommands.QueueRibbonEdit("Width", 500);
        }
        // The handler is attached before Run, because the pick and the idle both happen inside the
        // session.
        AcApplication.Idle += EditWidth;
        string output;
        try
        {
            // 500,200 is typed at the command prompt. It falls on the edge of the 400-wide duct
            // (half width 200), which selects it as an implied selection.
            output = HostSession.Run(db, "2DRECTSTRAIGHT", "400", "200", "1000", "0,0", "1000,0", "500,200");
        }
        finally
        {
            // Detached even if Run throws, because the host's idle event outlives this test and
            // would otherwise fire in later ones.
            AcApplication.Idle -= EditWidth;
        }

        Assert.Contains("Command: 2DAPPLYDUCTSIZE", output);
        Metadata.DuctMetadata duct = Assert.Single(Ducts(db));
        // Only the edited Width changes, 400 to 500. The height keeps its 200.
        Assert.Equal((500d, 200d), (duct.Width, duct.Height));
    }

    [Fact]
    public void SliceSplitsAStraightAroundATransitionThatStopsALaterResize()
    {
        var db = new Database(true, true);
        // The cut at 500,0 centres a 300 transition zone there, giving 350 to 650. The resize then
        // picks the left straight at 100,100.
        string output = HostSession.Run(db, [.. RoundStraight, "2DSLICE", "500,100", "500,0", "2DEDITDUCT", "100,100", "300"]);

        Assert.Contains("Duct sliced with a 300 mm transition zone.", output);
        // The resize reaches the left straight and the transition's near end (now 300), but stops
        // at the transition. The right straight keeps 200.
        Assert.Equal(new[]
        {
            "Straight 300>300 (0,0,0)-(350,0,0)",
            "Transition 300>200 (350,0,0)-(650,0,0)",
            "Straight 200>200 (650,0,0)-(1000,0,0)",
        }, Ducts(db).Select(duct => $"{duct.ComponentKind} {duct.Diameter}>{duct.EndDiameter} {duct.Start}-{duct.End}"));
        // The pieces made by the slice carry the service of the straight they were cut from.
        Assert.All(Ducts(db), duct => Assert.Equal("Supply", duct.Service));
        // One centreline for each of the three pieces.
        Assert.Equal(3, HostSession.Entities<Line>(db).Count(line => line.Layer == "2DUCT_CENTERLINE"));
    }

    [Fact]
    public void SliceRefusesElbowsAndPicksTooNearAnEnd()
    {
        var db = new Database(true, true);
        // 1800,300 picks the elbow, which is refused. The second slice picks the first straight at
        // its edge (half width 200). That straight ends at 1600 on this route, so cutting at 1500
        // leaves only 100 past the cut.
        string output = HostSession.Run(db, "2DRECTROUTE", "400", "200", "0,0", "2000,0", "2000,2000", "", "2DSLICE", "1800,300", "2DSLICE", "500,200", "1500,0");

        Assert.Contains("\nSelect a straight rectangular or circular welriNex duct.", output);
        Assert.Contains("Could not slice the duct: Pick farther from the duct end so the transition fits on both sides.", output);
        // Both refusals leave the route as drawn: two straights and an elbow.
        Assert.Equal(3, Ducts(db).Count);
    }

    [Fact]
    public void DeleteDownstreamErasesThePickedElementAndWhatFollowsIt()
    {
        var db = new Database(true, true);
        // The first delete is answered with an empty line, which takes the default No. The second
        // repeats the same pick and answers Yes.
        string output = HostSession.Run(db, "2DRECTROUTE", "400", "200", "0,0", "2000,0", "2000,2000", "",
            "2DDELETEDOWNSTREAM", "1800,300", "", "2DDELETEDOWNSTREAM", "1800,300", "Yes");

        // The prompt is followed straight by the next command prompt, so the No answer deleted
        // nothing.
        Assert.Contains("Delete 2 connected duct/component(s) downstream from the selected duct? [Yes/No] <No>: \nCommand:", output.Replace("\r", ""));
        Assert.Contains("Deleted 2 duct/component(s). Use Undo to restore them.", output);
        Metadata.DuctMetadata left = Assert.Single(Ducts(db));
        // The picked elbow and the straight after it are gone. Only the first straight remains,
        // ending at 1600.
        Assert.Equal(("Straight", new Point3d(1600, 0, 0)), (left.ComponentKind, left.End));
    }

    [Fact]
    public void DeleteDownstreamTakesTheErasedDuctsCentrelinesAndLabels()
    {
        var db = new Database(true, true);
        // Four 1000 straights are chained end to end, each continued from a pick on the previous
        // one's edge (radius 125). The delete picks the second straight.
        string output = HostSession.Run(db, "2DCIRCSTRAIGHT 250 1000 0,0 1,0", "2DCONTINUE 900,125 1000", "2DCONTINUE 1900,125 1000",
            "2DCONTINUE 2900,125 1000", "2DLABELALL", "2DDELETEDOWNSTREAM 1500,125 Yes");

        Assert.Contains("Deleted 3 duct/component(s).", output);
        // Only the centreline of the first straight survives. Likewise, one label remains out of
        // the four.
        Assert.Equal(new[] { "(0,0,0)-(1000,0,0)" }, HostSession.Entities<Line>(db).Where(line => line.Layer == "2DUCT_CENTERLINE").Select(line => $"{line.StartPoint}-{line.EndPoint}"));
        Assert.Single(HostSession.Entities<Entity>(db), entity => entity is DBText or MText);
    }

    [Fact]
    public void CopyOfADuctMovesItsStoredEndsSoReportsCountIt()
    {
        var db = new Database(true, true);
        // COPY ends its selection with an empty line, then copies 0,0 to 0,6000.
        string output = HostSession.Run(db, [.. RoundStraight, "COPY 500,100", "", "0,0", "0,6000", "2DLISTDUCTS"]);

        // Two 1000 straights total 2000. The copy is counted because its stored ends moved with
        // it.
        Assert.Contains("2Duct ducts: 2, circular: 2 (2000)", output);
        Assert.Equal(new Point3d(0, 6000, 0), Ducts(db)[1].Start);
    }

    [Fact]
    public void ConnectorMarkersAppearAtDuctEndsAndAreCleared()
    {
        var db = new Database(true, true);
        // Markers are placed at each end of the picked straight.
        string output = HostSession.Run(db, [.. RoundStraight, "2DSHOWCONNS", "500,100"]);
        Assert.Contains("Created 2 connector marker(s).", output);
        Assert.Equal(new[] { new Point3d(0, 0, 0), new Point3d(1000, 0, 0) }, Markers(db));

        // Toggling off and on again, then showing all connections, leaves four markers before the
        // label is added and the cleanup runs.
        output = HostSession.Run(db, "2DTOGGLECONNS", "2DTOGGLECONNS", "2DSHOWALLCONNS", "2DLABELDUCT", "500,100", "", "2DCLEARMARKERS");
        Assert.Contains("Connections OFF. Removed 2 connector marker(s).", output);
        Assert.Contains("Connections ON. Created 2 connector marker(s).", output);
        // The clean-up removes the four markers and the size label, not the duct.
        Assert.Contains("Removed 5 generated marker/label/fitting object(s).", output);
        Assert.Empty(Markers(db));
        // The cleanup leaves the duct itself in place.
        Assert.Single(Ducts(db));
    }

    [Fact]
    public void GripsStretchAStraightAlongItsAxisAndMoveKeepsItsStoredEnds()
    {
        var db = new Database(true, true);
        // The end grip at 1000,0 is dragged to 1500,300. Only the along-axis part of the drag is
        // kept, so the end moves to 1500,0.
        HostSession.Run(db, [.. RoundStraight, "2DLABELDUCT", "500,100", "",
            "2DENABLEGRIPS", "GRIPEDIT", "500,100", "1000,0", "1500,300",
            // Dragging the end back past the start is refused.
            "GRIPEDIT", "500,100", "1500,0", "-200,0", "MOVE", "500,100", "", "0,0", "0,500"]);

        Metadata.DuctMetadata duct = Assert.Single(Ducts(db));
        // The later MOVE shifts the stored ends by 0,500, and the stored length follows the
        // stretch to 1500.
        Assert.Equal((new Point3d(0, 500, 0), new Point3d(1500, 500, 0), 1500d), (duct.Start, duct.End, duct.Length));
        // Vertex 1 is the outline's far top corner: x = 1500 and y = 500 + 100.
        Assert.Equal(new Point3d(1500, 600, 0), Assert.Single(HostSession.Entities<Polyline>(db)).GetPoint3dAt(1));
        // The centreline and label followed the stretch (MOVE took the outline only).
        Assert.Equal(new Point3d(1500, 0, 0), Assert.Single(HostSession.Entities<Line>(db)).EndPoint);
        // The label sits at the midpoint of the stretched straight, 1500 / 2 = 750. It stays at y
        // = 0 because MOVE took only the outline.
        Assert.Equal(new Point3d(750, 0, 0), Assert.Single(HostSession.Entities<DBText>(db)).AlignmentPoint);

        // With the custom grips off, dragging the outline's corner grip moves just that vertex of
        // the polyline.
        HostSession.Run(db, "2DDISABLEGRIPS", "GRIPEDIT", "100,600", "0,600", "0,700");
        Assert.Equal(new Point3d(0, 700, 0), Assert.Single(HostSession.Entities<Polyline>(db)).GetPoint3dAt(0));
    }

    [Fact]
    public void TransitionEndGripRunsAdjustTransitionAndTheNeighbourFollows()
    {
        var db = new Database(true, true);
        // The grip at 650,0 is the transition's far end. The drag to 700,50 keeps only the
        // along-axis part, 700.
        string output = HostSession.Run(db, [.. RoundStraight, "2DSLICE", "500,100", "500,0", "GRIPEDIT", "500,120", "650,0", "700,50"]);

        // The grip edit runs 2DADJUSTTRANSITION and feeds it the dragged point.
        Assert.Contains("Command: 2DADJUSTTRANSITION\nSpecify the new transition connection point: 700,50", output.Replace("\r", ""));
        Assert.Equal(new[] { "(0,0,0)-(350,0,0)", "(350,0,0)-(700,0,0)", "(700,0,0)-(1000,0,0)" },
            Ducts(db).Select(duct => $"{duct.Start}-{duct.End}"));
    }

    [Fact]
    public void MiddleGripSlidesAStepTransitionWithItsFoldLines()
    {
        var db = new Database(true, true);
        // The transition's 800 length places it at 1000 to 1800, so its middle grip is at 1400,0.
        // Dragging that grip 200 along the axis slides the whole transition.
        HostSession.Run(db, "2DRECTSTRAIGHT 600 400 1000 0,0 1000,0", "2DRECTTRANSITION 600 400 400 200 800 1000,0 2000,0",
            "2DRECTSTRAIGHT 400 200 1000 1800,0 2800,0", "2DENABLEGRIPS", "GRIPEDIT 1400,250 1400,0 1600,0");

        // The transition moves to 1200 to 2000. The first straight lengthens and the last shortens
        // to meet it.
        Assert.Equal(new[] { "(0,0,0)-(1200,0,0)", "(1200,0,0)-(2000,0,0)", "(2000,0,0)-(2800,0,0)" }, Ducts(db).Select(duct => $"{duct.Start}-{duct.End}"));
        // The fold lines join opposite corners of the two ends: ±300 for the 600 side and ±200 for
        // the 400 side.
        Assert.Equal(new[] { "(1200,-300,0)-(2000,200,0)", "(1200,300,0)-(2000,-200,0)" },
            HostSession.Entities<Line>(db).Where(line => line.Layer == "2DUCT_SUPPLY").Select(line => $"{line.StartPoint}-{line.EndPoint}"));
    }

    [Fact]
    public void RotateTurnsADuctsStoredEndsWithItsOutline()
    {
        var db = new Database(true, true);
        HostSession.Run(db, [.. RoundStraight, "ROTATE 500,100", "", "0,0", "90"]);

        Metadata.DuctMetadata duct = Assert.Single(Ducts(db));
        // A tolerance compare absorbs rounding from the 90 degree rotation. The actual end is
        // shown if the check fails.
        Assert.True(duct.End.IsEqualTo(new Point3d(0, 1000, 0)), duct.End.ToString());
    }

    [Fact]
    public void StretchLeavesAStraightWhollyInTheWindowWhileOtherGeometryMovesOrStretches()
    {
        var db = new Database(true, true);
        // A plain line is added directly to the drawing, so it carries no duct metadata. It starts
        // inside the stretch window and ends outside it.
        using (Transaction transaction = db.TransactionManager.StartTransaction())
        {
            var line = new Line(new Point3d(1050, 50, 0), new Point3d(1500, 50, 0));
            ((BlockTableRecord)transaction.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(line);
            transaction.AddNewlyCreatedDBObject(line, true);
            transaction.Commit();
        }
        // The crossing window from -50,-150 to 1100,150 holds the whole duct and its centreline,
        // plus only the start of the plain line.
        HostSession.Run(db, [.. RoundStraight, "STRETCH", "-50,-150", "1100,150", "", "0,0", "0,300"]);

        Metadata.DuctMetadata duct = Assert.Single(Ducts(db));
        Assert.Equal((new Point3d(0, 0, 0), new Point3d(1000, 0, 0)), (duct.Start, duct.End));
        Extents3d outline = Assert.Single(HostSession.Entities<Polyline>(db)).GeometricExtents;
        // The outline extents stay at the original 200 round duct, from y = -100 to y = 100.
        Assert.Equal((new Point3d(0, -100, 0), new Point3d(1000, 100, 0)), (outline.MinPoint, outline.MaxPoint));
        // The plain line crossing the window has its inside end stretched; the centreline wholly inside moves.
        Assert.Equal(new[] { "(1050,350,0)-(1500,50,0)", "(0,300,0)-(1000,300,0)" },
            HostSession.Entities<Line>(db).Select(line => $"{line.StartPoint}-{line.EndPoint}"));
    }

    /// <summary>
    /// Returns the centre of each marker solid's bounding box, min + (max - min) / 2, so the result
    /// does not depend on the marker's size.
    /// </summary>
    private static List<Point3d> Markers(Database db) =>
        HostSession.Entities<Solid3d>(db).Select(marker => marker.GeometricExtents)
            .Select(box => box.MinPoint + (box.MaxPoint - box.MinPoint) / 2).ToList();
}
