/*
 * Shows a modal dialog for editing a duct's size, plus the airflow and the air velocity that
 * follows from it. Stored sizes are multiplied by the active input unit's scale for display, and
 * Dimensions divides them back. Changing either size control recomputes the velocity. The caller
 * reads Dimensions after the dialog closes.
 */
using System.Drawing;
using System.Windows.Forms;
using LanleRel.Core.Airflow;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

internal sealed class DuctDimensionsForm : Form
{
    private readonly DuctShape shape;

    private readonly NumericUpDown first;
    private readonly NumericUpDown height;
    private readonly double? airflow;
    private readonly TextBox velocityValue;
    /// <summary>
    /// Factor between stored sizes and the values shown in the inputs.
    /// </summary>
    private readonly double inputScale;

    public DuctDimensionsForm(Metadata.DuctMetadata metadata, double? airflow = null)
    {
        shape = metadata.Shape;
        this.airflow = airflow;
        inputScale = DrawingUnitConverter.Scale(DrawingUnitConverter.ActiveInputUnit);
        var rectangular = shape == DuctShape.Rectangular;

        Text = "Duct dimensions";
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);

        // With a scale of 1000, a stored width of 0.5 shows as 500.
        first = Input((rectangular ? metadata.Width : metadata.Diameter) * inputScale);
        // For non-rectangular ducts this control is never placed on the form. It is still seeded
        // with 1 so that its value stays above the 0.0001 minimum.
        height = Input((rectangular ? metadata.Height! : 1) * inputScale);
        velocityValue = ReadOnlyValue();

        var layout = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            Dock = DockStyle.Fill
        };
        layout.ColumnStyles.Add(new ColumnStyle());
        layout.ColumnStyles.Add(new ColumnStyle());

        var unitSymbol = DrawingUnitConverter.InputSymbol;
        AddRow(layout, rectangular ? $"Width ({unitSymbol})" : $"Diameter ({unitSymbol})", first, 0);
        if (rectangular) AddRow(layout, $"Height ({unitSymbol})", height, 1);
        // Rectangular ducts use rows 0 and 1 for their sizes, so airflow lands on row 2, velocity
        // on row 3 and the buttons on row 4. Round ducts shift each of these up by one row.
        var row = rectangular ? 2 : 1;
        AddRow(layout, "Airflow", ReadOnlyValue(FormatAirflow(airflow)), row);
        AddRow(layout, "Air Velocity", velocityValue, row + 1);
        first.ValueChanged += (_, _) => UpdateVelocity();
        height.ValueChanged += (_, _) => UpdateVelocity();
        // Filling the velocity once here keeps it from showing the placeholder dash until the
        // first edit.
        UpdateVelocity();

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Anchor = AnchorStyles.Right,
            Margin = new Padding(0, 12, 0, 0)
        };
        var ok = new Button { Text = "Ok", DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new Size(80, 30) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(80, 30) };
        // With right-to-left flow, the first control added sits rightmost, so Ok appears to the
        // right of Cancel.
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);
        layout.Controls.Add(buttons, 0, row + 2);
        layout.SetColumnSpan(buttons, 2);

        Controls.Add(layout);
        AcceptButton = ok;
        CancelButton = cancel;
        Shown += (_, _) =>
        {
            first.Focus();
            // Selecting the whole text lets the first keystroke replace the value.
            first.Select(0, first.Text.Length);
        };
    }

    /// <summary>
    /// Flexible ducts get their own dimension kind, but UpdateVelocity treats them with the
    /// circular formula.
    /// </summary>
    public DuctDimensions Dimensions => shape == DuctShape.Rectangular
        ? DuctDimensions.Rectangular((double)first.Value / inputScale, (double)height.Value / inputScale, 1)
        : shape == DuctShape.Flexible
            ? DuctDimensions.Flexible((double)first.Value / inputScale, 1)
            : DuctDimensions.Circular((double)first.Value / inputScale, 1);

    /// <summary>
    /// The value must be at least 0.0001, because setting Value below Minimum throws.
    /// </summary>
    private static NumericUpDown Input(double value) => new()
    {
        DecimalPlaces = 4,
        Minimum = 0.0001M,
        Maximum = decimal.MaxValue,
        Value = (decimal)value,
        Width = 160,
        Margin = new Padding(0, 4, 0, 4)
    };

    private static TextBox ReadOnlyValue(string text = "—") => new()
    {
        ReadOnly = true,
        TabStop = false,
        Text = text,
        Width = 160,
        Margin = new Padding(0, 4, 0, 4),
        BackColor = SystemColors.Control
    };

    private void UpdateVelocity()
    {
        var velocity = shape == DuctShape.Rectangular
            ? AirVelocityCalculator.CalculateRectangular(airflow, (double)first.Value / inputScale, (double)height.Value / inputScale)
            : AirVelocityCalculator.CalculateCircular(airflow, (double)first.Value / inputScale);
        // A null result, such as when no airflow was given, shows the dash.
        velocityValue.Text = velocity is null ? "—" : $"{velocity:0.00} m/s";
    }

    /// <summary>
    /// With "0.##", 1200 prints as "1200 m³/h" and 1250.456 prints as "1250.46 m³/h".
    /// </summary>
    private static string FormatAirflow(double? value) => value is null ? "—" : $"{value:0.##} m³/h";

    /// <summary>
    /// Puts the label in column 0 and the control in column 1 of the given row.
    /// </summary>
    private static void AddRow(TableLayoutPanel layout, string name, Control input, int row)
    {
        layout.Controls.Add(new Label
        {
            Text = name,
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 4, 20, 4)
        }, 0, row);
        layout.Controls.Add(input, 1, row);
    }
}
