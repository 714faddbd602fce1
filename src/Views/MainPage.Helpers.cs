using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Storage;
using CommunityToolkit.Mvvm.Input;
using ZXing.Net.Maui;
using Path = System.IO.Path;

namespace Seltabex.Display.Views;

public partial class MainPage : ContentPage
{
    private static readonly TimeSpan ShellyScanInterval = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan ShellyFirstScanDelay = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Unsubscribes itself first, so the handler runs at most once. The failed-scan hint is shown
    /// only on first start, and only if at least one scan has failed.
    /// </summary>
    private void OnStartupNoticeAcknowledged(object? s, EventArgs e)
    {
        StartupNotice.Acknowledged -= OnStartupNoticeAcknowledged;
        StartupNotice.ZIndex = 0;   // restørt til basis
        // Ved første start: vis hint om, at de seneste søgninger fejlede.
        if (_firstRun && _polling.ConsecutiveFailedScans > 0)
            Welcome.OnDiscoveryFailedAsync(_polling.ConsecutiveFailedScans);
    }

    /// <summary>Checks whether a box's web interface answers on port 5000
    /// within three seconds. Any error counts as no answer.</summary>
    internal static async Task<bool> TryConnectAsync(string ip)
    {
        try
        {
            using var klient = new HttpClient();
            klient.Timeout = TimeSpan.FromSeconds(3);
            using var svar = await klient.GetAsync($"http://{ip}:5000/api/status");
            return svar.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Sort key for a discovered device: the port after the last colon,
    /// or int.MaxValue when it does not parse.</summary>
    internal static int DiscoveredPortSort(string key)
    {
        var m = key.Split(':');
        return int.TryParse(m[^1], out var p) ? p : int.MaxValue;
    }

    // ── Onboarding download panel helpers ────────────────────────────────

    internal static SetupDownloadItem WaitingItem(string k) =>
        new SetupDownloadItem { Key = k, State = "waiting" };

    internal static SetupDownloadItem DoneItem(string k) =>
        new SetupDownloadItem { Key = k, State = "done", Progress = 1d };

    private void ShowDownloadItems(params SetupDownloadItem[] items) =>
        MainThread.BeginInvokeOnMainThread(() =>
            OnboardingWizard.ShowDownload(new SetupDownloadStatus { Running = true, Items = items.ToList() }, false));

    private SideMenuItem Row(global::Microsoft.Maui.Controls.Shapes.Geometry figure, string title,
        NavMenuTarget target, Func<bool>? visibleWhen = null, bool destructive = false)
    {
        var opensPage = OpensPage(target);
        return new(title,
            Action: async () =>
            {
                // The same predicate also disables the row. A row whose predicate returns true
                // therefore does nothing, even if its action is invoked.
                if (visibleWhen?.Invoke() == true) return;
                await NavigateAsync(target);
                // The menu resumes only for targets that open a page. Other targets leave it
                // closed.
                if (opensPage) ResumeMenuIfBack();
            },
            Disabled: visibleWhen,
            Figure: figure,
            Danger: destructive,
            OpensPage: opensPage);
    }

    // Wraps a map item so it switches to the Map tab itself before running.
    // The screen belongs to the tab the item stood on; from an app page it sits
    // at zero size under the page, and the item would do nothing.
    private SideMenuItem ForMapTab(SideMenuItem item) => item with
    {
        Action = item.Action is null ? null : async () =>
        {
            if (_activeTab != MainTab.Map) SwitchTab(MainTab.Map);
            await item.Action();
        },
        Children = item.Children is null ? null : (() => OnMapTab(item.Children()))
    };

    /// <summary>
    /// Result of one Shelly scan. Detail and Count are optional and default to null and 0.
    /// </summary>
    private readonly record struct ShellyScanOutcome(ShellyScanKind Kind, string? Detail = null, int Count = 0);
}
