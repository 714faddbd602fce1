/*
 * Shows the live safety content from a LiveDataStore in a modal page and keeps it current only
 * while the page is visible. It subscribes to the store's Updated event on appearing and
 * unsubscribes on disappearing. Each update is passed to the main thread before refreshing. The
 * close tap and the back button both pop the modal without animation.
 */
using Seltabex.Display.Services;
using Seltabex.Display.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace Seltabex.Display.Views;

/// <summary>
/// Safety modal showing the live safety content.
/// </summary>
public partial class SafetyPage : ContentPage
{
    private readonly LiveDataStore _store;

    public SafetyPage(LiveDataStore store)
    {
        InitializeComponent();
        _store = store;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _store.Updated += OnStoreUpdated;
        // Refresh at once, because updates raised before the subscription was added were not seen.
        SafetyContent.Refresh(_store);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _store.Updated -= OnStoreUpdated;
    }

    private void OnStoreUpdated(object? sender, EventArgs e)
    {
        // The refresh runs on the UI thread whichever thread raised Updated.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            SafetyContent.Refresh(_store);
        });
    }

    private async void OnCloseClicked(object? sender, TappedEventArgs e)
    {
        await Navigation.PopModalAsync(animated: false);
    }

    protected override bool OnBackButtonPressed()
    {
        _ = Navigation.PopModalAsync(animated: false);
        // Returning true marks the back press as handled, so only the modal pop above runs.
        return true;
    }
}
