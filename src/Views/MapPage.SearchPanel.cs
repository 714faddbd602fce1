/*
 * This is the map page's search panel. Each text change empties the result list, cancels pending
 * background searches and refills the list from four sources. Local AIS targets and the loaded
 * marina list are searched at once, while place search and AIS history search run through the API
 * after a delay and add their rows later on the main thread. Three pieces of state tie these
 * together: `_shownVesselMmsis` keeps a vessel from showing twice, `_placeInsertIndex` tells place
 * rows where to go, and the cancellation sources let a newer query or closing the panel throw away
 * late replies. A separate coordinate entry turns free-form text into degrees and then either
 * hands the point to `TagSomDestination` or moves the map through JavaScript.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

public partial class MapPage : ContentView
{
    // Viser "Seneste søgninger" når banneret åbnes uden søgning.
    private bool ShowRecentSearches()
    {
        var historik = LaesSeneste();
        // The list is cleared before the empty check, so a `false` return leaves nothing stale
        // behind and the caller can hide the scroll view.
        MarinaSearchResults.Clear();
        if (historik.Count == 0) return false;

        var overskrift = new Microsoft.Maui.Controls.Label
        {
            Text = Strings.Get("Map_RecentSearches"),
            FontSize = 13,
            Margin = new Microsoft.Maui.Thickness(2, 0, 0, 4),
        };
        overskrift.SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty,
            Microsoft.Maui.Graphics.Color.FromArgb("#5A6472"),
            Microsoft.Maui.Graphics.Color.FromArgb("#93A8C7"));
        MarinaSearchResults.Add(overskrift);

        foreach (var gammel in historik)
        {
            var label = new Microsoft.Maui.Controls.Label
            {
                Text = gammel,
                FontSize = 16,
                LineBreakMode = Microsoft.Maui.LineBreakMode.TailTruncation,
                VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
            };
            label.SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty,
                Microsoft.Maui.Graphics.Color.FromArgb("#1B2233"), Microsoft.Maui.Graphics.Color.FromArgb("#F0F2F7"));
            var indhold = MedIkon(MapIcons.Ur, label);

            var raekke = new Microsoft.Maui.Controls.Border
            {
                Content = indhold,
                Padding = new Microsoft.Maui.Thickness(10, 10),
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            };
            raekke.SetAppThemeColor(
                Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty,
                Microsoft.Maui.Graphics.Color.FromArgb("#F2F4F8"), Microsoft.Maui.Graphics.Color.FromArgb("#161B33"));
            var query = gammel;
            var tap = new Microsoft.Maui.Controls.TapGestureRecognizer();
            // A tap only puts the old query into the entry with the cursor at its end. The
            // resulting text change runs the normal search through `OnMarinaSearchTextChanged`.
            tap.Tapped += (_, _) => {
                MarinaSearchEntry.Text = query;
                MarinaSearchEntry.CursorPosition = query.Length;
            };
            raekke.GestureRecognizers.Add(tap);
            MarinaSearchResults.Add(raekke);
        }

        // Clears any help or "no results" text so it does not show together with the history list.
        SetSearchStatus(null);
        MarinaSearchResultsScroll.IsVisible = true;
        return true;
    }

    private void OnSearchDismissTapped(object? sender, Microsoft.Maui.Controls.TappedEventArgs e)
    {
        CloseMarinaSearch();
    }

    // Et swipe uden for søgepanelet lukker også søgningen, så snart gesten starter.
    private void OnSearchDismissPanned(object? sender, Microsoft.Maui.Controls.PanUpdatedEventArgs e)
    {
        // Reacting only to the Started phase means one swipe closes the panel once, not on every
        // update. Pans that arrive while the panel is already hidden are ignored.
        if (e.StatusType != Microsoft.Maui.GestureStatus.Started || !MarinaSearchPanel.IsVisible) { return; }
        CloseMarinaSearch();
    }

    private void CloseMarinaSearch()
    {
        // The keyboard is hidden only when it is showing, and that call is not awaited.
        if (MarinaSearchEntry.IsSoftInputShowing())
            MarinaSearchEntry.HideSoftInputAsync(CancellationToken.None);
        MarinaSearchEntry.Unfocus();
        MarinaSearchPanel.IsVisible = false;
        SearchDismissLayer.IsVisible = false;
        MarinaSearchEntry.Text = "";
        MarinaSearchResults.Clear();
        MarinaSearchResultsScroll.IsVisible = false;
        MarinaSearchStatusLabel.IsVisible = false;
        CoordinateStatusLabel.IsVisible = false;
        // Cancelling the pending place search stops a late API reply from inserting rows into the
        // closed panel.
        _placeSearchCts?.Cancel();
        _autoRouteStart = null;
        // Skift tilbage til den almindelige søge-prompt næste gang menuen åbnes
        MarinaSearchEntry.Placeholder = Strings.Get("MapPage_SoegEfterHavnBySkibEllerMMSI");
    }

    private void SetSearchStatus(string? message)
    {
        // Both null and "" clear the text and hide the label.
        MarinaSearchStatusLabel.Text = message ?? "";
        MarinaSearchStatusLabel.IsVisible = !string.IsNullOrEmpty(message);
    }

    private void OnMarinaSearchTextChanged(object? sender, Microsoft.Maui.Controls.TextChangedEventArgs e)
    {
        // The query is trimmed here, so " havn " and "havn" search the same way. It is null when
        // the new text is null.
        var query = e.NewTextValue?.Trim();
        // Every change starts from an empty list and cancels both pending API searches, so only
        // results for the latest text can be inserted.
        MarinaSearchResults.Clear();
        _shownVesselMmsis.Clear();
        _placeSearchCts?.Cancel();
        _historySearchCts?.Cancel();

        if (string.IsNullOrWhiteSpace(query))
        {
            // Tomt felt = overskriften "Seneste søgninger" + listen, ellers en hjælpetekst.
            if (!ShowRecentSearches())
            {
                MarinaSearchResultsScroll.IsVisible = false;
                SetSearchStatus(Strings.Get("Map_TypeToSearch"));
            }
            return;
        }

        // Havnelisten er ikke indlæst endnu: søg kun efter steder.
        if (_searchMarinas == null)
        {
            MarinaSearchResultsScroll.IsVisible = false;
            if (!string.IsNullOrWhiteSpace(query))
            {
                _placeInsertIndex = 0;
                SchedulePlaceSearch(query);
            }
            return;
        }

        if (string.IsNullOrWhiteSpace(query))
        {
            MarinaSearchResultsScroll.IsVisible = false;
            SetSearchStatus(Strings.Get("Map_TypeToSearch"));
            return;
        }

        // History rows are added on the main thread after the debounce. This handler also runs on
        // the main thread, so `_shownVesselMmsis` is always filled below before any history row is
        // checked against it.
        ScheduleHistorySearch(query);

        // A target matches on its raw MMSI digits, on the form produced by `SeltabexMmsi.Vis`, or
        // on its ship name, all case-insensitive. Results are sorted by name, falling back to the
        // MMSI text, and capped at `MarinaSearchMaxResults`. For example, "219" matches MMSI
        // 219000123.
        var vesselHits = _store.AisTargets
            .Where(t => t.Mmsi.ToString().Contains(query, StringComparison.OrdinalIgnoreCase)
                        || SeltabexMmsi.Vis(t.Mmsi).Contains(query, StringComparison.OrdinalIgnoreCase)
                        || (t.ShipName?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))
            .OrderBy(t => t.ShipName ?? t.Mmsi.ToString())
            .Take(MarinaSearchMaxResults)
            .ToList();
        // Place rows go directly after the local vessel rows and before the marina rows.
        _placeInsertIndex = vesselHits.Count;
        SchedulePlaceSearch(query);

        var hits = _searchMarinas
            .Where(m => m.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                        || (m.City?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))
            .OrderBy(m => m.Name)
            .Take(MarinaSearchMaxResults)
            .ToList();

        // "No results" can show while the place and history searches are still pending. If either
        // finds hits, it clears the status and shows the list again.
        if (vesselHits.Count == 0 && hits.Count == 0)
        {
            MarinaSearchResultsScroll.IsVisible = false;
            SetSearchStatus(Strings.Get("Map_NoResults"));
            return;
        }

        SetSearchStatus(null);
        foreach (var v in vesselHits)
            _shownVesselMmsis.Add(v.Mmsi);
        foreach (var v in vesselHits)
            MarinaSearchResults.Add(BuildVesselResultRow(v));
        foreach (var m in hits)
            MarinaSearchResults.Add(BuildSearchResultRow(m));
        MarinaSearchResultsScroll.IsVisible = true;
    }

    // Stedsøgning via API'en. Debounce + aflysning sørger for, at forældede svar ikke indsættes.
    private void SchedulePlaceSearch(string query)
    {
        // Cancelling the previous source makes its pending 250 ms delay throw. The catch below
        // swallows that, so rapid typing sends only the last query.
        _placeSearchCts?.Cancel();
        _placeSearchCts = new CancellationTokenSource();
        var ct = _placeSearchCts.Token;
        // The position is captured when the search is scheduled and is sent as an optional bias.
        // If the position is unknown, both coordinates are null.
        var pos = _store.Position;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(250, ct);
                var hits = await _api.SearchPlacesAsync(query, pos?.LatitudeDegrees,
                    pos?.LongitudeDegrees, ct);
                // A null or empty reply leaves the list untouched.
                if (ct.IsCancellationRequested || hits == null || hits.Count == 0) return;
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // This check runs again on the main thread because the query may have changed
                    // after the API call returned. Both the token and the current entry text must
                    // still match.
                    if (ct.IsCancellationRequested || MarinaSearchEntry.Text?.Trim() != query) return;
                    // Stederne indsættes efter skibsresultaterne
                    var i = Math.Min(_placeInsertIndex, MarinaSearchResults.Count);
                    foreach (var sted in hits) MarinaSearchResults.Insert(i++, BuildPlaceResultRow(sted));
                    SetSearchStatus(null);
                    MarinaSearchResultsScroll.IsVisible = true;
                });
            }
            catch (OperationCanceledException) { }
        }, ct);
    }

    private Microsoft.Maui.Controls.View BuildPlaceResultRow(PlaceHit hit)
    {
        var title = new Microsoft.Maui.Controls.Label
        {
            Text = hit.Name, FontSize = 16,
            LineBreakMode = Microsoft.Maui.LineBreakMode.TailTruncation,
        };
        title.SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty,
            Microsoft.Maui.Graphics.Color.FromArgb("#1B2233"), Microsoft.Maui.Graphics.Color.FromArgb("#F0F2F7"));
        // A lookup result that still starts with "Map_Place_" counts as untranslated and is left
        // out. Empty parts are skipped, so the detail line may contain only the postal code and
        // country.
        var type = Strings.Get("Map_Place_" + hit.Class);
        var detail = new Microsoft.Maui.Controls.Label
        {
            Text = string.Join(" · ",
                new[] { type.StartsWith("Map_Place_") ? "" : type, hit.PostalCode, LandNavn(hit.Country) }
                    .Where(t => t.Length > 0)),
            FontSize = 13,
            LineBreakMode = Microsoft.Maui.LineBreakMode.TailTruncation,
        };
        detail.SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty,
            Microsoft.Maui.Graphics.Color.FromArgb("#5A6472"), Microsoft.Maui.Graphics.Color.FromArgb("#93A8C7"));
        var text = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 2 };
        text.Add(title); text.Add(detail);
        var row = new Microsoft.Maui.Controls.Border
        {
            Content = MedIkon(hit.Class == "island" ? MapIcons.Oe : MapIcons.By, text),
            Padding = new Microsoft.Maui.Thickness(10, 8), StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
        };
        row.SetAppThemeColor(Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty,
            Microsoft.Maui.Graphics.Color.FromArgb("#F2F4F8"), Microsoft.Maui.Graphics.Color.FromArgb("#161B33"));
        var tap = new Microsoft.Maui.Controls.TapGestureRecognizer();
        tap.Tapped += (_, _) =>
        {
            // If `TagSomDestination` returns true, the tap ends there. Otherwise the search is
            // saved with `HuskSoegning`, the panel closes and the map focuses with a zoom that
            // depends on the place class.
            if (TagSomDestination(hit.Latitude, hit.Longitude, hit.Name, hit.Class != "island", hit.Class == "island")) return;
            HuskSoegning();
            CloseMarinaSearch();
            _ = FocusMapOnPlaceAsync(hit.Latitude, hit.Longitude, ZoomFor(hit.Class), hit.Name);
        };
        row.GestureRecognizers.Add(tap);
        return row;
    }

    private static string LandNavn(string? iso)
    {
        // `RegionInfo` turns an ISO code such as "DK" into a localized country name. An unknown
        // code throws `ArgumentException`, and then the raw code is shown instead.
        if (string.IsNullOrWhiteSpace(iso)) return "";
        try { return new RegionInfo(iso).DisplayName; }
        catch (ArgumentException) { return iso; }
    }

    // Fyldt ikon i en smal kolonne til venstre for tekstindholdet.
    private static Microsoft.Maui.Controls.View MedIkon(Geometry ikon, Microsoft.Maui.Controls.View indhold)
    {
        // The icon is scaled uniformly into a 20×20 box. It sits in an Auto-width column, and the
        // content takes the remaining Star column 12 units to its right.
        var sti = new Microsoft.Maui.Controls.Shapes.Path { Data = ikon, Aspect = Microsoft.Maui.Controls.Stretch.Uniform,
            WidthRequest = 20, HeightRequest = 20, VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Center };
        sti.SetAppThemeColor(Microsoft.Maui.Controls.Shapes.Shape.FillProperty,
            Microsoft.Maui.Graphics.Color.FromArgb("#5A6472"),
            Microsoft.Maui.Graphics.Color.FromArgb("#C8A96E"));
        var raekke = new Microsoft.Maui.Controls.Grid { ColumnSpacing = 12 };
        raekke.ColumnDefinitions.Add(new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Auto));
        raekke.ColumnDefinitions.Add(new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star));
        raekke.Add(sti, 0, 0);
        raekke.Add(indhold, 1, 0);
        return raekke;
    }

    /// <summary>
    /// Larger place types get a wider view. For example, a city opens at zoom 11, while any
    /// unlisted class uses 14, the same zoom used for typed coordinates.
    /// </summary>
    private static double ZoomFor(string placeClass) => placeClass switch
    {
        "city" => 11,
        "town" or "island" => 12,
        "village" or "suburb" => 13,
        _ => 14,
    };

    // Zoomer/centrerer kortet på et bestemt sted via JS. Funktionen findes først efter
    // kortets init, derfor prøves flere gange med en kort pause imellem.
    private async Task FocusMapOnPlaceAsync(double latitude, double longitude, double zoom, string label)
    {
        // Without a loaded map there is nothing to drive, so the call returns at once.
        if (_loadedBaseUrl == null) return;
        // Invariant formatting keeps '.' as the decimal separator. A culture that writes "55,29"
        // would split one number into two JavaScript arguments. The label is JSON-serialized so it
        // becomes a correctly escaped JS string literal.
        var inv = CultureInfo.InvariantCulture;
        var script =
            "(function(){ var m = window.SeltabexMap; if (!m || !m.focusOnPlace) return '0';" +
            $" m.focusOnPlace({latitude.ToString(inv)}, {longitude.ToString(inv)}," +
            $" {zoom.ToString(inv)}, {JsonSerializer.Serialize(label)}); return '1'; }})()";
        // The script returns '0' until `window.SeltabexMap.focusOnPlace` exists. The loop tries up
        // to 20 times with `FocusRetryDelay` between attempts and silently gives up after that.
        // The result may come back as 1 or as the quoted "1", so both count as success.
        for (var forsoeg = 0; forsoeg < 20; forsoeg++)
        {
            try
            {
                var svar = await Browser.EvaluateJavaScriptAsync(script);
                if (svar == "1" || svar == "\"1\"") break;
            }
            catch { }
            await Task.Delay(FocusRetryDelay);
        }
    }

    // Koordinater i nord/øst-felterne og tryk OK. Accepterer både DMS og decimalt.
    private void OnCoordinateGoTapped(object? sender, EventArgs e)
    {
        // Latitude is capped at 90 and made negative by S. Longitude is capped at 180 and made
        // negative by W or V. If either value fails to parse, a shared error is shown.
        var lat = ParseCoordinate(CoordinateNorthEntry.Text, 90, "S");
        var lon = ParseCoordinate(CoordinateEastEntry.Text, 180, "WV");
        if (lat == null || lon == null)
        {
            CoordinateStatusLabel.Text = Strings.Get("Map_CoordinateInvalid");
            CoordinateStatusLabel.IsVisible = true;
            return;
        }
        CoordinateStatusLabel.IsVisible = false;
        // The formatted coordinate doubles as the label for both the destination and the map
        // marker text.
        if (TagSomDestination(lat.Value, lon.Value, FormatCoordinate(lat.Value, lon.Value), false, false)) return;
        CloseMarinaSearch();
        _ = FocusMapOnPlaceAsync(lat.Value, lon.Value, 14, FormatCoordinate(lat.Value, lon.Value));
    }

    // Breddegrad/længdegrad i almindelig tekst: decimaltalet (55.2915, 55,2915),
    // DMS (55°17'29") eller grader+decimalminutter (55 17.490). Minutter og sekunder skal være under 60.
    internal static double? ParseCoordinate(string? text, double max, string negativeLetters)
    {
        // The text is uppercased, and it counts as negative if it starts with '-' or contains any
        // of the given letters. All other characters except digits, ',' and '.' become spaces, so
        // only unsigned numbers remain to split.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var upper = text.Trim().ToUpperInvariant();
        var negative = upper.StartsWith('-') || upper.Any(c => negativeLetters.Contains(c));
        var sb = new StringBuilder();
        // Both ',' and '.' become '.'. This is why "55,2915" parses as 55.2915, but it also means
        // a part like "1.2.3" fails `TryParse` and the whole input is rejected.
        foreach (var c in upper) sb.Append(char.IsDigit(c) ? c : (c is ',' or '.' ? '.' : ' '));
        var dele = new List<double>();
        foreach (var del in sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!double.TryParse(del, System.Globalization.NumberStyles.Float,
                CultureInfo.InvariantCulture, out var tal)) return null;
            dele.Add(tal);
        }
        double decimalDegrees;
        // Worked cases: "55°17'29\"N" gives [55,17,29], which is 55 + 17/60 + 29/3600 ≈ 55.29139.
        // "55 17.490" gives 55 + 17.49/60 = 55.2915. With two or three parts, any fraction on the
        // degrees is dropped. No parts, or four or more, returns null.
        switch (dele.Count)
        {
            case 1:
                decimalDegrees = dele[0];
                break;
            case 2:
                if (dele[1] >= 60) return null;
                decimalDegrees = Math.Truncate(dele[0]) + dele[1] / 60.0;
                break;
            case 3:
                if (dele[1] >= 60 || dele[2] >= 60) return null;
                decimalDegrees = Math.Truncate(dele[0]) + Math.Truncate(dele[1]) / 60.0 + dele[2] / 3600.0;
                break;
            default:
                return null;
        }
        // The parts are never negative, so only the upper bound needs checking before the sign is
        // applied. For example, 91 for latitude returns null.
        return decimalDegrees > max ? null : negative ? -decimalDegrees : decimalDegrees;
    }

    // Viser en koordinat i samme format som resten af kortet: grader, decimalminutter og N/S, E/W.
    private static string FormatCoordinate(double lat, double lon)
    {
        // The whole degrees come from the integer part, and the fraction times 60 gives the
        // minutes, shown to three decimals in the current culture. For example, 55.2915 becomes
        // 55°17.490'N, and a negative longitude ends in W.
        static string Del(double v, string pos, string neg)
            => $"{(int)Math.Abs(v)}°{((Math.Abs(v) % 1) * 60).ToString("00.000", CultureInfo.CurrentCulture)}'{(v < 0 ? neg : pos)}";
        return Del(lat, "N", "S") + " " + Del(lon, "E", "W");
    }

    // Debounced skibssøgning i AIS-historikken via API'en. Skibe, der allerede vises
    // i resultatlisten, springes over.
    private void ScheduleHistorySearch(string query)
    {
        // This uses the same cancel-and-delay pattern as place search, with
        // `HistorySearchDebounceMs` as the wait.
        _historySearchCts?.Cancel();
        _historySearchCts = new CancellationTokenSource();
        var ct = _historySearchCts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(HistorySearchDebounceMs, ct);
                await SearchHistoryAsync(query, ct);
            }
            catch (OperationCanceledException) { }
        }, ct);
    }

    private async Task SearchHistoryAsync(string query, System.Threading.CancellationToken ct)
    {
        AisVesselSearchResponse? response;
        // Any failure of the API call is dropped silently, and no history rows appear.
        try { response = await _api.SearchAisVesselsAsync(query, 8, ct); }
        catch { return; }
        if (response == null || ct.IsCancellationRequested) return;

        // Server- og lokale resultater kan overlappe; første forekomst vinder.
        var vessels = response.Items.Where(x => x.Mmsi is > 0 and <= uint.MaxValue)
            .Select(x => (Mmsi: (uint)x.Mmsi, x.Name, x.CallSign, x.LastSeenUtc, x.TrackPointCount))
            .Concat(response.LocalItems.Select(x => (x.Mmsi, x.Name, x.CallSign,
                x.LastSeenUtc, TrackPointCount: x.PointCount))).ToList();
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            if (ct.IsCancellationRequested) return;
            var added = 0;
            foreach (var vessel in vessels)
            {
                // A vessel already shown by the local AIS search, or earlier in this batch, is
                // skipped because `HashSet.Add` returns false.
                if (!_shownVesselMmsis.Add(vessel.Mmsi)) continue;
                MarinaSearchResults.Add(BuildHistoryVesselRow(vessel.Mmsi, vessel.Name, vessel.CallSign,
                    vessel.LastSeenUtc, vessel.TrackPointCount));
                added++;
            }
            // Status and visibility are only changed when at least one row was added, so an
            // existing "no results" message stays if nothing new came back.
            if (added > 0)
            {
                SetSearchStatus(null);
                MarinaSearchResultsScroll.IsVisible = true;
            }
        });
    }

    private Microsoft.Maui.Controls.View BuildHistoryVesselRow(uint mmsi, string? shipName,
        string? callSign, DateTime lastSeenUtc, int pointCount)
    {
        // A vessel without a name falls back to "Skib" followed by its MMSI.
        var title = new Microsoft.Maui.Controls.Label
        {
            Text = string.IsNullOrWhiteSpace(shipName) ? $"Skib {mmsi}" : shipName,
            FontSize = 16, LineBreakMode = Microsoft.Maui.LineBreakMode.TailTruncation,
        };
        title.SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty,
            Microsoft.Maui.Graphics.Color.FromArgb("#1B2233"), Microsoft.Maui.Graphics.Color.FromArgb("#F0F2F7"));

        // The age since the vessel was last seen is put into the localized "last seen" text. The
        // call sign and a positive track point count are appended with " · " separators.
        var age = FormatRelativeAge(DateTime.UtcNow - lastSeenUtc);
        var detail = string.Format(Strings.Get("Map_HistoryLastSeen"), age);
        if (!string.IsNullOrWhiteSpace(callSign)) detail += " · " + callSign;
        if (pointCount > 0) detail += $" · {pointCount}";
        var sub = new Microsoft.Maui.Controls.Label
        {
            Text = detail, FontSize = 13,
            LineBreakMode = Microsoft.Maui.LineBreakMode.TailTruncation,
        };
        sub.SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty,
            Microsoft.Maui.Graphics.Color.FromArgb("#5A6472"), Microsoft.Maui.Graphics.Color.FromArgb("#93A8C7"));

        var text = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 2 };
        text.Add(title);
        text.Add(sub);

        var row = new Microsoft.Maui.Controls.Border
        {
            Content = MedIkon(MapIcons.Skib, text), Padding = new Microsoft.Maui.Thickness(10, 8), StrokeThickness = 0,
        };
        row.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 };
        // These background colours differ slightly from the other result rows, which sets history
        // vessels apart from vessels currently on the map.
        row.SetAppThemeColor(Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty,
            Microsoft.Maui.Graphics.Color.FromArgb("#EFF2F7"), Microsoft.Maui.Graphics.Color.FromArgb("#111A2A"));

        var tap = new Microsoft.Maui.Controls.TapGestureRecognizer();
        // The tap hands over the values captured for this row, not the current list state.
        tap.Tapped += (_, _) => OnHistoryVesselTapped(mmsi, shipName, callSign, lastSeenUtc);
        row.GestureRecognizers.Add(tap);
        return row;
    }
}
