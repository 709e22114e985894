/*
 * Intercepts whole-entity transforms of polylines and block references that carry AppName xdata.
 * While STRETCH is active, a straight duct is left untouched because the transform returns before
 * the base call. Under move, copy, rotate, mirror and scale, the entity is transformed as usual.
 * The start and end points stored in its xdata are then moved by the same matrix, so the metadata
 * keeps matching the geometry.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace LanleRel.AutoCAD;

internal sealed class NativeStretchGuard : TransformOverrule
{
    private static readonly NativeStretchGuard Instance = new();

    private NativeStretchGuard()
    {
        // Restricts the overrule to entities that carry AppName xdata, so other polylines and
        // block references are not intercepted.
        SetXDataFilter(Metadata.AppName);
    }

    internal static void Register()
    {
        Overrule.AddOverrule(RXObject.GetClass(typeof(Polyline)), Instance, true);
        Overrule.AddOverrule(RXObject.GetClass(typeof(BlockReference)), Instance, true);
    }

    internal static void Unregister()
    {
        Overrule.RemoveOverrule(RXObject.GetClass(typeof(Polyline)), Instance);
        Overrule.RemoveOverrule(RXObject.GetClass(typeof(BlockReference)), Instance);
    }

    public override void TransformBy(Entity entity, Matrix3d transform)
    {
        // CMDNAMES lists the active commands, with a transparent command joined by an apostrophe.
        string commandNames = Convert.ToString(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDNAMES")) ?? string.Empty;
        // Prefixes "_" and "." are stripped, so "_STRETCH" and ".STRETCH" also count as a stretch.
        bool stretchCommand = commandNames.Split(['\'', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Any(command => string.Equals(command.TrimStart('_', '.'), "STRETCH", StringComparison.OrdinalIgnoreCase));
        if (stretchCommand && Metadata.TryRead(entity, out Metadata.DuctMetadata metadata) &&
            string.Equals(metadata.ComponentKind, "Straight", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Xdata is read before the base transform so the stored points can be moved by the same
        // matrix afterwards, under every native command that transforms the whole entity.
        bool move = new[] { "MOVE", "COPY", "ROTATE", "MIRROR", "SCALE" }.Any(name => commandNames.EndsWith(name, StringComparison.OrdinalIgnoreCase));
        using ResultBuffer? xdata = move ? entity.GetXDataForApplication(Metadata.AppName) : null;
        TypedValue[]? values = xdata?.AsArray();
        base.TransformBy(entity, transform);
        if (values is null)
        {
            return;
        }

        bool changed = false;
        for (int i = 0; i < values.Length; i++)
        {
            // Only point entries (group code 1010) are moved; sizes, kind and service stay as
            // stored.
            if (values[i].TypeCode == 1010 && values[i].Value is Point3d point)
            {
                values[i] = new TypedValue(1010, point.TransformBy(transform));
                changed = true;
            }
        }

        if (!changed)
        {
            return;
        }

        // Written back only when a point changed, replacing the AppName xdata with the transformed
        // copy.
        using (var updated = new ResultBuffer(values))
        {
            entity.XData = updated;
        }
    }
}
