/*
 * Shows a full-screen alert for the most recent alarming DSC distress call that has not been
 * dismissed in this view. Update chooses the call, switches visibility and starts or stops a
 * flashing timer. Render then fills the labels, computing bearing and distance from the own
 * position when the call lacks them. Both buttons hide the view, stop the timer, add the call's
 * MMSI to the dismissed set and raise their event. That set keeps an MMSI hidden until an Update
 * arrives in which it is missing or no longer alarming.
 */
using Seltabex.Display.Models;
using Microsoft.Maui.Dispatching;

namespace Seltabex.Display.Views;

/// <summary>
/// Vollbild-Overlay für alarmierende DSC-Notrufe.
/// </summary>
public partial class DscDistressOverlay : ContentView
{
    public event EventHandler<long>? DismissRequested;
    public event EventHandler<DscDistressCall>? ShowOnMapRequested;

    /// <summary>
    /// Holds the call chosen by the last Update; both button handlers act on this call.
    /// </summary>
    private DscDistressCall? _call;
    private IDispatcherTimer? _timer;
    private bool _flashOn = true;
    // Lokal weggesteppte MMSI dieser Sitzung.
    private readonly HashSet<long> _dismissedLocally = [];

    public DscDistressOverlay() { InitializeComponent(); }

    /// <summary>
    /// Aktualisiert Anzeige und Unsichtbarkeit anhand der übergebenen (MMSI-eindeutigen) Notrufe.
    /// Sichtbar nur, wenn mindestens ein NICHT lokal weggesteppter Alarm vorliegt;
    /// bei mehreren Treffern wird der mit dem frischesten LastUtc gewählt.
    /// </summary>
    public void Update(IReadOnlyList<DscDistressCall> calls, PositionInfo? own)
    {
        // Lokales Weggestepp freigeben, sobald der Alarm für diese MMSI nachweislich beendet ist.
        _dismissedLocally.RemoveWhere(m => !calls.Any(c => c.Mmsi == m && c.Alarming));
        // Runs after the cleanup, so an alarm that ended and is later raised again shows once
        // more. OrderByDescending is stable, so on equal LastUtc the earlier call in the list
        // wins.
        _call = calls.Where(c => c.Alarming && !_dismissedLocally.Contains(c.Mmsi))
                     .OrderByDescending(c => c.LastUtc)
                     .FirstOrDefault();

        // Hides the view and stops flashing only if it is currently shown; repeated empty updates
        // do nothing.
        if (_call is null)
        {
            if (IsVisible)
            {
                IsVisible = false;
                _timer?.Stop();
            }
            return;
        }

        // The timer is created on first display and reused afterwards. Render runs on every
        // Update, so a visible alert keeps its values current.
        if (!IsVisible)
        {
            IsVisible = true;
            _timer ??= CreateTimer();
            _timer.Start();
        }
        Render(own);
    }

    private IDispatcherTimer CreateTimer()
    {
        IDispatcherTimer timer = Dispatcher.CreateTimer();
        // The title alternates between opacity 1.0 and 0.3 every 500 ms, giving one flash per
        // second.
        timer.Interval = TimeSpan.FromMilliseconds(500);
        timer.Tick += (_, _) =>
        {
            _flashOn = !_flashOn;
            TitleLabel.Opacity = _flashOn ? 1.0 : 0.3;
        };
        return timer;
    }

    /// <summary>
    /// Zeigt den gewählten Notruf: Art, MMSI, Peilung und Abstand von der eigenen Position,
    /// Position und Empfang.
    /// </summary>
    private void Render(PositionInfo? own)
    {
        if (_call is not { } call) return;
        NatureLabel.Text = NatureText(call.Nature);
        MmsiLabel.Text = Core.Strings.Format("Dsc_Mmsi", call.Mmsi);
        PositionBlock.IsVisible = call.HasPosition;
        NoPositionLabel.IsVisible = !call.HasPosition;
        ShowMapButton.IsEnabled = call.HasPosition;

        // Values sent with the call win; ??= fills them from the own position only when they are
        // missing. For example, 3704 m / 1852 gives 2.0 sm.
        double? peilung = call.BearingDegrees, abstandSm = call.DistanceNm;
        if (call.Latitude is double lat && call.Longitude is double lon)
        {
            PositionValue.Text = Core.GeoMath.FormatCoordinate(lat, lat >= 0 ? "N" : "S") + "   "
                + Core.GeoMath.FormatCoordinate(lon, lon >= 0 ? "E" : "W");
            if (own is not null)
            {
                peilung ??= Core.GeoMath.BearingDegrees(own.LatitudeDegrees, own.LongitudeDegrees, lat, lon);
                abstandSm ??= Core.GeoMath.HaversineMeters(own.LatitudeDegrees, own.LongitudeDegrees, lat, lon) / 1852;
            }
        }
        // The texts are set even when hidden; a null value formats as just the unit.
        BearingGrid.IsVisible = peilung is not null && abstandSm is not null;
        BearingValue.Text = $"{peilung:000}°";
        DistanceValue.Text = $"{abstandSm:0.0} sm";

        // The count is added only for repeats, e.g. Received 3 gives " · 3×".
        ReceivedLabel.Text = call.LastUtc.ToLocalTime().ToString("HH\\:mm\\:ss")
            + (call.Received > 1 ? $" · {call.Received}×" : "")
            + (call.Acknowledged ? " · " + Core.Strings.Get("Dsc_Acknowledged") : "");
    }

    /// <summary>
    /// Nature-Of-Distress-Code → lokalisierter Text.
    /// </summary>
    public static string NatureText(int? nature) => nature switch
    {
        100 => Core.Strings.Get("Dsc_Nature_100"),
        101 => Core.Strings.Get("Dsc_Nature_101"),
        102 => Core.Strings.Get("Dsc_Nature_102"),
        103 => Core.Strings.Get("Dsc_Nature_103"),
        104 => Core.Strings.Get("Dsc_Nature_104"),
        105 => Core.Strings.Get("Dsc_Nature_105"),
        106 => Core.Strings.Get("Dsc_Nature_106"),
        108 => Core.Strings.Get("Dsc_Nature_108"),
        109 => Core.Strings.Get("Dsc_Nature_109"),
        110 => Core.Strings.Get("Dsc_Nature_110"),
        112 => Core.Strings.Get("Dsc_Nature_112"),
        _ => Core.Strings.Get("Dsc_Nature_Unknown")
    };

    private void OnShowMapClicked(object? sender, EventArgs e)
    {
        if (_call is null) return;
        DscDistressCall call = _call;
        // Recording the MMSI keeps later Updates from showing it again while it is still alarming.
        // The event is raised last, after the view is hidden.
        _dismissedLocally.Add(call.Mmsi);
        IsVisible = false;
        _timer?.Stop();
        ShowOnMapRequested?.Invoke(this, call);
    }

    private void OnDismissClicked(object? sender, EventArgs e)
    {
        if (_call is null) return;
        long mmsi = _call.Mmsi;
        _dismissedLocally.Add(mmsi);
        IsVisible = false;
        _timer?.Stop();
        // Unlike the map event, this passes only the MMSI, not the whole call.
        DismissRequested?.Invoke(this, mmsi);
    }
}
