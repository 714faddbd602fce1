using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Controls;

// Fullscreen view of the fuel tank level gauges, with consumption, time-to-empty and range readouts
// underneath. The gauge size grows with the view's height so that — once layout has had a chance to
// settle — the gauges fill about half of the visible column without having to scroll.
public partial class FuelFullscreenView : ContentView, IInstrumentCard
{
    private LiveDataStore? _store;

    // Starting gauge size, also the floor — on a very short window the gauges just overflow (scroll).
    // Used by Refresh before layout has reported the actual available height.
    private const double MinGaugeHeight = 280;
    private const double MaxGaugeHeight = 560;
    /// <summary>
    /// Gauge width is this fraction of its height. A 280-high gauge is 110 wide, and a 560-high one
    /// is 220 wide.
    /// </summary>
    private const double GaugeAspect = 0.39285714285714285;
    private double _gaugeHeight = MinGaugeHeight;

    public FuelFullscreenView()
    {
        InitializeComponent();
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // Non-positive heights are ignored, so gauge size and minimum height only follow real
        // allocations.
        if (height <= 0)
        {
            return;
        }

        // Give the RootGrid a minimum height equal to the available height so its children still
        // behave as if there were "a full screen" worth of room. This keeps the scroll view from
        // engaging on normal-sized phones/windows while letting it do its job on short ones.
        RootGrid.MinimumHeightRequest = height;

        // Aim the gauges at about half of the available height.
        double desired = Math.Clamp(height * 0.5, MinGaugeHeight, MaxGaugeHeight);
        // Every Refresh recreates all gauges and tiles, so height changes of less than 4 keep the
        // current gauges.
        if (Math.Abs(desired - _gaugeHeight) < 4)
        {
            return; // only re-layout on a meaningful change
        }

        // This is stored even when no store is known yet, so the first Refresh already uses the
        // new size.
        _gaugeHeight = desired;
        var store = _store;
        if (store != null)
        {
            // Refresh is posted to the dispatcher rather than run inline, so the children are
            // rebuilt after the current size allocation instead of inside it.
            Dispatcher.Dispatch(() => Refresh(store));
        }
    }

    public void Refresh(LiveDataStore store)
    {
        // The store is kept so a later size change can rebuild the gauges at the new height.
        _store = store;
        TanksContainer.Children.Clear();

        // Ordering by instance keeps the gauges in the same order on every rebuild.
        var tanks = store.Tanks.OrderBy(t => t.Instance).ToList();
        if (tanks.Count == 0)
        {
            // With no tanks, a single 0% placeholder gauge is shown with unknown capacity and no
            // heel. The stats then show "--" for time and range.
            TanksContainer.Children.Add(BuildTankGauge("Tank", 0, null, null));
        }
        else
        {
            // Boat roll, clamped, is applied alike to every gauge.
            double? heel = store.BusData?.Motion?.RollDegrees is double roll
                ? Math.Clamp(roll, -45, 45)
                : null;
            foreach (var t in tanks)
            {
                // The numbered fallback names are one-based and are used only when there is more
                // than one tank.
                var name = store.FindSensorName("tank", t.Instance.ToString())
                           ?? (tanks.Count > 1 ? $"Tank {t.Instance + 1}" : "Tank");
                TanksContainer.Children.Add(BuildTankGauge(name, t.LevelPercent, t.CapacityLitres, heel));
            }
        }

        RefreshStats(store, tanks);
    }

    // ---- Consumption / time-to-empty / range readouts (under the gauges) ----

    private void RefreshStats(LiveDataStore store, List<FluidLevelValue> tanks)
    {
        StatsContainer.Children.Clear();

        // Engines without a fuel rate are skipped. If no engine reports one, consumption is null
        // rather than 0.
        double? consumption = store.Engines.Select(e => e.Dynamic?.FuelRateLh).OfType<double>().ToList() is { Count: > 0 } rates
            ? rates.Sum()
            : null;

        var fuelKnown = tanks.Where(t => t.CapacityLitres != null).ToList();
        // Tanks with unknown capacity are left out of the total. For example, 200 L at 50% counts
        // as 100 L.
        double? totalFuelL = fuelKnown.Count > 0 ? fuelKnown.Sum(t => t.CapacityLitres!.Value * t.LevelPercent / 100.0) : null;

        // The positive-consumption check keeps a zero rate from dividing. For example, 100 L at 8
        // L/h gives 12.5 h.
        double? hoursToEmpty = (consumption is > 0 && totalFuelL != null) ? totalFuelL / consumption : null;
        double? sog = store.Speed?.SpeedOverGroundKnots;
        // For example, 12.5 h at 6 kn gives 75 nm. A speed of zero gives a range of 0, not "--".
        double? rangeNm = (hoursToEmpty != null && sog is { } s) ? hoursToEmpty * s : null;

        StatsContainer.Children.Add(BuildStatTile(
            Strings.Get("Fuel_ConsumptionNow"),
            consumption?.ToString("0.0") ?? "--",
            Strings.Get("Fuel_UnitLitresPerHour")));

        StatsContainer.Children.Add(BuildStatTile(
            Strings.Get("Fuel_TimeToEmpty"),
            hoursToEmpty is { } h ? FormatHours(h) : "--",
            null)); // duration is self-describing ("12t 30m") — no bare "h" suffix

        StatsContainer.Children.Add(BuildStatTile(
            Strings.Get("Fuel_Range"),
            rangeNm?.ToString("0") ?? "--",
            "nm")); // distance unit, kept as text (not localized)
    }

    // Compact "12t 30m" — caps at "24+ t" when hours-to-empty is huge (idle, barely any consumption).
    private static string FormatHours(double hours)
    {
        var ts = TimeSpan.FromHours(hours);
        // For example, 12.5 h shows as "12t 30m". Anything from 24 h up shows only "24+ t".
        return ts.TotalHours >= 24 ? "24+ t" : $"{(int)ts.TotalHours}t {ts.Minutes:00}m";
    }

    // A read-only stat: small name, then the value in big mono digits (with an optional
    // small unit), without any edit affordance.
    private static View BuildStatTile(string name, string valueText, string? unit)
    {
        var isDark = Microsoft.Maui.Controls.Application.Current?.RequestedTheme == AppTheme.Dark;
        var nameColor = isDark ? Color.FromArgb("#8A9AB8") : Color.FromArgb("#5A6480");
        var valueColor = isDark ? Color.FromArgb("#E8EDF5") : Color.FromArgb("#0F1A2E");

        var col = new VerticalStackLayout { HorizontalOptions = LayoutOptions.Center, Spacing = 6 };
        col.Children.Add(new Label
        {
            Text = name,
            FontFamily = "Outfit",
            FontSize = 13,
            HorizontalOptions = LayoutOptions.Center,
            TextColor = nameColor,
        });

        var row = new HorizontalStackLayout { HorizontalOptions = LayoutOptions.Center, Spacing = 4 };
        row.Children.Add(new Label
        {
            Text = valueText,
            FontFamily = "DMMonoLight",
            FontSize = 30,
            LineHeight = 1.0,
            TextColor = valueColor,
        });
        if (unit != null)
        {
            row.Children.Add(new Label
            {
                Text = unit,
                FontFamily = "Outfit",
                FontSize = 14,
                VerticalOptions = LayoutOptions.End,
                Margin = new Thickness(0, 0, 0, 4),
                TextColor = nameColor,
            });
        }
        col.Children.Add(row);
        return col;
    }

    private View BuildTankGauge(string name, double percent, double? capacityLitres, double? heel)
    {
        bool isDark = Microsoft.Maui.Controls.Application.Current?.RequestedTheme == AppTheme.Dark;
        var fuelColor = TankDrawable.FuelColorFor(percent, isDark);

        var graphicsView = new GraphicsView
        {
            Drawable = new TankDrawable { Percent = percent, FuelColor = fuelColor, IsDark = isDark, HeelDegrees = heel },
            WidthRequest = _gaugeHeight * GaugeAspect,
            HeightRequest = _gaugeHeight,
            InputTransparent = true,
        };

        // Litres on board are truncated, so 200 L at 37.9% shows 75 / 200 L.
        var capacityText = capacityLitres is { } cap
            ? $"{(int)(cap * percent / 100.0)} / {cap:0} L"
            : Strings.Get("Fuel_CapacityUnknown");

        var col = new VerticalStackLayout { HorizontalOptions = LayoutOptions.Center, Spacing = 10 };
        col.Children.Add(new Label
        {
            Text = name,
            FontFamily = "Outfit",
            FontSize = 15,
            HorizontalOptions = LayoutOptions.Center,
            TextColor = isDark ? Color.FromArgb("#8A9AB8") : Color.FromArgb("#5A6480"),
        });
        col.Children.Add(graphicsView);
        // The level digits scale as 36 × height / 280 × 0.8 + 7.2. That gives 36 at the 280 floor
        // and 64.8 (rounded to 65) at the 560 ceiling.
        col.Children.Add(new HorizontalStackLayout
        {
            HorizontalOptions = LayoutOptions.Center,
            Spacing = 4,
            Children =
            {
                new Label
                {
                    Text = percent.ToString("0"),
                    FontFamily = "DMMonoLight",
                    // The level digits grow more slowly than the gauges, landing at 36pt at the floor height.
                    FontSize = Math.Round(36 * _gaugeHeight / MinGaugeHeight * 0.8 + 7.2),
                    LineHeight = 1.0,
                    TextColor = fuelColor
                },
                new Label
                {
                    Text = "%",
                    FontFamily = "Outfit",
                    FontSize = 16,
                    VerticalOptions = LayoutOptions.End,
                    Margin = new Thickness(0, 0, 0, 4),
                    TextColor = isDark ? Color.FromArgb("#8A9AB8") : Color.FromArgb("#5A6480")
                }
            }
        });
        col.Children.Add(new Label
        {
            Text = capacityText,
            FontFamily = "Outfit",
            FontSize = 13,
            HorizontalOptions = LayoutOptions.Center,
            TextColor = isDark ? Color.FromArgb("#8A9AB8") : Color.FromArgb("#5A6480")
        });
        return col;
    }
}
