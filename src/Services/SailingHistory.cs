namespace Seltabex.Display.Services;

/// <summary>
/// Om båden har sejlet, siden appen kom om bord (fart over grunden over 1 knob).
/// Huskes i Preferences, så en genstart på havet ikke glemmer det. Kortet bruger det.
/// </summary>
public sealed class SailingHistory
{
    private const string Key = "SailingHistory.HasSailed";
    private const double SailingKnots = 1.0;
    private bool _sailed;

    public SailingHistory(LiveDataStore store)
    {
        // Loaded at start, so a restart keeps the flag.
        _sailed = Preferences.Default.Get(Key, false);
        store.Updated += (_, _) =>
        {
            // Once set, it is never reset. Speed must be at least 1 knot; a null speed counts as
            // not sailing.
            if (_sailed || store.Speed?.SpeedOverGroundKnots is not >= SailingKnots) return;
            _sailed = true;
            Preferences.Default.Set(Key, true);
        };
    }

    public bool HasBeenSailing() => _sailed;
}
