/*
 * Polls the setup download once per second after starting it through _api, and renders each status
 * on the main thread until it finishes, polling is cancelled or a time limit runs out. Starting a
 * new poll cancels the previous loop through the shared _setupDownloadCts. While Genstarter
 * returns true, or after a "firmware" item reported "restarting", a finished status is not treated
 * as the end. In that case failed polls are tolerated for ten minutes instead of fifteen seconds.
 * The first ordinary status after that starts the download again.
 */
using Seltabex.Display.Controls;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace Seltabex.Display.Views;

public partial class MainPage : ContentPage
{
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct BleSetupOutcome
    {
        public BleSetupResult? Result;
        public string? Error;
    }

    private enum ThemeSlot { Day, Night }
    private enum MainTab { Boat, Lights, Weather, Marina, Map, Media }

    private enum ShellyScanKind { None, Found, Offline, Problem, Busy }

    private async Task PollSetupDownloadAsync()
    {
        // Cancelling the old source ends an earlier loop at its next delay, so only the newest
        // poll keeps rendering.
        _setupDownloadCts?.Cancel();
        var cts = new CancellationTokenSource();
        _setupDownloadCts = cts;

        SetupDownloadStatus? latest = await _api.StartSetupDownloadAsync();
        var sawRestarting = false;
        DateTime? failingSinceUtc = null;
        DateTime? restartingSinceUtc = null;
        while (!cts.IsCancellationRequested)
        {
            if (latest is not null)
            {
                // These locals fix this pass's values for the lambda, which runs later on the main
                // thread after latest and sawRestarting may have changed.
                var show = latest;
                if (Genstarter(show))
                    sawRestarting = true;
                var inGenstarterRestart = sawRestarting;
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    RenderSetupDownload(show);
                    if (inGenstarterRestart)
                    {
                        _genstarterRestartingState = true;
                        RenderGenstarterState(null);
                    }
                });

                // Finished only counts as "all done" while we are NOT
                // waiting out a genstarter restart.
                if (!inGenstarterRestart && latest.Finished && !latest.Running)
                    break;
            }

            try { await Task.Delay(TimeSpan.FromSeconds(1), cts.Token); }
            catch (OperationCanceledException) { break; }

            var poll = await _api.GetSetupDownloadAsync();
            if (poll is null)
            {
                // A failed poll right after firmware reported "restarting" is treated as a
                // restart, which raises the limit.
                sawRestarting |= latest?.Items.Any(i => i.Key == "firmware" && i.State == "restarting") == true;
                // This keeps the time of the first failure in a row; a successful poll clears it
                // below.
                failingSinceUtc ??= DateTime.UtcNow;
                var limit = sawRestarting ? TimeSpan.FromMinutes(10) : TimeSpan.FromSeconds(15);
                // With no restart seen, failures that began at 0 s pass 15 s on the sixteenth
                // check and the loop gives up.
                if (!(DateTime.UtcNow - failingSinceUtc > limit))
                    continue;

                var givenUp = new SetupDownloadStatus
                {
                    Finished = true,
                    Items = new[] { "firmware", "maps", "marinas" }
                        .Select(WaitingItem).ToList(),
                };
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    RenderSetupDownload(givenUp);
                    _ = RefreshSetupStateAsync();
                });
                break;
            }

            failingSinceUtc = null;
            if (Genstarter(poll))
            {
                sawRestarting = true;
                latest = poll;
                restartingSinceUtc ??= DateTime.UtcNow;
                // restartingSinceUtc is never cleared, so the ten minutes count from the first
                // such status in this loop.
                if (DateTime.UtcNow - restartingSinceUtc < TimeSpan.FromMinutes(10))
                    continue;

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    _genstarterRestartingState = false;
                    RenderSetupDownload(latest);
                    _ = RefreshGenstarterStateAsync();
                });
                break;
            }

            // If the restart call returns null, the poll just received is used instead.
            if (sawRestarting)
            {
                sawRestarting = false;
                var restarted = await _api.StartSetupDownloadAsync();
                if (restarted is null)
                    restarted = poll;
                poll = restarted;
            }

            latest = poll;
        }
    }
}
