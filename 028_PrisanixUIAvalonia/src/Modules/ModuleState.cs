namespace Prisanix.UI.Avalonia.Modules;

/// <summary>
/// A module of the catalog against the installed set: None is not installed and installable,
/// CanNotInstalled is not installable here, the Updated states are installed with a newer version
/// that can or cannot be installed.
/// </summary>
public enum ModuleState
{
    None,
    Installed,
    CanUpdated,
    CanNotUpdated,
    CanNotInstalled
}
