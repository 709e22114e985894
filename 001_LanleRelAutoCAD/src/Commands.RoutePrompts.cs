/*
 * Runs the interactive prompts that draw duct routes in the drawing. It turns one-letter keyword
 * shortcuts into changes of the static DuctDefaults and picks which shortcuts each duct shape
 * offers. It also collects start, direction and elbow points and places Y/T branch fittings.
 * PromptRoute writes straights from point to point, and when a corner forms it erases the previous
 * straight and rewrites it shortened, followed by an elbow fitting. PromptFlexibleRoute gathers
 * flex points and handles shape change, dimensions and undo. It writes a neck at the start when
 * the start resolves onto a duct or component, and ends early with a connecting neck when a pick
 * resolves onto another one. DuctDefaults is the shared state: prompts read it to rebuild
 * dimensions, shortcuts and start resolution write it, and DrawingSettingsStore loads it from and
 * saves it to the drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;
public sealed partial class Commands
{
    /// <summary>
    /// Expects a keyword already reduced by NormalizeDrawKeyword. "T" selects Tee and "N" selects
    /// Saddle. Any other keyword returns false and changes nothing, so callers can try other
    /// shortcut handlers next.
    /// </summary>
    private static bool TrySetBranchShortcut(Database database, string keyword, ref AutoBranchStart? autoBranchStart)
    {
        var branchType = keyword switch
        {
            "T" => DuctBranchType.Tee,
            "N" => DuctBranchType.Saddle,
            _ => default(DuctBranchType?)
        };
        if (branchType == null)
        {
            return false;
        }

        // The global default changes even when no auto-branch start is pending, so later branches
        // use the new type as well.
        DuctDefaults.BranchType = branchType.Value;
        if (autoBranchStart != null)
        {
            // autoBranchStart is a nullable struct, so a changed copy is built with `with` and
            // stored back through the ref parameter so the caller sees the new branch type.
            var autoBranchValue = autoBranchStart.Value;
            autoBranchValue = autoBranchValue with { BranchType = branchType.Value };
            autoBranchStart = autoBranchValue;
        }

        // Saving and ribbon sync come after DuctDefaults is updated, because both read the new
        // value from it.
        DrawingSettingsStore.SaveDefaults(database);
        DuctRibbon.SyncFromDefaults();
        CadConsole.WriteLine($"Branch type set to {SideBranchName(branchType.Value)}.");
        return true;
    }

    private static string ReducerTypeName(DuctReducerType reducerType)
    {
        // Any value other than the two asymmetric ones, Symmetric included, falls through to
        // "Symmetric".
        return reducerType switch
        {
            DuctReducerType.AsymmetricLeft => "Asymmetric Left",
            DuctReducerType.AsymmetricRight => "Asymmetric Right",
            _ => "Symmetric"
        };
    }

    private static string NormalizeDrawKeyword(string keyword)
    {
        // Null, empty and whitespace-only keywords all give an empty string, which matches no
        // shortcut comparison.
        if (string.IsNullOrWhiteSpace(keyword))
        {
            return string.Empty;
        }

        var trimmed = keyword.Trim();
        // Keeps only the first character, upper-cased, so " ypsilon" gives "Y" and "Lbranch" gives
        // "L"; the shortcut handlers compare against these single letters.
        return trimmed.Length == 0 ? string.Empty : trimmed.Substring(0, 1).ToUpperInvariant();
    }

    private static string ShapeName(DuctShape shape)
    {
        // Anything that is neither Circular nor Flexible is named "Rectangular". The name is also
        // compared with the shortcut keywords to hide the active shape's own keyword.
        return shape switch
        {
            DuctShape.Circular => "Circular",
            DuctShape.Flexible => "Flexible",
            _ => "Rectangular"
        };
    }

    /// <summary>
    /// Starts from AllDrawShortcutKeywords and keeps its order. It first drops the keyword spelled
    /// like the active shape's name, compared case-insensitively, so drawing Circular does not
    /// offer "Circular". It then drops shape-specific fittings: Circular loses Ypsilon and Lbranch,
    /// Rectangular loses Tee, and Flexible or any other shape loses all three.
    /// </summary>
    private static string[] DrawShortcutKeywordsFor(DuctShape activeShape)
    {
        var currentShapeKeyword = ShapeName(activeShape);
        return AllDrawShortcutKeywords
            .Where(keyword => !string.Equals(keyword, currentShapeKeyword, StringComparison.OrdinalIgnoreCase))
            .Where(keyword => activeShape switch
            {
                DuctShape.Circular => keyword != "Ypsilon" && keyword != "Lbranch",
                DuctShape.Rectangular => keyword != "Tee",
                _ => keyword != "Ypsilon" && keyword != "Tee" && keyword != "Lbranch"
            })
            .ToArray();
    }

    private static string DrawShortcutText(DuctShape activeShape)
    {
        // Uses the same filtered list as AddDrawKeywords, so the "[A/B/C]" text in a prompt
        // matches the keywords the prompt accepts.
        return string.Join("/", DrawShortcutKeywordsFor(activeShape));
    }

    private static void AddDrawKeywords(PromptPointOptions options, DuctShape activeShape)
    {
        // Each keyword is registered on the options so that typing it returns PromptStatus.Keyword
        // instead of a point.
        foreach (var keyword in DrawShortcutKeywordsFor(activeShape))
        {
            options.Keywords.Add(keyword);
        }
    }


    /// <summary>
    /// Places a branch fitting at the current route end, aligned with the incoming duct. Returns
    /// true only when a fitting was written; a missing direction or a cancelled dimension prompt
    /// returns false and writes nothing.
    /// </summary>
    private static bool TryCreateYpsilonShortcut(
        Editor editor,
        Database database,
        DuctDimensions currentDimensions,
        Point3d current,
        IReadOnlyList<Point3d> points,
        Vector3d? lastDrawDirection)
    {
        // With at least two route points the axis is the last leg, current minus the point before
        // it. With fewer, it falls back to the direction the caller remembers from earlier
        // drawing.
        var incomingAxis = points.Count >= 2
            ? current - points[points.Count - 2]
            : lastDrawDirection;

        // A null axis and a near-zero axis, 0.001 or shorter, are rejected the same way, because
        // GetNormal below needs a real direction.
        if (incomingAxis is not { } axis || axis.Length <= 0.001)
        {
            CadConsole.WriteLine("Y Branch needs a previous duct direction.");
            return false;
        }

        // Builds a previous point one PrimarySize behind current, but at least 1.0 behind, so
        // CurrentRouteMetadata gets a leg pointing the right way. Example: current (100,0,0), axis
        // (50,0,0) and PrimarySize 200 give previous (-100,0,0).
        var previous = current - axis.GetNormal() * Math.Max(currentDimensions.PrimarySize, 1.0);
        var parent = CurrentRouteMetadata(currentDimensions, previous, current);
        DuctDimensions firstOutlet;
        DuctDimensions secondOutlet;

        // Circular ducts need no prompt because both outlets copy the parent diameter. The `else
        // if` also ensures both out variables are assigned before use.
        if (currentDimensions.Shape == DuctShape.Circular)
        {
            firstOutlet = DuctDimensions.Circular(currentDimensions.Diameter);
            secondOutlet = DuctDimensions.Circular(currentDimensions.Diameter);
        }
        else if (!PromptYBranchDimensions(editor, parent, out firstOutlet, out secondOutlet))
        {
            return false;
        }

        if (currentDimensions.Shape == DuctShape.Circular)
        {
            // A circular parent gets a T branch fitting written along the axis rather than a Y
            // fitting.
            DuctEntityWriter.WriteCircularTBranchFitting(database, parent, current, axis);
        }
        else
        {
            DuctEntityWriter.WriteYBranchFitting(database, parent, current, axis, firstOutlet, secondOutlet);
        }

        CadConsole.WriteLine(currentDimensions.Shape == DuctShape.Circular
            ? $"Created T Branch with Ø{currentDimensions.Diameter:0.##} outlets."
            : "Created Y Branch fitting.");
        return true;
    }

    /// <summary>
    /// Prompts start point then direction/length point. Returns null if cancelled.
    /// </summary>
    private static Placement? PromptPlacement(Editor editor, double length)
    {
        // Only a confirmed pick continues; cancel or any other status returns null and nothing is
        // built.
        var startOptions = new PromptPointOptions("\nStart point: ");

        var startResult = editor.GetPoint(startOptions);
        if (startResult.Status != PromptStatus.OK)
        {
            return null;
        }

        var dirOptions = new PromptPointOptions("\nDirection point: ")
        {
            BasePoint = startResult.Value,
            UseBasePoint = true
        };

        var dirResult = editor.GetPoint(dirOptions);
        if (dirResult.Status != PromptStatus.OK)
        {
            return null;
        }

        // The direction pick fixes orientation only: its distance from the start is discarded, and
        // the length argument sets how far the end lies.
        var direction = dirResult.Value - startResult.Value;
        // Coincident picks give a zero vector, which has no direction to normalize, so the
        // placement is refused.
        if (direction.Length == 0)
        {
            CadConsole.WriteLine("Direction point must be different from start point.");
            return null;
        }

        var unit = direction.GetNormal();
        // length is in millimeters and is converted to drawing units for the database. Example: a
        // pick at (3,4) from (0,0) gives the unit vector (0.6,0.8), and the end lies the converted
        // length along it.
        var end = startResult.Value + unit * DrawingUnitConverter.MillimetersToDrawing(editor.Document.Database, length);

        return new Placement(startResult.Value, end);
    }

    private static bool PromptYBranchDimensions(
        Editor editor,
        Metadata.DuctMetadata parent,
        out DuctDimensions firstOutlet,
        out DuctDimensions secondOutlet)
    {
        // Both outlets start as copies of the parent so they are assigned on every return path,
        // including the rejections below.
        firstOutlet = parent.ToDimensions();
        secondOutlet = parent.ToDimensions();

        if (parent.Shape == DuctShape.Flexible)
        {
            CadConsole.WriteLine("Y Branch is not supported for flexible ducts yet.");
            return false;
        }

        if (parent.Shape == DuctShape.Circular)
        {
            // The left outlet defaults to the parent size and the right outlet defaults to the
            // left answer, so pressing Enter twice gives two equal outlets. A null from
            // PromptDistance means the user cancelled, and the method returns false.
            var leftDiameter = PromptDistance(editor, "Left Y outlet diameter", parent.Diameter);
            if (leftDiameter == null)
            {
                return false;
            }

            var rightDiameter = PromptDistance(editor, "Right Y outlet diameter", leftDiameter.Value);
            if (rightDiameter == null)
            {
                return false;
            }

            firstOutlet = DuctDimensions.Circular(leftDiameter.Value);
            secondOutlet = DuctDimensions.Circular(rightDiameter.Value);
            return true;
        }

        // Rectangular outlets prompt for width only; both keep the parent height.
        var leftWidth = PromptDistance(editor, "Left Y outlet width", parent.Width);
        if (leftWidth == null)
        {
            return false;
        }

        var rightWidth = PromptDistance(editor, "Right Y outlet width", leftWidth.Value);
        if (rightWidth == null)
        {
            return false;
        }

        firstOutlet = DuctDimensions.Rectangular(leftWidth.Value, parent.Height);
        secondOutlet = DuctDimensions.Rectangular(rightWidth.Value, parent.Height);
        return true;
    }

    /// <summary>
    /// Attaches a branch fitting at the selected duct's connection nearest the picked point, facing
    /// outward along that connection. A cancelled dimension prompt returns with nothing written.
    /// </summary>
    private static void WriteYBranchFromSelection(Autodesk.AutoCAD.ApplicationServices.Document doc, Metadata.DuctMetadata metadata, Point3d pickedPoint)
    {
        var connection = GetNearestConnection(metadata, pickedPoint);
        DuctDimensions firstOutlet;
        DuctDimensions secondOutlet;

        if (metadata.Shape == DuctShape.Circular)
        {
            firstOutlet = DuctDimensions.Circular(metadata.Diameter);
            secondOutlet = DuctDimensions.Circular(metadata.Diameter);
        }
        else if (!PromptYBranchDimensions(doc.Editor, metadata, out firstOutlet, out secondOutlet))
        {
            return;
        }

        if (metadata.Shape == DuctShape.Circular)
        {
            // As in TryCreateYpsilonShortcut, a circular parent gets a T branch fitting with
            // outlets equal to its diameter.
            DuctEntityWriter.WriteCircularTBranchFitting(
                doc.Database,
                metadata,
                connection.Point,
                connection.OutwardDirection);
        }
        else
        {
            DuctEntityWriter.WriteYBranchFitting(
                doc.Database,
                metadata,
                connection.Point,
                connection.OutwardDirection,
                firstOutlet,
                secondOutlet);
        }

        CadConsole.WriteLine(metadata.Shape == DuctShape.Circular
            ? $"Created T Branch with Ø{metadata.Diameter:0.##} outlets."
            : "Created Y Branch fitting.");
    }

    /// <summary>
    /// Collects three picks in order, each rubber-banded from the one before. Any pick that is not
    /// OK returns false with placement left at its default. Collinear or repeated points are not
    /// checked here.
    /// </summary>
    private static bool PromptElbowPoints(Editor editor, out ElbowPlacement placement)
    {
        placement = default;

        var startOptions = new PromptPointOptions("\nPoint on incoming duct: ");

        var startResult = editor.GetPoint(startOptions);
        if (startResult.Status != PromptStatus.OK)
        {
            return false;
        }

        var cornerOptions = new PromptPointOptions("\nCorner point: ")
        {
            BasePoint = startResult.Value,
            UseBasePoint = true
        };

        var cornerResult = editor.GetPoint(cornerOptions);
        if (cornerResult.Status != PromptStatus.OK)
        {
            return false;
        }

        var endOptions = new PromptPointOptions("\nPoint on outgoing duct: ")
        {
            BasePoint = cornerResult.Value,
            UseBasePoint = true
        };

        var endResult = editor.GetPoint(endOptions);
        if (endResult.Status != PromptStatus.OK)
        {
            return false;
        }

        placement = new ElbowPlacement(startResult.Value, cornerResult.Value, endResult.Value);
        return true;
    }

    /// <summary>
    /// Returns how many duct entities the route leaves in the drawing. writtenSegments holds the
    /// object ids of each straight and stays index-aligned with segmentStarts; an empty id array
    /// stands for a straight used up entirely by elbows. Each accepted pick appends exactly one
    /// entry to both lists, so the last entry is always the leg that ends at the current corner.
    /// </summary>
    private static int PromptRoute(Editor editor, Database database, DuctDimensions baseDimensions)
    {
        var startResult = editor.GetPoint("\nRoute start point: ");
        if (startResult.Status != PromptStatus.OK)
        {
            return 0;
        }

        var points = new List<Point3d> { startResult.Value };
        var writtenSegments = new List<ObjectId[]>();
        var segmentStarts = new List<Point3d>();
        var entityCount = 0;
        var current = startResult.Value;

        while (true)
        {
            var pointOptions = new PromptPointOptions("\nNext point or Enter to finish: ")
            {
                AllowNone = true,
                BasePoint = current,
                UseBasePoint = true
            };

            var pointResult = editor.GetPoint(pointOptions);
            // Enter ends the route, and so does cancel on the next check. Either way, entities
            // already written stay in the drawing.
            if (pointResult.Status == PromptStatus.None)
            {
                break;
            }

            if (pointResult.Status != PromptStatus.OK)
            {
                break;
            }

            var segmentLength = current.DistanceTo(pointResult.Value);
            // A pick exactly on the current point is skipped without adding to any list, so the
            // lists stay aligned.
            if (segmentLength == 0)
            {
                CadConsole.WriteLine("Skipping zero length segment.");
                continue;
            }

            // The first leg has no corner before it, so it is written as a full straight.
            if (points.Count == 1)
            {
                writtenSegments.Add(DuctEntityWriter.WriteStraight(database, baseDimensions.ToLength(segmentLength), current, pointResult.Value));
                segmentStarts.Add(current);
                entityCount++;
                points.Add(pointResult.Value);
                current = pointResult.Value;
                continue;
            }

            // The corner is the last accepted point; the elbow joins the leg into it with the leg
            // toward the new pick.
            var previousCorner = points[points.Count - 2];
            var cornerPoint = points[points.Count - 1];
            DuctEntityWriter.ElbowGeometry elbowGeometry;
            // When TryCreateElbowGeometry fails, the else branch writes the new leg as a plain
            // straight from the corner and no fitting is added.
            if (DuctEntityWriter.TryCreateElbowGeometry(database, baseDimensions, previousCorner, cornerPoint, pointResult.Value, out elbowGeometry))
            {
                var previousSegmentIndex = writtenSegments.Count - 1;
                // The previous straight is erased first and then rewritten or replaced by a
                // placeholder, so it never overlaps the elbow.
                DuctEntityWriter.EraseObjects(database, writtenSegments[previousSegmentIndex]);

                // Example: a previous leg from (0,0) to (1000,0) with the elbow starting at
                // (800,0) gives a dot product of 800, so an 800-long straight is rewritten. If
                // previousStart is (900,0) and the elbow starts at (850,0), the result is -50 and
                // a placeholder is stored.
                var previousStart = segmentStarts[previousSegmentIndex];
                // Measured along the previous leg, so an elbow starting behind previousStart (over
                // the previous elbow) leaves no straight rather than a reversed one.
                var previousLength = (elbowGeometry.Start - previousStart).DotProduct((cornerPoint - previousCorner).GetNormal());
                var previousWasWritten = writtenSegments[previousSegmentIndex].Length > 0;
                // If the elbow takes up the whole previous straight, nothing is rewritten and the
                // count is decreased when a straight counted earlier is gone; a straight written
                // over an earlier placeholder is counted.
                if (previousLength > 0.001)
                {
                    writtenSegments[previousSegmentIndex] = DuctEntityWriter.WriteStraight(database, baseDimensions.ToLength(previousLength), previousStart, elbowGeometry.Start);
                    if (!previousWasWritten)
                        entityCount++;
                }
                else
                {
                    writtenSegments[previousSegmentIndex] = Array.Empty<ObjectId>();
                    if (previousWasWritten)
                        entityCount--;
                }

                DuctEntityWriter.WriteElbowFitting(database, baseDimensions, elbowGeometry);
                // Every elbow written counts as one entity.
                entityCount++;

                // The next leg runs from the elbow end to the pick. If it is 0.001 or shorter,
                // only a placeholder is stored, but its start is still recorded so the next corner
                // can measure from it.
                var nextLength = elbowGeometry.End.DistanceTo(pointResult.Value);
                if (nextLength > 0.001)
                {
                    writtenSegments.Add(DuctEntityWriter.WriteStraight(database, baseDimensions.ToLength(nextLength), elbowGeometry.End, pointResult.Value));
                    segmentStarts.Add(elbowGeometry.End);
                    entityCount++;
                }
                else
                {
                    writtenSegments.Add(Array.Empty<ObjectId>());
                    segmentStarts.Add(elbowGeometry.End);
                }
            }
            else
            {
                // A straight without an elbow starts at the corner itself, not at an elbow end.
                writtenSegments.Add(DuctEntityWriter.WriteStraight(database, baseDimensions.ToLength(segmentLength), current, pointResult.Value));
                segmentStarts.Add(current);
                entityCount++;
            }

            // points records raw picks, not elbow ends, so later elbows are computed from the
            // corners the user chose.
            points.Add(pointResult.Value);
            current = pointResult.Value;
        }

        return entityCount;
    }

    /// <summary>
    /// Draws one flexible duct and returns 1 when it is written, 0 when nothing is written. If the
    /// user switches to another shape, it returns the count from PromptLiveRoute, plus 1 when the
    /// flex points gathered so far were written first. fixedStart skips the start prompt.
    /// resolveFixedStartAttachment lets that start snap onto a duct or component.
    /// fixedStartNeckDirection writes a neck from the start on the first accepted pick.
    /// </summary>
    private static int PromptFlexibleRoute(
        Editor editor,
        Database database,
        Point3d? fixedStart = null,
        bool resolveFixedStartAttachment = true,
        Vector3d? fixedStartNeckDirection = null)
    {
        // Loads the drawing's stored settings into DuctDefaults first, so the default diameter
        // read below matches this drawing.
        DrawingSettingsStore.LoadIntoDefaults(database);
        var dimensions = DuctDimensions.Flexible(
            DuctDefaults.CircularDiameter,
            1.0);
        // These hold the pending start attachment. The branch and component values are cleared
        // once their neck is written, but autoStartParentId, autoStartPoint and autoComponentId
        // are kept for the end checks below.
        AutoBranchStart? autoBranchStart = null;
        FlexibleComponentAttachment? autoComponentAttachment = null;
        var preservedFixedStartNeckDirection = fixedStartNeckDirection;
        var autoStartParentId = ObjectId.Null;
        Point3d? autoStartPoint = null;
        var autoComponentId = ObjectId.Null;
        Point3d start;

        if (fixedStart != null)
        {
            start = fixedStart.Value;
            // A duct is tried before a component, so a point that resolves to both starts from the
            // duct.
            if (resolveFixedStartAttachment && TryResolveDrawStart(editor, database, start, out var fixedStartResolution))
            {
                start = fixedStartResolution.Start;
                ApplyMetadataLayerDefaults(database, fixedStartResolution.Metadata);
                dimensions = DuctDimensions.Flexible(
                    DuctDefaults.CircularDiameter,
                    1.0);
                // The start branch is always a Saddle here, whatever DuctDefaults.BranchType
                // holds.
                autoBranchStart = new AutoBranchStart(
                    fixedStartResolution.ParentObjectId,
                    fixedStartResolution.Metadata,
                    fixedStartResolution.Start,
                    DuctBranchType.Saddle);
                autoStartParentId = fixedStartResolution.ParentObjectId;
                autoStartPoint = fixedStartResolution.Start;
                CadConsole.WriteLine("Flexible duct will start from a neck.");
            }
            else if (resolveFixedStartAttachment && TryResolveFlexibleComponentAttachment(editor, database, start, out var componentAttachment))
            {
                start = componentAttachment.Center;
                dimensions = DuctDimensions.Flexible(DuctDefaults.CircularDiameter, 1.0);
                autoComponentAttachment = componentAttachment;
                autoComponentId = componentAttachment.ComponentId;
                // The service is copied from the component, so the later SameService checks
                // compare against the component's air system.
                DuctDefaults.Service = componentAttachment.Properties.Service;
                CadConsole.WriteLine("Flexible duct will start from the component neck.");
            }
        }
        else
        {
            // Repeats until a start point is picked. Handled keywords loop back; any other keyword
            // reaches the status check below and ends the command with 0.
            while (true)
            {
                // Dimensions are rebuilt from DuctDefaults on every pass, so a diameter changed by
                // the D shortcut shows in the next preview.
                dimensions = DuctDimensions.Flexible(
                    DuctDefaults.CircularDiameter,
                    1.0);
                var startPreview = DuctStartPointJig.Drag(
                    editor,
                    dimensions,
                    $"\nFlexible duct start point or [{DrawShortcutText(DuctShape.Flexible)}] <finish>: ",
                    DrawShortcutKeywordsFor(DuctShape.Flexible));

                if (startPreview.Status == PromptStatus.Keyword)
                {
                    var shortcut = NormalizeDrawKeyword(startPreview.Keyword);
                    // A shape change away from Flexible hands the whole command over to
                    // PromptLiveRoute with no start point.
                    if (TrySetShapeShortcut(database, shortcut, out var changedShape))
                    {
                        if (changedShape != DuctShape.Flexible)
                        {
                            return PromptLiveRoute(editor, database, null);
                        }

                        dimensions = DuctDimensions.Flexible(DuctDefaults.CircularDiameter, 1.0);
                        continue;
                    }

                    if (shortcut == "D")
                    {
                        // The result is ignored here because the loop top rebuilds the dimensions
                        // anyway.
                        PromptQuickDimensions(editor, database, DuctShape.Flexible);
                        continue;
                    }

                    if (shortcut == "U")
                    {
                        CadConsole.WriteLine("Nothing to undo in this draw command.");
                        continue;
                    }

                    if (shortcut == "Y")
                    {
                        CadConsole.WriteLine("Pick a flexible route first; Y Branch is not supported for flexible ducts.");
                        continue;
                    }
                }

                if (startPreview.Status != PromptStatus.OK)
                {
                    return 0;
                }

                start = startPreview.Value;
                if (TryResolveDrawStart(editor, database, start, out var startResolution))
                {
                    start = startResolution.Start;
                    ApplyMetadataLayerDefaults(database, startResolution.Metadata);
                    dimensions = DuctDimensions.Flexible(
                        DuctDefaults.CircularDiameter,
                        1.0);
                    autoBranchStart = new AutoBranchStart(
                        startResolution.ParentObjectId,
                        startResolution.Metadata,
                        startResolution.Start,
                        DuctBranchType.Saddle);
                    autoStartParentId = startResolution.ParentObjectId;
                    autoStartPoint = startResolution.Start;
                    CadConsole.WriteLine("Flexible duct will start from a neck.");
                }
                else if (TryResolveFlexibleComponentAttachment(editor, database, start, out var attachment))
                {
                    start = attachment.Center;
                    dimensions = DuctDimensions.Flexible(DuctDefaults.CircularDiameter, 1.0);
                    autoComponentAttachment = attachment;
                    autoComponentId = attachment.ComponentId;
                    DuctDefaults.Service = attachment.Properties.Service;
                    CadConsole.WriteLine("Flexible duct will start from the component neck.");
                }

                break;
            }
        }

        // points[0] may later be replaced by a neck end. lastPoint is the rubber-band base and
        // always equals the last entry.
        var points = new List<Point3d> { start };
        var lastPoint = start;

        while (true)
        {
            var options = new PromptPointOptions(
                $"\nNext flex point or [{DrawShortcutText(DuctShape.Flexible)}] <create>: ")
            {
                AllowNone = true,
                BasePoint = lastPoint,
                UseBasePoint = true
            };
            AddDrawKeywords(options, DuctShape.Flexible);

            var next = editor.GetPoint(options);
            if (next.Status == PromptStatus.None)
            {
                // Enter with only the start point writes nothing.
                if (points.Count < 2)
                {
                    return 0;
                }

                DuctEntityWriter.WriteFlexibleDuct(database, dimensions, points);
                return 1;
            }

            if (next.Status == PromptStatus.Keyword)
            {
                var shortcut = NormalizeDrawKeyword(next.StringResult);
                if (TrySetShapeShortcut(database, shortcut, out var changedShape))
                {
                    if (changedShape != DuctShape.Flexible)
                    {
                        // Switching shape mid-route writes the flex points gathered so far when
                        // there are at least two, counts 1 only if the writer returned ids, and
                        // then continues in PromptLiveRoute from lastPoint.
                        var completedCount = points.Count >= 2 && DuctEntityWriter.WriteFlexibleDuct(database, dimensions, points).Length > 0
                            ? 1
                            : 0;
                        return completedCount + PromptLiveRoute(editor, database, lastPoint);
                    }

                    dimensions = DuctDimensions.Flexible(DuctDefaults.CircularDiameter, 1.0);
                    continue;
                }

                if (shortcut == "D")
                {
                    // The dimensions are rebuilt only if the quick-dimension prompt reports
                    // success.
                    if (!PromptQuickDimensions(editor, database, DuctShape.Flexible))
                    {
                        continue;
                    }

                    dimensions = DuctDimensions.Flexible(DuctDefaults.CircularDiameter, 1.0);
                    continue;
                }

                if (shortcut == "U")
                {
                    // Undo never removes the start point. It edits only the point list, so any
                    // neck already written stays in the drawing.
                    if (points.Count > 1)
                    {
                        points.RemoveAt(points.Count - 1);
                        lastPoint = points[points.Count - 1];
                        CadConsole.WriteLine("Undo: removed last flex point.");
                        continue;
                    }

                    CadConsole.WriteLine("Nothing to undo in this draw command.");
                    continue;
                }

                if (shortcut == "Y")
                {
                    CadConsole.WriteLine("Y Branch is not supported for flexible ducts.");
                    continue;
                }
            }

            if (next.Status != PromptStatus.OK)
            {
                return 0;
            }

            var pickedPoint = next.Value;
            // Picks within 0.001 of the last point are skipped so the flex duct never gets a
            // zero-length segment.
            if (lastPoint.DistanceTo(pickedPoint) <= 0.001)
            {
                CadConsole.WriteLine("Skipping zero length flex segment.");
                continue;
            }

            // Runs only for the first accepted pick, then clears itself. The neck runs from the
            // start along preservedDirection, and the route restarts at the neck's end. A pick not
            // farther than the neck end plus 1.0, by PlanDistance from the surface point, is used
            // up creating the neck and the user picks again. Example: neck end at 150 and pick at
            // 140 give 140 ≤ 151, so the user is prompted again.
            if (preservedFixedStartNeckDirection is { } preservedDirection && points.Count == 1)
            {
                var neckSurfacePoint = lastPoint;
                var neckEnd = DuctEntityWriter.WriteFlexibleComponentNeck(
                    database,
                    DuctDefaults.Service,
                    dimensions.Diameter,
                    neckSurfacePoint,
                    neckSurfacePoint + preservedDirection);
                points[0] = neckEnd;
                lastPoint = neckEnd;
                preservedFixedStartNeckDirection = null;
                if (PlanDistance(neckSurfacePoint, pickedPoint) <= PlanDistance(neckSurfacePoint, neckEnd) + 1.0)
                {
                    CadConsole.WriteLine("Round neck created. Pick the next flex point beyond the neck.");
                    continue;
                }
            }

            if (autoBranchStart is { } autoBranch && points.Count == 1)
            {
                // A branch that does not fit the parent ends the whole command with 0, because the
                // route cannot start there.
                if (!CanFitBranchConnection(autoBranch.Metadata, dimensions, out var autoFitError))
                {
                    CadConsole.WriteLine(autoFitError);
                    return 0;
                }

                // The saddle neck is aimed at the pick, and the route start moves to the neck end
                // only if that end lies more than 0.001 away.
                var neckStart = DuctEntityWriter.WriteFlexibleStartNeck(database, autoBranch.ParentObjectId, autoBranch.Metadata, dimensions.Diameter, autoBranch.Start, pickedPoint);
                if (neckStart.DistanceTo(lastPoint) > 0.001)
                {
                    points[0] = neckStart;
                    lastPoint = neckStart;
                }

                autoBranchStart = null;
                if (PlanDistance(autoBranch.Start, pickedPoint) <= PlanDistance(autoBranch.Start, neckStart) + 1.0)
                {
                    CadConsole.WriteLine("Saddle neck created. Pick the next flex point beyond the neck.");
                    continue;
                }
            }
            else if (autoComponentAttachment is { } autoAttachment && points.Count == 1)
            {
                // A component neck that does not fit also ends the command with 0.
                if (!CanFitCircularComponentNeck(autoAttachment, dimensions.Diameter, out var componentFitError, pickedPoint))
                {
                    CadConsole.WriteLine(componentFitError);
                    return 0;
                }

                // The neck's surface point and direction are derived from the component and the
                // pick, and the route restarts at the end of the written neck.
                var circularComponentNeck = FlexibleComponentNeckPlacement(autoAttachment, pickedPoint, dimensions.Diameter);
                var componentStart = DuctEntityWriter.WriteFlexibleComponentNeck(
                    database,
                    autoAttachment.Properties.Service,
                    dimensions.Diameter,
                    circularComponentNeck.SurfacePoint,
                    circularComponentNeck.DirectionPoint);
                points[0] = componentStart;
                lastPoint = componentStart;
                autoComponentAttachment = null;
                if (PlanDistance(circularComponentNeck.SurfacePoint, pickedPoint) <= PlanDistance(circularComponentNeck.SurfacePoint, componentStart) + 1.0)
                {
                    CadConsole.WriteLine("Component neck created. Pick the next flex point beyond the neck.");
                    continue;
                }
            }

            // A pick that resolves onto an existing duct finishes the route there with a neck. The
            // exception is a pick on the same parent within 1.0 of the auto start point, which is
            // treated as an ordinary point.
            if (TryResolveDrawStart(editor, database, pickedPoint, out var endResolution))
            {
                if (endResolution.ParentObjectId == autoStartParentId &&
                    autoStartPoint != null &&
                    PlanDistance(endResolution.Start, autoStartPoint.Value) <= 1.0)
                {
                    // Keep drawing toward another existing route instead of auto-connecting back to the start.
                }
                else
                {
                    // A service mismatch or a fit failure rejects only this pick; the route stays
                    // open for another pick.
                    if (!SameService(endResolution.Metadata.Service, DuctDefaults.Service))
                    {
                        CadConsole.WriteLine("Cannot connect ducts belonging to different air systems.");
                        continue;
                    }

                    if (!CanFitBranchConnection(endResolution.Metadata, dimensions, out var endFitError))
                    {
                        CadConsole.WriteLine(endFitError);
                        continue;
                    }

                    // The neck is kept only when the pick is accepted: its transaction is
                    // committed after the check, so a rejected pick leaves no neck behind.
                    using var neckTransaction = database.TransactionManager.StartTransaction();
                    // The end neck is aimed back at lastPoint, the route's previous point, so the
                    // duct arrives from that side.
                    var end = DuctEntityWriter.WriteFlexibleStartNeck(database, endResolution.ParentObjectId, endResolution.Metadata, dimensions.Diameter, endResolution.Start, lastPoint);
                    if (PlanDistance(endResolution.Start, lastPoint) <= PlanDistance(endResolution.Start, end) + 1.0)
                    {
                        CadConsole.WriteLine("Pick a flex point farther from the connection neck.");
                        continue;
                    }

                    neckTransaction.Commit();

                    // The neck's end becomes the final flex point, and the duct is written in one
                    // call once the route is complete.
                    points.Add(end);
                    DuctEntityWriter.WriteFlexibleDuct(database, dimensions, points);
                    CadConsole.WriteLine("Flexible duct connected with a neck.");
                    return 1;
                }
            }

            // The component the route started from is excluded through autoComponentId, which is
            // ObjectId.Null when there was none. So a route can never end on its own starting
            // component.
            if (TryResolveFlexibleComponentAttachment(editor, database, pickedPoint, out var endAttachment) &&
                endAttachment.ComponentId != autoComponentId)
            {
                if (!SameService(endAttachment.Properties.Service, DuctDefaults.Service))
                {
                    CadConsole.WriteLine("Cannot connect a component belonging to a different air system.");
                    continue;
                }

                if (!CanFitCircularComponentNeck(endAttachment, dimensions.Diameter, out var endComponentFitError, lastPoint))
                {
                    CadConsole.WriteLine(endComponentFitError);
                    continue;
                }

                var circularComponentNeck = FlexibleComponentNeckPlacement(endAttachment, lastPoint, dimensions.Diameter);
                // Same pattern as the duct end: the neck's transaction commits only after the
                // distance check passes.
                using var neckTransaction = database.TransactionManager.StartTransaction();
                var end = DuctEntityWriter.WriteFlexibleComponentNeck(
                    database,
                    endAttachment.Properties.Service,
                    dimensions.Diameter,
                    circularComponentNeck.SurfacePoint,
                    circularComponentNeck.DirectionPoint);
                if (PlanDistance(circularComponentNeck.SurfacePoint, lastPoint) <= PlanDistance(circularComponentNeck.SurfacePoint, end) + 1.0)
                {
                    CadConsole.WriteLine("Pick a flex point farther from the component neck.");
                    continue;
                }

                neckTransaction.Commit();
                points.Add(end);
                DuctEntityWriter.WriteFlexibleDuct(database, dimensions, points);
                CadConsole.WriteLine("Flexible duct connected to the component neck.");
                return 1;
            }

            // Any other pick is an ordinary bend point and becomes the new rubber-band base.
            points.Add(pickedPoint);
            lastPoint = pickedPoint;
        }
    }
}
