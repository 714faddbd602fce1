/*
 * Builds the service-icon grid, the chart excerpt, the service info overlay, the opening-hours and
 * price lists, the wide two-column layout and the booking and contact actions for the marina
 * details page. BuildServiceChips stores the service keys and hooks size changes, and
 * LayOutServiceChips rebuilds the grid whenever the column count that fits changes.
 * ShowChartExcerpt parks the marina in _pendingChartMarina, and StartChartLoad consumes it to
 * either reuse an already loaded map page or load a new one. Tapping a chip opens the overlay in
 * that facility's colours. The tap and click handlers open links outside the app or in it.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Views;

/// <summary>
/// The details screen for a single marina – photo, description and chart excerpt.
/// </summary>
public partial class MarinaDetailPage : ContentPage
{
    /// <summary> Lægger serviceikonerne ud i et gitter med lige mange pr. række –
    /// så mange som der passer i bredden. Kolonnerne vokser med skærmen. </summary>
    private void BuildServiceChips(string[] services)
    {
        // The -1 can never equal a real column count, so the next layout always rebuilds, even
        // when a new list happens to have the same length and column count as the old one.
        _faciliteter = services;
        _chipKolonner = -1;   // tvinger en ny fordeling
        if (!_servicesLytter)
        {
            // The flag makes these handlers get attached once per page, so later calls with new
            // services do not stack duplicate handlers.
            ServicesGrid.SizeChanged += (_, _) => LayOutServiceChips();
            ServicesCard.SizeChanged += (_, _) => LayOutServiceChips();
            _servicesLytter = true;
        }
        LayOutServiceChips();
    }

    /// <summary> Fast farvetone for hver facilitet. </summary>
    private static double FacilityHue(string key)
    {
        // Hue in degrees, 0–360. Callers divide by 360 because Color.FromHsla expects a fraction.
        // For example, "water" gives 205, which becomes about 0.569. Unknown keys share 255.
        return key switch
        {
            "electricity"                                            => 50,
            "water"                                                  => 205,
            "diesel" or "petrol"                                     => 24,
            "dryer" or "toilet" or "shower" or "laundry" or "washing_machine" => 180,
            "waste_disposal" or "pump_out"                            => 75,
            "crane" or "repair_service" or "boat_ramp" or "chandlery"
                    or "mast_crane"                                  => 36,
            "cafe_restaurant" or "shop" or "guest_kitchen"
                    or "barbecue_area"                               => 8,
            "bike_rental" or "beach" or "sauna" or "playground"
                    or "swimming_pool"                               => 140,
            "webcam"                                                 => 330,
            _                                                        => 255,
        };
    }

    /// <summary>
    /// Runs on every size change of the grid or its card. It only rebuilds when the column count or
    /// the number of children no longer matches.
    /// </summary>
    private void LayOutServiceChips()
    {
        var services = _faciliteter;
        // On an empty or null list the grid is emptied and the column count reset, so the next
        // non-empty list is laid out from scratch.
        if (services is null || services.Length == 0)
        {
            ServicesGrid.Children.Clear();
            ServicesGrid.RowDefinitions.Clear();
            ServicesGrid.ColumnDefinitions.Clear();
            _chipKolonner = -1;
            return;
        }

        // Hvor bredt kan gitteret stå? Kortets indre bredde, dog aldrig mere end gitterets egen.
        double brede = ServicesCard.Width > 0
            ? ServicesCard.Width - ServicesCard.Padding.HorizontalThickness - 2 * ServicesCard.StrokeThickness
            : ServicesGrid.Width;
        // If the card has no width yet, the grid's own width is used. When both are 0, brede stays
        // 0 and the six-column default below applies.
        if (ServicesGrid.Width > 0)
            brede = Math.Min(brede, ServicesGrid.Width);

        // For example, if brede plus ChipLuft is 440, then 440 / 108 = 4.07, which truncates to 4
        // columns. Max keeps at least one column on a very narrow width.
        int kolonner = brede > 0 ? Math.Max(1, (int)((brede + ChipLuft) / 108.0)) : 6;
        kolonner = Math.Min(kolonner, services.Length);
        // Skips the rebuild when nothing visible would change. Without this, each SizeChanged
        // raised by the rebuild itself would trigger another rebuild.
        if (kolonner == _chipKolonner && ServicesGrid.Children.Count == services.Length)
            return;
        _chipKolonner = kolonner;

        // Children, rows and columns are all cleared so stale definitions from a previous column
        // count cannot remain.
        ServicesGrid.Children.Clear();
        ServicesGrid.RowDefinitions.Clear();
        ServicesGrid.ColumnDefinitions.Clear();
        for (int k = 0; k < kolonner; k++)
            ServicesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        // Rows are rounded up. For example, 7 services in 3 columns need Ceiling(2.33) = 3 rows,
        // and the last row holds one cell.
        int raekker = (int)Math.Ceiling((double)services.Length / kolonner);
        for (int k = 0; k < raekker; k++)
            ServicesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        int plads = 0;
        foreach (var key in services)
        {
            var entry = MarinaServiceCatalog.Lookup(key);

            // Det runde ikon, i sin egen farve.
            var ikon = new Border
            {
                Padding = new Thickness(10),
                WidthRequest = ChipStoerrelse, HeightRequest = ChipStoerrelse,
                HorizontalOptions = LayoutOptions.Center,
                StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 20 },
                Content = new Microsoft.Maui.Controls.Shapes.Path
                {
                    Data = entry.Geometry,
                    Aspect = Stretch.Uniform,
                    WidthRequest = 22, HeightRequest = 22,
                    HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center
                }
            };
            // Four shades of the same hue: the first pair colours the light and dark icon fill,
            // and the second pair colours the light and dark shadow.
            double hue = FacilityHue(key) / 360.0;
            var mindst       = Color.FromHsla(hue, 0.33, 0.40);
            var faerget      = Color.FromHsla(hue, 0.31, 0.66);
            var skygget      = Color.FromHsla(hue, 0.66, 0.38);
            var skyggetMoerk = Color.FromHsla(hue, 0.62, 0.64);
            ((Microsoft.Maui.Controls.Shapes.Path)ikon.Content).SetAppTheme<Brush>(Microsoft.Maui.Controls.Shapes.Shape.FillProperty,
                new SolidColorBrush(mindst),
                new SolidColorBrush(faerget));
            // Background and stroke are bound per app theme, so they follow a theme switch. The
            // shadow below instead reads IsDarkTheme once, when the chip is built.
            ikon.SetAppThemeColor(VisualElement.BackgroundColorProperty,
                Mix(FladeLys, mindst, 0.10f), Mix(FladeMoerk, faerget, 0.14f));
            ikon.SetAppTheme<Brush>(Border.StrokeProperty,
                new SolidColorBrush(mindst.WithAlpha(0.35f)), new SolidColorBrush(faerget.WithAlpha(0.4f)));
            ikon.Shadow = new Shadow
            {
                Brush = new SolidColorBrush(IsDarkTheme ? skyggetMoerk : skygget),
                Radius = 12,
                Opacity = IsDarkTheme ? 0.14f : 0.072f,
                Offset = new Point(0, 0)
            };
            // entry and key are captured per iteration, so each chip opens the info overlay for
            // its own service.
            ikon.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => ShowServiceInfo(entry, key))
            });

            var etiket = new Label
            {
                Text = entry.Label,
                FontSize = ChipLuft,
                LineBreakMode = LineBreakMode.WordWrap,
                MaxLines = 2,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Center,
                WidthRequest = CelleBredde,
            };
            etiket.SetAppThemeColor(Label.TextColorProperty, DaempetLys, DaempetMoerk);

            var celle = new VerticalStackLayout
            {
                Spacing = 4,
                HorizontalOptions = LayoutOptions.Center,
                Children = { ikon, etiket }
            };
            // Fyldes række for række.
            Grid.SetRow(celle, plads / kolonner);
            // Cells fill row by row. With 3 columns, index 4 lands in row 1, column 1.
            Grid.SetColumn(celle, plads % kolonner);
            ServicesGrid.Children.Add(celle);
            plads++;
        }
    }

    /// <summary>
    /// Kortudsnittet der viser havnen.
    /// </summary>
    private void ShowChartExcerpt(Marina marina)
    {
        // Without a base URL there is nothing to load, so both the route button and the chart card
        // are hidden.
        string? basis = _api.BaseUrl;
        RouteHereButton.IsVisible = !string.IsNullOrEmpty(basis);
        ChartCard.IsVisible = RouteHereButton.IsVisible && !PaaKortet;
        // The marina is remembered only when the card is shown. Clearing it otherwise stops a
        // later StartChartLoad from loading a hidden chart.
        _pendingChartMarina = ChartCard.IsVisible ? marina : null;
        if (!ChartCard.IsVisible) return;
        ChartPlaceholder.IsVisible = true;
        // When the card is not loaded yet, the marina stays pending for a later StartChartLoad
        // call.
        if (ChartCard.IsLoaded)
            StartChartLoad();
    }

    /// <summary> Henter tavlen – først når kortet sidder på en side, og ikke mere end ét ad gangen. </summary>
    private void StartChartLoad()
    {
        // Taking and clearing the pending marina means a second call with nothing new pending does
        // nothing, so one request starts one load.
        Marina? marina = _pendingChartMarina;
        if (marina is null) return;
        _pendingChartMarina = null;

        string? basis = _api.BaseUrl;
        if (string.IsNullOrEmpty(basis)) return;

        _chartMarina = marina;
        // If the map page is already loaded for the same base URL, only the view is moved to the
        // new marina instead of reloading the page.
        if (_chartIndlaest && _chartBaseUrl == basis)
        {
            Tidtagning.Mark("  kortet genbruges");
            _ = FocusChartOnAsync(marina);
            return;
        }

        // The loaded flag is reset before the new Source is set, so the page is not treated as
        // ready while it is still loading.
        _chartIndlaest = false;
        _chartBaseUrl  = basis;
        Tidtagning.Mark("  kortet begynder at hente");
        ChartBrowser.Source = MapPageUrl.Build(basis, "maps-app/index.html", null, _api.BearerTokenValue, false);
    }

    private async Task FocusChartOnAsync(Marina marina)
    {
        // Invariant culture keeps a '.' decimal point. A comma in a culture-formatted number would
        // split each coordinate into two script arguments.
        string lat = marina.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
        string lon = marina.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
        string script =
            "(function(){ var m = window.SeltabexMap; if (!m) return '0';" +
            $" m.focusOnLocation({lat}, {lon}, 0, 0, 14);" +
            " document.body.classList.add('seltabex-mini');" +
            " ['harborBanner','zoomReadout','disclaimer','attribution','chartSource'].forEach(function(id){" +
            " var e = document.getElementById(id); if (e) e.style.display = 'none'; });" +
            " return '1'; })()";
        // Venter til kortmotoren er klar; prøver et antal gange med en pause imellem.
        for (int attempt = 0; attempt < ChartReadyAttempts; attempt++)
        {
            // The delay comes before every attempt, including the first, so the page gets time to
            // build its map object. If all attempts fail, the placeholder stays visible.
            await Task.Delay(ChartReadyDelay);
            try
            {
                string? result = await ChartBrowser.EvaluateJavaScriptAsync(script);
                // The script returns '1' only after the map object exists and has been focused.
                // The check accepts the value both bare and wrapped in quotes.
                if (result == "1" || result == "\"1\"")
                {
                    ChartPlaceholder.IsVisible = false;
                    return;
                }
            }
            catch
            {
                // Kortet er ikke klar endnu. Prøver igen ved næste runde.
            }
        }
    }

    private void OnChartTapped(object? sender, TappedEventArgs e)
    {
        // Does nothing until a marina is set. Otherwise the current marina is handed to
        // _chartFocus.
        if (_marina is { } marina)
            _chartFocus.ShowOnChart(marina);
    }

    private void OnRouteHereClicked(object? sender, EventArgs e)
    {
        if (_marina is { } marina)
            _chartFocus.RouteToMarina(marina);
    }

    /// <summary>
    /// Recomputes the same four shades as the chips, but picks the light or dark variants once from
    /// the current theme instead of binding them per theme.
    /// </summary>
    private async void ShowServiceInfo(MarinaServiceCatalog.Entry entry, string key)
    {
        bool mørkt = IsDarkTheme;
        double hue = FacilityHue(key) / 360.0;
        var skygget = Color.FromHsla(hue, 0.33, 0.40);
        var blegteKorttekst = Color.FromHsla(hue, 0.31, 0.66);
        var automat = Color.FromHsla(hue, 0.66, 0.38);
        var skyggefarve = Color.FromHsla(hue, 0.62, 0.64);
        // The card background is a diagonal gradient from the facility tint, mixed into the card
        // colour, to the plain card colour at 60 %.
        var kortets = Color.FromArgb(mørkt ? "#0D1328" : "#FFFFFF");

        ServiceInfoIcon.Fill = new SolidColorBrush(mørkt ? blegteKorttekst : skygget);
        ServiceInfoChip.BackgroundColor = Mix(mørkt ? FladeMoerk : FladeLys, mørkt ? blegteKorttekst : skygget, mørkt ? 0.14f : 0.10f);
        ServiceInfoChip.Stroke = new SolidColorBrush((mørkt ? blegteKorttekst : skygget).WithAlpha(mørkt ? 0.4f : 0.35f));
        ServiceInfoChip.Shadow = new Shadow
        {
            Brush = new SolidColorBrush(mørkt ? skyggefarve : automat),
            Radius = 18,
            Opacity = mørkt ? 0.14f : 0.072f,
            Offset = new Point(0, 0)
        };
        ServiceInfoCard.Background = new LinearGradientBrush(new GradientStopCollection {
            new GradientStop(Mix(kortets, mørkt ? blegteKorttekst : skygget, mørkt ? 0.13f : 0.07f), 0),
            new GradientStop(kortets, 0.6f)
        }, new Point(0, 0), new Point(1, 1));

        ServiceInfoIcon.Data = entry.Geometry;
        ServiceInfoLabel.Text = entry.Label;

        // Opacity is set to 0 before the overlay becomes visible, so the fade always starts from
        // transparent rather than flashing fully opaque.
        ServiceInfoOverlay.Opacity = 0;
        ServiceInfoOverlay.IsVisible = true;
        await ServiceInfoOverlay.FadeTo(1, 150, Easing.CubicOut);
    }

    private async void OnServiceInfoOverlayTapped(object? sender, TappedEventArgs e)
    {
        // The overlay is hidden only after the fade finishes, so it stays visible while fading
        // out.
        await ServiceInfoOverlay.FadeTo(0, 120, Easing.CubicIn);
        ServiceInfoOverlay.IsVisible = false;
    }

    private void BuildOpeningHoursLines(string[] lines)
    {
        // Clearing first means repeated calls replace the lines instead of appending to them. An
        // empty or null array leaves the host empty.
        OpeningHoursHost.Children.Clear();
        if (lines is null || lines.Length == 0)
            return;

        foreach (string line in lines)
        {
            var label = new Label { Text = line, FontSize = 16 };
            label.SetAppThemeColor(Label.TextColorProperty, TekstLys, TekstMoerk);
            OpeningHoursHost.Children.Add(label);
        }
    }

    private void BuildPricingRows(string[] prices)
    {
        // Same approach as the opening hours: the old rows are removed and each string becomes one
        // themed label.
        PricingHost.Children.Clear();
        if (prices is null || prices.Length == 0)
            return;

        foreach (string line in prices)
        {
            var label = new Label { Text = line, FontSize = 16 };
            label.SetAppThemeColor(Label.TextColorProperty, TekstLys, TekstMoerk);
            PricingHost.Children.Add(label);
        }
    }

    /// <summary>
    /// Skifter mellem én indholdsspalte og to side om side alt efter bredden. På en
    /// bred skærm begrænses sidens bredde, billedet og kortet bliver højere, og
    /// udvalgte kort flyttes til højre spalte.
    /// </summary>
    private void ApplyWideLayout()
    {
        // Falls back to the page width while the scroll view has no width yet.
        double breede = PageScroll.Width > 0 ? PageScroll.Width : Width;
        bool bred = breede >= WideFrom;
        // Only acts when the width crosses WideFrom, so resizes within the same mode do not move
        // any views.
        if (bred == _wideLayout) return;
        _wideLayout = bred;

        // Disse kort flyttes til højre spalte; resten bliver i venstre.
        var venstre = new View[] { GalleryCard, WebcamCard, GroceryCard, ChandleryCard, RepairCard, PharmacyCard };

        if (bred)
        {
            // De originale rækkefølge gemmes, inden der ryddes op.
            _originalOrder ??= ContentStack.Children.OfType<View>().ToList();

            // Despite its name, the venstre array lists the cards that go to the right column.
            // Every other card goes to the left column.
            var venstreSpalte = new VerticalStackLayout { Spacing = ContentStack.Spacing };
            var højreSpalte   = new VerticalStackLayout { Spacing = ContentStack.Spacing };
            // Each view is removed from ContentStack before it is added to a column, because a
            // view can have only one parent. _originalOrder is captured only on the first switch
            // to wide and reused afterwards.
            foreach (var view in _originalOrder)
            {
                ContentStack.Children.Remove(view);
                (venstre.Contains(view) ? højreSpalte : venstreSpalte).Children.Add(view);
            }

            // The columns share the width 3:2 after the spacing. For example, 1000 wide leaves
            // 980, giving 588 and 392.
            _wideGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(3, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(2, GridUnitType.Star))
                },
                ColumnSpacing = 20
            };
            _wideGrid.Add(venstreSpalte, 0, 0);
            _wideGrid.Add(højreSpalte, 1, 0);
            ContentStack.Children.Add(_wideGrid);

            PageStack.MaximumWidthRequest = PageMaxWidth;
            PageStack.HorizontalOptions = LayoutOptions.Center;
            PhotoBanner.HeightRequest = 380;
            ChartHost.HeightRequest = 340;
            ContentStack.Padding = new Thickness(32, 24);
        }
        else if (_originalOrder is not null && _wideGrid is not null)
        {
            // The columns are emptied before the views are put back, so no view still has a column
            // as its parent. This branch only runs after a previous switch to wide.
            foreach (Layout spalte in _wideGrid.Children.OfType<Layout>())
                spalte.Children.Clear();
            ContentStack.Children.Remove(_wideGrid);
            _wideGrid = null;

            // Restores the exact order captured before the first wide layout.
            foreach (var view in _originalOrder)
                ContentStack.Children.Add(view);

            PageStack.ClearValue(MaximumWidthRequestProperty);
            PageStack.HorizontalOptions = LayoutOptions.Fill;
            PhotoBanner.HeightRequest = 260;
            ChartHost.HeightRequest   = 200;
            ContentStack.Padding      = new Thickness(24);
        }
    }

    /* ---------- Booking ---------- */

    private void ShowBooking(Marina marina)
    {
        // A blank booking URL hides the whole card, and the provider and boat details below are
        // then skipped.
        _bookingUrl = string.IsNullOrWhiteSpace(marina.BookingUrl) ? null : LocalizedBookingUrl(marina.BookingUrl);
        BookingCard.IsVisible = _bookingUrl is not null;
        if (_bookingUrl is null) return;

        // The special-cased key keeps its fixed spelling. Any other non-empty name gets its first
        // letter uppercased, for example "abc" becomes "Abc". An empty or null provider gives "".
        string provider = marina.BookingProvider switch
        {
            "dockspot" => "Dockspot",
            { Length: > 0 } s   => char.ToUpper(s[0]) + s[1..],
            _                   => ""
        };
        BookingButton.Text = Strings.Format("Booking_Button", provider);

        // Bådens mål fra indstillingerne, så de kan kopieres ind i bookingen.
        var settings = _services.GetService<LiveDataStore>()?.BoatSettings;
        // Each boat detail that is missing from the settings is simply left out. With no settings
        // at all, the list stays empty.
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(settings?.BoatName)) parts.Add(settings!.BoatName!);
        // The length is shown in feet and metres. For example, 30 ft gives "30" and 30 × 0.3048 =
        // 9.144, shown as "9.1".
        if (settings?.LengthFeet is { } fod)
            parts.Add(Strings.Format("Booking_Length", fod.ToString("0.#"), (fod * 0.3048).ToString("0.0")));
        if (settings?.DraftMetres is { } draft)
            parts.Add(Strings.Format("Booking_Draft", draft.ToString("0.0")));
        if (settings?.Mmsi is { } mmsi)
            parts.Add($"MMSI {mmsi}");
        _boatMeasures = string.Join(" · ", parts);

        BoatMeasuresLabel.Text = _boatMeasures;
        BoatMeasuresLabel.IsVisible = parts.Count > 0;
        // The label and the copy link are hidden together when there is nothing to copy. The link
        // text is reset here, because copying changes it.
        CopyMeasuresLink.IsVisible = parts.Count > 0;
        CopyMeasuresLink.Text = Strings.Get("Booking_CopyBoat");
    }

    /// <summary>
    /// Sætter appens sprog ind i sprogstien (<c>/en/</c>) i en Dockspot-adresse: tysk giver tysk,
    /// dansk, svensk og norsk giver svensk, alt andet engelsk.
    /// </summary>
    private static string LocalizedBookingUrl(string url)
    {
        // For example, "nb-NO" starts with "nb" and maps to "sv", while "fr" maps to "en".
        string language = Strings.Language;
        string segment =
            language.StartsWith("de", StringComparison.OrdinalIgnoreCase)   ? "de" :
            language.StartsWith("da", StringComparison.OrdinalIgnoreCase)
         || language.StartsWith("sv", StringComparison.OrdinalIgnoreCase)
         || language.StartsWith("no", StringComparison.OrdinalIgnoreCase)
         || language.StartsWith("nb", StringComparison.OrdinalIgnoreCase)  ? "sv" : "en";
        // Only a language segment of exactly en/ directly after the host is replaced. A URL with
        // any other segment, or another host, is returned unchanged.
        return url.Replace("dockspot.com/" + "en/", "dockspot.com/" + segment + "/",
                           StringComparison.OrdinalIgnoreCase);
    }

    private async void OnBookingClicked(object? sender, EventArgs e)
    {
        // A malformed URL makes new Uri throw inside the try block, so it also falls back to the
        // in-app view. That fallback needs a marina for the title.
        if (_bookingUrl is null) return;
        // Åbner siden i systemets browser; lykkes det ikke, åbnes den i appen.
        try { await Launcher.OpenAsync(new Uri(_bookingUrl)); }
        catch { if (_marina is not null) await OpenInAppAsync(_bookingUrl, _marina.Name); }
    }

    private async void OnCopyMeasuresTapped(object? sender, TappedEventArgs e)
    {
        // An empty measures string means no boat details are known, so nothing is copied.
        if (_boatMeasures.Length == 0) return;
        await Clipboard.Default.SetTextAsync(_boatMeasures);
        CopyMeasuresLink.Text = Strings.Get("Booking_Copied");
    }

    /* ---------- Kontakt og links ---------- */

    private async void OnWebsiteTapped(object? sender, TappedEventArgs e)
    {
        // Both the website URL and a marina are needed, because the marina name becomes the in-app
        // title.
        if (_websiteUrl is null || _marina is null) return;
        await OpenInAppAsync(_websiteUrl, _marina.Name);
    }

    private async void OnPhoneTapped(object? sender, TappedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_marina?.Phone)) return;
        // Failures when starting the dialer are swallowed. The phone number is passed on as
        // stored.
        try { await Launcher.OpenAsync(new Uri("tel:" + _marina.Phone)); } catch { }
    }

    private async void OnEmailTapped(object? sender, TappedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_marina?.Email)) return;
        try { await Launcher.OpenAsync(new Uri("mailto:" + _marina.Email)); } catch { }
    }

    private async void OnPhotoAttributionTapped(object? sender, TappedEventArgs e)
    {
        if (_photoSourceUrl is null || _marina is null) return;
        await OpenInAppAsync(_photoSourceUrl, _marina.Name);
    }

    /// <summary> Søger efter havnen på nettet. </summary>
    private async void OnSearchOnlineTapped(object? sender, TappedEventArgs e)
    {
        if (_marina is null) return;
        // Name, city and the word "marina" are escaped together, so spaces and other reserved
        // characters cannot break the search query string.
        string query = Uri.EscapeDataString(_marina.Name + " " + _marina.City + " marina");
        await OpenInAppAsync("https://www.google.com/search?q=" + query, _marina.Name);
    }
}
