// Stand-in for AutoCAD's Autodesk.Windows.ComponentManager (AdWindows): the entry to the WPF ribbon.
// Compile-only: the stand-in host has no ribbon, so Ribbon stays null unless a host sets one.
namespace Autodesk.Windows;

public static partial class ComponentManager
{
    public static RibbonControl? Ribbon { get; set; }

    public static event EventHandler<RibbonItemEventArgs>? ItemInitialized;
}

public partial class RibbonItemEventArgs : EventArgs
{
}
