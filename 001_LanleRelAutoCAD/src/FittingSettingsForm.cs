/*
 * Shows a fixed dialog with four owner-drawn gallery drop-downs, two for elbow ratios and two for
 * neck lengths, each item drawn as a small sketch with a caption. The constructor seeds the
 * selections from a FittingSettings value, normalizing ratios through FittingDefaults and dividing
 * stored lengths by 10 to get centimetres, which then snap to the nearest offered length. After
 * the dialog closes, four read-only properties report the chosen ratios and the lengths in
 * centimetres. Shared static helpers size each drop-down and place and draw each item's sketch and
 * caption.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LanleRel.AutoCAD;

/// <summary>
/// Small dialog for fitting defaults.
/// </summary>
internal sealed class FittingSettingsForm : Form
{
    private readonly RatioPreviewComboBox rectangularRatio = new(circular: false);
    private readonly RatioPreviewComboBox circularRatio = new(circular: true);
    /// <summary>
    /// Defaults are in centimetres and match the FittingDefaults lengths of 150 and 70 divided by
    /// 10.
    /// </summary>
    private readonly NeckPreviewComboBox neckLength = new(defaultLength: 15);
    private readonly NeckPreviewComboBox grilleNeckLength = new(defaultLength: 7);

    public FittingSettingsForm(FittingSettings settings)
    {
        Text = "Fitting Settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        // A width of 1420 less 18 padding on each side leaves 346 per column. That is exactly a
        // 320-wide combo plus its panel's 8+8 padding and 5+5 margin.
        ClientSize = new Size(1420, 260);
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10f);

        rectangularRatio.SelectRatio(FittingDefaults.NormalizeRectangularRatio(settings.RectangularElbowRatio));
        circularRatio.SelectRatio(FittingDefaults.NormalizeCircularRatio(settings.CircularElbowRatio));
        // A stored 150 becomes 15 cm; a value between steps, such as 120, becomes 12 and snaps to
        // 10.
        neckLength.SelectLength(settings.NeckLength / 10.0);
        grilleNeckLength.SelectLength(settings.GrilleNeckLength / 10.0);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 2,
            Padding = new Padding(18),
            BackColor = Color.White
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        Controls.Add(layout);

        layout.Controls.Add(SettingColumn("Rectangular bend ratio", rectangularRatio), 0, 0);
        layout.Controls.Add(SettingColumn("Circular bend ratio", circularRatio), 1, 0);
        layout.Controls.Add(SettingColumn("Neck length", neckLength), 2, 0);
        layout.Controls.Add(SettingColumn("Grille neck length", grilleNeckLength), 3, 0);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 10, 0, 0)
        };
        // With right-to-left flow, the first-added Ok button sits at the right edge and Cancel
        // sits to its left. Each button's DialogResult closes the dialog with that result.
        var ok = new Button { Text = "Ok", Width = 96, Height = 30, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Width = 96, Height = 30, DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);
        layout.SetColumnSpan(buttons, 4);
        layout.Controls.Add(buttons, 0, 1);

        AcceptButton = ok;
        CancelButton = cancel;
    }

    public double RectangularElbowRatio => rectangularRatio.SelectedRatio;
    public double CircularElbowRatio => circularRatio.SelectedRatio;
    /// <summary>
    /// These are centimetres, a tenth of the units FittingSettings stores.
    /// </summary>
    public double NeckLengthCentimeters => neckLength.SelectedLength;
    public double GrilleNeckLengthCentimeters => grilleNeckLength.SelectedLength;

    private static Control SettingColumn(string labelText, Control input)
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(8, 4, 8, 8),
            Margin = new Padding(5)
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 132));

        panel.Controls.Add(new Label
        {
            Text = labelText,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);

        input.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        panel.Controls.Add(input, 0, 1);

        return panel;
    }

    private static void ConfigureGallery(ComboBox combo, int itemCount)
    {
        combo.DropDownStyle = ComboBoxStyle.DropDownList;
        combo.DrawMode = DrawMode.OwnerDrawFixed;
        combo.ItemHeight = 112;
        combo.Width = 320;
        combo.DropDownWidth = 320;
        combo.IntegralHeight = false;
        // Four 112 px items plus 2 px gives 450 px, so the whole gallery shows without scrolling;
        // IntegralHeight is off so this height is not adjusted to whole items.
        combo.DropDownHeight = combo.ItemHeight * itemCount + 2;
        combo.MaxDropDownItems = itemCount;
    }

    private static Rectangle GalleryImageArea(Rectangle bounds)
    {
        // Centres a 160 by 70 sketch box horizontally, 4 px below the item top; in a 320-wide item
        // its left edge is 80 px in.
        return new Rectangle(
            bounds.Left + (bounds.Width - 160) / 2,
            bounds.Top + 4,
            160,
            70);
    }

    private static void DrawGalleryText(DrawItemEventArgs e, Rectangle imageArea, string text)
    {
        // The caption fills the space under the sketch, which is 112 - 74 - 2 = 36 px for a full
        // item, and Math.Max keeps at least 20 px when the bounds are shorter.
        var textArea = new Rectangle(
            e.Bounds.Left + 4,
            imageArea.Bottom + 1,
            e.Bounds.Width - 8,
            Math.Max(20, e.Bounds.Bottom - imageArea.Bottom - 2));

        TextRenderer.DrawText(
            e.Graphics,
            text,
            e.Font,
            textArea,
            e.ForeColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        e.DrawFocusRectangle();
    }

    private static void DrawMiniBend(
        Graphics graphics,
        Rectangle area,
        double ratio,
        bool showCenterline,
        Color color)
    {
        using var pen = new Pen(color, 1.8f);
        using var centerPen = new Pen(Color.FromArgb(175, color), 1.0f)
        {
            DashStyle = DashStyle.Dash
        };

        const float width = 10f;
        // Radii scale with the ratio around a fixed 10 px half-width. Ratio 1.5 gives centre 30,
        // outer 40 and inner 20, while 0.5 gives centre 10, outer 20 and inner 0, which
        // DrawQuarterArc then skips.
        float centerRadius = 20f * (float)ratio;
        float outerRadius = centerRadius + width;
        float innerRadius = Math.Max(centerRadius - width, 0f);

        // The arcs fill the square reaching outerRadius right of and below (x, y), so subtracting
        // outerRadius centres that square in the area.
        float x = area.Left + (area.Width - outerRadius) / 2f;
        float y = area.Top + (area.Height - outerRadius) / 2f;

        DrawQuarterArc(graphics, pen, x, y, outerRadius);
        DrawQuarterArc(graphics, pen, x, y, innerRadius);
        // These two segments close the bend's ends, the first on the downward edge and the second
        // on the rightward edge.
        graphics.DrawLine(pen, x, y + innerRadius, x, y + outerRadius);
        graphics.DrawLine(pen, x + innerRadius, y, x + outerRadius, y);

        if (showCenterline)
        {
            // Only the circular combo passes true, so only R/D items show the dashed centreline.
            DrawQuarterArc(graphics, centerPen, x, y, centerRadius);
        }
    }

    private static void DrawMiniNeck(Graphics graphics, Rectangle area, double centimeters, Color color)
    {
        using var pen = new Pen(color, 1.8f);

        // Maps 5 to 15 cm onto a 30 to 90 px body, so 5 gives 30, 7 gives 42, 10 gives 60 and 15
        // gives 90; the height stays 21 px.
        float normalized = (float)((centimeters - 5.0) / 10.0);
        float bodyWidth = 30f + normalized * 60f;
        float x = area.Left + (area.Width - bodyWidth) / 2f;
        float right = x + bodyWidth;
        float top = area.Top + (area.Height - 21f) / 2f;
        float bottom = top + 21f;

        // Only the top, bottom and right edges are drawn, which leaves the left end open.
        graphics.DrawLine(pen, x, top, right, top);
        graphics.DrawLine(pen, x, bottom, right, bottom);
        graphics.DrawLine(pen, right, top, right, bottom);
    }

    private static void DrawQuarterArc(Graphics graphics, Pen pen, float centerX, float centerY, float radius)
    {
        // Radii of half a pixel or less, such as a zero inner radius, draw nothing.
        if (radius <= 0.5f) return;
        // The arc starts at 90 degrees, straight down in screen coordinates, and sweeps -90
        // degrees to 0, giving the lower-right quarter circle about the centre point.
        graphics.DrawArc(pen, centerX - radius, centerY - radius, radius * 2f, radius * 2f, 90f, -90f);
    }

    private sealed class RatioPreviewComboBox : ComboBox
    {
        private readonly bool circular;

        public RatioPreviewComboBox(bool circular)
        {
            this.circular = circular;
            ConfigureGallery(this, itemCount: 4);
            string label = circular ? "R/D" : "W/H";
            Items.Add(new RatioOption(0.5, $"{label}=0.5"));
            Items.Add(new RatioOption(0.7, $"{label}=0.7"));
            Items.Add(new RatioOption(1.0, $"{label}=1.0"));
            Items.Add(new RatioOption(1.5, $"{label}=1.5"));
            // Index 2 is the 1.0 ratio, which is also the choice when SelectRatio finds no match.
            SelectedIndex = 2;
        }

        public double SelectedRatio => SelectedItem is RatioOption option ? option.Value : 1.0;

        public void SelectRatio(double value)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                // The 0.001 tolerance means only the four listed ratios match. The form passes
                // normalized values, and every one of them matches.
                if (Items[i] is RatioOption option && Math.Abs(option.Value - value) < 0.001)
                {
                    SelectedIndex = i;
                    return;
                }
            }
            SelectedIndex = 2;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // Out-of-range indexes and non-option items draw nothing, not even the background.
            if (e.Index < 0 || e.Index >= Items.Count || Items[e.Index] is not RatioOption option) return;

            e.DrawBackground();
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle area = GalleryImageArea(e.Bounds);
            DrawMiniBend(e.Graphics, area, option.Value, circular, e.ForeColor);
            DrawGalleryText(e, area, option.Label);
        }
    }

    private sealed class NeckPreviewComboBox : ComboBox
    {
        private readonly double fallbackLength;

        public NeckPreviewComboBox(double defaultLength)
        {
            fallbackLength = defaultLength;
            ConfigureGallery(this, itemCount: 4);
            Items.Add(new NeckOption(5));
            Items.Add(new NeckOption(7));
            Items.Add(new NeckOption(10));
            Items.Add(new NeckOption(15));
            // This preselection is replaced when the form calls SelectLength with the stored
            // length.
            SelectLength(defaultLength);
        }

        /// <summary>
        /// When nothing is selected, this falls back to the constructor's default.
        /// </summary>
        public double SelectedLength => SelectedItem is NeckOption option ? option.Centimeters : fallbackLength;

        public void SelectLength(double centimeters)
        {
            int best = 0;
            double bestDifference = double.MaxValue;
            for (int i = 0; i < Items.Count; i++)
            {
                if (Items[i] is not NeckOption option) continue;
                double difference = Math.Abs(option.Centimeters - centimeters);
                // The >= test keeps the earlier item on a tie, so 8.5 cm, which is 1.5 from both 7
                // and 10, selects 7.
                if (difference >= bestDifference) continue;
                bestDifference = difference;
                best = i;
            }
            SelectedIndex = best;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= Items.Count || Items[e.Index] is not NeckOption option) return;

            e.DrawBackground();
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle area = GalleryImageArea(e.Bounds);
            DrawMiniNeck(e.Graphics, area, option.Centimeters, e.ForeColor);
            DrawGalleryText(e, area, $"{option.Centimeters:0} cm");
        }
    }

    private sealed class RatioOption
    {
        public RatioOption(double value, string label)
        {
            Value = value;
            Label = label;
        }

        public double Value { get; }
        public string Label { get; }
        /// <summary>
        /// Returns the same caption the gallery draws, for any place the ComboBox shows the item as
        /// text.
        /// </summary>
        public override string ToString() => Label;
    }

    private sealed class NeckOption
    {
        public NeckOption(double centimeters)
        {
            Centimeters = centimeters;
        }

        public double Centimeters { get; }
        public override string ToString() => $"{Centimeters:0} cm";
    }
}
