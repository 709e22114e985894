/*
 * Builds a modal settings dialog for choosing the drawing unit and duct display options, and
 * collects the label handles that a selection covers. The dialog takes the current unit and
 * display settings in its constructor and places them in its controls. After it closes, the caller
 * reads SelectedUnit and DisplaySettings, which are built from whatever the controls hold at that
 * moment. LabelSelectionScope turns selected object ids into a case-insensitive set of handles,
 * widened by the route members of any selected duct. Matches then tests a label against that set.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace LanleRel.AutoCAD;

internal sealed class GeneralSettingsForm : System.Windows.Forms.Form
{
    /// <summary>
    /// Pairs a unit with its display name. ToString returns only the name, so that name is the text
    /// the combo box shows.
    /// </summary>
    private sealed record UnitItem(DrawingUnit Unit, string Name)
    {
        public override string ToString() => Name;
    }

    readonly System.Windows.Forms.ComboBox units = new()
    {
        DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
        Width = 190
    };

    readonly System.Windows.Forms.CheckBox flanges = new()
    {
        AccessibleName = "Flange",
        AutoSize = true,
        Anchor = System.Windows.Forms.AnchorStyles.Left
    };

    readonly System.Windows.Forms.CheckBox centerline = new()
    {
        AccessibleName = "Circular centerline",
        AutoSize = true,
        Anchor = System.Windows.Forms.AnchorStyles.Left
    };

    /// <summary>
    /// Setting Value outside the 25 to 100000 range throws, so a stored duct length below 25 or
    /// above 100000 makes the constructor fail.
    /// </summary>
    readonly System.Windows.Forms.NumericUpDown ductLength = new()
    {
        Minimum = 25,
        Maximum = 100000,
        Increment = 100,
        Width = 190,
        Anchor = System.Windows.Forms.AnchorStyles.Left
    };

    public GeneralSettingsForm(DrawingUnit currentUnit, DuctDisplaySettings display)
    {
        Text = "2Duct Settings";
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        // The height of 242 is the two 16-pixel paddings plus five 42-pixel rows: 32 + 210.
        ClientSize = new System.Drawing.Size(430, 242);
        BackColor = System.Drawing.Color.White;

        System.Windows.Forms.TableLayoutPanel layout = new()
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 5,
            Padding = new System.Windows.Forms.Padding(16),
            BackColor = System.Drawing.Color.White
        };
        // The first column holds the labels at a fixed 185 pixels, and the second takes the rest
        // of the width.
        layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(
            System.Windows.Forms.SizeType.Absolute,
            185));
        layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(
            System.Windows.Forms.SizeType.Percent,
            100));
        for (int row = 0; row < 5; row++)
        {
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(
                System.Windows.Forms.SizeType.Absolute,
                42));
        }
        Controls.Add(layout);

        layout.Controls.Add(new System.Windows.Forms.Label
        {
            Text = "Drawing units",
            Dock = System.Windows.Forms.DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft
        }, 0, 0);
        foreach (DrawingUnit unit in Enum.GetValues(typeof(DrawingUnit)))
        {
            units.Items.Add(new UnitItem(unit, DrawingUnitConverter.DisplayName(unit)));
        }
        // First throws if currentUnit is not one of the defined enum values, because no item would
        // then match.
        units.SelectedItem = units.Items.Cast<UnitItem>()
            .First(item => item.Unit == currentUnit);
        units.Anchor = System.Windows.Forms.AnchorStyles.Left;
        layout.Controls.Add(units, 1, 0);

        flanges.Checked = display.Flanges;
        centerline.Checked = display.CircularCenterline;
        ductLength.Value = (decimal)display.DuctLengthMillimeters;
        // The duct length applies only with flanges, so its editor starts enabled only when
        // flanges are on and then follows the checkbox.
        ductLength.Enabled = flanges.Checked;
        flanges.CheckedChanged += (_, _) =>
            ductLength.Enabled = flanges.Checked;

        layout.Controls.Add(new System.Windows.Forms.Label
        {
            Text = "Flange",
            Dock = System.Windows.Forms.DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft
        }, 0, 1);
        layout.Controls.Add(flanges, 1, 1);
        layout.Controls.Add(new System.Windows.Forms.Label
        {
            Text = "Duct length (mm)",
            Dock = System.Windows.Forms.DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft
        }, 0, 2);
        layout.Controls.Add(ductLength, 1, 2);
        layout.Controls.Add(new System.Windows.Forms.Label
        {
            Text = "Circular centerline",
            Dock = System.Windows.Forms.DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft
        }, 0, 3);
        layout.Controls.Add(centerline, 1, 3);

        // With right-to-left flow, the first button added sits at the right edge, so OK appears to
        // the right of Cancel.
        System.Windows.Forms.FlowLayoutPanel buttons = new()
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
            WrapContents = false
        };
        System.Windows.Forms.Button ok = new()
        {
            Text = "OK",
            Width = 92,
            Height = 30,
            DialogResult = System.Windows.Forms.DialogResult.OK
        };
        System.Windows.Forms.Button cancel = new()
        {
            Text = "Cancel",
            Width = 92,
            Height = 30,
            DialogResult = System.Windows.Forms.DialogResult.Cancel
        };
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);
        layout.SetColumnSpan(buttons, 2);
        layout.Controls.Add(buttons, 0, 4);

        // Enter presses OK and Escape presses Cancel. The DialogResult on each button closes the
        // dialog with that result when it is shown modally.
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>
    /// The null-forgiving cast relies on the constructor selecting an item and on the DropDownList
    /// style, which does not let the user type free text.
    /// </summary>
    public DrawingUnit SelectedUnit => ((UnitItem)units.SelectedItem!).Unit;

    /// <summary>
    /// Creates a new value on each read. It includes the duct length even when that editor is
    /// disabled.
    /// </summary>
    public DuctDisplaySettings DisplaySettings =>
        new(flanges.Checked, (double)ductLength.Value, centerline.Checked);
}

/// <summary>
/// Collects the handles of the selected labels, extended by the members
/// of the routes of selected ducts.
/// </summary>
internal static class LabelSelectionScope
{
    internal static HashSet<string> Handles(
        Database database,
        Transaction transaction,
        IEnumerable<ObjectId> selected)
    {
        // Ids that are null, invalid, erased or from another database are dropped before their
        // handles are taken.
        HashSet<string> handles = selected
            .Where(id => !id.IsNull && id.IsValid && !id.IsErased && id.Database == database)
            .Select(id => id.Handle.ToString())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        ObjectId[] candidates = DuctQuery.Candidates(database, transaction, false)
            .ToArray();
        // The route labels are built once over every candidate, before any route is looked up.
        DuctRouteLabels labels = new(database, transaction, candidates);
        foreach (ObjectId id in candidates)
        {
            // Only candidates whose handle is already in the set, that are still live and that
            // carry duct metadata are expanded. Handles added in earlier passes count for later
            // candidates.
            if (!handles.Contains(id.Handle.ToString()) || id.IsErased ||
                transaction.GetObject(id, OpenMode.ForRead) is not Entity duct ||
                !Metadata.TryRead(duct, out Metadata.DuctMetadata metadata))
            {
                continue;
            }

            foreach (ObjectId member in labels.Get(id, metadata).Members)
            {
                handles.Add(member.Handle.ToString());
            }
        }

        return handles;
    }

    /// <summary>
    /// A null set matches every label. Otherwise a label matches by its own handle, or by an owner
    /// handle stored under any of the four application names.
    /// </summary>
    internal static bool Matches(Entity label, ISet<string>? handles) =>
        handles is null ||
        handles.Contains(label.Handle.ToString()) ||
        new[] { AnnotationLabelRegistry.DuctAppName, AnnotationLabelRegistry.ComponentAppName, FlowAnnotationService.DuctAppName, FlowAnnotationService.ComponentAppName }
            .Any(app => AnnotationLabelRegistry.ReadHandle(label, app) is { } owner && handles.Contains(owner));
}
