/*
 * Shows one detail card per battery from the live data store, plus a history panel for a single
 * selected battery. Refresh rebuilds every card on each call, sorted by source and then instance.
 * The selected history key is kept in _historyKey across calls. The chip picker is rebuilt only
 * when that key is missing or no longer present, or when the set of battery keys changes. History
 * loads only after AttachApi has supplied a client; until then the history panel stays hidden.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Controls;

public partial class BatteryFullscreenView : ContentView, IInstrumentCard
{
    private string? _historyKey;
    /// <summary>
    /// Holds the newline-joined battery keys from the last picker build. Comparing it with the
    /// current keys shows when batteries were added or removed, so the picker is not rebuilt on
    /// every refresh.
    /// </summary>
    private string _historyKeysSig = "";
    private IApiClient? _api;

    public BatteryFullscreenView()
    {
        InitializeComponent();
    }

    public void AttachApi(IApiClient api) => _api = api;

    private void BuildHistoryPicker(System.Collections.Generic.List<string> keys, LiveDataStore store)
    {
        HistoryBatteryPicker.Children.Clear();
        // With zero or one battery there is nothing to choose, so the picker is hidden and history
        // follows the only key.
        HistoryBatteryPicker.IsVisible = keys.Count > 1;
        if (keys.Count <= 1) return;

        foreach (var akey in keys)
        {
            var captured = akey;
            var chip = new Border
            {
                Padding = new Thickness(10, 4), Content = new Label
                {
                    Text = store.FindSensorName("battery", captured) ?? captured, FontSize = 11, FontFamily = "Outfit",
                    TextColor = captured == _historyKey ? Color.FromArgb("#C8A96E") : Color.FromArgb("#8A9AB8"),
                },
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 }, StrokeThickness = 1,
                Stroke = captured == _historyKey ? Color.FromArgb("#C8A96E") : Color.FromArgb("#8A9AB8").WithAlpha(0.35f),
            };
            var tap = new TapGestureRecognizer();
            // Rebuilding the whole picker moves the highlight to the tapped chip. The history load
            // is started without being awaited.
            tap.Tapped += (_, _) =>
            {
                FullscreenTapGuard.Mark();
                _historyKey = captured;
                BuildHistoryPicker(keys, store);
                if (_api != null) _ = History.LoadAsync(_api, captured);
            };
            chip.GestureRecognizers.Add(tap);
            HistoryBatteryPicker.Children.Add(chip);
        }
    }

    public void Refresh(LiveDataStore store)
    {
        BatteriesContainer.Children.Clear();

        // The fixed ordering keeps the card order stable between refreshes. It also keeps the key
        // signature stable, so it changes only when the set of batteries changes.
        var bats = store.Batteries.OrderBy(b => b.Source).ThenBy(b => b.Instance).ToList();

        // No battery data received at all: show a placeholder card.
        if (bats.Count == 0)
        {
            BatteriesContainer.Children.Add(BuildBatteryDetailCard(null, "BATTERI"));
            return;
        }

        foreach (var b in bats)
        {
            var label = BatteryLabel.For(store, b, bats.Count);
            BatteriesContainer.Children.Add(BuildBatteryDetailCard(b, label.ToUpperInvariant()));
        }

        var keys = bats.Select(b => b.Key).ToList();
        var sig = string.Join("\n", keys);
        // Covers the first refresh and a selected battery that has disappeared. For example, with
        // keys [a, b] and b selected, if b goes away the keys become [a], a is selected, the
        // picker hides and a's history loads.
        if (_historyKey == null || !keys.Contains(_historyKey))
        {
            _historyKey = keys.FirstOrDefault();
            _historyKeysSig = sig;
            BuildHistoryPicker(keys, store);
            // The panel needs both a key and an API client; without a client it stays hidden even
            // when batteries exist.
            History.IsVisible = _historyKey != null && _api != null;
            if (_historyKey != null && _api != null) _ = History.LoadAsync(_api, _historyKey);
        }
        else if (sig != _historyKeysSig)
        {
            // The selection is still valid here, so only the chips change and the history already
            // shown is not reloaded.
            _historyKeysSig = sig;
            BuildHistoryPicker(keys, store);
        }
    }

    private static View BuildBatteryDetailCard(BatteryValue? battery, string titleText)
    {
        var stack = new VerticalStackLayout
        {
            Spacing = 12,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                EngineRowFactory.Build(Strings.Get("Battery_Voltage"), battery?.VoltageV?.ToString("0.00") ?? "--", "V"),
                EngineRowFactory.Build(Strings.Get("Battery_Current"), battery?.CurrentA?.ToString("0.0") ?? "--", "A"),
                EngineRowFactory.Build(Strings.Get("Battery_Temperature"), battery?.TemperatureK is { } t ? (t - 273.15).ToString("0") : "--", "°C"),
                EngineRowFactory.Build(Strings.Get("Battery_Soc"), battery?.SocPercent?.ToString("0") ?? "--", "%"),
                EngineRowFactory.Build(Strings.Get("Battery_Soh"), battery?.SohPercent?.ToString("0") ?? "--", "%"),
                EngineRowFactory.Build(Strings.Get("Battery_TimeRemaining"), battery?.TimeRemainingMinutes?.ToString("0") ?? "--", "min"),
                EngineRowFactory.Build(Strings.Get("Battery_RippleVoltage"), battery?.RippleVoltageV?.ToString("0.000") ?? "--", "V"),
            }
        };

        // The theme is read when the card is built. Because Refresh rebuilds every card, a theme
        // change shows up on the next refresh.
        var isDark = Application.Current?.RequestedTheme == AppTheme.Dark;
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        var title = new Label
        {
            Text = titleText,
            FontFamily = "Outfit", FontSize = 13,
            TextColor = isDark ? Color.FromArgb("#8A9AB8") : Color.FromArgb("#5A6480")
        };
        Grid.SetColumn(title, 0);
        grid.Children.Add(title);

        var border = new Border { Style = (Style)Application.Current!.Resources["CardBorder"], WidthRequest = 300, Margin = new Thickness(10) };
        border.Content = new VerticalStackLayout
        {
            Spacing = 16,
            Padding = new Thickness(0, 4),
            Children = { grid, stack }
        };
        return border;
    }
}
