/*
 * Holds a 2D min/max extent whose width and height are kept positive.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcGeometry = Autodesk.AutoCAD.Geometry;

namespace LanleRel.AutoCAD;

internal readonly record struct ComponentSketchBounds(
    double MinX,
    double MinY,
    double MaxX,
    double MaxY)
{
    /// <summary>
    /// Equal or inverted edges clamp to 0.001, e.g. MinX 5 and MaxX 5 give 0.001.
    /// </summary>
    public double Width => Math.Max(0.001, MaxX - MinX);
    public double Height => Math.Max(0.001, MaxY - MinY);
}
