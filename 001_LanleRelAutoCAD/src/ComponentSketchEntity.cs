/*
 * Immutable value types that describe one component-sketch primitive by its kind, coordinates,
 * radius, text, point list, closed flag, style and optional bulges.
 */
using System.Collections.Generic;

namespace LanleRel.AutoCAD;

internal readonly record struct SketchPoint( double X, double Y );

/// <summary>
/// Record equality compares fields by value, but Points and Bulges are compared by list reference,
/// not by their contents.
/// </summary>
internal sealed record ComponentSketchEntity(
    ComponentSketchKind Kind,
    double X1,
    double Y1,
    double X2,
    double Y2,
    double Radius,
    string Text,
    IReadOnlyList<SketchPoint> Points,
    bool Closed,
    ComponentSketchStyle Style = ComponentSketchStyle.Primary,
    IReadOnlyList<double>? Bulges = null
);
