/*
 * Builds and refreshes combined duct and component labels: each is one MText holding the base
 * label text and, after it, a smaller run with airflow (and velocity for ducts), set beside or
 * below. Rewrite reads the text settings, opens one transaction and, for each requested duct or
 * airflow terminal, finds any existing label and passes it to Upsert. Upsert either confirms that
 * label through a layout signature and content hash kept in its XData, or rebuilds it with
 * CreateLayout. CreateLayout explodes trial MText to measure the base and data runs and tunes
 * their gap. RemoveFlowData cuts the data run off again and keeps the base text where it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace LanleRel.AutoCAD;

internal static class FlowCombinedLabelWriter
{
    /// <summary>
    /// Returns how many labels were written or confirmed unchanged. A handle found in ductHandles
    /// is handled as a duct even if it is also in componentHandles. All changes go through one
    /// transaction that is committed only after the loop, so an exception leaves the drawing
    /// unchanged.
    /// </summary>
    public static int Rewrite(Database database, ISet<string> ductHandles,
        ISet<string> componentHandles, IEnumerable<ObjectId>? candidates = null)
    {
        // With nothing requested, it returns before reading settings or starting a transaction.
        if (ductHandles.Count == 0 && componentHandles.Count == 0) return 0;
        double baseHeight = DrawingUnitConverter.MillimetersToDrawing(
            database, DrawingSettingsStore.ReadAnnotationTextHeight(database));
        double flowHeight = DrawingUnitConverter.MillimetersToDrawing(
            database, DrawingSettingsStore.ReadFlowDataTextHeight(database));
        double spacing = DrawingUnitConverter.MillimetersToDrawing(
            database, DrawingSettingsStore.ReadFlowDataSpacingMillimeters(database));
        FlowLabelPlacement placement = DrawingSettingsStore.ReadFlowDataPlacement(database);
        string font = DrawingSettingsStore.ReadAnnotationFontName(database);
        using var transaction = database.TransactionManager.StartTransaction();
        // The candidate sequence is materialised once because route grouping, airflow, the label
        // index, the component reader and the main loop each walk it again.
        ObjectId[] targets = (candidates ?? DuctQuery.Candidates(database, transaction, true)).ToArray();
        DuctRouteLabels groups = new(database, transaction, targets);
        groups.Consolidate(database, transaction, targets, ductHandles);
        groups.NormalizeTargets(ductHandles);
        // Airflow is calculated only when ducts were requested, so a component-only call skips it
        // and every duct flow stays null.
        var airflow = ductHandles.Count == 0
            ? null
            : DuctAirflowCalculator.CalculateFromCandidates(database, targets);
        var modelSpace = OpenModelSpace(database, transaction, OpenMode.ForWrite);
	        DuctEntityWriter.EnsureAnnotationLayer(database, transaction, ComponentAnnotationWriter.LayerName);
	        // XData can only be written under registered application names, so both names must
	        // exist before Upsert stores its records.
	        EnsureRegApp(database, transaction, FlowAnnotationService.DuctAppName);
        EnsureRegApp(database, transaction, FlowAnnotationService.ComponentAppName);
        // Removes dictionary groups whose names start with the two label prefixes before any
        // labels are written.
        RemoveLegacyGroups(database, transaction);
        var style = DuctEntityWriter.EnsureAnnotationSupport(database, transaction, font);
        AnnotationLabelRegistry.Index labels = new(database, transaction, targets);
        // Component extents are read only for duct runs, and only the duct path passes them to
        // Upsert for route placement.
        var components = ductHandles.Count == 0 ? null : DuctLabelPlacement.ReadComponents(database, transaction, targets);
        List<ComponentAnnotationWriter.LabelObstacle>? obstacles = null;
        int count = 0;
        foreach (var candidate in targets)
        {
            // Existing TEXT and MTEXT candidates are skipped so labels are never labelled
            // themselves. Erased ids are skipped as well.
            if (candidate.ObjectClass.DxfName != "TEXT"
                && candidate.ObjectClass.DxfName != "MTEXT" && !candidate.IsErased
                && transaction.GetObject(candidate, OpenMode.ForRead, false) is Entity entity)
            {
                string handle = candidate.Handle.ToString();
                if (ductHandles.Contains(handle) && Metadata.TryRead(entity, out var metadata)
                    && DuctEntityWriter.CanLabel(metadata))
                {
                    var route = groups.Get(candidate, metadata);
                    // Only the owning member of a route group writes its label, so a run of
                    // several segments gets one label. The group's merged metadata replaces the
                    // segment's own.
                    if (route.Owner != candidate) continue;
                    metadata = route.Metadata;
                    Vector3d direction = metadata.End - metadata.Start;
                    // A run shorter than 1e-6 has no usable direction for rotation, so it gets no
                    // label.
                    if (direction.Length <= 1e-6) continue;
                    double rotation = DuctEntityWriter.ReadableTextRotation(
                        Math.Atan2(direction.Y, direction.X));
                    double? flow = airflow?.GetFlow(candidate);
                    double? velocity = FlowAnnotationService.Velocity(metadata, flow);
                    // The search radius grows with duct size but never drops below eight text
                    // heights. For example, a converted size of 400 gives 800, which beats 8 × 2.5
                    // = 20.
                    double searchRadius = Math.Max(
                        DrawingUnitConverter.MillimetersToDrawing(database, metadata.PrimarySize) * 2, baseHeight * 8);
                    ObjectId existing = labels.Find(
                        candidate, AnnotationLabelRegistry.DuctAppName, FlowAnnotationService.DuctAppName,
                        metadata.Label, metadata.Midpoint, searchRadius, [DuctEntityWriter.TextLayerName]);
                    // With no flow, the flow and velocity strings are empty, and CreateLayout then
                    // writes only the base label.
                    count += Upsert(database, modelSpace, transaction, existing, candidate,
                        metadata.Label, FormatFlow(flow),
                        velocity is null ? string.Empty : $"{velocity.Value:0.00} m/s",
                        route.Anchor, rotation, baseHeight, flowHeight, spacing, placement,
                        DuctEntityWriter.TextLayerName, style, FlowAnnotationService.DuctAppName, font, components, route);
                }
                else if (componentHandles.Contains(handle)
                    && entity is BlockReference reference
                    && ComponentMetadata.TryRead(entity, out var component)
                    && ComponentLibrary.IsAirflowTerminal(component))
                {
                    string text = ComponentAnnotationWriter.LabelText(component);
                    ObjectId existing = labels.Find(
                        candidate, AnnotationLabelRegistry.ComponentAppName, FlowAnnotationService.ComponentAppName,
                        text, reference.Position,
                        Math.Max(DrawingUnitConverter.MillimetersToDrawing(
                            database, Math.Max(component.Width, component.Height)) * 2, baseHeight * 8),
                        [ComponentAnnotationWriter.LayerName, DuctEntityWriter.TextLayerName]);
                    // The plain anchor is the default for a new label. It is also the fallback if
                    // the existing one is neither MText nor a hand-placed DBText.
                    ComponentAnnotationWriter.GetLabelAnchor(
                        reference, baseHeight, out Point3d position, out double rotation);
                    // Obstacle-aware placement is run only when no label exists yet, so a refresh
                    // never moves a label the user has already placed.
                    if (existing.IsNull)
                    {
                        // Obstacles are read lazily, once per call, and the same list is passed to
                        // every later component that needs smart placement.
                        obstacles ??= ComponentAnnotationWriter.ReadLabelObstacles(database, transaction, targets);
                        ComponentAnnotationWriter.GetSmartLabelAnchor(
                            modelSpace, transaction, reference, baseHeight, text,
                            out position, out rotation, obstacles);
                    }
                    // Component labels are always laid out below and get no velocity and no route
                    // placement.
                    count += Upsert(database, modelSpace, transaction, existing, candidate,
                        text, FormatFlow(component.AirflowCubicMetersPerHour), string.Empty,
                        position, rotation, baseHeight, flowHeight, spacing, FlowLabelPlacement.Below,
                        ComponentAnnotationWriter.LayerName, style, FlowAnnotationService.ComponentAppName, font, null, null);
                }
            }
        }
        transaction.Commit();
        return count;
    }

    /// <summary>
    /// Returns 1 in both paths: when the existing label is already current and when it is
    /// rewritten. An existing MText keeps its object id and is updated in place. Any other existing
    /// entity is erased and replaced by a new MText. For a hand-placed DBText, only its position
    /// and rotation are carried over.
    /// </summary>
    private static int Upsert(Database database, BlockTableRecord modelSpace,
        Transaction transaction, ObjectId labelId, ObjectId targetId,
        string baseText, string flow, string velocity, Point3d defaultPosition, double defaultRotation,
        double baseHeight, double flowHeight, double spacing, FlowLabelPlacement placement,
        string layer, ObjectId styleId, string flowApp, string fontName,
        IReadOnlyList<Extents3d>? componentBounds = null, DuctRouteLabels.Group? route = null)
    {
        // Besides the signature, stored XData records the target handle and a hash of the final
        // contents: elements 1, 2 and 3 after the app name.
        string signature = LayoutSignature(baseText, flow, velocity, baseHeight, flowHeight, spacing, placement, fontName);
        Point3d position = defaultPosition;
        double rotation = defaultRotation;
        MText? reuse = null;
        if (!labelId.IsNull && !labelId.IsErased
            && transaction.GetObject(labelId, OpenMode.ForRead, false) is Entity existingEntity)
        {
            if (existingEntity is MText existing)
            {
                reuse = existing;
                using var xdata = existing.GetXDataForApplication(flowApp);
                var values = xdata?.AsArray();
                // The label is treated as current only if the settings signature matches, its
                // contents still hash to the stored value (so a hand edit forces a rebuild), and
                // its height, style and layer still match.
                if (values is { Length: > 3 } && Equals(values[2].Value, signature)
                    && Equals(values[3].Value, ContentHash(existing.Contents))
                    && Math.Abs(existing.TextHeight - baseHeight) < 1e-7
                    && existing.TextStyleId == styleId
                    && string.Equals(existing.Layer, layer, StringComparison.OrdinalIgnoreCase)
                    && AnnotationLabelRegistry.ReadHandle(existing, flowApp) is not null)
                {
                    // Even when nothing is rewritten, draw order is rechecked, and duct runs are
                    // placed along the route again.
                    AnnotationLabelRegistry.EnsureAboveSource(transaction, modelSpace, labelId, targetId);
                    if (componentBounds is not null && route is not null)
                        DuctLabelPlacement.PlaceRoute(transaction, labelId, targetId, componentBounds, route);
                    return 1;
                }
                // A stale MText is rebuilt around the centre of its base text, not its attachment
                // point, so the base text stays put when the data run changes.
                position = DimensionCenter(existing);
                rotation = existing.Rotation;
            }
            else if (existingEntity is DBText existingText
                && AnnotationLabelRegistry.ReadHandle(existingEntity, flowApp) is null)
            {
                // A hand-placed label remains the user's chosen location; stored
                // profile settings never move it merely because data refreshed.
                position = AnnotationLabelRegistry.Anchor(existingText);
                rotation = existingText.Rotation;
            }
        }
        var text = CreateLayout(
            baseText, flow, velocity, baseHeight, flowHeight, spacing, placement, styleId);
        try
        {
            text.Location = position;
            text.Rotation = rotation;
            text.Layer = layer;
            // A TopCenter attachment puts Location above the text. This shift moves the layout so
            // the centre of its base text lands on the chosen position.
            text.Location += position - DimensionCenter(text);
            MText target = text;
            // Every layout property is copied onto the opened label. Width is reset to 0 so the
            // copied contents are not wrapped.
            if (reuse is not null)
            {
                target = (MText)transaction.GetObject(labelId, OpenMode.ForWrite, false, true);
                target.Contents = text.Contents; target.TextHeight = baseHeight;
                target.TextStyleId = styleId; target.Attachment = text.Attachment;
                target.Rotation = text.Rotation; target.Location = text.Location;
                target.LineSpacingStyle = text.LineSpacingStyle;
                target.LineSpacingFactor = text.LineSpacingFactor; target.Width = 0;
                target.Layer = layer;
            }
            else
            {
                // Here the old entity is not reused as MText, so it is erased before the new label
                // is appended. This includes a hand-placed DBText whose position was just taken.
                if (!labelId.IsNull && !labelId.IsErased)
                    ((Entity)transaction.GetObject(labelId, OpenMode.ForWrite, false, true)).Erase();
                modelSpace.AppendEntity(target);
                transaction.AddNewlyCreatedDBObject(target, true);
            }
            AnnotationLabelRegistry.Attach(
                database, transaction, target, targetId,
                flowApp == FlowAnnotationService.DuctAppName ? AnnotationLabelRegistry.DuctAppName : AnnotationLabelRegistry.ComponentAppName);
            // Assigning XData with this app name replaces that app's record. The content hash is
            // taken from the final contents, which is what the reuse check compares later.
            target.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, flowApp),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, targetId.Handle.ToString()),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, signature),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, ContentHash(target.Contents)));
            AnnotationLabelRegistry.EnsureAboveSource(transaction, modelSpace, target.ObjectId, targetId);
            if (componentBounds is not null && route is not null)
                DuctLabelPlacement.PlaceRoute(transaction, target.ObjectId, targetId, componentBounds, route);
            return 1;
        }
        finally
        {
            text?.Dispose();
        }
    }

    /// <summary>
    /// Builds an unattached MText. If there is no flow, it holds only baseText. Side layout adds
    /// spacer characters whose width is tuned until the horizontal gap matches spacing. Below
    /// layout inserts paragraph breaks and adjusts LineSpaceDistance so the vertical gap matches
    /// spacing. If measuring fails, the current attempt is returned unchanged.
    /// </summary>
    internal static MText CreateLayout(string baseText, string flow, string velocity,
        double baseHeight, double flowHeight, double spacing, FlowLabelPlacement placement,
        ObjectId styleId)
    {
        MText text = new()
        {
            TextHeight = baseHeight, TextStyleId = styleId,
            Attachment = AttachmentPoint.TopCenter,
            LineSpacingStyle = LineSpacingStyle.Exactly,
            LineSpacingFactor = 1.0
        };
        // Colour index 256 with the ByLayer method makes the label follow its layer's colour.
        text.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
            Autodesk.AutoCAD.Colors.ColorMethod.ByLayer, 256);
        text.Contents = baseText;
        if (string.IsNullOrEmpty(flow)) return text;
        // The data run's height is set relative to the base height. For example, 2 / 2.5 gives
        // "0.8". The 0.01 floor keeps the factor above zero.
        string ratio = Number(Math.Max(0.01, flowHeight / baseHeight));
        if (placement == FlowLabelPlacement.Side)
        {
            // With a velocity, \S…^…; stacks flow over velocity. Slashes are escaped so "m³/h" and
            // "m/s" are not read as a fraction stack.
            string reading = string.IsNullOrEmpty(velocity)
                ? flow
                : $"\\S{flow.Replace("/", "\\/")}^{velocity.Replace("/", "\\/")};";
            string data = $"{{\\H{ratio}x;{reading}}}";
            text.Contents = baseText + data;
            if (!TryLayoutBounds(text, baseText, out var dimensionBounds, out var flowBounds))
                return text;
            // The gap is measured from the right edge of the base text to the left edge of the
            // data run. If it already meets spacing, no spacer is added.
            double currentGap = flowBounds.MinPoint.X - dimensionBounds.MaxPoint.X;
            if (spacing <= currentGap) return text;
            text.Contents = baseText + "{\\H1x;\\~}" + data;
            if (!TryLayoutBounds(text, baseText, out dimensionBounds, out flowBounds))
                return text;
            // A single-space spacer shows how much one spacer character adds at factor 1. The 1e-6
            // floor prevents division by zero.
            double unitGap = Math.Max(1e-6, flowBounds.MinPoint.X - dimensionBounds.MaxPoint.X - currentGap);
            // For example, spacing 3, current gap 1 and unit gap 0.8 give ceil(2 / 0.8) = 3 spaces
            // and a starting factor of 2 / 2.4 ≈ 0.833.
            int spaceCount = Math.Max(1, (int)Math.Ceiling((spacing - currentGap) / unitGap));
            double characterSpacing = (spacing - currentGap) / (spaceCount * unitGap);
            // Up to three passes correct the spacer factor by the measured error, stopping early
            // once the error is under 1e-5.
            for (int pass = 0; pass < 3; pass++)
            {
                text.Contents = baseText + "{\\H" + Number(characterSpacing) + "x;"
                    + string.Concat(Enumerable.Repeat("\\~", spaceCount)) + "}" + data;
                if (!TryLayoutBounds(text, baseText, out dimensionBounds, out flowBounds)) break;
                double error = spacing - (flowBounds.MinPoint.X - dimensionBounds.MaxPoint.X);
                if (Math.Abs(error) < 1e-5) break;
                characterSpacing = Math.Max(1e-6, characterSpacing + error / (spaceCount * unitGap));
            }
            return text;
        }
        string belowReading = string.IsNullOrEmpty(velocity) ? flow : flow + "   " + velocity;
        string belowData = $"{{\\H{ratio}x;{belowReading}}}";
        // For example, a base height of 2.5 gives 2.5 × 5/3 × 4 ≈ 16.67, which is both the
        // starting guess and the upper clamp. The lower clamp works out to ≈ 1.04.
        double originalLineSpacing = baseHeight * 5 / 3 * 4;
        // Enough paragraph breaks are inserted to cover the gap plus both text heights. For
        // example, (1 + 2.5 + 2) / 16.67 rounds up to 1.
        int lineGaps = Math.Max(1, (int)Math.Ceiling(
            (spacing + baseHeight + flowHeight) / originalLineSpacing));
        text.Contents = baseText + string.Concat(Enumerable.Repeat("\\P", lineGaps)) + belowData;
        if (!TryLayoutBounds(text, baseText, out var dimensions, out var dataBounds))
            return text;
        // The difference between the target and measured vertical gap is spread across the
        // paragraph breaks and then clamped.
        double requiredLineSpacing = text.LineSpaceDistance
            + (spacing - (dimensions.MinPoint.Y - dataBounds.MaxPoint.Y)) / lineGaps;
        double minimumLineSpacing = baseHeight * 5 / 3 * 0.25;
        text.LineSpaceDistance = Math.Max(
            minimumLineSpacing, Math.Min(originalLineSpacing, requiredLineSpacing));
        return text;
    }

    /// <summary>
    /// Explodes the MText into TEXT pieces and splits their extents into base pieces and data
    /// pieces. It returns false unless both are found. Spacer and blank pieces are ignored because
    /// they are whitespace.
    /// </summary>
    private static bool TryLayoutBounds(
        MText text, string baseText, out Extents3d dimensions, out Extents3d data)
    {
        dimensions = default;
        data = default;
        bool hasDimensions = false, hasData = false;
        var parts = new DBObjectCollection();
        try
        {
            text.Explode(parts);
            foreach (DBObject part in parts)
                if (part is DBText textPart && !string.IsNullOrWhiteSpace(textPart.TextString))
                {
                    // A mixed MTEXT run places the next character at its reserved
                    // width instead of applying the inter-character space.  Already
                    // exploded labels may retain that terminal advance as trailing
                    // whitespace in their TEXT values.
                    bool dimensionPart = Math.Abs(textPart.Height - text.TextHeight)
                        < text.TextHeight * 0.01
                        && !textPart.TextString.Contains("m/s")
                        && !textPart.TextString.Contains("m³/h");
                    // The unit checks separate data from base text even when flowHeight equals
                    // baseHeight. This works because every non-empty flow string ends in " m³/h".
                    if (dimensionPart)
                        textPart.TextString = textPart.TextString.TrimEnd();
                    var bounds = textPart.GeometricExtents;
                    if (dimensionPart)
                    {
                        if (hasDimensions) dimensions.AddExtents(bounds);
                        else dimensions = bounds;
                        hasDimensions = true;
                    }
                    else
                    {
                        if (hasData) data.AddExtents(bounds);
                        else data = bounds;
                        hasData = true;
                    }
                }
            return hasDimensions && hasData;
        }
        finally
        {
            foreach (DBObject part in parts) part.Dispose();
        }
    }

    /// <summary>
    /// Hashes every input that shapes the layout, so changing any setting, the font or the text
    /// forces a rebuild on the next refresh. Changing the leading constant invalidates every stored
    /// signature.
    /// </summary>
    private static string LayoutSignature(string baseText, string flow, string velocity,
        double baseHeight, double flowHeight, double spacing, FlowLabelPlacement placement,
        string fontName)
        => ContentHash(string.Join("\n",
            "2",
            baseText,
            flow,
            velocity,
            Number(baseHeight),
            Number(flowHeight),
            Number(spacing),
            placement.ToString(), fontName));

    /// <summary>
    /// Returns the SHA-256 hash of the UTF-8 bytes as 64 uppercase hex characters without dashes.
    /// </summary>
    private static string ContentHash(string value)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", string.Empty);
    }

    /// <summary>
    /// Finds the centre of the base text only, ignoring the data run.
    /// </summary>
    internal static Point3d DimensionCenter(MText text)
    {
        var bounds = DimensionBounds(text);
        // Without measurable base text, it falls back to half a text height below Location, along
        // the rotated up direction. At rotation 0 this is Location minus (0, h/2).
        return bounds is null
            ? text.Location - new Vector3d(-Math.Sin(text.Rotation), Math.Cos(text.Rotation), 0) * text.TextHeight / 2
            : bounds.Value.MinPoint + (bounds.Value.MaxPoint - bounds.Value.MinPoint) / 2;
    }

    /// <summary>
    /// Uses the same base-text test as TryLayoutBounds, with a ≤ 1% height tolerance. It returns
    /// null when no base piece is found.
    /// </summary>
    internal static Extents3d? DimensionBounds(MText text)
    {
        var parts = new DBObjectCollection();
        try
        {
            text.Explode(parts);
            Extents3d? union = null;
            foreach (DBObject part in parts)
                if (part is DBText textPart && Math.Abs(textPart.Height - text.TextHeight)
                        <= text.TextHeight * 0.01 && !string.IsNullOrWhiteSpace(textPart.TextString)
                    && !textPart.TextString.Contains("m/s")
                        && !textPart.TextString.Contains("m³/h"))
                {
                    textPart.TextString = textPart.TextString.TrimEnd();
                    var bounds = textPart.GeometricExtents;
                    if (union is Extents3d value)
                    {
                        value.AddExtents(bounds);
                        union = value;
                    }
                    else union = bounds;
                }
            return union;
        }
        finally
        {
            foreach (DBObject part in parts) part.Dispose();
        }
    }

    public static int RemoveFlowData(Database database) => RemoveFlowDataCore(database, null);

    internal static int RemoveSelectedFlowData(
        Database database, IEnumerable<ObjectId> selected)
        => RemoveFlowDataCore(database, selected);

    /// <summary>
    /// Selected null means the whole drawing, and only then are label groups also removed. Entities
    /// on the flow annotation layer are erased outright. Tagged MText labels are cut back to their
    /// base text. The return value counts both.
    /// </summary>
    private static int RemoveFlowDataCore(
        Database database, IEnumerable<ObjectId>? selected)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        if (selected is null)
            RemoveLegacyGroups(database, transaction);
        var handles = selected is null ? null
            : LabelSelectionScope.Handles(database, transaction, selected);
        int count = 0;
        foreach (var id in DuctQuery.Candidates(database, transaction, true))
        {
            if (id.IsErased
                || transaction.GetObject(id, OpenMode.ForRead, false) is not Entity entity
                || !LabelSelectionScope.Matches(entity, handles))
                continue;
            // Anything on the flow annotation layer is erased, whether or not it carries label
            // XData.
            if (string.Equals(entity.Layer, FlowAnnotationService.LayerName, StringComparison.OrdinalIgnoreCase))
            {
                transaction.GetObject(id, OpenMode.ForWrite, false, true).Erase();
                count++;
                continue;
            }
            // The duct tag is tried first. Anything tagged by neither application, or anything
            // that is not MText, is left untouched.
            string? tag = AnnotationLabelRegistry.ReadHandle(entity, FlowAnnotationService.DuctAppName)
                is not null ? FlowAnnotationService.DuctAppName
                : AnnotationLabelRegistry.ReadHandle(entity, FlowAnnotationService.ComponentAppName)
                    is not null ? FlowAnnotationService.ComponentAppName : null;
            if (tag is null) continue;
            if (entity is not MText existing) continue;
            Point3d dimensionCenter = DimensionCenter(existing);
            string contents = existing.Contents;
            // Below layouts are cut at the first paragraph break. Side layouts have no break, so
            // they are cut at the first height override that starts the spacer or data run.
            int flowStart = contents.IndexOf("\\p", StringComparison.Ordinal);
            if (flowStart < 0)
                flowStart = contents.IndexOf("\\P", StringComparison.Ordinal);
            if (flowStart < 0)
                flowStart = contents.IndexOf("{\\H", StringComparison.Ordinal);
            var text = (MText)transaction.GetObject(id, OpenMode.ForWrite, false, true);
            if (flowStart >= 0) text.Contents = contents[..flowStart];
            text.LineSpacingFactor = 1.0;
            // The base-text centre is recorded before the cut and restored after it, so the
            // remaining text does not shift.
            text.Location += dimensionCenter - DimensionCenter(text);
            // This keeps only the tag name under that app, dropping the handle, signature and
            // hash. A later Rewrite therefore cannot treat the label as current.
            text.XData = new ResultBuffer(new TypedValue(
                (int)DxfCode.ExtendedDataRegAppName, tag));
            count++;
        }
        transaction.Commit();
        return count;
    }

    /// <summary>
    /// Runs the group cleanup on its own transaction and commits it.
    /// </summary>
    public static void CleanupLegacyGroups(Database database)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        RemoveLegacyGroups(database, transaction);
        transaction.Commit();
    }

    private static void RemoveLegacyGroups(Database database, Transaction transaction)
    {
        var groups = (DBDictionary)transaction.GetObject(
            database.GroupDictionaryId, OpenMode.ForRead);
        var keys = new List<string>();
        // Matching keys are collected first because the dictionary cannot be changed while it is
        // being enumerated.
        foreach (DBDictionaryEntry item in groups)
            if (item.Key.StartsWith("2DUCT_DUCT_LABEL_", StringComparison.OrdinalIgnoreCase)
                || item.Key.StartsWith("2DUCT_COMP_LABEL_", StringComparison.OrdinalIgnoreCase))
                keys.Add(item.Key);
        // The dictionary is opened for write only when something matches.
        if (keys.Count == 0) return;
        groups.UpgradeOpen();
        foreach (string key in keys)
        {
            var id = groups.GetAt(key);
            groups.Remove(key);
            if (!id.IsNull && !id.IsErased)
                transaction.GetObject(id, OpenMode.ForWrite, false).Erase();
        }
    }

    /// <summary>
    /// Adds the application name to the registered-application table only if it is missing. The
    /// table is upgraded to write only in that case.
    /// </summary>
    private static void EnsureRegApp(Database database, Transaction transaction, string appName)
    {
        var table = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForRead);
        if (table.Has(appName)) return;
        table.UpgradeOpen();
        using var record = new RegAppTableRecord { Name = appName };
        table.Add(record);
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    private static BlockTableRecord OpenModelSpace(Database database,
        Transaction transaction, OpenMode mode)
    {
        var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        return (BlockTableRecord)transaction.GetObject(table[BlockTableRecord.ModelSpace], mode);
    }

    /// <summary>
    /// Uses the invariant culture and up to six decimals, so MText codes and signatures always use
    /// "." whatever the user's locale.
    /// </summary>
    private static string Number(double value) => value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Display text uses the current culture. For example, 12.345 gives "12.35 m³/h" where "." is
    /// the decimal separator.
    /// </summary>
    private static string FormatFlow(double? value)
        => value is null ? string.Empty : value.Value.ToString(
            "0.##", CultureInfo.CurrentCulture) + " m³/h";
}
