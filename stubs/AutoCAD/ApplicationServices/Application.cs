// Stand-in for AutoCAD's Autodesk.AutoCAD.ApplicationServices.Application and .Core.Application: one
// shared state (documents, system variables, Idle/BeginDoubleClick events, modal dialogs) for both names.
using System.Windows.Forms;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.ApplicationServices;

public static partial class Application
{
    /// <summary>
    /// This stub knows only these eight variables and throws for any other name; AutoCAD has many
    /// more.
    /// </summary>
    private static readonly Dictionary<string, object> SystemVariables = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CMDNAMES"] = string.Empty, ["DBLCLKEDIT"] = 1, ["PICKFIRST"] = 1, ["FILEDIA"] = 0,
        ["CMDECHO"] = 1, ["OSMODE"] = 0, ["ORTHOMODE"] = 0, ["PICKBOX"] = 3,
    };

    public static DocumentCollection DocumentManager { get; } = new();

    public static event EventHandler? Idle;

    public static event BeginDoubleClickEventHandler? BeginDoubleClick;

    /// <summary>Test hook: when set, modal dialogs are handed to it instead of being shown.</summary>
    public static Func<Form, DialogResult>? ModalDialogHandler { get; set; }

    public static DialogResult ShowModalDialog(Form formToShow) =>
        ModalDialogHandler is { } handler ? handler(formToShow) : formToShow.ShowDialog();

    public static object GetSystemVariable(string name) =>
        SystemVariables.TryGetValue(name, out object? value) ? value
        : throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Unknown system variable " + name);

    public static void SetSystemVariable(string name, object value) => SystemVariables[name] = value;

    /// <summary>
    /// Empty here; AutoCAD redraws the display.
    /// </summary>
    public static void UpdateScreen() { }

    internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

    internal static void RaiseBeginDoubleClick(Point3d location) =>
        BeginDoubleClick?.Invoke(null, new BeginDoubleClickEventArgs(location));
}

public delegate void BeginDoubleClickEventHandler(object? sender, BeginDoubleClickEventArgs e);

public sealed partial class BeginDoubleClickEventArgs : EventArgs
{
    internal BeginDoubleClickEventArgs(Point3d location) => Location = location;
    public Point3d Location { get; }
}
