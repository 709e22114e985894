// Stand-in for AutoCAD's Autodesk.AutoCAD.GraphicsInterface (WorldDraw, WorldGeometry, SubEntityTraits,
// FontDescriptor): the jig preview drawing context of the host; nothing is rendered.
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface;

public partial class WorldDraw
{
    public WorldGeometry Geometry { get; } = new();
    public SubEntityTraits SubEntityTraits { get; } = new();
}

public partial class WorldGeometry
{
    /// <summary>Returns true when drawing was aborted; nothing is rendered, so never.</summary>
    public bool WorldLine(Point3d startPoint, Point3d endPoint) => false;
}

public partial class SubEntityTraits
{
    public short Color { get; set; } = 256;
    public EntityColor TrueColor { get; set; }
}

public readonly partial struct FontDescriptor
{
    public FontDescriptor(string typeface, bool bold, bool italic, int characterSet, int pitchAndFamily)
    {
        TypeFace = typeface;
        Bold = bold;
        Italic = italic;
    }

    public string TypeFace { get; }
    public bool Bold { get; }
    public bool Italic { get; }
}
