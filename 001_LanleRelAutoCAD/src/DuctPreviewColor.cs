using Autodesk.AutoCAD.Colors;

namespace LanleRel.AutoCAD;

internal static class DuctPreviewColor
{
    /// <summary>
    /// Jig previews take the colour of the current service layer; DuctDefaults keeps that layer's
    /// preview colour index.
    /// </summary>
    public static EntityColor Current() =>
        new(ColorMethod.ByAci, DuctDefaults.ServiceColorIndex);
}
