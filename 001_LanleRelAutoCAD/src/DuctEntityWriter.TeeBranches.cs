/*
 * Builds branch fittings where a branch duct leaves a parent duct, and writes them as closed
 * polyline outlines with duct metadata. The circular and rectangular builders follow the same
 * path: they work out the parent and branch axes, half widths, neck length and sleeve length from
 * the parent metadata, then draw either a tee or a saddle and return the outlet point where the
 * branch continues. A tee placed on a live parent of kind "Straight" replaces that parent: up to
 * two shorter straights are drawn around the sleeve, its text labels are pointed at the nearest
 * new piece, and the parent is erased. All reads and writes go through the caller's open
 * transaction. The outline builders only compute vertices and bulges and do not touch the
 * database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

internal static partial class DuctEntityWriter
{
    /// <summary>
    /// Retargets every TEXT or MTEXT label whose XData handle names the old parent to the nearest
    /// replacement piece. Both tee builders call it before they erase the parent.
    /// </summary>
    private static void RebindBranchParentLabels(
        Database database,
        Transaction transaction,
        Entity parent,
        Metadata.DuctMetadata metadata,
        IEnumerable<ObjectId> parts)
    {
        // Only pieces with readable metadata can be chosen, because the nearest piece is picked by
        // its stored midpoint.
        var parentPieces = parts
            .Select(id => transaction.GetObject(id, OpenMode.ForRead))
            .OfType<Entity>()
            .Where(entity => Metadata.TryRead(entity, out _))
            .ToArray();
        // If no piece qualifies there is nothing to bind to, so the labels keep the old handle.
        if (parentPieces.Length == 0)
        {
            return;
        }

        string oldHandle = parent.Handle.ToString();
        foreach (ObjectId objectId in DuctQuery.Candidates(database, transaction, true))
        {
            // Erased ids and anything whose DXF class is not TEXT or MTEXT are skipped before they
            // are opened.
            if (objectId.IsErased ||
                (objectId.ObjectClass.DxfName != "TEXT" &&
                 objectId.ObjectClass.DxfName != "MTEXT") ||
                transaction.GetObject(objectId, OpenMode.ForRead) is not Entity label)
            {
                continue;
            }

            // This reference point is used twice: to choose the nearest piece and to test whether
            // the label sat on the old parent's midpoint.
            Point3d position = label is MText mText ? FlowCombinedLabelWriter.DimensionCenter(mText) : AnnotationLabelRegistry.Anchor((DBText)label);
            Entity? newParent = null;
            // A label can hold the handle under either application name, so both are checked and
            // each matching entry is rewritten.
            foreach (string appName in new[] { AnnotationLabelRegistry.DuctAppName, FlowAnnotationService.DuctAppName })
            {
                if (!string.Equals(
                    AnnotationLabelRegistry.ReadHandle(label, appName),
                    oldHandle,
                    StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The nearest piece is computed once per label and reused for the second entry.
                // Example: pieces with midpoints at 500 and 2500 along the run and a label at 900
                // give the first piece.
                newParent ??= parentPieces
                    .OrderBy(entity =>
                    {
                        // This read cannot fail here because parentPieces was filtered on the same
                        // call.
                        Metadata.TryRead(entity, out var pieceMetadata);
                        return pieceMetadata.Midpoint.DistanceTo(position);
                    })
                    .First();
                using var data = label.GetXDataForApplication(appName);
                var values = data.AsArray();
                // Index 0 of an application's XData is its registered name, so index 1 is the
                // first value, the handle. Each matching entry must carry at least that value.
                values[1] = new TypedValue((int)DxfCode.ExtendedDataAsciiString, newParent.Handle.ToString());
                // The label is opened for write only when a matching entry exists, so labels that
                // do not match stay read-only; a label carrying both entries is opened once.
                if (!label.IsWriteEnabled)
                    label.UpgradeOpen();
                using var updated = new ResultBuffer(values);
                label.XData = updated;
            }

            // Only labels that were rebound and sit within 1e-3 of the old midpoint are moved.
            // Labels placed anywhere else keep their position.
            if (newParent is null || position.DistanceTo(metadata.Midpoint) > 1e-3 ||
                !Metadata.TryRead(newParent, out var parentMetadata))
            {
                continue;
            }
            // A set newParent means UpgradeOpen already ran, so the label is writable. The
            // displacement puts the label's reference point exactly on the new piece's midpoint.
            label.TransformBy(Matrix3d.Displacement(parentMetadata.Midpoint - position));
        }
    }

    /// <summary>
    /// Erases the first Line on the centerline layer whose endpoints equal the given pair, in
    /// either direction, and then stops.
    /// </summary>
    private static void EraseMatchingCenterline(
        Database database,
        Transaction transaction,
        Point3d oldStart,
        Point3d oldEnd)
    {
        var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        var modelSpace = (BlockTableRecord)transaction.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        foreach (ObjectId objectId in modelSpace)
        {
            // The class is tested on the ObjectId before opening, so only lines are opened. Erased
            // objects are not opened.
            if (!objectId.ObjectClass.IsDerivedFrom(Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(Line))) ||
                transaction.GetObject(objectId, OpenMode.ForRead, false) is not Line line ||
                !string.Equals(line.Layer, CenterlineLayerName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Direction does not matter: a line drawn from end to start also matches.
            bool sameForward = SamePoint(line.StartPoint, oldStart) && SamePoint(line.EndPoint, oldEnd);
            bool sameReverse = SamePoint(line.StartPoint, oldEnd) && SamePoint(line.EndPoint, oldStart);
            if (!sameForward && !sameReverse)
            {
                continue;
            }

            line.UpgradeOpen();
            line.Erase();
            // Only one line is erased, even if duplicates exist.
            return;
        }
    }

    /// <summary>
    /// Draws a tee or saddle at branchPoint on the parent and returns the outlet point. Round
    /// shapes are sized by diameter and other shapes by width.
    /// </summary>
    private static Point3d AppendCircularBranchFitting(
        BlockTableRecord modelSpace,
        Transaction transaction,
        ObjectId parentObjectId,
        Metadata.DuctMetadata parent,
        DuctDimensions branchDimensions,
        Point3d branchPoint,
        Point3d branchDirectionPoint,
        DuctBranchType branchType)
    {
        Database database = modelSpace.Database;
        // Metadata sizes are multiplied by scale to get drawing lengths. DrawingToMillimeters
        // turns them back into stored values.
        double scale = DrawingUnitConverter.Scale(database);
        var parentAxis = PlanNormal(parent.End - parent.Start, Vector3d.XAxis);
        var branchAxis = PlanNormal(branchDirectionPoint - branchPoint, Vector3d.YAxis);
        // A dot product above 0.94 means the branch is within about 20 degrees of the parent. In
        // that case it is replaced by the plan perpendicular of the parent axis.
        if (Math.Abs(parentAxis.DotProduct(branchAxis)) > 0.94)
        {
            branchAxis = PlanNormal(new Vector3d(-parentAxis.Y, parentAxis.X, 0), Vector3d.YAxis);
        }

        // This flip makes the axis point toward the direction point. Example: a perpendicular of
        // (0,1) with a pick at (0,-5) gives a dot of -5, so the axis becomes (0,-1).
        if ((branchDirectionPoint - branchPoint).DotProduct(branchAxis) < 0)
        {
            branchAxis = -branchAxis;
        }

        double parentHalfWidth = (IsRound(parent.Shape) ? parent.Diameter : parent.Width) * scale / 2d;
        double branchHalfWidth = (IsRound(branchDimensions.Shape) ? branchDimensions.Diameter : branchDimensions.Width) * scale / 2d;
        // Tee example: parent diameter 400 and branch 200 at scale 1 give half widths of 200 and
        // 100, so the neck is max(220, 230) = 230. Saddles use the fixed default neck.
        double neckLength = branchType == DuctBranchType.Tee
            ? Math.Max(branchHalfWidth * 2.2, parentHalfWidth * 1.15)
            : FittingDefaults.NeckLength * scale;
        // Same example for a tee: max(400, 275) = 400 is the preferred half length of the sleeve.
        double desiredHalfLength = branchType == DuctBranchType.Tee
            ? Math.Max(Math.Max(parentHalfWidth, branchHalfWidth) * 2d, parentHalfWidth + branchHalfWidth * 0.75)
            : Math.Max(branchHalfWidth * 0.95, parentHalfWidth * 0.55);
        // The surface point lies on the parent wall on the branch side. The neck runs from there
        // out to the outlet.
        Point3d surfacePoint = branchPoint + branchAxis * parentHalfWidth;
        Point3d branchOutlet = surfacePoint + branchAxis * neckLength;
        // The neck length as stored, in millimetres.
        double actualNeckLength = DrawingUnitConverter.DrawingToMillimeters(database, surfacePoint.DistanceTo(branchOutlet));

        if (branchType == DuctBranchType.Tee)
        {
            Point3d parentStart = parent.Start;
            double parentLength = parentStart.DistanceTo(parent.End);
            Vector3d offset = branchPoint - parent.Start;
            double along = offset.DotProduct(parentAxis);
            // The sleeve stops 15% short of the nearer parent end. Example: with length 3000 and
            // the branch point 200 along, the inset is 170, so the half length is min(400, 170) =
            // 170.
            double sleeveInset = Math.Min(along, parentLength - along) * 0.85;
            double sleeveHalfLength = Math.Min(desiredHalfLength, sleeveInset);
            // A branch point at or beyond an end gives an inset of 1 or less. The fallback then
            // takes 20% of the run, capped by the preferred length, and this can reach past the
            // end. Example: along 0 and length 3000 give min(400, 600) = 400.
            if (sleeveHalfLength <= 1)
            {
                sleeveHalfLength = Math.Min(desiredHalfLength, parentLength * 0.2);
            }
            Point3d sleeveStart = branchPoint - parentAxis * sleeveHalfLength;
            Point3d sleeveEnd = branchPoint + parentAxis * sleeveHalfLength;
            using var tOutline = CreateTBranchOutline(
                sleeveStart,
                sleeveEnd,
                branchPoint,
                surfacePoint,
                branchOutlet,
                parentHalfWidth,
                branchHalfWidth,
                branchAxis,
                parentAxis);
            ApplyDuctStyle(tOutline);
            // The parent is split only when its id is live, it opens for write and its kind is
            // "Straight". Otherwise the outline is added and the parent is left as it is.
            if (!parentObjectId.IsNull && !parentObjectId.IsErased &&
                transaction.GetObject(parentObjectId, OpenMode.ForWrite, false) is Entity parentEntity &&
                string.Equals(parent.ComponentKind, "Straight", StringComparison.OrdinalIgnoreCase))
            {
                Database parentDatabase = parentEntity.Database;
                var createdParts = new List<ObjectId>();
                // This reads parent.Start again because the earlier value was only used for the
                // parent length.
                parentStart = parent.Start;
                double beforeLength = (sleeveStart - parentStart).DotProduct(parentAxis);
                // A stub no longer than one unit of scale is not drawn, so a branch near an end
                // leaves one piece or none. Lengths are measured along the run, so a split point
                // past an end gives no piece there.
                if (beforeLength > scale)
                {
                    createdParts.AddRange(AppendStraightDuct(
                        modelSpace,
                        transaction,
                        parentDatabase,
                        parent,
                        parent.ToDimensions(beforeLength),
                        parent.Start,
                        sleeveStart));
                }
                // The second piece runs from the sleeve end to the parent end, measured along the
                // same axis.
                double afterLength = (parent.End - sleeveEnd).DotProduct(parentAxis);
                if (afterLength > scale)
                {
                    createdParts.AddRange(AppendStraightDuct(
                        modelSpace,
                        transaction,
                        parentDatabase,
                        parent,
                        parent.ToDimensions(afterLength),
                        sleeveEnd,
                        parent.End));
                }
                // Labels are rebound while the parent still exists and before it is erased.
                RebindBranchParentLabels(
                    database,
                    transaction,
                    parentEntity,
                    parent,
                    createdParts);
                // The old centerline is found by the parent's full endpoints. The new pieces add
                // their own lines.
                EraseMatchingCenterline(
                    parentDatabase,
                    transaction,
                    parent.Start,
                    parent.End);
                parentEntity.Erase();
            }

            // The fitting is appended only after any split, so it sits between the new pieces.
            modelSpace.AppendEntity(tOutline);
            transaction.AddNewlyCreatedDBObject(tOutline, true);
            // One centerline runs along the sleeve and one along the neck, from the wall to the
            // outlet.
            AppendCenterline(modelSpace, transaction, sleeveStart, sleeveEnd);
            AppendCenterline(modelSpace, transaction, surfacePoint, branchOutlet);
            // The main size is stored with the sleeve length (sleeveStart to sleeveEnd) and the branch
            // size with the neck length.
            Metadata.Attach(
                transaction,
                tOutline.Database,
                tOutline,
                "Branch",
                parent.ToDimensions(DrawingUnitConverter.DrawingToMillimeters(database, sleeveStart.DistanceTo(sleeveEnd))),
                branchDimensions.ToLength(actualNeckLength),
                surfacePoint,
                branchOutlet);
            // The caller continues the branch duct from this outlet point.
            return branchOutlet;
        }

        // A saddle sits on the parent wall and leaves the parent duct untouched.
        using var saddleOutline = CreateSaddleOutline(
            branchPoint,
            surfacePoint,
            branchOutlet,
            parentHalfWidth,
            branchHalfWidth,
            branchAxis,
            parentAxis);
        ApplyDuctStyle(saddleOutline);
        modelSpace.AppendEntity(saddleOutline);
        transaction.AddNewlyCreatedDBObject(saddleOutline, true);
        // Both size slots hold the branch size with the neck length, because the saddle has no
        // sleeve on the parent.
        Metadata.Attach(
            transaction,
            saddleOutline.Database,
            saddleOutline,
            "Branch",
            branchDimensions.ToLength(actualNeckLength),
            branchDimensions.ToLength(actualNeckLength),
            surfacePoint,
            branchOutlet);
        return branchOutlet;
    }

    /// <summary>
    /// Rectangular counterpart of the circular builder. Sizes come from Width only, and the tee
    /// proportions differ.
    /// </summary>
    private static Point3d AppendRectangularBranchFitting(
        BlockTableRecord modelSpace,
        Transaction transaction,
        ObjectId parentObjectId,
        Metadata.DuctMetadata parent,
        DuctDimensions branchDimensions,
        Point3d branchPoint,
        Point3d branchDirectionPoint,
        DuctBranchType branchType)
    {
        Database database = modelSpace.Database;
        double scale = DrawingUnitConverter.Scale(database);
        var parentAxis = PlanNormal(parent.End - parent.Start, Vector3d.XAxis);
        // The fallback passed to PlanNormal is the parent's plan perpendicular, not the Y axis.
        var branchAxis = PlanNormal(branchDirectionPoint - branchPoint, new Vector3d(-parentAxis.Y, parentAxis.X, 0));
        if (Math.Abs(parentAxis.DotProduct(branchAxis)) > 0.94)
        {
            branchAxis = PlanNormal(new Vector3d(-parentAxis.Y, parentAxis.X, 0), Vector3d.YAxis);
        }

        if ((branchDirectionPoint - branchPoint).DotProduct(branchAxis) < 0)
        {
            branchAxis = -branchAxis;
        }

        double parentHalfWidth = parent.Width * scale / 2d;
        double branchHalfWidth = branchDimensions.Width * scale / 2d;
        Point3d surfacePoint = branchPoint + branchAxis * parentHalfWidth;
        // Tee example: branch width 200 and parent width 600 give half widths of 100 and 300, so
        // the neck is max(150, 270) = 270.
        double neckLength = branchType == DuctBranchType.Tee
            ? Math.Max(branchDimensions.Width * scale * 0.75, parentHalfWidth * 0.9)
            : FittingDefaults.NeckLength * scale;
        Point3d branchOutlet = surfacePoint + branchAxis * neckLength;
        // The neck length as stored, in millimetres.
        double actualNeckLength = DrawingUnitConverter.DrawingToMillimeters(database, surfacePoint.DistanceTo(branchOutlet));

        if (branchType == DuctBranchType.Tee)
        {
            Point3d parentStart = parent.Start;
            double parentLength = parentStart.DistanceTo(parent.End);
            Vector3d offset = branchPoint - parent.Start;
            double along = offset.DotProduct(parentAxis);
            // With the same sizes the preferred half length is max(100 + 75, 285) = 285.
            double desiredHalfLength = Math.Max(
                branchHalfWidth + Math.Min(parentHalfWidth, branchHalfWidth) * 0.75,
                parentHalfWidth * 0.95);
            // The sleeve is clamped by the same 85% inset and 20% fallback as the circular tee.
            double sleeveInset = Math.Min(along, parentLength - along) * 0.85;
            double sleeveHalfLength = Math.Min(desiredHalfLength, sleeveInset);
            if (sleeveHalfLength <= 1)
            {
                sleeveHalfLength = Math.Min(desiredHalfLength, parentLength * 0.2);
            }
            Point3d sleeveStart = branchPoint - parentAxis * sleeveHalfLength;
            Point3d sleeveEnd = branchPoint + parentAxis * sleeveHalfLength;
            using var tOutline = CreateRectangularTBranchOutline(
                sleeveStart,
                sleeveEnd,
                branchPoint,
                surfacePoint,
                branchOutlet,
                parentHalfWidth,
                branchHalfWidth,
                branchAxis,
                parentAxis);
            ApplyDuctStyle(tOutline);
            // The split follows the circular tee, except that this path neither erases nor adds
            // centerlines.
            if (!parentObjectId.IsNull && !parentObjectId.IsErased &&
                transaction.GetObject(parentObjectId, OpenMode.ForWrite, false) is Entity parentEntity &&
                string.Equals(parent.ComponentKind, "Straight", StringComparison.OrdinalIgnoreCase))
            {
                Database parentDatabase = parentEntity.Database;
                var createdParts = new List<ObjectId>();
                parentStart = parent.Start;
                double beforeLength = (sleeveStart - parentStart).DotProduct(parentAxis);
                if (beforeLength > scale)
                {
                    createdParts.AddRange(AppendStraightDuct(
                        modelSpace,
                        transaction,
                        parentDatabase,
                        parent,
                        parent.ToDimensions(beforeLength),
                        parent.Start,
                        sleeveStart));
                }
                double afterLength = (parent.End - sleeveEnd).DotProduct(parentAxis);
                if (afterLength > scale)
                {
                    createdParts.AddRange(AppendStraightDuct(
                        modelSpace,
                        transaction,
                        parentDatabase,
                        parent,
                        parent.ToDimensions(afterLength),
                        sleeveEnd,
                        parent.End));
                }
                RebindBranchParentLabels(
                    database,
                    transaction,
                    parentEntity,
                    parent,
                    createdParts);
                parentEntity.Erase();
            }

            // As in the circular path, the outline is appended after the split. The sleeve length
            // and neck length go into metadata.
            modelSpace.AppendEntity(tOutline);
            transaction.AddNewlyCreatedDBObject(tOutline, true);
            Metadata.Attach(
                transaction,
                tOutline.Database,
                tOutline,
                "Branch",
                parent.ToDimensions(DrawingUnitConverter.DrawingToMillimeters(database, sleeveStart.DistanceTo(sleeveEnd))),
                branchDimensions.ToLength(actualNeckLength),
                surfacePoint,
                branchOutlet);
            return branchOutlet;
        }

        // The rectangular saddle is drawn from the wall point only and does not use branchPoint.
        using var saddleOutline = CreateRectangularSaddleOutline(
            surfacePoint,
            branchOutlet,
            parentHalfWidth,
            branchHalfWidth,
            branchAxis,
            parentAxis);
        ApplyDuctStyle(saddleOutline);
        modelSpace.AppendEntity(saddleOutline);
        transaction.AddNewlyCreatedDBObject(saddleOutline, true);
        Metadata.Attach(
            transaction,
            saddleOutline.Database,
            saddleOutline,
            "Branch",
            branchDimensions.ToLength(actualNeckLength),
            branchDimensions.ToLength(actualNeckLength),
            surfacePoint,
            branchOutlet);
        return branchOutlet;
    }

    /// <summary>
    /// Builds a closed eight-vertex outline of straight segments. It traces the sleeve rectangle
    /// and then the neck rising from its near wall.
    /// </summary>
    internal static Polyline CreateTBranchOutline(
        Point3d parentSleeveStart,
        Point3d parentSleeveEnd,
        Point3d branchPoint,
        Point3d surfacePoint,
        Point3d branchOutlet,
        double parentHalfWidth,
        double branchHalfWidth,
        Vector3d branchAxis,
        Vector3d parentAxis)
    {
        // The lateral axis is perpendicular to the branch and turned to point along the parent
        // axis, so "left" faces the sleeve end.
        var lateral = new Vector3d(-branchAxis.Y, branchAxis.X, 0);
        lateral = PlanNormal(lateral, parentAxis);
        if (lateral.DotProduct(parentAxis) < 0)
        {
            lateral = -lateral;
        }

        Point3d branchLeft = surfacePoint + lateral * branchHalfWidth;
        Point3d branchRight = surfacePoint - lateral * branchHalfWidth;
        Point3d outletLeft = branchOutlet + lateral * branchHalfWidth;
        Point3d outletRight = branchOutlet - lateral * branchHalfWidth;
        // The neck edge nearer the sleeve end must follow vertex 2 (near wall, sleeve end) and the
        // other edge must come before vertex 7. Otherwise the outline would cross itself.
        bool leftNearEnd = (branchLeft - Point3d.Origin).DotProduct(parentAxis) >= (branchRight - Point3d.Origin).DotProduct(parentAxis);
        Point3d leftInner = leftNearEnd ? branchLeft : branchRight;
        Point3d rightInner = leftNearEnd ? branchRight : branchLeft;
        Point3d leftOuter = leftNearEnd ? outletLeft : outletRight;
        Point3d rightOuter = leftNearEnd ? outletRight : outletLeft;

        var outline = new Polyline();
        // Vertices 0 and 1 lie on the far wall, 2 and 7 on the near wall, and 3 to 6 on the neck.
        AddVertex(outline, 0, parentSleeveStart - branchAxis * parentHalfWidth, 0);
        AddVertex(outline, 1, parentSleeveEnd - branchAxis * parentHalfWidth, 0);
        AddVertex(outline, 2, parentSleeveEnd + branchAxis * parentHalfWidth, 0);
        AddVertex(outline, 3, leftInner, 0);
        AddVertex(outline, 4, leftOuter, 0);
        AddVertex(outline, 5, rightOuter, 0);
        AddVertex(outline, 6, rightInner, 0);
        AddVertex(outline, 7, parentSleeveStart + branchAxis * parentHalfWidth, 0);
        outline.Closed = true;
        return outline;
    }

    /// <summary>
    /// Draws a rectangular tee. Where there is room, the neck side facing the sleeve start is
    /// joined to the wall by an arc instead of a sharp corner.
    /// </summary>
    internal static Polyline CreateRectangularTBranchOutline(
        Point3d parentSleeveStart,
        Point3d parentSleeveEnd,
        Point3d branchPoint,
        Point3d surfacePoint,
        Point3d branchOutlet,
        double parentHalfWidth,
        double branchHalfWidth,
        Vector3d branchAxis,
        Vector3d parentAxis)
    {
        var lateral = new Vector3d(-branchAxis.Y, branchAxis.X, 0);
        lateral = PlanNormal(lateral, parentAxis);
        if (lateral.DotProduct(parentAxis) < 0)
        {
            lateral = -lateral;
        }

        Point3d branchLeft = surfacePoint + lateral * branchHalfWidth;
        Point3d branchRight = surfacePoint - lateral * branchHalfWidth;
        Point3d outletLeft = branchOutlet + lateral * branchHalfWidth;
        Point3d outletRight = branchOutlet - lateral * branchHalfWidth;
        // This is the distance along the parent from the sleeve start to the neck edge facing it,
        // clamped at zero.
        double availableSideRun = Math.Max((branchRight - parentSleeveStart).DotProduct(parentAxis), 0);
        // Example: half widths of 200 (parent) and 100 (branch) with 300 available give min(110,
        // 65, 255) = 65.
        double sideRun = Math.Min(Math.Min(parentHalfWidth * 0.55, branchHalfWidth * 0.65), availableSideRun * 0.85);
        // With the same sizes the threshold is 12, so a side run of 65 takes the curved
        // nine-vertex form.
        double cornerRadius = Math.Min(parentHalfWidth, branchHalfWidth) * 0.12;
        var outline = new Polyline();
        AddVertex(outline, 0, parentSleeveStart - branchAxis * parentHalfWidth, 0);
        AddVertex(outline, 1, parentSleeveEnd - branchAxis * parentHalfWidth, 0);
        AddVertex(outline, 2, parentSleeveEnd + branchAxis * parentHalfWidth, 0);
        AddVertex(outline, 3, branchLeft, 0);
        AddVertex(outline, 4, outletLeft, 0);
        AddVertex(outline, 5, outletRight, 0);
        if (sideRun > cornerRadius)
        {
            // branchCorner lies sideRun up the neck edge, and parentCorner lies sideRun back along
            // the wall. The third point is offset both ways from the edge.
            Point3d branchCorner = branchRight + branchAxis * sideRun;
            Point3d parentCorner = branchRight - lateral * sideRun;
            Point3d inflection = branchRight - lateral * sideRun + branchAxis * sideRun;
            // A polyline bulge applies to the segment leaving its vertex, so only the segment from
            // branchCorner to parentCorner is curved.
            AddVertex(outline, 6, branchCorner, BulgeThrough(inflection, branchCorner, parentCorner));
            AddVertex(outline, 7, parentCorner, 0);
            AddVertex(outline, 8, parentSleeveStart + branchAxis * parentHalfWidth, 0);
        }
        else
        {
            // If the run is too short for an arc, the edge steps a quarter of the smaller half
            // width up the neck. It then goes straight to the wall, giving eight vertices.
            double inset = Math.Min(parentHalfWidth * 0.25, branchHalfWidth * 0.25);
            AddVertex(outline, 6, branchRight + branchAxis * inset, 0);
            AddVertex(outline, 7, parentSleeveStart + branchAxis * parentHalfWidth, 0);
        }
        outline.Closed = true;
        return outline;
    }

    /// <summary>
    /// Builds a closed quadrilateral for a rectangular saddle. One side runs straight from the
    /// outlet to the wall and the other slants back along the wall.
    /// </summary>
    private static Polyline CreateRectangularSaddleOutline(
        Point3d surfacePoint,
        Point3d branchOutlet,
        double parentHalfWidth,
        double branchHalfWidth,
        Vector3d branchAxis,
        Vector3d parentAxis)
    {
        var lateral = new Vector3d(-branchAxis.Y, branchAxis.X, 0);
        lateral = PlanNormal(lateral, parentAxis);
        if (lateral.DotProduct(parentAxis) < 0)
        {
            lateral = -lateral;
        }

        // Example: half widths of 100 (branch) and 300 (parent) put the departure point max(125,
        // 135) = 135 back from the wall point, against the lateral direction.
        Point3d branchDeparture = surfacePoint - lateral * Math.Max(branchHalfWidth * 1.25, parentHalfWidth * 0.45);
        Point3d branchLeft = surfacePoint + lateral * branchHalfWidth;
        Point3d outletLeft = branchOutlet + lateral * branchHalfWidth;
        Point3d outletRight = branchOutlet - lateral * branchHalfWidth;

        var outline = new Polyline();
        // The vertices go from the wall departure point, to the outlet on its right and left, then
        // back down the left edge to the wall.
        AddVertex(outline, 0, branchDeparture, 0);
        AddVertex(outline, 1, outletRight, 0);
        AddVertex(outline, 2, outletLeft, 0);
        AddVertex(outline, 3, branchLeft, 0);
        outline.Closed = true;
        return outline;
    }

    /// <summary>
    /// Builds a closed seven-vertex Y outline from an inlet mouth to two outlets that meet at the
    /// splitter point. The outer walls and both junction edges are curved.
    /// </summary>
    private static Polyline CreateYBranchOutline(
        Point3d inletPoint,
        Vector3d inletAxis,
        double inletHalfWidth,
        Vector3d firstAxis,
        double firstHalfWidth,
        Point3d firstOutletPoint,
        double secondHalfWidth,
        Point3d secondOutletPoint,
        Point3d splitter,
        bool isCircular)
    {
        // The inlet mouth edges are spread along firstAxis, and each outlet's edges along
        // inletAxis.
        var firstLeft = inletPoint + firstAxis * inletHalfWidth;
        var firstRight = inletPoint - firstAxis * inletHalfWidth;
        var firstRightOuter = firstOutletPoint - inletAxis * firstHalfWidth;
        var firstLeftOuter = firstOutletPoint + inletAxis * firstHalfWidth;
        var secondLeftOuter = secondOutletPoint + inletAxis * secondHalfWidth;
        var secondRightOuter = secondOutletPoint - inletAxis * secondHalfWidth;

        // Circular and rectangular Ys differ only in these bulge magnitudes.
        double topBulge = isCircular ? 0.25 : 0.27;
        double junctionBulge = isCircular ? 0.23 : 0.3;
        // Each guide point is its chord's midpoint pushed off by the chord length. It is passed to
        // BulgeToward together with the bulge magnitude.
        var firstWallMid = firstLeft + (firstRightOuter - firstLeft) * 0.5
                           + PlanNormal(inletAxis - firstAxis, inletAxis) * firstLeft.DistanceTo(firstRightOuter);
        var secondWallMid = secondRightOuter + (firstRight - secondRightOuter) * 0.5
                            + PlanNormal(inletAxis + firstAxis, inletAxis) * secondRightOuter.DistanceTo(firstRight);
        var leftJunctionMid = firstLeftOuter + (splitter - firstLeftOuter) * 0.5 + inletAxis * firstLeftOuter.DistanceTo(splitter);
        var rightJunctionMid = splitter + (secondLeftOuter - splitter) * 0.5 + inletAxis * splitter.DistanceTo(secondLeftOuter);

        var outline = new Polyline();
        // Bulges sit on vertices 0, 2, 3 and 5. The segments from 1 to 2, from 4 to 5 and from 6
        // back to 0 stay straight.
        AddVertex(outline, 0, firstLeft, BulgeToward(firstLeft, firstRightOuter, firstWallMid, topBulge));
        AddVertex(outline, 1, firstRightOuter, 0);
        AddVertex(outline, 2, firstLeftOuter, BulgeToward(firstLeftOuter, splitter, leftJunctionMid, junctionBulge));
        AddVertex(outline, 3, splitter, BulgeToward(splitter, secondLeftOuter, rightJunctionMid, junctionBulge));
        AddVertex(outline, 4, secondLeftOuter, 0);
        AddVertex(outline, 5, secondRightOuter, BulgeToward(secondRightOuter, firstRight, secondWallMid, topBulge));
        AddVertex(outline, 6, firstRight, 0);
        outline.Closed = true;
        return outline;
    }
}
