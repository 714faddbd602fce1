/*
 * Renders the marina lists and opens marina detail, either embedded in a side column on wide
 * desktop windows or as a modal page. ApplyWideLayout switches between the two modes by rebuilding
 * the root grid's columns and hiding the map tab, and ShowMarinaDetailAsync checks the resulting
 * _wide flag to pick the target. LoadAllAsync fetches the full list from MarinaListCache, removes
 * duplicates and hands it to ApplyFilter. ApplyFilter combines the search text with the country
 * and facility filters, then updates the rows, counts and status labels. Each search text change
 * runs ApplyFilter again on the already loaded list.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;

namespace Seltabex.Display.Views;

public partial class MarinasPage : ContentView
{
    void RenderNearby()
    {
        if (_nearbyMarinas.Count == 0)
        {
            double radiusNm = 53.9957;
            // The "0" format rounds the radius to a whole number, so the message shows 54.
            ShowNearbyStatus(Strings.Format("Marinas_NoneWithinRadius", radiusNm.ToString("0")));
            return;
        }

        NearbyStatusLabel.IsVisible = false;
        // The second column falls back to the country code when City is null. The distance is
        // converted from km, so 12.3 km × 0.539957 ≈ 6.64 and "0.#" shows "6.6 sm". A missing
        // distance leaves the column empty.
        var rows = _nearbyMarinas.Select(m => ToRow(
            m,
            m.City ?? m.CountryCode,
            m.DistanceKm is double km ? $"{km * 0.539957:0.#} sm" : "")).ToList();
        NearbyList.ItemsSource = rows;
        NearbyList.IsVisible = true;
    }

    void ShowNearbyStatus(string text)
    {
        NearbyStatusLabel.Text = text;
        NearbyStatusLabel.IsVisible = true;
        NearbyList.IsVisible = false;
        // Clearing ItemsSource drops the old rows, so stale results are not kept behind the status
        // text.
        NearbyList.ItemsSource = null;
    }

    void ApplyWideLayout()
    {
        bool wide = DeviceInfo.Current.Idiom == DeviceIdiom.Desktop && Width >= WideFrom;
        // The layout is rebuilt only when the mode actually flips, so repeated size changes at the
        // same width class do nothing.
        if (wide == _wide) return;
        _wide = wide;

        RootGrid.ColumnDefinitions.Clear();
        if (wide)
        {
            RootGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(WideListWidth)));
            RootGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }

        WideDetailHost.IsVisible = wide;
        // The Kort tab is hidden in wide mode — the detail column takes its place.
        MapTab.IsVisible = !wide;
        // A zero width collapses the hidden Map tab's column, so the remaining tabs share the bar.
        TabBar.ColumnDefinitions[3].Width = wide ? new GridLength(0) : GridLength.Star;
        // The Map tab can't stay active once it is hidden, so the view falls back to the All tab.
        if (wide && _activeTab == MarinaTab.Map)
            SwitchTab(MarinaTab.All);

        // Re-create an open wide detail on OS light↔dark change.
        if (wide && !_themeHooked && Application.Current is { } app)
        {
            // The flag keeps the handler from being attached again on later switches into wide
            // mode.
            _themeHooked = true;
            app.RequestedThemeChanged += (_, _) => MainThread.BeginInvokeOnMainThread(() =>
            {
                var m = _wideMarina;
                if (m is null) return;
                // Clearing both the page and the host content makes ShowWideMarina resolve a new
                // page and embed it again.
                _wideMarinaPage = null; // recreate natively
                MarinaWideHost.Content = null;
                ShowWideMarina(m);
            });
        }
    }

    void ShowWideMarina(Marina marina)
    {
        // The detached content is embedded only when a new page is created. A reused page keeps
        // its embedded view and only receives the new marina.
        bool created = _wideMarinaPage is null;
        _wideMarinaPage ??= _services.GetRequiredService<MarinaDetailPage>();
        _wideMarinaPage.SetMarina(marina);
        if (created)
            MarinaWideHost.Content = _wideMarinaPage.DetachForEmbedding();
        _wideMarinaPage.RefreshTheme();
        _wideMarina = marina;
        WidePickLabel.IsVisible = false;
    }

    async Task ShowMarinaDetailAsync(Marina marina)
    {
        if (_wide)
        {
            ShowWideMarina(marina);
            return;
        }
        // Checking the modal stack stops a second tap from pushing the same NavigationPage twice.
        if (_detailNav is not null && Navigation.ModalStack.Contains(_detailNav))
            return;  // already open — ignore the repeat tap

        Tidtagning.Start("åbn havn fra Marina-siden");
        // The page is reused only while it can be reused — otherwise a fresh
        // one is created.
        if (_detailPage is null || _detailNav is null || !MarinaDetailPage.CanBeReused)
        {
            _detailPage = _services.GetRequiredService<MarinaDetailPage>();
            _detailNav = new NavigationPage(_detailPage);
            NavigationPage.SetHasNavigationBar(_detailPage, false);
            MarinaDetailPage.HoldVisningenVedLukning(_detailNav);
            Tidtagning.Mark("siden oprettet");
        }
        // Set BEFORE the push so OnAppearing already has the marina.
        _detailPage.SetMarina(marina);
        Tidtagning.Mark("PushModalAsync begynder");
        await Navigation.PushModalAsync(_detailNav, animated: false);
        Tidtagning.Mark("PushModalAsync færdig");
    }

    async Task LoadAllAsync()
    {
        AllStatusLabel.Text = Strings.Get("Marinas_Loading");
        AllStatusLabel.IsVisible = true;
        AllMarinasList.IsVisible = false;

        List<Marina>? all;
        try
        {
            // The finally block resets the loading flag even if the fetch throws, and the
            // exception still propagates to the caller.
            all = await _services.GetRequiredService<MarinaListCache>().GetAsync();
        }
        finally
        {
            _allMarinasLoading = false;
        }

        if (all is null || all.Count == 0)
        {
            AllStatusLabel.Text = Strings.Get("Marinas_LoadFailed");
            // A null or empty result is treated as a failure and stores a time one minute after
            // now in _allMarinasRetryAfter.
            _allMarinasRetryAfter = DateTime.UtcNow.AddMinutes(1);
            return;
        }

        _allMarinasLoaded = true;
        _allMarinas = DeduplicateByName(all);
        // Diagnostik: antal pr. land.
        DebugLog.Write("Havne", $"Listen: {all.Count} hentet, {_allMarinas.Count} efter dubletter; pr. land: {string.Join(", ", _allMarinas.GroupBy(m => m.CountryCode).OrderBy(g => g.Key).Select(g => $"{g.Key} {g.Count()}"))}");
        // Re-applying the current search text keeps anything typed during loading.
        ApplyFilter(SearchEntry.Text);
    }

    void OnSearchTextChanged(object? sender, TextChangedEventArgs e) => ApplyFilter(e.NewTextValue);

    void ApplyFilter(string? query)
    {
        IEnumerable<Marina> source = _allMarinas;
        if (!string.IsNullOrWhiteSpace(query))
        {
            var q = query.Trim();
            // Search matches the name or the city.
            source = source.Where(m =>
                m.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || (m.City?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false));
        }
        // Country filter first (applies inside the current query too)…
        if (_selectedCountryFilters.Count > 0)
            source = source.Where(m => _selectedCountryFilters.Contains(m.CountryCode));
        // Facilities must all match, while countries only need to match one of the selected codes.
        if (_selectedServiceFilters.Count > 0)
            source = source.Where(m => _selectedServiceFilters.All(key => HasService(m, key)));

        _filteredMarinas = source.OrderBy(m => m.Name).ToList();
        DebugLog.Write("Havne", $"Filter: '{query}', lande [{string.Join(",", _selectedCountryFilters)}], faciliteter [{string.Join(",", _selectedServiceFilters)}] → {_filteredMarinas.Count} af {_allMarinas.Count}");

        var rows = _filteredMarinas.Select(m => ToRow(m, m.City ?? "", m.CountryCode)).ToList();
        // Chip counts are recalculated against the same query, so they follow the typed text.
        UpdateCountryChipCounts(query);

        // Result count is only shown once the user is narrowing with
        // facilities or country.
        bool narrowing = _selectedServiceFilters.Count > 0 || _selectedCountryFilters.Count > 0;
        ResultCountLabel.IsVisible = narrowing;
        if (narrowing)
            ResultCountLabel.Text = $"{rows.Count} marina{(rows.Count == 1 ? "" : "er")} fundet";

        SchedulePushToMap(narrowing || !string.IsNullOrWhiteSpace(query));

        if (rows.Count == 0)
        {
            // An empty _allMarinas means no list is loaded yet, so the current status text is left
            // unchanged.
            AllStatusLabel.Text = _allMarinas.Count == 0
                ? AllStatusLabel.Text // keep the loading text while still loading
                : Strings.Get("Marinas_NoMatches");
            AllStatusLabel.IsVisible = true;
            AllMarinasList.IsVisible = false;
            return;
        }

        AllStatusLabel.IsVisible = false;
        AllMarinasList.IsVisible = true;
        AllMarinasList.ItemsSource = rows;
    }
}
