/*
 * Drives the map page's marina detail display, the marina search panel and its recent-search
 * history, the AIS vessel panels and pages, and a few state pushes into the map's JavaScript. Map
 * script calls are skipped until _loadedBaseUrl is set. Marina details go to an embedded wide
 * panel or to a reused modal page, depending on IsLargeScreen. Search loads the marina list once
 * through MarinaListCache and keeps past queries as a JSON list in Preferences. The AIS pages
 * raise PassageSelected, which ShowPassageAsync turns into an open panel, a waited-for history and
 * a drawn track.
 */
using System.Globalization;
using System.Text.Json;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace Seltabex.Display.Views;

public partial class MapPage
{
    /// <summary>
    /// Sends an MMSI to the map script to select a target, or the JavaScript literal null to clear
    /// the selection. The script guards on window.SeltabexMap, and any failure of the evaluation is
    /// swallowed.
    /// </summary>
    private async Task SetSelectedAisTargetAsync(uint? mmsi)
    {
        if (_loadedBaseUrl is null) return;
        // The invariant culture keeps the number as plain digits, so it reads as a JavaScript
        // number literal.
        var arg = mmsi?.ToString(CultureInfo.InvariantCulture) ?? "null";
        try
        {
            await Browser.EvaluateJavaScriptAsync("window.SeltabexMap && window.SeltabexMap.setSelectedAisTarget(" + arg + ");");
        }
        catch { }
    }

    /// <summary>
    /// Picks the coarsest unit that fits and truncates it. For example, 90 seconds gives 1 minute,
    /// 150 minutes gives 2 hours and 30 hours gives 1 day. A negative age falls into the first
    /// branch.
    /// </summary>
    private static string FormatRelativeAge(TimeSpan age)
    {
        if (age.TotalMinutes < 1)
            return Seltabex.Display.Core.Strings.Get("Age_JustNow");
        if (age.TotalMinutes < 60)
            return Seltabex.Display.Core.Strings.Format("Age_Minutes", new object[] { (int)age.TotalMinutes });
        if (age.TotalHours < 24)
            return Seltabex.Display.Core.Strings.Format("Age_HoursShort", new object[] { (int)age.TotalHours });
        return Seltabex.Display.Core.Strings.Format("Age_Days", new object[] { (int)age.TotalDays });
    }

    /// <summary>
    /// Opens a marina from a link whose query must carry id, lat and lon. A malformed URL or any
    /// missing or unparsable field ends the method silently.
    /// </summary>
    private async Task OpenMarinaFromLinkAsync(string url)
    {
        Uri uri;
        try
        {
            uri = new Uri(url);
        }
        catch
        {
            return;
        }

        var query = ParseQueryString(uri.Query);
        // The coordinates are parsed with the invariant culture, so the decimal separator must be
        // a dot, as in 55.5.
        if (!query.TryGetValue("id", out var id)
            || !query.TryGetValue("lat", out var latText)
            || !double.TryParse(latText, NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
            || !query.TryGetValue("lon", out var lonText)
            || !double.TryParse(lonText, NumberStyles.Float, CultureInfo.InvariantCulture, out var lon))
            return;

        // Looks up marinas near the linked coordinates and takes the first one that
        // MatchesLinkedMarina accepts for the id. The whole nearby list is passed on with it.
        var nearby = await _api.GetNearbyMarinasAsync(lat, lon, 0.5, RecentSearchesMax, default);
        var marina = nearby?.FirstOrDefault(m => MatchesLinkedMarina(m, id));
        if (marina is null)
        {
            // The UI changes run on the main thread because this method continues after an awaited
            // network call.
            await MainThread.InvokeOnMainThreadAsync(() => ShowLinkedMarinaNotFound());
            return;
        }

        // Each flag is true only for that exact value. A missing parameter or any other value
        // gives false.
        var somPanel = query.TryGetValue("panel", out var panel) && panel == "1";
        var tilFirmaer = query.TryGetValue("focus", out var focus) && focus == "firmaer";
        await MainThread.InvokeOnMainThreadAsync(() => ShowLinkedMarinaAsync(marina, nearby, somPanel, tilFirmaer));
    }

    /// <summary>
    /// Tells the map about reachability only when the value differs from what it was last told.
    /// This method also starts and clears the outage clock that decides when weather is dropped.
    /// </summary>
    private void PushDeviceReachableIfChanged()
    {
        if (_loadedBaseUrl is null) return;
        var reachable = _store.IsApiReachable;
        if (_mapToldReachable != reachable)
        {
            _mapToldReachable = reachable;
            CallMapAsync("setDeviceReachable(" + (reachable ? "true" : "false") + ");");
        }

        if (reachable)
        {
            _apiUnreachableSinceUtc = null;
            return;
        }

        // The assignment happens only on the first unreachable call, so later calls measure the
        // outage from its start.
        _apiUnreachableSinceUtc ??= DateTime.UtcNow;
        if (!_weatherOn) return;
        // An outage shorter than WeatherDropGrace leaves weather on. Only a longer one stops it.
        if (DateTime.UtcNow - _apiUnreachableSinceUtc.Value < WeatherDropGrace) return;
        StopWeatherAsync(Seltabex.Display.Core.Strings.Get("MapPage_VejrFjernetIngenForbindelse"), "PushDeviceReachableIfChanged");
    }

    private void OnAisListTapped(object sender, TappedEventArgs e)
    {
        _ = ShowAisVesselsPageAsync();
    }

    private void OnAisMoreTapped(object sender, TappedEventArgs e)
    {
        // Does nothing unless an AIS panel is open for a vessel.
        if (_openAisMmsi is not { } mmsi) return;
        _ = ShowAisVesselDetailAsync(SkibFraPanel(mmsi));
    }

    /// <summary>
    /// Builds a vessel record for the detail page. Live target fields come first; _openAisFraArkiv
    /// fills only the name, call sign and times. With neither, first and last seen both fall back
    /// to the current time.
    /// </summary>
    private AisHistoryVessel SkibFraPanel(uint mmsi)
    {
        var target = _store.AisTargets.FirstOrDefault(t => t.Mmsi == mmsi);
        var arkiv = _openAisFraArkiv;
        return new AisHistoryVessel
        {
            Mmsi = mmsi,
            Name = target?.ShipName ?? arkiv?.Item1,
            ShipType = target?.ShipType,
            CallSign = target?.CallSign ?? arkiv?.Item2,
            Imo = target?.Imo,
            LengthMeters = target?.LengthMeters,
            BeamMeters = target?.BeamMeters,
            DraughtMeters = target?.DraughtMeters,
            Latitude = target?.Latitude,
            Longitude = target?.Longitude,
            SpeedOverGroundKnots = target?.SpeedOverGroundKnots,
            CourseOverGroundDegrees = target?.CourseOverGroundDegrees,
            NavigationStatus = target?.NavigationStatus,
            Destination = target?.Destination,
            PositionTimestampUtc = target?.PositionTimestampUtc,
            ProviderName = target?.ProviderName,
            FirstSeenUtc = target?.PositionTimestampUtc ?? arkiv?.Item3 ?? DateTime.UtcNow,
            LastSeenUtc = target?.PositionTimestampUtc ?? arkiv?.Item3 ?? DateTime.UtcNow,
        };
    }

    /// <summary>
    /// Resolves a new detail page on each call, wires its passage selection back to this page, and
    /// pushes it modally without animation inside a NavigationPage whose bar is hidden.
    /// </summary>
    private async Task ShowAisVesselDetailAsync(AisHistoryVessel skib)
    {
        var page = _services.GetRequiredService<AisVesselDetailPage>();
        page.SetVessel(skib);
        // The tuple carries the MMSI and a timestamp. The handler is fire-and-forget.
        page.PassageSelected += (_, valg) => _ = ShowPassageAsync(valg.Item1, valg.Item2);
        var nav = new NavigationPage(page);
        NavigationPage.SetHasNavigationBar(page, false);
        await Navigation.PushModalAsync(nav, false);
    }

    private async Task ShowAisVesselsPageAsync()
    {
        var page = _services.GetRequiredService<AisVesselsPage>();
        page.PassageSelected += (_, valg) => _ = ShowPassageAsync(valg.Item1, valg.Item2);
        var nav = new NavigationPage(page);
        NavigationPage.SetHasNavigationBar(page, false);
        await Navigation.PushModalAsync(nav, false);
    }

    /// <summary>
    /// Opens the live panel if the vessel is in the store, otherwise the history panel at
    /// anchorUtc. It then waits for history to arrive and draws the track.
    /// </summary>
    private async Task ShowPassageAsync(long mmsi, DateTime anchorUtc)
    {
        var target = _store.AisTargets.FirstOrDefault(t => t.Mmsi == mmsi);
        if (target is not null)
            ShowAisDetail(target);
        else
            OnHistoryVesselTapped((uint)mmsi, null, null, anchorUtc);

        // Polls every 100 ms until _aisHistory is set, for at most MarinaSearchMaxResults
        // attempts. If it is still unset afterward, no track is drawn.
        for (var forsoeg = 0; forsoeg < MarinaSearchMaxResults && _aisHistory is null; forsoeg++)
            await Task.Delay(100);
        if (_aisHistory is null) return;

        var points = PreferredTrackPoints(_aisHistory).OrderBy(p => p.ObservedUtc).ToList();
        // Anchors on the point whose time exactly equals anchorUtc, else on the earliest point.
        // With no points the anchor is null.
        _trackAnchor = points.FirstOrDefault(p => p.ObservedUtc == anchorUtc) ?? points.FirstOrDefault();
        _aisTrackShown = true;
        AisTrackToggleLabel.Text = Seltabex.Display.Core.Strings.Get("MapPage_SKJULSPOR");
        await PushAisTrackAsync();
    }

    /// <summary>
    /// The page is created once and cached. Only on creation is its content detached into
    /// MarinaWideHost; later calls just swap the marina and reapply the theme.
    /// </summary>
    private void ShowWideMarina(Marina marina)
    {
        var isNew = _wideMarinaPage is null;
        var page = _wideMarinaPage ??= _services.GetRequiredService<MarinaDetailPage>();
        page.PaaKortet = true;
        page.SetMarina(marina);
        if (isNew)
            MarinaWideHost.Content = page.DetachForEmbedding();
        page.RefreshTheme();
    }

    /// <summary>
    /// Dropping the cached page makes ShowWideMarina build and embed a fresh one. That rebuild
    /// happens only when the wide panel is showing and a marina is recorded.
    /// </summary>
    private void OnWidePanelsThemeChanged()
    {
        if (_wideMarinaPage is null)
        {
            RepaintAisPanelForTheme();
            return;
        }

        _wideMarinaPage = null;
        MarinaWideHost.Content = null;
        if (MarinaDetailPanel.IsVisible && MarinaWideHost.IsVisible && _marinaDetail is { } marina)
            ShowWideMarina(marina);
        RepaintAisPanelForTheme();
    }

    /// <summary>
    /// Repaints only while the AIS panel is visible. It re-marks the selected track row and
    /// refreshes the follow button if that button is shown.
    /// </summary>
    private void RepaintAisPanelForTheme()
    {
        if (!AisDetailPanel.IsVisible) return;
        MarkSelectedTrackRow(_selectedTrackPoint);
        if (_openAisMmsi is { } mmsi && AisFollowButton.IsVisible)
            RefreshFollowButtonAsync(mmsi);
    }

    /// <summary>
    /// Large screens show the inline panel, and in landscape (Width &gt;= Height) also reveal the
    /// marina's coordinates. Small screens use a modal page.
    /// </summary>
    private async Task ShowMarinaDetailPageAsync(Marina marina)
    {
        if (IsLargeScreen)
        {
            ShowMarinaDetail(marina);
            if (Width >= Height)
                await RevealAisTargetAsync(marina.Latitude, marina.Longitude);
            return;
        }

        // Avoids pushing the same NavigationPage again while it is already on the modal stack.
        if (_detailNav is not null && Navigation.ModalStack.Contains(_detailNav)) return;

        // Reuses the cached page pair unless it is missing or MarinaDetailPage.CanBeReused is
        // false. A new pair is passed to HoldVisningenVedLukning.
        if (_detailPage is null || _detailNav is null || !MarinaDetailPage.CanBeReused)
        {
            _detailPage = _services.GetRequiredService<MarinaDetailPage>();
            _detailNav = new NavigationPage(_detailPage);
            NavigationPage.SetHasNavigationBar(_detailPage, false);
            MarinaDetailPage.HoldVisningenVedLukning(_detailNav);
        }

        var page = _detailPage;
        var nav = _detailNav;
        page.SetMarina(marina);
        await Navigation.PushModalAsync(nav, false);
    }

    private void ShowMarinaDetail(Marina marina)
    {
        _marinaDetail = marina;
        // Exactly one of the wide host and the compact scroll is visible.
        MarinaWideHost.IsVisible = IsLargeScreen;
        MarinaCompactScroll.IsVisible = !IsLargeScreen;
        if (IsLargeScreen)
            ShowWideMarina(marina);

        MarinaTitleLabel.Text = marina.Name;
        ApplyMarinaTitleVisibility();
        MarinaAddressLabel.Text = string.IsNullOrWhiteSpace(marina.Address)
            ? Seltabex.Display.Core.Strings.Get("Marina_AddressUnknown")
            : marina.Address;

        // Each contact row shows only for a non-blank value, and the contact card hides when both
        // are blank.
        MarinaPhoneGroup.IsVisible = !string.IsNullOrWhiteSpace(marina.Phone);
        if (MarinaPhoneGroup.IsVisible)
            MarinaPhoneLabel.Text = marina.Phone;
        MarinaEmailGroup.IsVisible = !string.IsNullOrWhiteSpace(marina.Email);
        if (MarinaEmailGroup.IsVisible)
            MarinaEmailLabel.Text = marina.Email;
        MarinaContactCard.IsVisible = MarinaPhoneGroup.IsVisible || MarinaEmailGroup.IsVisible;

        // Each card's visibility follows whether its builder added children. A null or empty array
        // leaves the card hidden.
        BuildMarinaServiceChips(marina.Services);
        MarinaServicesCard.IsVisible = MarinaServicesFlex.Children.Count > 0;
        BuildMarinaPricingRows(marina.GuestBerthPricing);
        MarinaPricingCard.IsVisible = MarinaPricingHost.Children.Count > 0;

        // The sheet is reset before being made visible.
        ResetSheet(MarinaDetailPanel);
        MarinaDetailPanel.IsVisible = true;
        LaegPanelerneUdIgen();
        UpdateOverlayEffectsAsync();
    }

    /// <summary>
    /// Clearing first makes repeated calls replace the chips instead of appending. Each string gets
    /// one chip, duplicates included, with icon and label taken from MarinaServiceCatalog.
    /// </summary>
    private void BuildMarinaServiceChips(string[] services)
    {
        MarinaServicesFlex.Children.Clear();
        if (services is not { Length: > 0 }) return;

        foreach (var service in services)
        {
            var entry = MarinaServiceCatalog.Lookup(service);
            var icon = new Microsoft.Maui.Controls.Shapes.Path
            {
                Data = entry.Geometry,
                Aspect = Stretch.Uniform,
                WidthRequest = 17,
                HeightRequest = 17,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            var chip = new Border
            {
                Padding = new Thickness(8),
                Margin = new Thickness(0, 0, 6, 6),
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18) },
                Content = icon,
            };
            // Each colour pair is light theme first, then dark.
            icon.SetAppTheme<Brush>(Shape.FillProperty,
                new SolidColorBrush(Color.FromArgb("#0F1A2E")),
                new SolidColorBrush(Color.FromArgb("#E8EDF5")));
            chip.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#E8EAF0"), Color.FromArgb("#141C30"));
            chip.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#D0D8E8"), Color.FromArgb("#1A2240"));
            // The lambda captures this iteration's entry, so each chip opens its own service info.
            chip.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => ShowMarinaServiceInfo(entry)),
            });
            MarinaServicesFlex.Children.Add(chip);
        }
    }

    private async void ShowMarinaServiceInfo(MarinaServiceCatalog.Entry entry)
    {
        MarinaServiceInfoIcon.Data = entry.Geometry;
        MarinaServiceInfoLabel.Text = entry.Label;
        // Setting opacity to 0 before showing the overlay makes the fade start from transparent.
        MarinaServiceInfoOverlay.Opacity = 0;
        MarinaServiceInfoOverlay.IsVisible = true;
        await MarinaServiceInfoOverlay.FadeTo(1, 150, Easing.CubicOut);
    }

    private async void OnMarinaServiceInfoOverlayTapped(object sender, TappedEventArgs e)
    {
        await MarinaServiceInfoOverlay.FadeTo(0, 120, Easing.CubicIn);
        // The overlay is hidden only after the fade finishes, so the fade stays visible while it
        // runs.
        MarinaServiceInfoOverlay.IsVisible = false;
    }

    /// <summary>
    /// Adds one bold label per price string, after clearing the previous rows.
    /// </summary>
    private void BuildMarinaPricingRows(string[] prices)
    {
        MarinaPricingHost.Children.Clear();
        if (prices is not { Length: > 0 }) return;

        foreach (var price in prices)
        {
            var row = new Label { Text = price, FontSize = 13, FontAttributes = FontAttributes.Bold };
            row.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));
            MarinaPricingHost.Children.Add(row);
        }
    }

    private async void OnMarinaPhoneTapped(object sender, TappedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_marinaDetail?.Phone)) return;
        // The Uri is built inside the try, so both a bad number and a launcher failure are
        // swallowed.
        try
        {
            await Launcher.OpenAsync(new Uri("tel:" + _marinaDetail.Phone));
        }
        catch { }
    }

    private async void OnMarinaEmailTapped(object sender, TappedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_marinaDetail?.Email)) return;
        try
        {
            await Launcher.OpenAsync(new Uri("mailto:" + _marinaDetail.Email));
        }
        catch { }
    }

    private void OnMarinaDetailCloseTapped(object sender, TappedEventArgs e)
    {
        CloseMarinaDetail();
    }

    private void CloseMarinaDetail()
    {
        MarinaDetailPanel.IsVisible = false;
        UpdateOverlayEffectsAsync();
    }

    private void ApplyMarinaTitleVisibility()
    {
        // The title hides while the harbour banner is active or when the text is blank.
        MarinaTitleLabel.IsVisible = !_harborBannerActive && !string.IsNullOrWhiteSpace(MarinaTitleLabel.Text);
    }

    private void FocusSearchEntry()
    {
        // On iOS and Mac Catalyst, focus is given after a 350 ms delay, and only if the panel is
        // still open by then.
        if (DeviceInfo.Platform == DevicePlatform.iOS || DeviceInfo.Platform == DevicePlatform.MacCatalyst)
        {
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(350), () =>
            {
                if (MarinaSearchPanel.IsVisible)
                    MarinaSearchEntry.Focus();
            });
            return;
        }

        MarinaSearchEntry.Focus();
    }

    private async void OnMarinaSearchToggleTapped(object sender, TappedEventArgs e)
    {
        if (MarinaSearchPanel.IsVisible)
        {
            CloseMarinaSearch();
            return;
        }

        MarinaSearchPanel.IsVisible = true;
        SearchDismissLayer.IsVisible = true;
        FocusSearchEntry();
        // The result of ShowRecentSearches decides the final status text.
        var harSeneste = ShowRecentSearches();
        // The marina list loads once. A second tap during loading, or after a successful load,
        // skips the load.
        if (_searchMarinas is not null || _searchLoading) return;

        _searchLoading = true;
        SetSearchStatus(Seltabex.Display.Core.Strings.Get("Map_LoadingHarbours"));
        try
        {
            _searchMarinas = await _services.GetRequiredService<MarinaListCache>().GetAsync();
        }
        catch
        {
            // A failed load is treated like an empty result, so the failure message is shown and
            // the next open retries.
            _searchMarinas = null;
        }
        finally
        {
            _searchLoading = false;
        }

        if (_searchMarinas is null)
        {
            SetSearchStatus(Seltabex.Display.Core.Strings.Get("Map_HarbourLoadFailed"));
            return;
        }

        // Replays text typed during loading by calling the text-changed handler directly.
        if (!string.IsNullOrWhiteSpace(MarinaSearchEntry.Text))
        {
            OnMarinaSearchTextChanged(MarinaSearchEntry, new TextChangedEventArgs(MarinaSearchEntry.Text, MarinaSearchEntry.Text));
            return;
        }

        SetSearchStatus(harSeneste ? null : Seltabex.Display.Core.Strings.Get("Map_TypeToSearch"));
    }

    private static List<string> LaesSeneste()
    {
        try
        {
            // The default "[]" gives an empty list when nothing is stored. JSON that is malformed
            // or reads as null also yields an empty list.
            return JsonSerializer.Deserialize<List<string>>(Preferences.Default.Get(RecentSearchesKey, "[]")) ?? new List<string>();
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Stores the trimmed query if it has at least 2 characters, moved to the front without
    /// case-insensitive duplicates and capped at RecentSearchesMax. For example, ["north","South"]
    /// plus "south" becomes ["south","north"].
    /// </summary>
    private void HuskSoegning()
    {
        var q = MarinaSearchEntry.Text?.Trim();
        if (string.IsNullOrEmpty(q) || q.Length < 2) return;

        var seneste = LaesSeneste();
        seneste.RemoveAll(x => string.Equals(x, q, StringComparison.OrdinalIgnoreCase));
        seneste.Insert(0, q);
        if (seneste.Count > RecentSearchesMax)
            seneste.RemoveRange(RecentSearchesMax, seneste.Count - RecentSearchesMax);
        Preferences.Default.Set(RecentSearchesKey, JsonSerializer.Serialize(seneste));
    }
}
