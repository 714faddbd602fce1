/*
 * Builds one tappable row of the phone settings menu. The row shows an optional coloured icon
 * tile, a title that follows the app theme, and a chevron on iOS only. Tapping the row hands its
 * section and title to ShowSection.
 */
using Shapes = Microsoft.Maui.Controls.Shapes;
using SettingsRow = Seltabex.Display.Controls.SettingsRow;

namespace Seltabex.Display.Pages;

public partial class SettingsPage : ContentView
	{
		// ---- Phone: samlet menu-rå for et indstillingspunkt (ingen X-knap) ----

		View BuildPhoneMenuRow(Shapes.Geometry? ikon, Color? farve, string titel, VisualElement section)
		{
			// The columns hold the icon (auto), the title (takes the remaining width) and the
			// chevron (auto).
			var row = new Grid
			{
				ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Auto } },
				ColumnSpacing = 14,
				Padding = new Thickness(14, 10),
				MinimumHeightRequest = 52,
			};

			// The icon tile is added only when a geometry is given; a null farve falls back to a
			// slate grey background.
			if (ikon is not null)
			{
				row.Add(new Border
				{
					WidthRequest = 30,
					HeightRequest = 30,
					Padding = (Thickness)6,
					StrokeThickness = 0,
					StrokeShape = new Shapes.RoundRectangle { CornerRadius = 8 },
					BackgroundColor = farve ?? Color.FromArgb("#64748B"),
					VerticalOptions = LayoutOptions.Center,
					Content = new Shapes.Path
					{
						Data = ikon,
						Aspect = Stretch.Uniform,
						Fill = new SolidColorBrush(Colors.White),
						HorizontalOptions = LayoutOptions.Center,
						VerticalOptions = LayoutOptions.Center,
					},
				}, 0, 0);
			}

			// Tail truncation keeps a long title on one line inside the star column.
			var label = new Label { Text = titel, FontSize = 16, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation };
			label.SetAppThemeColor(Label.TextColorProperty,
				light: Color.FromArgb("#0F1A2E"),
				dark: Color.FromArgb("#E8EDF5"));
			row.Add(label, 1, 0);

			// The chevron column gets content only when SettingsRow.IsIos is true.
			if (SettingsRow.IsIos)
			{
				var chevron = new Label { Text = "›", FontSize = 22, VerticalOptions = LayoutOptions.Center };
				chevron.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#A0A7B4"), Color.FromArgb("#5A6480"));
				row.Add(chevron, 2, 0);
			}

			var tap = new TapGestureRecognizer();
			// The lambda captures this row's section and titel, so each row opens its own section.
			tap.Tapped += (_, _) => ShowSection(section, titel);
			row.GestureRecognizers.Add(tap);
			return row;
		}
	}
