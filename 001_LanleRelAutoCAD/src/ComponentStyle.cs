/*
 * Turns a packed RGB integer into a System.Drawing color, an AutoCAD color and a text token, first
 * dropping every bit above the low 24.
 */
using AcColor = Autodesk.AutoCAD.Colors.Color;
using DrawingColor = System.Drawing.Color;

namespace LanleRel.AutoCAD;

internal static class ComponentStyle
{
    public const int DefaultColorRgb = 0xFF00FF;

    public static int NormalizeColorRgb(int rgb)
    {
        return rgb & 0xFFFFFF;
    }

    public static DrawingColor ToDrawingColor(int rgb)
    {
        return DuctLayerStyle.ColorFromRgbValue(NormalizeColorRgb(rgb));
    }

    public static AcColor ToAcadColor(int rgb)
    {
        var color = ToDrawingColor(rgb);
        return AcColor.FromRgb(color.R, color.G, color.B);
    }

    public static string BlockToken(int rgb)
    {
        // Pads to six uppercase hex digits after masking, so 0x01FF0000 gives RGBFF0000.
        return $"RGB{NormalizeColorRgb(rgb):X6}";
    }
}
