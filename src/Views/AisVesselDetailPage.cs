/*
 * Shows the details page for one AIS vessel. SetVessel fills the "seen", facts and position cards
 * from the vessel it is given. It then starts two background loads. One merges fresher vessel data
 * from a search, and the other fetches the vessel's passages and builds a tappable row for each.
 * Both loads compare the MMSI they were started for with _mmsi and drop their result if the page
 * has since been given another vessel. Tapping a passage row opens AisPassageDetailPage with the
 * whole passage list and a loader that fetches that passage's track points on demand.
 */
using System.Globalization;
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Views;

public partial class AisVesselDetailPage : ContentPage
{
    private readonly IApiClient _api;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Identifies the vessel the page currently shows; the async loaders check it before touching
    /// the UI, so a late reply for an earlier vessel is ignored.
    /// </summary>
    private long _mmsi;
    private AisHistoryVessel? _vessel;
    /// <summary>
    /// Backs the passage rows; each row's tap handler holds an index into this list, so it must be
    /// replaced together with the rows.
    /// </summary>
    private List<AisPassageSummary> _ture = new();

    /// <summary>
    /// The colon is escaped so it prints as a literal ':' instead of the culture's time separator.
    /// </summary>
    internal const string Klokken = "HH\\:mm";
    internal const string DatoOgKlokken = "d. MMM yyyy 'kl.' HH\\:mm";

    public event EventHandler<(long Mmsi, DateTime AnchorUtc)>? PassageSelected;

    public AisVesselDetailPage(IApiClient api, IServiceProvider services)
    {
        InitializeComponent();
        _api = api;
        _services = services;

        // Phones get narrower side padding than the layout's default.
        if (DeviceInfo.Current.Idiom == DeviceIdiom.Phone)
            ContentStack.Padding = new Thickness(12, 16, 12, 16);
    }

    public void SetVessel(AisHistoryVessel vessel)
    {
        // The fields are set before either loader starts, because both loaders compare against
        // _mmsi when they finish.
        _vessel = vessel;
        _mmsi = vessel.Mmsi;
        TitleLabel.Text = VesselName(vessel);
        SubtitleLabel.Text = SeltabexMmsi.MedMaerkat(vessel.Mmsi);

        BuildSeen(vessel);
        BuildFacts(vessel);
        BuildPosition(vessel);
        // Neither load is awaited, so the page shows the data it already has at once and updates
        // when each reply arrives.
        _ = HentStamdataAsync(vessel.Mmsi);

        _ = LoadPassagesAsync(vessel.Mmsi);
    }

    private async Task HentStamdataAsync(long mmsi)
    {
        AisVesselSearchResponse? svar;
        // Any failure of the search leaves the page as it is.
        try { svar = await _api.SearchAisVesselsAsync($"{mmsi}", 5); }
        catch { return; }

        // Drops the reply if SetVessel has since been called for another MMSI.
        if (_mmsi != mmsi || svar == null || _vessel == null)
            return;

        if (!FletStamdata(_vessel, svar))
            return;

        // The position card is not rebuilt, since FletStamdata does not change any position
        // fields.
        TitleLabel.Text = VesselName(_vessel);
        BuildSeen(_vessel);
        BuildFacts(_vessel);
    }

    internal static bool FletStamdata(AisHistoryVessel vessel, AisVesselSearchResponse? svar)
    {
        // Takes the first search hit whose MMSI matches exactly. Other hits that only partly match
        // the search text are ignored, and no match means nothing is merged.
        var frisk = svar?.Items?.FirstOrDefault(v => v.Mmsi == vessel.Mmsi);
        if (frisk is null)
            return false;

        // The seen times and point count are always replaced by the search values. The identity
        // and size fields are only filled where the vessel has null, so existing values win. A
        // name made only of whitespace is not null and is therefore kept.
        vessel.FirstSeenUtc = frisk.FirstSeenUtc;
        vessel.LastSeenUtc = frisk.LastSeenUtc;
        vessel.TrackPointCount = frisk.TrackPointCount;
        vessel.Name ??= frisk.Name;
        vessel.ShipType ??= frisk.ShipType;
        vessel.CallSign ??= frisk.CallSign;
        vessel.Imo ??= frisk.Imo;
        vessel.LengthMeters ??= frisk.LengthMeters;
        vessel.BeamMeters ??= frisk.BeamMeters;
        vessel.DraughtMeters ??= frisk.DraughtMeters;
        return true;
    }

    private static string VesselName(AisHistoryVessel v)
        => string.IsNullOrWhiteSpace(v.Name) ? SeltabexMmsi.MedMaerkat(v.Mmsi) : v.Name!.Trim();

    private void BuildSeen(AisHistoryVessel v)
    {
        SeenHost.Children.Clear();
        FyldSet(SeenHost, v);
        // The card is hidden when no row was added.
        SeenCard.IsVisible = SeenHost.Children.Count > 0;
    }

    internal static void FyldSet(Layout host, AisHistoryVessel v)
    {
        AddRow(host, Strings.Get("AisDetail_FoersteGangSet"), FormatMoment(v.FirstSeenUtc));
        AddRow(host, Strings.Get("AisDetail_SenesteGangSet"), FormatMoment(v.LastSeenUtc));

        // The known span is shown only when it is over one day. For example, first seen at 08:00
        // and last seen at 20:00 the same day gives 12 hours, so no row is added.
        var kendt = v.LastSeenUtc - v.FirstSeenUtc;
        if (kendt > TimeSpan.FromDays(1))
            AddRow(host, Strings.Get("AisDetail_KendtI"), FormatSpan(kendt));

        // A count of zero or less is not shown. N0 formats the count with the current culture's
        // group separators.
        if (v.TrackPointCount > 0)
            AddRow(host, Strings.Get("AisDetail_Maalinger"), $"{v.TrackPointCount:N0}");
    }

    private void BuildFacts(AisHistoryVessel v)
    {
        FactsHost.Children.Clear();

        if (!string.IsNullOrWhiteSpace(v.CallSign))
            AddRow(FactsHost, Strings.Get("AisDetail_Kaldesignal"), v.CallSign.Trim());
        if (!string.IsNullOrWhiteSpace(v.ShipType))
            AddRow(FactsHost, Strings.Get("AisDetail_Type"), v.ShipType.Trim());
        FyldMaal(FactsHost, v);

        FactsCard.IsVisible = FactsHost.Children.Count > 0;
    }

    internal static void FyldMaal(Layout host, AisHistoryVessel v)
    {
        if (!string.IsNullOrWhiteSpace(v.Imo))
            AddRow(host, "IMO", v.Imo.Trim());
        // Length and beam are shown together only when both are positive. With only a positive
        // length, a length row is shown alone. A beam without a length is never shown.
        if (v.LengthMeters is > 0 && v.BeamMeters is > 0)
            AddRow(host, Strings.Get("AisDetail_Maal"), $"{v.LengthMeters:0} × {v.BeamMeters:0} m");
        else if (v.LengthMeters is > 0)
            AddRow(host, Strings.Get("AisDetail_Laengde"), $"{v.LengthMeters:0} m");
        if (v.DraughtMeters is > 0)
            AddRow(host, Strings.Get("AisDetail_Dybgang"), $"{v.DraughtMeters:0.0} m");
    }

    private void BuildPosition(AisHistoryVessel v)
    {
        PositionHost.Children.Clear();

        if (v.Latitude is double lat && v.Longitude is double lon)
            AddRow(PositionHost, Strings.Get("AisDetail_Position"),
                $"{GeoMath.FormatCoordinate(lat, lat >= 0 ? "N" : "S")} {GeoMath.FormatCoordinate(lon, lon >= 0 ? "E" : "W")}", mono: true);

        if (v.SpeedOverGroundKnots is double fart)
        {
            // The course is appended only when present, for example 7.5 knots at 182 degrees reads
            // as "7.5 kn · 182°".
            var kurs = v.CourseOverGroundDegrees is double k ? $" · {k:0}°" : "";
            AddRow(PositionHost, Strings.Get("AisDetail_FartKurs"),
                fart.ToString("0.0", CultureInfo.CurrentCulture) + " kn" + kurs, mono: true);
        }
        if (!string.IsNullOrWhiteSpace(v.NavigationStatus))
            AddRow(PositionHost, Strings.Get("AisDetail_Status"), v.NavigationStatus.Trim());
        if (!string.IsNullOrWhiteSpace(v.Destination))
            AddRow(PositionHost, Strings.Get("AisDetail_Destination"), v.Destination.Trim());
        if (v.PositionTimestampUtc is DateTime maalt)
            AddRow(PositionHost, Strings.Get("AisDetail_Maalt"), FormatMoment(maalt));

        PositionCard.IsVisible = PositionHost.Children.Count > 0;
        // The source note is shown when the vessel has a provider name; this method only ever sets
        // it visible.
        if (!string.IsNullOrWhiteSpace(v.ProviderName))
        {
            SourceNoteLabel.Text = Strings.Get("AisDetail_KildeOnline");
            SourceNoteLabel.IsVisible = true;
        }
    }

    private async Task LoadPassagesAsync(long mmsi)
    {
        StatusLabel.Text = Strings.Get("Map_HistoryLoading");
        StatusLabel.IsVisible = true;

        // Null from HentTureAsync means both remote sources failed, or that the passages reply had
        // a null Items list.
        var ture = await HentTureAsync(_api, mmsi);
        // A reply for a vessel the page no longer shows is discarded, and the loading text is left
        // for that vessel's own load to handle.
        if (_mmsi != mmsi)
            return;

        StatusLabel.IsVisible = false;
        if (ture == null)
        {
            StatusLabel.Text = Strings.Get("AisDetail_KunneIkkeHenteSpor");
            StatusLabel.IsVisible = true;
            return;
        }

        VisTure(ture);
    }

    internal static async Task<List<AisPassageSummary>?> HentTureAsync(IApiClient api, long mmsi)
    {
        try
        {
            // Precomputed passages are tried first. A null reply or an exception falls through to
            // building passages from the raw track.
            var svar = await api.GetAisPassagesAsync(mmsi, 100);
            if (svar != null)
                return svar.Items;
        }
        catch
        {
        }

        AisTrackResponse? spor;
        try { spor = await api.GetAisTrackAsync(mmsi, 500); }
        catch { return null; }
        if (spor == null)
            return null;

        // Fleet points are preferred, and own points are used only when the fleet list is empty.
        var punkter = spor.FleetPoints.Count > 0 ? spor.FleetPoints : spor.OwnPoints;

        // Points are sorted by observation time before AisPassages.Sejladser sees them. Each
        // resulting passage is then turned into a summary.
        return AisPassages.Sejladser(punkter.OrderBy(p => p.ObservedUtc).ToList())
            .Select(TilOversigt)
            .ToList();
    }

    /// <summary>
    /// Start and end coordinates come from the first and last point, so every passage passed in
    /// must have at least one point. Duration is rounded to whole seconds, so 59.6 s becomes 60.
    /// </summary>
    private static AisPassageSummary TilOversigt(AisPassage tur) => new()
    {
        StartUtc = tur.StartUtc,
        EndUtc = tur.EndUtc,
        DurationSeconds = (int)Math.Round(tur.Duration.TotalSeconds),
        DistanceNauticalMiles = tur.DistanceNauticalMiles,
        TopSpeedKnots = tur.TopSpeedKnots,
        PointCount = tur.Points.Count,
        StartLatitude = tur.Points[0].Latitude,
        StartLongitude = tur.Points[0].Longitude,
        EndLatitude = tur.Points[^1].Latitude,
        EndLongitude = tur.Points[^1].Longitude,
        IsOpen = false
    };

    private void VisTure(List<AisPassageSummary> ture)
    {
        _ture = ture;
        PassagesHost.Children.Clear();

        for (var i = 0; i < ture.Count; i++)
        {
            // Copies the loop index so each closure keeps its own row number instead of sharing
            // the loop variable, which would end at ture.Count.
            var nummer = i;
            PassagesHost.Children.Add(BuildPassageRow(ture[i], () => AabnTurAsync(nummer)));
        }

        PassagesHintLabel.IsVisible = ture.Count > 0;
        PassagesCard.IsVisible = true;
        // An empty list hides the card and shows a "no passages" message in the status label
        // instead.
        if (ture.Count == 0)
        {
            StatusLabel.Text = Strings.Get("AisDetail_IngenSejladser");
            StatusLabel.IsVisible = true;
            PassagesCard.IsVisible = false;
        }
    }

    /// <summary>
    /// En klikbar ramme om en sejlads.
    /// </summary>
    internal static Border BuildPassageRow(AisPassageSummary tur, Action onTap)
    {
        var dato = new Label
        {
            Text = tur.StartUtc.ToLocalTime().ToString(DatoOgKlokken),
            FontSize = 15
        };
        dato.SetAppThemeColor(Label.TextColorProperty,
            Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));

        var linje = new List<string> { FormatSpan(tur.Duration) };
        // Distances below 0.1 nautical miles are left out, so a passage that barely moved shows
        // only its duration and top speed.
        if (tur.DistanceNauticalMiles >= 0.1)
            linje.Add(tur.DistanceNauticalMiles.ToString("0.0", CultureInfo.CurrentCulture) + " sm");
        if (tur.TopSpeedKnots is double topfart)
            linje.Add(Strings.Get("AisDetail_Top") + " " + topfart.ToString("0.0", CultureInfo.CurrentCulture) + " kn");

        var tal = new Label
        {
            Text = string.Join(" · ", linje),
            FontFamily = "DMMonoLight",
            FontSize = 13
        };
        tal.SetAppThemeColor(Label.TextColorProperty,
            Color.FromArgb("#5A6373"), Color.FromArgb("#8A94A6"));

        var ramme = new Border
        {
            Padding = new Thickness(14, 12),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(8) },
            Content = new VerticalStackLayout { Spacing = 3, Children = { dato, tal } }
        };
        ramme.SetAppThemeColor(VisualElement.BackgroundColorProperty,
            Color.FromArgb("#FFFFFF"), Color.FromArgb("#141C30"));
        // Rows start in the unselected style, with a 1-pixel neutral border.
        MarkerTur(ramme, valgt: false);

        ramme.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(onTap) });

        return ramme;
    }

    internal static void MarkerTur(Border ramme, bool valgt)
    {
        // A selected row gets a 2-pixel amber-toned border. Each theme colour pair is light first
        // and dark second.
        ramme.StrokeThickness = valgt ? 2 : 1;
        ramme.SetAppTheme(Border.StrokeProperty,
            new SolidColorBrush(Color.FromArgb(valgt ? "#D97706" : "#D0D8E8")),
            new SolidColorBrush(Color.FromArgb(valgt ? "#C8A96E" : "#1A2240")));
    }

    private async Task AabnTurAsync(int nummer)
    {
        // Guards against an index that no longer fits _ture.
        if (nummer < 0 || nummer >= _ture.Count)
            return;

        var page = _services.GetRequiredService<AisPassageDetailPage>();
        // The MMSI is copied so the point loader handed to the next page keeps fetching for this
        // vessel even if _mmsi changes later.
        var mmsi = _mmsi;
        var skib = _vessel != null ? VesselName(_vessel) : SeltabexMmsi.MedMaerkat(_mmsi);
        page.SetPassage(skib, _ture, nummer,
            (tur, ct) => HentTurpunkterAsync(_api, mmsi, tur, ct));
        NavigationPage.SetHasNavigationBar(page, false);
        await Navigation.PushAsync(page, false);
    }

    internal static async Task<List<AisTrackPoint>> HentTurpunkterAsync(
        IApiClient api, long mmsi, AisPassageSummary tur, CancellationToken ct)
    {
        // Points already held by the summary are returned without a network call.
        var gemt = tur.Maalinger();
        if (gemt.Count > 0)
            return gemt;

        AisTrackResponse? spor;
        // The request window is widened by one second on each side. Any failure, or a null reply,
        // gives an empty list rather than an exception.
        try { spor = await api.GetAisTrackAsync(mmsi, tur.StartUtc.AddSeconds(-1), tur.EndUtc.AddSeconds(1), 2000, ct); }
        catch { return new List<AisTrackPoint>(); }
        if (spor == null)
            return new List<AisTrackPoint>();

        var punkter = spor.FleetPoints.Count > 0 ? spor.FleetPoints : spor.OwnPoints;
        var fra = tur.StartUtc.AddSeconds(-1);
        var til = tur.EndUtc.AddSeconds(1);
        // The reply is filtered again to the same widened window and sorted, so points outside the
        // passage are dropped.
        return punkter.Where(p => p.ObservedUtc >= fra && p.ObservedUtc <= til)
            .OrderBy(p => p.ObservedUtc).ToList();
    }

    private async Task SelectPassageAsync(DateTime anchorUtc)
    {
        await Navigation.PopModalAsync(animated: false);
        PassageSelected?.Invoke(this, (_mmsi, anchorUtc));
    }

    /// <summary>
    /// En enkelt linje: etiketten oven over vaerdien.
    /// </summary>
    internal static void AddRow(Layout host, string etiket, string vaerdi, bool mono = false)
    {
        // The caption is upper-cased with invariant rules, so it does not depend on the device
        // culture.
        var label = new Label { Text = etiket.ToUpperInvariant(), FontSize = 12, CharacterSpacing = 1 };
        label.SetAppThemeColor(Label.TextColorProperty,
            Color.FromArgb("#5A6373"), Color.FromArgb("#8A94A6"));

        var value = new Label { Text = vaerdi, FontSize = 16 };
        if (mono) value.FontFamily = "DMMonoLight";
        value.SetAppThemeColor(Label.TextColorProperty,
            Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));

        host.Children.Add(new VerticalStackLayout
        {
            Spacing = 2,
            Children = { label, value }
        });
    }

    internal static string FormatMoment(DateTime utc)
    {
        // A time from today reads as the today text plus HH:mm, and a time from yesterday reads as
        // the yesterday text plus HH:mm. Anything else gets the full date.
        var local = utc.ToLocalTime();
        var today = DateTime.Now.Date;
        if (local.Date == today)
            return Strings.Get("AisDetail_IDag") + " " + local.ToString(Klokken);
        if (local.Date == today.AddDays(-1))
            return Strings.Get("AisDetail_IGaar") + " " + local.ToString(Klokken);
        return local.ToString(DatoOgKlokken);
    }

    internal static string FormatSpan(TimeSpan span)
    {
        // From 1.5 days upward, the span is shown as rounded whole days, so 60 hours gives 3.
        // Between one hour and 1.5 days it is shown as hours and minutes, so 26 h 5 min gives "26
        // t 5 min". Below an hour it is shown as whole minutes, never less than 1, so 20 seconds
        // gives "1 min".
        if (span.TotalDays >= 1.5)
            return string.Format(Strings.Get("AisDetail_Doegn"), (int)Math.Round(span.TotalDays));
        if (span.TotalHours >= 1)
            return $"{(int)span.TotalHours} t {span.Minutes} min";
        return $"{Math.Max(1, (int)span.TotalMinutes)} min";
    }

    private async void OnCloseClicked(object sender, TappedEventArgs e)
    {
        await Navigation.PopModalAsync(animated: false);
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true stops the platform's default back handling; the modal is popped instead.
        _ = Navigation.PopModalAsync(animated: false);
        return true;
    }
}
