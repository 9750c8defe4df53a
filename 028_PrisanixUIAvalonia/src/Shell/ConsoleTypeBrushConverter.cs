/*
 * One-way binding converter that colours console rows by message type: red for errors, orange for
 * warnings and blue otherwise.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Prisanix.UI.Avalonia.Shell;

/// <summary>
/// Maps a console message type to a status color (error / warning / info).
/// </summary>
public sealed class ConsoleTypeBrushConverter : IValueConverter
{
    /// <summary>
    /// Shared instance, so XAML can reference the converter statically instead of declaring a
    /// resource.
    /// </summary>
    public static readonly ConsoleTypeBrushConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is Console.MessageType type)
        {
            return type switch
            {
                Console.MessageType.Error => Brushes.Firebrick,
                Console.MessageType.Warning => Brushes.DarkOrange,
                _ => Brushes.SteelBlue,
            };
        }

        // Null or non-MessageType values get the info colour.
        return Brushes.SteelBlue;
    }

    /// <summary>
    /// Only one-way bindings are supported; converting back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
