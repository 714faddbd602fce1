/*
 * Provides an instrument card that only holds other views in a horizontal row. It shows no data of
 * its own, so Refresh does nothing and Compact is null. In edit mode it adds a dashed outline and
 * a centred hint when the row is empty.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Services;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Platform;

namespace Seltabex.Display.Controls;

public sealed class ContainerCard : ContentView, IInstrumentCard
{
	private readonly Border _outline = new()
	{
		IsVisible = false, InputTransparent = true,
		StrokeThickness = 1.5,
		StrokeDashArray = new DoubleCollection { 5, 4 },
		StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
		BackgroundColor = Colors.Transparent,
	};

	private readonly Label _hint = new()
	{
		IsVisible = false, InputTransparent = true,
		FontFamily = "Outfit", FontSize = 13,
		HorizontalOptions = LayoutOptions.Center,
		VerticalOptions = LayoutOptions.Center,
	};

	public ContainerCard()
	{
		// The first colour is for the light theme and the second for the dark theme.
		_outline.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#D9A64A"), Color.FromArgb("#8A6A2E"));
		_hint.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#8A6A2E"), Color.FromArgb("#C8A96E"));
		// All three children share one grid cell. Row is added last, so it draws on top.
		Content = new Grid { Children = { _outline, _hint, Row } };
	}

	public HorizontalStackLayout Row { get; } = new() { VerticalOptions = LayoutOptions.Start };
	public CompactReading Compact => null;
	public void Refresh(LiveDataStore store) { }

	public void SetEditMode(bool editing, string emptyHint)
	{
		_outline.IsVisible = editing;
		Row.Margin = editing ? new Thickness(30, 0) : new Thickness(0);
		_hint.Text = emptyHint;
		// The hint checks the row's child count only when this method runs. Adding or removing
		// children later does not change it.
		_hint.IsVisible = editing && Row.Children.Count == 0;
	}

	public void SetAlignment(string alignment)
	{
		// Any value other than "center" or "right", including null, aligns the row to the start.
		Row.HorizontalOptions = alignment switch
		{
			"center" => LayoutOptions.Center,
			"right" => LayoutOptions.End,
			_ => LayoutOptions.Start
		};
	}
}
