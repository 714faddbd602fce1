/*
 * Builds a prompt with one label and text field for each discovered sensor entry, then fades it
 * in. When save is tapped, it collects each field's trimmed name, or null if the field is blank,
 * paired with its entry. It then fades out and raises Responded with that list. Show rebuilds
 * every row, and _rows links entries to their fields until save.
 */
using System.Collections.Generic;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Application = Microsoft.Maui.Controls.Application;

namespace Seltabex.Display.Views;

/// <summary>
/// Full-screen overlay with a scrollable list of name entries so the driver
/// can label each newly discovered sensor (or leave it blank).
/// </summary>
public partial class SensorNamePromptOverlay : ContentView
{
    /// <summary>
    /// Raised once per save tap, carrying every shown row in display order.
    /// </summary>
    public event EventHandler<List<(SensorNameEntry entry, string? name)>>? Responded;

    /// <summary>
    /// Cleared on save, so a second tap before the next Show reports an empty list.
    /// </summary>
    private readonly List<(SensorNameEntry entry, Entry field)> _rows = [];

    public SensorNamePromptOverlay()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Materialise one Entry row per sensor type found. The view is
    /// re-usable across visits — call once per discovery pass.
    /// </summary>
    public void Show(List<SensorNameEntry> entries)
    {
        _rows.Clear();
        RowsContainer.Children.Clear();

        var dark = Application.Current?.RequestedTheme == AppTheme.Dark;

        foreach (var e in entries)
        {
            // Known types map to a localisation key, such as "engine" to "SensorType_Engine".
            // Unknown types pass their raw string to Strings.Get.
            var typeName = SensorTypeLabels.GetValueOrDefault(e.SensorType, e.SensorType);
            var label = new Label
            {
                Text = Strings.Format("Sensor_LabelInstance", Strings.Get(typeName), e.InstanceKey),
                FontFamily = "Outfit",
                FontSize = 16,
                TextColor = dark ? Color.FromArgb("#E8EDF5") : Color.FromArgb("#0F1A2E"),
            };

            var entry = new Entry
            {
                Placeholder = Strings.Get("SensorName_Placeholder"),
                FontSize = 18,
            };

            var row = new VerticalStackLayout
            {
                Spacing = 8,
                Children = { label, entry },
            };

            RowsContainer.Children.Add(row);
            _rows.Add((e, entry));
        }

        IsVisible = true;
        this.FadeTo(1, 200);
    }

    private void Hide()
    {
        // The fade's continuation may run off the UI thread, so visibility is set through
        // MainThread.
        this.FadeTo(0, 150).ContinueWith(_ => MainThread.BeginInvokeOnMainThread(() => IsVisible = false));
    }

    private void OnSaveTapped(object? sender, TappedEventArgs e)
    {
        var results = _rows
            .Select(r => (r.entry, name: string.IsNullOrWhiteSpace(r.field.Text) ? null : r.field.Text.Trim()))
            .ToList();
        // ToList has already copied the results, so clearing here leaves the list handlers receive
        // intact.
        _rows.Clear();
        Hide();
        Responded?.Invoke(this, results);
    }

    private static readonly Dictionary<string, string> SensorTypeLabels = new()
    {
        ["battery"] = "SensorType_Battery",
        ["tank"] = "SensorType_Tank",
        ["engine"] = "SensorType_Engine",
        ["temperature"] = "SensorType_Temperature",
    };
}
