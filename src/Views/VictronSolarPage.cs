/*
 * The page builds its whole layout in code, then on each load refreshes from the API client. A
 * refresh fetches the configured charger store and the nearby-device scan, then rebuilds two card
 * lists from them. A dispatcher timer repeats that refresh while the page is shown and is stopped
 * on unload or close. The three form entries are shared state: a card's edit or add tap fills
 * them, and a save sends their contents and clears them. A save's answer is held for a few minutes
 * so later refreshes show it, and removing a charger drops that hold; the save, remove and close
 * taps, the load and the timer all run their work through SafeAsync.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Views;

/// <summary>
/// Victron solar charger setup: lists the chargers the car has heard, lets the driver
/// configure a new one, and shows each charger's live data. Built in code — a setup
/// screen shows a handful of fields, so it is easier to follow in one place.
/// </summary>
public sealed class VictronSolarPage : ContentPage
{
    /// <summary>
    /// Source of every read and write on this page; its TalksToCloud flag also sets the timer
    /// interval and the status wording.
    /// </summary>
    private readonly IApiClient _api;
    /// <summary>
    /// Emptied and refilled with one card per charger on each refresh that gets an answer.
    /// </summary>
    private readonly VerticalStackLayout _configured = new() { Spacing = 10 };
    private readonly VerticalStackLayout _nearby = new() { Spacing = 10 };
    /// <summary>
    /// Keyed by MAC and kept for the life of the page, so the nearby list only grows; a later
    /// sighting of the same MAC replaces the earlier entry.
    /// </summary>
    private readonly Dictionary<string, VictronNearbyDevice> _seen = new();
    private readonly Label _status;
    private readonly Entry _mac;
    private readonly Entry _key;
    private readonly Entry _name;
    private readonly Label _formMessage;
    /// <summary>
    /// Created on the first Loaded and reused after that, so a page shown again restarts the same
    /// timer instead of adding a second one.
    /// </summary>
    private IDispatcherTimer? _timer;
    /// <summary>
    /// Set for the length of a refresh; a refresh that finds it set returns at once instead of
    /// waiting.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The store as returned by the last successful save, with the UTC time of that save in
    /// _savedUtc.
    /// </summary>
    private SolarInfo? _savedSolar;
    private DateTime _savedUtc;

    /// <summary>
    /// Read on each access, so each color is fixed when a view is built; cards pick up a theme
    /// change on the next refresh because they are rebuilt then.
    /// </summary>
    private static bool Dark => Application.Current?.RequestedTheme == AppTheme.Dark;
    private static Color Gold => Color.FromArgb(Dark ? "#C8A96E" : "#B45309");
    private static Color Muted => Color.FromArgb(Dark ? "#8A9AB8" : "#5A6480");
    private static Color Text => Color.FromArgb(Dark ? "#E8EDF5" : "#0F1A2E");
    private static Color Good => Color.FromArgb(Dark ? "#5FD08F" : "#1E8A4C");
    private static Color Warn => Color.FromArgb(Dark ? "#E8B65A" : "#B45309");
    private static Color Bad => Color.FromArgb(Dark ? "#F07A6E" : "#C2410C");

    /// <summary>
    /// The constructor is private, so this is the way in: the page is wrapped in a NavigationPage
    /// with its bar hidden and pushed modally without animation, and CloseAsync pops it the same
    /// way.
    /// </summary>
    public static Task ShowAsync(INavigation nav, IApiClient api)
    {
        var page = new VictronSolarPage(api);
        NavigationPage.SetHasNavigationBar(page, false);
        return nav.PushModalAsync(new NavigationPage(page), false);
    }

    private VictronSolarPage(IApiClient api)
    {
        _api = api;
        BackgroundColor = Color.FromArgb(Dark ? "#07091A" : "#F2F3F7");
        _status = new Label { FontFamily = "Outfit", FontSize = 13, TextColor = Muted };
        _formMessage = new Label { FontFamily = "Outfit", FontSize = 13, TextColor = Muted, IsVisible = false };
        _mac = Field("Solar_Mac", Keyboard.Text);
        _key = Field("Solar_Key", Keyboard.Text);
        _name = Field("Solar_Name", Keyboard.Text);

        var save = new Button
        {
            Text = Strings.Get("Solar_Save"),
            FontFamily = "Outfit",
            BackgroundColor = Gold,
            TextColor = Colors.White,
            CornerRadius = 10,
            HorizontalOptions = LayoutOptions.Start,
            Padding = new Thickness(24, 8),
        };
        // Clicked is an event, so the lambda cannot be awaited by its caller; SafeAsync turns a
        // failed save into a status line instead of a lost exception.
        save.Clicked += async (_, _) => await SafeAsync(SaveAsync);

        var scroll = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 16, 16, 32),
                Spacing = 12,
                Children =
                {
                    Heading("Solar_Configured"),
                    _configured,
                    Heading("Solar_Nearby"),
                    _nearby,
                    Heading("Solar_AddTitle"),
                    Box(new VerticalStackLayout
                    {
                        Spacing = 8,
                        Children =
                        {
                            _mac,
                            _key,
                            _name,
                            new Label
                            {
                                Text = Strings.Get("Solar_KeyHelp"),
                                FontFamily = "Outfit",
                                FontSize = 12,
                                TextColor = Muted,
                            },
                            save,
                            _formMessage,
                        },
                    }),
                },
            },
        };
        // The scroll view goes in the Star row, so it fills the height left under the header row,
        // which is sized to its content.
        Grid.SetRow(scroll, 1);

        Content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
            Children =
            {
                new VerticalStackLayout
                {
                    Spacing = 2,
                    Children =
                    {
                        PageHeader.Build(Strings.Get("Solar_SetupTitle"), null, () => SafeAsync(CloseAsync)),
                        new VerticalStackLayout
                        {
                            Spacing = 4,
                            Padding = new Thickness(64, 0, 16, 8),
                            Children =
                            {
                                new Label
                                {
                                    Text = Strings.Get("Solar_SetupIntro"),
                                    FontFamily = "Outfit",
                                    FontSize = 13,
                                    TextColor = Muted,
                                },
                                _status,
                            },
                        },
                    },
                },
                scroll,
            },
        };

        // Loaded can fire again when the page returns to screen. The first refresh runs before the
        // timer starts, so the first tick comes one full interval after load.
        Loaded += async (_, _) =>
        {
            await SafeAsync(RefreshAsync);
            if (_timer != null)
            {
                _timer.Start();
                return;
            }

            _timer = Dispatcher.CreateTimer();
            // Polling via the cloud every 30 seconds, against 5 seconds when talking locally; the
            // interval is fixed when the timer is created.
            _timer.Interval = TimeSpan.FromSeconds(_api.TalksToCloud ? 30 : 5);
            _timer.Tick += async (_, _) => await SafeAsync(RefreshAsync);
            _timer.Start();
        };
        // Only stopped, not discarded, so the next Loaded can restart it.
        Unloaded += (_, _) => _timer?.Stop();
    }

    /// <summary>
    /// Every tap handler awaits its work; the platform swallows a throw out of one of
    /// those, so without this a failed refresh or save becomes a silent dead button.
    /// </summary>
    private async Task SafeAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // The whole exception, stack trace included, goes to the debug log; the status line
            // gets only its type name and message.
            DebugLog.Write("Solceller", $"Fejl på Victron-siden: {ex}");
            try
            {
                _status.Text = Strings.Format("Solar_Error", ex.GetType().Name + ": " + ex.Message);
                _status.TextColor = Bad;
            }
            catch
            {
                /* the page itself is already gone */
            }
        }
    }

    private async Task RefreshAsync()
    {
        // A tick that arrives during a slow cloud fetch is dropped rather than queued, and so is
        // the refresh that a save or remove requests while one is already running.
        if (_busy)
            return;

        _busy = true;
        try
        {
            // Asking the car takes under a second when it is in range, longer when the page
            // is reached over the cloud — and on a wake from standby it can take a while.
            // Show something immediately on that leg, or the page looks dead for ten seconds.
            var remote = _api.TalksToCloud;
            if (remote && _configured.Children.Count == 0)
                _status.Text = Strings.Get("Solar_ViaCloud");

            // The two fetches run one after the other, so a refresh takes the sum of both round
            // trips.
            var solar = await _api.GetVictronSolarAsync();
            // The scan runs in the carradio behind an open setup screen, so one fetch only
            // ever catches a sliver of the devices around.  Asking on a loop, and keeping
            // each one once seen, builds up the full list while the driver is looking at it.
            var nearby = await _api.GetVictronDevicesAsync();

            // A save answers with the store at that moment.  After its own debounce the car
            // writes the file and announces it, and a refresh that arrives before that went
            // on to erase what was just added — so hold the save's answer briefly.
            if (_savedSolar is { } held && DateTime.UtcNow - _savedUtc < TimeSpan.FromMinutes(3))
                solar = held;

            // With neither answer, the method returns before the lists are cleared, so the cards
            // from the last good refresh stay on screen under the error text.
            if (solar == null && nearby == null)
            {
                _status.Text = remote
                    ? (_api.LastError is { Length: > 0 } why ? why : Strings.Get("Solar_NeedsUpdate"))
                    : Strings.Get("Solar_NeedsUpdate");
                return;
            }

            // A radio problem from the scan wins over one from the store; any non-null value shows
            // the same fixed message, whatever its content.
            _status.Text = (nearby?.RadioProblem
                ?? solar?.RadioProblem) is not null
                ? Strings.Get("Solar_RadioProblem")
                : remote ? Strings.Get("Solar_ViaCloud") : Strings.Get("Solar_Listening");

            _configured.Children.Clear();
            // A null store with a scan answer still shows the "none configured" note rather than
            // leaving the section empty.
            var chargers = solar?.Chargers ?? new List<SolarCharger>();
            if (chargers.Count == 0)
                _configured.Add(Note("Solar_NoneConfigured"));
            foreach (var charger in chargers)
                _configured.Add(ChargerCard(charger));

            _nearby.Children.Clear();
            // New sightings are merged into _seen before the list is drawn, so a device missing
            // from this scan keeps its earlier card.
            foreach (var device in nearby?.Devices ?? new List<VictronNearbyDevice>())
                _seen[device.Mac] = device;
            var devices = _seen.Values;
            if (devices.Count == 0)
                _nearby.Add(Note("Solar_NoneNearby"));
            foreach (var device in devices)
                _nearby.Add(DeviceCard(device));
        }
        finally
        {
            _busy = false;
        }
    }

    private View ChargerCard(SolarCharger c)
    {
        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            Children =
            {
                new Label
                {
                    // A charger saved without a name is titled by its MAC.
                    Text = string.IsNullOrWhiteSpace(c.Name) ? c.Mac : c.Name,
                    FontFamily = "Outfit",
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 17,
                    TextColor = Text,
                },
            },
        };
        var remove = new Label
        {
            Text = Strings.Get("Solar_Remove"),
            FontFamily = "Outfit",
            FontSize = 13,
            TextColor = Bad,
            VerticalOptions = LayoutOptions.Center,
        };
        // The handler captures this card's charger, so each card's remove acts only on its own
        // MAC.
        remove.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await SafeAsync(() => RemoveAsync(c))) });
        header.Children.Add(remove);
        Grid.SetColumn(remove, 1);

        var body = new VerticalStackLayout
        {
            Spacing = 4,
            Children =
            {
                header,
                new Label { Text = c.Mac, FontFamily = "DMMonoLight", FontSize = 12, TextColor = Muted },
            },
        };

        // Cases are tried in order. For example, Status "ok" with Age 120 and PvPowerW 245.6 gives
        // "246 W" plus whichever other readings are present, in green; the same status with Age
        // 400 or no age gives the not-seen text in grey.
        var (text, color) = c.Status switch
        {
            "ok" when c.Age is double age && age < 300 => (
                BusDataText.Join(
                    c.PvPowerW is { } pv ? $"{pv:0} W" : null,
                    c.YieldTodayKWh is { } kwh ? Strings.Format("Solar_TodayValue", kwh.ToString("0.00")) : null,
                    c.BatteryVoltageV is { } v ? $"{v:0.00} V" : null,
                    c.BatteryCurrentA is { } a ? $"{a:0.0} A" : null,
                    SolarInstrumentCardText(c.State)),
                Good),
            // The store always holds the last reading; past these windows it is no longer
            // worth trusting, so it is shown as old rather than mixed in with a live read.
            "ok" => (Strings.Get("Solar_NotSeen"), Muted),
            "wrongKey" => (Strings.Get("Solar_WrongKey"), Bad),
            "notSolar" => (Strings.Get("Solar_NotSolar"), Warn),
            _ => (Strings.Get("Solar_NotSeen"), Muted),
        };

        body.Children.Add(new Label
        {
            Text = text,
            FontFamily = "Outfit",
            FontSize = 14,
            TextColor = color,
        });

        // Signal strength is shown only when the store has an RSSI for this charger.
        if (c.Rssi is { } rssi)
            body.Add(SignalLabel(rssi));

        var edit = new Label
        {
            Text = Strings.Get("Solar_Edit"),
            FontFamily = "Outfit",
            FontSize = 12,
            TextColor = Gold,
            Margin = new Thickness(0, 4, 0, 0),
        };
        // Editing copies MAC and name into the form but leaves the key blank; SaveAsync sends a
        // blank key as null, and the placeholder tells the driver that leaving it empty keeps the
        // stored key.
        edit.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() =>
            {
                _mac.Text = c.Mac;
                _name.Text = c.Name;
                _key.Text = "";
                _key.Placeholder = Strings.Get("Solar_KeyKeep");
            }),
        });
        body.Children.Add(edit);

        return Box(body);
    }

    private View DeviceCard(VictronNearbyDevice d)
    {
        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            Children =
            {
                new Label
                {
                    Text = string.IsNullOrWhiteSpace(d.Name)
                        ? Strings.Get("Solar_Kind_" + d.Kind)
                        : d.Name,
                    FontFamily = "Outfit",
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 15,
                    TextColor = Text,
                },
            },
        };

        // Only an unconfigured device of kind "solar" gets an add link; a configured one gets a
        // marker label, and other unconfigured kinds get nothing in the second column.
        if (!d.Configured && d.Kind == "solar")
        {
            var add = new Label
            {
                Text = Strings.Get("Solar_Add"),
                FontFamily = "Outfit",
                FontSize = 13,
                TextColor = Gold,
                VerticalOptions = LayoutOptions.Center,
            };
            add.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    _mac.Text = d.Mac;
                    _name.Text = d.Name ?? "";
                    _key.Text = "";
                    // Restores the normal placeholder in case an earlier edit tap set the keep-key
                    // wording.
                    _key.Placeholder = Strings.Get("Solar_Key");
                    // Focus goes to the key entry, the one field this tap leaves empty.
                    _key.Focus();
                }),
            });
            header.Children.Add(add);
            Grid.SetColumn(add, 1);
        }
        else if (d.Configured)
        {
            header.Add(new Label
            {
                Text = Strings.Get("Solar_IsConfigured"),
                FontFamily = "Outfit",
                FontSize = 12,
                TextColor = Muted,
                VerticalOptions = LayoutOptions.Center,
            }, 1, 0);
        }

        var body = new VerticalStackLayout
        {
            Spacing = 3,
            Children =
            {
                header,
                new Label
                {
                    Text = BusDataText.Join(
                        Strings.Get("Solar_Kind_" + d.Kind),
                        d.Mac,
                        d.ModelId),
                    FontFamily = "DMMonoLight",
                    FontSize = 12,
                    TextColor = Muted,
                },
            },
        };

        if (d.Rssi is { } rssi)
            body.Add(SignalLabel(rssi));

        return Box(body);
    }

    private static Label SignalLabel(int rssi)
    {
        // Patterns are tried top down: -70 is good, -80 is ok, -90 is weak; the boundaries -75 and
        // -88 fall in the better band.
        var (key, color) = rssi switch
        {
            >= -75 => ("Solar_SignalGood", Good),
            >= -88 => ("Solar_SignalOk", Warn),
            _ => ("Solar_SignalWeak", Bad),
        };
        return new Label
        {
            Text = Strings.Format("Solar_Signal", rssi, Strings.Get(key)),
            FontFamily = "Outfit",
            FontSize = 12,
            TextColor = color,
        };
    }

    /// <summary>
    /// Uses the instrument card's own state wording, so the setup card and the card elsewhere
    /// describe a state the same way.
    /// </summary>
    private static string SolarInstrumentCardText(string? state) =>
        Controls.SolarInstrumentCard.StateText(state);

    private async Task SaveAsync()
    {
        // The message is shown before the network call, so a slow save does not look like a tap
        // that did nothing.
        _formMessage.IsVisible = true;
        _formMessage.TextColor = Muted;
        _formMessage.Text = Strings.Get("Solar_Saving");

        // Null entries become empty strings; a blank key becomes null so an existing key is not
        // overwritten with an empty one.
        var solar = await _api.SaveVictronChargerAsync(
            _mac.Text?.Trim() ?? "",
            _name.Text?.Trim() ?? "",
            string.IsNullOrWhiteSpace(_key.Text) ? null : _key.Text.Trim());
        _formMessage.IsVisible = true;

        // A null answer means the save failed; the client's last error is shown if it has one,
        // otherwise a generic message, and the form keeps its contents for another try.
        if (solar == null)
        {
            _formMessage.Text = _api.LastError ?? Strings.Get("Solar_SaveFailed");
            _formMessage.TextColor = Bad;
            return;
        }

        // This answer overrides the fetched store in RefreshAsync for three minutes from now.
        _savedSolar = solar;
        _savedUtc = DateTime.UtcNow;
        _formMessage.Text = Strings.Get("Solar_Saved");
        _formMessage.TextColor = Good;
        // The entries are cleared only after a successful save, and the key placeholder reset from
        // any keep-key wording.
        _mac.Text = _key.Text = _name.Text = "";
        _key.Placeholder = Strings.Get("Solar_Key");
        // Redraws the lists from the held answer at once; if a timer refresh is running, this call
        // returns immediately and the next tick shows the change.
        await RefreshAsync();
    }

    private async Task RemoveAsync(SolarCharger c)
    {
        var who = string.IsNullOrWhiteSpace(c.Name) ? c.Mac : c.Name;
        // The confirm dialog names the charger by name, or by MAC when the name is blank;
        // cancelling leaves everything untouched.
        if (!await DisplayAlert(Strings.Get("Solar_Remove"),
            Strings.Format("Solar_RemoveConfirm", who),
            Strings.Get("Solar_Remove"), Strings.Get("Common_Cancel")))
            return;

        // Dropped before removal, or the held save answer would keep listing the removed charger
        // for up to three minutes.
        _savedSolar = null;
        // The call's result is not checked here; the refresh that follows shows what the store now
        // holds.
        await _api.RemoveVictronChargerAsync(c.Mac);
        await RefreshAsync();
    }

    private async Task CloseAsync()
    {
        // The timer is stopped first so no tick runs against a page that is being popped.
        _timer?.Stop();
        await Navigation.PopModalAsync(animated: false);
    }

    /// <summary>
    /// Spell check and prediction are off so the entered MAC and key reach the save unchanged by
    /// autocorrection.
    /// </summary>
    private static Entry Field(string placeholderKey, Keyboard keyboard) => new()
    {
        Placeholder = Strings.Get(placeholderKey),
        Keyboard = keyboard,
        FontFamily = "Outfit",
        FontSize = 15,
        TextColor = Text,
        PlaceholderColor = Muted,
        IsSpellCheckEnabled = false,
        IsTextPredictionEnabled = false,
    };

    /// <summary>
    /// Section headings are the localized text upper-cased with the invariant culture.
    /// </summary>
    private static Label Heading(string key) => new()
    {
        Text = Strings.Get(key).ToUpperInvariant(),
        FontFamily = "Outfit",
        FontSize = 11,
        TextColor = Muted,
        Margin = new Thickness(4, 8, 0, 0),
    };

    private static Label Note(string key) => new()
    {
        Text = Strings.Get(key),
        FontFamily = "Outfit",
        FontSize = 13,
        TextColor = Muted,
        Margin = new Thickness(4, 0),
    };

    /// <summary>
    /// The shared rounded card frame used for charger cards, device cards and the add form, with
    /// stroke and fill chosen from the theme at build time.
    /// </summary>
    private static Border Box(View content) => new()
    {
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
        Stroke = Color.FromArgb(Dark ? "#1F2A4A" : "#E3E7EE"),
        StrokeThickness = 1,
        BackgroundColor = Dark ? Color.FromArgb("#111A30") : Colors.White,
        Padding = new Thickness(16, 12),
        Content = content,
    };
}
