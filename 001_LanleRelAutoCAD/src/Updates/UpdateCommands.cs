/*
 * Registers the 2DCHECKUPDATE command, which runs the asynchronous update check.
 */
using Autodesk.AutoCAD.Runtime;

namespace LanleRel.AutoCAD.Updates;

public sealed class UpdateCommands
{
    [CommandMethod("2DCHECKUPDATE", CommandFlags.Modal)]
    public async void CheckForUpdates() => await UpdateService.CheckForUpdatesAsync();
}
