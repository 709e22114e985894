using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Linq;
using System.Text;
using LanleRel.Core.Ducts;
using static LanleRel.AutoCAD.Metadata;

namespace LanleRel.AutoCAD;

public sealed partial class Commands
{
    /// <summary>
    /// Places a connection neck on an equipment outline in its local frame, then maps it back to
    /// the drawing. Circular outlines take the point on a circle of the smaller half-size.
    /// Rectangular outlines take the side the flex point aims at. The result is the neck position
    /// and a point one unit outward.
    /// </summary>
    private static Commands.ComponentNeckPlacement FlexibleComponentNeckPlacement(Commands.FlexibleComponentAttachment attachment, Point3d flexPoint, double neckDiameter)
    {
        global::Autodesk.AutoCAD.Geometry.Point3d localPoint = flexPoint.TransformBy(attachment.Transform.Inverse());
        double xOffset = localPoint.X - attachment.PickedLocalPoint.X;
        double yOffset = localPoint.Y - attachment.PickedLocalPoint.Y;
        double aimOffsetLength = Math.Sqrt(xOffset * xOffset + yOffset * yOffset);
        // If the flex point coincides with the picked point there is no aim. The direction then
        // falls back to the line from the local origin through the picked point, or to +X when the
        // picked point is also at the origin.
        if (aimOffsetLength <= 0.001)
        {
            xOffset = ((Math.Abs(attachment.PickedLocalPoint.X) + Math.Abs(attachment.PickedLocalPoint.Y) > 0.001) ? attachment.PickedLocalPoint.X : 1.0);
            yOffset = attachment.PickedLocalPoint.Y;
            aimOffsetLength = Math.Sqrt(xOffset * xOffset + yOffset * yOffset);
        }
        global::Autodesk.AutoCAD.Geometry.Vector3d localDirection;
        Point3d centerLocal;
        global::Autodesk.AutoCAD.Geometry.Vector3d outward;
        if (attachment.IsCircularBoundary)
        {
            double normalizedX = xOffset / aimOffsetLength;
            const double planeZ = 0.0;
            double normalizedY = yOffset / aimOffsetLength;
            double radius = Math.Min(attachment.HalfWidth, attachment.HalfHeight);
            centerLocal = new global::Autodesk.AutoCAD.Geometry.Point3d(normalizedX * radius, normalizedY * radius, planeZ);
            localDirection = new global::Autodesk.AutoCAD.Geometry.Vector3d(normalizedX, normalizedY, planeZ);
        }
        else
        {
            // Each offset is scaled by its half-size so the side is chosen by relative reach. With
            // HalfWidth 200, HalfHeight 100 and offset (150, 90), this gives 0.75 against 0.9, so
            // the top or bottom side wins. The 0.001 floor avoids dividing by zero.
            double xAmount = Math.Abs(xOffset) / Math.Max(attachment.HalfWidth, 0.001);
            double yAmount = Math.Abs(yOffset) / Math.Max(attachment.HalfHeight, 0.001);
            // The neck is at least 1 unit across. Its centre is clamped so the whole neck stays on
            // the edge. A HalfHeight of 100 with an 80 neck allows centres within ±60, and a neck
            // wider than the side is centred at 0.
            double neckRadius = Math.Max(1.0, neckDiameter) / 2.0;
            if (xAmount >= yAmount)
            {
                double xDirection = ((xOffset < 0.0) ? (-1.0) : 1.0);
                double limitY = Math.Max(0.0, attachment.HalfHeight - neckRadius);
                double offsetY = ClampConnectionCoordinate(attachment.PickedLocalPoint.Y, limitY);
                centerLocal = new global::Autodesk.AutoCAD.Geometry.Point3d(xDirection * attachment.HalfWidth, offsetY, 0.0);
                localDirection = new global::Autodesk.AutoCAD.Geometry.Vector3d(xDirection, 0.0, 0.0);
            }
            else
            {
                double yDirection = ((yOffset < 0.0) ? (-1.0) : 1.0);
                double limitX = Math.Max(0.0, attachment.HalfWidth - neckRadius);
                double offsetX = ClampConnectionCoordinate(attachment.PickedLocalPoint.X, limitX);
                centerLocal = new global::Autodesk.AutoCAD.Geometry.Point3d(offsetX, yDirection * attachment.HalfHeight, 0.0);
                localDirection = new global::Autodesk.AutoCAD.Geometry.Vector3d(0.0, yDirection, 0.0);
            }
        }
        Point3d position = centerLocal.TransformBy(attachment.Transform);
        outward = localDirection.TransformBy(attachment.Transform);
        // Outward is flattened to plan. If the transform makes it vertical, +X is used so
        // GetNormal never sees a zero vector.
        outward = new global::Autodesk.AutoCAD.Geometry.Vector3d(outward.X, outward.Y, 0.0);
        if (outward.Length <= 1e-09)
        {
            outward = global::Autodesk.AutoCAD.Geometry.Vector3d.XAxis;
        }
        outward = outward.GetNormal();
        return new Commands.ComponentNeckPlacement(position, position + outward);
    }

    private static double ClampConnectionCoordinate(double value, double limit)
    {
        return Math.Max(-limit, Math.Min(limit, value));
    }

    /// <summary>
    /// Continue from a BranchOutlet ranks -1, any other continue 0, and a side branch 1. Only this
    /// ordering is fixed here.
    /// </summary>
    private static int DrawStartPriority(Commands.DrawStartKind kind, DuctMetadata metadata)
    {
        if (kind == Commands.DrawStartKind.Continue && string.Equals(metadata.ComponentKind, "BranchOutlet", StringComparison.OrdinalIgnoreCase))
        {
            return -1;
        }
        if (kind != Commands.DrawStartKind.Continue)
        {
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Decides whether a pick on one duct starts a continuation from an end or a side branch, and
    /// where it snaps. Score is a plan distance used to rank candidates. On false the out values
    /// keep their defaults, with SideBranch, the picked point and MaxValue. Ducts shorter than
    /// 0.001 never qualify.
    /// </summary>
    private static bool TryClassifyDrawStart(DuctMetadata metadata, Point3d pickedPoint, double pickTolerance, out Commands.DrawStartKind kind, out Point3d snappedPoint, out double score)
    {
        kind = Commands.DrawStartKind.SideBranch;
        snappedPoint = pickedPoint;
        score = double.MaxValue;
        global::Autodesk.AutoCAD.Geometry.Vector3d axis = metadata.End - metadata.Start;
        double length = axis.Length;
        if (length <= 0.001)
        {
            return false;
        }
        global::Autodesk.AutoCAD.Geometry.Vector3d direction = axis.GetNormal();
        double projectedDistance = (pickedPoint - metadata.Start).DotProduct(direction);
        double clampedDistance = Math.Min(Math.Max(projectedDistance, 0.0), length);
        Point3d segmentPoint = metadata.Start + direction * clampedDistance;
        // The duct's nominal half-size in millimetres, converted to drawing units so it can be
        // compared with pickTolerance. Rectangular ducts use half the width and round or flexible
        // ducts half the diameter. For example, a 400 mm wide duct in a millimetre drawing gives
        // 200.
        double nominalRadius = DrawingUnitConverter.MillimetersToDrawing(HostApplicationServices.WorkingDatabase, (metadata.Shape == DuctShape.Rectangular) ? (metadata.Width / 2.0) : (metadata.Diameter / 2.0));
        // The pick may fall slightly past either end or outside the duct body by this much. It is
        // the larger of the view-based pick tolerance and 8% of the half-size. For a 200 mm
        // half-size that is max(tol, 16).
        double axialTolerance = Math.Max(pickTolerance, nominalRadius * 0.08);
        double lateralDistance = Commands.PlanDistance(pickedPoint, segmentPoint);
        // Rejects picks beyond either end or outside the duct's side band. A duct that fails here
        // cannot offer a start point at all.
        if (projectedDistance < 0.0 - axialTolerance || projectedDistance > length + axialTolerance || lateralDistance > nominalRadius + axialTolerance)
        {
            return false;
        }
        // The endpoint snap zone is wider than the axial band, at 15% of the half-size. With a 200
        // mm half-size it is max(tol, 30). A pick near an end therefore continues the run instead
        // of branching.
        double endpointTolerance = Math.Max(pickTolerance, nominalRadius * 0.15);
        double distanceToStart = Commands.PlanDistance(pickedPoint, metadata.Start);
        double distanceToEnd = Commands.PlanDistance(pickedPoint, metadata.End);
        // A BranchOutlet can only be continued from its End. Picks nearer its Start are refused
        // rather than snapped to the Start. This comparison is case-sensitive, unlike the Straight
        // check below.
        if (metadata.ComponentKind == "BranchOutlet")
        {
            if (length - projectedDistance > endpointTolerance)
            {
                return false;
            }
            kind = Commands.DrawStartKind.Continue;
            snappedPoint = metadata.End;
            score = distanceToEnd;
            return true;
        }
        // The Start is taken only when it is at least as close as the End. On a short duct both
        // zones overlap, so a pick nearer the End falls through to the End test.
        if (distanceToStart <= endpointTolerance || projectedDistance <= endpointTolerance)
        {
            if (distanceToStart <= distanceToEnd)
            {
                kind = Commands.DrawStartKind.Continue;
                snappedPoint = metadata.Start;
                score = distanceToStart;
                return true;
            }
        }
        if (distanceToEnd <= endpointTolerance || length - projectedDistance <= endpointTolerance)
        {
            kind = Commands.DrawStartKind.Continue;
            snappedPoint = metadata.End;
            score = distanceToEnd;
            return true;
        }
        // Only straight ducts may be branched from the side. Fittings that are not near an end
        // give no start point.
        if (!string.Equals(metadata.ComponentKind, "Straight", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        kind = Commands.DrawStartKind.SideBranch;
        snappedPoint = segmentPoint;
        // For a side branch the score is the distance from the duct axis, while endpoint snaps
        // score by distance to the end.
        score = lateralDistance;
        return true;
    }

    /// <summary>
    /// Sizes are taken as at the Start.
    /// </summary>
    private static void ApplyMetadataDefaults(Database database, DuctMetadata metadata, bool includeSize)
    {
        ApplyMetadataDefaults(database, metadata, metadata.Start, includeSize);
    }

    /// <summary>
    /// Carries service, shape and, when includeSize is set, the size at the given endpoint into the
    /// drawing defaults. The End uses the End* sizes and any other point uses the start sizes. The
    /// ribbon is synced last so it shows the stored values.
    /// </summary>
    private static void ApplyMetadataDefaults(Database database, DuctMetadata metadata, Point3d endpoint, bool includeSize)
    {
        DuctDefaults.Service = metadata.Service;
        DuctDefaults.Shape = metadata.Shape;
        if (includeSize)
        {
            if (metadata.Shape == DuctShape.Circular || metadata.Shape == DuctShape.Flexible)
            {
                DuctDefaults.CircularDiameter = ((!Commands.SamePoint(endpoint, metadata.End)) ? metadata.Diameter : metadata.EndDiameter);
            }
            else
            {
                DuctDefaults.RectangularWidth = ((!Commands.SamePoint(endpoint, metadata.End)) ? metadata.Width : metadata.EndWidth);
                DuctDefaults.RectangularHeight = ((!Commands.SamePoint(endpoint, metadata.End)) ? metadata.Height : metadata.EndHeight);
            }
        }
        DrawingSettingsStore.SaveDefaults(database);
        DuctDefaults.ServiceColorIndex = DuctLayerStyle.ColorIndex(DuctDefaults.Service, DrawingSettingsStore.ReadDuctLayers(database));
        DuctRibbon.SyncFromDefaults();
    }

    /// <summary>
    /// Size at the chosen end, which matters for tapered ducts. Shapes other than circular or
    /// flexible are treated as rectangular.
    /// </summary>
    private static DuctDimensions EndpointDimensions(DuctMetadata metadata, Point3d endpoint, double length)
    {
        if (metadata.Shape == DuctShape.Circular)
        {
            return DuctDimensions.Circular((!Commands.SamePoint(endpoint, metadata.End)) ? metadata.Diameter : metadata.EndDiameter, length);
        }
        if (metadata.Shape == DuctShape.Flexible)
        {
            return DuctDimensions.Flexible((!Commands.SamePoint(endpoint, metadata.End)) ? metadata.Diameter : metadata.EndDiameter, length);
        }
        double width = ((!Commands.SamePoint(endpoint, metadata.End)) ? metadata.Width : metadata.EndWidth);
        double height = ((!Commands.SamePoint(endpoint, metadata.End)) ? metadata.Height : metadata.EndHeight);
        return DuctDimensions.Rectangular(width, height, length);
    }

    private static void ApplyMetadataLayerDefaults(Database database, DuctMetadata metadata)
    {
        IReadOnlyList<DuctLayerDefinition> layers = DrawingSettingsStore.ReadDuctLayers(database);
        DuctDefaults.Service = metadata.Service;
        DuctDefaults.ServiceColorIndex = DuctLayerStyle.ColorIndex(DuctDefaults.Service, layers);
        DrawingSettingsStore.SaveDefaults(database);
    }

    /// <summary>
    /// The pick tolerance is 0.4% of the current view height, so it follows zoom. A 5000-unit view
    /// gives 20. If the view cannot be read, 10 mm in drawing units is used.
    /// </summary>
    private static double ModelPickTolerance(Editor editor)
    {
        try
        {
            using (ViewTableRecord view = editor.GetCurrentView())
            {
                // The floor keeps the tolerance positive for a view of zero height.
                return Math.Max(1E-06, view.Height * 0.004);
            }
        }
        catch
        {
            return DrawingUnitConverter.MillimetersToDrawing(HostApplicationServices.WorkingDatabase, 10.0);
        }
    }

    /// <summary>
    /// Any branch type other than Saddle is drawn as a tee.
    /// </summary>
    private static DuctBranchType CurrentSideBranchType()
    {
        if (DuctDefaults.BranchType != DuctBranchType.Saddle)
        {
            return DuctBranchType.Tee;
        }
        return DuctBranchType.Saddle;
    }

    private static string SideBranchName(DuctBranchType branchType)
    {
        if (branchType != DuctBranchType.Saddle)
        {
            return "Tee Branch";
        }
        return "Neck Branch";
    }

    /// <summary>
    /// Ignores Z, so ducts at different elevations compare in plan only.
    /// </summary>
    private static double PlanDistance(Point3d first, Point3d second)
    {
        double dx = first.X - second.X;
        double dy = first.Y - second.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Full 3D distance, unlike PlanDistance.
    /// </summary>
    private static bool SamePoint(Point3d first, Point3d second)
    {
        return first.DistanceTo(second) < 0.001;
    }

    /// <summary>
    /// Clamps the projection to the segment ends. Segments shorter than 0.001 return the pick
    /// unchanged.
    /// </summary>
    private static Point3d ProjectToSegment(Point3d start, Point3d end, Point3d pickedPoint)
    {
        global::Autodesk.AutoCAD.Geometry.Vector3d span = end - start;
        if (span.Length <= 0.001)
        {
            return pickedPoint;
        }
        double normalized = (pickedPoint - start).DotProduct(span) / span.DotProduct(span);
        normalized = Math.Min(Math.Max(normalized, 0.0), 1.0);
        return start + span * normalized;
    }

    /// <summary>
    /// Only circular parents move the branch start off the centreline, to the surface one radius
    /// away. Other shapes start at branchCenter.
    /// </summary>
    private static Point3d BranchSurfaceStart(DuctMetadata parent, Point3d branchCenter, Point3d firstPoint)
    {
        if (parent.Shape != DuctShape.Circular)
        {
            return branchCenter;
        }
        global::Autodesk.AutoCAD.Geometry.Vector3d parentDirection = Commands.PlanDirection(parent.End - parent.Start, global::Autodesk.AutoCAD.Geometry.Vector3d.XAxis);
        global::Autodesk.AutoCAD.Geometry.Vector3d leaderDirection = Commands.PlanDirection(firstPoint - branchCenter, new global::Autodesk.AutoCAD.Geometry.Vector3d(0.0 - parentDirection.Y, parentDirection.X, 0.0));
        // A leader within about 20° of the parent axis, where |cos| is above 0.94, cannot give a
        // clean side exit. It is replaced by the plan perpendicular.
        if (Math.Abs(parentDirection.DotProduct(leaderDirection)) > 0.94)
        {
            leaderDirection = Commands.PlanDirection(new global::Autodesk.AutoCAD.Geometry.Vector3d(0.0 - parentDirection.Y, parentDirection.X, 0.0), global::Autodesk.AutoCAD.Geometry.Vector3d.YAxis);
        }
        // The direction is flipped toward firstPoint so the start lies on the side the user is
        // drawing to.
        if ((firstPoint - branchCenter).DotProduct(leaderDirection) < 0.0)
        {
            leaderDirection = -leaderDirection;
        }
        // The stored diameter is in millimetres; the offset is in drawing units.
        return branchCenter + leaderDirection * (DrawingUnitConverter.MillimetersToDrawing(HostApplicationServices.WorkingDatabase, parent.Diameter) / 2.0);
    }

    /// <summary>
    /// Points away from the duct at the given end. It is not normalised, and any point other than
    /// the Start counts as the End.
    /// </summary>
    private static global::Autodesk.AutoCAD.Geometry.Vector3d ContinuationDirection(DuctMetadata metadata, Point3d endpoint)
    {
        if (!Commands.SamePoint(endpoint, metadata.Start))
        {
            return metadata.End - metadata.Start;
        }
        return metadata.Start - metadata.End;
    }

    /// <summary>
    /// Service names match after normalisation, ignoring case.
    /// </summary>
    private static bool SameService(string first, string second)
    {
        return string.Equals(DuctLayerStyle.NormalizeName(first), DuctLayerStyle.NormalizeName(second), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Treats a picked L-branch outline as a single port so drawing can continue from it. The port
    /// is either the far end, the side neck or the main start, whichever the pick is nearest to.
    /// Outlines with fewer than 7 vertices are rejected.
    /// </summary>
    private static bool TryResolveLBranchPort(Database database, Polyline outline, DuctMetadata source, Point3d picked, double tolerance, out DuctMetadata port)
    {
        port = source;
        if (outline.NumberOfVertices < 7)
        {
            return false;
        }
        // Vertices 0 to 1 are taken as the main width edge. Their length is reused as mainWidth
        // and as the length of the synthetic port segment.
        global::Autodesk.AutoCAD.Geometry.Vector3d rectangleWidthDirection = outline.GetPoint3dAt(1) - outline.GetPoint3dAt(0);
        double tinyLength = DrawingUnitConverter.MillimetersToDrawing(database, 1.0);
        if (rectangleWidthDirection.Length <= tinyLength)
        {
            return false;
        }
        double mainWidth = rectangleWidthDirection.Length;
        rectangleWidthDirection = rectangleWidthDirection.GetNormal();
        global::Autodesk.AutoCAD.Geometry.Vector3d mainDirection = source.Start - outline.GetPoint3dAt(0);
        if (mainDirection.Length <= tinyLength)
        {
            return false;
        }
        mainDirection = mainDirection.GetNormal();
        // Half of the narrowing between Width and EndWidth, in drawing units. For example, 500 mm
        // tapering to 300 mm gives 100 mm per side. The neck height is the main width less this
        // amount.
        double widthDifference = DrawingUnitConverter.MillimetersToDrawing(database, source.Width - source.EndWidth) / 2.0;
        double outlineHeight = mainWidth - widthDifference;
        // mainBack is the farthest vertex along the main direction, measured from source.Start. It
        // places the neck centre at the back of the outline.
        double mainBack = Enumerable.Max(Enumerable.Range(0, outline.NumberOfVertices), (int i) => (outline.GetPoint3dAt(i) - source.Start).DotProduct(mainDirection));
        Point3d endCenter = outline.GetPoint3dAt(1) + (outline.GetPoint3dAt(2) - outline.GetPoint3dAt(1)) / 2.0;
        Point3d neckCenter = source.Start + mainDirection * mainBack + rectangleWidthDirection * (widthDifference + outlineHeight / 2.0);
        bool targetEnd = Commands.PlanDistance(picked, endCenter) <= Commands.PlanDistance(picked, neckCenter);
        Point3d targetCenter = (targetEnd ? endCenter : neckCenter);
        global::Autodesk.AutoCAD.Geometry.Vector3d outward = (targetEnd ? rectangleWidthDirection : mainDirection);
        double widthMilli = (targetEnd ? source.EndWidth : DrawingUnitConverter.DrawingToMillimeters(database, outlineHeight));
        // If the main start is closer than the chosen port, the run continues backwards out of the
        // main inlet at the full start width.
        if (Commands.PlanDistance(picked, source.Start) < Commands.PlanDistance(picked, targetCenter))
        {
            targetCenter = source.Start;
            outward = -rectangleWidthDirection;
            widthMilli = source.Width;
        }
        // The pick must lie within half the port width plus twice the tolerance of the port
        // centre. Ports of 1 mm or less are refused.
        if (widthMilli <= 1.0 || Commands.PlanDistance(picked, targetCenter) > DrawingUnitConverter.MillimetersToDrawing(database, widthMilli) / 2.0 + tolerance * 2.0)
        {
            return false;
        }
        // Builds a BranchOutlet whose End is the port centre and whose Start lies one mainWidth
        // behind it, against the outward direction. TryClassifyDrawStart then snaps continuation
        // to that End.
        port = source with
        {
            ComponentKind = "BranchOutlet",
            Width = widthMilli, EndWidth = widthMilli,
            Start = targetCenter - outward * mainWidth,
            End = targetCenter,
            Length = mainWidth
        };
        return true;
    }

    /// <summary>
    /// Flattens to plan and normalises. Vectors under 0.001 in plan use the fallback, which must
    /// itself be non-zero.
    /// </summary>
    private static global::Autodesk.AutoCAD.Geometry.Vector3d PlanDirection(global::Autodesk.AutoCAD.Geometry.Vector3d vector, global::Autodesk.AutoCAD.Geometry.Vector3d fallback)
    {
        global::Autodesk.AutoCAD.Geometry.Vector3d planeVector = new global::Autodesk.AutoCAD.Geometry.Vector3d(vector.X, vector.Y, 0.0);
        if (planeVector.Length <= 0.001)
        {
            planeVector = fallback;
        }
        return planeVector.GetNormal();
    }

    /// <summary>
    /// A tie goes to the Start. The outward direction points away from the other end.
    /// </summary>
    private static Commands.Connection GetNearestConnection(DuctMetadata metadata, Point3d pickedPoint)
    {
        double startDistance = metadata.Start.DistanceTo(pickedPoint);
        double endDistance = metadata.End.DistanceTo(pickedPoint);
        if (startDistance <= endDistance)
        {
            return new Commands.Connection(metadata.Start, (metadata.Start - metadata.End).GetNormal());
        }
        return new Commands.Connection(metadata.End, (metadata.End - metadata.Start).GetNormal());
    }

    /// <summary>
    /// Static, so it is shared by every Commands instance.
    /// </summary>
    private static ObjectId queuedComponentId = ObjectId.Null;

    public Commands()
    {
    }

    /// <summary>
    /// Value-equality records. Equality compares points exactly, with no tolerance.
    /// </summary>
    private readonly struct Placement : IEquatable<Placement>
    {
        public Point3d Start { get; init; }

        public Point3d End { get; init; }

        public Placement(Point3d Start, Point3d End)
        {
            this.Start = Start;
            this.End = End;
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("Placement");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Start = ");
            builder.Append(Start.ToString());
            builder.Append(", End = ");
            builder.Append(End.ToString());
            return true;
        }

        public static bool operator !=(Placement left, Placement right)
        {
            return !(left == right);
        }

        public static bool operator ==(Placement left, Placement right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            return EqualityComparer<Point3d>.Default.GetHashCode(Start) * -1521134295 + EqualityComparer<Point3d>.Default.GetHashCode(End);
        }

        public override bool Equals(object? obj)
        {
            return obj is Placement other && Equals(other);
        }

        public bool Equals(Placement other)
        {
            return EqualityComparer<Point3d>.Default.Equals(Start, other.Start) && EqualityComparer<Point3d>.Default.Equals(End, other.End);
        }

        public void Deconstruct(out Point3d Start, out Point3d End)
        {
            Start = this.Start;
            End = this.End;
        }
    }

    private readonly struct ElbowPlacement : IEquatable<ElbowPlacement>
    {
        public Point3d Previous { get; init; }

        public Point3d Corner { get; init; }

        public Point3d Next { get; init; }

        public ElbowPlacement(Point3d Previous, Point3d Corner, Point3d Next)
        {
            this.Previous = Previous;
            this.Corner = Corner;
            this.Next = Next;
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("ElbowPlacement");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Previous = ");
            builder.Append(Previous.ToString());
            builder.Append(", Corner = ");
            builder.Append(Corner.ToString());
            builder.Append(", Next = ");
            builder.Append(Next.ToString());
            return true;
        }

        public static bool operator !=(ElbowPlacement left, ElbowPlacement right)
        {
            return !(left == right);
        }

        public static bool operator ==(ElbowPlacement left, ElbowPlacement right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            return (EqualityComparer<Point3d>.Default.GetHashCode(Previous) * -1521134295 + EqualityComparer<Point3d>.Default.GetHashCode(Corner)) * -1521134295 + EqualityComparer<Point3d>.Default.GetHashCode(Next);
        }

        public override bool Equals(object? obj)
        {
            return obj is ElbowPlacement other && Equals(other);
        }

        public bool Equals(ElbowPlacement other)
        {
            return EqualityComparer<Point3d>.Default.Equals(Previous, other.Previous) && EqualityComparer<Point3d>.Default.Equals(Corner, other.Corner) && EqualityComparer<Point3d>.Default.Equals(Next, other.Next);
        }

        public void Deconstruct(out Point3d Previous, out Point3d Corner, out Point3d Next)
        {
            Previous = this.Previous;
            Corner = this.Corner;
            Next = this.Next;
        }
    }

    private readonly struct Connection : IEquatable<Connection>
    {
        public Point3d Point { get; init; }

        public Vector3d OutwardDirection { get; init; }

        public Connection(Point3d Point, Vector3d OutwardDirection)
        {
            this.Point = Point;
            this.OutwardDirection = OutwardDirection;
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("Connection");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Point = ");
            builder.Append(Point.ToString());
            builder.Append(", OutwardDirection = ");
            builder.Append(OutwardDirection.ToString());
            return true;
        }

        public static bool operator !=(Connection left, Connection right)
        {
            return !(left == right);
        }

        public static bool operator ==(Connection left, Connection right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            return EqualityComparer<Point3d>.Default.GetHashCode(Point) * -1521134295 + EqualityComparer<Vector3d>.Default.GetHashCode(OutwardDirection);
        }

        public override bool Equals(object? obj)
        {
            return obj is Connection other && Equals(other);
        }

        public bool Equals(Connection other)
        {
            return EqualityComparer<Point3d>.Default.Equals(Point, other.Point) && EqualityComparer<Vector3d>.Default.Equals(OutwardDirection, other.OutwardDirection);
        }

        public void Deconstruct(out Point3d Point, out Vector3d OutwardDirection)
        {
            Point = this.Point;
            OutwardDirection = this.OutwardDirection;
        }
    }

    private readonly partial struct DrawStartResolution : IEquatable<DrawStartResolution>
    {
        public DrawStartKind Kind { get; init; }

        public ObjectId ParentObjectId { get; init; }

        public DuctMetadata Metadata { get; init; }

        public Point3d Start { get; init; }

        public DrawStartResolution(DrawStartKind Kind, ObjectId ParentObjectId, DuctMetadata Metadata, Point3d Start)
        {
            this.Kind = Kind;
            this.ParentObjectId = ParentObjectId;
            this.Metadata = Metadata;
            this.Start = Start;
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("DrawStartResolution");
            stringBuilder.Append(" { ");
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append("Kind = ");
            builder.Append(Kind.ToString());
            builder.Append(", ParentObjectId = ");
            builder.Append(ParentObjectId.ToString());
            builder.Append(", Metadata = ");
            builder.Append(this.Metadata.ToString());
            builder.Append(", Start = ");
            builder.Append(Start.ToString());
            return true;
        }

        public static bool operator !=(DrawStartResolution left, DrawStartResolution right)
        {
            return !(left == right);
        }

        public static bool operator ==(DrawStartResolution left, DrawStartResolution right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            return ((EqualityComparer<DrawStartKind>.Default.GetHashCode(Kind) * -1521134295 + EqualityComparer<ObjectId>.Default.GetHashCode(ParentObjectId)) * -1521134295 + EqualityComparer<DuctMetadata>.Default.GetHashCode(Metadata)) * -1521134295 + EqualityComparer<Point3d>.Default.GetHashCode(Start);
        }

        public override bool Equals(object? obj)
        {
            return obj is DrawStartResolution other && Equals(other);
        }

        public bool Equals(DrawStartResolution other)
        {
            return EqualityComparer<DrawStartKind>.Default.Equals(Kind, other.Kind) && EqualityComparer<ObjectId>.Default.Equals(ParentObjectId, other.ParentObjectId) && EqualityComparer<DuctMetadata>.Default.Equals(Metadata, other.Metadata) && EqualityComparer<Point3d>.Default.Equals(Start, other.Start);
        }
    }

    /// <summary>
    /// Prompt keyword lists for the draw, reducer and branch prompts.
    /// </summary>
    private static readonly string[] AllDrawShortcutKeywords = new string[8] { "Circular", "Rectangular", "Flexible", "Dimensions", "Ypsilon", "Tee", "Lbranch", UndoKeyword };
    private static readonly string[] ReducerShortcutKeywords = new string[5] { "Right", "Left", "Symmetric", "Dimensions", UndoKeyword };
    private static readonly string[] BranchShortcutKeywords = new string[2] { "TeeBranch", "NeckBranch" };
}
