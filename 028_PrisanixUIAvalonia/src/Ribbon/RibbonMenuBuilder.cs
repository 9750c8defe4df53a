/*
 * Turns the interface records the current user may open into the ribbon's view-models, replacing
 * whatever the ribbon held before. Populate clears the ribbon and the icon cache, then fills
 * Operations, Tabs and Quick Access in turn, all through CreateItem. Operations puts plugin items
 * before five fixed chrome commands. Tab groups pack runs of compact buttons into vertical stacks.
 * The layout and theme chrome items are kept on the ribbon so its Sync methods can later relabel
 * them.
 */
using Prisanix.Users;
using System.Collections.Generic;
using System.Linq;

namespace Prisanix.UI.Avalonia.Ribbon;

/// <summary>Maps <see cref="Interface"/> records to the ribbon view-models.</summary>
public static class RibbonMenuBuilder
{
    public static void Populate(RibbonViewModel ribbon, IReadOnlyList<Interface> interfaces)
    {
        // Clearing first means a null or empty list leaves an empty ribbon with IsVisible false
        // rather than stale content.
        ribbon.Clear();
        RibbonIconLoader.ClearCache();

        if (interfaces is null || interfaces.Count == 0)
            return;

        PopulateOperations(ribbon, interfaces);
        PopulateTabs(ribbon, interfaces);
        PopulateQuickAccess(ribbon, interfaces);

        ribbon.SelectedTab = ribbon.Tabs.FirstOrDefault();
        // PopulateOperations always appends the five chrome items, so any non-empty input makes
        // the ribbon visible; Rebuild reads this flag to choose the minimized state.
        ribbon.IsVisible = ribbon.Tabs.Count > 0 ||
            ribbon.Operations.Count > 0 ||
            ribbon.QuickAccess.Count > 0;
    }

    private static void PopulateOperations(RibbonViewModel ribbon, IEnumerable<Interface> interfaces)
    {
        var ops = interfaces.SelectMany(x => x.Operations.Items).ToList();
        // Items are reordered only when some priority is non-zero; OrderByDescending is stable, so
        // equal priorities keep their order across the interfaces.
        if (ops.Any(i => i.Priority != 0))
                ops = ops.OrderByDescending(i => i.Priority).ToList();

        foreach (var item in ops)
            ribbon.Operations.Add(CreateItem(item, isLarge: false, loadResourceImage: true));
        // The chrome commands follow every plugin item in a fixed order: layout toggle, theme,
        // About, change user, exit.
        ribbon.WindowManagerLayoutItem = CreateChromeItem(
            Localization.L.Get("#Avalonia/Main/UseVerticalWindowManager"),
            Material.Icons.MaterialIconKind.ViewDashboardVariantOutline,
            RibbonChromeAction.ToggleWindowManagerLayout);
        ribbon.Operations.Add(ribbon.WindowManagerLayoutItem);
        ribbon.ThemeItem = CreateChromeItem(
            Themes.ThemeService.ModeCaption,
            Themes.ThemeService.ModeIcon,
            RibbonChromeAction.CycleTheme);
        ribbon.Operations.Add(ribbon.ThemeItem);
        ribbon.Operations.Add(CreateChromeItem(
            Localization.L.Get("#About/Title"),
            Material.Icons.MaterialIconKind.InformationSlabCircleOutline,
            RibbonChromeAction.About));
        ribbon.Operations.Add(CreateChromeItem(
            Localization.L.Get("#CommonMenu/ChangeUser"),
            Material.Icons.MaterialIconKind.AccountSwitch,
            RibbonChromeAction.ChangeUser,
            Localization.L.Get("#CommonMenu/ChangeUser") + " (F12)"));
        ribbon.Operations.Add(CreateChromeItem(
            Localization.L.Get("#Utils/EndOfWork"),
            Material.Icons.MaterialIconKind.CloseOctagonOutline,
            RibbonChromeAction.Exit));
    }

    private static void PopulateTabs(RibbonViewModel ribbon, IEnumerable<Interface> interfaces)
    {
        // Tabs are always sorted by descending priority, so ties keep their source order.
        var tabs = interfaces.SelectMany(x => x.Ribbon.Items).OrderByDescending(r => r.Priority);

        foreach (var tabItem in tabs.ToList())
        {
            // Group names go through L.Text as well, while each group's buttons are laid out by
            // PopulateGroupItems.
            var tabVm = new RibbonTabViewModel(Localization.L.Text(tabItem.Name), keyTip: tabItem.KeyTip);
            foreach (var groupItem in tabItem.Items)
            {
                var groupVm = new RibbonGroupViewModel(Localization.L.Text(groupItem.Name));
                PopulateGroupItems(groupVm, groupItem.Items);
                tabVm.Groups.Add(groupVm);
            }
            ribbon.Tabs.Add(tabVm);
        }
    }

    private static void PopulateQuickAccess(RibbonViewModel ribbon, IEnumerable<Interface> interfaces)
    {
        var quickAccess = interfaces.SelectMany(x => x.QuickAccess.Items).ToList();

        if (quickAccess.Any(i => i.Priority != 0))
            quickAccess = quickAccess.OrderByDescending(i => i.Priority).ToList();

        foreach (var menuItem in quickAccess)
            ribbon.QuickAccess.Add(CreateItem(menuItem, isLarge: false, loadResourceImage: true));
    }

    /// <summary>
    /// Distributes Ribbon buttons into graphical rows. Compact buttons share a vertical stack; large
    /// buttons keep the normal single-slot rendering and fixed row advance.
    /// </summary>
    private static void PopulateGroupItems(RibbonGroupViewModel group, IEnumerable<InterfaceMenuItem> buttonItems)
    {
        var items = buttonItems.ToList();

        var i = 0;
        while (i < items.Count)
        {
            if (IsStackableSmallButton(items[i]))
            {
                var stack = new List<InterfaceMenuItem>();
                // A run of stackable buttons is cut into stacks of at most three: five small
                // buttons then a large one give stacks of 3 and 2, then the large button. A lone
                // small button still becomes a stack of one.
                while (i < items.Count && IsStackableSmallButton(items[i]) && stack.Count < 3)
                    stack.Add(items[i++]);

                var children = stack.Select(item => CreateItem(item, isLarge: false, loadResourceImage: true)).ToList();
                group.Items.Add(new RibbonItemStackViewModel(children));
            }
            else
            {
                var item = items[i];
                group.Items.Add(CreateItem(item, item.IsLargeButton, loadResourceImage: true));
                i++;
            }
        }
    }

    private static bool IsStackableSmallButton(InterfaceMenuItem? item)
    {
        // A button that has sub-items opens a dropdown, so it never joins a stack.
        return item is not null && !item.IsLargeButton && !item.Items.Any();
    }

    private static RibbonItemViewModel CreateItem(InterfaceMenuItem item, bool isLarge, bool loadResourceImage)
    {
        var image = loadResourceImage ? RibbonIconLoader.LoadResourceImage(item) : null;
        var vm = new RibbonItemViewModel(
            Localization.L.Text(item.Name), item,
            RibbonIconLoader.FallbackKind(item), isLarge, image);
        foreach (var child in item.Items)
            vm.Children.Add(CreateItem(child, isLarge: false, loadResourceImage: loadResourceImage));
        return vm;
    }

    private static RibbonItemViewModel CreateChromeItem(
        string text,
        Material.Icons.MaterialIconKind icon,
        RibbonChromeAction action,
        string? toolTip = null)
    {
        var source = new InterfaceMenuItem
        {
            Name = text,
            Link = "prisanix://chrome/" + action
        };
        var vm = new RibbonItemViewModel(text, source, icon, false, null)
        {
            ChromeAction = action
        };
        if (!string.IsNullOrEmpty(toolTip))
            vm.ToolTip = toolTip;
        return vm;
    }
}
