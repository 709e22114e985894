// Stand-in for AutoCAD's Autodesk.AutoCAD.EditorInput jigs (Jig, EntityJig, DrawJig, JigPrompts,
// JigPromptPointOptions): each answer line is one sample; Update/WorldDraw run, then Drag returns.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.EditorInput;

public enum SamplerStatus
{
    OK = 0,
    NoChange = 1,
    Cancel = 2,
}

[Flags]
public enum UserInputControls
{
    GovernedByOrthoMode = 1,
    NullResponseAccepted = 2,
    Accept3dCoordinates = 128,
    GovernedByUCSDetect = 4096,
}

public abstract partial class JigPromptOptions : PromptOptions
{
    protected JigPromptOptions(string message) : base(message) { }

    public UserInputControls UserInputControls { get; set; }
    internal override bool AcceptsEnter => (UserInputControls & UserInputControls.NullResponseAccepted) != 0;
}

public partial class JigPromptPointOptions : JigPromptOptions
{
    public JigPromptPointOptions(string message) : base(message) { }

    public Point3d BasePoint { get; set; }
    public bool UseBasePoint { get; set; }
}

public sealed partial class JigPrompts
{
    internal JigPrompts() { }

    /// <summary>The answer of the last Acquire call; Drag returns it.</summary>
    internal PromptResult? Last { get; private set; }

    public PromptPointResult AcquirePoint(JigPromptPointOptions options)
    {
        PromptPointResult result = Editor.ReadPoint(options);
        Last = result;
        return result;
    }
}

public abstract partial class Jig
{
    protected abstract SamplerStatus Sampler(JigPrompts prompts);

    /// <summary>Draws the accepted sample: EntityJig updates its entity, DrawJig draws its preview.</summary>
    private protected abstract void Refresh();

    /// <summary>One sample from the next answer line, as Editor.Drag runs it.</summary>
    internal PromptResult Run()
    {
        var prompts = new JigPrompts();
        SamplerStatus status = Sampler(prompts);
        PromptResult result = prompts.Last ?? new PromptResult(PromptStatus.Error);
        if (result.Status != PromptStatus.OK)
            return result;
        if (status == SamplerStatus.Cancel)
            return new PromptResult(PromptStatus.Cancel);
        Refresh();
        return result;
    }
}

public abstract partial class EntityJig : Jig
{
    protected EntityJig(Entity entity) => Entity = entity;

    protected Entity Entity { get; }

    protected abstract bool Update();

    private protected override void Refresh() => Update();
}

public abstract partial class DrawJig : Jig
{
    protected abstract bool WorldDraw(WorldDraw draw);

    private protected override void Refresh() => WorldDraw(new WorldDraw());
}
