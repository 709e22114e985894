/*
 * Builds and maintains a custom AutoCAD ribbon tab whose controls read and write the shared duct
 * drawing defaults and start the add-in's commands. Create assembles ten panels once a ribbon
 * exists, or waits for the ribbon to initialize and then retries. The live menus, text boxes and
 * toggle are kept in static fields so that SyncFromDefaults, ShowSelectedDimensions and the
 * selection handlers can update them in place, and RefreshRibbon clears those fields before
 * rebuilding the tab. Menu handlers change a DuctDefaults value, update their own button's text
 * and icon, and persist through SaveDefaults. Command buttons first commit the typed dimensions
 * and then send a command string to the active document. After layout, a visual-tree pass recolors
 * and aligns the tagged controls and gives each dimension box a unit suffix; every icon is a
 * frozen vector drawing in a 32-unit design space.
 */
using Acad = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Windows;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LanleRel.Core.Ducts;

namespace LanleRel.AutoCAD;

internal static partial class DuctRibbon
{
    /// <summary>
    /// Identifies this add-in's tab among the ribbon's tabs. Create uses it to avoid building a
    /// second copy, RefreshRibbon uses it to remove the old tab, and Activate uses it to select the
    /// tab.
    /// </summary>
    private const string TabId = "WELRINEX_DUCT_TAB";
    /// <summary>
    /// Marks the dimension labels and text boxes as ribbon items. The styling pass and the
    /// class-level Loaded handler find their WPF visuals by comparing this tag against the visual's
    /// DataContext item.
    /// </summary>
    private const string DimensionControlTag = "WELRINEX_DIMENSION_CONTROL";
    /// <summary>
    /// Marks the fitting menus, their items and the fitting buttons so that StyleDimensionVisuals
    /// left-aligns their visuals. This happens both in the ribbon tree and in open drop-down
    /// popups.
    /// </summary>
    private const string FittingsControlTag = "WELRINEX_FITTINGS_CONTROL";
    /// <summary>
    /// Icon sizes in device-independent units. Every icon is drawn in a 32-unit space and then
    /// scaled by size / LargeIconSize, so a menu icon is drawn at 16/32 = 0.5 and a standard icon
    /// at 20/32 = 0.625.
    /// </summary>
    private const double MenuIconSize = 16;
    private const double StandardIconSize = 20;
    private const double LargeIconSize = 32;
    /// <summary>
    /// Attached per WPF TextBox to record which unit suffix its replacement template was built
    /// with. ApplyDimensionUnitSuffix can then skip rebuilding the template when the same suffix is
    /// already shown.
    /// </summary>
    private static readonly DependencyProperty DimensionUnitProperty = DependencyProperty.RegisterAttached(
        "DimensionUnit", typeof(string), typeof(DuctRibbon), new PropertyMetadata((PropertyChangedCallback?)null));
    /// <summary>
    /// Set while a handler is subscribed to ComponentManager.ItemInitialized, so that repeated
    /// Create calls before the ribbon exists subscribe only once.
    /// </summary>
    private static bool waitingForRibbon;
    /// <summary>
    /// Guards the process-wide TextBox Loaded class handler. EventManager class handlers cannot be
    /// removed, so registering twice would run the handler twice for every TextBox.
    /// </summary>
    private static bool dimensionLoadedHandlerRegistered;
    /// <summary>
    /// Live controls of the current tab, filled in by the Build*Panel methods. Each stays null
    /// until the tab is built, which is what the null checks in Refresh, SyncFromDefaults and the
    /// Set* methods rely on.
    /// </summary>
    private static RibbonMenuButton? serviceMenu;
    private static RibbonMenuButton? shapeMenu;
    private static RibbonMenuButton? sideBranchMenu;
    private static RibbonMenuButton? reducerMenu;
    private static RibbonButton? splitBranchButton;
    /// <summary>
    /// The three dimension boxes hold text in input units. TryRead converts their text to drawing
    /// values, and SetTextValue converts drawing values back to text.
    /// </summary>
    private static RibbonTextBox? circularDiameterBox;
    private static RibbonTextBox? rectangularWidthBox;
    private static RibbonTextBox? rectangularHeightBox;
    /// <summary>
    /// The connections toggle starts unchecked. It is changed only through SetConnectionsVisible,
    /// not by reading any default.
    /// </summary>
    private static RibbonToggleButton? connectionsButton;

    public static void Create()
    {
        // A class handler fires for every WPF TextBox in the process when it loads.
        // OnDimensionTextBoxLoaded filters those down to the ribbon's dimension boxes, so a box
        // that is recreated later, for example when a panel is redrawn, gets its unit suffix again
        // without waiting for a styling pass.
        if (!dimensionLoadedHandlerRegistered)
        {
            EventManager.RegisterClassHandler(
                typeof(System.Windows.Controls.TextBox),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnDimensionTextBoxLoaded));
            dimensionLoadedHandlerRegistered = true;
        }

        // Before AutoCAD has created its ribbon, ComponentManager.Ribbon is not a RibbonControl.
        // In that case the method subscribes for the first initialized item and returns;
        // OnRibbonItemInitialized then calls Create again.
        if (ComponentManager.Ribbon is not RibbonControl ribbon)
        {
            if (!waitingForRibbon)
            {
                waitingForRibbon = true;
                ComponentManager.ItemInitialized += OnRibbonItemInitialized;
            }
            return;
        }

        // If the tab already exists, nothing is rebuilt and only a styling pass is queued. This
        // makes Create idempotent, which matters because Activate and RefreshRibbon both call it.
        foreach (RibbonTab existing in ribbon.Tabs)
        {
            if (existing.Id != TabId) continue;
            ScheduleRibbonStyling();
            return;
        }

        // Panel order here is the left-to-right order on the tab. Each Build*Panel call also
        // assigns the static control fields that belong to its panel.
        RibbonTab tab = new RibbonTab { Id = TabId, Title = "welriNex" };
        tab.Panels.Add(Panel("Duct", BuildDuctPanel()));
        tab.Panels.Add(Panel("Dimensions", BuildDimensionsPanel()));
        tab.Panels.Add(Panel("Fittings", BuildFittingsPanel()));
        tab.Panels.Add(Panel("Components", BuildComponentsPanel()));
        tab.Panels.Add(Panel("Draw", BuildDrawPanel()));
        tab.Panels.Add(Panel("Edit", BuildEditPanel()));
        tab.Panels.Add(Panel("Annotate", BuildAnnotatePanel()));
        tab.Panels.Add(Panel("Reports", BuildReportsPanel()));
        tab.Panels.Add(Panel("Settings", BuildSettingsPanel()));
        tab.Panels.Add(Panel("Tools", BuildToolsPanel()));
        ribbon.Tabs.Add(tab);
        // Styling is queued only after the tab has been added. The WPF visuals of the new items
        // exist only once the ribbon has laid them out.
        ScheduleRibbonStyling();
    }

    public static void Refresh()
    {
        // As in SyncFromDefaults: with no tab built (no ribbon) the WPF members below are not reached.
        if (serviceMenu is null) return;
        // A full rebuild makes the Duct Layer menu items match CurrentDuctLayers at that moment.
        // SyncFromDefaults, by contrast, only rewrites texts, icons and box values on the controls
        // that already exist.
        RefreshRibbon();
    }

    private static void RefreshRibbon()
    {
        if (ComponentManager.Ribbon is not RibbonControl ribbon) return;
        // The loop runs from the end so that RemoveAt does not shift the index of tabs that have
        // not been checked yet. It removes every tab carrying TabId.
        for (int i = ribbon.Tabs.Count - 1; i >= 0; i--)
        {
            if (ribbon.Tabs[i].Id == TabId) ribbon.Tabs.RemoveAt(i);
        }

        // The fields are cleared so that Create cannot find stale controls. Create then rebuilds
        // the tab, because no tab with TabId is left, and reassigns the fields.
        serviceMenu = null;
        shapeMenu = null;
        sideBranchMenu = null;
        reducerMenu = null;
        splitBranchButton = null;
        circularDiameterBox = null;
        rectangularWidthBox = null;
        rectangularHeightBox = null;
        Create();
        // Activate calls Create a second time. That call finds the new tab, only queues styling,
        // and then makes the tab the active one.
        Activate();
    }

    public static void SyncFromDefaults()
    {
        // Create builds the tab's controls together; before that (no ribbon) there is nothing to
        // sync, and the WPF members below are not reached.
        if (serviceMenu is null) return;
        SyncRibbonFromDefaults();
    }

    private static void SyncRibbonFromDefaults()
    {
        RibbonControl? ribbon = ComponentManager.Ribbon;
        // Ribbon controls may only be touched on the ribbon's dispatcher thread. From any other
        // thread the work is re-posted at Send priority, the highest queued priority. The public
        // SyncFromDefaults is posted so that its null guard is checked again on the UI thread.
        if (ribbon?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            _ = dispatcher.BeginInvoke(new Action(SyncFromDefaults), DispatcherPriority.Send);
            return;
        }

        if (serviceMenu is not null)
        {
            serviceMenu.Text = ServiceText(DuctDefaults.Service);
            SetRibbonImages(
                serviceMenu,
                LayerIcon(SelectedLayerDefinition(DuctDefaults.Service), StandardIconSize),
                LayerIcon(SelectedLayerDefinition(DuctDefaults.Service), LargeIconSize));
        }

        if (shapeMenu is not null)
        {
            shapeMenu.Text = ShapeText(DuctDefaults.Shape);
            SetRibbonImages(shapeMenu, ShapeIcon(DuctDefaults.Shape));
        }

        if (sideBranchMenu is not null)
        {
            sideBranchMenu.Text = SideBranchText(CurrentSideBranchType());
            SetRibbonImages(sideBranchMenu, BranchIcon(CurrentSideBranchType()));
        }

        if (reducerMenu is not null)
        {
            reducerMenu.Text = ReducerText(DuctDefaults.ReducerType);
            SetRibbonImages(reducerMenu, ReducerIcon(DuctDefaults.ReducerType));
        }

        if (splitBranchButton is not null)
        {
            // The split-branch button follows the default shape: Circular shows "T Branch" with
            // the Tee icon, and every other shape shows "Y Branch" with the Ypsilon icon. Both
            // labels run 2DYPSILON.
            splitBranchButton.Text = DuctDefaults.Shape == DuctShape.Circular ? "T Branch" : "Y Branch";
            SetRibbonImages(splitBranchButton, DuctDefaults.Shape == DuctShape.Circular
                ? RibbonIcon.Tee
                : RibbonIcon.Ypsilon);
        }

        SetTextValue(circularDiameterBox, DuctDefaults.CircularDiameter);
        SetTextValue(rectangularWidthBox, DuctDefaults.RectangularWidth);
        SetTextValue(rectangularHeightBox, DuctDefaults.RectangularHeight);
        // New text values can replace the text box visuals, so the colors and suffix are applied
        // again after layout.
        ScheduleRibbonStyling();
    }

    /// <summary>
    /// Create runs first, so asking for the tab also builds it when needed. If the ribbon does not
    /// exist yet, the return leaves activation undone, and the deferred Create does not activate
    /// the tab.
    /// </summary>
    public static void Activate()
    {
        Create();
        if (ComponentManager.Ribbon is not RibbonControl ribbon) return;
        foreach (RibbonTab tab in ribbon.Tabs)
        {
            if (tab.Id != TabId) continue;
            tab.IsActive = true;
            return;
        }
    }

    private static void OnRibbonItemInitialized(object? sender, RibbonItemEventArgs e)
    {
        // The handler unsubscribes before calling Create, so it runs once per wait. The flag is
        // reset so that a later Create can wait again if needed.
        ComponentManager.ItemInitialized -= OnRibbonItemInitialized;
        waitingForRibbon = false;
        Create();
    }

    /// <summary>
    /// Sets the title on the source rather than on the panel; the ribbon shows the source's title
    /// as the panel caption.
    /// </summary>
    private static RibbonPanel Panel(string title, RibbonPanelSource source)
    {
        source.Title = title;
        return new RibbonPanel { Source = source };
    }

    private static RibbonPanelSource BuildDuctPanel()
    {
        RibbonPanelSource source = new RibbonPanelSource();
        IReadOnlyList<DuctLayerDefinition> ductLayers = CurrentDuctLayers();
        // The service name is normalized before lookup and display, so the button text and the
        // icon lookup use the same form that SetService stores.
        string currentServiceName = DuctLayerStyle.NormalizeName(DuctDefaults.Service);
        DuctLayerDefinition selectedLayer = SelectedLayerDefinition(currentServiceName);
        serviceMenu = MenuButton(ServiceText(currentServiceName), RibbonItemSize.Large, 96,
            LayerIcon(selectedLayer, StandardIconSize), LayerIcon(selectedLayer, LargeIconSize));
        serviceMenu.Width = 96;
        serviceMenu.AllowOrientation = false;
        serviceMenu.Orientation = System.Windows.Controls.Orientation.Vertical;
        foreach (DuctLayerDefinition layer in ductLayers)
        {
            // Each layer's name is copied into a local so that the menu item's closure selects
            // that specific layer when clicked.
            string layerName = layer.Name;
            AddLayerMenuItem(serviceMenu, layer, () =>
            {
                SetService(layerName);
            });
        }

        AddSeparator(serviceMenu);
        // Below the layer list and a separator line, this item opens layer management through the
        // usual command path. Because SendCommand always cancels for 2DDUCTLAYERS, any running
        // command is cancelled first.
        AddCommandMenuItem(serviceMenu, "Manage Layers", "2DDUCTLAYERS", RibbonIcon.Manage);

        // Both large menus are fixed at 96 wide in vertical orientation, so the two-line "Duct
        // Layer\nname" and "Shape\nshape" labels sit under the icon.
        shapeMenu = MenuButton(ShapeText(DuctDefaults.Shape), RibbonItemSize.Large, 96,
            Icon(ShapeIcon(DuctDefaults.Shape), StandardIconSize), Icon(ShapeIcon(DuctDefaults.Shape), LargeIconSize));
        shapeMenu.Width = 96;
        shapeMenu.AllowOrientation = false;
        shapeMenu.Orientation = System.Windows.Controls.Orientation.Vertical;
        AddMenuItem(shapeMenu, "Rectangular", () => SetShape(DuctShape.Rectangular), RibbonIcon.Rectangular);
        AddMenuItem(shapeMenu, "Circular", () => SetShape(DuctShape.Circular), RibbonIcon.Circular);
        AddMenuItem(shapeMenu, "Flexible", () => SetShape(DuctShape.Flexible), RibbonIcon.Flexible);

        // Placing both large menus in one row panel keeps them side by side within the Duct panel.
        RibbonRowPanel typeRows = new RibbonRowPanel();
        typeRows.Items.Add(serviceMenu);
        typeRows.Items.Add(shapeMenu);

        source.Items.Add(typeRows);
        return source;
    }

    private static RibbonPanelSource BuildDimensionsPanel()
    {
        RibbonPanelSource source = new RibbonPanelSource();
        // The boxes start from the current defaults. Keeping them in fields lets ApplyValues read
        // them and lets SetTextValue update them later without a rebuild.
        circularDiameterBox = TextBox("Diameter", DuctDefaults.CircularDiameter);
        rectangularWidthBox = TextBox("Width", DuctDefaults.RectangularWidth);
        rectangularHeightBox = TextBox("Height", DuctDefaults.RectangularHeight);

        RibbonRowPanel rows = DimensionStack(
            ("Diameter", circularDiameterBox),
            ("Width", rectangularWidthBox),
            ("Height", rectangularHeightBox));

        source.Items.Add(rows);
        // A spacer of at least 8 units keeps the text boxes from touching the panel's right edge.
        source.Items.Add(new RibbonSeparator
        {
            SeparatorStyle = RibbonSeparatorStyle.Spacer,
            MinWidth = 8
        });
        return source;
    }

    /// <summary>
    /// A single large icon-only button. Clicking it commits any typed dimensions through
    /// ApplyValues and then sends 2DROUTE.
    /// </summary>
    private static RibbonPanelSource BuildDrawPanel()
    {
        RibbonPanelSource source = new RibbonPanelSource();
        RibbonButton draw = CommandButton("Draw", "2DROUTE", RibbonItemSize.Large, RibbonIcon.Draw, showText: false);
        source.Items.Add(draw);

        return source;
    }

    private static RibbonPanelSource BuildEditPanel()
    {
        RibbonPanelSource source = new RibbonPanelSource();

        source.Items.Add(Stack(
            CommandButton("Slice", "2DSLICE", RibbonItemSize.Standard, RibbonIcon.Slice, showText: true),
            CommandButton("Component Edit", "2DEDITCOMPONENT", RibbonItemSize.Standard, RibbonIcon.ComponentEdit, showText: true),
            CommandButton("Delete", "2DDELETEDOWNSTREAM", RibbonItemSize.Standard, RibbonIcon.Delete, showText: true)));
        // A panel break puts the items after it into the panel's overflow section, so Duct Resize
        // is reached through the panel's expander.
        source.Items.Add(new RibbonPanelBreak());
        source.Items.Add(Stack(
            CommandButton("Duct Resize", "2DRESIZEDUCT", RibbonItemSize.Standard, RibbonIcon.Resize, showText: true)));

        return source;
    }

    private static RibbonPanelSource BuildFittingsPanel()
    {
        RibbonPanelSource source = new RibbonPanelSource();

        // The side-branch menu only offers Tee and Neck (Saddle). CurrentSideBranchType maps every
        // other stored type to Tee so that the label and icon always match one of these two items.
        sideBranchMenu = MenuButton(SideBranchText(CurrentSideBranchType()), RibbonItemSize.Standard, 136,
            Icon(BranchIcon(CurrentSideBranchType()), StandardIconSize),
            Icon(BranchIcon(CurrentSideBranchType()), LargeIconSize));
        ConfigureFittingMenu(sideBranchMenu);
        // The fitting tag goes on both the menu button and its items. The items are matched in the
        // drop-down popup and the button in the ribbon itself.
        sideBranchMenu.Tag = FittingsControlTag;
        AddMenuItem(sideBranchMenu, "Tee Branch", () => SetBranchType(DuctBranchType.Tee), RibbonIcon.Tee, FittingsControlTag);
        AddMenuItem(sideBranchMenu, "Neck Branch", () => SetBranchType(DuctBranchType.Saddle), RibbonIcon.Saddle, FittingsControlTag);

        RibbonIcon currentReducerIcon = ReducerIcon(DuctDefaults.ReducerType);
        reducerMenu = MenuButton(ReducerText(DuctDefaults.ReducerType), RibbonItemSize.Standard, 136,
            Icon(currentReducerIcon, StandardIconSize),
            Icon(currentReducerIcon, LargeIconSize));
        ConfigureFittingMenu(reducerMenu);
        reducerMenu.Tag = FittingsControlTag;
        AddMenuItem(reducerMenu, "Symmetric", () => SetReducerType(DuctReducerType.Symmetric), RibbonIcon.Reducer, FittingsControlTag);
        AddMenuItem(reducerMenu, "Asymmetric Left", () => SetReducerType(DuctReducerType.AsymmetricLeft), RibbonIcon.ReducerLeft, FittingsControlTag);
        AddMenuItem(reducerMenu, "Asymmetric Right", () => SetReducerType(DuctReducerType.AsymmetricRight), RibbonIcon.ReducerRight, FittingsControlTag);

        // The initial label and icon come from the default shape, as in SetShape and
        // SyncRibbonFromDefaults. All three places must agree so the button looks the same however
        // it was last updated.
        splitBranchButton = CommandButton(
            DuctDefaults.Shape == DuctShape.Circular ? "T Branch" : "Y Branch",
            "2DYPSILON",
            RibbonItemSize.Standard,
            DuctDefaults.Shape == DuctShape.Circular
                ? RibbonIcon.Tee
                : RibbonIcon.Ypsilon,
            showText: true);
        splitBranchButton.Tag = FittingsControlTag;
        RibbonButton lBranch = CommandButton("L Branch", "2DLBRANCH", RibbonItemSize.Standard, RibbonIcon.LBranch, showText: true);
        lBranch.Tag = FittingsControlTag;
        source.Items.Add(Stack(sideBranchMenu, splitBranchButton, lBranch));
        source.Items.Add(new RibbonPanelBreak());
        source.Items.Add(Stack(reducerMenu));
        // The dialog launcher is the small corner button of the panel. It sends 2DFITTINGSETTINGS
        // without calling ApplyValues first.
        source.DialogLauncher = SettingsLauncher("Fitting Settings", "Set bend ratios and neck length.",
            "2DFITTINGSETTINGS");

        return source;
    }

    /// <summary>
    /// Orientation is fixed to horizontal so the icon sits beside the text in the standard-size
    /// row. The row's tag-based left alignment depends on that layout.
    /// </summary>
    private static void ConfigureFittingMenu(RibbonMenuButton menu)
    {
        menu.AllowOrientation = false;
        menu.Orientation = System.Windows.Controls.Orientation.Horizontal;
        // The drop-down items exist as visuals only after the popup opens, so styling is queued on
        // each opening rather than done once.
        menu.DropDownOpened += (_, _) => ScheduleFittingPopupStyling();
    }

    /// <summary>
    /// The large Components button is icon-only with a minimum width of 48. Its launcher opens the
    /// component settings.
    /// </summary>
    private static RibbonPanelSource BuildComponentsPanel()
    {
        RibbonPanelSource source = new RibbonPanelSource();
        RibbonButton components = CommandButton("Components", "2DCOMPONENTS", RibbonItemSize.Large, RibbonIcon.Components,
            minWidth: 48, showText: false);
        source.Items.Add(components);
        source.DialogLauncher = SettingsLauncher("Component Settings", "Set one global color for all components.",
            "2DCOMPONENTSETTINGS");
        return source;
    }

    /// <summary>
    /// Three row stacks sit side by side: the label commands, the flow/legend/clean group, and a
    /// one-item stack for the connections toggle. The Clean Labels menu runs one of four cleanup
    /// commands.
    /// </summary>
    private static RibbonPanelSource BuildAnnotatePanel()
    {
        RibbonPanelSource source = new RibbonPanelSource();

        RibbonMenuButton clean = MenuButton("Clean Labels", RibbonItemSize.Standard, 118,
            Icon(RibbonIcon.Clean, StandardIconSize), Icon(RibbonIcon.Clean, LargeIconSize));
        AddCommandMenuItem(clean, "Duct Labels", "2DCLEANDUCTLABELS", RibbonIcon.Label);
        AddCommandMenuItem(clean, "Component Labels", "2DCLEANCOMPONENTLABELS", RibbonIcon.Components);
        AddCommandMenuItem(clean, "Flow Data Labels", "2DCLEANFLOWLABELS", RibbonIcon.FlowData);
        AddCommandMenuItem(clean, "Clean All", "2DCLEANALLLABELS", RibbonIcon.Clean);

        RibbonButton labelDuct = CommandButton("Label Duct", "2DLABELDUCT", RibbonItemSize.Standard, RibbonIcon.Label, showText: true);
        RibbonButton labelComponent = CommandButton("Label Component", "2DLABELCOMPONENT", RibbonItemSize.Standard, RibbonIcon.Label, showText: true);
        RibbonButton labelAll = CommandButton("Label All", "2DLABELALL", RibbonItemSize.Standard, RibbonIcon.LabelAll, showText: true);
        RibbonButton labelFlow = CommandButton("Label Flow Data", "2DLABELFLOWDATA", RibbonItemSize.Standard, RibbonIcon.FlowData, showText: true);
        RibbonButton legend = CommandButton("Legend", "2DCOMPONENTLEGEND", RibbonItemSize.Standard, RibbonIcon.Legend, showText: true);
        source.Items.Add(Stack(labelDuct, labelComponent, labelAll));
        source.Items.Add(Stack(labelFlow, legend, clean));
        // The toggle is assigned to the static field inside the call, so SetConnectionsVisible can
        // reflect state later. Clicking it sends 2DTOGGLECONNS, and WPF flips IsChecked locally.
        source.Items.Add(Stack(connectionsButton = ToggleButton("Connections", "2DTOGGLECONNS", RibbonIcon.Connectors, false)));
        source.DialogLauncher = SettingsLauncher("Annotation Settings", "Set one font and text height for duct and component annotations.",
            "2DANNOTATIONSETTINGS");
        return source;
    }

    /// <summary>
    /// The three report and selection commands are stacked vertically in one column.
    /// </summary>
    private static RibbonPanelSource BuildReportsPanel()
    {
        RibbonPanelSource source = new RibbonPanelSource();
        RibbonButton info = CommandButton("Duct Info", "2DDUCTINFO", RibbonItemSize.Standard, RibbonIcon.Info, showText: true);
        RibbonButton excel = CommandButton("BOQ Export Excel", "2DBOQXLSX", RibbonItemSize.Standard, RibbonIcon.Excel, showText: true);
        RibbonButton select = CommandButton("Duct Select", "2DSELECTDUCTS", RibbonItemSize.Standard, RibbonIcon.Select, showText: true);
        source.Items.Add(Stack(info, excel, select));
        return source;
    }

    /// <summary>
    /// Update, license and help commands share one three-row stack.
    /// </summary>
    private static RibbonPanelSource BuildToolsPanel()
    {
        RibbonPanelSource source = new RibbonPanelSource();
        RibbonButton checkForUpdates = CommandButton(
            "Check for Updates",
            "2DCHECKUPDATE",
            RibbonItemSize.Standard,
            RibbonIcon.Update,
            showText: true);
        RibbonButton license = CommandButton(
            "License",
            "2DLICENSE",
            RibbonItemSize.Standard,
            RibbonIcon.License,
            showText: true);
        RibbonButton help = CommandButton(
            "Help",
            "2DHELP",
            RibbonItemSize.Standard,
            RibbonIcon.Help,
            showText: true);
        source.Items.Add(Stack(
            checkForUpdates,
            license,
            help));
        return source;
    }

    /// <summary>
    /// A single large icon-only Settings button that sends 2DSETTINGS.
    /// </summary>
    private static RibbonPanelSource BuildSettingsPanel()
    {
        RibbonPanelSource source = new RibbonPanelSource();
        source.Items.Add(CommandButton("Settings", "2DSETTINGS", RibbonItemSize.Large, RibbonIcon.Settings, showText: false));
        return source;
    }

    private static RibbonMenuButton MenuButton(string text, RibbonItemSize size, double minWidth, ImageSource image, ImageSource largeImage)
    {
        // IsSplit is false, so a click anywhere opens the drop-down. IsSynchronizedWithCurrentItem
        // is false, so choosing an item leaves the button's text and image alone; the selection
        // handlers set those explicitly.
        return new RibbonMenuButton
        {
            Text = text,
            ShowText = true,
            ShowImage = true,
            Image = image,
            LargeImage = largeImage,
            Size = size,
            MinWidth = minWidth,
            IsSplit = false,
            IsSynchronizedWithCurrentItem = false
        };
    }

    /// <summary>
    /// The optional tag lets fitting items be matched by StyleDimensionVisuals inside their popup.
    /// Items added without a tag keep default alignment.
    /// </summary>
    private static void AddMenuItem(RibbonMenuButton menu, string text, Action action, RibbonIcon icon, object? tag = null)
    {
        RibbonMenuItem item = new RibbonMenuItem
        {
            Text = text,
            ShowText = true,
            ShowImage = true,
            Image = Icon(icon, MenuIconSize),
            Tag = tag,
            CommandHandler = new RibbonCommandHandler(_ => action())
        };
        menu.Items.Add(item);
    }

    /// <summary>
    /// Layer items show the layer's own color swatch at menu size instead of a RibbonIcon.
    /// </summary>
    private static void AddLayerMenuItem(RibbonMenuButton menu, DuctLayerDefinition layer, Action action)
    {
        RibbonMenuItem item = new RibbonMenuItem
        {
            Text = layer.Name,
            ShowText = true,
            ShowImage = true,
            Image = LayerIcon(layer, MenuIconSize),
            CommandHandler = new RibbonCommandHandler(_ => action())
        };
        menu.Items.Add(item);
    }

    private static void AddCommandMenuItem(RibbonMenuButton menu, string text, string command, RibbonIcon icon)
    {
        RibbonMenuItem item = new RibbonMenuItem
        {
            Text = text,
            ShowText = true,
            ShowImage = true,
            Image = Icon(icon, MenuIconSize),
            CommandHandler = new RibbonCommandHandler(_ =>
            {
                // Typed dimension values are committed before the command is sent, so a value the
                // user edited but never confirmed is still used by the command.
                ApplyValues();
                SendCommand(command);
            })
        };
        menu.Items.Add(item);
    }

    private static void AddSeparator(RibbonMenuButton menu)
    {
        menu.Items.Add(new RibbonSeparator { SeparatorStyle = RibbonSeparatorStyle.Line });
    }

    private static RibbonTextBox TextBox(string label, double value)
    {
        // The box shows the value in input units, formatted invariantly with up to four decimals;
        // for example, 250.5 shows as "250.5" and 1/3 as "0.3333". Its command handler receives
        // the row label, which ApplyDimension uses as the field key ("Width", "Height", otherwise
        // diameter).
        return new RibbonTextBox
        {
            Text = label,
            ShowText = false,
            TextValue = DrawingUnitConverter.ToInput(value).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
            ResizableBoxWidth = 78,
            MinWidth = 78,
            Width = 78,
            AcceptTextOnLostFocus = true,
            InvokesCommand = true,
            Tag = DimensionControlTag,
            CommandHandler = new RibbonCommandHandler(_ => ApplyDimension(label))
        };
    }

    /// <summary>
    /// Every command button shows its text as a tooltip, even when showText is false for icon-only
    /// large buttons. Every button commits the dimension boxes before sending its command.
    /// </summary>
    private static RibbonButton CommandButton(string text, string command, RibbonItemSize size, RibbonIcon icon,
        double minWidth = 0, bool showText = true)
    {
        return new RibbonButton
        {
            Text = text,
            ToolTip = text,
            ShowText = showText,
            ShowImage = true,
            Image = Icon(icon, StandardIconSize),
            LargeImage = Icon(icon, LargeIconSize),
            Size = size,
            MinWidth = minWidth,
            CommandHandler = new RibbonCommandHandler(_ =>
            {
                ApplyValues();
                SendCommand(command);
            })
        };
    }

    /// <summary>
    /// Behaves like CommandButton, but WPF keeps the checked state. The initial state comes from
    /// the caller.
    /// </summary>
    private static RibbonToggleButton ToggleButton(string text, string command, RibbonIcon icon, bool isChecked)
    {
        return new RibbonToggleButton
        {
            Text = text,
            ToolTip = text,
            ShowText = true,
            ShowImage = true,
            Image = Icon(icon, StandardIconSize),
            LargeImage = Icon(icon, LargeIconSize),
            Size = RibbonItemSize.Standard,
            IsChecked = isChecked,
            CommandHandler = new RibbonCommandHandler(_ =>
            {
                ApplyValues();
                SendCommand(command);
            })
        };
    }

    /// <summary>
    /// Tries to build the ribbon's native dialog launcher, a type not exposed publicly, through
    /// reflection. If the type is missing, its construction throws, or the result is not a
    /// RibbonCommandItem, a plain command item with a drawn launcher icon is returned instead. Both
    /// variants share the same handler.
    /// </summary>
    private static RibbonCommandItem SettingsLauncher(string text, string description, string command)
    {
        RibbonCommandHandler handler = new RibbonCommandHandler(_ => SendCommand(command));
        try
        {
            // An already loaded AcWindows assembly is preferred, and Assembly.Load is used only
            // when none is found. The type lookup passes throwOnError false, so a missing type
            // yields null rather than an exception.
            Type? launcherType = (AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(assembly => string.Equals(assembly.GetName().Name, "AcWindows", StringComparison.OrdinalIgnoreCase))
                ?? System.Reflection.Assembly.Load("AcWindows"))
                .GetType("Autodesk.AutoCAD.Ribbon.DialogLauncher", throwOnError: false);
            // The non-public instance constructor is called with the handler, a null second
            // argument and the command string. A result of any other type falls through to the
            // fallback below.
            if (launcherType is not null
                && Activator.CreateInstance(
                    launcherType,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                    null,
                    [handler, null, command],
                    null) is RibbonCommandItem launcher)
            {
                launcher.Text = text;
                launcher.Description = description;
                launcher.ToolTip = text;
                return launcher;
            }
        }
        catch
        {
            // The visible launcher button fallback below keeps the panel usable.
        }

        return new RibbonCommandItem
        {
            Text = text,
            Description = description,
            ShowText = false,
            ShowImage = true,
            Image = Icon(RibbonIcon.DialogLauncher, MenuIconSize),
            LargeImage = Icon(RibbonIcon.DialogLauncher, LargeIconSize),
            CommandHandler = handler
        };
    }

    private static RibbonButton ActionButton(string text, Action action)
    {
        return new RibbonButton
        {
            Text = text,
            ShowText = true,
            ShowImage = true,
            Image = Icon(RibbonIcon.Draw, StandardIconSize),
            CommandHandler = new RibbonCommandHandler(_ => action())
        };
    }

    /// <summary>
    /// Interleaves row breaks between items but not after the last, so three items become five
    /// entries (item, break, item, break, item), each item on its own row.
    /// </summary>
    private static RibbonRowPanel Stack(params RibbonItem[] items)
    {
        RibbonRowPanel panel = new RibbonRowPanel();
        for (int i = 0; i < items.Length; i++)
        {
            panel.Items.Add(items[i]);
            if (i < items.Length - 1)
            {
                panel.Items.Add(new RibbonRowBreak());
            }
        }
        return panel;
    }

    /// <summary>
    /// Each row is a fixed 66-wide label followed by its box, both tagged for styling. Three rows
    /// produce eight entries: three labels, three boxes and two breaks.
    /// </summary>
    private static RibbonRowPanel DimensionStack(params (string Label, RibbonTextBox TextBox)[] rows)
    {
        RibbonRowPanel panel = new RibbonRowPanel();
        for (int i = 0; i < rows.Length; i++)
        {
            panel.Items.Add(new RibbonLabel
            {
                Text = rows[i].Label,
                ShowText = true,
                MinWidth = 66,
                Width = 66,
                Tag = DimensionControlTag
            });
            panel.Items.Add(rows[i].TextBox);
            if (i < rows.Length - 1)
            {
                panel.Items.Add(new RibbonRowBreak());
            }
        }

        return panel;
    }

    private static void SetService(string service)
    {
        string normalizedService = DuctLayerStyle.NormalizeName(service);
        // The match ignores case. A hit stores the definition's own spelling and preview color
        // index; a name not in the list is stored normalized, with the color index that
        // DuctLayerStyle derives from it.
        DuctLayerDefinition? selectedLayer = CurrentDuctLayers()
            .FirstOrDefault(layer => string.Equals(layer.Name, normalizedService, StringComparison.OrdinalIgnoreCase));
        if (selectedLayer is not null)
        {
            DuctDefaults.Service = selectedLayer.Name;
            DuctDefaults.ServiceColorIndex = DuctLayerStyle.PreviewColorIndex(selectedLayer);
        }
        else
        {
            DuctDefaults.Service = normalizedService;
            DuctDefaults.ServiceColorIndex = DuctLayerStyle.ColorIndex(normalizedService);
        }

        // The button text and icon are updated before saving, so the ribbon reflects the choice
        // even when there is no active document to save into.
        if (serviceMenu is not null)
        {
            serviceMenu.Text = ServiceText(DuctDefaults.Service);
            SetRibbonImages(
                serviceMenu,
                LayerIcon(SelectedLayerDefinition(DuctDefaults.Service), StandardIconSize),
                LayerIcon(SelectedLayerDefinition(DuctDefaults.Service), LargeIconSize));
        }
        SaveDefaults();

        Document? document = Acad.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        // The new service is also applied to whatever the active document has pre-selected. On
        // failure only a non-blank message is printed; on success the screen is refreshed and a
        // count is reported only when at least one element changed.
        if (!SelectionServiceUpdater.TryApplyToImpliedSelection(
                document, DuctDefaults.Service, out int updated, out string? message))
        {
            if (!string.IsNullOrWhiteSpace(message))
                CadConsole.WriteLine(message);
            return;
        }

        if (updated > 0)
        {
            document.Editor.UpdateScreen();
            CadConsole.WriteLine(
                $"Updated {updated} connected welriNex element(s) to {DuctLayerStyle.LayerName(DuctDefaults.Service)}.");
        }
    }

    /// <summary>
    /// The split-branch button changes with the shape because circular ducts get a T label and icon
    /// while other shapes get Y, matching the logic in the build and sync paths.
    /// </summary>
    private static void SetShape(DuctShape shape)
    {
        DuctDefaults.Shape = shape;
        if (shapeMenu is not null)
        {
            shapeMenu.Text = ShapeText(shape);
            SetRibbonImages(shapeMenu, ShapeIcon(shape));
        }
        if (splitBranchButton is not null)
        {
            splitBranchButton.Text = shape == DuctShape.Circular ? "T Branch" : "Y Branch";
            SetRibbonImages(splitBranchButton, shape == DuctShape.Circular ? RibbonIcon.Tee : RibbonIcon.Ypsilon);
        }
        SaveDefaults();
    }

    private static void SetBranchType(DuctBranchType branchType)
    {
        // Wye is folded into Tee because the side-branch menu only has Tee and Saddle entries.
        // CurrentSideBranchType applies the same mapping when reading the default back.
        if (branchType == DuctBranchType.Wye) branchType = DuctBranchType.Tee;
        DuctDefaults.BranchType = branchType;
        if (sideBranchMenu is not null)
        {
            sideBranchMenu.Text = SideBranchText(branchType);
            SetRibbonImages(sideBranchMenu, BranchIcon(branchType));
        }
    }

    private static void SetReducerType(DuctReducerType reducerType)
    {
        // The reducer type drives both the two-line "Transition" label and one of three icons; any
        // value other than the two asymmetric ones shows as Symmetric.
        DuctDefaults.ReducerType = reducerType;
        if (reducerMenu is not null)
        {
            reducerMenu.Text = ReducerText(reducerType);
            SetRibbonImages(reducerMenu, ReducerIcon(reducerType));
        }
        SaveDefaults();
    }

    private static void ApplyValues()
    {
        // Each box is read on its own, so only parseable, positive values overwrite their default
        // and an invalid box keeps the previous value. The defaults are saved in any case.
        if (TryRead(circularDiameterBox, out double diameter)) DuctDefaults.CircularDiameter = diameter;
        if (TryRead(rectangularWidthBox, out double width)) DuctDefaults.RectangularWidth = width;
        if (TryRead(rectangularHeightBox, out double height)) DuctDefaults.RectangularHeight = height;
        SaveDefaults();
    }

    /// <summary>Show the selected duct dimensions without changing defaults used for new ducts.</summary>
    public static void ShowSelectedDimensions(Metadata.DuctMetadata metadata)
    {
        // Rectangular ducts fill width and height. Every other shape fills only the diameter box.
        // The other boxes keep whatever they showed before.
        if (metadata.Shape == DuctShape.Rectangular)
        {
            SetTextValue(rectangularWidthBox, metadata.Width);
            SetTextValue(rectangularHeightBox, metadata.Height);
            return;
        }

        SetTextValue(circularDiameterBox, metadata.Diameter);
    }

    /// <summary>Restore the active duct-drawing defaults after selection changes.</summary>
    internal static void ShowDefaultDimensions()
    {
        // Writes the stored defaults back into all three boxes, undoing what
        // ShowSelectedDimensions displayed.
        SetTextValue(circularDiameterBox, DuctDefaults.CircularDiameter);
        SetTextValue(rectangularWidthBox, DuctDefaults.RectangularWidth);
        SetTextValue(rectangularHeightBox, DuctDefaults.RectangularHeight);
    }

    private static void ApplyDimension(string field)
    {
        // The label passed from TextBox selects the box: "Width" and "Height" map to their boxes,
        // and any other label, "Diameter" included, maps to the diameter box.
        RibbonTextBox? textBox = field == "Width" ? rectangularWidthBox
            : field == "Height" ? rectangularHeightBox
            : circularDiameterBox;
        // TryRead already rejects unparseable and non-positive input. Invariant parsing still
        // accepts text such as "Infinity", and a converted value may not be finite, so NaN and
        // infinities are rejected here as well.
        if (!TryRead(textBox, out double value) || double.IsNaN(value) || double.IsInfinity(value)) return;
        // When QueueRibbonEdit does not take the edit, the value becomes a default instead.
        // Drawing is then started only if no command is running, and focus goes back to the
        // drawing.
        if (!DuctDimensionCommands.QueueRibbonEdit(field, value))
        {
            ApplyValues();
            Document? document = Acad.DocumentManager.MdiActiveDocument;
            if (document is null || string.IsNullOrEmpty(document.CommandInProgress))
            {
                SendCommand("2DROUTE");
            }
            FocusDrawingView();
        }
    }

    /// <summary>
    /// Entry point for other code to start routing after a dimension edit has been handled; it
    /// sends 2DROUTE, with a cancel prefix, and refocuses the drawing.
    /// </summary>
    internal static void StartDrawAfterDimensionEdit()
    {
        SendCommand("2DROUTE");
        FocusDrawingView();
    }

    private static void FocusDrawingView()
    {
        try
        {
            // Returns keyboard focus from the ribbon text box to the drawing window. Any exception
            // is ignored because the command has already been queued.
            Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
        }
        catch
        {
            // The command submission is the authoritative path; this only returns focus to AutoCAD.
        }
    }

    /// <summary>
    /// Without an active document nothing is persisted. The document lock is taken because ribbon
    /// handlers run outside a command, where writing to the database requires an explicit lock.
    /// </summary>
    private static void SaveDefaults()
    {
        Document? document = Acad.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        using (document.LockDocument())
        {
            DrawingSettingsStore.SaveDefaults(document.Database);
        }
    }

    private static bool TryRead(RibbonTextBox? textBox, out double value)
    {
        value = 0;
        // A decimal comma becomes a point so that "12,5" parses as 12.5. Text that already
        // contains a thousands separator, such as "1,250.5", becomes "1.250.5" and fails. Zero and
        // negative values are refused, as are null boxes or text.
        if (!double.TryParse(textBox?.TextValue?.Replace(',', '.'),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)
            || value <= 0)
        {
            return false;
        }

        // Only a successful read is converted from input units to the stored drawing value; on a
        // false return callers ignore the value.
        value = DrawingUnitConverter.FromInput(value);
        return true;
    }

    private static void SetTextValue(RibbonTextBox? textBox, double value)
    {
        if (textBox is null) return;
        // Uses the same "0.####" invariant format as TextBox, so a value written back looks the
        // same as one shown at build time.
        textBox.TextValue = DrawingUnitConverter.ToInput(value).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static void SendCommand(string command)
    {
        Document? document = Acad.DocumentManager.MdiActiveDocument;
        // For component edit, the current selection is queued for editing before the command
        // string is sent.
        if (command == "2DEDITCOMPONENT") Commands.QueueSelectedComponentForEdit();
        // The listed commands are sent as typed only when a document exists and no command is
        // running. Every other case prefixes two Ctrl+C characters to cancel any running command
        // first; with no active document nothing is sent.
        if (command is "2DBOQXLSX" or "2DCOMPONENTLEGEND" or "2DEDITCOMPONENT" or "2DLABELALL"
            or "2DLABELDUCT" or "2DLABELCOMPONENT" or "2DLABELFLOWDATA"
            or "2DCLEANDUCTLABELS" or "2DCLEANCOMPONENTLABELS" or "2DCLEANFLOWLABELS"
            or "2DCLEANALLLABELS" or "2DRESIZEDUCT"
            && document is not null && string.IsNullOrEmpty(document.CommandInProgress))
        {
            document.SendStringToExecute(command + "\n", true, false, false);
        }
        else
        {
            document?.SendStringToExecute("\x03\x03" + command + "\n", true, false, false);
        }
    }

    /// <summary>
    /// Lets command code keep the toggle's checked state matching the actual connection display.
    /// </summary>
    public static void SetConnectionsVisible(bool visible)
    {
        if (connectionsButton is not null) connectionsButton.IsChecked = visible;
    }

    /// <summary>
    /// The labels are two lines, a caption over the value, so the large buttons show the current
    /// choice under a fixed heading.
    /// </summary>
    private static string ServiceText(string service) => "Duct Layer\n" + DuctLayerStyle.NormalizeName(service);
    private static string ShapeText(DuctShape shape) => $"Shape\n{shape}";
    /// <summary>
    /// Any stored branch type other than Saddle is shown as Tee.
    /// </summary>
    private static DuctBranchType CurrentSideBranchType()
    {
        return DuctDefaults.BranchType == DuctBranchType.Saddle
            ? DuctBranchType.Saddle
            : DuctBranchType.Tee;
    }

    private static string SideBranchText(DuctBranchType branchType) =>
        branchType == DuctBranchType.Saddle ? "Neck Branch" : "Tee Branch";

    private static string ReducerText(DuctReducerType reducerType) => reducerType switch
    {
        DuctReducerType.AsymmetricLeft => "Transition\nAsymmetric Left",
        DuctReducerType.AsymmetricRight => "Transition\nAsymmetric Right",
        _ => "Transition\nSymmetric"
    };

    private static Database CurrentDatabase()
    {
        return Acad.DocumentManager.MdiActiveDocument?.Database
            ?? HostApplicationServices.WorkingDatabase;
    }

    /// <summary>
    /// Without an active document the built-in default layer list is used. Otherwise the list is
    /// read from the active database.
    /// </summary>
    private static IReadOnlyList<DuctLayerDefinition> CurrentDuctLayers()
    {
        Document? document = Acad.DocumentManager.MdiActiveDocument;
        return document is null
            ? DuctLayerStyle.DefaultDefinitions
            : DrawingSettingsStore.ReadDuctLayers(document.Database);
    }

    private static DuctLayerDefinition SelectedLayerDefinition(string layerName)
    {
        string normalized = DuctLayerStyle.NormalizeName(layerName);
        // When the name is not among the current layers, a definition is built on the fly from the
        // normalized name and its derived color index. Callers therefore always get a value they
        // can draw a swatch from.
        return CurrentDuctLayers()
            .FirstOrDefault(layer => string.Equals(layer.Name, normalized, StringComparison.OrdinalIgnoreCase))
            ?? new DuctLayerDefinition(normalized, DuctLayerStyle.ColorIndex(normalized));
    }

    /// <summary>
    /// Unknown shapes, like Rectangular, get the rectangle icon.
    /// </summary>
    private static RibbonIcon ShapeIcon(DuctShape shape) => shape switch
    {
        DuctShape.Circular => RibbonIcon.Circular,
        DuctShape.Flexible => RibbonIcon.Flexible,
        _ => RibbonIcon.Rectangular
    };

    private static RibbonIcon BranchIcon(DuctBranchType branchType) =>
        branchType == DuctBranchType.Saddle ? RibbonIcon.Saddle : RibbonIcon.Tee;

    private static RibbonIcon ReducerIcon(DuctReducerType reducerType) => reducerType switch
    {
        DuctReducerType.AsymmetricLeft => RibbonIcon.ReducerLeft,
        DuctReducerType.AsymmetricRight => RibbonIcon.ReducerRight,
        _ => RibbonIcon.Reducer
    };

    /// <summary>
    /// Draws both sizes of the icon. A null button is ignored, so callers can pass fields that may
    /// not be built yet.
    /// </summary>
    private static void SetRibbonImages(RibbonButton? button, RibbonIcon icon)
    {
        if (button is null) return;
        SetRibbonImages(button, Icon(icon, StandardIconSize), Icon(icon, LargeIconSize));
    }

    private static void SetRibbonImages(RibbonButton? button, ImageSource image, ImageSource largeImage)
    {
        if (button is null) return;
        button.ShowImage = true;
        button.Image = image;
        button.LargeImage = largeImage;
    }

    /// <summary>
    /// Draws the layer's color as a filled bar with a light outline, in the same 32-unit space as
    /// the other icons.
    /// </summary>
    private static ImageSource LayerIcon(DuctLayerDefinition layer, double size)
    {
        DrawingGroup group = new DrawingGroup();
        using (DrawingContext context = group.Open())
        {
            // Scaling by size / 32 lets one set of coordinates serve every size; at 16 the 20×12
            // bar at (6,10) becomes 10×6 at (3,5).
            context.PushTransform(new ScaleTransform(size / LargeIconSize, size / LargeIconSize));
            SolidColorBrush fill = Brush(LayerWpfColor(layer));
            context.DrawRectangle(fill, null, new System.Windows.Rect(6, 10, StandardIconSize, 12));
            context.DrawRectangle(null, Pen(232, 236, 241, 1.8), new System.Windows.Rect(6, 10, StandardIconSize, 12));
            context.Pop();
        }

        // Freezing the drawing and the image makes them read-only, so the ribbon can render and
        // share them without tracking changes.
        group.Freeze();
        DrawingImage image = new DrawingImage(group);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Same construction as LayerIcon, but the content comes from DrawIcon.
    /// </summary>
    private static ImageSource Icon(RibbonIcon icon, double size)
    {
        DrawingGroup group = new DrawingGroup();
        using (DrawingContext context = group.Open())
        {
            context.PushTransform(new ScaleTransform(size / LargeIconSize, size / LargeIconSize));
            DrawIcon(context, icon);
            context.Pop();
        }

        group.Freeze();
        DrawingImage image = new DrawingImage(group);
        image.Freeze();
        return image;
    }

    private static void DrawIcon(DrawingContext context, RibbonIcon icon)
    {
        // Three stroke styles are used: light outlines, muted inner lines, and a blue accent.
        Pen strokeLight = Pen(232, 236, 241, 1.8);
        Pen strokeMuted = Pen(145, 156, 168, 1.35);
        Pen accent = Pen(68, 164, 232, 1.8);
        SolidColorBrush whiteFill = Brush(232, 236, 241);
        SolidColorBrush accentFill = Brush(68, 164, 232);

        switch (icon)
        {
            case RibbonIcon.Rectangular:
                context.DrawRectangle(null, strokeLight, new System.Windows.Rect(6, 10, 20, 12));
                break;
            case RibbonIcon.Circular:
                context.DrawEllipse(null, strokeLight, new System.Windows.Point(16, 16), 8, 8);
                break;
            case RibbonIcon.Flexible:
                context.DrawGeometry(null, strokeLight, System.Windows.Media.Geometry.Parse("M 5 10 L 27 10 M 5 22 L 27 22 M 5 10 L 5 22 M 27 10 L 27 22 M 9 10 L 12 22 M 14 10 L 17 22 M 19 10 L 22 22"));
                break;
            case RibbonIcon.Draw:
                context.DrawGeometry(null, strokeLight, System.Windows.Media.Geometry.Parse("M 7 27 L 10 20 L 22 8 L 26 12 L 14 24 Z M 10 20 L 14 24 M 22 8 L 24 6 L 28 10 L 26 12"));
                context.DrawGeometry(accentFill, null, System.Windows.Media.Geometry.Parse("M 7 27 L 10 20 L 14 24 Z"));
                break;
            case RibbonIcon.Slice:
                context.DrawLine(strokeLight, new System.Windows.Point(4, 10), new System.Windows.Point(28, 10));
                context.DrawLine(strokeLight, new System.Windows.Point(4, 22), new System.Windows.Point(28, 22));
                context.DrawLine(accent, new System.Windows.Point(16, 5), new System.Windows.Point(16, 27));
                context.DrawGeometry(null, accent, System.Windows.Media.Geometry.Parse("M 12 7 L 16 3 L 20 7 M 12 25 L 16 29 L 20 25"));
                break;
            case RibbonIcon.ComponentEdit:
                context.DrawRectangle(null, strokeLight, new System.Windows.Rect(5, 6, 15, 15));
                context.DrawLine(strokeMuted, new System.Windows.Point(5, 13.5), new System.Windows.Point(20, 13.5));
                context.DrawLine(strokeMuted, new System.Windows.Point(12.5, 6), new System.Windows.Point(12.5, 21));
                context.DrawGeometry(null, accent, System.Windows.Media.Geometry.Parse("M 15 25 L 18 19 L 25 12 L 29 16 L 22 23 Z M 18 19 L 22 23"));
                break;
            case RibbonIcon.Resize:
                context.DrawRectangle(null, strokeLight, new System.Windows.Rect(8, 10, 16, 12));
                context.DrawLine(accent, new System.Windows.Point(4, 16), new System.Windows.Point(28, 16));
                context.DrawGeometry(null, accent, System.Windows.Media.Geometry.Parse("M 8 12 L 4 16 L 8 20 M 24 12 L 28 16 L 24 20"));
                break;
            case RibbonIcon.Tee:
                context.DrawLine(strokeLight, new System.Windows.Point(5, 12), new System.Windows.Point(27, 12));
                context.DrawLine(strokeLight, new System.Windows.Point(16, 12), new System.Windows.Point(16, 27));
                context.DrawLine(strokeMuted, new System.Windows.Point(5, 20), new System.Windows.Point(27, 20));
                break;
            case RibbonIcon.Saddle:
                context.DrawLine(strokeLight, new System.Windows.Point(4, 20), new System.Windows.Point(28, 20));
                context.DrawGeometry(null, strokeLight, System.Windows.Media.Geometry.Parse("M 12 20 C 12 14 20 14 20 20"));
                context.DrawLine(strokeLight, new System.Windows.Point(12, 20), new System.Windows.Point(12, 9));
                context.DrawLine(strokeLight, new System.Windows.Point(20, 20), new System.Windows.Point(20, 9));
                break;
            case RibbonIcon.Ypsilon:
                context.DrawLine(strokeLight, new System.Windows.Point(5, 16), new System.Windows.Point(15, 16));
                context.DrawLine(strokeLight, new System.Windows.Point(15, 16), new System.Windows.Point(27, 7));
                context.DrawLine(strokeLight, new System.Windows.Point(15, 16), new System.Windows.Point(27, 25));
                break;
            case RibbonIcon.LBranch:
                context.DrawGeometry(null, strokeLight, System.Windows.Media.Geometry.Parse(
                    "M 6 4 L 6 28 M 6 28 " +
                    "C 6 21.096 11.596 15.5 18.5 15.5 " +
                    "L 25 15.5"));
                break;
            case RibbonIcon.Reducer:
                context.DrawGeometry(null, strokeLight, System.Windows.Media.Geometry.Parse("M 5 8 L 18 11 L 28 11 M 5 24 L 18 21 L 28 21 M 5 8 L 5 24 M 28 11 L 28 21"));
                break;
            case RibbonIcon.ReducerLeft:
                context.DrawGeometry(null, strokeLight, System.Windows.Media.Geometry.Parse("M 5 8 L 28 8 M 5 24 L 18 18 L 28 18 M 5 8 L 5 24 M 28 8 L 28 18"));
                break;
            case RibbonIcon.ReducerRight:
                context.DrawGeometry(null, strokeLight, System.Windows.Media.Geometry.Parse("M 5 8 L 18 14 L 28 14 M 5 24 L 28 24 M 5 8 L 5 24 M 28 14 L 28 24"));
                break;
            case RibbonIcon.Components:
                context.DrawRectangle(null, strokeLight, new System.Windows.Rect(6, 4, 20, 9));
                context.DrawLine(strokeMuted, new System.Windows.Point(8, 7), new System.Windows.Point(24, 7));
                context.DrawLine(strokeMuted, new System.Windows.Point(8, 10), new System.Windows.Point(24, 10));
                context.DrawEllipse(null, strokeLight, new System.Windows.Point(9.5, 22.5), 4.5, 4.5);
                context.DrawLine(strokeMuted, new System.Windows.Point(6.3, 19.3), new System.Windows.Point(12.7, 25.7));
                context.DrawLine(strokeMuted, new System.Windows.Point(6.3, 25.7), new System.Windows.Point(12.7, 19.3));
                context.DrawRectangle(null, strokeLight, new System.Windows.Rect(18, 18, 9, 9));
                context.DrawLine(strokeMuted, new System.Windows.Point(18, 18), new System.Windows.Point(27, 27));
                context.DrawEllipse(accentFill, null, new System.Windows.Point(22.5, 22.5), 1.65, 1.65);
                break;
            case RibbonIcon.Label:
                context.DrawGeometry(null, strokeLight, System.Windows.Media.Geometry.Parse("M 7 10 L 22 10 L 27 15 L 22 22 L 7 22 Z"));
                context.DrawEllipse(null, strokeMuted, new System.Windows.Point(12, 16), 1.8, 1.8);
                break;
            case RibbonIcon.LabelAll:
                context.DrawRectangle(null, strokeMuted, new System.Windows.Rect(8, 7, 16, 7));
                context.DrawRectangle(null, strokeLight, new System.Windows.Rect(6, 17, 20, 8));
                break;
            case RibbonIcon.Legend:
                context.DrawRectangle(null, strokeLight, new System.Windows.Rect(7, 7, 18, 18));
                context.DrawLine(strokeMuted, new System.Windows.Point(13, 7), new System.Windows.Point(13, 25));
                context.DrawLine(strokeMuted, new System.Windows.Point(7, 13), new System.Windows.Point(25, 13));
                context.DrawLine(strokeMuted, new System.Windows.Point(7, 19), new System.Windows.Point(25, 19));
                break;
            case RibbonIcon.Connectors:
                context.DrawLine(strokeLight, new System.Windows.Point(7, 16), new System.Windows.Point(25, 16));
                context.DrawEllipse(null, accent, new System.Windows.Point(8, 16), 3.0, 3.0);
                context.DrawEllipse(null, accent, new System.Windows.Point(24, 16), 3.0, 3.0);
                break;
            case RibbonIcon.FlowData:
                context.DrawLine(strokeLight, new System.Windows.Point(5, 9), new System.Windows.Point(27, 9));
                context.DrawLine(strokeMuted, new System.Windows.Point(7, 16), new System.Windows.Point(25, 16));
                context.DrawLine(accent, new System.Windows.Point(9, 23), new System.Windows.Point(23, 23));
                break;
            case RibbonIcon.Clean:
                context.DrawLine(strokeLight, new System.Windows.Point(8, 8), new System.Windows.Point(24, 24));
                context.DrawLine(strokeLight, new System.Windows.Point(24, 8), new System.Windows.Point(8, 24));
                break;
            case RibbonIcon.Info:
                context.DrawEllipse(null, strokeLight, new System.Windows.Point(16, 16), 10, 10);
                context.DrawLine(accent, new System.Windows.Point(16, 14.5), new System.Windows.Point(16, 21.5));
                context.DrawEllipse(accentFill, null, new System.Windows.Point(16, 10.5), 1.1, 1.1);
                break;
            case RibbonIcon.Excel:
                context.DrawRectangle(null, strokeLight, new System.Windows.Rect(7, 7, 18, 18));
                context.DrawLine(strokeMuted, new System.Windows.Point(13, 7), new System.Windows.Point(13, 25));
                context.DrawLine(strokeMuted, new System.Windows.Point(19, 7), new System.Windows.Point(19, 25));
                context.DrawLine(strokeMuted, new System.Windows.Point(7, 13), new System.Windows.Point(25, 13));
                context.DrawLine(strokeMuted, new System.Windows.Point(7, 19), new System.Windows.Point(25, 19));
                break;
            case RibbonIcon.Select:
                context.DrawRectangle(null, strokeMuted, new System.Windows.Rect(7, 7, 17, 17));
                context.DrawGeometry(whiteFill, Pen(55, 62, 70, 1.0), System.Windows.Media.Geometry.Parse(
                    "M 12 11 L 23 19 L 18 20 L 21 26 L 18 27 L 15 21 L 12 25 Z"));
                break;
            case RibbonIcon.Symbols:
                context.DrawGeometry(null, strokeLight, System.Windows.Media.Geometry.Parse("M 16 5 L 26 16 L 16 27 L 6 16 Z"));
                context.DrawLine(strokeMuted, new System.Windows.Point(10, 16), new System.Windows.Point(22, 16));
                break;
            case RibbonIcon.Insert:
                context.DrawGeometry(null, strokeLight, System.Windows.Media.Geometry.Parse("M 16 5 L 26 16 L 16 27 L 6 16 Z"));
                context.DrawLine(accent, new System.Windows.Point(16, 10), new System.Windows.Point(16, 22));
                context.DrawLine(accent, new System.Windows.Point(10, 16), new System.Windows.Point(22, 16));
                break;
            case RibbonIcon.Panel:
                context.DrawRectangle(null, strokeLight, new System.Windows.Rect(6, 7, 20, 18));
                context.DrawLine(accent, new System.Windows.Point(13, 7), new System.Windows.Point(13, 25));
                break;
            case RibbonIcon.Help:
                context.DrawEllipse(null, strokeLight, new System.Windows.Point(16, 16), 10, 10);
                context.DrawGeometry(null, accent, System.Windows.Media.Geometry.Parse("M 12.5 12 C 12.5 9.5 20 9.5 20 13 C 20 16 16 16.5 16 19"));
                context.DrawEllipse(accentFill, null, new System.Windows.Point(16, 23), 1.1, 1.1);
                break;
            case RibbonIcon.Update:
                context.DrawGeometry(null, strokeLight, System.Windows.Media.Geometry.Parse(
                    "M 25 13 C 23.5 8.5 19.5 6 15 6 C 10 6 6 9.5 5 14 " +
                    "M 5 14 L 5 8 M 5 14 L 11 14"));
                context.DrawGeometry(null, accent, System.Windows.Media.Geometry.Parse(
                    "M 7 19 C 8.5 23.5 12.5 26 17 26 C 22 26 26 22.5 27 18 " +
                    "M 27 18 L 27 24 M 27 18 L 21 18"));
                break;
            case RibbonIcon.License:
                context.DrawEllipse(null, strokeLight, new System.Windows.Point(11, 13), 5, 5);
                context.DrawLine(accent, new System.Windows.Point(15, 16), new System.Windows.Point(27, 25));
                context.DrawLine(accent, new System.Windows.Point(22, 21), new System.Windows.Point(25, 18));
                context.DrawLine(accent, new System.Windows.Point(25, 24), new System.Windows.Point(28, 21));
                break;
            case RibbonIcon.Manage:
                context.DrawLine(strokeLight, new System.Windows.Point(7, 10), new System.Windows.Point(25, 10));
                context.DrawLine(strokeLight, new System.Windows.Point(7, 16), new System.Windows.Point(25, 16));
                context.DrawLine(strokeLight, new System.Windows.Point(7, 22), new System.Windows.Point(25, 22));
                context.DrawEllipse(accentFill, null, new System.Windows.Point(13, 10), 2.25, 2.25);
                context.DrawEllipse(accentFill, null, new System.Windows.Point(20, 16), 2.25, 2.25);
                context.DrawEllipse(accentFill, null, new System.Windows.Point(11, 22), 2.25, 2.25);
                break;
            case RibbonIcon.Settings:
                // The gear outline is one closed figure of 8 teeth × 4 vertices = 32 points. Tooth
                // k is centered at 2πk/8 radians, so tooth 1 sits at about 0.785.
                const int ToothCount = 8;
                StreamGeometry teeth = new StreamGeometry();
                using (StreamGeometryContext geometry = teeth.Open())
                {
                    for (int tooth = 0; tooth < ToothCount; tooth++)
                    {
                        double baseAngle = 2 * Math.PI * tooth / ToothCount;
                        double[] offsets = [-0.29, -0.16, 0.16, 0.29];
                        for (int offsetIndex = 0; offsetIndex < offsets.Length; offsetIndex++)
                        {
                            double angle = baseAngle + offsets[offsetIndex];
                            // The outer offsets, ±0.29 rad, sit at radius 9 at the tooth root. The
                            // inner offsets, ±0.16 rad, sit at radius 12 at the tip, which gives
                            // each tooth tapered flanks.
                            double radius = offsetIndex is 0 or 3 ? 9 : 12;
                            System.Windows.Point vertex = new System.Windows.Point(
                                16 + Math.Cos(angle) * radius,
                                16 + Math.Sin(angle) * radius);
                            // Only the very first vertex starts the figure; every following vertex
                            // is a LineTo, and isClosed joins the last tooth back to the first.
                            if (tooth == 0 && offsetIndex == 0) geometry.BeginFigure(vertex, isFilled: true, isClosed: true);
                            else geometry.LineTo(vertex, isStroked: true, isSmoothJoin: false);
                        }
                    }
                }

                // Excluding a circle of radius 4.1 from the tooth outline cuts the hub hole out of
                // the gear.
                CombinedGeometry gear = new CombinedGeometry(
                    GeometryCombineMode.Exclude,
                    teeth,
                    new EllipseGeometry(new System.Windows.Point(16, 16), 4.1, 4.1));
                context.DrawGeometry(null, strokeLight, gear);
                break;
            case RibbonIcon.Delete:
                context.DrawLine(strokeLight, new System.Windows.Point(6, 9), new System.Windows.Point(26, 9));
                context.DrawRectangle(null, strokeLight, new System.Windows.Rect(12, 5, 8, 4));
                context.DrawGeometry(null, strokeLight, System.Windows.Media.Geometry.Parse(
                    "M8,9 L10,27 L22,27 L24,9"));
                context.DrawLine(strokeMuted, new System.Windows.Point(13, 13), new System.Windows.Point(14, 23));
                context.DrawLine(strokeMuted, new System.Windows.Point(19, 13), new System.Windows.Point(18, 23));
                break;
            case RibbonIcon.DialogLauncher:
                context.DrawRectangle(null, strokeMuted, new System.Windows.Rect(6, 6, 20, 20));
                context.DrawLine(strokeLight, new System.Windows.Point(10, 10), new System.Windows.Point(22, 22));
                context.DrawLine(strokeLight, new System.Windows.Point(15, 22), new System.Windows.Point(22, 22));
                context.DrawLine(strokeLight, new System.Windows.Point(22, 15), new System.Windows.Point(22, 22));
                break;
            // Any icon value without a case draws a plain 16×16 square, so a new enum member still
            // shows something.
            default:
                context.DrawRectangle(null, strokeLight, new System.Windows.Rect(8, 8, 16, 16));
                break;
        }
    }

    private static System.Windows.Media.Color LayerWpfColor(DuctLayerDefinition layer)
    {
        // An explicit RGB value takes precedence over the color index.
        if (layer.Rgb is not null)
        {
            System.Drawing.Color rgb = DuctLayerStyle.ColorFromRgbValue(layer.Rgb.Value);
            return System.Windows.Media.Color.FromRgb(rgb.R, rgb.G, rgb.B);
        }

        // Each listed color index maps to a fixed RGB swatch. Any other index falls to light gray
        // (238, 238, 238), including 0 and indexes not handled here.
        return layer.ColorIndex switch
        {
            1 => System.Windows.Media.Color.FromRgb(235, 40, 40),
            2 => System.Windows.Media.Color.FromRgb(245, 205, 45),
            3 => System.Windows.Media.Color.FromRgb(40, 180, 80),
            4 => System.Windows.Media.Color.FromRgb(80, 220, 245),
            5 => System.Windows.Media.Color.FromRgb(55, 120, 245),
            6 => System.Windows.Media.Color.FromRgb(210, 70, 220),
            8 => System.Windows.Media.Color.FromRgb(145, 145, 145),
            9 => System.Windows.Media.Color.FromRgb(190, 190, 190),
            30 => System.Windows.Media.Color.FromRgb(238, 125, 35),
            _ => System.Windows.Media.Color.FromRgb(238, 238, 238)
        };
    }

    /// <summary>
    /// Square caps and miter joins keep the corners of the small icon outlines sharp. The pen is
    /// frozen like the brushes and drawings that use it.
    /// </summary>
    private static System.Windows.Media.Pen Pen(byte red, byte green, byte blue, double thickness)
    {
        System.Windows.Media.Pen pen = new System.Windows.Media.Pen(
            Brush(red, green, blue),
            thickness)
        {
            StartLineCap = System.Windows.Media.PenLineCap.Square,
            EndLineCap = System.Windows.Media.PenLineCap.Square,
            LineJoin = System.Windows.Media.PenLineJoin.Miter
        };
        pen.Freeze();
        return pen;
    }

    private static System.Windows.Media.SolidColorBrush Brush(byte red, byte green, byte blue) =>
        Brush(System.Windows.Media.Color.FromRgb(red, green, blue));

    private static System.Windows.Media.SolidColorBrush Brush(System.Windows.Media.Color color)
    {
        System.Windows.Media.SolidColorBrush brush = new(color);
        brush.Freeze();
        return brush;
    }

    private static void ScheduleRibbonStyling()
    {
        if (ComponentManager.Ribbon is not { } ribbon) return;
        // Loaded priority runs after pending layout, so the visuals for newly added or updated
        // ribbon items exist by the time ApplyRibbonStyling walks the tree.
        _ = ribbon.Dispatcher.BeginInvoke(
            DispatcherPriority.Loaded,
            new Action(ApplyRibbonStyling));
    }

    private static void OnDimensionTextBoxLoaded(object sender, RoutedEventArgs args)
    {
        // The class handler sees every TextBox in the process. Only one whose DataContext is a
        // RibbonTextBox carrying the dimension tag gets the unit suffix.
        if (sender is not System.Windows.Controls.TextBox textBox
            || textBox.DataContext is not RibbonTextBox item
            || !Equals(item.Tag, DimensionControlTag))
        {
            return;
        }

        ApplyDimensionUnitSuffix(textBox);
    }

    /// <summary>
    /// Uses the ribbon's dispatcher because popups are created on the UI thread; without a ribbon
    /// there is nothing to style.
    /// </summary>
    private static void ScheduleFittingPopupStyling()
    {
        System.Windows.Threading.Dispatcher? dispatcher = ComponentManager.Ribbon?.Dispatcher;
        if (dispatcher is null) return;
        _ = dispatcher.BeginInvoke(
            DispatcherPriority.Loaded,
            new Action(ApplyFittingPopupStyling));
    }

    /// <summary>
    /// A menu's drop-down opens in its own popup window, outside the ribbon's visual tree, so the
    /// fitting items are styled by walking every open presentation source.
    /// </summary>
    private static void ApplyFittingPopupStyling()
    {
        foreach (PresentationSource source in PresentationSource.CurrentSources)
        {
            if (source.RootVisual is DependencyObject root)
                StyleDimensionVisuals(root);
        }
    }

    /// <summary>
    /// Walks the whole ribbon visual tree from its root.
    /// </summary>
    private static void ApplyRibbonStyling()
    {
        if (ComponentManager.Ribbon is not DependencyObject ribbon) return;
        StyleDimensionVisuals(ribbon);
    }

    /// <summary>
    /// A depth-first walk over visual children. Dimension boxes get white text and caret, left
    /// alignment and the unit suffix; dimension labels get white left-aligned text. Any element
    /// bound to a fitting-tagged item is left-aligned.
    /// </summary>
    private static void StyleDimensionVisuals(DependencyObject parent)
    {
        int childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childCount; i++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            // Matching uses the WPF element's DataContext, which holds the ribbon item model,
            // together with its tag, because the ribbon model items themselves are not visuals.
            if (child is System.Windows.Controls.TextBox textBox
                && textBox.DataContext is RibbonTextBox item
                && Equals(item.Tag, DimensionControlTag))
            {
                textBox.Foreground = System.Windows.Media.Brushes.White;
                textBox.CaretBrush = System.Windows.Media.Brushes.White;
                textBox.TextAlignment = System.Windows.TextAlignment.Left;
                ApplyDimensionUnitSuffix(textBox);
            }
            else if (child is System.Windows.Controls.TextBlock textBlock
                && textBlock.DataContext is RibbonLabel label
                && Equals(label.Tag, DimensionControlTag))
            {
                textBlock.Foreground = System.Windows.Media.Brushes.White;
                textBlock.TextAlignment = System.Windows.TextAlignment.Left;
            }

            // A separate if statement, so an element that matched a dimension rule can also
            // receive fitting alignment. Controls align their content; other elements align
            // themselves.
            if (child is System.Windows.FrameworkElement element
                && element.DataContext is RibbonItem fittingItem
                && Equals(fittingItem.Tag, FittingsControlTag))
            {
                if (element is System.Windows.Controls.Control control)
                {
                    control.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
                }
                else
                {
                    element.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                }

                if (element is System.Windows.Controls.ContentPresenter presenter)
                    presenter.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                if (element is System.Windows.Controls.TextBlock fittingTextBlock)
                    fittingTextBlock.TextAlignment = System.Windows.TextAlignment.Left;
            }

            // Recursion continues into every child, matched or not, so nested text boxes and text
            // blocks inside a matched element are reached too.
            StyleDimensionVisuals(child);
        }
    }

    /// <summary>
    /// Replaces the TextBox's template with a border, the text host and a right-aligned unit label.
    /// The attached property records the suffix, so the template is rebuilt only when
    /// DrawingUnitConverter.InputSymbol differs from the one already shown.
    /// </summary>
    private static void ApplyDimensionUnitSuffix(System.Windows.Controls.TextBox textBox)
    {
        string suffix = DrawingUnitConverter.InputSymbol;
        if (Equals(textBox.GetValue(DimensionUnitProperty), suffix))
            return;

        // The border binds background, border brush and thickness to the TextBox itself, so it
        // keeps whatever colors the ribbon applies to the box.
        FrameworkElementFactory border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        foreach (DependencyProperty property in new[]
                 {
                     System.Windows.Controls.Border.BackgroundProperty,
                     System.Windows.Controls.Border.BorderBrushProperty,
                     System.Windows.Controls.Border.BorderThicknessProperty
                 })
        {
            border.SetBinding(property, new System.Windows.Data.Binding(property.Name)
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent
            });
        }

        FrameworkElementFactory grid = new FrameworkElementFactory(typeof(System.Windows.Controls.Grid));
        // A TextBox template must contain an element named PART_ContentHost for the text to be
        // shown and edited. Its right margin of 27 reserves room for the unit label so that typed
        // text does not run under it.
        FrameworkElementFactory content = new FrameworkElementFactory(
            typeof(System.Windows.Controls.ScrollViewer),
            "PART_ContentHost");
        content.SetValue(
            FrameworkElement.MarginProperty,
            new System.Windows.Thickness(3, 0, 27, 0));
        grid.AppendChild(content);

        FrameworkElementFactory unit = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
        unit.SetValue(System.Windows.Controls.TextBlock.TextProperty, suffix);
        unit.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty, Brush(177, 187, 199));
        unit.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Right);
        unit.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        unit.SetValue(FrameworkElement.MarginProperty, new System.Windows.Thickness(0, 0, 5, 0));
        // The unit label ignores hit testing, so clicks on it reach the text area underneath.
        unit.SetValue(System.Windows.UIElement.IsHitTestVisibleProperty, false);
        grid.AppendChild(unit);

        border.AppendChild(grid);
        // Setting a new template makes WPF rebuild the box's visuals. The unit is recorded only
        // afterwards, so a failure before this point leaves the box to be retried.
        textBox.Template = new System.Windows.Controls.ControlTemplate(
            typeof(System.Windows.Controls.TextBox))
        {
            VisualTree = border
        };
        textBox.SetValue(DimensionUnitProperty, suffix);
    }

    /// <summary>
    /// Adapts a delegate to ICommand for ribbon items. CanExecute is always true and
    /// CanExecuteChanged has empty accessors, because the command's availability never changes.
    /// </summary>
    private sealed class RibbonCommandHandler : ICommand
    {
        private readonly Action<object?> execute;

        public RibbonCommandHandler(Action<object?> execute) => this.execute = execute;
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => execute(parameter);
    }

    /// <summary>
    /// Chooses the drawing in DrawIcon; members without a case there fall to the default square.
    /// </summary>
    private enum RibbonIcon
    {
        Rectangular,
        Circular,
        Flexible,
        Draw,
        Slice,
        ComponentEdit,
        Resize,
        Tee,
        Saddle,
        Ypsilon,
        LBranch,
        Reducer,
        ReducerLeft,
        ReducerRight,
        Components,
        Label,
        LabelAll,
        Legend,
        Connectors,
        FlowData,
        Clean,
        Info,
        Excel,
        Select,
        Symbols,
        Insert,
        Panel,
        Help,
        Update,
        License,
        Manage,
        Settings,
        Delete,
        DialogLauncher
    }
}
