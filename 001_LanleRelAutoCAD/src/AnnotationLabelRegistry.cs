/*
 * Ties text labels to duct and component entities by writing the target's handle into the label's
 * XData under a registered application name, then keeps each label drawn above its target. Index
 * scans candidate TEXT and MTEXT entities once. Labels owned under any of four app names are keyed
 * by app and handle; labels owned by none are keyed by their first-line text. Find returns an
 * already-owned label, erasing extra owned copies, or else adopts the nearest matching unowned
 * label. HasOrAdoptLabel builds an Index, calls Find and then EnsureAboveSource, all inside the
 * caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace LanleRel.AutoCAD;

/// <summary>
///     Shared metadata-owned labels for duct sizes and flow values.
/// </summary>
internal static class AnnotationLabelRegistry
{
    internal const string DuctAppName = "2DUCT_DUCT_LABEL";
    internal const string ComponentAppName = "2DUCT_COMPONENT_LABEL";

    /// <summary>
    /// Does nothing when either id is null or erased, or when the source does not belong to the
    /// given space. The draw order table is upgraded to write only when the label is currently
    /// drawn before the source.
    /// </summary>
    internal static void EnsureAboveSource(Transaction transaction, BlockTableRecord space, ObjectId labelId, ObjectId sourceId)
    {
        if (labelId.IsNull || sourceId.IsNull || labelId.IsErased || sourceId.IsErased)
        {
            return;
        }

        Entity source = transaction.GetObject(sourceId, OpenMode.ForRead) as Entity;
        if (source == null || source.OwnerId != space.ObjectId)
        {
            return;
        }

        // Background masking is cleared only for labels on sources whose metadata reads as a
        // rectangular duct; other shapes keep their mask.
        if (Metadata.TryRead(source, out Metadata.DuctMetadata metadata) && metadata.Shape == Core.Ducts.DuctShape.Rectangular &&
            transaction.GetObject(labelId, OpenMode.ForRead) is MText label && (label.BackgroundFill || label.UseBackgroundColor))
        {
            label.UpgradeOpen();
            label.BackgroundFill = false;
            label.UseBackgroundColor = false;
        }

        DrawOrderTable order = (DrawOrderTable)transaction.GetObject(space.DrawOrderTableId, OpenMode.ForRead);
        if (order.FirstEntityIsDrawnBeforeSecond(labelId, sourceId))
        {
            order.UpgradeOpen();
            order.MoveAbove(new ObjectIdCollection(new[] { labelId }), sourceId);
        }
    }

    /// <summary>
    ///     Adopt one unique nearby legacy label and move it above its duct/opening.
    /// </summary>
    public static bool HasOrAdoptLabel(Database database, Transaction transaction, BlockTableRecord modelSpace, ObjectId targetId, string appName, string flowAppName, string text, Point3d anchor, double adoptionRadius, params string[] layers)
    {
        // A new Index is built on every call, so each lookup rescans all candidates.
        ObjectId labelId = new Index(database, transaction).Find(targetId, appName, flowAppName, text, anchor, adoptionRadius, layers);

        if (labelId.IsNull)
        {
            return false;
        }

        EnsureAboveSource(transaction, modelSpace, labelId, targetId);

        return true;
    }

    public static void Attach(Database database, Transaction transaction, Entity label, ObjectId targetId, string appName)
    {
        // The app name must exist in the RegApp table before XData can name it, so it is
        // registered first if missing.
        EnsureRegApp(database, transaction, appName);
        // Layout read back by ReadHandle: group 1001 holds the app name and the following 1000
        // string holds the target's hexadecimal handle.
        label.XData = new ResultBuffer(new TypedValue(1001, appName), new TypedValue(1000, targetId.Handle.ToString()));
    }

    internal static string ReadHandle(Entity entity, string appName)
    {
        using ResultBuffer data = entity.GetXDataForApplication(appName);
        TypedValue[] values = data?.AsArray();
        // Returns null when the entity has no XData for this app, has fewer than two values, or
        // the second value is not a string.
        return values != null && values.Length > 1 ? values[1].Value as string : null;
    }

    /// <summary>
    /// Where single-line text stands: its position when left-justified, since AutoCAD leaves the
    /// alignment point unused then, and its alignment point otherwise.
    /// </summary>
    internal static Point3d Anchor(DBText text)
        => text.Justify == AttachmentPoint.BaseLeft ? text.Position : text.AlignmentPoint;

    private static bool TryReadText(Entity entity, out string text, out Point3d position)
    {
        if (entity is DBText dbText)
        {
            text = dbText.TextString;
            position = Anchor(dbText);
            return true;
        }

        if (entity is MText mText)
        {
            // Only the text before the first \P paragraph break is compared, so contents
            // "300x200\P1.5" yield "300x200"; other inline formatting codes remain in the text.
            int paragraphBreak = mText.Contents.IndexOf(@"\P", StringComparison.Ordinal);
            text = paragraphBreak >= 0 ? mText.Contents.Substring(0, paragraphBreak) : mText.Contents;
            position = mText.Location;
            return true;
        }

        text = string.Empty; position = Point3d.Origin; return false;
    }

    private static void EnsureRegApp(Database database, Transaction transaction, string appName)
    {
        RegAppTable table = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForRead);

        if (table.Has(appName))
        {
            return;
        }

        // The table is opened for read first and upgraded only when a record has to be added.
        table.UpgradeOpen();
        using RegAppTableRecord app = new() { Name = appName };
        table.Add(app);
        // Registering the new record with the transaction makes it commit or roll back together
        // with the rest of the work.
        transaction.AddNewlyCreatedDBObject(app, true);
    }

    internal sealed class Index
    {
        private readonly Database database;
        private readonly Transaction transaction;
        /// <summary>
        /// Keys have the form "app:handle" and are compared ignoring case; one target can map to
        /// several labels, which Find reduces to one.
        /// </summary>
        private readonly Dictionary<string, List<ObjectId>> owners = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Unowned labels are grouped by exact, case-sensitive first-line text.
        /// </summary>
        private readonly Dictionary<string, List<ObjectId>> unowned = new(StringComparer.Ordinal);

        public Index(Database database, Transaction transaction, IEnumerable<ObjectId> candidates = null)
        {
            this.database = database;
            this.transaction = transaction;
            foreach (ObjectId id in candidates ?? DuctQuery.Candidates(database, transaction, true))
            {
                // Skips erased ids and anything whose DXF class is neither TEXT nor MTEXT, before
                // opening the object.
                if (id.IsErased || id.ObjectClass.DxfName != "TEXT" && id.ObjectClass.DxfName != "MTEXT" ||
                    transaction.GetObject(id, OpenMode.ForRead, false) is not Entity entity)
                {
                    continue;
                }
                bool owned = false;
                // A label is indexed under every app name whose handle it carries; only labels
                // carrying none become adoption candidates.
                foreach (string app in new[] { DuctAppName, ComponentAppName, FlowAnnotationService.DuctAppName, FlowAnnotationService.ComponentAppName })
                {
                    string handle = ReadHandle(entity, app);
                    if (handle != null) { Add(owners, Key(app, handle), id); owned = true; }
                }
                if (!owned && TryReadText(entity, out string text, out Point3d _)) Add(unowned, text, id);
            }
        }

        public ObjectId Find(ObjectId targetId, string appName, string flowAppName, string text, Point3d anchor, double radius, params string[] layers)
        {
            string handle = targetId.Handle.ToString();
            // Flow-app entries come first, Distinct drops a label listed under both apps, and
            // erased ids are filtered here because index entries are never pruned.
            ObjectId[] ownedLabels = Read(flowAppName, handle).Concat(Read(appName, handle)).Distinct().Where(id => !id.IsErased).ToArray();
            if (ownedLabels.Length > 0)
            {
                // An MTEXT label is kept in preference; otherwise the first entry, from the flow
                // app when present, is kept and every other owned label is erased.
                ObjectId keep = ownedLabels.FirstOrDefault(id => id.ObjectClass.DxfName == "MTEXT");
                if (keep.IsNull) keep = ownedLabels[0];
                foreach (ObjectId duplicate in ownedLabels.Where(id => id != keep))
                    ((Entity)transaction.GetObject(duplicate, OpenMode.ForWrite, false, true)).Erase();
                return keep;
            }
            if (!unowned.TryGetValue(text, out List<ObjectId> matches)) return ObjectId.Null;
            ObjectId best = ObjectId.Null;
            // Starting at the radius admits only labels within it; with <= a later label at an
            // equal distance replaces an earlier one, so with radius 500 and two labels at 300 the
            // last one scanned wins.
            double bestDistance = radius;
            foreach (ObjectId id in matches)
            {
                if (id.IsErased || transaction.GetObject(id, OpenMode.ForRead, false) is not Entity entity) continue;
                // Layer names compare ignoring case; an empty layers array means nothing is
                // adopted.
                if (!layers.Any(layer => string.Equals(entity.Layer, layer, StringComparison.OrdinalIgnoreCase)) ||
                    !TryReadText(entity, out string value, out Point3d location)) continue;
                double distance = location.DistanceTo(anchor);
                if (distance <= bestDistance) { best = id; bestDistance = distance; }
            }
            if (best.IsNull) return best;
            // Removing the winner stops this Index from adopting it for another target, and
            // Register lets a later Find for the same target return it directly.
            matches.Remove(best);
            // Ownership is written under appName only, not under flowAppName.
            Attach(database, transaction, (Entity)transaction.GetObject(best, OpenMode.ForWrite, false, true), targetId, appName);
            Register(best, targetId, appName);
            return best;
        }

        /// <summary>
        /// Records a label in the owned map without touching the unowned map.
        /// </summary>
        public void Register(ObjectId labelId, ObjectId targetId, string appName) =>
            Add(owners, Key(appName, targetId.Handle.ToString()), labelId);

        private IEnumerable<ObjectId> Read(string app, string handle)
        {
            return owners.TryGetValue(Key(app, handle), out List<ObjectId> ids) ? ids : Array.Empty<ObjectId>();
        }

        private static string Key(string app, string handle)
        {
            return app + ":" + handle;
        }

        private static void Add(Dictionary<string, List<ObjectId>> index, string key, ObjectId id)
        {
            if (!index.TryGetValue(key, out List<ObjectId> ids)) index[key] = ids = new();
            ids.Add(id);
        }
    }
}
