/*
 * Activates the boat's licence from a SELTABEX NET login, drives the first-run onboarding wizard,
 * and raises the draft and sensor-naming prompts and periodic Shelly scanning. Activation tries a
 * direct login first. Without an uplink it either queues the login or asks to connect SELTABEX to
 * the internet, and asks the user to pick an installation when the login matches several. The
 * wizard is shown only on the boat itself and is held through a lease polled against the API. That
 * lease lets another device take over, release or finish the setup. Completion is saved as a
 * pending marker keyed by licence key and resent until SELTABEX confirms it.
 * `_onboardingWizardActive` is shared by these flows and stops the draft and sensor-name prompts
 * from running while the wizard owns the screen.
 */
using System.Text.Json;
using System.Linq;
using Microsoft.Maui.Controls;
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Seltabex.Display.Views;

public partial class MainPage : ContentPage
{
    /// <summary>Aktiverer via SELTABEX NETs kø: logindet gemmes og sendes, så snart båden har internet.</summary>
    private async Task ActivateViaQueueAsync(string email, string password)
    {
        // The reachability check is passed as a lambda, so the queue page reads the store's
        // current value each time rather than a snapshot. The selection callback turns the picked
        // choice into its licence key, and yields null when the user cancels the sheet.
        var afgjort = await SeltabexInternetPage.ShowQueuedActivationAsync(Navigation, _api, _settings,
            () => _store.IsApiReachable, email, password,
            async valg => (await PromptForActivationTargetAsync(valg))?.LicenseKey);
        // A false result means the queued login was not settled, so the gate reports that SELTABEX
        // is still offline.
        if (afgjort)
            await ShowActivationOutcomeAsync();
        else
            LicenseGate.SetMessage(Strings.Get("SeltabexNet_StillOffline"), isError: true);
    }

    /// <summary>Sikrer at SELTABEX har internet inden et login sendes. Hvis ikke, forsøges det at
    /// forbinde SELTABEX til internettet.</summary>
    private async Task<bool> EnsureSeltabexOnlineBeforeLoginAsync()
    {
        // Returns true at once when an uplink exists. Otherwise it offers to connect SELTABEX, and
        // only a failed connection leaves the error on the gate.
        if (!await SeltabexHasNoUplinkAsync()) return true;
        if (await ConnectSeltabexToInternetAsync()) return true;
        LicenseGate.SetMessage(Strings.Get("SeltabexNet_StillOffline"), isError: true);
        return false;
    }

    /// <summary>Brugeren vil aktivere båden med sit SELTABEX NET login.</summary>
    private async void OnActivateLicenseRequested(object? sender, (string Email, string Password) credentials)
    {
        // Nothing happens if waiting for SELTABEX to finish preparing is abandoned. The busy state
        // and message are only touched after that wait.
        if (!await WaitWhileSeltabexPreparingAsync()) return; // SELTABEX er stadig i gang med at klargøre sig selv
        LicenseGate.SetBusy(true);
        LicenseGate.SetMessage(null, false);

        // Uden internet kan vi stadig aktivere: logindet gemmes og sendes i kø til SELTABEX NET,
        // så snart båden har internet.
        if (await SeltabexHasNoUplinkAsync() && await _api.SupportsQueuedActivationAsync())
        {
            // Busy is cleared before the queue flow because that flow shows its own pages.
            LicenseGate.SetBusy(false);
            await ActivateViaQueueAsync(credentials.Email, credentials.Password);
            return;
        }
        if (!await EnsureSeltabexOnlineBeforeLoginAsync())
        {
            LicenseGate.SetBusy(false);
            return;
        }
        // The direct attempt can still report NoInternet, for example when the uplink drops
        // between the check and the call. The two branches below handle that.
        var result = await _api.ActivateWithLoginAsync(credentials.Email, credentials.Password);
        if (result is { NoInternet: true } && await _api.SupportsQueuedActivationAsync())
        {
            LicenseGate.SetBusy(false);
            await ActivateViaQueueAsync(credentials.Email, credentials.Password);
            return;
        }
        // Reached only when queued activation is unsupported. It keeps asking to connect and
        // retries the same login until the result no longer reports NoInternet, or the user fails
        // to connect.
        while (result is { NoInternet: true })
        {
            LicenseGate.SetBusy(false);
            if (!await ConnectSeltabexToInternetAsync())
            {
                LicenseGate.SetMessage(Strings.Get("SeltabexNet_StillOffline"), isError: true);
                return;
            }
            LicenseGate.SetBusy(true);
            result = await _api.ActivateWithLoginAsync(credentials.Email, credentials.Password);
        }
        // The login matched several installations. The same login is sent again with the chosen
        // licence key so the API can bind to that one.
        if (result is { NeedsSelection: true })
        {
            var valgt = await PromptForActivationTargetAsync(result.Choices);
            if (valgt is null)
            {
                LicenseGate.SetBusy(false); // valgte ikke en båd
                LicenseGate.SetMessage(null, false);
                return;
            }
            result = await _api.ActivateWithLoginAsync(credentials.Email, credentials.Password, valgt.LicenseKey);
        }

        LicenseGate.SetBusy(false);
        // Pattern matches treat a null result as neither success nor old-box-offline, so it lands
        // in the final branch with the generic failure text.
        if (result is { Success: true })
        {
            await ShowActivationOutcomeAsync();
        }
        else if (result is { OldBoxOffline: true })
        {
            LicenseGate.SetMessage(Strings.Get("Main_ActivationOldBoxOffline"), isError: true);
        }
        else
        {
            LicenseGate.SetMessage(result?.Message ?? Strings.Get("Main_ActivationFailed"), isError: true);
        }
    }

    private async Task<LicenseChoice?> PromptForActivationTargetAsync(List<LicenseChoice> choices)
    {
        // The action sheet returns only the tapped label, so labels are the link back to the
        // choice. With duplicate labels, FirstOrDefault picks the first matching choice.
        var labels = choices.Select(c => c.Label).ToArray();
        var picked = await DisplayActionSheet(Strings.Get("License_ChooseInstallation"),
            Strings.Get("Common_Cancel"), null, labels);
        // Cancel and an empty or dismissed sheet both return null, which callers treat as no boat
        // chosen.
        if (string.IsNullOrWhiteSpace(picked) || picked == Strings.Get("Common_Cancel")) return null;
        return choices.FirstOrDefault(c => c.Label == picked);
    }

    // ---------- first-run onboarding ----------

    private void RefreshOnboardingWizard()
    {
        var license = _store.License;
        // Without a valid licence there is nothing to onboard. Every later branch relies on
        // license being non-null here.
        if (license is null || !license.IsValid) return; // gate/samtale håndteres andetsteds

        // Opsætningen hører kun til på selve båden - en fjernskærm viser den aldrig.
        if (_remoteState.IsRemote)
        {
            // A preview wizard is left open. Only a real wizard is closed, and its lease is
            // dropped without releasing it, since the boat may still be setting up.
            if (OnboardingWizard.IsVisible && !OnboardingWizard.IsPreview)
            {
                StopOnboardingLease(release: false);
                OnboardingWizard.Hide();
            }
            _onboardingWizardActive = false;
            return;
        }

        // A licence that reports completion wins over any local state. The pending marker is
        // cleared so SendOnboardingCompleteAsync's loop ends on its next check.
        if (license.HasCompletedOnboarding)
        {
            // Færdig meldt til SELTABEX - en ventende melding er ikke længere nødvendig.
            if (_settings.GetPendingOnboardingComplete() is not null)
                _settings.SetPendingOnboardingComplete(null);
            // Nogen anden har gennemført opsætningen, mens denne skærm viste den.
            if (OnboardingWizard.IsVisible && !OnboardingWizard.IsPreview)
                CloseOnboardingElsewhere();
            return;
        }
        var pending = _settings.GetPendingOnboardingComplete();
        // The marker stores the licence key, with an empty string when absent, as written in
        // OnOnboardingCompleted. That is why the comparison uses the same fallback.
        if (pending is not null)
        {
            // En ventende færdigmelding for denne nøgle fra et tidligere forsøg - send den igen.
            if (pending == (license.LicenseKey ?? ""))
            {
                // The wizard stays hidden while a completion for this key is being resent.
                // SendOnboardingCompleteAsync ignores a second call while one is running.
                _ = SendOnboardingCompleteAsync();
                return;
            }
            // Meldingen gjaldt en anden nøgle: glem den og start opsætningen for den nye nøgle.
            _settings.SetPendingOnboardingComplete(null);
        }
        // This flag keeps repeated refreshes from starting more than one claim and lease.
        if (_onboardingWizardActive) return;
        _onboardingWizardActive = true;
        _ = StartOnboardingAsync();
    }

    private async Task StartOnboardingAsync()
    {
        var deviceId = _settings.GetOrCreateDeviceId();
        // The claim's first element is whether this device holds the setup, as the lease loop
        // names it, and the second is whether it is completed. A completed claim returns before
        // any lease is held.
        var claim = await _api.ClaimOnboardingAsync(deviceId);
        if (claim is (_, true))
        {
            // Opsætningen er allerede gennemført - skærmen må ikke vises.
            return;
        }
        // A null claim matches neither pattern, so it falls to the else branch and shows the full
        // wizard.
        if (claim is (false, _))
        {
            // Holdes af en anden enhed. Opsætningen tager over, når den giver slip.
            OnboardingWizard.ShowBusyElsewhere();
        }
        else
        {
            OnboardingWizard.Show();
            _ = CheckOnboardingInternetAsync();
            _ = PrefillOnboardingContactAsync();
        }
        // The lease is held in both the busy and shown cases, so a busy screen can switch to the
        // wizard when the other device lets go.
        HoldOnboardingLease(deviceId);
    }

    /// <summary>Holder på opsætningen, mens den vises, og følger med om en anden enhed
    /// overtager, slipper eller gennemfører den.</summary>
    private void HoldOnboardingLease(string deviceId)
    {
        // Cancelling the previous source ends any earlier polling loop before a new one replaces
        // it. Each loop checks only its own captured token.
        _onboardingLease?.Cancel();
        var lease = _onboardingLease = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!lease.IsCancellationRequested)
            {
                // Polls every 15 seconds. Cancelling during the delay ends the loop right away
                // instead of making one more claim.
                try { await Task.Delay(TimeSpan.FromSeconds(15), lease.Token); }
                catch (OperationCanceledException) { break; }
                var claim = await _api.ClaimOnboardingAsync(deviceId);
                // A failed claim (null) is skipped, and the loop tries again after the next delay.
                if (claim is not { } c) continue;
                var (thisDevice, completed) = c;
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // The token is checked again on the main thread because the lease can be
                    // stopped while the claim request is in flight.
                    if (lease.IsCancellationRequested || OnboardingWizard.IsPreview) return;
                    if (completed)
                    {
                        if (OnboardingWizard.IsVisible) CloseOnboardingElsewhere();
                    }
                    // Den anden enhed har sluppet: opsætningen vises her igen.
                    else if (OnboardingWizard.IsBusyElsewhere && thisDevice)
                    {
                        OnboardingWizard.Show();
                        _ = PrefillOnboardingContactAsync();
                        _ = CheckOnboardingInternetAsync();
                    }
                    else if (!OnboardingWizard.IsBusyElsewhere && OnboardingWizard.IsVisible
                             && !thisDevice)
                        OnboardingWizard.ShowBusyElsewhere();
                });
            }
        });
    }

    private void StopOnboardingLease(bool release)
    {
        // Nulling the field after cancelling means a later HoldOnboardingLease has no old source
        // to cancel. Releasing is optional because closing after completion elsewhere should not
        // hand the setup back.
        _onboardingLease?.Cancel();
        _onboardingLease = null;
        if (release)
            _ = _api.ReleaseOnboardingAsync(_settings.GetOrCreateDeviceId());
    }

    private void CloseOnboardingElsewhere()
    {
        StopOnboardingLease(release: false);
        OnboardingWizard.Hide();
        // The alert is not awaited, so the wizard hides at once and the caller goes on while the
        // message is open.
        _ = DisplayAlertAsync(Strings.Get("Onboarding_DoneElsewhereTitle"),
            Strings.Get("Onboarding_DoneElsewhere"), Strings.Get("Common_Ok"));
    }

    /// <summary>Spørger én gang om bådens dybgang, hvis den ikke er sat endnu.</summary>
    private async void RefreshDraftPrompt()
    {
        // The wizard asks for the draft itself, so this prompt waits until onboarding is no longer
        // active.
        if (_draftPromptShown || _onboardingWizardActive) return;
        // Kun på selve båden, ikke på en fjernskærm.
        if (_remoteState.IsRemote) return;
        var license = _store.License;
        if (license is null || !license.IsValid || !license.HasCompletedOnboarding) return;
        var settings = _store.BoatSettings;
        // A null BoatSettings means settings have not loaded. Any draft above zero counts as
        // already set, while null, zero or a negative value still prompts.
        if (settings is null || settings.DraftMetres is > 0) return; // ikke hentet endnu eller allerede sat

        // Set before the first prompt, so later refreshes do not open a second dialog while this
        // one is awaiting input.
        _draftPromptShown = true;
        while (true)
        {
            var typed = await DisplayPromptAsync(Strings.Get("DraftPrompt_Title"),
                Strings.Get("DraftPrompt_Message"), Strings.Get("DraftPrompt_Save"),
                Strings.Get("DraftPrompt_Later"), initialValue: "1,80",
                maxLength: 5, keyboard: Keyboard.Numeric);
            // Senere - spørgsmålet lukkes.
            if (typed is null) return;
            // A comma is turned into a dot and parsed with the invariant culture, so the default
            // "1,80" gives 1.8. The accepted range is above 0 and at most 30 metres.
            if (double.TryParse(typed.Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var metres)
                && metres is > 0 and <= 30)
            {
                // Store settings are read again because they may have loaded or changed during the
                // dialog.
                var updated = _store.BoatSettings ?? BoatSettings.CreateDefault();
                updated.DraftMetres = metres;
                await _api.SetBoatSettingsAsync(updated, _settings.GetOrCreateDeviceId());
                return;
            }
            // An unparsable or out-of-range value shows the required-draft alert, and the loop
            // shows the prompt again.
            await DisplayAlertAsync(Strings.Get("DraftPrompt_Title"),
                Strings.Get("Onboarding_DraftRequired"), Strings.Get("Common_Ok"));
        }
    }

    /// <summary>Henter ejerens kontaktoplysninger fra SELTABEX og udfylder alarmkontakten i opsætningen.
    /// Forsøges op til ti gange, da forbindelsen til SELTABEX kan tage et øjeblik at komme op.</summary>
    private async Task PrefillOnboardingContactAsync()
    {
        // Stops after ten attempts about three seconds apart, roughly thirty seconds in all, or
        // sooner once the wizard is no longer active.
        for (var forsoeg = 0; forsoeg < 10 && _onboardingWizardActive; forsoeg++)
        {
            try
            {
                var contact = await _api.GetOwnerContactAsync();
                // A contact with neither email nor phone is treated like a failure and retried.
                if (contact is not null && (!string.IsNullOrWhiteSpace(contact.Email)
                                            || !string.IsNullOrWhiteSpace(contact.Phone)))
                {
                    // The request can resume off the UI thread, so the wizard is updated on the
                    // main thread.
                    MainThread.BeginInvokeOnMainThread(() =>
                        OnboardingWizard.PrefillAlarmContact(contact.Email, contact.Phone, contact.FirstName));
                    break;
                }
            }
            catch
            {
                // prøv igen om lidt
            }
            await Task.Delay(TimeSpan.FromSeconds(3));
        }
    }

    private async void OnOnboardingBoatInfoSubmitted(object? sender,
        (string BoatName, string AlarmEmail, string AlarmPhone, double? Draft,
            string? BoatType, double LengthFeet, string? FuelType,
            double Height, double Beam) info)
    {
        // A preview wizard never writes to the boat.
        if (OnboardingWizard.IsPreview) return;
        // Existing settings are updated in place, with defaults only when none are loaded, so
        // fields the wizard does not ask for keep their values.
        var settings = _store.BoatSettings ?? BoatSettings.CreateDefault();
        settings.BoatName = info.BoatName;
        settings.BoatType = info.BoatType;
        settings.LengthFeet = info.LengthFeet;
        settings.FuelType = info.FuelType;
        settings.HeightMetres = info.Height;
        settings.BeamMetres = info.Beam;
        // Kept locally so FluidName can suggest petrol or diesel before the saved settings come
        // back from the API.
        _onboardingFuelType = info.FuelType; // til tankenes navneforslag
        if (info.Draft is not null) settings.DraftMetres = info.Draft;
        var alarmSettings = _store.AlarmSettings ?? new AlarmSettings();
        // The notification settings are replaced as a whole, so any other notification fields go
        // back to their defaults.
        alarmSettings.Notifications = new NotificationSettings
        {
            EmailAddress = info.AlarmEmail, SmsPhoneNumber = info.AlarmPhone,
        };
        // Boat settings are saved before alarm settings. The two calls are independent, and a
        // failure in one does not stop the other.
        await _api.SetBoatSettingsAsync(settings, _settings.GetOrCreateDeviceId());
        await _api.SetAlarmSettingsAsync(alarmSettings);
    }

    /// <summary>Tjekker, om SELTABEX har internet, og viser det i opsætningen.</summary>
    private async Task CheckOnboardingInternetAsync()
    {
        try
        {
            var channel = (await _api.GetUplinkChannelAsync())?.Channel;
            // Only these three channel values count as internet. A null response or any other
            // channel shows not ready, and an exception leaves the flag unchanged.
            var ready = channel is "wifi" or "cellular" or "ethernet";
            MainThread.BeginInvokeOnMainThread(() => OnboardingWizard.InternetReady = ready);
        }
        catch
        {
        }
    }

    /// <summary>Adgangskoden sendes til SELTABEX; lykkes det, går opsætningen videre, ellers vises fejlen.</summary>
    private async void OnOnboardingAccessSubmitted(object? sender, (bool Closed, string Code) choice)
    {
        // An open-access choice, or a missing code, is ignored here and sends nothing.
        if (OnboardingWizard.IsPreview || !choice.Closed || choice.Code is null) return;
        var access = _services.GetRequiredService<AccessCodeService>();
        // Er adgangen allerede lukket, sendes den nuværende kode med.
        var service = access.IsClosed ? access.Code : null;
        var result = await access.CloseAsync(choice.Code, service);
        if (result == AccessCodeCheck.Ok)
        {
            OnboardingWizard.AccessDone();
        }
        else
        {
            // Known failures map to their own strings. Any other result is shown as unreachable,
            // with detail from the API added by WithDetail.
            var key = result switch
            {
                AccessCodeCheck.TooShort => "Access_TooShort",
                AccessCodeCheck.Wrong => "Access_WrongCode",
                AccessCodeCheck.LockedOut => "Access_LockedOut",
                _ => null,
            };
            OnboardingWizard.ShowAccessError(key is null
                ? AccessCodeService.WithDetail(Strings.Get("Access_Unreachable"), _api)
                : Strings.Get(key));
        }
    }

    /// <summary>
    /// Opens the equipment step with the boat's MMSI, if one is known, and the list built from the
    /// store's sensors.
    /// </summary>
    private void OnOnboardingEquipmentRequested(object? sender, EventArgs e)
        => OnboardingWizard.ShowEquipment(_store.BoatSettings?.Mmsi, UdstyrTilGuiden());

    /// <summary>Udstyret til opsætningens navngivning: motorerne (ved to motorer foreslås bagbord og
    /// styrbord), dernæst tankene med navneforslag efter væsketype, nummereret inden for hver type,
    /// og til sidst batterierne.</summary>
    private List<OnboardingWizardOverlay.EquipmentItem> UdstyrTilGuiden()
    {
        var udstyr = new List<OnboardingWizardOverlay.EquipmentItem>();
        // Instance keys are sorted as numbers, so "10" comes after "2". A key that is not a number
        // counts as 0 and sorts first.
        var motorer = _store.SensorNames.Where(s => s.SensorType == "engine")
            .OrderBy(s => Nummer(s.InstanceKey)).ToList();
        for (var i = 0; i < motorer.Count; i++)
        {
            string? forslag;
            // One engine gets a plain suggestion, and two get port and starboard in sorted order.
            // Three or more get no suggestion, leaving the user to name them.
            switch (motorer.Count)
            {
                case 1: forslag = Strings.Get("Onboarding_SuggestEngine"); break;
                case 2: forslag = Strings.Get(i == 0 ? "Onboarding_SuggestPort" : "Onboarding_SuggestStarboard"); break;
                default: forslag = null; break;
            }
            // A name already stored for the sensor takes the place of the suggestion.
            udstyr.Add(new OnboardingWizardOverlay.EquipmentItem("engine", motorer[i].InstanceKey,
                "engine", Strings.Format("Onboarding_EngineN", i + 1), null, motorer[i].Name ?? forslag));
        }
        var tanke = _store.SensorNames.Where(s => s.SensorType == "tank")
            .OrderBy(s => Nummer(s.InstanceKey)).ToList();
        var typeTaelling = new Dictionary<string, int>();
        for (var i = 0; i < tanke.Count; i++)
        {
            // The tank's fluid type is looked up by its numeric instance. An unknown tank or type
            // gives no fluid name and no suggestion.
            var type = _store.FindTank(Nummer(tanke[i].InstanceKey))?.FluidType;
            var fluid = FluidName(type);
            string? forslag = null;
            if (fluid is not null)
            {
                // Counts per fluid name so repeats are numbered. Fluid types 1, 1, 0 with diesel
                // fuel give the suggestions "fresh water", "fresh water 2" and "diesel".
                typeTaelling[fluid] = typeTaelling.GetValueOrDefault(fluid) + 1;
                forslag = typeTaelling[fluid] == 1 ? fluid : $"{fluid} {typeTaelling[fluid]}";
            }
            udstyr.Add(new OnboardingWizardOverlay.EquipmentItem("tank", tanke[i].InstanceKey,
                "tank", Strings.Format("Onboarding_TankN", i + 1), fluid, tanke[i].Name ?? forslag));
        }
        var strøm = _store.SensorNames.Where(s => s.SensorType == "battery")
            .OrderBy(s => Nummer(s.InstanceKey)).ToList();
        for (var i = 0; i < strøm.Count; i++)
            udstyr.Add(new OnboardingWizardOverlay.EquipmentItem("battery", strøm[i].InstanceKey,
                "battery", Strings.Format("Onboarding_BatteryN", i + 1), null, strøm[i].Name));
        return udstyr;

        // Returns 0 for null or non-numeric keys, so those sort first and look up tank 0.
        static int Nummer(string? key) => int.TryParse(key, out var v) ? v : 0;
    }

    /// <summary>Navneforslag for en tanks væsketype; brændstof følger bådens drevtype
    /// (benzin, ellers diesel).</summary>
    private string? FluidName(int? type) => type switch
    {
        0 => Strings.Get((_onboardingFuelType ?? _store.BoatSettings?.FuelType) is { } fuel
                         && string.Equals(fuel, "Petrol", StringComparison.OrdinalIgnoreCase)
            ? "Onboarding_FluidPetrol" : "Onboarding_FluidDiesel"),
        1 => Strings.Get("Onboarding_FluidFreshWater"),
        2 => Strings.Get("Onboarding_FluidGreyWater"),
        3 => Strings.Get("Onboarding_FluidLiveWell"),
        4 => Strings.Get("Onboarding_FluidOil"),
        5 => Strings.Get("Onboarding_FluidBlackWater"),
        6 => Strings.Get("Onboarding_FluidPetrol"),
        _ => null,
    };

    private async void OnOnboardingEquipmentNamed(object? sender,
        List<(string SensorType, string InstanceKey, string Name)> navne)
    {
        if (OnboardingWizard.IsPreview) return;
        // Names are sent one by one in list order. A failure in one call does not stop the rest.
        foreach (var (sensorType, instanceKey, name) in navne)
            await _api.SetSensorNameAsync(sensorType, instanceKey, name);
    }

    private async void OnOnboardingWifiScanRequested(object? sender, EventArgs e)
    {
        var networks = await _api.GetWifiNetworksAsync();
        // A null network list shows an empty list rather than leaving the step waiting.
        OnboardingWizard.ShowNetworks(networks ?? new List<WifiNetwork>());
    }

    private async void OnOnboardingConnectRequested(object? sender,
        (string Ssid, string Password, string SwitchToken) request)
    {
        if (OnboardingWizard.IsPreview) return;
        // Skiftetokenet gemmes, så skiftet kan følges op.
        _settings.SetPendingWifiSwitchToken(request.SwitchToken);
        // Netværket huskes også på tabletten.
        var shift = _api.SwitchWifiAsync(request.Ssid, request.Password, request.SwitchToken);
        SeltabexHotspot.SaveNetworkOnTablet(request.Ssid, request.Password);
        await shift;
    }

    private async void OnOnboardingCompleted(object? sender, EventArgs e)
    {
        // Without releasing: the setup is finished, so no other device should take it over.
        StopOnboardingLease(release: false);
        // Opsætningen er gennemført. Meldingen gemmes, til SELTABEX har bekræftet den.
        _settings.SetPendingOnboardingComplete(_store.License?.LicenseKey ?? "");
        await SendOnboardingCompleteAsync();
    }

    /// <summary>Melder opsætningen færdig til SELTABEX og prøver igen hvert tiende sekund,
    /// indtil SELTABEX har bekræftet den.</summary>
    private async Task SendOnboardingCompleteAsync()
    {
        // This flag stops a second concurrent send. RefreshOnboardingWizard can call this on every
        // refresh while a completion is pending.
        if (_sendingOnboardingComplete) return;
        _sendingOnboardingComplete = true;
        try
        {
            // Ends on confirmation, or when the marker is cleared elsewhere, for example once the
            // licence itself reports completion.
            while (_settings.GetPendingOnboardingComplete() is not null)
            {
                if (await _api.CompleteOnboardingAsync())
                {
                    _settings.SetPendingOnboardingComplete(null);
                    DebugLog.Write("Opsætning", "SELTABEX har bekræftet, at opsætningen er færdig");
                    return;
                }
                DebugLog.Write("Opsætning",
                    $"complete-onboarding fejlede ({_api.LastError}) - prøver igen om 10 s");
                await Task.Delay(TimeSpan.FromSeconds(10));
            }
        }
        finally
        {
            // Cleared in finally, so an exception from the API call does not block later resends.
            _sendingOnboardingComplete = false;
        }
    }

    /// <summary>Opsætningens sidste trin: softwarepakkerne hentes - i forhåndsvisningen blot
    /// som et simuleret forløb.</summary>
    private void OnOnboardingDownloadRequested(object? sender, EventArgs e)
    {
        // A real wizard starts the real download. A preview only plays the simulated sequence
        // below.
        if (!OnboardingWizard.IsPreview) { _ = RunSetupDownloadAsync(); return; }
        _ = RunSetupDownloadPreviewAsync();
    }

    /// <summary>Forhåndsvisningen viser trinene i en fast rytme.</summary>
    private async Task RunSetupDownloadPreviewAsync()
    {
        // Cancels any earlier preview run so only one sequence updates the wizard at a time.
        _setupDownloadCts?.Cancel();
        var cts = new CancellationTokenSource();
        _setupDownloadCts = cts;
        try
        {
            // Et fast forløb: firmware, kort (662 MiB) og havne i rækkefølge.
            OnboardingWizard.ShowDownload(new SetupDownloadStatus
            {
                Items = new()
                {
                    new SetupDownloadItem { Key = "firmware", State = "working", Progress = -1 },
                    SetupWait("maps"), SetupWait("marinas"),
                },
            });
            await Task.Delay(2000, cts.Token);
            for (var procent = 1; procent <= 20; procent++)
            {
                // The map total is multiplied before dividing so each step is exact in long
                // arithmetic. At step 10, 347078656 bytes are done and 347078656 / 9856614.4 ≈
                // 35.2, truncated to 35 seconds left.
                var hentet = 694157312L * procent / 20;
                OnboardingWizard.ShowDownload(new SetupDownloadStatus
                {
                    Items = new()
                    {
                        SetupDone("firmware"),
                        new SetupDownloadItem
                        {
                            Key = "maps", State = "working", Progress = procent / 20d,
                            DownloadedBytes = hentet, TotalBytes = 694157312L,
                            BytesPerSecond = 9.8566144e+06,
                            SecondsRemaining = (int)((694157312L - hentet) / 9.8566144e+06),
                        },
                        SetupWait("marinas"),
                    },
                });
                await Task.Delay(500, cts.Token);
            }
            OnboardingWizard.ShowDownload(new SetupDownloadStatus
            {
                Items = new()
                {
                    SetupDone("firmware"), SetupDone("maps"),
                    new SetupDownloadItem { Key = "marinas", State = "working", Progress = -1 },
                },
            });
            await Task.Delay(2500, cts.Token);
            // The final state is posted to the main thread, so a continuation that resumes
            // elsewhere still updates the UI.
            MainThread.BeginInvokeOnMainThread(() => OnboardingWizard.ShowDownload(new SetupDownloadStatus
            {
                Finished = true, Items = new List<SetupDownloadItem>
                {
                    SetupDone("firmware"), SetupDone("maps"), SetupDone("marinas"),
                },
            }));
        }
        catch (OperationCanceledException) { /* afbrudt */ }

        // Small helpers that build a waiting item or a finished item with full progress.
        static SetupDownloadItem SetupWait(string key) => new() { Key = key, State = "waiting" };
        static SetupDownloadItem SetupDone(string key) => new() { Key = key, State = "done", Progress = 1 };
    }

    /// <summary>Om firmwaren er ved at genstarte.</summary>
    private static bool Genstarter(SetupDownloadStatus s)
        => s.Items.Any(i => i.Key == "firmware" && i.State == "restarting");

    /// <summary>Beder om navne til sensorer, der hverken er navngivet eller besvaret endnu.</summary>
    private void RefreshSensorNamePrompt()
    {
        // Each guard returns quietly, and the prompt is tried again on a later refresh.
        if (_sensorNamePromptActive) return;
        if (_onboardingWizardActive) return; // opsætningen navngiver selv udstyret
        if (!_store.IsApiReachable) return;

        // Sensorerne kommer fra NMEA 2000 - er den ikke forbundet, spørges der ikke.
        var nmea2000 = _store.Status.FirstOrDefault(s =>
            string.Equals(s.Module, "nmea2000", StringComparison.OrdinalIgnoreCase));
        if (nmea2000 is null || !nmea2000.Connected) return;

        // Skips sensors the store marks as already prompted and those answered in this session,
        // tracked by the key "type|instance".
        var uanswered = _store.SensorNames
            .Where(s => !s.Prompted && !_answeredSensors.Contains($"{s.SensorType}|{s.InstanceKey}"))
            .ToList();
        if (uanswered.Count == 0) return;

        _sensorNamePromptActive = true;
        // Screensaver suppression runs before the prompt opens so the prompt stays visible.
        SuppressScreensaverForPrompt();
        SensorNamePrompt.Show(uanswered);
    }

    /// <summary>Scanner jævnligt efter nye Shelly-enheder over Bluetooth: første gang kort efter
    /// start og siden med et fast interval.</summary>
    private async void StartShellyScanning()
    {
        // The manual trigger handler is set before any early return, so forced scans work even
        // without a radio or a timer.
        ShellyScanTrigger.Handler = ForceShellyScanAsync;
        if (_shellyScanTimer is not null) return;
        if (!await _ble.HasRadioAsync()) return;
        // Kan være startet, mens der blev ventet på radioen.
        if (_shellyScanTimer is not null) return;
        // The first run fires once after the first-scan delay with no repeat.
        _shellyScanTimer = new System.Timers.Timer(ShellyFirstScanDelay.TotalMilliseconds)
        {
            AutoReset = false,
        };
        _shellyScanTimer.Elapsed += (_, _) =>
        {
            // The scan is started without being awaited, and the timer is changed to the regular
            // interval with AutoReset. Elapsed runs on a timer thread, and a timer set to null
            // stops the switch.
            ScanForNewShellysAsync();
            if (_shellyScanTimer is null) return;
            _shellyScanTimer.Interval = ShellyScanInterval.TotalMilliseconds;
            _shellyScanTimer.AutoReset = true;
            _shellyScanTimer.Start();
        };
        _shellyScanTimer.Start();
    }
}
