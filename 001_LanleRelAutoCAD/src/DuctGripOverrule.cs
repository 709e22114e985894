/*
 * Gives duct polylines their own grips and routes grip drags into the stretch editor. The overrule
 * applies only to four-vertex polylines with duct metadata that are straight runs or transitions;
 * straights get start and end grips, transitions also get a midpoint. Dragging a straight endpoint
 * is projected onto the duct axis, while dragging a transition's middle, or both its ends, moves
 * it whole. Clicking a transition end grip instead stores the entity in static fields, waits for
 * the next Idle event, and runs 2DADJUSTTRANSITION, which takes that stored request once and
 * prompts for the new connection point.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

internal sealed class DuctGripOverrule : GripOverrule
{
    /// <summary>
    /// One shared instance, so Register and Unregister add and remove the same object.
    /// </summary>
    private static readonly DuctGripOverrule Instance = new();
    private static bool registered;
    private sealed class DuctGrip : GripData
    {
        /// <summary>
        /// True for a transition's start and end grips; those open a point prompt instead of a live
        /// drag.
        /// </summary>
        private readonly bool transitionEndpoint;
        public int Index { get; }

        public DuctGrip(int index, Point3d point, bool transitionEndpoint = false)
        {
            Index = index;
            GripPoint = point;
            this.transitionEndpoint = transitionEndpoint;
        }

        /// <summary>
        /// Returning GripHotToWarm ends the hot state at once, so no drag starts and the edit is
        /// deferred to the queued command. Index 0 means the start end; any other index means the
        /// end.
        /// </summary>
        public override ReturnValue OnHotGrip(ObjectId entityId, Context context)
        {
            if (!transitionEndpoint)
            {
                return base.OnHotGrip(entityId, context);
            }

            QueueTransitionEndpoint(entityId, Index == 0);
            return ReturnValue.GripHotToWarm;
        }
    }

    /// <summary>
    /// Request shared by the grip click, the Idle handler and the command; only one is held at a
    /// time, and a later click overwrites it.
    /// </summary>
    private static Document? pendingDocument;
    private static ObjectId pendingTransitionId = ObjectId.Null;
    private static bool pendingMoveStart;
    /// <summary>
    /// SetXDataFilter restricts the overrule to objects carrying xdata under the duct application
    /// name, before IsApplicable is asked.
    /// </summary>
    private DuctGripOverrule() => SetXDataFilter(Metadata.AppName);

    public static void Register()
    {
        if (registered)
        {
            return;
        }

        Overrule.AddOverrule(RXObject.GetClass(typeof(Polyline)), Instance, true);
        NativeStretchGuard.Register();
        // Overruling is a global switch; no overrule runs until it is true.
        Overrule.Overruling = true;
        registered = true;
    }

    public static void Unregister()
    {
        if (!registered)
        {
            return;
        }

        Overrule.RemoveOverrule(RXObject.GetClass(typeof(Polyline)), Instance);
        NativeStretchGuard.Unregister();
        registered = false;
    }

    public override bool IsApplicable(RXObject overruledSubject)
        => overruledSubject is Entity entity && TryGetGrippableMetadata(entity, out _);

    public override void GetGripPoints(Entity entity, Point3dCollection gripPoints,
        IntegerCollection osnapModes, IntegerCollection geomIds)
    {
        if (!TryGetGrippableMetadata(entity, out Metadata.DuctMetadata metadata))
        {
            base.GetGripPoints(entity, gripPoints, osnapModes, geomIds);
            return;
        }

        // Grip order must match the indices read in MoveGripPointsAt: 0 start, 1 midpoint, 2 end
        // for transitions; 0 start and 1 end for straights.
        if (IsTransition(metadata))
        {
            gripPoints.Add(metadata.Start);
            gripPoints.Add(metadata.Midpoint);
            gripPoints.Add(metadata.End);
            return;
        }

        gripPoints.Add(metadata.Start);
        gripPoints.Add(metadata.End);
    }

    public override void MoveGripPointsAt(Entity entity, IntegerCollection indices, Vector3d offset)
    {
        if (!TryGetGrippableMetadata(entity, out Metadata.DuctMetadata metadata) || indices.Count == 0)
        {
            base.MoveGripPointsAt(entity, indices, offset);
            return;
        }

        if (IsTransition(metadata))
        {
            bool moveStart = ContainsIndex(indices, 0);
            bool moveMiddle = ContainsIndex(indices, 1);
            bool moveEnd = ContainsIndex(indices, 2);
            // A middle grip, or both end grips together, translates the transition; a single end
            // grip resizes that end, and moveStart false means index 2 alone.
            if (moveMiddle || (moveStart && moveEnd))
            {
                DuctStretchEditor.MoveTransition((Polyline)entity, metadata, offset);
            }
            else
            {
                DuctStretchEditor.ResizeTransitionEnd((Polyline)entity, metadata, moveStart, offset);
            }

            return;
        }

        MoveGrip(entity, metadata, ContainsIndex(indices, 0), ContainsIndex(indices, 1), offset);
    }

    public override void GetGripPoints(Entity entity, GripDataCollection grips,
        double viewUnitSize, int gripSize, Vector3d viewDirection, GetGripPointsFlags flags)
    {
        if (!TryGetGrippableMetadata(entity, out Metadata.DuctMetadata metadata))
        {
            base.GetGripPoints(entity, grips, viewUnitSize, gripSize, viewDirection, flags);
            return;
        }

        if (IsTransition(metadata))
        {
            grips.Add(new DuctGrip(0, metadata.Start, true));
            grips.Add(new DuctGrip(1, metadata.Midpoint));
            grips.Add(new DuctGrip(2, metadata.End, true));
        }
        else
        {
            grips.Add(new DuctGrip(0, metadata.Start));
            grips.Add(new DuctGrip(1, metadata.End));
        }
    }

    public override void MoveGripPointsAt(Entity entity, GripDataCollection grips,
        Vector3d offset, MoveGripPointsFlags flags)
    {
        // Collects the indices of this overrule's own grips and reuses the index-based overload,
        // so both drag paths follow one set of rules.
        IntegerCollection indices = [];
        foreach (GripData grip in grips)
        {
            if (grip is DuctGrip ductGrip)
            {
                indices.Add(ductGrip.Index);
            }
        }

        if (indices.Count == 0)
        {
            base.MoveGripPointsAt(entity, grips, offset, flags);
            return;
        }

        MoveGripPointsAt(entity, indices, offset);
    }

    private static void QueueTransitionEndpoint(ObjectId entityId, bool moveStart)
    {
        Document? document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null || entityId.IsNull || entityId.IsErased)
        {
            return;
        }

        pendingDocument = document;
        pendingTransitionId = entityId;
        pendingMoveStart = moveStart;
        // Removing before adding keeps a single subscription when several end grips are clicked
        // before the application goes idle.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= DispatchTransitionEndpoint;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += DispatchTransitionEndpoint;
    }

    private static void DispatchTransitionEndpoint(object? sender, EventArgs args)
    {
        // Unsubscribes first so the handler runs once per queued request, even when it returns
        // early.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= DispatchTransitionEndpoint;
        Document? document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (document is null || document != pendingDocument)
        {
            return;
        }

        // The two Ctrl+C characters cancel any running command before the command name and newline
        // run 2DADJUSTTRANSITION unechoed; the request stays in the fields for the command to
        // take.
        document.SendStringToExecute(
            "\u0003\u00032DADJUSTTRANSITION\n", true, false, false);
    }

    internal static bool TryTakeTransitionEndpoint(
        Document document, out ObjectId transitionId, out bool moveStart)
    {
        transitionId = pendingTransitionId;
        moveStart = pendingMoveStart;
        // The request counts only for the same document and a live, valid object; the fields are
        // cleared either way so a stale request is never reused by a later run.
        bool result = pendingDocument == document
            && !transitionId.IsNull && transitionId.IsValid && !transitionId.IsErased;
        pendingDocument = null;
        pendingTransitionId = ObjectId.Null;
        pendingMoveStart = false;
        return result;
    }

    public override void GetStretchPoints(Entity entity, Point3dCollection stretchPoints)
    {
        // Endpoint selections include vertices from connected segments. These
        // fixed pick boxes appear to move with the component during stretch.
        if (!TryGetGrippableMetadata(entity, out Metadata.DuctMetadata metadata))
        {
            // Ducts add no stretch points here, so STRETCH does not move their vertices through
            // this path; other polylines keep the default behaviour.
            base.GetStretchPoints(entity, stretchPoints);
        }
    }

    public override void MoveStretchPointsAt(Entity entity, IntegerCollection indices, Vector3d offset)
    {
        if (!TryGetGrippableMetadata(entity, out Metadata.DuctMetadata metadata))
        {
            base.MoveStretchPointsAt(entity, indices, offset);
        }
    }

    private static bool TryGetGrippableMetadata(Entity entity, out Metadata.DuctMetadata metadata)
    {
        metadata = default;
        // Flexible ducts and any kind other than Straight, Transition or Reducer keep default
        // grips, and exactly four vertices are required.
        return entity is Polyline polyline
            && polyline.NumberOfVertices == 4
            && Metadata.TryRead(entity, out metadata)
            && metadata.Shape != DuctShape.Flexible
            && (string.Equals(metadata.ComponentKind, "Straight", StringComparison.OrdinalIgnoreCase)
                || IsTransition(metadata));
    }

    private static bool IsTransition(Metadata.DuctMetadata metadata) =>
        string.Equals(metadata.ComponentKind, "Transition", StringComparison.OrdinalIgnoreCase)
        || string.Equals(metadata.ComponentKind, "Reducer", StringComparison.OrdinalIgnoreCase);

    private static void MoveGrip(Entity entity, Metadata.DuctMetadata metadata,
        bool moveStart, bool moveEnd, Vector3d offset)
    {
        // Nothing moves when no grip is selected or the duct is one unit long or shorter, which
        // also avoids normalising a near-zero vector.
        if (!moveStart && !moveEnd || metadata.Start.DistanceTo(metadata.End) <= 1d)
        {
            return;
        }

        Point3d start = metadata.Start;
        Point3d end = metadata.End;
        if (moveStart && moveEnd)
        {
            start += offset;
            end += offset;
        }
        else
        {
            // The duct is straight, so keep the opposite endpoint fixed and keep
            // the adjoining segment axial if the cursor drifts off the line.
            Vector3d originalDirection = (metadata.End - metadata.Start).GetNormal();
            // Example: axis (1,0,0) and cursor offset (3,4,0) give constrained (3,0,0), so the
            // endpoint slides 3 along the duct.
            Vector3d constrained = originalDirection * offset.DotProduct(originalDirection);
            if (moveStart)
            {
                start += constrained;
            }

            if (moveEnd)
            {
                end += constrained;
            }
        }

        Vector3d newDirection = end - start;
        // Rejects results whose length along the original axis is 1 or less, reversed ones
        // included: start (0,0,0), end (10,0,0) and an end offset of (-9.5,0,0) give 0.5, so the
        // drag is ignored. Moving both ends keeps the length and passes.
        if (newDirection.DotProduct((metadata.End - metadata.Start).GetNormal()) <= 1d)
        {
            return;
        }

        DuctStretchEditor.ResizeStraight((Polyline)entity, metadata, start, end);
    }

    private static bool ContainsIndex(IntegerCollection indices, int index)
    {
        IntegerCollectionEnumerator enumerator = indices.GetEnumerator();
        while (enumerator.MoveNext())
        {
            if (enumerator.Current == index)
            {
                return true;
            }
        }

        return false;
    }
}

public sealed class TransitionGripCommands
{
    [CommandMethod("2DADJUSTTRANSITION")]
    public void AdjustTransitionEndpoint()
    {
        Document? document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // Runs only when a grip click queued a request for this same document; typed by hand, the
        // command finds no request and does nothing.
        if (document is null
            || !DuctGripOverrule.TryTakeTransitionEndpoint(
                document, out ObjectId transitionId, out bool moveStart))
        {
            return;
        }

        Metadata.DuctMetadata metadata;
        // A short open-close transaction reads the current endpoints and is closed before the
        // prompt, so no transaction stays open while the user picks.
        using (OpenCloseTransaction firstTransaction =
            document.Database.TransactionManager.StartOpenCloseTransaction())
        {
            if (firstTransaction.GetObject(transitionId, OpenMode.ForRead, false) is not Entity entity
                || !Metadata.TryRead(entity, out metadata))
            {
                return;
            }
        }

        // The rubber-band line starts at the end being adjusted, and the picked point minus that
        // end becomes the offset.
        Point3d basePoint = moveStart ? metadata.Start : metadata.End;
        PromptPointOptions options = new(
            "\nSpecify the new transition connection point: ")
        {
            UseBasePoint = true
        };
        options.BasePoint = basePoint;
        options.UseDashedLine = true;
        PromptPointResult result = document.Editor.GetPoint(options);
        if (result.Status != PromptStatus.OK)
        {
            return;
        }

        using Transaction transaction = document.Database.TransactionManager.StartTransaction();
        // The polyline and its metadata are read again because the drawing may change during the
        // prompt; the offset still refers to the earlier base point.
        if (transaction.GetObject(transitionId, OpenMode.ForRead, false) is not Polyline polyline
            || !Metadata.TryRead(polyline, out metadata))
        {
            return;
        }

        DuctStretchEditor.ResizeTransitionEnd(
            polyline, metadata, moveStart, result.Value - basePoint);
        // Commit keeps the resize, and UpdateScreen redraws the view so the result appears at
        // once.
        transaction.Commit();
        document.Editor.UpdateScreen();
    }
}
