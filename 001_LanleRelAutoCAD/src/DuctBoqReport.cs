/*
 * Builds a bill of quantities from duct metadata and component properties. From feeds each duct
 * and then each component into a dictionary keyed by service, item type, item name, shape and size
 * text, so identical items collapse into one DuctBoqRow that counts them and sums their length and
 * surface area. Straight and flexible ducts carry length, fittings contribute count and area only,
 * and components only count. RowsByService and RowsByItemType then sort the same rows into groups
 * for output, and SectionTitle gives the heading for an item type group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static LanleRel.AutoCAD.Metadata;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

internal sealed class DuctBoqReport
{
    /// <summary>
    /// Keyed by the string from GetKey; each key owns exactly one row, which later items with the
    /// same key update in place.
    /// </summary>
    private readonly Dictionary<string, DuctBoqRow> rows = new();

    public IReadOnlyCollection<DuctBoqRow> Rows => rows.Values;

    /// <summary>
    /// These totals are recomputed over all rows on every read, not cached.
    /// </summary>
    public int TotalCount => rows.Values.Sum(row => row.Count);

    public double TotalLength => rows.Values.Sum(row => row.TotalLength);

    public double TotalAreaSquareMeters => rows.Values.Sum(row => row.TotalAreaSquareMeters);

    /// <summary>
    /// A null components argument is skipped, but ducts is enumerated directly and so must not be
    /// null.
    /// </summary>
    public static DuctBoqReport From(IEnumerable<DuctMetadata> ducts, IEnumerable<ComponentProperties>? components = null)
    {
        var report = new DuctBoqReport();

        foreach (var duct in ducts)
        {
            report.AddDuctElement(duct);
        }

        if (components != null)
        {
            foreach (var component in components)
            {
                report.AddComponent(component);
            }
        }

        return report;
    }

    /// <summary>
    /// Orders by service, then item type in the fixed rank from ItemTypeOrder, then name, shape and
    /// size, and groups by service; GroupBy keeps each group's inner order and emits groups in
    /// order of first appearance, so groups come out in service order.
    /// </summary>
    public IEnumerable<IGrouping<string, DuctBoqRow>> RowsByService()
    {
        return Rows
            .OrderBy(row => row.Service)
            .ThenBy(row => ItemTypeOrder(row.ItemType))
            .ThenBy(row => row.ItemName)
            .ThenBy(row => row.Shape)
            .ThenBy(row => row.SizeText)
            .GroupBy(row => row.Service);
    }

    /// <summary>
    /// Same ordering with item type first, so groups appear as ducts, fittings, flexible ducts,
    /// components, then any other type.
    /// </summary>
    public IEnumerable<IGrouping<string, DuctBoqRow>> RowsByItemType()
    {
        return Rows
            .OrderBy(row => ItemTypeOrder(row.ItemType))
            .ThenBy(row => row.Service)
            .ThenBy(row => row.ItemName)
            .ThenBy(row => row.Shape)
            .ThenBy(row => row.SizeText)
            .GroupBy(row => row.ItemType);
    }

    /// <summary>
    /// Known item types get fixed plural headings; any other type is just upper-cased, so "Damper"
    /// becomes "DAMPER".
    /// </summary>
    public static string SectionTitle(string itemType)
    {
        return itemType switch
        {
            "Duct" => "DUCTS",
            "Fitting" => "FITTINGS",
            "Flexible Duct" => "FLEXIBLE DUCTS",
            "Component" => "COMPONENTS",
            _ => itemType.ToUpperInvariant()
        };
    }

    /// <summary>
    /// Unknown types all share rank 4, so they sort after components and are then ordered by the
    /// later keys.
    /// </summary>
    private static int ItemTypeOrder(string itemType)
    {
        return itemType switch
        {
            "Duct" => 0,
            "Fitting" => 1,
            "Flexible Duct" => 2,
            "Component" => 3,
            _ => 4
        };
    }

    private void AddDuctElement(DuctMetadata duct)
    {
        // Branch outlets are left out of the report entirely, neither counted nor measured.
        if (string.Equals(duct.ComponentKind, "BranchOutlet", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        bool isFlexible = string.Equals(duct.ComponentKind, "Flexible", StringComparison.OrdinalIgnoreCase);
        bool isMeasuredDuct = IsMeasuredDuct(duct);
        // Flexible is tested first: a flexible duct is also measured, but it is filed as Flexible
        // Duct, not Duct.
        var itemType = isFlexible ? "Flexible Duct" : isMeasuredDuct ? "Duct" : "Fitting";
        var itemName = DuctItemName(duct.ComponentKind);
        var sizeText = SizeText(duct);
        var key = GetKey(duct.Service, itemType, itemName, duct.Shape, sizeText);

        if (!rows.TryGetValue(key, out var row))
        {
            row = new DuctBoqRow(duct.Service, itemType, itemName, duct.Shape, sizeText, isMeasuredDuct);
            rows.Add(key, row);
        }

        // Only straight and flexible ducts add length; fittings add zero length but still add
        // their count and surface area.
        row.Add(isMeasuredDuct ? duct.Length : 0, AreaSquareMeters(duct));
    }

    private void AddComponent(ComponentProperties component)
    {
        // Any shape that does not normalise to Circular is filed as rectangular.
        var shape = ComponentLibrary.NormalizeShape(component.Shape) == "Circular"
            ? DuctShape.Circular
            : DuctShape.Rectangular;
        var itemName = ComponentLibrary.FullDisplayName(component);
        if (component.IncludePlenumBox)
        {
            itemName += " with Plenum Box";
        }

        var sizeText = ComponentSizeText(component);
        // Components always use the item type Component and add neither length nor area, so their
        // row only counts units.
        var key = GetKey(component.Service, "Component", itemName, shape, sizeText);

        if (!rows.TryGetValue(key, out var row))
        {
            row = new DuctBoqRow(component.Service, "Component", itemName, shape, sizeText, false);
            rows.Add(key, row);
        }

        row.Add(0, 0);
    }

    private static string GetKey(string service, string itemType, string itemName, DuctShape shape, string sizeText)
    {
        return $"{service}|{itemType}|{itemName}|{shape}|{sizeText}";
    }

    /// <summary>
    /// Sizes print with up to two decimals, and values within 0.001 count as equal or as absent. A
    /// round duct prints its diameter after %%c and adds a second part after &gt; when the end
    /// differs, so diameter 315 ending at 250 gives %%c315&gt;%%c250.
    /// </summary>
    private static string SizeText(DuctMetadata duct)
    {
        if (IsRound(duct.Shape))
        {
            // A round start with a rectangular end (end width and height set, no end diameter)
            // gives, for example, %%c315>400x200.
            if (duct.EndWidth > 0.001 && duct.EndHeight > 0.001 && duct.EndDiameter <= 0.001)
            {
                return $"%%c{duct.Diameter:0.##}>{duct.EndWidth:0.##}x{duct.EndHeight:0.##}";
            }

            return Math.Abs(duct.Diameter - duct.EndDiameter) < 0.001
                ? $"%%c{duct.Diameter:0.##}"
                : $"%%c{duct.Diameter:0.##}>%%c{duct.EndDiameter:0.##}";
        }

        // A rectangular start with only an end diameter set gives, for example, 400x200>%%c250.
        if (duct.EndDiameter > 0.001 && duct.EndWidth <= 0.001 && duct.EndHeight <= 0.001)
        {
            return $"{duct.Width:0.##}x{duct.Height:0.##}>%%c{duct.EndDiameter:0.##}";
        }

        return Math.Abs(duct.Width - duct.EndWidth) < 0.001 &&
            Math.Abs(duct.Height - duct.EndHeight) < 0.001
            ? $"{duct.Width:0.##}x{duct.Height:0.##}"
            : $"{duct.Width:0.##}x{duct.Height:0.##}>{duct.EndWidth:0.##}x{duct.EndHeight:0.##}";
    }

    /// <summary>
    /// Averages the start and end perimeters and multiplies by length; with millimetre inputs,
    /// dividing by 1,000,000 turns mm² into m². A 400x200 duct 1000 long has perimeter 1200 at both
    /// ends, so 1200 × 1000 / 1,000,000 = 1.2 m².
    /// </summary>
    private static double AreaSquareMeters(DuctMetadata duct)
    {
        var startPerimeter = IsRound(duct.Shape) ? Math.PI * duct.Diameter : 2d * (duct.Width + duct.Height);
        // The end perimeter uses the same end-shape tests as SizeText, so a round-to-rectangular
        // transition measures its end by the end's own shape; otherwise the end is taken to have
        // the start's shape.
        var endPerimeter = duct.EndDiameter > 0.001 && duct.EndWidth <= 0.001 && duct.EndHeight <= 0.001
            ? Math.PI * duct.EndDiameter
            : duct.EndWidth > 0.001 && duct.EndHeight > 0.001 && duct.EndDiameter <= 0.001
            ? 2d * (duct.EndWidth + duct.EndHeight)
            : IsRound(duct.Shape) ? Math.PI * duct.EndDiameter
            : 2d * (duct.EndWidth + duct.EndHeight);

        return Average(startPerimeter, endPerimeter) * duct.Length / 1_000_000d;
    }

    private static bool IsMeasuredDuct(DuctMetadata duct)
    {
        return string.Equals(duct.ComponentKind, "Straight", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(duct.ComponentKind, "Flexible", StringComparison.OrdinalIgnoreCase);
    }

    private static string DuctItemName(string componentKind)
    {
        if (string.Equals(componentKind, "Straight", StringComparison.OrdinalIgnoreCase))
        {
            return "Straight duct";
        }

        if (string.Equals(componentKind, "Flexible", StringComparison.OrdinalIgnoreCase))
        {
            return "Flexible duct";
        }

        if (string.Equals(componentKind, "Transition", StringComparison.OrdinalIgnoreCase))
        {
            return "Transition";
        }

        if (string.Equals(componentKind, "Elbow", StringComparison.OrdinalIgnoreCase))
        {
            return "Elbow";
        }

        if (string.Equals(componentKind, "LBranch", StringComparison.OrdinalIgnoreCase))
        {
            return "L Branch fitting";
        }

        if (string.Equals(componentKind, "Branch", StringComparison.OrdinalIgnoreCase))
        {
            return "Branch fitting";
        }

        // Unrecognised kinds are shown as given, and blank ones as Duct element.
        return string.IsNullOrWhiteSpace(componentKind) ? "Duct element" : componentKind;
    }

    /// <summary>
    /// Damper and filter are appended only when the label does not already contain +D or +F, so
    /// they are not shown twice; a damper with wall mounting gives the label followed by (Damper,
    /// Wall mounting).
    /// </summary>
    private static string ComponentSizeText(ComponentProperties component)
    {
        var label = ComponentAnnotationWriter.LabelText(component);
        var suffixes = new List<string>();
        if (component.IncludeDamper && label.IndexOf("+D", StringComparison.OrdinalIgnoreCase) < 0)
        {
            suffixes.Add("Damper");
        }

        if (component.IncludeFilter && label.IndexOf("+F", StringComparison.OrdinalIgnoreCase) < 0)
        {
            suffixes.Add("Filter");
        }

        if (ComponentLibrary.NormalizeMountingType(component.MountingType) == "Wall")
        {
            suffixes.Add("Wall mounting");
        }

        return suffixes.Count == 0 ? label : label + " (" + string.Join(", ", suffixes) + ")";
    }

    /// <summary>
    /// Flexible ducts are sized and measured by diameter, like circular ones.
    /// </summary>
    private static bool IsRound(DuctShape shape)
    {
        return shape == DuctShape.Circular || shape == DuctShape.Flexible;
    }

    private static double Average(double left, double right)
    {
        return (left + right) / 2;
    }
}

/// <summary>
/// One aggregated line of the report: the identity fields are fixed at construction, and Add
/// accumulates count, length and area for each item merged into it.
/// </summary>
internal sealed class DuctBoqRow
{
    public DuctBoqRow(string service, string itemType, string itemName, DuctShape shape, string sizeText, bool isMeasuredDuct)
    {
        Service = service;
        ItemType = itemType;
        ItemName = itemName;
        Shape = shape;
        SizeText = sizeText;
        IsMeasuredDuct = isMeasuredDuct;
    }

    public string Service { get; }

    public string ItemType { get; }

    public string ItemName { get; }

    public DuctShape Shape { get; }

    public string SizeText { get; }

    public bool IsMeasuredDuct { get; }

    public int Count { get; private set; }

    public double TotalLength { get; private set; }

    /// <summary>
    /// TotalLength is held in millimetres, as the ducts store it.
    /// </summary>
    public double TotalLengthMeters => TotalLength / 1000.0;

    public double TotalAreaSquareMeters { get; private set; }

    /// <summary>
    /// Each call counts one item, even when the length and area passed are zero.
    /// </summary>
    public void Add(double length, double areaSquareMeters)
    {
        Count++;
        TotalLength += length;
        TotalAreaSquareMeters += areaSquareMeters;
    }
}
