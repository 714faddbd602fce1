using Seltabex.Display.Models;

namespace Seltabex.Display.Services;

/// <summary>
/// Tænder skærmen, når der sker noget: en ny alarm, mand over bord, eller en telefon om bord,
/// der beder skærmene vågne (ScreensInfo.WakeSeq tæller op). WakeRequested giver grunden.
/// </summary>
public sealed class ScreenWakeWatcher
{
    private readonly LiveDataStore _store;
    private HashSet<string> _alarmKeys = new();
    private bool _mob;
    private long? _wakeSeq;

    public ScreenWakeWatcher(LiveDataStore store)
    {
        _store = store;
        _store.AlarmsUpdated += (_, _) => CheckAlarms();
        _store.Updated += (_, _) => CheckWakeRequest();
    }

    public event EventHandler<string>? WakeRequested;

    private void CheckAlarms()
    {
        var keys = _store.ActiveAlarms.Select(a => a.Key).ToHashSet();
        // Checked against the previous set before it is replaced; alarms present at the first
        // update count as new, since the set starts empty.
        var ny = _store.ActiveAlarms.FirstOrDefault(a => !_alarmKeys.Contains(a.Key));
        _alarmKeys = keys;
        var mob = _store.ManOverboard is not null;
        // Man overboard fires only when it first appears and takes priority; at most one wake per
        // update.
        if (mob && !_mob) WakeRequested?.Invoke(this, "mand over bord");
        else if (ny is not null) WakeRequested?.Invoke(this, $"alarm {ny.Type}");
        _mob = mob;
    }

    private void CheckWakeRequest()
    {
        if (_store.Screens is not { } screens) return;
        // The first reading only records the counter, so an old value does not wake the screen at
        // start.
        var first = _wakeSeq is null;
        if (!first && screens.WakeSeq > _wakeSeq) WakeRequested?.Invoke(this, "telefon om bord");
        _wakeSeq = screens.WakeSeq;
    }
}
