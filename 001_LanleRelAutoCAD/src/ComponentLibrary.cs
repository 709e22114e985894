/*
 * Supplies the catalogue of HVAC components (built-ins plus named blocks read from a library DWG)
 * and places them in an AutoCAD drawing as block references. Each built-in is drawn on demand into
 * a block whose name encodes every visual property, so equal settings reuse one block definition.
 * Non-built-in components are cloned from the library DWG into the target database the first time
 * they are used. Insert, preview and update all resolve the block first through
 * TryGetOrImportBlock, each in its own transactions. They then open a new transaction to set the
 * layer, scale, colour and metadata. The classification helpers all key off BaseCode or the
 * category string, so they agree on what a block name means.
 */
using System.Globalization;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

internal static class ComponentLibrary
{
    /// <summary>
    /// Prepended to every built-in code by BuiltIn and stripped again by BaseCode, so lookups
    /// compare bare codes.
    /// </summary>
    private const string BuiltInPrefix = "WELRINEX_COMP_";
    /// <summary>
    /// Older prefix that BaseCode also strips, so existing drawings that carry it still resolve to
    /// the same base codes.
    /// </summary>
    private const string LegacyBuiltInPrefix = "CADVENT_COMP_";

    /// <summary>
    /// Returned by CategoryFor when no keyword matches, so unrecognised library blocks still get a
    /// category.
    /// </summary>
    public const string AllCategory = "All";
    public const string DiffusersCategory = "Diffusers";
    public const string DampersCategory = "Dampers";
    public const string GrillesCategory = "Grilles";
    public const string NozzlesCategory = "Nozzles";
    public const string AccessoriesCategory = "Accessories";
    public const string EquipmentCategory = "Equipment";

    /// <summary>
    /// NormalizeShape and NormalizeMountingType map any other input to the first value of each
    /// pair, so Rectangular and Ceiling act as defaults.
    /// </summary>
    public const string RectangularShape = "Rectangular";
    public const string CircularShape = "Circular";
    public const string CeilingMountingType = "Ceiling";
    public const string WallMountingType = "Wall";

    /// <summary>
    /// Model choices offered for any heat-recovery block; several entries share the same two
    /// dimensions.
    /// </summary>
    private static readonly IReadOnlyList<ComponentModelTemplate> HeatRecoveryModels =
    [
        new("HRV500", "HRV 500", 850, 665),
        new("HRV750", "HRV 750", 850, 665),
        new("HRV1000", "HRV 1000", 980, 700),
        new("HRV1500", "HRV 1500", 1350, 980),
        new("HRV2000", "HRV 2000", 1350, 980),
        new("HRV3000", "HRV 3000", 1700, 1180),
        new("HRV4000", "HRV 4000", 1700, 1180),
        new("HRV5000", "HRV 5000", 1700, 1180),
        new("HRV6000", "HRV 6000", 2200, 2020),
        new("HRV8000", "HRV 8000", 2200, 2020)
    ];

    /// <summary>
    /// Model choices offered for duct-unit blocks, resolved by ModelsFor.
    /// </summary>
    private static readonly IReadOnlyList<ComponentModelTemplate> DuctUnitModels =
    [
        new("DU700X440", "700 x 440", 700, 440),
        new("DU900X500", "900 x 500", 900, 500),
        new("DU1300X700", "1300 x 700", 1300, 700),
        new("DU1400X900", "1400 x 900", 1400, 900),
        new("DU1200X1000", "1200 x 1000", 1200, 1000)
    ];

    /// <summary>
    /// Built-ins always listed first by ListComponents; each name gets BuiltInPrefix, and the HRV
    /// and DUCT_UNIT sizes equal their first model entries.
    /// </summary>
    private static readonly IReadOnlyList<ComponentDefinition> BuiltInComponents =
    [
        BuiltIn("4WAY_DIFFUSER_RECT", "4-way diffuser rectangular", DiffusersCategory, 400, 400),
        BuiltIn("4WAY_DIFFUSER_ROUND", "4-way diffuser round", DiffusersCategory, 400, 400),
        BuiltIn("SLOT_DIFFUSER", "Slot diffuser", DiffusersCategory, 1000, 125),
        BuiltIn("LINEAR_GRILLE", "Linear grill", GrillesCategory, 1000, 225),
        BuiltIn("RETURN_EXHAUST_GRILLE", "Return/Exhaust grille", GrillesCategory, 400, 400),
        BuiltIn("ROUND_JET_NOZZLE", "Round jet nozzle", NozzlesCategory, 400, 400),
        BuiltIn("PV_VALVE", "PV Valve", DiffusersCategory, 250, 250),
        BuiltIn("SWIRL_DIFFUSER", "Swirl diffuser", DiffusersCategory, 400, 400),
        BuiltIn("MD", "MD damper", DampersCategory, 400, 400),
        BuiltIn("CAV", "CAV damper", DampersCategory, 400, 400),
        BuiltIn("VAV", "VAV damper", DampersCategory, 400, 400),
        BuiltIn("FD", "FD fire damper", DampersCategory, 400, 400),
        BuiltIn("MFD", "MFD fire damper", DampersCategory, 400, 400),
        BuiltIn("MFSD", "MFSD smoke damper", DampersCategory, 400, 400),
        BuiltIn("NRD", "NRD non-return damper", DampersCategory, 400, 400),
        BuiltIn("FLEXIBLE_CONNECTION", "Flexible connection", AccessoriesCategory, 400, 400),
        BuiltIn("SILENCER", "Silencer", AccessoriesCategory, 400, 400),
        BuiltIn("DX_COIL", "Dx Coil", AccessoriesCategory, 400, 400),
        BuiltIn("ELECTRIC_HEATER", "Electric Heater", AccessoriesCategory, 400, 400),
        BuiltIn("WATER_COIL", "Water Coil", AccessoriesCategory, 400, 400),
        BuiltIn("FILTER", "Filter", AccessoriesCategory, 400, 400),
        BuiltIn("HRV", "HRV", EquipmentCategory, 850, 665),
        BuiltIn("DUCT_UNIT", "Duct Unit", EquipmentCategory, 700, 440)
    ];

    /// <summary>
    /// Library DWG location under the user profile's Downloads folder; both ListComponents and the
    /// import path check that it exists before reading it.
    /// </summary>
    public static string DefaultLibraryPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "simbolet.dwg");

    /// <summary>
    /// Case-insensitive; null, empty or unknown text becomes Rectangular.
    /// </summary>
    public static string NormalizeShape(string shape) =>
        string.Equals(shape, CircularShape, StringComparison.OrdinalIgnoreCase)
            ? CircularShape
            : RectangularShape;

    /// <summary>
    /// Clamps to 1..5, e.g. 0 gives 1 and 7 gives 5.
    /// </summary>
    public static int NormalizeSlotCount(int slotCount) =>
        Math.Max(1, Math.Min(5, slotCount));

    public static string NormalizeMountingType(string mountingType) =>
        string.Equals(mountingType, WallMountingType, StringComparison.OrdinalIgnoreCase)
            ? WallMountingType
            : CeilingMountingType;

    /// <summary>
    /// True only when the mounting is Wall and the base code is one of the three linear terminals;
    /// a wall-mounted diffuser of any other kind returns false.
    /// </summary>
    public static bool IsWallMountedTerminal(ComponentProperties properties)
    {
        if (NormalizeMountingType(properties.MountingType) != WallMountingType)
        {
            return false;
        }

        // BaseCode strips either prefix, so current and legacy names give the same code.
        var baseCode = BaseCode(properties.BlockName);
        return baseCode == "SLOT_DIFFUSER" ||
               baseCode == "LINEAR_GRILLE" ||
               baseCode == "RETURN_EXHAUST_GRILLE";
    }

    public static bool IsRoundJetNozzle(ComponentProperties properties) =>
        BaseCode(properties.BlockName) == "ROUND_JET_NOZZLE";

    public static bool IsSlotDiffuser(ComponentProperties properties) =>
        BaseCode(properties.BlockName) == "SLOT_DIFFUSER";

    /// <summary>
    /// Category tests are case-insensitive string compares, unlike the base-code tests above, which
    /// compare upper-cased codes.
    /// </summary>
    public static bool IsDamper(ComponentProperties properties) =>
        string.Equals(properties.Category, DampersCategory, StringComparison.OrdinalIgnoreCase);

    public static bool IsAirflowTerminal(ComponentProperties properties) =>
        string.Equals(properties.Category, DiffusersCategory, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(properties.Category, GrillesCategory, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(properties.Category, NozzlesCategory, StringComparison.OrdinalIgnoreCase);

    public static bool IsWallMountedDamper(ComponentProperties properties) =>
        IsDamper(properties) && NormalizeMountingType(properties.MountingType) == WallMountingType;

    public static bool IsAccessory(ComponentProperties properties) =>
        string.Equals(properties.Category, AccessoriesCategory, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts the bare HRV code and any "HRV_" form, such as "HRV_1000", which NormalizeModel
    /// later turns into a model code.
    /// </summary>
    public static bool IsHeatRecoveryUnit(string blockName)
    {
        var baseCode = BaseCode(blockName);
        return string.Equals(baseCode, "HRV", StringComparison.OrdinalIgnoreCase) ||
               baseCode.StartsWith("HRV_", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsDuctUnit(string blockName) =>
        string.Equals(BaseCode(blockName), "DUCT_UNIT", StringComparison.OrdinalIgnoreCase);

    public static bool SupportsModelChoice(string blockName) =>
        IsHeatRecoveryUnit(blockName) || IsDuctUnit(blockName);

    /// <summary>
    /// Blocks that are neither HRV nor duct unit get an empty list, which makes NormalizeModel
    /// return an empty string for them.
    /// </summary>
    public static IReadOnlyList<ComponentModelTemplate> ModelsFor(string blockName) =>
        IsHeatRecoveryUnit(blockName)
            ? HeatRecoveryModels
            : IsDuctUnit(blockName)
                ? DuctUnitModels
                : Array.Empty<ComponentModelTemplate>();

    /// <summary>
    /// Resolves a model in three steps: a match on code or display name, then a model derived from
    /// an "HRV_" block name, then the first model of the family. For example, a block "HRV_1000"
    /// with an empty model yields "HRV1000", and an unknown HRV model falls back to "HRV500".
    /// </summary>
    public static string NormalizeModel(string blockName, string model)
    {
        var models = ModelsFor(blockName);
        // Either form is accepted, so "HRV 1000" and "hrv1000" both return "HRV1000".
        var exact = models.FirstOrDefault(template =>
            string.Equals(template.Code, model, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(template.DisplayName, model, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
        {
            return exact.Code;
        }

        var baseCode = BaseCode(blockName);
        if (IsHeatRecoveryUnit(blockName) && baseCode.StartsWith("HRV_", StringComparison.OrdinalIgnoreCase))
        {
            // Drops the four characters "HRV_" and prefixes "HRV", so "HRV_2000" becomes
            // "HRV2000"; this only succeeds if that code is listed.
            var legacyModel = "HRV" + baseCode[4..];
            var legacyExact = HeatRecoveryModels.FirstOrDefault(template =>
                string.Equals(template.Code, legacyModel, StringComparison.OrdinalIgnoreCase));
            if (legacyExact is not null)
            {
                return legacyExact.Code;
            }
        }

        // Empty for blocks without models; VariantBlockName still embeds that empty token.
        return models.FirstOrDefault()?.Code ?? string.Empty;
    }

    /// <summary>
    /// Returns false when the normalised model is not listed; for non-model blocks the empty code
    /// matches no template, so template ends up null despite the null-forgiving operator.
    /// </summary>
    public static bool TryGetModelTemplate(
        string blockName,
        string model,
        out ComponentModelTemplate template)
    {
        var normalized = NormalizeModel(blockName, model);
        template = ModelsFor(blockName).FirstOrDefault(candidate =>
            string.Equals(candidate.Code, normalized, StringComparison.OrdinalIgnoreCase))!;
        return template is not null;
    }

    /// <summary>
    /// Any two HRV names, or any lanlerel-unit names, count as one family even when their models
    /// differ.
    /// </summary>
    public static bool SameComponentFamily(string firstBlockName, string secondBlockName) =>
        string.Equals(firstBlockName, secondBlockName, StringComparison.OrdinalIgnoreCase) ||
        IsHeatRecoveryUnit(firstBlockName) && IsHeatRecoveryUnit(secondBlockName) ||
        IsDuctUnit(firstBlockName) && IsDuctUnit(secondBlockName);

    /// <summary>
    /// Non-dampers keep their display name. For dampers, the first token that matches in the order
    /// below wins, so a name with both FD and MD tokens reads "Fire Damper". If no token matches,
    /// the display name is returned unchanged.
    /// </summary>
    public static string FullDisplayName(ComponentProperties properties)
    {
        if (!IsDamper(properties))
        {
            return properties.DisplayName;
        }

        if (ContainsCodeToken(properties, "MFSD"))
        {
            return "Motorized Fire and Smoke Damper";
        }

        if (ContainsCodeToken(properties, "MFD"))
        {
            return "Motorized Fire Damper";
        }

        if (ContainsCodeToken(properties, "NRD"))
        {
            return "Non-Return Damper (Backdraft Damper)";
        }

        if (ContainsCodeToken(properties, "VCD"))
        {
            return "Volume Control Damper";
        }

        if (ContainsCodeToken(properties, "CAV"))
        {
            return "Constant Air Volume Damper";
        }

        if (ContainsCodeToken(properties, "VAV"))
        {
            return "Variable Air Volume Damper";
        }

        if (ContainsCodeToken(properties, "FSD"))
        {
            return "Fire and Smoke Damper";
        }

        if (ContainsCodeToken(properties, "FD"))
        {
            return "Fire Damper";
        }

        if (ContainsCodeToken(properties, "SD"))
        {
            return "Smoke Damper";
        }

        if (ContainsCodeToken(properties, "MD"))
        {
            return "Motorized Damper";
        }

        return properties.DisplayName;
    }

    /// <summary>
    /// Checks the block name first, then the display name, so a code in either one counts.
    /// </summary>
    internal static bool ContainsCodeToken(ComponentProperties properties, string code) =>
        ContainsCodeToken(properties.BlockName, code) ||
        ContainsCodeToken(properties.DisplayName, code);

    /// <summary>
    /// Matches whole tokens only. "VAV-200" splits into VAV and 200, so it matches VAV, while "MFD"
    /// does not match FD.
    /// </summary>
    private static bool ContainsCodeToken(string value, string code)
    {
        var normalized = new string(value.ToUpperInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '_')
            .ToArray());
        return normalized.Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Any(token => string.Equals(token, code, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only dampers and accessories have a shape that must follow the duct; every other category is
    /// treated as shape-neutral.
    /// </summary>
    public static bool SupportsDuctShapeChoice(string category) =>
        string.Equals(category, DampersCategory, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(category, AccessoriesCategory, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A circular component fits only a circular duct, and any other shape fits only a rectangular
    /// duct; categories outside the choice always pass.
    /// </summary>
    public static bool IsCompatibleWithDuctShape(ComponentProperties properties, DuctShape ductShape)
    {
        if (!SupportsDuctShapeChoice(properties.Category))
        {
            return true;
        }

        return NormalizeShape(properties.Shape) == CircularShape
            ? ductShape == DuctShape.Circular
            : ductShape == DuctShape.Rectangular;
    }

    /// <summary>
    /// By C# precedence, the ceiling condition applies only to the three linear terminals. Dampers,
    /// accessories and model-choice equipment rotate whatever their mounting is.
    /// </summary>
    public static bool SupportsManualRotation(ComponentProperties properties) =>
        IsDamper(properties) ||
        IsAccessory(properties) ||
        SupportsModelChoice(properties.BlockName) ||
        NormalizeMountingType(properties.MountingType) == CeilingMountingType
            && BaseCode(properties.BlockName) is "SLOT_DIFFUSER" or "LINEAR_GRILLE" or "RETURN_EXHAUST_GRILLE";

    /// <summary>
    /// Substring tests on the base code, so "4WAY_DIFFUSER_ROUND", "PV_VALVE" and "SWIRL_DIFFUSER"
    /// default to Circular and everything else to Rectangular.
    /// </summary>
    public static string DefaultShape(string blockName)
    {
        var baseCode = BaseCode(blockName);
        return baseCode.IndexOf("ROUND", StringComparison.OrdinalIgnoreCase) >= 0 ||
               baseCode.IndexOf("PV_VALVE", StringComparison.OrdinalIgnoreCase) >= 0 ||
               baseCode.IndexOf("SWIRL", StringComparison.OrdinalIgnoreCase) >= 0
            ? CircularShape
            : RectangularShape;
    }

    /// <summary>
    /// Always returns the built-ins, then adds library blocks when the DWG can be read; message
    /// tells the caller which case happened.
    /// </summary>
    public static IReadOnlyList<ComponentDefinition> ListComponents(out string message)
    {
        var components = BuiltInComponents.ToList();

        // This early exit returns built-ins in declaration order, while the other paths sort by
        // category and display name.
        if (!File.Exists(DefaultLibraryPath))
        {
            message = $"Loaded {components.Count} built-in component(s). Component DWG not found: {DefaultLibraryPath}";
            return components;
        }

        try
        {
            // A side database with no default drawing and no document, read fully by CloseInput so
            // the file is not held open after the using block ends.
            using var sourceDatabase = new Database(false, true);
            sourceDatabase.ReadDwgFile(DefaultLibraryPath, FileOpenMode.OpenForReadAndAllShare, true, string.Empty);
            sourceDatabase.CloseInput(true);

            using var transaction = sourceDatabase.TransactionManager.StartTransaction();
            var blockTable = (BlockTable)transaction.GetObject(sourceDatabase.BlockTableId, OpenMode.ForRead);

            foreach (var blockId in blockTable)
            {
                var block = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
                // Skips layouts, anonymous, xref and "*" system blocks, leaving only user-named
                // block definitions.
                if (block.IsLayout || block.IsAnonymous || block.IsDependent || block.IsFromExternalReference || block.Name.StartsWith("*", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Bounds are stored with the definition so a caller can size the component before
                // it is inserted.
                var bounds = BoundsForBlock(block, transaction);
                // Case-insensitive duplicate check, so a library block with the same name as a
                // built-in or an earlier block is ignored.
                if (!components.Any(component => string.Equals(component.BlockName, block.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    components.Add(new ComponentDefinition(block.Name, DisplayName(block.Name), CategoryFor(block.Name), bounds));
                }
            }

            transaction.Commit();
            // An unchanged count means no named block was added, even if the DWG was read.
            message = components.Count == BuiltInComponents.Count
                ? "No named blocks were found in simbolet.dwg. Convert each component to a named block in that DWG."
                : $"Loaded {components.Count} component(s). Built-in components are always available; named blocks from simbolet.dwg are added when found.";
            return components.OrderBy(component => component.Category).ThenBy(component => component.DisplayName).ToList();
        }
        catch (Exception ex)
        {
            // Any read failure still yields the built-ins, so the catalogue is never empty.
            message = $"Loaded {components.Count} built-in component(s). Could not read component DWG: {ex.Message}";
            return components.OrderBy(component => component.Category).ThenBy(component => component.DisplayName).ToList();
        }
    }

    /// <summary>
    /// Resolves or creates the block first, outside this transaction, then appends one reference to
    /// model space on the service's layer.
    /// </summary>
    public static bool TryInsert(Database database, ComponentProperties properties, Point3d insertionPoint, double rotation, out ObjectId componentId, out string message)
    {
        componentId = ObjectId.Null;

        if (!TryGetOrImportBlock(database, properties, out var blockId, out message))
        {
            return false;
        }

        using var transaction = database.TransactionManager.StartTransaction();
        // Runs before the layer is assigned, so the named service layer exists in the layer table.
        DrawingSettingsStore.EnsureDuctLayerTableRecords(database, transaction);
        var modelSpace = OpenModelSpace(database, transaction);
        var layerName = DuctLayerStyle.LayerName(properties.Service);
        var builtIn = TryFindBuiltIn(properties.BlockName, out _);
        var unitScale = DrawingUnitConverter.Scale(database);
        // Built-in variants are already drawn at the requested size, so they take only the
        // drawing-unit scale. Imported blocks are stretched to Width and Height by ScaleForBlock.
        var reference = new BlockReference(insertionPoint, blockId)
        {
            Layer = layerName,
            Rotation = rotation,
            ScaleFactors = builtIn
                ? new Scale3d(unitScale)
                : ScaleForBlock(database, transaction, blockId, properties.Width, properties.Height, unitScale)
        };

        // Built-ins carry colour on their own entities; imported blocks get the drawing's
        // component colour on the reference.
        if (!builtIn)
        {
            reference.Color = ComponentStyle.ToAcadColor(DrawingSettingsStore.ReadComponentColorRgb(database));
        }
        componentId = modelSpace.AppendEntity(reference);
        transaction.AddNewlyCreatedDBObject(reference, true);
        // Runs only after the reference has been appended and registered, so the metadata attaches
        // to an object that belongs to the database.
        ComponentMetadata.Attach(transaction, database, reference, properties);
        transaction.Commit();

        message = $"Inserted component {properties.DisplayName}.";
        return true;
    }

    /// <summary>
    /// Builds a reference that is never added to the database; the caller receives it at the origin
    /// and must place and dispose of it.
    /// </summary>
    public static bool TryCreatePreview(Database database, ComponentProperties properties, out BlockReference? preview, out string message)
    {
        preview = null;

        if (!TryGetOrImportBlock(database, properties, out var blockId, out message))
        {
            return false;
        }

        using var transaction = database.TransactionManager.StartTransaction();
        DrawingSettingsStore.EnsureDuctLayerTableRecords(database, transaction);
        var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        var layerName = DuctLayerStyle.LayerName(properties.Service);
        // The layer table indexer needs the layer to exist, which the line that ensures the duct
        // layers guarantees.
        var layerId = layerTable[layerName];
        var unitScale = DrawingUnitConverter.Scale(database);
        var builtIn = TryFindBuiltIn(properties.BlockName, out _);
        var scale = builtIn
            ? new Scale3d(unitScale)
            : ScaleForBlock(database, transaction, blockId, properties.Width, properties.Height, unitScale);
        // Committed before the preview is built, because the preview only needs object ids and
        // values read here.
        transaction.Commit();

        preview = new BlockReference(Point3d.Origin, blockId);
        // Database defaults are applied first, so the layer and scale set next are not
        // overwritten.
        preview.SetDatabaseDefaults(database);
        preview.LayerId = layerId;
        preview.ScaleFactors = scale;
        if (!builtIn)
        {
            preview.Color = ComponentStyle.ToAcadColor(DrawingSettingsStore.ReadComponentColorRgb(database));
        }
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Re-points an existing reference at the block for the new properties and reapplies layer,
    /// scale, colour and metadata.
    /// </summary>
    public static bool TryUpdate(Database database, ObjectId componentId, ComponentProperties properties, out string message)
    {
        // The block may be created or imported and committed here even if the object turns out not
        // to be a block reference.
        if (!TryGetOrImportBlock(database, properties, out var blockId, out message))
        {
            return false;
        }

        using var transaction = database.TransactionManager.StartTransaction();
        // Opens even on a locked layer; an erased or non-reference object ends the transaction
        // uncommitted, so nothing changes.
        if (transaction.GetObject(componentId, OpenMode.ForWrite, false, true) is not BlockReference reference)
        {
            message = "Selected object is not a component block.";
            return false;
        }

        DrawingSettingsStore.EnsureDuctLayerTableRecords(database, transaction);
        var builtIn = TryFindBuiltIn(properties.BlockName, out _);
        var unitScale = DrawingUnitConverter.Scale(database);
        reference.BlockTableRecord = blockId;
        reference.Layer = DuctLayerStyle.LayerName(properties.Service);
        reference.ScaleFactors = builtIn
            ? new Scale3d(unitScale)
            : ScaleForBlock(database, transaction, blockId, properties.Width, properties.Height, unitScale);
        // Built-ins are reset to ByLayer so their ByBlock entities follow the layer, undoing an
        // explicit colour left from an earlier imported block.
        reference.Color = builtIn
            ? Color.FromColorIndex(ColorMethod.ByLayer, 256)
            : ComponentStyle.ToAcadColor(DrawingSettingsStore.ReadComponentColorRgb(database));
        ComponentMetadata.Attach(transaction, database, reference, properties);
        transaction.Commit();

        message = $"Updated component {properties.DisplayName}.";
        return true;
    }

    /// <summary>
    /// Resolves a block id in this order: built-in variant, existing block in the drawing, then a
    /// clone from the library DWG. Each failure returns false with a message.
    /// </summary>
    private static bool TryGetOrImportBlock(Database database, ComponentProperties properties, out ObjectId blockId, out string message)
    {
        blockId = ObjectId.Null;
        message = string.Empty;

        if (string.IsNullOrWhiteSpace(properties.BlockName))
        {
            message = "Component block name is empty.";
            return false;
        }

        // Built-ins never touch the library DWG; they are drawn or reused by variant name.
        if (TryFindBuiltIn(properties.BlockName, out var builtIn))
        {
            return TryCreateBuiltInBlock(
                database,
                builtIn!,
                properties,
                DrawingSettingsStore.ReadComponentColorRgb(database),
                out blockId,
                out message);
        }

        var blockName = properties.BlockName;

        using (var transaction = database.TransactionManager.StartTransaction())
        {
            var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            // A block already in the drawing is reused, which also avoids reading the library file
            // on every insert.
            if (blockTable.Has(blockName))
            {
                blockId = blockTable[blockName];
                transaction.Commit();
                return true;
            }

            transaction.Commit();
        }

        if (!File.Exists(DefaultLibraryPath))
        {
            message = $"Component DWG not found: {DefaultLibraryPath}";
            return false;
        }

        try
        {
            using var sourceDatabase = new Database(false, true);
            sourceDatabase.ReadDwgFile(DefaultLibraryPath, FileOpenMode.OpenForReadAndAllShare, true, string.Empty);
            sourceDatabase.CloseInput(true);

            using (var sourceTransaction = sourceDatabase.TransactionManager.StartTransaction())
            {
                var sourceBlockTable = (BlockTable)sourceTransaction.GetObject(sourceDatabase.BlockTableId, OpenMode.ForRead);
                // Returning here disposes the source transaction uncommitted; the source database
                // was only read, so nothing is lost.
                if (!sourceBlockTable.Has(blockName))
                {
                    message = $"Component block not found in simbolet.dwg: {blockName}";
                    return false;
                }

                var ids = new ObjectIdCollection();
                ids.Add(sourceBlockTable[blockName]);
                var mapping = new IdMapping();
                // Clones the block definition into the target block table; Ignore keeps any record
                // that already exists there instead of replacing it.
                sourceDatabase.WblockCloneObjects(
                    ids,
                    database.BlockTableId,
                    mapping,
                    DuplicateRecordCloning.Ignore,
                    false);
                sourceTransaction.Commit();
            }

            using var transaction = database.TransactionManager.StartTransaction();
            var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            // Checked again in a fresh transaction because the clone is only visible once the
            // source transaction ends.
            if (!blockTable.Has(blockName))
            {
                message = $"Component import failed: {blockName}";
                return false;
            }

            blockId = blockTable[blockName];
            transaction.Commit();
            return true;
        }
        catch (Exception ex)
        {
            message = $"Could not import component block: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Scales the block so its measured bounds match the requested size times unitScale. For
    /// example, a width of 800 on a 400-wide block with unitScale 1 gives x = 2. A height of 0 then
    /// copies x, so y = 2, which keeps the aspect ratio. A width that is not positive, or bounds
    /// under 0.001, leaves x at unitScale.
    /// </summary>
    private static Scale3d ScaleForBlock(
        Database database,
        Transaction transaction,
        ObjectId blockId,
        double requestedWidth,
        double requestedHeight,
        double unitScale)
    {
        var block = (BlockTableRecord)transaction.GetObject(blockId, OpenMode.ForRead);
        var bounds = BoundsForBlock(block, transaction);

        var xScale = requestedWidth > 0 && bounds.Width > 0.001
            ? requestedWidth * unitScale / bounds.Width
            : unitScale;
        var yScale = requestedHeight > 0 && bounds.Height > 0.001
            ? requestedHeight * unitScale / bounds.Height
            : xScale;

        // Z keeps plain unitScale, since the components are flat.
        return new Scale3d(xScale, yScale, unitScale);
    }

    /// <summary>
    /// Centres the outline on the origin, e.g. 1000 by 125 gives bounds -500,-62.5 to 500,62.5.
    /// </summary>
    private static ComponentDefinition BuiltIn(string code, string displayName, string category, double width, double height) =>
        new(
            BuiltInPrefix + code,
            displayName,
            category,
            new ComponentBounds(-width / 2.0, -height / 2.0, width / 2.0, height / 2.0));

    /// <summary>
    /// Linear scan in declaration order, so the first matching entry wins.
    /// </summary>
    private static bool TryFindBuiltIn(string blockName, out ComponentDefinition? definition)
    {
        foreach (var component in BuiltInComponents)
        {
            // A name matches a built-in either as the same family (any HRV or duct-unit variant
            // maps to the single HRV or DUCT_UNIT entry) or by equal base code after prefixes are
            // stripped, so variant block names such as "WELRINEX_COMP_VAR_G22_MD_..." still do not
            // match MD here because their base code keeps the extra tokens.
            if (SameComponentFamily(component.BlockName, blockName) ||
                string.Equals(
                    BaseCode(component.BlockName),
                    BaseCode(blockName),
                    StringComparison.OrdinalIgnoreCase))
            {
                definition = component;
                return true;
            }
        }

        definition = null;
        return false;
    }

    public static bool IsBuiltIn(string blockName)
    {
        return TryFindBuiltIn(blockName, out _);
    }

    /// <summary>
    /// Builds one block name from every property that changes the drawing, so equal settings share
    /// a block and any change in a token creates a new one. Service collapses to EXTRACT, RETURN or
    /// SUPPLY. Grille rows are clamped to 1..2. The neck-length token appears only for wall
    /// terminals.
    /// </summary>
    private static string VariantBlockName(ComponentProperties properties, int componentColorRgb)
    {
        var normalizedService = DuctLayerStyle.NormalizeName(properties.Service);
        var serviceToken = string.Equals(normalizedService, "Extract", StringComparison.OrdinalIgnoreCase)
            ? "EXTRACT"
            : string.Equals(normalizedService, "Return", StringComparison.OrdinalIgnoreCase)
                ? "RETURN"
                : "SUPPLY";
        var shapeToken = NormalizeShape(properties.Shape) == CircularShape ? "CIRC" : "RECT";
        var arrowToken = properties.ShowAirflowArrows ? "ARROWS" : "NOARROWS";
        var baseCode = BaseCode(properties.BlockName);
        // Empty for blocks without models, which leaves an empty segment between underscores.
        var modelToken = NormalizeModel(properties.BlockName, properties.Model);
        return string.Join(
            "_",
            "WELRINEX_COMP_VAR",
            "G22",
            baseCode,
            modelToken,
            shapeToken,
            serviceToken,
            ComponentStyle.BlockToken(componentColorRgb),
            DimToken(properties.Width),
            DimToken(properties.Height),
            arrowToken,
            $"SLOTS{NormalizeSlotCount(properties.SlotCount)}",
            properties.IncludePlenumBox ? "PLENUM" : "NOPLENUM",
            $"ROWS{Math.Max(1, Math.Min(2, properties.GrilleRows))}",
            properties.IncludeDamper ? "DAMPER" : "NODAMPER",
            properties.IncludeFilter ? "FILTER" : "NOFILTER",
            NormalizeMountingType(properties.MountingType).ToUpperInvariant(),
            IsWallMountedTerminal(properties) ? "GNECK" + DimToken(FittingDefaults.GrilleNeckLength) : "GNECKNA");
    }

    /// <summary>
    /// Strips the current or legacy built-in prefix, then a "VAR_" marker, and upper-cases with
    /// non-alphanumerics replaced, so "cadvent_comp_slot diffuser" and
    /// "WELRINEX_COMP_SLOT_DIFFUSER" both yield "SLOT_DIFFUSER".
    /// </summary>
    private static string BaseCode(string blockName)
    {
        var name = blockName;
        if (name.StartsWith(BuiltInPrefix, StringComparison.OrdinalIgnoreCase))
        {
            name = name[BuiltInPrefix.Length..];
        }
        else if (name.StartsWith(LegacyBuiltInPrefix, StringComparison.OrdinalIgnoreCase))
        {
            name = name[LegacyBuiltInPrefix.Length..];
        }

        if (name.StartsWith("VAR_", StringComparison.OrdinalIgnoreCase))
        {
            name = name[4..];
        }

        return SanitizeBlockName(name);
    }

    /// <summary>
    /// Makes a number safe inside a block name: 400 gives "400", 62.5 gives "62P5", and -12.5 gives
    /// "M12P5".
    /// </summary>
    private static string DimToken(double value) =>
        Math.Round(value, 2)
            .ToString("0.##", CultureInfo.InvariantCulture)
            .Replace('.', 'P')
            .Replace('-', 'M');

    private static string SanitizeBlockName(string name)
    {
        // Upper-cases, replaces non-alphanumerics with underscores and trims them, so "-x-" gives
        // "X"; a name left empty becomes "COMPONENT".
        var safe = new string(name.Trim().ToUpperInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray()).Trim('_');
        return string.IsNullOrWhiteSpace(safe) ? "COMPONENT" : safe;
    }

    /// <summary>
    /// Reuses the variant block if the drawing already has it, otherwise adds a new block
    /// definition and draws the sketch into it in the same transaction.
    /// </summary>
    private static bool TryCreateBuiltInBlock(
        Database database,
        ComponentDefinition definition,
        ComponentProperties properties,
        int componentColorRgb,
        out ObjectId blockId,
        out string message)
    {
        blockId = ObjectId.Null;
        message = string.Empty;
        var variantName = VariantBlockName(properties, componentColorRgb);

        try
        {
            using var transaction = database.TransactionManager.StartTransaction();
            var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            if (blockTable.Has(variantName))
            {
                blockId = blockTable[variantName];
                transaction.Commit();
                return true;
            }

            // The table is opened for read and upgraded only when a block must be added, so the
            // reuse path never writes.
            blockTable.UpgradeOpen();
            var newBlock = new BlockTableRecord
            {
                Name = variantName,
                Origin = Point3d.Origin
            };

            blockId = blockTable.Add(newBlock);
            // The record is registered before drawing, because entities can only be appended to a
            // block that belongs to the database.
            transaction.AddNewlyCreatedDBObject(newBlock, true);
            DrawBuiltInBlock(newBlock, transaction, properties, componentColorRgb);
            transaction.Commit();
            return true;
        }
        catch (Exception ex)
        {
            message = $"Could not create built-in component block: {ex.Message}";
            return false;
        }
    }

    private static void DrawBuiltInBlock(
        BlockTableRecord block,
        Transaction transaction,
        ComponentProperties properties,
        int componentColorRgb)
    {
        // The sketch derives all geometry from properties, which is why the variant name must
        // encode every property it reads.
        var sketch = ComponentSketch.Create(properties);
        foreach (var entity in sketch.Entities)
        {
            AddSketchEntity(block, transaction, entity, componentColorRgb);
        }
    }

    private static void AddLine(
        BlockTableRecord block,
        Transaction transaction,
        double x1,
        double y1,
        double x2,
        double y2,
        ComponentSketchStyle? style = null,
        int componentColorRgb = ComponentStyle.DefaultColorRgb) =>
        AddEntity(block, transaction, new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0)), 0, style, componentColorRgb);

    private static void AddSketchEntity(
        BlockTableRecord block,
        Transaction transaction,
        ComponentSketchEntity sketchEntity,
        int componentColorRgb)
    {
        switch (sketchEntity.Kind)
        {
            case ComponentSketchKind.Line:
                AddLine(
                    block,
                    transaction,
                    sketchEntity.X1,
                    sketchEntity.Y1,
                    sketchEntity.X2,
                    sketchEntity.Y2,
                    sketchEntity.Style,
                    componentColorRgb);
                break;
            // Named arguments skip AddRectangle's colorIndex, which stays 0, meaning ByBlock.
            case ComponentSketchKind.Rectangle:
                AddRectangle(
                    block,
                    transaction,
                    sketchEntity.X1,
                    sketchEntity.Y1,
                    sketchEntity.X2,
                    sketchEntity.Y2,
                    style: sketchEntity.Style,
                    componentColorRgb: componentColorRgb);
                break;
            case ComponentSketchKind.Circle:
                AddCircle(
                    block,
                    transaction,
                    sketchEntity.X1,
                    sketchEntity.Y1,
                    sketchEntity.Radius,
                    sketchEntity.Style,
                    componentColorRgb);
                break;
            case ComponentSketchKind.FilledCircle:
                AddFilledCircle(
                    block,
                    transaction,
                    sketchEntity.X1,
                    sketchEntity.Y1,
                    sketchEntity.Radius,
                    sketchEntity.Style,
                    componentColorRgb);
                break;
            case ComponentSketchKind.Polyline:
                // Named arguments skip colorIndex; bulges come straight from the sketch entity.
                AddPolyline(
                    block,
                    transaction,
                    sketchEntity.Points.Select(point => new Point2d(point.X, point.Y)).ToList(),
                    sketchEntity.Closed,
                    style: sketchEntity.Style,
                    bulges: sketchEntity.Bulges,
                    componentColorRgb: componentColorRgb);
                break;
            case ComponentSketchKind.Text:
                // The sketch's Radius field carries the text height for text entities.
                AddText(
                    block,
                    transaction,
                    sketchEntity.Text,
                    sketchEntity.X1,
                    sketchEntity.Y1,
                    sketchEntity.Radius,
                    sketchEntity.Style,
                    componentColorRgb);
                break;
        }
    }

    private static void AddRectangle(
        BlockTableRecord block,
        Transaction transaction,
        double minX,
        double minY,
        double maxX,
        double maxY,
        short colorIndex = 0,
        ComponentSketchStyle? style = null,
        int componentColorRgb = ComponentStyle.DefaultColorRgb) =>
        AddPolyline(
            block,
            transaction,
            [new Point2d(minX, minY), new Point2d(maxX, minY), new Point2d(maxX, maxY), new Point2d(minX, maxY)],
            true,
            colorIndex,
            null,
            style,
            componentColorRgb);

    private static void AddCircle(
        BlockTableRecord block,
        Transaction transaction,
        double x,
        double y,
        double radius,
        ComponentSketchStyle? style = null,
        int componentColorRgb = ComponentStyle.DefaultColorRgb) =>
        AddEntity(block, transaction, new Circle(new Point3d(x, y, 0), Vector3d.ZAxis, radius), 0, style, componentColorRgb);

    private static void AddFilledCircle(
        BlockTableRecord block,
        Transaction transaction,
        double x,
        double y,
        double radius,
        ComponentSketchStyle? style = null,
        int componentColorRgb = ComponentStyle.DefaultColorRgb)
    {
        // The outline is appended first, because the hatch loop needs the circle's ObjectId.
        var outlineCircle = new Circle(new Point3d(x, y, 0), Vector3d.ZAxis, radius);
        AddEntity(block, transaction, outlineCircle, 0, style, componentColorRgb);

        var hatch = new Hatch { Layer = "0" };
        ApplyEntityColor(hatch, 0, style, componentColorRgb);
        // The hatch is appended and registered before its pattern and loop are set, since the
        // associative loop refers to objects in the database.
        block.AppendEntity(hatch);
        transaction.AddNewlyCreatedDBObject(hatch, true);
        hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
        hatch.Associative = true;
        hatch.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection([outlineCircle.ObjectId]));
        // Computes the solid fill from the loop just added.
        hatch.EvaluateHatch(true);
    }

    /// <summary>
    /// Centre-middle alignment positions text by AlignmentPoint; Position is set to the same point.
    /// </summary>
    private static void AddText(
        BlockTableRecord block,
        Transaction transaction,
        string text,
        double x,
        double y,
        double height,
        ComponentSketchStyle? style = null,
        int componentColorRgb = ComponentStyle.DefaultColorRgb) =>
        AddEntity(block, transaction, new DBText
        {
            TextString = text,
            Height = height,
            HorizontalMode = TextHorizontalMode.TextCenter,
            VerticalMode = TextVerticalMode.TextVerticalMid,
            AlignmentPoint = new Point3d(x, y, 0),
            Position = new Point3d(x, y, 0)
        }, 0, style, componentColorRgb);

    /// <summary>
    /// Bulge i curves the segment leaving vertex i; missing or absent bulges give straight
    /// segments.
    /// </summary>
    private static void AddPolyline(
        BlockTableRecord block,
        Transaction transaction,
        IReadOnlyList<Point2d> points,
        bool closed,
        short colorIndex = 0,
        IReadOnlyList<double>? bulges = null,
        ComponentSketchStyle? style = null,
        int componentColorRgb = ComponentStyle.DefaultColorRgb)
    {
        var polyline = new Polyline(points.Count);
        for (var i = 0; i < points.Count; i++)
        {
            var bulge = bulges is not null && i < bulges.Count ? bulges[i] : 0;
            polyline.AddVertexAt(i, points[i], bulge, 0, 0);
        }

        polyline.Closed = closed;
        AddEntity(block, transaction, polyline, colorIndex, style, componentColorRgb);
    }

    /// <summary>
    /// Puts every entity on layer 0, so entities inside the block follow the layer of the reference
    /// that inserts it.
    /// </summary>
    private static void AddEntity(
        BlockTableRecord block,
        Transaction transaction,
        Entity entity,
        short colorIndex = 0,
        ComponentSketchStyle? style = null,
        int componentColorRgb = ComponentStyle.DefaultColorRgb)
    {
        ApplyEntityColor(entity, colorIndex, style, componentColorRgb);
        entity.Layer = "0";
        block.AppendEntity(entity);
        transaction.AddNewlyCreatedDBObject(entity, true);
    }

    /// <summary>
    /// Primary, airflow and flap strokes get the component colour. Red-wall and connection strokes
    /// use 256, meaning ByLayer. Everything else uses colorIndex, which defaults to 0, meaning
    /// ByBlock.
    /// </summary>
    private static void ApplyEntityColor(
        Entity entity,
        short colorIndex,
        ComponentSketchStyle? style,
        int componentColorRgb)
    {
        if (style is ComponentSketchStyle.Primary or ComponentSketchStyle.Airflow or ComponentSketchStyle.Flap)
        {
            entity.Color = ComponentStyle.ToAcadColor(componentColorRgb);
            return;
        }

        switch (style)
        {
            case ComponentSketchStyle.RedWall:
            case ComponentSketchStyle.Connection:
                entity.ColorIndex = 256;
                break;
            default:
                entity.ColorIndex = colorIndex;
                break;
        }
    }

    /// <summary>
    /// Unions the extents of every entity in the block; if no entity yields extents,
    /// ComponentBounds.Empty is returned.
    /// </summary>
    private static ComponentBounds BoundsForBlock(BlockTableRecord block, Transaction transaction)
    {
        var found = false;
        var minX = 0.0;
        var minY = 0.0;
        var maxX = 0.0;
        var maxY = 0.0;

        foreach (var entityId in block)
        {
            // Ids that do not open as entities are skipped instead of failing the whole
            // measurement.
            if (transaction.GetObject(entityId, OpenMode.ForRead, false) is not Entity entity)
            {
                continue;
            }

            // GeometricExtents can throw for entities without usable extents; those entities are
            // left out of the union.
            try
            {
                var extents = entity.GeometricExtents;
                if (!found)
                {
                    minX = extents.MinPoint.X;
                    minY = extents.MinPoint.Y;
                    maxX = extents.MaxPoint.X;
                    maxY = extents.MaxPoint.Y;
                    found = true;
                    continue;
                }

                minX = Math.Min(minX, extents.MinPoint.X);
                minY = Math.Min(minY, extents.MinPoint.Y);
                maxX = Math.Max(maxX, extents.MaxPoint.X);
                maxY = Math.Max(maxY, extents.MaxPoint.Y);
            }
            catch
            {
            }
        }

        return found ? new ComponentBounds(minX, minY, maxX, maxY) : ComponentBounds.Empty;
    }

    private static BlockTableRecord OpenModelSpace(Database database, Transaction transaction)
    {
        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        return (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
    }

    /// <summary>
    /// Substring tests in fixed order, so a damper check wins over later ones. For example,
    /// "return_grille" gives Grilles, and a name containing "fd" anywhere gives Dampers.
    /// </summary>
    private static string CategoryFor(string blockName)
    {
        var name = blockName.ToLowerInvariant();
        if (name.Contains("damper") || name.Contains("damp") || name.Contains("vd") || name.Contains("fd"))
        {
            return DampersCategory;
        }

        if (name.Contains("grille") || name.Contains("grill") || name.Contains("grid") || name.Contains("register"))
        {
            return GrillesCategory;
        }

        if (name.Contains("nozzle"))
        {
            return NozzlesCategory;
        }

        if (name.Contains("diff") || name.Contains("dif") || name.Contains("anemostat"))
        {
            return DiffusersCategory;
        }

        if (name.Contains("hrv") || name.Contains("heat recovery") || name.Contains("recuperator") || name.Contains("duct unit"))
        {
            return EquipmentCategory;
        }

        return AllCategory;
    }

    /// <summary>
    /// "Supply_Grille-A" becomes "Supply Grille A".
    /// </summary>
    private static string DisplayName(string blockName) =>
        blockName.Replace('_', ' ').Replace('-', ' ').Trim();
}
