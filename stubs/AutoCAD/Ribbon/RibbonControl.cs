// Stand-in for AutoCAD's Autodesk.Windows ribbon containers (RibbonControl, RibbonTab, RibbonPanel,
// RibbonPanelSource and their collections, AdWindows). Compile-only WPF: members store values.
using System.Collections.ObjectModel;

namespace Autodesk.Windows;

public partial class RibbonControl : System.Windows.Controls.Control
{
    public RibbonTabCollection Tabs { get; } = new();
}

public partial class RibbonTab
{
    public string? Id { get; set; }
    public string? Title { get; set; }
    /// <summary>
    /// Setting this only stores the flag; in AutoCAD it makes the tab active.
    /// </summary>
    public bool IsActive { get; set; }
    public RibbonPanelCollection Panels { get; } = new();
}

public partial class RibbonPanel
{
    public RibbonPanelSource? Source { get; set; }
}

public partial class RibbonPanelSource
{
    public string? Title { get; set; }
    public RibbonItemCollection Items { get; } = new();
    public RibbonCommandItem? DialogLauncher { get; set; }
}

public partial class RibbonTabCollection : Collection<RibbonTab>
{
}

public partial class RibbonPanelCollection : Collection<RibbonPanel>
{
}

public partial class RibbonItemCollection : Collection<RibbonItem>
{
}
