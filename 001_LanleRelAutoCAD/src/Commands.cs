/*
 * Defines the AutoCAD commands that draw ducts, fittings and branches, turn connector markers on
 * and off, and write or clear labels. Each drawing command follows the same order: check the
 * license entitlement, get the active document, load the settings stored in the drawing into the
 * static DuctDefaults, prompt the user, and then pass the geometry to DuctEntityWriter. Values the
 * user enters are written back into DuctDefaults, so they become the defaults offered by the next
 * command in the session. Route commands pass their prompting as a lambda to RunRouteSafely and
 * report the count it returns. Cancelling any prompt ends the command without drawing.
 */
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LanleRel.AutoCAD.Licensing;
using static LanleRel.AutoCAD.Metadata;
using LanleRel.Core.Ducts;
using LanleRel.Licensing;

namespace LanleRel.AutoCAD;

public sealed partial class Commands
{
    private static Autodesk.AutoCAD.ApplicationServices.Document? queuedComponentDocument;

    private const string UndoKeyword = "Undo";

    /// <summary>
    /// Prints a short banner to the command line only. It needs no license, document or settings.
    /// </summary>
    [CommandMethod("2DNEWABOUT")]
    public void About()
    {
        CadConsole.WriteLine("2Duct: clean 64-bit rebuild starter for AutoCAD.");
        CadConsole.WriteLine("Run 2DHELP for available commands.");
    }

    /// <summary>
    /// Prints a fixed command list. The text is not generated from the CommandMethod attributes, so
    /// it has to be kept in step with them by hand.
    /// </summary>
    [CommandMethod("2DHELP")]
    public void Help()
    {
        CadConsole.WriteLine("2Duct commands:");
        CadConsole.WriteLine("  Ribbon: DUCT");
        CadConsole.WriteLine("  Updates: 2DCHECKUPDATE");
        CadConsole.WriteLine("  License: 2DLICENSE");
        CadConsole.WriteLine("  Optional floating panel: 2DPANEL");
        CadConsole.WriteLine("  Main draw workflow: 2DROUTE");
        CadConsole.WriteLine("  Resize connected ducts up to transitions: 2DEDITDUCT (or select a duct and edit ribbon dimensions)");
        CadConsole.WriteLine("  Automatic branch: start Draw inside a straight duct body");
        CadConsole.WriteLine("  Direct Y Branch fitting: 2DYPSILON");
        CadConsole.WriteLine("  Legacy/manual branch: 2DBRANCH");
        CadConsole.WriteLine("  Legacy/manual draw: 2DCIRCSTRAIGHT, 2DRECTSTRAIGHT, 2DCIRCROUTE, 2DRECTROUTE");
        CadConsole.WriteLine("  Legacy/manual fittings: 2DCIRCELBOW, 2DRECTELBOW, 2DCIRCREDUCER, 2DRECTTRANSITION");
        CadConsole.WriteLine("  Legacy continue: 2DCONTINUE, 2DCONTINUETO");
        CadConsole.WriteLine("  Annotate/report: 2DSHOWCONNS, 2DSHOWALLCONNS, 2DLABELDUCT, 2DLABELCOMPONENT, 2DLABELALL, 2DCOMPONENTLEGEND, 2DDUCTINFO, 2DLISTDUCTS, 2DSCHEDULE, 2DBOQ, 2DEXPORTCSV, 2DSCHEDULECSV, 2DBOQCSV, 2DBOQXLSX");
        CadConsole.WriteLine("  Components: 2DCOMPONENTS, 2DEDITCOMPONENT, 2DLABELCOMPONENT, 2DCOMPONENTLEGEND");
        CadConsole.WriteLine("  Settings/cleanup: 2DSETSERVICE, 2DSETCIRC, 2DSETRECT, 2DCLEARMARKERS");
        CadConsole.WriteLine("  Optional stretch grips: 2DENABLEGRIPS, 2DDISABLEGRIPS");
    }


    /// <summary>
    /// Registers the stretch-grip overrule for the session. 2DDISABLEGRIPS reverses it. Neither
    /// grip command checks an entitlement or needs an open document.
    /// </summary>
    [CommandMethod("2DENABLEGRIPS")]
    public void EnableGrips()
    {
        DuctGripOverrule.Register();
        CadConsole.WriteLine("2Duct stretch grips enabled. Use 2DDISABLEGRIPS if AutoCAD rotate/grip editing feels constrained.");
    }

    [CommandMethod("2DDISABLEGRIPS")]
    public void DisableGrips()
    {
        DuctGripOverrule.Unregister();
        CadConsole.WriteLine("2Duct stretch grips disabled. AutoCAD default object editing is restored.");
    }

    /// <summary>
    /// Draws one circular straight duct from a typed diameter and length and a placement that
    /// yields start and end points.
    /// </summary>
    [CommandMethod("2DCIRCSTRAIGHT")]
    public void CircularStraight()
    {
        // The license check comes before anything else, so an unlicensed user sees no prompts and
        // the drawing is not touched.
        if (!LicenseRuntime.Require(LicenseEntitlement.DrawDucts))
        {
            return;
        }

        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }
        // This has to run before the prompts so that the defaults shown come from this drawing's
        // stored settings rather than from whichever drawing was used last.
        DrawingSettingsStore.LoadIntoDefaults(document.Database);

        var diameter = PromptDistance(document.Editor, "Diameter", DuctDefaults.CircularDiameter);
        if (diameter is null)
        {
            return;
        }
        // Each value is stored as soon as it is accepted. If the user cancels a later prompt, the
        // diameter entered here is still offered next time.
        DuctDefaults.CircularDiameter = diameter.Value;

        var length = PromptDistance(document.Editor, "Length", DuctDefaults.Length);
        if (length is null)
        {
            return;
        }
        DuctDefaults.Length = length.Value;

        // The accepted length is passed along, and the returned value supplies the Start and End
        // points that the writer uses.
        var placement = PromptPlacement(document.Editor, length.Value);
        if (placement is null)
        {
            return;
        }

        var dimensions = DuctDimensions.Circular(diameter.Value, length.Value);
        DuctEntityWriter.WriteCircularStraight(document.Database, dimensions, placement.Value.Start, placement.Value.End);
        CadConsole.WriteLine("Circular duct created.");
    }

    /// <summary>
    /// The alias runs the same code, including the license check, so both command names behave the
    /// same way.
    /// </summary>
    [CommandMethod("2D_CircStraight")]
    public void CircularStraightAlias()
    {
        CircularStraight();
    }

    /// <summary>
    /// Rectangular version of 2DCIRCSTRAIGHT. It prompts for width, then height, then length, and
    /// stores each one in DuctDefaults as soon as it is accepted.
    /// </summary>
    [CommandMethod("2DRECTSTRAIGHT")]
    public void RectangularStraight()
    {
        if (!LicenseRuntime.Require(LicenseEntitlement.DrawDucts))
        {
            return;
        }

        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }
        DrawingSettingsStore.LoadIntoDefaults(document.Database);

        var width = PromptDistance(document.Editor, "Width", DuctDefaults.RectangularWidth);
        if (width is null)
        {
            return;
        }
        DuctDefaults.RectangularWidth = width.Value;

        var height = PromptDistance(document.Editor, "Height", DuctDefaults.RectangularHeight);
        if (height is null)
        {
            return;
        }
        DuctDefaults.RectangularHeight = height.Value;

        var length = PromptDistance(document.Editor, "Length", DuctDefaults.Length);
        if (length is null)
        {
            return;
        }
        DuctDefaults.Length = length.Value;

        // A null placement at this point leaves the three new defaults stored even though no duct
        // is written.
        var placement = PromptPlacement(document.Editor, length.Value);
        if (placement is null)
        {
            return;
        }

        var dimensions = DuctDimensions.Rectangular(width.Value, height.Value, length.Value);
        DuctEntityWriter.WriteRectangularStraight(document.Database, dimensions, placement.Value.Start, placement.Value.End);
        CadConsole.WriteLine("Rectangular duct created.");
    }

    [CommandMethod("2D_RectStraight")]
    public void RectangularStraightAlias()
    {
        RectangularStraight();
    }

    /// <summary>
    /// Legacy route for circular ducts. Only the diameter is asked for up front, and the rest of
    /// the interaction happens inside PromptRoute.
    /// </summary>
    [CommandMethod("2DCIRCROUTE")]
    public void CircularRoute()
    {
        if (!LicenseRuntime.Require(LicenseEntitlement.DrawDucts))
        {
            return;
        }

        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }
        DrawingSettingsStore.LoadIntoDefaults(document.Database);

        var diameter = PromptDistance(document.Editor, "Diameter", DuctDefaults.CircularDiameter);
        if (diameter is null)
        {
            return;
        }
        DuctDefaults.CircularDiameter = diameter.Value;

        // The length argument is fixed at 1.0 here. The diameter is the only user-supplied size
        // that goes into the route dimensions.
        var dimensions = DuctDimensions.Circular(diameter.Value, 1.0);
        // RunRouteSafely runs the route prompts and returns the number of components created. Zero
        // selects the "no components" message.
        var created = RunRouteSafely(document, () => PromptRoute(document.Editor, document.Database, dimensions));
        CadConsole.WriteLine(created == 0 ? "No route components created." : $"Created {created} circular route component(s).");
    }

    /// <summary>
    /// Main drawing workflow. The shape stored in the drawing decides which route prompt runs.
    /// </summary>
    [CommandMethod("2DROUTE")]
    public void Route()
    {
        if (!LicenseRuntime.Require(LicenseEntitlement.DrawDucts))
        {
            return;
        }

        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }
        DrawingSettingsStore.LoadIntoDefaults(document.Database);

        // Flexible shape goes to the flexible router and every other shape goes to the live
        // router. Both receive null in the positions where 2DBRANCH passes a start point, a
        // connector writer and a direction.
        var created = DuctDefaults.Shape == DuctShape.Flexible
            ? RunRouteSafely(document, () => PromptFlexibleRoute(document.Editor, document.Database, null, true, null))
            : RunRouteSafely(document, () => PromptLiveRoute(document.Editor, document.Database, null, null, null));
        CadConsole.WriteLine(created == 0 ? "No route components created." : $"Created {created} route component(s).");
    }

    /// <summary>
    /// Starts a branch from a picked duct. The branch type stored in the settings chooses between
    /// writing a Y fitting directly and drawing a live route joined by a side connector.
    /// </summary>
    [CommandMethod("2DBRANCH")]
    public void Branch()
    {
        if (!LicenseRuntime.Require(LicenseEntitlement.DrawDucts))
        {
            return;
        }

        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }
        DrawingSettingsStore.LoadIntoDefaults(document.Database);

        var selectOptions = new PromptEntityOptions("\nSelect duct where branch starts: ");
        var selectResult = document.Editor.GetEntity(selectOptions);
        if (selectResult.Status != PromptStatus.OK)
        {
            return;
        }

        // Only entities carrying 2Duct metadata can be branched from. Anything else produces a
        // message and the command ends.
        var metadata = DuctEntityWriter.ReadMetadata(document.Database, selectResult.ObjectId);
        if (metadata is null)
        {
            CadConsole.WriteLine("Selected entity has no 2Duct metadata.");
            return;
        }

        // The branch start is derived from the selected duct's stored Start and End together with
        // the pick point, so it depends on the duct's metadata rather than only on where the
        // cursor was.
        var branchStart = ProjectToSegment(
            metadata.Value.Start,
            metadata.Value.End,
            selectResult.PickedPoint);
        // The branch type is read before Shape is overwritten. The parent's shape is then saved
        // into the drawing, so this route and later commands continue in the same shape as the
        // selected duct.
        var branchType = DuctDefaults.BranchType;
        DuctDefaults.Shape = metadata.Value.Shape;
        DrawingSettingsStore.SaveDefaults(document.Database);
        // A Wye setting skips the route prompts completely. The Y fitting is placed from the raw
        // pick point, not from the derived branchStart.
        if (branchType == DuctBranchType.Wye)
        {
            WriteYBranchFromSelection(document, metadata.Value, selectResult.PickedPoint);
            return;
        }

        // The callback receives the route's dimensions and first point, and writes the connector
        // that joins the selected duct at branchStart to that point, using the side-branch type
        // current at that moment. The last argument gives the live route a direction derived from
        // the parent's metadata.
        var created = RunRouteSafely(document, () => PromptLiveRoute(
            document.Editor,
            document.Database,
            branchStart,
            (dimensions, firstPoint) => DuctEntityWriter.WriteBranchConnector(
                document.Database,
                selectResult.ObjectId,
                metadata.Value,
                dimensions,
                branchStart,
                firstPoint,
                CurrentSideBranchType()),
            PerpendicularBranchDirection(metadata.Value)));
        CadConsole.WriteLine(created == 0 ? "No branch components created." : $"Created {created} branch component(s).");
    }

    /// <summary>
    /// Writes a Y branch fitting on any duct carrying 2Duct metadata, whatever BranchType is set
    /// to. Unlike 2DBRANCH, it leaves DuctDefaults.Shape unchanged.
    /// </summary>
    [CommandMethod("2DYPSILON")]
    public void Ypsilon()
    {
        if (!LicenseRuntime.Require(LicenseEntitlement.DrawDucts))
        {
            return;
        }

        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }
        DrawingSettingsStore.LoadIntoDefaults(document.Database);

        var options = new PromptEntityOptions("\nSelect duct end for Y Branch fitting: ");
        var result = document.Editor.GetEntity(options);
        if (result.Status != PromptStatus.OK)
        {
            return;
        }

        var metadata = DuctEntityWriter.ReadMetadata(document.Database, result.ObjectId);
        if (metadata is null)
        {
            CadConsole.WriteLine("Selected entity has no 2Duct metadata.");
            return;
        }
        WriteYBranchFromSelection(document, metadata.Value, result.PickedPoint);
    }

    /// <summary>
    /// Creates an L branch fitting at the end of a straight rectangular duct that is nearest to the
    /// pick point.
    /// </summary>
    [CommandMethod("2DLBRANCH")]
    public void LBranch()
    {
        if (!LicenseRuntime.Require(LicenseEntitlement.DrawDucts))
        {
            return;
        }
        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }
        DrawingSettingsStore.LoadIntoDefaults(document.Database);

        var selectResult = document.Editor.GetEntity("\nSelect rectangular duct end for L Branch: ");
        if (selectResult.Status != PromptStatus.OK)
        {
            return;
        }
        var metadata = DuctEntityWriter.ReadMetadata(document.Database, selectResult.ObjectId);
        // ComponentKind is compared with an exact, case-sensitive string, so only metadata whose
        // kind is exactly "Straight" passes.
        if (metadata is null || metadata.Value.ComponentKind != "Straight" || metadata.Value.Shape != DuctShape.Rectangular)
        {
            CadConsole.WriteLine("Select a straight rectangular 2Duct duct.");
            return;
        }
        // The nearest connection supplies both the inlet point and the outward direction, so the
        // fitting faces away from the picked duct end.
        var connection = GetNearestConnection(metadata.Value, selectResult.PickedPoint);
        TryCreateLBranch(document.Editor, document.Database, metadata.Value, connection.Point, connection.OutwardDirection);
    }

    /// <summary>
    /// Collects the two outlet widths and the elbow side, then writes the fitting. It returns true
    /// only when the fitting was written, and false on a wrong shape or any cancelled prompt.
    /// </summary>
    private static bool TryCreateLBranch(Autodesk.AutoCAD.EditorInput.Editor editor, Autodesk.AutoCAD.DatabaseServices.Database database, DuctMetadata parent, Point3d inlet, Vector3d direction)
    {
        // This repeats the rectangular check so that the method enforces the rule for every
        // caller, not only 2DLBRANCH.
        if (parent.Shape != DuctShape.Rectangular)
        {
            CadConsole.WriteLine("L Branch requires a rectangular duct.");
            return false;
        }
        double? straightWidth;
        while (true)
        {
            // The default is two thirds of the parent width, so a 600 mm duct offers 400 mm. The
            // loop repeats until the value is strictly smaller than the parent width, so 600 is
            // rejected for a 600 mm duct.
            straightWidth = PromptDistance(editor, "Straight outlet width", parent.Width * 2.0 / 3.0);
            if (straightWidth is null)
            {
                return false;
            }
            if (straightWidth.Value < parent.Width)
            {
                break;
            }
            CadConsole.WriteLine("The straight outlet must be smaller than the incoming duct.");
        }

        // This is what the straight outlet leaves uncovered. For a 600 mm parent with a 400 mm
        // straight outlet it is 200 mm, which becomes both the elbow default and the elbow
        // minimum.
        var remainingWidth = parent.Width - straightWidth.Value;
        double? elbowWidth;
        while (true)
        {
            elbowWidth = PromptDistance(editor, "Elbow outlet width", remainingWidth);
            if (elbowWidth is null)
            {
                return false;
            }
            // The elbow outlet may be wider than the remainder but never narrower. With 400 and
            // 200 entered, the two outlets together still cover the full 600 mm inlet.
            if (elbowWidth.Value >= remainingWidth)
            {
                break;
            }
            CadConsole.WriteLine($"The elbow outlet must be at least {remainingWidth:0.##} mm.");
        }

        // AllowNone lets a bare Enter return status None, which counts as accepting the Left
        // default.
        var sideOptions = new PromptKeywordOptions("\nElbow side [Left/Right] <Left>: ") { AllowNone = true };
        sideOptions.Keywords.Add("Left");
        sideOptions.Keywords.Add("Right");
        sideOptions.Keywords.Default = "Left";
        var sideResult = editor.GetKeywords(sideOptions);
        // OK and None continue. Any other status, such as a cancel, abandons the fitting before
        // anything is written.
        if (sideResult.Status != PromptStatus.OK && sideResult.Status != PromptStatus.None)
        {
            return false;
        }

        // Only an explicit "Right" sets the left flag to false. An empty result from pressing
        // Enter therefore draws the elbow on the left.
        DuctEntityWriter.WriteLBranchFitting(database, parent, inlet, direction, straightWidth.Value, elbowWidth.Value, sideResult.StringResult != "Right");
        CadConsole.WriteLine("Created L Branch fitting.");
        return true;
    }

    /// <summary>
    /// Rectangular version of 2DCIRCROUTE. Width and height are stored as defaults before the route
    /// starts, and the length is fixed at 1.0 in the dimensions.
    /// </summary>
    [CommandMethod("2DRECTROUTE")]
    public void RectangularRoute()
    {
        if (!LicenseRuntime.Require(LicenseEntitlement.DrawDucts))
        {
            return;
        }

        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }
        DrawingSettingsStore.LoadIntoDefaults(document.Database);

        var width = PromptDistance(document.Editor, "Width", DuctDefaults.RectangularWidth);
        if (width is null)
        {
            return;
        }
        DuctDefaults.RectangularWidth = width.Value;

        var height = PromptDistance(document.Editor, "Height", DuctDefaults.RectangularHeight);
        if (height is null)
        {
            return;
        }
        DuctDefaults.RectangularHeight = height.Value;

        var dimensions = DuctDimensions.Rectangular(width.Value, height.Value, 1.0);
        var created = RunRouteSafely(document, () => PromptRoute(document.Editor, document.Database, dimensions));
        CadConsole.WriteLine(created == 0 ? "No route components created." : $"Created {created} rectangular route component(s).");
    }

    /// <summary>
    /// Draws a single circular elbow through three picked points: previous, corner and next.
    /// </summary>
    [CommandMethod("2DCIRCELBOW")]
    public void CircularElbow()
    {
        if (!LicenseRuntime.Require(LicenseEntitlement.DrawDucts))
        {
            return;
        }

        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }
        DrawingSettingsStore.LoadIntoDefaults(document.Database);

        var diameter = PromptDistance(document.Editor, "Diameter", DuctDefaults.CircularDiameter);
        if (diameter is null)
        {
            return;
        }

        // A false result from the elbow point prompts means the user cancelled, and nothing is
        // drawn.
        if (!PromptElbowPoints(document.Editor, out var placement))
        {
            return;
        }
        var dimensions = DuctDimensions.Circular(diameter.Value, 1.0);
        // Unlike the straight commands, the diameter becomes the default only when the writer
        // reports success. Points that cannot form an elbow leave the old default in place.
        if (DuctEntityWriter.WriteElbowFitting(document.Database, dimensions, placement.Previous, placement.Corner, placement.Next))
        {
            DuctDefaults.CircularDiameter = diameter.Value;
            CadConsole.WriteLine("Circular elbow created.");
        }
        else
        {
            CadConsole.WriteLine("Could not create elbow from those points.");
        }
    }

    /// <summary>
    /// Rectangular version of 2DCIRCELBOW. Width and height are stored as defaults only after the
    /// elbow has been written.
    /// </summary>
    [CommandMethod("2DRECTELBOW")]
    public void RectangularElbow()
    {
        if (!LicenseRuntime.Require(LicenseEntitlement.DrawDucts))
        {
            return;
        }

        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }
        DrawingSettingsStore.LoadIntoDefaults(document.Database);

        var width = PromptDistance(document.Editor, "Width", DuctDefaults.RectangularWidth);
        if (width is null)
        {
            return;
        }

        var height = PromptDistance(document.Editor, "Height", DuctDefaults.RectangularHeight);
        if (height is null)
        {
            return;
        }

        if (!PromptElbowPoints(document.Editor, out var placement))
        {
            return;
        }
        var dimensions = DuctDimensions.Rectangular(width.Value, height.Value, 1.0);
        if (DuctEntityWriter.WriteElbowFitting(document.Database, dimensions, placement.Previous, placement.Corner, placement.Next))
        {
            DuctDefaults.RectangularWidth = width.Value;
            DuctDefaults.RectangularHeight = height.Value;
            CadConsole.WriteLine("Rectangular elbow created.");
        }
        else
        {
            CadConsole.WriteLine("Could not create elbow from those points.");
        }
    }

    /// <summary>
    /// Draws a circular reducer between two diameters over a typed length and placement.
    /// </summary>
    [CommandMethod("2DCIRCREDUCER")]
    public void CircularReducer()
    {
        if (!LicenseRuntime.Require(LicenseEntitlement.DrawDucts))
        {
            return;
        }

        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }
        DrawingSettingsStore.LoadIntoDefaults(document.Database);

        var startDiameter = PromptDistance(document.Editor, "Start diameter", DuctDefaults.CircularDiameter);
        if (startDiameter is null)
        {
            return;
        }

        // The end diameter defaults to three quarters of the start diameter, so 400 offers 300.
        var endDiameter = PromptDistance(document.Editor, "End diameter", startDiameter.Value * 0.75);
        if (endDiameter is null)
        {
            return;
        }

        var length = PromptDistance(document.Editor, "Length", DuctDefaults.Length);
        if (length is null)
        {
            return;
        }

        var placement = PromptPlacement(document.Editor, length.Value);
        if (placement is null)
        {
            return;
        }

        // The end diameter, not the start, becomes the circular default, so the next duct
        // continues at the reduced size. Defaults are written only after placement succeeds.
        DuctDefaults.CircularDiameter = endDiameter.Value;
        DuctDefaults.Length = length.Value;

        // The reducer style comes from the stored settings rather than from a prompt in this
        // command.
        DuctEntityWriter.WriteCircularReducer(document.Database, startDiameter.Value, endDiameter.Value, placement.Value.Start, placement.Value.End, DuctDefaults.ReducerType);
        CadConsole.WriteLine("Circular transition created.");
    }

    [CommandMethod("2D_CircRed")]
    public void CircularReducerAlias()
    {
        CircularReducer();
    }

    /// <summary>
    /// Draws a rectangular transition. The end width defaults to the start width and the end height
    /// to three quarters of the start height, so 600x400 offers 600x300.
    /// </summary>
    [CommandMethod("2DRECTTRANSITION")]
    public void RectangularTransition()
    {
        if (!LicenseRuntime.Require(LicenseEntitlement.DrawDucts))
        {
            return;
        }

        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }
        DrawingSettingsStore.LoadIntoDefaults(document.Database);

        var startWidth = PromptDistance(document.Editor, "Start width", DuctDefaults.RectangularWidth);
        if (startWidth is null)
        {
            return;
        }

        var startHeight = PromptDistance(document.Editor, "Start height", DuctDefaults.RectangularHeight);
        if (startHeight is null)
        {
            return;
        }

        var endWidth = PromptDistance(document.Editor, "End width", startWidth.Value);
        if (endWidth is null)
        {
            return;
        }

        var endHeight = PromptDistance(document.Editor, "End height", startHeight.Value * 0.75);
        if (endHeight is null)
        {
            return;
        }

        var length = PromptDistance(document.Editor, "Length", DuctDefaults.Length);
        if (length is null)
        {
            return;
        }

        var placement = PromptPlacement(document.Editor, length.Value);
        if (placement is null)
        {
            return;
        }

        // The end size and the length become the new defaults, so following ducts continue from
        // the transition's outlet size.
        DuctDefaults.RectangularWidth = endWidth.Value;
        DuctDefaults.RectangularHeight = endHeight.Value;
        DuctDefaults.Length = length.Value;

        DuctEntityWriter.WriteRectangularTransition(
            document.Database,
            startWidth.Value,
            startHeight.Value,
            endWidth.Value,
            endHeight.Value,
            placement.Value.Start,
            placement.Value.End,
            DuctDefaults.ReducerType);
        CadConsole.WriteLine("Rectangular transition created.");
    }

    [CommandMethod("2D_RectDiffRect")]
    public void RectangularTransitionAlias()
    {
        RectangularTransition();
    }

    /// <summary>
    /// Adds connector markers for one picked duct. This requires the advanced-tools entitlement
    /// rather than the drawing entitlement.
    /// </summary>
    [CommandMethod("2DSHOWCONNS")]
    public void ShowConnectors()
    {
        if (!LicenseRuntime.Require(LicenseEntitlement.UseAdvancedTools))
        {
            return;
        }

        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }

        var options = new PromptEntityOptions("\nSelect 2Duct duct: ");
        var result = document.Editor.GetEntity(options);
        if (result.Status != PromptStatus.OK)
        {
            return;
        }
        var count = DuctEntityWriter.WriteConnectors(document.Database, result.ObjectId);
        // The ribbon shows connections as on if this call added markers or if markers already
        // exist in the drawing, so it follows the drawing's state rather than only this call's
        // result.
        DuctRibbon.SetConnectionsVisible(count > 0 || DuctEntityWriter.HasConnectorMarkers(document.Database));
        CadConsole.WriteLine(count == 0 ? "Selected entity has no 2Duct connector metadata." : $"Created {count} connector marker(s).");
    }

    [CommandMethod("2DSHOWALLCONNS")]
    public void ShowAllConnectors()
    {
        if (!LicenseRuntime.Require(LicenseEntitlement.UseAdvancedTools))
        {
            return;
        }

        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }

        // Markers are written for the whole drawing without any selection.
        var count = DuctEntityWriter.WriteAllConnectors(document.Database);
        DuctRibbon.SetConnectionsVisible(count > 0 || DuctEntityWriter.HasConnectorMarkers(document.Database));
        CadConsole.WriteLine($"Created {count} connector marker(s).");
    }

    /// <summary>
    /// Acts as a toggle driven by the drawing rather than a stored flag. Any existing connector
    /// marker makes this call erase them all, and otherwise markers are written for every duct.
    /// </summary>
    [CommandMethod("2DTOGGLECONNS")]
    public void ToggleAllConnectors()
    {
        if (!LicenseRuntime.Require(LicenseEntitlement.UseAdvancedTools))
        {
            return;
        }

        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }

        if (DuctEntityWriter.HasConnectorMarkers(document.Database))
        {
            var removed = DuctEntityWriter.EraseConnectorMarkers(document.Database);
            DuctRibbon.SetConnectionsVisible(false);
            CadConsole.WriteLine($"Connections OFF. Removed {removed} connector marker(s).");
            return;
        }

        var count = DuctEntityWriter.WriteAllConnectors(document.Database);
        // If the drawing has no ducts with connectors, nothing is written and the ribbon stays off
        // even though this is the "on" branch.
        DuctRibbon.SetConnectionsVisible(count > 0);
        CadConsole.WriteLine($"Connections ON. Created {count} connector marker(s).");
    }

    /// <summary>
    /// UsePickSet lets SelectImplied read objects that were selected before the command started.
    /// </summary>
    [CommandMethod("2DLABELFLOWDATA", CommandFlags.UsePickSet)]
    public void LabelFlowData()
    {
        if (!LicenseRuntime.Require(LicenseEntitlement.UseAdvancedTools))
        {
            return;
        }

        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }

        var selection = document.Editor.SelectImplied();
        // A failed or empty implied selection gives an empty array, which triggers the fallback
        // below.
        var ids = selection.Status == PromptStatus.OK && selection.Value is not null
            ? selection.Value.GetObjectIds()
            : [];
        // With nothing preselected, every 2Duct duct and every component in the drawing is passed
        // to the label writer.
        if (ids.Length == 0)
        {
            ids = DuctEntityWriter.ListDuctObjectIds(document.Database)
                .Concat(ComponentAnnotationWriter.ListComponentIds(document.Database))
                .ToArray();
        }
        var count = FlowAnnotationService.WriteLabels(document.Database, ids);
        // Forces a redraw so that new or updated labels appear immediately.
        document.Editor.UpdateScreen();
        CadConsole.WriteLine(count > 0 ? $"Created or updated {count} flow data label(s)." : "No labelable 2Duct ducts or airflow terminals were found.");
    }

    /// <summary>
    /// Erases generated markers, labels and fitting objects, and sets the ribbon's connection state
    /// to off to match.
    /// </summary>
    [CommandMethod("2DCLEARMARKERS")]
    public void ClearMarkers()
    {
        if (!LicenseRuntime.Require(LicenseEntitlement.UseAdvancedTools))
        {
            return;
        }

        var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null)
        {
            return;
        }

        var count = DuctEntityWriter.EraseGeneratedMarkers(document.Database);
        DuctRibbon.SetConnectionsVisible(false);
        CadConsole.WriteLine($"Removed {count} generated marker/label/fitting object(s).");
    }

    /// <summary>
    /// Delegates to ClearLabelLayer with the duct text layer name and "duct" as the noun. The
    /// component command below passes the component annotation layer and "component" instead.
    /// Neither command checks a license entitlement before delegating.
    /// </summary>
    [CommandMethod("2DCLEANDUCTLABELS", CommandFlags.UsePickSet)]
    public void ClearDuctLabels()
    {
        ClearLabelLayer(DuctEntityWriter.TextLayerName, "duct");
    }

    [CommandMethod("2DCLEANCOMPONENTLABELS", CommandFlags.UsePickSet)]
    public void ClearComponentLabels()
    {
        ClearLabelLayer(ComponentAnnotationWriter.LayerName, "component");
    }

}
