using System.Globalization;
using System.Text;
using System.Text.Json;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace Seltabex.Display.Controls;

/// <summary>
/// Kort-instrumentet: kartsiden (maps-app/index.html) i et WebView, i minimodus. Ny
/// basisadresse &#8594; last siden på nytt.
/// </summary>
public sealed class MapInstrumentCard : ContentView, IInstrumentCard
{
    // Banneret, disclaimeren og attribusjonen skjules, og klassen 'seltabex-mini' settes på siden.
    private const string SkjulBannereScript =
        " document.body.classList.add('seltabex-mini'); ['disclaimer','harborBanner','attribution'].forEach(function(id){ var e = document.getElementById(id); if (e) e.style.display = 'none'; });";

    // Et lytter-script i sidens egen verden: når brukeren rører kartet (peker, hjul, berøring)
    // noteres tidspunktet, og båtfølgingen pauses til FollowPauseMs har gått uten berøring.
    private const int FollowPauseMs = 30000;
    /// <summary>
    /// The script is appended to every push. The window flag registers the listeners once per page,
    /// and a reloaded page gets them again on its next push.
    /// </summary>
    private const string RoerScript =
        " if (!window.__seltabexRoerLytter) { window.__seltabexRoerLytter = true; ['pointerdown','wheel','touchstart']" +
        ".forEach(function(n){ document.addEventListener(n, function(){ window.__seltabexRoert = Date.now(); }, { passive: true, capture: true }); }); }";

    private readonly IApiClient _api;
    private readonly bool _embedded;
    private readonly WebView _browser;
    private readonly Label _placeholder;
    private string? _loadedBaseUrl;
    private readonly ChartTokenRenewal _chartToken = new();
    private bool _zoomedToBoat;
    private bool _pushing;

    // Overleggenes fingeravtrykk fra forrige dytt: faresonen, DSC-nødsignalene, laylinjene,
    // ruteplanen og nattmodusen. Samme innhold dyttes ikke igjen.
    private string? _lastSafety;
    private string? _lastDsc;
    private string? _lastLaylines;
    private string? _lastRoute;
    private bool? _lastNight;

    public MapInstrumentCard(IApiClient api, bool embedded = false)
    {
        _api = api;
        _embedded = embedded;

        _browser = new WebView();
        // A prefix check on "http" lets both http and https through and blocks every other scheme.
        _browser.Navigating += (_, e) =>
        {
            // Bare web — ingen apper av URL-skjemaer som intent:/android-app:.
            if (!e.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
            }
        };
        _browser.Navigated += async (_, _) =>
        {
            // A freshly loaded page has none of the overlays. Clearing the fingerprints first
            // makes the next push send all of them and the AIS list.
            ForgetOverlays();
            try
            {
                await _browser.EvaluateJavaScriptAsync("(function(){" + SkjulBannereScript + RoerScript + " })()");
            }
            catch
            {
                // neste dytt prøver igjen
            }
        };

        _placeholder = new Label { Text = "Henter kort…", FontSize = 13, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, TextColor = Color.FromArgb("#8A9AB8") };

        // I innebygget visning tegnes en tynn ramme med rundede hjørner; det fulle kortet
        // bruker kortstilen.
        Border card;
        if (!embedded)
        {
            card = new Border { Style = Application.Current?.Resources["InstrumentCardBorder"] as Style, Padding = 0, Content = new Grid { Children = { _placeholder, _browser } } };
        }
        else
        {
            card = new Border
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
                StrokeThickness = 1,
                Stroke = Application.Current?.RequestedTheme == AppTheme.Dark ? Color.FromArgb("#223061") : Color.FromArgb("#E1E6F0"),
                Padding = 0,
                Content = new Grid { Children = { _placeholder, _browser } },
            };
        }
        Content = card;
    }

    public void SetEditMode(bool editing)
    {
        _browser.IsVisible = !editing;
        _placeholder.Text = "Kort";
        _placeholder.IsVisible = editing;
    }

    public void Refresh(LiveDataStore store)
    {
        // I redigeringsmodus vises ingen side — ikke koble.
        if (_placeholder.IsVisible && !_browser.IsVisible)
        {
            return;
        }

        var baseUrl = _api.BaseUrl;
        if (string.IsNullOrEmpty(baseUrl))
        {
            return;
        }

        // Ny basisadresse siden sist — last siden på nytt.
        if (baseUrl != _loadedBaseUrl)
        {
            _loadedBaseUrl = baseUrl;
            _zoomedToBoat = false;
            ForgetOverlays(); // siden er ny — heller ikke overleggene er satt der
            _placeholder.IsVisible = false;
            _browser.Source = MapPageUrl.Build(baseUrl, "maps-app/index.html", null, _api.BearerTokenValue);
            _chartToken.PageLoaded();
        }

        // Kartsidens token fornyes via ChartTokenRenewal; da lastes siden på nytt med det nye.
        _chartToken.TickAsync(_browser, () =>
        {
            _zoomedToBoat = false;
            ForgetOverlays(); // også den nye siden starter uten overlegg
            _browser.Source = MapPageUrl.Build(baseUrl, "maps-app/index.html", null, _api.BearerTokenValue);
            _chartToken.PageLoaded();
        });

        var pos = store.Position;
        if (pos is null)
        {
            return; // ingen posisjon ennå
        }

        var lat = pos.LatitudeDegrees.ToString(CultureInfo.InvariantCulture);
        var lon = pos.LongitudeDegrees.ToString(CultureInfo.InvariantCulture);
        // Heading falls back to course over ground, then to 0.
        var heading = (store.Course?.HeadingDegrees ?? store.Course?.CourseOverGroundDegrees ?? 0.0)
            .ToString(CultureInfo.InvariantCulture);
        var aisJson = NearbyAisJson(store, pos.LatitudeDegrees, pos.LongitudeDegrees);
        // Overlays are skipped while a push is running. Building them would store fingerprints for
        // a script that PushPositionAsync then drops, and those overlays would never be sent.
        _ = PushPositionAsync(lat, lon, heading, aisJson, _embedded || _pushing ? "" : OverlayScript(store));
    }

    /// <summary>
    /// Kartets overlegg fra målingene — mann-over-bord og ankersirkelen, DSC-nødsignalene,
    /// laylinjene, ruteplanen og nattmodusen. Hvert overlegg dyttes bare når fingeravtrykket endres.
    /// </summary>
    private string OverlayScript(LiveDataStore store)
    {
        var sb = new StringBuilder();

        var fareposisjon = store.ManOverboard is { HasPosition: true } mob
            ? JsonSerializer.Serialize(new { lat = mob.Latitude, lon = mob.Longitude, paa = mob.DeclaredUtc }, AisJsonOptions)
            : "null";
        var geoemne = store.AlarmSettings is { Mode: BoatMode.Anchored } a && a.Geofence is { CenterLatitude: not null, CenterLongitude: not null }
            ? JsonSerializer.Serialize(new { lat = a.Geofence.CenterLatitude, lon = a.Geofence.CenterLongitude, meter = a.Geofence.RadiusMeters }, AisJsonOptions)
            : "null";
        // Man-overboard and geofence share one fingerprint and are always sent together; "null"
        // clears a marker.
        var safety = $"{fareposisjon}, {geoemne}";
        if (safety != _lastSafety)
        {
            _lastSafety = safety;
            sb.Append($" if (m.setSafetyMarkers) m.setSafetyMarkers({safety});");
        }

        // Calls without a position are left out. The banner carries local time and the
        // acknowledged text, so acknowledging a call changes the fingerprint and resends it.
        var dsc = JsonSerializer.Serialize(
            store.DscCalls.Where(c => c.HasPosition).Select(c => new
            {
                mmsi = c.Mmsi,
                lat = c.Latitude,
                lon = c.Longitude,
                bekreftet = c.Acknowledged,
                banner = $"{DscDistressOverlay.NatureText(c.Nature)} · MMSI {c.Mmsi} · {c.FirstUtc.ToLocalTime():HH:mm}"
                    + (c.Acknowledged ? " · " + Strings.Get("Dsc_Acknowledged") : ""),
            }),
            AisJsonOptions);
        if (dsc != _lastDsc)
        {
            _lastDsc = dsc;
            sb.Append($" if (m.setDscCalls) m.setDscCalls({dsc});");
        }

        // Laylinjene vises når innstillingen er på (standard: for seilbåter) og sann vindretning finnes.
        var laylines =
            (Preferences.Default.ContainsKey("Map.Laylines")
                ? Preferences.Default.Get("Map.Laylines", false)
                : store.BoatSettings?.BoatType == "sail")
            && store.Wind?.TrueDirectionDegrees is { } wind
            ? JsonSerializer.Serialize(new
            {
                wind,
                vinkel = Preferences.Default.Get("Map.TackAngle", 45),
                lengde = 150,
                // Målet: neste rutepunkt når en rute følges; ellers plotterens destinasjon.
                mal = store.Navigation is { Arrived: false } rute ? new[] { rute.NextWaypointLongitude, rute.NextWaypointLatitude }
                    : store.BusData?.PlotterNavigation is { DestinationLatitude: { } latD, DestinationLongitude: { } lonD } ? new[] { lonD, latD }
                    : null,
            }, AisJsonOptions)
            : "null";
        if (laylines != _lastLaylines)
        {
            _lastLaylines = laylines;
            sb.Append($" if (m.setLaylines) m.setLaylines({laylines});");
        }

        // Ruteplanen: den aktive rutens punkter; "[]" når ingen rute følges.
        var route = store.Navigation is { Arrived: false } nav && nav.Waypoints is { Count: > 0 } ? JsonSerializer.Serialize(nav.Waypoints, AisJsonOptions) : "[]";
        if (route != _lastRoute)
        {
            _lastRoute = route;
            sb.Append($" if (m.showRoutePlan) m.showRoutePlan({route});");
        }

        // Only IsOn is fingerprinted, so a change in MapShouldTint alone is not pushed until night
        // mode itself flips.
        if (_lastNight != NightMode.IsOn)
        {
            _lastNight = NightMode.IsOn;
            sb.Append($" if (m.setNightMode) m.setNightMode({(NightMode.IsOn ? "true" : "false")}, {(NightMode.MapShouldTint ? "true" : "false")});");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Siden er ny: glem dytt-fingeravtrykkene, neste dytt setter overleggene og AIS-utvalget på nytt.
    /// </summary>
    private void ForgetOverlays()
    {
        // Clearing the pushed AIS JSON forces the next push to resend the AIS selection too.
        _pushedAisJson = null;
        _lastSafety = _lastDsc = _lastLaylines = _lastRoute = null;
        _lastNight = null;
    }

    private static readonly JsonSerializerOptions AisJsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    // Utvalget caches per kildeliste, og sendes bare når det faktisk er et nytt utvalg.
    private const double AisRadiusNm = 10;
    private string? _lastAisJson;
    private string? _pushedAisJson;
    private List<AisTarget>? _lastAisSource;

    /// <summary>
    /// The cache is keyed on the list instance. While the store keeps the same list, the cached
    /// selection is returned even if the boat has moved.
    /// </summary>
    private string NearbyAisJson(LiveDataStore store, double lat, double lon)
    {
        if (ReferenceEquals(store.AisTargets, _lastAisSource) && _lastAisJson is not null)
        {
            return _lastAisJson;
        }

        _lastAisSource = store.AisTargets;
        // This is a flat approximation: one degree of latitude is 60 nm, and longitude shrinks by
        // cos(lat). At 60°N, cos is 0.5, so 0.1° of longitude is 3 nm east.
        var cosLat = Math.Cos(lat * Math.PI / 180);
        var utvalg = store.AisTargets
            .Where(t =>
            {
                var dLat = (t.Latitude - lat) * 60;               // nm nordover
                var dLon = (t.Longitude - lon) * 60 * cosLat;     // nm østover
                return dLat * dLat + dLon * dLon <= AisRadiusNm * AisRadiusNm;
            })
            .ToList();
        // The same string instance is returned on cache hits, which lets PushPositionAsync tell a
        // new selection apart by reference.
        return _lastAisJson = JsonSerializer.Serialize(utvalg, AisJsonOptions);
    }

    private async Task PushPositionAsync(string lat, string lon, string heading, string aisJson, string overlays)
    {
        // Ett dytt om gangen.
        if (_pushing)
        {
            return;
        }

        _pushing = true;
        // Første gang sentreres kartet på båten; deretter følges båten bare når brukeren ikke
        // har rørt kartet de siste FollowPauseMs.
        var dytt = _zoomedToBoat
            ? $"if (Date.now() - (window.__seltabexRoert || 0) > {FollowPauseMs}) {{ if (s && s.chaseCamera) m.focusOnLocation({lat}, {lon}); else if (m.keepBoatInView) m.keepBoatInView(0.25); else m.centerOnBoat(); }}"
            : $"m.focusOnLocation({lat}, {lon});";
        // Posisjon, AIS-utvalget (bare når det er nytt), overleggene og minimodus; svaret '1'
        // betyr at kartet var klart.
        var script = $"(function(){{ var m = window.SeltabexMap; if (!m) return '0'; if (m.setHarborModeEnabled) m.setHarborModeEnabled(false); m.updatePosition({lat}, {lon}, {heading});" +
                     (ReferenceEquals(aisJson, _pushedAisJson) ? "" : $" if (m.refreshAisTargets) m.refreshAisTargets({aisJson});") +
                     overlays + RoerScript + " var s = m.getUiState ? m.getUiState() : null; " + dytt +
                     " " + SkjulBannereScript + " return '1'; })()";
        try
        {
            var result = await _browser.EvaluateJavaScriptAsync(script);
            // The result is accepted with or without JSON quotes around the 1.
            if (result is "1" or "\"1\"")
            {
                _zoomedToBoat = true;     // posisjonen satt — følgingen går på
                _pushedAisJson = aisJson; // AIS-utvalget gikk med — ikke send det igjen neste dytt
            }
            else
            {
                // On a '0' or an exception, all fingerprints are cleared so the next push sends
                // everything again.
                ForgetOverlays();
            }
        }
        catch
        {
            ForgetOverlays();
            // Kartet er nyinnlastet/ikke klart — skriptet sendes igjen neste dytt
        }
        finally
        {
            _pushing = false;
        }
    }
}
