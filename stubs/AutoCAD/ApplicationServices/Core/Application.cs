// Stand-in for AutoCAD's Autodesk.AutoCAD.ApplicationServices.Core.Application: the same state as
// Autodesk.AutoCAD.ApplicationServices.Application, under the core name.
using Shared = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Autodesk.AutoCAD.ApplicationServices.Core;

public static partial class Application
{
    public static DocumentCollection DocumentManager => Shared.DocumentManager;

    public static event EventHandler? Idle
    {
        add => Shared.Idle += value;
        remove => Shared.Idle -= value;
    }

    public static event BeginDoubleClickEventHandler? BeginDoubleClick
    {
        add => Shared.BeginDoubleClick += value;
        remove => Shared.BeginDoubleClick -= value;
    }

    /// <summary>
    /// AutoCAD's Core.Application also offers SetSystemVariable; this stub only reads.
    /// </summary>
    public static object GetSystemVariable(string name) => Shared.GetSystemVariable(name);
}
