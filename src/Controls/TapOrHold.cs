namespace Seltabex.Display.Controls;

/// <summary>
/// Attaches both a tap and a hold gesture to a view. A tap that ends a hold
/// is swallowed so only the hold action runs.
/// </summary>
internal static class TapOrHold
{
    static readonly TimeSpan HoldDelay = TimeSpan.FromMilliseconds(550);

    public static void Attach(View target, Action onTap, Action onHold)
    {
        // Shared by both recognizers: set when the hold fires so the tap raised on release is
        // ignored.
        var held = false;
        target.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() =>
        {
            // The flag is consumed by one tap only.
            if (held) { held = false; return; }
            onTap();
        }) });

        IDispatcherTimer? timer = null;
        void Stop()
        {
            // Releasing or leaving before the delay cancels the hold, so the tap runs instead.
            timer?.Stop();
        }

        target.GestureRecognizers.Add(new PointerGestureRecognizer
        {
            PointerPressedCommand = new Command(() =>
            {
                held = false;
                // Stopping any previous timer keeps only one hold pending per press.
                timer?.Stop();
                timer = target.Dispatcher.CreateTimer();
                timer.Interval = HoldDelay;
                timer.IsRepeating = false;
                timer.Tick += (_, _) =>
                {
                    held = true;
                    TouchFeedback.Tick();
                    onHold();
                };
                timer.Start();
            }),
            PointerReleasedCommand = new Command(Stop),
            PointerExitedCommand = new Command(Stop),
        });
    }
}
