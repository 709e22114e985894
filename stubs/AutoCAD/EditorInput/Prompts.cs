// Stand-in for AutoCAD's Autodesk.AutoCAD.EditorInput prompt options, keywords and results: what the
// plug-in sets on a prompt and what the command-line editor gives back.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput;

/// <summary>
/// AutoCAD's PromptStatus also has Modeless and Other members, which this stub leaves out.
/// </summary>
public enum PromptStatus
{
    Error = -5001,
    Cancel = -5002,
    Keyword = -5005,
    None = 5000,
    OK = 5100,
}

public sealed partial class KeywordCollection
{
    private readonly List<string> keywords = new();

    public string? Default { get; set; }

    public void Add(string globalName) => keywords.Add(globalName);

    /// <summary>
    /// The global name of the keyword the input names, as AutoCAD matches it: the whole name in any
    /// case, else a prefix only one keyword has, else its capital-letter abbreviation.
    /// </summary>
    internal string? Match(string input)
    {
        if (input.Length == 0) return null;
        bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        string? exact = keywords.FirstOrDefault(k => Is(k, input));
        if (exact is not null) return exact;
        var prefixed = keywords.Where(k => k.StartsWith(input, StringComparison.OrdinalIgnoreCase)).ToList();
        if (prefixed.Count == 1) return prefixed[0];
        var abbreviated = prefixed.Where(k => Is(new string(k.TakeWhile(char.IsUpper).ToArray()), input)).ToList();
        return abbreviated.Count == 1 ? abbreviated[0] : null;
    }
}

public abstract partial class PromptOptions
{
    protected PromptOptions(string message) => Message = message;

    public string Message { get; set; }
    public KeywordCollection Keywords { get; } = new();

    /// <summary>Whether Enter ends the prompt with None (or the default) rather than asking again.</summary>
    internal virtual bool AcceptsEnter => false;
}

public partial class PromptPointOptions : PromptOptions
{
    public PromptPointOptions(string message) : base(message) { }

    public bool AllowNone { get; set; }
    public Point3d BasePoint { get; set; }
    public bool UseBasePoint { get; set; }
    public bool UseDashedLine { get; set; }
    internal override bool AcceptsEnter => AllowNone;
}

public partial class PromptEntityOptions : PromptOptions
{
    private readonly List<(Type Type, bool ExactMatch)> allowedClasses = new();

    public PromptEntityOptions(string message) : base(message) { }

    public bool AllowNone { get; set; }
    internal string RejectMessage { get; private set; } = string.Empty;

    public void SetRejectMessage(string message) => RejectMessage = message;

    /// <summary>
    /// AutoCAD throws when AddAllowedClass is called before SetRejectMessage; this stub records the
    /// class whatever the order.
    /// </summary>
    public void AddAllowedClass(Type type, bool exactMatch) => allowedClasses.Add((type, exactMatch));

    internal bool IsAllowed(Entity entity) => allowedClasses.Count == 0 || allowedClasses.Any(allowed =>
        allowed.ExactMatch ? entity.GetType() == allowed.Type : allowed.Type.IsInstanceOfType(entity));
}

public partial class PromptKeywordOptions : PromptOptions
{
    public PromptKeywordOptions(string message) : base(message) { }

    public bool AllowNone { get; set; }
    internal override bool AcceptsEnter => AllowNone;
}

public partial class PromptDoubleOptions : PromptOptions
{
    public PromptDoubleOptions(string message) : base(message) { }

    public bool AllowZero { get; set; } = true;
    public bool AllowNegative { get; set; } = true;
    public double DefaultValue { get; set; }
    public bool UseDefaultValue { get; set; }
    internal override bool AcceptsEnter => UseDefaultValue;
}

public partial class PromptStringOptions : PromptOptions
{
    public PromptStringOptions(string message) : base(message) { }

    public bool AllowSpaces { get; set; }
    internal override bool AcceptsEnter => true;
}

public partial class PromptSaveFileOptions : PromptOptions
{
    public PromptSaveFileOptions(string message) : base(message) { }

    public string DialogCaption { get; set; } = string.Empty;
    public string Filter { get; set; } = string.Empty;
    public string InitialFileName { get; set; } = string.Empty;
}

public partial class PromptSelectionOptions
{
    public string MessageForAdding { get; set; } = "\nSelect objects: ";
    public string MessageForRemoval { get; set; } = "\nRemove objects: ";
}

public partial class PromptResult
{
    internal PromptResult(PromptStatus status, string? stringResult = null)
    {
        Status = status;
        StringResult = stringResult ?? string.Empty;
    }

    public PromptStatus Status { get; }
    public string StringResult { get; }
}

public sealed partial class PromptPointResult : PromptResult
{
    internal PromptPointResult(PromptStatus status, Point3d value = default, string? stringResult = null)
        : base(status, stringResult) => Value = value;

    public Point3d Value { get; }
}

public sealed partial class PromptDoubleResult : PromptResult
{
    internal PromptDoubleResult(PromptStatus status, double value = 0, string? stringResult = null)
        : base(status, stringResult) => Value = value;

    public double Value { get; }
}

public sealed partial class PromptEntityResult : PromptResult
{
    internal PromptEntityResult(PromptStatus status, ObjectId objectId = default, Point3d pickedPoint = default, string? stringResult = null)
        : base(status, stringResult)
    {
        ObjectId = objectId;
        PickedPoint = pickedPoint;
    }

    public ObjectId ObjectId { get; }
    public Point3d PickedPoint { get; }
}

public sealed partial class PromptFileNameResult : PromptResult
{
    internal PromptFileNameResult(PromptStatus status, string? fileName = null) : base(status, fileName) { }
}

public sealed partial class PromptSelectionResult
{
    internal PromptSelectionResult(PromptStatus status, SelectionSet? value)
    {
        Status = status;
        Value = value;
    }

    public PromptStatus Status { get; }
    public SelectionSet? Value { get; }
}
