/*
 * Writes text labels and a legend table for blocks that carry component metadata in the model
 * space. Labels come from each component's properties. An existing label found near the component
 * is kept. Otherwise new text is placed at whichever of four positions around the block overlaps
 * the fewest weighted obstacles, then linked to its component. The legend refreshes library
 * definitions, groups components by properties with airflow ignored, and draws one table row per
 * group on the legend layer, unlocking that layer for the duration. Public entry points open their
 * own transactions, and private helpers work inside the caller's transaction.
 */
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

internal static class ComponentAnnotationWriter
{
    /// <summary>
    /// New labels go on this layer. Entities on it also count as placement obstacles, and it is one
    /// of the two layers searched for existing labels.
    /// </summary>
    internal const string LayerName = "2DUCT_COMPONENT_TEXT";

    /// <summary>
    /// Each component's properties are read in their own short transaction and then passed to
    /// ComponentLibrary.TryUpdate. The count includes only components where both the read and the
    /// update report success.
    /// </summary>
    public static int RefreshAllComponents(Database database)
    {
        var updated = 0;
        foreach (var id in ListComponentIds(database))
        {
            if (TryReadProperties(database, id, out var properties) &&
                ComponentLibrary.TryUpdate(database, id, properties, out _))
            {
                updated++;
            }
        }
        return updated;
    }

    /// <summary>
    /// Properties are read twice: first in a separate transaction as a cheap early exit, then again
    /// inside the write transaction, where they overwrite the first result. Text height is stored
    /// in millimetres and converted to drawing units before use.
    /// </summary>
    public static bool WriteLabel(Database database, ObjectId componentId)
    {
        if (!TryReadProperties(database, componentId, out var properties)) return false;

        var textHeight = DrawingUnitConverter.MillimetersToDrawing(
            database,
            DrawingSettingsStore.ReadAnnotationTextHeight(database));
        var annotationFont = DrawingSettingsStore.ReadAnnotationFontName(database);
        using var transaction = database.TransactionManager.StartTransaction();
        // Returning here leaves the transaction uncommitted, so disposing it aborts it and nothing
        // is written.
        if (transaction.GetObject(componentId, OpenMode.ForRead, false) is not BlockReference reference ||
            !ComponentMetadata.TryRead(reference, out properties))
        {
            return false;
        }

        var modelSpace = OpenModelSpace(database, transaction);
        var textStyleId = DuctEntityWriter.EnsureAnnotationSupport(database, transaction, annotationFont);
        DuctEntityWriter.EnsureAnnotationLayer(database, transaction, LayerName);
        var desired = LabelText(properties);
        // The search radius is the larger of twice the component's biggest dimension in drawing
        // units and eight text heights. For example, a converted size of 600 gives 1200 unless
        // eight text heights is larger. Both the component-label layer and the generic text layer
        // are searched. On a match the transaction is committed and no new text is added.
        if (AnnotationLabelRegistry.HasOrAdoptLabel(
            database,
            transaction,
            modelSpace,
            componentId,
            AnnotationLabelRegistry.ComponentAppName,
            FlowAnnotationService.ComponentAppName,
            desired,
            reference.Position,
            Math.Max(
                DrawingUnitConverter.MillimetersToDrawing(
                    database,
                    Math.Max(properties.Width, properties.Height)) * 2.0,
                textHeight * 8.0),
            layers: [LayerName, DuctEntityWriter.TextLayerName]))
        {
            transaction.Commit();
            return true;
        }
        // No obstacle list is passed, so placement reads every obstacle from the drawing for this
        // one label.
        AppendComponentLabel(database, modelSpace, transaction, componentId, reference, properties, textHeight, textStyleId);
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// A null selection means no filter: every component block in the candidate set is labelled.
    /// </summary>
    public static int WriteAllLabels(Database database) => WriteLabels(database, null);

    internal static int WriteLabels(Database database, IEnumerable<ObjectId>? selected)
    {
        // Selected ids go into a set so that filtering each candidate is a constant-time lookup.
        var targetIds = selected is null ? null : selected.ToHashSet();
        var textHeight = DrawingUnitConverter.MillimetersToDrawing(
            database,
            DrawingSettingsStore.ReadAnnotationTextHeight(database));
        var annotationFont = DrawingSettingsStore.ReadAnnotationFontName(database);
        using var transaction = database.TransactionManager.StartTransaction();
        var modelSpace = OpenModelSpace(database, transaction);
        // The candidate list is materialised once because it is reused for filtering, for the
        // label index and for the obstacle scan.
        var candidates = DuctQuery.Candidates(database, transaction, true).ToArray();
        // A DXF name of INSERT picks out block references from the id's class alone, without
        // opening the object.
        var references = candidates.Where(
            id => id.ObjectClass.DxfName == "INSERT" &&
                (targetIds is null || targetIds.Contains(id)));
        var textStyleId = DuctEntityWriter.EnsureAnnotationSupport(database, transaction, annotationFont);
        DuctEntityWriter.EnsureAnnotationLayer(database, transaction, LayerName);
        // The index is built once over all candidates, so each component's label lookup does not
        // rescan the drawing.
        var index = new AnnotationLabelRegistry.Index(database, transaction, candidates);
        // Obstacles are read lazily. If every component already has a label, no extents are ever
        // computed.
        List<LabelObstacle>? obstacles = null;
        var written = 0;
        foreach (var id in references)
        {
            if (id.IsErased || transaction.GetObject(id, OpenMode.ForRead, false) is not BlockReference reference ||
                !ComponentMetadata.TryRead(reference, out var properties))
            {
                continue;
            }
            var desired = LabelText(properties);
            // A non-null id means a matching label already exists near this component, so it is
            // skipped.
            if (!index.Find(
                id,
                AnnotationLabelRegistry.ComponentAppName,
                FlowAnnotationService.ComponentAppName,
                desired,
                reference.Position,
                Math.Max(
                    DrawingUnitConverter.MillimetersToDrawing(
                        database,
                        Math.Max(properties.Width, properties.Height)) * 2.0,
                    textHeight * 8.0),
                layers: [LayerName, DuctEntityWriter.TextLayerName]).IsNull)
            {
                continue;
            }
            // The same obstacle list is shared by every label in this run, so each new label also
            // avoids those placed before it.
            obstacles ??= ReadLabelObstacles(database, transaction, candidates);
            var placement = LabelPlacement(modelSpace, transaction, reference, properties, textHeight, obstacles);
            using var text = DuctEntityWriter.CreateAnnotationText(
                placement.Text,
                placement.Position,
                placement.Height,
                placement.Rotation,
                LayerName,
                textStyleId);
            AnnotationLabelRegistry.Attach(database, transaction, text, id, AnnotationLabelRegistry.ComponentAppName);
            modelSpace.AppendEntity(text);
            transaction.AddNewlyCreatedDBObject(text, true);
            // Registering the new text keeps the index in step with what this transaction has
            // added.
            index.Register(text.ObjectId, id, AnnotationLabelRegistry.ComponentAppName);
            // GeometricExtents can throw for text without computable extents. The label is still
            // kept and counted; it simply does not act as an obstacle for later labels.
            try
            {
                obstacles.Add(new LabelObstacle(text.ObjectId, text.GeometricExtents, 1000));
            }
            catch
            {
            }
            // Only newly created labels are counted; components that already had one are not.
            written++;
        }
        transaction.Commit();
        return written;
    }

    /// <summary>
    /// With no selection, all components are used and any previous legend is erased first. With a
    /// selection, duplicate ids are removed and the existing legend is left in place. The return
    /// value is the number of table rows drawn.
    /// </summary>
    public static int WriteLegend(
        Database database,
        Point3d insertionPoint,
        ObjectId[]? selectedIds = null)
    {
        var componentIds = selectedIds is null
            ? ListComponentIds(database)
            : [.. selectedIds.Distinct()];
        // Library definitions are refreshed before previews are built. A failed read or update is
        // ignored.
        foreach (var id in componentIds)
        {
            if (TryReadProperties(database, id, out var properties))
            {
                ComponentLibrary.TryUpdate(database, id, properties, out _);
            }
        }
        var groups = ReadComponentGroups(database, componentIds);
        var entries = new List<LegendEntry>();
        foreach (var group in groups)
        {
            // Groups for which no preview can be created are dropped and do not appear in the
            // legend.
            if (!ComponentLibrary.TryCreatePreview(
                database,
                group.Properties,
                out var preview,
                out _)) continue;
            // The preview object is disposed at the end of each iteration. Only its block
            // definition id, scale and measured size are kept.
            using var previewBlock = preview;
            // These default dimensions are used only when the preview's extents cannot be
            // computed.
            var width = 400.0;
            var height = 250.0;
            try
            {
                var extents = previewBlock.GeometricExtents;
                // The one-unit floor keeps the later scale division from working with a zero-size
                // symbol.
                width = Math.Max(1, extents.MaxPoint.X - extents.MinPoint.X);
                height = Math.Max(1, extents.MaxPoint.Y - extents.MinPoint.Y);
            }
            catch
            {
            }
            entries.Add(new LegendEntry(
                group.Properties,
                group.Count,
                previewBlock.BlockTableRecord,
                previewBlock.ScaleFactors,
                width,
                height));
        }
        // Rows are ordered by a fixed category rank, then by description, label text and service,
        // all compared case-insensitively.
        entries = entries
            .OrderBy(entry => CategoryOrder(entry.Properties.Category))
            .ThenBy(entry => LegendComponentDescription(entry.Properties), StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => LabelText(entry.Properties), StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.Properties.Service, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // When there are no entries, the method returns before any transaction opens, so an
        // existing legend is not erased.
        if (entries.Count == 0) return 0;

        var annotationFont = DrawingSettingsStore.ReadAnnotationFontName(database);
        using var transaction = database.TransactionManager.StartTransaction();
        var modelSpace = OpenModelSpace(database, transaction);
        var textStyleId = DuctEntityWriter.EnsureAnnotationSupport(database, transaction, annotationFont);
        // The legend layer is unlocked so its old entities can be erased and new ones added. Its
        // previous lock state is kept so it can be restored at the end.
        var legendLayerWasLocked = SetLegendLayerLocked(database, transaction, false);
        if (selectedIds is null)
        {
            ErasePreviousLegend(modelSpace, transaction);
        }

        // Column widths add up to the table width: 560 + 1700 + 1400 leaves 300 for the quantity
        // column. Its text is placed 150 in from the divider, which is the column's centre, and
        // may be at most 270 wide.
        const double rowHeight = 440;
        const double tableWidth = 3960;
        const double symbolWidth = 560;
        const double typeWidth = 1700;
        const double sizeWidth = 1400;
        var left = insertionPoint.X;
        var right = left + tableWidth;
        // Layout example with the insertion point at Y = 0 and three entries: the title sits at 0,
        // the frame top at -240, the header line at -460, and the bottom at -460 - 3 × 440 =
        // -1780.
        var top = insertionPoint.Y - 240;
        var columnHeaderY = top - 220;
        var bottom = columnHeaderY - entries.Count * rowHeight;
        var symbolDividerX = left + symbolWidth;
        var typeDividerX = symbolDividerX + typeWidth;
        var quantityDividerX = typeDividerX + sizeWidth;
        const double headerTextHeight = 110;
        const double columnHeaderTextHeight = 70;
        const double columnHeaderTextOffset = 110;
        const double columnHeaderPadding = 40;
        const double bodyTextHeight = 90;
        const double symbolPaddingX = 50;
        const double symbolPaddingY = 45;
        const double typeTextMaxWidth = 1300;
        const double quantityTextMaxWidth = 270;
        const double quantityTextOffset = 150;
        var quantityTextX = quantityDividerX + quantityTextOffset;

        // The title is centred above the frame rather than inside it.
        AppendLegendText(modelSpace, transaction, "COMPONENT LEGEND",
            new Point3d((left + right) / 2.0, insertionPoint.Y, insertionPoint.Z),
            headerTextHeight, tableWidth, textStyleId);
        AppendRectangle(modelSpace, transaction, left, bottom, right, top);
        AppendLine(modelSpace, transaction, left, columnHeaderY, right, columnHeaderY);
        AppendLine(modelSpace, transaction, symbolDividerX, bottom, symbolDividerX, top);
        AppendLine(modelSpace, transaction, typeDividerX, bottom, typeDividerX, top);
        AppendLine(modelSpace, transaction, quantityDividerX, bottom, quantityDividerX, top);
        // Header text is centred 110 below the top, which is the middle of the 220-unit header
        // band.
        var columnHeaderCenterY = top - columnHeaderTextOffset;
        AppendLegendText(modelSpace, transaction, "SYMBOL",
            new Point3d(left + symbolWidth / 2.0, columnHeaderCenterY, insertionPoint.Z),
            columnHeaderTextHeight,
            symbolWidth - columnHeaderPadding,
            textStyleId);
        AppendLegendText(modelSpace, transaction, "COMPONENT",
            new Point3d(symbolDividerX + typeWidth / 2.0, columnHeaderCenterY, insertionPoint.Z),
            columnHeaderTextHeight,
            typeWidth - columnHeaderPadding,
            textStyleId);
        AppendLegendText(modelSpace, transaction, "TYPE / SIZE",
            new Point3d(typeDividerX + sizeWidth / 2.0, columnHeaderCenterY, insertionPoint.Z),
            columnHeaderTextHeight,
            sizeWidth - columnHeaderPadding,
            textStyleId);
        AppendLegendText(modelSpace, transaction, "QTY",
            new Point3d(quantityTextX, columnHeaderCenterY, insertionPoint.Z),
            columnHeaderTextHeight,
            quantityTextMaxWidth,
            textStyleId);

        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            // Row i runs from 440 × i below the header line down by one row height. Its text and
            // symbol are centred vertically in that band.
            var topRow = columnHeaderY - index * rowHeight;
            var bottomRow = topRow - rowHeight;
            var centerY = (topRow + bottomRow) / 2.0;
            // The last row gets no separator because the bottom edge of the frame already closes
            // it.
            if (index < entries.Count - 1)
            {
                AppendLine(modelSpace, transaction, left, bottomRow, right, bottomRow);
            }

            // The symbol box is the column width and row height less padding on both sides: 560 -
            // 100 = 460 wide and 440 - 90 = 350 tall.
            AppendLegendSymbol(
                database,
                modelSpace,
                transaction,
                entry,
                new Point3d(left + symbolWidth / 2.0, centerY, insertionPoint.Z),
                symbolWidth - 2 * symbolPaddingX,
                rowHeight - 2 * symbolPaddingY);
            AppendLegendText(modelSpace, transaction, LegendComponentName(entry.Properties),
                new Point3d(symbolDividerX + typeWidth / 2.0, centerY, insertionPoint.Z),
                bodyTextHeight,
                typeWidth - 2 * symbolPaddingX,
                textStyleId);
            // The size text is centred in the type/size column, 700 right of its divider, and
            // capped at 1300, inside the 1400 column width.
            AppendLegendText(modelSpace, transaction, LabelText(entry.Properties),
                new Point3d(typeDividerX + (quantityDividerX - typeDividerX) / 2.0, centerY, insertionPoint.Z),
                bodyTextHeight,
                typeTextMaxWidth,
                textStyleId);
            AppendLegendText(modelSpace, transaction, entry.Count.ToString(),
                new Point3d(quantityTextX, centerY, insertionPoint.Z),
                bodyTextHeight,
                quantityTextMaxWidth,
                textStyleId);
        }

        // The layer is relocked only if it was locked before. A missing layer reports unlocked, so
        // it is left as it is.
        if (legendLayerWasLocked)
        {
            SetLegendLayerLocked(database, transaction, true);
        }

        transaction.Commit();
        return entries.Count;
    }

    /// <summary>
    /// Adds " with Plenum Box" to the library's full display name when the component includes one.
    /// </summary>
    private static string LegendComponentDescription(ComponentProperties properties)
    {
        var name = ComponentLibrary.FullDisplayName(properties);
        return properties.IncludePlenumBox ? name + " with Plenum Box" : name;
    }

    private static string LegendComponentName(ComponentProperties properties)
    {
        var name = LegendComponentDescription(properties);
        // Blocks without a model choice also get an air-type suffix, for example "Name (Supply)".
        return ComponentLibrary.SupportsModelChoice(properties.BlockName)
            ? name
            : $"{name} ({AirTypeDisplayName(properties.Service)})";
    }

    /// <summary>
    /// Blocks with a model choice are labelled by their normalised model. All others get a size
    /// string, which may carry a type prefix.
    /// </summary>
    public static string LabelText(ComponentProperties properties)
    {
        if (ComponentLibrary.SupportsModelChoice(properties.BlockName))
        {
            return ComponentLibrary.NormalizeModel(properties.BlockName, properties.Model);
        }
        // Circular sizes use the AutoCAD %%c diameter code and the width only. Rectangular sizes
        // show width x height with up to two decimals, so 600 by 300 gives "600x300".
        var size = ComponentLibrary.NormalizeShape(properties.Shape) == "Circular"
            ? $"%%c{properties.Width:0.##}"
            : $"{properties.Width:0.##}x{properties.Height:0.##}";
        // Block-name tests are case-insensitive substring matches, checked in this order.
        var name = properties.BlockName.ToUpperInvariant();
        if (name.Contains("LINEAR_GRILLE"))
        {
            // Rows are clamped to 1 or 2. For example, GrilleRows 3 with a damper and no filter
            // gives "2R+D 600x300".
            var rows = $"{Math.Max(1, Math.Min(2, properties.GrilleRows))}R";
            if (properties.IncludeDamper) rows += "+D";
            if (properties.IncludeFilter) rows += "+F";
            return rows + " " + size;
        }
        if (name.Contains("4WAY_DIFFUSER"))
        {
            return (properties.IncludeDamper ? "A+D" : "A") + " " + size;
        }
        if (name.Contains("SLOT_DIFFUSER"))
        {
            // Slot diffusers show the normalised slot count, for example "2S 600x300".
            return $"{ComponentLibrary.NormalizeSlotCount(properties.SlotCount)}S {size}";
        }
        return size;
    }

    private static string AirTypeDisplayName(string service)
    {
        // Only the normalised names Return and Extract map to specific labels, and Extract is
        // shown as Exhaust. Every other value, including unknown ones, is shown as Supply.
        var normalized = DuctLayerStyle.NormalizeName(service);
        if (string.Equals(normalized, "Return", StringComparison.OrdinalIgnoreCase)) return "Return";
        return string.Equals(normalized, "Extract", StringComparison.OrdinalIgnoreCase)
            ? "Exhaust"
            : "Supply";
    }

    /// <summary>
    /// Places a single label using an obstacle list read fresh from the whole drawing, then links
    /// it to the component through the registry.
    /// </summary>
    private static void AppendComponentLabel(
        Database database,
        BlockTableRecord modelSpace,
        Transaction transaction,
        ObjectId componentId,
        BlockReference reference,
        ComponentProperties properties,
        double textHeight,
        ObjectId textStyleId)
    {
        var placement = LabelPlacement(modelSpace, transaction, reference, properties, textHeight);
        using var text = DuctEntityWriter.CreateAnnotationText(
            placement.Text,
            placement.Position,
            placement.Height,
            placement.Rotation,
            LayerName,
            textStyleId);
        AnnotationLabelRegistry.Attach(database, transaction, text, componentId, AnnotationLabelRegistry.ComponentAppName);
        modelSpace.AppendEntity(text);
        transaction.AddNewlyCreatedDBObject(text, true);
    }

    private static ComponentLabelPlacement LabelPlacement(
        BlockTableRecord modelSpace,
        Transaction transaction,
        BlockReference reference,
        ComponentProperties properties,
        double textHeight,
        List<LabelObstacle>? obstacles = null)
    {
        // Label text is computed once for sizing the anchor and again for the placement record.
        // Both calls use the same properties.
        GetSmartLabelAnchor(modelSpace, transaction, reference, textHeight, LabelText(properties), out var position, out var rotation, obstacles);
        return new ComponentLabelPlacement(LabelText(properties), position, textHeight, rotation);
    }

    /// <summary>
    /// Weight is added once for each obstacle a candidate label box overlaps.
    /// </summary>
    internal readonly record struct LabelObstacle(
        ObjectId Id,
        Extents3d Extents,
        double Weight);

    internal static void GetLabelAnchor(
        BlockReference reference,
        double textHeight,
        out Point3d position,
        out double rotation)
    {
        // Prefer the component's lower plan side when the block has usable
        // geometry; otherwise fall back to a point below the insertion point.
        position = reference.Position - Vector3d.YAxis * textHeight * 1.35;
        try
        {
            var extents = reference.GeometricExtents;
            position = new Point3d(
                (extents.MinPoint.X + extents.MaxPoint.X) / 2.0,
                extents.MinPoint.Y - textHeight * 0.85,
                reference.Position.Z);
        }
        catch
        {
        }
        // The rotation comes from the block's rotation through ReadableTextRotation.
        rotation = DuctEntityWriter.ReadableTextRotation(reference.Rotation);
    }

    internal static void GetSmartLabelAnchor(
        BlockTableRecord modelSpace,
        Transaction transaction,
        BlockReference reference,
        double textHeight,
        string labelText,
        out Point3d position,
        out double rotation,
        List<LabelObstacle>? obstacles = null)
    {
        // The plain anchor is computed first, so if the extents cannot be read the method returns
        // with that result.
        GetLabelAnchor(reference, textHeight, out position, out rotation);
        Extents3d extents;
        try
        {
            extents = reference.GeometricExtents;
        }
        catch
        {
            return;
        }
        var centerX = (extents.MinPoint.X + extents.MaxPoint.X) / 2.0;
        var centerY = (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0;
        // The gap between the block's extents and the nearest edge of the label is 1.05 text
        // heights.
        const double offsetScale = 1.05;
        var offset = textHeight * offsetScale;
        // Label length is estimated at 0.62 text heights per character, with %%c counted as one
        // character and a floor of two heights. With a text height of 2.5, "600x300" gives 7 × 2.5
        // × 0.62 = 10.85.
        var labelLength = Math.Max(
            textHeight * 2.0,
            labelText.Replace("%%c", "D").Length * textHeight * 0.62);
        var absCos = Math.Abs(Math.Cos(rotation));
        var absSin = Math.Abs(Math.Sin(rotation));
        // These are the half-sizes of the axis-aligned box around the rotated label, which is the
        // estimated length by 1.3 text heights. At rotation 0, the example above gives halfWidth
        // 5.425 and halfHeight 1.625.
        var halfWidth = labelLength / 2.0 * absCos + textHeight * 0.65 * absSin;
        var halfHeight = labelLength / 2.0 * absSin + textHeight * 0.65 * absCos;
        obstacles ??= ReadLabelObstacles(modelSpace.Database, transaction);
        // Candidates are below, above, right and left, and each one's index 0 to 3 is added to its
        // collision score. Overlap weights are at least 1000, so the index only breaks ties
        // between equal collisions. For example, below hitting one label scores 1000 while a clear
        // position above scores 1, so above wins.
        var best = new[]
        {
            new Point3d(centerX, extents.MinPoint.Y - offset - halfHeight, reference.Position.Z),
            new Point3d(centerX, extents.MaxPoint.Y + offset + halfHeight, reference.Position.Z),
            new Point3d(extents.MaxPoint.X + offset + halfWidth, centerY, reference.Position.Z),
            new Point3d(extents.MinPoint.X - offset - halfWidth, centerY, reference.Position.Z)
        }.Select((candidate, preference) => new
        {
            Position = candidate,
            Score = LabelCollisionScore(
                obstacles,
                reference.ObjectId,
                candidate,
                halfWidth,
                halfHeight) + preference
        }).OrderBy(item => item.Score).First();
        position = best.Position;
    }

    /// <summary>
    /// Sums the weights of the obstacles whose extents intersect the label box. The component's own
    /// extents are excluded.
    /// </summary>
    private static double LabelCollisionScore(
        IReadOnlyList<LabelObstacle> obstacles,
        ObjectId componentId,
        Point3d position,
        double halfWidth,
        double halfHeight)
    {
        var left = position.X - halfWidth;
        var right = position.X + halfWidth;
        var bottom = position.Y - halfHeight;
        var top = position.Y + halfHeight;
        var score = 0.0;
        foreach (var obstacle in obstacles)
        {
            if (obstacle.Id == componentId) continue;
            var other = obstacle.Extents;
            // The strict comparisons mean that boxes which only touch along an edge still count as
            // overlapping.
            score += obstacle.Weight *
                (right < other.MinPoint.X ||
                    left > other.MaxPoint.X ||
                    top < other.MinPoint.Y ||
                    bottom > other.MaxPoint.Y
                    ? 0.0
                    : 1.0);
        }
        return score;
    }

    /// <summary>
    /// Rectangular ducts weigh 10000 and all other obstacles 1000. Covering one rectangular duct
    /// therefore scores as much as covering ten labels.
    /// </summary>
    internal static List<LabelObstacle> ReadLabelObstacles(
        Database database,
        Transaction transaction,
        IEnumerable<ObjectId>? candidates = null)
    {
        var obstacles = new List<LabelObstacle>();
        foreach (var id in candidates ?? DuctQuery.Candidates(database, transaction, true))
        {
            if (id.IsErased || transaction.GetObject(id, OpenMode.ForRead, false) is not Entity entity)
            {
                continue;
            }
            var isDuct = Metadata.TryRead(entity, out var metadata);
            // Only the product's own annotation and component graphics are
            // obstacles. Avoid expensive extents for project-owned linework.
            var isAnnotation = isDuct ||
                ComponentMetadata.TryRead(entity, out _) ||
                string.Equals(entity.Layer, DuctEntityWriter.TextLayerName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entity.Layer, LayerName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entity.Layer, FlowAnnotationService.LayerName, StringComparison.OrdinalIgnoreCase);
            if (!isAnnotation) continue;
            // Entities whose extents cannot be computed are left out of the list rather than
            // aborting the scan.
            try
            {
                obstacles.Add(new LabelObstacle(
                    id,
                    entity.GeometricExtents,
                    isDuct && metadata.Shape == DuctShape.Rectangular ? 10000 : 1000));
            }
            catch
            {
            }
        }
        return obstacles;
    }

    /// <summary>
    /// Collects ids of candidate entities that carry component metadata. It uses its own read-only
    /// transaction, which is committed before the list is returned.
    /// </summary>
    internal static IReadOnlyList<ObjectId> ListComponentIds(Database database)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        OpenModelSpace(database, transaction, OpenMode.ForRead);
        var ids = new List<ObjectId>();
        foreach (var id in DuctQuery.Candidates(database, transaction, false))
        {
            if (id.IsErased || transaction.GetObject(id, OpenMode.ForRead, false) is not Entity entity)
            {
                continue;
            }
            if (ComponentMetadata.TryRead(entity, out _)) ids.Add(id);
        }
        transaction.Commit();
        return ids;
    }

    /// <summary>
    /// Reads component properties in a short transaction of its own. On any invalid, erased or
    /// non-component id it returns false without committing.
    /// </summary>
    private static bool TryReadProperties(
        Database database,
        ObjectId componentId,
        out ComponentProperties? properties)
    {
        properties = null;
        using var transaction = database.TransactionManager.StartTransaction();
        if (!componentId.IsValid || componentId.IsErased ||
            transaction.GetObject(componentId, OpenMode.ForRead, false) is not Entity entity ||
            !ComponentMetadata.TryRead(entity, out properties))
        {
            return false;
        }
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Grouping uses a copy of each record with airflow cleared. Components that differ only in
    /// airflow therefore fall into one group, and the group's count becomes the legend quantity.
    /// </summary>
    private static IReadOnlyList<ComponentGroup> ReadComponentGroups(
        Database database,
        IEnumerable<ObjectId> componentIds)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        var components = new List<ComponentProperties>();
        foreach (var id in componentIds)
        {
            // Invalid, erased and non-component ids are skipped, so they do not count toward any
            // quantity.
            if (!id.IsValid || id.IsErased ||
                transaction.GetObject(id, OpenMode.ForRead, false) is not Entity entity ||
                !ComponentMetadata.TryRead(entity, out var properties)) continue;
            components.Add(properties);
        }
        transaction.Commit();
        return [.. components
            .GroupBy(component => component with { AirflowCubicMetersPerHour = null })
            .Select(group => new ComponentGroup(group.Key, group.Count()))];
    }

    private static void AppendLegendSymbol(
        Database database,
        BlockTableRecord modelSpace,
        Transaction transaction,
        LegendEntry entry,
        Point3d targetCenter,
        double availableWidth,
        double availableHeight)
    {
        // The scale fits the preview inside the box and is clamped to between 0.01 and 1, so
        // previews are only shrunk, never enlarged. For example, a 920 × 250 preview in a 460 ×
        // 350 box gets min(0.5, 1.4) = 0.5.
        var scale = Math.Min(
            availableWidth / Math.Max(entry.Width, 1.0),
            availableHeight / Math.Max(entry.Height, 1.0));
        scale = Math.Max(0.01, Math.Min(1.0, scale));
        using var symbol = new BlockReference(Point3d.Origin, entry.BlockId)
        {
            Layer = DuctEntityWriter.ComponentLegendLayerName,
            ScaleFactors = new Scale3d(
                entry.BaseScale.X * scale,
                entry.BaseScale.Y * scale,
                entry.BaseScale.Z * scale),
            Color = ComponentLibrary.IsBuiltIn(entry.Properties.BlockName)
                ? ServiceColor(database, transaction, entry.Properties.Service)
                : ComponentStyle.ToAcadColor(
                    DrawingSettingsStore.ReadComponentColorRgb(database))
        };
        // The symbol is centred by moving the centre of its scaled extents onto the target. If the
        // extents throw, the insertion point is placed at the centre instead.
        try
        {
            var bounds = symbol.GeometricExtents;
            var drawingCenter = new Point3d(
                (bounds.MinPoint.X + bounds.MaxPoint.X) / 2.0,
                (bounds.MinPoint.Y + bounds.MaxPoint.Y) / 2.0,
                0);
            symbol.TransformBy(Matrix3d.Displacement(targetCenter - drawingCenter));
        }
        catch
        {
            symbol.Position = targetCenter;
        }
        modelSpace.AppendEntity(symbol);
        transaction.AddNewlyCreatedDBObject(symbol, true);
    }

    /// <summary>
    /// Uses the service layer's colour when that layer exists; otherwise it falls back to the
    /// service's ACI colour index.
    /// </summary>
    private static Color ServiceColor(Database database, Transaction transaction, string service)
    {
        var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        var layerName = DuctLayerStyle.LayerName(service);
        if (layerTable.Has(layerName) &&
            transaction.GetObject(layerTable[layerName], OpenMode.ForRead) is LayerTableRecord layer)
        {
            return layer.Color;
        }
        return Color.FromColorIndex(ColorMethod.ByAci, DuctLayerStyle.ColorIndex(service));
    }

    /// <summary>
    /// Erases every model-space entity on the legend layer, including symbol blocks, lines and
    /// text.
    /// </summary>
    private static void ErasePreviousLegend(BlockTableRecord modelSpace, Transaction transaction)
    {
        foreach (ObjectId id in modelSpace)
        {
            if (transaction.GetObject(id, OpenMode.ForRead, false) is Entity entity &&
                string.Equals(entity.Layer, DuctEntityWriter.ComponentLegendLayerName, StringComparison.OrdinalIgnoreCase))
            {
                ((Entity)transaction.GetObject(id, OpenMode.ForWrite, false, true)).Erase();
            }
        }
    }

    /// <summary>
    /// Sets the legend layer's lock state and returns the state it had before. A missing layer
    /// returns false and changes nothing.
    /// </summary>
    private static bool SetLegendLayerLocked(
        Database database,
        Transaction transaction,
        bool isLocked)
    {
        var layerTable = (LayerTable)transaction.GetObject(
            database.LayerTableId,
            OpenMode.ForRead);
        if (!layerTable.Has(DuctEntityWriter.ComponentLegendLayerName)) return false;
        var layer = (LayerTableRecord)transaction.GetObject(
            layerTable[DuctEntityWriter.ComponentLegendLayerName],
            OpenMode.ForWrite);
        var wasLocked = layer.IsLocked;
        layer.IsLocked = isLocked;
        return wasLocked;
    }

    private static void AppendLegendText(
        BlockTableRecord modelSpace,
        Transaction transaction,
        string value,
        Point3d point,
        double height,
        double maxWidth,
        ObjectId textStyleId)
    {
        // The middle-centre attachment makes Location the centre of the cell. Text colour follows
        // the layer.
        using var text = new MText
        {
            Contents = value,
            Location = point,
            TextHeight = height,
            // A fixed table-width text box lets AutoCAD wrap values that do not
            // fit.
            Width = double.IsInfinity(maxWidth) || maxWidth >= double.MaxValue ? 0 : maxWidth,
            Attachment = AttachmentPoint.MiddleCenter,
            Layer = DuctEntityWriter.ComponentLegendLayerName,
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256),
            TextStyleId = textStyleId
        };
        modelSpace.AppendEntity(text);
        transaction.AddNewlyCreatedDBObject(text, true);
    }

    private static void AppendRectangle(
        BlockTableRecord modelSpace,
        Transaction transaction,
        double minX,
        double minY,
        double maxX,
        double maxY)
    {
        // Builds a closed four-vertex outline on the legend layer, with no bulges or widths.
        using var polyline = new Polyline(4)
        {
            Closed = true,
            Layer = DuctEntityWriter.ComponentLegendLayerName,
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256)
        };
        polyline.AddVertexAt(0, new Point2d(minX, minY), 0, 0, 0);
        polyline.AddVertexAt(1, new Point2d(maxX, minY), 0, 0, 0);
        polyline.AddVertexAt(2, new Point2d(maxX, maxY), 0, 0, 0);
        polyline.AddVertexAt(3, new Point2d(minX, maxY), 0, 0, 0);
        modelSpace.AppendEntity(polyline);
        transaction.AddNewlyCreatedDBObject(polyline, true);
    }

    private static void AppendLine(
        BlockTableRecord modelSpace,
        Transaction transaction,
        double x1,
        double y1,
        double x2,
        double y2)
    {
        // Lines are drawn at Z = 0, while legend text uses the insertion point's Z.
        using var line = new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0))
        {
            Layer = DuctEntityWriter.ComponentLegendLayerName,
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256)
        };
        modelSpace.AppendEntity(line);
        transaction.AddNewlyCreatedDBObject(line, true);
    }

    /// <summary>
    /// Model space opens for write unless the caller asks for another mode.
    /// </summary>
    private static BlockTableRecord OpenModelSpace(
        Database database,
        Transaction transaction,
        OpenMode mode = OpenMode.ForWrite)
    {
        var table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        return (BlockTableRecord)transaction.GetObject(
            table[BlockTableRecord.ModelSpace],
            mode);
    }

    /// <summary>
    /// Categories rank in fixed order from Diffusers at 0 to Equipment at 5. Unknown, empty and
    /// null categories all get 6 and sort last.
    /// </summary>
    private static int CategoryOrder(string category)
    {
        if (string.Equals(category, "Diffusers", StringComparison.OrdinalIgnoreCase)) return 0;
        if (string.Equals(category, "Grilles", StringComparison.OrdinalIgnoreCase)) return 1;
        if (string.Equals(category, "Nozzles", StringComparison.OrdinalIgnoreCase)) return 2;
        if (string.Equals(category, "Dampers", StringComparison.OrdinalIgnoreCase)) return 3;
        if (string.Equals(category, "Accessories", StringComparison.OrdinalIgnoreCase)) return 4;
        return string.Equals(category, "Equipment", StringComparison.OrdinalIgnoreCase) ? 5 : 6;
    }

    private sealed record ComponentGroup(ComponentProperties Properties, int Count);

    private readonly record struct ComponentLabelPlacement(
        string Text,
        Point3d Position,
        double Height,
        double Rotation);

    /// <summary>
    /// BlockId and BaseScale come from the preview block reference. Width and Height are its
    /// measured extents, or the 400 × 250 defaults when those cannot be read.
    /// </summary>
    private sealed record LegendEntry(
        ComponentProperties Properties,
        int Count,
        ObjectId BlockId,
        Scale3d BaseScale,
        double Width,
        double Height);
}
