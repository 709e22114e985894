// Stand-in for AutoCAD's Autodesk.Windows ribbon items (RibbonItem, RibbonCommandItem, RibbonButton,
// RibbonMenuButton, RibbonMenuItem, RibbonToggleButton, RibbonTextBox, RibbonLabel, RibbonSeparator,
// RibbonRowPanel, RibbonRowBreak, RibbonPanelBreak, AdWindows). Compile-only WPF: members store values,
// command handlers are kept, images are WPF ImageSources.
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows;

public enum RibbonItemSize
{
    Standard,
    Large
}

public enum RibbonSeparatorStyle
{
    Line,
    Spacer,
    Invisible
}

public partial class RibbonItem
{
    public string? Text { get; set; }
    public string? Description { get; set; }
    public object? ToolTip { get; set; }
    public object? Tag { get; set; }
    public bool ShowText { get; set; }
    public bool ShowImage { get; set; }
    public ImageSource? Image { get; set; }
    public ImageSource? LargeImage { get; set; }
    public RibbonItemSize Size { get; set; }
    public double MinWidth { get; set; }
    public double Width { get; set; }
}

public partial class RibbonCommandItem : RibbonItem
{
    public ICommand? CommandHandler { get; set; }
}

public partial class RibbonButton : RibbonCommandItem
{
    public System.Windows.Controls.Orientation Orientation { get; set; }
    public bool AllowOrientation { get; set; } = true;
}

public partial class RibbonMenuButton : RibbonButton
{
    public RibbonItemCollection Items { get; } = new();
    public bool IsSplit { get; set; }
    public bool IsSynchronizedWithCurrentItem { get; set; }

    public event EventHandler? DropDownOpened;
}

public partial class RibbonMenuItem : RibbonCommandItem
{
}

public partial class RibbonToggleButton : RibbonButton
{
    public bool IsChecked { get; set; }
}

public partial class RibbonTextBox : RibbonCommandItem
{
    public string? TextValue { get; set; }
    public double ResizableBoxWidth { get; set; }
    public bool AcceptTextOnLostFocus { get; set; }
    public bool InvokesCommand { get; set; }
}

public partial class RibbonLabel : RibbonItem
{
}

public partial class RibbonSeparator : RibbonItem
{
    public RibbonSeparatorStyle SeparatorStyle { get; set; }
}

public partial class RibbonRowPanel : RibbonItem
{
    public RibbonItemCollection Items { get; } = new();
}

public partial class RibbonRowBreak : RibbonItem
{
}

public partial class RibbonPanelBreak : RibbonItem
{
}
