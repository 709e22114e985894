// Stand-in for AutoCAD's Autodesk.AutoCAD.Windows.PaletteSet (the dockable palette window of AcMgd):
// here a plain WinForms window that hosts each added control on its own tab.
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows;

[Flags]
public enum PaletteSetStyles
{
    ShowPropertiesMenu = 0x2,
    ShowAutoHideButton = 0x4,
    ShowCloseButton = 0x8
}

public partial class PaletteSet : Form
{
    private readonly TabControl tabs = new() { Dock = DockStyle.Fill };

    public PaletteSet(string name)
    {
        Name = name;
        Text = name;
        StartPosition = FormStartPosition.Manual;
        Controls.Add(tabs);
    }

    public PaletteSetStyles Style { get; set; }

    public void Add(string name, Control control)
    {
        TabPage page = new(name);
        control.Dock = DockStyle.Fill;
        page.Controls.Add(control);
        tabs.TabPages.Add(page);
    }

    // As in AutoCAD, closing a palette set hides it; it stays ready to be shown again.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }

        base.OnFormClosing(e);
    }
}
