// Stand-in for AutoCAD's Autodesk.AutoCAD.Colors (AcCmColor/AcCmEntityColor): ByLayer/ByBlock/ACI/true colours.
namespace Autodesk.AutoCAD.Colors;

/// <summary>
/// Only five members are defined here. AutoCAD's ColorMethod also has ByPen, Foreground, LayerOff
/// and LayerFrozen (0xC4 to 0xC7) between ByAci and None, so those values have no name in this
/// stub.
/// </summary>
public enum ColorMethod
{
    ByLayer = 0xC0,
    ByBlock = 0xC1,
    ByColor = 0xC2,
    ByAci = 0xC3,
    None = 0xC8
}

public sealed partial class Color : IEquatable<Color>
{
    private Color(EntityColor entityColor) => EntityColor = entityColor;

    public EntityColor EntityColor { get; }

    public ColorMethod ColorMethod => EntityColor.ColorMethod;
    public short ColorIndex => EntityColor.ColorIndex;
    public byte Red => EntityColor.Red;
    public byte Green => EntityColor.Green;
    public byte Blue => EntityColor.Blue;

    /// <summary>ByLayer, ByBlock or an ACI colour; the index is normalised as AutoCAD does (256 ByLayer, 0 ByBlock).</summary>
    public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) => new(new EntityColor(colorMethod, colorIndex));

    public static Color FromRgb(byte red, byte green, byte blue) => new(new EntityColor(red, green, blue));

    public bool Equals(Color? other) => other is not null && EntityColor.Equals(other.EntityColor);
    public override bool Equals(object? obj) => obj is Color other && Equals(other);
    public override int GetHashCode() => EntityColor.GetHashCode();

    public override string ToString() => ColorMethod switch
    {
        ColorMethod.ByLayer => "BYLAYER",
        ColorMethod.ByBlock => "BYBLOCK",
        ColorMethod.ByColor => $"{Red},{Green},{Blue}",
        _ => ColorIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };
}

public readonly partial struct EntityColor : IEquatable<EntityColor>
{
    private readonly ColorMethod method;
    private readonly short index;
    private readonly byte red, green, blue;

    public EntityColor(byte red, byte green, byte blue)
    {
        method = ColorMethod.ByColor;
        this.red = red;
        this.green = green;
        this.blue = blue;
        index = AciPalette.Nearest(red, green, blue);
    }

    public EntityColor(ColorMethod colorMethod, short colorIndex)
    {
        method = colorMethod;
        index = colorMethod switch
        {
            ColorMethod.ByLayer => 256,
            ColorMethod.ByBlock => 0,
            ColorMethod.ByAci when colorIndex is < 0 or > 256 => throw new ArgumentOutOfRangeException(nameof(colorIndex)),
            _ => colorIndex,
        };
        (red, green, blue) = method == ColorMethod.ByAci ? AciPalette.Rgb(index) : ((byte)0, (byte)0, (byte)0);
    }

    // A default(EntityColor) is "no colour", as in AutoCAD.
    public ColorMethod ColorMethod => method == 0 ? ColorMethod.None : method;
    public short ColorIndex => index;
    public byte Red => red;
    public byte Green => green;
    public byte Blue => blue;
    public bool IsByColor => ColorMethod == ColorMethod.ByColor;

    /// <summary>Packed value: method in the top byte, then red, green, blue (or the ACI index).</summary>
    public int TrueColor => ((int)ColorMethod << 24) | (IsByColor ? (red << 16) | (green << 8) | blue : (ushort)index);

    public bool Equals(EntityColor other) =>
        ColorMethod == other.ColorMethod && index == other.index && red == other.red && green == other.green && blue == other.blue;

    public override bool Equals(object? obj) => obj is EntityColor other && Equals(other);
    public override int GetHashCode() => TrueColor;
}

/// <summary>The AutoCAD Color Index palette: 1-9 named colours, 10-249 hue wheel, 250-255 greys.</summary>
internal static class AciPalette
{
    private static readonly (byte R, byte G, byte B)[] Table = Build();

    internal static (byte R, byte G, byte B) Rgb(short index) => index is >= 1 and <= 255 ? Table[index] : ((byte)255, (byte)255, (byte)255);

    internal static short Nearest(byte r, byte g, byte b)
    {
        short best = 7;
        int bestDistance = int.MaxValue;
        for (short i = 1; i <= 255; i++)
        {
            var (tr, tg, tb) = Table[i];
            int distance = (tr - r) * (tr - r) + (tg - g) * (tg - g) + (tb - b) * (tb - b);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }

        return best;
    }

    private static (byte, byte, byte)[] Build()
    {
        var table = new (byte, byte, byte)[256];
        table[1] = (255, 0, 0);
        table[2] = (255, 255, 0);
        table[3] = (0, 255, 0);
        table[4] = (0, 255, 255);
        table[5] = (0, 0, 255);
        table[6] = (255, 0, 255);
        table[7] = (255, 255, 255);
        table[8] = (128, 128, 128);
        table[9] = (192, 192, 192);
        double[] brightness = [1.0, 0.8, 0.6, 0.5, 0.3];
        for (int i = 10; i <= 249; i++)
        {
            double hue = (i / 10 - 1) * 15.0;
            double value = brightness[(i % 10) / 2];
            double saturation = i % 2 == 0 ? 1.0 : 0.5;
            table[i] = FromHsv(hue, saturation, value);
        }

        byte[] greys = [51, 91, 132, 173, 214, 255];
        for (int i = 250; i <= 255; i++) table[i] = (greys[i - 250], greys[i - 250], greys[i - 250]);
        return table;
    }

    private static (byte, byte, byte) FromHsv(double hue, double saturation, double value)
    {
        double c = value * saturation, x = c * (1 - Math.Abs(hue / 60 % 2 - 1)), m = value - c;
        (double r, double g, double b) = (int)(hue / 60) switch
        {
            0 => (c, x, 0.0),
            1 => (x, c, 0.0),
            2 => (0.0, c, x),
            3 => (0.0, x, c),
            4 => (x, 0.0, c),
            _ => (c, 0.0, x),
        };
        return ((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
    }
}
