/*
 * Handles switching on the lights page: toggles, brightness, scene chips, the remote-mode
 * pending-order banner, the edit overlay's saves, turn-off-all and the boat illustration. A user
 * action first updates the LightCardItem locally and marks it pressed. It then sends a request
 * without awaiting it: a direct Shelly call on board, or a queued order when _remote.IsRemote is
 * set. Most actions end in UpdateActiveCount, which repaints the group sections and calls
 * UpdateBoat, so the boat reflects the latest item state. Shared state includes _items, _scenes,
 * _pending and the guard flags _hentingVentende and _sceneThemeHooked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Maui.Controls.Shapes;
using Seltabex.Display.Core;
using Seltabex.Display.Controls;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Views;

public partial class LightsPage : ContentView
{
    /// <summary>Oppdaterer båten: bilde, vann, skygge og lys etter tilstanden live.</summary>
    private void UpdateBoat()
    {
        // Once images are loaded, the boat type is re-chosen on every call, so it can change
        // between updates.
        if (_boatImagesLoaded && _boatImages.Count > 0)
            _boatType = PreferredBoatType();
        // Nothing is drawn until the boat layout is active and image bytes exist for the chosen
        // type.
        if (!_boatLayout || !_boatImages.TryGetValue(_boatType, out var bytes)) return;

        // Size, image, hull profile and label are swapped only when the type changes, so the
        // frequent calls after each toggle do not reload the image.
        if (_shownType != _boatType)
        {
            _shownType = _boatType;
            SizeBoat();
            // The factory opens a new MemoryStream over the same byte array each time the image
            // source is read.
            BoatImage.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
            BoatWater.SetHullProfile(_boatHulls.GetValueOrDefault(_boatType));
            BoatTypeLabel.Text = Strings.Get("LightsPage_BoatType_" + _boatType);
        }

        // Speed over ground is preferred, then speed through water, then 0 when there is no speed
        // data.
        var speed = _store.Speed?.SpeedOverGroundKnots ?? _store.Speed?.SpeedThroughWaterKnots ?? 0;
        var engineRunning = _store.Engines.Any(IsEngineRunning);
        BoatWater.IsDark = Application.Current?.RequestedTheme == AppTheme.Dark;
        BoatShade.SetBoat(_boatRect, _boatHulls.GetValueOrDefault(_boatType), BoatWater.IsDark);
        // At 1.5 knots or more the water is Underway. Below that it is Idle if any engine runs,
        // otherwise Still. For example, 1.2 knots with an engine running gives Idle.
        BoatWater.SetMotion(speed >= 1.5 ? BoatWaterView.Motion.Underway
            : engineRunning ? BoatWaterView.Motion.Idle
            : BoatWaterView.Motion.Still, speed);
        BoatWater.SetLights(
            FunctionLevel(LightFunction.Underwater),
            FunctionLevel(LightFunction.Navigation),
            FunctionLevel(LightFunction.Anchor));
        BoatImage.Shadow = null;
    }

    /// <summary>Lyset en brightness-glidebryter henger på, tas først til påvisning.</summary>
    private void OnBrightnessChanged(object sender, double brightness)
    {
        // Ignores senders that are not a LightCardView bound to a LightCardItem.
        if (sender is not LightCardView { BindingContext: LightCardItem item }) return;
        item.Brightness = brightness;
        // The local value is set before the request goes out. The request passes null in the
        // on/off position and is not awaited, so its result is never observed here.
        _ = _api.SetShellyLightAsync(item.DeviceName, item.ComponentId, null, brightness);
        UpdateBoat();
    }

    /// <summary>
    /// The first window's page, used to host alerts; it is null when there is no window.
    /// </summary>
    private static Page? Vaert => Application.Current?.Windows.FirstOrDefault()?.Page;

    private async void OnLightToggled(object sender, bool isOn)
    {
        // Bus relays take their own path and skip the shore-power confirmation and Shelly calls
        // below.
        if (sender is LightCardView { BindingContext: LightCardItem packet } busCard && packet.IsBusRelay)
        {
            await ToggleBusRelayAsync(busCard, packet, isOn);
            UpdateActiveCount();
            return;
        }

        if (sender is LightCardView { BindingContext: LightCardItem item } card)
        {
            var bypassConfirm = false;
            // Only switching a shore-power circuit off needs confirmation.
            if (!isOn && item.IsShorePower)
            {
                // Aborts in remote mode, when no page can show the dialog, or when the user
                // cancels. Only a confirmed dialog continues.
                if (_remote.IsRemote || Vaert is not { } p ? true :
                    !await p.DisplayAlertAsync(Strings.Get("ShoreRelay_OffTitle"),
                        Strings.Format("ShoreRelay_OffText", item.Name),
                        Strings.Get("ShoreRelay_OffConfirm"), Strings.Get("Common_Cancel")))
                {
                    // Avbrutt: slipp låsen igjen, så glideren spretter tilbake til På
                    card.ReleaseHold();
                    // Restores the item to On, because the circuit was not switched off.
                    item.IsOn = true;
                    // In remote mode a notice is shown instead of a question.
                    if (_remote.IsRemote && Vaert is { } p2)
                        await p2.DisplayAlertAsync(Strings.Get("ShoreRelay_OffTitle"), Strings.Get("ShoreRelay_OffRemote"), Strings.Get("Common_Ok"));
                    return;
                }
                // The user's confirmation is passed on as the confirm flag of the switch call.
                bypassConfirm = true;
            }
            item.IsOn = isOn;
            MarkPressed(item);

            // Remote mode queues an order. On board, switch and light components use different API
            // calls. None of these calls are awaited.
            if (_remote.IsRemote)
                _ = QueueAndRefreshAsync(item, isOn);
            else if (!item.IsLightComponent)
                _ = _api.SetShellySwitchAsync(item.DeviceName, item.ComponentId, isOn, confirm: bypassConfirm);
            else
                _ = _api.SetShellyLightAsync(item.DeviceName, item.ComponentId, isOn, null);
        }

        // Runs for every sender, including ones that are not light cards.
        UpdateActiveCount();
    }
    public void RefreshScenes() => _ = LoadScenesAsync();

    /// <summary>Scenene hentes fra automasjonsoppsettet, og Lys-fanen viser
    /// dem som trykkbare brytere under panelet.</summary>
    private async Task LoadScenesAsync()
    {
        AutomationSettings? settings;
        // A failed or null fetch leaves the current scenes and chips as they are.
        try { settings = await _api.GetAutomationsAsync(); }
        catch { return; }
        if (settings == null) return;
        // A missing list becomes empty, which hides the scene bar.
        _scenes = settings.Scenes ?? new List<AutomationScene>();
        BuildSceneChips();

        // Fargene følger temaet: brikkene bygges på nytt når temaet byttes.
        if (!_sceneThemeHooked && Application.Current is { } app)
        {
            // The flag ensures the theme handler is attached only once across repeated loads. The
            // handler rebuilds the chips on the main thread.
            _sceneThemeHooked = true;
            app.RequestedThemeChanged += (_, _) =>
                MainThread.BeginInvokeOnMainThread(BuildSceneChips);
        }
    }

    private void BuildSceneChips()
    {
        // Chips are rebuilt from scratch on every call.
        SceneChips.Children.Clear();
        foreach (var s in _scenes)
            SceneChips.Children.Add(SceneChip(s));
        SceneBarTitle.Text = Strings.Get("Flows_Scenes").ToUpperInvariant();
        SceneBar.IsVisible = _scenes.Count > 0;
    }

    private View SceneChip(AutomationScene scene)
    {
        var darkTheme = Application.Current?.RequestedTheme == AppTheme.Dark;
        // Colours are fixed from the current theme when the chip is built, which is why a theme
        // change needs a rebuild.
        var accent = Color.FromArgb(darkTheme ? "#38BDF8" : "#0284C7");
        var normalBg = Color.FromArgb(darkTheme ? "#0F1A30" : "#FFFFFF");
        var trykkedBg = accent.WithAlpha(darkTheme ? 0.30f : 0.18f);
        var row = new HorizontalStackLayout { Spacing = 12, VerticalOptions = LayoutOptions.Center };
        row.Add(FlowUi.IconTile(FlowUi.IconFor("scene"), accent, 36));
        var title = new Label
        {
            Text = string.IsNullOrWhiteSpace(scene.Name) ? Strings.Get("Flows_Unnamed") : scene.Name,
            FontFamily = "Outfit", FontSize = 16, FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        };
        // The title colour instead follows the theme by itself, light value first and dark value
        // second.
        title.SetAppThemeColor(Label.TextColorProperty,
            Color.FromArgb("#0F1A2E"),
            Color.FromArgb("#F2F5FA"));
        row.Add(title);

        var chip = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 14 },
            Stroke = accent.WithAlpha(darkTheme ? 0.55f : 0.45f), StrokeThickness = 1,
            BackgroundColor = normalBg,
            Padding = new Thickness(12, 10, 22, 10), MinimumWidthRequest = 170,
            Content = row
        };
        // The tap passes the chip and both backgrounds to RunSceneChip.
        chip.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() =>
            RunSceneChip(chip, scene, trykkedBg, normalBg)) });
        return chip;
    }

    // ------------------------------------------------------------------
    // Fjernmodus: ventende ordrer mot riggen
    // ------------------------------------------------------------------

    /// <summary>Legger trykket i riggens ordrebok, og henter så ordrebokens status.</summary>
    private async Task QueueAndRefreshAsync(LightCardItem item, bool isOn)
    {
        // The component kind is "light" or "switch" depending on IsLightComponent. No brightness
        // is sent, and the call cannot be cancelled.
        await _api.QueueShellyCommandAsync(item.DeviceName, item.ComponentId,
            item.IsLightComponent ? "light" : "switch", isOn, null, CancellationToken.None)
            .ConfigureAwait(false);
        // Status is fetched only after queuing succeeds. If queuing throws, the exception ends up
        // in the caller's discarded task.
        await HentVentendeAsync().ConfigureAwait(false);
    }

    /// <summary>Henter ordrebokens status.</summary>
    private async Task HentVentendeAsync()
    {
        // If a fetch is already running, this call returns at once rather than waiting.
        if (_hentingVentende) return;
        _hentingVentende = true;
        try
        {
            var pending = await _api.GetPendingShellyCommandsAsync().ConfigureAwait(false);
            _pending = pending;
            _pendingFetchedUtc = DateTime.UtcNow;
            // After ConfigureAwait(false) the code may run off the UI thread, so the banner update
            // is marshalled back.
            MainThread.BeginInvokeOnMainThread(UpdatePendingBanner);
        }
        catch { /* nettverksfeil eller eldre backend: bannerbildet blir bare stående */ }
        finally { _hentingVentende = false; }
    }

    private async void OnLightsRefreshing(object? sender, EventArgs e)
    {
        try
        {
            // Both refreshes run in parallel, and pending orders are fetched only in remote mode.
            // Errors are swallowed, and finally always stops the refresh spinner.
            await Task.WhenAll(
                _polling.RefreshNowAsync(),
                _remote.IsRemote ? HentVentendeAsync() : Task.CompletedTask);
        }
        catch { }
        finally { LightsRefresh.IsRefreshing = false; }
    }

    /// <summary>Banneret vises bare i fjernmodus og bare når ordrebokens status
    /// faktisk er kjent og kommandoene ikke er utført ennå.</summary>
    private void UpdatePendingBanner()
    {
        // The banner is hidden when not in remote mode, when the status is unknown, or when there
        // are no commands.
        if (!_remote.IsRemote || _pending?.Commands is not { Count: > 0 } kommandoer)
        {
            PendingBanner.IsVisible = false;
            return;
        }
        var antall = kommandoer.Count;
        // Picks the singular or plural resource-key variant.
        var variant = antall == 1 ? "Ordre" : "Ordrer";

        // Time until the next poll, or null when NextPollUtc is missing.
        TimeSpan? igjen = _pending.NextPollUtc is { } neste
            ? neste - DateTime.UtcNow : null;
        // Positive time shows minutes rounded up, at least 1 (30 seconds gives 1, 90 seconds gives
        // 2). Zero or past time shows the online text, and an unknown time shows the plain text.
        PendingBannerLabel.Text = igjen is { } tid && tid > TimeSpan.Zero
            ? Strings.Format("LightsPage_" + variant + "AfventerOm", antall, Math.Max(1, (int)Math.Ceiling(tid.TotalMinutes)))
            : igjen.HasValue
                ? Strings.Format("LightsPage_" + variant + "AfventerOnline", antall)
                : Strings.Format("LightsPage_" + variant + "Afventer", antall);
        PendingBanner.IsVisible = true;
    }

    // ------------------------------------------------------------------
    // Inline edit overlay
    // ------------------------------------------------------------------

    private void OnEditRequested(object? sender, EventArgs e)
    {
        if (sender is LightCardView { BindingContext: LightCardItem item })
            OpenEditor(item);
    }

    private async void OpenEditor(LightCardItem item)
    {
        // Bus relays open their own editor on board; in remote mode only a notice is shown.
        if (item.IsBusRelay)
        {
            if (_remote.IsRemote)
            {
                if (Vaert is { } p) await p.DisplayAlertAsync(item.Name, Strings.Get("SwitchButtons_OnlyOnBoard"), Strings.Get("Common_Ok"));
                return;
            }
            await OpenBusRelaysAsync(item.SwitchButtonId!);
            return;
        }
        string? initial = null;
        // The shore-power initial state is fetched only for switch components; errors leave it
        // null.
        if (!item.IsLightComponent)
        {
            try
            {
                initial = (await _api.GetShorePowerAsync())?.Settings?.RelayInitialState;
            }
            catch { }
        }
        // Auto-off can be edited only on board.
        EditOverlay.Show(item, item.AutoOffHours, canEditAutoOff: !_remote.IsRemote,
            shoreInitialState: initial);
    }

    // Landstrømsrollen settes på kretsen som blir landstrøm, eller fjernes fra den som var det.
    private async Task SaveShorePowerRoleAsync(LightCardItem item, bool wasShore)
    {
        // Light components never carry the shore-power role.
        if (item.IsLightComponent) return;
        bool nowShore = item.Function == LightFunction.ShorePower;
        // Nothing to save when the circuit was not shore power before and is not now.
        if (!nowShore && !wasShore) return;

        // Current settings are read to keep BreakerAmps; defaults are used when none exist.
        var current = (await _api.GetShorePowerAsync())?.Settings ?? new ShorePowerSettings();
        // The source is "device:switch:id" when taking the role, or "none" when removing it. The
        // initial state comes from the overlay only when taking the role.
        var s = new ShorePowerSettings
        {
            BreakerAmps = current.BreakerAmps,
            ShellySource = nowShore ? $"{item.DeviceName}:switch:{item.ComponentId}" : "none",
            RelayInitialState = nowShore ? EditOverlay.SelectedShoreInitialState : current.RelayInitialState
        };
        // Merkes bare som landstrøm om innstillingene faktisk lagres.
        if (await _api.SetShorePowerSettingsAsync(s) != null)
            item.IsShorePower = nowShore;
    }

    private async Task SaveAutoOffAsync(LightCardItem item)
    {
        // Auto-off is not saved in remote mode or for light components.
        if (_remote.IsRemote || item.IsLightComponent) return;
        var hours = EditOverlay.SelectedAutoOffHours;
        // No request is sent when the hours are unchanged.
        if (hours == item.AutoOffHours) return;
        // The local value changes only when the API reports success.
        if (await _api.SetShellyAutoOffAsync(item.DeviceName, item.ComponentId, hours))
            item.AutoOffHours = hours;
    }

    private static string? AutoOffCountdown(DateTime? autoOffAtUtc)
    {
        // Returns null for a missing time or one already past.
        if (autoOffAtUtc is not { } at) return null;
        var igjen = at.ToUniversalTime() - DateTime.UtcNow;
        if (igjen <= TimeSpan.Zero) return null;
        // Minutes are rounded up. For example, 45.3 minutes shows 46 minutes, and 61.2 minutes
        // becomes 62 and shows 1 hour 2 minutes.
        var minutter = (int)Math.Ceiling(igjen.TotalMinutes);
        if (minutter < 60)
            return Strings.Format("AutoOff_CountdownMinutes", minutter);
        return Strings.Format("AutoOff_CountdownHours", minutter / 60, minutter % 60);
    }

    private async void OnEditSaved(object? sender, LightCardItem item)
    {
        // Captured before the saves, because SaveShorePowerRoleAsync needs the role the item had
        // before editing.
        bool wasShore = item.IsShorePower;
        var name = item.Name;
        // Local config is saved first, then auto-off and the shore role are saved in sequence.
        SaveConfig(item);
        await SaveAutoOffAsync(item);
        await SaveShorePowerRoleAsync(item, wasShore);
        // The rename request is not awaited.
        _api.SetShellyComponentNameAsync(item.DeviceName, item.ComponentId, name);
        ApplyWidths();
        if (_boatLayout) FillColumns();   // gruppe/funksjonsendring kan flytte kortet
        UpdateBoat();
    }

    private void OnTurnOffAll(object? sender, TappedEventArgs e)
    {
        // Hidden, unreachable and shore-power items are skipped, so shore power is never switched
        // off here.
        foreach (var item in _items.Where(i => !IsHidden(i) && !i.IsShorePower && i.IsReachable))
        {
            // Bus relays are switched off only on board, only when on, and only if they do not
            // require confirmation.
            if (item.IsBusRelay)
            {
                // Betjeningspanelet er tavlets — se ToggleBusRelayAsync for hvorfor.
                if (!item.ConfirmOff && !_remote.IsRemote && item.IsOn)
                {
                    item.IsOn = false;
                    MarkPressed(item);
                    // A null button id is sent as an empty string.
                    _ = _api.SetSwitchButtonAsync(item.SwitchButtonId ?? "", false, false);
                }
                continue;
            }
            // Other items follow the same paths as a single toggle, with confirm set to false.
            item.IsOn = false;
            MarkPressed(item);
            if (_remote.IsRemote)
                _ = QueueAndRefreshAsync(item, false);
            else if (!item.IsLightComponent)
                _ = _api.SetShellySwitchAsync(item.DeviceName, item.ComponentId, false, confirm: false);
            else
                _ = _api.SetShellyLightAsync(item.DeviceName, item.ComponentId, false, null);
        }
        // The count is refreshed once, after the whole loop.
        UpdateActiveCount();
    }

    private void UpdateActiveCount()
    {
        // Counts only items that are on, reachable and not hidden.
        ActiveCountLabel.Text = _items.Count(i => i.IsOn && i.IsReachable && !IsHidden(i)).ToString();
        PaintGroupSections();
        UpdateBoat();
    }

    private void SaveConfig(LightCardItem item)
    {
        // Reads the whole config map, replaces this item's entry under its device and component
        // key, and writes the whole map back.
        var cfgs = _settings.GetLightConfigs();
        var key = Key(item.DeviceName, item.ComponentId);
        cfgs[key] = new LightConfig(item.Name, item.Icon, item.WidePreference, item.Group, item.Function);
        _settings.SaveLightConfigs(cfgs);
    }
}
