/*
 * Converts a bound fraction into a relative FlexBasis for layouts. Any value that is not a double
 * in (0, 1], including NaN, zero or a boxed int, becomes 1, which is the full basis. Converting
 * back always throws, so the binding must be one-way.
 */
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;

namespace Seltabex.Display.Core;

public sealed class FractionToFlexBasisConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var fraction = value is double d && d > 0 && d <= 1 ? d : 1d;
        return new FlexBasis((float)fraction, true);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
