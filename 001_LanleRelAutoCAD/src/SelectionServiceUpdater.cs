/*
 * Moves the user's pre-selected duct entities, together with the connected duct network they
 * belong to, onto the layer for a chosen service. TryApplyToImpliedSelection resolves the targets,
 * then under a document lock calls PrepareLayers, UpdateSelectedEntities and RestoreLayerLocks in
 * that order, with the restore in a finally so locks return even if the update throws. Plain ducts
 * are relayered and set to ByLayer color in one transaction; components are collected and rebuilt
 * afterwards through ComponentLibrary with the new service. The result is true when nothing was
 * selected or everything updated, and false with a message otherwise.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace LanleRel.AutoCAD;

internal static class SelectionServiceUpdater
{
    /// <summary>
    /// Returns true with a zero count and an empty message when nothing usable is preselected.
    /// </summary>
    public static bool TryApplyToImpliedSelection(Document document, string service, out int updatedCount, out string message)
    {
        updatedCount = 0;
        message = string.Empty;

        // Reads the pickfirst selection made before the command ran; no prompt is shown.
        var selection = document.Editor.SelectImplied();
        if (selection.Status != PromptStatus.OK || selection.Value is null)
        {
            return true;
        }

        // Null, invalid and erased ids are dropped and duplicates removed, so each entity is
        // handled once.
        var selectedIds = selection.Value.GetObjectIds()
            .Where(objectId => !objectId.IsNull && objectId.IsValid && !objectId.IsErased)
            .Distinct()
            .ToArray();

        if (selectedIds.Length == 0)
        {
            return true;
        }

        var normalized = DuctLayerStyle.NormalizeName(service);
        var network = ConnectedDuctNetwork.Resolve(document.Database, selectedIds);
        // When the network resolves to nothing, the selection itself is updated.
        var targets = network.Length > 0 ? network : selectedIds;
        var lockedLayerIds = new HashSet<ObjectId>();

        try
        {
            using (document.LockDocument())
            {
                lockedLayerIds = PrepareLayers(document.Database, targets, DuctLayerStyle.LayerName(normalized));
                try
                {
                    updatedCount = UpdateSelectedEntities(document.Database, targets, normalized, out message);
                }
                finally
                {
                    RestoreLayerLocks(document.Database, lockedLayerIds);
                }
            }

            // Restores the user's original selection, not the expanded network.
            document.Editor.SetImpliedSelection(selectedIds);
            // A message from a component that failed to rebuild makes the result false even when
            // other entities were updated.
            return string.IsNullOrWhiteSpace(message);
        }
        catch (Exception exception)
        {
            message = $"Could not update selected 2Duct elements: {exception.Message}";
            return false;
        }
    }

    private static HashSet<ObjectId> PrepareLayers(
        Database database,
        IReadOnlyList<ObjectId> selectedIds,
        string targetLayerName)
    {
        // Temporarily unlock only the layers the plugin has to write, then restore
        // every layer the user had locked afterward.
        var lockedLayerIds = new HashSet<ObjectId>();
        // Every layer locked before any change is recorded first, so RestoreLayerLocks relocks
        // exactly those and layers that were already unlocked stay unlocked.
        using (var transaction = database.TransactionManager.StartTransaction())
        {
            var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            foreach (var layerId in layerTable)
            {
                if (transaction.GetObject(layerId, OpenMode.ForRead, false) is LayerTableRecord layer && layer.IsLocked)
                {
                    lockedLayerIds.Add(layerId);
                }
            }

            // Called before the target layer is looked up by name below, so any layer records it
            // adds are found by Has.
            DrawingSettingsStore.EnsureDuctLayerTableRecords(database, transaction);
            var layerIdsToUnlock = new HashSet<ObjectId>();
            foreach (var objectId in selectedIds)
            {
                if (transaction.GetObject(objectId, OpenMode.ForRead, false) is Entity entity)
                {
                    layerIdsToUnlock.Add(entity.LayerId);
                }
            }

            layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
            if (layerTable.Has(targetLayerName))
            {
                layerIdsToUnlock.Add(layerTable[targetLayerName]);
            }

            // Both the layers the entities sit on now and the target layer are unlocked here.
            foreach (var layerId in layerIdsToUnlock)
            {
                if (transaction.GetObject(layerId, OpenMode.ForWrite, false) is LayerTableRecord layer)
                {
                    layer.IsLocked = false;
                }
            }

            transaction.Commit();
        }

        return lockedLayerIds;
    }

    private static int UpdateSelectedEntities(
        Database database,
        IReadOnlyList<ObjectId> selectedIds,
        string service,
        out string message)
    {
        message = string.Empty;
        var updatedCount = 0;
        // Components are not edited in this transaction; they are rebuilt after it commits.
        var componentsToReplace = new List<(ObjectId ObjectId, ComponentProperties Properties)>();
        var layerName = DuctLayerStyle.LayerName(service);

        using (var transaction = database.TransactionManager.StartTransaction())
        {
            foreach (var objectId in selectedIds)
            {
                if (transaction.GetObject(objectId, OpenMode.ForRead, false) is not Entity entity)
                {
                    continue;
                }

                // The component check comes first, so a component is rebuilt even if it also sits
                // on a duct layer.
                if (ComponentMetadata.TryRead(entity, out var component))
                {
                    componentsToReplace.Add((objectId, component));
                    continue;
                }

                var isRouteDuct = Metadata.TryRead(entity, out var metadata);
                // Entities without route metadata are still relayered when they sit on a duct
                // layer; anything else is skipped and not counted.
                if (!isRouteDuct && !DuctLayerStyle.IsDuctLayerName(entity.Layer))
                {
                    continue;
                }

                // The final true opens the entity even when its layer is locked.
                var writableEntity = (Entity)transaction.GetObject(
                    objectId,
                    OpenMode.ForWrite,
                    false,
                    true);

                writableEntity.Layer = layerName;
                // Color index 256 with ByLayer makes the entity take the color of its new layer.
                writableEntity.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                    Autodesk.AutoCAD.Colors.ColorMethod.ByLayer,
                    256);

                if (isRouteDuct)
                {
                    // Route ducts also get their stored service updated, not just their layer.
                    Metadata.UpdateService(transaction, database, writableEntity, metadata, service);
                }

                updatedCount++;
            }

            transaction.Commit();
        }

        // Components are rebuilt by the component library with the new service.
        foreach (var (objectId, properties) in componentsToReplace)
        {
            // Each successful rebuild adds one to the count; only the first failure message is
            // kept.
            if (ComponentLibrary.TryUpdate(database, objectId, properties with { Service = service }, out var replaceMessage))
            {
                updatedCount++;
            }
            else if (string.IsNullOrWhiteSpace(message))
            {
                message = replaceMessage;
            }
        }

        if (updatedCount > 0)
        {
            // The display is refreshed only when at least one entity changed.
            DuctDisplayService.Refresh(database, force: false);
        }

        return updatedCount;
    }

    private static void RestoreLayerLocks(Database database, IEnumerable<ObjectId> layerIds)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        foreach (var layerId in layerIds)
        {
            // Layers erased since the snapshot are skipped.
            if (!layerId.IsNull
                && layerId.IsValid
                && !layerId.IsErased
                && transaction.GetObject(layerId, OpenMode.ForWrite, false) is LayerTableRecord layer)
            {
                layer.IsLocked = true;
            }
        }

        transaction.Commit();
    }
}
