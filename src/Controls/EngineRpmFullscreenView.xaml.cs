/*
 * Shows engine RPM, temperature, tank, details and history cards in one fullscreen grid and
 * rearranges them when the allocated size changes. OnSizeAllocated calls ApplyOrientation, which
 * rebuilds the rows and columns only when the orientation flips, then FitTopRow, which caps the
 * gauge size and shows the history chart only on wide landscape screens. Refresh passes a
 * LiveDataStore to every card, refits the top row when the engine count changes, and rebuilds the
 * tank rows with level bars.
 */
using System;
using System.Linq;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
namespace Seltabex.Display.Controls;

public partial class EngineRpmFullscreenView : ContentView, IInstrumentCard
{
    /// <summary>
    /// Null until the first ApplyOrientation call, so the constructor's call never takes the early
    /// return.
    /// </summary>
    bool? _isLandscape;
    readonly EngineDetailsCard DetailsCard;
    readonly EngineHistoryCard HistoryCard;
    const double PhoneCardHeight = 250;
    /// <summary>
    /// True for portrait layouts narrower than 600 units.
    /// </summary>
    bool _phonePortrait;
    const double LargeScreenWidth = 1500;   // tablets/TVs only — phones stay ≤260
    const double LargeGaugeMax = 420;

    public void AttachApi(IApiClient api) => HistoryCard.AttachApi(api);

    public EngineRpmFullscreenView()
    {
        DetailsCard = new();
        // Stays hidden until FitTopRow finds a large landscape screen.
        HistoryCard = new() { IsVisible = false };
        InitializeComponent();
        // Dynamic children can't use {x:Reference}; added here as defaults for landscape.
        RootGrid.Add(DetailsCard);
        RootGrid.Add(HistoryCard);
        Content = new ScrollView { Content = RootGrid, VerticalScrollBarVisibility = ScrollBarVisibility.Never };
        // Places the cards in a landscape grid before any size is known. OnSizeAllocated later
        // switches to the real orientation.
        ApplyOrientation(true);
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // Zero or negative sizes are ignored.
        if (width <= 0 || height <= 0) return;
        ApplyOrientation(width >= height);
        _phonePortrait = width < height && width < 600;
        // A value of -1 drops the minimum so phone portrait content can grow past the screen and
        // scroll. Other layouts fill at least the full height.
        RootGrid.MinimumHeightRequest = _phonePortrait ? -1 : height;
        // Only the three gauge rows are resized. The details row added by ApplyOrientation stays
        // Auto.
        if (_isLandscape == false && RootGrid.RowDefinitions.Count >= 3)
            for (var i = 0; i < 3; i++)
                RootGrid.RowDefinitions[i].Height = _phonePortrait
                    ? new GridLength(PhoneCardHeight)
                    : GridLength.Star;
        FitTopRow();
    }

    int _engineCount;

    /// <summary>White space sits BELOW the cards — three blocks filling the screen
    /// look cramped; gauges size from their column width so equal split wins.</summary>
    void FitTopRow()
    {
        // For example, a 1600-wide landscape screen counts as large, while a 1400-wide one does
        // not.
        var large = _isLandscape == true && Width >= LargeScreenWidth && Height > 0;
        var cap = large ? LargeGaugeMax : 260;
        RpmCard.MaxGaugeSize = TempCard.MaxGaugeSize = cap;
        HistoryCard.IsVisible = large;
        // Portrait layouts stop here after setting caps, because their rows are sized in
        // OnSizeAllocated.
        if (_isLandscape != true || RootGrid.RowDefinitions.Count < 2) return;
        if (!large)
        {
            // Tablets in landscape and every portrait: history dropped at
            // normal sizes, chart collapsed under details.
            RootGrid.RowDefinitions[0].Height = GridLength.Star;
            RootGrid.RowDefinitions[1].Height = GridLength.Auto;
            Grid.SetColumnSpan(DetailsCard, 3);
            return;
        }
        RootGrid.RowDefinitions[1].Height = GridLength.Star;
        Grid.SetColumnSpan(DetailsCard, 1);
        Grid.SetRow(HistoryCard, 1); Grid.SetColumn(HistoryCard, 1); Grid.SetColumnSpan(HistoryCard, 2);
        // 72px label+value above the speedo, 40px for the summary row below;
        // the 0.6 cap keeps the chart from swallowing a short screen.
        var engines = Math.Clamp(_engineCount, 1, 2);
        // Example: Width 1600 and ColumnSpacing 10 give (1600 - 20) / 3 - 40 ≈ 486.7. With one
        // engine, the gauge clamps to 420, plus 112 gives 532, under 0.6 × 900 = 540.
        var available = (Width - 2 * RootGrid.ColumnSpacing) / 3 - 40;
        // With two engines, 486.7 / 2 - 8 ≈ 235.3, so the row height becomes about 347.3.
        var gauge = Math.Min(Math.Clamp(available / engines - 8, 96, cap) + 72 + 40, Height * 0.6);
        RootGrid.RowDefinitions[0].Height = new GridLength(gauge);
    }

    void ApplyOrientation(bool isLandscape)
    {
        // Repeated size events with the same orientation keep the existing grid instead of
        // clearing it.
        if (_isLandscape == isLandscape) return;
        _isLandscape = isLandscape;
        RootGrid.ColumnDefinitions.Clear();
        RootGrid.RowDefinitions.Clear();
        if (isLandscape)
        {
            for (var c = 0; c < 3; c++) RootGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Place(RpmCard, 0, 0); Place(TempCard, 0, 1); Place(TanksCard, 0, 2);
            RootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            RootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Place(DetailsCard, 1, 0);
            Grid.SetColumnSpan(DetailsCard, 3);
        }
        else
        {
            for (var r = 0; r < 3; r++) RootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            Place(RpmCard, 0, 0); Place(TempCard, 1, 0); Place(TanksCard, 2, 0);
            RootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Place(DetailsCard, 3, 0);
            Grid.SetColumnSpan(DetailsCard, 1);
        }
    }

    static void Place(View view, int row, int col)
    {
        Grid.SetRow(view, row);
        Grid.SetColumn(view, col);
    }

    public void Refresh(LiveDataStore store)
    {
        // The gauge width is divided by the engine count, so a change in that count needs a refit.
        if (store.Engines.Count != _engineCount) { _engineCount = store.Engines.Count; FitTopRow(); }
        RpmCard.Refresh(store);
        TempCard.Refresh(store);
        DetailsCard.Refresh(store);
        HistoryCard.Refresh(store);
        // Tank rows are rebuilt from scratch on every refresh.
        TankRowsContainer.Children.Clear();
        var tanks = store.Tanks.OrderBy(t => t.Instance).ToList();
        if (tanks.Count == 0)
        {
            // With no tanks, a single placeholder row is shown and no level bar.
            TankRowsContainer.Children.Add(EngineRowFactory.Build("Tank", "--", "%", false));
            return;
        }
        foreach (var tank in tanks)
        {
            // A sensor name takes priority. Otherwise, numbering starts at 1, so instance 0
            // becomes "Tank 1", and a lone tank is just "Tank".
            var name = store.FindSensorName("tank", tank.Instance.ToString())
                       ?? (tanks.Count > 1 ? $"Tank {tank.Instance + 1}" : "Tank");
            TankRowsContainer.Children.Add(new VerticalStackLayout
            {
                Spacing = 6,
                Children =
                {
                    EngineRowFactory.Build(name, tank.LevelPercent.ToString("0"), "%", false),
                    LevelBar(tank.LevelPercent),
                },
            });
        }
    }

    static View LevelBar(double percent)
    {
        // The clamp keeps both star widths non-negative. For example, 30 percent gives columns of
        // 30* and 70*.
        percent = Math.Clamp(percent, 0, 100);
        var fill = new BoxView { HeightRequest = 6 };
        // Levels below 15 percent use the alarm colour.
        if (percent < 15) fill.BackgroundColor = InstrumentZones.Alarm;
        else fill.SetAppThemeColor(BoxView.BackgroundColorProperty, Color.FromArgb("#D97706"), Color.FromArgb("#C8A96E"));
        // Star columns scale with the row height (proportional fills) while
        // the border keeps a fixed 28-unit height — the track stayed a sliver.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(percent, GridUnitType.Star)));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(100 - percent, GridUnitType.Star)));
        grid.Add(fill, 0, 0);
        var bar = new Border { Content = grid };
        // The track style is applied only when the app resource exists and is a Style.
        if (Application.Current?.Resources.TryGetValue("ProgressTrack", out var t) == true
            && t is Microsoft.Maui.Controls.Style style) bar.Style = style;
        return bar;
    }
}
