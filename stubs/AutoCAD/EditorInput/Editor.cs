// Stand-in for AutoCAD's Autodesk.AutoCAD.EditorInput.Editor: prompts read answer lines from the
// command line (points "x,y[,z]", numbers, keywords, text, Enter, *Cancel*), picks find the nearest
// entity by its real geometry, selections evaluate their filter, and messages go to the output.
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput;

public sealed partial class Editor
{
    // The host's fixed view; the pick aperture is about AutoCAD's default pick box in that view.
    private const double ViewHeight = 10000, ViewWidth = 16000, PickAperture = ViewHeight * 0.003;
    private ObjectId[] implied = Array.Empty<ObjectId>();

    internal Editor(Document document) => Document = document;

    public Document Document { get; }

    public event SelectionAddedEventHandler? SelectionAdded;

    /// <summary>Set when the pick-first set was changed through SetImpliedSelection; the host clears it.</summary>
    internal bool ImpliedSelectionSet { get; set; }

    public void WriteMessage(string message, params object[] parameter) =>
        CommandLine.Write(parameter.Length == 0 ? message : string.Format(message, parameter));

    /// <summary>
    /// Does nothing in this stub, unlike AutoCAD, which refreshes the drawing display.
    /// </summary>
    public void UpdateScreen() { }

    /// <summary>
    /// Does nothing in this stub, unlike AutoCAD, which regenerates the drawing and its display.
    /// </summary>
    public void Regen() { }

    /// <summary>
    /// This stub always gives the same view, centred on the origin, 16000 wide and 10000 high,
    /// unlike AutoCAD, which returns the view of the current viewport.
    /// </summary>
    public ViewTableRecord GetCurrentView() => new() { CenterPoint = new Point2d(0, 0), Height = ViewHeight, Width = ViewWidth };

    public PromptPointResult GetPoint(string message) => ReadPoint(new PromptPointOptions(message));

    public PromptPointResult GetPoint(PromptPointOptions options) => ReadPoint(options);

    public PromptResult GetKeywords(PromptKeywordOptions options)
    {
        PromptStatus status = Read(options, _ => false, "\nInvalid option keyword.", out string text);
        return status switch
        {
            PromptStatus.Keyword => new PromptResult(PromptStatus.OK, text),
            PromptStatus.None => new PromptResult(PromptStatus.None, options.Keywords.Default),
            _ => new PromptResult(status, text),
        };
    }

    public PromptDoubleResult GetDouble(PromptDoubleOptions options)
    {
        double value = 0;
        PromptStatus status = Read(options, line =>
        {
            string? refusal = !double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? "\nRequires numeric value."
                : (!options.AllowZero && value == 0) || (!options.AllowNegative && value < 0) ? "\nValue must be positive and nonzero."
                : null;
            CommandLine.Write(refusal ?? string.Empty);
            return refusal is null;
        }, string.Empty, out string text);
        return status == PromptStatus.None && options.UseDefaultValue
            ? new PromptDoubleResult(PromptStatus.OK, options.DefaultValue)
            : new PromptDoubleResult(status, value, text);
    }

    public PromptResult GetString(PromptStringOptions options)
    {
        PromptStatus status = Read(options, _ => true, string.Empty, out string text);
        return new PromptResult(status, options.AllowSpaces ? text : text.Split(' ')[0]);
    }

    /// <summary>With FILEDIA 0 the file name is typed; Enter takes the suggested name.</summary>
    public PromptFileNameResult GetFileNameForSave(PromptSaveFileOptions options)
    {
        string suggested = options.InitialFileName;
        string message = options.Message.TrimEnd(' ', ':') + (suggested.Length > 0 ? " <" + suggested + ">" : string.Empty) + ": ";
        PromptStatus status = Read(message, options.Keywords, true, _ => true, string.Empty, out string text);
        return status == PromptStatus.None && suggested.Length > 0
            ? new PromptFileNameResult(PromptStatus.OK, suggested)
            : new PromptFileNameResult(status, text);
    }

    public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

    /// <summary>A point picks the nearest entity; a miss or a rejected class asks again, Enter is None or Error.</summary>
    public PromptEntityResult GetEntity(PromptEntityOptions options)
    {
        while (true)
        {
            Point3d point = default;
            PromptStatus status = Read(options.Message, options.Keywords, true, line => TryParsePoint(line, out point), "\n*Invalid selection*", out string text);
            if (status == PromptStatus.None && !options.AllowNone)
                status = PromptStatus.Error;
            if (status != PromptStatus.OK)
                return new PromptEntityResult(status, stringResult: text);
            ObjectId id = Pick(point);
            if (id.IsNull)
                CommandLine.Write("\nNothing selected.");
            else if (Pick(point, options.IsAllowed) != id)
                CommandLine.Write(options.RejectMessage);
            else
                return new PromptEntityResult(PromptStatus.OK, id, point);
        }
    }

    public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);

    /// <summary>Point lines pick one entity each, ALL takes every entity the filter admits, Enter ends.</summary>
    public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter? filter)
    {
        var selected = new List<ObjectId>();
        Func<Entity, bool> admits = entity => filter?.Matches(entity, "Model") ?? true;
        while (true)
        {
            string? line = CommandLine.Ask(options.MessageForAdding);
            if (line is null)
                return new PromptSelectionResult(PromptStatus.Cancel, null);
            if (line.Length == 0)
                return Result(selected);
            List<ObjectId> found;
            if (line.Equals("ALL", StringComparison.OrdinalIgnoreCase))
                found = Scan(admits);
            else if (TryParsePoint(line, out Point3d point))
                found = Pick(point, admits) is { IsNull: false } id ? new List<ObjectId> { id } : new List<ObjectId>();
            else
            {
                CommandLine.Write("\n*Invalid selection*");
                continue;
            }
            found = found.Except(selected).ToList();
            selected.AddRange(found);
            CommandLine.Write($"\n{found.Count} found, {selected.Count} total");
            if (found.Count > 0)
                SelectionAdded?.Invoke(this, new SelectionAddedEventArgs(SelectionSet.FromObjectIds(found.ToArray())));
        }
    }

    public PromptSelectionResult SelectAll(SelectionFilter filter) => Result(Scan(entity => filter.Matches(entity, "Model")));

    public PromptSelectionResult SelectImplied() => Result(implied.Where(id => !id.IsErased).ToList());

    public PromptSelectionResult SelectLast()
    {
        List<ObjectId> all = Scan(_ => true);
        return Result(all.Skip(all.Count - 1).ToList());
    }

    /// <summary>Entities whose extents lie in or cross the window (in plan).</summary>
    public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2)
    {
        // This stub tests every model-space entity whether or not the window is on screen, unlike
        // AutoCAD, which selects only within the visible part of the drawing.
        double minX = Math.Min(pt1.X, pt2.X), maxX = Math.Max(pt1.X, pt2.X);
        double minY = Math.Min(pt1.Y, pt2.Y), maxY = Math.Max(pt1.Y, pt2.Y);
        return Result(Scan(entity =>
        {
            try
            {
                Extents3d extents = entity.GeometricExtents;
                return extents.MinPoint.X <= maxX && extents.MaxPoint.X >= minX && extents.MinPoint.Y <= maxY && extents.MaxPoint.Y >= minY;
            }
            catch (Runtime.Exception)
            {
                return false;
            }
        }));
    }

    public void SetImpliedSelection(ObjectId[] selectedObjects)
    {
        implied = selectedObjects.ToArray();
        ImpliedSelectionSet = true;
        Document.OnImpliedSelectionChanged();
    }

    /// <summary>
    /// This stub takes one sample from one answer line and returns, unlike AutoCAD, which keeps
    /// calling the sampler as the cursor moves until the input is accepted or the drag is
    /// cancelled.
    /// </summary>
    public PromptResult Drag(Jig jig) => jig.Run();

    /// <summary>The model-space entity nearest the point within the pick aperture, or Null.</summary>
    internal ObjectId Pick(Point3d point, Func<Entity, bool>? admits = null)
    {
        ObjectId best = ObjectId.Null;
        double bestDistance = PickAperture;
        Scan(entity =>
        {
            double distance = entity.PickDistance(point);
            // Later entities are drawn on top, so they win a tie.
            if (distance <= bestDistance && (admits?.Invoke(entity) ?? true))
            {
                bestDistance = distance;
                best = entity.ObjectId;
            }
            return false;
        });
        return best;
    }

    /// <summary>Ids of the model-space entities the predicate admits, in drawing order.</summary>
    internal List<ObjectId> Scan(Func<Entity, bool> predicate)
    {
        var ids = new List<ObjectId>();
        Database database = Document.Database;
        using OpenCloseTransaction transaction = database.TransactionManager.StartOpenCloseTransaction();
        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        foreach (ObjectId id in modelSpace)
        {
            if (!id.IsErased && transaction.GetObject(id, OpenMode.ForRead) is Entity entity && predicate(entity))
                ids.Add(id);
        }
        // Committed, not aborted: a read-only pass must not roll back objects a caller has changed.
        transaction.Commit();
        return ids;
    }

    internal static PromptPointResult ReadPoint(PromptOptions options)
    {
        Point3d point = default;
        PromptStatus status = Read(options, line => TryParsePoint(line, out point), "\nPoint or option keyword required.", out string text);
        return new PromptPointResult(status, point, text);
    }

    internal static bool TryParsePoint(string text, out Point3d point)
    {
        string[] parts = text.Split(',');
        var values = new double[3];
        point = default;
        if (parts.Length is < 2 or > 3)
            return false;
        for (int i = 0; i < parts.Length; i++)
        {
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                return false;
        }
        point = new Point3d(values[0], values[1], values[2]);
        return true;
    }

    private static PromptStatus Read(PromptOptions options, Func<string, bool> accept, string invalid, out string text) =>
        Read(options.Message, options.Keywords, options.AcceptsEnter, accept, invalid, out text);

    /// <summary>
    /// Asks until the answer is accepted (OK), names a keyword (Keyword, global name), is Enter where
    /// Enter is accepted (None), or cancels (Cancel).
    /// </summary>
    private static PromptStatus Read(string message, KeywordCollection keywords, bool acceptsEnter, Func<string, bool> accept, string invalid, out string text)
    {
        while (true)
        {
            string? line = CommandLine.Ask(message);
            text = line ?? string.Empty;
            if (line is null)
                return PromptStatus.Cancel;
            if (line.Length == 0 && acceptsEnter)
                return PromptStatus.None;
            if (line.Length > 0 && keywords.Match(line) is { } keyword)
            {
                text = keyword;
                return PromptStatus.Keyword;
            }
            if (line.Length > 0 && accept(line))
                return PromptStatus.OK;
            CommandLine.Write(invalid);
        }
    }

    private static PromptSelectionResult Result(List<ObjectId> ids) =>
        ids.Count > 0 ? new PromptSelectionResult(PromptStatus.OK, SelectionSet.FromObjectIds(ids.ToArray()))
        : new PromptSelectionResult(PromptStatus.Error, null);
}
