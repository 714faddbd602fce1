/*
 * Builds a modal dimmer page over a light card, with an icon ring that toggles the light, a 1–100
 * slider, five fixed brightness steps and three ways to close. The constructor subscribes to the
 * card's PropertyChanged event, and Update then redraws the page from the card whenever its on
 * state, brightness or reachability changes. CloseAsync removes that subscription before popping
 * the page. Brightness goes to the card only when a drag completes or a step is tapped, so slider
 * movement alone only changes the percent label. The _updating flag keeps Update's own slider
 * writes from being treated as user input.
 */
using Seltabex.Display.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Text;
using Font = Microsoft.Maui.Graphics.Font;

namespace Seltabex.Display.Controls;

public sealed partial class DimmerDialog : ContentPage
{
    private readonly LightCardView _card;
    private readonly Border _ring;
    private readonly LightIconDrawable _icon;
    private readonly GraphicsView _iconView;
    private readonly Label _percent;
    private readonly Label _state;
    private readonly Slider _slider;
    /// <summary>
    /// Each step keeps its frame and label so Update can restyle them, and its value for the
    /// selection test.
    /// </summary>
    private readonly List<(Border Frame, Label Text, int Value)> _presets;
    /// <summary>
    /// True only while Update writes the slider value, so OnSliderValueChanged can tell those
    /// writes from a user drag.
    /// </summary>
    private bool _updating;

    private DimmerDialog(LightCardView card)
    {
        _card = card;
        BackgroundColor = Colors.Transparent;
        // The theme is read once here for the panel background, while Update reads it again on
        // every call.
        bool dark = Application.Current?.RequestedTheme == AppTheme.Dark;

        _icon = new LightIconDrawable { IconType = card.IconType };
        _iconView = new GraphicsView { Drawable = _icon, InputTransparent = true };
        _ring = new Border
        {
            WidthRequest = 96, HeightRequest = 96, HorizontalOptions = LayoutOptions.Center,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 48 }, Content = _iconView,
        };
        // The ring only asks the card to flip its state; the visuals follow once the card reports
        // IsOn through OnCardChanged.
        _ring.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(OnToggleTapped) });
        _state = new Label { FontSize = 14, HorizontalOptions = LayoutOptions.Center };
        _percent = new Label { FontSize = 34, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center };
        // With a minimum of 1 the slider cannot express zero, so switching off is done only
        // through the ring.
        _slider = new Slider { Minimum = 1, Maximum = 100 };
        _slider.ValueChanged += OnSliderValueChanged;
        // Handling DragCompleted rather than ValueChanged sends a single brightness value to the
        // card per drag.
        _slider.DragCompleted += OnSliderDragCompleted;

        // Faste trin under slideren.
        _presets = new();
        var presetRow = new HorizontalStackLayout { Spacing = 8, HorizontalOptions = LayoutOptions.Center };
        foreach (int value in new[] { 10, 25, 50, 75, 100 })
        {
            var text = new Label { Text = $"{value} %", FontSize = 14 };
            var frame = new Border
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
                StrokeThickness = 1, Padding = new Thickness(12, 6), Content = text,
            };
            // The foreach variable is new on each iteration, so each closure keeps its own step
            // value, for example 25 for the second frame.
            frame.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => ApplyPreset(value)) });
            _presets.Add((frame, text, value));
            presetRow.Add(frame);
        }

        var close = new Label { Text = Strings.Get("Common_Close"), FontSize = 15, HorizontalOptions = LayoutOptions.Center, Padding = new Thickness(16, 8) };
        close.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(OnCloseTapped) });

        var panel = new Border
        {
            WidthRequest = 420, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            Padding = new Thickness(24, 20), StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 20 },
            BackgroundColor = Color.FromArgb(dark ? "#0D1328" : "#FFFFFF"),
            Content = new VerticalStackLayout
            {
                Spacing = 14,
                Children =
                {
                    new Label { Text = card.GroupName, FontSize = 18, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center },
                    _ring, _state, _percent, _slider, presetRow, close,
                },
            },
        };
        var backdrop = new BoxView { Color = Colors.Black, Opacity = 0.55 };
        backdrop.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(OnBackdropTapped) });
        // The backdrop is added first, so the panel is drawn above it and the backdrop fills the
        // rest of the page.
        Content = new Grid { Children = { backdrop, panel } };

        _card.PropertyChanged += OnCardChanged;
        // Update runs once here so the page shows the card's current state before any change event
        // arrives.
        Update();
    }

    public static async Task ShowAsync(LightCardView card)
    {
        // Only the first window's page is used; without one the dialog is not shown and the task
        // completes at once.
        if (Application.Current?.Windows.FirstOrDefault()?.Page is not Page page)
        {
            return;
        }

        // The push is unanimated, matching the unanimated pop in CloseAsync.
        await page.Navigation.PushModalAsync(new DimmerDialog(card), false);
    }

    private void OnCardChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Other property names are ignored. Update is queued on the main thread because it changes
        // controls.
        if (e.PropertyName is nameof(LightCardView.IsOn) or nameof(LightCardView.Brightness) or nameof(LightCardView.IsReachable))
        {
            MainThread.BeginInvokeOnMainThread(Update);
        }
    }

    private void Update()
    {
        bool dark = Application.Current?.RequestedTheme == AppTheme.Dark;
        bool on = _card.IsOn;
        LightCardView.StyleRing(_ring, on, dark);
        _icon.IsOn = on;
        _icon.IsDark = dark;
        _iconView.Invalidate();
        _state.Text = Strings.Get(on ? "Light_On" : "Light_Off");
        _state.TextColor = on ? Color.FromArgb(dark ? "#7FDBFF" : "#0A7FB5") : Color.FromArgb(dark ? "#8A9AB8" : "#5A6480");

        // Card values outside the slider range are pinned for display; for example 0 shows as 1 %
        // and 150 as 100 %.
        double brightness = Math.Clamp(_card.Brightness, 1, 100);
        _updating = true;
        // The slider is moved only when it differs by a whole unit or more, so a slider at 42.6 is
        // left alone for a card value of 42.
        if (Math.Abs(_slider.Value - brightness) >= 1)
        {
            _slider.Value = brightness;
        }
        _updating = false;

        _percent.Text = $"{Math.Round(brightness)} %";
        _percent.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));
        _percent.Opacity = on ? 1 : 0.5;
        _slider.Opacity = on ? 1 : 0.6;

        Color accent = Color.FromArgb(dark ? "#7FDBFF" : "#0EA5E9");
        foreach ((Border frame, Label text, int value) preset in _presets)
        {
            // A step is highlighted only while the light is on and brightness lies within 1 of it;
            // for example 50.4 selects the 50 % step.
            bool selected = on && Math.Abs(brightness - preset.value) < 1;
            preset.frame.Stroke = selected ? accent : Color.FromArgb(dark ? "#2A3350" : "#D8DCE6");
            preset.frame.BackgroundColor = selected ? accent.WithAlpha(0.15f) : Colors.Transparent;
            preset.text.TextColor = selected ? accent : Color.FromArgb(dark ? "#E8EDF5" : "#0F1A2E");
        }
    }

    private async Task CloseAsync()
    {
        _card.PropertyChanged -= OnCardChanged;
        // This check lets a second close request do nothing, for example a back press arriving
        // after a backdrop tap has already popped the page.
        if (Navigation.ModalStack.Contains(this))
        {
            await Navigation.PopModalAsync(animated: false);
        }
    }

    protected override bool OnBackButtonPressed()
    {
        _ = CloseAsync();
        // Returning true consumes the back press, and the close runs without being awaited.
        return true;
    }

    private async void OnCloseTapped() => await CloseAsync();
    private async void OnBackdropTapped() => await CloseAsync();
    private void OnToggleTapped() => _card.SetOn(!_card.IsOn);
    private void OnSliderValueChanged(object? sender, ValueChangedEventArgs e)
    {
        if (!_updating)
        {
            _percent.Text = $"{Math.Round(e.NewValue)} %";
        }
    }

    private void OnSliderDragCompleted(object? sender, EventArgs e)
    {
        // Dragging while the light is off first switches it on and then sends the dragged value.
        var value = _slider.Value;
        if (!_card.IsOn)
        {
            _card.SetOn(true);
        }

        _card.SetBrightness(value);
    }

    private void ApplyPreset(int value)
    {
        if (!_card.IsOn)
        {
            _card.SetOn(true);
        }

        _card.SetBrightness(value);
        // The redraw runs at once from the card's properties instead of waiting for the queued
        // change callback.
        Update();
    }
}
