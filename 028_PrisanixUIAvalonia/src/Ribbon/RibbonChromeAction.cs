namespace Prisanix.UI.Avalonia.Ribbon;

/// <summary>
/// The ribbon's own commands, which RibbonViewModel.ExecuteItem handles itself; None marks an item
/// that comes from the interface menu.
/// </summary>
public enum RibbonChromeAction
{
    None,
    ToggleWindowManagerLayout,
    CycleTheme,
    About,
    ChangeUser,
    Exit
}
