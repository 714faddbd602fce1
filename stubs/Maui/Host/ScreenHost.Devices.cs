// Stand-in: the text screen's device commands (blebox, shelly, qr) — the host's half; the devices' stand-ins in
// stubs/Devices add the commands themselves (this project cannot see them). Not MAUI.
using Microsoft.Maui.Controls;

namespace Microsoft.Maui.Headless;

public static partial class ScreenHost
{
    static readonly Dictionary<string, Func<string, string?>> DeviceCommands = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Not MAUI: a device stand-in adds a command (a device comes near the tablet). It runs on the UI
    /// thread with the rest of the line and answers the message printed above the screen.</summary>
    public static void AddCommand(string verb, Func<string, string?> run)
    {
        lock (DeviceCommands) DeviceCommands[verb] = run;
    }

    static string? Device(string verb, string rest)
    {
        Func<string, string?>? run;
        lock (DeviceCommands) DeviceCommands.TryGetValue(verb, out run);
        return run == null ? $"! no device stand-in answers '{verb}'" : run(rest);
    }

    /// <summary>Not MAUI: the elements on the screen (the top page as the host last printed it).</summary>
    public static IEnumerable<Element> OnScreen()
    {
        if (_items.Count == 0) Render();
        return _items.Select(i => i.Element);
    }
}
