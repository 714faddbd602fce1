/*
 * Runs the AIS vessel detail panel on the map page: it opens it from a link or a map selection,
 * fills it, toggles following, loads the vessel's reported track and, on non-phone devices, a list
 * of passages. Map work goes through Browser.EvaluateJavaScriptAsync calls into
 * window.SeltabexMap, and script failures are caught and treated as "no" or ignored. _openAisMmsi
 * marks the open vessel, while _aisHistoryMmsi and _widePassagesMmsi record which vessel a load
 * belongs to. Each is re-checked after an await, so results for a vessel that was replaced or
 * closed meanwhile are dropped. Drawing is centralised in PushAisTrackAsync, which draws either a
 * chosen passage (_shownPassagePoints) or the ordered history around _trackAnchor.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Timers;
using System.Web;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Platform;

namespace Seltabex.Display.Views;

public partial class MapPage : ContentView
{
    private async Task OpenAisTargetFromLinkAsync(string url)
    {
        // Relative or malformed URLs are ignored.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        var query = ParseQueryString(uri.Query);
        // uint.TryParse rejects negative, fractional or too large values, so "mmsi=-5" or a
        // missing mmsi parameter end here without opening anything.
        if (!query.TryGetValue("mmsi", out var rawMmsi) || !uint.TryParse(rawMmsi, out var mmsi)) return;

        // Only vessels already in the store can be opened; an unknown MMSI returns silently.
        var target = _store.AisTargets.FirstOrDefault(t => t.Mmsi == mmsi);
        if (target is null) return;
        // ShowAisDetail touches views, so it is marshalled to the main thread.
        await MainThread.InvokeOnMainThreadAsync(() => ShowAisDetail(target));
    }

    private void RefreshOpenAisDetail()
        {
            // Re-fills the panel with the store's current data for the same vessel; a hidden
            // panel, no open vessel, or a vessel that has left the store leaves the panel as it
            // is.
            if (!AisDetailPanel.IsVisible || _openAisMmsi is not uint mmsi) return;
            var target = _store.AisTargets.FirstOrDefault(t => t.Mmsi == mmsi);
            if (target is null) return;
            FillAisDetail(target);
            RefreshFollowButtonAsync(mmsi);
        }

        private void ShowAisDetail(AisTarget target)
        {
            // _openAisMmsi is set before the async loads start, because they compare against it
            // after their awaits to discard stale results.
            _openAisMmsi = target.Mmsi;
            _openAisFraArkiv = null;
            FillAisDetail(target);
            AisFollowButton.IsVisible = true;
            ResetSheet(AisDetailPanel);
            AisDetailPanel.IsVisible = true;
            // The async calls below are started without being awaited, so the panel shows at once
            // while the map reveal, history and follow state arrive independently.
            LaegPanelerneUdIgen();
            UpdateOverlayEffectsAsync();
            SetSelectedAisTargetAsync(target.Mmsi);
            RevealAisTargetAsync(target.Latitude, target.Longitude);
            // The uint MMSI widens to long here, which is the type _aisHistoryMmsi and
            // _shownTrackMmsis use.
            LoadAisHistoryAsync(target.Mmsi);
            RefreshFollowButtonAsync(target.Mmsi);
        }

        private void VisMmsi(uint mmsi)
        {
            var seltabex = SeltabexMmsi.ErSeltabex(mmsi);
            // MARPA is tested before RADAR, and only numbers that are neither get the Seltabex or
            // plain MMSI caption.
            AisMmsiCaption.Text = SeltabexMmsi.ErMarpa(mmsi)
                ? "MARPA"
                : SeltabexMmsi.ErRadar(mmsi)
                    ? "RADAR"
                    : Strings.Get(seltabex ? "MapPage_AYLOBAAD" : "MapPage_MMSI");
            AisMmsiLabel.Text = SeltabexMmsi.Vis(mmsi);
        }

        /// <summary>Rent, aldrig et tomt felt; rene betnumre vises menneskevenligt.</summary>
        private static string UdenNavn(uint mmsi, string ord = "SKIB")
            => SeltabexMmsi.ErSeltabex(mmsi) || SeltabexMmsi.ErRadar(mmsi) ? SeltabexMmsi.Vis(mmsi) : $"{ord} {mmsi}";

        /// <summary>
        /// async void because it is an event handler. The script returns the new follow state after
        /// toggling, and if the call throws the button is left unchanged.
        /// </summary>
        private async void OnAisFollowTapped(object? sender, TappedEventArgs e)
        {
            if (_openAisMmsi is not uint mmsi) return;

            string? result;
            try
            {
                result = await Browser.EvaluateJavaScriptAsync(
                    $"window.SeltabexMap && window.SeltabexMap.toggleFollowedAisTarget ? window.SeltabexMap.toggleFollowedAisTarget({mmsi}) : false");
            }
            catch
            {
                return;
            }
            // Only the exact string "true" counts as following; a missing map function evaluates
            // to false.
            SetFollowButton(result == "true");
        }

        private async Task<bool> IsFollowingAisAsync(uint mmsi)
        {
            try
            {
                var result = await Browser.EvaluateJavaScriptAsync(
                    $"window.SeltabexMap && window.SeltabexMap.isFollowingAis ? window.SeltabexMap.isFollowingAis({mmsi}) : false");
                // Any other result, including null, means not following.
                return result == "true";
            }
            catch
            {
                return false;
            }
        }

        private async Task RefreshFollowButtonAsync(uint mmsi)
        {
            // Reads the state from the map rather than tracking it locally, so the button matches
            // whatever the map is actually following.
            var following = await IsFollowingAisAsync(mmsi);
            SetFollowButton(following);
        }

        private void SetFollowButton(bool following)
        {
            // Following uses a filled blue button with white text; not following uses blue text on
            // a pale or dark background chosen from the theme at the time of the call.
            AisFollowLabel.Text = following ? "Følger — tryk for at stoppe" : "Følg båd";
            AisFollowLabel.TextColor = following ? Colors.White : Color.FromArgb("#3D7DD6");
            AisFollowButton.BackgroundColor = following
                ? Color.FromArgb("#3D7DD6")
                : Application.Current?.RequestedTheme == AppTheme.Dark
                    ? Color.FromArgb("#12243A")
                    : Color.FromArgb("#E8F0FA");
        }

        private async Task KeepOrClearTrackAsync(uint? mmsi)
        {
            // Clears only the page's track state. It completes synchronously, and the mmsi
            // argument is not read.
            _shownPassagePoints = null;
            _aisHistoryMmsi = null;
            _aisHistory = null;
            _aisTrackShown = false;
            await Task.CompletedTask;
        }

        private void OnAisDetailCloseTapped(object? sender, TappedEventArgs e)
        {
            CloseAisDetail();
        }

        private void CloseAisDetail()
        {
            // The MMSI is captured before _openAisMmsi is cleared and handed to
            // KeepOrClearTrackAsync.
            var mmsi = _openAisMmsi;
            AisDetailPanel.IsVisible = false;
            // Clearing _openAisMmsi makes pending passage loads drop their results.
            // KeepOrClearTrackAsync nulls _aisHistoryMmsi, which does the same for a pending
            // history load.
            _openAisMmsi = null;
            KeepOrClearTrackAsync(mmsi);
            UpdateOverlayEffectsAsync();
            SetSelectedAisTargetAsync(null);
            ResetMapPaddingAsync();
        }

        private async Task LoadAisHistoryAsync(long mmsi)
        {
            // Records the vessel this load belongs to and wipes the previous vessel's rows,
            // selection, anchor and passage so nothing from it can be highlighted or drawn.
            _aisHistoryMmsi = mmsi;
            _aisHistory = null;
            _aisHistoryRows.Clear();
            _selectedTrackPoint = null;
            _trackAnchor = null;
            _shownPassagePoints = null;

            AisTabBar.IsVisible = false;
            AisPassagesCard.IsVisible = false;
            // A fresh vessel starts with no user tab choice, so the passages tab may be chosen
            // automatically once passages arrive.
            _aisFaneValgtAfBruger = false;
            // On non-phones the passage list loads concurrently; its task is discarded and it
            // reports through its own status label.
            if (TureIPanel) _ = LoadWideAisDetailsAsync((uint)mmsi);
            // If this vessel's track is still drawn on the map from an earlier visit, the toggle
            // starts in its "hide" state.
            _aisTrackShown = _shownTrackMmsis.Contains(mmsi);
            if (!AisTabBar.IsVisible) AisHistoryCard.IsVisible = true;
            AisHistoryList.Clear();
            AisTrackToggle.IsVisible = false;
            AisMoreButton.IsVisible = false;
            AisTrackToggleLabel.Text = Strings.Get(_aisTrackShown ? "MapPage_SKJULSPOR" : "MapPage_VISSPOR");
            AisHistoryStatusLabel.Text = Strings.Get("Map_HistoryLoading");
            AisHistoryStatusLabel.IsVisible = true;

            AisTrackResponse? response;
            try
            {
                // A failed request is treated like no response and ends in the "none" message
                // below.
                response = await _api.GetAisTrackAsync(mmsi);
            }
            catch
            {
                response = null;
            }
            // Another vessel was opened, or the panel was closed, while waiting, so this response
            // is dropped.
            if (_aisHistoryMmsi != mmsi) return;

            _aisHistory = response;
            // Fleet points are preferred; own points are used only when the fleet list is empty.
            var punkter = PreferredTrackPoints(response);
            if (punkter.Count == 0)
            {
                AisHistoryStatusLabel.Text = Strings.Get("Map_HistoryNone");
                return;
            }

            // The status label is reused: it stays visible with the "own only" text only when a
            // response exists but reports no fleet data.
            AisHistoryStatusLabel.IsVisible = response is not null && !response.FleetAvailable;
            AisHistoryStatusLabel.Text = Strings.Get("Map_HistoryOwnOnly");
            AisTrackToggle.IsVisible = true;
            // The "more" button is offered only on small screens.
            AisMoreButton.IsVisible = !IsLargeScreen;

            // At most AisHistoryMaxRows rows are built, but the full list stays in _aisHistory for
            // drawing.
            foreach (var point in punkter.Take(AisHistoryMaxRows))
            {
                // When the chosen list is OwnPoints every row is marked own; otherwise each point
                // is judged by the reporting boat's name.
                var own = ReferenceEquals(punkter, response?.OwnPoints) || IsOwnBoat(point.ReportedByBoatName);
                var row = BuildHistoryRow(point, own);
                _aisHistoryRows.Add((point, row));
                AisHistoryList.Add(row);
            }
        }
        // ---------- Udvidet visning (bred) ----------

        private async Task LoadWideAisDetailsAsync(uint mmsi)
        {
            // Ties this load to the vessel and clears the previous vessel's passages before
            // anything is awaited.
            _widePassagesMmsi = mmsi;
            _wideTure = [];
            _widePassageRows.Clear();
            AisPassagesHost.Clear();

            // Stamdata her + gennem søgningen, så også et skib der kun *passerer* hentes op rent.
            var skib = SkibFraPanel(mmsi);
            // Local vessel data is shown at once on large screens and may be refined after the
            // search below.
            if (IsLargeScreen) VisWideStamdata(skib);
            AisPassagesCard.IsVisible = IsLargeScreen;
            AisPassagesStatusLabel.Text = Strings.Get("Map_HistoryLoading");
            AisPassagesStatusLabel.IsVisible = true;

            // Stamdata og ture hentes uafhængigt og med søgningen efter mmsi.
            var stamdataTask = Task.Run(async () =>
            {
                // The search runs on the thread pool in parallel with the passage fetch; a failure
                // yields null instead of throwing.
                try { return await _api.SearchAisVesselsAsync(mmsi.ToString(CultureInfo.InvariantCulture)); }
                catch { return null; }
            });
            var ture = await AisVesselDetailPage.HentTureAsync(_api, mmsi);
            var stamdata = await stamdataTask;
            // Both the load's own vessel and the open panel must still match, otherwise another
            // vessel or a closed panel makes these results stale.
            if (_widePassagesMmsi != mmsi || _openAisMmsi != mmsi) return;

            // The facts are redrawn only when FletStamdata returns true after merging the search
            // result into skib.
            if (IsLargeScreen && AisVesselDetailPage.FletStamdata(skib, stamdata)) VisWideStamdata(skib);

            // A null list and an empty list get different messages: could not fetch versus no
            // voyages.
            if (ture is null)
            {
                AisPassagesStatusLabel.Text = Strings.Get("AisDetail_KunneIkkeHenteSpor");
                return;
            }
            if (ture.Count == 0)
            {
                AisPassagesStatusLabel.Text = Strings.Get("AisDetail_IngenSejladser");
                return;
            }
            AisPassagesStatusLabel.Text = Strings.Get("AisDetail_TrykForAtSePaaKortet");
            _wideTure = ture;
            for (var i = 0; i < ture.Count; i++)
            {
                // Copies the index into a fresh local per iteration so each row's closure opens
                // its own passage; the shared for variable would end at ture.Count for every
                // closure.
                var samling = i;
                var ren = AisVesselDetailPage.BuildPassageRow(ture[i], () => ShowWidePassageAsync(samling));
                _widePassageRows.Add(ren);
                AisPassagesHost.Add(ren);
            }
            AisTabBar.IsVisible = true;
            // Switches to the passages tab unless the user picked a tab while loading.
            if (!_aisFaneValgtAfBruger) VaelgAisFane(true);
        }

        /// <summary>
        /// Passages are shown inside the panel on every device that is not a phone.
        /// </summary>
        private static bool TureIPanel => !IsPhone;

        private void OnAisTabTureTapped(object? sender, TappedEventArgs e)
        {
            // Records the user's choice so a passage load that finishes later does not switch
            // tabs.
            _aisFaneValgtAfBruger = true;
            VaelgAisFane(true);
        }

        private void OnAisTabMaalingerTapped(object? sender, TappedEventArgs e)
        {
            _aisFaneValgtAfBruger = true;
            VaelgAisFane(false);
        }

        private void VaelgAisFane(bool ture)
        {
            // true shows passages, false shows measurements; the two cards are never both visible
            // from here.
            AisPassagesCard.IsVisible = ture;
            AisHistoryCard.IsVisible = !ture;
            var accent = Color.FromArgb("#C8A96E");
            foreach (var (fane, etiket, valgt) in new[] { (AisTabTure, AisTabTureLabel, ture), (AisTabMaalinger, AisTabMaalingerLabel, !ture) })
            {
                // The selected tab gets the accent fill and border. The other tab's colors are
                // theme-bound through SetAppThemeColor, so they follow later theme switches.
                fane.Stroke = new SolidColorBrush(valgt ? accent : Color.FromArgb("#3A4560"));
                if (valgt)
                {
                    fane.BackgroundColor = accent;
                    etiket.TextColor = Color.FromArgb("#0F1A2E");
                }
                else
                {
                    // Den faste mørketone lyste som et knaldblåt håndtag i lyst tema.
                    fane.SetAppThemeColor(VisualElement.BackgroundColorProperty,
                        Color.FromArgb("#EEF1F6"), Color.FromArgb("#151826"));
                    etiket.SetAppThemeColor(Label.TextColorProperty,
                        Color.FromArgb("#3A4558"), Color.FromArgb("#C8D0DE"));
                }
            }
        }

        private void VisWideStamdata(AisHistoryVessel skib)
        {
            // Each card is hidden when the fill helper added no children to its host.
            AisSeenHost.Clear();
            AisVesselDetailPage.FyldSet(AisSeenHost, skib);
            AisSeenCard.IsVisible = AisSeenHost.Count > 0;
            AisFactsHost.Clear();
            AisVesselDetailPage.FyldMaal(AisFactsHost, skib);
            AisFactsCard.IsVisible = AisFactsHost.Count > 0;
        }

        /// <summary>Ét pas vises i kortet: sporet skiftes ud og zoomer ind (som kortvalget).</summary>
        private async Task ShowWidePassageAsync(int nummer)
        {
            // Guards against no loaded vessel and an out-of-range index, e.g. a row tapped after
            // _wideTure was replaced.
            if (_widePassagesMmsi is not uint mmsi || nummer < 0 || nummer >= _wideTure.Count) return;
            var pas = _wideTure[nummer];
            var punkter = await AisVesselDetailPage.HentTurpunkterAsync(_api, mmsi, pas, default);
            // Drops the points if the passages or panel moved to another vessel during the fetch.
            if (_widePassagesMmsi != mmsi || _openAisMmsi != mmsi) return;

            if (punkter.Count == 0)
            {
                AisPassagesStatusLabel.Text = Strings.Get("AisDetail_KunneIkkeHenteSpor");
                return;
            }
            // Sorted oldest first. While set, this list replaces the history in
            // PushAisTrackAsync's drawing.
            _shownPassagePoints = punkter.OrderBy(p => p.ObservedUtc).ToList();
            // A passage and a single history point are not highlighted together, so the history
            // row selection is cleared.
            MarkSelectedTrackRow(null);
            MarkSelectedPassageRow(_widePassageRows[nummer]);
            _aisTrackShown = true;
            AisTrackToggle.IsVisible = true;
            AisTrackToggleLabel.Text = Strings.Get("MapPage_SKJULSPOR");
            // Landscape is taken as width at least height.
            if (Width >= Height)
            {
                // Kun i liggende flyttes kortet til midten af passet før sporet tegnes.
                var centrum = _shownPassagePoints[_shownPassagePoints.Count / 2];
                // centrum is the middle point by index, e.g. index 4 of 9 points. The map is
                // revealed there, then drawing waits 650 ms.
                await RevealAisTargetAsync(centrum.Latitude, centrum.Longitude);
                await Task.Delay(650);
            }
            await PushAisTrackAsync();
        }

        private void MarkSelectedPassageRow(Border? valgt)
        {
            // Marks the row equal to valgt and unmarks all others; null clears every row.
            foreach (var row in _widePassageRows)
                AisVesselDetailPage.MarkerTur(row, row == valgt);
        }

        // ---------------------------------------------------------------

        private static List<AisTrackPoint> PreferredTrackPoints(AisTrackResponse? response)
        {
            // No response gives an empty list, which LoadAisHistoryAsync shows as "no history".
            if (response is null) return [];
            return response.FleetPoints.Count > 0 ? response.FleetPoints : response.OwnPoints;
        }

        private View BuildHistoryRow(AisTrackPoint point, bool own)
        {
            var time = new Label
            {
                Text = point.ObservedUtc.ToLocalTime().ToString(DatoOgKlokken),
                FontSize = 14
            };
            time.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));

            // Speed uses one decimal in the current culture and heading uses three digits, e.g.
            // 7.4 becomes "007°". Course over ground is preferred and true heading is the
            // fallback.
            var sog = point.SpeedOverGroundKnots is { } s ? $"{s:0.0} kn" : "--,- kn";
            var heading = (point.CourseOverGroundDegrees ?? point.TrueHeadingDegrees) is { } h ? $"{h:000}°" : "---°";
            var detail = $"{sog} · {heading} · {Strings.Get(own ? "Map_OwnVhf" : "Map_SeltabexOnline")}";
            var meta = new Label { Text = detail, FontSize = 12 };
            meta.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#5A6577"), Color.FromArgb("#93A0B5"));

            var row = new VerticalStackLayout { Spacing = 1, Padding = new Thickness(8, 7), Children = { time, meta } };
            // Tapping a row selects its point on the map; the command discards the returned task.
            row.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => SelectTrackPointAsync(point)) });
            return row;
        }

        private async Task SelectTrackPointAsync(AisTrackPoint point)
        {
            // Nothing to select before the history has loaded.
            if (_aisHistory is null) return;
            // A shown passage is dropped first, and the track is redrawn from history if it is
            // visible.
            if (_shownPassagePoints is not null)
            {
                _shownPassagePoints = null;
                MarkSelectedPassageRow(null);
                if (_aisTrackShown) await PushAisTrackAsync();
            }
            // If the track was hidden it is turned on and drawn, and the pan below is then
            // suppressed.
            var justTurnedOn = !_aisTrackShown;
            if (justTurnedOn)
            {
                _aisTrackShown = true;
                AisTrackToggleLabel.Text = Strings.Get("MapPage_SKJULSPOR");
                await PushAisTrackAsync();
            }

            // Points are compared by reference because rows keep the same objects held in
            // _aisHistory. A point outside the current passage becomes the new anchor, and the
            // track is redrawn around it.
            if (!OrderedTrackPoints().Any(p => ReferenceEquals(p, point)))
            {
                _trackAnchor = point;
                await PushAisTrackAsync();
            }
            var index = OrderedTrackPoints().FindIndex(p => ReferenceEquals(p, point));
            if (index < 0) return;

            // The index refers to the drawn ordered list, so the map must have received that same
            // list first.
            var highlighted = await HighlightTrackPointOnMapAsync(index, allowPan: !justTurnedOn);
            // The row is marked only when the map confirms the highlight.
            if (!highlighted) return;
            MarkSelectedTrackRow(point);
        }

        private async Task<bool> HighlightTrackPointOnMapAsync(int index, bool allowPan)
        {
            if (_loadedBaseUrl is null) return false;
            try
            {
                var result = await Browser.EvaluateJavaScriptAsync(
                    $"window.SeltabexMap ? window.SeltabexMap.highlightAisTrackPoint({index}, {(allowPan ? 1 : 0)}) : 0");
                // The result may arrive JSON-quoted, so quotes are trimmed; only "1" counts, and a
                // missing map object returns 0.
                return result?.Trim('"') == "1";
            }
            catch
            {
                return false;
            }
        }

        private void MarkSelectedTrackRow(AisTrackPoint? point)
        {
            _selectedTrackPoint = point;
            // The highlight color is fixed from the current theme and does not follow later theme
            // changes.
            var dark = Application.Current?.RequestedTheme == AppTheme.Dark;
            foreach (var (pointRow, row) in _aisHistoryRows)
                row.BackgroundColor = pointRow == point
                    ? Color.FromArgb(dark ? "#4A1F1B" : "#FFE0DC")
                    : Colors.Transparent;
        }

        /// <summary>
        /// Sorts the preferred points oldest first and lets AisPassages.PassageFor pick the run to
        /// draw from the anchor.
        /// </summary>
        private List<AisTrackPoint> OrderedTrackPoints()
            => PassageFor(PreferredTrackPoints(_aisHistory).OrderBy(p => p.ObservedUtc).ToList(), _trackAnchor);

        private static List<AisTrackPoint> PassageFor(List<AisTrackPoint> aeldstFoerst, AisTrackPoint? anker)
            => AisPassages.PassageFor(aeldstFoerst, anker);

        private void OnAisTrackToggleTapped(object? sender, TappedEventArgs e)
        {
            // Does nothing when there is neither history nor a passage to draw.
            if (_aisHistory is null && _shownPassagePoints is null) return;
            _aisTrackShown = !_aisTrackShown;
            AisTrackToggleLabel.Text = Strings.Get(_aisTrackShown ? "MapPage_SKJULSPOR" : "MapPage_VISSPOR");
            // Hiding also clears the selected point and chosen passage, so showing again draws the
            // history track.
            if (!_aisTrackShown)
            {
                MarkSelectedTrackRow(null);
                _shownPassagePoints = null;
                MarkSelectedPassageRow(null);
            }
            _ = PushAisTrackAsync();
        }

        private async Task PushAisTrackAsync()
        {
            if (_loadedBaseUrl is null) return;
            try
            {
                // No history vessel, e.g. after closing, means nothing to draw or hide.
                if (_aisHistoryMmsi is not long mmsi) return;
                if (!_aisTrackShown)
                {
                    // Removing the MMSI stops a later reopen of this vessel from starting in the
                    // "hide" state.
                    _shownTrackMmsis.Remove(mmsi);
                    await Browser.EvaluateJavaScriptAsync($"window.SeltabexMap && window.SeltabexMap.hideAisTrack('{mmsi}');");
                    return;
                }
                _shownTrackMmsis.Add(mmsi);
                // Only latitude and longitude are sent. JsonSerializer writes numbers with a dot
                // decimal, e.g. [{"lat":55.1,"lon":10.2}], so the script parses them on any device
                // culture.
                var points = (_shownPassagePoints ?? OrderedTrackPoints()).Select(p => new { lat = p.Latitude, lon = p.Longitude }).ToList();
                var json = JsonSerializer.Serialize(points);
                await Browser.EvaluateJavaScriptAsync(
                    $"window.SeltabexMap && window.SeltabexMap.showAisTrack({json}, null, '{mmsi}');");
            }
            catch
            {
            }
        }

        private async Task RevealAisTargetAsync(double latitude, double longitude)
        {
            if (_loadedBaseUrl is null) return;
            // Invariant culture keeps the decimal point a dot inside the script text.
            var lat = latitude.ToString(CultureInfo.InvariantCulture);
            var lon = longitude.ToString(CultureInfo.InvariantCulture);
            // Nederst i stående, i bredden i liggende — hver rand kun for sin egen position.
            var landskab = Width >= Height;
            // Portrait passes the panel height as bottom padding and 0 as right; landscape passes
            // 0 and PanelRightInset.
            var b = (landskab ? 0 : PortraitPanelHeight).ToString(CultureInfo.InvariantCulture);
            var h = (landskab ? PanelRightInset : 0).ToString(CultureInfo.InvariantCulture);
            try
            {
                await Browser.EvaluateJavaScriptAsync(
                    $"window.SeltabexMap && window.SeltabexMap.revealAisTarget({lat}, {lon}, {b}, {h});");
            }
            catch
            {
            }
        }

        private async Task ResetMapPaddingAsync()
        {
            if (_loadedBaseUrl is null) return;
            try
            {
                // Undoes the padding set by revealAisTarget once the panel closes; failures are
                // ignored.
                await Browser.EvaluateJavaScriptAsync("window.SeltabexMap && window.SeltabexMap.resetMapPadding();");
            }
            catch
            {
            }
        }
}
