/*
 * Registers the AutoCAD command 2DLICENSE, which shows the license dialog modally in its
 * non-startup mode and disposes it afterwards.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using LanleRel.Licensing;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LanleRel.AutoCAD.Licensing;

public sealed class LicenseCommands
{
    [CommandMethod("2DLICENSE")]
    public void ShowLicense()
    {
        using var form = new LicenseForm(false);
        Application.ShowModalDialog(form);
    }
}
