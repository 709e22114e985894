/*
 * Dialog that edits a working copy of the drawing's duct layer definitions and reports which layer
 * is selected. The constructor normalizes the incoming layers into a mutable list whose order
 * matches the list box items index for index. Selecting an item copies its definition into the
 * name, colour index and true-colour controls, and editing any of those controls writes a new
 * definition back at the same index. The updatingControls flag keeps these two directions from
 * triggering each other. After the dialog closes, callers read LayerDefinitions and
 * SelectedLayerName, and both are normalized again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LanleRel.AutoCAD;

/// <summary>
/// Edits the drawing's duct layers (name, colour index and optional true colour) and picks the
/// current one.
/// </summary>
internal sealed class DuctLayerManagerForm : Form
{
    /// <summary>
    /// Working copy that is edited in place. Its indices must stay aligned with layerList.Items, so
    /// adding and removing change both lists together.
    /// </summary>
    private readonly List<DuctLayerDefinition> definitions;
    private readonly ListBox layerList = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly TextBox nameBox = new() { Width = 220 };
    /// <summary>
    /// The stored index is passed through ClampColorIndex before it is assigned here, because
    /// NumericUpDown throws when Value falls outside Minimum and Maximum.
    /// </summary>
    private readonly NumericUpDown colorIndexBox = new() { Minimum = 1, Maximum = 255, Width = 90 };
    private readonly CheckBox trueColorBox = new() { Text = "True colour", AutoSize = true };
    private readonly Button trueColorButton = new() { Width = 90, Height = 26, FlatStyle = FlatStyle.Flat };
    /// <summary>
    /// True while code, not the user, is changing the controls or the list items, so the change
    /// handlers return early instead of rewriting a definition or refilling the fields.
    /// </summary>
    private bool updatingControls;

    public DuctLayerManagerForm(IReadOnlyList<DuctLayerDefinition> layers, string currentService)
    {
        Text = "Duct Layers"; FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false; ClientSize = new Size(620, 340); BackColor = Color.White;
        // The list items filled below come from this same normalized list, which is what keeps the
        // two in step from the start.
        definitions = DuctLayerStyle.NormalizeDefinitions(layers).ToList();

        TableLayoutPanel grid = new() { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 5, Padding = new Padding(16), BackColor = Color.White };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        Controls.Add(grid);

        // The list spans the four upper rows; the selected layer becomes the current one on Ok.
        grid.Controls.Add(layerList, 0, 0);
        grid.SetRowSpan(layerList, 4);
        grid.Controls.Add(new Label { Text = "Name", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 1, 0);
        nameBox.Anchor = AnchorStyles.Left; grid.Controls.Add(nameBox, 2, 0);
        grid.Controls.Add(new Label { Text = "Colour index", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 1, 1);
        colorIndexBox.Anchor = AnchorStyles.Left; grid.Controls.Add(colorIndexBox, 2, 1);
        FlowLayoutPanel trueColorPanel = new() { Dock = DockStyle.Fill, WrapContents = false };
        trueColorPanel.Controls.Add(trueColorBox); trueColorPanel.Controls.Add(trueColorButton);
        grid.Controls.Add(trueColorPanel, 1, 2); grid.SetColumnSpan(trueColorPanel, 2);
        FlowLayoutPanel listButtons = new() { Dock = DockStyle.Fill, WrapContents = false };
        Button add = new() { Text = "Add", Width = 92, Height = 30 };
        Button remove = new() { Text = "Remove", Width = 92, Height = 30 };
        listButtons.Controls.Add(add); listButtons.Controls.Add(remove);
        grid.Controls.Add(listButtons, 1, 3); grid.SetColumnSpan(listButtons, 2);

        FlowLayoutPanel buttons = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        Button ok = new() { Text = "Ok", Width = 92, Height = 30, Margin = new Padding(3, 5, 3, 5), DialogResult = DialogResult.OK };
        Button cancel = new() { Text = "Cancel", Width = 92, Height = 30, Margin = new Padding(3, 5, 3, 5), DialogResult = DialogResult.Cancel };
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
        grid.SetColumnSpan(buttons, 3); grid.Controls.Add(buttons, 0, 4);
        AcceptButton = ok; CancelButton = cancel;

        // Items hold only names; an item's position in the list is what ties it to its definition.
        layerList.Items.AddRange(definitions.Select(definition => (object)definition.Name).ToArray());
        layerList.SelectedIndexChanged += (_, _) => ShowSelected();
        nameBox.TextChanged += (_, _) => UpdateSelected();
        colorIndexBox.ValueChanged += (_, _) => UpdateSelected();
        trueColorBox.CheckedChanged += (_, _) => UpdateSelected();
        trueColorButton.Click += (_, _) => ChooseTrueColor();
        add.Click += (_, _) => AddLayer();
        remove.Click += (_, _) => RemoveLayer();

        var current = DuctLayerStyle.NormalizeName(currentService);
        var currentIndex = definitions.FindIndex(definition => string.Equals(definition.Name, current, StringComparison.OrdinalIgnoreCase));
        // When the current service is not found, FindIndex returns -1 and the first layer is
        // chosen. Setting SelectedIndex raises SelectedIndexChanged, which fills the fields
        // through ShowSelected.
        layerList.SelectedIndex = Math.Max(0, currentIndex);
    }

    /// <summary>
    /// Edited layers, normalized as they are stored: blank and repeated names are dropped.
    /// </summary>
    public IReadOnlyList<DuctLayerDefinition> LayerDefinitions => DuctLayerStyle.NormalizeDefinitions(definitions);

    /// <summary>
    /// Name of the selected layer, or of the first layer when none is selected.
    /// </summary>
    public string SelectedLayerName =>
        DuctLayerStyle.NormalizeName(layerList.SelectedIndex >= 0
            ? definitions[layerList.SelectedIndex].Name
            : LayerDefinitions[0].Name);

    private void ShowSelected()
    {
        if (updatingControls || layerList.SelectedIndex < 0) return;
        var definition = definitions[layerList.SelectedIndex];
        updatingControls = true;
        nameBox.Text = definition.Name;
        colorIndexBox.Value = DuctLayerStyle.ClampColorIndex(definition.ColorIndex);
        trueColorBox.Checked = definition.Rgb is not null;
        // With no stored RGB the swatch shows white while the box stays unchecked.
        ShowTrueColor(definition.Rgb ?? DuctLayerStyle.RgbValue(Color.White));
        updatingControls = false;
    }

    private void UpdateSelected()
    {
        if (updatingControls || layerList.SelectedIndex < 0) return;
        var index = layerList.SelectedIndex;
        // Each edit replaces the whole record, built from all three controls at once. The true
        // colour is read from the button's BackColor, so the button must already show the chosen
        // colour when this runs.
        definitions[index] = new DuctLayerDefinition(
            nameBox.Text,
            (short)colorIndexBox.Value,
            trueColorBox.Checked ? DuctLayerStyle.RgbValue(trueColorButton.BackColor) : null);
        // Rewriting the item text keeps the selection, so no new SelectedIndexChanged refills the
        // fields while the name is typed.
        updatingControls = true;
        layerList.Items[index] = nameBox.Text;
        updatingControls = false;
    }

    private void ChooseTrueColor()
    {
        using ColorDialog dialog = new() { Color = trueColorButton.BackColor, FullOpen = true };
        // Cancelling leaves both the swatch and the stored definition unchanged.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The swatch is set first because UpdateSelected reads the colour back from the button.
        ShowTrueColor(DuctLayerStyle.RgbValue(dialog.Color));
        // Picking a colour turns true colour on; UpdateSelected then stores it.
        if (trueColorBox.Checked) UpdateSelected();
        else trueColorBox.Checked = true;
    }

    private void ShowTrueColor(int rgb)
    {
        var color = DuctLayerStyle.ColorFromRgbValue(rgb);
        trueColorButton.BackColor = color;
        trueColorButton.Text = $"{color.R},{color.G},{color.B}";
        // Light swatches (brightness above 0.5) get black text and dark ones white. Pure yellow
        // (255,255,0) has brightness exactly 0.5, so it gets white text.
        trueColorButton.ForeColor = color.GetBrightness() > 0.5f ? Color.Black : Color.White;
    }

    private void AddLayer()
    {
        // Counting starts at count + 1 and steps past names already in use, compared
        // case-insensitively. With the layers "Supply" and "Layer 3", the count starts at 3,
        // clashes, and the new layer becomes "Layer 4".
        var number = definitions.Count + 1;
        while (definitions.Any(definition => string.Equals(definition.Name, $"Layer {number}", StringComparison.OrdinalIgnoreCase))) number++;
        // A new layer starts with colour index 7.
        definitions.Add(new DuctLayerDefinition($"Layer {number}", 7));
        layerList.Items.Add($"Layer {number}");
        // Selecting the new item fills the fields through ShowSelected. Focusing the name box with
        // its text selected lets typing replace the default name.
        layerList.SelectedIndex = definitions.Count - 1;
        nameBox.Focus();
        nameBox.SelectAll();
    }

    private void RemoveLayer()
    {
        // The last layer stays, so there is always a current layer to select.
        if (layerList.SelectedIndex < 0 || definitions.Count <= 1) return;
        var index = layerList.SelectedIndex;
        definitions.RemoveAt(index);
        layerList.Items.RemoveAt(index);
        // The selection moves to the item that now sits at the removed index, or to the new last
        // item when the last one was removed.
        layerList.SelectedIndex = Math.Min(index, definitions.Count - 1);
    }
}
