/*
 * Writes a message on a new line in the active document's command line, and does nothing when no
 * document is open.
 */
using Autodesk.AutoCAD.ApplicationServices;

namespace LanleRel.AutoCAD;

static class CadConsole
{
    public static void WriteLine(string message)
    {
        var editor = Application.DocumentManager.MdiActiveDocument?.Editor;
        editor?.WriteMessage("\n" + message);
    }
}
