/*
 * Turns a bound boolean into one of two Material icon kinds for display bindings. The static
 * Minimize instance shows ChevronUp for true and ChevronDown otherwise.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Material.Icons;

namespace Prisanix.UI.Avalonia.Ribbon;

public sealed class RibbonBoolIconConverter : IValueConverter
{
    public static readonly RibbonBoolIconConverter Minimize =
        new(MaterialIconKind.ChevronUp, MaterialIconKind.ChevronDown);

    private readonly MaterialIconKind _whenTrue;
    private readonly MaterialIconKind _whenFalse;

    public RibbonBoolIconConverter(MaterialIconKind whenTrue, MaterialIconKind whenFalse)
    {
        _whenTrue = whenTrue;
        _whenFalse = whenFalse;
    }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? _whenTrue : _whenFalse;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
