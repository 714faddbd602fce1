/*
 * Shows fuel for up to two tanks read from a LiveDataStore. Each Refresh call fills both tank
 * views, sums their litres and capacities into one percentage, sizes and colours a fill bar, and
 * stores a short summary in Compact for other views to read.
 */
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Controls;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class FuelInstrumentCard : ContentView, IInstrumentCard
{
    public FuelInstrumentCard()
    {
        InitializeComponent();
    }

    public CompactReading Compact { get; private set; }
    public void Refresh(LiveDataStore store)
    {
        // Any fuel type other than "Petrol", including a missing setting, shows the diesel badge.
        FuelTypeBadgeLabel.Text = store.BoatSettings?.FuelType == "Petrol" ? "BENZIN" : "DIESEL";
        var t1 = store.FindTank(0);
        Tank1View.TankName = store.FindSensorName("tank", "0") ?? "Tank 1";
        Tank1View.Capacity = (int)(t1?.CapacityLitres ?? 0);
        Tank1View.Percent = t1?.LevelPercent ?? 0;
        // Litres come from capacity and percent, truncated: 200 L at 37.5 % gives 75.
        Tank1View.Liters = (int)(Tank1View.Capacity * Tank1View.Percent / 100.0);
        var t2 = store.FindTank(1);
        Tank2View.TankName = store.FindSensorName("tank", "1") ?? "Tank 2";
        Tank2View.Capacity = (int)(t2?.CapacityLitres ?? 0);
        Tank2View.Percent = t2?.LevelPercent ?? 0;
        Tank2View.Liters = (int)(Tank2View.Capacity * Tank2View.Percent / 100.0);
        bool hasSecond = t2 is not null;
        Tank2View.IsVisible = TankDivider.IsVisible = hasSecond;
        // With no second tank, tank 1 spans all three grid columns.
        Grid.SetColumnSpan(Tank1View, hasSecond ? 1 : 3);
        // The generic name replaces "Tank 1" only when there is one tank and no sensor name.
        if (!hasSecond && store.FindSensorName("tank", "0") == null) Tank1View.TankName = "Tank";
        int totalLiters = Tank1View.Liters + Tank2View.Liters;
        int totalCap = Tank1View.Capacity + Tank2View.Capacity;
        // The total is weighted by litres: 75 of 200 plus 100 of 100 gives 66.7 %, shown as "67".
        // With zero capacity the total is 0 and "--" is shown.
        double totalPct = totalCap > 0 ? 100.0 * totalLiters / totalCap : 0;
        Compact = new CompactReading(Strings.Get("FuelInstrumentCard_BRAeNDSTOF"), totalCap > 0 ? totalPct.ToString("0") : "--",
            "%");
        // Star widths split the track in the ratio totalPct to 100 minus totalPct.
        FuelTrackGrid.ColumnDefinitions[0] = new ColumnDefinition(new GridLength(totalPct, GridUnitType.Star));
        FuelTrackGrid.ColumnDefinitions[1] = new ColumnDefinition(new GridLength(100 - totalPct, GridUnitType.Star));
        FuelTotalLabel.Text = $"Samlet: {totalLiters} / {totalCap} L";
        // The low alarm needs some known capacity, so a store with no tanks does not raise it.
        bool low = totalCap > 0 && totalPct < 15;
        FuelFill.BackgroundColor = low ? InstrumentZones.Alarm
            : Application.Current?.RequestedTheme == AppTheme.Dark ? Color.FromArgb("#C8A96E") : Color.FromArgb("#D97706");
    }
}
