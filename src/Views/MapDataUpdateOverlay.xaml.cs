/*
 * Shows a full-screen progress view for a map-data update and keeps it current by polling the API
 * once a second while visible. Show renders an optional initial status, makes the view visible and
 * starts the timer, whose ticks run RefreshAsync on the main thread. Render updates every label
 * and button from a status and stops the timer once the phase is Completed, Failed or Cancelled.
 * Cancel asks the API to cancel and renders the reply; Close stops polling, hides the view and
 * raises Closed.
 */
using System;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Views;

/// <summary>
/// Full-screen progress overlay for a running map-data update. This view only
/// polls the update status while it is shown and issues cancel calls.
/// </summary>
public partial class MapDataUpdateOverlay : ContentView
{
    private readonly IApiClient _api;
    private System.Timers.Timer? _poll;

    public event EventHandler? Closed;

    public MapDataUpdateOverlay(IApiClient api)
    {
        InitializeComponent();
        _api = api;
    }

    public void Show(MapDataUpdateStatus? initial = null)
    {
        if (initial is not null)
        {
            Render(initial);
        }
        IsVisible = true;
        StartPolling();
    }

    private void StartPolling()
    {
        // Stopping first means a repeated Show replaces the old timer instead of leaving two
        // running.
        StopPolling();
        _poll = new System.Timers.Timer(1000) { AutoReset = true };
        // Elapsed fires off the UI thread, so the refresh and its label updates are marshalled to
        // the main thread.
        _poll.Elapsed += (_, _) => Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(async () => await RefreshAsync());
        _poll.Start();
    }

    private void StopPolling()
    {
        _poll?.Stop();
        _poll?.Dispose();
        _poll = null;
    }

    private async Task RefreshAsync()
    {
        var status = await _api.GetMapDataUpdateStatusAsync();
        // A null status counts as no connection: the last progress stays on screen and polling
        // goes on.
        if (status is null)
        {
            MessageLabel.Text = Strings.Get("MapDataUpdate_NoConnection");
            MessageLabel.IsVisible = true;
            return;
        }
        Render(status);
    }

    private void Render(MapDataUpdateStatus status)
    {
        ProgressLabel.Text = status.ProgressText;
        Progress.Progress = status.Fraction;

        LayerLabel.IsVisible = !string.IsNullOrWhiteSpace(status.CurrentLayer);
        if (LayerLabel.IsVisible)
        {
            LayerLabel.Text = Strings.Format("MapDataUpdate_Layer", status.CurrentLayer!);
        }

        bool isDownloading = status.Phase == "Downloading";
        // While downloading, speed and remaining time are joined with empty parts dropped, so a
        // missing remaining time leaves only the speed; other phases show their phase text.
        SpeedLabel.Text = isDownloading
            ? string.Join("   ·   ", new[] { status.SpeedText, status.RemainingText }.Where(s => !string.IsNullOrEmpty(s)))
            : PhaseText(status.Phase);

        bool finished = status.Phase is "Completed" or "Failed" or "Cancelled";
        CancelButton.IsVisible = !finished;
        CloseButton.IsVisible = finished;
        WarningLabel.IsVisible = !finished;

        MessageLabel.IsVisible = !string.IsNullOrWhiteSpace(status.Message);
        if (MessageLabel.IsVisible)
        {
            MessageLabel.Text = status.Message;
        }

        if (finished)
        {
            StopPolling();
        }
    }

    /// <summary>
    /// Downloading, null and unknown phases give empty text.
    /// </summary>
    private static string PhaseText(string? phase) => phase switch
    {
        "Verifying" => Strings.Get("MapDataUpdate_Verifying"),
        "Installing" => Strings.Get("MapDataUpdate_Installing"),
        "Completed" => Strings.Get("MapDataUpdate_Completed"),
        "Cancelled" => Strings.Get("MapDataUpdate_Cancelled"),
        "Failed" => string.Empty, // Message carries the reason.
        _ => string.Empty,
    };

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        // The button is disabled while the request runs so it cannot be sent twice; a null reply
        // changes nothing.
        CancelButton.IsEnabled = false;
        var status = await _api.CancelMapDataUpdateAsync();
        CancelButton.IsEnabled = true;
        if (status is not null)
        {
            Render(status);
        }
    }

    private void OnCloseClicked(object? sender, EventArgs e)
    {
        StopPolling();
        IsVisible = false;
        Closed?.Invoke(this, EventArgs.Empty);
    }
}
