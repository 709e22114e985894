namespace LanleRel.AutoCAD;

/// <summary>
/// Kinds of welriNex duct elements; the name is what the duct metadata stores as its component
/// kind.
/// </summary>
internal enum DuctComponentKind
{
    Straight
}
