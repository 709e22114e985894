/*
 * Rebuilds a 2Duct flexible duct at a new diameter inside one transaction. Resize checks the
 * selected block reference and its metadata, collects the block's eight-vertex ring outlines, and
 * gets the centre path from the Xrecord that StorePath leaves in the block's extension dictionary,
 * or else from the ring centres. It then fills a fresh anonymous block with rings along that path
 * and stores the path on it. Next it points the reference at that block, rewrites the metadata,
 * reshapes connected circular necks and retypes the matching diameter label. Each rejection throws
 * before Commit, so the uncommitted transaction is discarded and the drawing keeps its previous
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

internal static class FlexibleDimensionEditor
{
    /// <summary>
    /// Key of the Xrecord that holds the centre path; StorePath writes it and ReadPath looks it up.
    /// </summary>
    private const string PathKey = "2DUCT_FLEX_PATH";
    /// <summary>
    /// Shared tolerance for point matches, for the minimum path length and for the diameter
    /// comparison: a requested 160 against a stored 160.0005 counts as unchanged.
    /// </summary>
    private const double Tolerance = 0.001;

    /// <summary>
    /// Saves the path points, in order, as group-code-10 point values of one Xrecord on the block's
    /// extension dictionary; SetAt replaces any earlier entry under the same key.
    /// </summary>
    internal static void StorePath(
        Transaction transaction,
        BlockTableRecord block,
        IReadOnlyList<Point3d> path)
    {
        block.CreateExtensionDictionary();
        DBDictionary dictionary = (DBDictionary)transaction
            .GetObject(block.ExtensionDictionary, OpenMode.ForWrite);
        using ResultBuffer data = new(path.Select(point =>
            new TypedValue(10, point)).ToArray());
        using Xrecord pathRecord = new()
        {
            Data = data,
        };
        dictionary.SetAt(PathKey, pathRecord);
        transaction.AddNewlyCreatedDBObject(pathRecord, true);
    }

    /// <summary>
    /// Prefers the stored path; a stored entry with fewer than two points aborts the resize instead
    /// of falling back to the rings.
    /// </summary>
    private static IReadOnlyList<Point3d> ReadPath(Transaction transaction,
        BlockTableRecord source,
        IReadOnlyList<Polyline> rings,
        Metadata.DuctMetadata metadata)
    {
        if (!source.ExtensionDictionary.IsNull)
        {
            DBDictionary dictionary = (DBDictionary)transaction
                .GetObject(source.ExtensionDictionary, OpenMode.ForRead);
            if (dictionary.Contains(PathKey))
            {
                using ResultBuffer? stored = ((Xrecord)transaction
                    .GetObject(dictionary.GetAt(PathKey), OpenMode.ForRead)).Data;
                // Only Point3d values are kept, so any other data in the record is ignored.
                Point3d[]? path = stored?.AsArray()
                    .Where(value => value.Value is Point3d)
                    .Select(value => (Point3d)value.Value!)
                    .ToArray();
                if (path is { Length: >= 2 })
                {
                    return path;
                }

                throw new InvalidOperationException("The saved flexible path is invalid; nothing was changed.");
            }
        }

        // Fallback path: Start, then each ring centre in enumeration order, then End. Rings
        // centred at (35,0) and (70,0) between Start (0,0) and End (100,0) give
        // (0,0),(35,0),(70,0),(100,0).
        List<Point3d> recovered = [metadata.Start];
        foreach (Polyline ring in rings)
        {
            // Vertices 0 and 4 of an eight-vertex ring are treated as opposite points, so their
            // midpoint is the ring centre.
            Point3d a = ring.GetPoint3dAt(0);
            Point3d b = ring.GetPoint3dAt(4);
            Point3d midpoint = a + (b - a) * 0.5;
            // A centre within Tolerance of the previous point is skipped, so the path gets no
            // zero-length segment.
            if (recovered[^1].DistanceTo(midpoint) > Tolerance)
            {
                recovered.Add(midpoint);
            }
        }

        if (recovered[^1].DistanceTo(metadata.End) > Tolerance)
        {
            recovered.Add(metadata.End);
        }

        return recovered;
    }

    /// <summary>
    /// Returns 1 after a rebuild and 0 when the diameter already matches and forceRebuild is false;
    /// every rejection throws.
    /// </summary>
    public static int Resize(Database database, ObjectId id, double diameter, bool forceRebuild = false)
    {
        if (double.IsNaN(diameter) || double.IsInfinity(diameter) || diameter <= 0)
        {
            throw new InvalidOperationException("Enter a finite, positive diameter.");
        }

        using Transaction transaction = database.TransactionManager.StartTransaction();
        if (transaction.GetObject(id, OpenMode.ForRead) is not BlockReference reference
            || !Metadata.TryRead(reference, out Metadata.DuctMetadata metadata)
            || metadata.ComponentKind != "Flexible"
            || metadata.Shape != DuctShape.Flexible
            || metadata.Diameter <= 0)
        {
            throw new InvalidOperationException("Select a 2Duct flexible duct.");
        }

        // forceRebuild redraws the rings even when the requested diameter equals the stored one
        // within Tolerance.
        if (!forceRebuild && Math.Abs(diameter - metadata.Diameter) <= Tolerance)
        {
            return 0;
        }

        BlockTableRecord source = (BlockTableRecord)transaction
            .GetObject(reference.BlockTableRecord, OpenMode.ForRead);
        List<Polyline> rings = [];
        // Every entity in the block must be a closed eight-vertex polyline; anything else stops
        // the resize before any object is written.
        foreach (ObjectId entityId in source)
        {
            if (transaction.GetObject(entityId, OpenMode.ForRead)
                is not Polyline ring || !ring.Closed || ring.NumberOfVertices != 8)
            {
                throw new InvalidOperationException("This flexible duct has an unsupported contour; nothing was changed.");
            }

            rings.Add(ring);
        }

        if (rings.Count == 0)
        {
            throw new InvalidOperationException("This flexible duct contains no rings.");
        }

        IReadOnlyList<Point3d> path = ReadPath(transaction, source, rings, metadata);
        double length = DuctEntityWriter.PathLength(path);
        if (length <= Tolerance)
        {
            throw new InvalidOperationException("The flexible duct path is too short; nothing was changed.");
        }

        // A new anonymous definition is built instead of editing the old one. It keeps the source
        // origin, so the path, which is in block coordinates, is placed the same way under the
        // reference.
        BlockTable table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForWrite);
        using BlockTableRecord definition = new()
        {
            Name = "*U",
            Origin = source.Origin,
        };

        ObjectId definitionId = table.Add(definition);
        transaction.AddNewlyCreatedDBObject(definition, true);
        StorePath(transaction, definition, path);
        // The diameter and the 35 mm ring pitch are millimetres, converted to drawing units before
        // the ring stations are computed.
        double modelDiameter = DrawingUnitConverter.MillimetersToDrawing(database, diameter);
        double pitch = DrawingUnitConverter.MillimetersToDrawing(database, 35);
        foreach (double station in DuctEntityWriter.FlexibleRingStations(length, modelDiameter, pitch))
        {
            if (DuctEntityWriter.TryPointAndTangentAtDistance(path, station, out Point3d point, out Vector3d tangent))
            {
                using Polyline ring = DuctEntityWriter.CreateFlexibleRing(point, tangent, modelDiameter);
                // New rings take their layer and other entity properties from the first old ring.
                ring.SetPropertiesFrom(rings[0]);
                definition.AppendEntity(ring);
                transaction.AddNewlyCreatedDBObject(ring, true);
            }
        }

        reference.UpgradeOpen();
        reference.BlockTableRecord = definitionId;
        // Both size slots get the new flexible dimensions; the service, the stored length and the
        // end points are kept.
        DuctDimensions dimensions = DuctDimensions.Flexible(diameter, metadata.Length);
        Metadata.Attach(transaction, database, reference, metadata.Service,
            "Flexible", dimensions, dimensions,
            metadata.Start, metadata.End);
        BlockTableRecord owner = (BlockTableRecord)transaction.GetObject(reference.OwnerId, OpenMode.ForRead);
        // Path ends are moved from block coordinates into the owner space with the reference's
        // transform, so they can be compared with the necks' end points.
        ResizeConnectedNecks(transaction, database, owner, metadata.Service,
            path[0].TransformBy(reference.BlockTransform),
            path[^1].TransformBy(reference.BlockTransform), diameter, modelDiameter);

        foreach (ObjectId candidateId in DuctQuery.Candidates(database, transaction, true))
        {
            // The old label is matched by layer, exact text, and a position or alignment point at
            // the stored midpoint. It is rewritten with %%c, the AutoCAD diameter code, and the
            // size formatted 0.##, so 125.5 becomes %%c125.5.
            if (transaction.GetObject(candidateId, OpenMode.ForRead) is DBText text
                && text.Layer == DuctEntityWriter.TextLayerName
                && text.TextString == metadata.Label
                && (text.Position.DistanceTo(metadata.Midpoint) <= Tolerance
                    || text.AlignmentPoint.DistanceTo(metadata.Midpoint) <= Tolerance))
            {
                text.UpgradeOpen();
                text.TextString = $"%%c{diameter:0.##}";
            }
        }

        transaction.Commit();
        return 1;
    }

    /// <summary>
    /// Validates every connected neck before changing any of them. It then redraws each one as a
    /// straight strip of the new width along its unchanged axis and rewrites its metadata.
    /// </summary>
    private static void ResizeConnectedNecks(Transaction transaction, Database database,
        BlockTableRecord owner, string service, Point3d flexStart, Point3d flexEnd,
        double diameter, double modelDiameter)
    {
        List<(Polyline Polyline, Metadata.DuctMetadata Metadata)> necks = [];
        foreach (ObjectId id in DuctQuery.Candidates(database, transaction, false))
        {
            // A circular branch of the same service (case-insensitive) counts when its End lies
            // within Tolerance of either flex end; && binds tighter than ||, so it is skipped only
            // when far from both ends.
            if (transaction.GetObject(id, OpenMode.ForRead) is not Entity entity
                || !Metadata.TryRead(entity, out Metadata.DuctMetadata neckMetadata)
                || neckMetadata.ComponentKind != "Branch"
                || neckMetadata.Shape != DuctShape.Circular
                || !string.Equals(neckMetadata.Service, service, StringComparison.OrdinalIgnoreCase)
                || neckMetadata.End.DistanceTo(flexStart) > Tolerance
                    && neckMetadata.End.DistanceTo(flexEnd) > Tolerance)
            {
                continue;
            }

            // Accepted outlines are straight, with four open or five closed vertices, a non-zero
            // axis and a constant diameter; any other matching neck aborts the whole resize.
            if (entity is not Polyline neck
                || !(neck.NumberOfVertices == 4 && !neck.Closed
                    || neck.NumberOfVertices == 5 && neck.Closed)
                || neckMetadata.Start.DistanceTo(neckMetadata.End) <= Tolerance
                || Math.Abs(neckMetadata.Diameter - neckMetadata.EndDiameter) > Tolerance
                || Enumerable.Range(0, neck.NumberOfVertices)
                    .Any(index => Math.Abs(neck.GetBulgeAt(index)) > Tolerance))
            {
                throw new InvalidOperationException("A connected neck has an unsupported contour; nothing was changed.");
            }

            // Vertices 0 and 3 must straddle the start and 1 and 2 the end, which these midpoints
            // confirm against the metadata.
            Point3d neckStart = neck.GetPoint3dAt(0) + (neck.GetPoint3dAt(3) - neck.GetPoint3dAt(0)) * 0.5;
            Point3d neckEnd = neck.GetPoint3dAt(1) + (neck.GetPoint3dAt(2) - neck.GetPoint3dAt(1)) * 0.5;
            if (neckStart.DistanceTo(neckMetadata.Start) > Tolerance
                || neckEnd.DistanceTo(neckMetadata.End) > Tolerance)
            {
                throw new InvalidOperationException("A connected neck was moved independently of its data; nothing was changed.");
            }
            necks.Add((neck, neckMetadata));
        }

        foreach ((Polyline neck, Metadata.DuctMetadata neckMetadata) in necks)
        {
            // The unit vector from vertex 3 to vertex 0 keeps the neck's side orientation; corners
            // are Start and End shifted by half the model diameter, so 200 units gives ±100.
            Vector3d crossSection = (neck.GetPoint3dAt(0) - neck.GetPoint3dAt(3)).GetNormal();
            Point3d[] cornerPoints =
            {
                neckMetadata.Start + crossSection * (modelDiameter / 2),
                neckMetadata.End + crossSection * (modelDiameter / 2),
                neckMetadata.End - crossSection * (modelDiameter / 2),
                neckMetadata.Start - crossSection * (modelDiameter / 2),
            };
            neck.UpgradeOpen();
            for (int index = 0; index < neck.NumberOfVertices; index++)
            {
                // On a closed five-vertex neck the fifth vertex repeats the first.
                Point3d corner = cornerPoints[index % cornerPoints.Length];
                neck.SetPointAt(index, new Point2d(corner.X, corner.Y));
            }

            DuctDimensions dimensions = DuctDimensions.Circular(diameter, neckMetadata.Length);
            Metadata.Attach(transaction, database, neck, neckMetadata.Service,
                neckMetadata.ComponentKind, dimensions, dimensions,
                neckMetadata.Start, neckMetadata.End);
        }
    }
}
