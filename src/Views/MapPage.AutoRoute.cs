/*
 * Plans automatic routes to an island, a town or a point through the server, and hands the result
 * to route-plan editing on the map page. The island and town entry points first look up nearby
 * marinas and move the destination to one of them. For islands the server is asked which marinas
 * lie on the island, and the user picks from cards when there are several. Both paths end in
 * BeregnAutoRuteAsync, which reads the safety contour and draft from the map's JavaScript, plans
 * the route and shows a status or failure text built by SeltabexTekst. The island chooser and the
 * cancel button share state with the planner: _oeMarinaValg holds the pending choice and
 * _autoRuteAfbrudt marks a cancelled calculation.
 */
using System.Globalization;
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

public partial class MapPage : ContentView
{
    /// <summary>Autorute til en ø: finder havnene omkring øen og spørger serveren, hvilke af dem der ligger
    /// på øen. Er der flere, vælger brugeren (se VaelgOeMarinaAsync); findes ingen, sejles der til øen selv.</summary>
    private async Task BeregnAutoRuteTilOeAsync(
        double fraLat, double fraLon, double oeLat, double oeLon, string oeNavn)
    {
        // A null answer becomes an empty list, so a failed lookup falls through to routing to the
        // island itself.
        var omkring = await _api.GetNearbyMarinasAsync(oeLat, oeLon, 30,
            limit: 150, ct: default) ?? [];
        Marina? tilHavn = null;
        var valgtAfBrugeren = false;
        if (omkring.Count > 0)
        {
            // Spørg serveren, hvilke af havnene der ligger på selve øen.
            var paaOen = await _api.OnIslandAsync(
                oeLat, oeLon, omkring.Select(m => (m.Latitude, m.Longitude)).ToList());
            if (paaOen != null)
            {
                // paaOen[i] is read as the answer for omkring[i], so the server's flags must come
                // back in the same order as the positions sent, one per marina.
                List<Marina> paaOeKandidater = ThinOutMarinas(omkring.Where((_, i) => paaOen[i]))
                    .OrderBy(m => DistanceKm(fraLat, fraLon, m.Latitude, m.Longitude)).ToList();
                // With exactly one candidate it is used directly and no chooser is shown.
                tilHavn = paaOeKandidater.FirstOrDefault();
                if (paaOeKandidater.Count > 1)
                {
                    // Flere havne på øen: spørg, hvilken der skal sejles til.
                    tilHavn = await VaelgOeMarinaAsync(
                        oeNavn,
                        paaOeKandidater.Select(m => (Marina: m, Afstand: DistanceKm(fraLat, fraLon, m.Latitude, m.Longitude) / 1.852)).ToList());
                    // Null means the user cancelled, or a newer chooser replaced this one, so no
                    // route is planned.
                    if (tilHavn == null)
                    {
                        return;
                    }
                    valgtAfBrugeren = true;
                }
            }
            else
            {
                // Svarer serveren ikke, bruges den nærmeste havn tæt på øen.
                tilHavn = omkring.Where(m => DistanceKm(oeLat, oeLon, m.Latitude, m.Longitude) <= 5)
                    .OrderBy(m => DistanceKm(oeLat, oeLon, m.Latitude, m.Longitude)).FirstOrDefault();
            }
        }
        // The destination name becomes the marina's name only when the user picked it. Otherwise
        // the route is presented as going to the island.
        if (tilHavn != null)
        {
            ShowActionStatusText(Strings.Format("Map_AutoRouteToIslandMarina", tilHavn.Name, oeNavn));
            await BeregnAutoRuteAsync(fraLat, fraLon, tilHavn.Latitude, tilHavn.Longitude, tilHavn.Name,
                valgtAfBrugeren ? tilHavn.Name : oeNavn);
            return;
        }
        // Ingen havn fundet: sejl til øen selv.
        await BeregnAutoRuteAsync(fraLat, fraLon, oeLat, oeLon, oeNavn, null);
    }

    /// <summary>Rangering af en havn ud fra navnet: 0 = kajak-/kano-/industrihavn, 1 = navnet siger ikke
    /// meget, 2 = havn/hamn/hafen/haven/port, 3 = lystbåde-, båd-, gæste- eller yachthavn.</summary>
    private static int HavnePoint(Marina m)
    {
        // The checks run in order, so a name containing both "kajak" and "marina" still scores 0.
        var navn = m.Name.ToLowerInvariant();
        if (navn.Contains("kajak") || navn.Contains("kano") || navn.Contains("industri"))
        {
            return 0;
        }
        if ((new[] { "lystb\u00e5de", "marina", "b\u00e5dehavn", "b\u00e5thavn", "gjestehavn",
                "g\u00e4sthamn", "sm\u00e5b\u00e5tshamn", "b\u00e5tshamn", "yachthafen", "sportboothafen", "jachthaven" })
            .Any(navn.Contains))
        {
            return 3;
        }
        // For example, "Nordhavn" matches "havn" and scores 2, while a name with none of the words
        // scores 1.
        return (new[] { "havn", "hamn", "hafen", "haven", "port" }).Any(navn.Contains) ? 2 : 1;
    }

    /// <summary>Viser havnene på øen som kort og venter på brugerens valg. Et tidligere åbent valg
    /// afsluttes med null.</summary>
    private Task<Marina?> VaelgOeMarinaAsync(
        string oeNavn, IReadOnlyList<(Marina Marina, double Afstand)> kandidater)
    {
        // Completing an earlier pending choice with null makes its waiting island route return
        // without planning.
        _oeMarinaValg?.TrySetResult(null);
        var kilde = new TaskCompletionSource<Marina?>();
        _oeMarinaValg = kilde;

        var dark = Microsoft.Maui.Controls.Application.Current?.RequestedTheme == AppTheme.Dark;
        var accent = dark ? Color.FromArgb("#C8A96E") : Color.FromArgb("#D97706");
        var textPrimary = dark ? Color.FromArgb("#E8EDF5") : Color.FromArgb("#0F1A2E");
        var textSecondary = dark ? Color.FromArgb("#8A9AB8") : Color.FromArgb("#5A6880");

        IslandMarinaTitle.Text = Strings.Format("Map_AutoRouteChooseIslandMarina", oeNavn);
        IslandMarinaGrid.Children.Clear();
        IslandMarinaGrid.RowDefinitions.Clear();
        // Cards are laid out three per row, with a new Auto row started at every third card.
        for (var i = 0; i < kandidater.Count; i++)
        {
            var (marina, afstand) = kandidater[i];
            if (i % 3 == 0)
            {
                IslandMarinaGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }

            var kort = new Border
            {
                Padding = new Thickness(8, 12),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 },
                Stroke = dark ? Color.FromArgb("#1A2240") : Color.FromArgb("#D8DEE9"),
                StrokeThickness = 1,
                BackgroundColor = dark ? Color.FromArgb("#141A33") : Color.FromArgb("#F5F7FB"),
                Content = new VerticalStackLayout
                {
                    Spacing = 6,
                    Children =
                    {
                        new Border
                        {
                            WidthRequest = 48,
                            HeightRequest = 48,
                            HorizontalOptions = LayoutOptions.Center,
                            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 24 },
                            StrokeThickness = 0,
                            BackgroundColor = accent.WithAlpha(0.15f),
                            Content = new Microsoft.Maui.Controls.Shapes.Path
                            {
                                Data = NavMenuIcons.Marina,
                                Fill = accent,
                                Aspect = Microsoft.Maui.Controls.Stretch.Uniform,
                                WidthRequest = 26,
                                HeightRequest = 26,
                                HorizontalOptions = LayoutOptions.Center,
                                VerticalOptions = LayoutOptions.Center,
                            },
                        },
                        new Label
                        {
                            Text = marina.Name,
                            FontSize = 13,
                            FontAttributes = FontAttributes.Bold,
                            TextColor = textPrimary,
                            HorizontalTextAlignment = TextAlignment.Center,
                            MaxLines = 2,
                            LineBreakMode = LineBreakMode.TailTruncation,
                        },
                        new Label
                        {
                            Text = Strings.Format("Map_AutoRouteIslandMarinaDistance", afstand.ToString("0", CultureInfo.CurrentCulture)),
                            FontSize = 11,
                            TextColor = textSecondary,
                            HorizontalTextAlignment = TextAlignment.Center,
                        },
                    },
                },
            };
            var valgtMarina = marina;
            // Tapping a card closes the chooser and completes the pending task with that card's
            // marina.
            kort.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => LukOeMarinaValg(valgtMarina)),
            });
            // For example, card index 4 goes to row 1, column 1.
            Grid.SetRow(kort, i / 3);
            Grid.SetColumn(kort, i % 3);
            IslandMarinaGrid.Children.Add(kort);
        }
        // More than six cards means more than two rows, so the scroll height is capped at 300.
        // Otherwise it is left unlimited.
        IslandMarinaScroll.MaximumHeightRequest = kandidater.Count > 6
            ? 300
            : double.PositiveInfinity;

        // Only one choice bar is shown at a time.
        RouteChoiceBar.IsVisible = false;
        IslandMarinaBar.IsVisible = true;
        return kilde.Task;
    }

    private void LukOeMarinaValg(Marina? valgt)
    {
        IslandMarinaBar.IsVisible = false;
        IslandMarinaGrid.Children.Clear();
        // The field is cleared before the task is completed, so the same source is never completed
        // twice. It also means a chooser opened by code resuming on the result keeps its own
        // field.
        var kilde = _oeMarinaValg;
        _oeMarinaValg = null;
        kilde?.TrySetResult(valgt);
    }

    private void OnIslandMarinaCancelClicked(object sender, EventArgs e) { LukOeMarinaValg(null); }

    /// <summary>Autorute til en by: sejler til den nærmeste havn ved byen i stedet for til byens
    /// centrum; findes ingen, sejles der til byen selv.</summary>
    private async Task BeregnAutoRuteTilByAsync(
        double fraLat, double fraLon, double byLat, double byLon, string byNavn)
    {
        // Only the single nearest marina within the search radius is requested.
        var tae = await _api.GetNearbyMarinasAsync(byLat, byLon, 10, limit: 1, ct: default);
        if (tae != null && tae.Count >= 1)
        {
            var marina = tae[0];
            ShowActionStatusText(Strings.Format("Map_AutoRouteToMarina", marina.Name, byNavn));
            await BeregnAutoRuteAsync(fraLat, fraLon, marina.Latitude, marina.Longitude, marina.Name,
                byNavn);
            return;
        }
        // With no separate destination name, the route is named after the town.
        await BeregnAutoRuteAsync(fraLat, fraLon, byLat, byLon, byNavn);
    }

    /// <summary>Autorute via serveren. Ruteens sidste punkt får navnet <paramref name="navn"/>;
    /// <paramref name="maal"/> er rejsemålet (som standard det samme navn).</summary>
    private async Task BeregnAutoRuteAsync(double fraLat, double fraLon, double tilLat, double tilLon,
        string navn, string? maal = null)
    {
        maal ??= navn;
        // The depths are read before planning so that the server plans with the boat's current
        // draft.
        var (appensKonturNm, dybgangMeter) = await SikkerhedsdybderAsync();

        var rute = await PlanAutoRuteAsync(dybgangMeter, appensKonturNm, fraLat, fraLon, tilLat, tilLon, null);
        // A null route after the user pressed cancel is dropped silently, because the cancel
        // handler has already shown its own status.
        if (rute == null && _autoRuteAfbrudt)
        {
            return; // brugeren stoppede beregningen; overlayet er væk, og der bruges ikke mere tid
        }
        // Fewer than two waypoints counts as a failure. The text falls back from the translated
        // server code, to the server message, to the API's last error, and finally to "-".
        if (rute == null || rute.Waypoints.Count < 2)
        {
            ShowActionStatusText(Strings.Format(
                "Map_AutoRouteFailed",
                SeltabexTekst(rute?.MessageCode, rute?.MessageArgs, rute?.Message ?? _api.LastError ?? "-")));
            return;
        }

        // CoverageComplete is only acted on when explicitly false; null is treated as full
        // coverage.
        if (rute.CoverageComplete == false)
        {
            // Kortene dækker ikke hele ruten: lad brugeren tage stilling.
            await SøgModBeregnet(rute, maal);
            return;
        }

        var punkter = rute.Waypoints
            .Select(w => new RouteWaypoint { Latitude = w.Latitude, Longitude = w.Longitude })
            .ToList();
        // The failure check above guarantees at least two points, so the last index is valid.
        punkter[punkter.Count - 1].Name = navn; // sidste punkt får rejsemålets navn
        StartRoutePlanEditing(null, null, punkter, maal);

        // For these codes the message is kept together with a position: the start point for
        // "start_moved" and the end point otherwise. TjekRutenAsync later keeps the warning bar
        // visible while this message is set.
        _autoRuteBesked = rute.MessageCode is "partial" or "trimmed" or "start_moved"
            ? (SeltabexTekst(rute.MessageCode, rute.MessageArgs, rute.Message ?? ""),
               rute.MessageCode == "start_moved" ? rute.Waypoints[0].Latitude : rute.Waypoints[rute.Waypoints.Count - 1].Latitude,
               rute.MessageCode == "start_moved" ? rute.Waypoints[0].Longitude : rute.Waypoints[rute.Waypoints.Count - 1].Longitude)
            : null;
        // A duration from the server selects the weather variant of the ready text.
        var status = rute.DurationHours is double tid
            ? Strings.Format("Map_AutoRouteReadyWeather", rute.DistanceNm.ToString("0.0", CultureInfo.CurrentCulture), NavigationText.Duration(TimeSpan.FromHours(tid)))
            : Strings.Format("Map_AutoRouteReady", rute.DistanceNm.ToString("0.0", CultureInfo.CurrentCulture));
        if (rute.BeatLegs is { Count: > 0 } ben)
        {
            status += " " + Strings.Format("Map_AutoRouteBeatLegs", ben.Count);
        }
        // A server message code takes precedence over the distance status.
        ShowActionStatusText(rute.MessageCode != null
            ? SeltabexTekst(rute.MessageCode, rute.MessageArgs, rute.Message ?? "")
            : status);
    }

    /// <summary>Oversat tekst til en beskedkode fra serveren ("AutoRoute_" + kode). Tal i argumenterne
    /// vises med én decimal; findes koden ikke, bruges <paramref name="reserve"/>.</summary>
    private static string SeltabexTekst(string? kode, IReadOnlyList<string>? args, string reserve)
    {
        if (string.IsNullOrEmpty(kode))
        {
            return reserve;
        }
        var noegle = "AutoRoute_" + kode;
        // A lookup that returns the key itself is treated as a missing translation.
        var tekst = Strings.Get(noegle);
        if (tekst == noegle)
        {
            return reserve;
        }
        // Arguments that parse as invariant numbers are shown with one decimal in the current
        // culture, so "12.345" becomes "12.3" or "12,3". Other arguments pass through unchanged.
        object[] argumenter = (args ?? Array.Empty<string>())
            .Select(a => double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var tal)
                ? tal.ToString("0.0", CultureInfo.CurrentCulture)
                : a)
            .ToArray();
        // Without arguments the text is returned as is, and string.Format is not applied to it.
        return argumenter.Length != 0
            ? string.Format(CultureInfo.CurrentCulture, tekst, argumenter)
            : tekst;
    }

    private async void OnRouteBusyCancelClicked(object sender, EventArgs e)
    {
        // The flag is set first, so BeregnAutoRuteAsync treats the null route it gets back as
        // cancelled rather than failed.
        _autoRuteAfbrudt = true;
        // The overlay is hidden right away, before the server is asked to cancel the running job.
        RouteBusyOverlay.IsVisible = false;
        var job = _autoRuteJob;
        if (job != null)
        {
            await _api.CancelAutoRouteJobAsync(job);
        }
        ShowActionStatus("Map_AutoRouteCancelled");
    }

    /// <summary>Sikkerhedskontur og dybgang fra kortet. Er bådens dybgang sat (over 0 og højst 10 m),
    /// sendes den til kortet først; svarer kortet ikke, bruges 2,5 og bådens dybgang (ellers 1,5).</summary>
    private async Task<(double Kontur, double Dybgang)> SikkerhedsdybderAsync()
    {
        // A draft is used only when it is above 0 and at most 10 m. Anything else counts as unset.
        double? appensDybgang = _store.BoatSettings?.DraftMetres is double dg && dg > 0 && dg <= 10 ? dg : null;
        try
        {
            // With a draft set, the script calls setDraft if the map offers it, and otherwise
            // getSafetyDepths. If the map object is absent, it yields an empty string.
            var script = appensDybgang is double dybgang
                ? "window.SeltabexMap && window.SeltabexMap.setDraft ? window.SeltabexMap.setDraft(" + dybgang.ToString(CultureInfo.InvariantCulture) + ") : (window.SeltabexMap && window.SeltabexMap.getSafetyDepths ? window.SeltabexMap.getSafetyDepths() : '')"
                : "window.SeltabexMap && window.SeltabexMap.getSafetyDepths ? window.SeltabexMap.getSafetyDepths() : ''";
            // The expected answer is "contour;draft", and any other shape falls through to the
            // defaults.
            var dele = Clean(await Browser.EvaluateJavaScriptAsync(script)).Split(';');
            if (dele.Length == 2
                && double.TryParse(dele[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var kontur)
                && double.TryParse(dele[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var kortDybgang))
            {
                // If the map's draft differs from the app's, the app's draft wins and the contour
                // is capped at that draft plus 1. For example, contour 3, app draft 1.8 and map
                // draft 2.0 give (2.8, 1.8).
                if (appensDybgang is double app && Math.Abs(app - kortDybgang) > 0.001)
                {
                    return (Math.Min(kontur, app + 1), app);
                }
                return (kontur, kortDybgang);
            }
        }
        catch
        {
        }
        // Reached when the script throws, when parsing fails, or when the answer has the wrong
        // number of parts.
        return (2.5, appensDybgang ?? 1.5);
    }

    /// <summary>Tjekker ruten hos serveren og viser advarslerne i advarselsstriben.</summary>
    private async Task TjekRutenAsync(List<RouteWaypoint> punkter, CancellationToken ct)
    {
        var (appensKonturNm, dybgangMeter) = await SikkerhedsdybderAsync();
        var kontur = appensKonturNm;
        // A null result from the check is treated as no warnings.
        var advarsler = await _api.CheckRouteAsync(punkter, kontur, dybgangMeter, ct) ?? new List<RouteWarning>();
        // The result is discarded if the check was cancelled, or if no route is being edited or
        // shown anymore.
        if (ct.IsCancellationRequested || (!_routePlanEditing && _shownRoutePlanId == null))
        {
            return;
        }
        var sejladsInfo = await RuteBroerAsync();
        // The bar is hidden only when there are no warnings, no passage information and no pending
        // auto-route message.
        if (advarsler.Count == 0 && sejladsInfo.Count == 0
            && _autoRuteBesked == null)
        {
            RouteWarningBar.IsVisible = false;
            return;
        }
        VisAdvarsler(advarsler, dybgangMeter, sejladsInfo);
    }
}
