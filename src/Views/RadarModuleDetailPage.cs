/*
 * Shows one radar module and lets the user rename it, set its cable per radar brand, view
 * diagnostics and log, and send maintenance commands. `PushAsync` builds the page, and the
 * constructor lays out all sections and lists the radars it was given. When the page loads it
 * fetches the module config, which fills `_config` and the per-brand rows in `_brandRows`;
 * `ShowAddresses` and `SaveCableAsync` read those rows afterwards. Every button runs through
 * `SafeAsync`, so only one action runs at a time. Outcomes are written to the shared `_status`
 * label through `Say` and `Report`.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

/// <summary>Detaljesiden för en radarmodul: namn, kabel, radar i kabeln, diagnostik,
/// logg och underhåll.</summary>
public sealed class RadarModuleDetailPage : ContentPage
{
    /// <summary>Radarmärken i den ordning som rutorna visas: (nyckel, tilltalsnamn).</summary>
    private static readonly (string Key, string Label)[] Brands =
    [
        ("navico", "Navico (Simrad, B&G, Lowrance)"),
        ("furuno", "Furuno"),
        ("garmin", "Garmin"),
        ("raymarine", "Raymarine"),
        ("koden", "Koden"),
        ("onwa", "ONWA"),
    ];

    private readonly IApiClient _api;
    private readonly RadarModuleEntry _module;
    /// <summary>
    /// The module serial, or an empty string when it has none; every API call on this page is keyed
    /// by it.
    /// </summary>
    private readonly string _serial;
    private readonly List<RadarDeviceInfo> _radars;
    /// <summary>
    /// Shared status line for the whole page; every load and action reports here through `Say`.
    /// </summary>
    private readonly Label _status = RadarUi.Muted("RadarModules_Loading");
    private readonly Entry _name = RadarUi.Field("RadarModules_Name");
    /// <summary>
    /// Mode picker whose item order is the contract: index 0 is auto, index 1 is manual. Both
    /// `ShowAddresses` and `SaveCableAsync` rely on that mapping.
    /// </summary>
    private readonly Picker _mode = new()
    {
        FontFamily = "Outfit",
        FontSize = 15,
        HorizontalOptions = LayoutOptions.Start,
        MinimumWidthRequest = 180,
    };
    private readonly VerticalStackLayout _radarLines = new() { Spacing = 4 };
    private readonly VerticalStackLayout _brands = new() { Spacing = 6 };
    /// <summary>
    /// Hidden until diagnostics have been fetched once.
    /// </summary>
    private readonly VerticalStackLayout _diagnostics = new() { Spacing = 4, IsVisible = false };
    private readonly Label _log;
    /// <summary>
    /// Switch and address entry per brand key, matched case-insensitively. It stays empty until
    /// `LoadConfigAsync` succeeds, so until then mode changes and cable saves find no rows.
    /// </summary>
    private readonly Dictionary<string, (Switch On, Entry Address)> _brandRows = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last fetched config, or null before loading or after a failed load. `SaveCableAsync` edits
    /// its `Cable` object in place and sends it back.
    /// </summary>
    private RadarModuleConfigInfo _config;
    /// <summary>
    /// Guard flag set by `SafeAsync` while an action is in flight.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// The constructor is private, so this is the only way to open the page.
    /// </summary>
    public static Task PushAsync(INavigation nav, IApiClient api, RadarModuleEntry module,
        List<RadarDeviceInfo> radars)
    {
        // Titel och tillbaka-knapp ligger i sidinnehållet (PageHeader), systemradens upprepas inte
        RadarModuleDetailPage page = new(api, module, radars);
        // Hides the system navigation bar so that only the in-page header shows.
        NavigationPage.SetHasNavigationBar(page, false);
        return nav.PushAsync(page, false);
    }

    private RadarModuleDetailPage(IApiClient api, RadarModuleEntry module, List<RadarDeviceInfo> radars)
    {
        _api = api;
        _module = module;
        // Falls back to an empty string so the API calls and title formatting never get null.
        _serial = module.Serial ?? "";
        _radars = radars;

        RadarUi.PageBackground(this);
        _name.Text = module.Name;
        _mode.SetAppThemeColor(Picker.TextColorProperty,
            Color.FromArgb(RadarUi.ToneText.Item1), Color.FromArgb(RadarUi.ToneText.Item2));
        // Added first so it lands at index 0 (auto); the manual item below becomes index 1.
        _mode.Items.Add(Strings.Get("RadarModules_CableAuto"));
        _mode.Items.Add(Strings.Get("RadarModules_CableManual"));
        // Re-evaluates which address entries are visible whenever the user switches mode.
        _mode.SelectedIndexChanged += (_, _) => ShowAddresses();
        _log = RadarUi.Mono("");
        _log.IsVisible = false;
        _log.FontSize = 11;

        Button btnSaveName = RadarUi.PrimaryButton("RadarModules_SaveName");
        // All buttons go through `SafeAsync`, so a tap made while another action is still awaiting
        // is dropped rather than queued.
        btnSaveName.Clicked += async (_, _) => await SafeAsync(SaveNameAsync);
        Button btnSaveCable = RadarUi.PrimaryButton("RadarModules_SaveCable");
        btnSaveCable.Clicked += async (_, _) => await SafeAsync(SaveCableAsync);
        Button btnDiagnostics = RadarUi.SecondaryButton("RadarModules_ShowDiagnostics");
        btnDiagnostics.Clicked += async (_, _) => await SafeAsync(LoadDiagnosticsAsync);
        Button btnLog = RadarUi.SecondaryButton("RadarModules_ShowLog");
        btnLog.Clicked += async (_, _) => await SafeAsync(LoadLogAsync);
        Button btnRestart = RadarUi.SecondaryButton("RadarModules_Restart");
        // Restart and reboot share `CommandAsync` and differ only in the command string and the
        // title and confirm text keys.
        btnRestart.Clicked += async (_, _) =>
            await SafeAsync(() => CommandAsync("restart", "RadarModules_Restart", "RadarModules_RestartConfirm"));
        Button btnReboot = RadarUi.SecondaryButton("RadarModules_Reboot");
        btnReboot.Clicked += async (_, _) =>
            await SafeAsync(() => CommandAsync("reboot", "RadarModules_Reboot", "RadarModules_RebootConfirm"));
        Button btnUpdate = RadarUi.SecondaryButton("RadarModules_Update");
        btnUpdate.Clicked += async (_, _) => await SafeAsync(UpdateAsync);
        Button btnReset = RadarUi.SecondaryButton("RadarModules_FactoryReset", RadarUi.ToneBad);
        btnReset.Clicked += async (_, _) => await SafeAsync(FactoryResetAsync);
        Button btnForget = RadarUi.SecondaryButton("RadarModules_Forget", RadarUi.ToneBad);
        btnForget.Clicked += async (_, _) => await SafeAsync(ForgetAsync);

        // The title falls back to the serial when the module has no name.
        string title = string.IsNullOrWhiteSpace(module.Name) ? _serial : module.Name;
        VerticalStackLayout header = new()
        {
            Spacing = 2,
            Children =
            {
                PageHeader.Build(title, Strings.Format("RadarModules_Serial", _serial),
                    () => Navigation.PopAsync(false)),
                new VerticalStackLayout
                {
                    Padding = new Thickness(64, 0, 16, 8),
                    Children = { _status },
                },
            },
        };
        (string stateText, (string, string) stateTone) = RadarModulesPage.StateText(module.State, module.PairedWith);

        // Two rows: the header takes its natural height and the scrolling content fills the rest.
        Grid root = new()
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
        };
        root.Add(header, 0, 0);
        root.Add(new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 16, 16, 32),
                Spacing = 12,
                MaximumWidthRequest = 760,
                Children =
                {
                    RadarUi.Box(new VerticalStackLayout
                    {
                        Spacing = 4,
                        Children =
                        {
                            RadarUi.Text(stateText, stateTone, 15),
                            RadarUi.Mono(BusDataText.Join(
                                module.Version is { Length: > 0 } v ? Strings.Format("RadarModules_Version", v) : null,
                                module.Url)),
                            _radarLines,
                        },
                    }),
                    RadarUi.Heading("RadarModules_Name"),
                    RadarUi.Box(new VerticalStackLayout
                    {
                        Spacing = 8,
                        Children = { _name, btnSaveName },
                    }),
                    RadarUi.Heading("RadarModules_Cable"),
                    RadarUi.Box(new VerticalStackLayout
                    {
                        Spacing = 8,
                        Children =
                        {
                            _mode,
                            RadarUi.Muted("RadarModules_CableHelp"),
                            RadarUi.Text(Strings.Get("RadarModules_Brands"), RadarUi.ToneText, 14),
                            _brands,
                            btnSaveCable,
                        },
                    }),
                    RadarUi.Heading("RadarModules_Diagnostics"),
                    RadarUi.Box(new VerticalStackLayout
                    {
                        Spacing = 8,
                        Children = { btnDiagnostics, _diagnostics },
                    }),
                    RadarUi.Heading("RadarModules_Log"),
                    RadarUi.Box(new VerticalStackLayout
                    {
                        Spacing = 8,
                        Children = { btnLog, _log },
                    }),
                    RadarUi.Heading("RadarModules_Maintenance"),
                    RadarUi.Box(new VerticalStackLayout
                    {
                        Spacing = 8,
                        Children = { btnRestart, btnReboot, btnUpdate, btnReset, btnForget },
                    }),
                },
            },
        }, 0, 1);
        Content = root;

        // Draws the radar lines from the module's own emulation value right away;
        // `LoadConfigAsync` may redraw them once the config arrives.
        ShowRadars();

        // Fetches the config after the page is attached. Because it uses `SafeAsync`, a button
        // tapped during this load is ignored.
        Loaded += async (_, _) => await SafeAsync(LoadConfigAsync);
    }

    /// <summary>Kör en åtgärd med enkelt "upptagen"-skydd. Misslyckade anrop visas på
    /// statusraden i stället för att bubbla upp till händelsehanteraren som UI-avbrott.</summary>
    private async Task SafeAsync(Func<Task> action)
    {
        // A second action while one is running returns immediately with no message.
        if (_busy)
        {
            return;
        }
        _busy = true;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // The full exception, including the stack, goes to the debug log; the user sees only
            // the message.
            DebugLog.Write("Radarmoduler", $"Fejl på radarmodulets side: {ex}");
            // Writing the status touches the UI, which can itself throw if the page is gone.
            try
            {
                Say(Strings.Format("RadarModules_Failed", ex.Message), RadarUi.ToneBad);
            }
            catch
            {
                // Sidan kan vara borta under tiden — felet loggas ändå
            }
        }
        finally
        {
            // Cleared in `finally` so a failed action does not lock the page.
            _busy = false;
        }
    }

    /// <summary>
    /// Sets the text and colour of the status line; an empty text clears it.
    /// </summary>
    private void Say(string text, (string, string) tone)
    {
        _status.Text = text;
        RadarUi.Tone(_status, tone);
    }

    /// <summary>
    /// A non-null `emulating` argument overrides the module's own value. The list is rebuilt from
    /// scratch each call, so repeated calls do not duplicate lines.
    /// </summary>
    private void ShowRadars(string emulating = null)
    {
        _radarLines.Children.Clear();
        if (!string.IsNullOrWhiteSpace(emulating ?? _module.Emulating))
        {
            _radarLines.Add(RadarUi.Text(Strings.Format("RadarModules_Emulated",
                emulating ?? _module.Emulating), RadarUi.ToneWarn, 13));
        }
        // With no radars the "no radar" line is shown, after the emulation line if there is one.
        if (_radars.Count == 0)
        {
            _radarLines.Add(RadarUi.Text(Strings.Get("RadarModules_NoRadar"), RadarUi.ToneMuted, 13));
        }
        foreach (RadarDeviceInfo device in _radars)
        {
            _radarLines.Add(RadarUi.Text(Strings.Format("RadarModules_Radar",
                RadarModulesPage.RadarText(device)), RadarUi.ToneText, 13));
        }
    }

    private async Task LoadConfigAsync()
    {
        Say(Strings.Get("RadarModules_Loading"), RadarUi.ToneMuted);
        RadarModuleConfigInfo config = await _api.GetRadarModuleConfigAsync(_serial);
        // Stored even when null, so a failed reload clears an older config and the next cable save
        // fetches again.
        _config = config;
        if (_config is null)
        {
            Say(RadarModulesPage.ErrorText(_api.LastError), RadarUi.ToneBad);
            return;
        }
        Say("", RadarUi.ToneMuted);
        // Replaces the name field with the server value, discarding any unsaved edit.
        _name.Text = _config.Name;
        string emulating = _config.Emulate?.Model;
        // Redraws only when the config names a model; otherwise the lines drawn in the constructor
        // stay as they are.
        if (!string.IsNullOrEmpty(emulating)) // tomt = ingen efterliknning
        {
            ShowRadars(emulating);
        }

        RadarModuleCable cable = _config.Cable;
        // Any mode other than "manual", compared case-insensitively, selects auto (index 0).
        _mode.SelectedIndex = string.Equals(cable.Mode, "manual", StringComparison.OrdinalIgnoreCase) ? 1 : 0;

        // Both are cleared so a reload does not duplicate rows.
        _brands.Children.Clear();
        _brandRows.Clear();
        // Rows are built only for the fixed `Brands` list. Brands the config holds outside that
        // list get no row but stay in `cable.Brands`.
        foreach ((string key, string label) in Brands)
        {
            // `brand` stays null when the config has no entry for this key.
            cable.Brands.TryGetValue(key, out RadarModuleBrandCableInfo brand);
            Grid row = new()
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
            };
            row.Add(RadarUi.Text(label, RadarUi.ToneText, 14), 0, 0);
            // A brand missing from the config starts switched on.
            Switch on = new()
            {
                IsToggled = brand?.Enabled ?? true,
                VerticalOptions = LayoutOptions.Center,
            };
            on.SetAppThemeColor(Switch.OnColorProperty,
                Color.FromArgb(RadarUi.ToneGold.Item1), Color.FromArgb(RadarUi.ToneGold.Item2));
            row.Add(on, 1, 0);
            Entry address = RadarUi.Field("RadarModules_BrandAddress");
            address.Text = brand?.Address ?? "";
            address.FontSize = 13;
            address.Keyboard = Keyboard.Url;
            // Each brand adds two children, the switch row and then its address entry below it.
            _brands.Add(row);
            _brands.Add(address);
            _brandRows[key] = (on, address);
        }
        // Applies address visibility now that the rows exist.
        ShowAddresses();
    }

    /// <summary>Adress-fälten visas bara vid manuell kabel — i autoläget löser modulen namnet själv.</summary>
    private void ShowAddresses()
    {
        bool manual = _mode.SelectedIndex == 1;
        foreach ((Switch _, Entry address) in _brandRows.Values)
        {
            // In auto mode an address entry still shows if it has text, so a stored address is not
            // hidden. For example, auto mode with an empty address hides the entry, while manual
            // mode shows every entry.
            address.IsVisible = manual || !string.IsNullOrWhiteSpace(address.Text);
        }
    }

    // ------------------------------------------------------------- åtgärder

    private async Task SaveNameAsync()
    {
        // The name is trimmed, and an empty result is ignored without any message.
        string name = _name.Text?.Trim() ?? "";
        if (name.Length == 0)
        {
            return;
        }
        Say(Strings.Get("RadarModules_Saving"), RadarUi.ToneMuted);
        // Sends an object with only a `name` property, so no other settings are included.
        RadarModuleActionResult result = await _api.SetRadarModuleConfigAsync(_serial, new { name });
        Report(result);
    }

    private async Task SaveCableAsync()
    {
        if (_config is null)
        {
            await LoadConfigAsync(); // hämta först, så vi inte raderar inställningarna vi inte visste om
            if (_config is null)
            {
                return;
            }
        }
        RadarModuleCable cable = _config.Cable;
        // Writes the picker index back as "manual" (index 1) or "auto".
        cable.Mode = _mode.SelectedIndex == 1 ? "manual" : "auto";
        foreach (KeyValuePair<string, (Switch On, Entry Address)> row in _brandRows)
        {
            // Creates entries for brands that had none in the config, so every shown row is saved.
            if (!cable.Brands.TryGetValue(row.Key, out RadarModuleBrandCableInfo brand))
            {
                cable.Brands[row.Key] = brand = new RadarModuleBrandCableInfo();
            }
            brand.Enabled = row.Value.On.IsToggled;
            // Addresses are trimmed, and a null entry text becomes an empty string.
            brand.Address = row.Value.Address.Text?.Trim() ?? "";
        }
        Say(Strings.Get("RadarModules_Saving"), RadarUi.ToneMuted);
        // Sends the whole cable object, so brands without a row on this page go back with their
        // fetched values.
        RadarModuleActionResult result = await _api.SetRadarModuleConfigAsync(_serial, new { cable });
        Report(result);
    }

    /// <summary>
    /// Maps a result to the status line in three cases: null uses the client's `LastError`, `Ok`
    /// false uses `result.Error`, and success shows `okKey`.
    /// </summary>
    private void Report(RadarModuleActionResult result, string okKey = "RadarModules_Saved")
    {
        if (result is null)
        {
            Say(RadarModulesPage.ErrorText(_api.LastError), RadarUi.ToneBad);
        }
        else if (!result.Ok)
        {
            Say(RadarModulesPage.ErrorText(result.Error), RadarUi.ToneBad);
        }
        else
        {
            // The restart-required text replaces only the default saved text. For example, a
            // command reported with "RadarModules_Done" still shows Done even when
            // `RestartRequired` is true.
            Say(Strings.Get(result.RestartRequired && okKey == "RadarModules_Saved"
                ? "RadarModules_SavedRestart" : okKey), RadarUi.ToneGood);
        }
    }

    private async Task LoadDiagnosticsAsync()
    {
        Say(Strings.Get("RadarModules_Loading"), RadarUi.ToneMuted);
        RadarModuleDiagnosticsInfo diag = await _api.GetRadarModuleDiagnosticsAsync(_serial);
        _diagnostics.Children.Clear();
        // The panel is emptied and shown before the null check, then hidden again on failure, so
        // stale lines never remain.
        _diagnostics.IsVisible = true;
        if (diag is null)
        {
            Say(RadarModulesPage.ErrorText(_api.LastError), RadarUi.ToneBad);
            _diagnostics.IsVisible = false;
            return;
        }
        Say("", RadarUi.ToneMuted);
        if (!string.IsNullOrWhiteSpace(diag.Emulating))
        {
            AddLine(Strings.Format("RadarModules_Emulated", diag.Emulating), RadarUi.ToneWarn);
        }
        AddLine(Strings.Format("RadarModules_Diag_CableLine", diag.CableInterface ?? "-",
                Strings.Get(diag.CableLinkUp ? "RadarModules_Diag_LinkUp" : "RadarModules_Diag_LinkDown")),
            diag.CableLinkUp ? RadarUi.ToneGood : RadarUi.ToneBad);
        AddMono(Strings.Format("RadarModules_Diag_Addresses", Items(diag.CableAddresses)));
        AddMono(Strings.Format("RadarModules_Diag_Planned", Items(diag.PlannedAddresses)));
        AddMono(Strings.Format("RadarModules_Diag_Dhcp", BusDataText.Join(diag.DhcpClient, diag.DhcpLease)));
        if (diag.DhcpServerRunning)
        {
            AddMono(Strings.Format("RadarModules_Diag_DhcpServer", Items(diag.DhcpLeasesGiven)));
        }
        AddLine(Strings.Get("RadarModules_Diag_Seen"));
        if (diag.SeenOnCable.Count == 0)
        {
            AddMono(Strings.Get("RadarModules_Diag_NoneSeen"));
        }
        // Hosts seen on the cable are listed with the busiest (most packets) first.
        foreach (RadarCableHostInfo host in diag.SeenOnCable.OrderByDescending(h => h.Packets))
        {
            AddMono(BusDataText.Join(host.Ip, host.Mac, host.Guess,
                Strings.Format("RadarModules_Diag_Packets", host.Packets), host.Note));
        }
        // The multicast line appears only when at least one group was seen.
        if (diag.MulticastGroupsSeen.Count > 0)
        {
            AddMono(Strings.Format("RadarModules_Diag_Multicast", Items(diag.MulticastGroupsSeen)));
        }
        AddLine(Strings.Get("RadarModules_Diag_Radars"));
        if (diag.Radars.Count == 0)
        {
            AddMono(Strings.Get("RadarModules_NoRadar"));
        }
        foreach (RadarDeviceInfo device in diag.Radars)
        {
            AddMono(RadarModulesPage.RadarText(device));
        }
        AddLine(Strings.Format("RadarModules_Diag_Wifi", diag.WifiSsid ?? "-", Items(diag.WifiAddresses)));
        AddLine(Strings.Format("RadarModules_Diag_Memory", RadarUi.Bytes(diag.WorkingSetBytes),
            RadarUi.Bytes(diag.GcHeapBytes), RadarUi.Bytes(diag.GcHeapLimitBytes)));
        // The start time is converted to local time and formatted with the general short pattern
        // "g". It is omitted when absent.
        AddMono(BusDataText.Join(diag.Platform,
            diag.StartedUtc is { } started
                ? Strings.Format("RadarModules_Diag_Started", started.ToLocalTime().ToString("g"))
                : null));
        if (diag.Actions.Count > 0)
        {
            AddLine(Strings.Get("RadarModules_Diag_Actions"));
            // Shows only the 20 most recent actions, kept in their original order.
            foreach (string action in diag.Actions.TakeLast(20))
            {
                AddMono(action);
            }
        }
    }

    /// <summary>
    /// Lines default to the normal text tone when no tone is given.
    /// </summary>
    private void AddLine(string text, (string, string)? tone = null)
    {
        _diagnostics.Add(RadarUi.Text(text, tone ?? RadarUi.ToneText, 13));
    }

    private void AddMono(string text)
    {
        _diagnostics.Add(RadarUi.Mono(text));
    }

    internal static string Items(List<string> items)
    {
        // Joins with a comma and a space, or returns "-" for an empty list. For example, ["a",
        // "b"] gives "a, b".
        return items.Count != 0 ? string.Join(", ", items) : "-";
    }

    private async Task LoadLogAsync()
    {
        Say(Strings.Get("RadarModules_Loading"), RadarUi.ToneMuted);
        // Asks for at most 200 log lines.
        List<string> lines = await _api.GetRadarModuleLogAsync(_serial, 200);
        if (lines is null)
        {
            Say(RadarModulesPage.ErrorText(_api.LastError), RadarUi.ToneBad);
            return;
        }
        Say("", RadarUi.ToneMuted);
        // `AsEnumerable` makes `Reverse` the LINQ version, which yields a reversed sequence
        // instead of reversing the list in place. An empty log shows "-".
        _log.Text = lines.Count == 0 ? "-" : string.Join("\n", lines.AsEnumerable().Reverse()); // nyast först
        _log.IsVisible = true;
    }

    /// <summary>Omstart av tjänsten eller modulen — godkänns med en dialog först.</summary>
    private async Task CommandAsync(string command, string titleKey, string confirmKey)
    {
        // The title text doubles as the accept button label. Declining or dismissing the dialog
        // ends the action before anything is sent.
        if (!await DisplayAlertAsync(Strings.Get(titleKey), Strings.Get(confirmKey),
                Strings.Get(titleKey), Strings.Get("Common_Cancel")))
        {
            return;
        }
        Say(Strings.Get("RadarModules_Sending"), RadarUi.ToneMuted);
        RadarModuleActionResult result = await _api.RadarModuleCommandAsync(_serial, command);
        // Reported with the "Done" key, so the restart-required text is never shown for these
        // commands.
        Report(result, "RadarModules_Done");
    }

    private async Task UpdateAsync()
    {
        if (!await DisplayAlertAsync(Strings.Get("RadarModules_Update"), Strings.Get("RadarModules_UpdateConfirm"),
                Strings.Get("RadarModules_Update"), Strings.Get("Common_Cancel")))
        {
            return;
        }
        Say(Strings.Get("RadarModules_Sending"), RadarUi.ToneMuted);
        RadarModuleActionResult result = await _api.RadarModuleCommandAsync(_serial, "update");
        Report(result, "RadarModules_UpdateInstalled");
    }

    private async Task FactoryResetAsync()
    {
        if (!await DisplayAlertAsync(Strings.Get("RadarModules_FactoryReset"),
                Strings.Get("RadarModules_FactoryResetConfirm"),
                Strings.Get("RadarModules_FactoryReset"), Strings.Get("Common_Cancel")))
        {
            return;
        }
        Say(Strings.Get("RadarModules_Sending"), RadarUi.ToneMuted);
        // On success the page goes straight back to the list without a status message.
        RadarModuleActionResult result = await _api.RadarModuleCommandAsync(_serial, "factory-reset");
        // Efter nollställningen tillbaka till listan
        if (result is { Ok: true })
        {
            await Navigation.PopAsync(false);
        }
        else
        {
            // A null result or a refusal is shown through `Report`: null falls back to
            // `LastError`, a refusal shows the returned error.
            Report(result);
        }
    }

    /// <summary>Ta bort från listan, valfritt med nollställning — godkänns först med en
    /// tydlig fråga om vad som händer.</summary>
    private async Task ForgetAsync()
    {
        // Uses the current text of the name field, even an unsaved edit, falling back to the
        // serial.
        string name = string.IsNullOrWhiteSpace(_name.Text) ? _serial : _name.Text;
        string forget = Strings.Get("RadarModules_Forget");
        string forgetReset = Strings.Get("RadarModules_ForgetAndReset");
        // The action sheet returns the label of the tapped button. Cancel or dismissal gives
        // something other than the two option labels, which the check below treats as abort.
        string answer = await DisplayActionSheetAsync(
            Strings.Format("RadarModules_ForgetConfirm", name),
            Strings.Get("Common_Cancel"), null, forget, forgetReset);
        if (answer != forget && answer != forgetReset)
        {
            return;
        }
        Say(Strings.Get("RadarModules_Sending"), RadarUi.ToneMuted);
        // The second argument asks for a factory reset as well, and is true only when the
        // forget-and-reset option was chosen.
        if (await _api.ForgetRadarModuleAsync(_serial, answer == forgetReset))
        {
            await Navigation.PopAsync(false);
        }
        else
        {
            Say(RadarModulesPage.ErrorText(_api.LastError), RadarUi.ToneBad);
        }
    }
}
