using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Views;

public partial class MarinaWebcamsPage : ContentPage
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(1);
    private const double TileMediaHeight = 190;
    private const double TileGap = 10;
    private readonly UplinkStatus _uplink;
    private readonly List<(MarinaWebcam Camera, Image View)> _images = [];
    private readonly List<(WebView View, WebViewSource Source)> _players = [];
    private Image? _zoomImage;
    private MarinaWebcam? _zoomCamera;
    private IDispatcherTimer? _timer;

    public MarinaWebcamsPage(UplinkStatus uplink)
    {
        InitializeComponent();
        _uplink = uplink;
    }

    public void SetMarina(Marina marina)
    {
        // SetMarina only builds tiles and keeps their sources; nothing loads until OnAppearing
        // runs StartAsync, so this is expected to be called before the page is shown.
        TitleLabel.Text = marina.Name.ToUpperInvariant();
        Host.Children.Clear();
        _images.Clear();
        _players.Clear();
        // A null Webcams array counts as empty, and then the status label is shown with whatever
        // text it currently holds.
        var cameras = marina.Webcams ?? [];
        StatusLabel.IsVisible = cameras.Length == 0;
        foreach (var camera in cameras)
        {
            Host.Children.Add(BuildTile(camera));
        }
    }

    /// <summary>
    /// Approved is required, plus at least one non-blank URL of the three, so an unapproved camera
    /// with URLs still returns false and gets the page-only card.
    /// </summary>
    public static bool CanShow(MarinaWebcam camera)
        => camera.Approved && (!string.IsNullOrWhiteSpace(camera.ImageUrl)
            || !string.IsNullOrWhiteSpace(camera.EmbedUrl) || !string.IsNullOrWhiteSpace(camera.StreamUrl));

    /// <summary>
    /// For example, an approved camera with both ImageUrl and StreamUrl gets an image tile, and the
    /// stream is ignored.
    /// </summary>
    private View BuildTile(MarinaWebcam camera)
    {
        // Hierarkien: stillbillede (refresh) > MJPEG-stream (som det loeber) > embed.
        // Kameraer, der ikke kan vises, faar et kort, der aabner marinaens side.
        View content = !CanShow(camera)
            ? BuildPageOnlyTile()
            : !string.IsNullOrWhiteSpace(camera.ImageUrl)
                ? BuildImageTile(camera)
                : !string.IsNullOrWhiteSpace(camera.StreamUrl)
                    ? BuildStreamTile(camera)
                    : BuildPlayerTile(camera);
        return WrapTile(content, camera);
    }

    private View BuildImageTile(MarinaWebcam camera)
    {
        // The image has no Source yet; Reload sets it, and only after the unmetered check in
        // StartAsync.
        var view = new Image { Aspect = Aspect.AspectFill, HeightRequest = TileMediaHeight, BackgroundColor = Color.FromArgb("#0A101C") };
        _images.Add((camera, view));
        return view;
    }

    // Stream: et WebView holder MJPEG-streamen aaben og skalerer den til kassen.
    private static string StreamHtml(MarinaWebcam camera, string fit)
        => "<html><body style=\"margin:0;background:#0A101C\">"
            + $"<img src=\"{System.Net.WebUtility.HtmlEncode(camera.StreamUrl)}\" style=\"width:100%;height:100%;object-fit:{fit}\">"
            + "</body></html>";

    /// <summary>
    /// ImageUrl must be non-blank here, which BuildTile and ShowLarge ensure. With stamp 123,
    /// "cam.jpg?size=l" becomes "cam.jpg?size=l&amp;t=123" and "cam.jpg" becomes "cam.jpg?t=123".
    /// Each new stamp makes a different URI, so the image is fetched again rather than reused. new
    /// Uri throws if the combined text is not an absolute URI.
    /// </summary>
    private static void SetImageSource(Image view, MarinaWebcam camera, long stamp)
    {
        var separator = camera.ImageUrl!.Contains('?') ? '&' : '?';
        view.Source = ImageSource.FromUri(new Uri($"{camera.ImageUrl}{separator}t={stamp}"));
    }

    private View BuildStreamTile(MarinaWebcam camera)
    {
        // "cover" fills the fixed-height tile and may crop, while ShowLarge uses "contain" to show
        // the whole frame.
        var html = StreamHtml(camera, "cover");
        var view = new WebView { HeightRequest = TileMediaHeight, BackgroundColor = Color.FromArgb("#0A101C") };
        // The WebView is created without a Source. The HTML source is stored with it and assigned
        // only in StartAsync, so the stream does not open on a metered link.
        _players.Add((view, new HtmlWebViewSource { Html = html }));
        return view;
    }

    private View BuildPageOnlyTile()
    {
        var tile = new Grid
        {
            HeightRequest = TileMediaHeight,
            BackgroundColor = Color.FromArgb("#0F1626"),
            Children =
            {
                new Label
                {
                    Text = Strings.Get("MarinaWebcamsPage_AabnHosHavnen"),
                    FontSize = 13,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = Color.FromArgb("#8A9AB8"),
                },
            },
        };
        return tile;
    }

    /// <summary>
    /// The embed URL is HTML-encoded, so quotes or ampersands in it stay inside the iframe's src
    /// attribute.
    /// </summary>
    private static HtmlWebViewSource EmbedSource(MarinaWebcam camera)
        => new()
        {
            BaseUrl = "https://harbour-portal.example/",
            Html = "<html><head><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"></head><body style=\"margin:0;background:#0A101C\">"
                + $"<iframe src=\"{System.Net.WebUtility.HtmlEncode(camera.EmbedUrl)}\" style=\"border:0;width:100%;height:100%\" allow=\"accelerometer; autoplay; encrypted-media\"></iframe></body></html>",
        };

    private View BuildPlayerTile(MarinaWebcam camera)
    {
        var view = new WebView { HeightRequest = TileMediaHeight, BackgroundColor = Color.FromArgb("#0A101C") };
        _players.Add((view, EmbedSource(camera)));
        return view;
    }

    private async Task OpenAsync(MarinaWebcam camera)
    {
        // The connection check comes first, so a tap on a metered connection only shows the Wi-Fi
        // message and opens neither the zoom view nor the external page.
        if (!await _uplink.IsUnmeteredAsync())
        {
            StatusLabel.Text = Strings.Get("MarinaDetailPage_WebcamsKraeverWifi");
            StatusLabel.IsVisible = true;
            return;
        }
        if (CanShow(camera))
        {
            ShowLarge(camera);
            return;
        }
        // Only cameras that CanShow rejects reach this point, and they open their page in the
        // in-app browser.
        await OpenPageAsync(camera);
    }

    private void ShowLarge(MarinaWebcam camera)
    {
        TouchFeedback.Tick();
        // Clearing the old media and nulling _zoomImage keeps Reload from refreshing an image that
        // is no longer shown. It stays null for stream and embed cameras.
        ZoomContent.Children.Clear();
        _zoomImage = null;
        _zoomCamera = camera;
        View media;
        if (!string.IsNullOrWhiteSpace(camera.ImageUrl))
        {
            _zoomImage = new Image { Aspect = Aspect.AspectFit };
            // The current ticks give the zoom view a fresh URL of its own instead of waiting for
            // the next timer round.
            SetImageSource(_zoomImage, camera, DateTime.UtcNow.Ticks);
            media = _zoomImage;
        }
        else if (!string.IsNullOrWhiteSpace(camera.StreamUrl))
        {
            media = new WebView { Source = new HtmlWebViewSource { Html = StreamHtml(camera, "contain") } };
        }
        else
        {
            media = new WebView { Source = EmbedSource(camera) };
        }
        ZoomContent.Children.Add(media);
        ZoomCaption.Text = camera.Name;
        ZoomHost.IsVisible = true;
    }

    private async Task OpenPageAsync(MarinaWebcam camera)
    {
        TouchFeedback.Tick();
        // When the page has no handler or no InAppBrowserPage can be resolved, the tap gives only
        // the feedback tick.
        if (Handler?.MauiContext?.Services.GetService<InAppBrowserPage>() is not { } browser)
        {
            return;
        }
        browser.Open(camera.Url, camera.Name);
        var nav = new NavigationPage(browser);
        NavigationPage.SetHasNavigationBar(browser, false);
        await Navigation.PushModalAsync(nav);
    }

    private void OnZoomTapped(object? sender, TappedEventArgs e)
    {
        // Clearing the children removes the zoomed WebView along with its stream, and nulling both
        // fields stops Reload from touching the closed view.
        ZoomHost.IsVisible = false;
        ZoomContent.Children.Clear();
        _zoomImage = null;
        _zoomCamera = null;
    }

    private View WrapTile(View media, MarinaWebcam camera)
    {
        var caption = new Label
        {
            Text = camera.Name,
            FontSize = 12,
            Padding = new Thickness(8, 4),
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("#B00A101C"),
        };
        // Added last, the tap layer sits above the media and caption in the Grid cell, so it
        // receives the press even over a WebView.
        var tap = new BoxView { BackgroundColor = Color.FromArgb("#01000000") };
        var tile = new Grid
        {
            Margin = new Thickness(0, 0, 0, TileGap),
            Children = { media, caption, tap },
        };
        caption.VerticalOptions = LayoutOptions.End;
        caption.HorizontalOptions = LayoutOptions.Fill;

        // The callbacks are, in order: dim on press, restore on release, then start OpenAsync
        // without awaiting it.
        PressFeedback.Attach(tap,
            () => tile.Opacity = 0.7,
            () => tile.Opacity = 1,
            () => _ = OpenAsync(camera));
        return tile;
    }

    // Streams og embeds ticker selv; stillbilleder loeber over timeren hvert minut.
    protected override void OnAppearing()
    {
        base.OnAppearing();
        _ = StartAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Nulling the timer lets StartAsync create a new one on the next appearance. Stream and
        // embed WebViews are not stopped here.
        _timer?.Stop();
        _timer = null;
    }

    private async Task StartAsync()
    {
        // A marina whose cameras all got page-only cards has nothing to load.
        if (_images.Count == 0 && _players.Count == 0)
        {
            return;
        }
        if (!await _uplink.IsUnmeteredAsync())
        {
            StatusLabel.Text = Strings.Get("MarinaDetailPage_WebcamsKraeverWifi");
            StatusLabel.IsVisible = true;
            return;
        }
        StatusLabel.IsVisible = false;
        foreach (var player in _players)
        {
            // Setting the stored source is what starts each stream or embed. On every appearance
            // it is set again.
            player.View.Source = player.Source;
        }
        if (_images.Count == 0)
        {
            return;
        }
        // The first Reload runs at once, so images appear without waiting one RefreshInterval.
        Reload();
        _timer = Dispatcher.CreateTimer();
        _timer.Interval = RefreshInterval;
        _timer.Tick += (_, _) => Reload();
        _timer.Start();
    }

    private void Reload()
    {
        // All images in one round share one stamp, including the zoomed one.
        var stamp = DateTime.UtcNow.Ticks;
        foreach (var image in _images)
        {
            SetImageSource(image.View, image.Camera, stamp);
        }
        // The two fields are set and cleared together. Both are needed to rebuild the zoom URL.
        if (_zoomImage is { } zoom && _zoomCamera is { } zoomCamera)
        {
            SetImageSource(zoom, zoomCamera, stamp);
        }
    }

    private async void OnCloseTapped(object? sender, TappedEventArgs e)
        => await Navigation.PopModalAsync(false);

    protected override bool OnBackButtonPressed()
    {
        // Back first closes an open zoom overlay. Otherwise it dismisses the modal without
        // animation. It always returns true, so the default back handling never runs.
        if (ZoomHost.IsVisible)
        {
            OnZoomTapped(this, new TappedEventArgs(null));
            return true;
        }
        _ = Navigation.PopModalAsync(false);
        return true;
    }
}
