/*
 * Defines private value types that hold the state at the start of a duct route: a continuation
 * point on an existing straight duct, the result of trying that continuation, and an automatic
 * branch start. It also declares two enums that classify how drawing starts and what kind of undo
 * step was recorded. ExistingContinuationResult nests an optional ExistingStraightContinuation.
 */
using System.Drawing;
using System.Net.Http;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcRx = Autodesk.AutoCAD.Runtime;
using AcWnd = Autodesk.AutoCAD.Windows;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfGrid = System.Windows.Controls.Grid;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace LanleRel.AutoCAD
{
    public sealed partial class Commands
    {
        private readonly partial record struct RouteWriteResult
        {
        }

        /// <summary>
        /// Each property is declared explicitly and set from the matching constructor parameter;
        /// init accessors let a with expression replace one value and keep the rest.
        /// </summary>
        private readonly record struct ExistingStraightContinuation(ObjectId ObjectId, Metadata.DuctMetadata Metadata, Point3d Endpoint)
        {
            public ObjectId ObjectId { get; init; } = ObjectId;

            public Metadata.DuctMetadata Metadata { get; init; } = Metadata;

            public Point3d Endpoint { get; init; } = Endpoint;
        }

        /// <summary>
        /// Pairs success or an error message with the next segment's ids, its start point, a
        /// component count and an undo step.
        /// </summary>
        private readonly record struct ExistingContinuationResult(
            bool Success,
            string ErrorMessage,
            ExistingStraightContinuation? Continuation,
            ObjectId[] NextSegmentIds,
            Point3d NextSegmentStart,
            int ComponentCount,
            RouteUndoStep UndoStep)
        {
            public bool Success { get; init; } = Success;

            public string ErrorMessage { get; init; } = ErrorMessage;

            /// <summary>
            /// Nullable, so a failed result can carry no continuation.
            /// </summary>
            public ExistingStraightContinuation? Continuation { get; init; } = Continuation;

            public ObjectId[] NextSegmentIds { get; init; } = NextSegmentIds;

            public Point3d NextSegmentStart { get; init; } = NextSegmentStart;

            public int ComponentCount { get; init; } = ComponentCount;

            public RouteUndoStep UndoStep { get; init; } = UndoStep;

            /// <summary>
            /// For example, Failed("x") gives Success false, no continuation, an empty id array
            /// rather than null, Point3d.Origin, zero components and a null undo step.
            /// </summary>
            public static ExistingContinuationResult Failed(string message)
            {
                return new ExistingContinuationResult(
                    false,
                    message,
                    null,
                    [],
                    Point3d.Origin,
                    0,
                    null);
            }
        }

        /// <summary>
        /// Uses the same explicit-property pattern, holding the parent object, its metadata, the
        /// start point and the branch type.
        /// </summary>
        private readonly record struct AutoBranchStart(
            ObjectId ParentObjectId,
            Metadata.DuctMetadata Metadata,
            Point3d Start,
            DuctBranchType BranchType)
        {
            public ObjectId ParentObjectId { get; init; } = ParentObjectId;

            public Metadata.DuctMetadata Metadata { get; init; } = Metadata;

            public Point3d Start { get; init; } = Start;

            public DuctBranchType BranchType { get; init; } = BranchType;
        }

        /// <summary>
        /// Continue is the enum's zero value, so a default DrawStartKind is Continue.
        /// </summary>
        private enum DrawStartKind
        {
            Continue,
            SideBranch
        }

        /// <summary>
        /// Regular is the zero value, so an unset RouteUndoKind reads as Regular.
        /// </summary>
        private enum RouteUndoKind
        {
            Regular,
            Elbow,
            Transition,
            ExistingContinuation
        }
    }
}
