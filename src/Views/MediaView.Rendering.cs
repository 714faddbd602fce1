/*
 * Renders the current media player status onto the view: cover art tinted by a hue hashed from the
 * track or station, a progress bar moved forward from the last reported position, one tile per
 * source, and one volume slider per zone. Each builder compares a string key of its inputs with
 * the one it stored last time (_artKey, _builtSources, _builtZones) and returns without rebuilding
 * when they match. Zone sliders are kept in _zoneControls so later refreshes update them in place,
 * and _settingFromPlayer and _volumeTouchedUtc stop player-driven updates from being sent back as
 * commands or from undoing a recent drag. User actions all go through SendAsync, which shows
 * failures in ErrorLabel and, unless told not to, waits and then calls RefreshNowAsync.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Microsoft.Maui.Controls.Shapes;
using Path = Microsoft.Maui.Controls.Shapes.Path;

namespace Seltabex.Display.Views;

/// <summary>
/// The active source player:
///   • Art      — a generated, accent-tinted cover with source-appropriate iconography.
///                Live radio shows frequency + band instead.
///   • Progress — interpolated on the UI timer from the last reported position;
///                hidden when there is no length to show.
///   • Controls — prev · play/pause · next.
///   • Sources  — one tile per source; the current one carries the accent.
///   • Volume   — a slider per zone.
/// </summary>
public partial class MediaView
{
    private void RenderArt(MediaPlayerStatus p)
    {
        // A controllable player gets the icon for its current source type, with -1 passed when the
        // type is unknown; otherwise the icon is the radio or the note.
        var icon = p.Controllable ? MediaIcons.ForSource(p.CurrentSourceType ?? -1)
                 : p.IsRadio      ? MediaIcons.Radio : MediaIcons.Note;
        // The geometry is assigned only when a different one is chosen, so the same icon isn't set
        // again on every refresh.
        if (ArtSourceIcon.Data != icon) ArtSourceIcon.Data = icon;
        ArtRadio.IsVisible = p.IsRadio;
        Equalizer.IsVisible = !p.IsRadio;

        if (p.IsRadio)
        {
            var kHz = p.TunerBand == "AM";
            // AM is shown in whole kHz and anything else in MHz with one decimal: 1,008,000 Hz on
            // AM gives "1008 kHz · AM", and 98,500,000 Hz gives "98.5 MHz · FM". With no
            // frequency, both labels are blank.
            ArtFrequency.Text = p.TunerFrequencyHz is { } hz ? (kHz ? (hz / 1_000.0).ToString("0") : (hz / 1_000_000.0).ToString("0.0")) : "";
            ArtBand.Text = p.TunerFrequencyHz is null ? "" : kHz ? "kHz · AM" : "MHz · FM";
        }

        // The frequency labels above update on every call, but the colours and the intro animation
        // below run only when this key changes. Radio is keyed by title and frequency, and
        // everything else by title, album and artist.
        var key = p.IsRadio ? $"radio:{p.Title}:{p.TunerFrequencyHz}" : $"{p.Title}|{p.Album}|{p.Artist}";
        if (key == _artKey) return;
        _artKey = key;

        Color a, a2, deep;
        // The three colours share one hue, shifted around the wheel by 0.12 and 0.2 and wrapped
        // with % 1. For example, d = 0.95 gives a2 a hue of 0.07.
        var d = Hue(key);
        a = Color.FromHsla(d, 0.62, 0.52, 1);
        a2 = Color.FromHsla((d + 0.12) % 1, 0.55, 0.24, 1);
        deep = Color.FromHsla((d + 0.2) % 1, 0.6, 0.1, 1);

        Art.Background = new LinearGradientBrush(new GradientStopCollection
        {
            new(a, 0f), new(a2, 0.6f), new(deep, 1f),
        }, new Point(0, 0), new Point(1, 1));
        Art.Shadow = new Shadow
        {
            Brush = new SolidColorBrush(a), Opacity = 0.5f, Radius = 46, Offset = new Point(0, 16),
        };
        // The hero backdrop picks up the cover's hue over its deep navy.
        Hero.Background = new LinearGradientBrush(new GradientStopCollection
        {
            new(Color.FromHsla(d, 0.45, 0.20, 1), 0f),
            new(Color.FromArgb("#0D1330"), 0.55f),
            new(Color.FromArgb("#070A1C"), 1f),
        }, new Point(0, 0), new Point(0.4, 1));

        // The art starts slightly shrunk and grows back to full size over 380 ms. The animation is
        // not awaited.
        Art.Scale = 0.94;
        _ = Art.ScaleToAsync(1, 380, Easing.CubicOut);
    }

    /// <summary>
    /// Runs an xor-then-multiply pass over each character, with unchecked arithmetic so the uint
    /// wraps instead of throwing. The result is one of 360 evenly spaced values in [0, 1), and the
    /// same string always gives the same hue.
    /// </summary>
    private static double Hue(string s)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (var c in s) { hash ^= c; hash *= 16777619; }
            return (hash % 360) / 360.0;
        }
    }

    private void UpdateNotices()
    {
        // The notice block shows when any of the three labels is visible, and PlaceRows runs
        // afterwards because that visibility can change.
        NoticeBlock.IsVisible = OffLabel.IsVisible || ViewOnlyLabel.IsVisible || ErrorLabel.IsVisible;
        PlaceRows();
    }

    private void ApplyArtSize(double size)
    {
        // The icon and the frequency text scale with the art. A size of 300 gives a 132-unit icon
        // and a 72-point frequency.
        Art.WidthRequest = Art.HeightRequest = size;
        ArtSourceIcon.WidthRequest = ArtSourceIcon.HeightRequest = size * 0.44;
        ArtFrequency.FontSize = size * 0.24;
    }

    // ------------------------------------------------------------ Progress bar

    private void RenderProgress(bool tick)
    {
        var status = Player;
        var length = status?.LengthSeconds;
        // Hidden — not blanked — when there is nothing to show. "0:00"/"-0:00" under
        // a bar that never moves is worse than no bar at all. Radio has no timeline.
        var show = status is not null && status.PowerOn != false && !status.IsRadio && length is > 0;
        // Visibility and PlaceRows are touched only when visibility actually flips, not on every
        // timer tick.
        if (ProgressBlock.IsVisible != show)
        {
            ProgressBlock.IsVisible = show;
            PlaceRows();
        }
        // Without a reported position there is nothing to draw, even when the block is visible.
        if (!show || _shownPosition is not { } pos) return;

        // On a timer tick while playing, the elapsed time is added: a position of 30 reported 2.4
        // s ago shows as 32.4. The clamp stops the result from running past the length when the
        // report is stale.
        if (tick && status!.IsPlaying)
            pos += (DateTime.UtcNow - _shownAtUtc).TotalSeconds;
        pos = Math.Clamp(pos, 0, length!.Value);

        _progress.Fraction = pos / length.Value;
        ProgressCanvas.Invalidate();
        PositionLabel.Text = Time(pos);
        // With a length of 215 and a position of 32.4, the labels read "0:32" and "-3:03".
        LengthLabel.Text = "-" + Time(length.Value - pos);
    }

    private static string Time(double seconds)
    {
        // Rounds to whole seconds and adds an hours field from 3600 up: 125 gives "2:05", and 3725
        // gives "1:02:05".
        var t = TimeSpan.FromSeconds(Math.Round(seconds));
        return t.ToString(seconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
    }

    // ----------------------------------------------------------- Source tiles

    private void BuildSources(MediaPlayerStatus p, bool on)
    {
        // Rebuild only when the content changes.
        var signature = string.Join("|", p.Sources.Select(s => $"{s.Id}:{s.Name}:{s.Type}")) + "#"
                      + p.CurrentSourceId + "#" + on + "#" + p.Controllable;
        // The key includes the current source, the power state and controllability, so
        // highlighting and tap handling are rebuilt when any of them changes.
        if (signature == _builtSources) return;
        _builtSources = signature;

        // Both the children and the columns are cleared, and each source then gets an equal star
        // column in list order.
        SourceTiles.Children.Clear();
        SourceTiles.ColumnDefinitions.Clear();
        var i = 0;
        foreach (var s in p.Sources)
        {
            SourceTiles.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // When the player is off, no tile is marked current.
            var current = s.Id == p.CurrentSourceId && on;
            var tile = SourceTile(s, current, p.Controllable && on);
            tile.SetValue(Grid.ColumnProperty, i++);
            SourceTiles.Children.Add(tile);
        }
    }

    private View SourceTile(MediaSourceInfo s, bool current, bool enabled)
    {
        var accent = Color.FromArgb("#C8A96E");
        var icon = new Path
        {
            Data = MediaIcons.ForSource(s.Type), Aspect = Stretch.Uniform,
            WidthRequest = 26, HeightRequest = 26,
            StrokeThickness = 1.8, StrokeLineJoin = PenLineJoin.Round, StrokeLineCap = PenLineCap.Round,
            Fill = Colors.Transparent, HorizontalOptions = LayoutOptions.Center,
        };
        var name = new Label
        {
            Text = s.Name ?? Strings.Format("Media_Source", s.Id + 1),
            FontSize = 13, FontAttributes = current ? FontAttributes.Bold : FontAttributes.None,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        var tile = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 20 },
            Padding = new Thickness(6, 16, 6, 14),
            Content = new VerticalStackLayout { Spacing = 8, Children = { icon, name } },
            Opacity = enabled || current ? 1 : 0.55,
        };

        if (current)
        {
            // The single accent moment on the screen — the source that's playing.
            tile.Background = new LinearGradientBrush(new GradientStopCollection
            {
                new(Color.FromArgb("#F1DDAE"), 0f),
                new(accent, 0.6f),
                new(Color.FromArgb("#9C7E45"), 1f),
            }, new Point(0, 0), new Point(1, 1));
            tile.StrokeThickness = 0;
            tile.Shadow = new Shadow { Brush = new SolidColorBrush(accent), Opacity = 0.45f, Radius = 18, Offset = new Point(0, 6) };
            icon.Stroke = new SolidColorBrush(Color.FromArgb("#0A0E22"));
            name.TextColor = Color.FromArgb("#0A0E22");
        }
        else
        {
            // SetAppThemeColor takes the light-theme value first and the dark-theme value second.
            tile.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, Color.FromArgb("#11162E"));
            tile.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#E3E7EF"), Color.FromArgb("#1F2645"));
            tile.StrokeThickness = 1;
            icon.SetAppThemeColor(Path.StrokeProperty, Color.FromArgb("#D97706"), accent);
            name.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#2A3350"), Color.FromArgb("#C9CFDD"));
        }

        // Only enabled tiles other than the current one get a tap handler. A tap plays a quick
        // press animation, then sends "source" with the captured id and refreshes.
        if (enabled && !current)
        {
            var id = s.Id;
            var tap = new TapGestureRecognizer();
            tap.Tapped += async (_, _) =>
            {
                await tile.ScaleToAsync(0.94, 70);
                await tile.ScaleToAsync(1, 110);
                await SendAsync("source", id);
            };
            tile.GestureRecognizers.Add(tap);
        }
        return tile;
    }

    // ------------------------------------------------------------------ Zones

    private void BuildZones(MediaPlayerStatus p, bool on)
    {
        // Rebuild only when the zones change. Controllable belongs in the signature
        // or the sliders stay greyed when the first build happens before
        // controllability is known.
        var signature = string.Join("|", p.Zones.Select(z => $"{z.Zone}:{z.Name}:{z.Limit}")) + "#" + p.Controllable;
        // _zoneControls is cleared along with the cards because ZoneCard fills it again for each
        // zone.
        if (signature != _builtZones)
        {
            _builtZones = signature;
            ZoneList.Children.Clear();
            _zoneControls.Clear();

            foreach (var z in p.Zones)
                ZoneList.Children.Add(ZoneCard(p, z));
        }

        // Enabled state is reapplied on every call, because the power state is not part of the
        // signature.
        foreach (var (slider, _, _) in _zoneControls.Values)
            slider.IsEnabled = p.Controllable && on;

        // A volume just sent isn't on the player yet when the next refresh lands —
        // don't jerk the slider back to the old value during that lag.
        if (DateTime.UtcNow - _volumeTouchedUtc < TimeSpan.FromSeconds(3)) return;

        // The flag makes the slider handlers ignore these programmatic changes, and finally clears
        // it even if an update throws. Zones without a card or without a reported volume are
        // skipped.
        _settingFromPlayer = true;
        try
        {
            foreach (var z in p.Zones)
            {
                if (!_zoneControls.TryGetValue(z.Zone, out var c)) continue;
                if (z.Volume is not { } v) continue;
                c.slider.Value = v;
                ShowVolume(c.value, c.icon, v, p.Muted == true);
            }
        }
        finally { _settingFromPlayer = false; }
    }

    private View ZoneCard(MediaPlayerStatus p, MediaZone z)
    {
        var accent = Color.FromArgb("#C8A96E");
        // A zone limit of null or 0 or below falls back to the player's VolumeMax as the slider
        // maximum.
        var limit = z.Limit is { } l && l > 0 ? l : p.VolumeMax;

        var icon = new Path
        {
            Data = MediaIcons.Hoejttaler, Aspect = Stretch.Uniform,
            WidthRequest = 24, HeightRequest = 24,
            StrokeThickness = 1.8, StrokeLineJoin = PenLineJoin.Round, StrokeLineCap = PenLineCap.Round,
            Fill = Colors.Transparent, VerticalOptions = LayoutOptions.Center,
        };
        icon.SetAppThemeColor(Path.StrokeProperty, Color.FromArgb("#D97706"), accent);
        var name = new Label
        {
            Text = z.Name ?? Strings.Format("Media_Zone", z.Zone + 1),
            FontSize = 16, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
            WidthRequest = Microsoft.Maui.Devices.DeviceInfo.Idiom == Microsoft.Maui.Devices.DeviceIdiom.Phone ? 84 : 110,
        };
        name.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));
        var value = new Label
        {
            FontSize = 28, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.End,
            WidthRequest = 46, VerticalOptions = LayoutOptions.Center,
        };
        value.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#D97706"), accent);
        var slider = new Slider
        {
            Minimum = 0, Maximum = limit,
            VerticalOptions = LayoutOptions.Center,
            IsEnabled = p.Controllable,
        };
        slider.SetAppThemeColor(Slider.MinimumTrackColorProperty, Color.FromArgb("#D97706"), accent);
        slider.SetAppThemeColor(Slider.MaximumTrackColorProperty, Color.FromArgb("#DCE1EA"), Color.FromArgb("#262D4D"));
        slider.SetAppThemeColor(Slider.ThumbColorProperty, Color.FromArgb("#D97706"), Color.FromArgb("#E9D3A1"));

        var zone = z.Zone;
        // User drags stamp _volumeTouchedUtc, which opens BuildZones' three-second hold, and
        // update the label at once. The rounded volume is sent with refresh off, so the steps of a
        // drag don't each trigger a refresh.
        slider.ValueChanged += async (_, e) =>
        {
            if (_settingFromPlayer) return;
            _volumeTouchedUtc = DateTime.UtcNow;
            ShowVolume(value, icon, (int)Math.Round(e.NewValue), p.Muted == true);
            await SendAsync("volume", (int)Math.Round(e.NewValue), zone, refresh: false);
        };

        var card = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 22 },
            StrokeThickness = 1,
            Padding = new Thickness(18, 10, 20, 10),
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto),
                },
                ColumnSpacing = 12,
            },
        };
        card.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, Color.FromArgb("#11162E"));
        card.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#E3E7EF"), Color.FromArgb("#1F2645"));
        // The columns hold the icon and name at their natural width, with the slider taking the
        // remaining space before the value.
        var g = (Grid)card.Content;
        g.Add(icon, 0);
        g.Add(name, 1);
        g.Add(slider, 2);
        g.Add(value, 3);

        // Keyed by zone number, so a later card with the same number replaces the earlier entry.
        _zoneControls[z.Zone] = (slider, value, icon);
        return card;
    }

    private static void ShowVolume(Label value, Path icon, int volume, bool muted)
    {
        value.Text = volume.ToString();
        // MediaIcons.LydFra is shown when muted or at volume 0, and MediaIcons.Hoejttaler
        // otherwise.
        icon.Data = muted || volume == 0 ? MediaIcons.LydFra : MediaIcons.Hoejttaler;
    }

    // ------------------------------------------------------------- Sending

    private async Task SendAsync(string action, int? value = null, int? zone = null, bool refresh = true)
    {
        // Does nothing without a current status. The error label is hidden and cleared on success,
        // and shown with a message on failure.
        if (Player is not { } status) return;
        var result = await _api.SendMediaCommandAsync(status.Source, action, value, zone);
        ErrorLabel.IsVisible = !result;
        ErrorLabel.Text = result ? "" : Strings.Get("Media_CommandFailed");
        UpdateNotices();

        if (!refresh) return;
        await Task.Delay(400);   // let the head end act on it before asking what happened
        await RefreshNowAsync();
    }

    private static async Task Press(View v)
    {
        // The view shrinks to 0.9 over 70 ms and returns over 140 ms.
        await v.ScaleToAsync(0.9, 70, Easing.CubicOut);
        await v.ScaleToAsync(1, 140, Easing.CubicOut);
    }

    private async void OnPlayTapped(object? sender, TappedEventArgs e)
    {
        // The press animation is not awaited, so it runs alongside the command.
        _ = Press(PlayButton);
        // Play or pause is chosen from the last status received, not from the current state on the
        // device.
        await SendAsync(Player?.IsPlaying == true ? "pause" : "play");
    }

    private async void OnPrevTapped(object? sender, TappedEventArgs e)
    {
        _ = Press(PrevButton);
        await SendAsync("previous");
    }

    private async void OnNextTapped(object? sender, TappedEventArgs e)
    {
        _ = Press(NextButton);
        await SendAsync("next");
    }

    private async void OnMuteTapped(object? sender, TappedEventArgs e)
    {
        // A Muted of null is treated as unmuted, so the tap sends "mute".
        var muted = Player?.Muted == true;
        await SendAsync(muted ? "unmute" : "mute");
    }
}
