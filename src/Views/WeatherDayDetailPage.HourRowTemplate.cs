/*
 * Builds, in code, the visual tree for one row of the hourly list: a narrow accent bar beside a
 * five-column grid of time, weather icon, temperature, precipitation and wind. Every value comes
 * from bindings on the row's BindingContext, so one template serves each hour item. The row
 * background and the time color follow the app theme through AppThemeBinding values made by
 * CreateThemeValue. Taps on the row go to OnHourTapped on root, which reads the tapped row's
 * BindingContext.
 */
namespace Seltabex.Display.Views;

using System.Reflection;
using Seltabex.Display.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls.Xaml.Internals;

public partial class WeatherDayDetailPage : ContentPage
{
    private sealed partial class HourRowTemplate
    {
        /// <summary>
        /// Returns a new row on every call, so no views are shared between rows. The outer grid's
        /// first column is fixed at 4 units for the accent bar, and the second takes all remaining
        /// width.
        /// </summary>
        internal object LoadDataTemplate()
        {
            var rowTap = new TapGestureRecognizer();
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(new GridLength(4)),
                    new ColumnDefinition(GridLength.Star))
            };

            rowTap.Tapped += root.OnHourTapped;
            row.GestureRecognizers.Add(rowTap);

            // While its bound flag is true, each trigger paints the row background with a dark or
            // light color that depends on the theme. The three flags mark alternating rows, the
            // current hour and the selected hour.
            row.Triggers.Add(CreateHighlightTrigger("IsEven", "#0A1024", "#F5F7FA"));
            row.Triggers.Add(CreateHighlightTrigger("IsNow", "#12304A", "#E3F4FC"));
            row.Triggers.Add(CreateHighlightTrigger("IsSelected", "#2A3F6E", "#C9DDF5"));

            var accentBar = new BoxView();
            Grid.SetColumn(accentBar, 0);
            accentBar.SetBinding(BoxView.ColorProperty, new Binding("WeatherColor"));
            row.Children.Add(accentBar);

            // The star weights 1.1, 0.8, 0.9, 0.9 and 1.4 sum to 5.1. With 510 units of width left
            // after the 16 + 20 side padding, the columns get 110, 80, 90, 90 and 140.
            var cells = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(new GridLength(1.1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.8, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.9, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.9, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1.4, GridUnitType.Star))),
                Padding = new Thickness(16, 10, 20, 10)
            };
            Grid.SetColumn(cells, 1);

            var timeLabel = CreateCellLabel(0, "TimeLabel", LayoutOptions.Center);
            // Only the time label takes its color from the theme; the temperature, precipitation
            // and wind labels bind their color to a value on the row item.
            timeLabel.SetBinding(Label.TextColorProperty, CreateThemeValue(timeLabel, Label.TextColorProperty, "#E8EDF5", "#0F1A2E"));
            cells.Children.Add(timeLabel);

            var icon = new WeatherIcon();
            Grid.SetColumn(icon, 1);
            icon.SetBinding(WeatherIcon.EmojiProperty, new Binding("Emoji"));
            icon.SetValue(WeatherIcon.SizeProperty, 24d);
            cells.Children.Add(icon);

            var tempLabel = CreateCellLabel(2, "TempLabel", LayoutOptions.Center);
            tempLabel.SetBinding(Label.TextColorProperty, new Binding("TempColor"));
            cells.Children.Add(tempLabel);

            var precipLabel = CreateCellLabel(3, "PrecipLabel", LayoutOptions.Center);
            precipLabel.SetBinding(Label.TextColorProperty, new Binding("PrecipColor"));
            cells.Children.Add(precipLabel);

            var windLabel = CreateCellLabel(4, "WindLabel", LayoutOptions.Start);
            windLabel.SetBinding(Label.TextColorProperty, new Binding("WindColor"));
            cells.Children.Add(windLabel);

            row.Children.Add(cells);
            return row;
        }

        private static DataTrigger CreateHighlightTrigger(string path, string dark, string light)
        {
            var setter = new Setter { Property = VisualElement.BackgroundColorProperty };
            // Setter.Value is a plain CLR property rather than a bindable one, so its PropertyInfo
            // is passed as the value target. The resulting binding is stored as the setter's
            // value.
            setter.Value = CreateThemeValue(setter, typeof(Setter).GetRuntimeProperty("Value"), dark, light);

            // The value is the string "True", as it would be written in XAML, and is compared with
            // the bound flag.
            var trigger = new DataTrigger(typeof(Grid))
            {
                Binding = new Binding(path),
                Value = "True"
            };
            trigger.Setters.Add(setter);
            return trigger;
        }

        /// <summary>
        /// Does what the XAML parser does for an AppThemeBinding. The extension receives a service
        /// provider whose IProvideValueTarget names the target object and property, and
        /// ProvideValue returns a BindingBase that yields the dark or light value for the current
        /// theme. The property argument can be a BindableProperty or a PropertyInfo.
        /// </summary>
        private static BindingBase CreateThemeValue(object target, object property, string dark, string light)
        {
            var provider = new XamlServiceProvider();
            provider.Add(typeof(IProvideValueTarget), new ValueTargetProvider(target, property));

            var themeValue = new AppThemeBindingExtension
            {
                Dark = dark,
                Light = light
            };
            return ((IMarkupExtension<BindingBase>)themeValue).ProvideValue(provider);
        }

        /// <summary>
        /// Places a label in the given column, binds its Text to textPath on the row item, and sets
        /// its font and size. NoWrap keeps each value on one line instead of letting the row grow
        /// taller.
        /// </summary>
        private static Label CreateCellLabel(int column, string textPath, LayoutOptions horizontalOptions)
        {
            var label = new Label();
            Grid.SetColumn(label, column);
            label.SetBinding(Label.TextProperty, new Binding(textPath));
            label.FontFamily = "Outfit";
            label.FontSize = 17;
            label.HorizontalOptions = horizontalOptions;
            label.LineBreakMode = LineBreakMode.NoWrap;
            return label;
        }
    }
}
