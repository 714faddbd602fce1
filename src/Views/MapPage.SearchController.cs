/*
 * Handles picking a search result or history entry on the map page. It builds tappable rows for
 * vessels and marinas, whose tap handlers record the search, close the search panel, open the
 * matching detail panel and ask the embedded web map to centre on the chosen point. Map focusing
 * runs a JavaScript call that is retried until the page's map object answers. A small query-string
 * parser sits alongside.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using GDr = Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;

namespace Seltabex.Display.Views;

public partial class MapPage
{
    /// <summary>
    /// Fills the AIS detail panel from archived data alone: only name, call sign and last-seen time
    /// are known, so position and speed show placeholders and the type, status, destination and
    /// follow controls are hidden.
    /// </summary>
    private void OnHistoryVesselTapped(uint mmsi, string? shipName, string? callSign, DateTime lastSeenUtc)
    {
        HuskSoegning();
        CloseMarinaSearch();
        _openAisMmsi = mmsi;
        _openAisFraArkiv = (shipName, callSign, lastSeenUtc);
        AisTitleLabel.Text = string.IsNullOrWhiteSpace(shipName) ? UdenNavn(mmsi, "SKIB") : shipName!.ToUpperInvariant();
        VisMmsi(mmsi);

        AisCallSignGroup.IsVisible = !string.IsNullOrWhiteSpace(callSign);
        AisCallSignLabel.Text = callSign ?? "";
        AisTypeGroup.IsVisible = false;
        AisStatusGroup.IsVisible = false;
        AisDestinationCard.IsVisible = false;
        AisFollowButton.IsVisible = false;

        AisPositionLabel.Text = "--";
        AisSpeedCourseLabel.Text = "--,- kn · ---°";
        // The age is measured against DateTime.UtcNow, so lastSeenUtc must be UTC; the source
        // label shows the same instant converted to local time.
        AisPositionAgeLabel.Text = FormatRelativeAge(DateTime.UtcNow - lastSeenUtc);
        AisSourceLabel.Text = string.Format(
            Strings.Get("Map_HistoryLastSeen"),
            lastSeenUtc.ToLocalTime().ToString(DatoOgKlokken));

        ResetSheet(AisDetailPanel);
        AisDetailPanel.IsVisible = true;
        LaegPanelerneUdIgen();
        // Neither call is awaited, so the method returns while overlay effects and history loading
        // carry on.
        UpdateOverlayEffectsAsync();
        LoadAisHistoryAsync(mmsi);
    }

    /// <summary>
    /// The subtitle is the tagged MMSI plus speed when known, formatted with the current culture,
    /// e.g. 12.46 kn becomes "… · 12.5 kn" or "12,5" under a comma culture.
    /// </summary>
    private View BuildVesselResultRow(AisTarget target)
    {
        var navn = new Label
        {
            Text = string.IsNullOrWhiteSpace(target.ShipName) ? UdenNavn(target.Mmsi, "Skib") : target.ShipName,
            FontSize = 16,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        // First colour is for the light theme, second for the dark theme.
        navn.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#1B2233"), Color.FromArgb("#F0F2F7"));

        var underlinie = SeltabexMmsi.MedMaerkat(target.Mmsi);
        if (target.SpeedOverGroundKnots is double sog)
        {
            underlinie += $" · {sog:0.0} kn";
        }
        var underlinieLabel = new Label
        {
            Text = underlinie,
            FontSize = 13,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        underlinieLabel.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#5A6472"), Color.FromArgb("#93A8C7"));

        var medium = new VerticalStackLayout { Spacing = 2 };
        medium.Children.Add(navn);
        medium.Children.Add(underlinieLabel);

        var raekke = new Border
        {
            Content = MedIkon(MapIcons.Skib, medium),
            Padding = new Thickness(10, 8),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
        };
        raekke.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#E7EFFA"), Color.FromArgb("#152238"));

        var tap = new TapGestureRecognizer();
        // The lambda captures this target, so a tap shows the data as it was when the row was
        // built.
        tap.Tapped += (_, _) => OnVesselSearchResultTapped(target);
        raekke.GestureRecognizers.Add(tap);
        return raekke;
    }

    private void OnVesselSearchResultTapped(AisTarget target)
    {
        HuskSoegning();
        CloseMarinaSearch();
        ShowAisDetail(target);
        // Focusing is fire-and-forget; the panel is shown before the map finishes moving.
        _ = FocusMapOnLocationAsync(target.Latitude, target.Longitude);
    }

    private View BuildSearchResultRow(Marina marina)
    {
        var navn = new Label
        {
            Text = marina.Name,
            FontSize = 16,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        navn.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#1B2233"), Color.FromArgb("#F0F2F7"));

        var medium = new VerticalStackLayout { Spacing = 2 };
        medium.Children.Add(navn);

        // City and country are joined only when present, e.g. "Skagen · DK"; if both are blank the
        // row shows just the name.
        var detaljer = new List<string>();
        if (!string.IsNullOrWhiteSpace(marina.City)) detaljer.Add(marina.City!);
        if (!string.IsNullOrWhiteSpace(marina.CountryCode)) detaljer.Add(marina.CountryCode!);
        if (detaljer.Count > 0)
        {
            var detaljeLabel = new Label
            {
                Text = string.Join(" · ", detaljer),
                FontSize = 13,
                LineBreakMode = LineBreakMode.TailTruncation,
            };
            detaljeLabel.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#5A6472"), Color.FromArgb("#93A8C7"));
            medium.Children.Add(detaljeLabel);
        }

        var raekke = new Border
        {
            Content = MedIkon(MapIcons.Anker, medium),
            Padding = new Thickness(10, 8),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
        };
        raekke.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#F2F4F8"), Color.FromArgb("#161B33"));

        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => OnMarinaSearchResultTapped(marina);
        raekke.GestureRecognizers.Add(tap);
        return raekke;
    }

    private void OnMarinaSearchResultTapped(Marina marina)
    {
        // When the tap is consumed as a destination choice, the search is neither remembered nor
        // closed and no detail panel opens.
        if (TagSomDestination(marina.Latitude, marina.Longitude, marina.Name, false, false))
        {
            return;
        }

        HuskSoegning();
        CloseMarinaSearch();
        ShowMarinaDetail(marina);
        _ = FocusMapOnLocationAsync(marina.Latitude, marina.Longitude);
    }

    public void RevealLocation(double latitude, double longitude)
    {
        CloseMarinaSearch();
        if (MarinaDetailPanel.IsVisible)
        {
            CloseMarinaDetail();
        }
        // Zoom level 13, labelled with the formatted coordinate.
        FocusMapOnPlaceAsync(latitude, longitude, 13, FormatCoordinate(latitude, longitude));
    }

    public void RevealMarina(Marina marina)
    {
        CloseMarinaSearch();
        if (MarinaDetailPanel.IsVisible)
        {
            CloseMarinaDetail();
        }
        // No panel is opened here, so withPanel false keeps both map insets at zero.
        _ = FocusMapOnLocationAsync(marina.Latitude, marina.Longitude, false);
    }

    private async Task FocusMapOnLocationAsync(double latitude, double longitude, bool withPanel = true)
    {
        // Without a loaded map page there is nothing to focus.
        if (_loadedBaseUrl == null)
        {
            return;
        }

        // Invariant culture keeps a decimal point in the script, since a comma would split the
        // JavaScript arguments.
        var lat = latitude.ToString(CultureInfo.InvariantCulture);
        var lon = longitude.ToString(CultureInfo.InvariantCulture);
        // Landscape when width is at least height; the panel then reserves a right inset,
        // otherwise a bottom inset, e.g. portrait with a panel gives bottom PortraitPanelHeight
        // and right 0.
        var landskab = Width >= Height;
        double bundInset = withPanel && !landskab ? PortraitPanelHeight : 0;
        double hoejreInset = withPanel && landskab ? PanelRightInset : 0;
        // The script returns '0' while window.SeltabexMap does not exist yet and '1' once
        // focusOnLocation has been called.
        var script = "(function(){ var m = window.SeltabexMap; if (!m) return '0';"
            + $" m.focusOnLocation({lat}, {lon}, {bundInset.ToString(CultureInfo.InvariantCulture)}, {hoejreInset.ToString(CultureInfo.InvariantCulture)});"
            + " return '1'; })()";

        // Up to 20 attempts with FocusRetryDelay between them; errors count as not ready, and
        // after the last attempt the method gives up silently.
        for (var forsoeg = 0; forsoeg < 20; forsoeg++)
        {
            try
            {
                var svar = await Browser.EvaluateJavaScriptAsync(script);
                // Accepts the result both bare and as a JSON-quoted string.
                if (svar == "1" || svar == "\"1\"")
                {
                    break;
                }
            }
            catch
            {
            }
            await Task.Delay(FocusRetryDelay);
        }
    }

    /// <summary>
    /// Strips a leading '?', splits on '&amp;' dropping empty pieces, ignores pieces without '=',
    /// and lets a later duplicate key overwrite an earlier one. "?a=1&amp;b=x%20y&amp;c" gives
    /// a→"1", b→"x y". UnescapeDataString leaves '+' as is.
    /// </summary>
    private static Dictionary<string, string> ParseQueryString(string query)
    {
        var resultat = new Dictionary<string, string>();
        foreach (var del in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var lighedstegn = del.IndexOf('=');
            if (lighedstegn >= 0)
            {
                resultat[Uri.UnescapeDataString(del.Substring(0, lighedstegn))] =
                    Uri.UnescapeDataString(del.Substring(lighedstegn + 1));
            }
        }
        return resultat;
    }
}
