/*
 * Maps duct service names to AutoCAD layer names and colours, and maps layer names back to service
 * names. Names first pass through NormalizeName, which turns blank input into "Supply", "Exhaust"
 * into "Extract" and "Frash" into "Fresh". LayerName, ColorIndex and FromLayerName all use that
 * same normalised form, so a layer built from one spelling maps back to the canonical name.
 * Definitions pair an index colour with an optional packed 0xRRGGBB value. When that value is
 * present, it takes precedence for drawing colours, and a nearby index colour is derived for
 * previews.
 */
using System.Linq;
using Autodesk.AutoCAD.Colors;

namespace LanleRel.AutoCAD;

/// <summary>
/// Rgb is a packed 0xRRGGBB value; when it is null, ToAcadColor and PreviewColorIndex use
/// ColorIndex instead.
/// </summary>
internal sealed record DuctLayerDefinition(string Name, short ColorIndex, int? Rgb)
{
    /// <summary>
    /// Builds a definition that has only an index colour and no RGB override.
    /// </summary>
    public DuctLayerDefinition(string name, short colorIndex) : this(name, colorIndex, null)
    {
    }
}

internal static class DuctLayerStyle
{
    private const string LayerPrefix = "2DUCT_";
    private const string LegacyLayerPrefix = "CADVENT_";

    /// <summary>
    /// Example: "exhaust" normalises to "Extract" and yields "2DUCT_EXTRACT"; "Fresh air" becomes
    /// "Fresh_air" and then "2DUCT_FRESH_AIR"; null gives "2DUCT_SUPPLY".
    /// </summary>
    public static string LayerName(string ductLayerName) =>
        LayerPrefix + SanitizeLayerSuffix(NormalizeName(ductLayerName)).ToUpperInvariant();

    public static string LayerName(DuctService service) => LayerName(ServiceName(service));

    public static short ColorIndex(string ductLayerName) =>
        ColorIndex(ductLayerName, DefaultDefinitions);

    /// <summary>
    /// Both sides of the comparison are normalised and compared case-insensitively, and the first
    /// match wins. An unknown name, or an empty definition list, falls back to 7. The result is
    /// only the index colour, even when the matching definition carries an Rgb value.
    /// </summary>
    public static short ColorIndex(string ductLayerName, IEnumerable<DuctLayerDefinition> definitions)
    {
        var normalized = NormalizeName(ductLayerName);
        return definitions
            .FirstOrDefault(d => string.Equals(NormalizeName(d.Name), normalized, StringComparison.OrdinalIgnoreCase))
            ?.ColorIndex ?? 7;
    }

    public static short ColorIndex(DuctService service) => ColorIndex(ServiceName(service));

    /// <summary>
    /// Resolution order: an exact default layer name, then the legacy exhaust layer, then a display
    /// name built from the current or legacy prefix suffix. Anything else becomes "Supply".
    /// Example: "2DUCT_FRESH_AIR" matches no default and returns "Fresh Air".
    /// </summary>
    public static string FromLayerName(string layerName)
    {
        var match = DefaultDefinitions.FirstOrDefault(d =>
            string.Equals(layerName, LayerName(d.Name), StringComparison.OrdinalIgnoreCase));
        if (match is not null) return match.Name;

        if (string.Equals(layerName, "CADVENT_EXHAUST", StringComparison.OrdinalIgnoreCase))
            return "Extract";
        if (layerName.StartsWith(LayerPrefix, StringComparison.OrdinalIgnoreCase))
            return ToDisplayName(layerName[LayerPrefix.Length..]);
        if (layerName.StartsWith(LegacyLayerPrefix, StringComparison.OrdinalIgnoreCase))
            return ToDisplayName(layerName[LegacyLayerPrefix.Length..]);

        return "Supply";
    }

    public static bool IsDuctLayerName(string layerName) =>
        !string.IsNullOrWhiteSpace(layerName) &&
        (layerName.StartsWith(LayerPrefix, StringComparison.OrdinalIgnoreCase) ||
         layerName.StartsWith(LegacyLayerPrefix, StringComparison.OrdinalIgnoreCase));

    public static string NormalizeName(string? name)
    {
        var normalized = string.IsNullOrWhiteSpace(name) ? "Supply" : name.Trim();
        if (string.Equals(normalized, "Exhaust", StringComparison.OrdinalIgnoreCase)) return "Extract";
        if (string.Equals(normalized, "Frash", StringComparison.OrdinalIgnoreCase)) return "Fresh";
        return normalized;
    }

    /// <summary>
    /// Names are normalised and compared case-insensitively, and the first definition with a given
    /// name is kept. For example, "Exhaust" followed by "Extract" leaves only the first one,
    /// renamed "Extract". Blank names become "Supply", so they can also collide. Index colours are
    /// clamped, Rgb is carried over unchanged, and an empty result returns the defaults.
    /// </summary>
    public static IReadOnlyList<DuctLayerDefinition> NormalizeDefinitions(
        IEnumerable<DuctLayerDefinition> definitions)
    {
        var normalized = new List<DuctLayerDefinition>();
        foreach (var definition in definitions)
        {
            var name = NormalizeName(definition.Name);
            if (string.IsNullOrWhiteSpace(name) || normalized.Any(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)))
                continue;
            normalized.Add(new DuctLayerDefinition(name, ClampColorIndex(definition.ColorIndex), definition.Rgb));
        }

        return normalized.Count == 0 ? DefaultDefinitions : normalized;
    }

    public static Autodesk.AutoCAD.Colors.Color ToAcadColor(DuctLayerDefinition definition) =>
        definition.Rgb is { } rgb
            ? Autodesk.AutoCAD.Colors.Color.FromRgb(
                ColorFromRgbValue(rgb).R,
                ColorFromRgbValue(rgb).G,
                ColorFromRgbValue(rgb).B)
            : Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, definition.ColorIndex);

    /// <summary>
    /// The RGB value is bucketed into an index colour by channel thresholds, checked in order.
    /// Example: the default Supply colour (166,52,52) satisfies the first test and gives 1. Default
    /// Return (48,82,145) reaches the second test and gives 5 because G is less than B.
    /// </summary>
    public static short PreviewColorIndex(DuctLayerDefinition definition)
    {
        if (definition.Rgb is null)
            return definition.ColorIndex;

        var color = ColorFromRgbValue(definition.Rgb.Value);
        if (color.R > 120 && color.G < 110 && color.B < 110) return 1;
        if (color.B > 110 && color.R < 130) return color.G < color.B ? (short)5 : (short)4;
        if (color.R > 180 && color.G > 90 && color.G < 180 && color.B < 80) return 30;
        if (Math.Abs(color.R - color.G) < 25 && Math.Abs(color.G - color.B) < 25) return 8;
        return 7;
    }

    /// <summary>
    /// Only the low 24 bits are used, and the result is always fully opaque. RgbValue below packs a
    /// colour the opposite way and drops alpha.
    /// </summary>
    public static System.Drawing.Color ColorFromRgbValue(int rgb) =>
        System.Drawing.Color.FromArgb((rgb >> 16) & 0xff, (rgb >> 8) & 0xff, rgb & 0xff);

    public static int RgbValue(System.Drawing.Color color) => color.R << 16 | color.G << 8 | color.B;

    /// <summary>
    /// Any value outside 1 to 255, including 0 and negatives, becomes 7.
    /// </summary>
    public static short ClampColorIndex(short colorIndex) => colorIndex >= 1 && colorIndex <= 255 ? colorIndex : (short)7;

    private static string ServiceName(DuctService service) => service switch
    {
        DuctService.Return => "Return",
        DuctService.Exhaust => "Extract",
        DuctService.Existing => "Existing",
        DuctService.Fresh => "Fresh",
        _ => "Supply",
    };

    private static string SanitizeLayerSuffix(string name)
    {
        // Every non-alphanumeric character becomes '_' and outer underscores are trimmed. Example:
        // "--" becomes "__", then an empty string, which falls back to "SUPPLY".
        var sanitized = new string(name.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray()).Trim('_');
        return string.IsNullOrWhiteSpace(sanitized) ? "SUPPLY" : sanitized;
    }

    private static string ToDisplayName(string suffix)
    {
        var normalized = suffix.Replace('_', ' ').Trim();
        if (normalized.Length == 0) return "Supply";
        // Splitting drops empty parts, so "FRESH__AIR" becomes "Fresh Air". Each word is
        // capitalised and the rest of it lower-cased.
        return string.Join(" ", normalized
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => char.ToUpperInvariant(part[0]) + part[1..].ToLowerInvariant()));
    }

    /// <summary>
    /// These defaults are what ColorIndex(string) and FromLayerName search, and what
    /// NormalizeDefinitions falls back to. "Existing" has no RGB value, so it always uses index
    /// colour 8.
    /// </summary>
    public static IReadOnlyList<DuctLayerDefinition> DefaultDefinitions { get; } =
    [
        new("Supply", 1, RgbValue(System.Drawing.Color.FromArgb(166, 52, 52))),
        new("Return", 5, RgbValue(System.Drawing.Color.FromArgb(48, 82, 145))),
        new("Extract", 30, RgbValue(System.Drawing.Color.FromArgb(185, 118, 68))),
        new("Fresh", 4, RgbValue(System.Drawing.Color.FromArgb(62, 145, 138))),
        new("Existing", 8),
    ];
}
