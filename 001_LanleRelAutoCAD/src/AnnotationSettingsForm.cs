/*
 * Modal dialog that edits annotation settings: duct label text height, flow data text height, flow
 * data spacing in millimetres, flow data placement and font. The constructor seeds each control
 * from the current values, clamping numbers into the control ranges, and lays the controls out in
 * a two-column grid above an Ok/Cancel row. The caller reads the public properties after the
 * dialog closes; they read the controls directly, with Placement falling back to Below and
 * FontName to "Arial" when nothing is selected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LanleRel.AutoCAD;

/// <summary>
///     Settings.
/// </summary>
internal sealed class AnnotationSettingsForm : Form
{
    /// <summary>
    /// Heights accept 1 to 10000 with one decimal place, stepping by 5.
    /// </summary>
    private readonly NumericUpDown textHeightBox = new() { DecimalPlaces = 1, Minimum = 1, Maximum = 10000, Increment = 5, Width = 170, ThousandsSeparator = true };
    private readonly ComboBox fontBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 270 };
    private readonly NumericUpDown flowDataHeightBox = new() { DecimalPlaces = 1, Minimum = 1, Maximum = 10000, Increment = 5, Width = 170, ThousandsSeparator = true };
    /// <summary>
    /// Spacing may be zero, unlike the two heights.
    /// </summary>
    private readonly NumericUpDown flowDataSpacingBox = new() { DecimalPlaces = 1, Minimum = 0, Maximum = 10000, Increment = 5, Width = 170, ThousandsSeparator = true };
    private readonly ComboBox placementBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };

    public AnnotationSettingsForm(double currentTextHeight, double currentFlowDataHeight, double currentFlowDataSpacingMillimeters, FlowLabelPlacement currentPlacement, string currentFontName)
    {
        Text = "Annotation Settings"; FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false; ClientSize = new Size(570, 272); BackColor = Color.White;
        // Assigning a NumericUpDown value outside Minimum..Maximum throws, so inputs are clamped
        // first: 0.5 becomes 1 and 20000 becomes 10000.
        textHeightBox.Value = (decimal)Math.Max((double)textHeightBox.Minimum, Math.Min((double)textHeightBox.Maximum, currentTextHeight));
        flowDataHeightBox.Value = (decimal)Math.Max((double)flowDataHeightBox.Minimum, Math.Min((double)flowDataHeightBox.Maximum, currentFlowDataHeight));
        flowDataSpacingBox.Value = (decimal)Math.Max((double)flowDataSpacingBox.Minimum, Math.Min((double)flowDataSpacingBox.Maximum, currentFlowDataSpacingMillimeters));
        placementBox.Items.AddRange(new object[] { FlowLabelPlacement.Below, FlowLabelPlacement.Side });
        // A placement that is not one of the two listed items leaves nothing selected, and the
        // Placement property then reports Below.
        placementBox.SelectedItem = currentPlacement;
        // Lists installed font families once each, ignoring case, in case-insensitive alphabetical
        // order.
        List<string> fonts = System.Drawing.FontFamily.Families.Select(family => family.Name).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
        // A current font that is not installed is put at the top so the saved setting stays
        // selectable and is not silently replaced.
        if (!fonts.Contains(currentFontName, StringComparer.OrdinalIgnoreCase)) fonts.Insert(0, currentFontName);
        fontBox.Items.AddRange(fonts.Cast<object>().ToArray());
        // Selects the list entry matching the current font ignoring case, falling back to the
        // first entry.
        fontBox.SelectedItem = fonts.FirstOrDefault(name => string.Equals(name, currentFontName, StringComparison.OrdinalIgnoreCase)) ?? fonts.First();
        // Six rows of 40 pixels: five settings followed by the button row, which spans both
        // columns.
        TableLayoutPanel grid = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 6, Padding = new Padding(16), BackColor = Color.White };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 245));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        Controls.Add(grid);
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        grid.Controls.Add(new Label { Text = "Duct label text height", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        textHeightBox.Anchor = AnchorStyles.Left; grid.Controls.Add(textHeightBox, 1, 0);
        grid.Controls.Add(new Label { Text = "Flow data text height", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
        flowDataHeightBox.Anchor = AnchorStyles.Left; grid.Controls.Add(flowDataHeightBox, 1, 1);
        grid.Controls.Add(new Label { Text = "Flow data spacing (mm)", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 2);
        flowDataSpacingBox.Anchor = AnchorStyles.Left; grid.Controls.Add(flowDataSpacingBox, 1, 2);
        grid.Controls.Add(new Label { Text = "Flow data placement", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 3);
        placementBox.Anchor = AnchorStyles.Left; grid.Controls.Add(placementBox, 1, 3);
        grid.Controls.Add(new Label { Text = "Annotation font", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 4);
        fontBox.Anchor = AnchorStyles.Left; grid.Controls.Add(fontBox, 1, 4);
        // Right-to-left flow puts Ok at the right edge with Cancel to its left.
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        // Setting DialogResult on the buttons makes either one close the modal dialog with that
        // result and no click handler.
        Button ok = new() { Text = "Ok", Width = 92, Height = 30, Margin = new Padding(3, 5, 3, 5), DialogResult = DialogResult.OK };
        Button cancel = new() { Text = "Cancel", Width = 92, Height = 30, Margin = new Padding(3, 5, 3, 5), DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
        grid.SetColumnSpan(buttons, 2); grid.Controls.Add(buttons, 0, 5);
        // Enter triggers Ok and Escape triggers Cancel.
        AcceptButton = ok; CancelButton = cancel;
    }

    /// <summary>Gets entered height.</summary>
    public double TextHeight => (double)textHeightBox.Value;
    /// <summary>Gets entered flow-data text height.</summary>
    public double FlowDataTextHeight => (double)flowDataHeightBox.Value;
    /// <summary>Gets spacing between a component and its stacked flow labels in millimetres.</summary>
    public double FlowDataSpacingMillimeters => (double)flowDataSpacingBox.Value;
    /// <summary>Gets flow-data placement relative to duct.</summary>
    public FlowLabelPlacement Placement => (FlowLabelPlacement)(placementBox.SelectedItem ?? FlowLabelPlacement.Below);
    /// <summary>Gets selected annotation font family.</summary>
    public string FontName => fontBox.SelectedItem?.ToString() ?? "Arial";
}
