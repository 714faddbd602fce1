using Seltabex.Display.Core;

namespace Seltabex.Display.Services;

/// <summary>
/// Lader en knap bede om en Shelly-scanning uden at kende siden der udfører den.
/// Er der ingen handler, gives en besked i stedet for at kaste en undtagelse.
/// </summary>
public static class ShellyScanTrigger
{
    /// <summary>
    /// One handler at a time; assigning replaces the previous one.
    /// </summary>
    public static Func<Task<string>>? Handler { get; set; }

    /// <summary>
    /// A missing handler, or one returning a null task, yields the localized unavailable message.
    /// </summary>
    public static Task<string> RequestAsync() =>
        Handler?.Invoke() ?? Task.FromResult(Strings.Get("Settings_ShellyScanUnavailable"));
}
