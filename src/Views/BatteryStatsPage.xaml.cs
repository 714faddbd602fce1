/*
 * Shows a picker of the live store's batteries, sorted by source then instance, and loads the
 * chosen battery's history through the API client. The list is rebuilt on each appearance; with no
 * batteries, a status message replaces the picker and history.
 */
using System.Diagnostics.CodeAnalysis;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;

namespace Seltabex.Display.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class BatteryStatsPage : ContentPage
{
    private readonly IApiClient _api;
    private readonly LiveDataStore _store;
    /// <summary>
    /// Kept in picker order, so picker index i names _batteries[i].
    /// </summary>
    private List<BatteryValue> _batteries = [];

    public BatteryStatsPage(IApiClient api, LiveDataStore store)
    {
        InitializeComponent();
        _api = api;
        _store = store;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        BuildBatteryList();
    }

    private void BuildBatteryList()
    {
        // Assigned before the picker items are built, because DescribeBattery counts instances in
        // this list.
        _batteries = _store.Batteries
            .OrderBy(b => b.Source)
            .ThenBy(b => b.Instance)
            .ToList();

        if (_batteries.Count == 0)
        {
            StatusLabel.Text = Strings.Get("BatteryStats_NoBatteries");
            StatusLabel.IsVisible = true;
            BatterySelector.IsVisible = false;
            History.IsVisible = false;
            return;
        }

        StatusLabel.IsVisible = false;
        BatteryPicker.ItemsSource = _batteries.Select(DescribeBattery).ToList();
        BatteryPicker.SelectedIndex = 0;
        BatterySelector.IsVisible = _batteries.Count > 1;
    }

    private string DescribeBattery(BatteryValue battery)
    {
        var name = _store.FindSensorName("battery", battery.Key)
                   ?? _store.FindSensorName("battery", battery.Instance.ToString());
        if (!string.IsNullOrWhiteSpace(name))
            return name;

        // Two batteries with Instance 0 get the ambiguous label with 1 and their source; a lone
        // one gets just 1.
        var instanceCount = _batteries.Count(o => o.Instance == battery.Instance);
        return instanceCount > 1
            ? Strings.Format("Settings_BatteryLabelAmbiguous", battery.Instance + 1, battery.Source)
            : Strings.Format("Settings_BatteryLabel", battery.Instance + 1);
    }

    private void OnBatteryChanged(object sender, EventArgs e)
    {
        LoadSelected();
    }

    private void LoadSelected()
    {
        // Index -1, meaning no selection, falls back to the first battery; the count check covers
        // an empty list.
        var index = Math.Max(BatteryPicker.SelectedIndex, 0);
        if (index >= _batteries.Count) return;

        History.IsVisible = true;
        History.LoadAsync(_api, _batteries[index].Key);
    }

    private async void OnCloseClicked(object sender, TappedEventArgs e)
    {
        await Navigation.PopModalAsync();
    }
}
