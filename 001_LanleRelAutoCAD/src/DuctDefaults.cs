/*
 * Holds the duct defaults as mutable static properties shared by every caller. Current snapshots
 * them into an immutable DuctDefaultValues, whose constructor normalises the service name and
 * clamps the colour index, and Apply writes such a snapshot back, so a round trip stores the
 * normalised values. CurrentDimensions turns the defaults for the current shape into
 * DuctDimensions.
 */
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

internal static class DuctDefaults
{
    public static double CircularDiameter { get; set; } = 315d;

    public static double RectangularWidth { get; set; } = 400d;

    public static double RectangularHeight { get; set; } = 200d;

    public static double Length { get; set; } = 1000d;

    public static string Service { get; set; } = "Supply";

    public static short ServiceColorIndex { get; set; } = 1;

    public static DuctShape Shape { get; set; } = DuctShape.Rectangular;

    /// <summary>
    /// BranchType is not part of Current or Apply, so applying a snapshot leaves it unchanged.
    /// </summary>
    public static DuctBranchType BranchType { get; set; } = DuctBranchType.Tee;

    public static DuctReducerType ReducerType { get; set; } = DuctReducerType.Symmetric;

    public static DuctDefaultValues Current => new(
        CircularDiameter,
        RectangularWidth,
        RectangularHeight,
        Length,
        Service,
        ServiceColorIndex,
        Shape,
        ReducerType);

    public static void Apply(DuctDefaultValues values)
    {
        CircularDiameter = values.CircularDiameter;
        RectangularWidth = values.RectangularWidth;
        RectangularHeight = values.RectangularHeight;
        Length = values.Length;
        Service = values.Service;
        ServiceColorIndex = values.ServiceColorIndex;
        Shape = values.Shape;
        ReducerType = values.ReducerType;
    }

    public static DuctDimensions CurrentDimensions() => CurrentDimensions(Length);

    /// <summary>
    /// Circular and flexible shapes use CircularDiameter; any other shape uses the rectangular
    /// width and height. The length argument replaces the default Length, which only the
    /// parameterless overload uses.
    /// </summary>
    public static DuctDimensions CurrentDimensions(double length)
    {
        return Shape == DuctShape.Circular
            ? DuctDimensions.Circular(CircularDiameter, length)
            : Shape == DuctShape.Flexible
                ? DuctDimensions.Flexible(CircularDiameter, length)
            : DuctDimensions.Rectangular(RectangularWidth, RectangularHeight, length);
    }
}

/// <summary>
/// Immutable carrier for one set of defaults; the service and colour values are normalised once, at
/// construction.
/// </summary>
internal sealed class DuctDefaultValues
{
    public DuctDefaultValues(
        double circularDiameter,
        double rectangularWidth,
        double rectangularHeight,
        double length,
        string service,
        short serviceColorIndex,
        DuctShape shape,
        DuctReducerType reducerType)
    {
        CircularDiameter = circularDiameter;
        RectangularWidth = rectangularWidth;
        RectangularHeight = rectangularHeight;
        Length = length;
        Service = DuctLayerStyle.NormalizeName(service);
        ServiceColorIndex = DuctLayerStyle.ClampColorIndex(serviceColorIndex);
        Shape = shape;
        ReducerType = reducerType;
    }

    public double CircularDiameter { get; }

    public double RectangularWidth { get; }

    public double RectangularHeight { get; }

    public double Length { get; }

    public string Service { get; }

    public short ServiceColorIndex { get; }

    public DuctShape Shape { get; }

    public DuctReducerType ReducerType { get; }
}
