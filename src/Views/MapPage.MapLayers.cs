/*
 * Drives the map layers shown in the embedded browser: sounding bubbles, depth contours and
 * weather overlays, together with the route-info and weather panels. Every exchange with the page
 * goes through CallMapAsync, and its answer goes through Clean, so an empty string always means
 * that the page gave no usable answer. Mode changes are sent as JavaScript calls, and the code
 * then polls a status function every 250 ms until the page leaves a busy answer such as "henter"
 * or "sender". Fields such as _soundingsOn, _soundingsOwnOnly, _weatherOn and _weatherParam hold
 * the wanted state, and the Ensure methods re-send a setting only when the page reports something
 * different. The flags _soundingModeBusy and _kortTjekIGang stop overlapping async calls from
 * running the same sequence twice.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.Core;

namespace Seltabex.Display.Views;

public partial class MapPage
{
    /// <summary>
    /// Because this method is async void, no caller observes its exceptions. The list is replaced
    /// before ShowRouteInfo runs, so the route is in _routePlans by the time its info is shown.
    /// </summary>
    private async void VisRuteDetaljerFraArkiv(Models.PlannedRoute route)
    {
        _routePlans = await HoldRuteIListen(route);
        ShowRouteInfo(route);
    }

    /// <summary>
    /// Returns a list that contains a plan with route.Id. It returns the current list on a hit. On
    /// a miss it reloads, then returns either the refreshed _routePlans or a copy of it with route
    /// appended.
    /// </summary>
    private async Task<List<Models.PlannedRoute>> HoldRuteIListen(Models.PlannedRoute route)
    {
        if (_routePlans.Any(r => r.Id == route.Id))
        {
            return _routePlans;
        }

        // The list is reloaded only on a miss, and the Id check is then repeated against the
        // refreshed _routePlans.
        await LoadRoutePlansAsync();
        if (!_routePlans.Any(r => r.Id == route.Id))
        {
            // A new list is built rather than adding to the _routePlans instance. A capacity of
            // Count + 1 holds the existing plans plus the appended route.
            var med = new List<Models.PlannedRoute>(_routePlans.Count + 1);
            med.AddRange(_routePlans);
            med.Add(route);
            return med;
        }

        return _routePlans;
    }

    private void OnRoutePlanCloseTapped(object? sender, TappedEventArgs e)
    {
        CloseRoutePlanPanel();
    }

    /// <summary>Almindelig hjælpefunktion: kører JavaScript i kortet og giver svaret som tekst.</summary>
    private async Task<string?> CallMapAsync(string javascript)
    {
        try
        {
            // The javascript text is appended verbatim after the guard. Because && binds tighter
            // than ?:, a call like "kortTilstand ? window.SeltabexMap.kortTilstand() : 'ok'"
            // evaluates to 'ok' when the page script or that function is missing.
            return await Browser.EvaluateJavaScriptAsync("window.SeltabexMap && window.SeltabexMap." + javascript);
        }
        catch
        {
            // Any failure of the browser call becomes null, which Clean turns into empty text.
            return null;
        }
    }

    /// <summary>Rydder et svar fra kortet: "null"/"undefined" og hermetegn fjernes til en tom tekst.</summary>
    private static string Clean(string? answer)
    {
        // Null, empty and whitespace-only answers all become empty text.
        if (string.IsNullOrWhiteSpace(answer))
        {
            return string.Empty;
        }

        // For example, the raw answer "\"ok\"" becomes ok, while "null" or "\"undefined\"" becomes
        // empty.
        var trimmet = answer.Trim().Trim('"');
        return trimmet == "null" || trimmet == "undefined" ? string.Empty : trimmet;
    }

    /// <summary>
    /// Spørger kortet om dets tilstand - højst hvert 15. sekund. Melder kortet gentagne gange,
    /// at fliserne mangler, genindlæses siden, dog højst hvert tredje minut.
    /// </summary>
    private async Task TjekKortetsTilstandAsync()
    {
        var nu = DateTime.UtcNow;
        // This is a throttle. _kortTjekketUtc is stamped when a check starts, so two checks always
        // begin at least 15 s apart, however long the first one takes.
        if (_kortTjekIGang || nu - _kortTjekketUtc < TimeSpan.FromSeconds(15))
        {
            return;
        }

        // With no loaded page, a hidden browser or no API, the bad-answer streak is reset and no
        // timestamp is taken. As a result, only consecutive bad answers under normal conditions
        // lead toward a reload.
        if (_loadedBaseUrl == null || !Browser.IsVisible || !_store.IsApiReachable)
        {
            _kortDaarligeSvar = 0;
            return;
        }

        // The flag is set before the first await and cleared in finally, so it is released even
        // when Reload throws.
        _kortTjekIGang = true;
        _kortTjekketUtc = nu;
        try
        {
            var tilstand = Clean(await CallMapAsync("kortTilstand ? window.SeltabexMap.kortTilstand() : 'ok'"));
            // An empty answer, meaning no reply, is treated like "ok" and ends the streak.
            if (tilstand == "" || tilstand == "ok")
            {
                _kortDaarligeSvar = 0;
                return;
            }

            // This counts consecutive bad answers, and any good answer resets it to zero.
            _kortDaarligeSvar++;

            // "venter" tæller først ved fire svar efter hinanden, andre dårlige svar ved to.
            var krav = tilstand == "venter" ? 4 : 2;
            // Example: "venter" needs four answers in a row, each check at least 15 s apart, so a
            // reload comes at the earliest 45 s after the first one. Any other bad state needs two
            // answers, so at the earliest after 15 s.
            if (_kortDaarligeSvar < krav)
            {
                return;
            }

            // Within three minutes of the last automatic reload, the counter is kept rather than
            // reset. If the page is still bad, the reload then happens on the first check after
            // the window ends.
            if (nu - _kortGenindlaestUtc < TimeSpan.FromMinutes(3))
            {
                return;
            }

            DebugLog.Write("Kort", $"Kortet stod uden fliser ({tilstand}, {_kortDaarligeSvar} gange) - genindlæses af sig selv");
            // The counter and timestamp are reset before Reload, so the next bad streak starts
            // from zero.
            _kortDaarligeSvar = 0;
            _kortGenindlaestUtc = nu;
            Reload();
        }
        finally
        {
            _kortTjekIGang = false;
        }
    }

    private void OnSoundingToggleTapped(object? sender, TappedEventArgs e)
    {
        // Each option flips its own current state. The sounding option keeps the current "own
        // only" choice.
        ShowIconMenuBelow(SoundingToggleBorder,
            new IconMenuOption(
                Icon: "📏",
                Text: Strings.Get("MapPage_MenuMineLodskud"),
                IsCurrent: _soundingsOn,
                Action: () => SetSoundingModeAsync(!_soundingsOn, _soundingsOwnOnly),
                Disabled: false),
            new IconMenuOption(
                Icon: "🗺️",
                Text: Strings.Get("MapMenu_RealtimeContours"),
                IsCurrent: _depthGridOn,
                Action: () => SetDepthGridAsync(!_depthGridOn),
                Disabled: false));
    }

    private async Task SetDepthGridAsync(bool on)
    {
        _depthGridOn = on;
        // The choice is saved in Preferences before the page call. CallMapAsync swallows failures,
        // so the saved setting holds even if the page does not react.
        Preferences.Default.Set(DepthGridKey, on);
        await CallMapAsync("setDepthGrid(" + (on ? "true" : "false") + ");");
    }

    /// <summary>
    /// Sørger for, at kortets dybdekonturer følger indstillingen sådan som den står nu.
    /// </summary>
    private async Task EnsureDepthGridAsync()
    {
        if (_loadedBaseUrl == null)
        {
            return;
        }

        // Without an answer nothing is sent. Any status other than "on" counts as off, and
        // setDepthGrid is re-sent only when that disagrees with _depthGridOn.
        var status = Clean(await CallMapAsync("depthGridStatus();"));
        if (string.IsNullOrEmpty(status))
        {
            return;
        }

        if ((status == "on") != _depthGridOn)
        {
            await CallMapAsync("setDepthGrid(" + (_depthGridOn ? "true" : "false") + ");");
        }
    }

    /// <summary>
    /// Skifter boblerne i én retning ad gangen. Er et skift allerede i gang, afvises det nye.
    /// </summary>
    private async Task<bool> SetSoundingModeAsync(bool show, bool ownOnly, bool quiet = false)
    {
        // A second request made while a switch is running gets false and changes nothing. The flag
        // is cleared in finally even if the switch throws.
        if (_soundingModeBusy)
        {
            return false;
        }

        _soundingModeBusy = true;
        try
        {
            return await SkiftLodskudAsync(show, ownOnly, quiet);
        }
        finally
        {
            _soundingModeBusy = false;
        }
    }

    /// <summary>
    /// Returns true when bubbles are hidden or the page reaches an accepted status. It returns
    /// false when the page is not ready, gives no answer, or reports a fetch error.
    /// </summary>
    private async Task<bool> SkiftLodskudAsync(bool show, bool ownOnly, bool quiet)
    {
        // Et ændret valg om "kun egne" gemmes med det samme, også når boblerne slukkes.
        if (ownOnly != _soundingsOwnOnly)
        {
            // The changed choice is written to the boat settings and sent to the API without
            // awaiting. The timestamp lets FollowBoatSettingsChange ignore incoming settings for
            // SoundingChoiceHold afterwards.
            var boat = _store.BoatSettings;
            if (boat != null)
            {
                boat.SoundingsOwnOnly = ownOnly;
                _soundingsOwnOnlyChangedUtc = DateTime.UtcNow;
                _ = _api.SetBoatSettingsAsync(boat, _settings.GetOrCreateDeviceId());
            }
        }

        // The field follows the request even when there are no boat settings to store it in.
        _soundingsOwnOnly = ownOnly;

        if (!show)
        {
            // Hiding does not wait for the page's answer. An icon opacity of 0.45 marks bubbles as
            // off.
            _soundingsOn = false;
            SoundingToggleIcon.Opacity = 0.45;
            await CallMapAsync("setSoundings(false);");
            if (!quiet)
            {
                ShowActionStatus("MapPage_StatusLodskudSkjult");
            }
            return true;
        }

        // Er kortsiden ikke klar, kan boblerne ikke hentes lige nu.
        var tilstand = Clean(await CallMapAsync("soundingsStatus();"));
        // Returning here leaves _soundingsOn and the icon as they were.
        if (string.IsNullOrEmpty(tilstand))
        {
            return false;
        }

        SoundingToggleIcon.Opacity = 1;
        // Localized texts and the culture name are sent as one JSON object before the own-only
        // flag and setSoundings(true), so the page has its labels when it starts fetching.
        await CallMapAsync("setSoundingTexts(" + JsonSerializer.Serialize(new
        {
            locale = CultureInfo.CurrentCulture.Name,
            own = Strings.Get("MapPage_LodskudEgen"),
            others = Strings.Get("MapPage_LodskudAndres"),
            measured = Strings.Get("MapPage_LodskudMaalt"),
            measuredUnknown = Strings.Get("MapPage_LodskudMaaltUkendt"),
            months = Strings.Get("MapPage_LodskudMaaneder"),
            monthOne = Strings.Get("MapPage_LodskudMaanedEn"),
            monthNone = Strings.Get("MapPage_LodskudMaanedIngen"),
            gone = Strings.Get("MapPage_LodskudSlet"),
            goneOne = Strings.Get("MapPage_LodskudSletter"),
            goneFail = Strings.Get("MapPage_LodskudSletFejl"),
        }, AisJsonOptions) + ");");
        await CallMapAsync("setSoundingsOwnOnly(" + (_soundingsOwnOnly ? "true" : "false") + ");");
        await CallMapAsync("setSoundings(true);");

        // Starting at "henter" makes the loop run at least once, polling every 250 ms for up to
        // MarinaSearchMaxResults attempts. A page still answering "henter" after the last attempt
        // falls into default and is reported as a failure with "henter" as the reason.
        var status = "henter";
        for (var forsoeg = 0; forsoeg < MarinaSearchMaxResults && status == "henter"; forsoeg++)
        {
            await Task.Delay(250);
            status = Clean(await CallMapAsync("soundingsStatus();"));
        }

        switch (status)
        {
            // Each of these five statuses counts as on; only the status message differs.
            case "ok":
            case "kun-egne":
            case "kun-egne-endnu":
            case "ikke-synkroniseret":
            case "for-langt-ude":
                _soundingsOn = true;
                if (!quiet)
                {
                    // For example, "kun-egne-endnu" and "ikke-synkroniseret" share the "not
                    // fetched" text, and "ok" gets the plain "shown" text.
                    ShowActionStatusText(status switch
                    {
                        "kun-egne" => Strings.Get("MapPage_StatusLodskudKunEgne"),
                        "kun-egne-endnu" or "ikke-synkroniseret" => Strings.Get("MapPage_StatusLodskudIkkeHentet"),
                        "for-langt-ude" => Strings.Get("MapPage_StatusLodskudZoomInd"),
                        _ => Strings.Get("MapPage_StatusLodskudVist"),
                    });
                }
                return true;
            default:
                // Intet svar fra kortsiden giver den tomme tekst.
                if (string.IsNullOrEmpty(status))
                {
                    // With no answer, the page's layer is left alone and only false is returned.
                    return false;
                }

                // Any other status is a fetch error, so the page layer is switched off as well and
                // the reason is shown.
                _soundingsOn = false;
                SoundingToggleIcon.Opacity = 0.45;
                await CallMapAsync("setSoundings(false);");
                if (!quiet)
                {
                    ShowActionStatusText(Strings.Format("MapPage_StatusLodskudFejlHentMedGrund", status));
                }
                return false;
        }
    }

    /// <summary>
    /// Tænder lodskuddene første gang kortsiden er klar, med skibets valg om "kun egne", og
    /// sørger derefter for, at kortet følger indstillingen.
    /// </summary>
    private void StartSoundingsIfNeeded()
    {
        // This waits until the page is loaded and the boat settings are known.
        if (_loadedBaseUrl == null)
        {
            return;
        }

        var boat = _store.BoatSettings;
        if (boat == null)
        {
            return;
        }

        // Only the first call that gets this far turns bubbles on and takes the boat's own-only
        // choice. Later calls only reconcile state.
        if (!_soundingsAutoStarted)
        {
            _soundingsAutoStarted = true;
            _soundingsOn = true;
            _soundingsOwnOnly = boat.SoundingsOwnOnly;
        }

        _ = EnsureSoundingsAsync();
    }

    /// <summary>
    /// Sender boblerne frem til den indstilling, de skal stå på: tændt, når brugeren har valgt
    /// dem, slukket, når han ikke har.
    /// </summary>
    private async Task EnsureSoundingsAsync()
    {
        // While a switch is running, this returns at once instead of queuing behind it.
        if (_soundingModeBusy)
        {
            return;
        }

        var state = Clean(await CallMapAsync("soundingsStatus();"));
        if (string.IsNullOrEmpty(state))
        {
            return;
        }

        // Any answer other than "slukket" counts as on, error statuses included. Only a mismatch
        // with _soundingsOn triggers a quiet switch.
        var stateOn = state != "slukket";
        if (stateOn == _soundingsOn)
        {
            return;
        }

        await SetSoundingModeAsync(_soundingsOn, _soundingsOwnOnly, quiet: true);
    }

    /// <summary>
    /// Følger indstillingen om "kun egne", når skibets indstillinger ændres, så kortet viser de
    /// lodskud, brugeren har valgt for sit skib.
    /// </summary>
    private void FollowBoatSettingsChange()
    {
        if (!_soundingsOn || !_soundingsAutoStarted)
        {
            return;
        }

        // Lige efter et valg her på siden ignoreres indstillinger, der endnu ikke har det med.
        if (DateTime.UtcNow - _soundingsOwnOnlyChangedUtc < SoundingChoiceHold)
        {
            return;
        }

        var boat = _store.BoatSettings;
        if (boat == null || boat.SoundingsOwnOnly == _soundingsOwnOnly)
        {
            return;
        }

        // If this quiet switch is rejected because another one is busy, the mismatch remains, so a
        // later settings change tries again.
        _ = SetSoundingModeAsync(show: true, ownOnly: boat.SoundingsOwnOnly, quiet: true);
    }

    private void OnMarkSoundingTapped(object? sender, TappedEventArgs e)
    {
        ShowIconMenu(MarkSoundingBorder, new IconMenuOption(
            Icon: "📏",
            Text: Strings.Get("MapPage_MenuLavLodskud"),
            IsCurrent: false,
            Action: MarkSoundingAsync,
            Disabled: false));
    }

    private async Task MarkSoundingAsync()
    {
        // An answer of "for-langt-ude" gets the zoom-in message and the Glas icon. Any answer
        // other than "sender", including no answer, is an error with the Kryds icon.
        var state = Clean(await CallMapAsync("markSounding();"));
        if (state == "for-langt-ude")
        {
            ShowActionStatusText(Strings.Get("MapPage_StatusLodskudZoomInd"));
            await FlashMarkIconAsync(MapIcons.Glas);
            return;
        }

        if (state != "sender")
        {
            ShowActionStatusText(Strings.Format("MapPage_StatusLodskudFejlMedGrund",
                string.IsNullOrEmpty(state) ? "kortet svarer ikke" : state));
            await FlashMarkIconAsync(MapIcons.Kryds);
            return;
        }

        // Venter på kortets svar på lodskuddet.
        var svar = "sender";
        for (var forsoeg = 0; forsoeg < MarinaSearchMaxResults && svar == "sender"; forsoeg++)
        {
            await Task.Delay(250);
            svar = Clean(await CallMapAsync("markStatus();"));
        }

        if (svar == "ok")
        {
            // Only the first '|'-separated field is shown. If that field is empty, the message
            // without a number is used.
            var tal = Clean(await CallMapAsync("lastMarkText();")).Split('|');
            var tekst = tal.Length >= 1 && !string.IsNullOrEmpty(tal[0]) ? tal[0] : null;
            ShowActionStatusText(tekst == null
                ? Strings.Get("MapPage_StatusLodskudTagetUdenTal")
                : Strings.Format("MapPage_StatusLodskudTaget", tekst));
            await FlashMarkIconAsync(MapIcons.Flueben);
            return;
        }

        // Known reasons map to their own texts. An empty answer uses the fixed reason "kortet
        // svarer ikke", and any other answer is shown as it came.
        var fejl = svar switch
        {
            "ingen-position" => Strings.Get("MapPage_StatusLodskudIngenPosition"),
            "ingen-dybde" => Strings.Get("MapPage_StatusLodskudIngenDybde"),
            "for-taet" => Strings.Get("MapPage_StatusLodskudForTaet"),
            "http-404" => Strings.Get("MapPage_StatusLodskudKunOmBord"),
            "http-405" => Strings.Get("MapPage_StatusLodskudGammelKortside"),
            "" => Strings.Format("MapPage_StatusLodskudFejlMedGrund", "kortet svarer ikke"),
            _ => Strings.Format("MapPage_StatusLodskudFejlMedGrund", svar),
        };
        ShowActionStatusText(fejl);
        await FlashMarkIconAsync(MapIcons.Kryds);
    }

    private async Task FlashMarkIconAsync(Microsoft.Maui.Controls.Shapes.Geometry icon)
    {
        // The result icon stays for 2 s, then the normal MapIcons.Lod icon returns. Overlapping
        // calls each restore it after their own delay.
        MarkSoundingIcon.Data = icon;
        await Task.Delay(2000);
        MarkSoundingIcon.Data = MapIcons.Lod;
    }

    private async void OnWeatherToggleTapped(object? sender, TappedEventArgs e)
    {
        // Closing the panel works offline, but opening it needs the API.
        if (WeatherPanel.IsVisible)
        {
            CloseWeatherPanel();
            return;
        }

        if (!_store.IsApiReachable)
        {
            ShowActionStatusText(Strings.Get("MapPage_VejrKraeverForbindelse"));
            return;
        }

        WeatherPanel.IsVisible = true;
        HoldVejrPanelInde();
        WeatherToggleIcon.Opacity = 1;
        await CallMapAsync("setWeatherPanelOpen(true);");

        // Kortet får teksterne på programmets sprog.
        await CallMapAsync("setWeatherLoadingText(" + JsonSerializer.Serialize(Strings.Get("MapPage_IndlaeserVejrdata")) + ");");
        await CallMapAsync("setWeatherZoomText(" + JsonSerializer.Serialize(Strings.Get("MapPage_VejrZoomInd")) + ");");

        // The layer starts only when it is off, so reopening the panel keeps the current layer and
        // time.
        if (!_weatherOn)
        {
            await StartWeatherAsync();
        }
    }

    private void OnWeatherPanelCloseTapped(object? sender, TappedEventArgs e)
    {
        CloseWeatherPanel();
    }

    private void CloseWeatherPanel()
    {
        WeatherPanel.IsVisible = false;
        // The icon stays fully visible after closing while the layer is still on.
        WeatherToggleIcon.Opacity = _weatherOn ? 1 : 0.45;

        _ = CallMapAsync("setWeatherPanelOpen(false);");
    }

    private async Task StartWeatherAsync()
    {
        WeatherStatusLabel.Text = Strings.Get("MapPage_HenterVejr");
        WeatherStatusLabel.IsVisible = true;
        await CallMapAsync("startWeather('" + _weatherParam + "');");

        // Venter op til 40 sekunder (160 * 250 ms) på vejrlaget.
        var status = "henter";
        // An empty answer ends the loop early and leads to the generic error with an empty reason.
        // An answer still at "henter" gets MapPage_VejrTogForLang.
        for (var forsoeg = 0; forsoeg < 160 && status == "henter"; forsoeg++)
        {
            await Task.Delay(250);
            status = Clean(await CallMapAsync("weatherStatus();"));
        }

        // With "zoom" the layer counts as on, but the time row is hidden, and the times, scale and
        // layers are not loaded.
        if (status == "zoom")
        {
            _weatherOn = true;
            WeatherToggleIcon.Opacity = 1;
            WeatherStatusLabel.IsVisible = false;
            WeatherTimeRow.IsVisible = false;
            MarkWeatherParam();
            return;
        }

        if (status != "ok")
        {
            WeatherStatusLabel.Text = status switch
            {
                "kraever-wifi" => Strings.Get("MapPage_VejrKraeverWifi"),
                "ikke-aktiveret" => Strings.Get("MapPage_VejrIkkeAktiveret"),
                "sky-mangler-endepunkt" => Strings.Get("MapPage_VejrSkyForaeldet"),
                "henter" => Strings.Get("MapPage_VejrTogForLang"),
                _ when status.Contains("ikke-tilgaengelig") => Strings.Get("MapPage_VejrIkkeTilgaengelig"),
                _ => Strings.Format("MapPage_VejrFejl", status),
            };
            DebugLog.Write("Vejrlag", "kunne ikke hentes: " + status);
            // On failure the panel stays open with the message, and the layer is marked off.
            _weatherOn = false;
            WeatherToggleIcon.Opacity = 0.45;
            WeatherTimeRow.IsVisible = false;
            return;
        }

        // On success the times are loaded first, then the button highlight, the colour scale and
        // the layer toggles.
        _weatherOn = true;
        WeatherToggleIcon.Opacity = 1;
        WeatherStatusLabel.IsVisible = false;
        WeatherTimeRow.IsVisible = true;
        WeatherScaleHost.IsVisible = true;

        await LoadWeatherTimesAsync();
        MarkWeatherParam();
        await LoadScaleAsync();
        await ApplyWeatherLayersAsync();
    }

    /// <summary>
    /// Henter tidspunkterne for det lag, kortet lige har hentet, og stiller tidsvælgeren
    /// tilbage til første tidspunkt.
    /// </summary>
    private async Task LoadWeatherTimesAsync()
    {
        // The times arrive separated by ';', and empty entries are dropped.
        _weatherTimes = Clean(await CallMapAsync("getWeatherTimes();"))
            .Split(';', StringSplitOptions.RemoveEmptyEntries);

        // The slider maximum is at least 1, so the slider keeps a range even with zero or one
        // time. With 24 times it runs 0 to 23.
        WeatherHourSlider.Maximum = Math.Max(1, _weatherTimes.Length - 1);
        WeatherHourSlider.Value = 0;
        ShowWeatherWhen(0);
        _lastWeatherHourSent = null;

        // Er ruteinfo åben, læses bådens værdier igen for det nye lag.
        if (_infoRoute != null && RoutePlanPanel.IsVisible && RoutePlanInfoView.IsVisible)
        {
            await ReadBoatAsync();
        }
    }

    private void ShowWeatherWhen(double hour)
    {
        var when = WeatherTimeAt(hour);
        // The escaped colon gives a literal ':' instead of the culture's time separator. An index
        // outside the times gives empty text.
        WeatherWhenLabel.Text = when?.ToLocalTime().ToString("dddd d. MMM HH\\:mm", CultureInfo.CurrentCulture) ?? string.Empty;
    }

    /// <summary>
    /// Tidspunktet (UTC) for det hele tidsskridt nærmest <paramref name="hour"/>, eller null,
    /// når det ligger uden for de hentede tidspunkter.
    /// </summary>
    private DateTime? WeatherTimeAt(double hour)
    {
        // Math.Round rounds halves to even, so 2.5 gives step 2 and 3.5 gives step 4.
        var index = (int)Math.Round(hour);
        if (index < 0 || index >= _weatherTimes.Length)
        {
            return null;
        }

        // With AssumeUniversal plus AdjustToUniversal the result has UTC kind. An entry that does
        // not parse gives null.
        return DateTime.TryParse(_weatherTimes[index], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time)
            ? time
            : null;
    }

    private double WeatherSliderHour => Math.Round(WeatherHourSlider.Value);

    private async void OnWeatherParamClicked(object? sender, EventArgs e)
    {
        // Only a Button whose CommandParameter is a string can choose a layer.
        if (sender is not Button button || button.CommandParameter is not string param)
        {
            return;
        }

        // Det aktive vejrlag kan slukkes, også uden forbindelse.
        if (!(_weatherOn && _weatherParam == param) && !_store.IsApiReachable)
        {
            ShowActionStatusText(Strings.Get("MapPage_VejrKraeverForbindelse"));
            return;
        }

        // Tapping the active layer's button turns weather off.
        if (_weatherOn && _weatherParam == param)
        {
            await StopWeatherAsync();
            return;
        }

        _weatherParam = param;
        MarkWeatherParam();

        // When weather is off, the new layer starts from scratch. When it is on, only the page's
        // parameter and the scale change; times and layer toggles are not reloaded here.
        if (!_weatherOn)
        {
            await StartWeatherAsync();
            return;
        }

        await CallMapAsync("setWeatherParam('" + param + "');");
        await LoadScaleAsync();
    }

    /// <summary>
    /// Opdaterer vejrklodserne med vind, bølger og strøm ved båden. Kortet giver seks felter
    /// adskilt af semikolon: værdi og retning for hver af de tre.
    /// </summary>
    private async Task RefreshWeatherChipsAsync()
    {
        // With weather off, "".Split gives a single empty field. That, or any answer with fewer
        // than six fields, is replaced by six nulls, so visible becomes false.
        var values = (_weatherOn
            ? Clean(await CallMapAsync("getBoatConditionsText();"))
            : string.Empty).Split(';');

        if (values.Length < 6)
        {
            values = new string[6];
        }

        var visible = values.Any(s => !string.IsNullOrWhiteSpace(s));
        // The header chip also obeys SkjulVejrFelter, but the portrait row does not.
        NavWeatherHeaderChip.IsVisible = visible && !SkjulVejrFelter;
        NavWeatherRowPortrait.IsVisible = visible;

        if (visible)
        {
            NavWeatherWhenLabel.Text = WeatherWhenShort();
        }

        // Fields 0/1 are wind in m/s, 2/3 are waves in m, and 4/5 are current in kn. FlipDirection
        // gets true only for waves, and FormatWeatherValue gets true only for current.
        SetWeatherChip(NavWindChip, NavWindLabel, NavWindChipPortrait, NavWindLabelPortrait, FormatWeatherValue(values[0], FlipDirection(values[1], false), "m/s", false));
        SetWeatherChip(NavWaveChip, NavWaveLabel, NavWaveChipPortrait, NavWaveLabelPortrait, FormatWeatherValue(values[2], FlipDirection(values[3], true), "m", false));
        SetWeatherChip(NavCurrentChip, NavCurrentLabel, NavCurrentChipPortrait, NavCurrentLabelPortrait, FormatWeatherValue(values[4], FlipDirection(values[5], false), "kn", true));
    }

    /// <summary>
    /// Tidspunktet på vejrklodserne: i dag kun klokkeslættet, andre dage med ugedag ("lør. 16:00").
    /// </summary>
    private string WeatherWhenShort()
    {
        var hour = WeatherSliderHour;
        var time = WeatherTimeAt(hour);
        if (time == null)
        {
            // "--" is shown when the rounded slider step has no parseable time.
            return "--";
        }

        var local = time.Value.ToLocalTime();

        // The local date is compared with today's local date. Other days get a short weekday, and
        // today uses the localized MapPage_VejrIDag text.
        if (local.Date != DateTime.Now.Date)
        {
            return local.ToString("ddd HH\\:mm", CultureInfo.CurrentCulture);
        }

        return Strings.Format("MapPage_VejrIDag", local.ToString("HH\\:mm", CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// Vejrklodserne i kortets række skjules, når visningen er smal, kortet ikke er i fuld skærm,
    /// og vejret ikke vises i båndet.
    /// </summary>
    private bool SkjulVejrFelter => _splitNarrow && !IsFullscreen && !VejrIBaand;

    private void OnSplitNarrowChanged(bool smal)
    {
        // Only a real change triggers a refresh of the chips.
        if (_splitNarrow == smal)
        {
            return;
        }

        _splitNarrow = smal;
        _ = RefreshWeatherChipsAsync();
    }

    /// <summary>
    /// Viser en vejrklods med teksten i begge visninger, eller skjuler den, når teksten er null.
    /// </summary>
    private void SetWeatherChip(Microsoft.Maui.Controls.View chip, Microsoft.Maui.Controls.Label label, Microsoft.Maui.Controls.View chipPortrait, Microsoft.Maui.Controls.Label labelPortrait, string? text)
    {
        var visible = text != null;
        // A null text hides both chips, and the landscape chip is also hidden by SkjulVejrFelter.
        // Hidden labels keep their old text.
        chip.IsVisible = visible && !SkjulVejrFelter;
        chipPortrait.IsVisible = visible;
        if (!visible)
        {
            return;
        }

        label.Text = text;
        labelPortrait.Text = text!;
    }

    /// <summary>
    /// Slukker vejrlaget, logger hvem der slukkede det, og viser en status.
    /// </summary>
    private async Task StopWeatherAsync(string? besked = null, [CallerMemberName] string hvem = "")
    {
        // CallerMemberName fills hvem with the calling method's name, for example
        // OnWeatherParamClicked, so the log shows who switched weather off.
        DebugLog.Write("Vejrlag", $"slukket af {hvem}{(besked == null ? "" : ": " + besked)} (forbindelse: {_store.IsApiReachable}, fjern: {_remote.IsRemote})");
        _weatherOn = false;
        await CallMapAsync("stopWeather();");
        // The icon stays fully visible while the panel is open, following the same rule as
        // CloseWeatherPanel.
        WeatherToggleIcon.Opacity = WeatherPanel.IsVisible ? 1 : 0.45;
        WeatherScaleHost.IsVisible = false;
        WeatherStatusLabel.IsVisible = false;
        MarkWeatherParam();
        if (besked == null)
        {
            ShowActionStatus("MapPage_StatusVejrFra");
        }
        else
        {
            ShowActionStatusText(besked);
        }
    }

    private async Task LoadScaleAsync()
    {
        // The answer needs at least three '|' fields: the unit in field 1 and colour stops in
        // field 2, written as "value:r,g,b" and separated by ';'. For example,
        // "x|m/s|0:0,0,255;10:255,0,0" gives two stops.
        var parts = Clean(await CallMapAsync("getFieldRampText('" + _weatherParam + "');")).Split('|');
        if (parts.Length < 3)
        {
            return;
        }

        var unit = parts[1];
        var entries = new List<(float Value, Microsoft.Maui.Graphics.Color Color)>();
        foreach (var pair in parts[2].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var halves = pair.Split(':');
            // Malformed pairs are skipped. Values parse with the invariant culture, and each
            // colour part must fit in a byte (0 to 255).
            if (halves.Length != 2)
            {
                continue;
            }

            var rgb = halves[1].Split(',');
            if (rgb.Length == 3
                && float.TryParse(halves[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                && byte.TryParse(rgb[0], out var red) && byte.TryParse(rgb[1], out var green) && byte.TryParse(rgb[2], out var blue))
            {
                entries.Add((value, Microsoft.Maui.Graphics.Color.FromRgb(red, green, blue)));
            }
        }

        // With fewer than two valid stops, the current band and tick labels are left as they are.
        if (entries.Count < 2)
        {
            return;
        }

        WeatherScaleBand.Drawable = new WeatherScaleDrawable(entries);
        WeatherScaleBand.Invalidate();

        WeatherScaleTicks.Clear();
        // The ticks divide the last stop's value into quarters. With 10 the labels read 0, 2.5, 5,
        // 7.5 and "10+ m/s".
        var highest = entries[^1].Value;
        for (var i = 0; i < 5; i++)
        {
            var tickValue = highest * i / 4f;
            WeatherScaleTicks.Add(new Label
            {
                Text = i == 4 ? $"{tickValue:0.#}+ {unit}" : $"{tickValue:0.#}",
                FontSize = 10,
                TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#8A9AB8"),
                HorizontalOptions = i == 0 ? LayoutOptions.Start : (i == 4 ? LayoutOptions.End : LayoutOptions.Center),
            }, column: i);
        }
    }

    private void MarkWeatherParam()
    {
        var hit = Microsoft.Maui.Graphics.Color.FromArgb("#C8A96E");
        var none = Microsoft.Maui.Graphics.Colors.Transparent;
        // A button is highlighted only while weather is on, and only the one whose fixed name
        // matches _weatherParam.
        WeatherParamWind.BackgroundColor = _weatherOn && _weatherParam == "wind" ? hit : none;
        WeatherParamWave.BackgroundColor = _weatherOn && _weatherParam == "wave" ? hit : none;
        WeatherParamCurrent.BackgroundColor = _weatherOn && _weatherParam == "current" ? hit : none;
        WeatherParamRain.BackgroundColor = _weatherOn && _weatherParam == "rain" ? hit : none;
    }

    private async void OnWeatherLayerToggled(object? sender, ToggledEventArgs e)
    {
        await ApplyWeatherLayersAsync();
    }
}
