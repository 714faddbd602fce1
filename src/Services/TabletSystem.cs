using System.Net.NetworkInformation;
using System.Diagnostics;

namespace Seltabex.Display.Services;

/// <summary>
/// Styrke på tablettens trådløse modtagelse i procent, ellers null.
/// </summary>
public static class TabletWifiSignal
{
    public static int? ReadPercent()
    {
#if ANDROID
        try
        {
            var ctx = Platform.CurrentActivity ?? Android.App.Application.Context;
            var manager = ctx?.GetSystemService(Android.Content.Context.WifiService)
                as Android.Net.Wifi.WifiManager;
            if (manager is null) return null;
            var info = manager.ConnectionInfo;
            return ToPercent(info?.Rssi ?? 1);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
#else
        return null;
#endif
    }

    internal static int? ToPercent(int dbm)
    {
        if (dbm >= 0 || dbm < -120) return null;
        // -50 dBm og derover: fuldt signal; -100 dBm og derunder: intet
        return Math.Clamp(2 * (dbm + 100), 0, 100);
    }
}

public static class TcpProbe
{
    public static Task<bool> CanConnectAsync(System.Net.IPAddress ip, int port, TimeSpan timeout)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var socket = new System.Net.Sockets.Socket(
            System.Net.Sockets.AddressFamily.InterNetwork,
            System.Net.Sockets.SocketType.Stream,
            System.Net.Sockets.ProtocolType.Tcp);
        var args = new System.Net.Sockets.SocketAsyncEventArgs
        {
            RemoteEndPoint = new System.Net.IPEndPoint(ip, port)
        };
        var timer = new System.Timers.Timer(timeout.TotalMilliseconds) { AutoReset = false };
        var færdig = 0;

        void Færdig(bool succes)
        {
            if (Interlocked.Exchange(ref færdig, 1) != 0) return;
            timer.Stop();
            timer.Dispose();
            args.Dispose();
            socket.Dispose();
            tcs.TrySetResult(succes);
        }

        args.Completed += (_, e) => Færdig(e.SocketError == System.Net.Sockets.SocketError.Success);
        timer.Elapsed += (_, _) => Færdig(false);
        timer.Start();

        if (!socket.ConnectAsync(args))
            Færdig(args.SocketError == System.Net.Sockets.SocketError.Success);

        return tcs.Task;
    }
}

public static class Tidtagning
{
    public static void Start(string hvad)
    {
        _hvad = hvad;
        Ur.Restart();
        Console.WriteLine("[SELTABEX-TID] " + hvad + ": start");
    }

    public static void Mark(string trin)
    {
        if (!Ur.IsRunning) return;
        Console.WriteLine($"[SELTABEX-TID] {_hvad} / {trin}: {Ur.ElapsedMilliseconds} ms");
    }

    private static readonly Stopwatch Ur = new();
    private static string _hvad = "";
}
