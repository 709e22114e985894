/*
 * Registers the modal 2DPANEL command, which opens the duct palette.
 */
using Autodesk.AutoCAD.Runtime;

namespace LanleRel.AutoCAD.Palette;

public sealed class PaletteCommands
{
    [CommandMethod("2DPANEL", CommandFlags.Modal)]
    public void ShowPanel() => LanleRelPalette.Show();
}
