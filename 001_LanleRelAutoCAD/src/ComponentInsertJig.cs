/*
 * Drags a block preview of a duct component around the drawing and works out where it should land
 * and at what angle. Drag repeatedly calls editor.Drag. Each sampled cursor point goes through
 * ResolveComponentPlacement, which either snaps the block onto a nearby straight duct of the same
 * service or places it freely at the cursor with the anchor offset and the manual rotation.
 * Keywords and blocked placements end one drag and start the next, while the position, rotation
 * and wall-mount flags persist on the jig between drags. TrySnapCopy reuses the same snapping
 * logic without user input, for re-seating an existing block reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LanleRel.Core.Ducts;
using AcApplication = Autodesk.AutoCAD.ApplicationServices.Application;
using DuctMetadata = LanleRel.AutoCAD.Metadata.DuctMetadata;

namespace LanleRel.AutoCAD;

internal sealed class ComponentInsertJig : EntityJig
{
    private readonly ComponentInsertionAnchor anchor;
    private readonly Editor editor;
    private readonly ComponentProperties properties;
    /// <summary>
    /// Drawing units per millimetre for the target database; every millimetre size from properties
    /// or duct metadata goes through Model before it is compared with drawing coordinates.
    /// </summary>
    private readonly double unitScale;
    /// <summary>
    /// Vector in drawing units from the cursor to the block insertion point at zero rotation. It is
    /// rotated by the current angle before use.
    /// </summary>
    private readonly Vector3d anchorOffset;
    /// <summary>
    /// All straight ducts read from the drawing when the component needs duct attachment, otherwise
    /// empty. Blocked-placement checks use this full list, so they can report ducts of other
    /// services.
    /// </summary>
    private readonly IReadOnlyList<DuctMetadata> attachmentDucts;
    /// <summary>
    /// Subset of attachmentDucts whose service matches the component's after
    /// DuctLayerStyle.NormalizeName, compared case-insensitively; only these are snap targets.
    /// </summary>
    private readonly IReadOnlyList<DuctMetadata> straightDucts;
    private readonly IReadOnlyList<DuctMetadata> incompatibleDucts;
    /// <summary>
    /// Last raw cursor point from Sampler, kept so a rotation keyword can re-resolve the placement
    /// without new input.
    /// </summary>
    private Point3d position = Point3d.Origin;
    /// <summary>
    /// Resolved insertion point written to the preview and returned, which differs from the cursor
    /// once an anchor offset or duct snap applies.
    /// </summary>
    private Point3d componentPosition = Point3d.Origin;
    private double rotation;
    /// <summary>
    /// User-chosen angle in radians, kept within [0, 2π). It applies only when no duct snap
    /// supplies its own rotation.
    /// </summary>
    private double manualRotation;
    /// <summary>
    /// False until the first sample and again after a rotation keyword, so the next Sampler call is
    /// never swallowed as NoChange.
    /// </summary>
    private bool hasPosition;
    private bool blockedPlacement;
    private bool wallMountedDamper;
    /// <summary>
    /// Set by Sampler when the user types a keyword and cleared by Drag before each drag; a
    /// non-blank value tells Drag to rotate and drag again.
    /// </summary>
    private string keyword;
    private string blockedPlacementMessage = string.Empty;

    private ComponentInsertJig(
        BlockReference preview,
        Editor editor,
        Database database,
        ComponentInsertionAnchor anchor,
        ComponentSketchBounds physicalBounds,
        ComponentProperties properties,
        IReadOnlyList<DuctMetadata> cachedDucts = null) : base(preview)
    {
        this.editor = editor;
        this.anchor = anchor;
        this.properties = properties;
        unitScale = DrawingUnitConverter.Scale(database);
        // Offset is computed in component millimetres and then scaled, so it matches drawing
        // coordinates.
        anchorOffset = CalculateAnchorOffset(anchor, physicalBounds) * unitScale;
        // A caller-supplied duct list (as from TrySnapCopy) wins over reading the database;
        // components that need no attachment never scan the drawing.
        attachmentDucts = RequiresDuctAttachment(properties)
            ? cachedDucts ?? ReadStraightDucts(database)
            : Array.Empty<DuctMetadata>();
        straightDucts = attachmentDucts.Where(duct =>
            string.Equals(DuctLayerStyle.NormalizeName(duct.Service), DuctLayerStyle.NormalizeName(properties.Service), StringComparison.OrdinalIgnoreCase)).ToArray();
        incompatibleDucts = attachmentDucts.Where(duct => !(
            string.Equals(DuctLayerStyle.NormalizeName(duct.Service), DuctLayerStyle.NormalizeName(properties.Service), StringComparison.OrdinalIgnoreCase))).ToArray();
    }

    /// <summary>
    /// Each editor.Drag call ends on a keyword, a pick, or a cancel. A keyword rotates the preview
    /// and restarts the drag. A pick that lands in a blocked spot prints the reason and restarts.
    /// Any other outcome leaves the loop, and the result carries the last resolved position,
    /// rotation and wall-mount flag whatever the status.
    /// </summary>
    public static ComponentInsertResult Drag(
        Editor editor,
        Database database,
        BlockReference preview,
        ComponentInsertionAnchor anchor,
        ComponentSketchBounds physicalBounds,
        ComponentProperties properties)
    {
        ComponentInsertJig jig = new ComponentInsertJig(preview, editor, database, anchor, physicalBounds, properties);
        PromptResult result;
        while (true)
        {
            jig.keyword = null;
            result = editor.Drag(jig);
            if (!string.IsNullOrWhiteSpace(jig.keyword))
            {
                jig.ApplyRotationKeyword(jig.keyword);
                continue;
            }
            // Exits on cancel or error, or on an OK pick that is not blocked; only an OK pick on a
            // blocked spot falls through to the message and another drag.
            if (result.Status != PromptStatus.OK || !jig.blockedPlacement)
            {
                break;
            }
            CadConsole.WriteLine(jig.blockedPlacementMessage);
        }
        return new ComponentInsertResult(result.Status, jig.componentPosition, jig.rotation, jig.wallMountedDamper);
    }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        // The rotation keywords appear in the prompt text and in the keyword list only for
        // components that support manual rotation, so the two always agree.
        string keywords = ComponentLibrary.SupportsManualRotation(properties)
            ? " or [RightRotate/LeftRotate]"
            : string.Empty;
        JigPromptPointOptions options = new JigPromptPointOptions(
            "\nComponent insertion point (" + AnchorName(anchor) + ")" + keywords + " <Esc to finish>: ")
        {
            UserInputControls = UserInputControls.GovernedByOrthoMode
                | UserInputControls.Accept3dCoordinates
                | UserInputControls.GovernedByUCSDetect
        };
        if (ComponentLibrary.SupportsManualRotation(properties))
        {
            options.Keywords.Add("RightRotate");
            options.Keywords.Add("LeftRotate");
        }

        PromptPointResult result = prompts.AcquirePoint(options);
        if (result.Status == PromptStatus.Keyword)
        {
            // Returning Cancel ends this drag so Drag can read the stored keyword, apply the
            // rotation and start a new drag.
            keyword = result.StringResult;
            return SamplerStatus.Cancel;
        }
        if (result.Status != PromptStatus.OK)
        {
            return SamplerStatus.Cancel;
        }
        // Movements under 0.001 drawing units count as no change, which skips re-resolving and
        // redrawing for a stationary cursor.
        if (hasPosition && result.Value.DistanceTo(position) < 0.001)
        {
            return SamplerStatus.NoChange;
        }

        position = result.Value;
        ResolveComponentPlacement(result.Value);
        hasPosition = true;
        return SamplerStatus.OK;
    }

    /// <summary>
    /// Copies the state computed in Sampler onto the preview block; Sampler must have run first for
    /// the values to be current.
    /// </summary>
    protected override bool Update()
    {
        BlockReference reference = (BlockReference)Entity;
        reference.Position = componentPosition;
        reference.Rotation = rotation;
        return true;
    }

    /// <summary>
    /// Every call clears the blocked and wall-mount flags first, so no stale state survives from
    /// the previous point. A successful duct snap returns early, skipping the block check.
    /// Otherwise the point is placed freely: with a Top anchor at MaxY 50, unitScale 1 and a manual
    /// rotation of π/2, the offset (0,-50) rotates to (50,0) and is added to the cursor.
    /// Blocked-placement detection runs only on that free path.
    /// </summary>
    private void ResolveComponentPlacement(Point3d cursorPoint)
    { blockedPlacement = false; blockedPlacementMessage = string.Empty; wallMountedDamper = false; if (RequiresDuctAttachment(properties) && TryResolveDuctAttachment(editor, cursorPoint, out Point3d attachedPosition, out double attachedRotation)) { componentPosition = attachedPosition; rotation = attachedRotation; return; } rotation = manualRotation; componentPosition = cursorPoint + RotateVector(anchorOffset, manualRotation); blockedPlacement = TryGetBlockedPlacementMessage(cursorPoint, out blockedPlacementMessage); }
    /// <summary>
    /// R turns the component a quarter turn clockwise and L a quarter turn counterclockwise; any
    /// other keyword leaves the angle unchanged but still re-resolves.
    /// </summary>
    private void ApplyRotationKeyword(string value)
    {
        if (value.StartsWith("R", StringComparison.OrdinalIgnoreCase))
        {
            manualRotation -= Math.PI / 2d;
        }
        else if (value.StartsWith("L", StringComparison.OrdinalIgnoreCase))
        {
            manualRotation += Math.PI / 2d;
        }
        manualRotation = NormalizeRotation(manualRotation);
        ResolveComponentPlacement(position);
        // Written straight to the preview because the jig is not sampling at this moment; clearing
        // hasPosition then makes the next sample redraw even if the cursor has not moved.
        BlockReference reference = (BlockReference)Entity;
        reference.Position = componentPosition;
        reference.Rotation = rotation;
        hasPosition = false;
    }

    /// <summary>
    /// Picks a snap strategy by component kind. Dampers and accessories use their own searches and
    /// add the anchor offset at the snapped angle, except for wall-mounted dampers, which are
    /// already placed off the wall. Round jet nozzles and wall-mounted terminals try duct ends
    /// first and then fall back to the side-wall search in the loop below. Other kinds reaching
    /// here use only that loop.
    /// </summary>
    private bool TryResolveDuctAttachment(Editor editor, Point3d pickedPoint, out Point3d attachedPosition, out double attachedRotation)
    {
        attachedPosition = pickedPoint;
        attachedRotation = 0d;
        bool found = false;
        double bestDistance = double.MaxValue;
        double pickTolerance = ModelPickTolerance(editor);
        if (ComponentLibrary.IsDamper(properties))
        {
            bool damperFound = TryResolveDamperAttachment(pickedPoint, pickTolerance, out attachedPosition, out attachedRotation);
            if (damperFound && !wallMountedDamper)
            {
                attachedPosition = attachedPosition + RotateVector(anchorOffset, attachedRotation);
            }
            return damperFound;
        }
        if (ComponentLibrary.IsAccessory(properties))
        {
            bool accessoryFound = TryResolveInlineComponentAttachment(pickedPoint, pickTolerance, out attachedPosition, out attachedRotation);
            if (accessoryFound)
            {
                attachedPosition = attachedPosition + RotateVector(anchorOffset, attachedRotation);
            }
            return accessoryFound;
        }
        if (ComponentLibrary.IsRoundJetNozzle(properties) || ComponentLibrary.IsWallMountedTerminal(properties))
        {
            if (TryResolveTerminalEndpoint(pickedPoint, pickTolerance, out attachedPosition, out attachedRotation))
            {
                return true;
            }
        }
        // Side-wall search over matching ducts, in plan only. Each duct's tolerance is the larger
        // of the view pick tolerance and 8% of its half-size. The duct whose wall is nearest the
        // pick wins, and ties keep the earlier duct.
        foreach (DuctMetadata duct in straightDucts)
        {
            if (!ComponentLibrary.IsCompatibleWithDuctShape(properties, duct.Shape) || !HasMatchingDuctDimensions(duct))
            {
                continue;
            }
            Vector3d axis = new Vector3d(duct.End.X - duct.Start.X, duct.End.Y - duct.Start.Y, 0d);
            double axisLength = axis.Length;
            if (axisLength <= 0.001)
            {
                continue;
            }

            Vector3d direction = axis.GetNormal();
            Vector3d across = new Vector3d(-direction.Y, direction.X, 0d);
            Vector3d pickedVector = new Vector3d(pickedPoint.X - duct.Start.X, pickedPoint.Y - duct.Start.Y, 0d);
            double along = pickedVector.DotProduct(direction);
            double clampedAlong = Math.Max(0d, Math.Min(axisLength, along));
            Point3d axisPoint = duct.Start + direction * clampedAlong;
            // Signed perpendicular distance from the axis in plan; its sign chooses which side
            // wall the component goes on.
            double offset = new Vector3d(
                pickedPoint.X - axisPoint.X,
                pickedPoint.Y - axisPoint.Y,
                0d).DotProduct(across);
            // Rectangular ducts use half their width, since the plan view shows the width across
            // the run.
            double radius = duct.Shape == DuctShape.Rectangular
                ? Model(duct.Width) / 2d
                : Model(duct.Diameter) / 2d;
            double tolerance = Math.Max(pickTolerance, radius * 0.08);
            if (along < -tolerance || along > axisLength + tolerance || Math.Abs(offset) > radius + tolerance)
            {
                continue;
            }

            // Distance from the pick to the wall line rather than to the axis, so a pick right on
            // a wall scores zero.
            double score = Math.Abs(Math.Abs(offset) - radius);
            if (found && score >= bestDistance)
            {
                continue;
            }

            // Keeps the component's collar, at least 10 mm wide, fully on the duct. With width 200
            // mm and unitScale 1, a 1000-long duct picked at 50 inserts at 100; a duct only 150
            // long puts it at its midpoint, 75.
            double collarHalfWidth = Model(Math.Max(10d, properties.Width)) / 2d;
            double insertAlong = axisLength > collarHalfWidth * 2d
                ? Math.Max(collarHalfWidth, Math.Min(axisLength - collarHalfWidth, along))
                : axisLength / 2d;
            double acrossSign = offset < 0d ? -1d : 1d;
            Vector3d outward = across * acrossSign;
            Point3d wallPoint = duct.Start + direction * insertAlong + outward * radius;
            double attachedAxisRotation = Math.Atan2(direction.Y, direction.X);
            found = true;
            bestDistance = score;
            if (ComponentLibrary.IsWallMountedDamper(properties))
            {
                // Body length is the governing width (the larger of width and height for circular
                // shapes, at least 10 mm) divided by 2.66. The damper is pushed out by half of it
                // so it sits outside the wall, and it is rotated to face outward.
                double damperBodyLength = Model(Math.Max(10d, ComponentLibrary.NormalizeShape(properties.Shape) == "Circular" ? Math.Max(properties.Width, properties.Height) : properties.Width)) / 2.66;
                double damperOffset = damperBodyLength / 2d;
                attachedPosition = wallPoint + outward * damperOffset;
                attachedRotation = Math.Atan2(outward.Y, outward.X);
            }
            else if (ComponentLibrary.IsRoundJetNozzle(properties))
            {
                attachedPosition = wallPoint;
                // Adding π when the pick is on the negative side flips the component so it faces
                // away from the duct on that wall.
                attachedRotation = acrossSign > 0d ? attachedAxisRotation : attachedAxisRotation + Math.PI;
            }
            else
            {
                // Wall terminals stand off the wall by the grille neck length plus 7.5 mm.
                double neckOffset = Model(FittingDefaults.GrilleNeckLength + 7.5d);
                attachedPosition = wallPoint + outward * neckOffset;
                attachedRotation = acrossSign > 0d ? attachedAxisRotation : attachedAxisRotation + Math.PI;
            }
        }
        return found;
    }

    /// <summary>
    /// A damper either sits inline on the axis or is mounted on a wall, depending on which is
    /// closer to the pick. For the inline case, picks within endThreshold of an end snap to that
    /// end. With axis length 900, a pick tolerance of 12 and unitScale 1, the threshold is min(300,
    /// max(30, 18)) = 30, so a pick at along 20 inserts at 0. The wall-mount flag is taken from the
    /// winning duct only.
    /// </summary>
    private bool TryResolveDamperAttachment(Point3d pickedPoint, double pickTolerance, out Point3d attachedPosition, out double attachedRotation)
    {
        attachedPosition = pickedPoint;
        attachedRotation = 0d;
        bool found = false;
        double bestScore = double.MaxValue;
        bool bestWallGeometry = false;
        foreach (DuctMetadata duct in straightDucts)
        {
            if (!ComponentLibrary.IsCompatibleWithDuctShape(properties, duct.Shape) || !HasMatchingDuctDimensions(duct))
            {
                continue;
            }
            Vector3d axis = new Vector3d(duct.End.X - duct.Start.X, duct.End.Y - duct.Start.Y, 0d);
            double axisLength = axis.Length;
            if (axisLength <= 0.001)
            {
                continue;
            }
            Vector3d direction = axis.GetNormal();
            Vector3d across = new Vector3d(-direction.Y, direction.X, 0d);
            Vector3d pickedVector = new Vector3d(pickedPoint.X - duct.Start.X, pickedPoint.Y - duct.Start.Y, 0d);
            double along = pickedVector.DotProduct(direction);
            double clampedAlong = Math.Max(0d, Math.Min(axisLength, along));
            double offset = pickedVector.DotProduct(across);
            double radius = duct.Shape == DuctShape.Rectangular
                ? Model(duct.Width) / 2d
                : Model(duct.Diameter) / 2d;
            double tolerance = Math.Max(pickTolerance, radius * 0.08);
            if (along < -tolerance || along > axisLength + tolerance || Math.Abs(offset) > radius + tolerance)
            {
                continue;
            }
            double axisDistance = Math.Abs(offset);
            double wallDistance = Math.Abs(Math.Abs(offset) - radius);
            // Closer to the wall than to the axis means wall mounting, so picks in the outer half
            // of the duct width choose the wall.
            bool wallGeometry = wallDistance < axisDistance;
            double score = Math.Min(wallDistance, axisDistance);
            if (found && score >= bestScore)
            {
                continue;
            }
            found = true;
            bestScore = score;
            bestWallGeometry = wallGeometry;
            if (!wallGeometry)
            {
                double endThreshold = Math.Min(axisLength / 3d, Math.Max(Model(30d), pickTolerance * 1.5));
                double insertAlong = clampedAlong;
                if (insertAlong <= endThreshold)
                {
                    insertAlong = 0d;
                }
                else if (axisLength - insertAlong <= endThreshold)
                {
                    insertAlong = axisLength;
                }
                attachedPosition = duct.Start + direction * insertAlong;
                attachedRotation = DuctEntityWriter.ReadableTextRotation(Math.Atan2(direction.Y, direction.X));
                continue;
            }
            double damperBodyLength = Model(Math.Max(10d, ComponentLibrary.NormalizeShape(properties.Shape) == "Circular" ? Math.Max(properties.Width, properties.Height) : properties.Width)) / 2.66;
            double damperOffset = damperBodyLength / 2d;
            double wallCollarHalf = Model(Math.Max(10d, properties.Width)) / 2d;
            double wallAlong = axisLength > wallCollarHalf * 2d
                ? Math.Max(wallCollarHalf, Math.Min(axisLength - wallCollarHalf, along))
                : axisLength / 2d;
            double wallAcrossSign = offset < 0d ? -1d : 1d;
            Vector3d wallOutward = across * wallAcrossSign;
            Point3d wallPoint = duct.Start + direction * wallAlong + wallOutward * radius;
            attachedPosition = wallPoint + wallOutward * damperOffset;
            attachedRotation = Math.Atan2(wallOutward.Y, wallOutward.X);
        }
        wallMountedDamper = found && bestWallGeometry;
        return found;
    }

    /// <summary>
    /// Explains why a free placement over a duct is refused. It uses all read ducts, including
    /// other services, and checks only the one whose clamped plan axis is nearest among those the
    /// cursor is near. Service is checked first, then shape, then dimensions. No duct nearby means
    /// free placement is allowed.
    /// </summary>
    private bool TryGetBlockedPlacementMessage(Point3d cursorPoint, out string message)
    {
        message = string.Empty;
        if (!RequiresDuctAttachment(properties) || attachmentDucts.Count == 0)
        {
            return false;
        }
        double tolerance = ModelPickTolerance(editor);
        DuctMetadata? nearest = attachmentDucts.Where(item => IsPointNearDuct(cursorPoint, item, tolerance))
            .OrderBy(item => DistanceToDuctAxis(cursorPoint, item)).Select(item => (DuctMetadata?)item).FirstOrDefault();
        if (nearest is not DuctMetadata duct)
        {
            return false;
        }
        if (!string.Equals(DuctLayerStyle.NormalizeName(duct.Service), DuctLayerStyle.NormalizeName(properties.Service), StringComparison.OrdinalIgnoreCase))
        {
            message = "Cannot attach this component to a different air system. Select a matching duct.";
            return true;
        }
        if (!ComponentLibrary.IsCompatibleWithDuctShape(properties, duct.Shape))
        {
            message = "The component shape does not match the selected duct.";
            return true;
        }
        if (!HasMatchingDuctDimensions(duct))
        {
            message = "The component dimensions do not match the selected duct. Set matching dimensions first.";
            return true;
        }
        return false;
    }


    /// <summary>
    /// Duct sizes and component properties are compared in raw millimetres, without unit scaling,
    /// within 0.01. Wall-mounted terminals accept any size. A nozzle only has to fit: 160 on a
    /// 400x200 rectangular duct passes because 160 ≤ 200.01. Circular ducts need the larger
    /// component side to equal the diameter, and rectangular ones need both width and height to
    /// match.
    /// </summary>
    private bool HasMatchingDuctDimensions(DuctMetadata duct)
    {
        if (ComponentLibrary.IsWallMountedTerminal(properties))
        {
            return true;
        }
        if (ComponentLibrary.IsRoundJetNozzle(properties))
        {
            double nozzleDiameter = Math.Max(properties.Width, properties.Height);
            double ductDiameter = duct.Shape == DuctShape.Rectangular ? duct.Height : duct.Diameter;
            return nozzleDiameter <= ductDiameter + 0.01d;
        }
        return duct.Shape == DuctShape.Circular
            ? Math.Abs(Math.Max(properties.Width, properties.Height) - duct.Diameter) <= 0.01d
            : Math.Abs(properties.Width - duct.Width) <= 0.01d
                && Math.Abs(properties.Height - duct.Height) <= 0.01d;
    }

    /// <summary>
    /// Uses full 3D vectors for the along test, but a plan distance from the clamped axis point for
    /// the radial test; zero-length ducts never count as near.
    /// </summary>
    private bool IsPointNearDuct(Point3d point, DuctMetadata duct, double tolerance)
    {
        Vector3d axis = duct.End - duct.Start;
        if (axis.Length <= 0.001)
        {
            return false;
        }
        Vector3d direction = axis.GetNormal();
        double alongDistance = (point - duct.Start).DotProduct(direction);
        double radius = Model(duct.Shape == DuctShape.Rectangular ? duct.Width : duct.Diameter) / 2d;
        return alongDistance >= -tolerance && alongDistance <= axis.Length + tolerance && DistanceToDuctAxis(point, duct) <= radius + tolerance;
    }

    /// <summary>
    /// Returns double.MaxValue for degenerate ducts so they sort last in the nearest-duct ordering.
    /// </summary>
    private static double DistanceToDuctAxis(Point3d point, DuctMetadata duct)
    {
        Vector3d axis = duct.End - duct.Start;
        if (axis.Length <= 0.001)
        {
            return double.MaxValue;
        }
        Vector3d direction = axis.GetNormal();
        double alongDistance = Math.Max(0d, Math.Min(axis.Length, (point - duct.Start).DotProduct(direction)));
        return PlanDistance(point, duct.Start + direction * alongDistance);
    }

    /// <summary>
    /// Inline snapping for accessories, and for dampers when copying: the duct whose axis is
    /// closest in plan to the pick wins. The insertion point lies on the axis and snaps to an end
    /// within endThreshold, as in the damper search.
    /// </summary>
    private bool TryResolveInlineComponentAttachment(Point3d pickedPoint, double pickTolerance, out Point3d attachedPosition, out double attachedRotation)
    {
        attachedPosition = pickedPoint;
        attachedRotation = 0d;
        bool found = false;
        double bestDistance = double.MaxValue;
        foreach (DuctMetadata duct in straightDucts)
        {
            if (!ComponentLibrary.IsCompatibleWithDuctShape(properties, duct.Shape) || !HasMatchingDuctDimensions(duct))
            {
                continue;
            }
            Vector3d axis = new Vector3d(duct.End.X - duct.Start.X, duct.End.Y - duct.Start.Y, 0d);
            double axisLength = axis.Length;
            if (axisLength <= 0.001)
            {
                continue;
            }
            Vector3d direction = axis.GetNormal();
            Vector3d across = new Vector3d(-direction.Y, direction.X, 0d);
            Vector3d pickedVector = new Vector3d(pickedPoint.X - duct.Start.X, pickedPoint.Y - duct.Start.Y, 0d);
            double along = pickedVector.DotProduct(direction);
            double clampedAlong = Math.Max(0d, Math.Min(axisLength, along));
            Point3d axisPoint = duct.Start + direction * clampedAlong;
            double offset = pickedVector.DotProduct(across);
            double radius = duct.Shape == DuctShape.Rectangular
                ? Model(duct.Width) / 2d
                : Model(duct.Diameter) / 2d;
            double tolerance = Math.Max(pickTolerance, radius * 0.08);
            if (along < -tolerance || along > axisLength + tolerance || Math.Abs(offset) > radius + tolerance)
            {
                continue;
            }

            double planDistance = PlanDistance(pickedPoint, axisPoint);
            if (found && planDistance >= bestDistance)
            {
                continue;
            }

            double endThreshold = Math.Min(axisLength / 3d, Math.Max(Model(30d), pickTolerance * 1.5));
            double insertAlong = clampedAlong;
            if (insertAlong <= endThreshold)
            {
                insertAlong = 0d;
            }
            else if (axisLength - insertAlong <= endThreshold)
            {
                insertAlong = axisLength;
            }

            found = true;
            bestDistance = planDistance;
            attachedPosition = duct.Start + direction * insertAlong;
            attachedRotation = DuctEntityWriter.ReadableTextRotation(Math.Atan2(direction.Y, direction.X));
        }
        return found;
    }

    /// <summary>
    /// Looks only at duct ends, with outward pointing away from the run, so the start end uses the
    /// reversed direction. An end is eligible within the larger of twice the pick tolerance or 35%
    /// of that end's half-size, and the closest eligible end wins.
    /// </summary>
    private bool TryResolveTerminalEndpoint(Point3d pickedPoint, double pickTolerance, out Point3d attachedPosition, out double attachedRotation)
    {
        attachedPosition = pickedPoint;
        attachedRotation = 0d;
        bool found = false;
        double bestDistance = double.MaxValue;
        Point3d bestPosition = pickedPoint;
        double bestRotation = 0d;
        void ConsiderEndpoint(Point3d endpoint, Vector3d outward, double halfWidth)
        {
            double distance = PlanDistance(pickedPoint, endpoint);
            double maximumDistance = Math.Max(pickTolerance * 2d, halfWidth * 0.35d);
            if (distance > maximumDistance || (found && distance >= bestDistance))
            {
                return;
            }
            found = true;
            bestDistance = distance;
            bestPosition = ComponentLibrary.IsWallMountedTerminal(properties)
                ? endpoint + outward * Model(FittingDefaults.GrilleNeckLength + 7.5)
                : endpoint;
            // Subtracting a quarter turn aligns the block with the outward direction: an outward
            // direction along +X (angle 0) gives a rotation of -π/2.
            bestRotation = Math.Atan2(outward.Y, outward.X) - (Math.PI / 2d);
        }
        foreach (DuctMetadata duct in straightDucts)
        {
            if (!ComponentLibrary.IsCompatibleWithDuctShape(properties, duct.Shape) || !HasMatchingDuctDimensions(duct))
            {
                continue;
            }
            Vector3d axis = new Vector3d(duct.End.X - duct.Start.X, duct.End.Y - duct.Start.Y, 0d);
            if (axis.Length <= 0.001)
            {
                continue;
            }
            Vector3d direction = axis.GetNormal();
            double startWidth = duct.Shape == DuctShape.Rectangular ? Model(duct.Width) / 2d : Model(duct.Diameter) / 2d;
            // End size comes from EndWidth or EndDiameter, so each end uses its own dimension.
            double endWidth = duct.Shape == DuctShape.Rectangular ? Model(duct.EndWidth) / 2d : Model(duct.EndDiameter) / 2d;
            ConsiderEndpoint(duct.Start, -direction, startWidth);
            ConsiderEndpoint(duct.End, direction, endWidth);
        }
        if (found)
        {
            attachedPosition = bestPosition;
            attachedRotation = bestRotation;
        }
        return found;
    }

    /// <summary>
    /// Only these four kinds snap to ducts, read duct data in the constructor, or can have their
    /// placement blocked.
    /// </summary>
    private static bool RequiresDuctAttachment(ComponentProperties properties)
    {
        return ComponentLibrary.IsDamper(properties)
            || ComponentLibrary.IsAccessory(properties)
            || ComponentLibrary.IsWallMountedTerminal(properties)
            || ComponentLibrary.IsRoundJetNozzle(properties);
    }

    private double Model(double millimeters)
    {
        return millimeters * unitScale;
    }

    /// <summary>
    /// Re-seats an existing block without user input. The jig is built with a Center anchor and
    /// default bounds, so the anchor offset is zero. Non-wall dampers use inline snapping only.
    /// Other attachable kinds first try the block's position and then, if given, the neck point.
    /// Airflow terminals project onto the nearest same-service duct axis from the supplied list.
    /// Every failure returns false with the original position and rotation.
    /// </summary>
    internal static bool TrySnapCopy(Editor editor, Database database, BlockReference reference,
        ComponentProperties properties, IReadOnlyList<DuctMetadata> ducts,
        Point3d? neck, out Point3d snappedPosition, out double snappedRotation)
    {
        ComponentInsertJig jig = new(reference, editor, database,
            ComponentInsertionAnchor.Center, default, properties, ducts);
        if (ComponentLibrary.IsDamper(properties) && !ComponentLibrary.IsWallMountedDamper(properties))
            return jig.TryResolveInlineComponentAttachment(reference.Position,
                ModelPickTolerance(editor), out snappedPosition, out snappedRotation);
        if (RequiresDuctAttachment(properties))
        {
            if (jig.TryResolveDuctAttachment(editor, reference.Position, out snappedPosition, out snappedRotation))
                return true;
            if (neck.HasValue && jig.TryResolveDuctAttachment(editor, neck.Value,
                out snappedPosition, out snappedRotation))
                return true;
        }
        else if (ComponentLibrary.IsAirflowTerminal(properties))
        {
            double tolerance = ModelPickTolerance(editor), best = double.MaxValue;
            snappedPosition = reference.Position;
            snappedRotation = reference.Rotation;
            foreach (DuctMetadata duct in ducts)
            {
                // Service names are compared after the normalization used elsewhere in this file.
                if (!string.Equals(DuctLayerStyle.NormalizeName(duct.Service), DuctLayerStyle.NormalizeName(properties.Service), StringComparison.OrdinalIgnoreCase))
                    continue;
                Vector3d axis = duct.End - duct.Start;
                if (axis.Length < .001)
                    continue;
                Vector3d direction = axis.GetNormal();
                // Unlike the jig searches, this projection is 3D and drops points beyond either
                // end rather than clamping them.
                double along = (reference.Position - duct.Start).DotProduct(direction);
                if (along < 0 || along > axis.Length)
                    continue;
                Point3d point = duct.Start + direction * along;
                double distance = point.DistanceTo(reference.Position);
                double radius = jig.Model(duct.Shape == DuctShape.Rectangular ? duct.Width : duct.Diameter) / 2;
                if (distance > radius + tolerance || distance >= best)
                    continue;
                best = distance;
                snappedPosition = point;
                snappedRotation = Math.Atan2(direction.Y, direction.X);
            }
            // The best distance stays at MaxValue only when no duct qualified, so this doubles as
            // the found flag.
            return best < double.MaxValue;
        }
        snappedPosition = reference.Position;
        snappedRotation = reference.Rotation;
        return false;
    }

    /// <summary>
    /// Collects metadata for every non-erased entity whose duct metadata reads successfully and
    /// whose ComponentKind is Straight, ignoring case; the result may be empty.
    /// </summary>
    internal static IReadOnlyList<DuctMetadata> ReadStraightDucts(Database database)
    {
        List<DuctMetadata> ducts = new();
        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in DuctQuery.Candidates(database, transaction, false))
            {
                if (id.IsErased || transaction.GetObject(id, OpenMode.ForRead, false) is not Entity entity ||
                    !Metadata.TryRead(entity, out DuctMetadata duct) || !string.Equals(duct.ComponentKind, "Straight", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                ducts.Add(duct);
            }
            transaction.Commit();
            return ducts;
        }
    }

    /// <summary>
    /// Pick tolerance is 0.4% of the current view height, with a floor of 1e-6; a 5000-unit-high
    /// view gives 20. If reading the view throws, it falls back to 10 mm in the working database's
    /// units.
    /// </summary>
    private static double ModelPickTolerance(Editor editor)
    {
        try
        {
            using ViewTableRecord view = editor.GetCurrentView();
            return Math.Max(1e-6, view.Height * 0.004d);
        }
        catch
        {
            return DrawingUnitConverter.MillimetersToDrawing(HostApplicationServices.WorkingDatabase, 10d);
        }
    }

    /// <summary>
    /// Standard counterclockwise rotation in the XY plane; Z passes through unchanged.
    /// </summary>
    private static Vector3d RotateVector(Vector3d vector, double angle)
    {
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        return new Vector3d(vector.X * cos - vector.Y * sin, vector.X * sin + vector.Y * cos, vector.Z);
    }

    /// <summary>
    /// Maps any angle into [0, 2π): -π/2 becomes 3π/2, because C# % keeps the dividend's sign.
    /// </summary>
    private static double NormalizeRotation(double angle)
    {
        const double fullTurn = Math.PI * 2d;
        angle %= fullTurn;
        return angle < 0d ? angle + fullTurn : angle;
    }

    /// <summary>
    /// Ignores Z, so ducts and picks at different elevations compare by their plan positions.
    /// </summary>
    private static double PlanDistance(Point3d first, Point3d second)
    {
        double dx = first.X - second.X;
        double dy = first.Y - second.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>
    /// Negates the chosen bound so that, before rotation, that bound rather than the block origin
    /// lands on the cursor: a Right anchor with MaxX 120 gives (-120, 0, 0). Unlisted anchors
    /// behave like Center.
    /// </summary>
    private static Vector3d CalculateAnchorOffset(ComponentInsertionAnchor anchor, ComponentSketchBounds physicalBounds)
    {
        if (anchor == ComponentInsertionAnchor.Center)
        {
            return new Vector3d(0d, 0d, 0d);
        }

        Vector3d anchorPoint = anchor switch
        {
            ComponentInsertionAnchor.Top => new Vector3d(0d, physicalBounds.MaxY, 0d),
            ComponentInsertionAnchor.Right => new Vector3d(physicalBounds.MaxX, 0d, 0d),
            ComponentInsertionAnchor.Bottom => new Vector3d(0d, physicalBounds.MinY, 0d),
            ComponentInsertionAnchor.Left => new Vector3d(physicalBounds.MinX, 0d, 0d),
            _ => new Vector3d(0d, 0d, 0d)
        };
        return -anchorPoint;
    }

    /// <summary>
    /// Label shown in the insertion prompt; unknown anchors display as Center, matching their zero
    /// offset.
    /// </summary>
    private static string AnchorName(ComponentInsertionAnchor anchor)
    {
        return anchor switch
        {
            ComponentInsertionAnchor.Top => "Top",
            ComponentInsertionAnchor.Right => "Right",
            ComponentInsertionAnchor.Bottom => "Bottom",
            ComponentInsertionAnchor.Left => "Left",
            _ => "Center"
        };
    }
}
