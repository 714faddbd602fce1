/*
 * Helpers for the onboarding overlay and two related UI pieces. The overlay part keeps the
 * scrolling middle area at least as tall as its viewport and re-applies orientation. It also
 * restyles tiles and chips from a selection flag and looks up download items by key. A modal
 * licenses page builds one card per component and loads each licence text from the app package on
 * first reveal. A drawable paints a progress bar with a gradient fill and a glowing knob at a
 * clamped fraction.
 */
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Text;
using ZXing.Net.Maui;
using static Seltabex.Display.Core.Strings;

namespace Seltabex.Display.Views;

/// <summary>
/// Flertrins-guide i ét fullscreen-overlay.
/// </summary>
public partial class OnboardingWizardOverlay : ContentView
{
    private void OnMidteSet(object a, EventArgs b) => ApplyOrientation();

    /// <summary>
    /// Pinning Midte's minimum height to Scroller's height on every resize lets short content fill
    /// the visible area instead of collapsing.
    /// </summary>
    private void OnScrollerSizeChanged(object a, EventArgs b) =>
        Midte.MinimumHeightRequest = Scroller.Height;

    /// <summary>
    /// Uses the same border and background pair as StyleTile, plus an icon stroke; all four colours
    /// switch together on valgt.
    /// </summary>
    internal static void StyleIconTile(Border flise, Microsoft.Maui.Controls.Shapes.Path ikon, Label tekst, bool valgt)
    {
        flise.Stroke = Color.FromArgb(valgt ? "#C8A96E" : "#2A3558");
        flise.BackgroundColor = Color.FromArgb(valgt ? "#141D36" : "#00000000");
        ikon.Stroke = new SolidColorBrush(Color.FromArgb(valgt ? "#C8A96E" : "#8A9AB8"));
        tekst.TextColor = Color.FromArgb(valgt ? "#E8EDF5" : "#AEB4C4");
    }

    internal static void StyleTile(Border flise, Label tekst, bool valgt)
    {
        flise.Stroke = Color.FromArgb(valgt ? "#C8A96E" : "#2A3558");
        flise.BackgroundColor = Color.FromArgb(valgt ? "#141D36" : "#00000000");
        tekst.TextColor = Color.FromArgb(valgt ? "#E8EDF5" : "#AEB4C4");
    }

    /// <summary>
    /// Unlike tiles, chips force a 1-unit stroke, and when selected their label takes the border
    /// colour rather than the light text colour.
    /// </summary>
    internal static void StyleChip(Border flise, Label tekst, bool valgt)
    {
        flise.Stroke = Color.FromArgb(valgt ? "#C8A96E" : "#2A3558");
        flise.StrokeThickness = 1;
        flise.BackgroundColor = Color.FromArgb(valgt ? "#141D36" : "#00000000");
        tekst.TextColor = Color.FromArgb(valgt ? "#C8A96E" : "#E8EDF5");
    }

    public sealed record EquipmentItem(string SensorType, string InstanceKey, string Group,
                                       string Label, string Detail, string Name);

    /// <summary>
    /// The explicit values fix each step's integer to its declared position, 0 through 8.
    /// </summary>
    private enum Step
    {
        Hello = 0,
        BoatInfo = 1,
        BoatSize = 2,
        Alarm = 3,
        Equipment = 4,
        Access = 5,
        Connectivity = 6,
        WifiPicker = 7,
        Done = 8,
    }

    /// <summary>
    /// Returns null when status is null or no item's Key matches; with duplicate keys, the first in
    /// Items order wins.
    /// </summary>
    private static SetupDownloadItem? ItemFor(string key, SetupDownloadStatus? status) =>
        status?.Items.FirstOrDefault(i => i.Key == key);
}

public sealed class OpenSourceLicensesPage : ContentPage
{
    /// <summary>
    /// The page is wrapped in a NavigationPage and pushed modally without animation; its bar is
    /// hidden because the page draws its own header.
    /// </summary>
    public static Task ShowAsync(INavigation nav)
    {
        var page = new OpenSourceLicensesPage();
        NavigationPage.SetHasNavigationBar(page, false); // vores egen overskrift
        return nav.PushModalAsync(new NavigationPage(page), false);
    }

    /// <summary>
    /// Each entry becomes one card; TextKey is resolved through Get, and LicenseFile is a path
    /// inside the app package.
    /// </summary>
    private static readonly Component[] Components =
    {
        new("mayara-server", "OpenSource_Mayara", "Apache License 2.0",
            "https://github.com/MarineYachtRadar/mayara-server", "licenses/LICENSE-mayara.txt"),
    };

    private sealed record Component(string Name, string TextKey, string License, string Url, string LicenseFile);

    private OpenSourceLicensesPage()
    {
        RadarUi.PageBackground(this);

        var body = new VerticalStackLayout { Spacing = 12, Padding = new Thickness(16, 16, 16, 32), MaximumWidthRequest = 760 };
        foreach (var c in Components)
            body.Add(Card(c));

        // The header row sizes to its content and the scrolling body takes the remaining height;
        // the header's close action pops this modal.
        var root = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        var head = new VerticalStackLayout { Spacing = 2 };
        head.Children.Add(PageHeader.Build(Get("OpenSource_Title"), null, () => Navigation.PopModalAsync(false)));
        head.Children.Add(new VerticalStackLayout { Padding = new Thickness(64, 0, 16, 8), Children = { RadarUi.Muted("OpenSource_Intro") } });
        root.Add(head, 0, 0);
        root.Add(new ScrollView { Content = body }, 0, 1);
        Content = root;
    }

    private static View Card(Component c)
    {
        // Starts hidden and empty; empty text means the licence file has not been read yet.
        var licenceText = RadarUi.Mono(""); // Mono-tekst under linket
        licenceText.IsVisible = false;
        licenceText.FontSize = 11;

        var showLicence = RadarUi.Link("OpenSource_ShowLicense", RadarUi.ToneGold);
        showLicence.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () =>
        {
            // The file is read only on the first reveal while the text is empty, and later taps
            // just toggle visibility. On a read failure, the URL is shown and the error logged,
            // which makes the text non-empty, so there is no retry.
            if (!licenceText.IsVisible && string.IsNullOrEmpty(licenceText.Text))
            {
                try
                {
                    await using var s = await FileSystem.OpenAppPackageFileAsync(c.LicenseFile);
                    using var r = new StreamReader(s);
                    licenceText.Text = await r.ReadToEndAsync();
                }
                catch (Exception ex)
                {
                    Services.DebugLog.Write("Licenser", $"{c.LicenseFile} kunne ikke læses: {ex.Message}");
                    licenceText.Text = c.Url;
                }
            }
            licenceText.IsVisible = !licenceText.IsVisible;
        }) });

        var source = RadarUi.Link("OpenSource_Source", RadarUi.ToneGold);
        source.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () =>
        {
            // Any failure to open the URL is swallowed so the tap command never throws.
            try { await Launcher.OpenAsync(c.Url); } catch { }
        }) });

        var body = new VerticalStackLayout { Spacing = 4 };
        body.Children.Add(RadarUi.Title(c.Name));
        body.Children.Add(RadarUi.Text(Get(c.TextKey), RadarUi.ToneText, 14));
        body.Children.Add(RadarUi.Mono(BusDataText.Join(Format("OpenSource_License", c.License), c.Url)));
        body.Children.Add(source);
        body.Children.Add(showLicence);
        body.Children.Add(licenceText);
        return RadarUi.Box(body);
    }
}

/// <summary>
/// Draws a horizontal bar: a 5-unit translucent track, a gradient fill up to Fraction, and a
/// shadowed knob at the fill's end.
/// </summary>
internal sealed class ProgressDrawable : IDrawable
{
    static readonly Color Track = Color.FromRgba(1f, 1f, 1f, 0.14f);
    static readonly Color FillFrom = Color.FromArgb("#8E7440");
    static readonly Color FillTo = Color.FromArgb("#E9D3A1");
    static readonly Color Knob = Color.FromArgb("#F5E6C4");

    public double Fraction { get; set; }

    public void Draw(ICanvas canvas, RectF rect)
    {
        // The 7-unit inset on each side matches the knob radius, so the knob stays inside the rect
        // at 0 and 1. For example, a rect at x 0 with width 200 gives a track from 7 that is 186
        // wide.
        float left = rect.Left + 7f;
        float width = Math.Max(0f, rect.Width - 14f);
        float top = rect.Center.Y - 2.5f;

        canvas.FillColor = Track;
        canvas.FillRoundedRectangle(left, top, width, 5f, 2.5f);

        // Fraction is clamped to 0..1; with width 186, a fraction of 0.5 puts the knob at 7 + 93 =
        // 100.
        float fraction = (float)Math.Clamp(Fraction, 0d, 1d);
        float knobX = left + width * fraction;
        if (fraction > 0f)
        {
            // The fill is at least 5 wide, so a tiny fraction still draws a full rounded pill; for
            // example, 0.01 × 186 = 1.86 becomes 5.
            var fill = new RectF(left, top, Math.Max(5f, width * fraction), 5f);
            canvas.SetFillPaint(new LinearGradientPaint
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5),
                GradientStops = new[] { new PaintGradientStop(0f, FillFrom), new PaintGradientStop(1f, FillTo) },
            }, fill);
            canvas.FillRoundedRectangle(fill, 2.5f);
        }

        // SaveState and RestoreState confine the shadow to the knob, so later drawing on this
        // canvas is not shadowed.
        canvas.SaveState();
        canvas.SetShadow(new SizeF(0f, 0f), 10f, FillTo.WithAlpha(0.85f));
        canvas.FillColor = Knob;
        canvas.FillCircle(knobX, rect.Center.Y, 7f);
        canvas.RestoreState();
    }
}
