/*
 * Registers AutoCAD commands for editing welriNex ductwork in the active document. One command
 * erases a picked duct together with its connected network after a Yes/No prompt, and the other
 * splits a straight duct at a picked point. Each command checks the advanced-tools entitlement,
 * then the active document, then prompts, and returns quietly on any cancelled prompt. Exceptions
 * from the resolve, erase and slice helpers are caught and shown on the command line.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LanleRel.AutoCAD;

/// <summary>
/// Display settings used by welriNex ductwork.
/// </summary>
internal sealed record DuctDisplaySettings(
    bool Flanges,
    double DuctLengthMillimeters,
    bool CircularCenterline)
{
    /// <summary>
    /// Flanges off, 1200 mm duct length and circular centerline on; each access builds a new
    /// instance.
    /// </summary>
    internal static DuctDisplaySettings Default => new(false, 1200, true);
    /// <summary>
    /// The larger side decides, and 1000 itself still counts as small: 800 x 1000 gives 20, while
    /// 1200 x 400 gives 40.
    /// </summary>
    internal static double FlangeSize(double width, double height)
        => System.Math.Max(width, height) <= 1000 ? 20 : 40;
}

public sealed class DuctEditCommands
{
    /// <summary>
    /// Millimetres; passed to the slice helper and printed without decimals in the success message.
    /// </summary>
    internal const double StandardSliceTransitionLength = 300;

    [CommandMethod("2DDELETEDOWNSTREAM")]
    public void DeleteDownstream()
    {
        if (!Licensing.LicenseRuntime.Require(LanleRel.Licensing.LicenseEntitlement.UseAdvancedTools))
            return;

        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;

        PromptEntityOptions options = new(
            "\nSelect a welriNex duct, fitting or connected terminal to delete: ");
        PromptEntityResult selected = doc.Editor.GetEntity(options);
        if (selected.Status != PromptStatus.OK) return;

        try
        {
            // The closure is resolved before asking, so the prompt can state how many entities
            // will go.
            ObjectId[] closure = ConnectedDuctNetwork.ResolveForDeletion(
                doc.Database, selected.ObjectId);
            PromptKeywordOptions confirmation = DeleteConfirmationOptions(closure.Length);
            PromptResult result = doc.Editor.GetKeywords(confirmation);
            // Anything but an OK status carrying the Yes keyword, including Enter on the No
            // default, leaves the drawing untouched.
            if (result.Status != PromptStatus.OK || result.StringResult != "Yes") return;

            int erased = DuctNetworkDeletion.Erase(doc.Database, closure);
            doc.Editor.WriteMessage(
                $"\nDeleted {erased} duct/component(s). Use Undo to restore them.");
        }
        catch (System.Exception ex)
        {
            doc.Editor.WriteMessage(
                "\nCould not delete the downstream network: " + ex.Message);
        }
    }

    /// <summary>
    /// AllowNone lets Enter be accepted, and the bracketed &lt;No&gt; in the message matches
    /// Keywords.Default.
    /// </summary>
    internal static PromptKeywordOptions DeleteConfirmationOptions(int count)
    {
        PromptKeywordOptions options = new(
            $"\nDelete {count} connected duct/component(s) downstream from the selected duct? [Yes/No] <No>: ")
        {
            AllowNone = true
        };
        options.Keywords.Add("Yes");
        options.Keywords.Add("No");
        options.Keywords.Default = "No";
        return options;
    }

    [CommandMethod("2DSLICE")]
    public void Slice()
    {
        if (!Licensing.LicenseRuntime.Require(LanleRel.Licensing.LicenseEntitlement.UseAdvancedTools))
            return;
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;

        PromptEntityOptions entityOptions = new("\nSelect a straight welriNex duct to slice: ");
        entityOptions.SetRejectMessage("\nSelect a straight rectangular or circular welriNex duct.");
        // Polylines and their subclasses can be picked; the metadata check below narrows the
        // choice further.
        entityOptions.AddAllowedClass(typeof(Polyline), exactMatch: false);
        PromptEntityResult selected = doc.Editor.GetEntity(entityOptions);
        if (selected.Status != PromptStatus.OK) return;

        Metadata.DuctMetadata? metadata = DuctEntityWriter.ReadMetadata(
            doc.Database, selected.ObjectId);
        // Rejects entities without duct metadata, kinds other than Straight (case ignored), and
        // flexible ducts.
        if (metadata is null
            || !string.Equals(metadata.Value.ComponentKind, "Straight",
                System.StringComparison.OrdinalIgnoreCase)
            || metadata.Value.Shape == LanleRel.Core.Ducts.DuctShape.Flexible)
        {
            doc.Editor.WriteMessage(
                "\nSelect a straight rectangular or circular welriNex duct.");
            return;
        }

        // The dashed rubber-band line runs from the point where the duct was picked.
        PromptPointOptions pointOptions = new("\nPick the slice position: ")
        {
            UseBasePoint = true,
            BasePoint = selected.PickedPoint,
            UseDashedLine = true,
        };
        PromptPointResult sliceLocation = doc.Editor.GetPoint(pointOptions);
        if (sliceLocation.Status != PromptStatus.OK) return;

        try
        {
            DuctEntityWriter.SliceStraight(doc.Database, selected.ObjectId,
                sliceLocation.Value, StandardSliceTransitionLength);
            // Redraws at once so the split duct appears before the message.
            doc.Editor.UpdateScreen();
            doc.Editor.WriteMessage(
                $"\nDuct sliced with a {StandardSliceTransitionLength:0} mm transition zone.");
        }
        catch (System.Exception ex)
        {
            doc.Editor.WriteMessage("\nCould not slice the duct: " + ex.Message);
        }
    }
}
