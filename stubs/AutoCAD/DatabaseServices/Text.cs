// Stand-in for AutoCAD's DBText and MText (AcDbText, AcDbMText): text boxes measured from height and
// character count (0.6 height per character), MText formatting codes laid out into lines and runs.
using System.Text;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public partial class DBText : Entity
{
    internal const double Advance = 0.6;

    private string textString = string.Empty;
    private Point3d position, alignmentPoint;
    private double height = 2.5, rotation;
    private TextHorizontalMode horizontalMode = TextHorizontalMode.TextLeft;
    private TextVerticalMode verticalMode = TextVerticalMode.TextBase;
    private ObjectId textStyleId;

    public string TextString { get => textString; set { AssertWriteEnabled(); textString = value ?? string.Empty; } }
    public double Height { get => height; set { AssertWriteEnabled(); height = value; } }
    public double Rotation { get => rotation; set { AssertWriteEnabled(); rotation = value; } }
    public TextHorizontalMode HorizontalMode { get => horizontalMode; set { AssertWriteEnabled(); horizontalMode = value; } }
    public TextVerticalMode VerticalMode { get => verticalMode; set { AssertWriteEnabled(); verticalMode = value; } }
    /// <summary>Not used by left-justified text: it keeps whatever was stored (the origin by default).</summary>
    public Point3d AlignmentPoint { get => alignmentPoint; set { AssertWriteEnabled(); alignmentPoint = value; } }
    /// <summary>
    /// Any non-left mode reports MiddleCenter in this stub, whereas AutoCAD's Justify reflects the
    /// actual pair of horizontal and vertical modes.
    /// </summary>
    public AttachmentPoint Justify => IsLeftAligned ? AttachmentPoint.BaseLeft : AttachmentPoint.MiddleCenter;

    public ObjectId TextStyleId
    {
        get => textStyleId.IsNull && IsResident ? Database.Textstyle : textStyleId;
        set { AssertWriteEnabled(); textStyleId = value; }
    }

    /// <summary>Left end of the baseline; for other justifications it follows from the alignment point.</summary>
    public Point3d Position
    {
        get => IsLeftAligned ? position : Local(Origin().X, Origin().Y);
        set { AssertWriteEnabled(); position = value; }
    }

    /// <summary>
    /// This method does nothing in this stub because the Position getter derives the baseline start
    /// from the alignment point on every read, whereas AutoCAD recomputes and stores the position
    /// when this is called.
    /// </summary>
    public void AdjustAlignment(Database alignmentDb) { }

    private bool IsLeftAligned => horizontalMode == TextHorizontalMode.TextLeft && verticalMode == TextVerticalMode.TextBase;

    internal double Width => MeasureWidth(textString, height);

    /// <summary>Advance of a string: "%%c", "%%d", "%%p" count as one character.</summary>
    internal static double MeasureWidth(string text, double characterHeight)
    {
        int count = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '%' && i + 2 < text.Length && text[i + 1] == '%') i += 2;
            count++;
        }

        return count * Advance * characterHeight;
    }

    /// <summary>Start of the baseline relative to the anchor, in the text's own frame.</summary>
    private (double X, double Y) Origin()
    {
        if (IsLeftAligned) return (0, 0);
        double w = Width;
        double x = horizontalMode switch
        {
            TextHorizontalMode.TextCenter or TextHorizontalMode.TextMid => -w / 2,
            TextHorizontalMode.TextRight => -w,
            _ => 0
        };
        double y = horizontalMode == TextHorizontalMode.TextMid ? -height / 2 : verticalMode switch
        {
            TextVerticalMode.TextVerticalMid => -height / 2,
            TextVerticalMode.TextTop => -height,
            _ => 0
        };
        return (x, y);
    }

    private Point3d Anchor => IsLeftAligned ? position : alignmentPoint;

    private Point3d Local(double x, double y)
    {
        double c = Math.Cos(rotation), s = Math.Sin(rotation);
        return Anchor + new Vector3d(x * c - y * s, x * s + y * c, 0);
    }

    private Point3d[] Corners()
    {
        var (x, y) = Origin();
        double w = Width;
        return [Local(x, y), Local(x + w, y), Local(x + w, y + height), Local(x, y + height)];
    }

    internal override Extents3d? ComputeExtents() => Box(Corners());

    public override double PickDistance(Point3d point) => Polygon.DistanceXY(Corners(), point);

    internal override void SubTransformBy(Matrix3d transform)
    {
        Vector3d direction = new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0).TransformBy(transform);
        position = position.TransformBy(transform);
        alignmentPoint = alignmentPoint.TransformBy(transform);
        height *= PlanarScale(transform);
        rotation = Math.Atan2(direction.Y, direction.X);
        if (rotation < 0) rotation += 2 * Math.PI;
    }

    internal override Point3d[] DefaultGripPoints() => [Anchor];

    internal override void MoveDefaultGrip(int index, Vector3d offset)
    {
        position += offset;
        alignmentPoint += offset;
    }
}

public partial class MText : Entity
{
    private string contents = string.Empty;
    private Point3d location;
    private double textHeight = 2.5, rotation, width, lineSpacingFactor = 1.0;
    private AttachmentPoint attachment = AttachmentPoint.TopLeft;
    private LineSpacingStyle lineSpacingStyle = LineSpacingStyle.AtLeast;
    private ObjectId textStyleId;
    private bool backgroundFill, useBackgroundColor;

    public string Contents { get => contents; set { AssertWriteEnabled(); contents = value ?? string.Empty; } }
    public Point3d Location { get => location; set { AssertWriteEnabled(); location = value; } }
    public double TextHeight { get => textHeight; set { AssertWriteEnabled(); textHeight = value; } }
    public double Rotation { get => rotation; set { AssertWriteEnabled(); rotation = value; } }
    public double Width { get => width; set { AssertWriteEnabled(); width = value; } }
    public Vector3d Direction => new(Math.Cos(rotation), Math.Sin(rotation), 0);
    public AttachmentPoint Attachment { get => attachment; set { AssertWriteEnabled(); attachment = value; } }
    public LineSpacingStyle LineSpacingStyle { get => lineSpacingStyle; set { AssertWriteEnabled(); lineSpacingStyle = value; } }
    public double LineSpacingFactor { get => lineSpacingFactor; set { AssertWriteEnabled(); lineSpacingFactor = value; } }

    /// <summary>Distance between baselines: 5/3 of the text height times the spacing factor.</summary>
    public double LineSpaceDistance
    {
        get => lineSpacingFactor * textHeight * 5 / 3;
        set { AssertWriteEnabled(); lineSpacingFactor = value / (textHeight * 5 / 3); }
    }

    public bool BackgroundFill { get => backgroundFill; set { AssertWriteEnabled(); backgroundFill = value; } }
    public bool UseBackgroundColor { get => useBackgroundColor; set { AssertWriteEnabled(); useBackgroundColor = value; } }

    public ObjectId TextStyleId
    {
        get => textStyleId.IsNull && IsResident ? Database.Textstyle : textStyleId;
        set { AssertWriteEnabled(); textStyleId = value; }
    }

    internal override Extents3d? ComputeExtents() => Union(Parts().Select(p => p.ComputeExtents())) ?? new Extents3d(location, location);

    public override double PickDistance(Point3d point) =>
        Parts().Select(p => p.PickDistance(point)).DefaultIfEmpty(location.DistanceTo(new Point3d(point.X, point.Y, location.Z))).Min();

    internal override IEnumerable<Entity> SubExplode() => Parts();

    internal override void SubTransformBy(Matrix3d transform)
    {
        Vector3d direction = Direction.TransformBy(transform);
        double scale = PlanarScale(transform);
        location = location.TransformBy(transform);
        textHeight *= scale;
        width *= scale;
        rotation = Math.Atan2(direction.Y, direction.X);
        if (rotation < 0) rotation += 2 * Math.PI;
    }

    internal override Point3d[] DefaultGripPoints() => [location];
    internal override void MoveDefaultGrip(int index, Vector3d offset) => location += offset;

    // ---- layout ----

    private sealed class Run
    {
        internal string Text = string.Empty;
        internal double Height;
        internal double Rise;
        internal double X;
        internal bool StackedTop;
    }

    private sealed class Line
    {
        internal List<Run> Runs = [];
        internal double Width;
        internal double MaxHeight;
    }

    /// <summary>Splits the contents into lines (\P) of runs sharing one height; \H, \S, \~ and braces are honoured, other codes dropped.</summary>
    private List<Line> Layout()
    {
        // Lines break only at \P and newline characters, and Width never wraps them, whereas
        // AutoCAD wraps text that runs past a non-zero width.
        var lines = new List<Line> { new() };
        var heights = new Stack<double>();
        double height = textHeight;
        var text = new StringBuilder();

        void Flush()
        {
            if (text.Length == 0) return;
            Line line = lines[lines.Count - 1];
            line.Runs.Add(new Run { Text = text.ToString(), Height = height, X = line.Width });
            line.Width += DBText.MeasureWidth(text.ToString(), height);
            line.MaxHeight = Math.Max(line.MaxHeight, height);
            text.Clear();
        }

        string s = contents;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '{') { Flush(); heights.Push(height); continue; }
            if (c == '}') { Flush(); if (heights.Count > 0) height = heights.Pop(); continue; }
            if (c == '\n') { Flush(); lines.Add(new Line()); continue; }
            if (c != '\\' || i + 1 >= s.Length) { text.Append(c); continue; }

            char code = s[++i];
            switch (code)
            {
                case 'P':
                    Flush();
                    lines.Add(new Line());
                    break;
                case '~':
                    text.Append(' ');
                    break;
                case '\\' or '{' or '}':
                    text.Append(code);
                    break;
                case 'H':
                {
                    Flush();
                    int end = s.IndexOf(';', i);
                    string value = s.Substring(i + 1, (end < 0 ? s.Length : end) - i - 1);
                    bool relative = value.EndsWith("x", StringComparison.OrdinalIgnoreCase);
                    if (double.TryParse(relative ? value.Substring(0, value.Length - 1) : value, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double h))
                        height = relative ? height * h : h;
                    i = end < 0 ? s.Length : end;
                    break;
                }
                case 'S':
                {
                    Flush();
                    var top = new StringBuilder();
                    var bottom = new StringBuilder();
                    bool inBottom = false;
                    for (i++; i < s.Length && s[i] != ';'; i++)
                    {
                        if (s[i] == '\\' && i + 1 < s.Length) { (inBottom ? bottom : top).Append(s[++i]); continue; }
                        if (!inBottom && s[i] is '^' or '/' or '#') { inBottom = true; continue; }
                        (inBottom ? bottom : top).Append(s[i]);
                    }

                    double stackHeight = height * 0.7;
                    Line line = lines[lines.Count - 1];
                    line.Runs.Add(new Run { Text = top.ToString(), Height = stackHeight, X = line.Width, Rise = height * 0.5, StackedTop = true });
                    line.Runs.Add(new Run { Text = bottom.ToString(), Height = stackHeight, X = line.Width, Rise = -height * 0.2 });
                    line.Width += Math.Max(DBText.MeasureWidth(top.ToString(), stackHeight), DBText.MeasureWidth(bottom.ToString(), stackHeight));
                    line.MaxHeight = Math.Max(line.MaxHeight, height);
                    break;
                }
                case 'L' or 'l' or 'O' or 'o' or 'K' or 'k' or 'N':
                    break;
                default:
                {
                    // \f, \F, \C, \c, \Q, \W, \A, \T, \p ... take an argument up to ';'.
                    int end = s.IndexOf(';', i);
                    i = end < 0 ? s.Length : end;
                    break;
                }
            }
        }

        Flush();
        return lines;
    }

    /// <summary>The text as DBText pieces, one per run, placed by attachment, line spacing and rotation.</summary>
    private List<DBText> Parts()
    {
        List<Line> lines = Layout();
        double pitch = LineSpaceDistance;
        var baselines = new double[lines.Count];
        for (int i = 0; i < lines.Count; i++)
        {
            double lineHeight = lines[i].MaxHeight > 0 ? lines[i].MaxHeight : textHeight;
            baselines[i] = i == 0
                ? -lineHeight
                : baselines[i - 1] - (lineSpacingStyle == LineSpacingStyle.Exactly ? pitch : Math.Max(pitch, lineHeight * 5 / 3 * lineSpacingFactor));
        }

        double blockHeight = lines.Count == 0 ? 0 : -baselines[lines.Count - 1];
        int column = (int)attachment % 3;
        int row = ((int)attachment - 1) / 3;
        double shiftY = row switch { 1 => blockHeight / 2, 2 => blockHeight, _ => 0 };
        var parts = new List<DBText>();
        double c = Math.Cos(rotation), s = Math.Sin(rotation);
        for (int i = 0; i < lines.Count; i++)
        {
            Line line = lines[i];
            double startX = column switch { 2 => -line.Width / 2, 0 => -line.Width, _ => 0 };
            foreach (Run run in line.Runs.Where(r => r.Text.Length > 0))
            {
                double x = startX + run.X, y = baselines[i] + shiftY + run.Rise;
                parts.Add(Inherit(new DBText
                {
                    TextString = run.Text,
                    Height = run.Height,
                    Rotation = rotation,
                    Position = location + new Vector3d(x * c - y * s, x * s + y * c, 0),
                    TextStyleId = textStyleId
                }));
            }
        }

        return parts;
    }
}

/// <summary>Distance from a point to a convex quadrilateral in the XY plane (zero inside).</summary>
internal static class Polygon
{
    internal static double DistanceXY(Point3d[] corners, Point3d p)
    {
        bool inside = true;
        double best = double.PositiveInfinity;
        for (int i = 0; i < corners.Length; i++)
        {
            Point3d a = corners[i], b = corners[(i + 1) % corners.Length];
            double cross = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
            if (cross < 0) inside = false;
            best = Math.Min(best, Curve.SegmentDistanceXY(a, b, p));
        }

        return inside ? 0 : best;
    }
}

public enum TextHorizontalMode
{
    TextLeft = 0,
    TextCenter = 1,
    TextRight = 2,
    TextMid = 4
}

public enum TextVerticalMode
{
    TextBase = 0,
    TextVerticalMid = 2,
    TextTop = 3
}

public enum AttachmentPoint
{
    TopLeft = 1,
    TopCenter = 2,
    MiddleCenter = 5,
    BaseLeft = 13
}

public enum LineSpacingStyle
{
    AtLeast = 1,
    Exactly = 2
}
