/*
 * Lists every entry of AlarmSounds.All as a tappable row, marks the one AlarmSounds.Get returns
 * for the chosen alarm kind, and rebuilds the whole list after each selection. The player comes
 * from the app's service container and may be absent. In that case a selection is still saved but
 * nothing plays. Any preview is stopped both by the header's close button and when the page
 * disappears, and the optional callback lets the opener react once the page is gone.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Seltabex.Display.Views;

/// <summary>
/// Picker for which audio file each alarm type plays. Live-saves into
/// <see cref="AlarmSounds"/>; previews on tap.
/// </summary>
public sealed class AlarmSoundPage : ContentPage
{
    private readonly bool _ais;
    /// <summary>
    /// Resolved with GetService, so it is null when no AlarmSoundService is registered. Every use
    /// goes through a null check.
    /// </summary>
    private readonly AlarmSoundService? _player;
    private readonly VerticalStackLayout _list;
    /// <summary>
    /// Invoked from OnDisappearing so the caller can refresh whatever shows the current sound.
    /// </summary>
    private readonly Action? _closed;

    /// <summary>
    /// Push modal. <paramref name="ais"/> true = the AIS
    /// collision sound; false = general alarm sound.
    /// </summary>
    public static Task ShowAsync(INavigation nav, bool ais, Action? closed = null)
    {
        var p = new AlarmSoundPage(ais, closed);
        NavigationPage.SetHasNavigationBar(p, false);
        return nav.PushModalAsync(new NavigationPage(p), false);
    }

    private AlarmSoundPage(bool ais, Action? closed)
    {
        _closed = closed;
        _ais = ais;

        _player = IPlatformApplication.Current?.Services
            .GetService<AlarmSoundService>();

        BackgroundColor = AutomationsPage.PageBg;

        _list = new VerticalStackLayout { Spacing = 0 };

        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
        };
        root.Add(PageHeader.Build(
            Strings.Get(ais ? "AlarmSound_AisTitle" : "AlarmSound_GeneralTitle"),
            null,
            async () =>
            {
                // The preview is stopped before the modal is popped so no sound keeps playing
                // after the picker closes.
                _player?.StopPreview();
                await Navigation.PopModalAsync(false);
            }), 0, 0);
        root.Add(new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 8, 16, 32),
                Spacing = 12,
                Children =
                {
                    AutomationsPage.Small(Strings.Get("AlarmSound_Help")),
                    AutomationsPage.Card(_list),
                },
            },
        }, 0, 1);
        Content = root;

        Render();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _player?.StopPreview();
        _closed?.Invoke();
    }

    /// <summary>
    /// Clears and rebuilds every row, so after a selection the bold text and check mark move to the
    /// newly saved sound. A divider goes before each row except the first.
    /// </summary>
    private void Render()
    {
        _list.Children.Clear();
        var current = AlarmSounds.Get(_ais).Id;
        var first = true;

        foreach (var a in AlarmSounds.All)
        {
            if (!first)
            {
                _list.Add(new BoxView
                {
                    HeightRequest = 1,
                    Color = AutomationsPage.CardStroke,
                    Margin = new Thickness(0),
                });
            }
            first = false;

            var selected = a.Id == current;
            var row = new Grid
            {
                Padding = new Thickness(4, 12),
                ColumnSpacing = 12,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
            };
            row.Add(new Label
            {
                Text = Strings.Get(a.NameKey),
                FontFamily = "Outfit",
                FontSize = 16,
                TextColor = AutomationsPage.Text,
                FontAttributes = selected ? FontAttributes.Bold : FontAttributes.None,
                VerticalOptions = LayoutOptions.Center,
            }, 0, 0);
            row.Add(new Label
            {
                Text = selected ? "✓" : "",
                FontSize = 18,
                TextColor = AutomationsPage.Gold,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center,
            }, 1, 0);

            var tap = new TapGestureRecognizer();
            // Each handler captures its own loop entry. The choice is saved and the list redrawn
            // before the preview is awaited, so the check mark moves even if playback is slow or
            // the player is missing.
            tap.Tapped += async (_, _) =>
            {
                AlarmSounds.Set(_ais, a.Id);
                Render();
                if (_player is not null) await _player.PreviewAsync(a);
            };
            row.GestureRecognizers.Add(tap);
            _list.Add(row);
        }
    }
}
