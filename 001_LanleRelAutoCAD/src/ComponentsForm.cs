/*
 * Shows a Windows Forms dialog where the user browses component definitions by category and sets
 * shape, size, model, air type and accessory options. A scaled sketch of the result is shown, and
 * Insert or Update produces a ComponentProperties in SelectedProperties plus an insertion anchor.
 * The constructor builds every control, wires their change events and loads either the first
 * component or the edited one. LoadSelectedComponent fills all controls from defaults or from the
 * edited properties while updatingControls mutes the change handlers, and
 * ConfigurePropertyControls then decides which rows are shown. Every later change rebuilds a
 * ComponentProperties for the nested preview panel, which turns it into a ComponentSketch and
 * paints it, and Accept validates the same inputs before closing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadException = Autodesk.AutoCAD.Runtime.Exception;
using DrawingSystemFonts = System.Drawing.SystemFonts;

namespace LanleRel.AutoCAD;

/// <summary>
/// Holds all dialog state; the public results are SelectedProperties, which is set only after a
/// successful Accept, and SelectedInsertionAnchor, which is read live from the selector control.
/// </summary>
internal sealed class ComponentsForm : System.Windows.Forms.Form
{
    /// <summary>
    /// Working copy of the supplied definitions, made with ToList so the placeholder added in edit
    /// mode goes into this list and not into the caller's collection.
    /// </summary>
    private readonly List<ComponentDefinition> allComponents;
    /// <summary>
    /// Properties of the component being edited, or null when inserting; LoadSelectedComponent
    /// applies them only while the selected definition is in the same component family as their
    /// block.
    /// </summary>
    private readonly ComponentProperties? existingProperties;
    /// <summary>
    /// True when existing properties were given; it switches the window title, the Insert button
    /// text and the visibility of the insertion point selector.
    /// </summary>
    private readonly bool editMode;
    /// <summary>
    /// Bound through DataSource in ShowCategory to the definitions of the shown category; its
    /// SelectedIndexChanged event drives LoadSelectedComponent.
    /// </summary>
    private readonly System.Windows.Forms.ListBox componentList = new()
    {
        Dock = System.Windows.Forms.DockStyle.Fill,
        BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle,
        DisplayMember = "DisplayName"
    };
    /// <summary>
    /// Receives a fresh ComponentProperties from RefreshPreview on each relevant change and
    /// repaints itself from it.
    /// </summary>
    private readonly ComponentPreviewPanel previewPanel = new()
    {
        Dock = System.Windows.Forms.DockStyle.Fill,
        BackColor = System.Drawing.Color.White
    };
    /// <summary>
    /// Holds the width, the diameter or the equipment length in input units; TryRead and
    /// TryReadPreview convert the parsed text to drawing units.
    /// </summary>
    private readonly System.Windows.Forms.TextBox widthBox = new() { Width = 92 };
    /// <summary>
    /// Holds the height, or the equipment width; it is hidden for circular shapes and slot
    /// diffusers, and Accept then derives the height instead of reading it.
    /// </summary>
    private readonly System.Windows.Forms.TextBox heightBox = new() { Width = 92 };
    /// <summary>
    /// ConfigurePropertyControls rebuilds this text, and TryRead also uses it as the field name in
    /// its error message, so the message shows the current wording and unit.
    /// </summary>
    private readonly System.Windows.Forms.Label widthLabel = PropertyLabel("Width");
    private readonly System.Windows.Forms.Label heightLabel = PropertyLabel("Height");
    private readonly System.Windows.Forms.Label shapeLabel = PropertyLabel("Shape");
    private readonly System.Windows.Forms.Label modelLabel = PropertyLabel("Model");
    private readonly System.Windows.Forms.Label airflowArrowsLabel = PropertyLabel("Airflow arrows");
    private readonly System.Windows.Forms.Label airflowValueLabel = PropertyLabel("Airflow (m³/h)");
    private readonly System.Windows.Forms.Label slotCountLabel = PropertyLabel("Slots");
    private readonly System.Windows.Forms.Label plenumLabel = PropertyLabel("Plenum box");
    private readonly System.Windows.Forms.Label grilleRowsLabel = PropertyLabel("Rows");
    private readonly System.Windows.Forms.Label damperLabel = PropertyLabel("Damper");
    private readonly System.Windows.Forms.Label filterLabel = PropertyLabel("Filter");
    private readonly System.Windows.Forms.Label mountingTypeLabel = PropertyLabel("Mounting type");
    private readonly System.Windows.Forms.Label airTypeLabel = PropertyLabel("Air type");
    private readonly System.Windows.Forms.ComboBox shapeBox = new() { Width = 160, DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList };
    private readonly System.Windows.Forms.ComboBox modelBox = new()
    {
        Width = 200,
        DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
        DisplayMember = "DisplayName"
    };
    private readonly System.Windows.Forms.CheckBox airflowArrowsBox = new()
    {
        Text = "Show arrows",
        AutoSize = true,
        Checked = true
    };
    private readonly System.Windows.Forms.TextBox airflowValueBox = new() { Width = 200 };
    private readonly System.Windows.Forms.ComboBox slotCountBox = new()
    {
        Width = 110,
        DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList
    };
    private readonly System.Windows.Forms.CheckBox plenumBox = new()
    {
        Text = "Include plenum box",
        AutoSize = true
    };
    private readonly System.Windows.Forms.ComboBox grilleRowsBox = new()
    {
        Width = 160,
        DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList
    };
    private readonly System.Windows.Forms.CheckBox damperBox = new()
    {
        Text = "Include damper",
        AutoSize = true
    };
    private readonly System.Windows.Forms.CheckBox filterBox = new()
    {
        Text = "Include filter",
        AutoSize = true
    };
    /// <summary>
    /// Lists the display names Supply, Return and Exhaust; NormalizeService turns the chosen text
    /// into the stored service name and AirTypeSelection turns a stored name back into an item.
    /// </summary>
    private readonly System.Windows.Forms.ComboBox serviceBox = new() { Width = 160, DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList };
    /// <summary>
    /// Both mounting buttons share one parent panel, so checking one unchecks the other; Ceiling
    /// starts checked and CurrentMountingType reads Ceiling whenever Wall is not checked.
    /// </summary>
    private readonly System.Windows.Forms.RadioButton ceilingMountingButton = new()
    {
        Text = "Ceiling",
        AutoSize = true,
        Checked = true
    };
    private readonly System.Windows.Forms.RadioButton wallMountingButton = new()
    {
        Text = "Wall",
        AutoSize = true
    };
    /// <summary>
    /// Supplies the anchor reported by SelectedInsertionAnchor; it is placed inside
    /// insertionPointPanel.
    /// </summary>
    private readonly ComponentInsertionPointSelector insertionPointSelector = new();
    /// <summary>
    /// Assigned by BuildPropertiesPanel and null before that, which is why
    /// ConfigurePropertyControls checks it before enabling or disabling it.
    /// </summary>
    private System.Windows.Forms.Control? insertionPointPanel;
    private readonly System.Windows.Forms.Label titleLabel = new()
    {
        Dock = System.Windows.Forms.DockStyle.Fill,
        Font = new System.Drawing.Font((DrawingSystemFonts.MessageBoxFont ?? System.Windows.Forms.Control.DefaultFont).FontFamily, 11, System.Drawing.FontStyle.Bold)
    };
    /// <summary>
    /// The category last passed to ShowCategory, including All; Accept and RefreshPreview use it
    /// for a definition whose own category is All.
    /// </summary>
    private string activeCategory = "Diffusers";
    /// <summary>
    /// True while LoadSelectedComponent assigns many control values in a row; every change handler
    /// and RefreshPreview return early while it is set, so the preview is rebuilt once at the end.
    /// </summary>
    private bool updatingControls;
    /// <summary>
    /// Normalized once here and handed to the preview panel, which normalizes again in its own
    /// setter.
    /// </summary>
    private readonly int componentColorRgb;

    public ComponentsForm(IReadOnlyList<ComponentDefinition> components, ComponentProperties? existingProperties, int componentColorRgb)
    {
        editMode = existingProperties != null;
        this.existingProperties = existingProperties;
        allComponents = components.ToList();
        this.componentColorRgb = ComponentStyle.NormalizeColorRgb(componentColorRgb);
        // When no supplied definition shares the edited block's family, a placeholder built from
        // the stored block name, display name and category with empty bounds is appended, so
        // SelectBlock can still find and select the edited component.
        if (existingProperties != null && allComponents.All(component =>
                !ComponentLibrary.SameComponentFamily(component.BlockName, existingProperties.BlockName)))
        {
            allComponents.Add(new ComponentDefinition(
                existingProperties.BlockName,
                existingProperties.DisplayName,
                existingProperties.Category,
                ComponentBounds.Empty));
        }

        Text = editMode ? "Edit Component" : "Components";
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        MinimizeBox = false;
        MaximizeBox = true;
        MinimumSize = new System.Drawing.Size(1200, 800);
        Width = 1280;
        Height = 880;
        BackColor = System.Drawing.Color.White;
        serviceBox.Items.Add("Supply");
        serviceBox.Items.Add("Return");
        serviceBox.Items.Add("Exhaust");
        // The stored service is turned into a display item, so a stored Extract selects Exhaust;
        // without existing properties DuctDefaults.Service is used.
        serviceBox.SelectedItem = AirTypeSelection(existingProperties?.Service ?? DuctDefaults.Service);
        shapeBox.Items.Add("Rectangular");
        shapeBox.Items.Add("Circular");
        shapeBox.SelectedItem = ComponentLibrary.NormalizeShape(
            existingProperties?.Shape ?? "Rectangular");
        // The handlers are attached after the initial selections above, so those assignments do
        // not fire them; the handlers also return while the list has no selected component.
        shapeBox.SelectedIndexChanged += (_, _) => ShapeChanged();
        modelBox.SelectedIndexChanged += (_, _) => ModelChanged();
        serviceBox.SelectedIndexChanged += (_, _) => RefreshPreview();
        airflowArrowsBox.CheckedChanged += (_, _) => RefreshPreview();
        plenumBox.CheckedChanged += (_, _) => RefreshPreview();
        grilleRowsBox.Items.Add(1);
        grilleRowsBox.Items.Add(2);
        // Clamped to 1 or 2, the only items in the list, so a stored 0 selects 1 and a stored 3
        // selects 2.
        grilleRowsBox.SelectedItem =
            Math.Max(1, Math.Min(2, existingProperties?.GrilleRows ?? 1));
        grilleRowsBox.SelectedIndexChanged += (_, _) => RefreshPreview();
        damperBox.CheckedChanged += (_, _) => RefreshPreview();
        filterBox.CheckedChanged += (_, _) => RefreshPreview();
        ceilingMountingButton.CheckedChanged += (_, _) => MountingTypeChanged();
        wallMountingButton.CheckedChanged += (_, _) => MountingTypeChanged();
        // Offers 1 to 5 slots; the stored count, or 2 for a new component, goes through
        // NormalizeSlotCount before it is selected.
        for (var slotCount = 1; slotCount <= 5; slotCount++)
            slotCountBox.Items.Add(slotCount);
        slotCountBox.SelectedItem =
            ComponentLibrary.NormalizeSlotCount(existingProperties?.SlotCount ?? 2);
        slotCountBox.SelectedIndexChanged += (_, _) => RefreshPreview();
        widthBox.TextChanged += (_, _) => RefreshPreview();
        heightBox.TextChanged += (_, _) => RefreshPreview();
        previewPanel.ComponentColorRgb = this.componentColorRgb;

        // Two columns: a fixed 430 pixel browser on the left and the details panel taking all
        // remaining width.
        var root = new System.Windows.Forms.TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new System.Windows.Forms.Padding(14),
            BackColor = System.Drawing.Color.White
        };
        root.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 430));
        root.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
        Controls.Add(root);
        root.Controls.Add(BuildBrowserPanel(), 0, 0);
        root.Controls.Add(BuildDetailsPanel(), 1, 0);
        // Attached once the list is placed in the layout; from here on each selection change
        // reloads the property controls and the preview.
        componentList.SelectedIndexChanged += (_, _) => LoadSelectedComponent();
        // A new dialog opens on the category remembered in lastCategory, while an edit opens on
        // the edited component's own category.
        activeCategory = existingProperties?.Category ?? lastCategory;
        ShowCategory(activeCategory);
        // SelectBlock may switch the list to All when the edited block is not in its stored
        // category.
        if (existingProperties != null)
            SelectBlock(existingProperties.BlockName);
        // Called explicitly so the controls and preview are filled even if the selection made
        // above raised no change event.
        LoadSelectedComponent();
    }

    /// <summary>
    /// Null until Accept succeeds, so it stays null when the dialog is cancelled.
    /// </summary>
    public ComponentProperties? SelectedProperties { get; private set; }
    public ComponentInsertionAnchor SelectedInsertionAnchor =>
        insertionPointSelector.SelectedAnchor;

    /// <summary>
    /// Shared by every instance, so the next dialog opens on the last real category shown;
    /// ShowCategory never stores All here.
    /// </summary>
    private static string lastCategory = "Diffusers";

    /// <summary>
    /// Builds the left side: a fixed 140 pixel column of category buttons and, beside it, the
    /// titled component list.
    /// </summary>
    private System.Windows.Forms.Control BuildBrowserPanel()
    {
        var panel = new System.Windows.Forms.TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = System.Drawing.Color.White
        };
        panel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 140));
        panel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));

        var categories = new System.Windows.Forms.FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
            WrapContents = false,
            BackColor = System.Drawing.Color.FromArgb(246, 247, 249),
            Padding = new System.Windows.Forms.Padding(6)
        };
        // Each button calls ShowCategory with its own name; a definition is listed under a button
        // only when its Category equals that name, ignoring case.
        categories.Controls.Add(CategoryButton("Diffusers"));
        categories.Controls.Add(CategoryButton("Dampers"));
        categories.Controls.Add(CategoryButton("Grilles"));
        categories.Controls.Add(CategoryButton("Nozzles"));
        categories.Controls.Add(CategoryButton("Accessories"));
        categories.Controls.Add(CategoryButton("Equipment"));

        var listPanel = new System.Windows.Forms.TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 1,
            BackColor = System.Drawing.Color.White,
            Padding = new System.Windows.Forms.Padding(10, 0, 0, 0)
        };
        listPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30));
        listPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100));
        listPanel.Controls.Add(new System.Windows.Forms.Label
        {
            Text = "Component",
            Dock = System.Windows.Forms.DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Font = new System.Drawing.Font((DrawingSystemFonts.MessageBoxFont ?? System.Windows.Forms.Control.DefaultFont), System.Drawing.FontStyle.Bold)
        }, 0, 0);
        listPanel.Controls.Add(componentList, 0, 1);
        panel.Controls.Add(categories, 0, 0);
        panel.Controls.Add(listPanel, 1, 0);
        return panel;
    }

    /// <summary>
    /// Stacks the title, a 250 pixel preview, the properties group filling the remaining height and
    /// a 48 pixel button row.
    /// </summary>
    private System.Windows.Forms.Control BuildDetailsPanel()
    {
        var panel = new System.Windows.Forms.TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new System.Windows.Forms.Padding(18, 0, 0, 0),
            BackColor = System.Drawing.Color.White
        };
        panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 32));
        panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 250));
        panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100));
        panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 48));
        panel.Controls.Add(titleLabel, 0, 0);

        var previewBorder = new System.Windows.Forms.Panel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle,
            BackColor = System.Drawing.Color.White
        };
        previewBorder.Controls.Add(previewPanel);
        panel.Controls.Add(previewBorder, 0, 1);
        // This must run before the first LoadSelectedComponent, because ConfigurePropertyControls
        // reads the mounting buttons' parent panel and insertionPointPanel, both created here.
        panel.Controls.Add(BuildPropertiesPanel(), 0, 2);
        panel.Controls.Add(BuildButtons(), 0, 3);
        return panel;
    }

    /// <summary>
    /// Places each label in column 0 and its editor in column 1 of a 13 row table; rows are never
    /// removed, and ConfigurePropertyControls only hides the controls in them.
    /// </summary>
    private System.Windows.Forms.Control BuildPropertiesPanel()
    {
        var group = new System.Windows.Forms.GroupBox
        {
            Text = "Properties",
            Dock = System.Windows.Forms.DockStyle.Fill,
            BackColor = System.Drawing.Color.White,
            AutoSize = false
        };
        var layout = new System.Windows.Forms.TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Top,
            ColumnCount = 3,
            RowCount = 13,
            Padding = new System.Windows.Forms.Padding(18, 18, 18, 6),
            AutoSize = true,
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink
        };
        layout.ColumnStyles.Add(
            new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        layout.ColumnStyles.Add(
            new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 240));
        layout.ColumnStyles.Add(
            new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
        // Default row styles are AutoSize, so each row takes the height of its content.
        for (var index = 0; index < layout.RowCount; index++)
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle());

        // Row 0: Shape
        layout.Controls.Add(shapeLabel, 0, 0);
        layout.Controls.Add(shapeBox, 1, 0);
        // Row 1: Model
        layout.Controls.Add(modelLabel, 0, 1);
        layout.Controls.Add(modelBox, 1, 1);
        // Row 2: Width / diameter
        layout.Controls.Add(widthLabel, 0, 2);
        layout.Controls.Add(widthBox, 1, 2);
        // Row 3: Height
        layout.Controls.Add(heightLabel, 0, 3);
        layout.Controls.Add(heightBox, 1, 3);
        // Row 4: Mounting type (Ceiling/Wall)
        layout.Controls.Add(mountingTypeLabel, 0, 4);
        layout.Controls.Add(BuildMountingTypePanel(), 1, 4);
        // Rows 5-6: Slots / plenum
        layout.Controls.Add(slotCountLabel, 0, 5);
        layout.Controls.Add(slotCountBox, 1, 5);
        layout.Controls.Add(plenumLabel, 0, 6);
        layout.Controls.Add(plenumBox, 1, 6);
        // Row 7: Grille rows
        layout.Controls.Add(grilleRowsLabel, 0, 7);
        layout.Controls.Add(grilleRowsBox, 1, 7);
        // Row 8: Damper
        layout.Controls.Add(damperLabel, 0, 8);
        layout.Controls.Add(damperBox, 1, 8);
        // Row 9: Filter
        layout.Controls.Add(filterLabel, 0, 9);
        layout.Controls.Add(filterBox, 1, 9);
        // Row 10: Air type
        layout.Controls.Add(airTypeLabel, 0, 10);
        layout.Controls.Add(serviceBox, 1, 10);
        // Row 11: Airflow arrows
        layout.Controls.Add(airflowArrowsLabel, 0, 11);
        layout.Controls.Add(airflowArrowsBox, 1, 11);
        // Row 12: Airflow value
        layout.Controls.Add(airflowValueLabel, 0, 12);
        layout.Controls.Add(airflowValueBox, 1, 12);
        // Column 3: insertion point selector spans all rows
        insertionPointPanel = BuildInsertionPointPanel();
        // Hidden in edit mode, so an edit offers no anchor choice and SelectedInsertionAnchor
        // keeps the selector's current value.
        insertionPointPanel.Visible = !editMode;
        layout.Controls.Add(insertionPointPanel, 2, 0);
        // Spanning every row keeps the selector in the third column beside the whole property
        // list.
        layout.SetRowSpan(insertionPointPanel, layout.RowCount);
        group.Controls.Add(layout);
        return group;
    }

    /// <summary>
    /// A bold title row of 26 pixels above a 112 pixel area filled by the insertion point selector.
    /// </summary>
    private System.Windows.Forms.Control BuildInsertionPointPanel()
    {
        var layout = new System.Windows.Forms.TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Top,
            ColumnCount = 1,
            RowCount = 2,
            AutoSize = true,
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
            Margin = new System.Windows.Forms.Padding(14, 0, 4, 0),
            Padding = new System.Windows.Forms.Padding(4)
        };
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26));
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 112));
        layout.Controls.Add(new System.Windows.Forms.Label
        {
            Text = "Insertion point",
            Dock = System.Windows.Forms.DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Font = new System.Drawing.Font((DrawingSystemFonts.MessageBoxFont ?? System.Windows.Forms.Control.DefaultFont), System.Drawing.FontStyle.Bold)
        }, 0, 0);
        insertionPointSelector.Dock = System.Windows.Forms.DockStyle.Fill;
        layout.Controls.Add(insertionPointSelector, 0, 1);
        return layout;
    }

    /// <summary>
    /// Puts both radio buttons in one panel so they form a single exclusive pair;
    /// ConfigurePropertyControls hides this panel through the ceiling button's Parent.
    /// </summary>
    private System.Windows.Forms.Control BuildMountingTypePanel()
    {
        var panel = new System.Windows.Forms.FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
            FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = System.Windows.Forms.Padding.Empty,
            Padding = System.Windows.Forms.Padding.Empty
        };
        ceilingMountingButton.Margin = new System.Windows.Forms.Padding(0, 3, 18, 3);
        wallMountingButton.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        panel.Controls.Add(ceilingMountingButton);
        panel.Controls.Add(wallMountingButton);
        return panel;
    }
    private System.Windows.Forms.Control BuildButtons()
    {
        // With RightToLeft flow the first button added, Insert, sits at the right edge and Cancel
        // sits to its left.
        var panel = new System.Windows.Forms.FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
            BackColor = System.Drawing.Color.White
        };
        var insert = new System.Windows.Forms.Button
        {
            Text = editMode ? "Update" : "Insert",
            Width = 92,
            Height = 30
        };
        // Insert has no DialogResult of its own, so the dialog closes only when Accept finishes
        // validation and sets the result itself.
        insert.Click += (_, _) => Accept();
        // Its DialogResult of Cancel closes the dialog without running Accept, leaving
        // SelectedProperties null.
        var cancel = new System.Windows.Forms.Button
        {
            Text = "Cancel",
            Width = 92,
            Height = 30,
            DialogResult = System.Windows.Forms.DialogResult.Cancel
        };
        panel.Controls.Add(insert);
        panel.Controls.Add(cancel);
        // Enter triggers Insert or Update and Escape triggers Cancel.
        AcceptButton = insert;
        CancelButton = cancel;
        return panel;
    }

    /// <summary>
    /// Creates a tall system-style button for one category; Tag keeps the category name, and a
    /// click shows that category's definitions.
    /// </summary>
    private System.Windows.Forms.Button CategoryButton(string category)
    {
        var button = new System.Windows.Forms.Button
        {
            Text = category == "All" ? "All" : category,
            Width = 128,
            Height = 52,
            FlatStyle = System.Windows.Forms.FlatStyle.System,
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 5),
            Tag = category
        };
        button.Click += (_, _) => ShowCategory(category);
        return button;
    }

    /// <summary>
    /// Gives every property label the same 28 pixel minimum height, right margin and middle-left
    /// alignment.
    /// </summary>
    private static System.Windows.Forms.Label PropertyLabel(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MinimumSize = new System.Drawing.Size(0, 28),
        Margin = new System.Windows.Forms.Padding(0, 4, 16, 4),
        Dock = System.Windows.Forms.DockStyle.Fill,
        TextAlign = System.Drawing.ContentAlignment.MiddleLeft
    };

    /// <summary>
    /// Shows either the whole list for All or only the definitions whose category matches ignoring
    /// case, then selects the first entry if there is one; a category with no definitions leaves no
    /// selected item.
    /// </summary>
    private void ShowCategory(string category)
    {
        activeCategory = category;
        if (category != "All")
            lastCategory = category;
        var visibleComponents = category == "All"
            ? allComponents
            : allComponents.Where(component =>
                string.Equals(component.Category, category, StringComparison.OrdinalIgnoreCase)).ToList();
        // Clearing DataSource first forces a rebind even when the same list instance is assigned
        // again, as happens with allComponents for All.
        componentList.DataSource = null;
        componentList.DataSource = visibleComponents;
        // DisplayMember is set again after rebinding so every entry keeps showing its DisplayName.
        componentList.DisplayMember = "DisplayName";
        if (componentList.Items.Count > 0)
            componentList.SelectedIndex = 0;
    }

    /// <summary>
    /// Selects the first definition in the same component family as blockName, searching the shown
    /// list first and then the full list; if none matches, the list stays on All with its first
    /// entry selected.
    /// </summary>
    private void SelectBlock(string blockName)
    {
        for (var index = 0; index < componentList.Items.Count; index++)
        {
            if (componentList.Items[index] is ComponentDefinition component &&
                ComponentLibrary.SameComponentFamily(component.BlockName, blockName))
            {
                componentList.SelectedIndex = index;
                return;
            }
        }

        // Showing All here does not change lastCategory, which ShowCategory only updates for real
        // categories.
        ShowCategory("All");
        for (var index = 0; index < componentList.Items.Count; index++)
        {
            if (componentList.Items[index] is ComponentDefinition component &&
                ComponentLibrary.SameComponentFamily(component.BlockName, blockName))
            {
                componentList.SelectedIndex = index;
                return;
            }
        }
    }

    /// <summary>
    /// With nothing selected it resets the title and clears the preview. Otherwise every value
    /// comes from the edited properties when they belong to the same component family, and from the
    /// component's defaults when they do not.
    /// </summary>
    private void LoadSelectedComponent()
    {
        if (componentList.SelectedItem is not ComponentDefinition component)
        {
            titleLabel.Text = "Components";
            previewPanel.Component = null;
            previewPanel.Properties = null;
            return;
        }

        // Mutes ShapeChanged, ModelChanged, MountingTypeChanged and RefreshPreview while the
        // controls below are assigned one by one.
        updatingControls = true;
        titleLabel.Text = component.DisplayName;
        previewPanel.Component = component;
        var isExisting = existingProperties != null &&
                       ComponentLibrary.SameComponentFamily(existingProperties.BlockName, component.BlockName);
        // A shape from the edited properties is normalized; otherwise shape-choice categories
        // start Rectangular and other blocks take the library default shape.
        var shape = isExisting ? ComponentLibrary.NormalizeShape(existingProperties!.Shape) : DefaultShape(component);
        // The air type and model lists are rebuilt before any size is written, because
        // SetDefaultDimensions reads the selected model's template.
        ConfigureAirTypeOptions(component, isExisting);
        ConfigureModelOptions(component, isExisting);
        shapeBox.SelectedItem = shape;
        airflowArrowsBox.Checked = isExisting
            ? existingProperties!.ShowAirflowArrows
            : SupportsAirflowArrows(component);
        // Only a stored airflow of the edited component is shown, with at most two decimals and a
        // dot, so 150.456 becomes 150.46; new components start with an empty box.
        airflowValueBox.Text = isExisting && existingProperties?.AirflowCubicMetersPerHour.HasValue == true
            ? existingProperties.AirflowCubicMetersPerHour!.Value
                .ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
            : string.Empty;
        // A new component starts with two slots, matching the fallback in CurrentSlotCount.
        slotCountBox.SelectedItem = isExisting
            ? ComponentLibrary.NormalizeSlotCount(existingProperties!.SlotCount)
            : 2;
        plenumBox.Checked = isExisting && existingProperties!.IncludePlenumBox;
        grilleRowsBox.SelectedItem = isExisting
            ? Math.Max(1, Math.Min(2, existingProperties!.GrilleRows))
            : 1;
        damperBox.Checked = isExisting && existingProperties!.IncludeDamper;
        filterBox.Checked = isExisting && existingProperties!.IncludeFilter;
        var mountingType = isExisting
            ? ComponentLibrary.NormalizeMountingType(existingProperties!.MountingType)
            : "Ceiling";
        // Exactly one button is set checked, since NormalizeMountingType or the literal yields the
        // mounting type compared here.
        ceilingMountingButton.Checked = mountingType == "Ceiling";
        wallMountingButton.Checked = mountingType == "Wall";
        // Visibility is settled after every value is assigned, because ConfigurePropertyControls
        // clears the check boxes and airflow text of options the component does not show.
        ConfigurePropertyControls(component, shape);
        if (isExisting)
        {
            // Stored sizes are in drawing units and are written back in input units with up to
            // four decimals and an invariant dot.
            widthBox.Text = DrawingUnitConverter.ToInput(
                existingProperties!.Width).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
            heightBox.Text = DrawingUnitConverter.ToInput(
                    existingProperties.Height)
                .ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        }
        else
        {
            // New components get their defaults only after ConfigurePropertyControls, so the model
            // and slot count controls already hold their final values.
            SetDefaultDimensions(component, shape);
        }

        // Cleared before the single RefreshPreview, which would otherwise return at once.
        updatingControls = false;
        RefreshPreview();
    }

    /// <summary>
    /// Validates in order width, height, equipment ratio and airflow, stopping at the first failure
    /// with a message and focus on the offending box; only when every check passes does it build
    /// SelectedProperties and close with OK.
    /// </summary>
    private void Accept()
    {
        if (componentList.SelectedItem is not ComponentDefinition component)
        {
            System.Windows.Forms.MessageBox.Show(this, "Select a component first.", "Components",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }

        var shape = CurrentShape();
        if (!TryRead(widthBox, widthLabel.Text, out var width))
            return;
        // When the height box is hidden the height is derived: a slot diffuser takes the slot bank
        // height, and the only other hidden case, a circular shape, reuses the width as diameter.
        var height = IsSlotDiffuser(component)
            ? SlotBankHeight(CurrentSlotCount())
            : width;
        // A visible height box replaces the derived value; on failure TryRead has already shown
        // its message and focused the box.
        if (heightBox.Visible && !TryRead(heightBox, heightLabel.Text, out height))
            return;
        // Components with a model list must keep their L/W ratio within the range
        // IsValidEquipmentRatio computes from the model template.
        if (ComponentLibrary.SupportsModelChoice(component.BlockName) &&
            !IsValidEquipmentRatio(
                component,
                width,
                height,
                out var minimumRatio,
                out var maximumRatio))
        {
            System.Windows.Forms.MessageBox.Show(
                this,
                $"The L/W ratio for {component.DisplayName} must remain between {minimumRatio:0.###} " +
                $"and {maximumRatio:0.###} (maximum 25% change from the template).",
                "Components",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
            heightBox.Focus();
            return;
        }

        if (!TryReadOptionalAirflow(component, out var airflow))
            return;
        // Options whose controls are hidden are stored as false even if their check boxes were
        // left ticked, and a definition whose category is All takes the category being shown.
        SelectedProperties = new ComponentProperties(component.BlockName, component.DisplayName,
            component.Category == "All" ? activeCategory : component.Category,
            NormalizeService(serviceBox.Text), width, height,
            shape, airflowArrowsBox.Visible && airflowArrowsBox.Checked,
            CurrentSlotCount(), plenumBox.Visible && plenumBox.Checked,
            CurrentGrilleRows(), damperBox.Visible && damperBox.Checked,
            filterBox.Visible && filterBox.Checked,
            CurrentMountingType(), CurrentModel(component), airflow);
        DialogResult = System.Windows.Forms.DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Accepts a comma or a dot as the decimal sign and parses with the invariant culture, so 1,5
    /// and 1.5 both read as 1.5. Zero, negative or unparsable text shows a warning naming the
    /// label, focuses the box and returns false; a valid value is converted from input units to
    /// drawing units.
    /// </summary>
    private bool TryRead(System.Windows.Forms.TextBox box, string label, out double value)
    {
        if (double.TryParse(box.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value) && value > 0)
        {
            value = DrawingUnitConverter.FromInput(value);
            return true;
        }

        System.Windows.Forms.MessageBox.Show(this, $"{label} must be a positive number.", "Components",
            System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        box.Focus();
        return false;
    }
    /// <summary>
    /// After DuctLayerStyle.NormalizeName, Return stays Return, Exhaust or Extract becomes Extract,
    /// and anything else becomes Supply, so the Exhaust display item is stored as Extract.
    /// </summary>
    private static string NormalizeService(string service)
    {
        var normalized = DuctLayerStyle.NormalizeName(service);
        if (string.Equals(normalized, "Return", StringComparison.OrdinalIgnoreCase))
            return "Return";
        return string.Equals(normalized, "Extract", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, "Exhaust", StringComparison.OrdinalIgnoreCase)
            ? "Extract"
            : "Supply";
    }

    /// <summary>
    /// After DuctLayerStyle.NormalizeName, a stored Extract selects the Exhaust item, Return
    /// selects Return and any other value selects Supply.
    /// </summary>
    private static string AirTypeSelection(string service)
    {
        var normalized = DuctLayerStyle.NormalizeName(service);
        if (string.Equals(normalized, "Return", StringComparison.OrdinalIgnoreCase))
            return "Return";
        return string.Equals(normalized, "Extract", StringComparison.OrdinalIgnoreCase)
            ? "Exhaust"
            : "Supply";
    }

    /// <summary>
    /// Re-lays the rows for the new shape, then resets the size boxes when the category uses duct
    /// sizes or the new shape differs from the component's default. Switching a non-duct component
    /// back to its default shape therefore keeps the typed sizes.
    /// </summary>
    private void ShapeChanged()
    {
        if (updatingControls || componentList.SelectedItem is not ComponentDefinition component)
            return;
        var shape = CurrentShape();
        ConfigurePropertyControls(component, shape);
        if (ComponentLibrary.SupportsDuctShapeChoice(component.Category) ||
            DefaultShape(component) != shape)
            SetDefaultDimensions(component, shape);
        RefreshPreview();
    }

    /// <summary>
    /// Re-evaluates visibility because wall mounting hides the plenum option and disables the
    /// insertion point selector. It runs once for each radio button whose state flips, so one
    /// switch makes two passes.
    /// </summary>
    private void MountingTypeChanged()
    {
        if (updatingControls || componentList.SelectedItem is not ComponentDefinition component)
            return;
        ConfigurePropertyControls(component, CurrentShape());
        RefreshPreview();
    }

    /// <summary>
    /// A model change always overwrites the typed sizes with the new model's template sizes.
    /// </summary>
    private void ModelChanged()
    {
        if (updatingControls || componentList.SelectedItem is not ComponentDefinition component)
            return;
        SetDefaultDimensions(component, CurrentShape());
        RefreshPreview();
    }
    /// <summary>
    /// Decides from the block name and category which rows are shown and what the size labels say,
    /// and clears or forces the values of hidden options so they cannot reach the stored
    /// properties. It reads CurrentMountingType, so the mounting buttons must already hold their
    /// intended state.
    /// </summary>
    private void ConfigurePropertyControls(ComponentDefinition component, string shape)
    {
        var block = component.BlockName.ToUpperInvariant();
        // A round jet nozzle is always treated as circular, and further down it is forced to the
        // Circular and Supply items.
        var roundJetNozzle = IsRoundJetNozzle(component);
        var equipmentModel = ComponentLibrary.SupportsModelChoice(component.BlockName);
        var circular = roundJetNozzle || ComponentLibrary.NormalizeShape(shape) == "Circular";
        // Equipment with a model list never shows the shape choice, because its sizes come from
        // the model template.
        var showShape = SupportsShapeChoice(component) && !equipmentModel;
        shapeLabel.Visible = showShape;
        shapeBox.Visible = showShape;
        modelLabel.Visible = equipmentModel;
        modelBox.Visible = equipmentModel;
        if (circular)
        {
            widthLabel.Text = "Diameter (Ø)";
            heightLabel.Visible = false;
            heightBox.Visible = false;
        }
        else
        {
            // Equipment reads its length L from the width box and its width W from the height box,
            // matching the template's Length and Width in SetDefaultDimensions.
            widthLabel.Text = equipmentModel ? "Length (L)" : "Width (W)";
            heightLabel.Text = equipmentModel ? "Width (W)" : "Height (H)";
            heightLabel.Visible = true;
            heightBox.Visible = true;
        }

        if (roundJetNozzle)
        {
            shapeBox.SelectedItem = "Circular";
            serviceBox.SelectedItem = "Supply";
        }

        var showAirType = !roundJetNozzle && !equipmentModel;
        airTypeLabel.Visible = showAirType;
        serviceBox.Visible = showAirType;
        var showArrows = SupportsAirflowArrows(component);
        airflowArrowsLabel.Visible = showArrows;
        airflowArrowsBox.Visible = showArrows;
        if (!showArrows)
            airflowArrowsBox.Checked = false;
        // Airflow value is optional and only shown for diffusers, grilles and nozzles
        var showAirflow = SupportsTerminalAirflow(component);
        airflowValueLabel.Visible = showAirflow;
        airflowValueBox.Visible = showAirflow;
        if (!showAirflow)
            airflowValueBox.Clear();
        // Slot diffusers take only a width; their height follows from the slot count through
        // SlotBankHeight, so the height row is hidden.
        var isSlotDiffuser = block.Contains("SLOT_DIFFUSER");
        slotCountLabel.Visible = isSlotDiffuser;
        slotCountBox.Visible = isSlotDiffuser;
        if (isSlotDiffuser)
        {
            widthLabel.Text = "Width (W)";
            heightLabel.Visible = false;
            heightBox.Visible = false;
        }

        // The unit suffix is appended last, after every branch above has reset the base text, so
        // repeated calls never stack suffixes; the height label gets one only when the
        // non-circular branch has just reset it.
        widthLabel.Text += $" ({DrawingUnitConverter.InputSymbol})";
        if (!circular)
            heightLabel.Text += $" ({DrawingUnitConverter.InputSymbol})";
        // Components without a mounting choice are forced back to Ceiling, so the
        // CurrentMountingType checks below read Ceiling for them.
        var supportsMounting = SupportsMountingChoice(component);
        mountingTypeLabel.Visible = supportsMounting;
        ceilingMountingButton.Parent!.Visible = supportsMounting;
        if (!supportsMounting)
            ceilingMountingButton.Checked = true;
        // The anchor selector is disabled for round jet nozzles and for components mounted on a
        // wall.
        if (insertionPointPanel != null)
            insertionPointPanel.Enabled = !roundJetNozzle &&
                (!supportsMounting ||
                 !string.Equals(CurrentMountingType(), "Wall", StringComparison.OrdinalIgnoreCase));

        // The plenum box is offered only for grilles and diffusers that are not wall mounted, and
        // it is unticked whenever hidden.
        var showPlenum = SupportsPlenumBox(component) &&
                         !string.Equals(CurrentMountingType(), "Wall", StringComparison.OrdinalIgnoreCase);
        plenumLabel.Visible = showPlenum;
        plenumBox.Visible = showPlenum;
        if (!showPlenum)
            plenumBox.Checked = false;

        // Rows are offered only for linear grilles; the damper for any grille and the two four-way
        // diffusers; the filter only for grilles.
        var isLinearGrille = block.Contains("LINEAR_GRILLE");
        var isGrille = isLinearGrille || IsReturnExhaustGrille(component);
        grilleRowsLabel.Visible = isLinearGrille;
        grilleRowsBox.Visible = isLinearGrille;
        var showDamper = isGrille || block.Contains("4WAY_DIFFUSER_RECT") ||
                         block.Contains("4WAY_DIFFUSER_ROUND");
        damperLabel.Visible = showDamper;
        damperBox.Visible = showDamper;
        if (!showDamper)
            damperBox.Checked = false;

        filterLabel.Visible = isGrille;
        filterBox.Visible = isGrille;
        if (!isGrille)
            filterBox.Checked = false;
    }

    /// <summary>
    /// Offers only Return and Exhaust for return/exhaust grilles and all three air types otherwise.
    /// The items are replaced only when the list differs; the chosen value is the stored service
    /// for an edit, else the previous selection, and anything not offered falls back to the first
    /// item, so Supply on a return grille becomes Return.
    /// </summary>
    private void ConfigureAirTypeOptions(ComponentDefinition component, bool isExisting)
    {
        // Read before the items may be cleared, because clearing the items also clears the
        // selection.
        var selected = serviceBox.SelectedItem?.ToString() ?? string.Empty;
        var options = IsReturnExhaustGrille(component)
            ? new[] { "Return", "Exhaust" }
            : new[] { "Supply", "Return", "Exhaust" };
        if (!serviceBox.Items.Cast<string>().SequenceEqual(
                options,
                StringComparer.OrdinalIgnoreCase))
        {
            serviceBox.Items.Clear();
            serviceBox.Items.AddRange(options);
        }

        var preferred = isExisting
            ? AirTypeSelection(existingProperties!.Service)
            : selected;
        // The match ignores case, so the chosen item is the one from options and not a differently
        // cased copy.
        serviceBox.SelectedItem = options.Contains(preferred, StringComparer.OrdinalIgnoreCase)
            ? preferred
            : options[0];
    }

    /// <summary>
    /// Rebinds the model list for the block; blocks without models get an empty list and nothing is
    /// selected. The edited component's stored model, or the block default that NormalizeModel
    /// gives for an empty code, picks the item by code ignoring case, falling back to the first
    /// model.
    /// </summary>
    private void ConfigureModelOptions(ComponentDefinition component, bool isExisting)
    {
        var models = ComponentLibrary.ModelsFor(component.BlockName);
        modelBox.DataSource = null;
        modelBox.DataSource = models.ToList();
        modelBox.DisplayMember = "DisplayName";
        if (models.Count == 0)
            return;
        var selectedModel = ComponentLibrary.NormalizeModel(
            isExisting ? existingProperties!.BlockName : component.BlockName,
            isExisting ? existingProperties!.Model : string.Empty);
        modelBox.SelectedItem = models.FirstOrDefault(model =>
            string.Equals(model.Code, selectedModel, StringComparison.OrdinalIgnoreCase))
            ?? models[0];
    }

    /// <summary>
    /// Writes default sizes into both boxes in input units. Duct-catalogue categories take the duct
    /// defaults for the shape, other components their bounds, and slot diffusers a height from the
    /// slot count; a model template then overrides both, Length into width and Width into height.
    /// </summary>
    private void SetDefaultDimensions(ComponentDefinition component, string shape)
    {
        var usesDuctCatalogue = ComponentLibrary.SupportsDuctShapeChoice(component.Category);
        var circular = ComponentLibrary.NormalizeShape(shape) == "Circular";
        var defaultWidth = usesDuctCatalogue
            ? circular ? DuctDefaults.CircularDiameter : DuctDefaults.RectangularWidth
            : DefaultWidth(component);
        var defaultHeight = usesDuctCatalogue
            ? circular ? DuctDefaults.CircularDiameter : DuctDefaults.RectangularHeight
            : IsSlotDiffuser(component)
                ? SlotBankHeight(CurrentSlotCount())
                : DefaultHeight(component);
        if (TryGetCurrentModelTemplate(component, out var template))
        {
            defaultWidth = template.Length;
            defaultHeight = template.Width;
        }
        // For a circular shape both sizes become the larger value, so defaults of 300 and 200 give
        // a diameter of 300 in both boxes.
        if (circular)
        {
            defaultWidth = Math.Max(defaultWidth, defaultHeight);
            defaultHeight = defaultWidth;
        }
        widthBox.Text = DrawingUnitConverter.ToInput(defaultWidth).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        heightBox.Text = DrawingUnitConverter.ToInput(defaultHeight).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rebuilds the preview's ComponentProperties from the controls. Unparsable or non-positive
    /// sizes fall back to the component defaults instead of showing an error, so the sketch stays
    /// drawn while the user is still typing.
    /// </summary>
    private void RefreshPreview()
    {
        if (updatingControls || componentList.SelectedItem is not ComponentDefinition component)
            return;
        var width = TryReadPreview(widthBox, out var parsedWidth)
            ? parsedWidth
            : DefaultWidth(component);
        var height = IsSlotDiffuser(component)
            ? SlotBankHeight(CurrentSlotCount())
            : TryReadPreview(heightBox, out var parsedHeight)
                ? parsedHeight
                : DefaultHeight(component);
        // Out-of-range equipment proportions are clamped here for drawing only; Accept rejects the
        // same values with a message.
        if (ComponentLibrary.SupportsModelChoice(component.BlockName))
            ConstrainEquipmentPreview(component, width, ref height);
        var shape = CurrentShape();
        // A circular preview is drawn with height equal to width, whatever the hidden height box
        // holds.
        if (ComponentLibrary.NormalizeShape(shape) == "Circular")
            height = width;
        previewPanel.Properties = new ComponentProperties(component.BlockName, component.DisplayName,
            component.Category == "All" ? activeCategory : component.Category,
            NormalizeService(serviceBox.Text), width, height,
            shape, airflowArrowsBox.Visible && airflowArrowsBox.Checked,
            CurrentSlotCount(), plenumBox.Visible && plenumBox.Checked,
            CurrentGrilleRows(), damperBox.Visible && damperBox.Checked,
            filterBox.Visible && filterBox.Checked,
            CurrentMountingType(), CurrentModel(component));
    }

    /// <summary>
    /// With no integer selected the count defaults to 2; a selected count goes through
    /// NormalizeSlotCount.
    /// </summary>
    private int CurrentSlotCount() =>
        slotCountBox.SelectedItem is int slotCount
            ? ComponentLibrary.NormalizeSlotCount(slotCount)
            : 2;

    /// <summary>
    /// Clamped to 1 or 2, with 1 when nothing is selected.
    /// </summary>
    private int CurrentGrilleRows() =>
        grilleRowsBox.SelectedItem is int rows
            ? Math.Max(1, Math.Min(2, rows))
            : 1;

    /// <summary>
    /// Falls back to Rectangular when no shape item is selected.
    /// </summary>
    private string CurrentShape() =>
        ComponentLibrary.NormalizeShape(shapeBox.SelectedItem?.ToString() ?? "Rectangular");

    private string CurrentMountingType() => wallMountingButton.Checked ? "Wall" : "Ceiling";

    /// <summary>
    /// Uses the selected template's code, or the block's default model code when the list is empty
    /// or unselected.
    /// </summary>
    private string CurrentModel(ComponentDefinition component) =>
        modelBox.SelectedItem is ComponentModelTemplate model
            ? model.Code
            : ComponentLibrary.NormalizeModel(component.BlockName, string.Empty);

    /// <summary>
    /// Looks up the template for the model CurrentModel reports; both SetDefaultDimensions and
    /// IsValidEquipmentRatio depend on it.
    /// </summary>
    private bool TryGetCurrentModelTemplate(
        ComponentDefinition component,
        out ComponentModelTemplate template) =>
        ComponentLibrary.TryGetModelTemplate(
            component.BlockName,
            CurrentModel(component),
            out template);

    /// <summary>
    /// Uses the same parsing and unit conversion as TryRead but shows no message, so RefreshPreview
    /// can fall back to defaults quietly.
    /// </summary>
    private static bool TryReadPreview(System.Windows.Forms.TextBox box, out double value)
    {
        var ok = double.TryParse(box.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                     System.Globalization.CultureInfo.InvariantCulture, out value) && value > 0;
        if (ok)
            value = DrawingUnitConverter.FromInput(value);
        return ok;
    }

    /// <summary>
    /// Shape choice is decided by category alone through SupportsDuctShapeChoice.
    /// </summary>
    private static bool SupportsShapeChoice(ComponentDefinition component) =>
        ComponentLibrary.SupportsDuctShapeChoice(component.Category);

    /// <summary>
    /// Arrows are offered only for Diffusers and Grilles, compared ignoring case.
    /// </summary>
    private static bool SupportsAirflowArrows(ComponentDefinition component) =>
        string.Equals(component.Category, "Diffusers", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(component.Category, "Grilles", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The airflow box is offered for Diffusers, Grilles and Nozzles; Accept ignores it for every
    /// other category.
    /// </summary>
    private static bool SupportsTerminalAirflow(ComponentDefinition component) =>
        string.Equals(component.Category, "Diffusers", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(component.Category, "Grilles", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(component.Category, "Nozzles", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the optional airflow value from the airflow box.
    /// </summary>
    private bool TryReadOptionalAirflow(ComponentDefinition component, out double? airflow)
    {
        airflow = null;
        // Components outside those categories, and a blank box, succeed with a null airflow. Zero
        // is accepted, while negative or unparsable text shows a warning and fails; the value is
        // not unit converted.
        if (!SupportsTerminalAirflow(component) ||
            string.IsNullOrWhiteSpace(airflowValueBox.Text))
        {
            return true;
        }

        if (double.TryParse(
                airflowValueBox.Text.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var value) && value >= 0)
        {
            airflow = value;
            return true;
        }

        System.Windows.Forms.MessageBox.Show(
            this,
            "Airflow must be empty or a non-negative number.",
            "Components",
            System.Windows.Forms.MessageBoxButtons.OK,
            System.Windows.Forms.MessageBoxIcon.Warning);
        airflowValueBox.Focus();
        return false;
    }

    /// <summary>
    /// The plenum option depends on the category; ConfigurePropertyControls also hides it for wall
    /// mounting.
    /// </summary>
    private static bool SupportsPlenumBox(ComponentDefinition component) =>
        string.Equals(component.Category, "Grilles", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(component.Category, "Diffusers", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Mounting choice is offered for slot diffusers, linear grilles and return/exhaust grilles,
    /// matched anywhere in the upper-cased block name.
    /// </summary>
    private static bool SupportsMountingChoice(ComponentDefinition component)
    {
        var block = component.BlockName.ToUpperInvariant();
        return block.Contains("SLOT_DIFFUSER") ||
               block.Contains("LINEAR_GRILLE") ||
               block.Contains("RETURN_EXHAUST_GRILLE");
    }

    /// <summary>
    /// Each of these tests matches the fragment anywhere in the block name, ignoring case.
    /// </summary>
    private static bool IsSlotDiffuser(ComponentDefinition component) =>
        component.BlockName.IndexOf("SLOT_DIFFUSER", StringComparison.OrdinalIgnoreCase) >= 0;

    private static bool IsRoundJetNozzle(ComponentDefinition component) =>
        component.BlockName.IndexOf("ROUND_JET_NOZZLE", StringComparison.OrdinalIgnoreCase) >= 0;

    private static bool IsReturnExhaustGrille(ComponentDefinition component) =>
        component.BlockName.IndexOf("RETURN_EXHAUST_GRILLE", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Compares length / width with the template ratio, taken from the current model or else from
    /// the component's default sizes, and reports the allowed bounds through the out parameters.
    /// </summary>
    private bool IsValidEquipmentRatio(
        ComponentDefinition component,
        double length,
        double width,
        out double minimumRatio,
        out double maximumRatio)
    {
        var templateRatio = TryGetCurrentModelTemplate(component, out var model)
            ? model.Length / model.Width
            : DefaultWidth(component) / DefaultHeight(component);

        // The allowed ratio lies within 25 percent of the template ratio, so a 1200 by 600
        // template gives 2 and accepts 1.5 to 2.5.
        minimumRatio = templateRatio * 0.75;
        maximumRatio = templateRatio * 1.25;
        var ratio = length / width;
        // A 0.0001 tolerance lets ratios that only just miss a bound through, so 1.49995 still
        // passes a minimum of 1.5.
        return ratio >= minimumRatio - 0.0001 &&
               ratio <= maximumRatio + 0.0001;
    }

    /// <summary>
    /// Changes only width so that length / width lands on the nearer bound; with a ratio range of
    /// 1.5 to 2.5, length 1200 and width 1000 give 1.2, so width becomes 1200 / 1.5 = 800.
    /// </summary>
    private void ConstrainEquipmentPreview(
        ComponentDefinition component,
        double length,
        ref double width)
    {
        // Called only for its bounds; its pass or fail result is not needed here.
        IsValidEquipmentRatio(component, length, width, out var minimumRatio, out var maximumRatio);
        var ratio = length / width;
        if (ratio < minimumRatio)
            width = length / minimumRatio;
        else if (ratio > maximumRatio)
            width = length / maximumRatio;
    }

    /// <summary>
    /// Each slot is 20 high with a 20 gap between neighbours, so a normalized count of 3 gives 60 +
    /// 40 = 100.
    /// </summary>
    private static double SlotBankHeight(int slotCount)
    {
        var normalized = ComponentLibrary.NormalizeSlotCount(slotCount);
        return normalized * 20d + (normalized - 1) * 20d;
    }

    /// <summary>
    /// Shape-choice categories default to Rectangular; other blocks take the library default for
    /// their name.
    /// </summary>
    private static string DefaultShape(ComponentDefinition component)
    {
        if (SupportsShapeChoice(component))
            return "Rectangular";
        return ComponentLibrary.DefaultShape(component.BlockName);
    }

    /// <summary>
    /// Uses the block bounds when wider than 1, else the larger of the rectangular width and
    /// circular diameter defaults, so a definition without usable bounds still gets a size.
    /// </summary>
    private static double DefaultWidth(ComponentDefinition component) =>
        component.Bounds.Width > 1
            ? component.Bounds.Width
            : Math.Max(DuctDefaults.RectangularWidth, DuctDefaults.CircularDiameter);

    /// <summary>
    /// Same rule as DefaultWidth, using the bounds height and the rectangular height default.
    /// </summary>
    private static double DefaultHeight(ComponentDefinition component) =>
        component.Bounds.Height > 1
            ? component.Bounds.Height
            : Math.Max(DuctDefaults.RectangularHeight, DuctDefaults.CircularDiameter);

    /// <summary>
    /// Paints a dark preview of a ComponentSketch built from the current properties, scaled to fit
    /// above a footer that shows the component name. Each property setter invalidates the panel, so
    /// every change is repainted.
    /// </summary>
    private sealed class ComponentPreviewPanel : System.Windows.Forms.Panel
    {
        private ComponentDefinition? component;
        private ComponentProperties? properties;
        private int componentColorRgb = ComponentStyle.DefaultColorRgb;

        /// <summary>
        /// These attributes keep the property out of the designer's property grid and out of
        /// generated designer code.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public ComponentDefinition? Component
        {
            get => component;
            set
            {
                component = value;
                Invalidate();
            }
        }

        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public ComponentProperties? Properties
        {
            get => properties;
            set
            {
                properties = value;
                Invalidate();
            }
        }

        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public int ComponentColorRgb
        {
            get => componentColorRgb;
            set
            {
                // The colour is normalized on every assignment before it is used to build the
                // component pen.
                componentColorRgb = ComponentStyle.NormalizeColorRgb(value);
                Invalidate();
            }
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.Clear(System.Drawing.Color.FromArgb(28, 30, 34));
            using var border = new System.Drawing.Pen(System.Drawing.Color.FromArgb(78, 82, 88), 1);
            // The border leaves a 10 pixel gap on every side, since DrawRectangle covers its width
            // plus one pixel.
            e.Graphics.DrawRectangle(border, 10, 10, Width - 21, Height - 21);
            if (component == null)
            {
                System.Windows.Forms.TextRenderer.DrawText(e.Graphics, "No component selected",
                    Font, ClientRectangle, System.Drawing.Color.FromArgb(190, 194, 200),
                    System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter);
                return;
            }

            // With no properties yet, a default sketch is drawn: Supply, the component's default
            // sizes and shape, two slots, one row, no accessories, Ceiling, no model and no
            // airflow.
            var sketchProperties = properties ?? new ComponentProperties(component.BlockName,
                component.DisplayName, component.Category, "Supply",
                DefaultWidth(component), DefaultHeight(component),
                DefaultShape(component), SupportsAirflowArrows(component),
                2, false, 1, false, false, "Ceiling", "", null);
            using var componentPen = new System.Drawing.Pen(ComponentStyle.ToDrawingColor(componentColorRgb), 2f);
            // Plenum outlines are drawn in the service colour, while the rest of the component
            // uses the chosen component colour.
            using var plenumPen = new System.Drawing.Pen(ServiceColor(sketchProperties.Service), 2f);
            var sketch = ComponentSketch.Create(sketchProperties);
            DrawSketch(e.Graphics, sketch, componentPen, plenumPen);
            System.Windows.Forms.TextRenderer.DrawText(e.Graphics, component.DisplayName, Font,
                new System.Drawing.Rectangle(18, Height - 34, Width - 36, 22), System.Drawing.Color.FromArgb(218, 220, 224),
                System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.EndEllipsis);
        }

        /// <summary>
        /// Scales the sketch uniformly to fit inside a 34 pixel margin and above a 34 pixel footer,
        /// centres it and flips the y axis. For a 400 by 300 panel and bounds 100 by 50 from the
        /// origin, scale is min(332 / 100, 198 / 50) = 3.32, and the origin maps to (34, 216).
        /// </summary>
        private void DrawSketch(System.Drawing.Graphics graphics, ComponentSketch sketch,
            System.Drawing.Pen componentPen, System.Drawing.Pen plenumPen)
        {
            const int margin = 34;
            const int footer = 34;
            var scale = Math.Min((Width - margin * 2.0) / sketch.Bounds.Width,
                (Height - margin * 2.0 - footer) / sketch.Bounds.Height);
            // Zero-size bounds or a panel too small for the margins give an infinite, NaN or
            // non-positive scale, and nothing is drawn.
            if (double.IsInfinity(scale) || double.IsNaN(scale) || scale <= 0)
                return;
            // The offsets put the bounds centre at the centre of the area above the footer; y is
            // added because ToPoint subtracts it.
            var offsetX = Width / 2.0 - (sketch.Bounds.MinX + sketch.Bounds.Width / 2.0) * scale;
            var offsetY = (Height - footer) / 2.0 + (sketch.Bounds.MinY + sketch.Bounds.Height / 2.0) * scale;
            // Sketch y grows upward while screen y grows downward, hence the subtraction.
            System.Drawing.PointF ToPoint(double x, double y) => new(
                (float)(offsetX + x * scale), (float)(offsetY - y * scale));

            foreach (var entity in sketch.Entities)
            {
                // Both plenum styles use the service-coloured pen; every other style uses the
                // component pen.
                var pen = entity.Style == ComponentSketchStyle.Plenum ||
                          entity.Style == ComponentSketchStyle.PlenumNotAvailable
                    ? plenumPen
                    : componentPen;
                switch (entity.Kind)
                {
                    case ComponentSketchKind.Line:
                        graphics.DrawLine(pen, ToPoint(entity.X1, entity.Y1),
                            ToPoint(entity.X2, entity.Y2));
                        break;
                    case ComponentSketchKind.Rectangle:
                        // After the y flip the corners can come in any order, so the top-left
                        // corner and size are rebuilt with Min and Abs.
                        var corner1 = ToPoint(entity.X1, entity.Y1);
                        var corner2 = ToPoint(entity.X2, entity.Y2);
                        graphics.DrawRectangle(pen,
                            Math.Min(corner1.X, corner2.X),
                            Math.Min(corner1.Y, corner2.Y),
                            Math.Abs(corner2.X - corner1.X),
                            Math.Abs(corner2.Y - corner1.Y));
                        break;
                    case ComponentSketchKind.Circle:
                        var center = ToPoint(entity.X1, entity.Y1);
                        // The radius is in sketch units and is scaled like any other length.
                        var radius = entity.Radius * scale;
                        graphics.DrawEllipse(pen, (float)(center.X - radius),
                            (float)(center.Y - radius), (float)(radius * 2), (float)(radius * 2));
                        break;
                    case ComponentSketchKind.FilledCircle:
                        var fillCenter = ToPoint(entity.X1, entity.Y1);
                        var fillRadius = entity.Radius * scale;
                        // Each read of Pen.Brush makes a new brush, so it is disposed after use.
                        using (var fill = pen.Brush)
                            graphics.FillEllipse(fill, (float)(fillCenter.X - fillRadius),
                                (float)(fillCenter.Y - fillRadius),
                                (float)(fillRadius * 2), (float)(fillRadius * 2));
                        graphics.DrawEllipse(pen, (float)(fillCenter.X - fillRadius),
                            (float)(fillCenter.Y - fillRadius),
                            (float)(fillRadius * 2), (float)(fillRadius * 2));
                        break;
                    case ComponentSketchKind.Polyline:
                        // Arcs given by bulges are turned into short straight segments before
                        // drawing.
                        var points = ExpandPolyline(entity)
                            .Select(point => ToPoint(point.X, point.Y)).ToArray();
                        // Fewer than two points cannot form a line, so such polylines are skipped.
                        if (points.Length >= 2)
                        {
                            if (entity.Closed)
                                graphics.DrawPolygon(pen, points);
                            else
                                graphics.DrawLines(pen, points);
                        }
                        break;
                    case ComponentSketchKind.Text:
                        var anchor = ToPoint(entity.X1, entity.Y1);
                        // For text entities Radius holds the text height; it is scaled and kept at
                        // no less than 7 points.
                        using (var font = new System.Drawing.Font(Font.FontFamily, Math.Max(7f,
                                   (float)(entity.Radius * scale))))
                        using (var brush = pen.Brush)
                        {
                            // The text is centred on its anchor point using its measured size.
                            var textSize = graphics.MeasureString(entity.Text, font);
                            graphics.DrawString(entity.Text, font, brush,
                                anchor.X - textSize.Width / 2f, anchor.Y - textSize.Height / 2f);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Return is drawn blue, Extract orange and any other service red, after
        /// DuctLayerStyle.NormalizeName.
        /// </summary>
        private static System.Drawing.Color ServiceColor(string service)
        {
            var normalized = DuctLayerStyle.NormalizeName(service);
            if (string.Equals(normalized, "Return", StringComparison.OrdinalIgnoreCase))
                return System.Drawing.Color.FromArgb(55, 120, 245);
            if (string.Equals(normalized, "Extract", StringComparison.OrdinalIgnoreCase))
                return System.Drawing.Color.FromArgb(238, 125, 35);
            return System.Drawing.Color.FromArgb(235, 40, 40);
        }

        /// <summary>
        /// Returns the points unchanged when there are fewer than two or no bulge is larger than
        /// 0.000001 in size. Otherwise it rebuilds the list segment by segment; a closed polyline
        /// gets one more segment back to its first point, and a missing bulge entry counts as
        /// straight.
        /// </summary>
        private static IReadOnlyList<SketchPoint> ExpandPolyline(ComponentSketchEntity entity)
        {
            if (entity.Points.Count < 2 || entity.Bulges == null ||
                entity.Bulges.All(bulge => Math.Abs(bulge) <= 0.000001))
                return entity.Points;
            var expanded = new List<SketchPoint> { entity.Points[0] };
            var segmentCount = entity.Closed ? entity.Points.Count : entity.Points.Count - 1;
            for (var index = 0; index < segmentCount; index++)
            {
                var start = entity.Points[index];
                var end = entity.Points[(index + 1) % entity.Points.Count];
                var bulge = index < entity.Bulges.Count ? entity.Bulges[index] : 0;
                AppendBulgeSegment(expanded, start, end, bulge);
            }

            return expanded;
        }

        /// <summary>
        /// Appends the points of one segment after its start point. A straight segment adds just
        /// the end point, while a bulged one adds eight arc points; for start (0,0), end (2,0) and
        /// bulge 1 the arc centre is (1,0), the fourth point is (1,-1) and the last is (2,0).
        /// </summary>
        private static void AppendBulgeSegment(List<SketchPoint> points,
            SketchPoint start, SketchPoint end, double bulge)
        {
            var chordX = end.X - start.X;
            var chordY = end.Y - start.Y;
            var chord = Math.Sqrt(chordX * chordX + chordY * chordY);
            // Zero-length chords and bulges of about zero are drawn as a straight step to the end
            // point.
            if (chord <= 0.000001 || Math.Abs(bulge) <= 0.000001)
            {
                points.Add(end);
                return;
            }

            // The included angle is four times the arctangent of the bulge, so a bulge of 1 gives
            // π, a half circle, and a negative bulge sweeps clockwise.
            var included = 4 * Math.Atan(bulge);
            // Distance from the chord midpoint to the arc centre along the chord's left normal;
            // for a half circle the tangent is huge and the distance is about zero.
            var centerOffset = chord / (2 * Math.Tan(included / 2));
            var midX = (start.X + end.X) / 2;
            var midY = (start.Y + end.Y) / 2;
            var normalX = -chordY / chord;
            var normalY = chordX / chord;
            var centerX = midX + normalX * centerOffset;
            var centerY = midY + normalY * centerOffset;
            var arcRadius = Math.Sqrt((start.X - centerX) * (start.X - centerX) +
                                      (start.Y - centerY) * (start.Y - centerY));
            var startAngle = Math.Atan2(start.Y - centerY, start.X - centerX);
            const int steps = 8;
            // Eight evenly spaced points, the last landing on the end point, so the start point is
            // never added twice.
            for (var step = 1; step <= steps; step++)
            {
                var angle = startAngle + included * step / steps;
                points.Add(new SketchPoint(
                    centerX + Math.Cos(angle) * arcRadius,
                    centerY + Math.Sin(angle) * arcRadius));
            }
        }
    }
}
