/*
 * Defines the shared enumerations for component and label placement, sketch styles and primitive
 * kinds, duct services, drawing units, and duct reducer and branch types.
 */
namespace LanleRel.AutoCAD;

internal enum ComponentInsertionAnchor
{
    Center,
    Top,
    Right,
    Bottom,
    Left
}

internal enum FlowLabelPlacement
{
    Below,
    Side
}

internal enum ComponentSketchStyle
{
    Primary = 0,
    Plenum = 1,
    Connection = 2,
    Airflow = 3,
    Auxiliary = 4,
    Flap = 5,
    RedWall = 6,
    PlenumNotAvailable = 7
}

internal enum ComponentSketchKind
{
    Line,
    Rectangle,
    Circle,
    FilledCircle,
    Polyline,
    Text
}

internal enum DuctService
{
    Supply,
    Return,
    Exhaust,
    Existing,
    Fresh,
}

/// <summary>
/// Explicit values fix each unit's underlying integer, whatever order the members are declared in.
/// </summary>
internal enum DrawingUnit
{
    Millimeters = 0,
    Centimeters = 1,
    Meters = 2,
    Inches = 3
}

internal enum DuctReducerType
{
    Symmetric,
    AsymmetricLeft,
    AsymmetricRight
}

internal enum DuctBranchType
{
    Tee = 0,
    Saddle = 1,
    Wye = 2
}
