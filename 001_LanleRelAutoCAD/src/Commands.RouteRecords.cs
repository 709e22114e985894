/*
 * Defines the private value types that the route commands pass around: data on an attached
 * flexible component, its connection bounds and neck placement, and the undo record a route write
 * can return. RouteUndoStep keeps every undo kind in one shape. Each of its four factories fills
 * only the fields its kind uses and sets the rest to Origin, -1, an empty array or null.
 * RouteWriteResult pairs the number of components written with an optional undo step.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LanleRel.Core.Ducts;
using LanleRel.Core;
using LanleRel.Licensing;

using AcAppMgd = Autodesk.AutoCAD.ApplicationServices.Application;
using AcException = Autodesk.AutoCAD.Runtime.Exception;
using AcRuntimeMgd = Autodesk.AutoCAD.Runtime;

namespace LanleRel.AutoCAD;

/// <summary>
/// welriNex user-facing commands.
/// </summary>
public sealed partial class Commands
{
    private readonly record struct FlexibleComponentAttachment(
        ObjectId ComponentId,
        ComponentProperties Properties,
        Point3d Center,
        Matrix3d Transform,
        double HalfWidth,
        double HalfHeight,
        bool IsCircularBoundary,
        Point3d PickedLocalPoint);

    private readonly record struct ComponentConnectionBounds(
        double HalfWidth,
        double HalfHeight,
        bool IsCircularBoundary);

    private readonly record struct ComponentNeckPlacement(
        Point3d SurfacePoint,
        Point3d DirectionPoint);

    /// <summary>
    /// A consumer should read the fields according to Kind, because unused fields hold placeholders
    /// rather than meaningful values.
    /// </summary>
    private sealed record RouteUndoStep(
        RouteUndoKind Kind,
        int ComponentDelta,
        ObjectId[] ObjectIds,
        DuctDimensions? Dimensions,
        Point3d RestoreSegmentStart,
        Point3d RestoreSegmentEnd,
        int ReplacedSegmentIndex,
        ExistingStraightContinuation? ExistingContinuation)
    {
        /// <summary>
        /// Carries only a component count, with no objects, dimensions or points, and -1 as the
        /// replaced segment index.
        /// </summary>
        public static RouteUndoStep Regular(int componentDelta) =>
            new(RouteUndoKind.Regular, componentDelta, Array.Empty<ObjectId>(), null, Point3d.Origin, Point3d.Origin, -1, null);

        /// <summary>
        /// Unlike Regular, this keeps the start and end of the replaced segment together with its
        /// index.
        /// </summary>
        public static RouteUndoStep Elbow(int componentDelta, ObjectId[] objectIds, DuctDimensions dimensions, Point3d restoreSegmentStart, Point3d restoreSegmentEnd, int replacedSegmentIndex) =>
            new(RouteUndoKind.Elbow, componentDelta, objectIds, dimensions, restoreSegmentStart, restoreSegmentEnd, replacedSegmentIndex, null);

        /// <summary>
        /// Always counts exactly one component, and stores the single restore point as both the
        /// segment start and the segment end.
        /// </summary>
        public static RouteUndoStep Transition(ObjectId[] objectIds, DuctDimensions fromDimensions, Point3d restorePoint) =>
            new(RouteUndoKind.Transition, 1, objectIds, fromDimensions, restorePoint, restorePoint, -1, null);

        /// <summary>
        /// Only this factory sets ExistingContinuation; Dimensions stays null here.
        /// </summary>
        public static RouteUndoStep Existing(ExistingStraightContinuation continuation, ObjectId[] objectIds, int componentDelta) =>
            new(RouteUndoKind.ExistingContinuation, componentDelta, objectIds, null, Point3d.Origin, Point3d.Origin, -1, continuation);
    }

    private readonly partial record struct RouteWriteResult(int ComponentCount, RouteUndoStep? UndoStep)
    {
        /// <summary>
        /// Zero components and a null undo step.
        /// </summary>
        public static RouteWriteResult Empty => new(0, null);
    }

}
