/*
 * Prompts for a duct start point and draws a ring at the cursor, sized from the duct's primary
 * size and the current view height. Sampler records whether input ended with Enter or a keyword,
 * and Drag turns that into the returned status: Enter becomes None, a keyword becomes Keyword, and
 * anything else keeps the editor's own status. If no point was ever sampled, the returned point
 * stays at the origin.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

internal sealed class DuctStartPointJig : DrawJig
{
    private const int RingSegments = 32;
    private readonly string message;
    private readonly double radius;
    private readonly string[] keywords;
    private readonly Autodesk.AutoCAD.Colors.EntityColor previewColor;
    private bool hasPoint;
    private Point3d point = Point3d.Origin;
    private bool finishedWithEnter;
    private string? keyword;

    private DuctStartPointJig(string message, double radius, string[] keywords)
    {
        this.message = message;
        this.radius = radius;
        this.keywords = keywords;
        // The colour is captured once, so a single drag keeps one preview colour.
        previewColor = DuctPreviewColor.Current();
    }

    public static DuctPreviewResult Drag(Editor editor, DuctDimensions dimensions, string message, string[]? keywords = null)
    {
        var jig = new DuctStartPointJig(message, ActiveRingRadius(editor, dimensions), keywords ?? Array.Empty<string>());
        var result = editor.Drag(jig);
        var status = jig.finishedWithEnter
            ? PromptStatus.None
            : !string.IsNullOrWhiteSpace(jig.keyword)
                ? PromptStatus.Keyword
                : result.Status;
        return new DuctPreviewResult(status, jig.point, jig.keyword);
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var options = new JigPromptPointOptions(message)
        {
            UserInputControls = UserInputControls.GovernedByOrthoMode
                | UserInputControls.NullResponseAccepted
                | UserInputControls.Accept3dCoordinates
                | UserInputControls.GovernedByUCSDetect,
        };
        foreach (var keyword in keywords) options.Keywords.Add(keyword);
        var pointResult = prompts.AcquirePoint(options);
        // Enter and keywords both end the drag with Cancel; the flags let Drag tell them apart
        // from a real cancel.
        if (pointResult.Status == PromptStatus.None)
        {
            finishedWithEnter = true;
            return SamplerStatus.Cancel;
        }
        if (pointResult.Status == PromptStatus.Keyword)
        {
            keyword = pointResult.StringResult;
            return SamplerStatus.Cancel;
        }
        if (pointResult.Status != PromptStatus.OK)
            return SamplerStatus.Cancel;
        // Cursor moves under 0.001 report NoChange, which skips a redraw.
        if (hasPoint && pointResult.Value.DistanceTo(point) < 0.001)
            return SamplerStatus.NoChange;
        point = pointResult.Value;
        hasPoint = true;
        return SamplerStatus.OK;
    }

    protected override bool WorldDraw(WorldDraw draw)
    {
        if (!hasPoint) return true;
        draw.SubEntityTraits.TrueColor = previewColor;
        DrawRing(draw.Geometry, point, radius);
        return true;
    }

    private static double ActiveRingRadius(Editor editor, DuctDimensions dimensions)
    {
        var primary = DrawingUnitConverter.MillimetersToDrawing(
            Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase,
            dimensions.PrimarySize);
        try
        {
            using var view = editor.GetCurrentView();
            // The radius is 12% of the primary size, clamped to between 0.6% and 2% of the view
            // height. Example: primary 200 and view height 10000 give 24, which is raised to 60
            // and then kept, since the cap is 200.
            return Math.Min(Math.Max(primary * 0.12, view.Height * 0.006), view.Height * 0.02);
        }
        catch
        {
            // If the view cannot be read, the radius uses 12% of the primary size, with a floor of
            // 0.001.
            return Math.Max(primary * 0.12, 0.001);
        }
    }

    /// <summary>
    /// Draws the ring as 32 chords in the XY plane at the centre's Z. The last chord ends at angle
    /// 2π, which closes the loop.
    /// </summary>
    private static void DrawRing(WorldGeometry geometry, Point3d center, double radius)
    {
        var previous = center + Vector3d.XAxis * radius;
        for (var index = 1; index <= RingSegments; index++)
        {
            var angle = System.Math.PI * 2 * index / RingSegments;
            var next = new Point3d(
                center.X + System.Math.Cos(angle) * radius,
                center.Y + System.Math.Sin(angle) * radius,
                center.Z);
            geometry.WorldLine(previous, next);
            previous = next;
        }
    }
}
