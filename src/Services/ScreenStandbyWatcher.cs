using Seltabex.Display.Models;

namespace Seltabex.Display.Services;

/// <summary>
/// Når båden sættes i standby (AlarmSettings.Mode), holder tavlen vagt med slukket skærm
/// (systemet holdes vågent, så en alarm kan tænde den igen); når den forlader standby,
/// tændes skærmen. Gennem skyen styres ingen skærm om bord.
/// </summary>
public sealed class ScreenStandbyWatcher
{
    private readonly LiveDataStore _store;
    private readonly RemoteConnectionState _remote;
    private bool? _standby;

    public ScreenStandbyWatcher(LiveDataStore store, RemoteConnectionState remote)
    {
        _store = store;
        _remote = remote;
        _store.AlarmsUpdated += (_, _) => Check();
    }

    private void Check()
    {
        // While remote, or before settings arrive, nothing changes and _standby keeps its last
        // value.
        if (_remote.IsRemote || _store.AlarmSettings is not { } settings) return;
        var standby = settings.Mode == BoatMode.Standby;
        if (_standby == standby) return;
        NavigationModePlatform.SetStandby(standby);
        // Turning the screen off is not awaited. Waking happens only when leaving standby, not on
        // the first reading after start.
        if (standby) _ = ScreenPower.TryTurnOffAsync();
        else if (_standby is not null) ScreenPower.WakeUp();
        _standby = standby;
    }
}
