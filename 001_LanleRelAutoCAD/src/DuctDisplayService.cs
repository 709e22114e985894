/*
 * Brings a drawing's ducts in line with their stored display settings. It switches the centerline
 * layer on or off and, when flanges are enabled, divides ducts into sections and reconciles flange
 * outlines in model space. Refresh does all of this in one transaction. Existing flanges are
 * polylines tagged with xdata under FlangeApp that holds a hash key. Wanted flanges are computed
 * from duct metadata and hashed the same way, so only missing ones are created and stale or
 * duplicate ones are erased. Duct outlines are also reset to ByLayer lineweight and zero width,
 * and route labels are consolidated when anything changed or the refresh was forced.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using global::LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

internal static class DuctDisplayService
{
    /// <summary>
    /// Registered application name for flange xdata: the first xdata value is this name and the
    /// second holds the flange's hash key.
    /// </summary>
    internal const string FlangeApp = "2DUCT_FLANGE";
    internal const string FlangeLayer = "WELRINEX_FLANGES";

    /// <summary>
    /// Hides the centerline layer when visible is false and shows it otherwise; it does nothing if
    /// the layer is absent.
    /// </summary>
    internal static void ApplyCenterlineVisibility(Database database, Transaction transaction, bool visible)
    {
        var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (!layers.Has(DuctEntityWriter.CenterlineLayerName))
        {
            return;
        }
        var layer = (LayerTableRecord)transaction.GetObject(
            layers[DuctEntityWriter.CenterlineLayerName],
            OpenMode.ForRead);
        // The layer already matches the requested state, so it is never upgraded to write without
        // need.
        if (layer.IsOff == !visible)
        {
            return;
        }
        layer.UpgradeOpen();
        layer.IsOff = !visible;
    }

    internal static bool Refresh(Database database, bool force = false)
    {
        var settings = DrawingSettingsStore.ReadDuctDisplaySettings(database);
        // Unless forced, skips all work, without opening a transaction, when flanges are off and
        // the centerline is shown.
        if (!force && !settings.Flanges && settings.CircularCenterline)
        {
            return false;
        }

        var changed = false;
        using var transaction = database.TransactionManager.StartTransaction();
        ApplyCenterlineVisibility(database, transaction, settings.CircularCenterline);
        var blocks = (BlockTable)transaction.GetObject(
            database.BlockTableId,
            OpenMode.ForRead);
        var space = (BlockTableRecord)transaction.GetObject(
            blocks[BlockTableRecord.ModelSpace],
            OpenMode.ForRead);
        // Scale converts millimetres to drawing units; scale * 0.01 (0.01 mm) is the geometric
        // tolerance used throughout.
        var scale = DrawingUnitConverter.Scale(database);
        var ducts = DuctQuery.WithFlanges(database, transaction).ToList();
        if (settings.Flanges)
        {
            // Sections are cut at the configured length, converted to drawing units, before
            // flanges are computed.
            changed |= DuctSectionService.Divide(
                database,
                transaction,
                space,
                settings.DuctLengthMillimeters * scale,
                scale * 0.01,
                ducts);
        }
        var entries = new List<(Entity Source, Metadata.DuctMetadata Metadata)>();

        // Maps each flange key to the first tagged polyline found with it.
        var existing = new Dictionary<string, Polyline>(StringComparer.Ordinal);
        foreach (var duct in ducts)
        {
            if (duct.IsErased)
            {
                continue;
            }
            var entity = transaction.GetObject(duct, OpenMode.ForRead) as Entity;
            if (entity is null)
            {
                continue;
            }
            if (entity is Polyline polyline)
            {
                using var xdata = polyline.GetXDataForApplication(FlangeApp);
                // Skip(1) passes over the application name to reach the key string; tagged
                // polylines without a string key fall through to the duct metadata read.
                if (xdata?.AsArray().Skip(1).FirstOrDefault().Value is string key)
                {
                    // One polyline per key survives, and only while flanges are enabled;
                    // duplicates and, when flanges are off, every flange are erased. The last
                    // GetObject argument also opens entities on locked layers.
                    if (settings.Flanges && !existing.ContainsKey(key))
                    {
                        existing[key] = polyline;
                        continue;
                    }
                    transaction.GetObject(duct, OpenMode.ForWrite, false, true).Erase();
                    changed = true;
                    continue;
                }
            }
            if (!Metadata.TryRead(entity, out var parsed))
            {
                continue;
            }
            // Only circular ducts are collected as flange sources.
            if (parsed.Shape == DuctShape.Circular)
            {
                entries.Add((entity, parsed));
            }
            if (entity.LineWeight != LineWeight.LineWeightByLayer)
            {
                // Reopening for write within the same transaction makes the entity already held
                // writable before it is modified.
                transaction.GetObject(duct, OpenMode.ForWrite, false, true);
                entity.LineWeight = LineWeight.LineWeightByLayer;
                changed = true;
            }
            // Any vertex with a nonzero start or end width resets the whole outline to zero width.
            if (entity is Polyline outline &&
                Enumerable.Range(0, outline.NumberOfVertices).Any(
                    index => outline.GetStartWidthAt(index) != 0 ||
                             outline.GetEndWidthAt(index) != 0))
            {
                transaction.GetObject(duct, OpenMode.ForWrite, false, true);
                outline.ConstantWidth = 0;
                changed = true;
            }
        }

        // With flanges off, commits after the cleanup and returns without consolidating labels,
        // even when forced.
        if (!settings.Flanges)
        {
            transaction.Commit();
            return changed;
        }

        var desired = new Dictionary<string, Flange>();
        using var hash = System.Security.Cryptography.SHA256.Create();
        // Joint key in millimetres rounded to 2 decimals plus layer handle; with scale 1, point
        // (1234.5678, 10, 0) yields "1234.57|10|0|" followed by the handle.
        string Key(Point3d point, ObjectId layer) =>
            string.Join("|",
                Math.Round(point.X / scale, 2).ToString(CultureInfo.InvariantCulture),
                Math.Round(point.Y / scale, 2).ToString(CultureInfo.InvariantCulture),
                Math.Round(point.Z / scale, 2).ToString(CultureInfo.InvariantCulture),
                layer.Handle.ToString());
        // Start points of straight remainder pieces shorter than 100 mm minus tolerance get no
        // flange; with scale 1, a remainder 80 long is listed, but one 99.995 long is not, since
        // that exceeds 99.99.
        var shortJoints = new HashSet<string>();
        foreach (var item in entries)
        {
            if (item.Metadata.ComponentKind == "Straight" &&
                DuctSectionService.IsRemainder(item.Source) &&
                item.Metadata.Start.DistanceTo(item.Metadata.End) < 100 * scale - scale * 0.01)
            {
                shortJoints.Add(Key(item.Metadata.Start, item.Source.LayerId));
            }
        }
        // Records one wanted flange; zero-length cross vectors and short-joint positions are
        // ignored.
        void Add(Point3d center, Vector3d across, double height, Entity source)
        {
            if (across.Length <= scale * 0.01 ||
                shortJoints.Contains(Key(center, source.LayerId)))
            {
                return;
            }
            var normal = across.GetNormal();
            // Flips the normal so X is positive, or Y is nonnegative when X is about zero, so a
            // joint shared by two sections yields the same key; (0,-1) becomes (0,1).
            if (normal.X < -0.000001 ||
                (Math.Abs(normal.X) <= 0.000001 && normal.Y < 0))
            {
                normal = -normal;
            }
            var halfWidth = across.Length / 2.0;
            // Flange size takes the width in millimetres and is scaled back to drawing units.
            var radius = DuctDisplaySettings.FlangeSize(
                across.Length / scale,
                height) * scale;
            // Position, normal, size, layer, color, linetype and linetype scale all enter the key,
            // so changing any of them erases the old flange and draws a new one.
            var keySource = string.Join(
                "|",
                FormatNumber(center.X), FormatNumber(center.Y), FormatNumber(center.Z),
                FormatNumber(normal.X), FormatNumber(normal.Y), FormatNumber(halfWidth), FormatNumber(radius),
                source.LayerId.Handle.ToString(),
                source.Color.ToString(),
                source.LinetypeId.Handle.ToString(),
                FormatNumber(source.LinetypeScale));
            var key = Convert.ToHexString(
                hash.ComputeHash(Encoding.UTF8.GetBytes(keySource)));
            // Identical keys overwrite one another, so a joint shared by adjacent sections
            // produces one flange, keeping the later source's id.
            desired[key] = new Flange(
                center,
                normal,
                halfWidth,
                radius,
                source.ObjectId);
        }

        foreach (var item in entries)
        {
            var metadata = item.Metadata;
            // Branch outlets get a flange at their end, across the outlet direction and as wide as
            // the outlet. It is attached to the nearest same-service branch polyline whose extents
            // hold that point.
            if (metadata.ComponentKind == "BranchOutlet")
            {
                var direction = metadata.End - metadata.Start;
                if (direction.Length <= scale * 0.01)
                {
                    continue;
                }
                var run = entries
                    .Where(candidate =>
                        candidate.Metadata.ComponentKind is "Branch" or "LBranch" &&
                        candidate.Source is Polyline &&
                        candidate.Metadata.Service == metadata.Service)
                    .Where(candidate => Contains(
                        candidate.Source.GeometricExtents,
                        metadata.End,
                        scale * 0.01))
                    .OrderBy(candidate =>
                        candidate.Metadata.Start.DistanceTo(metadata.End))
                    .FirstOrDefault();
                // FirstOrDefault on a tuple gives a null Source when no branch run matches.
                if (run.Source is not null)
                {
                    Add(
                        metadata.End,
                        new Vector3d(
                            -direction.Y, direction.X, 0).GetNormal() *
                            metadata.Width * scale,
                        metadata.Height, run.Source);
                }
            }
            else if (item.Source is Polyline polyline &&
                polyline.Closed && polyline.NumberOfVertices == 4 &&
                metadata.ComponentKind is "Straight" or "Elbow" or
                    "Transition")
            {
                var start = polyline.GetPoint3dAt(0);
                var end = polyline.GetPoint3dAt(1);
                var endRightTop = polyline.GetPoint3dAt(2);
                var startRightTop = polyline.GetPoint3dAt(3);
                var startCenter = start + (startRightTop - start) * 0.5;
                var endCenter = end + (endRightTop - end) * 0.5;
                Add(startCenter, start - startRightTop, metadata.Height,
                    polyline);
                // The end flange uses EndHeight when it is positive, otherwise the start height.
                Add(endCenter, end - endRightTop,
                    metadata.EndHeight > 0 ? metadata.EndHeight : metadata.Height,
                    polyline);
            }
        }

        // Erases kept flanges whose key no longer matches any wanted flange.
        foreach (var pair in existing.Where(pair => !desired.ContainsKey(pair.Key)))
        {
            transaction.GetObject(pair.Value.ObjectId, OpenMode.ForWrite, false, true).Erase();
            changed = true;
        }
        // The application table and model space are touched only when at least one flange must be
        // created; the name is registered before any xdata uses it.
        if (desired.Keys.Any(key => !existing.ContainsKey(key)))
        {
            var regAppTable = (RegAppTable)transaction.GetObject(
                database.RegAppTableId,
                OpenMode.ForRead);
            if (!regAppTable.Has(FlangeApp))
            {
                regAppTable.UpgradeOpen();
                using var regApp = new RegAppTableRecord { Name = FlangeApp };
                regAppTable.Add(regApp);
                transaction.AddNewlyCreatedDBObject(regApp, true);
            }
            if (!space.IsWriteEnabled)
            {
                space.UpgradeOpen();
            }
            foreach (var pair in desired.Where(pair => !existing.ContainsKey(pair.Key)))
            {
                var flange = pair.Value;
                using var rectangle = CreateFlange(
                    flange.Center,
                    flange.Normal,
                    flange.HalfWidth,
                    flange.Radius);
                // Copies layer, color, linetype and similar properties from the duct the flange
                // belongs to.
                rectangle.SetPropertiesFrom(
                    (Entity)transaction.GetObject(
                        flange.SourceId,
                        OpenMode.ForRead));
                // Flanges always keep the ByLayer lineweight.
                rectangle.LineWeight = LineWeight.LineWeightByLayer;
                rectangle.Visible = true;
                space.AppendEntity(rectangle);
                transaction.AddNewlyCreatedDBObject(rectangle, true);
                changed = true;
                // Tags the new flange with its key in the layout read back when existing flanges
                // are collected.
                rectangle.XData = new ResultBuffer(
                    new TypedValue(1001, FlangeApp),
                    new TypedValue(1000, pair.Key));
            }
        }
        // Label consolidation runs over all route candidates after any change or when forced.
        if (changed || force)
        {
            var routes = DuctQuery.Candidates(database, transaction, true)
                .ToArray();
            new DuctRouteLabels(database, transaction, routes)
                .Consolidate(database, transaction, routes);
        }
        transaction.Commit();
        return changed;
    }

    /// <summary>
    /// Builds a closed outline centered on the joint, spanning 2·radius along the duct axis and
    /// 2·halfWidth across it. Along is the normal turned a quarter turn clockwise in the XY plane.
    /// </summary>
    internal static Polyline CreateFlange(
        Point3d center,
        Vector3d normal,
        double halfWidth,
        double radius)
    {
        var along = new Vector3d(normal.Y, -normal.X, 0);
        var points = new[]
        {
            center - along * radius - normal * halfWidth,
            center + along * radius - normal * halfWidth,
            center + along * radius + normal * halfWidth,
            center - along * radius + normal * halfWidth,
        };
        var polyline = new Polyline
        {
            Closed = true,
            Elevation = center.Z
        };
        for (var index = 0; index < points.Length; index++)
        {
            // Bulge 1 on vertices 0 and 2 turns segments 0→1 and 2→3 into half circles of diameter
            // 2·radius, while 1→2 and 3→0 stay straight; Z is carried by the elevation.
            polyline.AddVertexAt(
                index,
                new Point2d(points[index].X, points[index].Y),
                index % 2 == 0 ? 1 : 0,
                0,
                0);
        }
        return polyline;
    }

    /// <summary>
    /// Geometry of one wanted flange plus the duct whose properties it copies.
    /// </summary>
    private sealed record Flange(
        Point3d Center,
        Vector3d Normal,
        double HalfWidth,
        double Radius,
        ObjectId SourceId);

    /// <summary>
    /// Tests only X and Y against the bounds, widened by the tolerance on each side; Z is ignored.
    /// </summary>
    private static bool Contains(Extents3d bounds, Point3d point, double tolerance) =>
        point.X >= bounds.MinPoint.X - tolerance &&
        point.X <= bounds.MaxPoint.X + tolerance &&
        point.Y >= bounds.MinPoint.Y - tolerance &&
        point.Y <= bounds.MaxPoint.Y + tolerance;

    /// <summary>
    /// Rounds to 7 decimals and drops trailing zeros, so 2.0 gives "2" and 1.50000004 gives "1.5",
    /// keeping key text stable against float noise.
    /// </summary>
    internal static string FormatNumber(double value) =>
        Math.Round(value, 7).ToString(
            "0.#######", CultureInfo.InvariantCulture);
}
