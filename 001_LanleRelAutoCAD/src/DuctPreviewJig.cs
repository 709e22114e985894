/*
 * Shows a live plan-outline preview of a duct run while the user picks its end point, and finds
 * duct-related entities in a drawing. Drag builds a DuctPreviewJig and runs it through
 * Editor.Drag. During the drag, Sampler updates the end point and WorldDraw redraws the outline
 * from it. Sampler records Enter or a typed keyword in fields, and Drag turns those into the
 * status it returns. DuctQuery uses an extended-data selection filter when the database is the
 * active document's, and otherwise scans model space by entity type.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using LanleRel.Core.Ducts;
using LanleRel.Core.Geometry;
using CadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LanleRel.AutoCAD;

/// <summary>
/// Only end, finishedWithEnter and keyword change during a drag; Drag reads them after Editor.Drag
/// returns.
/// </summary>
internal sealed class DuctPreviewJig : DrawJig
{
    private readonly Point3d start;
    private readonly DuctDimensions dimensions;
    private readonly DuctDimensions? transitionToDimensions;
    private readonly DuctReducerType reducerType;
    /// <summary>
    /// Held flattened to the XY plane and normalized, or null when not given or near-vertical.
    /// </summary>
    private readonly Vector3d? constrainedDirection;
    private readonly bool allowReverseConstrainedDirection;
    private readonly string message;
    private readonly string[] keywords;
    private readonly EntityColor previewColor;
    /// <summary>
    /// Factor applied to DuctDimensions sizes before drawing; the 0.001 tolerances compare raw
    /// drawing-unit distances.
    /// </summary>
    private readonly double unitScale;
    private Point3d end;
    private bool finishedWithEnter;
    private string? keyword;

    private DuctPreviewJig(
        Point3d start,
        DuctDimensions dimensions,
        string message,
        string[] keywords,
        DuctDimensions? transitionToDimensions = null,
        DuctReducerType reducerType = DuctReducerType.Symmetric,
        Vector3d? constrainedDirection = null,
        bool allowReverseConstrainedDirection = false)
    {
        this.start = start;
        this.dimensions = dimensions;
        this.message = message;
        this.keywords = keywords;
        this.transitionToDimensions = transitionToDimensions;
        this.reducerType = reducerType;
        this.constrainedDirection = PlanDirection(constrainedDirection);
        this.allowReverseConstrainedDirection = allowReverseConstrainedDirection;
        unitScale = DrawingUnitConverter.Scale(HostApplicationServices.WorkingDatabase);
        previewColor = DuctPreviewColor.Current();
        // Starting end at start means nothing is drawn until a point more than 0.001 away is
        // sampled.
        end = start;
    }

    public static DuctPreviewResult Drag(
        Editor editor,
        Point3d start,
        DuctDimensions dimensions,
        string message,
        string[]? keywords = null,
        DuctDimensions? transitionToDimensions = null,
        DuctReducerType reducerType = DuctReducerType.Symmetric,
        Vector3d? constrainedDirection = null,
        bool allowReverseConstrainedDirection = false)
    {
        // A null keyword list becomes an empty array, so Sampler's loop needs no null check.
        var jig = new DuctPreviewJig(start, dimensions, message, keywords ?? Array.Empty<string>(), transitionToDimensions, reducerType, constrainedDirection, allowReverseConstrainedDirection);
        var result = editor.Drag(jig);
        // Sampler stops the drag with Cancel for Enter and keywords too, so the raw status would
        // read as cancelled. The recorded flags restore the real outcome, with Enter taking
        // priority. End is returned in every case.
        var status = jig.finishedWithEnter
            ? PromptStatus.None
            : string.IsNullOrWhiteSpace(jig.keyword)
                ? result.Status
                : PromptStatus.Keyword;
        return new DuctPreviewResult(status, jig.End, jig.keyword);
    }

    public Point3d End { get => end; }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        // NullResponseAccepted lets Enter end the prompt with PromptStatus.None, which is recorded
        // below instead of being treated as an error.
        var options = new JigPromptPointOptions(message)
        {
            BasePoint = start,
            UseBasePoint = true,
            UserInputControls =
                UserInputControls.GovernedByOrthoMode |
                UserInputControls.NullResponseAccepted |
                UserInputControls.Accept3dCoordinates |
                UserInputControls.GovernedByUCSDetect
        };
        // Keywords are added again on every sample because the options object is rebuilt on each
        // call.
        foreach (var keyword in keywords)
        {
            options.Keywords.Add(keyword);
        }

        var result = prompts.AcquirePoint(options);
        // Cancel ends the drag loop; finishedWithEnter lets Drag report None instead.
        if (result.Status == PromptStatus.None)
        {
            finishedWithEnter = true;
            return SamplerStatus.Cancel;
        }

        if (result.Status == PromptStatus.Keyword)
        {
            keyword = result.StringResult;
            return SamplerStatus.Cancel;
        }

        // Escape and other non-OK results set neither flag, so Drag passes the drag status
        // through.
        if (result.Status != PromptStatus.OK)
        {
            return SamplerStatus.Cancel;
        }

        var nextPoint = result.Value;
        // Projects the cursor onto the constrained axis. With start (0,0,0), direction (1,0,0) and
        // cursor (5,3,2), progress is 5 and end becomes (5,0,0). A cursor at (-5,3,0) snaps back
        // to start unless reverse is allowed, which gives (-5,0,0).
        if (constrainedDirection is { } direction)
        {
            var progress = (nextPoint - start).DotProduct(direction);
            nextPoint = (allowReverseConstrainedDirection ? Math.Abs(progress) > 0.001 : progress > 0.001)
                ? start + (direction * progress)
                : start;
        }

        // Moves under 0.001 return NoChange, so no redraw is requested.
        if (nextPoint.DistanceTo(end) < 0.001)
        {
            return SamplerStatus.NoChange;
        }

        end = nextPoint;
        return SamplerStatus.OK;
    }

    protected override bool WorldDraw(WorldDraw draw)
    {
        // A zero-length run draws nothing but still reports the drawing as handled.
        if (start.DistanceTo(end) <= 0.001)
        {
            return true;
        }

        draw.SubEntityTraits.TrueColor = previewColor;
        if (transitionToDimensions is not null)
        {
            DrawTransitionPreview(draw, start, end, dimensions, transitionToDimensions, reducerType, unitScale);
            return true;
        }

        if (dimensions.Shape == DuctShape.Circular || dimensions.Shape == DuctShape.Flexible)
        {
            // Flexible ducts are previewed like circular ones, sized by diameter.
            DrawCircularPreview(draw, start, end, (dimensions.Diameter * unitScale) / 2);
        }
        else
        {
            DrawRectangularPreview(draw.Geometry, start, end, dimensions.Width * unitScale, dimensions.Height * unitScale);
        }
        return true;
    }

    private static void DrawTransitionPreview(WorldDraw draw, Point3d start, Point3d end, DuctDimensions fromDimensions, DuctDimensions toDimensions, DuctReducerType reducerType, double unitScale)
    {
        var direction = end - start;
        if (direction.Length <= 0.001)
        {
            return;
        }

        var frame = BuildFrame(direction.GetNormal());
        var fromHalfWidth = PreviewHalfWidth(fromDimensions) * unitScale;
        var toHalfWidth = PreviewHalfWidth(toDimensions) * unitScale;
        // The offset shifts the outlet centre sideways so one edge stays straight. With
        // half-widths 200 and 100, AsymmetricLeft gives offset 100, so toL lands at end + Y*200,
        // in line with fromL. AsymmetricRight gives -100, which aligns toR with fromR.
        var offset = reducerType switch
        {
            DuctReducerType.AsymmetricLeft => fromHalfWidth - toHalfWidth,
            DuctReducerType.AsymmetricRight => toHalfWidth - fromHalfWidth,
            _ => 0
        };
        var transitionCentre = end + (frame.Y * offset);
        var fromL = start + (frame.Y * fromHalfWidth);
        var fromR = start - (frame.Y * fromHalfWidth);
        var toL = transitionCentre + (frame.Y * toHalfWidth);
        var toR = transitionCentre - (frame.Y * toHalfWidth);
        draw.Geometry.WorldLine(fromL, toL);
        draw.Geometry.WorldLine(toL, toR);
        draw.Geometry.WorldLine(toR, fromR);
        draw.Geometry.WorldLine(fromR, fromL);
        // Diagonals appear only between two rectangular sizes of different height. AsymmetricRight
        // omits fromR–toL and AsymmetricLeft omits fromL–toR; Symmetric draws both.
        if (fromDimensions.Shape == DuctShape.Rectangular && toDimensions.Shape == DuctShape.Rectangular && Math.Abs(fromDimensions.Height - toDimensions.Height) > 0.001)
        {
            if (reducerType != DuctReducerType.AsymmetricRight)
            {
                draw.Geometry.WorldLine(fromR, toL);
            }
            if (reducerType != DuctReducerType.AsymmetricLeft)
            {
                draw.Geometry.WorldLine(fromL, toR);
            }
        }
        if (fromDimensions.Shape == DuctShape.Circular || toDimensions.Shape == DuctShape.Circular)
        {
            // A centre line in colour index 7 marks a transition with a circular end.
            draw.SubEntityTraits.Color = 7;
            draw.Geometry.WorldLine(start, transitionCentre);
        }
    }

    /// <summary>
    /// Half the plan width before unit scaling: Width for rectangular and other non-round shapes,
    /// half the Diameter for circular and flexible.
    /// </summary>
    private static double PreviewHalfWidth(DuctDimensions dimensions) =>
        (dimensions.Shape != DuctShape.Circular && dimensions.Shape != DuctShape.Flexible)
            ? dimensions.Width / 2
            : dimensions.Diameter / 2;

    /// <summary>
    /// Draws two side lines offset by half the width along frame.Y, joined by end caps at start and
    /// end.
    /// </summary>
    private static void DrawRectangularPreview(WorldGeometry geometry, Point3d start, Point3d end, double width, double height)
    {
        var direction = end - start;
        if (direction.Length <= 0.001)
        {
            return;
        }

        var frame = BuildFrame(direction.GetNormal());
        var halfWidth = width / 2;
        var startLeft = start + (frame.Y * halfWidth);
        var endLeft = end + (frame.Y * halfWidth);
        var startRight = start - (frame.Y * halfWidth);
        var endRight = end - (frame.Y * halfWidth);
        geometry.WorldLine(startLeft, endLeft);
        geometry.WorldLine(startRight, endRight);
        geometry.WorldLine(startLeft, startRight);
        geometry.WorldLine(endLeft, endRight);
    }

    /// <summary>
    /// Uses the same rectangle as the rectangular preview, with the radius as half-width, plus a
    /// centre line in colour index 7.
    /// </summary>
    private static void DrawCircularPreview(WorldDraw draw, Point3d start, Point3d end, double radius)
    {
        var direction = end - start;
        if (direction.Length <= 0.001)
        {
            return;
        }

        var frame = BuildFrame(direction.GetNormal());
        var startLeft = start + (frame.Y * radius);
        var endLeft = end + (frame.Y * radius);
        var startRight = start - (frame.Y * radius);
        var endRight = end - (frame.Y * radius);
        draw.Geometry.WorldLine(startLeft, endLeft);
        draw.Geometry.WorldLine(startRight, endRight);
        draw.Geometry.WorldLine(startLeft, startRight);
        draw.Geometry.WorldLine(endLeft, endRight);
        draw.SubEntityTraits.Color = 7;
        draw.Geometry.WorldLine(start, end);
    }

    /// <summary>
    /// Returns side and up vectors perpendicular to the run. The side vector is world Z crossed
    /// with the axis. When the axis is within about 11.5° of vertical (|dot| &gt; 0.98), world Y is
    /// used instead to avoid a near-zero cross product. For xAxis (1,0,0) this gives Y = (0,1,0)
    /// and Z = (0,0,1).
    /// </summary>
    private static PreviewFrame BuildFrame(Vector3d xAxis)
    {
        var reference = Vector3d.ZAxis;
        if (Math.Abs(xAxis.DotProduct(reference)) > 0.98)
        {
            reference = Vector3d.YAxis;
        }

        var y = reference.CrossProduct(xAxis).GetNormal();
        var z = xAxis.CrossProduct(y).GetNormal();
        return new(Y: y, Z: z);
    }

    /// <summary>
    /// Drops the Z component and normalizes, so (3,4,5) becomes (0.6,0.8,0). A vertical direction
    /// such as (0,0,1) yields null, which removes the constraint.
    /// </summary>
    private static Vector3d? PlanDirection(Vector3d? direction)
    {
        if (direction is not { } value)
        {
            return null;
        }

        var planar = new Vector3d(value.X, value.Y, 0);
        return planar.Length <= 0.001 ? null : planar.GetNormal();
    }

    private readonly record struct PreviewFrame(Vector3d Y, Vector3d Z);
}

/// <summary>
/// Value is the jig's end point even when Status is Keyword, None or Cancel; Keyword is null unless
/// one was typed.
/// </summary>
internal readonly record struct DuctPreviewResult(PromptStatus Status, Point3d Value, string? Keyword = null);

internal static class DuctQuery
{
    /// <summary>
    /// Candidates can add annotation entities to the search; WithFlanges adds flange markers
    /// instead.
    /// </summary>
    public static IEnumerable<ObjectId> Candidates(Database database, Transaction transaction, bool annotations = false) =>
        Find(database, transaction, annotations, flanges: false);

    internal static IEnumerable<ObjectId> WithFlanges(Database database, Transaction transaction) =>
        Find(database, transaction, annotations: false, flanges: true);

    private static IEnumerable<ObjectId> Find(Database database, Transaction transaction, bool annotations, bool flanges)
    {
        var document = CadApplication.DocumentManager.MdiActiveDocument;
        // SelectAll works through the active document's editor, so the filter is used only for
        // that document's database. Any other database falls through to the model-space scan.
        if (document is not null && document.Database == database)
        {
            // Entities match when they carry extended data registered under any of these
            // application names.
            var markers = new List<TypedValue> { new((int)DxfCode.Operator, "<OR"), new((int)DxfCode.ExtendedDataRegAppName, Metadata.AppName), new((int)DxfCode.ExtendedDataRegAppName, "CADVENT_MODERN"), new((int)DxfCode.ExtendedDataRegAppName, ComponentMetadata.AppName), new((int)DxfCode.ExtendedDataRegAppName, ComponentMetadata.LegacyAppName) };
            if (flanges)
            {
                markers.Add(new((int)DxfCode.ExtendedDataRegAppName, DuctDisplayService.FlangeApp));
            }
            if (annotations)
            {
                foreach (var appName in new[] { AnnotationLabelRegistry.DuctAppName, AnnotationLabelRegistry.ComponentAppName, FlowAnnotationService.DuctAppName, FlowAnnotationService.ComponentAppName })
                {
                    markers.Add(new((int)DxfCode.ExtendedDataRegAppName, appName));
                }
                // Plain lines, arcs and text on 2DUCT_* layers are taken as annotations even when
                // they carry no extended data.
                markers.Add(new((int)DxfCode.Operator, "<AND"));
                markers.Add(new((int)DxfCode.Start, "LINE,ARC,TEXT,MTEXT"));
                markers.Add(new((int)DxfCode.LayerName, "2DUCT_*"));
                markers.Add(new((int)DxfCode.Operator, "AND>"));
            }
            // Closes the OR group; the model layout condition outside it is combined with the
            // group by AND, so only model-space entities match.
            markers.Add(new((int)DxfCode.Operator, "OR>"));
            markers.Add(new((int)DxfCode.LayoutName, "Model"));
            var selection = document.Editor.SelectAll(new SelectionFilter(markers.ToArray()));
            // A failed or empty selection yields an empty array rather than null.
            return selection.Status == PromptStatus.OK && selection.Value is not null
                ? selection.Value.GetObjectIds()
                : Array.Empty<ObjectId>();
        }

        // Matches by entity type alone, without the application-name or layer checks, and skips
        // erased ids. TEXT and MTEXT are included only when annotations are requested.
        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        return modelSpace.Cast<ObjectId>().Where(id => !id.IsErased && (id.ObjectClass.DxfName == "LWPOLYLINE" || id.ObjectClass.DxfName == "LINE" || id.ObjectClass.DxfName == "POLYLINE" || id.ObjectClass.DxfName == "3DSOLID" || id.ObjectClass.DxfName == "INSERT" || (annotations && (id.ObjectClass.DxfName == "TEXT" || id.ObjectClass.DxfName == "MTEXT")))).ToArray();
    }
}
