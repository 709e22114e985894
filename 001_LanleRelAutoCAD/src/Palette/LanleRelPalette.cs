/*
 * Hosts one dockable palette that edits the shared duct defaults and sends drawing commands to the
 * active document. Show first loads the active drawing's stored settings into DuctDefaults, then
 * builds the palette set and its control once; on later calls it refreshes the existing control
 * from those defaults. The control's boxes and lists are seeded from DuctDefaults. The Draw and Y
 * Branch buttons validate the inputs and write them back to DuctDefaults and the drawing before
 * queuing their command, while the other buttons queue their command directly.
 */
using Autodesk.AutoCAD.ApplicationServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD.Palette;

internal static class LanleRelPalette
{
    /// <summary>
    /// Created on the first Show and kept for the session, so later calls reuse it instead of
    /// building a second palette.
    /// </summary>
    private static PaletteSet? paletteSet;
    /// <summary>
    /// Assigned together with paletteSet, so it is non-null whenever paletteSet is, which the else
    /// branch relies on.
    /// </summary>
    private static LanleRelPaletteControl? control;

    public static void Show()
    {
        var document = AcadApp.DocumentManager.MdiActiveDocument;
        if (document is not null)
        {
            // Runs before the palette is built or refreshed, so both the new control's field
            // initializers and ShowDefaults read this drawing's settings; with no open drawing the
            // current defaults stay as they are.
            DrawingSettingsStore.LoadIntoDefaults(document.Database);
        }

        if (paletteSet is null)
        {
            paletteSet = new PaletteSet("2Duct")
            {
                Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton,
                MinimumSize = new Size(280, 520),
                Size = new Size(320, 680)
            };
            // The assignment inside the call stores the control so later Show calls can refresh
            // it.
            paletteSet.Add("Ducts", control = new LanleRelPaletteControl());
        }
        else
        {
            // A palette built for another drawing shows this drawing's settings before they can
            // be applied to it.
            control!.ShowDefaults();
        }

        paletteSet.Visible = true;
    }

    public static void SendCommand(string command)
    {
        // The trailing newline submits the command as if Enter were pressed; with no active
        // document nothing is sent.
        AcadApp.DocumentManager.MdiActiveDocument?.SendStringToExecute($"{command}\n", true, false, true);
    }
}

internal sealed class LanleRelPaletteControl : UserControl
{
    /// <summary>
    /// Field initializers run when the control is created, which is after Show has loaded the
    /// drawing's settings into DuctDefaults.
    /// </summary>
    private readonly TextBox circularDiameter = CreateTextBox(DuctDefaults.CircularDiameter);
    private readonly TextBox rectangularWidth = CreateTextBox(DuctDefaults.RectangularWidth);
    private readonly TextBox rectangularHeight = CreateTextBox(DuctDefaults.RectangularHeight);
    private readonly TextBox length = CreateTextBox(DuctDefaults.Length);
    private readonly ComboBox service = CreateServiceBox();
    private readonly ComboBox shape = CreateShapeBox();
    /// <summary>
    /// AutoSize is off and the height is fixed, so a long validation message wraps inside the label
    /// instead of resizing the layout.
    /// </summary>
    private readonly Label status = new() { AutoSize = false, Dock = DockStyle.Top, ForeColor = Color.FromArgb(64, 64, 64), Height = 36, Text = "Ready" };

    public LanleRelPaletteControl()
    {
        Dock = DockStyle.Fill;
        AutoScroll = true;
        BackColor = Color.White;

        // Controls appear top to bottom in the order they are added below; with WrapContents off
        // they stay in one column and the panel scrolls instead.
        var body = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(12),
            BackColor = Color.White
        };
        Controls.Add(body);

        body.Controls.Add(Header("Route Setup"));
        body.Controls.Add(Field("Duct Layer", service));
        body.Controls.Add(Field("Shape", shape));
        body.Controls.Add(Field("Circular diameter", circularDiameter));
        body.Controls.Add(Field("Rectangular width", rectangularWidth));
        body.Controls.Add(Field("Rectangular height", rectangularHeight));
        body.Controls.Add(Field("Preview length", length));

        // Only these two buttons go through SaveAndRun, so only they persist the panel's inputs;
        // the annotate and report buttons run with whatever defaults are already stored.
        body.Controls.Add(Button("Draw", () => SaveAndRun("2DROUTE")));
        body.Controls.Add(Button("Y Branch", () => SaveAndRun("2DYPSILON")));
        body.Controls.Add(Header("Annotate"));
        body.Controls.Add(Button("Label Duct", "2DLABELDUCT"));
        body.Controls.Add(Button("Label All", "2DLABELALL"));
        body.Controls.Add(Button("Clean Labels", "2DCLEANALLLABELS"));
        body.Controls.Add(Header("Reports"));
        body.Controls.Add(Button("Duct Info", "2DDUCTINFO"));
        body.Controls.Add(Button("List Ducts", "2DLISTDUCTS"));
        body.Controls.Add(Button("Schedule", "2DSCHEDULE"));
        body.Controls.Add(Button("Export CSV", "2DEXPORTCSV"));
        body.Controls.Add(Button("Export Schedule", "2DSCHEDULECSV"));
        body.Controls.Add(status);
    }

    public void ShowDefaults()
    {
        // Values are written with the invariant culture and at most two decimals, e.g. 12.5 shows
        // as "12.5" and 300 as "300"; TryRead accepts that form back even under a comma-decimal
        // culture.
        foreach (var (textBox, value) in new[] { (circularDiameter, DuctDefaults.CircularDiameter), (rectangularWidth, DuctDefaults.RectangularWidth), (rectangularHeight, DuctDefaults.RectangularHeight), (length, DuctDefaults.Length) })
            textBox.Text = value.ToString("0.##", CultureInfo.InvariantCulture);
        // The layer list is rebuilt because each drawing may store different duct layers.
        service.Items.Clear();
        foreach (var layer in CurrentDuctLayers())
            service.Items.Add(layer.Name);
        service.SelectedItem = DuctDefaults.Service;
        shape.SelectedItem = DuctDefaults.Shape.ToString();
    }

    private void SaveAndRun(string command)
    {
        // The command is queued only when every field passes, so an invalid value never starts a
        // drawing command.
        if (ApplySettings())
        {
            LanleRelPalette.SendCommand(command);
        }
    }

    private bool ApplySettings()
    {
        // Evaluation stops at the first failing field, which leaves that field's message in status
        // and focus on it; DuctDefaults is untouched until all four parse.
        if (!TryRead(circularDiameter, "Circular diameter", out var diameter)
            || !TryRead(rectangularWidth, "Rectangular width", out var width)
            || !TryRead(rectangularHeight, "Rectangular height", out var height)
            || !TryRead(length, "Default length", out var runLength))
        {
            return false;
        }

        DuctDefaults.CircularDiameter = diameter;
        DuctDefaults.RectangularWidth = width;
        DuctDefaults.RectangularHeight = height;
        DuctDefaults.Length = runLength;
        // The service text is normalized, its color index is looked up in the active drawing's
        // layer definitions, and shape text that does not parse falls back to Rectangular.
        DuctDefaults.Service = DuctLayerStyle.NormalizeName(service.Text);
        DuctDefaults.ServiceColorIndex = DuctLayerStyle.ColorIndex(DuctDefaults.Service, CurrentDuctLayers());
        DuctDefaults.Shape = Enum.TryParse<DuctShape>(shape.Text, out var parsedShape) ? parsedShape : DuctShape.Rectangular;
        var document = AcadApp.DocumentManager.MdiActiveDocument;
        if (document is not null)
        {
            // Writing to the database from the palette needs the document lock; the lock is
            // released when this block ends.
            using var _ = document.LockDocument();
            DrawingSettingsStore.SaveDefaults(document.Database);
        }
        status.Text = $"Ready: {DuctDefaults.Service}, {DuctDefaults.Shape}.";
        return true;
    }

    private bool TryRead(TextBox textBox, string label, out double value)
    {
        // The current culture is tried first, then the invariant one, so "2,5" under a
        // comma-decimal culture and the "2.5" the palette itself writes both parse; zero and
        // negatives fail both tries.
        if (double.TryParse(textBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) && value > 0)
        {
            return true;
        }

        if (double.TryParse(textBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0)
        {
            return true;
        }

        status.Text = $"{label} must be a positive number.";
        textBox.Focus();
        return false;
    }

    private static Control Header(string text) => new Label
    {
        AutoSize = false,
        Width = 260,
        Height = 28,
        Margin = new Padding(0, 12, 0, 2),
        Text = text,
        Font = new Font(SystemFonts.MessageBoxFont ?? Control.DefaultFont, FontStyle.Bold)
    };

    /// <summary>
    /// The typed overloads forward to the Control version, which stacks a 20 px caption row over a
    /// 28 px input row.
    /// </summary>
    private static Control Field(string label, TextBox textBox) => Field(label, (Control)textBox);
    private static Control Field(string label, ComboBox comboBox) => Field(label, (Control)comboBox);
    private static Control Field(string label, Control input)
    {
        var panel = new TableLayoutPanel { Width = 260, Height = 52, ColumnCount = 1, RowCount = 2, Margin = new Padding(0, 0, 0, 6) };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        panel.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill }, 0, 0);
        panel.Controls.Add(input, 0, 1);
        return panel;
    }

    private static TextBox CreateTextBox(double value) => new()
    {
        Width = 260,
        Text = value.ToString("0.##", CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Lists the active drawing's duct layers, or the default definitions when no drawing is open,
    /// and preselects DuctDefaults.Service.
    /// </summary>
    private static ComboBox CreateServiceBox()
    {
        var box = new ComboBox { Width = 260, DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (var layer in CurrentDuctLayers())
        {
            box.Items.Add(layer.Name);
        }

        box.SelectedItem = DuctDefaults.Service;
        return box;
    }

    /// <summary>
    /// Every layer list and the color lookup go through here, so they follow whichever drawing is
    /// active at the moment of the call.
    /// </summary>
    private static IReadOnlyList<DuctLayerDefinition> CurrentDuctLayers()
    {
        var document = AcadApp.DocumentManager.MdiActiveDocument;
        return document is null
            ? DuctLayerStyle.DefaultDefinitions
            : DrawingSettingsStore.ReadDuctLayers(document.Database);
    }

    /// <summary>
    /// Items are the enum names Rectangular, Circular and Flexible as text, which ApplySettings
    /// parses back with Enum.TryParse.
    /// </summary>
    private static ComboBox CreateShapeBox() => new()
    {
        Width = 260,
        DropDownStyle = ComboBoxStyle.DropDownList,
        Items = { DuctShape.Rectangular.ToString(), DuctShape.Circular.ToString(), DuctShape.Flexible.ToString() },
        SelectedItem = DuctDefaults.Shape.ToString()
    };

    /// <summary>
    /// This overload only sends the command and saves no settings.
    /// </summary>
    private static Control Button(string text, string command) => Button(text, () => LanleRelPalette.SendCommand(command));
    private static Control Button(string text, Action action)
    {
        var button = new Button { Width = 260, Height = 32, Text = text, FlatStyle = FlatStyle.System, Margin = new Padding(0, 0, 0, 6) };
        // The sender and event arguments are ignored; each click just runs the stored action.
        button.Click += (_, _) => action();
        return button;
    }
}
