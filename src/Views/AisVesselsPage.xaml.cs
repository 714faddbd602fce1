/*
 * A MAUI page that lists AIS vessels. With an empty search box it shows nearby targets reported
 * within the last 30 minutes; otherwise it shows up to 25 matches from the vessel search. Each
 * refresh clears the list and increments a counter, and the loaders compare that counter after
 * their network call so they can drop stale results. Typing restarts a 350 ms debounce that
 * refreshes on the main thread, while enter, clear and pull-to-refresh reload at once. Tapping a
 * row opens a modal detail page, and a passage chosen there closes that page and is re-raised
 * through PassageSelected.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Views;

public partial class AisVesselsPage : ContentPage
{
    /// <summary>
    /// Age cutoff for the unsearched list: a target whose position timestamp, or last update if it
    /// has none, is older than this is left out.
    /// </summary>
    private static readonly TimeSpan StadigHer = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Debounce delay after a keystroke before the search refresh runs.
    /// </summary>
    private static readonly TimeSpan SoegePause = TimeSpan.FromMilliseconds(350);

    private readonly IApiClient _api;
    private readonly IServiceProvider _services;
    private readonly LiveDataStore _store;
    /// <summary>
    /// Token source of the pending debounce; each keystroke, enter or clear cancels it, so only the
    /// last typed text triggers a refresh.
    /// </summary>
    private CancellationTokenSource? _soegning;
    /// <summary>
    /// Generation counter incremented by every RefreshAsync; loaders capture it before awaiting and
    /// abandon their result if it has changed.
    /// </summary>
    private int _opdatering;

    public AisVesselsPage(IApiClient api, IServiceProvider services, LiveDataStore store)
    {
        InitializeComponent();
        _api = api;
        _services = services;
        _store = store;
        // Fire-and-forget first load; API exceptions are caught inside the loaders.
        Loaded += (_, _) => _ = RefreshAsync();
    }

    /// <summary>
    /// Raised with the passage id and time chosen on the detail page, after that modal page has
    /// been popped.
    /// </summary>
    public event EventHandler<(long Passage, DateTime Tid)>? PassageSelected;

    /// <summary>
    /// Nautical miles from own position in the store to the vessel, or null when either position is
    /// missing; haversine meters are divided by 1852, so 3704 m gives 2.0.
    /// </summary>
    private double? AfstandTil(AisHistoryVessel v)
    {
        var pos = _store.Position;
        if (pos is null) return null;
        if (v.Latitude is not double lat || v.Longitude is not double lon) return null;
        return GeoMath.HaversineMeters(pos.LatitudeDegrees, pos.LongitudeDegrees, lat, lon) / 1852d;
    }

    /// <summary>
    /// Degrees and decimal minutes with hemisphere letters, invariant culture so the separator is a
    /// dot; 55.5, -12.25 gives 55°30.000'N 12°15.000'W.
    /// </summary>
    private static string FormatPosition(double lat, double lon)
    {
        string Del(double vaerdi, string positiv, string negativ)
        {
            var retning = vaerdi >= 0 ? positiv : negativ;
            // The sign is dropped here and carried by the letter; the cast truncates toward zero.
            var grader = (int)Math.Abs(vaerdi);
            var minutter = (Math.Abs(vaerdi) - grader) * 60;
            return $"{grader}°{minutter.ToString("00.000", System.Globalization.CultureInfo.InvariantCulture)}'{retning}";
        }

        return $"{Del(lat, "N", "S")} {Del(lon, "E", "W")}";
    }

    private async Task RefreshAsync()
    {
        // Empty or whitespace-only input selects the live "now" list.
        var soeg = SearchEntry.Text?.Trim() ?? "";
        // Incrementing before any await marks every loader still in flight as stale.
        _opdatering++;

        ClearLabel.IsVisible = soeg.Length > 0;
        // Old rows and the heading go away and the loading text appears before the network call.
        ListHost.Children.Clear();
        SectionLabel.IsVisible = false;

        StatusLabel.Text = Strings.Get("AisList_Henter");
        StatusLabel.IsVisible = true;

        if (soeg.Length == 0)
            await VisNuAsync();
        else
            await VisSoegningAsync(soeg);
    }

    private async Task VisNuAsync()
    {
        List<AisTarget>? data;
        // Captured before the await so the check after it can detect a newer refresh.
        var nummer = _opdatering;
        // Any exception is treated like a null result and shown as a fetch failure.
        try { data = await _api.GetNearbyAisTargetsAsync(); }
        catch { data = null; }

        // Brugeren er gået videre til en søgning, eller en nyere opdatering er startet.
        if (nummer != _opdatering) return;

        if (data is null)
        {
            Vis(Strings.Get("AisList_KunneIkkeHente"));
            return;
        }

        // Compared in UTC; targets without a position timestamp fall back to LastUpdatedUtc for
        // both the filter and the newest-first order.
        var graense = DateTime.UtcNow - StadigHer;
        var nyligeSom = data
            .Where(m => (m.PositionTimestampUtc ?? m.LastUpdatedUtc) >= graense)
            .OrderByDescending(m => m.PositionTimestampUtc ?? m.LastUpdatedUtc)
            .ToList();

        if (nyligeSom.Count == 0)
        {
            Vis(Strings.Get("AisList_IngenSkibeLigeNu"));
            return;
        }

        StatusLabel.IsVisible = false;
        SectionLabel.Text = Strings.Format("AisList_SESLIGENU", nyligeSom.Count);
        SectionLabel.IsVisible = true;
        foreach (var m in nyligeSom)
            ListHost.Children.Add(BuildRow(FraTarget(m)));
    }

    private async Task VisSoegningAsync(string soeg)
    {
        AisVesselSearchResponse? resultat;
        var nummer = _opdatering;
        // Asks for at most 25 hits; Total can exceed Items.Count when more vessels match.
        try { resultat = await _api.SearchAisVesselsAsync(soeg, 25); }
        catch { resultat = null; }

        // Brugeren er gået videre til en ny søgning, eller en nyere opdatering er startet.
        if (nummer != _opdatering) return;

        if (resultat is null)
        {
            Vis(Strings.Get("AisList_KunneIkkeHente"));
            return;
        }

        if (resultat.Items.Count == 0)
        {
            Vis(Strings.Format("AisList_IngenTraef", soeg));
            return;
        }

        StatusLabel.IsVisible = false;
        // When more matches exist than were returned, the heading shows both counts, e.g. 25 of
        // 60; otherwise only the found count.
        SectionLabel.Text = resultat.Total > resultat.Items.Count
            ? Strings.Format("AisList_VISERAF", resultat.Items.Count, resultat.Total)
            : Strings.Format("AisList_FUNDET", resultat.Items.Count);
        SectionLabel.IsVisible = true;

        foreach (var v in resultat.Items)
            ListHost.Children.Add(BuildRow(v));
    }

    /// <summary>
    /// Shows a message in the status label; the list stays empty because RefreshAsync already
    /// cleared it.
    /// </summary>
    private void Vis(string besked)
    {
        StatusLabel.Text = besked;
        StatusLabel.IsVisible = true;
    }

    /// <summary>
    /// Adapts a live target to the record that rows and the detail page use; first and last seen
    /// both get the single report time.
    /// </summary>
    private static AisHistoryVessel FraTarget(AisTarget m) => new()
    {
        Mmsi = m.Mmsi,
        Name = m.ShipName,
        ShipType = m.ShipType,
        CallSign = m.CallSign,
        Imo = m.Imo,
        LengthMeters = m.LengthMeters,
        BeamMeters = m.BeamMeters,
        DraughtMeters = m.DraughtMeters,
        FirstSeenUtc = m.PositionTimestampUtc ?? m.LastUpdatedUtc,
        LastSeenUtc = m.PositionTimestampUtc ?? m.LastUpdatedUtc,
        Latitude = m.Latitude,
        Longitude = m.Longitude,
        SpeedOverGroundKnots = m.SpeedOverGroundKnots,
        CourseOverGroundDegrees = m.CourseOverGroundDegrees,
        NavigationStatus = m.NavigationStatus,
        Destination = m.Destination,
        PositionTimestampUtc = m.PositionTimestampUtc,
        ProviderName = m.ProviderName,
    };

    private async Task AabnDetaljeAsync(AisHistoryVessel v)
    {
        // A new detail page is resolved per tap, so the handler below attaches only to this
        // instance.
        var detalje = _services.GetRequiredService<AisVesselDetailPage>();
        detalje.SetVessel(v);
        detalje.PassageSelected += (_, valg) =>
        {
            // Detaljevisningen er modal over denne liste.
            _ = Navigation.PopModalAsync(false);
            // Re-raised right after the pop is started, without awaiting it.
            PassageSelected?.Invoke(this, valg);
        };

        // Wrapped in a NavigationPage whose bar is hidden for the detail page, then pushed modally
        // without animation.
        var navigering = new NavigationPage(detalje);
        NavigationPage.SetHasNavigationBar(detalje, false);
        await Navigation.PushModalAsync(navigering, false);
    }

    /// <summary>Et skib i listen: navn, type, fart/kurs, position, afstand og alder. Tryk åbner detaljerne.</summary>
    private View BuildRow(AisHistoryVessel v)
    {
        var navn = new Label
        {
            Text = string.IsNullOrWhiteSpace(v.Name) ? $"MMSI {v.Mmsi}" : v.Name.Trim(),
            FontSize = 16,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        navn.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#0F1A2E"), Color.FromArgb("#E8EDF5"));

        // Age since LastSeenUtc sits in an auto-width column while the name takes the remaining
        // width and truncates.
        var alder = new Label { Text = FormatAlder(DateTime.UtcNow - v.LastSeenUtc), FontSize = 13, VerticalOptions = LayoutOptions.Center };
        alder.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#5A6373"), Color.FromArgb("#8A94A6"));
        var top = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        top.Add(navn, 0, 0);
        top.Add(alder, 1, 0);

        // Only present fields are joined with middle dots, so a vessel with just a type shows only
        // that.
        var dele = new List<string>();
        if (!string.IsNullOrWhiteSpace(v.ShipType)) dele.Add(v.ShipType.Trim());
        // Speed and distance follow the current culture, unlike the position, which stays
        // invariant.
        if (v.SpeedOverGroundKnots is double sog) dele.Add(sog.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " kn");
        if (v.CourseOverGroundDegrees is double cog) dele.Add($"{cog:0}°");
        if (AfstandTil(v) is double sm) dele.Add(sm.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " sm");
        if (v.Latitude is double lat && v.Longitude is double lon) dele.Add(FormatPosition(lat, lon));
        var linje = new Label { Text = string.Join(" · ", dele), FontFamily = "DMMonoLight", FontSize = 13 };
        linje.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#5A6373"), Color.FromArgb("#8A94A6"));

        var ramme = new Border
        {
            Padding = new Thickness(14, 12),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(8) },
            Content = new VerticalStackLayout { Spacing = 3, Children = { top, linje } }
        };
        ramme.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#FFFFFF"), Color.FromArgb("#141C30"));
        // Gives the row border the detail page's unselected styling.
        AisVesselDetailPage.MarkerTur(ramme, valgt: false);
        // Each row's command captures its own vessel.
        ramme.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => _ = AabnDetaljeAsync(v)) });
        return ramme;
    }

    /// <summary>
    /// Buckets by truncated whole units: 59 s gives the "just now" text, 90 min gives "1 t", 30 h
    /// gives one day through a format string.
    /// </summary>
    private static string FormatAlder(TimeSpan alder)
    {
        if (alder < TimeSpan.FromMinutes(1)) return Strings.Get("AisList_LigeNu");
        if (alder < TimeSpan.FromHours(1)) return $"{(int)alder.TotalMinutes} min";
        if (alder < TimeSpan.FromDays(1)) return $"{(int)alder.TotalHours} t";
        return string.Format(Strings.Get("AisDetail_Doegn"), (int)alder.TotalDays);
    }

    // ---- Søgning ----

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Clear-button visibility follows the raw text, while RefreshAsync trims it later.
        ClearLabel.IsVisible = !string.IsNullOrEmpty(e.NewTextValue);
        _soegning?.Cancel();
        _soegning = new CancellationTokenSource();
        var token = _soegning.Token;
        // The delay runs off the UI thread; the refresh is marshalled back to the main thread
        // because it touches controls.
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(SoegePause, token); }
            catch (OperationCanceledException) { return; }
            // Catches a cancellation that arrives just after the delay completed.
            if (token.IsCancellationRequested) return;
            await MainThread.InvokeOnMainThreadAsync(() => RefreshAsync());
        });
    }

    private void OnSearchCompleted(object? sender, EventArgs e)
    {
        // Enter skips the pending debounce and refreshes immediately.
        _soegning?.Cancel();
        _ = RefreshAsync();
    }

    private void OnClearTapped(object? sender, TappedEventArgs e)
    {
        // After the text is emptied, any pending debounce is cancelled and the live list reloads
        // at once.
        SearchEntry.Text = "";
        _soegning?.Cancel();
        _ = RefreshAsync();
    }

    private async void OnRefreshing(object? sender, EventArgs e)
    {
        // The pull-to-refresh spinner is stopped even if the refresh throws.
        try { await RefreshAsync(); }
        finally { ListRefresh.IsRefreshing = false; }
    }

    private async void OnCloseClicked(object? sender, TappedEventArgs e) =>
        await Navigation.PopModalAsync(false);

    /// <summary>
    /// The hardware back button closes this modal page; returning true marks the press as handled.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        _ = Navigation.PopModalAsync(false);
        return true;
    }
}
