/*
 * Shows the current time, date and weekday, refreshed each second while loaded, and exposes the
 * time as a compact reading.
 */
using System.Globalization;
using Seltabex.Display.Core;
using Seltabex.Display.Services;

namespace Seltabex.Display.Controls;

public partial class ClockInstrumentCard : ContentView, IInstrumentCard
{
    public CompactReading Compact { get; private set; } = null!;

    private readonly System.Timers.Timer _timer;

    private static CultureInfo Danish => CultureInfo.CurrentCulture;

    public ClockInstrumentCard()
    {
        InitializeComponent();
        _timer = new System.Timers.Timer(1000) { AutoReset = true };
        // Elapsed fires off the UI thread, so updates are posted to the main thread.
        _timer.Elapsed += (_, _) => MainThread.BeginInvokeOnMainThread(UpdateNow);
        Loaded += (_, _) => { UpdateNow(); _timer.Start(); };
        Unloaded += (_, _) => _timer.Stop();
        // Sets Compact before the card is loaded or refreshed.
        UpdateNow();
    }

    public void Refresh(LiveDataStore store) => UpdateNow();

    private void UpdateNow()
    {
        var now = DateTime.Now;
        // The escaped colon stays literal rather than becoming the culture's time separator.
        TimeLabel.Text  = now.ToString("HH\\:mm", Danish);
        DateLabel.Text  = now.ToString("d. MMMM yyyy", Danish);
        Compact = new CompactReading(Strings.Get("ClockInstrumentCard_TID"), TimeLabel.Text, "", null);
        // A trailing period on the abbreviated day name is trimmed before uppercasing.
        WeekdayBadgeLabel.Text = now.ToString("ddd", Danish).TrimEnd('.').ToUpper(Danish);
    }
}
