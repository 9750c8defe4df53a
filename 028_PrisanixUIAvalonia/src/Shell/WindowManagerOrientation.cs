namespace Prisanix.UI.Avalonia.Shell;

/// <summary>How the windows manager lays out its list of open documents.</summary>
public enum WindowManagerOrientation
{
    Horizontal,
    Vertical
}
