/*
 * Runs plug-in commands through the shared HostSession; the Host collection keeps these tests from
 * running alongside the other host tests. One test checks the about and help output. The other
 * draws a round straight and double-clicks it, answering every dialog with Cancel. While doing so
 * it records each dialog's type and cancel-button text, the startup licence status, and the duct's
 * grips at the moment its dimensions dialog is open. It then compares those grips with the ones
 * left once the command run has ended.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanleRel.AutoCAD;
using LanleRel.AutoCAD.Licensing;
using Xunit;

namespace LanleRel.Tests;

[Collection("Host")]
public class PluginTests
{
    [Fact]
    public void AboutAndHelpRunFromTheCommandLine()
    {
        string output = HostSession.Run("2DNEWABOUT", "2DHELP");
        Assert.Contains("Run 2DHELP for available commands.", output);
        Assert.Contains("2DCHECKUPDATE", output);
    }

    /// <summary>
    /// Collects the entity's grip points through GetGripPoints; the two index collections are only
    /// filled and ignored.
    /// </summary>
    private static Point3d[] Grips(Entity entity)
    {
        var points = new Point3dCollection();
        entity.GetGripPoints(points, new IntegerCollection(), new IntegerCollection());
        return points.Cast<Point3d>().ToArray();
    }

    [Fact]
    public void LoadRegistersTheOverruleDoubleClickAndStartupCheckAndUnloadUndoesThem()
    {
        var db = new Database(true, true);
        var dialogs = new List<string>();
        Point3d[] gripsLoaded = [];
        string startupStatus = "";
        HostSession.Dialogs = form =>
        {
            dialogs.Add(form.GetType().Name + (form.CancelButton is Button button ? " " + button.Text : ""));
            if (form is LicenseForm)
                startupStatus = form.Controls[0].Text;
            if (form is DuctDimensionsForm)
                gripsLoaded = Grips(HostSession.Entities<Polyline>(db).First(duct => Metadata.TryRead(duct, out _)));
            return DialogResult.Cancel;
        };
        // The duct has diameter 200 on the line y = 0, so 500,100 lies on its upper edge and the
        // double-click hits it.
        HostSession.Run(db, "2DCIRCSTRAIGHT 200 1000 0,0 1000,0", "DBLCLICK 500,100");

        // The first idle shows the licence dialog in its startup form; a double-click on a duct opens its dimensions.
        Assert.Equal(new[] { "LicenseForm Exit", "DuctDimensionsForm Cancel" }, dialogs);
        Assert.StartsWith("welriNex could not securely read or verify the local license.\r\n", startupStatus);
        // While loaded the duct's grips are its two ends (the plug-in's overrule); after unloading, the outline's own.
        Assert.Equal(new[] { new Point3d(0, 0, 0), new Point3d(1000, 0, 0) }, gripsLoaded);
        Polyline outline = HostSession.Entities<Polyline>(db).First(duct => Metadata.TryRead(duct, out _));
        // Once the run has ended, the grips are every vertex of the outline in order, not just the
        // two ends.
        Assert.Equal(Enumerable.Range(0, outline.NumberOfVertices).Select(outline.GetPoint3dAt), Grips(outline));
    }
}
