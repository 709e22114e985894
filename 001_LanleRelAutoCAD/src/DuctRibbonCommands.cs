/*
 * Registers the DUCT command, which brings up the duct ribbon.
 */
using Autodesk.AutoCAD.Runtime;

namespace LanleRel.AutoCAD;

public sealed class DuctRibbonCommands
{
    [CommandMethod("DUCT")]
    public void ShowDuctRibbon()
    {
        DuctRibbon.Activate();
    }
}
