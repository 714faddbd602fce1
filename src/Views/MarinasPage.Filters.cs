using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Shapes = Microsoft.Maui.Controls.Shapes;

namespace Seltabex.Display.Views;

public partial class MarinasPage : ContentView
{
    // Links of the form seamate-app://marina?id=<url-encoded marina id> are
    // intercepted here; the id is read off the URL query and the matching
    // marina's detail is shown instead of navigating.
    private void OnMapBrowserNavigating(object? sender, WebNavigatingEventArgs e)
    {
        if (!e.Url.StartsWith("seamate-app://marina", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Navigation is cancelled before the URL is parsed, so a malformed link or an unknown id
        // still never navigates the browser; it is simply ignored.
        e.Cancel = true;

        Uri uri;
        try
        {
            uri = new Uri(e.Url);
        }
        catch
        {
            return;
        }

        var idParam = uri.Query.TrimStart('?')
                           .Split('&', StringSplitOptions.None)
                           .FirstOrDefault(p => p.StartsWith("id=", StringComparison.Ordinal));

        // With no id parameter the id ends up empty and the tap is swallowed.
        var encoded = idParam?[3..] ?? "";

        var id = Uri.UnescapeDataString(encoded);
        if (id.Length == 0)
        {
            return;
        }

        // The first marina with an exactly equal Id wins.
        var marina = _allMarinas.FirstOrDefault(m => m.Id == id);
        if (marina is null)
        {
            return;
        }

        // The task is discarded; the handler returns without waiting for the detail view.
        _ = ShowMarinaDetailAsync(marina);
    }

    private const string ChipSelectedDark = "#1F1810";
    private const string ChipSelectedLight = "#F5EDD8";
    private const string ChipSelectedStrokeDark = "#C8A96E";
    private const string ChipSelectedStrokeLight = "#D97706";
    private const string ChipUnselectedDark = "#141C30";
    private const string ChipUnselectedLight = "#E8EAF0";
    private const string ChipUnselectedStrokeDark = "#1A2240";
    private const string ChipUnselectedStrokeLight = "#D0D8E8";

    // Filter panel toggle: the panel fades in or out, and a second tap while
    // the animation runs is ignored.
    private async void OnFilterToggleTapped(object? sender, TappedEventArgs e)
    {
        if (_filterPanelAnimating)
        {
            return;
        }

        // The flag is reset in finally, so a failed animation cannot leave the toggle permanently
        // blocked.
        _filterPanelAnimating = true;

        try
        {
            if (FilterPanel.IsVisible)
            {
                await FilterPanel.FadeTo(0, 150, Easing.CubicIn);
                // The panel is hidden only after the fade completes, so it stays visible while
                // fading out.
                FilterPanel.IsVisible = false;
            }
            else
            {
                // Opacity is zeroed before the panel is shown, so it does not flash at full
                // opacity before the fade.
                FilterPanel.Opacity = 0;
                FilterPanel.IsVisible = true;
                await FilterPanel.FadeTo(1, 200, Easing.CubicOut);
            }

            // The label text depends on FilterPanel.IsVisible, so it must be updated after the
            // visibility change.
            UpdateFilterToggleLabel();
        }
        finally
        {
            _filterPanelAnimating = false;
        }
    }

    // One chip per catalogue service; each chip's tap closure records its own
    // service key.
    private void BuildServiceFilterChips()
    {
        // Both collections are cleared together, because _serviceFilterChips must mirror the chips
        // in the flex layout one-to-one.
        ServiceFilterFlex.Children.Clear();
        _serviceFilterChips.Clear();

        foreach (var (key, entry) in MarinaServiceCatalog.All)
        {
            var checkLabel = new Label
            {
                Text = "✓",
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromArgb("#3FBF5F"),
                IsVisible = false
            };

            var serviceLabel = new Label
            {
                Text = entry.Label,
                FontSize = 12,
                VerticalOptions = LayoutOptions.Center
            };

            // Icon, then the service name, then the check mark.
            var chip = new Border
            {
                Padding = new Thickness(10, 6),
                Margin = new Thickness(0, 0, 8, 8),
                StrokeThickness = 1,
                StrokeShape = new Shapes.RoundRectangle { CornerRadius = 16 },
                Content = new HorizontalStackLayout
                {
                    Spacing = 6,
                    Children = { FacilitetsFigur(entry), serviceLabel, checkLabel }
                }
            };

            // key is foreach's own per-iteration local in C# - no separate
            // capture variable needed before closing over it here.
            chip.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => ToggleServiceFilter(key))
            });

            ServiceFilterFlex.Children.Add(chip);
            _serviceFilterChips.Add((key, chip, checkLabel, serviceLabel));
        }

        // New chips have no colours until this restyle runs.
        RestyleServiceFilterChips();
    }

    private static Shapes.Path FacilitetsFigur(MarinaServiceCatalog.Entry entry)
    {
        var path = new Shapes.Path
        {
            Data = entry.Geometry,
            // Scaled into a fixed square box, keeping the icon's own aspect ratio.
            Aspect = Stretch.Uniform,
            WidthRequest = 16,
            HeightRequest = 16,
            VerticalOptions = LayoutOptions.Center
        };

        // Dark navy on light mode; light on dark mode.
        path.SetAppTheme(Shapes.Shape.FillProperty,
            new SolidColorBrush(Color.FromArgb("#0F1A2E")),
            new SolidColorBrush(Color.FromArgb("#E8EDF5")));

        return path;
    }

    private static bool HasService(Marina marina, string key)
    {
        // "webcam" is not among a marina's services; it is judged by its webcams.
        if (key == "webcam")
        {
            var webcams = marina.Webcams;
            // A null or empty webcam array both count as having no webcam.
            return webcams is not null && webcams.Length > 0;
        }

        var services = marina.Services;
        // The key must equal an entry exactly, so case matters.
        return services is not null && services.Length > 0 && services.Contains(key);
    }

    private void ToggleServiceFilter(string key)
    {
        // Remove returns false when the key is absent, so a single call both detects and performs
        // the toggle.
        if (!_selectedServiceFilters.Remove(key))
        {
            _selectedServiceFilters.Add(key);
        }

        RestyleServiceFilterChips();
        UpdateFilterToggleLabel();
        ApplyFilter(SearchEntry.Text);
    }

    // A theme flip re-styles every chip; the work is posted to the main
    // thread because the event's raising thread isn't guaranteed.
    private void OnThemeChanged(object? sender, AppThemeChangedEventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(RestyleAllChips);
    }

    private void RestyleAllChips()
    {
        RestyleServiceFilterChips();
        RestyleCountryFilterChips();
        ColorTabs();
    }

    // Applies the selection state and the current theme's colours to the
    // existing service chips without rebuilding them.
    private void RestyleServiceFilterChips()
    {
        // Without Application.Current, dark is false and the light palette is used.
        var dark = Application.Current?.RequestedTheme == AppTheme.Dark;

        foreach (var (key, chip, checkLabel, serviceLabel) in _serviceFilterChips)
        {
            var selected = _selectedServiceFilters.Contains(key);

            chip.BackgroundColor = selected
                ? Color.FromArgb(dark ? ChipSelectedDark : ChipSelectedLight)
                : Color.FromArgb(dark ? ChipUnselectedDark : ChipUnselectedLight);

            chip.Stroke = Color.FromArgb(selected
                ? (dark ? ChipSelectedStrokeDark : ChipSelectedStrokeLight)
                : (dark ? ChipUnselectedStrokeDark : ChipUnselectedStrokeLight));

            checkLabel.IsVisible = selected;
            serviceLabel.TextColor = Color.FromArgb(dark ? "#E8EDF5" : "#0F1A2E");

            // The chip's first child is the service icon, recoloured to match
            // the label.
            if (chip.Content is Layout menu && menu.Children is not null && menu.Children.Count >= 1 && menu.Children[0] is Shapes.Path path)
            {
                path.Fill = new SolidColorBrush(Color.FromArgb(dark ? "#E8EDF5" : "#0F1A2E"));
            }
        }
    }

    private static double Skriftskala() => 1.0;

    // The country matching the app's language, else the platform's region if
    // it is one of the listed countries, else null.
    private string? EgetLand()
    {
        // Without a registered TranslationService, the language lookup is skipped and the platform
        // region decides.
        var sprog = _services.GetService<TranslationService>()?.CurrentLanguage;
        if (!string.IsNullOrWhiteSpace(sprog) && LandEfterSprog.TryGetValue(sprog, out var land))
        {
            return land;
        }

        try
        {
            var platformLand = PlatformensLand();
            // The platform region is only accepted when a chip exists for it in Lande.
            return platformLand is not null && Array.IndexOf(Lande, platformLand) >= 0 ? platformLand : null;
        }
        catch
        {
            return null;
        }
    }

    // The OS region as an upper-case two-letter country code, or null.
    private static string? PlatformensLand()
    {
        var region = RegionInfo.CurrentRegion.TwoLetterISORegionName;
        // Array.IndexOf in EgetLand() compares exactly, so the region is upper-cased to match the
        // listed codes.
        return string.IsNullOrWhiteSpace(region) ? null : region.ToUpperInvariant();
    }

    private void BuildCountryFilterChips()
    {
        CountryFilterFlex.Children.Clear();
        _countryFilterChips.Clear();

        // Apply the starting set before building the chips so the styling loop
        // below renders them already selected. Without an earlier choice, the
        // start is EgetLand()'s country (or nothing).
        if (_selectedCountryFilters.Count == 0)
        {
            // A null value means no earlier choice, so EgetLand() is asked once and its answer is
            // kept. An empty remembered set stays empty and is not replaced by EgetLand() on a
            // later rebuild.
            if (_sidsteLandevalg is null)
            {
                var land = EgetLand();
                _sidsteLandevalg = land is null ? new HashSet<string>() : new HashSet<string> { land };
            }

            // UnionWith copies the entries, so the selected set and the remembered set remain
            // separate objects.
            _selectedCountryFilters.UnionWith(_sidsteLandevalg);
        }

        // Each chip gets its own tap closure recording its country code.
        foreach (var loop in Lande)
        {
            var checkLabel = new Label
            {
                Text = "✓",
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromArgb("#3FBF5F"),
                IsVisible = false
            };

            var countryLabel = new Label
            {
                Text = CountryName(loop),
                FontSize = 12,
                VerticalOptions = LayoutOptions.Center
            };

            // Country name, then the check mark.
            var chip = new Border
            {
                Padding = new Thickness(10, 6),
                Margin = new Thickness(0, 0, 8, 8),
                StrokeThickness = 1,
                StrokeShape = new Shapes.RoundRectangle { CornerRadius = 16 },
                Content = new HorizontalStackLayout
                {
                    Spacing = 6,
                    Children = { countryLabel, checkLabel }
                }
            };

            // loop is foreach's own per-iteration local in C# - no separate
            // capture variable needed before closing over it here.
            chip.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => ToggleCountryFilter(loop))
            });

            CountryFilterFlex.Children.Add(chip);
            _countryFilterChips.Add((loop, chip, checkLabel, countryLabel));
        }

        RestyleCountryFilterChips();
    }

    /// <summary>
    /// The counts apply the search text and the service filters but never the country filter. Each
    /// chip therefore shows how many marinas that country holds under the other filters. A query
    /// matching 3 Danish and 1 Swedish marina gives "Danmark (3)" and "Sverige (1)", and other
    /// countries get "(0)".
    /// </summary>
    private void UpdateCountryChipCounts(string query)
    {
        IEnumerable<Marina> filtered = _allMarinas;
        if (!string.IsNullOrWhiteSpace(query))
        {
            var q = query.Trim();
            // The search matches either name or city, ignoring case. A null City never matches.
            filtered = filtered.Where(m =>
                m.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                (m.City?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        if (_selectedServiceFilters.Count > 0)
        {
            // Service filters combine with AND: a marina must have every selected service.
            filtered = filtered.Where(m => _selectedServiceFilters.All(key => HasService(m, key)));
        }

        var counts = filtered.GroupBy(m => m.CountryCode)
                             .ToDictionary(g => g.Key, g => g.Count());

        foreach (var (code, _, _, label) in _countryFilterChips)
        {
            // This overwrites the plain country name set when the chip was built.
            label.Text = $"{CountryName(code)} ({counts.GetValueOrDefault(code, 0)})";
        }
    }

    private void ToggleCountryFilter(string code)
    {
        if (!_selectedCountryFilters.Remove(code))
        {
            _selectedCountryFilters.Add(code);
        }

        // This is a copy, so clearing _selectedCountryFilters later leaves the remembered choice
        // intact. OnClearFiltersTapped does not touch it, so a rebuild after clearing restores the
        // last toggled set.
        _sidsteLandevalg = [.. _selectedCountryFilters]; // A toggle is direct manual control by the user.
        RestyleCountryFilterChips();
        UpdateFilterToggleLabel();
        ApplyFilter(SearchEntry.Text);
    }

    private void RestyleCountryFilterChips()
    {
        var dark = Application.Current?.RequestedTheme == AppTheme.Dark;

        foreach (var (code, chip, checkLabel, countryLabel) in _countryFilterChips)
        {
            var selected = _selectedCountryFilters.Contains(code);

            chip.BackgroundColor = selected
                ? Color.FromArgb(dark ? ChipSelectedDark : ChipSelectedLight)
                : Color.FromArgb(dark ? ChipUnselectedDark : ChipUnselectedLight);

            // Gold border when selected, the normal border colour otherwise.
            chip.Stroke = Color.FromArgb(selected
                ? (dark ? ChipSelectedStrokeDark : ChipSelectedStrokeLight)
                : (dark ? ChipUnselectedStrokeDark : ChipUnselectedStrokeLight));

            countryLabel.FontAttributes = selected ? FontAttributes.Bold : FontAttributes.None;
            countryLabel.TextColor = Color.FromArgb(dark ? "#E8EDF5" : "#0F1A2E");
            checkLabel.IsVisible = selected;
        }
    }

    /// <summary>
    /// Codes without a name here are shown as the raw code.
    /// </summary>
    private static string CountryName(string landKode) => landKode switch
    {
        "DK" => "Danmark",
        "SE" => "Sverige",
        "NO" => "Norge",
        "DE" => "Tyskland",
        _ => landKode
    };

    private void UpdateFilterToggleLabel()
    {
        // For example, two services and one country give "FILTRE (3)".
        var selected = _selectedServiceFilters.Count + _selectedCountryFilters.Count;
        var suffix = selected > 0 ? $" ({selected})" : "";

        FilterToggleLabel.Text = (FilterPanel.IsVisible ? "SKJUL FILTRE" : "FILTRE") + suffix;
        ClearFiltersLink.IsVisible = selected > 0;
    }

    private void OnClearFiltersTapped(object? sender, TappedEventArgs e)
    {
        _selectedServiceFilters.Clear();
        _selectedCountryFilters.Clear();
        RestyleServiceFilterChips();
        RestyleCountryFilterChips();
        UpdateFilterToggleLabel();
        ApplyFilter(SearchEntry.Text);
    }

    // With a query already typed, focusing the box selects the whole query,
    // so typing replaces it outright rather than landing mid-string.
    private async void OnSearchEntryFocused(object? sender, FocusEventArgs e)
    {
        if (string.IsNullOrEmpty(SearchEntry.Text))
        {
            return;
        }

        // Let the soft keyboard finish its initial focus handling before
        // touching the selection.
        await Task.Delay(80);

        // This is checked again because the text may have been cleared during the delay.
        if (string.IsNullOrEmpty(SearchEntry.Text))
        {
            return;
        }

        SearchEntry.CursorPosition = 0;
        SearchEntry.SelectionLength = SearchEntry.Text.Length;
    }

    // The same marina sometimes exists as several rows, so rows sharing a
    // name within two kilometres of an already-kept marina are dropped.
    // Keeps whichever has the richest data (see EnrichmentScore()) rather than
    // first-in-list order.
    private static List<Marina> DeduplicateByName(List<Marina> marinas)
        => marinas.GroupBy(m => m.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                  .SelectMany(DistinctByLocation)
                  .ToList();

    /// <summary>
    /// This is greedy and relies on the score ordering. A candidate is dropped when it lies within
    /// 2000 m, inclusive, of any marina already kept. Rows at 0 m, 1.5 km and 5 km from the
    /// top-scored one keep the first and the 5 km row. OrderByDescending is stable, so equal scores
    /// keep their list order.
    /// </summary>
    private static List<Marina> DistinctByLocation(IGrouping<string, Marina> sameName)
    {
        var kept = new List<Marina>();

        foreach (var candidate in sameName.OrderByDescending(EnrichmentScore))
        {
            if (!kept.Any(k => GeoMath.HaversineMeters(
                k.Latitude, k.Longitude, candidate.Latitude, candidate.Longitude) <= 2000))
            {
                kept.Add(candidate);
            }
        }

        return kept;
    }

    /// <summary>
    /// AI enrichment alone (10) ties with pricing plus services (5 + 5). Pricing, services and a
    /// website (12) beat it.
    /// </summary>
    private static int EnrichmentScore(Marina m)
    {
        var score = 0;
        if (m.AiEnrichedUtc is not null) score += 10;
        if (m.GuestBerthPricing is { Length: > 0 }) score += 5;
        if (m.Services is { Length: > 0 }) score += 5;
        if (m.OpeningHours is { Length: > 0 }) score += 3;
        if (!string.IsNullOrWhiteSpace(m.Website)) score += 2;
        if (!string.IsNullOrWhiteSpace(m.Phone)) score++;
        if (!string.IsNullOrWhiteSpace(m.Email)) score++;
        if (!string.IsNullOrWhiteSpace(m.Address)) score++;
        return score;
    }

    private MarinaRowItem ToRow(Marina marina, string subtitle, string trailingText) => new()
    {
        Marina = marina,
        Name = marina.Name,
        Subtitle = subtitle,
        TrailingText = trailingText,
        InfoLine = BuildInfoLine(marina),
        IsFavorite = _favoriteIds.Contains(marina.Id)
    };

    private static string BuildInfoLine(Marina marina)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(marina.Address)) parts.Add(marina.Address!);
        if (!string.IsNullOrWhiteSpace(marina.Phone)) parts.Add(marina.Phone!);
        if (!string.IsNullOrWhiteSpace(marina.Email)) parts.Add(marina.Email!);
        // Missing fields are skipped, so an address and an email alone give "address · email".
        return string.Join(" · ", parts);
    }

    // --- Favoritter ---

    private async Task RefreshFavoritesAsync()
    {
        var loaded = await _api.GetFavoriteMarinasAsync();
        // A null result leaves the previous favourites and ids untouched.
        if (loaded is null)
        {
            ShowFavoritesStatus(Strings.Get("Marinas_FavoritesFailed"));
            return;
        }

        // Only the displayed list is de-duplicated. _favoriteIds below is filled from every loaded
        // row, so each duplicate's id still shows a star wherever it appears.
        _favoriteMarinas = DeduplicateByName(loaded);
        _favoriteIds.Clear();
        foreach (var m in loaded)
        {
            _favoriteIds.Add(m.Id);
        }

        RenderFavorites();
        RenderNearby(); // Star state shown there mirrors _favoriteIds too.
        ApplyFilter(SearchEntry.Text);
    }

    private void RenderFavorites()
    {
        if (_favoriteMarinas.Count == 0)
        {
            ShowFavoritesStatus(Strings.Get("Marinas_NoFavorites"));
            return;
        }

        FavoritesStatusLabel.IsVisible = false;
        var rows = _favoriteMarinas
            .OrderBy(m => m.Name)
            .Select(m => ToRow(m, m.City ?? m.CountryCode, m.CountryCode))
            .ToList();
        FavoritesList.ItemsSource = rows;
        FavoritesList.IsVisible = true;
    }

    private void ShowFavoritesStatus(string text)
    {
        FavoritesStatusLabel.Text = text;
        FavoritesStatusLabel.IsVisible = true;
        FavoritesList.IsVisible = false;
        // Detaching the source drops the old rows while the list is hidden.
        FavoritesList.ItemsSource = null;
    }

    private void ApplyFavoriteState(Marina marina, bool favorite)
    {
        if (favorite)
        {
            _favoriteIds.Add(marina.Id);
            // This guard avoids adding the same marina twice when it is favourited again.
            if (!_favoriteMarinas.Any(m => m.Id == marina.Id))
            {
                _favoriteMarinas.Add(marina);
            }
        }
        else
        {
            _favoriteIds.Remove(marina.Id);
            // Every entry with this id is removed, including duplicates.
            _favoriteMarinas.RemoveAll(m => m.Id == marina.Id);
        }

        RenderFavorites();
        RenderNearby();
        ApplyFilter(SearchEntry.Text);
    }

    // --- I nærheden af mig ---

    // Shows a waiting status until a GPS position is known; otherwise loads
    // the marinas within NearbyRadiusKm of it.
    private async Task RefreshNearbyAsync()
    {
        var position = _store.Position;
        if (position is null)
        {
            ShowNearbyStatus(Strings.Get("Weather_WaitingForGps"));
            return;
        }

        // This flag is set before the request, so it stays true even when the load fails.
        _nearbyResolved = true;
        var loaded = await _api.GetNearbyMarinasAsync(position.LatitudeDegrees, position.LongitudeDegrees, NearbyRadiusKm, 6);
        if (loaded is null)
        {
            ShowNearbyStatus(Strings.Get("Marinas_NearbyFailed"));
            return;
        }

        _nearbyMarinas = DeduplicateByName(loaded);
        RenderNearby();
    }
}
