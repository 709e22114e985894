/*
 * Immutable records that describe drawing components: a definition pairs a block name and category
 * with its bounds, a property set holds shape and airflow options with defaults, a template gives
 * a model code with length and width, and a bounds box derives its size from its corners.
 */
using System;

namespace LanleRel.AutoCAD;

internal sealed record ComponentDefinition(
    string BlockName,
    string DisplayName,
    string Category,
    ComponentBounds Bounds);

internal sealed record ComponentProperties(
    string BlockName,
    string DisplayName,
    string Category,
    string Service,
    double Width,
    double Height,
    string Shape,
    bool ShowAirflowArrows,
    int SlotCount = 2,
    bool IncludePlenumBox = false,
    int GrilleRows = 1,
    bool IncludeDamper = false,
    bool IncludeFilter = false,
    string MountingType = "Ceiling",
    string Model = "",
    double? AirflowCubicMetersPerHour = null)
{
    /// <summary>
    /// Needs all fifteen values except airflow, which it passes on as null.
    /// </summary>
    public ComponentProperties(
        string blockName,
        string displayName,
        string category,
        string service,
        double width,
        double height,
        string shape,
        bool showAirflowArrows,
        int slotCount,
        bool includePlenumBox,
        int grilleRows,
        bool includeDamper,
        bool includeFilter,
        string mountingType,
        string model)
        : this(blockName, displayName, category, service, width, height, shape, showAirflowArrows, slotCount, includePlenumBox, grilleRows, includeDamper, includeFilter, mountingType, model, null)
    {
    }
}

internal sealed record ComponentModelTemplate(
    string Code,
    string DisplayName,
    double Length,
    double Width);

internal readonly record struct ComponentBounds(
    double MinX,
    double MinY,
    double MaxX,
    double MaxY)
{
    /// <summary>
    /// A one-unit square at the origin, not a zero-size box, so Width and Height both give 1.
    /// </summary>
    public static ComponentBounds Empty => new(0, 0, 1, 1);

    /// <summary>
    /// Clamped at zero: MinX 5 and MaxX 3 give 0, not -2.
    /// </summary>
    public double Width => Math.Max(0, MaxX - MinX);

    public double Height => Math.Max(0, MaxY - MinY);
}
