/*
 * Plugin entry point that AutoCAD calls on load and unload. On load it registers the grip
 * overrule, selection sync, the double-click handler, flow annotations and the ribbon. Initialize
 * also schedules a single license check for the first idle moment. Terminate detaches these, in a
 * different order.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using LanleRel.AutoCAD.Licensing;
using LanleRel.Licensing;

namespace LanleRel.AutoCAD;

public sealed class Plugin : IExtensionApplication
{
    public void Initialize()
    {
        DuctGripOverrule.Register();
        DuctDimensionCommands.InitializeSelectionSync();
        Application.BeginDoubleClick += DuctDimensionCommands.OnDoubleClick;
        FlowAnnotationRuntime.Initialize();
        // Defers the license check until AutoCAD is idle, after loading finishes, so a dialog can
        // be shown.
        Application.Idle += ValidateLicenseOnIdle;
        DuctRibbon.Create();
        CadConsole.WriteLine("2Duct loaded. Run 2DNEWABOUT.");
    }

    public void Terminate()
    {
        Application.Idle -= ValidateLicenseOnIdle;
        DuctDimensionCommands.TerminateSelectionSync();
        Application.BeginDoubleClick -= DuctDimensionCommands.OnDoubleClick;
        FlowAnnotationRuntime.Terminate();
        DuctDimensionCommands.CancelDoubleClick();
        DuctGripOverrule.Unregister();
    }

    private static async void ValidateLicenseOnIdle(object? sender, EventArgs e)
    {
        // Unsubscribes first so the check runs only once per session, even though Idle fires
        // repeatedly.
        Application.Idle -= ValidateLicenseOnIdle;
        try
        {
            LicenseSnapshot snapshot = await LicenseRuntime.CheckStartupAsync();
            // The blocking license dialog appears only when enforcement is on and the snapshot
            // does not allow use.
            if (LicenseRuntime.Manager.IsEnforcementEnabled && !snapshot.AllowsUse)
            {
                using var licenseForm = new LicenseForm(startupRequired: true);
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(licenseForm);
            }
        }
        catch (System.Exception)
        {
            // Any failure in the check is reported to the console instead of escaping this async
            // void handler.
            CadConsole.WriteLine("2Duct could not initialize license validation.");
        }
    }
}
