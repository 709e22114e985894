/*
 * Stores and reads duct data as AutoCAD extended data (xdata) on drawing entities. The Attach
 * overloads fill in defaults and funnel into one writer, which replaces the entity's xdata under
 * AppName with a fixed positional record. TryRead parses that record back into a DuctMetadata
 * value. It also accepts records stored under LegacyAppName and fills in any missing trailing
 * fields. UpdateService rebuilds the dimensions from that value and rewrites the whole record with
 * a new service. DuctMetadata turns the stored sizes into dimensions, labels and descriptions.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

internal static class Metadata
{
    /// <summary>
    /// Written as the first item of every record and added to the RegAppTable on demand;
    /// NativeStretchGuard filters entities on this same name.
    /// </summary>
    internal const string AppName = "2DUCT_DUCT";
    /// <summary>
    /// Only ever read: TryRead accepts records under this name, but no Attach overload writes it.
    /// </summary>
    private const string LegacyAppName = "CADVENT_MODERN";

    /// <summary>
    /// Describes a straight piece with equal start and end dimensions and the default service.
    /// </summary>
    public static void Attach(
        Transaction transaction,
        Database database,
        Entity entity,
        DuctDimensions dimensions,
        Point3d start,
        Point3d end)
    {
        Attach(transaction, database, entity, DuctDefaults.Service, "Straight", dimensions, dimensions, start, end);
    }

    /// <summary>
    /// Uses the default service but lets the caller set the component kind and different end
    /// dimensions.
    /// </summary>
    public static void Attach(
        Transaction transaction,
        Database database,
        Entity entity,
        string componentKind,
        DuctDimensions startDimensions,
        DuctDimensions endDimensions,
        Point3d start,
        Point3d end)
    {
        Attach(transaction, database, entity, DuctDefaults.Service, componentKind, startDimensions, endDimensions, start, end);
    }

    public static void Attach(
        Transaction transaction,
        Database database,
        Entity entity,
        string service,
        string componentKind,
        DuctDimensions startDimensions,
        DuctDimensions endDimensions,
        Point3d start,
        Point3d end)
    {
        // The application name must be in the RegAppTable before xdata using it can be assigned,
        // so registration comes first.
        EnsureRegApp(transaction, database);
        Attach(entity, service, componentKind, startDimensions, endDimensions, start, end);
    }

    /// <summary>
    /// Does not register AppName, so it relies on the caller having already registered it, as the
    /// transaction overload does.
    /// </summary>
    public static void Attach(
        Entity entity,
        string service,
        string componentKind,
        DuctDimensions startDimensions,
        DuctDimensions endDimensions,
        Point3d start,
        Point3d end)
    {
        // Positional layout: 0 app, 1 "2", 2 shape name, 3–6 start diameter/width/height/length,
        // 7–8 start and end points, 9 kind, 10–12 end diameter/width/height, 13 normalized
        // service; TryRead reads by these indices, so order matters.
        entity.XData = new ResultBuffer(
            new TypedValue(1001, AppName),
            new TypedValue(1000, "2"),
            new TypedValue(1000, startDimensions.Shape.ToString()),
            new TypedValue(1040, startDimensions.Diameter),
            new TypedValue(1040, startDimensions.Width),
            new TypedValue(1040, startDimensions.Height),
            new TypedValue(1040, startDimensions.Length),
            new TypedValue(1010, start),
            new TypedValue(1010, end),
            new TypedValue(1000, componentKind),
            new TypedValue(1040, endDimensions.Diameter),
            new TypedValue(1040, endDimensions.Width),
            new TypedValue(1040, endDimensions.Height),
            new TypedValue(1000, DuctLayerStyle.NormalizeName(service)));
    }

    public static bool TryRead(Entity entity, out DuctMetadata metadata)
    {
        // On every false return metadata stays default; an AppName record takes precedence and the
        // legacy one is consulted only when no AppName data exists.
        metadata = default;
        using ResultBuffer? buffer = entity.GetXDataForApplication(AppName) ?? entity.GetXDataForApplication(LegacyAppName);
        if (buffer is null)
        {
            return false;
        }

        TypedValue[] values = buffer.AsArray();
        // Indices 0–8 are mandatory; index 1 is written but never checked here, and entries from 9
        // onward are optional so shorter records still parse.
        if (values.Length < 9 ||
            values[0].Value is not string app ||
            (!string.Equals(app, AppName, StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(app, LegacyAppName, StringComparison.OrdinalIgnoreCase)) ||
            values[2].Value is not string shapeName ||
            values[3].Value is not double diameter ||
            values[4].Value is not double width ||
            values[5].Value is not double height ||
            values[6].Value is not double length ||
            values[7].Value is not Point3d start ||
            values[8].Value is not Point3d end)
        {
            return false;
        }

        // An unrecognized shape name falls back to Rectangular instead of rejecting the record.
        DuctShape shape = Enum.TryParse(shapeName, out DuctShape parsedShape)
            ? parsedShape
            : DuctShape.Rectangular;
        // Missing end sizes default to the start sizes, so a 9-entry record reads as a uniform
        // straight piece.
        string componentKind = values.Length > 9 && values[9].Value is string kindValue
            ? kindValue
            : "Straight";
        double endDiameter = values.Length > 10 && values[10].Value is double endDiameterValue
            ? endDiameterValue
            : diameter;
        double endWidth = values.Length > 11 && values[11].Value is double endWidthValue
            ? endWidthValue
            : width;
        double endHeight = values.Length > 12 && values[12].Value is double endHeightValue
            ? endHeightValue
            : height;
        // Without a stored service, it is derived from the entity's layer name instead.
        string service = values.Length > 13 && values[13].Value is string serviceValue
            ? DuctLayerStyle.NormalizeName(serviceValue)
            : DuctLayerStyle.FromLayerName(entity.Layer);

        metadata = new DuctMetadata(service, componentKind, shape, diameter, width, height, endDiameter, endWidth,
            endHeight, length, start, end);
        return true;
    }

    public static void UpdateService(Transaction transaction, Database database, Entity entity, DuctMetadata metadata, string service)
    {
        // Clamps a zero or negative length to 0.001, for example 0 becomes 0.001, before the
        // dimensions are rebuilt.
        double length = Math.Max(metadata.Length, 0.001);
        // Rewrites the whole record, so every field except the service is carried over unchanged
        // from metadata.
        Attach(
            transaction, database, entity, service, metadata.ComponentKind,
            Dimensions(metadata.Shape, metadata.Diameter, metadata.Width, metadata.Height, length),
            Dimensions(metadata.Shape, metadata.EndDiameter, metadata.EndWidth, metadata.EndHeight, length),
            metadata.Start, metadata.End);
    }

    /// <summary>
    /// Both ends share one shape because only the start shape is stored; rectangular is the
    /// fallback for any other shape.
    /// </summary>
    private static DuctDimensions Dimensions(DuctShape shape, double diameter, double width, double height, double length)
    {
        return shape switch
        {
            DuctShape.Circular => DuctDimensions.Circular(diameter, length),
            DuctShape.Flexible => DuctDimensions.Flexible(diameter, length),
            _ => DuctDimensions.Rectangular(width, height, length)
        };
    }

    private static void EnsureRegApp(Transaction transaction, Database database)
    {
        // Opened for read and upgraded only when the name is missing, so the common case writes
        // nothing.
        var regApps = (RegAppTable)transaction.GetObject(database.RegAppTableId, OpenMode.ForRead);
        if (regApps.Has(AppName))
        {
            return;
        }

        regApps.UpgradeOpen();
        using var record = new RegAppTableRecord { Name = AppName };
        regApps.Add(record);
        // Hands the new record to the transaction so it is committed or rolled back with it.
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    /// <summary>
    /// Immutable snapshot of one parsed record; the start sizes feed ToDimensions, Label and
    /// PrimarySize, and the end sizes are used only in Description.
    /// </summary>
    public readonly record struct DuctMetadata(
        string Service,
        string ComponentKind,
        DuctShape Shape,
        double Diameter,
        double Width,
        double Height,
        double EndDiameter,
        double EndWidth,
        double EndHeight,
        double Length,
        Point3d Start,
        Point3d End)
    {
        /// <summary>
        /// Uses the same 0.001 minimum length as UpdateService.
        /// </summary>
        public DuctDimensions ToDimensions() => ToDimensions(Math.Max(Length, 0.001));

        public DuctDimensions ToDimensions(double length)
        {
            return Shape switch
            {
                DuctShape.Circular => DuctDimensions.Circular(Diameter, length),
                DuctShape.Flexible => DuctDimensions.Flexible(Diameter, length),
                _ => DuctDimensions.Rectangular(Width, Height, length)
            };
        }

        public Point3d Midpoint => Start + (End - Start) * 0.5;
        /// <summary>
        /// Rectangular ducts report their larger side, for example 400x300 gives 400; every other
        /// shape reports its diameter.
        /// </summary>
        public double PrimarySize => Shape == DuctShape.Rectangular ? Math.Max(Width, Height) : Diameter;

        /// <summary>
        /// "%%c" is AutoCAD's text code for the diameter symbol, so a 200 circular duct shows as
        /// ⌀200.
        /// </summary>
        public string Label => Shape switch
        {
            DuctShape.Circular => $"%%c{Diameter:0.##}",
            DuctShape.Flexible => $"%%c{Diameter:0.##}",
            _ => $"{Width:0.##}x{Height:0.##}"
        };

        /// <summary>
        /// Example: a circular Reducer with Diameter 200, EndDiameter 150 and Length 1000 gives
        /// "Reducer circular: DIA 200&gt;150, length 1000".
        /// </summary>
        public string Description => Shape switch
        {
            DuctShape.Circular => $"{ComponentKind} circular: DIA {Diameter:0.##}{FormatEndDiameter()}, length {Length:0.##}",
            DuctShape.Flexible => $"{ComponentKind} flexible: DIA {Diameter:0.##}{FormatEndDiameter()}, length {Length:0.##}",
            _ => $"{ComponentKind} rectangular: {Width:0.##}x{Height:0.##}{FormatEndRect()}, length {Length:0.##}"
        };

        private string FormatEndDiameter()
        {
            // End sizes within 0.001 of the start are treated as equal and omitted.
            return Math.Abs(Diameter - EndDiameter) < 0.001 ? string.Empty : $">{EndDiameter:0.##}";
        }

        private string FormatEndRect()
        {
            return Math.Abs(Width - EndWidth) < 0.001 && Math.Abs(Height - EndHeight) < 0.001
                ? string.Empty
                : $">{EndWidth:0.##}x{EndHeight:0.##}";
        }
    }
}
