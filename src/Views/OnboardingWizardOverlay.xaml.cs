/*
 * Runs the Wi-Fi, download and finish part of a step-by-step onboarding overlay, and switches
 * which step view is shown. ShowNetworks builds one tappable row per network. A tap either selects
 * the network through SelectNetwork or explains a 5 GHz-only network through VisKun5Ghz.
 * OnConnectTapped raises ConnectRequested and sets _waitingForReconnect, and a later
 * NotifyApiReachable moves to Done only if that flag is still set on the WifiPicker step.
 * EnterDone raises DownloadRequested, ShowDownload reports progress and sets _downloadFinished,
 * and OnFinishTapped closes the overlay only once that flag is true. ApplyStep and BuildDots turn
 * _step into the visible view and the row of progress dots.
 */
using System.Globalization;
using Microsoft.Maui.Controls.Shapes;
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Microsoft.Maui.Devices;

namespace Seltabex.Display.Views;

public partial class OnboardingWizardOverlay : ContentView
{
    /// <summary>
    /// Kunden har allerede internet (Ethernet, Wi-Fi eller 4G via en router
    /// der ikke er displayet). Da vises trådløst-trinnene ikke, og der byttes ikke om.
    /// </summary>
    public bool InternetReady { get; set; }

    /// <summary>
    /// Going back from the connectivity step always lands on Access, whatever step came before.
    /// </summary>
    void OnConnectivityBackTapped(object sender, TappedEventArgs e)
    {
        _step = Step.Access;
        ApplyStep();
    }

    /// <summary>
    /// Rebuilds the list from scratch each time it is called. _networkRows keys each row by SSID so
    /// that selection styling can be redrawn later. If an SSID appears twice, both rows are added,
    /// but the dictionary keeps only the last one, so only that row gets restyled.
    /// </summary>
    public void ShowNetworks(List<WifiNetwork> networks)
    {
        NetworksLoadingIndicator.IsRunning = false;
        // Alarmens eget net (SELTABEX-xxxx) fjernes – kunden skal IKKE forbindes til det,
        // ellers mister displayet sin redning ved problemer med nøglen.
        networks = networks.Where(n => !n.Ssid.StartsWith("SELTABEX-", StringComparison.OrdinalIgnoreCase)).ToList();
        // The container and the dictionary are cleared together so they stay in step. The 5 GHz
        // note is hidden because an earlier tap may have left it showing.
        NetworksContainer.Children.Clear();
        _networkRows.Clear();
        Only5GhzNote.IsVisible = false;

        // This is also reached when every scanned network was an alarm network and was filtered
        // out above. In that case only the "no Wi-Fi" label is shown and no rows are created.
        if (networks.Count == 0)
        {
            NetworksContainer.Children.Add(new Label
            {
                Text = Strings.Get("Onboarding_NoWifiFound"),
                FontFamily = "DMMonoLight", FontSize = 14,
                TextColor = Color.FromArgb("#AEB4C4")
            });
            return;
        }

        foreach (var n in networks)
        {
            // Et 5 GHz-net Android aldrig kan bruge (mest muligt: separat gæst-SSID, der er
            // gemt direkte i kundens Wi-Fi-liste): vises, men kan ikke vælges.
            bool kun5 = n.Only5Ghz;
            var row = new Border
            {
                StrokeShape = new RoundRectangle { CornerRadius = 10 },
                Stroke = Color.FromArgb("#2A3558"), StrokeThickness = 1,
                Padding = new Thickness(16, 14),
                BackgroundColor = Color.FromArgb("#16203D")
            };
            var grid = new Grid
            {
                ColumnSpacing = 12,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            var name = new Label
            {
                Text = (n.Secured ? "🔒 " : "") + n.Ssid,
                FontFamily = Thin, FontSize = 18, VerticalOptions = LayoutOptions.Center,
                // Et net Android aldrig kan bruge (kun 5 GHz) skal SE dæmpet ud,
                // ellers tror man blot man har fat i det forkerte.
                TextColor = Color.FromArgb(kun5 ? "#5A6480" : "#E8EDF5")
            };
            var band = new Label
            {
                Text = Strings.Get(kun5 ? "Onboarding_Band5" : "Onboarding_Band24"),
                FontFamily = "DMMonoLight", FontSize = 12, VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromArgb(kun5 ? "#4A5470" : "#C8A96E")
            };
            // Worked values: a SignalPercent of 80 gives -60, 0 gives -100 and 100 gives -50.
            var signalIcon = SignalBars.Create(n.SignalPercent / 2 - 100);
            signalIcon.Opacity = kun5 ? 0.4 : 1;
            signalIcon.VerticalOptions = LayoutOptions.Center;
            Grid.SetColumn(name, 0);
            Grid.SetColumn(band, 1);
            Grid.SetColumn(signalIcon, 2);
            grid.Children.Add(name);
            grid.Children.Add(band);
            grid.Children.Add(signalIcon);
            row.Content = grid;
            // The tap handler captures ssid and kun5 from this loop pass, so each row acts on its
            // own network.
            var ssid = n.Ssid;
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) =>
            {
                if (kun5) VisKun5Ghz(ssid);
                else SelectNetwork(ssid);
            };
            row.GestureRecognizers.Add(tap);
            _networkRows[ssid] = row;
            NetworksContainer.Children.Add(row);
        }
    }

    /// <summary>Forklar hvorfor netværket ikke kan vælges: Android viser det ikke, iPhone vil virke.</summary>
    void VisKun5Ghz(string ssid)
    {
        // Every row goes back to the unselected style and the selection is dropped. The password
        // and connecting sections are hidden, so after tapping a 5 GHz-only row, Connect cannot go
        // on with the network chosen before.
        foreach (var row in _networkRows.Values)
        {
            row.Stroke = Color.FromArgb("#2A3558");
            row.StrokeThickness = 1;
            row.BackgroundColor = Color.FromArgb("#16203D");
        }
        _selectedSsid = null;
        PasswordSection.IsVisible = false;
        ConnectingSection.IsVisible = false;
        Only5GhzNoteLabel.Text = Strings.Format("Onboarding_Only5GhzNote", ssid);
        Only5GhzNote.IsVisible = true;
    }

    void SelectNetwork(string ssid)
    {
        var border = Color.FromArgb("#2A3558");
        var gold = Color.FromArgb("#C8A96E");
        var fill = Color.FromArgb("#141D36");
        // Only the row whose key equals the tapped SSID gets the gold stroke and darker fill; all
        // others are reset.
        foreach (var (key, row) in _networkRows)
        {
            bool on = key == ssid;
            row.Stroke = on ? gold : border;
            row.StrokeThickness = 1;
            row.BackgroundColor = on ? fill : Color.FromArgb("#16203D");
        }
        Only5GhzNote.IsVisible = false;
        _selectedSsid = ssid;
        SelectedNetworkLabel.Text = ssid;
        // The password is cleared on every selection, so text typed for one network is never sent
        // with another.
        WifiPasswordEntry.Text = "";
        PasswordSection.IsVisible = true;
        ConnectingSection.IsVisible = false;
    }

    void OnConnectTapped(object sender, EventArgs e)
    {
        // Connect does nothing until a usable network has been selected. VisKun5Ghz and
        // OnPickOtherNetworkTapped set the selection back to null.
        if (_selectedSsid == null) return;
        // A new 32-hex-digit value (format "N" has no hyphens) is made for each connect attempt.
        // It is passed with the SSID and password as one tuple to ConnectRequested.
        string personalSecret = Guid.NewGuid().ToString("N");
        PasswordSection.IsVisible = false;
        ConnectingSection.IsVisible = true;
        // The flag is set before the event is raised, so a handler that calls NotifyApiReachable
        // straight away is still accepted.
        _waitingForReconnect = true;
        ConnectRequested?.Invoke(this, (_selectedSsid, WifiPasswordEntry.Text ?? "", personalSecret));
        // Preview: øen kender ikke netværket – lad som om vi vendte tilbage fra det.
        if (IsPreview) Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(3), NotifyApiReachable);
    }

    /// <summary>MainPage kalder dette når API'en svarer: vi er kommet tilbage på egen Ethernet.</summary>
    public void NotifyApiReachable()
    {
        // Calls are ignored unless a connect attempt is pending and the wizard is still on
        // WifiPicker. Going back or picking another network clears the flag, so a late API reply
        // has no effect. Clearing it here keeps a second call from entering Done again.
        if (!_waitingForReconnect || _step != Step.WifiPicker) return;
        _waitingForReconnect = false;
        DoneMessageLabel.Text = Strings.Get("Onboarding_DoneWifi");
        EnterDone();
    }

    void OnOpenWifiSettingsTapped(object sender, EventArgs e) => OpenDeviceWifiSettings();

    /// <summary>Aldrig fanget et net, eller der var ikke nogen? Så vælger kunden nu et andet.</summary>
    void OnPickOtherNetworkTapped(object sender, TappedEventArgs e)
    {
        // Cancels any pending wait and empties the list while the spinner runs. ShowNetworks stops
        // the spinner when new results arrive.
        _waitingForReconnect = false;
        _selectedSsid = null;
        ConnectingSection.IsVisible = false;
        PasswordSection.IsVisible = false;
        NetworksLoadingIndicator.IsRunning = true;
        NetworksContainer.Children.Clear();
        WifiScanRequested?.Invoke(this, EventArgs.Empty);
    }

    void OnWifiPickerBackTapped(object sender, TappedEventArgs e)
    {
        // Dropping the flag here means a reply that arrives after leaving the picker no longer
        // jumps to Done.
        _waitingForReconnect = false;
        _step = Step.Connectivity;
        ApplyStep();
    }

    void EnterDone()
    {
        // The step is switched first. Then the download state is reset and all three lines show as
        // waiting before DownloadRequested is raised, so Finish stays disabled until a new status
        // arrives.
        _step = Step.Done;
        ApplyStep();
        // Downloaden startes først herfra.
        _downloadFinished = false;
        ShowDownload(null);
        DownloadRequested?.Invoke(this, EventArgs.Empty);
    }

    void OnRetryDownloadTapped(object sender, EventArgs e)
    {
        // A retry repeats the same reset as EnterDone. This dims Finish again until ShowDownload
        // reports a finished run.
        _downloadFinished = false;
        ShowDownload(null);
        DownloadRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Viser fremdriften for opsætningens downloads. En linje pr. del.</summary>
    public void ShowDownload(SetupDownloadStatus? status, bool restarting = false)
    {
        // Firmwaren er først færdig, når enheden igen er startet op efter installationen.
        // Til den tid antager vi at den genstarter, indtil det modsatte er sagt.
        Linje(FirmwareBar, FirmwareDetail, FirmwareMark,
            restarting ? new SetupDownloadItem { State = "restarting", Progress = 1 } : ItemFor("firmware", status));
        // All three lines are redrawn from the same status on every call. A null status puts each
        // line back to waiting with an empty bar.
        Linje(MapsBar, MapsDetail, MapsMark, ItemFor("maps", status));
        Linje(MarinasBar, MarinasDetail, MarinasMark, ItemFor("marinas", status));
        // A run counts as finished only when it is Finished, not Running, and no restart is being
        // shown. If a finished run still has items waiting, working or restarting, it is treated
        // as incomplete: the note shows Setup_SomeFailed and Retry appears. For example, a
        // finished run with items done and failed is ok with someFailed set. It then shows Retry,
        // and the note reads LaterOnWifi if the connection is metered, otherwise SomeFailed.
        bool finished = status is { Finished: true, Running: false } && !restarting;
        bool grat = finished && status!.Items.Any(i => i.State is "waiting" or "working" or "restarting");
        bool ok = finished && !grat;
        bool someFailed = ok && status!.Items.Any(i => i.State == "failed");
        // This is the only place that sets _downloadFinished to true, and it gates OnFinishTapped.
        // Using status! below is sound because ok is only true when status matched the pattern
        // above.
        _downloadFinished = ok;
        RetryButton.IsVisible = someFailed || grat;
        DownloadNote.Text = grat ? Strings.Get("Setup_SomeFailed")
            : !ok ? Strings.Get("Setup_KeepOn")
            : status!.Metered ? Strings.Get("Setup_LaterOnWifi") : someFailed ? Strings.Get("Setup_SomeFailed") : Strings.Get("Setup_AllDone");
        FinishButton.Opacity = ok ? 1 : 0.4;
    }

    static void Linje(ProgressBar bar, Label detalje, Label maerke, SetupDownloadItem? i)
    {
        // The mark is shown only for done or failed: a red "!" for failed and a green check for
        // done. A null item keeps it hidden.
        maerke.IsVisible = i?.State is "done" or "failed";
        maerke.Text = i?.State == "failed" ? "!" : "✓";
        maerke.TextColor = Color.FromArgb(i?.State == "failed" ? "#D4374A" : "#4CB37A");
        if (i == null) { bar.Progress = 0; detalje.Text = Strings.Get("Setup_Waiting"); return; }
        // Done always fills the bar. Other states clamp the reported progress into 0–1, so -0.2
        // shows as 0 and 1.3 as 1.
        bar.Progress = i.State == "done" ? 1 : Math.Clamp(i.Progress < 0 ? 0 : i.Progress, 0, 1);
        // Working shows byte counts only when TotalBytes is positive. Remaining time is rounded up
        // to whole minutes, at least 1: 90 seconds shows 2, and 20 seconds shows 1. Any state not
        // listed falls back to the waiting text.
        detalje.Text = i.State switch
        {
            "done" => Strings.Get("Setup_Done"),
            "failed" => Strings.Get("Setup_Failed"),
            "waiting_wifi" => Strings.Get("Setup_WaitingWifi"),
            "restarting" => Strings.Get("Setup_Restarting"),
            "working" => i.TotalBytes > 0
                ? Strings.Format("Setup_Progress", Mb(i.DownloadedBytes), Mb(i.TotalBytes), Mb((long)i.BytesPerSecond))
                    + (i.SecondsRemaining is > 0 ? " · " + Strings.Format("Setup_Remaining", Math.Max(1, (int)Math.Ceiling(i.SecondsRemaining.Value / 60.0))) : "")
                : Strings.Get("Setup_Working"),
            _ => Strings.Get("Setup_Waiting")
        };
    }

    /// <summary>Megabyte, formateret efter den aktuelle kultur.</summary>
    static string Mb(long bytes) => (bytes / 1024.0 / 1024).ToString(bytes < 10L * 1024 * 1024 ? "0.0" : "0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Taps before a finished run are ignored. In preview mode Closed is raised instead of
    /// Completed.
    /// </summary>
    void OnFinishTapped(object sender, EventArgs e)
    {
        if (!_downloadFinished) return;
        Hide();
        if (IsPreview) Closed?.Invoke(this, EventArgs.Empty);
        else Completed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Guiden åbnes fra «Sætte op»-knappen i hjemmevisningen, når øens opsætning allerede er i gang
    /// et andet sted (timeout/mistet forbindelse medens vi viste indtastningen, eller en anden enhed har åbnet den).
    /// </summary>
    public void ShowBusyElsewhere()
    {
        // Leaving preview mode here means Finish would raise Completed rather than Closed.
        // ApplyStep hides every step view while the busy flag is set.
        IsPreview = false;
        PreviewBar.IsVisible = false;
        _busyElsewhere = true;
        ApplyStep();
        IsVisible = true;
        Opacity = 1;
    }

    /// <summary>
    /// Reports busy only while the overlay is visible, so a hidden overlay with the flag still set
    /// reads as not busy.
    /// </summary>
    public bool IsBusyElsewhere => _busyElsewhere && IsVisible;

    /// <summary>
    /// Any step not listed, Done included, maps to StepDone.
    /// </summary>
    View StepView(Step step) => step switch
    {
        Step.Hello => StepHello,
        Step.BoatInfo => StepBoatInfo,
        Step.BoatSize => StepBoatSize,
        Step.Alarm => StepAlarm,
        Step.Equipment => StepEquipment,
        Step.Access => StepAccess,
        Step.Connectivity => StepConnectivity,
        Step.WifiPicker => StepWifiPicker,
        _ => StepDone
    };

    /// <summary>
    /// Each call bumps _stepVersion, and the queued animation checks that number after each await.
    /// If a newer call has started, the older one stops without changing visibility. Fading out
    /// happens only when a step was already shown and the overlay is visible, so the first display
    /// skips straight to the fade-in.
    /// </summary>
    void ApplyStep()
    {
        var alle = new View[] { StepHello, StepBoatInfo, StepBoatSize, StepAlarm, StepEquipment, StepAccess,
                           StepConnectivity, StepWifiPicker, StepDone };
        StepBusyElsewhere.IsVisible = _busyElsewhere;
        if (_busyElsewhere)
        {
            StepDots.IsVisible = false;
            foreach (var s in alle) s.IsVisible = false;
            // Resetting _shownStep means the next normal ApplyStep counts as a first display,
            // without a fade-out.
            _shownStep = null;
            StepHost.Opacity = 1;
            return;
        }
        var target = StepView(_step);
        // Asking again for the step already on screen does nothing. If that view was hidden, for
        // example after busy-elsewhere, it is shown again.
        if (target == _shownStep && target.IsVisible) return;
        int version = ++_stepVersion;
        bool fadeOut = _shownStep != null && IsVisible;
        _shownStep = target;
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (fadeOut)
            {
                await StepHost.FadeToAsync(0, 120, Easing.CubicIn);
            }
            if (version != _stepVersion) return; // et nyere skridt har overhalet fadingen
            StepDots.IsVisible = _step != Step.Hello;
            BuildDots();
            foreach (var s in alle) s.IsVisible = s == target;
            // Scroll errors are swallowed so the fade-in still runs.
            try { await Scroller.ScrollToAsync(0, 0, false); } catch { }
            if (version != _stepVersion) return;
            // The new step starts 16 units lower and slides up while fading in over 260 ms.
            StepHost.TranslationY = 16;
            await Task.WhenAll(
                StepHost.FadeToAsync(1, 260, Easing.CubicOut),
                StepHost.TranslateToAsync(0, 0, 260, Easing.CubicOut));
        });
    }

    void BuildDots()
    {
        // Hello and WifiPicker have no dot of their own, and InternetReady removes the
        // Connectivity dot.
        Step[] alle =
        [
            Step.BoatInfo, Step.BoatSize, Step.Alarm, Step.Equipment, Step.Access,
            Step.Connectivity, Step.Done
        ];
        // Trådløst-trinnet pipper ud hvis kunden allerede har internet
        if (InternetReady) alle = alle.Where(t => t != Step.Connectivity).ToArray();
        // Under vælg-net og tilslut er man egentlig ét trin længere inde
        var aktiv = _step == Step.WifiPicker ? Step.Connectivity : _step;
        // Dot colours compare the underlying enum values. Steps with a lower value than the active
        // one are green, the active one is gold and wider, and later ones are grey.
        StepDots.Children.Clear();
        foreach (var trin in alle)
        {
            StepDots.Children.Add(new BoxView
            {
                HeightRequest = 8, WidthRequest = trin == aktiv ? 24 : 8,
                CornerRadius = 4,
                Color = Color.FromArgb(trin == aktiv ? "#C8A96E" : (int)trin < (int)aktiv ? "#6FCF97" : "#2A3558")
            });
        }
    }

    // --- Platform-hjælpere (samme mønstre som andre steder i appen) ---

    static string Thin => DeviceInfo.Platform == DevicePlatform.Android ? "sans-serif-light"
                        : DeviceInfo.Platform == DevicePlatform.WinUI ? "Segoe UI Light" : "HelveticaNeue-Light";

    /// <summary>Skjul tastaturet og fjern fokus fra aktive indtastningsfelter.</summary>
    void HideKeyboard()
    {
        // The focused fields are copied to a list before the loop. Each field is unfocused even if
        // hiding its keyboard throws.
        foreach (var field in this.GetVisualTreeDescendants().OfType<InputView>().Where(f => f.IsFocused).ToList())
        {
            try { field.HideSoftInputAsync(CancellationToken.None); }
            catch { }
            field.Unfocus();
        }
    }

    static void OpenDeviceWifiSettings()
    {
    }
}
