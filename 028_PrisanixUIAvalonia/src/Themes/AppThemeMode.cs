namespace Prisanix.UI.Avalonia.Themes;

/// <summary>The theme the application asks for: the system's, light or dark.</summary>
public enum AppThemeMode
{
    System,
    Light,
    Dark
}
