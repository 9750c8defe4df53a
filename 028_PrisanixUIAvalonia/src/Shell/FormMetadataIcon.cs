/*
 * Loads the bitmap for a form's icon attribute through RibbonIconLoader, and returns null when
 * there is no form or no icon name. For dictionary objects it searches the application's form
 * metadata in three steps and stops at the first form with an icon. The steps are: the matching
 * element or group form, then a list form named after the dictionary or unnamed, then any list
 * form of that dictionary.
 */
using System.Linq;
using Avalonia.Media.Imaging;
using Prisanix.UI.Avalonia.Ribbon;

namespace Prisanix.UI.Avalonia.Shell;

/// <summary>
/// Loads embedded icons keyed by the <c>icon</c> attribute on form metadata.
/// </summary>
public static class FormMetadataIcon
{
    /// <summary>Embedded icon for a form.</summary>
    public static Bitmap FromForm(FormMetadata form)
    {
        // A null form and an empty icon both give null, so callers can chain lookups with ??.
        if (string.IsNullOrEmpty(form?.Icon))
        {
            return null;
        }

        return RibbonIconLoader.LoadResourceImage(form.Icon);
    }

    /// <summary>Embedded icon by short name.</summary>
    public static Bitmap FromResourceName(string iconName)
    {
        if (string.IsNullOrEmpty(iconName))
        {
            return null;
        }

        return RibbonIconLoader.LoadResourceImage(iconName);
    }

    /// <summary>Icon of the form for a dictionary object, falling back to its list form.</summary>
    public static Bitmap ForDictionaryObject(Prisanix.Objects.DictionaryObject obj)
    {
        // Without object metadata or loaded forms there is nothing to search.
        if (obj?.MetaData == null || KApp.Context?.Metadata?.Forms == null)
        {
            return null;
        }

        var form = ResolveDictionaryForm(obj);
        var icon = FromForm(form);
        if (icon != null)
        {
            return icon;
        }

        var list = KApp.Context.Metadata.Forms
            .OfType<DictionaryListFormMetadata>()
            .FirstOrDefault(f =>
                f.DictionaryName == obj.MetaData.ObjectName &&
                (string.IsNullOrEmpty(f.Name) || f.Name == obj.MetaData.ObjectName));

        // Last fallback: any list form for the dictionary, whatever its name.
        return FromForm(list) ?? FromForm(
            KApp.Context.Metadata.Forms
                .OfType<DictionaryListFormMetadata>()
                .FirstOrDefault(f => f.DictionaryName == obj.MetaData.ObjectName));
    }

    private static DictionaryFormMetadata ResolveDictionaryForm(Prisanix.Objects.DictionaryObject obj)
    {
        // && binds tighter than ||. A form therefore matches when it covers All, Elements for a
        // non-group object, or Groups for a group; the first match in metadata order wins.
        return KApp.Context.Metadata.Forms
            .OfType<DictionaryFormMetadata>()
            .FirstOrDefault(f =>
                f.DictionaryName == obj.MetaData.ObjectName &&
                (f.Type == DictionaryType.All ||
                 f.Type == DictionaryType.Elements && !obj.IsGroup ||
                 f.Type == DictionaryType.Groups && obj.IsGroup));
    }
}
