/*
 * Localizes a control tree in place: every control reached from the root through logical children
 * has its #-prefixed text replaced by the UiLocalizer translation. This covers window titles, text
 * block text, text box watermarks, string content and headers, and string tooltips.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Abstractions.Localization;

namespace Prisanix.UI.Avalonia.Localization;

public static class AvaloniaLocalizer
{
    public static void LocalizeVisual(Control root)
    {
        if (root is null)
        {
            return;
        }

        LocalizeControl(root);

        // The walk is depth-first, parent before children; logical children that are not Controls
        // are not visited.
        foreach (var child in root.GetLogicalChildren().OfType<Control>())
        {
            LocalizeVisual(child);
        }
    }

    private static void LocalizeControl(Control control)
    {
        if (control is Window window && StartsWithHash(window.Title))
        {
            window.Title = UiLocalizer.Get(window.Title);
        }

        if (control is TextBlock textBlock && StartsWithHash(textBlock.Text))
        {
            textBlock.Text = UiLocalizer.Get(textBlock.Text);
        }

        if (control is TextBox textBox && StartsWithHash(textBox.Watermark))
        {
            textBox.Watermark = UiLocalizer.Get(textBox.Watermark);
        }

        // Only string Content or Header is changed; controls or other objects used as content are
        // left as they are.
        if (control is ContentControl contentControl
            && contentControl.Content is string contentText
            && StartsWithHash(contentText))
        {
            contentControl.Content = UiLocalizer.Get(contentText);
        }

        if (control is HeaderedContentControl headeredContentControl
            && headeredContentControl.Header is string contentHeader
            && StartsWithHash(contentHeader))
        {
            headeredContentControl.Header = UiLocalizer.Get(contentHeader);
        }

        if (control is HeaderedItemsControl headeredItemsControl
            && headeredItemsControl.Header is string itemsHeader
            && StartsWithHash(itemsHeader))
        {
            headeredItemsControl.Header = UiLocalizer.Get(itemsHeader);
        }

        if (control is MenuItem menuItem
            && menuItem.Header is string menuHeader
            && StartsWithHash(menuHeader))
        {
            menuItem.Header = UiLocalizer.Get(menuHeader);
        }

        // Tooltips set to anything other than a string yield null here and are skipped.
        var tip = ToolTip.GetTip(control) as string;
        if (tip is not null && StartsWithHash(tip))
        {
            ToolTip.SetTip(control, UiLocalizer.Get(tip));
        }
    }

    /// <summary>
    /// Null gives false; values without a leading # count as final text and are never looked up.
    /// </summary>
    private static bool StartsWithHash(string? value) => value?.StartsWith("#") == true;
}
