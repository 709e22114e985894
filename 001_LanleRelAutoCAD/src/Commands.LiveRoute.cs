/*
 * Runs the interactive draw-duct command: it picks a start point, routes legs one pick at a time,
 * and writes duct objects into the drawing as each leg is confirmed. The start prompt decides how
 * the route begins: from a component neck, as a continuation of an existing duct end (with or
 * without a size transition), as a side branch, or in free space. The main loop shares mutable
 * route state (points, locked segment ids and starts, undo steps, the current segment start and
 * leg direction) with the undo and leg-writing helpers, and resets it whenever a transition or
 * continuation restarts the route. Continuing an existing straight either stretches it or trims it
 * behind a new elbow, restoring it if writing the elbow throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Interop;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

public sealed partial class Commands
{
    /// <summary>
    /// Returns how many components were written. A non-null fixedStart skips the start prompt and
    /// uses the current default size. firstLegStartAdjuster is applied at most once, to the first
    /// leg only. firstLegDirectionConstraint only takes effect while an adjuster is still present
    /// and no side branch is pending.
    /// </summary>
    private static int PromptLiveRoute(Editor editor, Database database,
        Point3d? fixedStart,
        Func<DuctDimensions, Point3d, Point3d>? firstLegStartAdjuster = null,
        Vector3d? firstLegDirectionConstraint = null)
    {
        var start = fixedStart;
        // The start prompt sets at most one of branchStart, componentStart, existingStart and
        // transitionStart. The first accepted pick in the main loop consumes whichever one is set.
        AutoBranchStart? branchStart = null;
        FlexibleComponentAttachment? componentStart = null;
        ExistingStraightContinuation? existingStart = null;
        DuctDimensions? transitionStart = null;
        Vector3d? directionFromPreviousLeg = null;
        // When set, this forces the first leg after the start to run forward along this direction.
        // The start prompt sets it for branch outlets, and the loop sets it after an automatic
        // transition.
        Vector3d? lockedLegDirection = null;
        var componentId = ObjectId.Null;

        // Every path that leaves the start prompt without returning assigns this value. The
        // fixedStart path assigns it below.
        DuctDimensions dimensions = null!;
        if (!start.HasValue)
        {
            while (true)
            {
                // Defaults are reloaded from the drawing on every pass, so the next prompt shows
                // the shape and size left by the previous keyword.
                DrawingSettingsStore.LoadIntoDefaults(database);
                var currentDimensions = DuctDefaults.CurrentDimensions();
                var drag = DuctStartPointJig.Drag(editor, currentDimensions, "\nDraw start point or [" + DrawShortcutText(currentDimensions.Shape) + "] <finish>: ", DrawShortcutKeywordsFor(currentDimensions.Shape));
                if (drag.Status == PromptStatus.Keyword)
                {
                    var keyword = NormalizeDrawKeyword(drag.Keyword);
                    // Choosing a rigid shape only re-prompts with the new shape. Choosing flexible
                    // hands the whole command to the flexible route prompt, which then has no
                    // start point.
                    if (TrySetShapeShortcut(database, keyword, out var shape))
                    {
                        if (shape != DuctShape.Flexible)
                            continue;

                        return PromptFlexibleRoute(editor, database, null, true);
                    }

                    if (keyword == "D")
                    {
                        PromptQuickDimensions(editor, database, DuctDefaults.Shape);
                        continue;
                    }
                    // Undo and the branch keywords have nothing to act on before a start point
                    // exists, so they only print guidance and re-prompt.
                    if (keyword == "U")
                    {
                        CadConsole.WriteLine("Nothing to undo in this draw command.");
                        continue;
                    }
                    if (keyword == "Y")
                    {
                        CadConsole.WriteLine("Pick a duct endpoint first, then press Y to create a Y Branch.");
                        continue;
                    }
                    if (keyword == "T")
                    {
                        CadConsole.WriteLine("Pick a circular duct endpoint first, then press T to create a T Branch.");
                        continue;
                    }
                    if (keyword == "L")
                    {
                        CadConsole.WriteLine("Pick a duct endpoint first, then press L to create an L Branch.");
                        continue;
                    }
                }
                // This covers cancel, Enter with no point, and any keyword not handled above. All
                // of them end the command with no components.
                if (drag.Status != PromptStatus.OK)
                    return 0;

                start = drag.Value;
                // A start on a component works only for circular duct whose diameter fits the
                // component's neck. The route then starts at the component centre and takes the
                // component's service. If the neck does not fit, the user picks again.
                if (currentDimensions.Shape == DuctShape.Circular &&
                    TryResolveFlexibleComponentAttachment(editor, database, start.Value, out var attachment))
                {
                    var pickStartAgain = false;
                    if (CanFitCircularComponentNeck(attachment, currentDimensions.Diameter, out var neckMessage))
                    {
                        start = attachment.Center;
                        dimensions = currentDimensions;
                        componentStart = attachment;
                        componentId = attachment.ComponentId;
                        DuctDefaults.Service = attachment.Properties.Service;
                        CadConsole.WriteLine("Circular duct will start from the component neck.");
                    }
                    else
                    {
                        CadConsole.WriteLine(neckMessage);
                        pickStartAgain = true;
                    }

                    if (pickStartAgain)
                        continue;
                    break;
                }

                if (TryResolveDrawStart(editor, database, start.Value, out var resolution))
                {
                    start = resolution.Start;
                    if (resolution.Kind == DrawStartKind.Continue)
                    {
                        // A branch outlet fixes the first leg to its outlet direction. Other
                        // fittings only record the direction, for later use by continuation
                        // shortcuts.
                        directionFromPreviousLeg = ContinuationDirection(resolution.Metadata, resolution.Start);
                        if (resolution.Metadata.ComponentKind == "BranchOutlet")
                            lockedLegDirection = directionFromPreviousLeg;
                        var continuationDimensions = EndpointDimensions(resolution.Metadata, resolution.Start, 1.0);
                        // If the picked end matches the drawing size, the route takes that duct's
                        // settings and size. A straight end is remembered so the first pick
                        // extends it or adds an elbow to it. If the sizes differ, the route keeps
                        // the drawing size and stores the end size, so the first pick writes a
                        // transition.
                        if (SameDuctSize(currentDimensions, continuationDimensions))
                        {
                            ApplyMetadataDefaults(database, resolution.Metadata, resolution.Start, includeSize: true);
                            dimensions = continuationDimensions;
                            if (string.Equals(resolution.Metadata.ComponentKind, "Straight", StringComparison.OrdinalIgnoreCase))
                                existingStart = new ExistingStraightContinuation(
                                    resolution.ParentObjectId,
                                    resolution.Metadata,
                                    resolution.Start);
                            CadConsole.WriteLine("Draw continues from selected duct end.");
                        }
                        else
                        {
                            ApplyMetadataLayerDefaults(database, resolution.Metadata);
                            dimensions = currentDimensions;
                            transitionStart = continuationDimensions;
                            CadConsole.WriteLine("Draw continues through a transition fitting.");
                        }
                    }
                    else
                    {
                        ApplyMetadataLayerDefaults(database, resolution.Metadata);
                        dimensions = DuctDefaults.CurrentDimensions();
                        // Any resolved start that is not a continuation is treated as a side
                        // branch off the picked duct. It uses the side-branch type that is current
                        // at this moment.
                        branchStart = new AutoBranchStart(resolution.ParentObjectId, resolution.Metadata, resolution.Start, CurrentSideBranchType());
                        CadConsole.WriteLine("Draw side branch: " + SideBranchName(branchStart.Value.BranchType) + ".");
                    }
                }
                else
                {
                    dimensions = DuctDefaults.CurrentDimensions();
                }

                break;
            }
        }
        else
        {
            dimensions = DuctDefaults.CurrentDimensions();
        }

        // points holds the vertices of the current run since the last restart. The points list and
        // the two locked-segment lists are passed together to leg writing and to undo, and they
        // are cleared together.
        var points = new List<Point3d> { start.Value };
        var lockedSegmentIds = new List<ObjectId[]>();
        var lockedSegmentStarts = new List<Point3d>();
        var undoSteps = new List<RouteUndoStep>();
        var componentCount = 0;
        var segmentStart = start.Value;

        while (true)
        {
            DrawingSettingsStore.LoadIntoDefaults(database);
            var drawingDimensions = DuctDefaults.CurrentDimensions();
            // Transition mode is active when a size transition is pending from the start, or when
            // the drawing size now differs from the route size. For example, if the route is
            // 300x200 and the user sets 250x200, the preview starts at 300x200 and the drag is
            // held to the current route direction.
            var previewDimensions = transitionStart ?? (!SameDuctSize(dimensions, drawingDimensions) ? dimensions : null);
            var allowReducerShortcut = previewDimensions is not null;
            previewDimensions ??= drawingDimensions;
            var previewDirection = allowReducerShortcut
                ? CurrentRouteDirection(points, segmentStart, directionFromPreviousLeg)
                : null;
            // A branch direction applies only to the first pick outside transition mode. For a
            // pending side branch it is perpendicular to the parent duct. Otherwise it is the
            // caller's constraint, while the adjuster is still unused.
            Vector3d? firstBranchDirection = allowReducerShortcut || points.Count != 1
                ? null
                : branchStart is AutoBranchStart currentBranchStart
                    ? PerpendicularBranchDirection(currentBranchStart.Metadata)
                    : firstLegStartAdjuster is null
                        ? null
                        : firstLegDirectionConstraint;
            // Drag direction priority, highest first: transition direction, first-branch
            // direction, then the locked outlet direction, which applies to the first pick only.
            var dragDirection = previewDirection ?? firstBranchDirection ?? (points.Count == 1 ? lockedLegDirection : null);

            var allowShapeShortcuts = !allowReducerShortcut;
            var drawShortcutKeywords = DrawShortcutKeywordsFor(drawingDimensions.Shape);
            var activeDrawShortcutKeywords = firstBranchDirection is not null
                ? drawShortcutKeywords.Concat(BranchShortcutKeywords).ToArray()
                : drawShortcutKeywords;
            // The preview length never goes below 1.0, even if the default length is zero or
            // negative.
            var drag = DuctPreviewJig.Drag(
                editor,
                segmentStart,
                previewDimensions.ToLength(Math.Max(DuctDefaults.Length, 1.0)),
                allowReducerShortcut
                    ? "\nTransition end point or [Right/Left/Symmetric/Dimensions/Undo] <finish>: "
                    : firstBranchDirection is not null
                        ? "\nBranch point or [" + string.Join("/", activeDrawShortcutKeywords) + "] <finish>: "
                        : "\nNext point or [" + DrawShortcutText(drawingDimensions.Shape) + "] <finish>: ",
                allowReducerShortcut ? ReducerShortcutKeywords : activeDrawShortcutKeywords,
                allowReducerShortcut ? drawingDimensions : null,
                DuctDefaults.ReducerType,
                dragDirection,
                firstBranchDirection is not null);

            // Keyword handling order: reducer shortcuts in transition mode, branch shortcuts on
            // the first branch pick, then shape shortcuts outside transition mode. Picking
            // flexible passes the rest of the route, with its current direction, to the flexible
            // prompt and adds that prompt's count to the total.
            if (drag.Status == PromptStatus.Keyword)
            {
                var keyword = NormalizeDrawKeyword(drag.Keyword);
                if (allowReducerShortcut && TrySetReducerShortcut(database, keyword))
                    continue;
                if (!allowReducerShortcut && firstBranchDirection is not null && TrySetBranchShortcut(database, keyword, ref branchStart))
                    continue;
                if (allowShapeShortcuts && TrySetShapeShortcut(database, keyword, out var shape))
                {
                    if (shape != DuctShape.Flexible)
                        continue;

                    var continuationDirection = CurrentRouteDirection(points, segmentStart, directionFromPreviousLeg);
                    return componentCount + PromptFlexibleRoute(editor, database, segmentStart, false, continuationDirection);
                }
                if (keyword == "D")
                {
                    PromptQuickDimensions(editor, database, DuctDefaults.Shape);
                    continue;
                }
                if (keyword == "U")
                {
                    // Undo rolls back the last recorded step through the ref parameters. This
                    // restores the segment start, count, direction, continuation, size and pending
                    // transition together.
                    if (UndoLastRouteStep(database, undoSteps, points, lockedSegmentIds, lockedSegmentStarts, ref segmentStart, ref componentCount, ref directionFromPreviousLeg, ref existingStart, ref dimensions, ref transitionStart))
                    {
                        CadConsole.WriteLine("Undo: removed last drawn step.");
                    }
                    else
                    {
                        CadConsole.WriteLine("Nothing to undo in this draw command.");
                    }
                    continue;
                }
                // The L branch needs a known route direction; without one the keyword is ignored.
                // It builds straight metadata ending at segmentStart, looking back along the route
                // direction, and the command ends once the branch is written.
                if (keyword == "L" && !allowReducerShortcut)
                {
                    var routeDirection = CurrentRouteDirection(points, segmentStart, directionFromPreviousLeg);
                    if (!routeDirection.HasValue)
                        continue;
                    if (!TryCreateLBranch(
                            editor,
                            database,
                            CurrentRouteMetadata(dimensions, segmentStart - routeDirection.Value, segmentStart),
                            segmentStart,
                            routeDirection.Value))
                        continue;

                    return componentCount + 1;
                }
                // The Y keyword applies only to rectangular routes and T only to circular ones. A
                // successful shortcut ends the command.
                if ((dimensions.Shape == DuctShape.Rectangular && keyword == "Y") ||
                    (dimensions.Shape == DuctShape.Circular && keyword == "T"))
                {
                    if (!TryCreateYpsilonShortcut(editor, database, dimensions, segmentStart, points, directionFromPreviousLeg))
                        continue;

                    return componentCount + 1;
                }
            }

            // Enter, cancel, and keywords not handled above all end the command. Every component
            // already written is kept.
            if (drag.Status == PromptStatus.None)
                return componentCount;

            if (drag.Status != PromptStatus.OK)
                return componentCount;

            var next = drag.Value;
            // Picks are projected onto the required direction. Transitions and outlet legs must go
            // forward, while a side branch may go to either side of the parent duct. A pick that
            // cannot be constrained is rejected with a message.
            if (allowReducerShortcut && !TryConstrainToDirection(segmentStart, next, previewDirection, out next, allowReverse: false))
            {
                CadConsole.WriteLine("Transition must continue forward in the current duct direction.");
                continue;
            }
            if (!allowReducerShortcut &&
                firstBranchDirection is not null &&
                !TryConstrainToDirection(segmentStart, next, firstBranchDirection, out next, allowReverse: true))
            {
                CadConsole.WriteLine("Side branch must be perpendicular to the main duct.");
                continue;
            }
            if (!allowReducerShortcut &&
                points.Count == 1 &&
                lockedLegDirection is Vector3d requiredLegDirection &&
                !TryConstrainToDirection(segmentStart, next, requiredLegDirection, out next, allowReverse: false))
            {
                CadConsole.WriteLine("Continue straight forward from the fitting outlet.");
                continue;
            }
            var segmentLength = segmentStart.DistanceTo(next);
            // Legs of 0.001 units or shorter are ignored rather than written.
            if (segmentLength <= 0.001)
            {
                CadConsole.WriteLine("Skipping zero length segment.");
                continue;
            }

            DrawingSettingsStore.LoadIntoDefaults(database);
            var currentDimensions = DuctDefaults.CurrentDimensions();
            var segmentDimensions = allowReducerShortcut ? currentDimensions : dimensions;
            var componentAttachment = (FlexibleComponentAttachment?)null;
            // An end point on a circular component other than the start component ends the route
            // at that component's neck. The component must be on the same service, its neck must
            // fit, and the start must be far enough away for the neck. The neck is written first
            // and next moves to the neck's end.
            if (segmentDimensions.Shape == DuctShape.Circular &&
                TryResolveFlexibleComponentAttachment(editor, database, next, out var resolvedComponentAttachment))
            {
                if (resolvedComponentAttachment.ComponentId != componentId)
                {
                    var attachment = resolvedComponentAttachment;
                    if (!SameService(attachment.Properties.Service, DuctDefaults.Service))
                    {
                        CadConsole.WriteLine("Cannot connect a component belonging to a different air system.");
                        continue;
                    }
                    if (!CanFitCircularComponentNeck(attachment, segmentDimensions.Diameter, out var neckMessage, segmentStart))
                    {
                        CadConsole.WriteLine(neckMessage);
                        continue;
                    }
                    var neckPlacement = FlexibleComponentNeckPlacement(attachment, segmentStart, segmentDimensions.Diameter);
                    var neckDirection = PlanDirection(neckPlacement.DirectionPoint - neckPlacement.SurfacePoint, segmentStart - neckPlacement.SurfacePoint);
                    var requestedNeckEnd = neckPlacement.SurfacePoint + neckDirection * FittingDefaults.NeckLength;
                    // The start must lie more than 1.0 unit farther in plan than the requested
                    // neck end. For example, if the neck end is 150 from the surface, a start at
                    // 151 is rejected and one at 152 is accepted.
                    if (PlanDistance(neckPlacement.SurfacePoint, segmentStart) <= PlanDistance(neckPlacement.SurfacePoint, requestedNeckEnd) + 1.0)
                    {
                        CadConsole.WriteLine("Pick a point farther from the component so the connection neck can fit.");
                        continue;
                    }

                    componentAttachment = attachment;
                    next = DuctEntityWriter.WriteFlexibleComponentNeck(
                        database,
                        attachment.Properties.Service,
                        segmentDimensions.Diameter,
                        neckPlacement.SurfacePoint,
                        neckPlacement.DirectionPoint);
                    segmentLength = segmentStart.DistanceTo(next);
                    componentCount++;
                }
            }

            // This is the pending transition from the start prompt. If the sizes differ, the first
            // pick becomes a transition fitting from the end size to the current size. If the user
            // has since matched the sizes, no fitting is written and the pick just becomes the new
            // start. Either way, the route restarts there.
            if (transitionStart is not null && points.Count == 1)
            {
                var upstreamDimensions = transitionStart;
                var fittingDimensions = currentDimensions;
                dimensions = fittingDimensions;
                var transitionEnd = next;
                if (!SameDuctSize(upstreamDimensions, fittingDimensions))
                {
                    // Taking a snapshot of model-space ids before writing lets the undo step
                    // record exactly the objects the transition created.
                    var createdBefore = ModelSpaceObjectIds(database);
                    transitionEnd = WriteAutomaticTransition(
                        database,
                        upstreamDimensions.ToLength(segmentLength),
                        fittingDimensions.ToLength(segmentLength),
                        segmentStart,
                        next);
                    undoSteps.Add(RouteUndoStep.Transition(NewModelSpaceObjectIds(database, createdBefore), upstreamDimensions, segmentStart));
                    componentCount++;
                    CadConsole.WriteLine("Created transition. Continue drawing from the fitting end.");
                }
                points.Clear();
                points.Add(transitionEnd);
                lockedSegmentIds.Clear();
                lockedSegmentStarts.Clear();
                directionFromPreviousLeg = next - segmentStart;
                // Setting this locks the next leg to continue forward out of the fitting, in the
                // direction just drawn.
                lockedLegDirection = CurrentRouteDirection(points, segmentStart, directionFromPreviousLeg);
                segmentStart = transitionEnd;
                transitionStart = null;
                existingStart = null;
                if (componentAttachment is not null)
                {
                    CadConsole.WriteLine("Circular duct connected directly to the component neck.");
                    break;
                }
                continue;
            }

            // A size change in the middle of a route turns the picked leg itself into a
            // transition. The route then continues from the fitting's end at the new size.
            if (!SameDuctSize(dimensions, currentDimensions))
            {
                segmentLength = segmentStart.DistanceTo(next);
                if (segmentLength <= 0.001)
                {
                    CadConsole.WriteLine("Skipping zero length transition.");
                    continue;
                }
                var createdBefore = ModelSpaceObjectIds(database);
                var transitionEnd = WriteAutomaticTransition(
                    database,
                    dimensions.ToLength(segmentLength),
                    currentDimensions.ToLength(segmentLength),
                    segmentStart,
                    next);
                undoSteps.Add(RouteUndoStep.Transition(NewModelSpaceObjectIds(database, createdBefore), dimensions, segmentStart));
                componentCount++;
                dimensions = currentDimensions;
                CadConsole.WriteLine("Created transition. Continue drawing from the fitting end.");
                points.Clear();
                points.Add(transitionEnd);
                lockedSegmentIds.Clear();
                lockedSegmentStarts.Clear();
                directionFromPreviousLeg = next - segmentStart;
                lockedLegDirection = CurrentRouteDirection(points, segmentStart, directionFromPreviousLeg);
                segmentStart = transitionEnd;
                existingStart = null;
                if (componentAttachment is not null)
                {
                    CadConsole.WriteLine("Circular duct connected directly to the component neck.");
                    break;
                }
                continue;
            }

            // The first pick of a side branch writes the connector to the parent duct. A connector
            // that does not fit ends the whole command instead of re-prompting. If the connector
            // ends on the picked point, nothing more is drawn and the next pick continues from
            // there.
            if (branchStart is not null && points.Count == 1)
            {
                var branch = branchStart.Value;
                string branchMessage;
                if (!CanFitBranchConnection(branch.Metadata, dimensions, out branchMessage))
                {
                    CadConsole.WriteLine(branchMessage);
                    return componentCount;
                }
                var connectedStart = DuctEntityWriter.WriteBranchConnector(
                    database,
                    branch.ParentObjectId,
                    branch.Metadata,
                    dimensions,
                    branch.Start,
                    next,
                    branch.BranchType);
                if (connectedStart.DistanceTo(segmentStart) > 0.001)
                {
                    points[0] = connectedStart;
                    segmentStart = connectedStart;
                }
                branchStart = null;

                if (segmentStart.DistanceTo(next) <= 0.001)
                    continue;
            }

            // A route started on a component writes the neck toward the first pick, then moves the
            // start to the neck's end. If the pick does not reach beyond the neck by more than 1.0
            // unit in plan, the user picks again from the neck end.
            if (componentStart is not null && points.Count == 1)
            {
                var attachment = componentStart.Value;
                if (!CanFitCircularComponentNeck(attachment, dimensions.Diameter, out var neckMessage, next))
                {
                    CadConsole.WriteLine(neckMessage);
                    continue;
                }

                var neckPlacement = FlexibleComponentNeckPlacement(attachment, next, dimensions.Diameter);
                var neckEnd = DuctEntityWriter.WriteFlexibleComponentNeck(
                    database,
                    attachment.Properties.Service,
                    dimensions.Diameter,
                    neckPlacement.SurfacePoint,
                    neckPlacement.DirectionPoint);
                points[0] = neckEnd;
                segmentStart = neckEnd;
                componentStart = null;
                componentCount++;

                if (PlanDistance(neckPlacement.SurfacePoint, next) <= PlanDistance(neckPlacement.SurfacePoint, neckEnd) + 1.0)
                {
                    CadConsole.WriteLine("Component neck created. Pick the next point beyond the neck.");
                    continue;
                }
            }

            // The adjusted start is used only if it actually moves the start and does not land on
            // the picked point. The adjuster is discarded either way.
            if (firstLegStartAdjuster is not null && points.Count == 1)
            {
                var adjustedFirstLegStart = firstLegStartAdjuster(dimensions, next);
                if (adjustedFirstLegStart.DistanceTo(segmentStart) > 0.001 &&
                    adjustedFirstLegStart.DistanceTo(next) > 0.001)
                {
                    points[0] = adjustedFirstLegStart;
                    segmentStart = adjustedFirstLegStart;
                }
                firstLegStartAdjuster = null;
            }

            // Continuing an existing straight leaves one of three next states. If the straight was
            // stretched, it stays the active continuation and its new endpoint starts the run. If
            // an elbow and a new segment were written, that segment is locked as the first span.
            // Otherwise the picked point starts a fresh run.
            if (existingStart is not null && points.Count == 1)
            {
                var continuation = existingStart.Value;
                var result = ContinueExistingStraight(database, dimensions, continuation, next);
                if (!result.Success)
                {
                    CadConsole.WriteLine(result.ErrorMessage ?? "Could not continue the selected duct.");
                    continue;
                }

                undoSteps.Add(result.UndoStep);
                componentCount += result.ComponentCount;
                existingStart = result.Continuation;
                points.Clear();
                lockedSegmentIds.Clear();
                lockedSegmentStarts.Clear();

                if (result.Continuation is ExistingStraightContinuation nextContinuation)
                {
                    points.Add(nextContinuation.Endpoint);
                }
                else if (result.NextSegmentIds.Length > 0)
                {
                    points.Add(result.NextSegmentStart);
                    points.Add(next);
                    lockedSegmentIds.Add(result.NextSegmentIds);
                    lockedSegmentStarts.Add(result.NextSegmentStart);
                }
                else
                {
                    points.Add(next);
                }

                directionFromPreviousLeg = next - segmentStart;
                segmentStart = next;
                if (componentAttachment is not null)
                {
                    CadConsole.WriteLine("Circular duct connected directly to the component neck.");
                    break;
                }
                continue;
            }

            // This is the ordinary case: one straight leg from segmentStart to next, which the leg
            // writer combines with the locked segments and points.
            var leg = WriteRouteLeg(database, dimensions, points, lockedSegmentIds, lockedSegmentStarts, segmentStart, segmentStart, next);
            componentCount += leg.ComponentCount;
            if (leg.UndoStep is not null)
                undoSteps.Add(leg.UndoStep);
            // The direction just drawn is kept for later transitions, shortcuts and undo. Ending
            // on a component neck finishes the route.
            directionFromPreviousLeg = next - segmentStart;
            segmentStart = next;
            if (componentAttachment is not null)
            {
                CadConsole.WriteLine("Circular duct connected directly to the component neck.");
                break;
            }
        }

        return componentCount;
    }

    /// <summary>
    /// Builds metadata for a straight of the route's current size between two points. Each
    /// dimension is passed twice because the size is the same at both ends, and the length is the
    /// distance between the points.
    /// </summary>
    private static Metadata.DuctMetadata CurrentRouteMetadata(
        DuctDimensions dimensions,
        Point3d start,
        Point3d end)
    {
        return new Metadata.DuctMetadata(
            DuctDefaults.Service,
            "Straight",
            dimensions.Shape,
            dimensions.Diameter,
            dimensions.Width,
            dimensions.Height,
            dimensions.Diameter,
            dimensions.Width,
            dimensions.Height,
            start.DistanceTo(end),
            start,
            end);
    }

    /// <summary>
    /// Compares the existing and new directions in plan. If they are within about 1 degree and
    /// point forward, the existing straight is stretched to the pick. If they point backward, the
    /// continuation fails. Any other angle trims the existing straight to the start of an elbow,
    /// then writes the elbow and an optional straight after it. The result reports 1 component for
    /// the elbow alone, or 2 when a straight follows.
    /// </summary>
    private static ExistingContinuationResult ContinueExistingStraight(
        Database database,
        DuctDimensions dimensions,
        ExistingStraightContinuation continuation,
        Point3d next)
    {
        var connection = continuation.Endpoint;
        var existingDirection = ContinuationDirection(continuation.Metadata, connection);
        var newDirection = next - connection;
        var existingPlanDirection = new Vector3d(existingDirection.X, existingDirection.Y, 0.0);
        var newPlanDirection = new Vector3d(newDirection.X, newDirection.Y, 0.0);
        if (existingPlanDirection.Length <= 0.001 || newPlanDirection.Length <= 0.001)
            return ExistingContinuationResult.Failed("The continuation point is too close to the duct end.");

        existingPlanDirection = existingPlanDirection.GetNormal();
        newPlanDirection = newPlanDirection.GetNormal();
        // For unit vectors, this value is the sine of the angle between them. A 0.5 degree bend
        // gives about 0.0087, below the 1-degree sine of about 0.0175, so it counts as straight. A
        // full reversal gives 0, which is why the dot product test follows.
        var cross = Math.Abs(existingPlanDirection.X * newPlanDirection.Y - existingPlanDirection.Y * newPlanDirection.X);
        var dot = existingPlanDirection.DotProduct(newPlanDirection);
        if (cross <= Math.Sin(Math.PI / 180.0))
        {
            if (dot <= 0.0)
                return ExistingContinuationResult.Failed("Continue forward from the selected duct end.");
            if (!ResizeExistingStraight(database, continuation, next, out var resizedStraight))
                return ExistingContinuationResult.Failed("Could not extend the selected duct.");

            return new ExistingContinuationResult(
                true,
                null,
                resizedStraight,
                Array.Empty<ObjectId>(),
                Point3d.Origin,
                0,
                RouteUndoStep.Existing(continuation, Array.Empty<ObjectId>(), 0));
        }

        // The elbow is built from the far end of the existing straight through the connection
        // point to the pick, so its legs follow both directions.
        var neighbour = !SamePoint(connection, continuation.Metadata.Start)
            ? continuation.Metadata.Start
            : continuation.Metadata.End;
        if (!DuctEntityWriter.TryCreateElbowGeometry(database, dimensions, neighbour, connection, next, out var elbow))
            return ExistingContinuationResult.Failed("The existing duct or new leg is too short to create the elbow.");

        // The existing straight is trimmed before anything new is written. If writing then throws,
        // the catch erases whatever new objects were written and puts the straight back to its
        // stored start and end.
        if (!ResizeExistingStraight(database, continuation, elbow.Start, out var trimmedStraight))
            return ExistingContinuationResult.Failed("Could not trim the selected duct for the elbow.");

        var ids = new List<ObjectId>();
        try
        {
            ids.AddRange(DuctEntityWriter.WriteElbowFitting(database, dimensions, elbow));
            var segmentLength = elbow.End.DistanceTo(next);
            var segmentIds = segmentLength > 0.001
                ? DuctEntityWriter.WriteStraight(database, dimensions.ToLength(segmentLength), elbow.End, next)
                : Array.Empty<ObjectId>();
            ids.AddRange(segmentIds);
            var componentCount = 1 + (segmentIds.Length > 0 ? 1 : 0);
            return new ExistingContinuationResult(
                true,
                null,
                null,
                segmentIds,
                elbow.End,
                componentCount,
                RouteUndoStep.Existing(continuation, ids.ToArray(), componentCount));
        }
        catch
        {
            DuctEntityWriter.EraseObjects(database, ids);
            RestoreExistingStraight(database, continuation);
            throw;
        }
    }

    /// <summary>
    /// Moves whichever end of the straight matches the continuation endpoint to newEndpoint. It
    /// fails if the object is erased, is not an entity, has no duct metadata, or cannot be resized.
    /// The transaction is committed only on success, and the returned continuation carries the
    /// updated metadata and endpoint.
    /// </summary>
    private static bool ResizeExistingStraight(
        Database database,
        ExistingStraightContinuation continuation,
        Point3d newEndpoint,
        out ExistingStraightContinuation updated)
    {
        updated = continuation;
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            if (continuation.ObjectId.IsErased ||
                transaction.GetObject(continuation.ObjectId, OpenMode.ForWrite, false) is not Entity entity ||
                !Metadata.TryRead(entity, out var metadata))
            {
                return false;
            }

            var changedStart = SamePoint(continuation.Endpoint, metadata.Start);
            // The start is moved only when the continuation endpoint matches the stored start;
            // otherwise the end is moved.
            var start = changedStart ? newEndpoint : metadata.Start;
            var end = changedStart ? metadata.End : newEndpoint;
            if (!DuctEntityWriter.ResizeStraightDuct(entity, metadata, start, end))
                return false;

            transaction.Commit();
            var updatedMetadata = metadata with
            {
                Start = start,
                End = end,
                Length = start.DistanceTo(end)
            };
            updated = new ExistingStraightContinuation(continuation.ObjectId, updatedMetadata, newEndpoint);
            return true;
        }
    }

    /// <summary>
    /// Puts the straight back to the start and end stored in the continuation. These are the values
    /// from before any resize in this step, and the method reports whether the restore was
    /// committed.
    /// </summary>
    private static bool RestoreExistingStraight(
        Database database,
        ExistingStraightContinuation continuation)
    {
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            if (continuation.ObjectId.IsErased ||
                transaction.GetObject(continuation.ObjectId, OpenMode.ForWrite, false) is not Entity entity ||
                !Metadata.TryRead(entity, out var metadata) ||
                !DuctEntityWriter.ResizeStraightDuct(entity, metadata, continuation.Metadata.Start, continuation.Metadata.End))
            {
                return false;
            }

            transaction.Commit();
            return true;
        }
    }

}
