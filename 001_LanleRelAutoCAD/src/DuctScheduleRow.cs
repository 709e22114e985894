/*
 * Holds one schedule row: a fixed shape and dimensions plus a running count and total length.
 */
namespace LanleRel.AutoCAD;

internal sealed class DuctScheduleRow
{
    public DuctScheduleRow(Core.Ducts.DuctShape shape, double diameter, double width, double height)
    {
        Shape = shape;
        Diameter = diameter;
        Width = width;
        Height = height;
    }

    public Core.Ducts.DuctShape Shape { get; }

    public double Diameter { get; }

    public double Width { get; }

    public double Height { get; }

    public int Count { get; private set; }

    public double TotalLength { get; private set; }

    /// <summary>
    /// Formats to two decimals while keys use three, so 200.004 and 200.001 form separate rows that
    /// both print DIA 200.
    /// </summary>
    public string SizeText => Shape is Core.Ducts.DuctShape.Circular or Core.Ducts.DuctShape.Flexible
        ? $"DIA {Diameter:0.##}"
        : $"{Width:0.##}x{Height:0.##}";

    public void Add(double length)
    {
        Count++;
        TotalLength += length;
    }
}
