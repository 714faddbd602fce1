/*
 * Runs the map page's controls and layout: tool buttons, the fullscreen, split and measure
 * toggles, the AIS and marina detail sheets, the compass tape and the handler for each store
 * update. OnStoreUpdated is the hub: while the tab is active it loads the map web page when the
 * API base URL changes, then pushes state into the page and refreshes the native controls. Layout
 * values come from MapRoot's size and from how far it reaches past the window, and the same values
 * are sent to the web map by calls guarded with window.SeltabexMap checks. JavaScript errors are
 * swallowed. Flags such as _splitOn, _measureOn, the _sheet fields and the _sidstSendt caches
 * carry state between calls.
 */
using System.Globalization;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Seltabex.Display.Views;

public partial class MapPage
{
    // --- Værktøjerne: på tlf under det lille ⚙ ---

    private void ApplyPhoneMapTools()
    {
        // The eleven views that move into the tools menu; the same array is later handed to
        // PhoneToggleShortcuts.
        View[] ENHEDER =
        [
            MarkSoundingBorder,
            AisToggleBorder,
            AisListBorder,
            SatelliteToggleBorder,
            RoutePlanToggleBorder,
            AnchorToggleBorder,
            LaylinesToggleBorder,
            RefreshBorder,
            FullscreenToggleBorder,
            SplitToggleBorder,
            MeasureToggleBorder
        ];
        foreach (View enhed in ENHEDER)
        {
            // Removed from the floating stack before being added, so each view sits in only one
            // layout.
            FloatingButtonStack.Children.Remove(enhed);
            MapToolsMenu.Children.Add(enhed);

            // Et tryk på en enhed lukker menuen.
            enhed.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(CloseMapTools)
            });
        }

        // The menu button is what OnMapToolsMenuTapped toggles; it is only shown once the tools
        // have moved.
        MapToolsMenuButton.IsVisible = true;

        // The helper gets both containers, the menu button and the full list; satellite,
        // fullscreen, laylines and split are then registered with it.
        _phoneToggles = new PhoneToggleShortcuts(FloatingButtonStack, MapToolsMenu, MapToolsMenuButton, ENHEDER);
        _phoneToggles.Add(SatelliteToggleBorder);
        _phoneToggles.Add(FullscreenToggleBorder);
        _phoneToggles.Add(LaylinesToggleBorder);
        _phoneToggles.Add(SplitToggleBorder);

        // When the page unloads, pending work in the helper is finished; the null check covers a
        // cleared helper.
        Unloaded += (_, _) => _phoneToggles?.FinishPending();
    }

    /// <summary>
    /// Resets the icon as well, so a hidden menu never shows the cross. Used by every moved tool's
    /// tap, and by SetFullscreen on phones.
    /// </summary>
    private void CloseMapTools()
    {
        MapToolsMenu.IsVisible = false;
        MapToolsMenuIcon.Data = MapIcons.Mere;
    }

    // --- Fuldskærm ---

    public event EventHandler<bool>? FullscreenModeChanged;

    public bool IsFullscreen { get; private set; }

    private void OnFullscreenToggleTapped(object? sender, TappedEventArgs e)
    {
        SetFullscreen(!IsFullscreen);
    }

    /// <summary>
    /// The script returns 'mangler' when the map object or its function is absent, otherwise
    /// String() of the result, so 'true' or 'false'. If the call throws, flag and button stay as
    /// they were. Any answer other than "true" counts as off.
    /// </summary>
    private async void OnSplitToggleTapped(object? sender, TappedEventArgs e)
    {
        string svar;
        try
        {
            svar = Clean(await Browser.EvaluateJavaScriptAsync(
                "window.SeltabexMap && window.SeltabexMap.toggleSplit ? String(window.SeltabexMap.toggleSplit()) : 'mangler'"));
        }
        catch
        {
            return;
        }

        _splitOn = svar == "true";
        SetToggleActive(SplitToggleBorder, SplitIcon, _splitOn);
        ShowActionStatus(svar == "mangler"
            ? "MapPage_StatusDeltMangler"
            : _splitOn ? "MapPage_StatusDeltTil" : "MapPage_StatusDeltFra");
    }

    /// <summary>
    /// Clears the measure and split flags and buttons without calling JavaScript; OnStoreUpdated
    /// runs it when a new map page is loaded. Measure is cleared even when split is already off,
    /// because the early return comes after it.
    /// </summary>
    private void ResetSplitToggle()
    {
        if (_measureOn)
        {
            _measureOn = false;
            SetToggleActive(MeasureToggleBorder, MeasureIcon, false);
        }

        if (!_splitOn)
        {
            return;
        }

        _splitOn = false;
        SetToggleActive(SplitToggleBorder, SplitIcon, false);
    }

    /// <summary>
    /// Same pattern as the split toggle, but for measure pins and their own status texts.
    /// </summary>
    private async void OnMeasureToggleTapped(object? sender, TappedEventArgs e)
    {
        string svar;
        try
        {
            svar = Clean(await Browser.EvaluateJavaScriptAsync(
                "window.SeltabexMap && window.SeltabexMap.toggleMeasurePins ? String(window.SeltabexMap.toggleMeasurePins()) : 'mangler'"));
        }
        catch
        {
            return;
        }

        _measureOn = svar == "true";
        SetToggleActive(MeasureToggleBorder, MeasureIcon, _measureOn);
        ShowActionStatus(svar == "mangler"
            ? "MapPage_StatusMaalMangler"
            : _measureOn ? "MapPage_StatusMaalTil" : "MapPage_StatusMaalFra");
    }

    /// <summary>
    /// Does nothing when the state is unchanged, so the event and the status message only follow a
    /// real change. The flag is set first, so the weather chips and the event handlers see the new
    /// value.
    /// </summary>
    public void SetFullscreen(bool fuldskaerm)
    {
        if (IsFullscreen == fuldskaerm)
        {
            return;
        }

        IsFullscreen = fuldskaerm;

        if (_splitNarrow)
        {
            RefreshWeatherChipsAsync();
        }

        SetToggleActive(FullscreenToggleBorder, FullscreenIcon, fuldskaerm);

        if (fuldskaerm)
        {
            // The side menu is only closed when entering fullscreen; leaving it does not reopen
            // anything.
            CloseSideMenu();
        }

        if (IsPhone)
        {
            CloseMapTools();
        }

        FullscreenModeChanged?.Invoke(this, fuldskaerm);
        ShowActionStatus(fuldskaerm ? "MapPage_StatusFuldskaermTil" : "MapPage_StatusFuldskaermFra");
    }

    /// <summary>
    /// The icon follows the new visibility: cross while open, the "more" icon while closed.
    /// </summary>
    private void OnMapToolsMenuTapped(object? sender, TappedEventArgs e)
    {
        MapToolsMenu.IsVisible = !MapToolsMenu.IsVisible;
        MapToolsMenuIcon.Data = MapToolsMenu.IsVisible ? MapIcons.Kryds : MapIcons.Mere;
    }

    // --- Panelet: vandret liggende ved siden af kortet, lodret stående i bunden ---

    private void ApplyNavPanelLayout()
    {
        // Width equal to height counts as landscape; the overlay layout, sheet pan and sheet reset
        // use the same test.
        bool LIGGENDE = Width >= Height;
        NavPanelLandscape.IsVisible = LIGGENDE;
        NavPanelPortraitScroller.IsVisible = !LIGGENDE;
        UpdateDataBar();
        ApplyNavPanelHarborMargin();
    }

    /// <summary>
    /// Without a banner, the default margins come back. PlaceNavigationBanner runs in both
    /// branches, so the banner is placed after every margin change.
    /// </summary>
    private void ApplyNavPanelHarborMargin()
    {
        if (!_harborBannerActive)
        {
            NavPanelLandscape.Margin = NavPanelLandscapeDefaultMargin;
            NavPanelPortraitScroller.Margin = NavPanelPortraitDefaultMargin;
            MarinaSearchStack.Margin = MarinaSearchDefaultMargin;
            PlaceNavigationBanner();
            return;
        }

        // Panelerne og søgelinjen rykkes ned under banneret: bannerhøjde + 8 px luft.
        double TOPPEN = _harborBannerHeight + 8;
        // Example: a 52 px banner gives a top of 60 for all three; the landscape panel keeps 16 on
        // the left and the search stack 16 on the right.
        NavPanelLandscape.Margin = new Thickness(16, TOPPEN, 0, 0);
        NavPanelPortraitScroller.Margin = new Thickness(0, TOPPEN, 0, 0);
        MarinaSearchStack.Margin = new Thickness(0, TOPPEN, 16, 0);
        PlaceNavigationBanner();
    }

    // --- AIS-infokortets bredde: 40 % af kortet på store skærme ---

    // Stor skærm (desktop), kendt på typen, ikke på bredden.
    private static bool IsLargeScreen =>
        DeviceInfo.Current.Idiom == DeviceIdiom.Desktop;

    /// <summary>
    /// Off desktop, the fixed landscape width is used. On desktop it is 40 % of the page width,
    /// clamped between that width and 760. Example: a 2500 px page gives 1000, cut to 760.
    /// </summary>
    private double AisPanelWidth
    {
        get
        {
            if (!IsLargeScreen)
            {
                return AisPanelLandscapeWidth;
            }

            return Math.Clamp(Width * 0.4, AisPanelLandscapeWidth, 760);
        }
    }

    // Hvor meget kortet stikker ud over den synlige højre kant.
    private double MapOverflowRight
    {
        get
        {
            // First choice: MapRoot's width minus the width the window leaves for it. Example: map
            // 1200 wide with 1000 visible gives 200.
            if (MapRoot.Width > 0)
            {
                if (SynligKortbredde() is { } synlig)
                {
                    return Math.Max(0, MapRoot.Width - synlig);
                }
            }

            // Fallback when the window width is unknown: how far MapRoot's right edge passes the
            // page's right edge.
            if (MapRoot.Width > 0 && Width > 0)
            {
                return Math.Max(0, MapRoot.X + MapRoot.Width - Width);
            }

            return 0;
        }
    }

    // Vinduets bredde minus kortets forskydning op gennem forældrekæden;
    // null, hvis vinduets bredde ikke kendes.
    private double? SynligKortbredde()
    {
        // Returns null while the window has no width, so callers fall back or skip.
        double vindue = Window?.Width ?? 0;
        if (vindue <= 0)
        {
            return null;
        }

        double max = 0;
        Element? element = MapRoot;
        // Adds the X of MapRoot and of each visual ancestor, up to the first parent that is not a
        // VisualElement. Example: window 1280, MapRoot at 0 inside a parent at 80 gives 1200.
        while (element is VisualElement rod)
        {
            max += rod.X;
            element = rod.Parent;
        }

        return vindue - max;
    }

    // Hvor meget kortet stikker ned under vinduets bund.
    private double MapOverflowBottom =>
        MapRoot.Height > 0 && Height > 0
            ? Math.Max(0, MapRoot.Y + MapRoot.Height - Height)
            : 0;

    // Bredden af det højre panel inkl. kortets overhæng.
    private double PanelRightInset
    {
        get
        {
            return AisPanelWidth + MapOverflowRight;
        }
    }

    // På tlf går half-sheetet aldrig over den halve korthøjde.
    private double PortraitPanelHeight =>
        IsPhone
        ? Math.Min(AisPanelPortraitHeight, MapHeight * 0.5)
        : AisPanelPortraitHeight;

    // Lægger panelerne ud nu og igen efter 60 og 400 ms, når layoutet har sat sig.
    private void LaegPanelerneUdIgen()
    {
        void Nu()
        {
            try
            {
                BegraensBundstakken();
                ApplyOverlayPanelsLayout();
            }
            catch
            {
                // Under opstart er kortet og knapperne måske ikke klar endnu.
            }
        }

        Nu();

        // Both delayed runs are queued on every call, so repeated calls queue further runs.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(60), Nu);
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(400), Nu);
    }

    /// <summary>
    /// Both detail panels share one margin. In landscape, the left margin pushes the panel against
    /// the visible right edge. Example: MapWidth 1200, overflow 200, panel 400 gives left 600 and
    /// right 200. In portrait, the top margin leaves PortraitPanelHeight at the bottom. Example:
    /// height 800, no overflow, sheet 350 gives top 450.
    /// </summary>
    private void ApplyOverlayPanelsLayout()
    {
        bool LIGGENDE = Width >= Height;

        double HOJRE = MapOverflowRight;
        double UNDER = MapOverflowBottom;
        Thickness PANELMARGIN = LIGGENDE
            ? new Thickness(Math.Max(0, MapWidth - HOJRE - AisPanelWidth), 0, HOJRE, UNDER)
            : new Thickness(0, Math.Max(0, MapHeight - UNDER - PortraitPanelHeight), HOJRE, UNDER);

        AisDetailPanel.Margin = PANELMARGIN;
        AisPanelGrab.IsVisible = !LIGGENDE;

        MarinaDetailPanel.Margin = PANELMARGIN;
        MarinaPanelGrab.IsVisible = !LIGGENDE;

        // Started without awaiting, so layout does not wait on the JavaScript call.
        _ = UpdateOverlayEffectsAsync();
    }

    /// <summary>
    /// Top margin of the half-open sheet; with no bottom overflow it equals the portrait top set in
    /// ApplyOverlayPanelsLayout.
    /// </summary>
    private double SheetHalfTop => Math.Max(0, MapHeight - PortraitPanelHeight);

    private void OnAisSheetPan(object? sender, PanUpdatedEventArgs e) => HandleSheetPan(AisDetailPanel, e, CloseAisDetail);

    private void OnMarinaSheetPan(object? sender, PanUpdatedEventArgs e) => HandleSheetPan(MarinaDetailPanel, e, CloseMarinaDetail);

    /// <summary>
    /// Only acts in portrait. TotalY is the offset since the pan started, so the new top is the
    /// start top plus TotalY.
    /// </summary>
    private void HandleSheetPan(Border panel, PanUpdatedEventArgs e, Action luk)
    {
        if (Width >= Height)
        {
            return;
        }

        switch (e.StatusType)
        {
            case GestureStatus.Started:
                _sheetDragging = true;
                _sheetStartTop = panel.Margin.Top;
                _sheetLastY = 0;
                _sheetLastAt = DateTime.UtcNow;
                _sheetFart = 0;
                break;
            case GestureStatus.Running:
                // Speed is measured before moving, from the same TotalY.
                MaalFart(e.TotalY);
                {
                    // The upper bound is kept at least SheetExpandedTop, because Math.Clamp throws
                    // when min exceeds max.
                    double TOP = Math.Clamp(
                        _sheetStartTop + e.TotalY,
                        SheetExpandedTop,
                        Math.Max(SheetExpandedTop, MapHeight));
                    panel.Margin = new Thickness(0, TOP, 0, 0);
                }

                break;
            case GestureStatus.Completed:
            case GestureStatus.Canceled:
                SnapSheet(panel, luk);
                break;
        }
    }

    // Måler farten; under 8 ms siden sidste måling beholdes den sidste fart.
    private void MaalFart(double totalY)
    {
        DateTime NU = DateTime.UtcNow;
        double SIDE = (NU - _sheetLastAt).TotalSeconds;
        if (SIDE >= 0.008)
        {
            _sheetFart = (totalY - _sheetLastY) / SIDE;
            _sheetLastY = totalY;
            _sheetLastAt = NU;
        }
    }

    /// <summary>
    /// The rules are checked in order: fast upward flick, fast downward flick, slow drag past the
    /// half position, nearest snap point. When the panel is closed, its margin is set to the half
    /// position first.
    /// </summary>
    private void SnapSheet(Border panel, Action luk)
    {
        double TOP = panel.Margin.Top;
        double HALVT = SheetHalfTop;
        _sheetDragging = false;

        if (_sheetFart < -500)
        {
            // Hurtigt stræk op knækker til fuld højde
            panel.Margin = new Thickness(0, SheetExpandedTop, 0, 0);
            return;
        }

        if (_sheetFart > SheetFlickSpeed)
        {
            // True when the drag began below the midpoint, that is from near the half position; a
            // flick from the expanded position only drops to half.
            bool VAR_FULD = _sheetStartTop > (SheetExpandedTop + HALVT) / 2;
            panel.Margin = new Thickness(0, HALVT, 0, 0);
            if (VAR_FULD)
            {
                luk();
            }

            return;
        }

        // Closes only if released more than SheetCloseSlop below half and the drag began below the
        // midpoint.
        if (TOP > HALVT + SheetCloseSlop && _sheetStartTop > (SheetExpandedTop + HALVT) / 2)
        {
            // Trukket ned forbi den halve højde: panelet lukkes.
            panel.Margin = new Thickness(0, HALVT, 0, 0);
            luk();
            return;
        }

        // Example: expanded 100, half 500, midpoint 300; released at 250 snaps to expanded, at 350
        // to half.
        double SKIEL = (SheetExpandedTop + HALVT) / 2;
        panel.Margin = new Thickness(0, TOP < SKIEL ? SheetExpandedTop : HALVT, 0, 0);
    }

    /// <summary>
    /// Landscape panels are placed by ApplyOverlayPanelsLayout instead, so only portrait is reset.
    /// </summary>
    private void ResetSheet(Border panel)
    {
        if (Width >= Height)
        {
            return;
        }

        panel.Margin = new Thickness(0, SheetHalfTop, 0, 0);
    }

    // Knapperne og kortets højre indrykning følger det åbne panel i liggende visning.
    private async Task UpdateOverlayEffectsAsync()
    {
        // The floating buttons only make room in landscape with either detail panel visible.
        bool HAR_PANELPUDE = (AisDetailPanel.IsVisible || MarinaDetailPanel.IsVisible) && Width >= Height;

        double HOEJRE = PanelRightInset;
        double UNDER = MapOverflowBottom;

        FloatingButtonStack.Margin = HAR_PANELPUDE
            ? new Thickness(0, 0, HOEJRE + 16, 16 + UNDER)
            : new Thickness(0, 0, MapOverflowRight + 16, 16 + UNDER);

        // The button margin is set even before a map page has loaded; only the JavaScript part
        // waits for it.
        if (_loadedBaseUrl is null)
        {
            return;
        }

        // Invariant culture keeps a '.' decimal point; a culture with decimal commas would break
        // the script.
        double MAXIMUM = (HAR_PANELPUDE ? AisPanelWidth : 0) + MapOverflowRight;
        try
        {
            await Browser.EvaluateJavaScriptAsync(
                $"window.SeltabexMap && window.SeltabexMap.setRightInset({MAXIMUM.ToString(CultureInfo.InvariantCulture)});");
        }
        catch
        {
        }
    }

    // Skalaen nederst til venstre løftes over de synlige kontroller i bundstakken.
    private async Task PushBottomLiftAsync()
    {
        if (_loadedBaseUrl is null)
        {
            return;
        }

        // The scale's left edge is 96 while the man-overboard button shows, else 12; the scale is
        // taken as 140 wide.
        double skalaFra = ManOverboardButton.IsVisible ? 96 : 12;
        double SKALABREDDE = skalaFra + 140;

        double lift = 0;
        foreach (View medlem in BottomStack.Children.OfType<View>())
        {
            if (!medlem.IsVisible || medlem.Height <= 0)
            {
                continue;
            }

            // Only visible, measured members that overlap the scale's horizontal span count.
            double LEFT = BottomStack.X + medlem.X;
            if (LEFT + medlem.Width <= skalaFra || LEFT >= SKALABREDDE)
            {
                continue;
            }

            // Lift is the distance from the member's top to the map bottom plus 6, rounded up.
            // Example: MapHeight 800, stack at 700, member at 20 gives 86.
            lift = Math.Max(lift, Math.Ceiling(MapHeight - (BottomStack.Y + medlem.Y) + 6));
        }

        // Nothing is sent when both values are within 0.5 of the last ones sent.
        if (Math.Abs(lift - _sidstSendtBottomLift) < 0.5 && Math.Abs(skalaFra - _sidstSendtScaleLeft) < 0.5)
        {
            return;
        }

        try
        {
            CultureInfo C = CultureInfo.InvariantCulture;
            await Browser.EvaluateJavaScriptAsync(
                $"window.SeltabexMap && window.SeltabexMap.setScaleLeft && window.SeltabexMap.setScaleLeft({skalaFra.ToString(C)});" +
                $"window.SeltabexMap && window.SeltabexMap.setBottomLift && window.SeltabexMap.setBottomLift({lift.ToString(C)});");
            // The caches are only updated after the call succeeds, so a failed send is retried on
            // the next call.
            _sidstSendtBottomLift = lift;
            _sidstSendtScaleLeft = skalaFra;
        }
        catch
        {
        }
    }

    // Kortets topindrykning følger det stående panel og navigationsbanneret.
    private async Task PushTopInsetAsync()
    {
        if (_loadedBaseUrl is null)
        {
            return;
        }

        double SAFE = 0;

        VerticalStackLayout SYNTAXPANDEN = NavPanelPortraitScroller;
        if (SYNTAXPANDEN.IsVisible && SYNTAXPANDEN.Height > 0)
        {
            // The portrait panel's bottom edge, rounded up.
            SAFE = Math.Ceiling(SYNTAXPANDEN.Y + SYNTAXPANDEN.Height);
        }

        Border BANDET = NavigationBanner;
        if (BANDET.IsVisible && BANDET.Height > 0)
        {
            // The banner is placed by its top margin, so its bottom is Margin.Top plus Height. The
            // larger of the two bottoms wins; with neither visible the inset is 0.
            SAFE = Math.Max(SAFE, Math.Ceiling(BANDET.Margin.Top + BANDET.Height));
        }

        if (Math.Abs(SAFE - _sidstSendtTopInset) < 0.5)
        {
            return;
        }

        try
        {
            await Browser.EvaluateJavaScriptAsync(
                $"window.SeltabexMap && window.SeltabexMap.setTopInset && window.SeltabexMap.setTopInset({SAFE.ToString(CultureInfo.InvariantCulture)});");
            _sidstSendtTopInset = SAFE;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Until MapRoot is measured, the page width minus the landscape data band stands in.
    /// </summary>
    private double MapWidth =>
        MapRoot.Width > 0
        ? MapRoot.Width
        : Math.Max(0, Width - (NavDataLandscapeBand.IsVisible ? NavDataLandscapeBand.Width : 0));

    // Begrænser kortet og bundstakken til den synlige bredde.
    private void BegraensBundstakken()
    {
        // Off desktop, any width cap on MapRoot is removed. On desktop, it is capped to the
        // visible width when that is over 100 and differs by more than 0.5.
        if (DeviceInfo.Current.Idiom != DeviceIdiom.Desktop)
        {
            if (!double.IsPositiveInfinity(MapRoot.MaximumWidthRequest))
            {
                MapRoot.MaximumWidthRequest = double.PositiveInfinity;
            }
        }
        else if (SynligKortbredde() is { } synlig && synlig > 100 && Math.Abs(MapRoot.MaximumWidthRequest - synlig) > 0.5)
        {
            MapRoot.MaximumWidthRequest = synlig;
        }

        // Page width minus the data band and the stack's own horizontal margins, further limited
        // by the visible width.
        double BREDDE = Width
            - (NavDataLandscapeBand.IsVisible ? NavDataLandscapeBand.Width : 0)
            - BottomStack.Margin.HorizontalThickness;

        if (SynligKortbredde() is { } synligBredde && synligBredde > 100)
        {
            BREDDE = Math.Min(BREDDE, synligBredde - BottomStack.Margin.HorizontalThickness);
        }

        // Skipped while the page is unmeasured or the width would not exceed PilotKnapHoejde.
        if (Width <= 0 || BREDDE <= PilotKnapHoejde)
        {
            return;
        }

        // Differences of 0.5 or less are ignored, so an unchanged width is not set again.
        if (Math.Abs(BottomStack.MaximumWidthRequest - BREDDE) > 0.5)
        {
            BottomStack.MaximumWidthRequest = BREDDE;
        }

        if (Math.Abs(RouteWarningBar.WidthRequest - BREDDE) > 0.5)
        {
            RouteWarningBar.WidthRequest = BREDDE;
        }
    }

    /// <summary>
    /// Until MapRoot is measured, the page height minus the visible compass tape stands in.
    /// </summary>
    private double MapHeight =>
        MapRoot.Height > 0
        ? MapRoot.Height
        : Math.Max(0, Height - (CompassTape.IsVisible ? CompassTape.HeightRequest : 0));

    // --- Kompasbåndet: jævnet hvert 33 ms ---

    private void InitCompassTape()
    {
        // The tape is hidden on phones, which makes UpdateCompassTape a no-op there.
        CompassTape.Drawable = _tape;
        CompassTape.IsVisible = !IsPhone;
        _tape.North = Strings.Get("CompassTape_N");
        _tape.East = Strings.Get("CompassTape_E");
        _tape.South = Strings.Get("CompassTape_S");
        _tape.West = Strings.Get("CompassTape_W");
        _tape.Light = Application.Current?.RequestedTheme != AppTheme.Dark;
        if (Application.Current is { } app)
        {
            // A theme change reruns the update on the main thread, which redraws the tape when the
            // light flag flips.
            app.RequestedThemeChanged += (_, _) =>
                MainThread.BeginInvokeOnMainThread(UpdateCompassTape);
        }
    }

    private void UpdateCompassTape()
    {
        if (!CompassTape.IsVisible)
        {
            return;
        }

        bool LIGHT = Application.Current?.RequestedTheme != AppTheme.Dark;
        if (_tape.Light != LIGHT)
        {
            _tape.Light = LIGHT;
            CompassTape.Invalidate();
        }

        // Heading is preferred; course over ground is used when there is no heading.
        double? MAAL = _store.Course?.HeadingDegrees ?? _store.Course?.CourseOverGroundDegrees;
        _tape.Target = MAAL;

        // A waypoint bearing is only drawn while navigating and not yet arrived.
        _tape.WaypointBearing = _store.Navigation is { Arrived: false } navigation
            ? navigation.BearingToNextDegrees
            : null;

        if (MAAL is null)
        {
            _tape.Shown = null;
            CompassTape.Invalidate();
            return;
        }

        // The first value is shown at once, without easing.
        if (_tape.Shown is null)
        {
            _tape.Shown = MAAL;
            CompassTape.Invalidate();
            return;
        }

        // One timer is created lazily and reused; it restarts on later updates.
        if (_tapeTimer is null)
        {
            _tapeTimer = Dispatcher.CreateTimer();
            _tapeTimer.Interval = TimeSpan.FromMilliseconds(33);
            _tapeTimer.Tick += (_, _) =>
            {
                // Stops when either the shown or the target value has been cleared.
                if (_tape.Shown is not { } VIST || _tape.Target is not { } MAAL)
                {
                    _tapeTimer.Stop();
                    return;
                }

                // Den korteste vej hen, også gennem nord.
                double DIFF = ((MAAL - VIST + 540) % 360) - 180;
                // Example: shown 350, target 10: (10 - 350 + 540) % 360 - 180 = 20, so the next
                // tick shows 353. Within 0.05 degrees it snaps to the target and stops.
                if (Math.Abs(DIFF) < 0.05)
                {
                    _tape.Shown = MAAL;
                    _tapeTimer.Stop();
                }
                else
                {
                    _tape.Shown = VIST + (DIFF * 0.15);
                }

                CompassTape.Invalidate();
            };
        }

        if (!_tapeTimer.IsRunning)
        {
            _tapeTimer.Start();
        }
    }

    /// <summary>
    /// Nothing happens while the tab is inactive.
    /// </summary>
    private void OnStoreUpdated()
    {
        if (!IsActiveTab)
        {
            return;
        }

        UpdateCompassTape();

        string? baseUrl = _api.BaseUrl;
        // A new non-empty base URL loads the map app with the bearer token and resets the state
        // tied to the old page: reachability, split and measure, and shown tracks.
        if (!string.IsNullOrEmpty(baseUrl) && baseUrl != _loadedBaseUrl)
        {
            _loadedBaseUrl = baseUrl;
            _mapToldReachable = null;
            ResetSplitToggle();
            WaitingForApiPanel.IsVisible = false;
            Browser.Source = MapPageUrl.Build(baseUrl, "maps-app/index.html", null, _api.BearerTokenValue, true);
            _chartToken.PageLoaded();
            _shownTrackMmsis.Clear();
        }

        // Kortet genindlæses, når licensen bliver gyldig.
        bool LICENSGYLDIG = _store.License?.IsValid ?? false;
        // Reloads only on a change from false to valid, and only once a page has loaded.
        if (_licenseWasValid == false && LICENSGYLDIG && _loadedBaseUrl is not null)
        {
            Reload();
        }

        _licenseWasValid = LICENSGYLDIG;

        // The rest is called in sequence without awaiting, so each push starts on every store
        // update.
        PushDeviceReachableIfChanged();
        _chartToken.TickAsync(Browser, Reload);
        UpdateDataBar();
        PushPositionAsync();
        UpdateNavigationUi();

        CheckMapUiStateAsync();
        TjekKortetsTilstandAsync();
        PushWifiStateAsync();
        PushAisTargetsAsync();
        PushSafetyMarkersAsync();
        PushLaylinesAsync();
        UpdateLaylinesAvailability();
        PushNightModeAsync();
        PushLightAnimationAsync();
        PushAllDetailsAsync();

        // The laylines button is only restyled when LaylinesOn differs from the last value shown.
        if (_laylinesVist != LaylinesOn)
        {
            _laylinesVist = LaylinesOn;
            SetToggleActive(LaylinesToggleBorder, LaylinesToggleIcon, LaylinesOn);
        }

        StartSoundingsIfNeeded();
        FollowBoatSettingsChange();
        EnsureDepthGridAsync();
        RefreshWeatherChipsAsync();

        if (_routePlanEditing)
        {
            RefreshRoutePlanSummaryAsync();
        }
    }

    // Ruteplanen åbner med en menu: ny rute eller rutearkivet.
    private void OnRoutePlanToggleTapped(object? sender, TappedEventArgs e)
    {
        // A tap while the panel is open closes it instead of opening the menu.
        if (RoutePlanPanel.IsVisible)
        {
            CloseRoutePlanPanel();
            return;
        }

        ShowIconMenu(RoutePlanToggleBorder,
        [
            new IconMenuOption("➕", Strings.Get("MapPage_MenuOpretRute"), false, OpretNyRuteAsync, false),
            new IconMenuOption("📂", Strings.Get("MapPage_MenuRuteArkiv"), false, AabnRuteArkivAsync, false)
        ]);
    }

    /// <summary>
    /// Plans are loaded before editing starts; null starts a new route.
    /// </summary>
    private async Task OpretNyRuteAsync()
    {
        RoutePlanPanel.IsVisible = true;
        await LoadRoutePlansAsync();
        StartRoutePlanEditing(null);
        ShowActionStatus("MapPage_StatusRuteNy");
    }

    private async Task AabnRuteArkivAsync()
    {
        // På tlf vises arkivet som en egen side.
        if (IsPhone)
        {
            await ShowRoutePlansPageAsync();
            return;
        }

        RoutePlanPanel.IsVisible = true;
        ShowRoutePlanList();
        await LoadRoutePlansAsync();
        ShowActionStatus("MapPage_StatusRuteArkiv");
    }

    private async Task ShowRoutePlansPageAsync()
    {
        // GetRequiredService throws if the page is not registered. The four handlers send the
        // archive's requests back to this page.
        RoutePlansPage ARKIV = _services.GetRequiredService<RoutePlansPage>();
        ARKIV.ShowOnMapRequested += (_, rute) => VisRuteFraArkiv(rute);
        ARKIV.EditRequested += (_, rute) => RedigerRuteFraArkiv(rute);
        ARKIV.DetailsRequested += (_, rute) => VisRuteDetaljerFraArkiv(rute);
        ARKIV.NewRouteRequested += (_, _) => OpretNyRuteAsync();

        NavigationPage RAMMED = new(ARKIV);
        NavigationPage.SetHasNavigationBar(ARKIV, false);
        // Wrapped in a NavigationPage with its bar hidden, then pushed modally without animation.
        await Navigation.PushModalAsync(RAMMED, false);
    }

    private async void VisRuteFraArkiv(PlannedRoute route)
    {
        // _routePlans is replaced by the list from HoldRuteIListen before the route is drawn,
        // fitted and listed.
        _routePlans = await HoldRuteIListen(route);
        _shownRoutePlanId = route.Id;
        await ShowRoutePlanOnMapAsync(route.Waypoints);
        await CallMapAsync("fitRoutePlan();");
        BuildRoutePlanRows();
    }

    private async void RedigerRuteFraArkiv(PlannedRoute route)
    {
        _routePlans = await HoldRuteIListen(route);
        RoutePlanPanel.IsVisible = true;
        StartRoutePlanEditing(route);
    }
}
