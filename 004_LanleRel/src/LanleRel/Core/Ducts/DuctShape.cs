/*
 * Names the kinds of duct the code tells apart.
 */
namespace LanleRel.Core.Ducts;

public enum DuctShape
{
    Circular,
    Rectangular,
    Flexible
}
