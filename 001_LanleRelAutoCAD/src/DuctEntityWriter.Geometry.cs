/*
 * Builds the plan geometry that the duct writer draws in AutoCAD. It produces lightweight
 * polylines for straight runs, reducers, open necks, elbows, rectangular Y branches, saddles and
 * flexible-duct rings, along with the layout maths behind them. AddVertex flattens points to XY,
 * and arcs are stored as polyline bulges, mostly from BulgeThrough about a known centre. The
 * Y-branch layout yields a junction, outlet points and a fillet radius that match the outline
 * builder's inputs, and TryCreateElbowGeometry yields the ElbowGeometry that CreateElbowOutline
 * draws. Flexible ducts chain BuildFlexiblePath, PathLength, FlexibleRingStations and
 * TryPointAndTangentAtDistance to place rings from CreateFlexibleRing, while the Append helpers
 * add branch circles, lines and mesh faces inside the caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace LanleRel.AutoCAD;

internal static partial class DuctEntityWriter
{
    /// <summary>
    /// Places the two outlets on opposite sides of the inlet, the first along +firstAxis and the
    /// second along -firstAxis, both measured downstream along inletAxis. Outlet heights only
    /// affect the fillet radius. For example, take an inlet half width of 200 and both outlets 300
    /// wide and 200 high. The equal-width case then puts the junction 300 along the axis, and each
    /// outlet 300 along the axis and 275 to its side.
    /// </summary>
    private static RectangularYBranchLayout CreateRectangularYBranchLayout(
        Point3d inletPoint,
        Vector3d inletAxis,
        double inletHalfWidth,
        Vector3d firstAxis,
        double firstOutletWidth,
        double firstOutletHeight,
        double secondOutletWidth,
        double secondOutletHeight)
    {
        var firstHalfWidth = firstOutletWidth / 2;
        var secondHalfWidth = secondOutletWidth / 2;
        // Used only by the equal-width case, where it sets how far downstream the junction sits.
        var parentSetback = Math.Max(inletHalfWidth, Math.Max(firstHalfWidth, secondHalfWidth));
        var innerFilletRadius = RectangularYFilletRadius(inletHalfWidth, firstOutletWidth, firstOutletHeight, secondOutletWidth, secondOutletHeight);

        // Widths within 0.001 of each other count as equal and get the symmetric layout; any
        // larger difference takes the staggered layout below.
        if (Math.Abs(firstOutletWidth - secondOutletWidth) <= 0.001)
        {
            // The junction sits 1.5 times the largest half width downstream. Each outlet centre is
            // pushed sideways by the inlet half width plus half of its own half width.
            var junctionPoint = inletPoint + inletAxis * (parentSetback * 1.5);
            var outletBase = junctionPoint + inletAxis * Math.Max(firstHalfWidth, secondHalfWidth);
            var firstOutletPoint = outletBase - inletAxis * firstHalfWidth + firstAxis * (inletHalfWidth + firstHalfWidth * 0.5);
            var secondOutletPoint = outletBase - inletAxis * secondHalfWidth - firstAxis * (inletHalfWidth + secondHalfWidth * 0.5);
            return new RectangularYBranchLayout(junctionPoint, firstOutletPoint, secondOutletPoint, innerFilletRadius);
        }

        // Traced with inlet half width 200, outlets 400 and 200 wide and heights of 300: the
        // fillet is 200, sharedLength is 600 and both depths are 400, so both insets are 600. The
        // junction lands 400 along the axis, the first outlet 400 along and 600 to one side, and
        // the second 500 along and 600 to the other.
        var sharedLength = innerFilletRadius + Math.Max(firstOutletWidth, secondOutletWidth);
        // Floored at 1, so a wide outlet never yields a zero or negative junction length.
        var firstJunctionLength = Math.Max(sharedLength - firstOutletWidth, 1);
        var secondJunctionLength = Math.Max(sharedLength - secondOutletWidth, 1);
        // Keeps each outlet clear of the inlet side wall by the fillet radius, or by the narrower
        // outlet width if that is larger, before its own half width is added.
        var junctionClearance = Math.Max(innerFilletRadius, Math.Min(firstOutletWidth, secondOutletWidth));
        var firstDepth = Math.Max(junctionClearance + firstHalfWidth, firstJunctionLength);
        var secondDepth = Math.Max(junctionClearance + secondHalfWidth, secondJunctionLength);
        var firstInsetDepth = inletHalfWidth + firstDepth;
        var secondInsetDepth = inletHalfWidth + secondDepth;
        var junctionAxisPoint = inletPoint + inletAxis * sharedLength;
        // Stepping back by the wider outlet's half width puts the junction level, along the axis,
        // with the wider outlet's centre.
        var junction = junctionAxisPoint - inletAxis * Math.Max(firstHalfWidth, secondHalfWidth);
        var firstOutlet = junctionAxisPoint - inletAxis * firstHalfWidth + firstAxis * firstInsetDepth;
        var secondOutlet = junctionAxisPoint - inletAxis * secondHalfWidth - firstAxis * secondInsetDepth;
        return new RectangularYBranchLayout(junction, firstOutlet, secondOutlet, innerFilletRadius);
    }

    /// <summary>
    /// Follows the smaller outlet height, capped at the smallest of the inlet half width and the
    /// two outlet widths and never below 1. A height of 0.001 or less falls back to the cap; for
    /// example, inlet half width 200, widths 400 and 200, and heights of 0 give 200.
    /// </summary>
    private static double RectangularYFilletRadius(
        double inletHalfWidth,
        double firstOutletWidth,
        double firstOutletHeight,
        double secondOutletWidth,
        double secondOutletHeight)
    {
        var maximumRadius = Math.Max(1, Math.Min(inletHalfWidth, Math.Min(firstOutletWidth, secondOutletWidth)));
        var filletRadius = Math.Min(firstOutletHeight, secondOutletHeight);
        if (filletRadius <= 0.001)
        {
            filletRadius = maximumRadius;
        }

        // The cap is already at least 1, so the clamp bounds never cross; a small positive height
        // is lifted to 1.
        return Clamp(filletRadius, 1, maximumRadius);
    }

    /// <summary>
    /// Walks the perimeter starting at the inlet corner on the +firstAxis side. It runs through a
    /// quarter-circle fillet where each outlet leg leaves the inlet wall, both outlet mouths, and
    /// two quarter arcs meeting at a point in the crotch between the legs. The closing segment lies
    /// across the inlet mouth.
    /// </summary>
    private static Polyline CreateRectangularYBranchOutline(
        Point3d inletPoint,
        Vector3d inletAxis,
        double inletHalfWidth,
        Vector3d firstAxis,
        double firstHalfWidth,
        Point3d firstOutletPoint,
        double secondHalfWidth,
        Point3d secondOutletPoint,
        double innerFilletRadius)
    {
        var topInlet = inletPoint + firstAxis * inletHalfWidth;
        var bottomInlet = inletPoint - firstAxis * inletHalfWidth;
        var topFirstOutlet = firstOutletPoint - inletAxis * firstHalfWidth;
        var topFirstOutletEnd = firstOutletPoint + inletAxis * firstHalfWidth;
        var topSecondOutletEnd = secondOutletPoint + inletAxis * secondHalfWidth;
        var bottomSecondOutlet = secondOutletPoint - inletAxis * secondHalfWidth;
        // Axial positions of the outlet edges are measured from the inlet point and floored at 1,
        // as are the lateral outlet depths below.
        var topFirstJunctionPositionAlongAxis = Math.Max((topFirstOutlet - inletPoint).DotProduct(inletAxis), 1);
        var topSecondJunctionPositionAlongAxis = Math.Max((bottomSecondOutlet - inletPoint).DotProduct(inletAxis), 1);
        var topJunctionPositionAlongAxis = Math.Max(
            (topFirstOutletEnd - inletPoint).DotProduct(inletAxis),
            (topSecondOutletEnd - inletPoint).DotProduct(inletAxis));
        var firstOutletDepth = Math.Max((firstOutletPoint - inletPoint).DotProduct(firstAxis), 1);
        var secondOutletDepth = Math.Max((secondOutletPoint - inletPoint).DotProduct(-firstAxis), 1);
        // Each radius is the requested fillet clamped to fit. The crotch arcs are limited to 85%
        // of the shallower outlet depth and 80% of the furthest-downstream outlet edge. Each side
        // fillet is limited by its outlet's upstream edge position and by its depth beyond the
        // inlet wall.
        var innerRadius = Clamp(innerFilletRadius, 1, Math.Max(1, Math.Min(Math.Min(firstOutletDepth, secondOutletDepth) * 0.85, topJunctionPositionAlongAxis * 0.80)));
        var firstInnerRadius = Clamp(innerFilletRadius, 1, Math.Max(1, Math.Min(topFirstJunctionPositionAlongAxis, firstOutletDepth - inletHalfWidth)));
        var secondInnerRadius = Clamp(innerFilletRadius, 1, Math.Max(1, Math.Min(topSecondJunctionPositionAlongAxis, secondOutletDepth - inletHalfWidth)));

        // Each arc's centre and its two end points lie exactly one radius apart along inletAxis
        // and firstAxis, so with perpendicular axes BulgeThrough sees a quarter turn.
        var junction = inletPoint + inletAxis * (topJunctionPositionAlongAxis - innerRadius);
        var topInnerStart = junction + firstAxis * innerRadius;
        var topInnerEnd = topInnerStart + inletAxis * innerRadius;
        var bottomInnerEnd = junction - firstAxis * innerRadius;
        var bottomInner = bottomInnerEnd + inletAxis * innerRadius;
        var firstOutletWallEnd = topInlet + inletAxis * (topFirstJunctionPositionAlongAxis - firstInnerRadius);
        var firstOutletInnerStart = firstOutletWallEnd + firstAxis * firstInnerRadius;
        var firstOutletInnerEnd = firstOutletInnerStart + inletAxis * firstInnerRadius;
        var secondOutletWallEnd = bottomInlet + inletAxis * (topSecondJunctionPositionAlongAxis - secondInnerRadius);
        var secondOutletInnerStart = secondOutletWallEnd - firstAxis * secondInnerRadius;
        var secondOutletInnerEnd = secondOutletInnerStart + inletAxis * secondInnerRadius;

        // A bulge stored on a vertex bends the segment leading to the next vertex, which is why
        // each fillet's bulge is attached to the arc's first point.
        var outline = new Polyline();
        var index = 0;
        AddVertex(outline, index++, topInlet);
        AddYVertex(outline, ref index, firstOutletWallEnd, BulgeThrough(firstOutletInnerStart, firstOutletWallEnd, firstOutletInnerEnd));
        AddYVertex(outline, ref index, firstOutletInnerEnd);
        AddYVertex(outline, ref index, topFirstOutlet);
        AddYVertex(outline, ref index, topFirstOutletEnd);
        AddYVertex(outline, ref index, topInnerEnd, BulgeThrough(topInnerStart, topInnerEnd, junction));
        AddYVertex(outline, ref index, junction, BulgeThrough(bottomInnerEnd, junction, bottomInner));
        AddYVertex(outline, ref index, bottomInner);
        AddYVertex(outline, ref index, topSecondOutletEnd);
        AddYVertex(outline, ref index, bottomSecondOutlet);
        AddYVertex(outline, ref index, secondOutletInnerEnd, BulgeThrough(secondOutletInnerStart, secondOutletInnerEnd, secondOutletWallEnd));
        AddYVertex(outline, ref index, secondOutletWallEnd);
        AddYVertex(outline, ref index, bottomInlet);
        // Closing adds the final segment from bottomInlet back to topInlet across the inlet mouth.
        outline.Closed = true;
        return outline;
    }

    /// <summary>
    /// When the point coincides with the previous vertex by SamePoint, only that vertex's bulge is
    /// overwritten. A fillet clamped to nothing therefore leaves no zero-length segment, and the
    /// new bulge applies to the following segment. index advances only when a vertex is actually
    /// added.
    /// </summary>
    private static void AddYVertex(Polyline outline, ref int index, Point3d point, double bulge = 0)
    {
        if (index > 0 && SamePoint(outline.GetPoint3dAt(index - 1), point))
        {
            outline.SetBulgeAt(index - 1, bulge);
            return;
        }

        AddVertex(outline, index++, point, bulge);
    }

    /// <summary>
    /// Returns a closed five-sided plan outline: a band as wide as the branch running from the
    /// parent surface point to the branch outlet, plus a toe vertex joined to both surface corners.
    /// The toe sits along the branch axis from branchPoint by the smaller of 20% of the parent half
    /// width and 35% of the branch half width; parent 250 and branch 100 give 35.
    /// </summary>
    private static Polyline CreateSaddleOutline(
        Point3d branchPoint,
        Point3d surfacePoint,
        Point3d branchOutlet,
        double parentHalfWidth,
        double branchHalfWidth,
        Vector3d branchAxis,
        Vector3d parentAxis)
    {
        // The width direction is the plan perpendicular of the branch axis; a vertical branch has
        // none, so PlanNormal takes the parent axis instead.
        var lateral = PlanNormal(new Vector3d(-branchAxis.Y, branchAxis.X, 0), parentAxis);
        var surfaceA = surfacePoint + lateral * branchHalfWidth;
        var surfaceB = surfacePoint - lateral * branchHalfWidth;
        var outletA = branchOutlet + lateral * branchHalfWidth;
        var outletB = branchOutlet - lateral * branchHalfWidth;
        var insideToe = branchPoint + branchAxis * Math.Min(parentHalfWidth * 0.2, branchHalfWidth * 0.35);
        var saddle = new Polyline();
        AddVertex(saddle, 0, surfaceB);
        AddVertex(saddle, 1, outletB);
        AddVertex(saddle, 2, outletA);
        AddVertex(saddle, 3, surfaceA);
        AddVertex(saddle, 4, insideToe);
        saddle.Closed = true;
        return saddle;
    }

    /// <summary>
    /// Removes from the saddle the part overlapping a circular straight solid built from the
    /// parent's dimensions between its start and end. The temporary parent solid is disposed once
    /// the subtraction is done.
    /// </summary>
    private static void TrimSaddleToParentSurface(Solid3d saddle, Metadata.DuctMetadata parent)
    {
        // Only circular parents are trimmed against a parent cylinder; other shapes keep the
        // untrimmed saddle.
        if (parent.Shape != LanleRel.Core.Ducts.DuctShape.Circular)
        {
            return;
        }

        try
        {
            // Parents of length 1 or less are skipped before any solid is built.
            var parentLength = parent.Start.DistanceTo(parent.End);
            if (parentLength <= 1)
            {
                return;
            }

            using var parentSurface = CreateCircularStraightSolid(parent.ToDimensions(parentLength), parent.Start, parent.End);
            saddle.BooleanOperation(BooleanOperationType.BoolSubtract, parentSurface);
            CleanSolidDisplay(saddle);
        }
        catch
        {
            // Keep the unconstrained connector if the trim cylinder cannot be created in the current context.
        }
    }

    /// <summary>
    /// Gives the circle a unit-length normal and styles it, then appends it to model space before
    /// registering it with the transaction, the order AutoCAD requires for new objects.
    /// </summary>
    private static void AppendBranchCircle(BlockTableRecord modelSpace, Transaction transaction, Point3d center, Vector3d normal, double radius)
    {
        using var circle = new Circle(center, normal.GetNormal(), radius);
        ApplyDuctStyle(circle);
        modelSpace.AppendEntity(circle);
        transaction.AddNewlyCreatedDBObject(circle, true);
    }
    /// <summary>
    /// Draws a branch line, optionally with a centreline linetype, and attaches Branch metadata.
    /// The metadata is attached only after the line is in the database, because it reads
    /// line.Database.
    /// </summary>
    private static void AppendBranchLine(BlockTableRecord modelSpace, Transaction transaction, Point3d start, Point3d end, Metadata.DuctMetadata parent, LanleRel.Core.Ducts.DuctDimensions branchDimensions, Point3d branchPoint, bool dashed = false)
    {
        using var line = new Line(start, end);
        ApplyDuctStyle(line);
        if (dashed)
        {
            ApplyCenterlineLinetype(line);
        }
        modelSpace.AppendEntity(line);
        transaction.AddNewlyCreatedDBObject(line, true);
        // Measures the length in drawing units, converts it to millimetres and floors it at 1. The
        // same length goes to both the parent and branch dimensions, and branchPoint fills both
        // point arguments.
        var length = Math.Max(DrawingUnitConverter.DrawingToMillimeters(line.Database, start.DistanceTo(end)), 1);
        // Store only the connected branch on this construction line. The host duct receives no junction metadata.
        Metadata.Attach(transaction, line.Database, line, "Branch", parent.ToDimensions(length), branchDimensions.ToLength(length), branchPoint, branchPoint);
    }

    /// <summary>
    /// Flattens the vector to XY and returns a unit vector. When the planar part is 0.001 or
    /// shorter, the fallback is normalised as given instead.
    /// </summary>
    private static Vector3d PlanNormal(Vector3d vector, Vector3d fallback)
    {
        var planar = new Vector3d(vector.X, vector.Y, 0);
        if (planar.Length <= 0.001)
        {
            // A vertical invert crossing has no unique planar swing direction. Use the parent's lateral axis.
            planar = fallback;
        }

        return planar.GetNormal();
    }

    /// <summary>
    /// Builds an eight-vertex closed ring across the path whose lateral extent equals the diameter.
    /// Its thicknesses along the tangent come from reference constants scaled by diameter over
    /// twice the reference half span. Segments between the outer points and shoulders take the side
    /// bulge, and those from the shoulders to the lateral tips take the end bulge.
    /// </summary>
    internal static Polyline CreateFlexibleRing(Point3d center, Vector3d pathTangent, double diameter)
    {
        var ring = new Polyline(8) { Closed = true, Elevation = center.Z };
        var tangent = new Vector3d(pathTangent.X, pathTangent.Y, 0);
        if (tangent.Length <= 0.001 || diameter <= 0.001)
        {
            // A tangent with no plan component, or a diameter of 0.001 or less, yields a closed
            // polyline with no vertices rather than null.
            return ring;
        }

        tangent = tangent.GetNormal();
        var lateral = new Vector3d(-tangent.Y, tangent.X, 0);
        var scale = diameter / (2 * FlexibleRingReferenceHalfSpan);
        var outerHalfThickness = FlexibleRingReferenceOuterHalfThickness * scale;
        var shoulderHalfThickness = FlexibleRingReferenceShoulderHalfThickness * scale;
        var shoulderHalfSpan = FlexibleRingReferenceShoulderHalfSpan * scale;
        var endDepth = diameter / 2;
        AddFlexibleRingVertex(ring, 0, center, tangent, lateral, -outerHalfThickness, 0, FlexibleRingSideBulge);
        AddFlexibleRingVertex(ring, 1, center, tangent, lateral, -shoulderHalfThickness, -shoulderHalfSpan, FlexibleRingEndBulge);
        AddFlexibleRingVertex(ring, 2, center, tangent, lateral, 0, -endDepth, FlexibleRingEndBulge);
        AddFlexibleRingVertex(ring, 3, center, tangent, lateral, shoulderHalfThickness, -shoulderHalfSpan, FlexibleRingSideBulge);
        AddFlexibleRingVertex(ring, 4, center, tangent, lateral, outerHalfThickness, 0, FlexibleRingSideBulge);
        AddFlexibleRingVertex(ring, 5, center, tangent, lateral, shoulderHalfThickness, shoulderHalfSpan, FlexibleRingEndBulge);
        AddFlexibleRingVertex(ring, 6, center, tangent, lateral, 0, endDepth, FlexibleRingEndBulge);
        AddFlexibleRingVertex(ring, 7, center, tangent, lateral, -shoulderHalfThickness, shoulderHalfSpan, FlexibleRingSideBulge);
        return ring;
    }

    private static void AddFlexibleRingVertex(
        Polyline ring,
        int index,
        Point3d center,
        Vector3d tangent,
        Vector3d lateral,
        double tangentOffset,
        double lateralOffset,
        double bulge)
    {
        // Z is dropped here; the ring's Elevation carries its height.
        var point = center + tangent * tangentOffset + lateral * lateralOffset;
        ring.AddVertexAt(index, new Point2d(point.X, point.Y), bulge, 0, 0);
    }

    /// <summary>
    /// Smooths the path with a Catmull-Rom spline through every control point, and returns two or
    /// fewer points as an unchanged copy. End segments reuse the end point as the missing
    /// neighbour. Each segment gets 4 to 24 steps, one per max(diameter/4, minimumStep) of chord: a
    /// 1000-long segment with diameter 300 gets ceil(1000/75) = 14.
    /// </summary>
    private static List<Point3d> BuildFlexiblePath(
        IReadOnlyList<Point3d> controlPoints,
        double diameter,
        double minimumStep = 50)
    {
        if (controlPoints.Count <= 2)
        {
            return controlPoints.ToList();
        }

        var path = new List<Point3d>();
        for (var segment = 0; segment < controlPoints.Count - 1; segment++)
        {
            var p0 = controlPoints[Math.Max(segment - 1, 0)];
            var p1 = controlPoints[segment];
            var p2 = controlPoints[segment + 1];
            var p3 = controlPoints[Math.Min(segment + 2, controlPoints.Count - 1)];
            var steps = Math.Max(4, Math.Min(24, (int)Math.Ceiling(p1.DistanceTo(p2) / Math.Max(diameter * 0.25, minimumStep))));
            // Later segments start at step 1 because step 0 repeats the previous segment's last
            // point; the distance check also drops any point within 0.001 of its predecessor.
            for (var step = segment == 0 ? 0 : 1; step <= steps; step++)
            {
                var t = step / (double)steps;
                var point = CatmullRom(p0, p1, p2, p3, t);
                if (path.Count == 0 || path[^1].DistanceTo(point) > 0.001)
                {
                    path.Add(point);
                }
            }
        }

        return path;
    }
    /// <summary>
    /// Uniform Catmull-Rom evaluation per coordinate. t = 0 returns p1 and t = 1 returns p2, so
    /// consecutive segments meet exactly at the control points.
    /// </summary>
    private static Point3d CatmullRom(Point3d p0, Point3d p1, Point3d p2, Point3d p3, double t)
    {
        var t2 = t * t;
        var t3 = t2 * t;
        return new Point3d(
            0.5 * (2 * p1.X + (-p0.X + p2.X) * t + (2 * p0.X - 5 * p1.X + 4 * p2.X - p3.X) * t2 + (-p0.X + 3 * p1.X - 3 * p2.X + p3.X) * t3),
            0.5 * (2 * p1.Y + (-p0.Y + p2.Y) * t + (2 * p0.Y - 5 * p1.Y + 4 * p2.Y - p3.Y) * t2 + (-p0.Y + 3 * p1.Y - 3 * p2.Y + p3.Y) * t3),
            0.5 * (2 * p1.Z + (-p0.Z + p2.Z) * t + (2 * p0.Z - 5 * p1.Z + 4 * p2.Z - p3.Z) * t2 + (-p0.Z + 3 * p1.Z - 3 * p2.Z + p3.Z) * t3));
    }

    /// <summary>
    /// Sums straight distances between consecutive points; zero or one point gives 0.
    /// </summary>
    internal static double PathLength(IReadOnlyList<Point3d> points)
    {
        var length = 0.0;
        for (var index = 1; index < points.Count; index++)
        {
            length += points[index - 1].DistanceTo(points[index]);
        }
        return length;
    }

    /// <summary>
    /// Lazily yields ring distances along the path, with spacing at 28% of the diameter but at
    /// least minimumSpacing. A path up to 1.4 spacings long gets one ring at its middle. Otherwise
    /// rings start at 0.55 spacing and stop short of the last 0.35 spacing; length 1000 with
    /// diameter 200 gives spacing 56 and 17 rings from 30.8 to 926.8.
    /// </summary>
    internal static IEnumerable<double> FlexibleRingStations(
        double pathLength,
        double diameter,
        double minimumSpacing = 35)
    {
        var spacing = Math.Max(diameter * 0.28, minimumSpacing);
        if (pathLength <= spacing * 1.4)
        {
            yield return pathLength / 2;
            yield break;
        }

        for (var distance = spacing * 0.55; distance < pathLength - spacing * 0.35; distance += spacing)
        {
            yield return distance;
        }
    }

    /// <summary>
    /// Sums segment lengths, skipping any of 0.001 or less, until the distance falls inside one,
    /// then interpolates the point and returns that segment's unit direction. A negative distance
    /// clamps to the start of the first usable segment. Past the end, the last point is returned
    /// only if the final segment is not degenerate. Otherwise it returns false, leaving the first
    /// point (or the origin) and the X axis.
    /// </summary>
    internal static bool TryPointAndTangentAtDistance(
        IReadOnlyList<Point3d> points,
        double distance,
        out Point3d point,
        out Vector3d tangent)
    {
        point = points.Count == 0 ? Point3d.Origin : points[0];
        tangent = Vector3d.XAxis;
        var travelled = 0.0;
        for (var index = 1; index < points.Count; index++)
        {
            var segment = points[index] - points[index - 1];
            var length = segment.Length;
            if (length <= 0.001)
            {
                continue;
            }
            if (travelled + length >= distance)
            {
                var parameter = Math.Min(Math.Max((distance - travelled) / length, 0), 1);
                point = points[index - 1] + segment * parameter;
                tangent = segment.GetNormal();
                return true;
            }
            travelled += length;
        }
        if (points.Count >= 2)
        {
            var lastSegment = points[^1] - points[^2];
            if (lastSegment.Length > 0.001)
            {
                point = points[^1];
                tangent = lastSegment.GetNormal();
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Tapered quadrilateral in plan with half widths startRadius and endRadius either side of the
    /// start-end line.
    /// </summary>
    private static Polyline CreateStraightOutline(Point3d start, Point3d end, double startRadius, double endRadius)
    {
        var lateral = LateralDirection(start, end);
        var outline = new Polyline();
        AddVertex(outline, 0, start + lateral * startRadius);
        AddVertex(outline, 1, end + lateral * endRadius);
        AddVertex(outline, 2, end - lateral * endRadius);
        AddVertex(outline, 3, start - lateral * startRadius);
        outline.Closed = true;
        return outline;
    }

    /// <summary>
    /// For eccentric types, shifts the end centre sideways so that one edge stays straight.
    /// AsymmetricLeft keeps the +lateral (left in plan) edge in line, and AsymmetricRight keeps the
    /// -lateral edge. With start half width 200, end 100 and left, the end shifts 100 and its left
    /// corner lands 200 out, level with the start. adjustedEnd reports the moved centre.
    /// </summary>
    private static Polyline CreateReducerOutline(Point3d start, Point3d end, double startHalfWidth, double endHalfWidth, DuctReducerType reducerType, out Point3d adjustedEnd)
    {
        var lateral = LateralDirection(start, end);
        double endLateralOffset = reducerType switch
        {
            DuctReducerType.AsymmetricLeft => startHalfWidth - endHalfWidth,
            DuctReducerType.AsymmetricRight => endHalfWidth - startHalfWidth,
            _ => 0,
        };
        adjustedEnd = end + lateral * endLateralOffset;
        var outline = new Polyline();
        AddVertex(outline, 0, start + lateral * startHalfWidth);
        AddVertex(outline, 1, adjustedEnd + lateral * endHalfWidth);
        AddVertex(outline, 2, adjustedEnd - lateral * endHalfWidth);
        AddVertex(outline, 3, start - lateral * startHalfWidth);
        outline.Closed = true;
        return outline;
    }

    /// <summary>
    /// Uses the same four corners as a constant-width straight but is left open, so the segment
    /// across the start is not drawn; both sides and the end cap remain.
    /// </summary>
    private static Polyline CreateOpenNeckOutline(Point3d start, Point3d end, double halfWidth)
    {
        var lateral = LateralDirection(start, end);
        var outline = new Polyline();
        AddVertex(outline, 0, start + lateral * halfWidth);
        AddVertex(outline, 1, end + lateral * halfWidth);
        AddVertex(outline, 2, end - lateral * halfWidth);
        AddVertex(outline, 3, start - lateral * halfWidth);
        outline.Closed = false;
        return outline;
    }

    /// <summary>
    /// outerDirection is the unit direction from Center to Start, and innerDirection is its
    /// rotation by SignedAngle, the direction to End. The outline runs along an arc at radius plus
    /// half width, straight across the end, back along an arc at radius minus half width, then
    /// across the start. The inner radius is floored at 0.001 so a tight bend never turns negative.
    /// </summary>
    private static Polyline CreateElbowOutline(double ductWidth, ElbowGeometry elbow)
    {
        var halfWidth = ductWidth / 2;
        var outerDirection = elbow.StartRadius.GetNormal();
        var innerDirection = elbow.StartRadius.RotateBy(elbow.SignedAngle, elbow.BendNormal).GetNormal();
        var outerRadius = elbow.Radius + halfWidth;
        var innerRadius = Math.Max(elbow.Radius - halfWidth, 0.001);
        var outerStart = elbow.Center + outerDirection * outerRadius;
        var outerEnd = elbow.Center + innerDirection * outerRadius;
        var innerEnd = elbow.Center + innerDirection * innerRadius;
        var innerStart = elbow.Center + outerDirection * innerRadius;

        var outline = new Polyline();
        AddVertex(outline, 0, outerStart, BulgeThrough(elbow.Center, outerStart, outerEnd));
        AddVertex(outline, 1, outerEnd, 0);
        AddVertex(outline, 2, innerEnd, BulgeThrough(elbow.Center, innerEnd, innerStart));
        AddVertex(outline, 3, innerStart, 0);
        outline.Closed = true;
        return outline;
    }

    /// <summary>
    /// Left-hand plan perpendicular of start-to-end; a vertical or zero-length axis falls back to
    /// the Y axis.
    /// </summary>
    private static Vector3d LateralDirection(Point3d start, Point3d end)
    {
        var axis = end - start;
        var lateral = new Vector3d(-axis.Y, axis.X, 0);
        if (lateral.Length <= 0.001)
        {
            return Vector3d.YAxis;
        }
        return lateral.GetNormal();
    }

    /// <summary>
    /// Drops Z; the bulge bends the segment from this vertex to the next.
    /// </summary>
    private static void AddVertex(Polyline polyline, int index, Point3d point, double bulge = 0)
        => polyline.AddVertexAt(index, new Point2d(point.X, point.Y), bulge, 0, 0);

    /// <summary>
    /// The bulge is tan of a quarter of the plan sweep from start to end about center, with the
    /// sweep normalised to (-π, π]. This takes the minor arc and gives counterclockwise arcs a
    /// positive bulge. A counterclockwise quarter turn gives tan(π/8) ≈ 0.414, and a half turn
    /// gives 1.
    /// </summary>
    private static double BulgeThrough(Point3d center, Point3d start, Point3d end)
    {
        var startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
        var endAngle = Math.Atan2(end.Y - center.Y, end.X - center.X);
        var delta = NormalizeAngle(endAngle - startAngle);
        return Math.Tan(delta / 4);
    }

    /// <summary>
    /// Returns a fixed-size bulge whose sign makes the arc bow toward the side of the chord where
    /// toward lies. A point on the left of the chord or on its line (lateral dot ≥ 0) gives
    /// -magnitude. The default 0.22 spans about 50°, and a degenerate chord or non-positive
    /// magnitude gives 0.
    /// </summary>
    private static double BulgeToward(Point3d start, Point3d end, Point3d toward, double magnitude = 0.22)
    {
        var axis = end - start;
        var lateral = new Vector3d(-axis.Y, axis.X, 0);
        if (lateral.Length <= 0.001 || magnitude <= 0)
        {
            return 0;
        }

        var signedOffset = lateral.DotProduct(toward - start) >= 0 ? 1 : -1;
        return -signedOffset * magnitude;
    }

    /// <summary>
    /// Wraps by whole turns into (-π, π]; for example, 3π/2 becomes -π/2 and -π becomes π.
    /// </summary>
    private static double NormalizeAngle(double angle)
    {
        while (angle > Math.PI)
        {
            angle -= Math.PI * 2;
        }

        while (angle <= -Math.PI)
        {
            angle += Math.PI * 2;
        }

        return angle;
    }

    /// <summary>
    /// Appends a four-vertex face record to the mesh and then registers it with the transaction;
    /// the short arguments index the mesh's own vertices.
    /// </summary>
    private static void AppendFace(PolyFaceMesh mesh, Transaction transaction, short vertex1, short vertex2, short vertex3, short vertex4)
    {
        using var face = new FaceRecord(vertex1, vertex2, vertex3, vertex4);
        ApplyDuctStyle(face);
        mesh.AppendFaceRecord(face);
        transaction.AddNewlyCreatedDBObject(face, true);
    }

    /// <summary>
    /// Fits a tangent arc into the corner. turnAngle is the interior angle between the legs (π
    /// straight, π/2 square), and corners under 10° or within 0.05 rad of straight are refused. The
    /// tangent length R / tan(turnAngle/2) sets how far back along each leg the arc ends. The
    /// centre lies off the start point along bendNormal × inbound, which points toward the turn.
    /// </summary>
    public static bool TryCreateElbowGeometry(
        LanleRel.Core.Ducts.DuctDimensions dimensions,
        Point3d previous,
        Point3d corner,
        Point3d next,
        out ElbowGeometry elbow)
    {
        elbow = default;
        var toPrevious = corner - previous;
        var toNext = next - corner;
        if (toPrevious.Length <= 0.001 || toNext.Length <= 0.001)
        {
            return false;
        }

        var inbound = toPrevious.GetNormal();
        var outbound = toNext.GetNormal();
        var bendNormal = inbound.CrossProduct(outbound);
        if (bendNormal.Length <= 0.001)
        {
            return false;
        }

        bendNormal = bendNormal.GetNormal();
        var turnAngle = Math.Acos(Clamp((-inbound).DotProduct(outbound), -1, 1));
        if (turnAngle is < 10.0 * Math.PI / 180.0 or > Math.PI - 0.05)
        {
            return false;
        }

        var ductWidth = dimensions.Shape == LanleRel.Core.Ducts.DuctShape.Rectangular ? dimensions.Width : dimensions.Diameter;
        // The radius is width times the shape's elbow ratio, floored at 1 mm converted to the
        // working database's drawing units.
        var nominalRadius = Math.Max(ductWidth * FittingDefaults.ElbowRatio(dimensions.Shape), DrawingUnitConverter.MillimetersToDrawing(HostApplicationServices.WorkingDatabase, 1));
        // Example: a square turn with nominal radius 450 and legs of 2000 and 800 allows only 336.
        // The tangent length is capped to 336, which makes the radius 336 and the sweep π/2.
        var availableLength = Math.Min(toPrevious.Length, toNext.Length) * 0.42;
        var tangentLength = nominalRadius / Math.Tan(turnAngle / 2);
        // A true swept radius cannot exceed this throat. Shorter spacing deliberately caps the fitting.
        if (tangentLength > availableLength)
        {
            tangentLength = availableLength;
        }
        if (tangentLength <= 0.001)
        {
            return false;
        }

        var radius = tangentLength * Math.Tan(turnAngle / 2);
        var startPoint = corner - inbound * tangentLength;
        var endPoint = corner + outbound * tangentLength;
        var bisector = bendNormal.CrossProduct(inbound).GetNormal();
        var center = startPoint + bisector * radius;
        var startRadius = startPoint - center;
        var endRadius = endPoint - center;
        // The signed sweep about bendNormal, which CreateElbowOutline passes to RotateBy; its size
        // is π minus the interior angle.
        var signedAngle = Math.Atan2(bendNormal.DotProduct(startRadius.CrossProduct(endRadius)), startRadius.DotProduct(endRadius));
        if (Math.Abs(signedAngle) < 0.001)
        {
            return false;
        }

        elbow = new ElbowGeometry(previous, corner, next, startPoint, endPoint, center, bendNormal, startRadius, signedAngle, radius, tangentLength);
        return true;
    }

    /// <summary>
    /// Converts the dimensions to the database's drawing units with DrawingUnitConverter.ToDrawing,
    /// then fits the arc as above.
    /// </summary>
    public static bool TryCreateElbowGeometry(
        Database database,
        LanleRel.Core.Ducts.DuctDimensions dimensions,
        Point3d previous,
        Point3d corner,
        Point3d next,
        out ElbowGeometry elbow)
        => TryCreateElbowGeometry(DrawingUnitConverter.ToDrawing(database, dimensions), previous, corner, next, out elbow);

    /// <summary>
    /// Junction (outlet centre) and outlet points of a rectangular Y branch, with the fillet
    /// radius used between the outlets.
    /// </summary>
    private readonly record struct RectangularYBranchLayout(
        Point3d OutletCenter,
        Point3d FirstOutletPoint,
        Point3d SecondOutletPoint,
        double InnerFilletRadius);

    /// <summary>
    /// A tangent arc fitted to the corner Previous-Corner-Next. The arc runs from Start to End
    /// about Center with the given Radius, turning SignedAngle about BendNormal; StartRadius points
    /// from Center to Start, and TrimDistance is how far Start and End lie back from the corner.
    /// </summary>
    public readonly partial record struct ElbowGeometry
    {
        public ElbowGeometry(
            Point3d previous,
            Point3d corner,
            Point3d next,
            Point3d start,
            Point3d end,
            Point3d center,
            Vector3d bendNormal,
            Vector3d startRadius,
            double signedAngle,
            double radius,
            double trimDistance)
        {
            Previous = previous;
            Corner = corner;
            Next = next;
            Start = start;
            End = end;
            Center = center;
            BendNormal = bendNormal;
            StartRadius = startRadius;
            SignedAngle = signedAngle;
            Radius = radius;
            TrimDistance = trimDistance;
        }

        public Point3d Previous { get; }
        public Point3d Corner { get; }
        public Point3d Next { get; }
        public Point3d Start { get; }
        public Point3d End { get; }
        public Point3d Center { get; }
        public Vector3d BendNormal { get; }
        public Vector3d StartRadius { get; }
        public double SignedAngle { get; }
        public double Radius { get; }
        public double TrimDistance { get; }

        /// <summary>
        /// Length along the centreline arc, in the units of the points.
        /// </summary>
        public double ArcLength => Math.Abs(SignedAngle) * Radius;
    }

    /// <summary>
    /// When maximum is below minimum the result is minimum, because Max is applied last.
    /// </summary>
    private static double Clamp(double value, double minimum, double maximum) =>
        Math.Max(minimum, Math.Min(maximum, value));
}
