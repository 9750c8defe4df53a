/*
 * Thin forwarding facade over UiLocalizer that gives Avalonia code the short name L for lookups,
 * text and formatting.
 */
using Prisanix.UI.Abstractions.Localization;

namespace Prisanix.UI.Avalonia.Localization;

public static class L
{
    public static string Get(string id) => UiLocalizer.Get(id);

    public static string Text(string text) => UiLocalizer.Text(text);

    public static string Format(string id, params object?[] args) => UiLocalizer.Format(id, args);
}
