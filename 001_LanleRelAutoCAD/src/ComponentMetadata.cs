/*
 * Stores and recovers a component's properties as extended entity data on AutoCAD entities. Attach
 * registers the application name when needed and writes a fixed, ordered list of values. TryRead
 * reads that list back by position, accepting records under either the current or the legacy
 * application name and filling defaults for trailing fields that shorter records lack. List
 * applies TryRead to every model space entity. Writer and reader share one positional layout, so a
 * new field has to be appended at the end of both.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace LanleRel.AutoCAD;
internal static class ComponentMetadata
{
    internal const string AppName = "2DUCT_COMPONENT";
    internal const string LegacyAppName = "CADVENT_COMPONENT";

    /// <summary>
    /// Runs inside the caller's transaction and does not commit it, and the entity must be open for
    /// write. Several values are normalized or clamped before writing, so the stored record can
    /// differ from the properties passed in.
    /// </summary>
    public static void Attach(
        Transaction transaction,
        Database database,
        Entity entity,
        ComponentProperties properties)
    {
        // The application name has to exist in the registered application table before extended
        // data can use it, so this runs before the buffer is assigned.
        EnsureRegApp(transaction, database);
        // Position is the format: index 0 is the app name, index 1 is a constant string that
        // TryRead does not check, indexes 2 to 7 are required, and index 8 onward is optional on
        // read. Booleans are stored as "1" or "0" text. Grille rows are clamped to 1 to 2, so 5
        // becomes 2 and 0 becomes 1. Airflow uses invariant round-trip formatting, and null is
        // stored as an empty string, which TryRead turns back into null.
        entity.XData = new ResultBuffer(
            new TypedValue((int)DxfCode.ExtendedDataRegAppName, AppName),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, "8"),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, properties.BlockName),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, properties.DisplayName),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, properties.Category),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, DuctLayerStyle.NormalizeName(properties.Service)),
            new TypedValue((int)DxfCode.ExtendedDataReal, properties.Width),
            new TypedValue((int)DxfCode.ExtendedDataReal, properties.Height),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, ComponentLibrary.NormalizeShape(properties.Shape)),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, properties.ShowAirflowArrows ? "1" : "0"),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, ComponentLibrary.NormalizeSlotCount(properties.SlotCount).ToString()),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, properties.IncludePlenumBox ? "1" : "0"),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, Math.Max(1, Math.Min(2, properties.GrilleRows)).ToString()),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, properties.IncludeDamper ? "1" : "0"),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, properties.IncludeFilter ? "1" : "0"),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, ComponentLibrary.NormalizeMountingType(properties.MountingType)),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, ComponentLibrary.NormalizeModel(properties.BlockName, properties.Model)),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, properties.AirflowCubicMetersPerHour?.ToString("R", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty)
        );
    }

    /// <summary>
    /// Returns false with null properties when the entity has no record under either name, or when
    /// any of the first eight values is missing or of the wrong type.
    /// </summary>
    public static bool TryRead(Entity entity, out ComponentProperties? properties)
    {
        // The current application name is tried first, and the legacy name is consulted only when
        // the entity has no data under the current one.
        properties = null;
        using ResultBuffer? buffer = entity.GetXDataForApplication(AppName)
            ?? entity.GetXDataForApplication(LegacyAppName);
        if (buffer is null)
            return false;
        TypedValue[] values = buffer.AsArray();
        // Width and height must already be stored as doubles; text in those slots rejects the
        // whole record rather than being parsed.
        if (values.Length < 8 ||
            values[0].Value is not string appName ||
            (!string.Equals(appName, AppName, StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(appName, LegacyAppName, StringComparison.OrdinalIgnoreCase)) ||
            values[2].Value is not string blockName ||
            values[3].Value is not string displayName ||
            values[4].Value is not string category ||
            values[5].Value is not string service ||
            values[6].Value is not double width ||
            values[7].Value is not double height)
            return false;
        // Each field from index 8 on falls back to a default when the record is too short or holds
        // the wrong type. The defaults are a shape derived from the block name, two slots, no
        // plenum, one row, no damper or filter, and ceiling mounting.
        string shape = values.Length > 8 && values[8].Value is string shapeText
            ? ComponentLibrary.NormalizeShape(shapeText)
            : ComponentLibrary.DefaultShape(blockName);
        // Arrows stay on for any value other than the exact text "0", including a missing value.
        bool showAirflowArrows = values.Length <= 9 || values[9].Value is not string arrows ||
            !string.Equals(arrows, "0", StringComparison.OrdinalIgnoreCase);
        int slotCount = values.Length > 10 && values[10].Value is string slotText &&
            int.TryParse(slotText, out int parsedSlotCount)
            ? ComponentLibrary.NormalizeSlotCount(parsedSlotCount)
            : 2;
        bool includePlenumBox = values.Length > 11 && values[11].Value is string plenumText &&
            string.Equals(plenumText, "1", StringComparison.OrdinalIgnoreCase);
        int rows = values.Length > 12 && values[12].Value is string rowText &&
            int.TryParse(rowText, out int parsedRows)
            ? Math.Max(1, Math.Min(2, parsedRows))
            : 1;
        bool includeDamper = values.Length > 13 && values[13].Value is string damperText &&
            string.Equals(damperText, "1", StringComparison.OrdinalIgnoreCase);
        bool includeFilter = values.Length > 14 && values[14].Value is string filterText &&
            string.Equals(filterText, "1", StringComparison.OrdinalIgnoreCase);
        string mount = values.Length > 15 && values[15].Value is string mountText ? ComponentLibrary.NormalizeMountingType(mountText) : "Ceiling";
        string model = values.Length > 16 && values[16].Value is string modelText ? ComponentLibrary.NormalizeModel(blockName, modelText) : ComponentLibrary.NormalizeModel(blockName, string.Empty);
        // Airflow becomes null when absent, empty, unparsable or negative; zero is kept.
        double? airflow = values.Length > 17
            && values[17].Value is string airText
            && double.TryParse(airText, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double parsedAirflow)
            && parsedAirflow >= 0.0
            ? parsedAirflow
            : null;
        // Service goes through the same name normalization that Attach applies, even when read
        // from an older record.
        properties = new ComponentProperties(blockName, displayName, category, DuctLayerStyle.NormalizeName(service), width, height, shape, showAirflowArrows, slotCount, includePlenumBox, rows, includeDamper, includeFilter, mount, model, airflow);
        return true;
    }

    /// <summary>
    /// Opens and commits its own transaction, scans only model space, and returns components in
    /// model space iteration order; entities without a readable record are skipped.
    /// </summary>
    public static IReadOnlyList<ComponentProperties> List(Database database)
    {
        var result = new List<ComponentProperties>();
        using Transaction transaction = database.TransactionManager.StartTransaction();
        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        foreach (ObjectId id in modelSpace)
        {
            // Erased ids are skipped, the false argument keeps GetObject from opening erased
            // objects, and objects that are not entities are ignored.
            if (id.IsErased || transaction.GetObject(id, OpenMode.ForRead, false) is not Entity entity)
                continue;
            if (TryRead(entity, out ComponentProperties? properties) && properties is not null)
                result.Add(properties);
        }
        transaction.Commit();
        return result;
    }
    /// <summary>
    /// Opens the table for read and upgrades it to write only when the name is missing, so repeated
    /// calls add no duplicate record.
    /// </summary>
    private static void EnsureRegApp(Transaction transaction, Database database)
    {
        var regApps = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForRead);
        if (regApps.Has(AppName))
            return;
        regApps.UpgradeOpen();
        using var record = new RegAppTableRecord { Name = AppName };
        regApps.Add(record);
        // The new record must be registered with the transaction so that it is committed along
        // with it.
        transaction.AddNewlyCreatedDBObject(record, true);
    }
}
