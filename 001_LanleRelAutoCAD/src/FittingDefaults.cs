/*
 * Holds the plugin's current elbow ratios and neck lengths as process-wide static state, starting
 * from the built-in defaults. Apply replaces that state from a FittingSettings value, snapping
 * each ratio to one of four steps and replacing non-positive lengths with defaults. Current packs
 * the state back into a FittingSettings, and ElbowRatio picks a ratio by duct shape.
 */
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

/// <summary>
/// Plugin-wide default ratios used when a fitting command does not receive
/// explicit ratios from settings or direct input.
/// </summary>
internal static class FittingDefaults
{
    public const double DefaultRectangularElbowRatio = 1.0;
    public const double DefaultCircularElbowRatio = 1.0;
    public const double DefaultNeckLength = 150.0;
    public const double DefaultGrilleNeckLength = 70.0;
    /// <summary>
    /// Builds a new snapshot on every read, so a later Apply does not change a value already taken.
    /// </summary>
    public static FittingSettings Current => new(
        RectangularElbowRatio,
        CircularElbowRatio,
        NeckLength,
        GrilleNeckLength);

    public static double RectangularElbowRatio { get; private set; } = DefaultRectangularElbowRatio;
    public static double CircularElbowRatio { get; private set; } = DefaultCircularElbowRatio;
    public static double NeckLength { get; private set; } = DefaultNeckLength;
    public static double GrilleNeckLength { get; private set; } = DefaultGrilleNeckLength;

    public static void Apply(FittingSettings settings)
    {
        RectangularElbowRatio = NormalizeRectangularRatio(settings.RectangularElbowRatio);
        CircularElbowRatio = NormalizeCircularRatio(settings.CircularElbowRatio);
        // Zero, negative or NaN lengths fail the > 0 test and fall back to the default; the
        // settings form divides these values by 10 to show centimetres.
        NeckLength = settings.NeckLength > 0 ? settings.NeckLength : DefaultNeckLength;
        GrilleNeckLength = settings.GrilleNeckLength > 0 ? settings.GrilleNeckLength : DefaultGrilleNeckLength;
    }

    public static double ElbowRatio(DuctShape shape)
    {
        return shape == DuctShape.Rectangular
            ? RectangularElbowRatio
            : CircularElbowRatio;
    }

    public static double NormalizeRectangularRatio(double ratio)
    {
        // Thresholds are the midpoints between steps: 0.8 gives 0.7 and 1.3 gives 1.5, negatives
        // give 0.5, and NaN fails every test and gives 1.5.
        if (ratio < 0.6) return 0.5;
        if (ratio < 0.85) return 0.7;
        if (ratio < 1.25) return 1.0;
        return 1.5;
    }

    public static double NormalizeCircularRatio(double ratio)
    {
        if (ratio < 0.6) return 0.5;
        if (ratio < 0.85) return 0.7;
        if (ratio < 1.25) return 1.0;
        return 1.5;
    }
}

/// <summary>
/// Stored user values for the manual fitting dimensions.
/// </summary>
internal readonly record struct FittingSettings(
    double RectangularElbowRatio,
    double CircularElbowRatio,
    double NeckLength,
    double GrilleNeckLength);
