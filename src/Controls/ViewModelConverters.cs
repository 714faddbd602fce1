/*
 * Holds converters for page bindings. NotEmpty is a single shared instance that returns true only
 * when the bound value is a string with at least one non-whitespace character, and false for null,
 * non-string values or blank text.
 */
using System.Globalization;

namespace Seltabex.Display.Controls;

/// <summary>Små konvertere til sidernes bindinger.</summary>
public static class ViewModelConverters
{
    /// <summary>Sand, når teksten ikke er tom.</summary>
    public static readonly IValueConverter NotEmpty = new NotEmptyConverter();

    private sealed class NotEmptyConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => !string.IsNullOrWhiteSpace(value as string);

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
