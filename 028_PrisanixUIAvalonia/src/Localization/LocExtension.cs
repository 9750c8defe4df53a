/*
 * Resolves a localization key to text, adding a leading # when it is absent, so Save and #Save
 * give the same result.
 */
using Avalonia.Metadata;

namespace Prisanix.UI.Avalonia.Localization;

public sealed class LocExtension
{
    public LocExtension()
    {
    }

    public LocExtension(string key)
    {
        Key = key;
    }

    [Content]
    public string? Key { get; set; }

    public string ProvideValue() => L.Text(Normalize(Key));

    private static string? Normalize(string? key)
    {
        // Null or empty keys pass through without a prefix.
        if (string.IsNullOrEmpty(key))
        {
            return key;
        }

        return key.StartsWith("#") ? key : "#" + key;
    }
}
