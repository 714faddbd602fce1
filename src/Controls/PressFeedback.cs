using Microsoft.Maui.Controls;

namespace Seltabex.Display.Controls;

/// <summary>
/// Giver et trykbart element synlig trykfeedback.
/// <para>
/// Handlingen udføres med DET SAMME, men <b>signalet selv holdes synligt et øjeblik</b>
/// ({onPressed} … {onReleased}). Ellers forsvinder det næsten med det samme.
/// </para>
/// </summary>
internal static class PressFeedback
{
    private static readonly TimeSpan MaxTap = TimeSpan.FromMilliseconds(800);

    private const float MoveSlopPx = 32f;

    /// <param name="onPressed">Overlayen starter.</param>
    /// <param name="onReleased">Overlayen slukkes IGEN – <i>dette er slip</i>!</param>
    /// <param name="onTapped">Handlingen.</param>
    public static void Attach(View target, Action onPressed, Action onReleased, Action onTapped)
    {
        var gesture = new TapGestureRecognizer();
        // The recognizer fires only after the tap completes, so onPressed and onTapped run back to
        // back; release is queued 500 ms later on the view's dispatcher so the overlay stays
        // visible.
        gesture.Tapped += (_, _) =>
        {
            // Handl med det samme.
            onPressed();
            onTapped();
            // Slip først et par hundrede ms senere, så trykket ses.
            target.Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(500), onReleased);
        };
        target.GestureRecognizers.Add(gesture);
    }
}
