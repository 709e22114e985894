/*
 * Keeps airflow labels in an AutoCAD drawing for ducts and airflow-terminal blocks. The set of
 * labeled targets is not stored on its own; it is rebuilt from xdata on existing TEXT/MTEXT
 * entities, where each record holds a target's handle under one of two registered app names.
 * WriteLabels replaces that set with the qualifying selected entities, and Refresh reuses the set
 * read from the drawing. Both pass the handles and the scanned candidate ids to
 * FlowCombinedLabelWriter, which also handles removal. LegacyRewrite draws the labels itself: it
 * erases the flow text layer, keeps the positions of moved labels, and groups each new label with
 * its base label.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanleRel.Core.Airflow;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

internal static class FlowAnnotationService
{
    /// <summary>
    /// Layer for flow text. LegacyRewrite erases every entity on this layer, not only the labels it
    /// created.
    /// </summary>
    internal const string LayerName = "2DUCT_FLOW_TEXT";
    /// <summary>
    /// Xdata on a label is laid out as [app name, target handle string], and the readers take the
    /// handle from index 1.
    /// </summary>
    internal const string DuctAppName = "2DUCT_FLOW_LABEL";
    internal const string ComponentAppName = "2DUCT_COMPONENT_FLOW_LABEL";

    /// <summary>
    /// Returns true when any TEXT/MTEXT candidate carries a target handle under either app name. It
    /// opens its own transaction through ReadTargets.
    /// </summary>
    public static bool HasLabels(Database database)
    {
        FlowLabelTargets targets = ReadTargets(database);
        return targets.DuctHandles.Count > 0 || targets.ComponentHandles.Count > 0;
    }

    public static int WriteLabels(Database database, IEnumerable<ObjectId> targetIds)
    {
        // ReadTargets is still needed here for its Candidates array. The recovered handles are
        // cleared so the selection replaces the old targets rather than adding to them.
        FlowLabelTargets targets = ReadTargets(database);
        targets.DuctHandles.Clear();
        targets.ComponentHandles.Clear();
        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in targetIds.Distinct())
            {
                if (id.IsNull || id.IsErased)
                    continue;
                // Erased objects are not opened, and non-entities are skipped.
                if (transaction.GetObject(id, OpenMode.ForRead, false) is not Entity entity)
                    continue;
                // Duct metadata is checked first, so an entity that qualifies as a duct is never
                // also counted as a component.
                if (Metadata.TryRead(entity, out Metadata.DuctMetadata metadata) && DuctEntityWriter.CanLabel(metadata))
                {
                    targets.DuctHandles.Add(id.Handle.ToString());
                }
                else if (entity is BlockReference && ComponentMetadata.TryRead(entity, out ComponentProperties properties) &&
                         ComponentLibrary.IsAirflowTerminal(properties))
                {
                    targets.ComponentHandles.Add(id.Handle.ToString());
                }
            }
            // Nothing was modified; committing just ends the read-only transaction.
            transaction.Commit();
        }
        // When nothing in the selection qualifies, Rewrite is not called, the drawing stays
        // unchanged, and 0 is returned.
        return targets.DuctHandles.Count > 0 || targets.ComponentHandles.Count > 0
            ? Rewrite(database, targets)
            : 0;
    }

    /// <summary>
    /// Rewrites the labels for the targets already recorded in the drawing's label xdata. Returns 0
    /// without writing when there are none.
    /// </summary>
    public static int Refresh(Database database)
    {
        FlowLabelTargets targets = ReadTargets(database);
        return targets.DuctHandles.Count > 0 || targets.ComponentHandles.Count > 0
            ? Rewrite(database, targets)
            : 0;
    }

    public static int RemoveFlowData(Database database)
    {
        return FlowCombinedLabelWriter.RemoveFlowData(database);
    }

    internal static int RemoveSelectedFlowData(Database database, IEnumerable<ObjectId> selected)
    {
        return FlowCombinedLabelWriter.RemoveSelectedFlowData(database, selected);
    }

    private static int Rewrite(Database database, FlowLabelTargets targets)
    {
        return FlowCombinedLabelWriter.Rewrite(database, targets.DuctHandles, targets.ComponentHandles, targets.Candidates);
    }

    /// <summary>
    /// Recomputes airflow for the whole drawing, then makes two passes over model space in one
    /// transaction. The first erases old flow text and saves the positions of labeled texts. The
    /// second creates a new label for each recorded target that still qualifies. It returns the
    /// number of labels created.
    /// </summary>
    private static int LegacyRewrite(Database database, FlowLabelTargets targets)
    {
        DuctAirflowResult results = DuctAirflowCalculator.Calculate(database);
        // Text heights are stored in millimetres and converted to drawing units before any
        // geometry is computed.
        double textHeight = DrawingUnitConverter.MillimetersToDrawing(
            database,
            DrawingSettingsStore.ReadAnnotationTextHeight(database));
        double flowTextHeight = DrawingUnitConverter.MillimetersToDrawing(
            database,
            DrawingSettingsStore.ReadFlowDataTextHeight(database));
        string textFontName = DrawingSettingsStore.ReadAnnotationFontName(database);
        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            BlockTable table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(
                table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            // Both app names must be registered before the xdata is written in AppendLabel,
            // because AutoCAD rejects xdata for an unregistered application.
            EnsureLayer(database, transaction);
            DuctEntityWriter.EnsureAnnotationLayer(database, transaction, DuctEntityWriter.TextLayerName);
            DuctEntityWriter.EnsureAnnotationLayer(database, transaction, ComponentAnnotationWriter.LayerName);
            EnsureRegApp(database, transaction, DuctAppName);
            EnsureRegApp(database, transaction, ComponentAppName);

            // The prefixes keep a duct label and a component label for the same handle apart.
            // Case-insensitive keys match the handle sets.
            Dictionary<string, (Point3d Position, double Rotation)> customPositions = new(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId id in modelSpace)
            {
                if (id.IsErased)
                    continue;
                if (transaction.GetObject(id, OpenMode.ForRead, false) is not Entity entity)
                    continue;
                if (!string.Equals(entity.Layer, LayerName, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Only DBText carrying a target handle contributes a saved position and rotation,
                // so a label moved by hand reappears where it was left.
                if (entity is DBText text)
                {
                    string targetHandle = ReadTargetHandle(entity, DuctAppName);
                    if (targetHandle is not null)
                    {
                        customPositions["2DUCT_FLOW_LABEL:" + targetHandle] = (text.Position, text.Rotation);
                    }
                    string componentHandle = ReadTargetHandle(entity, ComponentAppName);
                    if (componentHandle is not null)
                    {
                        customPositions["2DUCT_COMPONENT_FLOW_LABEL:" + componentHandle] = (text.Position, text.Rotation);
                    }
                }
                // Reopened for write with forceOpenOnLockedLayer set, so erasing also works when
                // the flow layer is locked.
                transaction.GetObject(id, OpenMode.ForWrite, false, true).Erase();
            }

            ObjectId textStyleId = DuctEntityWriter.EnsureAnnotationSupport(database, transaction, textFontName);
            int count = 0;
            // Entities erased in the first pass still appear in the enumeration and are skipped by
            // the IsErased check.
            foreach (ObjectId id in modelSpace)
            {
                if (id.IsErased)
                    continue;
                if (transaction.GetObject(id, OpenMode.ForRead, false) is not Entity entity)
                    continue;
                string handle = id.Handle.ToString();
                if (targets.DuctHandles.Contains(handle) && Metadata.TryRead(entity, out Metadata.DuctMetadata metadata) &&
                    DuctEntityWriter.CanLabel(metadata))
                {
                    Vector3d delta = metadata.End - metadata.Start;
                    // A duct of near-zero length has no usable direction, so it gets no label.
                    if (delta.Length <= 0.001)
                        continue;
                    double rotation = DuctEntityWriter.ReadableTextRotation(Math.Atan2(delta.Y, delta.X));
                    // This is the left-hand perpendicular of the text direction, and the label is
                    // moved the opposite way. For rotation 0, textHeight 2.5 and flowTextHeight
                    // 2.0: the normal is (0,1,0), offset = (1.625 + 1.3) × 1.5 = 4.3875, and the
                    // label sits 4.3875 below the midpoint.
                    var normal = new Vector3d(-Math.Sin(rotation), Math.Cos(rotation), 0);
                    double? flow = results.GetFlow(id);
                    double? velocity = Velocity(metadata, flow);
                    double offset = (textHeight * 0.65 + flowTextHeight * 0.65) * 1.5;
                    (Point3d Position, double Rotation) position = customPositions.TryGetValue("2DUCT_FLOW_LABEL:" + handle, out (Point3d Position, double Rotation) saved)
                        ? saved
                        : (metadata.Midpoint - normal * offset, rotation);
                    // The text is the flow, three spaces, then the velocity. A missing value shows
                    // as a dash.
                    count += AppendLabel(database, modelSpace, transaction,
                        FormatFlow(flow) + "   " + FormatVelocity(velocity),
                        position.Position, flowTextHeight, position.Rotation,
                        textStyleId, DuctAppName, handle, metadata.Label, metadata.Midpoint, textHeight, rotation,
                        DuctEntityWriter.TextLayerName);
                }
                else if (targets.ComponentHandles.Contains(handle) && entity is BlockReference reference &&
                         ComponentMetadata.TryRead(entity, out ComponentProperties properties) &&
                         ComponentLibrary.IsAirflowTerminal(properties))
                {
                    // Components use the anchor and rotation of their base label in place of a
                    // duct direction. The offset formula is the same.
                    ComponentAnnotationWriter.GetLabelAnchor(reference, textHeight, out Point3d basePosition, out double baseRotation);
                    var normal = new Vector3d(-Math.Sin(baseRotation), Math.Cos(baseRotation), 0);
                    double offset = (textHeight * 0.65 + flowTextHeight * 0.65) * 1.5;
                    (Point3d Position, double Rotation) position = customPositions.TryGetValue("2DUCT_COMPONENT_FLOW_LABEL:" + handle, out (Point3d Position, double Rotation) saved)
                        ? saved
                        : (basePosition - normal * offset, baseRotation);
                    // Component labels show the airflow stored in the block's properties, not the
                    // value from the calculator.
                    count += AppendLabel(database, modelSpace, transaction,
                        FormatFlow(properties.AirflowCubicMetersPerHour),
                        position.Position, flowTextHeight, position.Rotation,
                        textStyleId, ComponentAppName, handle, ComponentAnnotationWriter.LabelText(properties),
                        basePosition, textHeight, baseRotation, ComponentAnnotationWriter.LayerName);
                }
            }
            transaction.Commit();
            return count;
        }
    }

    /// <summary>
    /// Rectangular ducts use width and height. Every other shape uses the diameter.
    /// </summary>
    public static double? Velocity(Metadata.DuctMetadata metadata, double? airflow) =>
        metadata.Shape == DuctShape.Rectangular
            ? AirVelocityCalculator.CalculateRectangular(airflow, metadata.Width, metadata.Height)
            : AirVelocityCalculator.CalculateCircular(airflow, metadata.Diameter);

    /// <summary>
    /// Always returns 1, so callers can count the labels created.
    /// </summary>
    private static int AppendLabel(
        Database database,
        BlockTableRecord modelSpace,
        Transaction transaction,
        string value,
        Point3d position,
        double textHeight,
        double rotation,
        ObjectId textStyleId,
        string appName,
        string targetHandle,
        string baseLabelText,
        Point3d baseLabelAnchor,
        double baseLabelHeight,
        double baseLabelRotation,
        string baseLabelLayer)
    {
        using DBText text = DuctEntityWriter.CreateAnnotationText(value, position, textHeight, rotation, LayerName, textStyleId);
        // This handle record is what ReadTargets later reads to rebuild the target set.
        text.XData = new ResultBuffer(
            new TypedValue((int)DxfCode.ExtendedDataRegAppName, appName),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, targetHandle));
        modelSpace.AppendEntity(text);
        transaction.AddNewlyCreatedDBObject(text, true);
        // Grouping happens after the append because the group needs the ObjectId of an entity that
        // is already in the database.
        GroupWithBaseLabel(database, modelSpace, transaction, text.ObjectId, appName, targetHandle, baseLabelText, baseLabelAnchor, baseLabelHeight, baseLabelRotation, baseLabelLayer, textStyleId);
        return 1;
    }

    /// <summary>
    /// Chooses the DBText on either annotation layer whose text matches baseLabelText exactly
    /// (case-sensitive) and lies closest to the anchor. On equal distance, the first one found is
    /// kept. If none matches, a new base label is created at the anchor.
    /// </summary>
    private static void GroupWithBaseLabel(
        Database database,
        BlockTableRecord modelSpace,
        Transaction transaction,
        ObjectId flowLabelId,
        string appName,
        string targetHandle,
        string baseLabelText,
        Point3d anchor,
        double baseLabelHeight,
        double baseLabelRotation,
        string baseLabelLayer,
        ObjectId textStyleId)
    {
        ObjectId closestLabelId = ObjectId.Null;
        double closestDistance = double.MaxValue;

        foreach (ObjectId id in modelSpace)
        {
            if (id == flowLabelId || id.IsErased)
                continue;
            if (transaction.GetObject(id, OpenMode.ForRead, false) is not DBText candidate)
                continue;
            if (!string.Equals(candidate.Layer, DuctEntityWriter.TextLayerName, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(candidate.Layer, ComponentAnnotationWriter.LayerName, StringComparison.OrdinalIgnoreCase))
                continue;
            if (!string.Equals(candidate.TextString, baseLabelText, StringComparison.Ordinal))
                continue;
            double distance = candidate.Position.DistanceTo(anchor);
            if (distance >= closestDistance)
                continue;
            closestDistance = distance;
            closestLabelId = id;
        }

        if (closestLabelId.IsNull)
        {
            using DBText baseLabel = DuctEntityWriter.CreateAnnotationText(
                baseLabelText,
                anchor,
                baseLabelHeight,
                baseLabelRotation,
                baseLabelLayer,
                textStyleId);
            modelSpace.AppendEntity(baseLabel);
            transaction.AddNewlyCreatedDBObject(baseLabel, true);
            closestLabelId = baseLabel.ObjectId;
        }

        // Use targetHandle as part of the key so each target gets its own group.
        var groupDict = (DBDictionary)transaction.GetObject(
            database.GroupDictionaryId, OpenMode.ForWrite);
        // For example, a duct with handle 1A2B gets the group name "2DUCT_DUCT_LABEL_1A2B".
        string groupName = "2DUCT_" + (appName == DuctAppName ? "DUCT" : "COMP") + "_LABEL_" + targetHandle;

        // Remove any stale group under this exact name so we don't error out
        // on "already exists" when reusing the same instance.
        if (groupDict.Contains(groupName))
        {
            ObjectId stale = groupDict.GetAt(groupName);
            groupDict.Remove(groupName);
            if (!stale.IsNull && !stale.IsErased)
            {
                transaction.GetObject(stale, OpenMode.ForWrite, false).Erase();
            }
        }

        // The group is created unnamed and selectable. Its name comes from its key in the group
        // dictionary.
        using var group = new Group(string.Empty, true);
        groupDict.SetAt(groupName, group);
        transaction.AddNewlyCreatedDBObject(group, true);
        // Members are appended only after the group is in the database.
        group.Append(new ObjectIdCollection { closestLabelId, flowLabelId });
    }

    /// <summary>
    /// Collects candidate ids from DuctQuery and checks the TEXT/MTEXT class names through
    /// ObjectClass, which avoids opening other objects. It then gathers the target handles from
    /// both app names. The transaction is committed before the results are returned.
    /// </summary>
    private static FlowLabelTargets ReadTargets(Database database)
    {
        FlowLabelTargets targets = new();
        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            targets.Candidates = DuctQuery.Candidates(database, transaction, true).ToArray();
            foreach (ObjectId id in targets.Candidates)
            {
                if (id.ObjectClass.DxfName != "TEXT" && id.ObjectClass.DxfName != "MTEXT")
                    continue;
                if (id.IsErased)
                    continue;
                if (transaction.GetObject(id, OpenMode.ForRead, false) is not Entity entity)
                    continue;
                ReadTarget(entity, DuctAppName, targets.DuctHandles);
                ReadTarget(entity, ComponentAppName, targets.ComponentHandles);
            }
            transaction.Commit();
            return targets;
        }
    }

    /// <summary>
    /// Needs at least two xdata values with a string second value. Duplicates collapse in the
    /// case-insensitive set.
    /// </summary>
    private static void ReadTarget(Entity entity, string appName, HashSet<string> targets)
    {
        using ResultBuffer? buffer = entity.GetXDataForApplication(appName);
        TypedValue[]? values = buffer?.AsArray();
        if (values is not null && values.Length > 1 && values[1].Value is string targetHandle)
        {
            targets.Add(targetHandle);
        }
    }

    private static string? ReadTargetHandle(Entity entity, string appName)
    {
        using ResultBuffer? buffer = entity.GetXDataForApplication(appName);
        TypedValue[]? values = buffer?.AsArray();
        // Returns null when there is no xdata for the app or when the second value is not a
        // string.
        return values is not null && values.Length > 1 && values[1].Value is string targetHandle ? targetHandle : null;
    }

    private static string FormatFlow(double? value) =>
        value is null ? "—" : $"{value.Value:0.##} m³/h";

    private static string FormatVelocity(double? value) =>
        value is null ? "—" : $"{value.Value:0.00} m/s";

    private static void EnsureRegApp(Database database, Transaction transaction, string appName)
    {
        RegAppTable table = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForRead);
        if (table.Has(appName))
            return;
        // The table is upgraded to write only when the record is missing.
        table.UpgradeOpen();
        using RegAppTableRecord record = new();
        record.Name = appName;
        table.Add(record);
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    private static void EnsureLayer(Database database, Transaction transaction)
    {
        LayerTable table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        // An existing layer is left as it is, even if its colour or plot setting differ from the
        // ones below.
        if (table.Has(LayerName))
            return;
        table.UpgradeOpen();
        using LayerTableRecord layer = new()
        {
            Name = LayerName,
            Color = Color.FromColorIndex(ColorMethod.ByAci, 7),
            IsPlottable = true
        };
        table.Add(layer);
        transaction.AddNewlyCreatedDBObject(layer, true);
    }

    /// <summary>
    /// Holds the handle sets and candidate ids. Candidates stays empty until ReadTargets assigns
    /// it.
    /// </summary>
    private sealed class FlowLabelTargets
    {
        public HashSet<string> DuctHandles { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> ComponentHandles { get; } = new(StringComparer.OrdinalIgnoreCase);
        public ObjectId[] Candidates { get; set; } = Array.Empty<ObjectId>();
    }
}
