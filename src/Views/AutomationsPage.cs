/*
 * Loads the automation settings and the device list through the API client, then renders scenes as
 * tiles, flows as cards and, on a local unit, a run log that refreshes every five seconds while
 * the page is shown. Editor pages get a copy of a scene or flow and call back into the save,
 * delete and run methods here. Those methods change _settings first, send the whole object, and
 * put the earlier lists back if the save fails. After a successful save, the server's returned
 * settings replace the local ones, the page is rebuilt and the static Saved event fires. The
 * static styling helpers and theme colours let the editors match this page.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;

namespace Seltabex.Display.Views;

/// <summary>
/// Flows hub: scenes, automations and the run history, on one scrollable page.
/// </summary>
public sealed class AutomationsPage : ContentPage
{
    /// <summary>
    /// All loading, saving and running goes through this client, and its LastError fills the status
    /// and alert texts after a failed call.
    /// </summary>
    readonly IApiClient _api;
    readonly LiveDataStore _store;
    /// <summary>
    /// When true, no log is fetched or shown, and a successful run only shows a queued notice.
    /// </summary>
    readonly bool _remote;

    /// <summary>
    /// Cleared and refilled on every Render, so scene tiles and flow cards are never updated in
    /// place.
    /// </summary>
    readonly VerticalStackLayout _body = new() { Spacing = 12 };
    readonly Label _status = new() { FontFamily = "Outfit", FontSize = 13 };
    /// <summary>
    /// Stays null until the first successful load, and every save path returns false while it is
    /// null.
    /// </summary>
    AutomationSettings? _settings;
    /// <summary>
    /// Feeds the step pickers through Options and stays an empty list when the device call returns
    /// null.
    /// </summary>
    List<ShellyDevice> _shelly = new();
    /// <summary>
    /// Only created after the first load on a local unit.
    /// </summary>
    IDispatcherTimer? _timer;
    /// <summary>
    /// RefreshLogAsync refills this list in place, and _logCard wraps it once so Render re-adds the
    /// same card instead of building a new one.
    /// </summary>
    readonly VerticalStackLayout _log = new() { Spacing = 4 };
    Border? _logCard;

    /// <summary>
    /// Opens the page as its own modal stack.
    /// </summary>
    public static Task ShowAsync(INavigation nav, IApiClient api, LiveDataStore store, bool remote)
    {
        // The NavigationPage lets editors be pushed onto this modal stack, and its bar is hidden
        // because the page header in grid row 0 provides the close action.
        var page = new AutomationsPage(api, store, remote);
        NavigationPage.SetHasNavigationBar(page, false);
        return nav.PushModalAsync(new NavigationPage(page), false);
    }

    /// <summary>
    /// Private, so pages are only created through ShowAsync.
    /// </summary>
    AutomationsPage(IApiClient api, LiveDataStore store, bool remote)
    {
        _api = api;
        _store = store;
        _remote = remote;
        BackgroundColor = PageBg;
        _status.TextColor = Muted;

        // Row 0 sizes itself to the header, and row 1 gives the remaining height to the scroll
        // view.
        var root = new Grid { RowDefinitions = { new(GridLength.Auto), new(GridLength.Star) } };
        root.Add(PageHeader.Build(Strings.Get("Flows_Title"), null, async () =>
            await Navigation.PopModalAsync(false)), 0, 0);

        var scroll = new ScrollView();
        var content = new VerticalStackLayout { Padding = new Thickness(16, 8, 16, 32), Spacing = 12 };
        content.Children.Add(new Label
        {
            Text = Strings.Get("Flows_Intro"),
            FontFamily = "Outfit", FontSize = 13, TextColor = Muted
        });
        content.Children.Add(_status);
        content.Children.Add(_body);
        scroll.Content = content;
        root.Add(scroll, 0, 1);
        Content = root;

        // Both handlers capture these flags: loaded makes the fetch happen only on the first
        // Loaded, and later Loaded events just restart the timer; visible tracks whether the page
        // is currently attached.
        var loaded = false;
        var visible = false;
        Loaded += async (_, _) =>
        {
            visible = true;
            if (loaded)
            {
                _timer?.Start();
                return;
            }
            loaded = true;
            await LoadAsync();

            // Only a local unit has a log to poll.
            if (_remote) return;
            _timer = Dispatcher.CreateTimer();
            _timer.Interval = TimeSpan.FromSeconds(5);
            _timer.Tick += async (_, _) => await RefreshLogAsync();
            // LoadAsync is awaited first, so the page may already have unloaded, and starting the
            // timer then would leave it polling with the page gone.
            if (visible) _timer.Start();
        };
        Unloaded += (_, _) =>
        {
            visible = false;
            _timer?.Stop();
        };
    }

    /// <summary>
    /// If the automations call fails, this stops with the error in the status label and leaves
    /// _settings null, so nothing renders and saves are refused; a failed device call is tolerated.
    /// </summary>
    async Task LoadAsync()
    {
        _status.Text = Strings.Get("Flows_Loading");
        var settings = await _api.GetAutomationsAsync();
        if (settings == null)
        {
            _status.Text = Strings.Format("Flows_LoadFailed", _api.LastError ?? "?");
            return;
        }
        _settings = settings;
        _shelly = await _api.GetShellyDevicesAsync() ?? new();
        _status.Text = "";
        Render();
        await RefreshLogAsync();
    }

    /// <summary>What the ingredient pickers offer, in one place so the editors agree.</summary>
    internal StepOptions Options() => new(
        _store, _shelly, _settings?.Scenes ?? new(), _api);

    /// <summary>
    /// Builds the three sections in a fixed order. A new scene starts empty, and a new flow starts
    /// with a switch trigger whose state is "on".
    /// </summary>
    void Render()
    {
        if (_settings is null) return;
        _body.Children.Clear();

        _body.Add(Section(Strings.Get("Flows_Scenes"), Strings.Get("Flows_ScenesHelp")));
        var tiles = new FlexLayout { Wrap = FlexWrap.Wrap, JustifyContent = FlexJustify.Start };
        foreach (var scene in _settings.Scenes)
            tiles.Add(SceneTile(scene));
        // The tile row is only added when there is at least one scene, so an empty FlexLayout
        // takes no space.
        if (tiles.Children.Count > 0) _body.Add(tiles);
        _body.Add(FlowUi.AddButton(Strings.Get("Flows_NewScene"), Gold,
            () => OpenScene(new AutomationScene(), true)));

        _body.Add(Section(Strings.Get("Flows_Flows"), Strings.Get("Flows_FlowsHelp")));
        foreach (var flow in _settings.Flows)
            _body.Add(FlowCard(flow));
        _body.Add(FlowUi.AddButton(Strings.Get("Flows_NewFlow"), Gold,
            () => OpenFlow(new AutomationFlow { Trigger = new FlowStep { Type = "switch", State = "on" } }, true)));

        // In remote mode the log section shows only its help text, with no card.
        _body.Add(Section(Strings.Get("Flows_Log"), _remote ? Strings.Get("Flows_LogRemote") : null));
        if (!_remote)
            _body.Add(_logCard ??= Card(_log));
    }

    View SceneTile(AutomationScene scene)
    {
        // This round button runs the scene by id at once, while a tap on the tile itself opens the
        // editor.
        var run = new Border
        {
            WidthRequest = 40, HeightRequest = 40, Padding = 0, StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 20 },
            BackgroundColor = Gold, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Start,
            Content = FlowUi.Icon("M8 5v14l11-7z", FlowUi.OnAccent, 18)
        };
        run.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () => await RunAsync(scene.Id, isScene: true))
        });

        var head = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) } };
        head.Add(FlowUi.IconTile(FlowUi.IconFor("scene"), Gold, 40), 0, 0);
        head.Add(run, 1, 0);

        var body = new VerticalStackLayout { Spacing = 10 };
        body.Children.Add(head);
        body.Add(new VerticalStackLayout
        {
            Spacing = 2,
            Children =
            {
                new Label
                {
                    // A null, empty or whitespace name shows the unnamed text instead.
                    Text = string.IsNullOrWhiteSpace(scene.Name) ? Strings.Get("Flows_Unnamed") : scene.Name,
                    FontFamily = "Outfit", FontSize = 16, FontAttributes = FontAttributes.Bold,
                    TextColor = Text, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1
                },
                Small(Strings.Format("Flows_ActionsCount", scene.Actions.Count))
            }
        });

        var tile = Card(body);
        tile.WidthRequest = 172;
        tile.Margin = new Thickness(0, 0, 10, 10);
        tile.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() => OpenScene(Copy(scene), false))
        });
        return tile;
    }

    View FlowCard(AutomationFlow flow)
    {
        var toggle = new Switch
        {
            IsToggled = flow.Enabled,
            VerticalOptions = LayoutOptions.Center,
            OnColor = Gold
        };

        // Built once per card and used to describe the trigger chip.
        var options = Options();
        var head = new Grid
        {
            ColumnDefinitions = { new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto) },
            ColumnSpacing = 12
        };
        // Trigger glyph leads the row as its own tile, then the name stacked over the
        // colour-coded chips, toggle last.
        head.Add(FlowUi.IconTile(FlowUi.IconFor(flow.Trigger.Type), FlowUi.TriggerColor, 40), 0, 0);

        var chips = new FlexLayout { Wrap = FlexWrap.Wrap };
        chips.Add(Chip(StepText.Describe(flow.Trigger, StepRole.Trigger, options), FlowUi.TriggerColor));
        // The condition chip appears only when there are conditions and shows their count after
        // the "if" text.
        if (flow.Conditions.Count > 0)
            chips.Add(Chip(Strings.Get("Flows_If") + " · " + flow.Conditions.Count, FlowUi.ConditionColor));
        chips.Add(Chip(Strings.Format("Flows_ActionsCount", flow.Actions.Count), FlowUi.ActionColor));

        head.Add(new VerticalStackLayout
        {
            Spacing = 6, VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label
                {
                    Text = string.IsNullOrWhiteSpace(flow.Name) ? Strings.Get("Flows_Unnamed") : flow.Name,
                    FontFamily = "Outfit", FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = Text
                },
                chips
            }
        }, 1, 0);

        head.Add(toggle, 2, 0);

        var card = Card(head);
        // Disabled flows are drawn at 60% opacity, and the toggle handler keeps this in step.
        card.Opacity = flow.Enabled ? 1 : 0.6;

        // Setting IsToggled back after a failed save raises Toggled again. With this flag set,
        // that second call only restores Enabled and the opacity and skips another save. Trace:
        // the user switches on, the save fails, the flag is set, IsToggled becomes false, and the
        // handler sets Enabled false and opacity 0.6, then returns.
        var reverting = false;
        toggle.Toggled += async (_, e) =>
        {
            // This is the flow object held in _settings.Flows, not a copy, so SaveAsync sends the
            // new value directly.
            flow.Enabled = e.Value;
            card.Opacity = e.Value ? 1 : 0.6;
            if (reverting) return;
            if (!await SaveAsync())
            {
                reverting = true;
                toggle.IsToggled = !e.Value;
                reverting = false;
            }
        };
        card.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() => OpenFlow(Copy(flow), false))
        });
        return card;
    }

    /// <summary>
    /// The background is the chip colour at 18% alpha in the dark theme and 12% in the light one,
    /// with the text in the full colour.
    /// </summary>
    static View Chip(string text, Color color) => new Border
    {
        StrokeShape = new RoundRectangle { CornerRadius = 10 },
        StrokeThickness = 0,
        BackgroundColor = color.WithAlpha(Dark ? 0.18f : 0.12f),
        Padding = new Thickness(8, 3),
        Margin = new Thickness(0, 0, 6, 4),
        Content = new Label
        {
            Text = text, FontFamily = "Outfit", FontSize = 12,
            TextColor = color, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1
        }
    };

    /// <summary>
    /// A null log (a failed call) leaves the previous entries on screen, while an empty one
    /// replaces them with the empty notice. At most the first 15 entries are drawn, in the order
    /// received, with a divider between each pair.
    /// </summary>
    async Task RefreshLogAsync()
    {
        if (_remote) return;
        var log = await _api.GetAutomationLogAsync();
        if (log == null) return;

        _log.Children.Clear();
        if (log.Count == 0)
        {
            _log.Add(Small(Strings.Get("Flows_LogEmpty")));
            return;
        }

        var first = true;
        foreach (var entry in log.Take(15))
        {
            if (!first)
                _log.Add(new BoxView { HeightRequest = 1, Color = CardStroke, Margin = new Thickness(0, 4) });
            first = false;

            var row = new Grid
            {
                ColumnDefinitions = { new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Star) },
                ColumnSpacing = 10
            };
            row.Add(new Ellipse
            {
                WidthRequest = 8, HeightRequest = 8,
                Fill = new SolidColorBrush(entry.Ok ? Ok : Bad),
                VerticalOptions = LayoutOptions.Center
            }, 0, 0);
            // Entry times are stored in UTC and shown as local 24-hour time.
            row.Add(new Label
            {
                Text = entry.Utc.ToLocalTime().ToString("HH:mm:ss"),
                FontFamily = "Outfit", FontSize = 13, TextColor = Muted,
                VerticalOptions = LayoutOptions.Center
            }, 1, 0);
            row.Add(new Label
            {
                Text = entry.Name, FontFamily = "Outfit", FontSize = 14, TextColor = entry.Ok ? Text : Bad,
                VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation
            }, 2, 0);
            _log.Add(row);

            // The 18-unit left margin equals the 8-wide status dot plus the 10 column spacing, so
            // the detail lines up under the time.
            if (!string.IsNullOrWhiteSpace(entry.Detail))
                _log.Add(new Label
                {
                    Text = TranslateDetail(entry.Detail), FontFamily = "Outfit", FontSize = 12, TextColor = Muted,
                    Margin = new Thickness(18, 2, 0, 0)
                });
        }
    }

    /// <summary>
    /// The log keeps the detail as neutral keys, each optionally followed by '|' and an argument.
    /// Known keys are translated here; anything unknown is shown as it came.
    /// </summary>
    static string TranslateDetail(string detail)
    {
        // Parts are split on "; " and joined with newlines. For "A|7; B", the key "FlowsErr_A" is
        // formatted with "7", and "FlowsErr_B" is formatted with an empty argument. A part counts
        // as unknown when Strings.Get returns the key itself, and then it is shown as it came.
        return string.Join("\n", detail.Split("; ").Select(part =>
        {
            var sep = part.IndexOf('|');
            var key = "FlowsErr_" + (sep < 0 ? part : part[..sep]);
            var template = Strings.Get(key);
            return template == key ? part
                : string.Format(template, sep < 0 ? "" : part[(sep + 1)..]);
        }));
    }

    void OpenFlow(AutomationFlow flow, bool isNew)
    {
        // The editor gets this page so it can call Options and the save, delete and run methods,
        // and it is pushed onto the modal's own stack.
        var page = new FlowEditorPage(this, flow, isNew);
        NavigationPage.SetHasNavigationBar(page, false);
        Navigation.PushAsync(page, false);
    }

    void OpenScene(AutomationScene scene, bool isNew)
    {
        var page = new SceneEditorPage(this, scene, isNew);
        NavigationPage.SetHasNavigationBar(page, false);
        Navigation.PushAsync(page, false);
    }

    /// <summary>Happens after the new settings came back from the save and were stored.</summary>
    public static event Action<AutomationSettings>? Saved;

    /// <summary>
    /// Replaces the flow with the matching Id or appends it. The list is copied before the change
    /// so a failed save can restore exactly the previous entries.
    /// </summary>
    internal async Task<bool> SaveFlowAsync(AutomationFlow flow)
    {
        if (_settings is null) return false;
        var i = _settings.Flows.FindIndex(f => f.Id == flow.Id);
        var before = _settings.Flows.ToList();
        if (i >= 0) _settings.Flows[i] = flow;
        else _settings.Flows.Add(flow);

        // On success, SaveAsync has already replaced _settings with the server's version, so no
        // restore is needed.
        if (await SaveAsync()) return true;
        _settings.Flows = before;
        return false;
    }

    internal async Task<bool> SaveSceneAsync(AutomationScene scene)
    {
        if (_settings is null) return false;
        var i = _settings.Scenes.FindIndex(s => s.Id == scene.Id);
        var before = _settings.Scenes.ToList();
        if (i >= 0) _settings.Scenes[i] = scene;
        else _settings.Scenes.Add(scene);

        if (await SaveAsync()) return true;
        _settings.Scenes = before;
        return false;
    }

    /// <summary>
    /// Removes the id from both lists, because the same call serves flows and scenes, and restores
    /// both lists if the save fails.
    /// </summary>
    internal async Task<bool> DeleteAsync(string id)
    {
        if (_settings is null) return false;
        var flows = _settings.Flows.ToList();
        var scenes = _settings.Scenes.ToList();
        _settings.Flows.RemoveAll(f => f.Id == id);
        _settings.Scenes.RemoveAll(s => s.Id == id);
        if (await SaveAsync()) return true;
        _settings.Flows = flows;
        _settings.Scenes = scenes;
        return false;
    }

    /// <summary>
    /// Always sends the complete settings object. On failure it shows an alert and leaves the local
    /// changes in place, so each caller restores its own snapshot.
    /// </summary>
    async Task<bool> SaveAsync()
    {
        if (_settings is null) return false;
        var saved = await _api.SaveAutomationsAsync(_settings);
        if (saved == null)
        {
            await DisplayAlertAsync(Strings.Get("Flows_SaveFailed"), _api.LastError ?? "?", Strings.Get("Common_Ok"));
            return false;
        }
        // The server's copy becomes the source of truth, then the page is rebuilt from it before
        // subscribers hear of the save.
        _settings = saved;
        Render();
        // The event is static, so every subscriber is told of saves made from any instance of this
        // page.
        Saved?.Invoke(saved);
        return true;
    }

    internal async Task RunAsync(string id, bool isScene)
    {
        var ok = isScene ? await _api.RunSceneAsync(id) : await _api.RunFlowAsync(id);
        if (!ok)
        {
            await DisplayAlertAsync(Strings.Get("Flows_RunFailed"), _api.LastError ?? "?", Strings.Get("Common_Ok"));
            return;
        }
        // A remote unit has no log to read back, so the run is only confirmed as queued.
        if (_remote)
            await DisplayAlertAsync(Strings.Get("Flows_Run"), Strings.Get("Flows_Queued"), Strings.Get("Common_Ok"));
        else
        {
            // Give the run a moment before reading the log back.
            await Task.Delay(800);
            await RefreshLogAsync();
        }
    }

    /// <summary>
    /// Makes new step lists from each step's Clone, so editing never changes the objects in
    /// _settings. The Id is kept so a later save replaces the matching entry.
    /// </summary>
    static AutomationFlow Copy(AutomationFlow f) => new()
    {
        Id = f.Id, Name = f.Name, Enabled = f.Enabled,
        Trigger = f.Trigger.Clone(),
        Conditions = f.Conditions.Select(c => c.Clone()).ToList(),
        Actions = f.Actions.Select(a => a.Clone()).ToList()
    };

    static AutomationScene Copy(AutomationScene s) => new()
    {
        Id = s.Id, Name = s.Name, Icon = s.Icon,
        Actions = s.Actions.Select(a => a.Clone()).ToList()
    };

    // Shared styling, so the editors look like they came from the same hand as the page.
    internal static Border Card(View content) => new()
    {
        StrokeShape = new RoundRectangle { CornerRadius = 12 },
        Stroke = CardStroke,
        StrokeThickness = 1,
        BackgroundColor = CardBg,
        Padding = new Thickness(14, 12),
        Content = content
    };

    /// <summary>
    /// Titles are upper-cased with invariant rules, and the help line is added only when it is not
    /// blank.
    /// </summary>
    internal static View Section(string title, string? help)
    {
        var stack = new VerticalStackLayout { Spacing = 2, Margin = new Thickness(0, 10, 0, 0) };
        stack.Add(new Label
        {
            Text = title.ToUpperInvariant(),
            FontFamily = "Outfit", FontSize = 12, FontAttributes = FontAttributes.Bold,
            TextColor = Gold, CharacterSpacing = 1
        });
        if (!string.IsNullOrWhiteSpace(help))
            stack.Add(Small(help));
        return stack;
    }

    internal static Label CardTitle(string text) => new()
    {
        Text = text, FontFamily = "Outfit", FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = Text
    };

    internal static Label Small(string text) => new()
    {
        Text = text, FontFamily = "Outfit", FontSize = 12, TextColor = Muted
    };

    internal static View Link(string text, Action tapped) => new Label
    {
        Text = text, FontFamily = "Outfit", FontSize = 14, TextColor = Gold,
        Padding = new Thickness(2, 6),
        GestureRecognizers = { new TapGestureRecognizer { Command = new Command(tapped) } }
    };

    /// <summary>
    /// The tap command awaits the supplied async delegate, so errors and ordering stay inside that
    /// call.
    /// </summary>
    internal static View Pill(string text, Func<Task> tapped)
    {
        var pill = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            StrokeThickness = 0,
            BackgroundColor = Gold,
            Padding = new Thickness(16, 7),
            VerticalOptions = LayoutOptions.Center,
            Content = new Label
            {
                Text = text, FontFamily = "Outfit", FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                TextColor = Dark ? Color.FromArgb("#12161F") : Colors.White
            }
        };
        pill.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () => await tapped())
        });
        return pill;
    }

    /// <summary>
    /// Each colour is worked out on every access from the theme requested at that moment, so a view
    /// keeps the colours of the theme in effect when it was built.
    /// </summary>
    internal static bool Dark => Application.Current?.RequestedTheme == AppTheme.Dark;
    internal static Color Gold => Color.FromArgb(Dark ? "#C8A96E" : "#B45309");
    internal static Color Muted => Color.FromArgb(Dark ? "#8A9AB8" : "#5A6480");
    internal static Color Text => Color.FromArgb(Dark ? "#E8EDF5" : "#0F1A2E");
    internal static Color CardBg => Dark ? Color.FromArgb("#111A30") : Colors.White;
    internal static Color CardStroke => Color.FromArgb(Dark ? "#1F2A4A" : "#E3E7EE");
    internal static Color PageBg => Color.FromArgb(Dark ? "#07091A" : "#F2F3F7");
    internal static Color Ok => Color.FromArgb(Dark ? "#4ADE80" : "#15803D");
    internal static Color Bad => Color.FromArgb(Dark ? "#F87171" : "#B91C1C");
}
