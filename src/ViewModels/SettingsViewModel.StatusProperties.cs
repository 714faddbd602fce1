/*
 * Bindable status state of the settings view model, grouped by feature: status texts, busy flags,
 * problem flags, version notes with their colors, and current selections. Each is an observable
 * partial property that the toolkit's source generator implements, and its setter raises
 * PropertyChanged. The settings page subscribes to that event, and XAML bindings rely on it.
 */
using Seltabex.Display.Constants;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.Services.Attributes;
using CBusMessaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace Seltabex.Display.ViewModels;

public partial class SettingsViewModel
{
    /// <summary>
    /// The generator supplies the backing storage and raises change notifications only when the new
    /// value differs from the current one.
    /// </summary>
    [ObservableProperty]
    public partial bool WifiBandIs5Ghz { get; set; }

    [ObservableProperty]
    public partial string CellularStatusText { get; set; }

    [ObservableProperty]
    public partial bool CellularHasProblem { get; set; }

    [ObservableProperty]
    public partial string NmeaBusStatusText { get; set; }

    [ObservableProperty]
    public partial string ConnectedToText { get; set; }

    [ObservableProperty]
    public partial bool NmeaBusHasProblem { get; set; }

    [ObservableProperty]
    public partial string ShellyScanStatusText { get; set; }

    [ObservableProperty]
    public partial bool ShellyScanning { get; set; }

    [ObservableProperty]
    public partial bool SimulateCellularEnabled { get; set; }

    [ObservableProperty]
    public partial string BoatDataSyncText { get; set; }

    [ObservableProperty]
    public partial bool BoatDataSyncBusy { get; set; }

    [ObservableProperty]
    public partial string DiagnosticsStatusText { get; set; }

    [ObservableProperty]
    public partial bool DiagnosticsBusy { get; set; }

    /// <summary>
    /// Holds whichever recording duration option is currently chosen, and pushes changes to
    /// bindings like the other properties.
    /// </summary>
    [ObservableProperty]
    public partial RecordingDurationOption SelectedRecordingDuration { get; set; }

    [ObservableProperty]
    public partial bool RecordingBusy { get; set; }

    /// <summary>
    /// Changing IsRecording also raises PropertyChanged for CanStartRecording, so bindings re-read
    /// it. Without that attribute a bound start control would keep its stale value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartRecording))]
    public partial bool IsRecording { get; set; }

    [ObservableProperty]
    public partial string RecordingStatusText { get; set; }

    [ObservableProperty]
    public partial string InstalledVersion { get; set; }

    [ObservableProperty]
    public partial string LatestAvailableVersion { get; set; }

    [ObservableProperty]
    public partial bool DeviceUpdateAvailable { get; set; }

    [ObservableProperty]
    public partial string LatestAvailableText { get; set; }

    [ObservableProperty]
    public partial string AppVersionNote { get; set; }

    /// <summary>
    /// A MAUI graphics color paired with the note text above; setting it notifies bindings in the
    /// same way.
    /// </summary>
    [ObservableProperty]
    public partial Color AppVersionNoteColor { get; set; }

    [ObservableProperty]
    public partial string DeviceVersionNote { get; set; }

    [ObservableProperty]
    public partial Color DeviceVersionNoteColor { get; set; }

    /// <summary>
    /// Changing LatestIsNewer also raises PropertyChanged for CanUpdateToLatest, so controls bound
    /// to it re-evaluate whenever the comparison result changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUpdateToLatest))]
    public partial bool LatestIsNewer { get; set; }

    [ObservableProperty]
    public partial bool UpdateCheckBusy { get; set; }

    [ObservableProperty]
    public partial bool UpdateInstallBusy { get; set; }

    [ObservableProperty]
    public partial string UpdateStatusText { get; set; }

    /// <summary>
    /// Nullable; null means no release is currently selected.
    /// </summary>
    [ObservableProperty]
    public partial ReleaseSummary? SelectedRelease { get; set; }

    [ObservableProperty]
    public partial bool AppUpdateBusy { get; set; }

    /// <summary>
    /// Paired with the status text below: the busy flag and its message are separate properties, so
    /// each must be set on its own.
    /// </summary>
    [ObservableProperty]
    public partial bool GatewayScanBusy { get; set; }

    [ObservableProperty]
    public partial string GatewayScanStatusText { get; set; }
}
