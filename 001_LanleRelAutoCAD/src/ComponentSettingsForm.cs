/*
 * Shows a small modal dialog for choosing one component color as a packed RGB integer. The
 * constructor normalizes the starting value and builds a two-row layout holding the color button
 * and the Ok and Cancel buttons. Clicking the color button opens a color picker, and a confirmed
 * pick updates the stored value and redraws the button. The caller reads ComponentColorRgb after
 * the dialog closes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LanleRel.AutoCAD;
internal sealed class ComponentSettingsForm : Form
{
    private readonly Button colorButton;
    /// <summary>
    /// Packed RGB value currently shown; only a confirmed pick in ChooseColor changes it after
    /// construction.
    /// </summary>
    private int componentColorRgb;

    public ComponentSettingsForm(int currentColorRgb)
    {
        colorButton = new Button { Width = 160, Height = 30, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false };
        componentColorRgb = ComponentStyle.NormalizeColorRgb(currentColorRgb);
        Text = "Component Settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(440, 112);
        BackColor = Color.White;
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(16),
            BackColor = Color.White
        };
        // Column 0 is fixed at 205 pixels for the label and column 1 takes the remaining width;
        // both rows are 40 pixels tall.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 205));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        Controls.Add(table);

        table.Controls.Add(new Label { Text = "Component color", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        colorButton.Click += (_, _) => ChooseColor();
        colorButton.Anchor = AnchorStyles.Left;
        table.Controls.Add(colorButton, 1, 0);
        // Called here so the button shows the starting color before any pick.
        UpdateColorButton();

        // Right-to-left flow places Ok, which is added first, at the right edge, with Cancel to
        // its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        // Setting DialogResult on Ok and Cancel closes the form with that result, and AcceptButton
        // and CancelButton bind Enter and Escape to them.
        var ok = new Button { Text = "Ok", Width = 92, Height = 30, Margin = new Padding(3, 5, 3, 5), DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Width = 92, Height = 30, Margin = new Padding(3, 5, 3, 5), DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);
        table.SetColumnSpan(buttons, 2);
        table.Controls.Add(buttons, 0, 1);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>
    /// Still holds the starting normalized value when the picker was cancelled or never opened, so
    /// it does not show whether Ok was pressed.
    /// </summary>
    public int ComponentColorRgb => componentColorRgb;

    private void ChooseColor()
    {
        using var dialog = new ColorDialog
        {
            AllowFullOpen = true,
            AnyColor = true,
            FullOpen = true,
            Color = ComponentStyle.ToDrawingColor(componentColorRgb)
        };
        // Cancelling the picker leaves the stored color and the button unchanged.
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        componentColorRgb = DuctLayerStyle.RgbValue(dialog.Color);
        UpdateColorButton();
    }

    private void UpdateColorButton()
    {
        Color color = ComponentStyle.ToDrawingColor(componentColorRgb);
        // Weighted brightness of the color: at 145 or more the label text is black, otherwise
        // white. Pure blue (0, 0, 255) gives 29.07 and white text, while yellow (255, 255, 0)
        // gives 225.93 and black text.
        double lightness = (0.299 * color.R) + (0.587 * color.G) + (0.114 * color.B);
        colorButton.BackColor = color;
        colorButton.ForeColor = lightness >= 145 ? Color.Black : Color.White;
        // White is labelled "White" instead of its hex form; any other value shows as six hex
        // digits, for example #0080FF.
        colorButton.Text = componentColorRgb == 0xFFFFFF
            ? "White"
            : $"#{componentColorRgb:X6}";
    }
}
