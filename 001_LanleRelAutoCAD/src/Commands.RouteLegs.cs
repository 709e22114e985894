/*
 * Writes duct routes into the model-space database one leg at a time, undoes them, and works out
 * what a picked point attaches to. WriteRouteLeg adds a straight. When a corner forms, it rewrites
 * the previous straight as a shorter straight, an elbow and a following straight, and pushes a
 * RouteUndoStep that UndoLastRouteStep later pops. The caller's points, segmentIds and
 * segmentStarts lists are shared state that both methods edit together, so segmentIds and
 * segmentStarts stay index-parallel. Pick resolution collects ids through widening crossing
 * windows, then ranks duct metadata or flexible component blocks near the point. Size checks and
 * transitions compare dimensions with a 0.001 tolerance.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LanleRel.Core.Ducts;
using System.Linq;

namespace LanleRel.AutoCAD;

public sealed partial class Commands
{
    /// <summary>
    /// Adds one leg from segmentStart to next and returns how many components the leg added, plus
    /// the undo record for it. A leg that forms a corner gets an elbow, and the straight leading
    /// into that corner is redrawn shorter. Every non-empty result appends exactly one point, one
    /// segmentIds entry and one segmentStarts entry. The lists stay aligned so that undo can index
    /// them by segment.
    /// </summary>
    private static RouteWriteResult WriteRouteLeg(
        Database database,
        DuctDimensions dimensions,
        List<Point3d> points,
        List<ObjectId[]> segmentIds,
        List<Point3d> segmentStarts,
        Point3d current,
        Point3d segmentStart,
        Point3d next)
    {
        double length = segmentStart.DistanceTo(next);
        // Legs of 0.001 or less write nothing and leave all three lists untouched, so the caller
        // can ignore zero-length picks.
        if (length <= 0.001)
        {
            return RouteWriteResult.Empty;
        }

        int added = 0;
        // With only the start point recorded there is no incoming leg to bend from, so the first
        // leg is always a plain straight.
        if (points.Count == 1)
        {
            segmentIds.Add(DuctEntityWriter.WriteStraight(database, dimensions.ToLength(length), segmentStart, next));
            segmentStarts.Add(segmentStart);
            points.Add(next);
            return new RouteWriteResult(1, RouteUndoStep.Regular(1));
        }

        // The last two recorded points form the incoming leg. elbowVertex is the corner shared by
        // that leg and the new one.
        Point3d previousCorner = points[points.Count - 2];
        Point3d elbowVertex = points[points.Count - 1];
        // If no elbow geometry is produced, control falls through to the plain straight written
        // below, and the corner is left unbent.
        if (DuctEntityWriter.TryCreateElbowGeometry(database, dimensions, previousCorner, elbowVertex, next, out DuctEntityWriter.ElbowGeometry geometry))
        {
            // The last segment is the straight that runs into the corner. It is erased and redrawn
            // so that it ends where the elbow begins.
            int replacedIndex = segmentIds.Count - 1;
            List<ObjectId> createdIds = new();
            Point3d replacedStart = segmentStarts[replacedIndex];
            DuctEntityWriter.EraseObjects(database, segmentIds[replacedIndex]);
            // Example: the replaced straight starts at (0,0), the corner is at (1000,0) and the
            // elbow begins at (800,0). The straight is redrawn 800 long.
            double firstStraightLength = replacedStart.DistanceTo(geometry.Start);
            if (firstStraightLength > 0.001)
            {
                ObjectId[] ids = DuctEntityWriter.WriteStraight(database, dimensions.ToLength(firstStraightLength), replacedStart, geometry.Start);
                segmentIds[replacedIndex] = ids;
                createdIds.AddRange(ids);
            }
            else
            {
                // When the elbow uses up the whole incoming straight, an empty slot keeps the
                // indexes aligned with segmentStarts. added drops by one because that straight is
                // gone.
                segmentIds[replacedIndex] = [];
                added--;
            }

            createdIds.AddRange(DuctEntityWriter.WriteElbowFitting(database, dimensions, geometry));
            // Net counts: with both straights present, added is 0+1+1 = 2 (elbow and new
            // straight). If the incoming straight vanished, it is -1+1+1 = 1.
            added++;

            // The remainder of the new leg runs from the elbow's end to the picked point.
            double secondStraightLength = geometry.End.DistanceTo(next);
            if (secondStraightLength > 0.001)
            {
                segmentIds.Add(DuctEntityWriter.WriteStraight(database, dimensions.ToLength(secondStraightLength), geometry.End, next));
                segmentStarts.Add(geometry.End);
                createdIds.AddRange(segmentIds[^1]);
                added++;
            }
            else
            {
                // An empty entry with its start still recorded keeps the new leg addressable, even
                // though the elbow reached the picked point itself.
                segmentIds.Add([]);
                segmentStarts.Add(geometry.End);
            }

            points.Add(next);
            // The undo record keeps the old straight's start and the corner vertex, so the
            // original straight can be rebuilt. createdIds includes the redrawn first straight.
            return new RouteWriteResult(added, RouteUndoStep.Elbow(added, createdIds.ToArray(), dimensions, replacedStart, elbowVertex, replacedIndex));
        }

        // No elbow fitted: the leg is written from segmentStart as-is, and it counts as one
        // component.
        segmentIds.Add(DuctEntityWriter.WriteStraight(database, dimensions.ToLength(length), segmentStart, next));
        segmentStarts.Add(segmentStart);
        added++;
        points.Add(next);
        return new RouteWriteResult(added, RouteUndoStep.Regular(added));
    }

    /// <summary>
    /// Snapshots every non-erased entity id in model space inside a read-only transaction. It is
    /// committed rather than aborted, which is the usual AutoCAD pattern for read transactions.
    /// </summary>
    private static HashSet<ObjectId> ModelSpaceObjectIds(Database database)
    {
        using Transaction transaction = database.TransactionManager.StartTransaction();
        BlockTable table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        HashSet<ObjectId> ids = ((BlockTableRecord)transaction.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            .Cast<ObjectId>()
            .Where(static id => !id.IsErased)
            .ToHashSet();
        transaction.Commit();
        return ids;
    }

    /// <summary>
    /// Returns the model-space ids that are not in an earlier snapshot from ModelSpaceObjectIds.
    /// This identifies the entities that an intervening operation created.
    /// </summary>
    private static ObjectId[] NewModelSpaceObjectIds(Database database, ISet<ObjectId> existingIds)
    {
        return ModelSpaceObjectIds(database)
            .Where(id => !existingIds.Contains(id))
            .ToArray();
    }

    /// <summary>
    /// Pops the newest undo step and reverses it according to its kind, restoring the route state
    /// through the ref parameters. The step is removed even when false is returned, so a failed
    /// undo cannot be retried. False means there was nothing to undo or the earlier state could not
    /// be rebuilt.
    /// </summary>
    private static bool UndoLastRouteStep(
        Database database,
        List<RouteUndoStep> undoSteps,
        List<Point3d> points,
        List<ObjectId[]> segmentIds,
        List<Point3d> segmentStarts,
        ref Point3d current,
        ref int componentCount,
        ref Vector3d? lastDrawDirection,
        ref ExistingStraightContinuation? existingStraightContinuation,
        ref DuctDimensions? currentDimensions,
        ref DuctDimensions? startTransitionFromDimensions)
    {
        if (undoSteps.Count == 0)
        {
            return false;
        }

        RouteUndoStep undo = undoSteps[^1];
        undoSteps.RemoveAt(undoSteps.Count - 1);

        // A transition undo restarts the route at the point before the transition, with the
        // previous dimensions. The history lists shrink to that single point.
        if (undo.Kind == RouteUndoKind.Transition)
        {
            DuctEntityWriter.EraseObjects(database, undo.ObjectIds);
            if (undo.Dimensions is null)
            {
                return false;
            }

            current = undo.RestoreSegmentStart;
            currentDimensions = undo.Dimensions;
            // The transition source is reset to the restored size, so the next leg starts from
            // those dimensions.
            startTransitionFromDimensions = undo.Dimensions;
            points.Clear();
            points.Add(current);
            segmentIds.Clear();
            segmentStarts.Clear();
            existingStraightContinuation = null;
            // Clamping at zero keeps the component count from going negative if deltas and the
            // count ever disagree.
            componentCount = Math.Max(0, componentCount - undo.ComponentDelta);
            lastDrawDirection = null;
            return true;
        }

        // Undoing a continuation of an existing straight erases what was drawn and asks
        // RestoreExistingStraight to rebuild the original duct. The route then resumes from that
        // duct's endpoint.
        if (undo.Kind == RouteUndoKind.ExistingContinuation)
        {
            DuctEntityWriter.EraseObjects(database, undo.ObjectIds);
            if (undo.ExistingContinuation is not { } continuation || !RestoreExistingStraight(database, continuation))
            {
                return false;
            }

            existingStraightContinuation = continuation;
            points.Clear();
            points.Add(continuation.Endpoint);
            segmentIds.Clear();
            segmentStarts.Clear();
            current = continuation.Endpoint;
            componentCount = Math.Max(0, componentCount - undo.ComponentDelta);
            // With no drawn legs to measure, the direction is taken from the continued duct's
            // metadata.
            lastDrawDirection = ContinuationDirection(continuation.Metadata, continuation.Endpoint);
            return true;
        }

        // Elbow and regular steps need at least one drawn leg, meaning a point beyond the start,
        // to remove.
        if (points.Count <= 1)
        {
            return false;
        }

        // Reverses WriteRouteLeg's elbow branch. It erases the created objects and anything now in
        // the replaced slot, drops the following segment, then redraws the original straight from
        // its recorded start to the corner vertex.
        if (undo.Kind == RouteUndoKind.Elbow)
        {
            DuctEntityWriter.EraseObjects(database, undo.ObjectIds);
            if (undo.ReplacedSegmentIndex >= 0 && undo.ReplacedSegmentIndex < segmentIds.Count)
            {
                DuctEntityWriter.EraseObjects(database, segmentIds[undo.ReplacedSegmentIndex]);
            }

            // The following segment is the one appended after the elbow, including an empty entry.
            // Removing it restores the segment count from before the leg.
            int followingSegmentIndex = undo.ReplacedSegmentIndex + 1;
            if (followingSegmentIndex >= 0 && followingSegmentIndex < segmentIds.Count)
            {
                DuctEntityWriter.EraseObjects(database, segmentIds[followingSegmentIndex]);
                segmentIds.RemoveAt(followingSegmentIndex);
                segmentStarts.RemoveAt(followingSegmentIndex);
            }

            if (undo.Dimensions is not null && undo.ReplacedSegmentIndex >= 0 && undo.ReplacedSegmentIndex < segmentIds.Count)
            {
                // Example: the original straight ran from (0,0) to the corner at (1000,0). It is
                // redrawn 1000 long, and the slot's start becomes (0,0) again.
                double restoredLength = undo.RestoreSegmentStart.DistanceTo(undo.RestoreSegmentEnd);
                segmentIds[undo.ReplacedSegmentIndex] = restoredLength > 0.001
                    ? DuctEntityWriter.WriteStraight(
                        database,
                        undo.Dimensions.ToLength(restoredLength),
                        undo.RestoreSegmentStart,
                        undo.RestoreSegmentEnd)
                    : [];
                segmentStarts[undo.ReplacedSegmentIndex] = undo.RestoreSegmentStart;
            }
        }
        else
        {
            // A regular step owns only the last segment, so that segment and its start are
            // removed.
            if (segmentIds.Count == 0)
            {
                return false;
            }

            DuctEntityWriter.EraseObjects(database, segmentIds[^1]);
            segmentIds.RemoveAt(segmentIds.Count - 1);
            segmentStarts.RemoveAt(segmentStarts.Count - 1);
        }

        // Dropping the last point moves current back to the previous vertex. The direction is
        // recomputed from the last two points, or cleared when only the start remains.
        points.RemoveAt(points.Count - 1);
        current = points[^1];
        componentCount = Math.Max(0, componentCount - undo.ComponentDelta);
        lastDrawDirection = points.Count >= 2 ? current - points[points.Count - 2] : null;
        return true;
    }

    /// <summary>
    /// Runs a route command and turns AutoCAD runtime errors and InvalidOperationException into a
    /// console message and a result of 0. Other exceptions still propagate. The finally block
    /// always refreshes duct display and redraws the screen, including after errors.
    /// </summary>
    private static int RunRouteSafely(Document doc, Func<int> routeAction)
    {
        try
        {
            return routeAction();
        }
        catch (Autodesk.AutoCAD.Runtime.Exception exception)
        {
            CadConsole.WriteLine($"Route stopped: {exception.Message}");
            return 0;
        }
        catch (InvalidOperationException exception)
        {
            CadConsole.WriteLine($"Route stopped: {exception.Message}");
            return 0;
        }
        finally
        {
            DuctDisplayService.Refresh(doc.Database, false);
            doc.Editor.UpdateScreen();
        }
    }

    /// <summary>
    /// Chooses the fitting for a size change by shape pair and returns the point where the fitting
    /// ends, as reported by the writer. A pair that matches none of the three cases, such as one
    /// involving another shape value, gets a straight at the target size, and end is returned.
    /// </summary>
    private static Point3d WriteAutomaticTransition(
        Database database,
        DuctDimensions fromDimensions,
        DuctDimensions toDimensions,
        Point3d start,
        Point3d end)
    {
        if (fromDimensions.Shape == DuctShape.Circular && toDimensions.Shape == DuctShape.Circular)
        {
            return DuctEntityWriter.WriteCircularReducer(
                database,
                fromDimensions.Diameter,
                toDimensions.Diameter,
                start,
                end,
                DuctDefaults.ReducerType);
        }

        if (fromDimensions.Shape == DuctShape.Rectangular && toDimensions.Shape == DuctShape.Rectangular)
        {
            return DuctEntityWriter.WriteRectangularTransition(
                database,
                fromDimensions.Width,
                fromDimensions.Height,
                toDimensions.Width,
                toDimensions.Height,
                start,
                end,
                DuctDefaults.ReducerType);
        }

        // && binds tighter than ||, so this matches exactly the two mixed rectangular/circular
        // pairs.
        if (fromDimensions.Shape == DuctShape.Rectangular && toDimensions.Shape == DuctShape.Circular
            || fromDimensions.Shape == DuctShape.Circular && toDimensions.Shape == DuctShape.Rectangular)
        {
            return DuctEntityWriter.WriteShapeTransition(
                database,
                fromDimensions,
                toDimensions,
                start,
                end,
                DuctDefaults.ReducerType);
        }

        DuctEntityWriter.WriteStraight(database, toDimensions.ToLength(start.DistanceTo(end)), start, end);
        return end;
    }

    /// <summary>
    /// Compares shape and all three dimension fields, so fields the shape does not use must match
    /// too. Example: circular Ø200 and Ø200.0005 count as the same size.
    /// </summary>
    private static bool SameDuctSize(DuctDimensions left, DuctDimensions right)
    {
        return left.Shape == right.Shape
            && Math.Abs(left.Diameter - right.Diameter) < 0.001
            && Math.Abs(left.Width - right.Width) < 0.001
            && Math.Abs(left.Height - right.Height) < 0.001;
    }

    /// <summary>
    /// The stored draw direction wins. Otherwise the last leg is used. The result is flattened to
    /// plan and normalised. Example: (3,4,10) gives (0.6,0.8,0). Vertical or zero directions give
    /// null.
    /// </summary>
    private static Vector3d? CurrentRouteDirection(IReadOnlyList<Point3d> points, Point3d current, Vector3d? lastDrawDirection)
    {
        Vector3d? rawDirection = lastDrawDirection
            ?? (points.Count >= 2 ? current - points[points.Count - 2] : null);
        if (rawDirection is not Vector3d direction)
        {
            return null;
        }

        Vector3d horizontal = new(direction.X, direction.Y, 0.0);
        return horizontal.Length > 0.001 ? horizontal.GetNormal() : null;
    }

    /// <summary>
    /// Projects the pick onto the plan direction line through current, so that the leg stays
    /// straight. Example: current (0,0,0), direction (1,0,0) and pick (500,120,0) give (500,0,0).
    /// The Z value comes from current, because the direction is flattened.
    /// </summary>
    private static bool TryConstrainToDirection(
        Point3d current,
        Point3d pickedPoint,
        Vector3d? constrainedDirection,
        out Point3d constrainedPoint,
        bool allowReverse = false)
    {
        constrainedPoint = pickedPoint;
        if (constrainedDirection is not Vector3d direction)
        {
            // With no constraint the pick is accepted unchanged.
            return true;
        }

        direction = new Vector3d(direction.X, direction.Y, 0.0);
        if (direction.Length <= 1e-6)
        {
            return false;
        }

        direction = direction.GetNormal();
        Vector3d rawRouteVector = pickedPoint - current;
        if (rawRouteVector.Length <= 0.001)
        {
            return false;
        }

        double projection = rawRouteVector.DotProduct(direction);
        // Without allowReverse the pick must lie ahead of current. A pick behind it or level with
        // it fails. With allowReverse only a near-zero projection fails.
        if (allowReverse
            ? Math.Abs(projection) <= 0.001
            : projection <= 0.001)
        {
            return false;
        }

        constrainedPoint = current + direction * projection;
        return true;
    }

    /// <summary>
    /// Rotates the parent duct's plan direction 90° counterclockwise, (x,y) to (-y,x). Example: a
    /// parent along +X gives +Y. A parent with no plan extent gives null.
    /// </summary>
    private static Vector3d? PerpendicularBranchDirection(Metadata.DuctMetadata metadata)
    {
        Vector3d parentDirection = metadata.End - metadata.Start;
        Vector3d planar = new(parentDirection.X, parentDirection.Y, 0.0);
        if (planar.Length <= 0.001)
        {
            return null;
        }

        planar = planar.GetNormal();
        return new Vector3d(-planar.Y, planar.X, 0.0);
    }

    /// <summary>
    /// Finds the best duct port to start drawing from at the picked point. It scans nearby entities
    /// that carry duct metadata, and ranks them by DrawStartPriority, lower first, then by snap
    /// distance.
    /// </summary>
    private static bool TryResolveDrawStart(
        Editor editor,
        Database database,
        Point3d pickedPoint,
        out DrawStartResolution resolution)
    {
        resolution = default;
        double pickTolerance = ModelPickTolerance(editor);
        bool found = false;
        int bestPriority = int.MaxValue;
        double bestDistance = double.MaxValue;

        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in NearbyModelSpaceIds(editor, pickedPoint))
            {
                if (id.IsErased
                    || transaction.GetObject(id, OpenMode.ForRead, openErased: false) is not Entity entity
                    || !Metadata.TryRead(entity, out Metadata.DuctMetadata metadata))
                {
                    continue;
                }

                ObjectId sourceId = id;
                // An LBranch polyline is resolved to the port near the pick. If that resolution
                // fails, its raw metadata is still LBranch and is skipped below.
                if (metadata.ComponentKind == "LBranch"
                    && entity is Polyline branchPolyline
                    && TryResolveLBranchPort(database, branchPolyline, metadata, pickedPoint, pickTolerance, out Metadata.DuctMetadata resolvedPort))
                {
                    metadata = resolvedPort;
                }
                else if (metadata.ComponentKind == "Branch"
                    && TryResolveStoredBranchOutlet(database, transaction, metadata.Service, pickedPoint, pickTolerance, out ObjectId carrierId, out Metadata.DuctMetadata resolvedOutlet))
                {
                    // A Branch pick is redirected to the stored outlet, and the carrier entity
                    // becomes the source id in place of the branch entity.
                    sourceId = carrierId;
                    metadata = resolvedOutlet;
                }
 
                 if (metadata.ComponentKind != "LBranch"
                     && TryClassifyDrawStart(metadata, pickedPoint, pickTolerance, out DrawStartKind kind, out Point3d snappedPoint, out double distance))
                 {
                     int priority = DrawStartPriority(kind, metadata);
                     // A lower priority always wins. Distance only breaks ties within the same
                     // priority.
                     if (!found || priority < bestPriority || priority == bestPriority && distance < bestDistance)
                     {
                         found = true;
                         bestPriority = priority;
                         bestDistance = distance;
                         resolution = new DrawStartResolution(kind, sourceId, metadata, snappedPoint);
                     }
                 }
             }

            transaction.Commit();
        }

        return found;
    }

    /// <summary>
    /// Searches all duct candidates, not just nearby ones, for a BranchOutlet of the same service
    /// whose end point lies within tolerance of the pick. The closest one is returned, along with
    /// its entity id.
    /// </summary>
    private static bool TryResolveStoredBranchOutlet(
        Database database,
        Transaction transaction,
        string service,
        Point3d pickedPoint,
        double pickTolerance,
        out ObjectId carrierId,
        out Metadata.DuctMetadata port)
    {
        carrierId = ObjectId.Null;
        port = default;
        bool found = false;
        double bestDistance = double.MaxValue;

        foreach (ObjectId id in DuctQuery.Candidates(database, transaction, annotations: false))
        {
            if (id.IsErased
                || transaction.GetObject(id, OpenMode.ForRead, openErased: false) is not Entity entity
                || !Metadata.TryRead(entity, out Metadata.DuctMetadata metadata)
                || !string.Equals(metadata.ComponentKind, "BranchOutlet", StringComparison.OrdinalIgnoreCase)
                || !SameService(metadata.Service, service))
            {
                continue;
            }

            // The tolerance grows with outlet size. If the converted primary size is 200, the
            // tolerance is the larger of the pick tolerance and 30.
            double outletTolerance = Math.Max(
                pickTolerance,
                DrawingUnitConverter.MillimetersToDrawing(database, metadata.PrimarySize) * 0.15);
            double distance = PlanDistance(pickedPoint, metadata.End);
            // The strict >= keeps the first outlet found when two are equally close.
            if (distance > outletTolerance || distance >= bestDistance)
            {
                continue;
            }

            found = true;
            bestDistance = distance;
            carrierId = id;
            port = metadata;
        }

        return found;
    }

    /// <summary>
    /// Finds the diffuser, grille or wall damper block whose connection area contains the pick. The
    /// pick is moved into block-local coordinates and tested against half-extents, and the block
    /// with its origin closest to the pick wins.
    /// </summary>
    private static bool TryResolveFlexibleComponentAttachment(
        Editor editor,
        Database database,
        Point3d pickedPoint,
        out FlexibleComponentAttachment attachment)
    {
        attachment = default;
        double pickTolerance = ModelPickTolerance(editor);
        bool found = false;
        double closestLocalHitDistance = double.MaxValue;

        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in NearbyModelSpaceIds(editor, pickedPoint))
            {
                if (id.IsErased
                    || transaction.GetObject(id, OpenMode.ForRead, openErased: false) is not BlockReference component
                    || !ComponentMetadata.TryRead(component, out ComponentProperties properties)
                    || !IsFlexibleTerminalComponent(properties))
                {
                    continue;
                }

                Matrix3d transform = component.BlockTransform;
                Point3d local;
                try
                {
                    // A block transform that cannot be inverted throws here, and that block is
                    // skipped.
                    local = pickedPoint.TransformBy(transform.Inverse());
                }
                catch
                {
                    continue;
                }

                ComponentConnectionBounds bounds = FlexibleComponentBounds(properties);
                // The world tolerance is converted to local units by the smaller absolute scale.
                // Example: a tolerance of 10 at scale 2 gives 5. The floor of 1e-6 avoids division
                // by zero.
                double localTolerance = pickTolerance / Math.Max(
                    1e-6,
                    Math.Min(Math.Abs(component.ScaleFactors.X), Math.Abs(component.ScaleFactors.Y)));
                if (Math.Abs(local.X) > bounds.HalfWidth + localTolerance
                    || Math.Abs(local.Y) > bounds.HalfHeight + localTolerance)
                {
                    continue;
                }

                double distanceToCenter = Math.Sqrt(local.X * local.X + local.Y * local.Y);
                if (!found || distanceToCenter < closestLocalHitDistance)
                {
                    found = true;
                    closestLocalHitDistance = distanceToCenter;
                    // The attachment stores the block origin in world space, plus the local hit
                    // point, for later neck placement.
                    attachment = new FlexibleComponentAttachment(
                        id,
                        properties,
                        Point3d.Origin.TransformBy(transform),
                        transform,
                        bounds.HalfWidth,
                        bounds.HalfHeight,
                        bounds.IsCircularBoundary,
                        local);
                }
            }

            transaction.Commit();
        }

        return found;
    }

    /// <summary>
    /// Collects candidate ids with up to three square crossing windows around the pick, each larger
    /// than the last. It stops at the first window that selects anything. Example: at scale 1 with
    /// a pick tolerance of 3, the half-sizes are 250, then the larger of 1000 and twice the biggest
    /// default duct size, then 10000.
    /// </summary>
    private static IReadOnlyList<ObjectId> NearbyModelSpaceIds(Editor editor, Point3d pickedPoint)
    {
        double pickTolerance = ModelPickTolerance(editor);
        double maxDuctSize = Math.Max(DuctDefaults.RectangularWidth, Math.Max(DuctDefaults.RectangularHeight, DuctDefaults.CircularDiameter));
        // Scale comes from the active document's database, not from a database tied to the editor
        // argument.
        double drawingScale = DrawingUnitConverter.Scale(Application.DocumentManager.MdiActiveDocument.Database);

        double[] boxHalfSizes =
        [
            Math.Max(250.0 * drawingScale, pickTolerance * 2.0),
            Math.Max(1000.0 * drawingScale, maxDuctSize * drawingScale * 2.0),
            10000.0 * drawingScale
        ];

        HashSet<ObjectId> found = [];
        foreach (double halfSize in boxHalfSizes)
        {
            try
            {
                Point3d lowerLeft = new(pickedPoint.X - halfSize, pickedPoint.Y - halfSize, pickedPoint.Z);
                Point3d upperRight = new(pickedPoint.X + halfSize, pickedPoint.Y + halfSize, pickedPoint.Z);
                PromptSelectionResult selection = editor.SelectCrossingWindow(lowerLeft, upperRight);
                if (selection.Status != PromptStatus.OK || selection.Value is null)
                {
                    continue;
                }

                foreach (ObjectId id in selection.Value.GetObjectIds())
                {
                    found.Add(id);
                }

                if (found.Count > 0)
                {
                    break;
                }
            }
            catch
            {
                // A failed expanding radius should not prevent the action from looking at the next one.
            }
        }

        return found.ToArray();
    }

    /// <summary>
    /// Wall-mounted dampers always qualify. Diffusers and grilles qualify only when they include a
    /// plenum box.
    /// </summary>
    private static bool IsFlexibleTerminalComponent(ComponentProperties properties)
    {
        if (ComponentLibrary.IsWallMountedDamper(properties))
        {
            return true;
        }

        return properties.IncludePlenumBox
            && (string.Equals(properties.Category, ComponentLibrary.DiffusersCategory, StringComparison.OrdinalIgnoreCase)
                || string.Equals(properties.Category, ComponentLibrary.GrillesCategory, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Checks that a circular duct fits the component connection. Normally the limit is the smaller
    /// full side. Example: half-sizes 300 by 50 give Ø100. The message is empty on success.
    /// </summary>
    private static bool CanFitCircularComponentNeck(
        FlexibleComponentAttachment attachment,
        double diameter,
        out string message,
        Point3d? flexPoint = null)
    {
        double allowedDiameter = 2.0 * Math.Min(attachment.HalfWidth, attachment.HalfHeight);
        if (ComponentLibrary.IsSlotDiffuser(attachment.Properties) && !attachment.IsCircularBoundary)
        {
            // For a rectangular slot diffuser, the neck direction decides the limit. A neck
            // leaving along local X is bounded by the height. Without a flex point the longer side
            // is used, so 300 by 50 allows Ø600.
            if (flexPoint is not null)
            {
                ComponentNeckPlacement placement = FlexibleComponentNeckPlacement(attachment, flexPoint.Value, diameter);
                Vector3d local = (placement.DirectionPoint - placement.SurfacePoint).TransformBy(attachment.Transform.Inverse());
                allowedDiameter = 2.0 * (Math.Abs(local.X) >= Math.Abs(local.Y) ? attachment.HalfHeight : attachment.HalfWidth);
            }
            else
            {
                allowedDiameter = 2.0 * Math.Max(attachment.HalfWidth, attachment.HalfHeight);
            }
        }

        if (diameter <= allowedDiameter + 0.001)
        {
            message = string.Empty;
            return true;
        }

        message = $"Cannot connect duct Ø{diameter:0.##}: the component connection accepts a maximum diameter of Ø{allowedDiameter:0.##}.";
        return false;
    }

    /// <summary>
    /// Rectangular into rectangular needs both sides to fit. Example: a parent of 400x300 accepts
    /// 400x250, while a Ø350 branch fails because it must fit the 300 side.
    /// </summary>
    private static bool CanFitBranchConnection(Metadata.DuctMetadata parent, DuctDimensions branch, out string message)
    {
        // Flexible counts as circular. For a circular parent the largest stored dimension is its size,
        // and a rectangular branch is checked on its height only.
        bool parentCircular = parent.Shape is DuctShape.Circular or DuctShape.Flexible;
        bool branchCircular = branch.Shape is DuctShape.Circular or DuctShape.Flexible;

        if (parentCircular)
        {
            double parentSize = Math.Max(parent.Diameter, Math.Max(parent.Width, parent.Height));
            if (branchCircular ? branch.Diameter <= parentSize + 0.001 : branch.Height <= parentSize + 0.001)
            {
                message = string.Empty;
                return true;
            }

            string parentText = $"Ø{parentSize:0.##}";
            string branchText = branchCircular ? $"Ø{branch.Diameter:0.##}" : $"{branch.Width:0.##}x{branch.Height:0.##}";
            message = $"Cannot connect {branchText} duct to {parentText}: the connecting duct is larger than the available connection.";
            return false;
        }

        if (branchCircular)
        {
            double smallestParentSide = Math.Min(parent.Width, parent.Height);
            if (branch.Diameter <= smallestParentSide + 0.001)
            {
                message = string.Empty;
                return true;
            }

            message = $"Cannot connect Ø{branch.Diameter:0.##} duct to {parent.Width:0.##}x{parent.Height:0.##}: the connecting duct is larger than the available connection.";
            return false;
        }

        if (branch.Width <= parent.Width + 0.001
            && branch.Height <= parent.Height + 0.001)
        {
            message = string.Empty;
            return true;
        }

        message = $"Cannot connect {branch.Width:0.##}x{branch.Height:0.##} duct to {parent.Width:0.##}x{parent.Height:0.##}: the connecting duct is larger than the available connection.";
        return false;
    }

    /// <summary>
    /// Derives half-extents for the connection area from the component sketch. Each half-extent is
    /// the largest absolute coordinate, so the area is symmetric about the block origin. Example:
    /// X1 = -200 and X2 = 150 give a half-width of 200.
    /// </summary>
    private static ComponentConnectionBounds FlexibleComponentBounds(ComponentProperties properties)
    {
            ComponentSketch sketch = ComponentSketch.Create(properties);
            // A wall damper uses its first primary rectangle. If it has none, the plenum and
            // physical-bounds cases below apply.
            if (ComponentLibrary.IsWallMountedDamper(properties))
            {
                ComponentSketchEntity? body = sketch.Entities.FirstOrDefault(entity =>
                    entity.Style == ComponentSketchStyle.Primary
                    && entity.Kind == ComponentSketchKind.Rectangle);
                if (body is not null)
                {
                    return new ComponentConnectionBounds(
                        Math.Max(Math.Abs(body.X1), Math.Abs(body.X2)),
                        Math.Max(Math.Abs(body.Y1), Math.Abs(body.Y2)),
                        false);
                }
            }

            if (properties.IncludePlenumBox)
            {
                foreach (ComponentSketchEntity entity in sketch.Entities)
                {
                    if (entity.Style == ComponentSketchStyle.Plenum
                        && entity.Kind == ComponentSketchKind.Rectangle)
                    {
                        return new ComponentConnectionBounds(
                            Math.Max(Math.Abs(entity.X1), Math.Abs(entity.X2)),
                            Math.Max(Math.Abs(entity.Y1), Math.Abs(entity.Y2)),
                            false);
                    }
                }
            }

             // A circular boundary is reported only without a damper or plenum, when the shape is
             // circular or the block name contains one of the listed markers.
             string block = properties.BlockName.ToUpperInvariant();
             bool circularConnection = !ComponentLibrary.IsDamper(properties)
                 && !properties.IncludePlenumBox
                 && (ComponentLibrary.NormalizeShape(properties.Shape) == ComponentLibrary.CircularShape
                     || block.Contains("4WAY_DIFFUSER_ROUND")
                     || block.Contains("SWIRL_DIFFUSER")
                     || block.Contains("PV_VALVE"));
             double halfWidth = Math.Max(Math.Abs(sketch.PhysicalBounds.MinX), Math.Abs(sketch.PhysicalBounds.MaxX));
             double halfHeight = Math.Max(Math.Abs(sketch.PhysicalBounds.MinY), Math.Abs(sketch.PhysicalBounds.MaxY));
             // This is reached with a plenum box only when the sketch has no plenum rectangle. The
             // physical bounds then get a margin of 25 on each side.
             if (properties.IncludePlenumBox)
             {
                 halfWidth = halfWidth + 25.0;
                 halfHeight = halfHeight + 25.0;
             }
             return new ComponentConnectionBounds(halfWidth, halfHeight, circularConnection);
        }
}
