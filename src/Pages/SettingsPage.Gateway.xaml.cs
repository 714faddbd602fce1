/*
 * Code-behind for the settings page. The constructor wires the activity log, button handlers and
 * view-model change notifications. Each time the page appears it resyncs the log and reinitializes
 * the view model, and when the page disappears it stops gateway monitoring. One connect button
 * disconnects or connects depending on the current state.
 */
using System.Collections.ObjectModel;
using Seltabex.Display.Constants;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Seltabex.Display.Services.Attributes;
using Seltabex.Display.ViewModels;
using CBusMessaging;

namespace Seltabex.Display.Pages;

public partial class SettingsPage : ContentPage
{
    private readonly SettingsViewModel _viewModel;
    private ObservableCollection<GatewayInfo> _gateways = [];
    private SettingsLogCapture? _logCapture;
    
    public SettingsPage(SettingsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = viewModel;
        // The log capture comes from the app's service container and may be null, in which case
        // the activity log list is left unbound and no change handler is attached.
        _logCapture = IPlatformApplication.Current?.Services.GetService<SettingsLogCapture>();
        if (_logCapture != null)
        {
            _logCapture.Entries.CollectionChanged += OnLogEntriesChanged;
            ActivityLogList.ItemsSource = _logCapture.Entries;
        }
        Connect.Clicked += ConnectClicked;
        ToggleVerbose.Clicked += ToggleVerboseClicked;
        ShellyScan.Clicked += ShellyScanClicked;
        GatewaysSelector.BindingContextChanged += OnGatewaysSelectorBindingContextChanged;

        _viewModel.PropertyChanged += ViewModelOnPropertyChanged;

        // Not awaited, so construction finishes before initialization does; OnAppearing calls it
        // again on every appearance.
        _viewModel.InitializeAsync();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _logCapture?.ResyncEntries();
        _viewModel?.InitializeAsync();
        UpdateGatewaySelectionState();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        StopGatewayMonitoring();
    }

    [Log("Disconnect clicked")]
    private async void ConnectClicked(object? sender, EventArgs e)
    {
        // The connected state wins: the click disconnects and returns without trying to connect.
        if (_viewModel.IsConnected)
        {
            DisconnectInternal();
            return;
        }

        // SelectedIndex is -1 when no gateway is chosen, so the click then does nothing.
        if (GatewaysSelector.SelectedIndex != -1)
            await ConnectAsync();
    }
}
