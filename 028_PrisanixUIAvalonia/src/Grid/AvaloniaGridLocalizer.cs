/*
 * Routes grid text through UiLocalizer and returns the input unchanged when there is no
 * translation.
 */
using Prisanix.UI.Abstractions.Grid;
using Prisanix.UI.Abstractions.Localization;

namespace Prisanix.UI.Avalonia.Grid;

public sealed class AvaloniaGridLocalizer : IGridLocalizer
{
    public string? Localize(string? text) => UiLocalizer.Text(text) ?? text;

    public static void EnsureRegistered()
    {
        // A localizer that is already registered is kept.
        if (GridLocalization.Current == null)
            GridLocalization.Current = new AvaloniaGridLocalizer();
    }
}
