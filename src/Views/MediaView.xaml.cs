using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

/// <summary>
/// Now playing, its progress and the listening zones of the Fusion player.
/// </summary>
/// <remarks>
/// Two layouts, chosen on the page's width: side by side from 860 px (the player picture on one side, the
/// info on the other) and stacked in portrait.
/// </remarks>
public partial class MediaView : ContentView
{
    private readonly EqualizerDrawable _eq = new(bars: 6);
    private readonly Dictionary<int, (Slider slider, Label value, Microsoft.Maui.Controls.Shapes.Path icon)> _zoneControls = new();
    private readonly ProgressDrawable _progress = new();
    private readonly LiveDataStore _store;
    private readonly IApiClient _api;
    private bool? _landscape;                          // null until the page is measured

    private IDispatcherTimer? _clock;
    private IDispatcherTimer? _eqTimer;
    private DateTime _volumeTouchedUtc = DateTime.MinValue;
    private bool _settingFromPlayer;
    private int _volumeVersion;
    private string? _builtSources, _builtZones, _artKey;
    private double? _shownPosition;
    private DateTime _shownAtUtc;
    private MediaPlayerStatus? _shownFrom;
    private string? _rowsKey;
    private bool _isActiveTab;

    public MediaView(LiveDataStore store, IApiClient api)
    {
        InitializeComponent();
        _store = store;
        _api = api;
        Equalizer.Drawable = _eq;
        ProgressCanvas.Drawable = _progress;
        PowerIcon.Data = MediaIcons.TaendSluk;

        SizeChanged += (_, _) => { ArrangeLayout(); FitToScreen(); };
        Column.SizeChanged += (_, _) => FitToScreen();
    }

    /// <summary>Side by side when there is room for both — otherwise the picture goes above the zones.</summary>
    private void ArrangeLayout()
    {
        if (Width <= 0 || Height <= 0)
            return;

        // Landscape needs both conditions: wider than tall and at least 860 wide. 1000 × 1200 is
        // portrait, and so is 800 × 600.
        bool landscape = Width > Height && Width >= 860;
        // _landscape starts null, so the first measured size always lays out. After that, only a
        // change of orientation does.
        if (landscape == _landscape)
            return;
        _landscape = landscape;

        Column.MaximumWidthRequest = landscape ? 1400 : 760;
        Art.VerticalOptions = landscape ? LayoutOptions.Center : LayoutOptions.Start;
        InfoBlock.VerticalOptions = landscape ? LayoutOptions.Center : LayoutOptions.Start;
        _rowsKey = null;
        PlaceRows();

        var align = landscape ? TextAlignment.Start : TextAlignment.Center;
        TitleLabel.HorizontalTextAlignment = ArtistLabel.HorizontalTextAlignment = AlbumLabel.HorizontalTextAlignment = align;
        TitleLabel.FontSize = landscape ? 38 : (DeviceInfo.Idiom == DeviceIdiom.Phone ? 24 : 32);

        // Sources and zones side by side in landscape, stacked in portrait.
        LowerGrid.RowDefinitions.Clear();
        LowerGrid.ColumnDefinitions.Clear();
        if (landscape)
        {
            LowerGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            LowerGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star)); LowerGrid.ColumnSpacing = 26; LowerGrid.RowSpacing = 0;
            Grid.SetRow(SourcesSection, 0); Grid.SetColumn(SourcesSection, 0);
            Grid.SetRow(ZonesSection, 0); Grid.SetColumn(ZonesSection, 1);
        }
        else
        {
            LowerGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            LowerGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            LowerGrid.ColumnSpacing = 0; LowerGrid.RowSpacing = DeviceInfo.Idiom == DeviceIdiom.Phone ? 18 : 26;
            Grid.SetRow(SourcesSection, 0); Grid.SetColumn(SourcesSection, 0);
            Grid.SetRow(ZonesSection, 1); Grid.SetColumn(ZonesSection, 0);
        }
    }

    /// <summary>
    /// Places the hero's visible rows: beside the picture in landscape, with the picture between the status row
    /// and the rest in portrait.
    /// </summary>
    private void PlaceRows()
    {
        if (_landscape is not bool landscape)
            return;

        var all = new View[] { StatusRow, InfoBlock, ProgressBlock, NoticeBlock, ControlsRow };
        var rows = all.Where(v => v.IsVisible).ToList();
        // The key is the orientation plus the indices of the visible rows, for example
        // "True:0,1,2,4" with NoticeBlock hidden. The grid is rebuilt only when it changes.
        string key = landscape + ":" + string.Join(",", rows.Select(v => Array.IndexOf(all, v)));
        if (key == _rowsKey)
            return;
        _rowsKey = key;

        HeroGrid.RowDefinitions.Clear();
        HeroGrid.ColumnDefinitions.Clear();
        if (landscape)
        {
            HeroGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            HeroGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            HeroGrid.ColumnSpacing = 44; HeroGrid.RowSpacing = 14;
            foreach (var row in rows)
                HeroGrid.RowDefinitions.Add(new RowDefinition(ReferenceEquals(row, InfoBlock) ? GridLength.Star : GridLength.Auto));
            // The picture spans every row, and Math.Max keeps the span at least 1 when no row is
            // visible.
            Grid.SetColumn(Art, 0); Grid.SetRow(Art, 0); Grid.SetRowSpan(Art, Math.Max(1, rows.Count));
            for (int i = 0; i < rows.Count; i++)
            { Grid.SetColumn(rows[i], 1); Grid.SetRow(rows[i], i); }
            return;
        }

        HeroGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        HeroGrid.ColumnSpacing = 0; HeroGrid.RowSpacing = DeviceInfo.Idiom == DeviceIdiom.Phone ? 14 : 18;
        // One row more than the visible rows, for the picture.
        for (int i = 0; i < rows.Count + 1; i++)
            HeroGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        foreach (var row in rows)
            Grid.SetColumn(row, 0);
        Grid.SetColumn(Art, 0); Grid.SetRowSpan(Art, 1);

        // Portrait order is the status row, then the picture, then the other visible rows in their
        // order.
        int next = 0;
        if (rows.Contains(StatusRow))
            Grid.SetRow(StatusRow, next++);
        Grid.SetRow(Art, next++);
        foreach (var row in rows.Where(v => !ReferenceEquals(v, StatusRow)))
            Grid.SetRow(row, next++);
    }

    /// <summary>
    /// Sizes the picture so the page fits the screen: it shrinks (down to a floor) while the column is taller than
    /// the view and grows back up to its wanted size when there is room.
    /// </summary>
    private void FitToScreen()
    {
        if (Height <= 0 || Column.Height <= 0 || Hero.Width <= 0 || _landscape is null)
            return;

        // Wanted size: 340 in landscape, otherwise at most 62 % of the hero's inner width.
        double wide = Hero.Width - Hero.Padding.HorizontalThickness;
        double wanted = _landscape == true ? 340 : Math.Min(340, wide * 0.62);
        int floor = DeviceInfo.Idiom == DeviceIdiom.Phone ? 140 : 170;

        double lower = 0;
        // Children from index 3 on are summed with their spacing, and this height is taken off the
        // overflow below.
        for (int i = 3; i < ZoneList.Children.Count; i++)
            if (ZoneList.Children[i] is View v) lower += v.Height + ZoneList.Spacing;

        // Positive means the column is that much taller than the view. For example, a column of
        // 1200, lower of 100 and view of 1000 give 100, so a 340 picture goes to 240. A negative
        // value grows it back, always clamped between floor and wanted.
        double available = Column.Height - lower - Height;                             // how much the column overflows the view
        double current = Art.HeightRequest > 0 ? Art.HeightRequest : wanted;
        double fit = Math.Clamp(current - available, floor, wanted);
        // Resizing the picture raises Column.SizeChanged again, and changes under 2 px are skipped
        // so that round settles.
        if (Math.Abs(fit - current) < 2)
            return;
        ApplyArtSize(fit);
    }

    /// <summary>
    /// Only the first player in the store is shown.
    /// </summary>
    private MediaPlayerStatus? Player => _store.MediaPlayers.FirstOrDefault();

    public bool IsActiveTab
    {
        get => _isActiveTab;
        set
        {
            // Ignoring a repeated value keeps Start from subscribing to Updated a second time.
            if (_isActiveTab == value) return;
            _isActiveTab = value;
            if (value) Start(); else Stop();
        }
    }

    private void Start()
    {
        _store.Updated += OnStoreUpdated;
        // Start creates new timers each time, and Stop only stops them.
        _clock = Dispatcher.CreateTimer();                                  // clock on: the progress bar runs continuously
        _clock.Interval = TimeSpan.FromMilliseconds(500);
        _clock.Tick += (_, _) => RenderProgress(tick: true);
        _clock.Start();

        // Equaliser: animates while music is ACTUALLY heard (power on, playing, not muted, not radio); otherwise they fall flat.
        _eqTimer = Dispatcher.CreateTimer();
        _eqTimer.Interval = TimeSpan.FromMilliseconds(33);
        _eqTimer.Tick += (_, _) =>
        {
            var p = Player;
            // PowerOn null counts as on, and Muted null counts as not muted.
            _eq.Live = p is { PowerOn: not false, IsPlaying: true, Muted: not true, IsRadio: false };
            if (_eq.Step()) Equalizer.Invalidate();
        };
        _eqTimer.Start();

        Render();                    // draw from the store, then get a fresh status from the player
        _ = RefreshNowAsync();
    }

    private void Stop()
    {
        _store.Updated -= OnStoreUpdated;
        _clock?.Stop();
        _eqTimer?.Stop();
    }

    private void OnStoreUpdated(object? sender, EventArgs e)
    {
        // Render touches views, so it is sent to the main thread.
        MainThread.BeginInvokeOnMainThread(Render);
    }

    private async Task RefreshNowAsync()
    {
        var list = await _api.GetMediaPlayersAsync();
        // A null result leaves the store and the page as they are.
        if (list is not null)
        {
            _store.ReplaceMediaPlayers(list);
            Render();
        }
    }

    private void Render()
    {
        var p = Player;
        // Either the player or the "no player" notice.
        NoPlayerLabel.IsVisible = p is null;
        Hero.IsVisible = p is not null;
        SourcesSection.IsVisible = p is not null;
        // The zones section also needs at least one zone.
        ZonesSection.IsVisible = p is not null && p.Zones.Count > 0;
        if (p is null)
            return;

        // Only an explicit false means off, so an unknown power state is shown as on.
        bool on = p.PowerOn != false;
        DeviceLabel.Text = (p.Name ?? p.Brand ?? "Fusion").ToUpperInvariant();
        StatusLabel.Text = on
            ? (p.IsPlaying || p.IsRadio ? Strings.Get("Media_StatusPlaying") : Strings.Get("Media_StatusPaused"))
            : Strings.Get("Media_Off");
        StatusLabel.Text = StatusLabel.Text.ToUpper(System.Globalization.CultureInfo.CurrentCulture);
        StatusDot.Opacity = on && (p.IsPlaying || p.IsRadio) ? 1 : 0.35;
        OffLabel.IsVisible = !on;

        // Off: the picture is dimmed, the power button muted and its icon grey instead of lit.
        Art.Opacity = on ? 1 : 0.35;
        PowerButton.Opacity = on ? 1 : 0.6;
        PowerIcon.Fill = new SolidColorBrush(on ? Color.FromArgb("#E9D3A1") : Color.FromArgb("#8C96B0"));

        RenderArt(p);
        TitleLabel.Text = on ? (p.Title ?? p.CurrentSourceName ?? "") : "";
        if (p.IsRadio)
        {
            ArtistLabel.Text = on ? (p.CurrentSourceName ?? "") : "";
            AlbumLabel.Text = "";
        }
        else
        {
            ArtistLabel.Text = on ? (p.Artist ?? "") : "";
            AlbumLabel.Text = on ? (p.Album ?? "") : "";
        }
        TrackLabel.Text = on && !p.IsRadio && p.TrackNumber is int t && p.TrackCount is int n && n > 0
            ? Strings.Format("Media_TrackOf", t, n) : "";

        // Play shows pause while playing. Radio: station seek, otherwise track step.
        PlayIcon.Data = p.IsPlaying ? MediaIcons.Pause : MediaIcons.Afspil;
        PlayIcon.TranslationX = p.IsPlaying ? 0 : 3;
        PrevIcon.Data = p.IsRadio ? MediaIcons.SoegNed : MediaIcons.Forrige;
        NextIcon.Data = p.IsRadio ? MediaIcons.SoegOp : MediaIcons.Naeste;
        MuteIcon.Data = p.Muted == true ? MediaIcons.LydFra : MediaIcons.Hoejttaler;
        MuteIcon.Stroke = new SolidColorBrush(p.Muted == true ? Color.FromArgb("#F08A84") : Color.FromArgb("#F2F4F8"));

        ControlsRow.IsVisible = p.Controllable;
        ViewOnlyLabel.IsVisible = !p.Controllable;
        foreach (var b in new View[] { PrevButton, PlayButton, NextButton, MuteButton })
        { b.IsEnabled = on; b.Opacity = on ? 1 : 0.35; }

        UpdateNotices();
        BuildSources(p, on);
        BuildZones(p, on);

        // The progress baseline resets only when a different status object arrives. The same
        // instance keeps its position and time.
        if (!ReferenceEquals(p, _shownFrom))
        {
            _shownFrom = p;
            _shownPosition = p.PositionSeconds;
            _shownAtUtc = DateTime.UtcNow;
        }
        RenderProgress(tick: true);
    }
}
