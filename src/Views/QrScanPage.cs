/*
 * Shows a full-screen camera view as a modal page and hands the first non-blank QR value back to
 * the caller as raw text, or null on cancel. ScanAsync asks for camera permission, pushes the page
 * and awaits a TaskCompletionSource that LukAsync completes. A detection, the Cancel button and
 * the back key all end in LukAsync, and only the first call has any effect. ParseWifi is a
 * separate static helper that splits a scanned WiFi string into SSID and password.
 */
using System.Linq;
using System.Threading.Tasks;
using Seltabex.Display.Core;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;

namespace Seltabex.Display.Views;

/// <summary>
/// Fuldskaerms-QR-scanner, der vises som modal side.
/// </summary>
/// <remarks>
/// Vaerdien afleveres <b>raa og uadskilt</b> i resultatet; <see cref="ParseWifi"/> kan bruges
/// til at fortolke en WiFi-kode.
/// </remarks>
public sealed class QrScanPage : ContentPage
{
    /// <summary>
    /// Completed exactly once by LukAsync, with the scanned value or null; ScanAsync returns this
    /// task to its caller.
    /// </summary>
    private readonly TaskCompletionSource<string?> _faerdig = new();
    private readonly CameraBarcodeReaderView _kamera;

    private QrScanPage()
    {
        BackgroundColor = Colors.Black;

        // Accepts only QR codes and reports a single result per detection; detection starts
        // running as soon as the view is shown.
        _kamera = new CameraBarcodeReaderView
        {
            Options = new BarcodeReaderOptions
            {
                Formats = BarcodeFormat.QrCode,
                AutoRotate = true,
                Multiple = false,
            },
            IsDetecting = true
        };
        _kamera.BarcodesDetected += OnBarcodesDetected;

        // Annuller-knap nederst paa siden.
        var luk = new Button
        {
            Text = Strings.Get("Common_Cancel"),
            BackgroundColor = Color.FromArgb("#CC0B1020"),
            TextColor = Colors.White,
            CornerRadius = 22,
            HeightRequest = 44,
            Padding = new Thickness(28, 0),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 0, 0, 40)
        };
        luk.Clicked += async (_, _) => await LukAsync(null);

        var hint = new Label
        {
            Text = Strings.Get("QrScan_HintBox"),
            FontFamily = "Outfit",
            FontSize = 16,
            TextColor = Colors.White,
            BackgroundColor = Color.FromArgb("#990B1020"),
            Padding = new Thickness(18, 12),
            HorizontalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 48, 0, 0)
        };

        // En guldfarvet sigteboks midt i billedet.
        var sigte = new Border
        {
            WidthRequest = 240,
            HeightRequest = 240,
            Stroke = Color.FromArgb("#C8A96E"),
            StrokeThickness = 3,
            StrokeShape = new RoundRectangle { CornerRadius = 18 },
            BackgroundColor = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            InputTransparent = true
        };

        // All four children share the single grid cell and are stacked in order, so the camera
        // fills the page behind the others. The frame is input-transparent, so taps inside it
        // reach the camera view.
        Content = new Grid
        {
            Children = { _kamera, sigte, hint, luk }
        };
    }

    /// <summary>Aabner scanneren og venter paa et resultat. <c>null</c> = annulleret.</summary>
    public static async Task<string?> ScanAsync(INavigation nav)
    {
        // Asks for camera permission only if it is not already granted. A refusal returns null,
        // the same value as a cancel, without opening the page.
        var status = await Permissions.CheckStatusAsync<Permissions.Camera>();
        if (status != PermissionStatus.Granted)
            status = await Permissions.RequestAsync<Permissions.Camera>();
        if (status != PermissionStatus.Granted)
            return null;

        var side = new QrScanPage();
        await nav.PushModalAsync(side, animated: false);
        // Waits until LukAsync sets the result, which also pops the page.
        return await side._faerdig.Task;
    }

    private void OnBarcodesDetected(object? sender, BarcodeDetectionEventArgs e)
    {
        var vaerdi = e.Results?.FirstOrDefault()?.Value;
        if (string.IsNullOrWhiteSpace(vaerdi))
            return;

        // Stops detection at once, so that later frames raise no further events before the page
        // closes.
        _kamera.IsDetecting = false;
        // Closing is sent to the main thread because it sets the result and changes the navigation
        // stack.
        MainThread.BeginInvokeOnMainThread(async () => await LukAsync(vaerdi));
    }

    // Tilbage-tasten annullerer scanningen.
    protected override bool OnBackButtonPressed()
    {
        _ = LukAsync(null);
        // Returning true keeps the default back handling from running; LukAsync pops the page
        // itself so that the awaited task completes.
        return true;
    }

    private async Task LukAsync(string? vaerdi)
    {
        // A second call (for example a detection arriving together with a cancel) finds the result
        // already set and returns without popping another page.
        if (!_faerdig.TrySetResult(vaerdi))
            return;
        _kamera.IsDetecting = false;
        // Pops only when a modal page is on the stack.
        if (Navigation.ModalStack.Count > 0)
            await Navigation.PopModalAsync(animated: false);
    }

    /// <summary>
    /// Fortolker en WiFi-QR-kode som <c>WIFI:T:WPA;S:Studie;P:12345;;</c>.
    /// Et tegn efter <c>\</c> tages bogstaveligt.
    /// </summary>
    public static (string Ssid, string? Password)? ParseWifi(string tekst)
    {
        if (string.IsNullOrWhiteSpace(tekst) ||
            !tekst.StartsWith("WIFI:", System.StringComparison.OrdinalIgnoreCase))
            return null;

        string? ssid = null, password = null;
        var felt = new System.Text.StringBuilder();

        // Handles one collected field: it splits at the first colon, so "P:a:b" gives the password
        // "a:b". A field with no colon or an empty key ("" or ":x") is ignored. Keys are
        // case-insensitive, later S or P fields overwrite earlier ones, and other keys such as T
        // are dropped.
        void Afslut()
        {
            var s = felt.ToString();
            felt.Clear();
            var kolon = s.IndexOf(':');
            if (kolon <= 0)
                return;
            var noegle = s[..kolon].ToUpperInvariant();
            var vaerdi = s[(kolon + 1)..];
            if (noegle == "S") ssid = vaerdi;
            else if (noegle == "P") password = vaerdi;
        }

        var escaped = false;
        var foerstePaaFelt = true;
        // Example "WIFI:T:WPA;S:Studie;P:12345;;": the loop reads "T:WPA;S:Studie;P:12345;;" and
        // closes the fields T:WPA, S:Studie and P:12345 at each ';'. The last ';' and the final
        // Afslut see empty fields, so the result is ("Studie", "12345").
        foreach (var c in tekst[5..])
        {
            // The character after a backslash is added as it is, so "S:a\;b" gives the SSID "a;b"
            // rather than ending the field.
            if (escaped)
            {
                felt.Append(c);
                escaped = false;
            }
            else if (c == '\\')
            {
                escaped = true;
            }
            else if (c == ';')
            {
                Afslut();
                foerstePaaFelt = true;
            }
            else if (c == ':' && foerstePaaFelt)
            {
                felt.Append(c);
                foerstePaaFelt = false;
            }
            else
            {
                felt.Append(c);
            }
        }
        // Closes a final field that has no trailing ';'.
        Afslut();

        // A missing or blank SSID makes the whole result null, while a missing password gives null
        // only for the password.
        return string.IsNullOrWhiteSpace(ssid) ? null : (ssid, password);
    }
}
