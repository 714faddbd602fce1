using Seltabex.Display.Core;
using Seltabex.Display.Models;

namespace Seltabex.Display.Views;

/// <summary>
/// The full-screen man-overboard overlay.
///
/// Visibility is owned by this view itself: <see cref="Update"/> sets
/// <see cref="VisualElement.IsVisible"/> directly from the current event.
/// </summary>
public partial class ManOverboardOverlay : ContentView
{
    private static readonly TimeSpan FlashInterval = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan CancelArmedFor = TimeSpan.FromSeconds(5);

    private ManOverboardEvent? _event;
    private PositionInfo? _position;
    private IDispatcherTimer? _timer;
    private bool _flashOn = true;
    private DateTime? _cancelArmedUtc;
    private DateTime? _minimisedFor;

    /// <summary>
    /// Raised when the helm confirms cancelling the event.
    /// </summary>
    public event EventHandler? CancelRequested;

    public ManOverboardOverlay()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows or refreshes the overlay from the current event and position, or hides
    /// it when there is no event.
    /// </summary>
    /// <param name="mob">The declared event, or <c>null</c>.</param>
    /// <param name="position">The ship's fix, or <c>null</c>.</param>
    public void Update(ManOverboardEvent? mob, PositionInfo? position)
    {
        _event = mob;
        _position = position;

        if (mob is null)
        {
            // The timer was started only when the overlay became visible, so it is stopped only on
            // that same transition.
            if (IsVisible)
            {
                IsVisible = false;
                StopTimer();
            }

            // This clears per-event state so the next declaration opens unarmed and full-size.
            ResetCancel();
            _minimisedFor = null;
            return;
        }

        if (!IsVisible)
        {
            IsVisible = true;
            StartTimer();
        }

        // A new declaration clears a minimise made for the previous one.
        bool minimised = _minimisedFor == mob.DeclaredUtc;
        FullView.IsVisible = !minimised;
        CollapsedBar.IsVisible = minimised;

        Render();
    }

    private void StartTimer()
    {
        // The timer is created once and reused, so its Tick handler is attached only once.
        _timer ??= CreateTimer();
        _timer.Start();
    }

    private IDispatcherTimer CreateTimer()
    {
        IDispatcherTimer timer = Dispatcher.CreateTimer();
        timer.Interval = FlashInterval;
        timer.Tick += (_, _) =>
        {
            _flashOn = !_flashOn;
            TitleLabel.Opacity = _flashOn ? 1 : 0.25;
            CollapsedTitle.Opacity = _flashOn ? 1 : 0.35;
            // Rendering on every tick keeps the elapsed time counting between calls to Update.
            // Bearing and distance are recomputed from the last fix that Update received.
            Render();
        };
        return timer;
    }

    private void StopTimer()
    {
        _timer?.Stop();
        // Opacity is restored so the title does not reappear dimmed mid-flash.
        TitleLabel.Opacity = 1;
        CollapsedTitle.Opacity = 1;
        _flashOn = true;
    }

    private void Render()
    {
        if (_event is null)
        {
            return;
        }

        // The colons are escaped so they stay literal instead of becoming the culture's time
        // separator.
        DeclaredLabel.Text = _event.DeclaredUtc.ToLocalTime().ToString("HH\\:mm\\:ss");
        ElapsedValue.Text = FormatElapsed(DateTime.UtcNow - _event.DeclaredUtc);

        bool hasBestKnown = _event.HasPosition && _event.Latitude.HasValue && _event.Longitude.HasValue;
        bool hasLiveFix = hasBestKnown && _position is not null;

        BearingGrid.IsVisible = hasLiveFix;
        NoPositionLabel.IsVisible = !hasBestKnown;
        OwnPositionLostLabel.IsVisible = hasBestKnown && !hasLiveFix;
        PositionBlock.IsVisible = hasBestKnown;

        if (hasBestKnown)
        {
            LatitudeValue.Text = GeoMath.FormatCoordinate(
                _event.Latitude!.Value, _event.Latitude.Value >= 0 ? "N" : "S");
            LongitudeValue.Text = GeoMath.FormatCoordinate(
                _event.Longitude!.Value, _event.Longitude.Value >= 0 ? "E" : "W");
        }

        if (hasLiveFix)
        {
            double bearing = GeoMath.BearingDegrees(
                _position!.LatitudeDegrees, _position.LongitudeDegrees,
                _event.Latitude!.Value, _event.Longitude!.Value);
            double metres = GeoMath.HaversineMeters(
                _position.LatitudeDegrees, _position.LongitudeDegrees,
                _event.Latitude.Value, _event.Longitude!.Value);

            BearingValue.Text = $"{bearing:000}°";
            DistanceValue.Text = FormatDistance(metres);
        }

        // Reads BearingValue and DistanceValue after they are set above. Without a live fix those
        // labels may hold stale figures, so only the elapsed time is shown.
        CollapsedDetail.Text = hasLiveFix
            ? $"{BearingValue.Text}   {DistanceValue.Text}   {ElapsedValue.Text}"
            : ElapsedValue.Text;

        // Drop the confirmation prompt if the helm never confirmed it.
        if (_cancelArmedUtc is { } armedAt && DateTime.UtcNow - armedAt > CancelArmedFor)
        {
            // This expiry is only checked from Render, so a stale prompt clears within one flash
            // interval after the five seconds pass.
            ResetCancel();
        }
    }

    /// <summary>
    /// There are 1852 metres to the mile. For example, 2500 m shows as "1.35 sm" and 640 m shows as
    /// "640 m".
    /// </summary>
    private static string FormatDistance(double metres)
    {
        // A casualty close-quarters reads better in metres; anything further off in miles.
        return metres < 1000
            ? $"{metres:0} m"
            : $"{metres / 1852:0.00} sm";
    }

    private static string FormatElapsed(TimeSpan elapsed)
    {
        // A declaration time ahead of this clock would give a negative span, so it shows 00:00
        // instead. For example, 95 s shows "01:35" and 3725 s shows "1:02:05".
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        // Minutes and seconds, with hours prepended as it grows.
        return elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours}:{elapsed.Minutes:00}:{elapsed.Seconds:00}"
            : $"{elapsed.Minutes:00}:{elapsed.Seconds:00}";
    }

    /// <summary>
    /// Cancelling is guarded: it takes two deliberate taps of the same button.
    /// </summary>
    private void OnCancelClicked(object? sender, EventArgs e)
    {
        if (_cancelArmedUtc is null)
        {
            _cancelArmedUtc = DateTime.UtcNow;
            CancelButton.Text = Strings.Get("Mob_CancelConfirm");
            return;
        }

        // The button is disarmed before handlers run, so a handler that calls Update finds the
        // plain cancel text.
        ResetCancel();
        CancelRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Minimises the overlay to a compact bar so the helm can reach a map beneath it.
    /// </summary>
    private void OnShowMapClicked(object? sender, EventArgs e)
    {
        if (_event is null)
        {
            return;
        }

        _minimisedFor = _event.DeclaredUtc;
        // Minimising disarms any pending confirmation so it cannot sit hidden and then fire on a
        // later tap.
        ResetCancel();
        FullView.IsVisible = false;
        CollapsedBar.IsVisible = true;
        Render();
    }

    /// <summary>
    /// Restores the full overlay from the collapsed bar.
    /// </summary>
    private void OnCollapsedBarTapped(object? sender, TappedEventArgs e)
    {
        _minimisedFor = null;
        FullView.IsVisible = true;
        CollapsedBar.IsVisible = false;
        Render();
    }

    private void ResetCancel()
    {
        _cancelArmedUtc = null;
        CancelButton.Text = Strings.Get("Mob_Cancel");
    }
}
