/*
 * Each test starts a blank drawing and feeds HostSession.Run a script in which every string is one
 * answer at a prompt. An empty string takes the offered default or ends the command. The checks
 * compare each duct's metadata, through Describe, with the expected sizes and endpoints, and
 * search the printed output for the commands' own messages. A single string may also hold a
 * command followed by its answers.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanleRel.AutoCAD;
using LanleRel.Core.Ducts;
using Xunit;
using static LanleRel.Tests.HostSession;

namespace LanleRel.Tests;

/// <summary>Drawing jobs: straights, routes, fittings, branches and continuing from a duct end.</summary>
[Collection("Host")]
public class DrawingTests
{
    [Fact]
    public void StraightCommandsDrawTheEnteredSizeAndLengthFromTheStartPoint()
    {
        var db = new Database(true, true);
        // The second pick of a straight gives only the direction: the typed length sets the end.
        // Blank answers take the current size, which here is Ø200 or 400 x 200. The last straight
        // points from 5000,0 towards 4000,0 and so runs backwards. 2DDUCTINFO picks 300,2000 on
        // the side of the 600-wide duct.
        string output = HostSession.Run(db,
            "2DSETCIRC", "200", "",
            "2DCIRCSTRAIGHT", "", "1500", "0,0", "10,0",
            "2D_CircStraight", "250", "800", "0,-2000", "0,-2010",
            "2DRECTSTRAIGHT", "600", "300", "2000", "0,1000", "0,1001",
            "2D_RectStraight", "", "", "1000", "5000,0", "4000,0",
            "2DLISTDUCTS", "2DDUCTINFO", "300,2000");

        Assert.Equal(new[]
        {
            "Straight circular: DIA 200, length 1500 (0,0,0)->(1500,0,0)",
            "Straight circular: DIA 250, length 800 (0,-2000,0)->(0,-2800,0)",
            "Straight rectangular: 600x300, length 2000 (0,1000,0)->(0,3000,0)",
            "Straight rectangular: 400x200, length 1000 (5000,0,0)->(4000,0,0)",
        }, Ducts(db).Select(Describe));
        Assert.All(Ducts(db), duct => Assert.Equal("Supply", duct.Service));
        Assert.All(HostSession.Entities<Polyline>(db), outline => Assert.Equal("2DUCT_SUPPLY", outline.Layer));
        // Round ducts carry a centreline along the picked axis; the outline is as wide as the duct.
        Assert.Equal(new[] { "(0,0,0)-(1500,0,0)", "(0,-2000,0)-(0,-2800,0)" },
            HostSession.Entities<Line>(db).Where(line => line.Layer == "2DUCT_CENTERLINE").Select(line => $"{line.StartPoint}-{line.EndPoint}"));
        // The third outline is the 600 x 300 duct running along Y, so its X extent equals the 600
        // width.
        Extents3d rectangular = HostSession.Entities<Polyline>(db)[2].GeometricExtents;
        Assert.Equal(600, rectangular.MaxPoint.X - rectangular.MinPoint.X, 6);
        // Totals by shape: 1500 + 800 = 2300 circular and 2000 + 1000 = 3000 rectangular.
        Assert.Contains("2Duct ducts: 4, circular: 2 (2300), rectangular: 2 (3000)", output);
        // Only the text after 2DDUCTINFO is searched, so the 2DLISTDUCTS listing cannot satisfy
        // the check.
        Assert.Contains("Straight rectangular: 600x300, length 2000", output.Substring(output.IndexOf("2DDUCTINFO")));
    }

    [Fact]
    public void RouteMakesElbowsAtCornersUndoesAStepAndSwitchesShapeMidRoute()
    {
        var db = new Database(true, true);
        // U undoes the leg to 3000,3000 and the route turns down instead. C switches to circular
        // at 3000,-4000, and F starts a flexible duct to 5000,-6000.
        string output = HostSession.Run(db,
            "2DSETRECT", "400", "200", "",
            "2DROUTE", "0,0", "3000,0", "3000,3000", "U", "3000,-3000", "C", "3000,-4000", "3000,-5000", "F", "5000,-6000", "", "2DLISTDUCTS");

        Assert.Contains("Undo: removed last drawn step.", output);
        Assert.Contains("Created 6 route component(s).", output);
        var ducts = Ducts(db);
        Assert.Equal(new[] { "Straight", "Elbow", "Straight", "Transition", "Straight", "Branch", "Flexible" }, ducts.Select(duct => duct.ComponentKind));
        // The undone leg is gone and the first straight is trimmed back by the elbow radius (1.0 x width).
        Assert.Equal(new[]
        {
            "Straight rectangular: 400x200, length 2600 (0,0,0)->(2600,0,0)",
            "Elbow rectangular: 400x200, length 628.32 (2600,0,0)->(3000,-400,0)",
            "Straight rectangular: 400x200, length 2600 (3000,-400,0)->(3000,-3000,0)",
        }, ducts.Take(3).Select(Describe));
        // Circular: a transition from 400x200 to the round default over the next pick, then round ducts.
        Assert.Equal((DuctShape.Rectangular, 400d, 315d), (ducts[3].Shape, ducts[3].Width, ducts[3].EndDiameter));
        Assert.Equal("Straight circular: DIA 315, length 1000 (3000,-4000,0)->(3000,-5000,0)", Describe(ducts[4]));
        // Flexible: a round neck at the route end, then the flexible duct to the picked point; every piece starts where the last ends.
        Assert.Equal((DuctShape.Flexible, 315d, new Point3d(5000, -6000, 0)), (ducts[6].Shape, ducts[6].Diameter, ducts[6].End));
        Assert.Single(HostSession.Entities<BlockReference>(db));
        // Checks that the pieces form one chain.
        for (int i = 0; i < 6; i++)
            Assert.Equal(ducts[i].End, ducts[i + 1].Start);
    }

    [Fact]
    public void ManualRoutesTrimStraightsForElbowsAndTightenTheElbowOnAShortLeg()
    {
        var db = new Database(true, true);
        // The rectangular route repeats 0,5000, which is skipped as a zero-length leg and creates
        // nothing.
        string output = HostSession.Run(db,
            "2DCIRCROUTE", "250", "0,0", "2000,0", "2000,500", "3000,500", "",
            "2DRECTROUTE", "500", "250", "0,5000", "0,5000", "2000,5000", "2000,7000", "", "2DLISTDUCTS");

        Assert.Contains("Skipping zero length segment.", output);
        Assert.Contains("Created 5 circular route component(s).", output);
        Assert.Contains("Created 3 rectangular route component(s).", output);
        // The 500 leg gives each elbow at most 42% of it (210) instead of the nominal radius 250.
        Assert.Equal(new[]
        {
            "Straight circular: DIA 250, length 1790 (0,0,0)->(1790,0,0)",
            "Elbow circular: DIA 250, length 329.87 (1790,0,0)->(2000,210,0)",
            "Straight circular: DIA 250, length 80 (2000,210,0)->(2000,290,0)",
            "Elbow circular: DIA 250, length 329.87 (2000,290,0)->(2210,500,0)",
            "Straight circular: DIA 250, length 790 (2210,500,0)->(3000,500,0)",
            "Straight rectangular: 500x250, length 1500 (0,5000,0)->(1500,5000,0)",
            "Elbow rectangular: 500x250, length 785.4 (1500,5000,0)->(2000,5500,0)",
            "Straight rectangular: 500x250, length 1500 (2000,5500,0)->(2000,7000,0)",
        }, Ducts(db).Select(Describe));
        // Each round piece keeps one centreline: three straight lines and two elbow arcs, none left from a trimmed straight.
        Assert.Equal(5, HostSession.Entities<Curve>(db).Count(curve => curve.Layer == "2DUCT_CENTERLINE"));
    }

    [Fact]
    public void FittingCommandsDrawElbowsAndTransitionsOfTheEnteredSizes()
    {
        var db = new Database(true, true);
        // Each elbow takes start, corner and far point. The reducers take both diameters, the
        // length, the start and a direction point; the blank answer in 2D_CircRed takes its
        // offered outlet size, 300. The last command is given equal sizes at both ends.
        string output = HostSession.Run(db,
            "2DCIRCELBOW", "250", "0,5000", "1000,5000", "1000,6000",
            "2DRECTELBOW", "600", "300", "0,8000", "1000,8000", "1000,9000",
            "2DCIRCREDUCER", "400", "300", "600", "5000,0", "6000,0",
            "2D_CircRed", "400", "", "500", "5000,2000", "5000,3000",
            "2DRECTTRANSITION", "600", "400", "400", "200", "800", "5000,5000", "6000,5000",
            "2D_RectDiffRect", "600", "400", "600", "400", "800", "5000,7000", "6000,7000");

        Assert.Equal(new[]
        {
            "Elbow circular: DIA 250, length 392.7 (750,5000,0)->(1000,5250,0)",
            "Elbow rectangular: 600x300, length 659.73 (580,8000,0)->(1000,8420,0)",
            "Transition circular: DIA 400>300, length 600 (5000,0,0)->(5600,0,0)",
            "Transition circular: DIA 400>300, length 500 (5000,2000,0)->(5000,2500,0)",
            "Transition rectangular: 600x400>400x200, length 800 (5000,5000,0)->(5800,5000,0)",
            "Transition rectangular: 600x400, length 800 (5000,7000,0)->(5800,7000,0)",
        }, Ducts(db).Select(Describe));
        // The reducer narrows from 400 to 300 between the picked points; only the height change draws diagonals.
        Polyline reducer = HostSession.Entities<Polyline>(db).Single(outline => Metadata.TryRead(outline, out var duct) && duct.Start == new Point3d(5000, 0, 0));
        // Half-widths 200 then 150: the 400 and 300 diameters between x = 5000 and 5600.
        Assert.Equal(new[] { new Point2d(5000, 200), new Point2d(5600, 150), new Point2d(5600, -150), new Point2d(5000, -200) },
            Enumerable.Range(0, reducer.NumberOfVertices).Select(reducer.GetPoint2dAt));
        Assert.Equal(2, HostSession.Entities<Line>(db).Count(line => line.Layer == "2DUCT_SUPPLY"));
        Assert.Contains("Circular elbow created.", output);
        Assert.Contains("Rectangular transition created.", output);
    }

    [Fact]
    public void BranchCommandsAddTeeYAndLFittingsToAnExistingDuct()
    {
        var db = new Database(true, true);
        // The parent is 600 x 300 from 0,0 to 4000,0, with its side at y = 300. The tee is picked
        // mid-length, the Y branch near the far end at 3900 and the L branch near the start at
        // 100. Blank answers take each command's defaults.
        string output = HostSession.Run(db,
            "2DRECTSTRAIGHT", "600", "300", "4000", "0,0", "1,0",
            "2DBRANCH", "2000,300", "2000,2000", "",
            "2DYPSILON", "3900,300", "", "",
            "2DLBRANCH", "100,300", "", "", "", "2DLISTDUCTS");

        Assert.Contains("Created 1 branch component(s).", output);
        Assert.Contains("Created Y Branch fitting.", output);
        Assert.Contains("Created L Branch fitting.", output);
        Assert.Contains("2Duct ducts: 6, circular: 0 (0), rectangular: 6 (6000)", output);
        Assert.Equal(new[]
        {
            // The tee splits the parent around the branch (sleeve 600/2 + 0.75 x 300 each side).
            "Straight rectangular: 600x300, length 1475 (0,0,0)->(1475,0,0)",
            "Straight rectangular: 600x300, length 1475 (2525,0,0)->(4000,0,0)",
            "Branch rectangular: 600x300, length 1050 (2000,300,0)->(2000,750,0)",
            "Straight rectangular: 600x300, length 1250 (2000,750,0)->(2000,2000,0)",
            "Branch rectangular: 600x300, length 450 (4000,0,0)->(4450,450,0)",
            "BranchOutlet rectangular: 600x300, length 286.38 (4450,163.621753619448,0)->(4450,450,0)",
            "BranchOutlet rectangular: 600x300, length 286.38 (4450,-163.621753619448,0)->(4450,-450,0)",
            // The L branch sits on the nearer end: straight outlet 2/3 of 600, elbow outlet the rest, turning left.
            "LBranch rectangular: 600x300>400x300, length 300 (0,0,0)->(-300,100,0)",
            "BranchOutlet rectangular: 400x300, length 142.3 (-157.697505292423,100,0)->(-300,100,0)",
            "BranchOutlet rectangular: 200x300, length 201.25 (-200,-198.753882025019,0)->(-200,-400,0)",
        }, Ducts(db).Select(Describe));
    }

    [Fact]
    public void TeeAtAParentEndLeavesNoPieceBeyondThatEnd()
    {
        var db = new Database(true, true);
        // The first tee sits at the parent's start, so the parent now begins 525 along, 600 / 2 +
        // 0.75 · 300, with nothing left before 0. The second is on a Ø300 duct at its far end,
        // which is cut to 3685.
        HostSession.Run(db, "2DRECTSTRAIGHT 600 300 4000 0,0 4000,0", "2DBRANCH 0,300 0,2000", "",
            "2DCIRCSTRAIGHT 300 4000 0,5000 4000,5000", "2DBRANCH 4000,5150 4000,7000", "");

        Assert.Equal(new[] { "(525,0,0)->(4000,0,0)", "(0,5000,0)->(3685,5000,0)" },
            Ducts(db).Where(duct => duct.ComponentKind == "Straight" && duct.Start.X != duct.End.X).Select(duct => $"{duct.Start}->{duct.End}"));
    }

    [Fact]
    public void RouteStartedInsideAStraightBranchesOffItAndShortensTheSleeveNearTheEnd()
    {
        var db = new Database(true, true);
        HostSession.Run(db,
            "2DRECTSTRAIGHT", "400", "200", "4000", "0,0", "1,0",
            "2DROUTE", "2000,0", "2000,1500", "",
            "2DROUTE", "3900,0", "3900,1000", "", "2DLISTDUCTS");

        var ducts = Ducts(db);
        // Middle: sleeve half-length max(200 + 0.75 x 200, 0.95 x 200) = 350; near the end: 85% of the 100 left.
        Assert.Equal(new[] { "(0,0,0)->(1650,0,0)", "(2350,0,0)->(3815,0,0)", "(3985,0,0)->(4000,0,0)" },
            ducts.Where(duct => duct.ComponentKind == "Straight" && duct.Start.Y == 0).Select(duct => $"{duct.Start}->{duct.End}"));
        // Each branch starts on the duct side at y = 200, half the 400 width, and the route's
        // straight continues from 500.
        Assert.Equal(new[] { "(2000,200,0)->(2000,500,0)", "(3900,200,0)->(3900,500,0)" },
            ducts.Where(duct => duct.ComponentKind == "Branch").Select(duct => $"{duct.Start}->{duct.End}"));
        Assert.Equal(new[] { "(2000,500,0)->(2000,1500,0)", "(3900,500,0)->(3900,1000,0)" },
            ducts.Where(duct => duct.ComponentKind == "Straight" && duct.Start.Y != 0).Select(duct => $"{duct.Start}->{duct.End}"));
    }

    [Fact]
    public void ContinueCommandsAndARouteFromADuctEndJoinTheExistingEnd()
    {
        var db = new Database(true, true);
        // 2DCONTINUE picks the side near the 2000 end and adds 1000 in line. 2DCONTINUETO picks
        // near the 3000 end and runs straight to 3000,1500, here at a right angle with no elbow.
        // The route then starts from that new end.
        string output = HostSession.Run(db,
            "2DSETRECT", "400", "200", "",
            "2DRECTSTRAIGHT", "", "", "2000", "0,0", "1,0",
            "2DCONTINUE", "1900,200", "1000",
            "2DCONTINUETO", "2900,200", "3000,1500",
            "2DROUTE", "3000,1500", "3000,2500", "4000,2500", "", "2DLISTDUCTS");

        Assert.Contains("Duct continued.", output);
        Assert.Contains("Duct continued to point.", output);
        Assert.Contains("Draw continues from selected duct end.", output);
        // The route stretches the last straight forward, then trims it back for the elbow of the next corner.
        Assert.Equal(new[]
        {
            "Straight rectangular: 400x200, length 2000 (0,0,0)->(2000,0,0)",
            "Straight rectangular: 400x200, length 1000 (2000,0,0)->(3000,0,0)",
            "Straight rectangular: 400x200, length 2100 (3000,0,0)->(3000,2100,0)",
            "Elbow rectangular: 400x200, length 628.32 (3000,2100,0)->(3400,2500,0)",
            "Straight rectangular: 400x200, length 600 (3400,2500,0)->(4000,2500,0)",
        }, Ducts(db).Select(Describe));
    }

    [Fact]
    public void ContinueTakesThePickedEndsSizeAndThePickedDuctsService()
    {
        var db = new Database(true, true);
        // The first duct is drawn as Return. Continuing its end while Supply is current still
        // gives Return and its Ø250. On the reducer, the pick at 5590,150 lies near its 300 end,
        // so that size is continued.
        HostSession.Run(db,
            "2DSETSERVICE", "Return",
            "2DCIRCSTRAIGHT", "250", "1000", "0,0", "1,0",
            "2DSETSERVICE", "Supply",
            "2DCONTINUE", "900,125", "500",
            "2DCIRCREDUCER", "400", "300", "600", "5000,0", "6000,0",
            "2DCONTINUETO", "5590,150", "6600,0");

        var ducts = Ducts(db);
        Assert.Equal(("Return", 250d, new Point3d(1500, 0, 0)), (ducts[1].Service, ducts[1].Diameter, ducts[1].End));
        Assert.Equal((300d, new Point3d(6600, 0, 0)), (ducts[3].Diameter, ducts[3].End));
    }

    [Fact]
    public void RouteFromAnEndOfAnotherSizeStartsWithATransitionAndGoesOnForward()
    {
        var db = new Database(true, true);
        // The route starts at the 600 x 300 end while 400 x 200 is current. The pick 2800,500 is
        // projected onto the axis to end the transition at 2800,0.
        string output = HostSession.Run(db,
            "2DSETRECT", "400", "200", "",
            "2DRECTSTRAIGHT", "600", "300", "2000", "0,0", "1,0",
            "2DROUTE", "2000,0", "2800,500", "4000,0", "", "2DLISTDUCTS");

        Assert.Contains("Draw continues through a transition fitting.", output);
        // The transition pick is taken along the duct axis; it runs from the end size to the current size.
        Assert.Equal(new[]
        {
            "Straight rectangular: 600x300, length 2000 (0,0,0)->(2000,0,0)",
            "Transition rectangular: 600x300>400x200, length 800 (2000,0,0)->(2800,0,0)",
            "Straight rectangular: 400x200, length 1200 (2800,0,0)->(4000,0,0)",
        }, Ducts(db).Select(Describe));
    }

    [Fact]
    public void HarmlessMistakesEndWithTheCommandsOwnMessageAndDrawNothing()
    {
        var db = new Database(true, true);
        // The script runs in order. The straight's direction point equals its start, then a tee is
        // tried on empty space and on the circular duct's centreline. An L branch is tried on the
        // circular duct, then on the rectangular one with a 600 and then a 100 outlet. Then come a
        // collinear elbow, a continue-to onto the picked end itself, and an 800 x 400 route from
        // the middle of the 600 x 300 duct.
        string output = HostSession.Run(db,
            "2DCIRCSTRAIGHT", "250", "2000", "0,0", "1,0",
            "2DRECTSTRAIGHT", "600", "300", "2000", "0,3000", "1,3000",
            "2DCIRCSTRAIGHT", "", "", "5000,0", "5000,0",
            "2DBRANCH", "9000,9000", "1000,0",
            "2DYPSILON", "9000,9000", "",
            "2DLBRANCH", "100,100",
            "2DLBRANCH", "100,3300", "600", "400", "100", "", "*Cancel*",
            "2DCIRCELBOW", "", "0,5000", "1000,5000", "2000,5000",
            "2DCONTINUETO", "1900,100", "2000,0",
            "2DSETRECT", "800", "400", "",
            "2DROUTE", "1000,3000", "1000,4000");

        Assert.Contains("Direction point must be different from start point.", output);
        // A pick on empty space asks again; the centreline under the pick carries no duct data.
        Assert.Contains("Selected entity has no 2Duct metadata.", output);
        Assert.Contains("Select a straight rectangular 2Duct duct.", output);
        Assert.Contains("The straight outlet must be smaller than the incoming duct.", output);
        Assert.Contains("The elbow outlet must be at least 200 mm.", output);
        Assert.Contains("Could not create elbow from those points.", output);
        Assert.Contains("Next endpoint must be different from the selected connector.", output);
        Assert.Contains("Cannot connect 800x400 duct to 600x300: the connecting duct is larger than the available connection.", output);
        Assert.Contains("No route components created.", output);
        // Only the two ducts drawn first remain, so no failed step left a piece behind.
        Assert.Equal(new[] { "(0,0,0)->(2000,0,0)", "(0,3000,0)->(2000,3000,0)" }, Ducts(db).Select(duct => $"{duct.Start}->{duct.End}"));
    }

    /// <summary>
    /// Joins the metadata's own description with both endpoints as Point3d prints them, the form
    /// every expected line above uses.
    /// </summary>
    private static string Describe(Metadata.DuctMetadata duct) => $"{duct.Description} {duct.Start}->{duct.End}";
}
