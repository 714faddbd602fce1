/*
 * Shows one AIS passage from a list: a header, summary rows, the positions heard during it and an
 * embedded web map that draws the route. The caller hands over the list, a start index and an
 * optional point loader through SetPassage; VisTurAsync then loads the points and rebuilds each
 * section, and a counter throws away results from loads that have been overtaken. The map page
 * loads into the WebView once. Until the card has loaded, the passage waits in _ventendeTur, and
 * after each navigation the route is drawn by polling a JavaScript function until it reports
 * success. Tapping a point row marks it and asks the map to highlight that point by its index.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;

namespace Seltabex.Display.Views;

/// <summary>
/// Detaljeside for en enkelt AIS-tur: sammendrag, kortudsnit med ruten og
/// de positioner, der blev hørt undervejs. Der kan bladres mellem turene.
/// </summary>
public partial class AisPassageDetailPage : ContentPage
{
    private readonly IApiClient _api;
    private string _skibsnavn = "";
    /// <summary>
    /// The caller's list is kept as the same reference, not copied.
    /// </summary>
    private List<AisPassageSummary> _ture = new();
    private AisPassageSummary? _tur;
    private List<AisTrackPoint> _punkter = new();
    /// <summary>
    /// Index into _ture. SetPassage clamps it and Bladr checks it, so it stays in range whenever
    /// the list is non-empty.
    /// </summary>
    private int _nummer;
    /// <summary>
    /// When this is null, every passage gets an empty point list, and the map falls back to the
    /// route stored on the summary.
    /// </summary>
    private Func<AisPassageSummary, CancellationToken, Task<List<AisTrackPoint>>>? _hentPunkter;
    /// <summary>
    /// The point row that is currently marked. It is reset to null whenever the rows are rebuilt.
    /// </summary>
    private Border? _valgtRaekke;

    /// <summary>
    /// Passed as the third argument to the map's highlightAisTrackPoint call.
    /// </summary>
    private const int MindsteZoom = 9;
    /// <summary>
    /// The colons are escaped so they print as literal colons rather than the culture's time
    /// separator.
    /// </summary>
    private const string Klokken = "HH\\:mm";
    private const string KlokkenMedSekunder = "HH\\:mm\\:ss";
    /// <summary>
    /// Incremented at the start of every load, so a load that finishes late can tell it is no
    /// longer the newest.
    /// </summary>
    private int _visning;
    /// <summary>
    /// Twelve attempts at 250 ms each give the map about three seconds to become ready before the
    /// page gives up.
    /// </summary>
    private static readonly TimeSpan ChartReadyDelay = TimeSpan.FromMilliseconds(250);
    private const int ChartReadyAttempts = 12;
    /// <summary>
    /// A passage that should be drawn once the map page starts loading; StartChartLoad consumes it.
    /// </summary>
    private AisPassageSummary? _ventendeTur;
    /// <summary>
    /// The passage that is redrawn after each navigation of the browser.
    /// </summary>
    private AisPassageSummary? _tegnTur;
    /// <summary>
    /// Set after the first successful draw. From then on, new passages are drawn directly without
    /// reloading the map page.
    /// </summary>
    private bool _kortKlar;

    public AisPassageDetailPage(IApiClient api)
    {
        InitializeComponent();
        _api = api;
        if (Microsoft.Maui.Devices.DeviceInfo.Current.Idiom == Microsoft.Maui.Devices.DeviceIdiom.Phone)
        {
            ContentStack.Padding = new Thickness(12, 16);
            ChartFrame.HeightRequest = 220;
        }
        else
        {
            ChartFrame.HeightRequest = 520;
        }
        // Cancels navigation to any URL that does not start with "http" (which also covers https),
        // so the browser only follows web addresses.
        ChartBrowser.Navigating += (_, e) =>
        {
            if (!e.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
            }
        };
        // If a passage was queued before the card finished loading, the map load starts here.
        ChartCard.Loaded += (_, _) => StartChartLoad();
        // A newly loaded page has no route on it, so the current passage is drawn again after
        // every navigation.
        ChartBrowser.Navigated += (_, _) =>
        {
            if (_tegnTur is not null)
            {
                _ = TegnTurenAsync(_tegnTur);
            }
        };
    }

    public void SetPassage(string skibsnavn, List<AisPassageSummary> ture, int nummer,
        Func<AisPassageSummary, CancellationToken, Task<List<AisTrackPoint>>>? hentPunkter)
    {
        _skibsnavn = skibsnavn;
        _ture = ture;
        _hentPunkter = hentPunkter;
        // Example: nummer 5 with three passages becomes 2. An empty list gives 0, and VisTurAsync
        // then returns at once because 0 is not below a count of 0.
        _nummer = Math.Clamp(nummer, 0, Math.Max(0, ture.Count - 1));
        VisTur();
    }

    /// <summary>
    /// Fire and forget: errors and completion of the async load are not observed by the caller.
    /// </summary>
    private void VisTur() => _ = VisTurAsync();

    private async Task VisTurAsync()
    {
        if (_nummer < 0 || _nummer >= _ture.Count)
        {
            return;
        }
        var tur = _ture[_nummer];
        _tur = tur;
        // Example: fast paging starts loads 3 and 4. When load 3 finishes, _visning is already 4,
        // so its points are discarded at the check below.
        var minVisning = ++_visning;
        // No cancellation is used; loads that have been overtaken still run, but their results are
        // ignored.
        var punkter = _hentPunkter is null
            ? new List<AisTrackPoint>()
            : await _hentPunkter(tur, CancellationToken.None);
        if (minVisning != _visning)
        {
            return;
        }
        // Must be set before the builders below run, because VisSpringNote, ByggPunkter and
        // TegnTurenAsync all read _punkter.
        _punkter = punkter;

        var fra = tur.StartUtc.ToLocalTime();
        var til = tur.EndUtc.ToLocalTime();
        TitleLabel.Text = fra.ToString("d. MMM yyyy");
        // A passage within one day shows as "10:15-12:40". Otherwise the end date is inserted
        // before the end time.
        SubtitleLabel.Text = fra.Date == til.Date
            ? $"{_skibsnavn} · {fra.ToString(Klokken)}-{til.ToString(Klokken)}"
            : $"{_skibsnavn} · {fra.ToString(Klokken)} - {til:d. MMM} {til.ToString(Klokken)}";

        ByggSammendrag(tur);
        ByggPunkter(tur);
        VisKortudsnit(tur);
        OpdaterBladring();
    }

    private void OpdaterBladring()
    {
        // With one passage or none, the pager is hidden and the arrow states are left untouched.
        PagerBar.IsVisible = _ture.Count > 1;
        if (!PagerBar.IsVisible)
        {
            return;
        }
        // The format string receives a 1-based position and the total, for example 2 and 5.
        PagerLabel.Text = string.Format(
            Strings.Get("AisPassage_TurXAfY"),
            _nummer + 1, _ture.Count);
        // At the first passage the back arrow is dimmed, and at the last one the forward arrow is.
        SaetPil(PrevButton, PrevChevron, _nummer > 0);
        SaetPil(NextButton, NextChevron, _nummer < _ture.Count - 1);
    }

    /// <summary>Viser grænserne uden at skjule pilene: en pil, der ikke kan
    /// bruges, dæmpes og reagerer ikke på tryk.</summary>
    private static void SaetPil(Border knap, Polyline pil, bool kanBruges)
    {
        knap.Opacity = kanBruges ? 1 : 0.3;
        knap.InputTransparent = !kanBruges;
        pil.Opacity = kanBruges ? 1 : 0.6;
    }

    private void OnPrevPassageClicked(object sender, TappedEventArgs e) => Bladr(-1);

    private void OnNextPassageClicked(object sender, TappedEventArgs e) => Bladr(1);

    private void Bladr(int retning)
    {
        var nyt = _nummer + retning;
        if (nyt < 0 || nyt >= _ture.Count)
        {
            return;
        }
        _nummer = nyt;
        VisTur();
        // Tilbage til toppen, så sammendraget er synligt igen.
        ContentScroll.ScrollToAsync(0, 0, false);
    }

    /// <summary>Sammendrag som etiket/værdi-rækker; på større skærme lægges
    /// rækkerne i et gitter med to kolonner.</summary>
    private void ByggSammendrag(AisPassageSummary tur)
    {
        SummaryHost.Children.Clear();
        var fra = tur.StartUtc.ToLocalTime();
        var til = tur.EndUtc.ToLocalTime();

        // AddRow appends the rows to SummaryHost. On larger screens they are regrouped into a grid
        // further down.
        AisVesselDetailPage.AddRow(SummaryHost, Strings.Get("AisPassage_Dato"),
            fra.ToString("d. MMMM yyyy"), mono: false);
        AisVesselDetailPage.AddRow(SummaryHost, Strings.Get("AisPassage_Tidsrum"),
            fra.Date == til.Date
                ? $"{fra.ToString(Klokken)}-{til.ToString(Klokken)}"
                : $"{fra.ToString(Klokken)} - {til:d. MMM} {til.ToString(Klokken)}", mono: true);
        AisVesselDetailPage.AddRow(SummaryHost, Strings.Get("AisPassage_Varighed"),
            AisVesselDetailPage.FormatSpan(tur.Duration), mono: false);
        AisVesselDetailPage.AddRow(SummaryHost, Strings.Get("AisPassage_Distance"),
            $"{tur.DistanceNauticalMiles.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)} sm", mono: true);
        // The top speed row is added only when a value exists, so the row count is five or six.
        if (tur.TopSpeedKnots is double top)
        {
            AisVesselDetailPage.AddRow(SummaryHost, Strings.Get("AisPassage_Topfart"),
                $"{top.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)} kn", mono: true);
        }
        AisVesselDetailPage.AddRow(SummaryHost, Strings.Get("AisPassage_Antal"),
            tur.PointCount.ToString(System.Globalization.CultureInfo.CurrentCulture), mono: true);

        if (DeviceInfo.Current.Idiom != DeviceIdiom.Phone)
        {
            // Rækkerne flyttes over i et gitter med to lige brede kolonner.
            var raekker = SummaryHost.Children.OfType<View>().ToList();
            SummaryHost.Children.Clear();
            var gitter = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                },
                ColumnSpacing = 24,
                RowSpacing = 10,
            };
            // Rows fill left then right, and a new grid row is added on each even index. Example:
            // with five rows, index 4 lands in column 0 of row 2, and the cell to its right stays
            // empty.
            for (var i = 0; i < raekker.Count; i++)
            {
                if (i % 2 == 0)
                {
                    gitter.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                }
                gitter.Add(raekker[i], column: i % 2, row: i / 2);
            }
            SummaryHost.Children.Add(gitter);
        }

        VisSpringNote(tur);
        SummaryCard.IsVisible = true;
    }

    /// <summary>Korte spring er normale AIS-pauser. Kun et spring på mindst
    /// 20 minutter nævnes.</summary>
    private void VisSpringNote(AisPassageSummary tur)
    {
        // The largest time gap between neighbouring points, in list order. With fewer than two
        // points it stays zero and the note is hidden.
        var storstSpring = TimeSpan.Zero;
        for (var i = 1; i < _punkter.Count; i++)
        {
            var spring = _punkter[i].ObservedUtc - _punkter[i - 1].ObservedUtc;
            if (spring > storstSpring)
            {
                storstSpring = spring;
            }
        }

        // The threshold includes its boundary: a gap of exactly 20 minutes shows the note.
        GapNoteLabel.IsVisible = storstSpring >= TimeSpan.FromMinutes(20);
        if (GapNoteLabel.IsVisible)
        {
            GapNoteLabel.Text = string.Format(
                Strings.Get("AisPassage_StortSpring"),
                AisVesselDetailPage.FormatSpan(storstSpring));
        }
    }

    private void ByggPunkter(AisPassageSummary tur)
    {
        PointsHost.Children.Clear();
        _valgtRaekke = null;
        // The row index is what gets sent to the map on tap, so the rows must keep the same order
        // as the points drawn on the map.
        for (var i = 0; i < _punkter.Count; i++)
        {
            PointsHost.Children.Add(ByggPunktRaekke(_punkter[i], i));
        }
        // The hint is shown only when there is more than one point to choose between.
        PointsHintLabel.IsVisible = _punkter.Count > 1;
        PointsCard.IsVisible = _punkter.Count > 0;
    }

    private View ByggPunktRaekke(AisTrackPoint punkt, int nummer)
    {
        var tid = new Label
        {
            Text = punkt.ObservedUtc.ToLocalTime().ToString(KlokkenMedSekunder),
            FontFamily = "DMMonoLight",
            FontSize = 15,
        };
        tid.SetAppThemeColor(Label.TextColorProperty,
            Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));

        var detaljer = new List<string>();
        // Only the values that are present are listed. If both are missing, the label is empty.
        if (punkt.SpeedOverGroundKnots is double speed)
        {
            detaljer.Add($"{speed.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)} kn");
        }
        if (punkt.CourseOverGroundDegrees is double course)
        {
            // Math.Round rounds halves to even, so 2.5 becomes 2, and 359.6 shows as 360°.
            detaljer.Add($"{Math.Round(course)}°");
        }
        var detaljeLabel = new Label
        {
            Text = string.Join(" · ", detaljer),
            FontFamily = "DMMonoLight",
            FontSize = 13,
            HorizontalOptions = LayoutOptions.End,
        };
        detaljeLabel.SetAppThemeColor(Label.TextColorProperty,
            Color.FromArgb("#5A6373"), Color.FromArgb("#8A94A6"));

        var overFila = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 10,
        };
        overFila.Add(tid, column: 0);
        overFila.Add(detaljeLabel, column: 1);

        var kilde = new List<string>
        {
            $"{punkt.Latitude.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture)}, {punkt.Longitude.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture)}",
            Strings.Get(ErEgenBaad(punkt.ReportedByBoatName)
                ? "AisPassage_HeardByOwnVhf"
                : "AisPassage_HeardByOnline"),
        };
        var kildeLabel = new Label
        {
            Text = string.Join("  ·  ", kilde),
            FontFamily = "DMMonoLight",
            FontSize = 11,
        };
        kildeLabel.SetAppThemeColor(Label.TextColorProperty,
            Color.FromArgb("#8A94A6"), Color.FromArgb("#5A6373"));

        var raekke = new Border
        {
            Padding = new Thickness(12, 9),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) },
            Content = new VerticalStackLayout
            {
                Spacing = 2,
                Children = { overFila, kildeLabel },
            },
        };
        SaetHvile(raekke);
        raekke.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(() => _ = VaelgPunktAsync(raekke, nummer)),
        });
        return raekke;
    }

    /// <summary>Markerer rækken og beder kortet fremhæve det tilsvarende punkt.</summary>
    private async Task VaelgPunktAsync(Border raekke, int nummer)
    {
        // Only one row is marked at a time: the previous one is reset first.
        if (_valgtRaekke is not null)
        {
            SaetHvile(_valgtRaekke);
        }
        SaetValgt(raekke);
        _valgtRaekke = raekke;

        try
        {
            // The script returns '0' when the map object or its function is missing. The result is
            // not checked, and any script error is swallowed.
            var script =
                "(function(){ var m = window.SeltabexMap;" +
                $" return (m && m.highlightAisTrackPoint) ? String(m.highlightAisTrackPoint({nummer}, 1, {MindsteZoom})) : '0'; }})()";
            await ChartBrowser.EvaluateJavaScriptAsync(script);
        }
        catch
        {
        }
    }

    private static void SaetHvile(Border ramme)
    {
        ramme.SetAppThemeColor(Border.BackgroundColorProperty,
            Color.FromArgb("#FFFFFF"), Color.FromArgb("#141C30"));
        ramme.SetAppTheme<Brush>(Border.StrokeProperty,
            new SolidColorBrush(Color.FromArgb("#D0D8E8")),
            new SolidColorBrush(Color.FromArgb("#1A2240")));
    }

    private static void SaetValgt(Border ramme)
    {
        ramme.SetAppThemeColor(Border.BackgroundColorProperty,
            Color.FromArgb("#FDECEC"), Color.FromArgb("#2A1520"));
        ramme.SetAppTheme<Brush>(Border.StrokeProperty,
            new SolidColorBrush(Color.FromArgb("#D93A3A")),
            new SolidColorBrush(Color.FromArgb("#D93A3A")));
    }

    private void VisKortudsnit(AisPassageSummary tur)
    {
        // Without a base URL, the map card is hidden and any waiting passage is dropped.
        ChartCard.IsVisible = !string.IsNullOrEmpty(_api.BaseUrl);
        if (!ChartCard.IsVisible)
        {
            _ventendeTur = null;
            return;
        }
        // Once the map is ready, the new passage is drawn in place without reloading the page.
        if (_kortKlar)
        {
            _ = TegnTurenAsync(tur);
            return;
        }
        _ventendeTur = tur;
        ChartPlaceholder.IsVisible = true;
        // If the card has not loaded yet, its Loaded handler starts the load later using
        // _ventendeTur.
        if (ChartCard.IsLoaded)
        {
            StartChartLoad();
        }
    }

    private void StartChartLoad()
    {
        // The waiting passage is cleared when taken, so each queued passage starts at most one
        // load.
        var tur = _ventendeTur;
        if (tur is null)
        {
            return;
        }
        _ventendeTur = null;
        var baseUrl = _api.BaseUrl;
        if (string.IsNullOrEmpty(baseUrl))
        {
            return;
        }
        // Set before changing Source, so the Navigated handler already knows which passage to
        // draw.
        _tegnTur = tur;
        ChartBrowser.Source = MapPageUrl.Build(
            baseUrl,
            "maps-app/index.html",
            null,
            _api.BearerTokenValue,
            false);
    }

    private async Task TegnTurenAsync(AisPassageSummary tur)
    {
        // Uses the loaded points when there are any. Otherwise it falls back to the route carried
        // by the summary.
        var rute = _punkter.Count > 0
            ? _punkter.Select(p => (p.Latitude, p.Longitude)).ToList()
            : tur.Rute();
        // Invariant formatting yields JavaScript literals such as {lat:55.1,lon:10.2}. A comma
        // decimal mark would break the array.
        var ruteJs = string.Join(",", rute.Select(p => "{lat:" + p.Item1.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",lon:" + p.Item2.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}"));
        // Draws the route, hides the harbour banner and, once only (the style id is checked
        // first), injects a style that hides the disclaimer. It returns '1' only when showAisTrack
        // exists.
        var script =
            "(function(){ var m = window.SeltabexMap; if (!m || !m.showAisTrack) return '0'; m.showAisTrack([" + ruteJs + "], { padding: 28, maxZoom: 15, duration: 0 }); var e = document.getElementById('harborBanner'); if (e) e.style.display = 'none'; if (!document.getElementById('aisNoDisclaimer')) { var s = document.createElement('style'); s.id = 'aisNoDisclaimer'; s.textContent = '#disclaimer{display:none !important}'; document.head.appendChild(s); } return '1'; })()";

        // The delay comes before every attempt, including the first, so the page gets time to set
        // up its map object.
        for (var attempt = 0; attempt < ChartReadyAttempts; attempt++)
        {
            await Task.Delay(ChartReadyDelay);
            try
            {
                var resultat = await ChartBrowser.EvaluateJavaScriptAsync(script);
                // Accepts "1" either bare or wrapped in quotes.
                if (resultat == "1" || resultat == "\"1\"")
                {
                    _kortKlar = true;
                    ChartPlaceholder.IsVisible = false;
                    return;
                }
            }
            catch
            {
            }
        }
        // When every attempt fails, the placeholder stays visible with a message, and _kortKlar
        // stays false.
        ChartPlaceholder.Text = Strings.Get("AisPassage_KortetKomIkke");
    }

    private async void OnCloseClicked(object sender, TappedEventArgs e)
    {
        await Navigation.PopAsync(false);
    }

    protected override bool OnBackButtonPressed()
    {
        // Pops without animation and returns true, so the system back handling does not also run.
        _ = Navigation.PopAsync(false);
        return true;
    }

    private static bool ErEgenBaad(string boatName)
    {
        // Returns false when the reported name is blank or no own boat name can be found.
        // Otherwise the names are compared trimmed and case-insensitively, so " Havørn " matches
        // "havørn".
        if (string.IsNullOrWhiteSpace(boatName) ||
            IPlatformApplication.Current?.Services.GetService<LiveDataStore>()?.BoatSettings?.BoatName is not string egetNavn)
        {
            return false;
        }

        return string.Equals(
            boatName.Trim(),
            egetNavn.Trim(),
            StringComparison.OrdinalIgnoreCase);
    }
}
