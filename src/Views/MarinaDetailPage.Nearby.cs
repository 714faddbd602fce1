/*
 * Fills the nearby-places, pharmacy, photo gallery, banner and webcam sections of the marina
 * detail page, and handles camera permission and capture. The place sections filter the marina's
 * Nearby array by kind, sort by distance, cap the count and turn each hit into a bordered row
 * built by BuildGroceryRow, whose links open maps, the phone dialer or a website. The gallery and
 * banner loads fetch image bytes with awaited calls and use the counters _galleryRun and
 * _bannerRun, so a newer load makes an older one stop before it touches the view. The two
 * carousels are created lazily from page resources, and the full-screen one copies its position
 * back to the inline one when it closes. Webcam rows are dimmed and open nothing unless the uplink
 * reports an unmetered connection.
 */
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace Seltabex.Display.Views;

public partial class MarinaDetailPage : ContentPage
{
    /// <summary>
    /// Shows at most the five nearest places that are both flagged as grocery and of kind "shop". A
    /// null or empty input leaves the host empty after the clear.
    /// </summary>
    private void BuildGroceryRows(MarinaNearbyPlace[]? steder)
    {
        GroceryHost.Children.Clear();
        var rows = steder?
            .Where(p => p.IsGrocery && p.Kind == "shop")
            .OrderBy(p => p.DistanceMetres)
            .Take(5)
            .ToArray();
        if (rows is null || rows.Length == 0) return;

        foreach (var butik in rows)
            GroceryHost.Children.Add(BuildGroceryRow(butik));
    }

    /// <summary>
    /// Fills the chandlery and repair hosts from the same array. When a scroll was requested
    /// through FokusPaaFirmaer, it scrolls once to the first card that received rows.
    /// </summary>
    private void BuildChandleryRows(MarinaNearbyPlace[]? steder)
    {
        FyldSteder(ChandleryHost, steder, "chandlery");
        FyldSteder(RepairHost, steder, "boat_repair");

        // Efter "find firmaer" ruller siden ned til den der er fundet.
        if (!_fokusFirmaer) return;
        // While neither host has rows, the flag stays set, so a later call made after the places
        // arrive can still scroll.
        if (ChandleryHost.Children.Count > 0 || RepairHost.Children.Count > 0)
        {
            // Cleared before scrolling so the request is honoured only once.
            _fokusFirmaer = false;
            // Chandlery wins when both hosts have rows. The cast to Element gives both branches of
            // the conditional a common type.
            var maal = ChandleryHost.Children.Count > 0 ? (Element)ChandleryCard : RepairCard;
            // Queued on the dispatcher so the scroll runs after the current pass that added the
            // rows.
            Dispatcher.Dispatch(() =>
                PageScroll.ScrollToAsync(maal, ScrollToPosition.Start, true));
        }
    }

    /// <summary>
    /// Ruller til kort med shipchandlere og værksteder når de er fundet.
    /// </summary>
    public void FokusPaaFirmaer()
    {
        // If nothing has been found yet, the flag waits for the next BuildChandleryRows call.
        // Otherwise the rebuild below performs the scroll right away.
        _fokusFirmaer = true;
        // Er de allerede fundet, ruller vi straks.
        if (ChandleryHost.Children.Count > 0 || RepairHost.Children.Count > 0)
            BuildChandleryRows(_marina?.Nearby);
    }

    /// <summary>
    /// Apoteker nær havnen. Stilhed ved fejl.
    /// </summary>
    private async Task BuildPharmacyRowsAsync(Marina marina)
    {
        // The card is hidden up front and is only shown again once at least one pharmacy row has
        // been added.
        PharmacyHost.Children.Clear();
        PharmacyCard.IsVisible = false;

        List<PharmacyInfo>? apoteker;
        try
        {
            // Any exception from the request ends the method silently, leaving the card hidden.
            apoteker = await _api.GetPharmaciesNearAsync(
                marina.Latitude, marina.Longitude, 5, 3);
        }
        catch { return; }
        // The id check drops the result when the page has switched to another marina while the
        // request was in flight.
        if (apoteker is null || apoteker.Count == 0 || _marina?.Id != marina.Id) return;

        // One timestamp is taken for the whole list, so every pharmacy's open state is judged
        // against the same moment.
        var raekke = DateTime.Now;
        foreach (var apotek in apoteker)
        {
            // Each pharmacy is wrapped as a MarinaNearbyPlace of kind "pharmacy" so the shared row
            // builder can draw it. A missing distance becomes 0, which renders as "0 m", and the
            // text from ApotekTider is passed along with the website and phone.
            var butik = new MarinaNearbyPlace(
                "pharmacy",
                apotek.Name,
                apotek.Lat,
                apotek.Lon,
                apotek.DistanceMetres ?? 0,
                null,
                null,
                false,
                apotek.Website,
                apotek.Phone,
                ApotekTider(apotek, raekke),
                null,
                null,
                null);
            // medTelefon adds the tappable phone link, which grocery rows do not get.
            PharmacyHost.Children.Add(BuildGroceryRow(butik, medTelefon: true));
        }
        PharmacyCard.IsVisible = true;
    }

    /// <summary>
    /// Apotekets tider lige nu — "Åben nu" · dagens åbningstid · vagt.
    /// Tom hvis der intet er at sige.
    /// </summary>
    private static string? ApotekTider(PharmacyInfo apotek, DateTime nu)
    {
        // A null day result falls back to the free-text OpeningHoursText. An empty array is shown
        // with the closed text instead of an empty list.
        var dag = PharmacyHours.For(apotek.Weekly, apotek.Dated, DateOnly.FromDateTime(nu));
        // aaben is a nullable bool. When it is null, the open/closed-now part is left out
        // entirely.
        var aaben = PharmacyHours.OpenAt(apotek.Weekly, apotek.Dated, nu);

        var dele = new List<string>();
        if (aaben is not null)
            dele.Add(Strings.Get(aaben.Value ? "MarinaDetailPage_ApotekAabentNu" : "MarinaDetailPage_ApotekLukketNu"));
        if (dag is not null)
            dele.Add(Strings.Format("MarinaDetailPage_ApotekIDag",
                dag.Length == 0 ? Strings.Get("MarinaDetailPage_ApotekLukket") : string.Join(", ", dag)));
        else if (!string.IsNullOrWhiteSpace(apotek.OpeningHoursText))
            dele.Add(apotek.OpeningHoursText);
        if (apotek.Duty == true)
            dele.Add(Strings.Get("MarinaDetailPage_ApotekVagt"));
        // Parts are joined with a middle dot, for example open-now text · today's hours · duty
        // text. With no parts the result is null, so the row gets no hours line.
        return dele.Count > 0 ? string.Join(" · ", dele) : null;
    }

    /// <summary>
    /// Same pattern as BuildGroceryRows, but it filters on an exact kind, caps the list at three
    /// rows and always adds the phone link.
    /// </summary>
    private void FyldSteder(Layout host, MarinaNearbyPlace[]? steder, string kind)
    {
        host.Children.Clear();
        var rows = steder?
            .Where(p => p.Kind == kind)
            .OrderBy(p => p.DistanceMetres)
            .Take(3)
            .ToArray();
        if (rows is null || rows.Length == 0) return;

        foreach (var butik in rows)
            host.Children.Add(BuildGroceryRow(butik, medTelefon: true));
    }

    private View BuildGroceryRow(MarinaNearbyPlace butik, bool medTelefon = false)
    {
        var name = new Label
        {
            Text = butik.Name,
            FontSize = 18,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
        };
        // Theme-aware colour, so the text switches between the light and dark values with the app
        // theme.
        name.SetAppThemeColor(Label.TextColorProperty, TekstLys, TekstMoerk);

        // For example, 850 gives "850 m" and 1234 gives "1.2 km", using the current culture's
        // decimal separator.
        var distance = new Label
        {
            Text = butik.DistanceMetres < 1000
                ? $"{butik.DistanceMetres} m"
                : $"{butik.DistanceMetres / 1000.0:0.0} km",
            FontSize = 16,
            VerticalOptions = LayoutOptions.Center,
        };
        distance.SetAppThemeColor(Label.TextColorProperty, DaempetLys, DaempetMoerk);

        // The star column lets the name take the remaining width and truncate, while the auto
        // column keeps the distance fully visible on the right.
        var head = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        head.Add(name, 0, 0);
        head.Add(distance, 1, 0);

        var box = new VerticalStackLayout { Spacing = 2 };
        box.Children.Add(head);

        // AI opening hours, when there is at least one entry, take priority over the plain
        // OpeningHours text and are joined with middle dots.
        var aabent = butik.AiOpeningHours is { Length: > 0 }
            ? string.Join(" · ", butik.AiOpeningHours)
            : butik.OpeningHours;
        if (!string.IsNullOrWhiteSpace(aabent))
        {
            // The update date is appended only for AI hours that carry a timestamp. It is
            // formatted as day, abbreviated month and four-digit year.
            var hours = new Label
            {
                Text = butik.AiOpeningHours is { Length: > 0 } && butik.AiOpeningHoursUpdatedUtc is { } opdateret
                    ? Strings.Format("MarinaDetailPage_AabentOpdateret", aabent, opdateret.ToString("d. MMM yyyy"))
                    : aabent,
                FontSize = 13,
            };
            hours.SetAppThemeColor(Label.TextColorProperty, DaempetLys, DaempetMoerk);
            box.Children.Add(hours);
        }

        // Links wrap onto new lines when they do not fit across the row.
        var stedLinks = new FlexLayout
        {
            Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        };

        // The route link needs the current marina as its starting point, so it is omitted when no
        // marina is set.
        if (_marina is { } havn)
            stedLinks.Children.Add(StedLink(
                Strings.Get("MarinaDetailPage_StedGaarute"),
                async () => await MarinaDistance.OpenStedIMapsAsync(havn, butik)));

        // A phone link is only added when the caller asks for it and a non-blank number exists.
        if (medTelefon && !string.IsNullOrWhiteSpace(butik.Phone))
            stedLinks.Children.Add(StedLink(
                butik.Phone,
                async () => await MarinaDistance.RingStedOpAsync(butik.Phone!)));

        if (!string.IsNullOrWhiteSpace(butik.Website))
            stedLinks.Children.Add(StedLink(
                Strings.Get("MarinaDetailPage_StedHjemmeside"),
                async () => await MarinaDistance.OpenWebStedAsync(butik.Website!)));

        // The link row is added only when it has at least one link, so no empty strip takes up
        // space.
        if (stedLinks.Children.Count > 0)
            box.Children.Add(stedLinks);

        // Kun visning — ingen navigation til butikken.
        var row = new Border
        {
            Padding = new Thickness(ChipLuft, 8),
            MinimumHeightRequest = WebcamRowHeight,
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            Content = box,
        };
        row.SetAppThemeColor(VisualElement.BackgroundColorProperty, FladeLys, FladeMoerk);
        row.SetAppTheme(Border.StrokeProperty, KantPenselLys, KantPenselMoerk);
        return row;
    }

    /// <summary>
    /// Builds an underlined, accent-coloured label that runs the given action each time it is
    /// tapped.
    /// </summary>
    private static Label StedLink(string tekst, Func<Task> handling)
    {
        var tryk = new TapGestureRecognizer();
        tryk.Tapped += async (_, _) => await handling();
        var link = new Label
        {
            Text = tekst,
            FontSize = 14,
            Padding = new Thickness(0, 6),
            Margin = new Thickness(0, 0, 18, 0),
            TextDecorations = TextDecorations.Underline,
        };
        link.SetAppThemeColor(Label.TextColorProperty, AccentLys, AccentMoerk);
        link.GestureRecognizers.Add(tryk);
        return link;
    }

    // --- Havnens fotogalleri (vandret, swipe) --------------------------

    private CarouselView GalleryCarousel
    {
        // Created on first access from the GalleryCarouselTemplate resource, linked to its dot
        // indicator and placed into its host. Later reads return the same instance.
        get
        {
            if (_galleryCarousel is null)
            {
                _galleryCarousel = (CarouselView)((DataTemplate)Resources["GalleryCarouselTemplate"])
                    .CreateContent();
                _galleryCarousel.IndicatorView = GalleryDots;
                GalleryCarouselHost.Content = _galleryCarousel;
            }
            return _galleryCarousel;
        }
    }

    /// <summary>
    /// Same lazy pattern as GalleryCarousel, but for the full-screen overlay and its own dots.
    /// </summary>
    private CarouselView GalleryFullCarousel
    {
        get
        {
            if (_galleryFullCarousel is null)
            {
                _galleryFullCarousel = (CarouselView)((DataTemplate)Resources["GalleryFullCarouselTemplate"])
                    .CreateContent();
                _galleryFullCarousel.IndicatorView = GalleryFullDots;
                GalleryFullCarouselHost.Content = _galleryFullCarousel;
            }
            return _galleryFullCarousel;
        }
    }

    private async Task BuildGalleryAsync(MarinaGalleryPhoto[]? billeder)
    {
        // Each call takes a new run number. When a later call bumps _galleryRun, this loop stops
        // after its current download, before adding anything.
        var run = ++_galleryRun;
        _galleri.Clear();
        if (_galleryCarousel is not null) _galleryCarousel.ItemsSource = null;
        if (_galleryCarousel is not null)
            _galleryCarousel.IsVisible = false;
        GalleryDots.IsVisible = false;
        UploadStatusLabel.IsVisible = false;

        // The empty label shows immediately when there are no photos and is hidden again once the
        // first image arrives.
        var fotos = billeder ?? [];
        GalleryEmptyLabel.IsVisible = fotos.Length == 0;

        foreach (var foto in fotos)
        {
            // Images are fetched one after another. A null result skips that photo.
            var bytes = await _api.GetMarinaGalleryImageAsync(foto.Id);
            if (run != _galleryRun) return;
            if (bytes is null) continue;

            // The bytes are captured so the stream factory can produce a fresh MemoryStream each
            // time the image source is read.
            _galleri.Add(new GalleriBillede
            {
                Kilde = ImageSource.FromStream(() => new MemoryStream(bytes)),
                Tekst = foto.Caption,
            });
            // A new list copy is assigned after each image so the carousel picks up the added
            // item. Dots show only with two or more images.
            GalleryCarousel.ItemsSource = _galleri.ToList();
            GalleryCarousel.IsVisible = true;
            GalleryEmptyLabel.IsVisible = false;
            GalleryDots.IsVisible = _galleri.Count > 1;
        }
    }

    private void OnGalleryPhotoTapped(object? sender, TappedEventArgs e)
    {
        // Opens the overlay at the same index as the inline carousel, clamped into range. For
        // example, with 3 images a position of 5 becomes 2.
        if (_galleri.Count == 0) return;

        GalleryFullCarousel.ItemsSource = _galleri.ToList();
        GalleryFullCarousel.Position =
            Math.Clamp(GalleryCarousel.Position, 0, _galleri.Count - 1);
        GalleryFullDots.IsVisible = _galleri.Count > 1;
        GalleryFullOverlay.IsVisible = true;
    }

    private void OnGalleryFullCloseTapped(object? sender, TappedEventArgs e)
    {
        LukFuldskaerm();
    }

    private void LukFuldskaerm()
    {
        // Does nothing if the overlay is already closed. Otherwise it writes the full-screen
        // position back to the inline carousel, hides the overlay and detaches its items.
        if (!GalleryFullOverlay.IsVisible) return;
        if (_galleri.Count > 0)
            GalleryCarousel.Position =
                Math.Clamp(GalleryFullCarousel.Position, 0, _galleri.Count - 1);
        GalleryFullOverlay.IsVisible = false;
        if (_galleryFullCarousel is not null)
            _galleryFullCarousel.ItemsSource = null;
    }
    /// <summary>
    /// Returns true only when an open overlay was actually closed, so a caller can tell whether the
    /// action was consumed.
    /// </summary>
    private bool LukFuldskaermHvisAaben()
    {
        if (!GalleryFullOverlay.IsVisible) return false;
        LukFuldskaerm();
        return true;
    }

    /// <summary>
    /// Vis havnens foto — skjul hvis der ikke er noget. Bytter havn midt i
    /// hentningen må resultatet ikke komme på den forkerte havns billede.
    /// </summary>
    private async Task VisBannerAsync(Marina marina)
    {
        // Same run-counter guard as the gallery: a result that arrives after a newer call has
        // started is discarded.
        var run = ++_bannerRun;
        var bytes = await _api.GetMarinaPhotoAsync(marina.Id);
        if (run != _bannerRun) return;

        // Null or zero-length bytes hide the whole banner.
        if (bytes is null || bytes.Length == 0)
        {
            PhotoBannerHost.IsVisible = false;
            return;
        }
        PhotoBanner.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
        var attribution = marina.PhotoAttribution;
        // The attribution label is shown only when the text has visible characters.
        PhotoAttributionLabel.Text = attribution ?? "";
        PhotoAttributionLabel.IsVisible = !string.IsNullOrWhiteSpace(attribution);
        PhotoBannerHost.IsVisible = true;
    }

    /// <summary>
    /// Waits half a second, then awaits a no-op on the main thread, so the wait only ends after the
    /// UI thread has processed that call.
    /// </summary>
    private static async Task LadSkaermenFaldeTilRo()
    {
        await Task.Delay(500);
        await MainThread.InvokeOnMainThreadAsync(() => Task.CompletedTask);
    }

    private static async Task<FileResult?> TagBilledeAsync()
    {
        // Kommer svaret tomt tilbage med det samme, venter vi lidt og prøver én gang til.
        var hurtigt = System.Diagnostics.Stopwatch.StartNew();
        var foto = await MediaPicker.Default.CapturePhotoAsync();
        // A null that came back within 1.5 seconds leads to one retry after the pause. A null that
        // took longer, for example after the user backed out, is returned as it is.
        if (foto is not null || hurtigt.ElapsedMilliseconds > 1500)
            return foto;

        await LadSkaermenFaldeTilRo();
        return await MediaPicker.Default.CapturePhotoAsync();
    }

    private async Task<bool> HarKameraTilladelseAsync(string titel)
    {
        // The check and the request both run on the main thread. The request is made only when the
        // current status is not granted, and each status is recorded through Spor.
        var status = await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var nu = await Permissions.CheckStatusAsync<Permissions.Camera>();
            Spor($"kamera-status={nu}");
            if (nu == PermissionStatus.Granted) return nu;

            nu = await Permissions.RequestAsync<Permissions.Camera>();
            Spor($"kamera-svar={nu}");
            return nu;
        });
        if (status == PermissionStatus.Granted) return true;

        // On any status other than granted, the user is offered a way to the app settings and the
        // method returns false.
        await AabnIndstillingerHvisOensket(titel, Strings.Get("MarinaDetailPage_ManglerTilladelse"));
        return false;
    }

    /// <summary>
    /// Appends the step to _spor and shows the latest entry in the upload status label on the main
    /// thread.
    /// </summary>
    private void Spor(string trin)
    {
        _spor.Add(trin);
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                // Reads the last entry when the queued action runs, so several quick calls may all
                // show the newest step.
                UploadStatusLabel.Text = _spor[^1];
                UploadStatusLabel.IsVisible = true;
            }
            catch { /* skærmen kan være væk midt i kameraet */ }
        });

    }

    private async Task AabnIndstillingerHvisOensket(string titel, string besked)
    {
        var aaben = await DialogHost.DisplayAlert(
            titel, besked, Strings.Get("MarinaDetailPage_AabnIndstillinger"), Strings.Get("Common_Cancel"));
        if (!aaben) return;

        // Failures from ShowSettingsUI are ignored, because the dialog has already been answered.
        try { AppInfo.Current.ShowSettingsUI(); } catch { }
    }

    /// <summary>
    /// Only cameras with a non-blank URL get rows. With none, the host stays empty and the wifi
    /// note stays hidden.
    /// </summary>
    private void BuildWebcamRows(MarinaWebcam[]? webcams)
    {
        WebcamHost.Children.Clear();
        WebcamWifiNote.IsVisible = false;
        var cams = webcams?.Where(w => !string.IsNullOrWhiteSpace(w.Url)).ToArray();
        if (cams is null || cams.Length == 0) return;

        foreach (var cam in cams)
            WebcamHost.Children.Add(BuildWebcamRow(cam));

        // Vis kun knappen til webcam-siden når den også viser noget.
        WebcamWallLink.IsVisible = cams.Any(MarinaWebcamsPage.CanShow);
        // Started without awaiting, so building the rows is not held up. Afterwards it dims the
        // rows and the wall link according to the connection.
        _ = ApplyWebcamUplinkStateAsync();
    }

    private View BuildWebcamRow(MarinaWebcam camera)
    {
        var icon = new Label { Text = "📷", FontSize = 22, VerticalOptions = LayoutOptions.Center };
        var name = new Label
        {
            Text = string.IsNullOrWhiteSpace(camera.Name) ? Strings.Get("MarinaDetailPage_WEBCAMS") : camera.Name,
            FontSize = 18,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
        };
        name.SetAppThemeColor(Label.TextColorProperty, AccentLys, AccentMoerk);

        var row = new Border
        {
            Padding = new Thickness(ChipLuft, 8),
            MinimumHeightRequest = WebcamRowHeight,
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            Content = new HorizontalStackLayout { Spacing = ChipLuft, Children = { icon, name } },
        };
        row.SetAppTheme(Border.StrokeProperty, KantPenselLys, KantPenselMoerk);
        // The press and release callbacks are empty; only the tap opens the camera.
        PressFeedback.Attach(row, () => { }, () => { }, onTapped: () => _ = OpenWebcamAsync(camera));
        return row;
    }

    private async Task OpenWebcamAsync(MarinaWebcam camera)
    {
        // On a metered connection the camera is not opened. The dimmed state and the note are
        // refreshed instead.
        if (!await Uplink.IsUnmeteredAsync())
        {
            await ApplyWebcamUplinkStateAsync();
            return;
        }
        await OpenInAppAsync(camera.Url, camera.Name);
    }

    /// <summary>
    /// Webcams åbnes kun uden mobildata — ellers dæmpes rækkerne og noten vises.
    /// </summary>
    private async Task ApplyWebcamUplinkStateAsync()
    {
        // Opacity 0.45 marks the rows and the wall link as unavailable, and 1 restores them.
        var wifi = await Uplink.IsUnmeteredAsync();
        WebcamWifiNote.IsVisible = !wifi;
        WebcamWallLink.Opacity = wifi ? 1 : 0.45;
        foreach (var child in WebcamHost.Children.OfType<View>())
            child.Opacity = wifi ? 1 : 0.45;
    }

    /// <summary>
    /// Resolved from the service provider on every access rather than stored in a field.
    /// </summary>
    private UplinkStatus Uplink => _services.GetRequiredService<UplinkStatus>();
}
