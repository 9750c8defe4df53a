/*
 * Produces display strings from form and control metadata, and returns an empty string for null
 * metadata. Captions prefer Label, then Text, both localized, then the raw unlocalized Name.
 */
using Prisanix.UI.Abstractions;

namespace Prisanix.UI.Avalonia.Localization;

public static class AvaloniaMetadataLocalizer
{
    public static string FormTitle(FormMetadata? form)
    {
        if (form is null)
        {
            return string.Empty;
        }

        return L.Text(form.GetFormTitle());
    }

    public static string Caption(ControlMetadata? metadata)
    {
        if (metadata is null)
        {
            return string.Empty;
        }

        if (!string.IsNullOrEmpty(metadata.Label))
        {
            return L.Text(metadata.Label);
        }

        if (!string.IsNullOrEmpty(metadata.Text))
        {
            return L.Text(metadata.Text);
        }

        return metadata.Name ?? string.Empty;
    }

    public static string Text(string text) => L.Text(text);
}
