/*
 * Shows a dimmer card whose group-name label, percent text, border colours, slider and light icon
 * follow the GroupName, Level and IconType bindable properties and the app's light or dark theme.
 * A change to any of the three properties, and any slider move through Level, ends in Refresh,
 * which redraws everything from the current values.
 */
namespace Seltabex.Display.Controls;

public partial class DimmerCardView : ContentView {
	public static readonly BindableProperty GroupNameProperty = BindableProperty.Create(nameof(GroupName), typeof(string), typeof(DimmerCardView),
		defaultValue: "Lysdæmper", propertyChanged: OnChanged);
	public string GroupName { get => (string)GetValue(GroupNameProperty); set => SetValue(GroupNameProperty, value); }

	public static readonly BindableProperty LevelProperty = BindableProperty.Create(nameof(Level), typeof(double), typeof(DimmerCardView),
		defaultValue: 65.0, defaultBindingMode: BindingMode.TwoWay, propertyChanged: OnChanged);
	public double Level { get => (double)GetValue(LevelProperty); set => SetValue(LevelProperty, value); }

	public static readonly BindableProperty IconTypeProperty = BindableProperty.Create(nameof(IconType), typeof(LightIconType), typeof(DimmerCardView),
		defaultValue: LightIconType.Strip, propertyChanged: OnChanged);
	public LightIconType IconType { get => (LightIconType)GetValue(IconTypeProperty); set => SetValue(IconTypeProperty, value); }

	readonly LightIconDrawable _iconDrawable = new();

	public DimmerCardView() {
		// InitializeComponent must run first, since it creates IconCanvas, DimSlider and the
		// labels used below.
		InitializeComponent();
		IconCanvas.Drawable = _iconDrawable;
		// Default values raise no propertyChanged, so the default Level of 65 and the first
		// Refresh have to be applied here by hand.
		DimSlider.Value = Level;
		Refresh();
	}

	static void OnChanged(BindableObject b, object o, object n) => ((DimmerCardView)b).Refresh();
	/// <summary>
	/// Writing Level fires OnChanged and so Refresh, which sets the slider back to this same value.
	/// </summary>
	void OnSliderChanged(object sender, double newValue) => Level = newValue;

	void Refresh() {
		var isDark = Application.Current?.RequestedTheme == AppTheme.Dark;
		// Any level above zero counts as on, so even 0.5 gets the lit amber styling.
		var on         = Level > 0;
		var amberColor = isDark ? Color.FromArgb("#C8A96E") : Color.FromArgb("#9A6008");

		GroupNameLabel.Text = GroupName;
		// The cast truncates, so 65.9 shows as "65%".
		PercentLabel.Text   = $"{(int)Level}%";
		PercentLabel.TextColor = on ? amberColor
			: isDark ? Color.FromArgb("#5A6880") : Color.FromArgb("#8090C8");

		if (on)
		{
			CardBorder.BackgroundColor = isDark ? Color.FromArgb("#1A1508") : Color.FromArgb("#FFFCF0");
			CardBorder.Stroke = isDark ? Color.FromArgb("#5A4820") : Color.FromArgb("#B47A0A");
		}
		else
		{
			CardBorder.BackgroundColor = isDark ? Color.FromArgb("#080C1A") : Color.FromArgb("#141E50");
			CardBorder.Stroke = isDark ? Color.FromArgb("#1A2240") : Color.FromArgb("#0F1C41");
		}

		GroupNameLabel.TextColor = on
			? isDark ? Color.FromArgb("#C8A040") : Color.FromArgb("#2A1A00")
			: isDark ? Color.FromArgb("#8A9AB8") : Color.FromArgb("#8090C8");

		DimSlider.Value = Level;
		_iconDrawable.IsOn       = on;
		_iconDrawable.IconType   = IconType;
		_iconDrawable.IsDark     = isDark;
		// The drawable only keeps state, so the canvas must be invalidated to redraw with it.
		IconCanvas.Invalidate();
	}
}
