/*
 * A one-way binding converter that turns an image name into a bitmap through RibbonIconLoader. The
 * shared Instance can be used from bindings, and converting back throws NotSupportedException.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Prisanix.UI.Avalonia.Ribbon;

namespace Prisanix.UI.Avalonia.Helpers
{
    /// <summary>
    /// Converts image file name (ribbon/toolbar) to Bitmap via Resource/Images lookup.
    /// </summary>
    public sealed class ResourceImageConverter : IValueConverter
    {
        public static readonly ResourceImageConverter Instance = new();

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Non-string or blank values give null instead of a lookup.
            if (value is not string name || string.IsNullOrWhiteSpace(name))
                return null;
            return RibbonIconLoader.LoadResourceImage(name);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
