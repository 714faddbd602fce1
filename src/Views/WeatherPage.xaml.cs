/*
 * Shows a weather forecast, maritime warnings and a source line for either the boat's live GPS
 * position or a saved fixed place, and lets the user search for a place to save instead. Loaded
 * starts an immediate fetch plus a repeating timer and subscribes to store updates, and Unloaded
 * undoes both. RefreshAsync picks coordinates from the settings, resolves a label, fetches the
 * forecast and ends in either ShowStatus or ShowForecast, followed by UpdateSourceLine and a
 * background warnings load. _shownForecast lets a theme change redraw without fetching, and
 * searches share one cancellation source so that only the newest query fills the result list.
 */
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Seltabex.Display.Views;

public partial class WeatherPage : ContentView
{
    #region Constants

    /// <summary>
    /// Refresh period handed to System.Timers.Timer in Loaded: 20 minutes is 1,200,000 ms.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(20);
    /// <summary>
    /// Page widths below this many device-independent units switch the day row to the phone layout
    /// in SizeChanged.
    /// </summary>
    private const double PhoneBreakpointDip = 600;
    private const double PhoneDayCardWidth = 132;

    #endregion

    #region Fields

    private readonly LiveDataStore _store;
    private readonly IApiClient _api;
    private readonly IServiceProvider _services;
    private readonly ISettingsService _settings;
    private readonly WeatherDayCardView[] _dayCards;

    private System.Timers.Timer? _refreshTimer;
    /// <summary>
    /// Local copy of the place settings, set on Loaded and by SaveLocationAsync; RefreshAsync
    /// prefers it over the store's copy, so a just-saved choice applies on the very next refresh.
    /// </summary>
    private WeatherDisplaySettings? _weatherSettings;
    /// <summary>
    /// While false, every store update triggers an immediate refresh rather than waiting for the
    /// timer.
    /// </summary>
    private bool _locationResolved;

    /// <summary>
    /// Hvilke koordinater kilden-linjen viser data for, og hvornaar de blev hentet.
    /// </summary>
    private bool _kildeErBaadensPosition;
    private double _kildeLat;
    private double _kildeLon;
    private DateTime? _hentetUtc;

    /// <summary>Den seneste <see cref="WeatherForecast"/> der faktisk blev vist - til at tegne om ved temaskift uden et frisk hent.</summary>
    private WeatherForecast? _shownForecast;
    /// <summary>
    /// Belongs to the newest search; each new search cancels the one before it.
    /// </summary>
    private CancellationTokenSource? _searchCts;

    /// <summary>
    /// Passed to the day detail page together with _warnings when a card is tapped.
    /// </summary>
    private string _currentLocationLabel = "";
    /// <summary>
    /// Starts empty and is replaced only by a non-null warnings result.
    /// </summary>
    private List<MaritimeWarning> _warnings = [];

    #endregion

    /// <summary>Kort ugedagsnavn - "FRE", "LOE" - til overskriften paa det enkelte dagskort.</summary>
    private static string ShortWeekday(DayOfWeek day)
        => System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedDayName(day)
            .ToUpper(System.Globalization.CultureInfo.CurrentCulture);

    #region Constructor

    public WeatherPage(LiveDataStore store, IApiClient api, IServiceProvider services, ISettingsService settings)
    {
        // Must run before any named element such as RootGrid or the day cards is touched.
        InitializeComponent();

        // 10 px i hver side paa en telefon, 28 ellers
        if (DeviceInfo.Current.Idiom == DeviceIdiom.Phone)
            RootGrid.Padding = new Thickness(10d, 16d, 10d, 12d);

        _store = store;
        _api = api;
        _services = services;
        _settings = settings;

        if (Application.Current is { } app)
        {
            // Redraws from the stored forecast because ShowForecast recomputes the card and
            // temperature colours; the existing location label is reused, so nothing is fetched.
            app.RequestedThemeChanged += (_, _) =>
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (_shownForecast != null)
                        ShowForecast(_shownForecast, LocationLabel.Text ?? "");
                });
        }

        SizeChanged += (_, _) =>
        {
            // SizeChanged affyres ogsaa foer siden har faaet en bredde (Width == -1) - ikke et nyt smalt vindue.
            if (Width <= 0)
                return;
            // For example, width 500 gives the phone layout: each card is 132 wide and columns
            // size to content; width 800 sets WidthRequest to -1, clearing the fixed width, and
            // the star columns share the row equally.
            bool phone = Width < PhoneBreakpointDip;
            foreach (WeatherDayCardView card in _dayCards)
                card.WidthRequest = phone ? PhoneDayCardWidth : -1;
            for (int col = 0; col < DaysGrid.ColumnDefinitions.Count; col++)
                DaysGrid.ColumnDefinitions[col].Width = phone ? GridLength.Auto : GridLength.Star;
        };

        _dayCards = [Day0Card, Day1Card, Day2Card, Day3Card, Day4Card];

        // Runs each time the page is loaded and is paired with Unloaded, so the timer and
        // subscription exist only while the page is shown.
        Loaded += (_, _) =>
        {
            _weatherSettings = _store.WeatherSettings;
            _ = RefreshAsync();
            _refreshTimer = new System.Timers.Timer(RefreshInterval.TotalMilliseconds) { AutoReset = true };
            // Elapsed is raised off the UI thread, so the refresh is marshalled to the main thread
            // before it touches any labels.
            _refreshTimer.Elapsed += (_, _) => MainThread.BeginInvokeOnMainThread(() => _ = RefreshAsync());
            _refreshTimer.Start();
            _store.Updated += OnStoreUpdated;
        };

        Unloaded += (_, _) =>
        {
            _refreshTimer?.Stop();
            _refreshTimer?.Dispose();
            _refreshTimer = null;
            // Without this unsubscription, store updates would keep refreshing a page that is no
            // longer shown.
            _store.Updated -= OnStoreUpdated;
        };
    }

    #endregion

    #region Event Handlers

    private void OnStoreUpdated(object? sender, EventArgs e)
    {
        // Re-renders the source line on every store update so its "fetched ... ago" text keeps
        // ageing.
        MainThread.BeginInvokeOnMainThread(UpdateSourceLine);
        // foerste GPS-punkt kan komme efter Loaded - saa skal vejret hentes med det samme og ikke vente
        // paa intervallet. Naar stedet er fundet, klarer RefreshInterval-timeren resten.
        if (_locationResolved)
            return;
        MainThread.BeginInvokeOnMainThread(() => _ = RefreshAsync());
    }

    private async void OnDayCardTapped(object? sender, EventArgs e)
    {
        if (sender is not WeatherDayCardView card || card.Day is not { } day)
            return;

        // The stopwatch is handed to the detail page as OpenedClock and is also used to log how
        // long the modal push took.
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        WeatherDayDetailPage page = _services.GetRequiredService<WeatherDayDetailPage>();
        page.SetDay(day, card.DateLabelText, _currentLocationLabel, _warnings);
        page.OpenedClock = clock;
        NavigationPage navigationPage = new(page);
        NavigationPage.SetHasNavigationBar(page, false);
        // Pushed modally without animation, inside a NavigationPage whose bar is hidden.
        await Navigation.PushModalAsync(navigationPage, false);
        DebugLog.Write("Vejr", $"Dagen åbnet: siden fremme efter {clock.ElapsedMilliseconds} ms");
    }

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
        => _ = SearchAsync(250);

    private async void OnSearchClicked(object? sender, EventArgs e)
        => await SearchAsync(0);

    private async void OnSearchResultTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Border border || border.BindingContext is not WeatherLocationSearchResult result)
            return;

        // Display name, for example Name "A" and Admin1 "B" give "A, B"; an empty Admin1 leaves
        // just "A".
        string name = result.Admin1 is { Length: > 0 } admin1 ? result.Name + ", " + admin1 : result.Name;
        BindableLayout.SetItemsSource(SearchResultsList, null);
        SearchResultsList.IsVisible = false;
        // Clearing the entry also fires OnSearchTextChanged with an empty query, which cancels any
        // pending search.
        SearchEntry.Text = "";
        await SaveLocationAsync(false, name, result.Latitude, result.Longitude);
    }

    private async void OnResetLocationTapped(object? sender, TappedEventArgs e)
        => await SaveLocationAsync(true, null, null, null);

    private async void OnRefreshRequested(object? sender, EventArgs e)
    {
        await RefreshAsync();
        // Stops the pull-to-refresh spinner once RefreshAsync returns, whether it showed a
        // forecast or a status text.
        WeatherRefreshView.IsRefreshing = false;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Henter vejret til den position der har foerste prioritet (manuelt sat sted - ellers
    /// baaden) og fylder siden.
    /// </summary>
    private async Task RefreshAsync()
    {
        WeatherDisplaySettings? settings = _weatherSettings ?? _store.WeatherSettings;
        // Nothing can be fetched without settings, or in fixed mode when no fixed latitude is
        // saved.
        if (settings == null || (!settings.UseBoatPosition && settings.FixedLatitude == null))
        {
            ShowStatus(Strings.Get("Weather_NoPlaceChosen"));
            return;
        }

        double latitude;
        double longitude;
        string locationLabel;
        if (settings.UseBoatPosition)
        {
            PositionInfo? position = _store.Position;
            if (position == null)
            {
                // Reset so that the next store update, which may carry the first GPS fix, retries
                // at once.
                _locationResolved = false;
                ShowStatus(Strings.Get("Weather_WaitingForGps"));
                return;
            }

            latitude = position.LatitudeDegrees;
            longitude = position.LongitudeDegrees;
            _locationResolved = true;
            locationLabel = await ResolveBoatLocationLabelAsync(latitude, longitude);
        }
        else
        {
            latitude = settings.FixedLatitude!.Value;
            longitude = settings.FixedLongitude!.Value;
            // Fixed mode is reached only with a latitude set; the label falls back to "VALGT STED"
            // when no name was saved.
            locationLabel = settings.FixedLocationName?.ToUpperInvariant() ?? "VALGT STED";
        }

        WeatherForecast? forecast = await _api.GetWeatherForecastAsync(latitude, longitude, locationLabel);

        // A null forecast means the call failed, and the reason is taken from LastError; an empty
        // Days list is caught here too because ShowForecast reads Days[0].
        if (forecast == null || forecast.Days.Count == 0)
        {
            string? reason = forecast != null ? "(tomt svar)" : _api.LastError;
            ShowStatus(Strings.Get("Weather_FetchFailed") + (string.IsNullOrWhiteSpace(reason) ? "" : "\n" + reason));
            return;
        }

        // The source fields change only after a successful fetch, so they always describe the
        // forecast now on screen.
        _currentLocationLabel = locationLabel;
        ResetLocationLabel.IsVisible = !settings.UseBoatPosition;
        _kildeErBaadensPosition = settings.UseBoatPosition;
        _kildeLat = latitude;
        _kildeLon = longitude;
        _hentetUtc = forecast.FetchedAtUtc;
        ShowForecast(forecast, locationLabel);
        UpdateSourceLine();
        // Warnings load fire-and-forget after the forecast is drawn; a null result keeps the
        // previous list.
        _ = LoadWarningsAsync(latitude, longitude);
    }

    private async Task LoadWarningsAsync(double latitude, double longitude)
    {
        List<MaritimeWarning>? warnings = await _api.GetMaritimeWarningsAsync(latitude, longitude, Strings.Language);
        if (warnings == null)
            return;

        _warnings = warnings;
        WarningsView.SetWarnings(warnings);
    }

    private void UpdateSourceLine()
    {
        // The line stays hidden when nothing has been fetched and no forecast is showing.
        if (_hentetUtc == null && !ForecastContent.IsVisible)
        {
            SourceLabel.IsVisible = false;
            return;
        }

        // Builds the source text, then " · ", then the age text, for example the boat-position
        // text followed by the minutes since fetch.
        List<string> parts = [Strings.Get(_kildeErBaadensPosition ? "Weather_KildeBaadensPosition" : "Weather_KildeValgtSted")];
        if (_hentetUtc is { } hentetUtc)
            parts.Add(Alder(hentetUtc));

        SourceLabel.Text = string.Join(" · ", parts);
        SourceLabel.IsVisible = true;
    }

    private static string Alder(DateTime hentetUtc)
    {
        // The buckets truncate: 30 s gives "just now", 90 min gives 1 hour, and 36 h gives 1 day.
        TimeSpan age = DateTime.UtcNow - hentetUtc;
        if (age < TimeSpan.FromMinutes(1))
            return Strings.Get("Weather_HentetLigeNu");
        if (age < TimeSpan.FromHours(1))
            return Strings.Format("Weather_HentetMin", (int)age.TotalMinutes);
        if (age < TimeSpan.FromHours(24))
            return Strings.Format("Weather_HentetTimer", (int)age.TotalHours);
        return Strings.Format("Weather_HentetDoegn", (int)age.TotalDays);
    }

    private async Task SaveLocationAsync(bool useBoatPosition, string? fixedName, double? fixedLatitude, double? fixedLongitude)
    {
        WeatherDisplaySettings settings = new()
        {
            Enabled = _weatherSettings?.Enabled ?? true,
            UseBoatPosition = useBoatPosition,
            FixedLocationName = fixedName,
            FixedLatitude = fixedLatitude,
            FixedLongitude = fixedLongitude
        };
        // Assigned before the save call so the following RefreshAsync already uses the new place.
        _weatherSettings = settings;
        await _api.SetWeatherDisplaySettingsAsync(settings, _settings.GetOrCreateDeviceId());
        await RefreshAsync();
    }

    private async Task<string> ResolveBoatLocationLabelAsync(double latitude, double longitude)
    {
        // Reverse-geocodes the boat position; a blank answer falls back to the upper-cased
        // boat-position source text.
        string? name = await _api.GetWeatherLocationNameAsync(latitude, longitude);
        if (!string.IsNullOrWhiteSpace(name))
            return name.ToUpperInvariant();
        return Strings.Get("Weather_KildeBaadensPosition").ToUpperInvariant();
    }

    private void ShowStatus(string text)
    {
        // Cleared so that a theme change does not redraw a forecast the status text has replaced.
        _shownForecast = null;
        StatusLabel.Text = text;
        StatusLabel.IsVisible = true;
        ForecastContent.IsVisible = false;
        SourceLabel.IsVisible = false;
    }

    private void ShowForecast(WeatherForecast forecast, string locationLabel)
    {
        _shownForecast = forecast;
        StatusLabel.IsVisible = false;
        ForecastContent.IsVisible = true;
        LocationLabel.Text = locationLabel;
        SummaryTextLabel.Text = WeatherSummaryText.Overall(forecast.Days);

        // Days[0] is today's entry; RefreshAsync only calls this with at least one day.
        WeatherDay today = forecast.Days[0];
        var (todayEmoji, todayDescription) = WeatherCodeMapper.Describe(today.WeatherCode);
        TodayEmojiIcon.Emoji = todayEmoji;
        TodayTempLabel.Text = $"{today.TempMaxC:0}° / {today.TempMinC:0}°";
        TodayDescriptionLabel.Text = todayDescription;
        TodayCard.Background = WeatherColors.CardBackground(today.WeatherCode, 1.5f);
        TodayTempLabel.TextColor = WeatherColors.Temperature(today.TempMaxC);

        // Five cards; with a 3-day forecast, cards 3 and 4 are hidden, and days beyond five are
        // not shown.
        for (int i = 0; i < _dayCards.Length; i++)
        {
            if (i >= forecast.Days.Count)
            {
                _dayCards[i].IsVisible = false;
                continue;
            }

            WeatherDay day = forecast.Days[i];
            var (emoji, description) = WeatherCodeMapper.Describe(day.WeatherCode);
            // Index 0 is "today", index 1 is "tomorrow", and later days use the upper-cased
            // abbreviated weekday of the current culture.
            string dateLabel = i switch
            {
                0 => Strings.Get("Weather_Today"),
                1 => Strings.Get("Weather_Tomorrow"),
                _ => ShortWeekday(day.DateLocal.DayOfWeek)
            };
            _dayCards[i].IsVisible = true;
            _dayCards[i].SetData(
                dateLabel,
                emoji,
                $"{day.TempMaxC:0}° / {day.TempMinC:0}°",
                description,
                $"💧 {day.PrecipitationProbabilityPercent}%",
                $"💨 {day.WindSpeedMaxMs:0.#} m/s",
                day);
        }
    }

    private async Task SearchAsync(int delayMs)
    {
        _searchCts?.Cancel();
        // The new source becomes current before any awaits, so older searches see their own token
        // cancelled.
        CancellationTokenSource cts = _searchCts = new CancellationTokenSource();
        string query = SearchEntry.Text?.Trim() ?? "";
        // Queries under two characters clear and hide the list without calling the API.
        if (query.Length < 2)
        {
            BindableLayout.SetItemsSource(SearchResultsList, null);
            SearchResultsList.IsVisible = false;
            return;
        }

        try
        {
            if (delayMs > 0)
                await Task.Delay(delayMs, cts.Token);

            PositionInfo? position = _store.Position;
            // Place search is biased by the boat position when one is known and passes null
            // coordinates otherwise.
            List<PlaceHit>? hits = await _api.SearchPlacesAsync(query, position?.LatitudeDegrees, position?.LongitudeDegrees, cts.Token);
            // Only when place search returns nothing does the code fall back to the
            // weather-location search.
            List<WeatherLocationSearchResult>? results = hits != null && hits.Count > 0
                ? hits.Select(p => new WeatherLocationSearchResult
                {
                    Name = p.Name,
                    Admin1 = string.Join(" · ", new[] { PlaceType(p.Class), p.PostalCode, CountryName(p.Country) }.Where(t => t.Length > 0)),
                    Country = p.Country,
                    Latitude = p.Latitude,
                    Longitude = p.Longitude
                }).ToList()
                : await _api.SearchWeatherLocationsAsync(query, cts.Token);

            // Discards results if the search was superseded or the entry text changed while
            // awaiting.
            if (cts.IsCancellationRequested || SearchEntry.Text?.Trim() != query)
                return;

            bool any = results != null && results.Count > 0;
            BindableLayout.SetItemsSource(SearchResultsList, any ? results : null);
            SearchResultsList.IsVisible = any;
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static string PlaceType(string cls)
    {
        string text = Strings.Get("Map_Place_" + cls);
        // A result that still starts with the key prefix is treated as having no translation and
        // becomes empty, so Admin1 filters it out.
        return !text.StartsWith("Map_Place_", StringComparison.Ordinal) ? text : "";
    }

    private static string CountryName(string iso)
    {
        if (string.IsNullOrWhiteSpace(iso))
            return "";
        try
        {
            // Turns an ISO region code into its display name; an unknown code throws
            // ArgumentException and is shown as-is, and a blank code gives an empty string.
            return new System.Globalization.RegionInfo(iso).DisplayName;
        }
        catch (ArgumentException)
        {
            return iso;
        }
    }

    #endregion
}
