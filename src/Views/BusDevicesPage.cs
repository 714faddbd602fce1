/*
 * Shows a modal list of the devices reported by the API client, one bordered card per device, and
 * keeps it refreshed. ShowAsync builds the page and pushes it. The Loaded handler fetches once,
 * then starts a five-second dispatcher timer that repeats RefreshAsync, which clears the list and
 * rebuilds every card through Card. A card's per-PGN data is fetched by FillDataAsync only while
 * its toggle is open. The open source addresses are kept in _expanded across rebuilds, so an
 * opened card reopens and refetches after each refresh. Closing stops the timer before popping the
 * modal.
 */
using System.Linq;
using Seltabex.Display.Core;
using Seltabex.Display.Models;
using Seltabex.Display.Services;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace Seltabex.Display.Views;

/// <summary>
/// The CAN bus device table: shows what the links are actually carrying,
/// including this unit.
/// Each row: source address, identity and the PGNs it speaks;
/// expand a row for that device's last value per PGN. Refreshes every
/// five seconds while open. Addressed by source, never instance.
/// </summary>
public sealed class BusDevicesPage : ContentPage
{
    /// <summary>
    /// The theme is read on every access, so each view takes the theme current when it is built,
    /// and cards rebuilt by a refresh pick up a changed theme.
    /// </summary>
    private static bool Dark => Application.Current?.RequestedTheme == AppTheme.Dark;
    private static Color Gold => Color.FromArgb(Dark ? "#C8A96E" : "#B45309");
    private static Color Muted => Color.FromArgb(Dark ? "#8A9AB8" : "#5A6480");
    private static Color Text => Color.FromArgb(Dark ? "#E8EDF5" : "#0F1A2E");

    /// <summary>
    /// Wraps the page in a NavigationPage so it has a navigation context, hides that page's bar
    /// because PageHeader supplies the close control, and pushes it modally without animation.
    /// </summary>
    public static Task ShowAsync(INavigation nav, IApiClient api)
    {
        var page = new BusDevicesPage(api);
        NavigationPage.SetHasNavigationBar(page, false);
        return nav.PushModalAsync(new NavigationPage(page), false);
    }

    private readonly IApiClient _api;
    private readonly VerticalStackLayout _list;
    private readonly Label _summary;
    /// <summary>
    /// Source addresses whose data section is open. They are kept on the page rather than on the
    /// card because RefreshAsync discards and recreates every card.
    /// </summary>
    private readonly HashSet<int> _expanded = new();
    /// <summary>
    /// Created on first load, so it is null until then; that is why Unloaded and CloseAsync stop it
    /// with null-conditional calls.
    /// </summary>
    private IDispatcherTimer? _timer;

    private BusDevicesPage(IApiClient api)
    {
        _api = api;
        BackgroundColor = Color.FromArgb(Dark ? "#07091A" : "#F2F3F7");
        _summary = new Label { FontFamily = "Outfit", FontSize = 13, TextColor = Muted };
        _list = new VerticalStackLayout { Spacing = 12 };

        // Row 0 sizes to the header and summary, and row 1 takes the remaining height, so only the
        // device list scrolls.
        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
        };
        grid.Add(new VerticalStackLayout
        {
            Spacing = 2,
            Children =
            {
                PageHeader.Build(
                    Strings.Get("BusDevices_Title"), null,
                    async () => await CloseAsync()),
                new VerticalStackLayout
                {
                    Spacing = 2,
                    Padding = new Thickness(64, 0, 16, 8),
                    Children =
                    {
                        _summary,
                        new Label
                        {
                            Text = Strings.Get("BusDevices_DataLegend"),
                            FontFamily = "Outfit",
                            FontSize = 11,
                            TextColor = Muted,
                        },
                    },
                },
            },
        }, 0, 0);
        grid.Add(new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 16, 16, 32),
                Children = { _list },
            },
        }, 0, 1);
        Content = grid;

        // The first fetch completes before the timer is created, so the first tick comes five
        // seconds after the initial list appears.
        Loaded += async (_, _) =>
        {
            await RefreshAsync();
            _timer = Dispatcher.CreateTimer();
            _timer.Interval = TimeSpan.FromSeconds(5);
            _timer.Tick += async (_, _) => await RefreshAsync();
            _timer.Start();
        };
        Unloaded += (_, _) => _timer?.Stop();
    }

    /// <summary>
    /// On a null result the previous cards stay on screen and only the summary changes to the
    /// failure text; otherwise the list is cleared and rebuilt from scratch.
    /// </summary>
    private async Task RefreshAsync()
    {
        var devices = await _api.GetBusDevicesAsync();
        if (devices == null)
        {
            _summary.Text = Strings.Get("BusDevices_LoadFailed");
            return;
        }

        _summary.Text = Strings.Format("BusDevices_Count", devices.Count);
        // The sort keys use booleans, and false orders before true. Flagged devices therefore come
        // first, and devices with neither model nor manufacturer come after those with either.
        // Null names and models become "~" so they still compare as strings, and the source
        // address breaks any remaining ties.
        _list.Children.Clear();
        // Every SELTABEX device comes first, then by manufacturer, then
        // model, then address; unidentified at the end.
        foreach (var d in devices.OrderBy(d => !d.IsSeltabex).ThenBy(d => d.ModelId == null && d.ManufacturerName == null).ThenBy(d => d.ManufacturerName ?? "~").ThenBy(d => d.ModelId ?? "~").ThenBy(d => d.Source))
        {
            _list.Children.Add(Card(d));
        }
    }

    /// <summary>
    /// Builds one card: a header with title and address, optional highlight lines, a key/value
    /// table of identity fields, and a collapsible data section.
    /// </summary>
    private View Card(BusDevice d)
    {
        // SELTABEX gear gets the brand up front and everything else gets
        // name + model.
        var title = d.IsSeltabex
            ? "SELTABEX"
            : string.Join(" ", new[] { d.ManufacturerName, d.ModelId }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // An unflagged device whose names are both missing or blank joins to an empty string,
        // which falls back to the localized unknown label.
        if (title.Length == 0)
        {
            title = Strings.Get("BusDevices_Unknown");
        }

        var stack = new VerticalStackLayout { Spacing = 4 };
        stack.Add(new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            Children =
            {
                new Label { Text = title, FontFamily = "Outfit", FontAttributes = FontAttributes.Bold, FontSize = 17, TextColor = Text },
            },
        });
        // The header grid's initializer placed the title at column 0; the address is added
        // afterwards so it can be placed explicitly in column 1.
        var header = (Grid)stack.Children[0];
        header.Add(new Label { Text = Strings.Format("BusDevices_Address", d.Source), FontFamily = "DMMonoLight", FontSize = 13, TextColor = Muted, VerticalOptions = LayoutOptions.Center }, 1, 0);

        if (d.IsSeltabex)
        {
            stack.Add(new Label { Text = Strings.Get("BusDevices_ThisDevice"), FontFamily = "Outfit", FontSize = 13, TextColor = Gold });
        }
        if (!string.IsNullOrWhiteSpace(d.InstallationDescription1))
        {
            stack.Add(new Label { Text = d.InstallationDescription1, FontFamily = "Outfit", FontSize = 14, TextColor = Gold });
        }
        if (!string.IsNullOrWhiteSpace(d.DeviceType))
        {
            stack.Add(new Label { Text = d.DeviceType, FontFamily = "Outfit", FontSize = 13, TextColor = Muted });
        }

        // The remaining identity fields, only for what's actually there.
        var rows = new Grid { ColumnSpacing = 16, RowSpacing = 3, Margin = new Thickness(0, 6, 0, 0) };
        rows.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        rows.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        // Appends one label pair at a row index equal to the current row count, so rows stack in
        // call order. Null values and blank strings are skipped, but non-string values such as a
        // numeric 0 are still shown.
        void Kv(string key, object? value)
        {
            if (value is null || value is string s && string.IsNullOrWhiteSpace(s)) return;
            var r = rows.RowDefinitions.Count;
            rows.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            rows.Add(new Label { Text = Strings.Get(key), FontFamily = "Outfit", FontSize = 12, TextColor = Muted }, 0, r);
            rows.Add(new Label
            {
                Text = value.ToString(), FontFamily = "DMMonoLight", FontSize = 13,
                TextColor = Text, LineBreakMode = LineBreakMode.WordWrap,
            }, 1, r);
        }

        Kv("BusDevices_Serial", d.ModelSerialCode);
        Kv("BusDevices_Software", d.SoftwareVersion);
        Kv("BusDevices_ModelVersion", d.ModelVersion);
        Kv("BusDevices_ProductCode", d.ProductCode);
        // Shown only when a numeric code exists; it combines the name with the code in
        // parentheses.
        Kv("BusDevices_Manufacturer", d.ManufacturerCode is { } mc ? $"{d.ManufacturerName} ({mc})" : null);
        Kv("BusDevices_Description2", d.InstallationDescription2);
        Kv("BusDevices_ManufacturerInfo", d.ManufacturerInfo);
        // Always three decimals, e.g. 2.1 becomes "2.100".
        Kv("BusDevices_NmeaVersion", d.NmeaVersion is { } nv ? nv.ToString("0.000") : null);
        // Level 0 maps to the not-certified text, and other levels map to letters counted from 1,
        // e.g. 1 gives "Level A" and 2 gives "Level B".
        Kv("BusDevices_Certification", d.CertificationLevel switch
        {
            null => null,
            0 => Strings.Get("BusDevices_NotCertified"),
            { } level => $"Level {(char)(65 + level - 1)}"
        });
        // Each load unit counts as 50 mA, e.g. 2 gives "2 LEN (100 mA)".
        Kv("BusDevices_Load", d.LoadEquivalency is { } le ? $"{le} LEN ({le * 50} mA)" : null);
        Kv("BusDevices_Instance", d.DeviceInstance);
        Kv("BusDevices_UniqueNumber", d.UniqueNumber);
        // Needs both class and function; if either one is missing, the row is hidden.
        Kv("BusDevices_ClassFunction", d.DeviceClass is { } c && d.DeviceFunction is { } f ? $"{c} / {f}" : null);
        Kv("BusDevices_LastSeen", Ago(d.LastSeenUtc));

        stack.Add(rows);

        // Data is opt-in — it downloads whatever each device last
        // answered with. Collapsed by default.
        var expanded = _expanded.Contains(d.Source);
        // Visibility is restored from _expanded, so a card rebuilt by a refresh keeps the open or
        // closed state the user chose.
        var dataList = new VerticalStackLayout { Spacing = 6, IsVisible = expanded };
        var toggle = new Label
        {
            Text = Strings.Format(expanded ? "BusDevices_PgnsHide" : "BusDevices_PgnsShow", d.Pgns.Count),
            FontFamily = "Outfit", FontSize = 12, TextColor = Gold,
            Margin = new Thickness(0, 6, 0, 0)
        };
        toggle.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () =>
            {
                // HashSet.Add returns false when the address is already present, so one tap adds
                // it if absent and removes it if present.
                if (!_expanded.Add(d.Source)) _expanded.Remove(d.Source);
                dataList.IsVisible = _expanded.Contains(d.Source);
                toggle.Text = Strings.Format(dataList.IsVisible ? "BusDevices_PgnsHide" : "BusDevices_PgnsShow", d.Pgns.Count);
                // Data is refetched on every open rather than cached, so reopening shows the
                // latest values.
                if (dataList.IsVisible) await FillDataAsync(d.Source, dataList);
            })
        });
        stack.Add(toggle);
        stack.Add(dataList);
        if (expanded)
        {
            // Refills a card that was open before the rebuild without awaiting; its new, empty
            // list fills when the response arrives.
            _ = FillDataAsync(d.Source, dataList);
        }

        return new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Stroke = Color.FromArgb(Dark ? "#1F2A4A" : "#E3E7EE"),
            StrokeThickness = 1,
            BackgroundColor = Dark ? Color.FromArgb("#111A30") : Colors.White,
            Padding = new Thickness(16, 12),
            Content = stack,
        };
    }

    /// <summary>
    /// Clears only after the response returns, so the target keeps its previous rows while the
    /// request is pending; a null response replaces them with a single failure line.
    /// </summary>
    private async Task FillDataAsync(int source, VerticalStackLayout target)
    {
        var data = await _api.GetBusDeviceDataAsync(source);
        target.Children.Clear();
        if (data == null)
        {
            target.Add(new Label { Text = Strings.Get("BusDevices_DataFailed"), FontSize = 12, TextColor = Muted });
            return;
        }

        foreach (var p in data)
        {
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            // Column 0 shows whether the API decoded the PGN: a check mark for decoded, a bullet
            // otherwise.
            row.Add(new Label
            {
                Text = p.Decoded ? "✓" : "•",
                FontSize = 13,
                TextColor = p.Decoded ? Color.FromArgb("#6BC97A") : Color.FromArgb("#E0A050"),
                VerticalOptions = LayoutOptions.Start,
            }, 0, 0);
            row.Add(new VerticalStackLayout
            {
                Spacing = 1,
                Children =
                {
                    new Label { Text = $"{p.Pgn}  {p.Name ?? Strings.Get("BusDevices_UnknownPgn")}", FontFamily = "Outfit", FontSize = 13, TextColor = Text, LineBreakMode = LineBreakMode.WordWrap },
                    new Label { Text = p.Hex, FontFamily = "DMMonoLight", FontSize = 11, TextColor = Muted, LineBreakMode = LineBreakMode.CharacterWrap },
                },
            }, 1, 0);
            row.Add(new Label { Text = Ago(p.LastSeenUtc), FontFamily = "DMMonoLight", FontSize = 11, TextColor = Muted }, 2, 0);
            target.Add(row);
        }
    }

    private static string Ago(DateTime utc)
    {
        // A timestamp ahead of the local clock gives a negative span, which is clamped to zero.
        // From 60 seconds on, the result is in whole minutes, e.g. 125 seconds gives 2 minutes.
        var s = (int)Math.Max(0, (DateTime.UtcNow - utc).TotalSeconds);
        return s >= 60
            ? Strings.Format("BusDevices_MinutesAgo", s / 60)
            : Strings.Format("BusDevices_SecondsAgo", s);
    }

    /// <summary>
    /// Returning true consumes the hardware back press, and CloseAsync handles it instead, stopping
    /// the timer before the pop.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        _ = CloseAsync();
        return true;
    }

    private async Task CloseAsync()
    {
        _timer?.Stop();
        // Pops only when a modal is present, so PopModalAsync is never called on an empty modal
        // stack.
        if (Navigation.ModalStack.Count > 0)
        {
            await Navigation.PopModalAsync(animated: false);
        }
    }
}
