/*
 * Erases duct-network objects together with what hangs off them: centreline curves that run
 * between a duct's stored end points, and annotation labels whose stored handle names one of the
 * given objects. Attachments collects these ids in a read-only pass over model space. Erase passes
 * the combined list to DuctEntityWriter.EraseObjects and measures the change in erased state.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace LanleRel.AutoCAD;

internal static class DuctNetworkDeletion
{
    private static readonly string[] LabelAppNames =
    [
        AnnotationLabelRegistry.DuctAppName, AnnotationLabelRegistry.ComponentAppName,
        FlowAnnotationService.DuctAppName, FlowAnnotationService.ComponentAppName,
    ];

    /// <summary>
    /// Erases the given network in one transaction and returns how many of its objects were
    /// erased by this call; ids that were null or already erased, and non-entities, do not count.
    /// A duct takes with it the centreline between its stored ends and the labels that name it.
    /// </summary>
    public static int Erase(Database database, ObjectId[] objectIds)
    {
        // Only the given ids are counted before and after, so erased attachments add nothing to
        // the result. Take five ids, one null and one already erased: the count is 1 before and 4
        // after, so the call returns 3.
        int alreadyErased = objectIds.Count(id => !id.IsNull && id.IsErased);
        DuctEntityWriter.EraseObjects(database, objectIds.Concat(Attachments(database, objectIds)).ToList());
        return objectIds.Count(id => !id.IsNull && id.IsErased) - alreadyErased;
    }

    private static List<ObjectId> Attachments(Database database, ObjectId[] objectIds)
    {
        // Stored start and end points of each duct in the list, used to find its centreline.
        var ends = new List<(Point3d Start, Point3d End)>();
        var handles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var attachments = new List<ObjectId>();
        using Transaction transaction = database.TransactionManager.StartTransaction();
        foreach (ObjectId id in objectIds.Where(id => !id.IsNull && !id.IsErased))
        {
            // Every live id adds its handle, duct or not, so labels that name components are
            // collected too.
            handles.Add(id.Handle.ToString());
            if (transaction.GetObject(id, OpenMode.ForRead, false) is Entity entity && Metadata.TryRead(entity, out Metadata.DuctMetadata duct))
            {
                ends.Add((duct.Start, duct.End));
            }
        }

        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        // Every model-space entity is checked, so the cost grows with the size of the drawing
        // rather than the size of the network.
        foreach (ObjectId id in modelSpace)
        {
            if (transaction.GetObject(id, OpenMode.ForRead, false) is not Entity entity)
            {
                continue;
            }

            // A curve counts only on the centreline layer, and only when its ends match a duct's
            // stored ends under SamePoint in either direction.
            bool centerline = entity is Curve curve
                && string.Equals(curve.Layer, DuctEntityWriter.CenterlineLayerName, StringComparison.OrdinalIgnoreCase)
                && ends.Any(end => (DuctEntityWriter.SamePoint(curve.StartPoint, end.Start) && DuctEntityWriter.SamePoint(curve.EndPoint, end.End)) || (DuctEntityWriter.SamePoint(curve.StartPoint, end.End) && DuctEntityWriter.SamePoint(curve.EndPoint, end.Start)));
            if (centerline || LabelAppNames.Any(app => AnnotationLabelRegistry.ReadHandle(entity, app) is string handle && handles.Contains(handle)))
            {
                attachments.Add(id);
            }
        }

        transaction.Commit();
        return attachments;
    }
}
