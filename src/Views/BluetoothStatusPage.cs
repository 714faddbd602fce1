/*
 * Builds the Bluetooth status UI in code: a fixed header with a close button, and a scrollable
 * body whose children are replaced wholesale each time a scan starts or finishes. ShowAsync pushes
 * the page modally and then awaits a TaskCompletionSource that only CloseAsync completes, so the
 * caller waits until the user closes the page, presses back or taps a box. A scan starts when the
 * page is loaded and can be restarted from buttons. Each new scan, and closing, cancels the
 * previous scan's token. The static builders at the bottom make the status lines, captions,
 * buttons and tappable rows that SearchAsync assembles.
 */
using Seltabex.Display.Controls;
using Seltabex.Display.Core;
using Seltabex.Display.Services;
using Color = Microsoft.Maui.Graphics.Color;
using MauiAppInfo = Microsoft.Maui.ApplicationModel.AppInfo;
using MainThread = Microsoft.Maui.ApplicationModel.MainThread;
using VisualElement = Microsoft.Maui.Controls.VisualElement;

namespace Seltabex.Display.Views;

/// <summary>
/// Modal page that checks Bluetooth LE and scans for nearby boxes.
///
/// If there is no radio, the radio is off, permission is denied or the scan
/// fails, it says so and offers a way forward: searching again, or opening
/// the app settings.
///
/// Tapping a box that is not yet activated resolves the page to that box;
/// dismissing it resolves the page to null.
/// </summary>
public sealed class BluetoothStatusPage : ContentPage
{
    readonly SeltabexBleClient _client = new();
    /// <summary>
    /// Completed only through TrySetResult in CloseAsync, so the first close wins and later closes,
    /// such as a back press after a tap, are ignored instead of throwing.
    /// </summary>
    readonly TaskCompletionSource<DiscoveredSeltabex?> _done = new();
    /// <summary>
    /// The only container whose content changes; Show clears and refills it each time.
    /// </summary>
    readonly VerticalStackLayout _body = new()
    {
        Spacing = 14, Padding = new Thickness(24, 20), MaximumWidthRequest = 460
    };

    /// <summary>
    /// Token source of the latest scan, null until SearchAsync first runs; CloseAsync cancels it so
    /// a scan still running stops when the page leaves.
    /// </summary>
    CancellationTokenSource? _scan;

    /// <summary>
    /// Present the page and resolve to the box to set up, or null.
    /// </summary>
    public static async Task<DiscoveredSeltabex?> ShowAsync(INavigation nav)
    {
        var page = new BluetoothStatusPage();
        // The wrapper's navigation bar is hidden because the page draws its own header grid.
        NavigationPage.SetHasNavigationBar(page, false);
        await nav.PushModalAsync(new NavigationPage(page)
        {
            BarBackgroundColor = Color.FromArgb("#0B1020")
        }, false);
        // This does not return when the push finishes, only when CloseAsync sets a result.
        return await page._done.Task;
    }

    BluetoothStatusPage()
    {
        BackgroundColor = Color.FromArgb("#0B1020");

        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 14,
            BackgroundColor = Color.FromArgb("#0D1024"),
            Padding = new Thickness(24, 16)
        };
        var close = new Border
        {
            Content = new Label
            {
                Text = "✕", TextColor = Color.FromArgb("#C8A96E"),
                FontSize = 18, HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            },
            WidthRequest = 40, HeightRequest = 40, Padding = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 20 },
            BackgroundColor = Color.FromArgb("#1F1810"),
            Stroke = Color.FromArgb("#C8A96E"), StrokeThickness = 1
        };
        // The close button resolves the page to null, the same as the back button.
        close.GestureRecognizers.Add(new TapGestureRecognizer
        { Command = new Command(async () => await CloseAsync(null)) });
        header.Add(close, 0, 0);
        header.Add(new Label { Text = Strings.Get("Nav_BluetoothStatus"), Style = (Style)Application.Current.Resources["PageHeading"],
            VerticalOptions = LayoutOptions.Center }, 1, 0);

        var root = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        root.Add(header, 0, 0);
        root.Add(new ScrollView
        {
            Content = new Grid { Children = { _body }, HorizontalOptions = LayoutOptions.Center }
        }, 0, 1);
        Content = root;

        // Scanning begins once the page is loaded; the handler does not await the task it starts.
        Loaded += (_, _) => SearchAsync();
    }

    protected override bool OnBackButtonPressed()
    {
        _ = CloseAsync(null);
        // Returning true stops the platform's own back navigation; CloseAsync pops the modal and
        // resolves to null instead.
        return true;
    }

    async Task CloseAsync(DiscoveredSeltabex? box)
    {
        _scan?.Cancel();
        // Pops only when a modal is on the stack, which is the NavigationPage pushed by ShowAsync.
        if (Navigation.ModalStack.Count > 0)
            await Navigation.PopModalAsync(false);
        // The result is set after the pop, so the awaiting caller resumes once the page is gone.
        _done.TrySetResult(box);
    }

    /// <summary>
    /// Scans for boxes and shows the outcome: the problem that stopped the
    /// scan, or the boxes found that are not yet activated.
    /// </summary>
    async Task SearchAsync()
    {
        // A null ok leaves out the check mark, so the spinner shows with plain text while
        // scanning.
        Show(Status(Strings.Get("BtStatus_Searching"), null), Busy());
        // Cancelling before replacing the source keeps a retry from running alongside an earlier
        // scan.
        _scan?.Cancel();
        _scan = new CancellationTokenSource();

        var (found, problem) = await _client.ScanAsync(
            TimeSpan.FromSeconds(8), _scan.Token,
            includeThisDevice: true,
            requireReachable: false);

        var views = new List<View>();
        // Any value other than the four named problems falls to default and lists the boxes found.
        switch (problem)
        {
            case BleScanProblem.NoRadio:
                // With no radio there is no retry button; closing is the only way out.
                views.Add(Status(Strings.Get("BtStatus_NoRadio"), ok: false));
                break;

            case BleScanProblem.NoPermission:
                views.Add(Status(Strings.Get("BtStatus_NoPermission"), ok: false));
                views.Add(PrimaryButton(Strings.Get("BtStatus_AskAgain"), SearchAsync));
                views.Add(SecondaryButton(Strings.Get("BtStatus_OpenSettings"),
                    () => { MauiAppInfo.Current.ShowSettingsUI(); return Task.CompletedTask; }));
                break;

            case BleScanProblem.Off:
                views.Add(Status(Strings.Get("BtStatus_Off"), ok: false));
                views.Add(PrimaryButton(Strings.Get("BleSetup_SearchAgain"), SearchAsync));
                break;

            case BleScanProblem.Failed:
                views.Add(Status(Strings.Get("BleSetup_Failed"), ok: false));
                views.Add(PrimaryButton(Strings.Get("BleSetup_SearchAgain"), SearchAsync));
                break;

            default:
                views.Add(Status(Strings.Get("BtStatus_Ready"), ok: true));
                // Activated boxes are dropped. For example, three found with one activated gives
                // two rows and the NewBoxes caption; none left gives the NoNewBoxes caption.
                var newBoxes = found.Where(b => !b.IsActivated).ToList();
                views.Add(Caption(Strings.Get(newBoxes.Count == 0
                    ? "BtStatus_NoNewBoxes" : "BtStatus_NewBoxes")));
                foreach (var box in newBoxes)
                {
                    var b = box;
                    // Tapping a row resolves the page to that box through CloseAsync, which also
                    // cancels the scan and pops the page.
                    views.Add(Row(b.Name, Strings.Get("BtStatus_TapToSetUpShort"),
                        () => CloseAsync(b), SignalBars.Create(b.Rssi)));
                }
                views.Add(SecondaryButton(Strings.Get("BleSetup_SearchAgain"), SearchAsync));
                break;
        }

        // Replaces the spinner with the outcome in one step.
        Show(views.ToArray());
    }

    void Show(params View[] views)
    {
        // Posting to the main thread lets Show be called from any thread, since it changes live
        // views.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _body.Clear();
            foreach (var v in views) _body.Add(v);
        });
    }

    // ---- pieces ------------------------------------------------------------

    static View Status(string text, bool? ok)
    {
        var g = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 12
        };
        // When ok is null no glyph is added; the Auto column then takes no width and the text
        // still sits in column 1.
        if (ok is { } o)
            g.Add(new Label
            {
                Text = o ? "✓" : "✗", FontSize = 18, VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromArgb(o ? "#6FCF97" : "#E08A8A")
            }, 0, 0);
        g.Add(new Label
        {
            Text = text, FontFamily = "Outfit", FontSize = 15,
            TextColor = Color.FromArgb("#E8EDF5"), VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.WordWrap
        }, 1, 0);
        return g;
    }

    static Label Caption(string text) => new()
    {
        Text = text, Style = (Style)Application.Current.Resources["CaptionLabel"],
        TextColor = Color.FromArgb("#AEB4C4"), LineBreakMode = LineBreakMode.WordWrap
    };

    static ActivityIndicator Busy() => new()
    {
        IsRunning = true, Color = Color.FromArgb("#C8A96E"), HeightRequest = 28
    };

    static Button PrimaryButton(string text, Func<Task> action)
    {
        var b = new Button
        {
            Text = text, BackgroundColor = Color.FromArgb("#C8A96E"),
            TextColor = Colors.White, HeightRequest = 46, CornerRadius = 10
        };
        // Each click runs the action again, so repeated taps on a retry button each start a new
        // scan, and each one cancels the one before.
        b.Clicked += async (_, _) => await action();
        return b;
    }

    static Button SecondaryButton(string text, Func<Task> action)
    {
        var b = new Button
        {
            Text = text, BackgroundColor = Colors.Transparent, BorderColor = Color.FromArgb("#34406A"),
            BorderWidth = 1, TextColor = Color.FromArgb("#AEB4C4"), HeightRequest = 42, CornerRadius = 10
        };
        b.Clicked += async (_, _) => await action();
        return b;
    }

    /// <summary>
    /// Builds a row with title and detail in the star column, the accessory in the middle and a
    /// chevron on the right; the whole bordered row is the tap target.
    /// </summary>
    static View Row(string title, string detail, Func<Task> tap, View accessory)
    {
        var rowBody = new Grid
        {
            Padding = new Thickness(14, 12), ColumnSpacing = 12,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) }
        };
        // The column index, not the order of adding, decides where the accessory appears.
        rowBody.Add(accessory, 1, 0);
        rowBody.Add(new VerticalStackLayout
        {
            Spacing = 2,
            Children =
            {
                new Label { Text = title, FontFamily = "Outfit", FontSize = 16, TextColor = Color.FromArgb("#E8EDF5") },
                new Label { Text = detail, FontFamily = "Outfit", FontSize = 12, TextColor = Color.FromArgb("#8A9AB8") }
            }
        }, 0, 0);
        rowBody.Add(new Label
        {
            Text = "›", FontSize = 22, TextColor = Color.FromArgb("#C8A96E"),
            VerticalOptions = LayoutOptions.Center
        }, 2, 0);

        var row = new Border
        {
            BackgroundColor = Color.FromArgb("#16203D"), Stroke = Color.FromArgb("#2A3558"),
            StrokeThickness = 1, StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            Content = rowBody
        };
        row.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await tap()) });
        return row;
    }
}
