/*
 * Handles map actions around marinas and automatic routing: opening a marina's details, explaining
 * why auto-routing is blocked, offering choices when a computed route leaves chart coverage,
 * running an auto-route job behind a busy overlay, and reacting to the sail-progress slider.
 * PlanAutoRuteAsync starts a job, falls back to direct planning when no job comes back, and
 * otherwise polls until the job ends, _autoRuteAfbrudt is set, or five minutes pass. Its finally
 * block clears _autoRuteJob and hides the overlay on every exit.
 */
using System.Globalization;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

public partial class MapPage : ContentView
{
    private async void RunMapHandling(Func<Task> handling)
    {
        // The icon menu is closed before the action runs, so it is gone before any page or status
        // text appears.
        CloseIconMenu();
        await handling();
    }

    private async Task ShowMarinaAsync(string id, bool tilFirmaer = false)
    {
        // The field is copied to a local so the null test and the lookup use the same list even if
        // _nearby is replaced meanwhile.
        var nearby = _nearby;
        var marina = nearby?.FirstOrDefault(m => m.Id == id);
        if (marina == null)
        {
            MainThread.BeginInvokeOnMainThread(() =>
                ShowActionStatusText(Strings.Get(nearby == null ? "MapPage_HavnKraeverForbindelse" : "MapPage_HavnIkkeFundet")));
            return;
        }

        // Large screens show the marina in a side panel; other screens push a detail page.
        var somPanel = IsLargeScreen;
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if (somPanel) ShowMarinaDetail(marina);
            else await ShowMarinaDetailPageAsync(marina);
            if (tilFirmaer)
            {
                var detaljer = IsLargeScreen ? _wideMarinaPage : _detailPage;
                detaljer?.FokusPaaFirmaer();
            }
        });
    }

    private async Task<string> AutoRuteSpaerretTekstAsync(AutoRouteStatus? status)
    {
        if (KraeverKort(status))
        {
            var pakke = "";
            if (!string.IsNullOrEmpty(status.Country))
            {
                var catalog = (await _api.GetOfficialChartsAsync())?.Catalog;
                pakke = catalog?.Items.FirstOrDefault(i => string.Equals(i.Country, status.Country, StringComparison.OrdinalIgnoreCase))?.Name
                    ?? LandNavn(status.Country);
            }
            return pakke.Length > 0
                ? Strings.Format("Map_AutoRouteRequiresPack", pakke)
                : Strings.Get("AutoRoute_requires_charts");
        }

        // A null status gives the server or local unavailable text; otherwise the reason code is
        // rendered, falling back to status.Reason.
        return status == null
            ? Strings.Get(_remote.IsRemote ? "Map_AutoRouteUnavailableServer" : "Map_AutoRouteUnavailable")
            : SeltabexTekst(status.ReasonCode, null, status.Reason ?? Strings.Get("Map_AutoRouteUnavailable"));
    }

    private async Task SøgModBeregnet(AutoRouteResult r, string maal)
    {
        var page = VaertsSide();
        var kk = r.CoveredWaypoints ?? new List<AutoRoutePoint>();
        var options = new List<string>();
        var afbrydeChart = new Dictionary<string, string>();
        var tilGraensen = Strings.Get("Map_AutoRouteUntilBoundary");
        // Cutting at the boundary is offered only when at least two covered waypoints exist to
        // form a route.
        if (kk.Count >= 2) options.Add(tilGraensen);

        var catalog = (await _api.GetOfficialChartsAsync())?.Catalog;
        foreach (var land in r.MissingCountries ?? new List<string>())
        {
            var item = catalog?.Items.FirstOrDefault(i => string.Equals(i.Country, land, StringComparison.OrdinalIgnoreCase));
            // Countries without a catalog entry or without an available key get no buy option.
            if (item == null || !item.KeyAvailable) continue;
            var label = Strings.Format("Map_AutoRouteBuyCharts",
                item.Name, ChartPacksViewModel.FormatMoney(item.PriceMinor, catalog.Currency));
            afbrydeChart[label] = land;
            options.Add(label);
        }

        // With no host page or nothing to offer, only a status message is shown.
        if (page == null || options.Count == 0)
        {
            ShowActionStatus("Map_AutoRouteOutsideCharts");
            return;
        }

        var choice = await page.DisplayActionSheet(Strings.Get("Map_AutoRouteOutsideCharts"),
            Strings.Get("MapPage_Annuller"), null, options.ToArray());
        // A null choice returns without any action.
        if (choice == null) return;

        if (choice == tilGraensen)
        {
            var waypoints = kk.Select(w => new RouteWaypoint { Latitude = w.Latitude, Longitude = w.Longitude }).ToList();
            // The covered waypoints become an editable route plan toward maal.
            StartRoutePlanEditing(null, null, waypoints, maal);
            ShowActionStatus("Map_AutoRouteCutAtBoundary");
        }
        else if (choice != null && afbrydeChart.ContainsKey(choice))
        {
            ChartPacksRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task<AutoRouteResult?> PlanAutoRuteAsync(double dybgang, double kontur, double fraLat, double fraLon, double tilLat, double tilLon, double? fart)
    {
        _autoRuteAfbrudt = false;
        var denne = CultureInfo.CurrentCulture;
        // For example, a draft of 2.0 shows a second minimum-depth value of 2.3, the draft plus
        // 0.3.
        RouteBusyDepths.Text = Strings.Format("Map_AutoRouteDraft", dybgang.ToString("0.0", denne)) + "\n"
            + Strings.Format("Map_AutoRouteMinDepth", kontur.ToString("0.0", denne), (dybgang + 0.3).ToString("0.0", denne));
        RouteBusyStatus.Text = Strings.Get(_remote.IsRemote ? "AutoRoute_phase_waitingServer" : "AutoRoute_phase_waiting");
        RouteBusyProgress.Progress = 0;
        RouteBusyOverlay.IsVisible = true;
        try
        {
            var job = await _api.StartAutoRouteJobAsync(fraLat, fraLon, tilLat, tilLon, kontur, dybgang, CancellationToken.None, fart);
            if (job == null)
                return await _api.PlanAutoRouteAsync(fraLat, fraLon, tilLat, tilLon, kontur, dybgang, CancellationToken.None, fart);
            if (job.Id == null)
                return job.Result;

            _autoRuteJob = job.Id;
            // Polling stops after five minutes, and each round first waits
            // HistorySearchDebounceMs.
            var frist = DateTime.UtcNow.AddMinutes(5);
            while (!_autoRuteAfbrudt && DateTime.UtcNow < frist)
            {
                await Task.Delay(HistorySearchDebounceMs);
                var status = await _api.GetAutoRouteJobAsync(job.Id, CancellationToken.None);
                // A missing status is skipped; the next round retries.
                if (status == null) continue;

                var fase = Strings.Get("AutoRoute_phase_" + status.Phase);
                RouteBusyStatus.Text = $"{fase} - {status.Percent} %";
                // The percent is scaled to 0–1, so 45 becomes 0.45, animated over 250 ms.
                await RouteBusyProgress.ProgressTo(status.Percent / 100d, 250, Easing.Linear);
                // Any other state keeps polling.
                switch (status.State)
                {
                    case "done":
                        return status.Result;
                    case "cancelled":
                        return null;
                    case "failed":
                        return new AutoRouteResult
                        {
                            Message = Strings.Get(_remote.IsRemote ? "Map_AutoRouteCrashedServer" : "Map_AutoRouteCrashed")
                        };
                }
            }
            // Reached on abort or timeout; the caller gets null, as for a cancelled job.
            return null;
        }
        finally
        {
            _autoRuteJob = null;
            RouteBusyOverlay.IsVisible = false;
        }
    }

    private async void OnSailSliderValueChanged(object? sender, ValueChangedEventArgs e)
    {
        // Changes made by code set _sailSliderFromCode and are ignored here.
        if (_sailSliderFromCode) return;
        StopSailPoll();
        SailRouteButton.Text = Strings.Get("MapPage_SejlRuten");
        await PushPlaybackSettingsAsync();
        // The slider value is divided by 1000, so 500 becomes 0.5; invariant culture keeps a dot
        // as the decimal separator in the script call.
        await CallMapAsync(string.Create(CultureInfo.InvariantCulture, $"setRouteProgress({e.NewValue / 1000.0});"));
        await ReadBoatAsync();
    }
}
