using System;
using System.Collections.Generic;
using System.Linq;

namespace LanleRel.AutoCAD;

/// <summary>
/// Plan drawing of a built-in component, in millimetres about the block origin. The same sketch
/// becomes the block geometry (ComponentLibrary) and the dialog preview (ComponentsForm), and its
/// body rectangles and extents give the flexible-duct connection faces and insertion anchors.
/// </summary>
internal sealed class ComponentSketch
{
    /// <summary>
    /// Half the face thickness of a wall-mounted terminal seen edge-on; its neck starts below it.
    /// DuctAirflowCalculator.ReadWallConnection and the insert jig rely on this value.
    /// </summary>
    private const double WallFaceHalfThickness = 7.5;

    /// <summary>
    /// A plenum box is drawn this far outside the body on every side.
    /// </summary>
    private const double PlenumMargin = 25.0;

    private static readonly IReadOnlyList<SketchPoint> NoPoints = Array.Empty<SketchPoint>();

    private readonly List<ComponentSketchEntity> entities = [];

    private ComponentSketch()
    {
    }

    public IReadOnlyList<ComponentSketchEntity> Entities => entities;

    /// <summary>
    /// Extents of everything drawn, arrows and text included, to fit the preview.
    /// </summary>
    public ComponentSketchBounds Bounds { get; private set; }

    /// <summary>
    /// Extents of the component body about the origin, without airflow arrows, plenum box and text.
    /// </summary>
    public ComponentSketchBounds PhysicalBounds { get; private set; }

    public static ComponentSketch Create(ComponentProperties properties)
    {
        var sketch = new ComponentSketch();
        var block = properties.BlockName.ToUpperInvariant();
        var circular = ComponentLibrary.NormalizeShape(properties.Shape) == ComponentLibrary.CircularShape;
        // A circular component is sized by its larger side, as the insert jig measures it.
        var width = circular ? Math.Max(properties.Width, properties.Height) : properties.Width;
        var height = circular ? width : properties.Height;

        // Wall-mounted grilles and slot diffusers are seen edge-on, whatever their ceiling symbol.
        if (ComponentLibrary.IsWallMountedTerminal(properties))
            sketch.DrawWallTerminal(properties, properties.Width);
        else if (block.Contains("4WAY_DIFFUSER_RECT"))
            sketch.DrawFourWayDiffuser(properties, width, height);
        else if (block.Contains("4WAY_DIFFUSER_ROUND"))
            sketch.DrawRoundDiffuser(properties, width, 0.75, 0.45);
        else if (block.Contains("SLOT_DIFFUSER"))
            sketch.DrawSlotDiffuser(properties, properties.Width, properties.Height);
        else if (block.Contains("LINEAR_GRILLE"))
            sketch.DrawLinearGrille(properties, width, height);
        else if (block.Contains("RETURN_EXHAUST_GRILLE"))
            sketch.DrawReturnGrille(properties, width, height);
        else if (ComponentLibrary.IsRoundJetNozzle(properties))
            sketch.DrawJetNozzle(width);
        else if (block.Contains("PV_VALVE"))
            sketch.DrawRoundDiffuser(properties, width, 0.6, 0.1);
        else if (block.Contains("SWIRL_DIFFUSER"))
            sketch.DrawSwirlDiffuser(properties, width);
        else if (ComponentLibrary.IsDamper(properties))
            sketch.DrawDamper(properties, width);
        else if (ComponentLibrary.IsAccessory(properties))
            sketch.DrawAccessory(block, width);
        else if (ComponentLibrary.SupportsModelChoice(properties.BlockName))
            sketch.DrawEquipment(properties, width, height);
        else if (circular)
            sketch.Circle(0, 0, width / 2);
        else
            sketch.Rectangle(-width / 2, -height / 2, width / 2, height / 2);

        sketch.PhysicalBounds = Extents(sketch.entities.Where(IsPhysical), width, height);
        if (properties.IncludePlenumBox)
        {
            var body = sketch.PhysicalBounds;
            sketch.Rectangle(body.MinX - PlenumMargin, body.MinY - PlenumMargin,
                body.MaxX + PlenumMargin, body.MaxY + PlenumMargin, ComponentSketchStyle.Plenum);
        }

        sketch.Bounds = Extents(sketch.entities, width, height);
        return sketch;
    }

    /// <summary>
    /// Edge view: a face 15 mm thick facing +Y and a neck of the grille neck length below it. The
    /// two neck sides are ByLayer vertical lines at x = ±width/2; the neck's lower end is the duct
    /// connection.
    /// </summary>
    private void DrawWallTerminal(ComponentProperties properties, double width)
    {
        var half = width / 2;
        var neckBottom = -WallFaceHalfThickness - FittingDefaults.GrilleNeckLength;
        Rectangle(-half, -WallFaceHalfThickness, half, WallFaceHalfThickness);
        Line(-half, -WallFaceHalfThickness, -half, neckBottom, ComponentSketchStyle.Connection);
        Line(half, -WallFaceHalfThickness, half, neckBottom, ComponentSketchStyle.Connection);
        var neckMiddle = (neckBottom - WallFaceHalfThickness) / 2;
        var neckHalf = (-WallFaceHalfThickness - neckBottom) / 2;
        if (properties.IncludeDamper)
            DamperSymbol(0, neckMiddle, half * 0.8, neckHalf * 0.6, ComponentSketchStyle.Auxiliary);
        if (properties.IncludeFilter)
            FilterSymbol(-half, neckMiddle - neckHalf * 0.3, half, neckMiddle + neckHalf * 0.3);
        if (properties.ShowAirflowArrows)
        {
            var length = Math.Max(20, width * 0.2);
            AirflowArrow(properties, 0, WallFaceHalfThickness + length * 0.2, 0, 1, length);
        }
    }

    private void DrawFourWayDiffuser(ComponentProperties properties, double width, double height)
    {
        var halfWidth = width / 2;
        var halfHeight = height / 2;
        var neckWidth = halfWidth * 0.45;
        var neckHeight = halfHeight * 0.45;
        Rectangle(-halfWidth, -halfHeight, halfWidth, halfHeight);
        Rectangle(-neckWidth, -neckHeight, neckWidth, neckHeight);
        // The four throw directions meet the face at its corners.
        Line(-neckWidth, -neckHeight, -halfWidth, -halfHeight);
        Line(neckWidth, -neckHeight, halfWidth, -halfHeight);
        Line(neckWidth, neckHeight, halfWidth, halfHeight);
        Line(-neckWidth, neckHeight, -halfWidth, halfHeight);
        if (properties.IncludeDamper)
            DamperSymbol(0, 0, neckWidth * 0.8, neckHeight * 0.8, ComponentSketchStyle.Auxiliary);
        if (properties.ShowAirflowArrows)
            FourAirflowArrows(properties, halfWidth, halfHeight);
    }

    /// <summary>
    /// Round face with two inner rings given as fractions of the radius: 4-way round diffusers
    /// show their cones, PV valves their disc.
    /// </summary>
    private void DrawRoundDiffuser(ComponentProperties properties, double diameter, double ring, double neck)
    {
        var radius = diameter / 2;
        Circle(0, 0, radius);
        Circle(0, 0, radius * ring);
        Circle(0, 0, radius * neck);
        if (properties.IncludeDamper)
            DamperSymbol(0, 0, radius * neck * 0.7, radius * neck * 0.7, ComponentSketchStyle.Auxiliary);
        if (properties.ShowAirflowArrows)
            FourAirflowArrows(properties, radius, radius);
    }

    private void DrawSwirlDiffuser(ComponentProperties properties, double diameter)
    {
        var radius = diameter / 2;
        Circle(0, 0, radius);
        Circle(0, 0, radius * 0.3);
        // Eight curved vanes between the hub and the rim.
        for (var vane = 0; vane < 8; vane++)
        {
            var angle = vane * Math.PI / 4;
            var outer = angle + Math.PI / 6;
            Polyline(
                [
                    new SketchPoint(Math.Cos(angle) * radius * 0.35, Math.Sin(angle) * radius * 0.35),
                    new SketchPoint(Math.Cos(outer) * radius * 0.9, Math.Sin(outer) * radius * 0.9)
                ],
                false,
                bulges: [0.25, 0]);
        }

        if (properties.ShowAirflowArrows)
            FourAirflowArrows(properties, radius, radius);
    }

    /// <summary>
    /// Slots and the gaps between them share the height equally, so n slots give 2n - 1 bands;
    /// with the 20 mm slot bank height each band is 20 mm.
    /// </summary>
    private void DrawSlotDiffuser(ComponentProperties properties, double width, double height)
    {
        var halfWidth = width / 2;
        var halfHeight = height / 2;
        var slots = ComponentLibrary.NormalizeSlotCount(properties.SlotCount);
        var band = height / (2 * slots - 1);
        Rectangle(-halfWidth, -halfHeight, halfWidth, halfHeight);
        for (var line = 1; line < 2 * slots - 1; line++)
            Line(-halfWidth, -halfHeight + band * line, halfWidth, -halfHeight + band * line);
        if (properties.ShowAirflowArrows)
            SideAirflowArrows(properties, width, halfHeight);
    }

    private void DrawLinearGrille(ComponentProperties properties, double width, double height)
    {
        var core = DrawGrilleFrame(width, height);
        var rows = Math.Max(1, Math.Min(2, properties.GrilleRows));
        var rowHeight = (core.MaxY - core.MinY) / rows;
        for (var row = 0; row < rows; row++)
        {
            var rowBottom = core.MinY + rowHeight * row;
            if (row > 0)
                Line(core.MinX, rowBottom, core.MaxX, rowBottom);
            // Three blades per row.
            for (var blade = 1; blade <= 3; blade++)
                Line(core.MinX, rowBottom + rowHeight * blade / 4, core.MaxX, rowBottom + rowHeight * blade / 4);
        }

        DrawGrilleOptions(properties, core);
        if (properties.ShowAirflowArrows)
            SideAirflowArrows(properties, width, height / 2);
    }

    private void DrawReturnGrille(ComponentProperties properties, double width, double height)
    {
        var core = DrawGrilleFrame(width, height);
        Line(core.MinX, core.MinY, core.MaxX, core.MaxY);
        Line(core.MinX, core.MaxY, core.MaxX, core.MinY);
        DrawGrilleOptions(properties, core);
        if (properties.ShowAirflowArrows)
            FourAirflowArrows(properties, width / 2, height / 2);
    }

    /// <summary>
    /// Outer frame and the inset core that holds the blades; returns the core.
    /// </summary>
    private ComponentSketchBounds DrawGrilleFrame(double width, double height)
    {
        var inset = Math.Min(width, height) * 0.08;
        var core = new ComponentSketchBounds(-width / 2 + inset, -height / 2 + inset, width / 2 - inset, height / 2 - inset);
        Rectangle(-width / 2, -height / 2, width / 2, height / 2);
        Rectangle(core.MinX, core.MinY, core.MaxX, core.MaxY);
        return core;
    }

    private void DrawGrilleOptions(ComponentProperties properties, ComponentSketchBounds core)
    {
        var halfWidth = (core.MaxX - core.MinX) / 2;
        var halfHeight = (core.MaxY - core.MinY) / 2;
        if (properties.IncludeDamper)
            DamperSymbol(0, 0, halfWidth * 0.5, halfHeight * 0.6, ComponentSketchStyle.Auxiliary);
        if (properties.IncludeFilter)
            FilterSymbol(core.MinX, core.MinY, core.MaxX, core.MinY + halfHeight * 0.5);
    }

    /// <summary>
    /// The nozzle sits on the duct wall at the origin and throws along +Y: a cone from the full
    /// diameter at the wall to half of it at the outlet.
    /// </summary>
    private void DrawJetNozzle(double diameter)
    {
        var half = diameter / 2;
        Polyline(
            [
                new SketchPoint(-half, 0),
                new SketchPoint(half, 0),
                new SketchPoint(half / 2, half),
                new SketchPoint(-half / 2, half)
            ],
            true);
    }

    /// <summary>
    /// Damper body on the duct: the duct size across (Y) and size / 2.66 along the duct (X), the
    /// length the insert jig uses to seat a wall damper. The body is the first Primary rectangle
    /// (the connection face of a wall damper), then the blade (flap) and the damper code.
    /// </summary>
    private void DrawDamper(ComponentProperties properties, double size)
    {
        var halfLength = Math.Max(10, size) / 2.66 / 2;
        var halfSize = size / 2;
        Rectangle(-halfLength, -halfSize, halfLength, halfSize);
        DamperSymbol(0, 0, halfLength, halfSize, ComponentSketchStyle.Flap);
        var code = new[] { "MFSD", "MFD", "NRD", "CAV", "VAV", "FD", "MD" }
            .FirstOrDefault(candidate => ComponentLibrary.ContainsCodeToken(properties, candidate)) ?? string.Empty;
        if (code.Length > 0)
            Label(code, halfLength * 2, halfSize);
    }

    /// <summary>
    /// In-line accessory on the duct: the duct size across (Y), a length along the duct (X) that
    /// suits the accessory, and its symbol and code inside.
    /// </summary>
    private void DrawAccessory(string block, double size)
    {
        var halfSize = size / 2;
        var halfLength = block.Contains("FLEXIBLE_CONNECTION") ? 75.0
            : block.Contains("SILENCER") ? size
            : size / 4;
        Rectangle(-halfLength, -halfSize, halfLength, halfSize);
        if (block.Contains("FLEXIBLE_CONNECTION"))
        {
            FilterSymbol(-halfLength, -halfSize, halfLength, halfSize, ComponentSketchStyle.Primary);
            return;
        }

        string code;
        if (block.Contains("SILENCER"))
        {
            // Sound-absorbing splitter along the middle.
            Rectangle(-halfLength + size * 0.1, -halfSize / 2, halfLength - size * 0.1, halfSize / 2);
            code = "SIL";
        }
        else if (block.Contains("ELECTRIC_HEATER") || block.Contains("FILTER"))
        {
            FilterSymbol(-halfLength, -halfSize, halfLength, halfSize, ComponentSketchStyle.Primary);
            code = block.Contains("FILTER") ? "F" : "EH";
        }
        else
        {
            // Coils: one diagonal across the body.
            Line(-halfLength, -halfSize, halfLength, halfSize);
            code = block.Contains("DX_COIL") ? "DX" : block.Contains("WATER_COIL") ? "WC" : string.Empty;
        }

        if (code.Length > 0)
            Label(code, halfLength * 2, halfSize);
    }

    /// <summary>
    /// Air handling equipment: Width is the length (L) and Height the width (W). A heat recovery
    /// unit shows its crossing exchanger, a duct unit its fan; the model name is written above.
    /// </summary>
    private void DrawEquipment(ComponentProperties properties, double length, double width)
    {
        var halfLength = length / 2;
        var halfWidth = width / 2;
        Rectangle(-halfLength, -halfWidth, halfLength, halfWidth);
        if (ComponentLibrary.IsHeatRecoveryUnit(properties.BlockName))
        {
            Line(-halfLength, -halfWidth, halfLength, halfWidth);
            Line(-halfLength, halfWidth, halfLength, -halfWidth);
        }
        else
        {
            Circle(0, 0, Math.Min(halfLength, halfWidth) * 0.6);
        }

        if (ComponentLibrary.TryGetModelTemplate(properties.BlockName, properties.Model, out var template))
        {
            var textHeight = Math.Min(length, width) * 0.12;
            Text(template.DisplayName, 0, halfWidth + textHeight, textHeight);
        }
    }

    /// <summary>
    /// Code written above a damper or accessory body; the height follows the smaller body side.
    /// </summary>
    private void Label(string code, double bodyLength, double halfSize)
    {
        var textHeight = Math.Max(10, Math.Min(bodyLength, halfSize * 2) * 0.35);
        Text(code, 0, halfSize + textHeight, textHeight);
    }

    /// <summary>
    /// A blade at an angle through its pivot.
    /// </summary>
    private void DamperSymbol(double x, double y, double halfX, double halfY, ComponentSketchStyle style)
    {
        Line(x - halfX, y - halfY, x + halfX, y + halfY, style);
        Circle(x, y, Math.Min(halfX, halfY) * 0.2, style);
    }

    /// <summary>
    /// A zigzag of eight strokes across the box, as filter pleats, heater coils or a flexible
    /// connection's bellows.
    /// </summary>
    private void FilterSymbol(double minX, double minY, double maxX, double maxY, ComponentSketchStyle style = ComponentSketchStyle.Auxiliary)
    {
        const int strokes = 8;
        var points = Enumerable.Range(0, strokes + 1)
            .Select(index => new SketchPoint(minX + (maxX - minX) * index / strokes, index % 2 == 0 ? minY : maxY))
            .ToList();
        Polyline(points, false, style);
    }

    /// <summary>
    /// Arrows off all four sides, outward for supply and inward for return and extract air.
    /// </summary>
    private void FourAirflowArrows(ComponentProperties properties, double halfWidth, double halfHeight)
    {
        var length = Math.Max(20, Math.Min(halfWidth, halfHeight) * 0.5);
        var gap = length * 0.2;
        AirflowArrow(properties, halfWidth + gap, 0, 1, 0, length);
        AirflowArrow(properties, -halfWidth - gap, 0, -1, 0, length);
        AirflowArrow(properties, 0, halfHeight + gap, 0, 1, length);
        AirflowArrow(properties, 0, -halfHeight - gap, 0, -1, length);
    }

    /// <summary>
    /// Arrows off both long sides, for slot diffusers and linear grilles.
    /// </summary>
    private void SideAirflowArrows(ComponentProperties properties, double width, double halfHeight)
    {
        var length = Math.Max(20, Math.Min(width * 0.15, 150));
        var gap = length * 0.2;
        AirflowArrow(properties, 0, halfHeight + gap, 0, 1, length);
        AirflowArrow(properties, 0, -halfHeight - gap, 0, -1, length);
    }

    /// <summary>
    /// One arrow starting at the body side (x, y) along the outward unit direction; return and
    /// extract air point it back toward the body.
    /// </summary>
    private void AirflowArrow(ComponentProperties properties, double x, double y, double directionX, double directionY, double length)
    {
        var service = DuctLayerStyle.NormalizeName(properties.Service);
        var inward = string.Equals(service, "Return", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(service, "Extract", StringComparison.OrdinalIgnoreCase);
        var tailX = inward ? x + directionX * length : x;
        var tailY = inward ? y + directionY * length : y;
        var tipX = inward ? x : x + directionX * length;
        var tipY = inward ? y : y + directionY * length;
        var deltaX = tipX - tailX;
        var deltaY = tipY - tailY;
        var headLength = length * 0.35;
        var baseX = tipX - deltaX / length * headLength;
        var baseY = tipY - deltaY / length * headLength;
        var sideX = -deltaY / length * headLength * 0.5;
        var sideY = deltaX / length * headLength * 0.5;
        Line(tailX, tailY, baseX, baseY, ComponentSketchStyle.Airflow);
        Polyline(
            [
                new SketchPoint(tipX, tipY),
                new SketchPoint(baseX + sideX, baseY + sideY),
                new SketchPoint(baseX - sideX, baseY - sideY)
            ],
            true,
            ComponentSketchStyle.Airflow);
    }

    private void Line(double x1, double y1, double x2, double y2, ComponentSketchStyle style = ComponentSketchStyle.Primary) =>
        entities.Add(new ComponentSketchEntity(ComponentSketchKind.Line, x1, y1, x2, y2, 0, string.Empty, NoPoints, false, style));

    private void Rectangle(double minX, double minY, double maxX, double maxY, ComponentSketchStyle style = ComponentSketchStyle.Primary) =>
        entities.Add(new ComponentSketchEntity(ComponentSketchKind.Rectangle, minX, minY, maxX, maxY, 0, string.Empty, NoPoints, true, style));

    private void Circle(double x, double y, double radius, ComponentSketchStyle style = ComponentSketchStyle.Primary) =>
        entities.Add(new ComponentSketchEntity(ComponentSketchKind.Circle, x, y, x, y, radius, string.Empty, NoPoints, true, style));

    private void Polyline(IReadOnlyList<SketchPoint> points, bool closed, ComponentSketchStyle style = ComponentSketchStyle.Primary, IReadOnlyList<double>? bulges = null) =>
        entities.Add(new ComponentSketchEntity(ComponentSketchKind.Polyline, 0, 0, 0, 0, 0, string.Empty, points, closed, style, bulges));

    /// <summary>
    /// Text centred on (x, y); the text height goes in Radius.
    /// </summary>
    private void Text(string text, double x, double y, double height, ComponentSketchStyle style = ComponentSketchStyle.Primary) =>
        entities.Add(new ComponentSketchEntity(ComponentSketchKind.Text, x, y, x, y, height, text, NoPoints, false, style));

    private static bool IsPhysical(ComponentSketchEntity entity) =>
        entity.Kind != ComponentSketchKind.Text &&
        entity.Style != ComponentSketchStyle.Airflow &&
        entity.Style != ComponentSketchStyle.Plenum;

    /// <summary>
    /// Union of the entity extents; polyline arcs count by their vertices and text by an estimate
    /// of its width. With nothing drawn the nominal size about the origin is returned.
    /// </summary>
    private static ComponentSketchBounds Extents(IEnumerable<ComponentSketchEntity> sketchEntities, double width, double height)
    {
        var points = new List<SketchPoint>();
        foreach (var entity in sketchEntities)
        {
            switch (entity.Kind)
            {
                case ComponentSketchKind.Circle:
                case ComponentSketchKind.FilledCircle:
                    points.Add(new SketchPoint(entity.X1 - entity.Radius, entity.Y1 - entity.Radius));
                    points.Add(new SketchPoint(entity.X1 + entity.Radius, entity.Y1 + entity.Radius));
                    break;
                case ComponentSketchKind.Polyline:
                    points.AddRange(entity.Points);
                    break;
                case ComponentSketchKind.Text:
                    var halfTextWidth = entity.Text.Length * entity.Radius * 0.35;
                    points.Add(new SketchPoint(entity.X1 - halfTextWidth, entity.Y1 - entity.Radius / 2));
                    points.Add(new SketchPoint(entity.X1 + halfTextWidth, entity.Y1 + entity.Radius / 2));
                    break;
                default:
                    points.Add(new SketchPoint(entity.X1, entity.Y1));
                    points.Add(new SketchPoint(entity.X2, entity.Y2));
                    break;
            }
        }

        return points.Count == 0
            ? new ComponentSketchBounds(-width / 2, -height / 2, width / 2, height / 2)
            : new ComponentSketchBounds(
                points.Min(point => point.X),
                points.Min(point => point.Y),
                points.Max(point => point.X),
                points.Max(point => point.Y));
    }
}
