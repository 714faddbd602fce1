using Seltabex.Display.Core;
using Seltabex.Display.Services;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using System.Linq;

namespace Seltabex.Display.Views;

/// <summary>
/// Startup-Hinweis: Warnung vor dem Einsatz des Displays, Haftung, Seemannschaft,
/// Nutzungsbedingungen und Datenschutz. Wird über den OK-Button bestätigt.
/// </summary>
public partial class StartupNoticeOverlay : ContentView
{
    public static StartupNoticeOverlay? Current { get; private set; }

    public event EventHandler? Acknowledged;

    private const double MaxBredde = 820;

    public StartupNoticeOverlay()
    {
        InitializeComponent();
        Current = this;
        SizeChanged += (_, _) => ApplySheetHeight();
    }

    /// <summary>
    /// Box-Höhe als Anteil des sichtbaren Bereichs (abhängig von Gerätetyp und
    /// Ausrichtung), mindestens 250.
    /// </summary>
    private void ApplySheetHeight()
    {
        // SizeChanged can fire before layout with no usable size yet.
        if (Width <= 0 || Height <= 0)
            return;
        var seitwaerts = Width > Height;
        var anteil = DeviceInfo.Idiom == DeviceIdiom.Phone
            ? (seitwaerts ? 0.50 : 0.34)
            : (seitwaerts ? 0.31 : 0.23);
        // Worked example: on a phone in portrait with Height 800, 800 × 0.34 = 272. With Height
        // 600, 204 is raised to the 250 floor.
        var ziel = System.Math.Max(250, System.Math.Round(Height * anteil));
        // Writes only when the change exceeds half a unit, so a layout pass caused by this
        // assignment does not set the same height again.
        if (System.Math.Abs(Sheet.HeightRequest - ziel) > 0.5)
            Sheet.HeightRequest = ziel;

        // Auf breiten Bildschirmen (PC/TV) fixe max. Breite auf der Box — der eigene
        // Rand bleibt seitlich frei, also reicht die Box nie bis an den Bildschirmrand.
        var ziel2 = System.Math.Min(MaxBredde, Width - (Sheet.Margin.Left + Sheet.Margin.Right));
        // If the margins take up the whole width, ziel2 is not positive and the width request
        // stays as it was.
        if (ziel2 > 0 && System.Math.Abs(Sheet.WidthRequest - ziel2) > 0.5)
            Sheet.WidthRequest = ziel2;
    }

    /// <summary>
    /// Prüft, ob amtliche deutsche Charts freigeschaltet bzw. berechtigt sind, speichert
    /// das Ergebnis und blendet den zugehörigen Hinweis ein oder aus.
    /// </summary>
    public async Task RefreshGermanChartAsync(IApiClient api)
    {
        // Bis zu 12 Versuche im Abstand von 5 Sekunden, falls kein Ergebnis kommt.
        for (var i = 0; i < 12; i++)
        {
            try
            {
                var status = await api.GetOfficialChartsAsync();
                if (status != null)
                {
                    var nu = DateTime.UtcNow;
                    // Catalog may be null. Either entitlement counts only while its end time is
                    // still in the future.
                    var owned = status.Local.Any(l =>
                            string.Equals(l.Country, "DE", StringComparison.OrdinalIgnoreCase)
                            && l.UnlockedUntil is { } u && u > nu)
                        || (status.Catalog?.Items.Any(offer =>
                                string.Equals(offer.Country, "DE", StringComparison.OrdinalIgnoreCase)
                                && offer.EntitledUntil is { } until && until > nu) ?? false);
                    Preferences.Default.Set(GermanChartPref, owned);
                    ApplyGermanChart(owned);
                    // Only a non-null status ends the loop. A null status or an exception waits
                    // and retries, and after 12 misses the stored flag is left unchanged.
                    return;
                }
            }
            catch { }
            await Task.Delay(TimeSpan.FromSeconds(5));
        }
    }

    private const string GermanChartPref = "StartupNotice.GermanChartOwned";

    private void ApplyGermanChart(bool owned)
    {
        GermanChartDivider.IsVisible = owned;
        GermanChartNotice.IsVisible = owned;
    }

    public async void Show()
    {
        // Uses the last stored result, so the notice appears at once and a later refresh can still
        // change it.
        ApplyGermanChart(Preferences.Default.Get(GermanChartPref, false));
        IsVisible = true;
        InputTransparent = false;
        await this.FadeTo(1, 180);
    }

    private void OnBackdropTapped(object? sender, TappedEventArgs e) { }

    private async void OnOkClicked(object? sender, EventArgs e)
    {
        await this.FadeTo(0, 150);
        IsVisible = false;
        InputTransparent = true;
        // Raised only after the fade has finished and the overlay is hidden.
        Acknowledged?.Invoke(this, EventArgs.Empty);
    }
}
